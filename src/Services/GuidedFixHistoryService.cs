/*
 * Stores Guided Fix run results in a JSON file under the per-user local application data folder,
 * newest first and capped at 250 entries. AddAsync reads the whole list, inserts the new entry at
 * the front, trims it and rewrites the file. GetRecentAsync reads the same file and returns its
 * head. Both hold one process-wide semaphore so that reads and read-modify-write cycles never
 * interleave. ReadUnsafeAsync relies on its caller already holding that semaphore.
 */
using System.IO;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Keeps every Guided Fix run result, with the time it was recorded, as a JSON list newest first.
/// </summary>
public sealed class GuidedFixHistoryService
{
    private const int MaxEntries = 250;
    /// <summary>
    /// Static, so every instance in the process shares it, even instances built with different
    /// folders.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _historyPath;

    public GuidedFixHistoryService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer"))
    {
    }

    public GuidedFixHistoryService(string historyFolder)
    {
        _historyPath = Path.Combine(historyFolder, "guided-fix-history.json");
    }

    public async Task AddAsync(GuidedFixRunResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Creates the folder on first write; ReadUnsafeAsync alone never creates it.
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            var entries = await ReadUnsafeAsync(cancellationToken);
            entries.Insert(0, new GuidedFixHistoryEntry { CompletedAt = DateTimeOffset.Now, Result = result });
            // Only the first 250 are written, so on the 251st add the oldest entry drops off.
            await File.WriteAllTextAsync(_historyPath, JsonSerializer.Serialize(entries.Take(MaxEntries).ToList(), JsonOptions), cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<GuidedFixHistoryEntry>> GetRecentAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // A max of zero or less is raised to 1, so at least one entry comes back when any
            // exist.
            return (await ReadUnsafeAsync(cancellationToken)).Take(Math.Max(1, max)).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    private async Task<List<GuidedFixHistoryEntry>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        // A missing file is simply an empty history.
        if (!File.Exists(_historyPath)) return [];
        try
        {
            var json = await File.ReadAllTextAsync(_historyPath, cancellationToken);
            return JsonSerializer.Deserialize<List<GuidedFixHistoryEntry>>(json, JsonOptions) ?? [];
        }
        catch
        {
            // Any read or JSON failure, cancellation included, also yields an empty list.
            return [];
        }
    }
}
