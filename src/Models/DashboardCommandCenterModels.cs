/*
 * Defines a dashboard snapshot of assessment, scan and action counts, plus a list of top actions
 * that carry their own display fields. No property derives its value from another. The only
 * computed member is DashboardTopAction.IsActionable.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Compact dashboard view of the shared assessment and the Unified Action Center.
/// </summary>
public sealed class DashboardCommandCenterSnapshot
{
    /// <summary>
    /// Set to the local time with offset when the object is created, so a snapshot that is never
    /// assigned a value keeps its creation time.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    public bool AssessmentAvailable { get; set; }

    public bool AssessmentFresh { get; set; }

    /// <summary>
    /// Nullable, so the time can stay unset. AssessmentAvailable and AssessmentFresh are separate
    /// flags and are not derived from this value.
    /// </summary>
    public DateTimeOffset? AssessedAt { get; set; }

    public int CompletedComponentCount { get; set; }

    public int WarningComponentCount { get; set; }

    public int FailedComponentCount { get; set; }

    public int MonitoringActiveAlertCount { get; set; }

    public bool ScheduledScansConfigured { get; set; }

    public DateTimeOffset? LastScheduledScanAt { get; set; }

    public DateTimeOffset? NextScheduledScanAt { get; set; }

    public int TotalActionCount { get; set; }

    public int OpenActionCount { get; set; }

    public int CriticalActionCount { get; set; }

    public int AttentionActionCount { get; set; }

    public int ObserveActionCount { get; set; }

    public int InformationActionCount { get; set; }

    public int SmartScanActionCount { get; set; }

    public int MonitoringActionCount { get; set; }

    public int SystemHealthActionCount { get; set; }

    public int DriverRecommendationActionCount { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can add items or bind to it without a
    /// null check.
    /// </summary>
    public List<DashboardTopAction> TopActions { get; set; } = new();

    public string OverallStatus { get; set; } = string.Empty;

    public string OverallDetail { get; set; } = string.Empty;
}

public sealed class DashboardTopAction
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// UnifiedActionSeverity name, e.g. "Critical", "Attention", "Observe".
    /// </summary>
    public string Severity { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string ReviewTarget { get; set; } = string.Empty;

    public string ActionLabel { get; set; } = string.Empty;

    public DateTimeOffset EvidenceAt { get; set; }

    /// <summary>
    /// True when either field has non-whitespace text. For example, ReviewTarget "" with
    /// ActionLabel "Open" gives true, while two whitespace-only fields give false.
    /// </summary>
    public bool IsActionable => !string.IsNullOrWhiteSpace(ReviewTarget) || !string.IsNullOrWhiteSpace(ActionLabel);
}
