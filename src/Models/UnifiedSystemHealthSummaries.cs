/*
 * Declares health state and trend enums whose defaults are Unknown and InsufficientHistory.
 */
namespace GalnoNor.Optimizer.Models;

public enum SystemHealthState
{
    Unknown,
    Healthy,
    Observe,
    CollectingData,
    Attention
}

public enum SystemHealthTrendDirection
{
    InsufficientHistory,
    Improving,
    Stable,
    Worsening,
    Mixed
}
