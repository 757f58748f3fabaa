using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Keeps the Windows integrity repair runs as a JSON list, newest first, and builds the text
/// report the Repair page copies or saves.
/// </summary>
public sealed class RepairHistoryService
{
    /// <summary>
    /// Only the newest 50 entries are written back, so each add past 50 drops the oldest from the
    /// file.
    /// </summary>
    private const int MaxEntries = 50;

    /// <summary>
    /// Static so every instance shares one lock; each read-modify-write finishes before the next.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _historyPath;

    public RepairHistoryService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer"))
    {
    }

    public RepairHistoryService(string historyFolder)
    {
        _historyPath = Path.Combine(historyFolder, "repair-history.json");
    }

    public async Task<RepairHistoryEntry> AddAsync(RepairSequenceResult result, string operation)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A result without a completion time is stamped with the current time, so ordering and the
        // report always have a real timestamp.
        var entry = new RepairHistoryEntry
        {
            Id = Guid.NewGuid(),
            StartedAt = result.StartedAt,
            CompletedAt = result.CompletedAt == default ? DateTimeOffset.Now : result.CompletedAt,
            Completed = result.Completed,
            VerificationHealthy = result.VerificationHealthy,
            Operation = string.IsNullOrWhiteSpace(operation) ? "Windows Integrity Repair" : operation.Trim(),
            Result = result
        };

        // The lock spans load, insert and write, so two concurrent adds cannot both read the old
        // list and overwrite each other's entry.
        await FileLock.WaitAsync();
        try
        {
            var entries = await LoadInternalAsync();
            // Inserting at the front keeps the file newest first. Take then trims the tail: with
            // 50 stored plus the new one, the first 50 are written and the oldest is lost.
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

    public async Task<RepairHistoryEntry?> GetLatestAsync() => (await GetRecentAsync(1)).FirstOrDefault();

    public async Task<IReadOnlyList<RepairHistoryEntry>> GetRecentAsync(int max)
    {
        await FileLock.WaitAsync();
        try
        {
            // Order comes from CompletedAt, not file position. A max of zero or less still returns
            // one entry, since Math.Max(1, 0) is 1.
            return (await LoadInternalAsync()).OrderByDescending(entry => entry.CompletedAt).Take(Math.Max(1, max)).ToList();
        }
        finally
        {
            FileLock.Release();
        }
    }

    public string BuildReport(RepairHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var result = entry.Result;
        var builder = new StringBuilder();
        builder.AppendLine("GALNONOR WINDOWS REPAIR REPORT");
        builder.AppendLine("==============================");
        builder.AppendLine($"Operation: {entry.Operation}");
        builder.AppendLine($"Started: {entry.StartedAt.ToLocalTime():F}");
        builder.AppendLine($"Completed: {entry.CompletedAt.ToLocalTime():F}");
        builder.AppendLine($"Sequence completed: {(entry.Completed ? "Yes" : "No")}");
        builder.AppendLine($"After-repair verification: {(entry.VerificationHealthy ? "Acceptable" : "Review required")}");
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            builder.AppendLine($"Error: {result.ErrorMessage}");
        }

        AppendStep(builder, "Baseline SFC", result.BaselineSfc);
        AppendStep(builder, "Baseline DISM ScanHealth", result.BaselineDism);
        AppendStep(builder, "DISM RestoreHealth", result.DismRestoreHealth);
        AppendStep(builder, "SFC /scannow", result.SfcScanNow);
        AppendStep(builder, "Verification DISM ScanHealth", result.VerificationDism);
        AppendStep(builder, "Verification SFC", result.VerificationSfc);
        builder.AppendLine();
        builder.AppendLine("DISM and SFC changes are made by Windows and are not reversible through GalnoNor.");
        return builder.ToString();
    }

    public async Task<string> SaveReportAsync(RepairHistoryEntry entry)
    {
        var folder = GalnoNorDiagnosticLogService.ReportsDirectory;
        Directory.CreateDirectory(folder);
        // The name comes from the entry's completion time to the second, so saving the same entry
        // again writes to the same file.
        var path = Path.Combine(folder, $"GalnoNor-Repair-Report-{entry.CompletedAt.ToLocalTime():yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, BuildReport(entry));
        return path;
    }

    internal static void AppendStep(StringBuilder builder, string title, RepairDiagnosticResult? result)
    {
        builder.AppendLine();
        builder.AppendLine(title.ToUpperInvariant());
        // The dashes match the title's length, so the underline lines up with the upper-cased
        // heading.
        builder.AppendLine(new string('-', title.Length));
        if (result is null)
        {
            builder.AppendLine("Not recorded.");
            return;
        }

        builder.AppendLine($"State: {result.State}");
        builder.AppendLine($"Summary: {result.Summary}");
        builder.AppendLine($"Completed: {result.CompletedAt.ToLocalTime():F}");
        if (!string.IsNullOrWhiteSpace(result.Details))
        {
            builder.AppendLine(result.Details.Trim());
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file is empty history; the next save replaces it.
    /// </summary>
    private async Task<List<RepairHistoryEntry>> LoadInternalAsync()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new List<RepairHistoryEntry>();
            }

            var json = await File.ReadAllTextAsync(_historyPath);
            return JsonSerializer.Deserialize<List<RepairHistoryEntry>>(json, JsonOptions) ?? new List<RepairHistoryEntry>();
        }
        catch
        {
            return new List<RepairHistoryEntry>();
        }
    }
}
