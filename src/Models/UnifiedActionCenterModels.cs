/*
 * Models that merge actions and history from several local sources into single lists. The result
 * carries per-source counts, all actions, the open subset and a severity summary, while each item
 * and each history event exposes flags derived from its state or kind. The result does not compute
 * OpenActions or Summary itself, so whoever builds it must keep them in step with Actions.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Consolidation result for deterministic review surfaces.
/// </summary>
public sealed class UnifiedActionCenterResult
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>Recent/latest Smart Scan findings and recovery outcomes.</summary>
    public int SmartScanActionCount { get; set; }

    public int MonitoringActionCount { get; set; }

    public int SystemHealthActionCount { get; set; }

    public int DriverRecommendationActionCount { get; set; }

    /// <summary>All deterministic actions, including resolved/dismissed context.</summary>
    public List<UnifiedActionItem> Actions { get; set; } = new();

    /// <summary>Only Active and Acknowledged actions.</summary>
    public List<UnifiedActionItem> OpenActions { get; set; } = new();

    public UnifiedActionSummary Summary { get; set; } = new();

    /// <summary>
    /// Each flag checks its own list, so HasActions can be true while HasOpenActions is false when
    /// every action is resolved or dismissed.
    /// </summary>
    public bool HasActions => Actions.Count > 0;
    public bool HasOpenActions => OpenActions.Count > 0;
}

public sealed class UnifiedActionSummary
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public int TotalCount { get; set; }
    public int ActiveCount { get; set; }
    public int CriticalCount { get; set; }
    public int AttentionCount { get; set; }
    public int ObserveCount { get; set; }
    public int InformationCount { get; set; }
}

/// <summary>
/// Combined local history event normalized from existing records.
/// </summary>
public sealed class UnifiedHistoryEvent
{
    /// <summary>
    /// Each new event gets a fresh GUID formatted as 32 hex digits without hyphens, unless the
    /// builder sets an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public UnifiedHistorySourceKind SourceKind { get; set; }
    public UnifiedHistoryEventKind EventKind { get; set; }
    public string SourceText { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string SourceRecordId { get; set; } = string.Empty;

    public bool IsAction => EventKind == UnifiedHistoryEventKind.Action;
    public bool IsVerification => EventKind == UnifiedHistoryEventKind.Verification;
    /// <summary>
    /// Three kinds count as diagnostic, while Action and Verification each have their own flag
    /// above.
    /// </summary>
    public bool IsDiagnostic => EventKind is UnifiedHistoryEventKind.HealthSnapshot or UnifiedHistoryEventKind.Incident or UnifiedHistoryEventKind.Diagnostic;
    /// <summary>
    /// Converted to local time and formatted with the current culture's short date and time
    /// pattern.
    /// </summary>
    public string TimeText => Timestamp.ToLocalTime().ToString("g");
}

public sealed class UnifiedActionItem
{
    public string Id { get; set; } = string.Empty;
    public UnifiedActionSource Source { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public string DedupeKey { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public UnifiedActionSeverity Severity { get; set; }

    /// <summary>Optional deterministic route for the UI.</summary>
    public string ReviewTarget { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    public UnifiedActionState State { get; set; }
    public UnifiedActionKind ActionKind { get; set; }
    public string EvidenceSource { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? EvidenceAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }

    /// <summary>
    /// Counts as actionable when either a route or a label is set, so a label without a route still
    /// qualifies.
    /// </summary>
    public bool IsActionable => !string.IsNullOrWhiteSpace(ReviewTarget) || !string.IsNullOrWhiteSpace(ActionLabel);
    /// <summary>
    /// Matches the definition of OpenActions, so this flag can be used to build or filter that
    /// list.
    /// </summary>
    public bool IsOpen => State is UnifiedActionState.Active or UnifiedActionState.Acknowledged;
}
