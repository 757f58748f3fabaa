/*
 * Merges five separate history stores into one timeline that is sorted newest first. LoadAsync
 * reads the action journal, verified-optimization sessions, system health snapshots, performance
 * incidents and storage analyses one after another. It turns each record into a
 * UnifiedHistoryEvent with a source-prefixed Id and counts the records per source. It then sorts
 * the merged list by Timestamp and cuts it to the normalized maximum. The static helpers build the
 * titles, statuses and summaries, falling back to fixed text when a source field is blank.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedHistoryService
{
    private readonly GlobalHistoryService _globalHistoryService = new();
    private readonly VerifiedOptimizationHistoryService _verifiedOptimizationHistoryService = new();
    private readonly SystemHealthHistoryService _systemHealthHistoryService = new();
    private readonly PerformanceIncidentService _performanceIncidentService = new();
    private readonly StorageAnalysisHistoryService _storageAnalysisHistoryService = new();

    /// <summary>
    /// Cancellation is checked before any source is read and again before each record is mapped. A
    /// cancelled token therefore throws OperationCanceledException instead of returning a partial
    /// snapshot.
    /// </summary>
    public async Task<UnifiedHistorySnapshot> LoadAsync(
        int maxEntries = 500,
        int systemHealthDays = 90,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Any request is forced into 1..2000, so 0 becomes 1 and 5000 becomes 2000. Each source is
        // asked for at most this many records, and the merged timeline is cut to it too.
        var normalizedMax = Math.Clamp(maxEntries, 1, 2000);
        var events = new List<UnifiedHistoryEvent>();
        // These counters record how many records each source returned before the final Take. They
        // can add up to more than the number of events in the snapshot.
        var actionCount = 0;
        var verificationCount = 0;
        var healthSnapshotCount = 0;
        var performanceIncidentCount = 0;
        var storageAnalysisCount = 0;

        var globalSnapshot = await _globalHistoryService
            .LoadAsync(normalizedMax);

        foreach (var entry in globalSnapshot.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            events.Add(new UnifiedHistoryEvent
            {
                Id = $"action:{entry.Id}",
                Timestamp = entry.Timestamp,
                SourceKind = UnifiedHistorySourceKind.ActionJournal,
                EventKind = UnifiedHistoryEventKind.Action,
                SourceText = "Action Journal",
                Area = entry.ModuleText,
                Title = entry.Action,
                Status = entry.ResultText,
                Summary = BuildActionSummary(entry),
                SourceRecordId = entry.Id
            });

            actionCount++;
        }

        var verificationSessions = await _verifiedOptimizationHistoryService
            .GetRecentAsync(normalizedMax, cancellationToken);

        foreach (var session in verificationSessions)
        {
            cancellationToken.ThrowIfCancellationRequested();

            events.Add(new UnifiedHistoryEvent
            {
                Id = $"verification:{session.SessionId:N}",
                Timestamp = RelevantVerificationTimestamp(session),
                SourceKind = UnifiedHistorySourceKind.VerifiedOptimization,
                EventKind = UnifiedHistoryEventKind.Verification,
                SourceText = "Verified Optimization",
                Area = DomainText(session.Domain),
                Title = SafeText(
                    session.ActionTitle,
                    session.ActionId,
                    "Verified action"),
                Status = VerificationOutcomeText(
                    session.OverallOutcome,
                    session.State),
                Summary = BuildVerificationSummary(session),
                SourceRecordId = session.SessionId.ToString("N")
            });

            verificationCount++;
        }

        var healthSnapshots = _systemHealthHistoryService.GetHistory(
            normalizedMax,
            Math.Clamp(systemHealthDays, 1, 90));

        foreach (var snapshot in healthSnapshots)
        {
            cancellationToken.ThrowIfCancellationRequested();

            events.Add(new UnifiedHistoryEvent
            {
                Id = $"health:{snapshot.CapturedAt.UtcTicks}",
                Timestamp = snapshot.CapturedAt,
                SourceKind = UnifiedHistorySourceKind.SystemHealth,
                EventKind = UnifiedHistoryEventKind.HealthSnapshot,
                SourceText = "System Health History",
                Area = "System Health",
                Title = "System Health Snapshot",
                Status = snapshot.OverallState.ToString(),
                Summary = BuildHealthSummary(snapshot),
                SourceRecordId = snapshot.CapturedAt
                    .ToUniversalTime()
                    .ToString("O")
            });

            healthSnapshotCount++;
        }

        // Incidents are read without a count limit, and only the final Take bounds how many
        // appear.
        var performanceIncidents = _performanceIncidentService.GetIncidents();

        foreach (var incident in performanceIncidents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            events.Add(new UnifiedHistoryEvent
            {
                Id = $"performance:{incident.StartedAt.Ticks}",
                Timestamp = incident.StartedAt,
                SourceKind = UnifiedHistorySourceKind.PerformanceIncident,
                EventKind = UnifiedHistoryEventKind.Incident,
                SourceText = "Performance Incident History",
                Area = "Performance",
                Title = "Sustained Performance Incident",
                Status = incident.State.ToString(),
                Summary =
                    "GalnoNor recorded sustained resource pressure. Open Performance for the authoritative incident details.",
                SourceRecordId = incident.StartedAt
                    .ToUniversalTime()
                    .ToString("O")
            });

            performanceIncidentCount++;
        }

        var storageHistory = await _storageAnalysisHistoryService
            .GetRecentAsync(Math.Min(normalizedMax, 20));

        foreach (var analysis in storageHistory)
        {
            cancellationToken.ThrowIfCancellationRequested();

            events.Add(new UnifiedHistoryEvent
            {
                Id = $"storage:{analysis.Id:N}",
                Timestamp = analysis.CompletedAt,
                SourceKind = UnifiedHistorySourceKind.StorageAnalysis,
                EventKind = UnifiedHistoryEventKind.Diagnostic,
                SourceText = "Storage Analysis History",
                Area = "Storage",
                Title = "Storage Analysis Completed",
                Status = "Completed",
                Summary =
                    "Read-only storage analysis completed. Open Storage for measured category, file, and drive-health details.",
                SourceRecordId = analysis.Id.ToString("N")
            });

            storageAnalysisCount++;
        }

        return new UnifiedHistorySnapshot
        {
            GeneratedAt = DateTimeOffset.Now,
            Events = events
                .OrderByDescending(item => item.Timestamp)
                .Take(normalizedMax)
                .ToList(),
            ActionCount = actionCount,
            VerificationCount = verificationCount,
            HealthSnapshotCount = healthSnapshotCount,
            PerformanceIncidentCount = performanceIncidentCount,
            StorageAnalysisCount = storageAnalysisCount
        };
    }

    /// <summary>
    /// Joins the trimmed summary and a "Rollback:" part with a bullet. For example, " Cleared temp
    /// " plus "Restore point" gives "Cleared temp • Rollback: Restore point". When both fields are
    /// blank it returns a fixed placeholder.
    /// </summary>
    private static string BuildActionSummary(GlobalHistoryEntry item)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.Summary))
        {
            parts.Add(item.Summary.Trim());
        }

        if (!string.IsNullOrWhiteSpace(item.RollbackText))
        {
            parts.Add("Rollback: " + item.RollbackText.Trim());
        }

        return parts.Count == 0
            ? "Action history record."
            : string.Join(" • ", parts);
    }

    /// <summary>
    /// Places a session on the timeline at its most advanced known moment. It tries verification
    /// time, then action completion, then action start, and finally CreatedAt, which is always set.
    /// </summary>
    private static DateTimeOffset RelevantVerificationTimestamp(
        VerifiedOptimizationSession session)
    {
        return session.VerifiedAt
               ?? session.ActionCompletedAt
               ?? session.ActionStartedAt
               ?? session.CreatedAt;
    }

    /// <summary>
    /// Returns the first non-blank of the verification summary, the action result summary and the
    /// action summary, trimmed, in that priority. Otherwise it returns a fixed placeholder.
    /// </summary>
    private static string BuildVerificationSummary(
        VerifiedOptimizationSession session)
    {
        if (!string.IsNullOrWhiteSpace(session.VerificationSummary))
        {
            return session.VerificationSummary.Trim();
        }

        if (!string.IsNullOrWhiteSpace(session.ActionResultSummary))
        {
            return session.ActionResultSummary.Trim();
        }

        if (!string.IsNullOrWhiteSpace(session.ActionSummary))
        {
            return session.ActionSummary.Trim();
        }

        return "Evidence-backed verification record.";
    }

    /// <summary>
    /// Produces text such as "Attention: 2 • Observe: 1 • Unknown: 0 • Source: System Health". The
    /// source label falls back to "System Health" when blank.
    /// </summary>
    private static string BuildHealthSummary(
        SystemHealthHistorySnapshot snapshot)
    {
        return
            $"Attention: {snapshot.AttentionCount} • " +
            $"Observe: {snapshot.ObserveCount} • " +
            $"Unknown: {snapshot.UnknownCount} • " +
            $"Source: {SafeText(snapshot.Source, "System Health")}";
    }

    /// <summary>
    /// Only the two Windows domains get spaced display names. Every other domain shows its enum
    /// name as is.
    /// </summary>
    private static string DomainText(VerifiedOptimizationDomain domain)
    {
        return domain switch
        {
            VerifiedOptimizationDomain.WindowsReliability =>
                "Windows Reliability",

            VerifiedOptimizationDomain.WindowsRepair =>
                "Windows Repair",

            _ =>
                domain.ToString()
        };
    }

    /// <summary>
    /// Known outcomes map to fixed labels, with VerifiedActionOnly shown as "Action Verified" and
    /// DeferredUntilRestart as "Awaiting Restart". Any other outcome value falls back to the
    /// session state's enum name.
    /// </summary>
    private static string VerificationOutcomeText(
        VerificationOutcome outcome,
        VerifiedOptimizationState state)
    {
        return outcome switch
        {
            VerificationOutcome.Improved =>
                "Improved",

            VerificationOutcome.Unchanged =>
                "Unchanged",

            VerificationOutcome.Regressed =>
                "Regressed",

            VerificationOutcome.VerifiedActionOnly =>
                "Action Verified",

            VerificationOutcome.DeferredUntilRestart =>
                "Awaiting Restart",

            VerificationOutcome.Failed =>
                "Failed",

            _ =>
                state.ToString()
        };
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed, or the fallback
    /// unchanged if neither qualifies.
    /// </summary>
    private static string SafeText(
        string? first,
        string? second,
        string fallback)
    {
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first.Trim();
        }

        if (!string.IsNullOrWhiteSpace(second))
        {
            return second.Trim();
        }

        return fallback;
    }

    private static string SafeText(
        string? value,
        string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }
}
