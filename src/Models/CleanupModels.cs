using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One file found by a cleanup scan. Length and write time are the scan snapshot that deletion
/// re-checks.
/// </summary>
public sealed class CleanupFileCandidate
{
    public string Path { get; set; } = string.Empty;

    public long Length { get; set; }

    public DateTime LastWriteTimeUtc { get; set; }
}

public sealed class CleanupCategoryResult
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string SafetyLabel { get; set; } = string.Empty;

    public string AccessNote { get; set; } = string.Empty;

    public string LocationText { get; set; } = string.Empty;

    public bool IsRecommended { get; set; }

    public bool IsSelected { get; set; }

    public bool IsRecycleBin { get; set; }

    public bool IsTemporarilyBlocked { get; set; }

    public string TemporaryBlockReason { get; set; } = string.Empty;

    public long BytesFound { get; set; }

    public int FileCount { get; set; }

    /// <summary>
    /// Normalized roots recorded at scan time; deletion only accepts paths under one of them.
    /// </summary>
    public List<string> ApprovedRoots { get; set; } = new();

    public List<CleanupFileCandidate> Candidates { get; set; } = new();

    /// <summary>
    /// Zero-length files still count as items, so either a size or a count makes a category
    /// eligible.
    /// </summary>
    public bool HasEligibleItems => BytesFound > 0 || FileCount > 0;

    /// <summary>
    /// Plan entitlement is not part of this; the page checks it separately for the Recycle Bin.
    /// </summary>
    public bool IsSelectable => HasEligibleItems && !IsTemporarilyBlocked;

    public string SizeText => CleanupService.FormatBytes(BytesFound);

    public string FileCountText => IsRecycleBin
        ? $"{FileCount:N0} item{(FileCount == 1 ? string.Empty : "s")}"
        : $"{FileCount:N0} file{(FileCount == 1 ? string.Empty : "s")}";

    /// <summary>
    /// Describes how the category is offered, not whether it is currently ticked, because the row
    /// binding is one-way and is not refreshed on every checkbox click.
    /// </summary>
    public string SelectionText => IsTemporarilyBlocked
        ? "Temporarily unavailable until the next Scan Cleanup"
        : !HasEligibleItems
            ? "Nothing eligible to clean"
            : IsRecycleBin
                ? "Optional • never selected automatically"
                : IsRecommended
                    ? "Recommended • selected automatically after scan"
                    : "Optional • review before selecting";
}

public sealed class CleanupScanResult
{
    public DateTime ScannedAt { get; set; } = DateTime.Now;

    public TimeSpan Duration { get; set; }

    public List<CleanupCategoryResult> Categories { get; set; } = new();

    public long TotalEligibleBytes { get; set; }

    public int TotalEligibleFiles { get; set; }
}

