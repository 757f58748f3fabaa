/*
 * Runs a self-contained validation of UnifiedActionCenterService. Run captures one timestamp and
 * builds fixed Smart Scan, Monitoring, System Health and driver workflow inputs as offsets from
 * it. It passes all four to BuildResult, then compares the returned feed against hard-coded
 * expectations: per-source counts, deduplication, open filtering, severity totals and ordering,
 * and healthy exclusion. Each outcome is collected as a TestCheck, and BuildReport turns the list
 * into a plain-text report with an overall PASS/FAIL line and a feed snapshot. The expected
 * numbers are tied to the exact fixtures below, so changing any builder means updating the
 * matching checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedActionCenterTestHarnessService
{
    /// <summary>
    /// A single service instance reused across Run calls; the harness keeps no other state, and
    /// each Run builds fresh inputs.
    /// </summary>
    private readonly UnifiedActionCenterService _actionCenterService = new();

    /// <summary>
    /// Deterministic validation of the Unified Action Center. It feeds synthetic historical
    /// artifacts into the existing Unified Action Center adapter.
    /// </summary>
    public string Run()
    {
        // Captured once so every fixture timestamp is an offset from the same instant. This keeps
        // their relative order identical on every run; for example, the resolved duplicate is
        // always created at -10 min and the active one at -6 min.
        DateTimeOffset now = DateTimeOffset.Now;

        SmartScanResult smartScan = BuildSmartScan(now);
        List<ScheduledAlertItem> monitoring = BuildMonitoringAlerts(now);
        SystemHealthResult systemHealth = BuildSystemHealth(now);
        DriverRecommendationWorkflowResult draftWorkflow =
            BuildDriverWorkflow(now);

        // All four sources go into one call, and every check below reads only the returned feed.
        UnifiedActionCenterResult feed =
            _actionCenterService.BuildResult(
                smartScan,
                monitoring,
                systemHealth,
                draftWorkflow);

        var checks = new List<TestCheck>();

        AddCheck(
            checks,
            "Smart Scan source count",
            feed.SmartScanActionCount == 2,
            $"Expected 2, actual {feed.SmartScanActionCount}");

        // Three alerts are built, including the two that share a dedupe key, so this count is
        // taken before the duplicate is merged away.
        AddCheck(
            checks,
            "Monitoring source count",
            feed.MonitoringActionCount == 3,
            $"Expected 3 before aggregation, actual {feed.MonitoringActionCount}");

        // Three categories are built; the Healthy one is expected not to count.
        AddCheck(
            checks,
            "System Health source count",
            feed.SystemHealthActionCount == 2,
            $"Expected 2 non-healthy categories, actual {feed.SystemHealthActionCount}");

        AddCheck(
            checks,
            "Driver Recommendation source count",
            feed.DriverRecommendationActionCount == 2,
            $"Expected 2, actual {feed.DriverRecommendationActionCount}");

        // The raw total is 2 + 3 + 2 + 2 = 9. Dropping one of the two alerts sharing
        // "test-monitoring-shared" gives 8.
        AddCheck(
            checks,
            "Cross-feed deduplication",
            feed.Actions.Count == 8,
            $"Expected 8 after one Monitoring duplicate is removed, " +
            $"actual {feed.Actions.Count}");

        // Of the 8, only the dismissed driver item is expected to be closed, which gives 7; the
        // acknowledged alert still counts as open.
        AddCheck(
            checks,
            "Open-action filtering",
            feed.OpenActions.Count == 7,
            $"Expected 7 open actions, actual {feed.OpenActions.Count}");

        AddCheck(
            checks,
            "Summary total",
            feed.Summary.TotalCount == 8,
            $"Expected 8, actual {feed.Summary.TotalCount}");

        AddCheck(
            checks,
            "Summary open count",
            feed.Summary.ActiveCount == 7,
            $"Expected 7, actual {feed.Summary.ActiveCount}");

        // The four buckets sum to 1 + 3 + 3 + 1 = 8, the same as the total, so every action is
        // expected to land in exactly one severity bucket.
        AddCheck(
            checks,
            "Severity counts",
            feed.Summary.CriticalCount == 1 &&
            feed.Summary.AttentionCount == 3 &&
            feed.Summary.ObserveCount == 3 &&
            feed.Summary.InformationCount == 1,
            $"Expected Critical 1 / Attention 3 / Observe 3 / " +
            $"Information 1, actual {feed.Summary.CriticalCount} / " +
            $"{feed.Summary.AttentionCount} / " +
            $"{feed.Summary.ObserveCount} / " +
            $"{feed.Summary.InformationCount}");

        // Case-insensitive lookup of the surviving entry for the shared key. It yields null if
        // both duplicates were dropped or the key was not carried into the action.
        UnifiedActionItem? hardwareMonitoring =
            feed.Actions.FirstOrDefault(action =>
                string.Equals(
                    action.DedupeKey,
                    "test-monitoring-shared",
                    StringComparison.OrdinalIgnoreCase));

        // The duplicate pair is an active Warning created at -6 min and a resolved Critical
        // created at -10 min. Passing requires the active one to win, reported with Attention
        // severity, even though the resolved one carried the higher severity.
        AddCheck(
            checks,
            "Deduplication lifecycle preference",
            hardwareMonitoring is not null &&
            hardwareMonitoring.State == UnifiedActionState.Active &&
            hardwareMonitoring.Severity == UnifiedActionSeverity.Attention,
            hardwareMonitoring is null
                ? "Expected active duplicate winner, but none was found."
                : $"Winner state {hardwareMonitoring.State}, " +
                  $"severity {hardwareMonitoring.Severity}");

        AddCheck(
            checks,
            "Acknowledged remains open",
            feed.OpenActions.Any(action =>
                action.State == UnifiedActionState.Acknowledged),
            "Expected one acknowledged Monitoring item in OpenActions.");

        AddCheck(
            checks,
            "Dismissed is closed",
            feed.Actions.Any(action =>
                action.State == UnifiedActionState.Dismissed) &&
            !feed.OpenActions.Any(action =>
                action.State == UnifiedActionState.Dismissed),
            "Expected dismissed Driver Recommendation in full feed only.");

        // FindIndex returns -1 when nothing matches, so the check below also requires both indexes
        // to be non-negative before comparing. Only the first Active Attention and the first
        // Active Observe positions are compared.
        int activeAttention = feed.Actions.FindIndex(action =>
            action.State == UnifiedActionState.Active &&
            action.Severity == UnifiedActionSeverity.Attention);

        int activeObserve = feed.Actions.FindIndex(action =>
            action.State == UnifiedActionState.Active &&
            action.Severity == UnifiedActionSeverity.Observe);

        AddCheck(
            checks,
            "Severity ordering inside Active state",
            activeAttention >= 0 &&
            activeObserve >= 0 &&
            activeAttention < activeObserve,
            $"Active Attention index {activeAttention}, " +
            $"Active Observe index {activeObserve}");

        // Matches on SourceId, relying on the category Id "test-healthy" being used as the
        // action's source id.
        AddCheck(
            checks,
            "Healthy System Health category excluded",
            !feed.Actions.Any(action =>
                string.Equals(
                    action.SourceId,
                    "test-healthy",
                    StringComparison.OrdinalIgnoreCase)),
            "Healthy category should not become a Unified Action.");

        return BuildReport(checks, feed);
    }

    /// <summary>
    /// Two findings, one Attention and one Observe, both expected to surface as Smart Scan actions.
    /// </summary>
    private static SmartScanResult BuildSmartScan(DateTimeOffset now)
    {
        return new SmartScanResult
        {
            ScannedAt = now.LocalDateTime,
            Findings = new List<SmartScanFinding>
            {
                new()
                {
                    Id = "test-smart-attention",
                    Category = SmartScanFindingCategory.Storage,
                    Severity = SmartScanFindingSeverity.Attention,
                    Title = "Test Smart Scan attention",
                    Summary = "Controlled attention finding.",
                    Detail = "Validation only.",
                    ReviewTarget = "Storage",
                    EvidenceSource = "6I8 Test Harness",
                    EvidenceAt = now.AddMinutes(-8)
                },
                new()
                {
                    Id = "test-smart-observe",
                    Category = SmartScanFindingCategory.Performance,
                    Severity = SmartScanFindingSeverity.Observe,
                    Title = "Test Smart Scan observe",
                    Summary = "Controlled observe finding.",
                    Detail = "Validation only.",
                    ReviewTarget = "Performance",
                    EvidenceSource = "6I8 Test Harness",
                    EvidenceAt = now.AddMinutes(-7)
                }
            }
        };
    }

    /// <summary>
    /// The first two alerts share a dedupe key to exercise merging. The third has its own key and
    /// an AcknowledgedAt value, so it stays distinct and tests acknowledged-but-open handling.
    /// </summary>
    private static List<ScheduledAlertItem> BuildMonitoringAlerts(
        DateTimeOffset now)
    {
        return new List<ScheduledAlertItem>
        {
            new()
            {
                Id = "test-monitor-active",
                CreatedAt = now.AddMinutes(-6),
                Severity = ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.SystemHealth,
                Title = "Test active Monitoring alert",
                Message = "Controlled active alert.",
                DedupeKey = "test-monitoring-shared"
            },
            new()
            {
                Id = "test-monitor-resolved-duplicate",
                CreatedAt = now.AddMinutes(-10),
                Severity = ScheduledAlertSeverity.Critical,
                Type = ScheduledAlertType.SystemHealth,
                Title = "Test resolved duplicate",
                Message = "Controlled resolved duplicate.",
                DedupeKey = "test-monitoring-shared",
                ResolvedAt = now.AddMinutes(-5),
                ResolutionNote = "Resolved for validation."
            },
            new()
            {
                Id = "test-monitor-acknowledged",
                CreatedAt = now.AddMinutes(-4),
                Severity = ScheduledAlertSeverity.Critical,
                Type = ScheduledAlertType.DriverRecommendation,
                Title = "Test acknowledged critical alert",
                Message = "Controlled acknowledged alert.",
                DedupeKey = "test-monitoring-ack",
                AcknowledgedAt = now.AddMinutes(-3)
            }
        };
    }

    /// <summary>
    /// One Attention, one Observe and one Healthy category, all with evidence at -2 min; only the
    /// first two should become actions.
    /// </summary>
    private static SystemHealthResult BuildSystemHealth(DateTimeOffset now)
    {
        return new SystemHealthResult
        {
            EvaluatedAt = now.AddMinutes(-2),
            Categories = new List<SystemHealthCategoryResult>
            {
                new()
                {
                    Id = "test-health-attention",
                    Title = "Test health attention",
                    State = SystemHealthState.Attention,
                    StatusText = "Attention",
                    Summary = "Controlled health attention.",
                    Detail = "Validation only.",
                    EvidenceSource = "6I8 Test Harness",
                    EvidenceAt = now.AddMinutes(-2)
                },
                new()
                {
                    Id = "test-health-observe",
                    Title = "Test health observe",
                    State = SystemHealthState.Observe,
                    StatusText = "Observe",
                    Summary = "Controlled health observation.",
                    Detail = "Validation only.",
                    EvidenceSource = "6I8 Test Harness",
                    EvidenceAt = now.AddMinutes(-2)
                },
                new()
                {
                    Id = "test-healthy",
                    Title = "Test healthy category",
                    State = SystemHealthState.Healthy,
                    StatusText = "Healthy",
                    Summary = "This category must be excluded.",
                    EvidenceSource = "6I8 Test Harness",
                    EvidenceAt = now.AddMinutes(-2)
                }
            }
        };
    }

    /// <summary>
    /// One current offer marked for review, and one no-longer-current offer with DismissedAt set.
    /// The second is the dismissed action that the closed-state checks look for.
    /// </summary>
    private static DriverRecommendationWorkflowResult BuildDriverWorkflow(
        DateTimeOffset now)
    {
        return new DriverRecommendationWorkflowResult
        {
            EvaluatedAt = now.AddMinutes(-1),
            WorkflowAvailable = true,
            Items = new List<DriverRecommendationWorkflowItem>
            {
                new()
                {
                    RecommendationKey = "test-driver-current",
                    DeviceName = "Test Current Driver",
                    InstalledVersion = "1.0",
                    OfferedVersion = "1.1",
                    IsCurrentOffer = true,
                    IsMarkedForReview = true,
                    ReviewMarkedAt = now.AddMinutes(-1)
                },
                new()
                {
                    RecommendationKey = "test-driver-dismissed",
                    DeviceName = "Test Dismissed Driver",
                    InstalledVersion = "2.0",
                    OfferedVersion = "2.1",
                    IsCurrentOffer = false,
                    DismissedAt = now.AddSeconds(-30)
                }
            }
        };
    }

    /// <summary>
    /// Records the outcome without throwing, so every check still runs after an earlier one fails.
    /// </summary>
    private static void AddCheck(
        List<TestCheck> checks,
        string name,
        bool passed,
        string detail)
    {
        checks.Add(new TestCheck(name, passed, detail));
    }

    private static string BuildReport(
        IReadOnlyList<TestCheck> checks,
        UnifiedActionCenterResult result)
    {
        int passed = checks.Count(check => check.Passed);

        var builder = new StringBuilder();
        builder.AppendLine(
            "GalnoNor Phase 6I8 - Unified Action Center Validation");
        builder.AppendLine(
            "===================================================");
        builder.AppendLine();
        // Overall PASS requires the passed count to equal the check count; an empty list would
        // also report PASS, since 0 equals 0.
        builder.AppendLine($"RESULT: {(passed == checks.Count ? "PASS" : "FAIL")}");
        builder.AppendLine($"Checks: {passed}/{checks.Count}");
        builder.AppendLine();

        foreach (TestCheck check in checks)
        {
            builder.Append(check.Passed ? "[PASS] " : "[FAIL] ");
            builder.AppendLine(check.Name);

            // Detail is printed only for failures, so a passing report stays at one line per
            // check.
            if (!check.Passed)
            {
                builder.AppendLine($"       {check.Detail}");
            }
        }

        builder.AppendLine();
        // The snapshot prints the feed figures whatever the outcome, so a failing report shows the
        // actual values beside the check names.
        builder.AppendLine("Feed snapshot:");
        builder.AppendLine($"  Total: {result.Actions.Count}");
        builder.AppendLine($"  Open: {result.OpenActions.Count}");
        builder.AppendLine($"  Critical: {result.Summary.CriticalCount}");
        builder.AppendLine($"  Attention: {result.Summary.AttentionCount}");
        builder.AppendLine($"  Observe: {result.Summary.ObserveCount}");
        builder.AppendLine($"  Information: {result.Summary.InformationCount}");

        return builder.ToString();
    }

    /// <summary>
    /// Immutable result of one check. Detail holds the expected-versus-actual text, which the
    /// report prints only when Passed is false.
    /// </summary>
    private sealed record TestCheck(
        string Name,
        bool Passed,
        string Detail);
}
