/*
 * Assembles a dashboard snapshot from an optional assessment session and an optional action-center
 * result, without changing either. BuildSnapshot fills the snapshot in a fixed order: assessment
 * fields first, then action counts and the first open actions, then an overall status derived from
 * the counts already written. A missing input leaves its fields at their defaults. The status
 * falls through critical, attention and observe counts, then assessment freshness, and ends at a
 * no-assessment message.
 */
using System;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Builds a compact dashboard-ready snapshot from backend-owned GalnoNor state.
/// This service does not scan, analyze, verify, execute actions, alter statuses, or open navigation.
/// </summary>
public sealed class DashboardCommandCenterService
{
    /// <summary>
    /// Callers may override this value, but BuildSnapshot clamps whatever it receives to 1 through
    /// 10.
    /// </summary>
    private const int DefaultTopActionCount = 5;

    /// <summary>
    /// Creates a dashboard command-center snapshot from the current assessment and action-center result.
    /// </summary>
    public DashboardCommandCenterSnapshot BuildSnapshot(
        GalnoNorAssessmentSession? assessment,
        UnifiedActionCenterResult? actionCenter,
        int topActionCount = DefaultTopActionCount)
    {
        // A request of 0 becomes 1, and a request of 25 becomes 10.
        var effectiveTopActionCount = Math.Clamp(topActionCount, 1, 10);

        var snapshot = new DashboardCommandCenterSnapshot
        {
            GeneratedAt = DateTimeOffset.Now,
        };

        ApplyAssessment(snapshot, assessment);
        ApplyActionCenter(snapshot, actionCenter, effectiveTopActionCount);
        // This must run last, because it reads counts and flags written by both earlier steps.
        ApplyOverallStatus(snapshot);

        return snapshot;
    }

    private static void ApplyAssessment(DashboardCommandCenterSnapshot snapshot, GalnoNorAssessmentSession? assessment)
    {
        if (assessment is null)
        {
            return;
        }

        snapshot.AssessmentAvailable = true;
        snapshot.AssessmentFresh = assessment.IsFresh;
        // Takes the first non-null time in this order: assessed, completed, started, created.
        snapshot.AssessedAt = assessment.AssessedAt ?? assessment.CompletedAt ?? assessment.StartedAt ?? assessment.CreatedAt;
        snapshot.CompletedComponentCount = assessment.CompletedComponentCount;
        snapshot.WarningComponentCount = assessment.WarningComponentCount;
        snapshot.FailedComponentCount = assessment.FailedComponentCount;

        var monitoring = assessment.Monitoring;
        // Without monitoring data, the monitoring fields stay at their defaults while the
        // assessment fields above remain set.
        if (monitoring is null)
        {
            return;
        }

        snapshot.MonitoringActiveAlertCount = monitoring.ActiveAlertCount;
        snapshot.ScheduledScansConfigured = monitoring.ScheduledScansConfigured;
        snapshot.LastScheduledScanAt = monitoring.LastScheduledScanAt;
        snapshot.NextScheduledScanAt = monitoring.NextScheduledScanAt;
    }

    private static void ApplyActionCenter(
        DashboardCommandCenterSnapshot snapshot,
        UnifiedActionCenterResult? actionCenter,
        int topActionCount)
    {
        if (actionCenter is null)
        {
            return;
        }

        // A missing summary is replaced by an empty one, so its counts come from that type's
        // defaults.
        var summary = actionCenter.Summary ?? new UnifiedActionSummary();
        snapshot.TotalActionCount = summary.TotalCount;
        // The open count comes from the list itself, not the summary, so it can differ from
        // TotalCount.
        snapshot.OpenActionCount = actionCenter.OpenActions?.Count ?? 0;
        snapshot.CriticalActionCount = summary.CriticalCount;
        snapshot.AttentionActionCount = summary.AttentionCount;
        snapshot.ObserveActionCount = summary.ObserveCount;
        snapshot.InformationActionCount = summary.InformationCount;
        snapshot.SmartScanActionCount = actionCenter.SmartScanActionCount;
        snapshot.MonitoringActionCount = actionCenter.MonitoringActionCount;
        snapshot.SystemHealthActionCount = actionCenter.SystemHealthActionCount;
        snapshot.DriverRecommendationActionCount = actionCenter.DriverRecommendationActionCount;

        // When there is no open list, TopActions is left as constructed.
        if (actionCenter.OpenActions is null)
        {
            return;
        }

        // No sorting happens here, so the first N actions in the incoming order become the top
        // actions.
        snapshot.TopActions = actionCenter.OpenActions
            .Take(topActionCount)
            .Select(BuildTopAction)
            .ToList();
    }

    private static DashboardTopAction BuildTopAction(UnifiedActionItem action)
    {
        // Null strings become empty, and EvidenceAt prefers UpdatedAt, then EvidenceAt, then
        // CreatedAt.
        return new DashboardTopAction
        {
            Id = action.Id ?? string.Empty,
            Title = action.Title ?? string.Empty,
            Summary = action.Summary ?? string.Empty,
            Severity = action.Severity.ToString(),
            Source = action.Source.ToString(),
            ReviewTarget = action.ReviewTarget ?? string.Empty,
            ActionLabel = action.ActionLabel ?? string.Empty,
            EvidenceAt = action.UpdatedAt ?? action.EvidenceAt ?? action.CreatedAt,
        };
    }

    private static void ApplyOverallStatus(DashboardCommandCenterSnapshot snapshot)
    {
        // The first matching branch wins, so 1 critical and 3 attention actions give "Critical
        // action needs review" with detail "N open actions • 1 critical".
        if (snapshot.CriticalActionCount > 0)
        {
            snapshot.OverallStatus = "Critical action needs review";
            snapshot.OverallDetail = $"{snapshot.OpenActionCount} open action{PluralSuffix(snapshot.OpenActionCount)} • {snapshot.CriticalActionCount} critical";
            return;
        }

        if (snapshot.AttentionActionCount > 0)
        {
            snapshot.OverallStatus = "Attention needed";
            snapshot.OverallDetail = $"{snapshot.OpenActionCount} open action{PluralSuffix(snapshot.OpenActionCount)} • {snapshot.AttentionActionCount} attention";
            return;
        }

        if (snapshot.ObserveActionCount > 0)
        {
            snapshot.OverallStatus = "Review recommended";
            snapshot.OverallDetail = $"{snapshot.OpenActionCount} open action{PluralSuffix(snapshot.OpenActionCount)} • {snapshot.ObserveActionCount} observe";
            return;
        }

        // Reached only when the critical, attention and observe counts are all zero, so any open
        // actions left are described as informational.
        if (snapshot.AssessmentAvailable)
        {
            snapshot.OverallStatus = snapshot.AssessmentFresh ? "PC status current" : "PC status needs refresh";
            snapshot.OverallDetail = snapshot.OpenActionCount > 0
                ? $"{snapshot.OpenActionCount} informational action{PluralSuffix(snapshot.OpenActionCount)} available"
                : "No open actions currently require review.";
            return;
        }

        // With no assessment, open actions are described as saved rather than informational.
        snapshot.OverallStatus = "No assessment available";
        snapshot.OverallDetail = snapshot.OpenActionCount > 0
            ? $"{snapshot.OpenActionCount} saved action{PluralSuffix(snapshot.OpenActionCount)} available"
            : "Run Smart Scan or refresh the Dashboard to collect current evidence.";
    }

    /// <summary>
    /// Only a count of exactly 1 drops the "s", so 0 reads "0 open actions".
    /// </summary>
    private static string PluralSuffix(int count) => count == 1 ? string.Empty : "s";
}
