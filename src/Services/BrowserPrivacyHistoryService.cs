/*
 * Keeps a newest-first log of browser cleanup results in a JSON file under the user's local
 * application data folder. AddAsync and GetRecentAsync each take Gate before calling
 * ReadUnsafeAsync, so reads and read-modify-write cycles within this process do not interleave.
 */
using System.IO;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class BrowserPrivacyHistoryService
{
    private static readonly string HistoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "browser-privacy-history.json");
    /// <summary>
    /// Static, so every instance of the service shares this one gate.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task AddAsync(BrowserCleanupResult entry, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // acquire.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            var history = await ReadUnsafeAsync(cancellationToken);
            history.Insert(0, entry);
            // The new entry is at index 0, so keeping the first 250 drops the oldest entries.
            var trimmed = history.Take(250).ToList();
            var json = JsonSerializer.Serialize(trimmed, JsonOptions);
            await File.WriteAllTextAsync(HistoryPath, json, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<BrowserCleanupResult>> GetRecentAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        // Math.Max turns a max of 0 or less into 1, so at most one entry comes back rather than
        // none.
        try { return (await ReadUnsafeAsync(cancellationToken)).Take(Math.Max(1, max)).ToList(); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Callers must already hold Gate. A missing file, or any exception while reading or parsing,
    /// yields an empty list. In that case the next AddAsync rewrites the file with only its new
    /// entry.
    /// </summary>
    private static async Task<List<BrowserCleanupResult>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(HistoryPath)) return new List<BrowserCleanupResult>();
        try
        {
            var json = await File.ReadAllTextAsync(HistoryPath, cancellationToken);
            return JsonSerializer.Deserialize<List<BrowserCleanupResult>>(json, JsonOptions) ?? new List<BrowserCleanupResult>();
        }
        catch { return new List<BrowserCleanupResult>(); }
    }
}
