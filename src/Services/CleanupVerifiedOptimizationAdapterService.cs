/*
 * Turns cleanup scan data and a cleanup execution result into metric snapshots, comparison rules
 * and summary text for a verified optimization session, without touching any files. A caller
 * creates the session through the coordinator and captures before-metrics from the selected
 * categories. After the cleanup has run, it captures after-metrics from the execution result and,
 * optionally, from a fresh scan. Both captures and BuildComparisonRules use the key constants
 * declared at the top, so before and after snapshots can be paired by key. Selected categories are
 * filtered to non-null entries with eligible items, and captured byte and count values are floored
 * at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Converts a cleanup execution result into backend-owned evidence for the native Verified Optimization Report.
/// This service does not delete files.
/// </summary>
public sealed class CleanupVerifiedOptimizationAdapterService
{
    /// <summary>
    /// These keys pair before snapshots, after snapshots and comparison rules, so a value must stay
    /// identical in all three places or the comparison for that metric no longer matches.
    /// </summary>
    public const string SystemDriveFreeBytesKey = "cleanup.system-drive-free-bytes";
    /// <summary>
    /// Captured only in the before snapshot, and its rule is informational.
    /// </summary>
    public const string SelectedCleanupBytesKey = "cleanup.selected-bytes";
    public const string RemainingCleanupBytesKey = "cleanup.remaining-selected-bytes";
    /// <summary>
    /// This key and the two below it are captured only after cleanup.
    /// </summary>
    public const string ReclaimedBytesKey = "cleanup.reclaimed-bytes";
    public const string FilesRemovedKey = "cleanup.files-removed";
    public const string FilesSkippedKey = "cleanup.files-skipped";
    public const string CategoriesReclaimedKey = "cleanup.categories-reclaimed";

    /// <summary>
    /// Builds a Verified Optimization session for a user-selected cleanup action.
    /// </summary>
    public VerifiedOptimizationSession CreateSession(
        VerifiedOptimizationSessionCoordinator coordinator,
        IEnumerable<CleanupCategoryResult> selected)
    {
        // Only the coordinator is checked here; a null selection is turned into an empty list by
        // NormalizeSelected.
        ArgumentNullException.ThrowIfNull(coordinator);

        var selectedItems = NormalizeSelected(selected);
        // Negative BytesFound values count as zero, so categories reporting 500 MB and -1 give a
        // total of 500 MB.
        var selectedBytes = selectedItems.Sum(item => Math.Max(0, item.BytesFound));

        // The description switches between "category" and "categories" by count, so one item reads
        // "1 cleanup category selected • …".
        return coordinator.CreateSession(
            VerifiedOptimizationDomain.Cleanup,
            "cleanup.selected-items",
            "Clean Selected Items",
            $"{selectedItems.Count} cleanup categor{(selectedItems.Count == 1 ? "y" : "ies")} selected • {CleanupService.FormatBytes(selectedBytes)} identified before cleanup.",
            "Cleanup",
            null);
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureBeforeMetrics(IEnumerable<CleanupCategoryResult> selected)
    {
        var selectedItems = NormalizeSelected(selected);
        var selectedBytes = selectedItems.Sum(item => Math.Max(0, item.BytesFound));
        // A negative reading from the drive query is recorded as 0.
        var systemDriveFreeBytes = Math.Max(0, CleanupService.GetSystemDriveFreeBytes());
        // One timestamp is shared by every snapshot in this capture, so they all carry the same
        // CapturedAt.
        var now = DateTimeOffset.Now;

        // Before cleanup, the remaining opportunity equals the selected total, which gives the
        // after capture under the same key a baseline for its lower-is-better rule.
        return new List<VerificationMetricSnapshot>
        {
            NewBytesMetric(
                SystemDriveFreeBytesKey,
                "System Drive Free Space",
                systemDriveFreeBytes,
                CleanupService.FormatBytes(systemDriveFreeBytes),
                "CleanupService.GetSystemDriveFreeBytes",
                now),
            NewBytesMetric(
                SelectedCleanupBytesKey,
                "Selected Cleanup Opportunity",
                selectedBytes,
                CleanupService.FormatBytes(selectedBytes),
                "Cleanup scan snapshot",
                now),
            NewBytesMetric(
                RemainingCleanupBytesKey,
                "Remaining Selected Cleanup Opportunity",
                selectedBytes,
                CleanupService.FormatBytes(selectedBytes),
                "Cleanup scan snapshot",
                now),
        };
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureAfterMetrics(
        CleanupExecutionResult result,
        IEnumerable<CleanupCategoryResult>? postCleanupCategories = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        // As in the before capture, one timestamp is shared by every snapshot here.
        var now = DateTimeOffset.Now;
        var systemDriveFreeBytes = Math.Max(0, CleanupService.GetSystemDriveFreeBytes());
        // Without a rescan, the remaining total is estimate minus reclaimed, floored at zero, so
        // 800 MB estimated and 900 MB reclaimed gives 0. With a rescan, eligible categories are
        // summed with the same filter and clamping used for the selection.
        var remainingSelectedBytes = postCleanupCategories is null
            ? Math.Max(0, result.EstimatedSelectedBytes - result.ReclaimedBytes)
            : postCleanupCategories
                .Where(item => item is not null && item.HasEligibleItems)
                .Sum(item => Math.Max(0, item.BytesFound));

        // The selected-bytes key is not captured here, while the reclaimed and count keys exist
        // only in this capture.
        var metrics = new List<VerificationMetricSnapshot>
        {
            NewBytesMetric(
                SystemDriveFreeBytesKey,
                "System Drive Free Space",
                systemDriveFreeBytes,
                CleanupService.FormatBytes(systemDriveFreeBytes),
                "CleanupService.GetSystemDriveFreeBytes",
                now),
            NewBytesMetric(
                RemainingCleanupBytesKey,
                "Remaining Selected Cleanup Opportunity",
                remainingSelectedBytes,
                CleanupService.FormatBytes(remainingSelectedBytes),
                postCleanupCategories is null ? "Cleanup execution result" : "Post-cleanup scan snapshot",
                now),
            NewBytesMetric(
                ReclaimedBytesKey,
                "Space Reclaimed",
                Math.Max(0, result.ReclaimedBytes),
                CleanupService.FormatBytes(Math.Max(0, result.ReclaimedBytes)),
                "Cleanup execution result",
                now),
            NewCountMetric(
                FilesRemovedKey,
                "Files / Items Removed",
                Math.Max(0, result.FilesDeleted),
                "Cleanup execution result",
                now),
            NewCountMetric(
                FilesSkippedKey,
                "Files / Items Skipped",
                Math.Max(0, result.FilesSkipped),
                "Cleanup execution result",
                now),
            NewCountMetric(
                CategoriesReclaimedKey,
                "Categories Reclaiming Space",
                Math.Max(0, result.CategoriesReclaimed),
                "Cleanup execution result",
                now),
        };

        return metrics;
    }

    /// <summary>
    /// Only the free-space and remaining-opportunity rules carry tolerances and texts, and every
    /// other key is marked informational with just a direction.
    /// </summary>
    public IReadOnlyList<VerificationMetricComparisonRule> BuildComparisonRules()
    {
        return new List<VerificationMetricComparisonRule>
        {
            new()
            {
                // Free space must rise to count as improved, with a 16 MiB absolute tolerance and
                // a 0.02 relative tolerance percent. The remaining opportunity below must fall,
                // with 1 MiB and 1.0 percent.
                Key = SystemDriveFreeBytesKey,
                Direction = VerificationMetricDirection.HigherIsBetter,
                AbsoluteTolerance = 16L * 1024L * 1024L,
                RelativeTolerancePercent = 0.02,
                ImprovementText = "Free space increased",
                RegressionText = "Free space decreased",
                UnchangedText = "Free space was effectively unchanged",
            },
            new()
            {
                Key = RemainingCleanupBytesKey,
                Direction = VerificationMetricDirection.LowerIsBetter,
                AbsoluteTolerance = 1L * 1024L * 1024L,
                RelativeTolerancePercent = 1.0,
                ImprovementText = "Cleanup opportunity decreased",
                RegressionText = "Cleanup opportunity increased",
                UnchangedText = "Cleanup opportunity was effectively unchanged",
            },
            new()
            {
                Key = SelectedCleanupBytesKey,
                Direction = VerificationMetricDirection.Informational,
            },
            new()
            {
                Key = ReclaimedBytesKey,
                Direction = VerificationMetricDirection.Informational,
            },
            new()
            {
                Key = FilesRemovedKey,
                Direction = VerificationMetricDirection.Informational,
            },
            new()
            {
                Key = FilesSkippedKey,
                Direction = VerificationMetricDirection.Informational,
            },
            new()
            {
                Key = CategoriesReclaimedKey,
                Direction = VerificationMetricDirection.Informational,
            },
        };
    }

    /// <summary>
    /// Raw result values are used here without clamping, unlike the captured metrics.
    /// </summary>
    public string BuildActionResultSummary(CleanupExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The skipped count appears only when it is positive.
        var skipSuffix = result.FilesSkipped > 0 ? $" • {result.FilesSkipped} skipped" : string.Empty;
        // "file/item" takes an "s" for every count except 1, including 0.
        return $"{CleanupService.FormatBytes(result.ReclaimedBytes)} reclaimed • {result.FilesDeleted} file/item{(result.FilesDeleted == 1 ? string.Empty : "s")} removed{skipSuffix}";
    }

    /// <summary>
    /// Builds a bullet-joined detail line, e.g. "Selected estimate: … • Reclaimed: … • Categories
    /// reclaiming space: 2/3 • …".
    /// </summary>
    public string BuildActionResultDetail(CleanupExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var parts = new List<string>
        {
            $"Selected estimate: {CleanupService.FormatBytes(result.EstimatedSelectedBytes)}",
            $"Reclaimed: {CleanupService.FormatBytes(result.ReclaimedBytes)}",
            $"Categories reclaiming space: {result.CategoriesReclaimed}/{result.CategoriesAttempted}",
            $"Files/items removed: {result.FilesDeleted}",
            $"Files/items skipped: {result.FilesSkipped}",
        };

        // Skip detail and the error count are appended only when non-zero.
        if (result.FilesSkipped > 0)
        {
            parts.Add($"Skip detail: {result.SkipSummary}");
        }

        if (result.Errors.Count > 0)
        {
            parts.Add($"Cleanup reported {result.Errors.Count} error{(result.Errors.Count == 1 ? string.Empty : "s")}.");
        }

        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Returns false only when errors were reported and nothing was deleted, reclaimed or skipped.
    /// Errors together with a single skipped file still count as success.
    /// </summary>
    public bool WasCleanupActionSuccessful(CleanupExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Errors.Count is read without a null check.
        return result.Errors.Count == 0 ||
               result.FilesDeleted > 0 ||
               result.ReclaimedBytes > 0 ||
               result.FilesSkipped > 0;
    }

    /// <summary>
    /// Null input yields an empty list, and null or ineligible entries are dropped. The list is
    /// materialized so that Count and Sum in the callers enumerate the selection only once.
    /// </summary>
    private static List<CleanupCategoryResult> NormalizeSelected(IEnumerable<CleanupCategoryResult>? selected)
    {
        return selected?
            .Where(item => item is not null && item.HasEligibleItems)
            .ToList() ?? new List<CleanupCategoryResult>();
    }

    /// <summary>
    /// The caller supplies the formatted display text, and the unit is fixed to "bytes".
    /// </summary>
    private static VerificationMetricSnapshot NewBytesMetric(
        string key,
        string label,
        long value,
        string displayValue,
        string source,
        DateTimeOffset capturedAt)
    {
        return new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "bytes",
            NumericValue = value,
            DisplayValue = displayValue,
            EvidenceSource = source,
            CapturedAt = capturedAt,
        };
    }

    /// <summary>
    /// The display text is the number itself, and the unit is fixed to "count".
    /// </summary>
    private static VerificationMetricSnapshot NewCountMetric(
        string key,
        string label,
        int value,
        string source,
        DateTimeOffset capturedAt)
    {
        return new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "count",
            NumericValue = value,
            DisplayValue = value.ToString(),
            EvidenceSource = source,
            CapturedAt = capturedAt,
        };
    }
}
