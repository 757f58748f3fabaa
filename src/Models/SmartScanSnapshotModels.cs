/*
 * SmartScanSnapshot mirrors SmartScanResult, but every computed property becomes a settable value.
 * A snapshot therefore keeps the counts, state and percentages as they were when captured.
 * Categories and findings are copied into slimmer types that drop TopFinding and Detail.
 * SmartScanSnapshotStore groups snapshots under its own schema number.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class SmartScanSnapshot
{
    /// <summary>
    /// This default of 1 is separate from the store's SchemaVersion, so the two can differ.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CapturedAt { get; set; }
    /// <summary>
    /// ScannedAt keeps the scan result's DateTime type, while CapturedAt records the time the
    /// snapshot was taken with an offset. DurationSeconds stores the TimeSpan as a number of
    /// seconds.
    /// </summary>
    public DateTime ScannedAt { get; set; }
    public double DurationSeconds { get; set; }
    public string ComputerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public SmartScanOverallState OverallState { get; set; }
    public string OverallSummary { get; set; } = string.Empty;
    public int AttentionFindingCount { get; set; }
    public int ObserveFindingCount { get; set; }
    public int InformationFindingCount { get; set; }
    public int ActionableFindingCount { get; set; }
    public int AvailableCategoryCount { get; set; }
    public int UnavailableCategoryCount { get; set; }
    public long SystemDriveTotalBytes { get; set; }
    public long SystemDriveFreeBytes { get; set; }
    public double SystemDriveFreePercent { get; set; }
    public long CleanupRecommendedBytes { get; set; }
    public int CleanupRecommendedItemCount { get; set; }
    public int StartupItemCount { get; set; }
    public double MemoryUsedPercent { get; set; }
    public List<SmartScanSnapshotCategory> Categories { get; set; } = [];
    public List<SmartScanSnapshotFinding> Findings { get; set; } = [];
}

public sealed class SmartScanSnapshotCategory
{
    public SmartScanFindingCategory Category { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public SmartScanCategoryState State { get; set; }
    public string Summary { get; set; } = string.Empty;
    public bool EvidenceAvailable { get; set; }
    public int FindingCount { get; set; }
    public int AttentionCount { get; set; }
    public int ObserveCount { get; set; }
    public int InformationCount { get; set; }
}

/// <summary>
/// IsActionable is a stored bool here. Unlike SmartScanFinding, it is not recomputed from
/// ReviewTarget.
/// </summary>
public sealed class SmartScanSnapshotFinding
{
    public string Id { get; set; } = string.Empty;
    public SmartScanFindingCategory Category { get; set; }
    public SmartScanFindingSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string ReviewTarget { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = string.Empty;
    public DateTimeOffset? EvidenceAt { get; set; }
    public bool IsActionable { get; set; }
}

/// <summary>
/// This is internal, so only this assembly can create or read the store directly.
/// </summary>
internal sealed class SmartScanSnapshotStore
{
    public int SchemaVersion { get; set; } = 1;
    public List<SmartScanSnapshot> Snapshots { get; set; } = [];
}
