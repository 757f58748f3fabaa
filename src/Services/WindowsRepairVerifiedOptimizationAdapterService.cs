/*
 * Turns the outcome of a Windows repair sequence into input for the verified-optimization flow. It
 * creates a session through the coordinator, captures metric snapshots from the baseline run and
 * from the post-repair run, builds comparison rules keyed by the same constants, and writes
 * summary and detail text. Health states become numeric scores so that before and after values
 * share one scale. Diagnostics that were never recorded are left out of the snapshot lists rather
 * than filled in. The class keeps no fields beyond its key constants.
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class WindowsRepairVerifiedOptimizationAdapterService
{
    /// <summary>
    /// These keys tie each captured snapshot to the comparison rule with the same key in
    /// BuildComparisonRules, so renaming one here changes both sides.
    /// </summary>
    public const string SfcHealthStateKey = "windows-repair.sfc-health-state";
    public const string DismHealthStateKey = "windows-repair.dism-health-state";
    public const string SequenceCompletedKey = "windows-repair.sequence-completed";
    public const string VerificationHealthyKey = "windows-repair.verification-healthy";

    public VerifiedOptimizationSession CreateSession(
        VerifiedOptimizationSessionCoordinator coordinator,
        string? operation = null)
    {
        ArgumentNullException.ThrowIfNull(coordinator);

        // A null or blank operation falls back to the default name. Otherwise surrounding
        // whitespace is trimmed before the name becomes the session title.
        var normalizedOperation = string.IsNullOrWhiteSpace(operation)
            ? "Windows Integrity Repair"
            : operation.Trim();
        // The action id is chosen by a case-insensitive substring test, so "Microsoft Online
        // Repair" and "online scan" both pick the online action, and any name without "Online"
        // picks the integrity action.
        var onlineRepair = normalizedOperation.Contains("Online", StringComparison.OrdinalIgnoreCase);
        var actionId = onlineRepair
            ? "windows-repair.microsoft-online-repair"
            : "windows-repair.integrity-repair";
        var description = onlineRepair
            ? "User-confirmed Microsoft online Windows repair with post-repair SFC/DISM verification."
            : "User-confirmed Windows integrity repair with baseline and post-repair SFC/DISM verification.";

        return coordinator.CreateSession(
            VerifiedOptimizationDomain.WindowsRepair,
            actionId,
            normalizedOperation,
            description,
            "WindowsRepair");
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureBeforeMetrics(RepairSequenceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The list can hold zero, one or two snapshots, because AddDiagnosticMetric skips any
        // baseline diagnostic that is null.
        var metrics = new List<VerificationMetricSnapshot>();
        AddDiagnosticMetric(
            metrics,
            SfcHealthStateKey,
            "System File Integrity",
            result.BaselineSfc,
            "Baseline SFC verification",
            isSfc: true);
        AddDiagnosticMetric(
            metrics,
            DismHealthStateKey,
            "Windows Component Store",
            result.BaselineDism,
            "Baseline DISM ScanHealth",
            isSfc: false);

        return metrics;
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureAfterMetrics(RepairSequenceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var metrics = new List<VerificationMetricSnapshot>();
        AddDiagnosticMetric(
            metrics,
            SfcHealthStateKey,
            "System File Integrity",
            result.VerificationSfc,
            "Post-repair SFC verification",
            isSfc: true);
        AddDiagnosticMetric(
            metrics,
            DismHealthStateKey,
            "Windows Component Store",
            result.VerificationDism,
            "Post-repair DISM ScanHealth",
            isSfc: false);

        // An unset completion time (default) is replaced by the current local time, and both
        // sequence-level snapshots share this one timestamp.
        var capturedAt = result.CompletedAt == default ? DateTimeOffset.Now : result.CompletedAt;
        // Completion and final verification are stored as 1 or 0 beside the health scores, but
        // their rules below mark them as informational only.
        metrics.Add(new VerificationMetricSnapshot
        {
            Key = SequenceCompletedKey,
            Label = "Repair Sequence Completed",
            Unit = "state",
            NumericValue = result.Completed ? 1 : 0,
            DisplayValue = result.Completed ? "Yes" : "No",
            EvidenceSource = nameof(RepairSequenceResult),
            CapturedAt = capturedAt
        });
        metrics.Add(new VerificationMetricSnapshot
        {
            Key = VerificationHealthyKey,
            Label = "Final Verification Acceptable",
            Unit = "state",
            NumericValue = result.VerificationHealthy ? 1 : 0,
            DisplayValue = result.VerificationHealthy ? "Yes" : "Review Required",
            EvidenceSource = nameof(RepairSequenceResult),
            CapturedAt = capturedAt
        });

        return metrics;
    }

    public IReadOnlyList<VerificationMetricComparisonRule> BuildComparisonRules()
        =>
        [
            new VerificationMetricComparisonRule
            {
                // Scores come from TryGetHealthScore, so a move from 1 (Needs Attention) to 3
                // (Healthy) is a rise under HigherIsBetter. Both tolerances are zero.
                Key = SfcHealthStateKey,
                Direction = VerificationMetricDirection.HigherIsBetter,
                AbsoluteTolerance = 0,
                RelativeTolerancePercent = 0,
                ImprovementText = "System-file integrity state improved",
                RegressionText = "System-file integrity state moved to a less healthy state",
                UnchangedText = "System-file integrity state was unchanged"
            },
            new VerificationMetricComparisonRule
            {
                Key = DismHealthStateKey,
                Direction = VerificationMetricDirection.HigherIsBetter,
                AbsoluteTolerance = 0,
                RelativeTolerancePercent = 0,
                ImprovementText = "Component-store health improved",
                RegressionText = "Component-store health moved to a less healthy state",
                UnchangedText = "Component-store health state was unchanged"
            },
            new VerificationMetricComparisonRule
            {
                Key = SequenceCompletedKey,
                Direction = VerificationMetricDirection.Informational
            },
            new VerificationMetricComparisonRule
            {
                Key = VerificationHealthyKey,
                Direction = VerificationMetricDirection.Informational
            }
        ];

    public string BuildActionResultSummary(RepairSequenceResult result, string? operation = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        var normalizedOperation = string.IsNullOrWhiteSpace(operation)
            ? "Windows Integrity Repair"
            : operation.Trim();

        // Completion is checked before verification, so an incomplete sequence reports failure
        // even when VerificationHealthy is true.
        if (!result.Completed)
        {
            return $"{normalizedOperation} did not complete successfully.";
        }

        if (!result.VerificationHealthy)
        {
            return $"{normalizedOperation} completed, but final verification requires review.";
        }

        return $"{normalizedOperation} completed and final verification is acceptable.";
    }

    public string BuildActionResultDetail(RepairSequenceResult result, string? operation = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Each diagnostic goes through DiagnosticSummary, so a step with no recorded result shows
        // "Not recorded" instead of failing.
        var segments = new List<string>
        {
            $"Operation: {SafeText(operation, "Windows Integrity Repair")}",
            $"Completed: {(result.Completed ? "Yes" : "No")}",
            $"Final verification acceptable: {(result.VerificationHealthy ? "Yes" : "Review Required")}",
            $"Before SFC: {DiagnosticSummary(result.BaselineSfc)}",
            $"Before DISM: {DiagnosticSummary(result.BaselineDism)}",
            $"DISM RestoreHealth: {DiagnosticSummary(result.DismRestoreHealth)}",
            $"SFC ScanNow: {DiagnosticSummary(result.SfcScanNow)}",
            $"After DISM: {DiagnosticSummary(result.VerificationDism)}",
            $"After SFC: {DiagnosticSummary(result.VerificationSfc)}"
        };

        // The error segment is added only when the message is non-blank, and it always comes last.
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            segments.Add($"Sequence error: {result.ErrorMessage.Trim()}");
        }

        // Segments are joined into one line, for example "Operation: Windows Integrity Repair |
        // Completed: Yes | ...".
        return string.Join(" | ", segments);
    }

    public bool ActionSucceeded(RepairSequenceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Success depends only on completion, so a completed sequence whose final verification
        // needs review still counts as succeeded here.
        return result.Completed;
    }

    private static void AddDiagnosticMetric(
        ICollection<VerificationMetricSnapshot> metrics,
        string key,
        string label,
        RepairDiagnosticResult? diagnostic,
        string evidenceSource,
        bool isSfc)
    {
        // A diagnostic that was never recorded yields no snapshot, so a key can be missing from
        // one side of a before/after pair.
        if (diagnostic is null)
        {
            return;
        }

        // As with the whole sequence, an unset diagnostic completion time falls back to the
        // current local time.
        var capturedAt = diagnostic.CompletedAt == default
            ? DateTimeOffset.Now
            : diagnostic.CompletedAt;

        metrics.Add(new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "state",
            NumericValue = TryGetHealthScore(diagnostic.State, isSfc),
            DisplayValue = DiagnosticStateText(diagnostic.State),
            EvidenceSource = evidenceSource,
            CapturedAt = capturedAt
        });
    }

    private static double? TryGetHealthScore(
        RepairDiagnosticState state,
        bool isSfc)
    {
        // For SFC, Warning scores 3, the same as Healthy, so a baseline Warning followed by a
        // post-repair Healthy gives equal scores. For DISM, Warning scores 2.
        if (isSfc && state == RepairDiagnosticState.Warning)
        {
            return 3;
        }

        // NotRun, Running and any unlisted state return null, which leaves the snapshot without a
        // numeric value. AdminRequired and Error both score 0.
        return state switch
        {
            RepairDiagnosticState.Healthy => 3,
            RepairDiagnosticState.Warning => 2,
            RepairDiagnosticState.NeedsAttention => 1,
            RepairDiagnosticState.AdminRequired => 0,
            RepairDiagnosticState.Error => 0,
            _ => null
        };
    }

    private static string DiagnosticSummary(RepairDiagnosticResult? result)
    {
        return result is null
            ? "Not recorded"
            : $"{DiagnosticStateText(result.State)} — {SafeText(result.Summary, "No summary")}";
    }

    /// <summary>
    /// Unlisted enum values fall back to the enum's own name.
    /// </summary>
    private static string DiagnosticStateText(RepairDiagnosticState state)
        => state switch
        {
            RepairDiagnosticState.NotRun => "Not Run",
            RepairDiagnosticState.Running => "Running",
            RepairDiagnosticState.Healthy => "Healthy",
            RepairDiagnosticState.Warning => "Warning",
            RepairDiagnosticState.NeedsAttention => "Needs Attention",
            RepairDiagnosticState.AdminRequired => "Administrator Required",
            RepairDiagnosticState.Error => "Error",
            _ => state.ToString()
        };

    /// <summary>
    /// Returns the fallback for null, empty or whitespace-only text, and otherwise the trimmed
    /// value.
    /// </summary>
    private static string SafeText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
