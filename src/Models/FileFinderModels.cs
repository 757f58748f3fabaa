namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One file flagged for review. A file can carry several reasons at once; it is never preselected.
/// </summary>
public sealed class FileFinderItem
{
    public string FullPath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public DateTime LastWriteTimeUtc { get; set; }

    public bool IsLarge { get; set; }

    public bool IsOld { get; set; }

    public bool IsInstallerCandidate { get; set; }

    /// <summary>
    /// Empty unless the file belongs to an exact-duplicate group (same size and SHA-256).
    /// </summary>
    public string DuplicateGroupId { get; set; } = string.Empty;

    /// <summary>
    /// Copies in the duplicate group, this file included.
    /// </summary>
    public int DuplicateCopyCount { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Two-way bound to the row checkbox; false by default.
    /// </summary>
    public bool IsSelected { get; set; }

    public bool IsDuplicate => !string.IsNullOrWhiteSpace(DuplicateGroupId) && DuplicateCopyCount > 1;

    public string SizeText => FileFinderScanResult.FormatBytes(SizeBytes);

    public string CategoryText
    {
        get
        {
            List<string> reasons = [];
            if (IsLarge) reasons.Add("Large file");
            if (IsOld) reasons.Add("Old file");
            if (IsInstallerCandidate) reasons.Add("Installer candidate");
            if (IsDuplicate) reasons.Add($"Exact duplicate ({DuplicateCopyCount:N0} copies)");
            return reasons.Count == 0 ? "Review candidate" : string.Join(" • ", reasons);
        }
    }

    /// <summary>
    /// Whole days since the last write, e.g. "Modified 400 days ago"; an unset time reads as unknown.
    /// </summary>
    public string AgeText
    {
        get
        {
            if (LastWriteTimeUtc == default) return "Modified date unknown";
            int days = Math.Max(0, (int)(DateTime.UtcNow - LastWriteTimeUtc).TotalDays);
            return days switch
            {
                0 => "Modified today",
                1 => "Modified 1 day ago",
                _ => $"Modified {days:N0} days ago"
            };
        }
    }

    public string HashText => string.IsNullOrWhiteSpace(Sha256)
        ? "SHA-256 not computed (no same-size duplicate candidate)"
        : "SHA-256: " + Sha256;
}

public sealed class FileFinderScanResult
{
    public List<FileFinderItem> Items { get; set; } = new();

    public int FilesInspected { get; set; }

    /// <summary>
    /// True when the scan stopped at FileFinderScanOptions.MaximumFilesToInspect, so findings are
    /// incomplete.
    /// </summary>
    public bool ReachedFileLimit { get; set; }

    public string Warning { get; set; } = string.Empty;

    public int LargeCount => Items.Count(item => item.IsLarge);

    public int OldCount => Items.Count(item => item.IsOld);

    public int DuplicateGroupCount => DuplicateGroups().Count();

    /// <summary>
    /// Space freed if all but one copy of each duplicate group were removed.
    /// </summary>
    public long DuplicateReclaimableBytes => DuplicateGroups()
        .Sum(group => group.Sum(item => Math.Max(0, item.SizeBytes)) - group.Max(item => Math.Max(0, item.SizeBytes)));

    public string SummaryText =>
        $"{Items.Count:N0} file{(Items.Count == 1 ? string.Empty : "s")} to review from {FilesInspected:N0} inspected • " +
        $"{LargeCount:N0} large • {OldCount:N0} old • {DuplicateGroupCount:N0} duplicate group{(DuplicateGroupCount == 1 ? string.Empty : "s")} " +
        $"({FormatBytes(DuplicateReclaimableBytes)} in extra copies)";

    public static string FormatBytes(long bytes) => StorageFormatting.FormatBytes(bytes);

    private IEnumerable<IGrouping<string, FileFinderItem>> DuplicateGroups() => Items
        .Where(item => item.IsDuplicate)
        .GroupBy(item => item.DuplicateGroupId, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Outcome of moving selected files to the Recycle Bin; also the record stored in file-finder-history.json.
/// </summary>
public sealed class FileRecycleResult
{
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    public bool Success { get; set; }

    public int RecycledCount { get; set; }

    public int SkippedCount { get; set; }

    public long MovedBytes { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string MovedSizeText => FileFinderScanResult.FormatBytes(MovedBytes);

    public string ResultText => RecycledCount == 0
        ? "No files moved"
        : SkippedCount > 0 || !Success
            ? "Moved with skipped files"
            : "Moved to Recycle Bin";
}

public sealed class FileFinderRegressionItem
{
    public bool Passed { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class FileFinderRegressionSummary
{
    public List<FileFinderRegressionItem> Results { get; set; } = new();

    public int PassedCount => Results.Count(item => item.Passed);

    public int TotalCount => Results.Count;
}
