/*
 * Keeps a JSON history of recycle results in local application data, newest first and capped at
 * 250 entries. A static semaphore covers every read and write, so all instances in the process
 * take turns on the file. AddAsync reads the whole list, prepends the entry and rewrites the file.
 * GetRecentAsync returns a prefix of the list.
 */
using GalnoNor.Optimizer.Models;
using System.Text.Json;

namespace GalnoNor.Optimizer.Services;

public sealed class FileFinderHistoryService
{
    private static readonly string HistoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "file-finder-history.json");
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task AddAsync(FileRecycleResult entry, CancellationToken cancellationToken = default)
    {
        // Gate is static, so separate instances of this service still exclude each other.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            var current = await ReadUnsafeAsync(cancellationToken);
            current.Insert(0, entry);
            // Insert(0) plus Take(250) drops the oldest entries. For example, 250 stored entries
            // plus one new one writes the newest 250.
            var json = JsonSerializer.Serialize(current.Take(250).ToList(), JsonOptions);
            await File.WriteAllTextAsync(HistoryPath, json, cancellationToken);
        }
        finally { Gate.Release(); }
    }

    public async Task<IReadOnlyList<FileRecycleResult>> GetRecentAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        // Math.Max clamps max, so zero or a negative value still returns up to one entry.
        try { return (await ReadUnsafeAsync(cancellationToken)).Take(Math.Max(1, max)).ToList(); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Callers must already hold Gate. A missing, unreadable or malformed file yields an empty
    /// list, and the next AddAsync then overwrites it with just the new entry.
    /// </summary>
    private static async Task<List<FileRecycleResult>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(HistoryPath)) return [];
        try
        {
            var json = await File.ReadAllTextAsync(HistoryPath, cancellationToken);
            return JsonSerializer.Deserialize<List<FileRecycleResult>>(json, JsonOptions) ?? [];
        }
        catch { return []; }
    }
}
