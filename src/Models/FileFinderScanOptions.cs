/*
 * Scan settings for a file finder: which user folders to include, size and age thresholds, and a
 * cap on files inspected.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class FileFinderScanOptions
{
    public bool IncludeDownloads { get; set; } = true;

    public bool IncludeDesktop { get; set; } = true;

    public bool IncludeDocuments { get; set; } = true;

    public bool IncludePictures { get; set; } = true;

    public bool IncludeVideos { get; set; } = true;

    public bool IncludeMusic { get; set; } = true;

    /// <summary>
    /// Binary units: 500 MiB is 524,288,000 bytes; the old-file and duplicate minimums are 10 MiB
    /// and 1 MiB.
    /// </summary>
    public long LargeFileThresholdBytes { get; set; } = 500L * 1024 * 1024;

    public int OldFileDays { get; set; } = 365;

    public long MinimumOldFileBytes { get; set; } = 10L * 1024 * 1024;

    public long MinimumDuplicateBytes { get; set; } = 1024L * 1024;

    public int MaximumFilesToInspect { get; set; } = 100000;
}
