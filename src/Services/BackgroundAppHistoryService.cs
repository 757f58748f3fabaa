/*
 * Keeps a newest-first history of background app action results as indented JSON in the user's
 * local application data folder, capped at 250 entries. Both public methods take one shared
 * semaphore before touching the file, so an add's read-insert-trim-write cannot interleave with
 * another add or a read in this process. A missing or unreadable file is treated as an empty
 * history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class BackgroundAppHistoryService
{
    private static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "background-app-history.json");
    /// <summary>
    /// Static so every instance of the service shares one gate for the one file.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task AddAsync(BackgroundAppActionResult entry, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Creates the folder on first use; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            var entries = await ReadUnsafeAsync(cancellationToken);
            entries.Insert(0, entry);
            // Keeps the newest 250: with 250 stored, inserting one gives 251 and the oldest is
            // dropped.
            entries = entries.Take(250).ToList();
            await File.WriteAllTextAsync(PathName, JsonSerializer.Serialize(entries, JsonOptions), cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<BackgroundAppActionResult>> GetRecentAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Math.Max clamps a zero or negative max to 1, so at most one entry comes back then.
            return (await ReadUnsafeAsync(cancellationToken)).Take(Math.Max(1, max)).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Does no locking of its own; callers must already hold Gate.
    /// </summary>
    private static async Task<List<BackgroundAppActionResult>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(PathName)) return [];
        try
        {
            var json = await File.ReadAllTextAsync(PathName, cancellationToken);
            return JsonSerializer.Deserialize<List<BackgroundAppActionResult>>(json, JsonOptions) ?? [];
        }
        catch
        {
            // Any read or parse failure yields an empty list, so the next AddAsync rewrites the
            // file with only the new entry.
            return [];
        }
    }
}
