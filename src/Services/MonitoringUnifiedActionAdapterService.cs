/*
 * Converts scheduled monitoring alerts into the shared unified action model and tallies the
 * results. BuildActions passes each non-null alert through BuildAction, which uses small static
 * helpers for severity, lifecycle state, category label, detail text and update time.
 * BuildOpenActions filters that output by IsOpen. BuildSummary counts an already built list by
 * openness and severity. The service keeps no state between calls.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class MonitoringUnifiedActionAdapterService
{
    public IReadOnlyList<UnifiedActionItem> BuildActions(
        IEnumerable<ScheduledAlertItem> alerts)
    {
        // A null sequence yields an empty list instead of throwing, and null elements are dropped
        // before mapping.
        return alerts is null
            ? Array.Empty<UnifiedActionItem>()
            : alerts
                .Where(alert => alert is not null)
                .Select(BuildAction)
                .ToList();
    }

    public IReadOnlyList<UnifiedActionItem> BuildOpenActions(
        IEnumerable<ScheduledAlertItem> alerts)
    {
        return BuildActions(alerts)
            .Where(action => action.IsOpen)
            .ToList();
    }

    public UnifiedActionSummary BuildSummary(
        IReadOnlyCollection<UnifiedActionItem>? actions)
    {
        // Null or empty input returns a default summary, so GeneratedAt is set only when there is
        // something to count.
        if (actions is null || actions.Count == 0)
        {
            return new UnifiedActionSummary();
        }

        return new UnifiedActionSummary
        {
            TotalCount = actions.Count,
            ActiveCount = actions.Count(action => action.IsOpen),
            CriticalCount = actions.Count(action =>
                action.Severity == UnifiedActionSeverity.Critical),
            AttentionCount = actions.Count(action =>
                action.Severity == UnifiedActionSeverity.Attention),
            ObserveCount = actions.Count(action =>
                action.Severity == UnifiedActionSeverity.Observe),
            InformationCount = actions.Count(action =>
                action.Severity == UnifiedActionSeverity.Information),
            GeneratedAt = DateTimeOffset.Now
        };
    }

    private static UnifiedActionItem BuildAction(
        ScheduledAlertItem alert)
    {
        // A blank alert Id becomes a fresh random GUID on every call. The same alert therefore
        // gets a different Id, and possibly a different dedupe key, each time it is built.
        var id = NormalizeId(alert.Id);
        // When the alert supplies no dedupe key, the same "monitoring:"-prefixed id used for Id is
        // used instead.
        var dedupeKey = string.IsNullOrWhiteSpace(alert.DedupeKey)
            ? "monitoring:" + id
            : alert.DedupeKey.Trim();

        return new UnifiedActionItem
        {
            Id = "monitoring:" + id,
            Source = UnifiedActionSource.Monitoring,
            SourceId = id,
            DedupeKey = dedupeKey,

            Category = GetCategory(alert.Type),
            Severity = MapSeverity(alert.Severity),
            State = MapState(alert.LifecycleState),
            ActionKind = alert.IsResolved
                ? UnifiedActionKind.InformationOnly
                : UnifiedActionKind.Review,

            Title = alert.Title ?? string.Empty,
            Summary = alert.Message ?? string.Empty,
            Detail = BuildDetail(alert),

            ReviewTarget = alert.IsResolved
                ? string.Empty
                : "Monitoring",

            ActionLabel = alert.IsResolved
                ? string.Empty
                : "Open Monitoring",

            EvidenceSource = "Monitoring Center",
            EvidenceAt = alert.CreatedAt,
            CreatedAt = alert.CreatedAt,
            UpdatedAt = GetUpdatedAt(alert),
            ResolvedAt = alert.ResolvedAt
        };
    }

    private static UnifiedActionSeverity MapSeverity(
        ScheduledAlertSeverity severity)
    {
        // Critical maps to Critical and Warning maps to Attention. Every other value, including
        // values not defined in the enum, maps to Information.
        return severity switch
        {
            ScheduledAlertSeverity.Critical => UnifiedActionSeverity.Critical,
            ScheduledAlertSeverity.Warning => UnifiedActionSeverity.Attention,
            _ => UnifiedActionSeverity.Information
        };
    }

    private static UnifiedActionState MapState(
        ScheduledAlertLifecycleState state)
    {
        // Any lifecycle state other than Acknowledged or Resolved is treated as Active.
        return state switch
        {
            ScheduledAlertLifecycleState.Acknowledged =>
                UnifiedActionState.Acknowledged,

            ScheduledAlertLifecycleState.Resolved =>
                UnifiedActionState.Resolved,

            _ => UnifiedActionState.Active
        };
    }

    private static string GetCategory(
        ScheduledAlertType type)
    {
        // Unlisted alert types fall back to the enum member name, so new types still get a label.
        return type switch
        {
            ScheduledAlertType.TaskHealth =>
                "Scheduled Scan Task Health",

            ScheduledAlertType.MissedRun =>
                "Scheduled Scan Missed Run",

            ScheduledAlertType.RunFailure =>
                "Scheduled Scan Run Failure",

            ScheduledAlertType.RepeatedFailures =>
                "Scheduled Scan Repeated Failures",

            ScheduledAlertType.DriveHealth =>
                "Drive Health",

            ScheduledAlertType.CleanupIssue =>
                "Cleanup",

            ScheduledAlertType.SystemHealth =>
                "System Health",

            ScheduledAlertType.DriverRecommendation =>
                "Driver Recommendation",

            _ => type.ToString()
        };
    }

    private static string BuildDetail(
        ScheduledAlertItem alert)
    {
        // Joins the trimmed resolution note, the acknowledgment time and the resolution time, in
        // that order, with bullet separators. Times use the local short format, and an alert with
        // none of these gives an empty string.
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(alert.ResolutionNote))
        {
            parts.Add(alert.ResolutionNote.Trim());
        }

        if (alert.AcknowledgedAt.HasValue)
        {
            parts.Add(
                $"Acknowledged {alert.AcknowledgedAt.Value.ToLocalTime():g}");
        }

        if (alert.ResolvedAt.HasValue)
        {
            parts.Add(
                $"Resolved {alert.ResolvedAt.Value.ToLocalTime():g}");
        }

        return string.Join(" • ", parts);
    }

    private static DateTimeOffset? GetUpdatedAt(
        ScheduledAlertItem alert)
    {
        // Resolution takes precedence over acknowledgment, so an alert with both reports its
        // resolution time. The result is null when neither is set.
        if (alert.ResolvedAt.HasValue)
        {
            return alert.ResolvedAt;
        }

        if (alert.AcknowledgedAt.HasValue)
        {
            return alert.AcknowledgedAt;
        }

        return null;
    }

    private static string NormalizeId(
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Guid.NewGuid().ToString("N");
        }

        return value.Trim();
    }
}
