using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Keeps the newest Smart Scans as flat snapshots in a JSON file under local app data, so other
/// screens can show the last scan after the app restarts. Every file read and write goes through
/// FileGate.
/// </summary>
public sealed class SmartScanSnapshotService
{
    /// <summary>
    /// Only the 20 snapshots with the newest scan times are kept.
    /// </summary>
    private const int MaxSnapshots = 20;

    /// <summary>
    /// Static, so every instance shares one gate over the same file path.
    /// </summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _folderPath;
    private readonly string _filePath;

    public SmartScanSnapshotService(string? folderPath = null)
    {
        _folderPath = folderPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        _filePath = Path.Combine(_folderPath, "smart-scan-history.json");
    }

    /// <summary>
    /// Stores the result as the newest snapshot, keeps the newest MaxSnapshots by scan time and
    /// publishes the snapshot to ScanState so a cached older snapshot is not served afterwards.
    /// </summary>
    public async Task SaveAsync(SmartScanResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        var snapshot = CreateSnapshot(result);

        // If the token is cancelled while waiting, WaitAsync throws before the try. Nothing is
        // written and the gate is not released.
        await FileGate.WaitAsync(cancellationToken);
        try
        {
            var store = await ReadStoreAsync(cancellationToken);
            store.Snapshots.Add(snapshot);
            // Trimming goes by ScannedAt, not save time. A result older than 20 stored scans is
            // dropped straight away, even though it was just added.
            store.Snapshots = store.Snapshots
                .OrderByDescending(item => item.ScannedAt)
                .Take(MaxSnapshots)
                .ToList();

            Directory.CreateDirectory(_folderPath);
            // The store is written to a side file and then moved over the real one, so an
            // interrupted write leaves the previous file whole.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(store, JsonOptions), cancellationToken);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            FileGate.Release();
        }

        // This runs only after a successful write, outside the gate. If the write throws,
        // ScanState keeps its previous snapshot.
        ScanState.LatestSnapshot = snapshot;
    }

    /// <summary>
    /// Returns the snapshot with the newest scan time, or null when none is stored or the file
    /// cannot be read.
    /// </summary>
    public async Task<SmartScanSnapshot?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        await FileGate.WaitAsync(cancellationToken);
        try
        {
            var store = await ReadStoreAsync(cancellationToken);
            return store.Snapshots.OrderByDescending(item => item.ScannedAt).FirstOrDefault();
        }
        finally
        {
            FileGate.Release();
        }
    }

    private async Task<SmartScanSnapshotStore> ReadStoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(_filePath))
                return new SmartScanSnapshotStore();

            var json = await File.ReadAllTextAsync(_filePath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
                return new SmartScanSnapshotStore();

            var store = JsonSerializer.Deserialize<SmartScanSnapshotStore>(json, JsonOptions) ?? new SmartScanSnapshotStore();
            // A missing list or null items in the JSON are removed, so callers never see null
            // snapshots.
            store.Snapshots ??= [];
            store.Snapshots.RemoveAll(item => item is null);
            return store;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A corrupt file reads as empty; the next save replaces it.
            GalnoNorDiagnosticLogService.LogException("SmartScanSnapshot.Read", ex);
            return new SmartScanSnapshotStore();
        }
    }

    /// <summary>
    /// CapturedAt is the save time and ScannedAt the scan time. Ordering always uses ScannedAt.
    /// </summary>
    private static SmartScanSnapshot CreateSnapshot(SmartScanResult result) => new()
    {
        CapturedAt = DateTimeOffset.Now,
        ScannedAt = result.ScannedAt,
        DurationSeconds = result.Duration.TotalSeconds,
        ComputerName = result.ComputerName,
        OperatingSystem = result.OperatingSystem,
        OverallState = result.OverallState,
        OverallSummary = result.OverallSummary,
        AttentionFindingCount = result.AttentionFindingCount,
        ObserveFindingCount = result.ObserveFindingCount,
        InformationFindingCount = result.InformationFindingCount,
        ActionableFindingCount = result.ActionableFindingCount,
        AvailableCategoryCount = result.AvailableCategoryCount,
        UnavailableCategoryCount = result.UnavailableCategoryCount,
        SystemDriveTotalBytes = result.SystemDriveTotalBytes,
        SystemDriveFreeBytes = result.SystemDriveFreeBytes,
        SystemDriveFreePercent = result.SystemDriveFreePercent,
        CleanupRecommendedBytes = result.CleanupRecommendedBytes,
        CleanupRecommendedItemCount = result.CleanupRecommendedItemCount,
        StartupItemCount = result.StartupItemCount,
        MemoryUsedPercent = result.MemoryUsedPercent,
        Categories = result.CategorySummaries.Select(item => new SmartScanSnapshotCategory
        {
            Category = item.Category,
            DisplayName = item.DisplayName,
            State = item.State,
            Summary = item.Summary,
            EvidenceAvailable = item.EvidenceAvailable,
            FindingCount = item.FindingCount,
            AttentionCount = item.AttentionCount,
            ObserveCount = item.ObserveCount,
            InformationCount = item.InformationCount
        }).ToList(),
        Findings = result.Findings.Select(item => new SmartScanSnapshotFinding
        {
            Id = item.Id,
            Category = item.Category,
            Severity = item.Severity,
            Title = item.Title,
            Summary = item.Summary,
            ReviewTarget = item.ReviewTarget,
            EvidenceSource = item.EvidenceSource,
            EvidenceAt = item.EvidenceAt,
            IsActionable = item.IsActionable
        }).ToList()
    };
}
