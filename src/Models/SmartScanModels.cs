/*
 * SmartScanResult holds one scan's measurements, findings and category summaries. Its read-only
 * properties recompute counts, the overall state, the summary sentence and percentages from those
 * lists on every access. The overall state comes from the category states. The counts in the
 * summary sentence come from Findings, so the two lists need to agree for the text to match the
 * state. ProcessSnapshot records one process's memory use for the TopMemoryProcesses list.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class SmartScanResult
{
    public DateTime ScannedAt { get; set; }
    public TimeSpan Duration { get; set; }
    public string ComputerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;

    public ulong TotalMemoryBytes { get; set; }
    public ulong AvailableMemoryBytes { get; set; }

    public long SystemDriveTotalBytes { get; set; }
    public long SystemDriveFreeBytes { get; set; }
    public StorageSpaceState SystemDriveSpaceState { get; set; }

    public List<PhysicalDriveHealthResult> PhysicalDrives { get; set; } = [];
    public string DriveHealthNote { get; set; } = string.Empty;
    /// <summary>
    /// A drive counts if its health is not exactly "Healthy" (ignoring case) or its operational
    /// status lacks the substring "OK". A drive reporting "Healthy" with status "Degraded" is
    /// counted.
    /// </summary>
    public int DriveHealthAttentionCount => PhysicalDrives.Count(drive =>
        !drive.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) ||
        !drive.OperationalStatus.Contains("OK", StringComparison.OrdinalIgnoreCase));

    public long CleanupEligibleBytes { get; set; }
    public int CleanupEligibleItemCount { get; set; }
    public long CleanupRecommendedBytes { get; set; }
    public int CleanupRecommendedItemCount { get; set; }
    public long RecycleBinBytes { get; set; }
    public int RecycleBinItemCount { get; set; }
    public long CleanupTotalReclaimedBytes { get; set; }

    public long TemporaryFilesBytes { get; set; }
    public int StartupItemCount { get; set; }
    public List<StartupItem> StartupItems { get; set; } = [];
    public List<ProcessSnapshot> TopMemoryProcesses { get; set; } = [];

    /// <summary>
    /// These counts are LINQ queries run on each read, so they always reflect the current Findings
    /// list.
    /// </summary>
    public int AttentionFindingCount => Findings.Count(item => item.Severity == SmartScanFindingSeverity.Attention);
    public int ObserveFindingCount => Findings.Count(item => item.Severity == SmartScanFindingSeverity.Observe);
    public int InformationFindingCount => Findings.Count(item => item.Severity == SmartScanFindingSeverity.Information);
    public bool HasAttentionFindings => AttentionFindingCount > 0;
    public int ActionableFindingCount => Findings.Count(item => item.IsActionable);
    public int AvailableCategoryCount => CategorySummaries.Count(item => item.EvidenceAvailable);
    public int UnavailableCategoryCount => CategorySummaries.Count(item => !item.EvidenceAvailable);
    public List<SmartScanFinding> Findings { get; set; } = [];
    public List<SmartScanCategorySummary> CategorySummaries { get; set; } = [];

    /// <summary>
    /// The precedence is Attention, then Observe, then NotAvailable (reported as Incomplete), then
    /// Healthy. An empty CategorySummaries list yields Healthy.
    /// </summary>
    public SmartScanOverallState OverallState
    {
        get
        {
            if (CategorySummaries.Any(item => item.State == SmartScanCategoryState.Attention))
                return SmartScanOverallState.Attention;

            if (CategorySummaries.Any(item => item.State == SmartScanCategoryState.Observe))
                return SmartScanOverallState.Observe;

            if (CategorySummaries.Any(item => item.State == SmartScanCategoryState.NotAvailable))
                return SmartScanOverallState.Incomplete;

            return SmartScanOverallState.Healthy;
        }
    }

    /// <summary>
    /// The suffix changes for plurals: 3 attention findings read "3 items need attention.", and 1
    /// unavailable category reads "1 assessment category is not currently available."
    /// </summary>
    public string OverallSummary => OverallState switch
    {
        SmartScanOverallState.Attention => $"{AttentionFindingCount} item{(AttentionFindingCount == 1 ? string.Empty : "s")} need attention.",
        SmartScanOverallState.Observe => $"{ObserveFindingCount} item{(ObserveFindingCount == 1 ? string.Empty : "s")} should be observed or reviewed.",
        SmartScanOverallState.Incomplete => $"{UnavailableCategoryCount} assessment categor{(UnavailableCategoryCount == 1 ? "y is" : "ies are")} not currently available.",
        _ => "No attention or observe findings were detected in the available assessment evidence."
    };

    /// <summary>
    /// The finding with the highest severity by enum value wins. Ties keep their list order because
    /// OrderByDescending is stable, and an empty list gives null.
    /// </summary>
    public SmartScanFinding? TopFinding => Findings
        .OrderByDescending(item => item.Severity)
        .FirstOrDefault();

    /// <summary>
    /// Example: 16 GiB total with 4 GiB available gives 100 × 12 / 16 = 75. A zero total returns 0
    /// instead of dividing by zero.
    /// </summary>
    public double MemoryUsedPercent
    {
        get
        {
            if (TotalMemoryBytes == 0) return 0;
            return 100.0 * (TotalMemoryBytes - AvailableMemoryBytes) / TotalMemoryBytes;
        }
    }

    public double SystemDriveFreePercent
    {
        get
        {
            // Example: a 500 GB drive with 125 GB free gives 25. A zero total returns 0.
            if (SystemDriveTotalBytes == 0) return 0;
            return 100.0 * SystemDriveFreeBytes / SystemDriveTotalBytes;
        }
    }

    public List<string> Recommendations { get; set; } = [];
}

public sealed class ProcessSnapshot
{
    public string Name { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public long WorkingSetBytes { get; set; }
}
