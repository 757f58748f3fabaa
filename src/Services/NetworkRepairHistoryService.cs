/*
 * Stores each network repair action, with its adapter name and before/after diagnostics, in a JSON
 * history of at most 100 entries, and renders an entry as a plain-text report. All history reads
 * and writes go through one static semaphore, so calls within the process run one at a time. An
 * unreadable or invalid history file reads as empty. A report can be returned as text or written
 * to a timestamped file in the shared reports folder.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Keeps guided network repair actions with their before/after diagnostics as a JSON list,
/// newest first, and builds the text report the Repair page copies or saves.
/// </summary>
public sealed class NetworkRepairHistoryService
{
    private const int MaxEntries = 100;
    /// <summary>
    /// Static, so every instance shares it. It is a SemaphoreSlim because the guarded code awaits
    /// file I/O, which a lock statement cannot enclose.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    /// <summary>
    /// Enums are written as their names, and property names match on load regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _historyPath;

    public NetworkRepairHistoryService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer"))
    {
    }

    public NetworkRepairHistoryService(string historyFolder)
    {
        _historyPath = Path.Combine(historyFolder, "network-repair-history.json");
    }

    public async Task<NetworkRepairHistoryEntry> AddAsync(
        NetworkRepairActionResult result,
        string adapterName,
        RepairDiagnosticResult? beforeDiagnostics,
        RepairDiagnosticResult? afterDiagnostics)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A result with no completion time is stamped with the current time, so it still sorts by
        // CompletedAt.
        var entry = new NetworkRepairHistoryEntry
        {
            Id = Guid.NewGuid(),
            CompletedAt = result.CompletedAt == default ? DateTimeOffset.Now : result.CompletedAt,
            AdapterName = adapterName ?? string.Empty,
            ActionResult = result,
            BeforeDiagnostics = beforeDiagnostics,
            AfterDiagnostics = afterDiagnostics
        };

        await FileLock.WaitAsync();
        try
        {
            var entries = await LoadInternalAsync();
            // The new entry goes to the front and the list is cut to 100 by position. The stored
            // order is not re-sorted by CompletedAt here; readers sort it.
            entries.Insert(0, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            await File.WriteAllTextAsync(_historyPath, JsonSerializer.Serialize(entries.Take(MaxEntries).ToList(), JsonOptions));
        }
        finally
        {
            FileLock.Release();
        }

        return entry;
    }

    /// <summary>
    /// Returns the entry with the latest CompletedAt, or null when the history is empty.
    /// </summary>
    public async Task<NetworkRepairHistoryEntry?> GetLatestAsync() => (await GetRecentAsync(1)).FirstOrDefault();

    public async Task<IReadOnlyList<NetworkRepairHistoryEntry>> GetRecentAsync(int max)
    {
        await FileLock.WaitAsync();
        try
        {
            // Sorted by CompletedAt on every read; a max below 1 is raised to 1.
            return (await LoadInternalAsync()).OrderByDescending(entry => entry.CompletedAt).Take(Math.Max(1, max)).ToList();
        }
        finally
        {
            FileLock.Release();
        }
    }

    public string BuildReport(NetworkRepairHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var action = entry.ActionResult;
        var builder = new StringBuilder();
        builder.AppendLine("GALNONOR NETWORK REPAIR REPORT");
        builder.AppendLine("==============================");
        builder.AppendLine($"Action: {NetworkRepairVerifiedOptimizationAdapterService.ActionTitle(action.Action)}");
        builder.AppendLine($"Adapter: {(string.IsNullOrWhiteSpace(entry.AdapterName) ? "Unavailable" : entry.AdapterName)}");
        builder.AppendLine($"Completed: {entry.CompletedAt.ToLocalTime():F}");
        builder.AppendLine($"Success: {(action.Success ? "Yes" : "No")}");
        builder.AppendLine($"Exit code: {action.ExitCode}");
        builder.AppendLine($"Restart required: {(action.RequiresRestart ? "Yes" : "No")}");
        builder.AppendLine($"Summary: {action.Summary}");
        if (!string.IsNullOrWhiteSpace(action.Details))
        {
            builder.AppendLine();
            builder.AppendLine("TOOL OUTPUT");
            builder.AppendLine("-----------");
            builder.AppendLine(action.Details.Trim());
        }

        RepairHistoryService.AppendStep(builder, "Before diagnostics", entry.BeforeDiagnostics);
        // A missing after-run is reported as deferred only when the action needs a restart.
        // Otherwise AppendStep receives it as null.
        if (entry.AfterDiagnostics is null && action.RequiresRestart)
        {
            builder.AppendLine();
            builder.AppendLine("AFTER DIAGNOSTICS");
            builder.AppendLine("-----------------");
            builder.AppendLine("Deferred until Windows restarts.");
        }
        else
        {
            RepairHistoryService.AppendStep(builder, "After diagnostics", entry.AfterDiagnostics);
        }

        return builder.ToString();
    }

    public async Task<string> SaveReportAsync(NetworkRepairHistoryEntry entry)
    {
        var folder = GalnoNorDiagnosticLogService.ReportsDirectory;
        Directory.CreateDirectory(folder);
        // The file name has one-second resolution, so reports for two entries completed in the
        // same second share a path, and the later write replaces the earlier one.
        var path = Path.Combine(folder, $"GalnoNor-Network-Repair-Report-{entry.CompletedAt.ToLocalTime():yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, BuildReport(entry));
        return path;
    }

    /// <summary>
    /// Any exception, for example invalid JSON, gives an empty list instead of an error.
    /// </summary>
    private async Task<List<NetworkRepairHistoryEntry>> LoadInternalAsync()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new List<NetworkRepairHistoryEntry>();
            }

            var json = await File.ReadAllTextAsync(_historyPath);
            return JsonSerializer.Deserialize<List<NetworkRepairHistoryEntry>>(json, JsonOptions) ?? new List<NetworkRepairHistoryEntry>();
        }
        catch
        {
            return new List<NetworkRepairHistoryEntry>();
        }
    }
}
