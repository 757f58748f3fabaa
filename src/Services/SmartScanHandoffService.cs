/*
 * Turns the latest Smart Scan outcome into one read-only handoff object for other code to consume.
 * GetLatestAsync first uses the live result held in ScanState. Failing that, it uses ScanState's
 * cached snapshot, or loads a snapshot through the snapshot service and caches it back into
 * ScanState. With no data at all, it returns an Empty handoff. The two builders copy the same
 * fields and compute freshness at call time, and Source records which path produced the data. The
 * remaining classes are the init-only shapes of that handoff.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services.Commands;

namespace GalnoNor.Optimizer.Services;

public sealed class SmartScanHandoffService
{
    /// <summary>
    /// Each handoff service instance creates its own snapshot service, while the cached results
    /// shared between calls live in ScanState.
    /// </summary>
    private readonly SmartScanSnapshotService _snapshotService = new();

    public async Task<SmartScanHandoff> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked up front because the live-result and cached-snapshot paths
        // return without awaiting anything, so they would otherwise ignore a token that was
        // already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // A live result always takes priority over a snapshot, and the two ScannedAt values are
        // never compared.
        if (ScanState.LatestResult is not null)
            return BuildFromLiveResult(ScanState.LatestResult);

        var snapshot = ScanState.LatestSnapshot;
        if (snapshot is null)
        {
            // The snapshot service is reached only when ScanState holds no snapshot. A loaded
            // snapshot is stored so that later calls skip the load, but a null result is not
            // cached, so every later call tries the load again.
            snapshot = await _snapshotService.GetLatestAsync(cancellationToken);
            if (snapshot is not null)
                ScanState.LatestSnapshot = snapshot;
        }

        return snapshot is null ? SmartScanHandoff.Empty() : BuildFromSnapshot(snapshot);
    }

    private static SmartScanHandoff BuildFromLiveResult(SmartScanResult result)
    {
        // Freshness reflects the moment this method runs, so the same result handed off later can
        // read Aging or Stale instead of Fresh.
        var freshness = SmartScanFreshnessService.Evaluate(result.ScannedAt);
        // Scalar fields are copied straight across. Categories and Findings are projected into new
        // handoff objects and collected with ToList, so the handoff holds its own lists rather
        // than the result's.
        return new SmartScanHandoff
        {
            HasData                    = true,
            Source                     = SmartScanHandoffSource.LiveResult,
            ScannedAt                  = result.ScannedAt,
            Freshness                  = freshness,
            OverallState               = result.OverallState,
            OverallSummary             = result.OverallSummary,
            AttentionFindingCount      = result.AttentionFindingCount,
            ObserveFindingCount        = result.ObserveFindingCount,
            InformationFindingCount    = result.InformationFindingCount,
            ActionableFindingCount     = result.ActionableFindingCount,
            AvailableCategoryCount     = result.AvailableCategoryCount,
            UnavailableCategoryCount   = result.UnavailableCategoryCount,
            SystemDriveTotalBytes      = result.SystemDriveTotalBytes,
            SystemDriveFreeBytes       = result.SystemDriveFreeBytes,
            SystemDriveFreePercent     = result.SystemDriveFreePercent,
            CleanupRecommendedBytes    = result.CleanupRecommendedBytes,
            CleanupRecommendedItemCount = result.CleanupRecommendedItemCount,
            StartupItemCount           = result.StartupItemCount,
            MemoryUsedPercent          = result.MemoryUsedPercent,
            Categories = result.CategorySummaries.Select(item => new SmartScanHandoffCategory
            {
                Category            = item.Category,
                DisplayName         = item.DisplayName,
                State               = item.State,
                Summary             = item.Summary,
                EvidenceAvailable   = item.EvidenceAvailable,
                FindingCount        = item.FindingCount,
                AttentionCount      = item.AttentionCount,
                ObserveCount        = item.ObserveCount,
                InformationCount    = item.InformationCount
            }).ToList(),
            Findings = result.Findings.Select(item => new SmartScanHandoffFinding
            {
                Id              = item.Id,
                Category        = item.Category,
                Severity        = item.Severity,
                Title           = item.Title,
                Summary         = item.Summary,
                ReviewTarget    = item.ReviewTarget,
                EvidenceSource  = item.EvidenceSource,
                EvidenceAt      = item.EvidenceAt,
                IsActionable    = item.IsActionable
            }).ToList()
        };
    }

    /// <summary>
    /// This mirrors BuildFromLiveResult field for field but reads a persisted snapshot. A field
    /// added to the handoff must be set in both builders, or it stays at its default for one
    /// source.
    /// </summary>
    private static SmartScanHandoff BuildFromSnapshot(SmartScanSnapshot snapshot)
    {
        var freshness = SmartScanFreshnessService.Evaluate(snapshot.ScannedAt);
        // Only HasData, Source and the source object differ from the live path; every other field
        // is copied directly.
        return new SmartScanHandoff
        {
            HasData                    = true,
            Source                     = SmartScanHandoffSource.PersistedSnapshot,
            ScannedAt                  = snapshot.ScannedAt,
            Freshness                  = freshness,
            OverallState               = snapshot.OverallState,
            OverallSummary             = snapshot.OverallSummary,
            AttentionFindingCount      = snapshot.AttentionFindingCount,
            ObserveFindingCount        = snapshot.ObserveFindingCount,
            InformationFindingCount    = snapshot.InformationFindingCount,
            ActionableFindingCount     = snapshot.ActionableFindingCount,
            AvailableCategoryCount     = snapshot.AvailableCategoryCount,
            UnavailableCategoryCount   = snapshot.UnavailableCategoryCount,
            SystemDriveTotalBytes      = snapshot.SystemDriveTotalBytes,
            SystemDriveFreeBytes       = snapshot.SystemDriveFreeBytes,
            SystemDriveFreePercent     = snapshot.SystemDriveFreePercent,
            CleanupRecommendedBytes    = snapshot.CleanupRecommendedBytes,
            CleanupRecommendedItemCount = snapshot.CleanupRecommendedItemCount,
            StartupItemCount           = snapshot.StartupItemCount,
            MemoryUsedPercent          = snapshot.MemoryUsedPercent,
            Categories = snapshot.Categories.Select(item => new SmartScanHandoffCategory
            {
                Category            = item.Category,
                DisplayName         = item.DisplayName,
                State               = item.State,
                Summary             = item.Summary,
                EvidenceAvailable   = item.EvidenceAvailable,
                FindingCount        = item.FindingCount,
                AttentionCount      = item.AttentionCount,
                ObserveCount        = item.ObserveCount,
                InformationCount    = item.InformationCount
            }).ToList(),
            Findings = snapshot.Findings.Select(item => new SmartScanHandoffFinding
            {
                Id              = item.Id,
                Category        = item.Category,
                Severity        = item.Severity,
                Title           = item.Title,
                Summary         = item.Summary,
                ReviewTarget    = item.ReviewTarget,
                EvidenceSource  = item.EvidenceSource,
                EvidenceAt      = item.EvidenceAt,
                IsActionable    = item.IsActionable
            }).ToList()
        };
    }
}

/// <summary>
/// HasData is true only for handoffs built from a result or snapshot; Empty leaves it false, with
/// most numeric fields at zero.
/// </summary>
public sealed class SmartScanHandoff
{
    public bool HasData { get; init; }
    public SmartScanHandoffSource Source { get; init; }
    public DateTime ScannedAt { get; init; }
    /// <summary>
    /// A handoff created without setting Freshness reports State Fresh, the enum's first value,
    /// with an empty label.
    /// </summary>
    public SmartScanFreshnessInfo Freshness { get; init; } = new();
    public SmartScanOverallState OverallState { get; init; }
    public string OverallSummary { get; init; } = string.Empty;
    public int AttentionFindingCount { get; init; }
    public int ObserveFindingCount { get; init; }
    public int InformationFindingCount { get; init; }
    public int ActionableFindingCount { get; init; }
    public int AvailableCategoryCount { get; init; }
    public int UnavailableCategoryCount { get; init; }
    public long SystemDriveTotalBytes { get; init; }
    public long SystemDriveFreeBytes { get; init; }
    public double SystemDriveFreePercent { get; init; }
    public long CleanupRecommendedBytes { get; init; }
    public int CleanupRecommendedItemCount { get; init; }
    public int StartupItemCount { get; init; }
    public double MemoryUsedPercent { get; init; }
    /// <summary>
    /// The collections default to empty arrays, so an Empty handoff can be enumerated without null
    /// checks.
    /// </summary>
    public IReadOnlyList<SmartScanHandoffCategory> Categories { get; init; } = Array.Empty<SmartScanHandoffCategory>();
    public IReadOnlyList<SmartScanHandoffFinding> Findings { get; init; } = Array.Empty<SmartScanHandoffFinding>();

    /// <summary>
    /// Missing data is marked Stale with zero age, so freshness checks treat it as needing a scan.
    /// ScannedAt stays at default(DateTime).
    /// </summary>
    public static SmartScanHandoff Empty() => new()
    {
        HasData    = false,
        Source     = SmartScanHandoffSource.None,
        Freshness  = new SmartScanFreshnessInfo
        {
            State   = SmartScanFreshnessState.Stale,
            Age     = TimeSpan.Zero,
            Label   = "No data",
            Guidance = "Run Smart Scan to create assessment data."
        },
        OverallSummary = "No Smart Scan data is available."
    };
}

/// <summary>
/// Per-category summary copied from the scan: the state, a summary text, whether evidence was
/// available, and finding counts by severity.
/// </summary>
public sealed class SmartScanHandoffCategory
{
    public SmartScanFindingCategory Category { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public SmartScanCategoryState State { get; init; }
    public string Summary { get; init; } = string.Empty;
    public bool EvidenceAvailable { get; init; }
    public int FindingCount { get; init; }
    public int AttentionCount { get; init; }
    public int ObserveCount { get; init; }
    public int InformationCount { get; init; }
}

/// <summary>
/// A single finding copied from the scan. EvidenceAt is nullable and uses DateTimeOffset, while the
/// handoff's ScannedAt is a plain DateTime.
/// </summary>
public sealed class SmartScanHandoffFinding
{
    public string Id { get; init; } = string.Empty;
    public SmartScanFindingCategory Category { get; init; }
    public SmartScanFindingSeverity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string ReviewTarget { get; init; } = string.Empty;
    public string EvidenceSource { get; init; } = string.Empty;
    /// <summary>
    /// Null carries through unchanged from the source finding when it has no evidence time.
    /// </summary>
    public DateTimeOffset? EvidenceAt { get; init; }
    public bool IsActionable { get; init; }
}
