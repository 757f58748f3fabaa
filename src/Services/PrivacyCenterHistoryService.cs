/*
 * Keeps a newest-first list of privacy action results in a JSON file under the user's local
 * application data folder. Both public methods take a semaphore shared across the process before
 * touching the file. Reads and read-modify-write updates from any instance in this process
 * therefore run one at a time.
 */
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Local-only, non-cloud audit history for completed Privacy Center storage operations.
/// </summary>
public sealed class PrivacyCenterHistoryService
{
    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalnoNor",
        "Optimizer",
        "privacy-center-history.json");

    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public async Task AddAsync(
        PrivacyActionResult entry,
        CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try block, so a cancelled wait never releases a slot it did
        // not take.
        await Gate.WaitAsync(cancellationToken);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);

            var history = await ReadUnsafeAsync(cancellationToken);
            // The newest entry goes first, and only the first 250 are kept, so once the file holds
            // 250 entries each add drops the oldest.
            history.Insert(0, entry);

            var trimmed = history.Take(250).ToList();
            var json = JsonSerializer.Serialize(trimmed, JsonOptions);

            await File.WriteAllTextAsync(HistoryPath, json, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<PrivacyActionResult>> GetRecentAsync(
        int max = 100,
        CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);

        try
        {
            var history = await ReadUnsafeAsync(cancellationToken);
            // A max of zero or less still returns up to one entry.
            return history.Take(Math.Max(1, max)).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Call this only while holding Gate. A missing file, a null JSON result, or any read or parse
    /// failure yields an empty list, including cancellation during the read. The next AddAsync then
    /// rewrites the file with just the new entry.
    /// </summary>
    private static async Task<List<PrivacyActionResult>> ReadUnsafeAsync(
        CancellationToken cancellationToken)
    {
        if (!File.Exists(HistoryPath))
        {
            return [];
        }

        try
        {
            var json = await File.ReadAllTextAsync(HistoryPath, cancellationToken);

            return JsonSerializer.Deserialize<List<PrivacyActionResult>>(json, JsonOptions)
                   ?? [];
        }
        catch
        {
            return [];
        }
    }
}
