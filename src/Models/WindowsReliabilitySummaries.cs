/*
 * Declares severity, state and event-type enums. Unknown is the default for state and event type,
 * and Informational for severity.
 */
namespace GalnoNor.Optimizer.Models;

public enum WindowsReliabilitySeverity
{
    Informational,
    Warning,
    Critical
}

public enum WindowsReliabilityState
{
    Unknown,
    Healthy,
    Observe,
    Attention
}

public enum WindowsReliabilityEventType
{
    Unknown,
    ApplicationCrash,
    ApplicationHang,
    WindowsErrorReporting,
    UnexpectedShutdown,
    KernelPower,
    BugCheck,
    WindowsUpdateFailure
}
