/*
 * Declares enums for an optimization's domain, its run state, the verification outcome, and which
 * direction of a metric counts as better. NotStarted, Unknown and Informational are the
 * zero-valued defaults.
 */
namespace GalnoNor.Optimizer.Models;

public enum VerifiedOptimizationDomain
{
    Unknown,
    Cleanup,
    Startup,
    Storage,
    Performance,
    WindowsReliability,
    Network,
    WindowsRepair
}

public enum VerifiedOptimizationState
{
    NotStarted,
    BeforeCaptured,
    ActionRunning,
    ActionCompleted,
    RestartRequired,
    VerificationRunning,
    Verified,
    Failed,
    Canceled
}

public enum VerificationOutcome
{
    Unknown,
    Improved,
    Unchanged,
    Regressed,
    VerifiedActionOnly,
    DeferredUntilRestart,
    Failed
}

public enum VerificationMetricDirection
{
    Informational,
    HigherIsBetter,
    LowerIsBetter
}
