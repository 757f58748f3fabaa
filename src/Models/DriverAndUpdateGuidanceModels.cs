/*
 * Enumerations used to track driver recommendations and update guidance. They cover monitoring
 * alert actions and publish states, follow-up due status, lifecycle and resolution states, recheck
 * state around restarts, change kinds between scans, match confidence, version comparison, health,
 * priority, confidence and integration disposition. Follow-up monitoring and plain monitoring each
 * have their own action and publish-state enums with identical names and numbers. Because they are
 * distinct C# types, a value from one must be cast to be used as the other.
 */
namespace GalnoNor.Optimizer.Models;

public enum DriverRecommendationFollowUpMonitoringAction
{
    Create = 0,
    Resolve = 1
}

public enum DriverRecommendationFollowUpMonitoringPublishState
{
    NotEvaluated = 0,
    Active = 1,
    MonitoringPaused = 2,
    UpgradeRequired = 3,
    Failed = 4
}

public enum DriverRecommendationFollowUpStatus
{
    Upcoming = 0,
    DueToday = 1,
    Overdue = 2
}

public enum DriverRecommendationLifecycleState
{
    Active = 0,
    Changed = 1,
    NeedsValidation = 2,
    ResolutionEvidence = 3,
    Returned = 4
}

public enum DriverRecommendationMonitoringAction
{
    Create = 0,
    Resolve = 1
}

public enum DriverRecommendationMonitoringPublishState
{
    NotEvaluated = 0,
    Active = 1,
    MonitoringPaused = 2,
    UpgradeRequired = 3,
    Failed = 4
}

public enum DriverRecommendationMonitoringSeverity
{
    Info = 0,
    Warning = 1
}

public enum DriverRecommendationRecheckState
{
    None = 0,
    AwaitingRestart = 1,
    RestartObserved = 2
}

public enum DriverRecommendationResolutionConfidence
{
    Informational = 0,
    Moderate = 1,
    High = 2
}

public enum DriverRecommendationResolutionState
{
    Baseline = 0,
    Stable = 1,
    NewRecommendation = 2,
    OfferReturned = 3,
    OfferChanged = 4,
    InstalledVersionChangedOfferPresent = 5,
    OfferDisappeared = 6,
    ResolutionEvidence = 7,
    MatchEvidenceChanged = 8
}

public enum DriverRecommendationChangeKind
{
    Baseline = 0,
    Unchanged = 1,
    NewOffer = 2,
    InstalledVersionChanged = 3,
    OfferedVersionChanged = 4,
    MatchConfidenceImproved = 5,
    MatchConfidenceReduced = 6,
    OfferDisappeared = 7,
    OfferDisappearedAndInstalledVersionChanged = 8,
    OfferReturned = 9
}

/// <summary>
/// Unresolved is 0, so a new field of this type starts unresolved until a confidence is assigned.
/// </summary>
public enum DriverMatchConfidence
{
    Unresolved = 0,
    Low = 1,
    Moderate = 2,
    High = 3
}

public enum DriverUpdateHealthState
{
    Unknown = 0,
    Healthy = 1,
    Observe = 2,
    Attention = 3
}

/// <summary>
/// Unknown is 0, so an unset comparison reads as Unknown rather than Same.
/// </summary>
public enum DriverVersionComparison
{
    Unknown = 0,
    Same = 1,
    OfferedAppearsNewer = 2,
    InstalledAppearsNewer = 3
}

/// <summary>
/// Lower numbers mean more urgent here: Recommended is 0 and Information is 3, the reverse of the
/// confidence enums in this file.
/// </summary>
public enum DriverAndUpdateGuidancePriority
{
    Recommended = 0,
    Review = 1,
    Optional = 2,
    Information = 3
}

public enum DriverAndUpdateGuidanceConfidence
{
    NotApplicable = 0,
    Limited = 1,
    Moderate = 2,
    High = 3
}

public enum DriverAndUpdateIntegrationDisposition
{
    Included = 0,
    Informational = 1,
    ExcludedDuplicate = 2
}
