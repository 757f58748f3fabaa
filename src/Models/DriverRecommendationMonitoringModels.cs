/*
 * Carries a monitoring evaluation, the alert actions it proposes, and the outcome of publishing
 * them. The evaluation's Candidates are the requested work, and its counts and HasActions flag are
 * derived from that list on each read. A publish result sets requested create and resolve counts
 * beside the counts actually applied, the duplicates suppressed and the resolves that matched
 * nothing.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationMonitoringEvaluation
{
    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to local construction time, so an evaluation that is never stamped still reports
    /// when it was built.
    /// </summary>
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public int SourceEventCount { get; set; }

    public int IgnoredEventCount { get; set; }

    public List<DriverRecommendationMonitoringCandidate> Candidates { get; set; } = new();

    public int CreateCount =>
        Candidates.Count(item => item.Action == DriverRecommendationMonitoringAction.Create);

    public int ResolveCount =>
        Candidates.Count(item => item.Action == DriverRecommendationMonitoringAction.Resolve);

    /// <summary>
    /// True for any candidate at all, so candidates whose action is neither Create nor Resolve also
    /// make this true.
    /// </summary>
    public bool HasActions => Candidates.Count > 0;
}

public sealed class DriverRecommendationMonitoringCandidate
{
    public DriverRecommendationMonitoringAction Action { get; set; }

    public DriverRecommendationMonitoringSeverity Severity { get; set; }

    public DriverRecommendationLifecycleState SourceState { get; set; }

    public string RecommendationKey { get; set; } = string.Empty;

    public string AlertKey { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string BadgeText { get; set; } = string.Empty;
}

public sealed class DriverRecommendationMonitoringPublishResult
{
    public DriverRecommendationMonitoringPublishState State { get; set; }

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public bool HasFullAccess { get; set; }

    public bool MonitoringEnabled { get; set; }

    public int RequestedCreateCount { get; set; }

    public int RequestedResolveCount { get; set; }

    public int CreatedCount { get; set; }

    public int ResolvedCount { get; set; }

    public int DuplicateSuppressedCount { get; set; }

    public int UnmatchedResolveCount { get; set; }

    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Only the Active publish state counts as available; HasFullAccess and MonitoringEnabled are
    /// not consulted here.
    /// </summary>
    public bool PublishingAvailable =>
        State == DriverRecommendationMonitoringPublishState.Active;
}

/// <summary>
/// Names for DriverRecommendationMonitoringAction values as the monitoring pipeline treats them:
/// a Create candidate creates the alert or updates the one with the same dedupe key.
/// </summary>
public static class DriverRecommendationMonitoringActionKind
{
    /// <summary>
    /// An alias of the same enum value, so code comparing against either name matches the same
    /// candidates that CreateCount counts.
    /// </summary>
    public const DriverRecommendationMonitoringAction CreateOrUpdate = DriverRecommendationMonitoringAction.Create;
}
