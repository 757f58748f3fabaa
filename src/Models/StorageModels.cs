/*
 * Storage analysis models: a system drive summary, per-category folder sizes, the largest files,
 * physical drive health, scan progress and a saved history entry, all gathered in
 * StorageAnalysisResult. Sizes are stored as raw byte counts, and each size text property goes
 * through StorageFormatting.FormatBytes, so unit choice and rounding are decided in one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// After Unknown, ordered by shrinking free space. Stored as numbers in the storage history.
/// </summary>
public enum StorageSpaceState
{
    Unknown,
    Healthy,
    Watch,
    Low
}

public sealed class StorageDriveSummary
{
    public string DriveName { get; set; } = string.Empty;

    public string FileSystem { get; set; } = string.Empty;

    public long TotalBytes { get; set; }

    public long FreeBytes { get; set; }

    public StorageSpaceState SpaceState { get; set; }

    /// <summary>
    /// Clamped at 0, so a free figure larger than the total never yields negative used space.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>
    /// Both percentages return 0 for a zero or negative total instead of dividing by it. For
    /// example, 500 total and 125 free give 375 used, shown as 75.0% used.
    /// </summary>
    public double UsedPercent => TotalBytes <= 0
        ? 0
        : UsedBytes * 100.0 / TotalBytes;

    public double FreePercent => TotalBytes <= 0
        ? 0
        : FreeBytes * 100.0 / TotalBytes;

    public string StateText => SpaceState switch
    {
        StorageSpaceState.Healthy => "Healthy",
        StorageSpaceState.Watch => "Watch",
        StorageSpaceState.Low => "Low space",
        _ => "Unknown"
    };

    public string TotalText => StorageFormatting.FormatBytes(TotalBytes);

    public string UsedText => StorageFormatting.FormatBytes(UsedBytes);

    public string FreeText => StorageFormatting.FormatBytes(FreeBytes);

    public string UsedPercentText => $"{UsedPercent:N1}% used";
}

public sealed class StorageCategoryResult
{
    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public long FileCount { get; set; }

    public bool IsPartial { get; set; }

    public string Note { get; set; } = string.Empty;

    public string SizeText => StorageFormatting.FormatBytes(SizeBytes);

    public string FileCountText => $"{FileCount:N0} files";

    public string StatusText => IsPartial ? "Partial scan" : "Complete";
}

public sealed class LargeFileResult
{
    public string Name { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public string Folder { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public string SizeText => StorageFormatting.FormatBytes(SizeBytes);
}

public sealed class PhysicalDriveHealthResult
{
    public string FriendlyName { get; set; } = "Physical drive";

    public string MediaType { get; set; } = "Unspecified";

    public string BusType { get; set; } = "Unknown";

    public string HealthStatus { get; set; } = "Unknown";

    public string OperationalStatus { get; set; } = "Unknown";

    public long SizeBytes { get; set; }

    public string SizeText => StorageFormatting.FormatBytes(SizeBytes);

    public string HealthSummary => HealthStatus + " • " + OperationalStatus;

    /// <summary>
    /// The System Info list uses no item template, so ToString is its displayed text.
    /// </summary>
    public override string ToString() => $"{FriendlyName} • {MediaType} • {SizeText} • {HealthSummary} • {BusType}";
}

public sealed class StorageAnalysisResult
{
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    public bool WasCanceled { get; set; }

    public StorageDriveSummary SystemDrive { get; set; } = new();

    public List<StorageCategoryResult> Categories { get; set; } = [];

    public List<LargeFileResult> LargestFiles { get; set; } = [];

    public List<PhysicalDriveHealthResult> PhysicalDrives { get; set; } = [];

    public string DriveHealthNote { get; set; } = string.Empty;

    /// <summary>
    /// Sum of the category sizes currently included in Storage Analysis.
    /// </summary>
    public long ScannedCategoryBytes => Categories.Sum(item => item.SizeBytes);

    /// <summary>
    /// Human-readable version of the scanned category total shown in the Storage workspace.
    /// </summary>
    public string ScannedCategorySizeText => StorageFormatting.FormatBytes(ScannedCategoryBytes);
}

public sealed class StorageScanProgress
{
    public string Stage { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public int CompletedCategories { get; set; }

    public int TotalCategories { get; set; }

    /// <summary>
    /// Clamped to 0–100 and 0 when no total is set. For example, 3 of 4 categories gives 75.
    /// </summary>
    public double Percent => TotalCategories <= 0
        ? 0
        : Math.Clamp(CompletedCategories * 100.0 / TotalCategories, 0, 100);
}

public sealed class StorageAnalysisHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Wraps a whole analysis result with its own id and completion time.
    /// </summary>
    public StorageAnalysisResult Result { get; set; } = new();
}

public static class StorageFormatting
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or TB is reached, so larger sizes stay in
    /// TB. B, KB and MB show no decimals and GB and TB show one, using the current culture's
    /// separators. For example, 5000 bytes is 4.88 KB, shown as 5 KB, and 1610612736 bytes shows as
    /// 1.5 GB. Negative input is treated as 0, giving 0 B.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        double value = Math.Max(0, bytes);
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex < 3
            ? $"{value:N0} {units[unitIndex]}"
            : $"{value:N1} {units[unitIndex]}";
    }
}
