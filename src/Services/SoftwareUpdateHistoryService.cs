using System.IO;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class SoftwareUpdateHistoryService
{
    /// <summary>
    /// History is stored per user under local app data, one JSON array of entries, newest first.
    /// </summary>
    private static readonly string DefaultHistoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "software-update-history.json");
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _historyPath;

    public SoftwareUpdateHistoryService()
        : this(DefaultHistoryPath)
    {
    }

    public SoftwareUpdateHistoryService(string historyPath)
    {
        _historyPath = historyPath;
    }

    public async Task AddAsync(SoftwareUpdateHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            var history = await ReadUnsafeAsync(cancellationToken);
            history.Insert(0, entry);
            var json = JsonSerializer.Serialize(history.Take(250).ToList(), JsonOptions);
            await File.WriteAllTextAsync(_historyPath, json, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<SoftwareUpdateHistoryEntry>> GetRecentAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try { return (await ReadUnsafeAsync(cancellationToken)).Take(Math.Max(1, max)).ToList(); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Callers must hold Gate. A missing or malformed file yields an empty list.
    /// </summary>
    private async Task<List<SoftwareUpdateHistoryEntry>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_historyPath)) return [];
        try
        {
            var json = await File.ReadAllTextAsync(_historyPath, cancellationToken);
            return JsonSerializer.Deserialize<List<SoftwareUpdateHistoryEntry>>(json, JsonOptions) ?? [];
        }
        catch { return []; }
    }
}