public sealed class CleanupCategoryExecutionResult
{
    public string CategoryId { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public long AttemptedBytes { get; set; }

    public long ReclaimedBytes { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public int FilesSkippedLockedOrAccessDenied { get; set; }

    public int FilesSkippedChangedSinceScan { get; set; }

    public int FilesSkippedMissing { get; set; }

    public int FilesSkippedSafetyCheck { get; set; }

    public int FilesSkippedOther { get; set; }

    public bool Completed { get; set; }
}

public sealed class CleanupExecutionResult
{
    public DateTime CompletedAt { get; set; } = DateTime.Now;

    public TimeSpan Duration { get; set; }

    public int CategoriesAttempted { get; set; }

    public int CategoriesCompleted { get; set; }

    public int CategoriesReclaimed { get; set; }

    public long EstimatedSelectedBytes { get; set; }

    public long ReclaimedBytes { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public int FilesSkippedLockedOrAccessDenied { get; set; }

    public int FilesSkippedChangedSinceScan { get; set; }

    public int FilesSkippedMissing { get; set; }

    public int FilesSkippedSafetyCheck { get; set; }

    public int FilesSkippedOther { get; set; }

    public List<CleanupCategoryExecutionResult> CategoryResults { get; set; } = new();

    public List<string> Errors { get; set; } = new();

    public List<string> Messages { get; set; } = new();

    public string SkipSummary => CleanupSkipSummary.Build(
        FilesSkipped,
        FilesSkippedLockedOrAccessDenied,
        FilesSkippedChangedSinceScan,
        FilesSkippedMissing,
        FilesSkippedSafetyCheck,
        FilesSkippedOther);
}

/// <summary>
/// Per-category line of a saved cleanup run.
/// </summary>
public sealed class CleanupHistoryCategoryEntry
{
    public string CategoryId { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public long ReclaimedBytes { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public int FilesSkippedLockedOrAccessDenied { get; set; }

    public int FilesSkippedChangedSinceScan { get; set; }

    public int FilesSkippedMissing { get; set; }

    public int FilesSkippedSafetyCheck { get; set; }

    public int FilesSkippedOther { get; set; }

    public string ReclaimedText => CleanupService.FormatBytes(ReclaimedBytes);

    public string SkipSummary => CleanupSkipSummary.Build(
        FilesSkipped,
        FilesSkippedLockedOrAccessDenied,
        FilesSkippedChangedSinceScan,
        FilesSkippedMissing,
        FilesSkippedSafetyCheck,
        FilesSkippedOther);
}

/// <summary>
/// Saved record of one cleanup run (cleanup-history.json).
/// </summary>
public sealed class CleanupHistoryEntry
{
    public DateTime CompletedAt { get; set; } = DateTime.Now;

    public long ReclaimedBytes { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public int FilesSkippedLockedOrAccessDenied { get; set; }

    public int FilesSkippedChangedSinceScan { get; set; }

    public int FilesSkippedMissing { get; set; }

    public int FilesSkippedSafetyCheck { get; set; }

    public int FilesSkippedOther { get; set; }

    public int CategoriesCompleted { get; set; }

    public int CategoriesAttempted { get; set; }

    public int CategoriesReclaimed { get; set; }

    /// <summary>
    /// Zero means the free space could not be read when the run was saved.
    /// </summary>
    public long FreeSpaceAfterBytes { get; set; }

    public List<CleanupHistoryCategoryEntry> Categories { get; set; } = new();

    public string ReclaimedText => CleanupService.FormatBytes(ReclaimedBytes);

    public string FreeSpaceAfterText => FreeSpaceAfterBytes > 0
        ? CleanupService.FormatBytes(FreeSpaceAfterBytes)
        : "Unknown";

    public string SkipSummary => CleanupSkipSummary.Build(
        FilesSkipped,
        FilesSkippedLockedOrAccessDenied,
        FilesSkippedChangedSinceScan,
        FilesSkippedMissing,
        FilesSkippedSafetyCheck,
        FilesSkippedOther);
}

internal static class CleanupSkipSummary
{
    /// <summary>
    /// Lists only the non-zero reasons, e.g. "3 locked or in use • 1 changed since scan". Skips
    /// with no recorded reason (older history) read as "N skipped".
    /// </summary>
    public static string Build(int total, int lockedOrAccessDenied, int changedSinceScan, int missing, int safetyCheck, int other)
    {
        List<string> parts = [];
        if (lockedOrAccessDenied > 0) parts.Add($"{lockedOrAccessDenied:N0} locked or access denied");
        if (changedSinceScan > 0) parts.Add($"{changedSinceScan:N0} changed since scan");
        if (missing > 0) parts.Add($"{missing:N0} already removed");
        if (safetyCheck > 0) parts.Add($"{safetyCheck:N0} failed safety check");
        if (other > 0) parts.Add($"{other:N0} other error{(other == 1 ? string.Empty : "s")}");

        if (parts.Count == 0)
        {
            return total > 0 ? $"{total:N0} skipped" : "Nothing skipped";
        }

        return string.Join(" • ", parts);
    }
}
