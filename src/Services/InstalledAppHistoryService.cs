/*
 * Keeps a JSON list of installed-app history entries in the user's local application data folder,
 * capped at the 250 entries with the newest completion times. One static semaphore guards every
 * read and write in the process, and ReadUnsafeAsync expects its caller to already hold it. Each
 * add reads the whole list, appends, sorts newest first, trims and rewrites the file.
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

public sealed class InstalledAppHistoryService
{
    /// <summary>
    /// The gate is static, so all instances of the service share it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
    private static readonly string HistoryPath = Path.Combine(StateDirectory, "installed-app-history.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public async Task AddAsync(InstalledAppHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await Gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(StateDirectory);
            var entries = await ReadUnsafeAsync(cancellationToken);
            entries.Add(entry);
            // Sorting newest first before Take keeps the 250 most recent completions; with 250
            // already stored, an add drops whichever entry is then oldest, which can be the new
            // entry itself.
            var bounded = entries.OrderByDescending(item => item.CompletedAt).Take(250).ToList();
            var json = JsonSerializer.Serialize(bounded, JsonOptions);
            await File.WriteAllTextAsync(HistoryPath, json, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<InstalledAppHistoryEntry>> GetRecentAsync(int maxEntries = 50, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await ReadUnsafeAsync(cancellationToken);
            // The requested count is clamped to 1–250, so 0 or a negative value still returns one
            // entry, and 1000 returns at most 250.
            return entries.OrderByDescending(item => item.CompletedAt).Take(Math.Clamp(maxEntries, 1, 250)).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// A missing file, unreadable content or a JSON null all read as an empty list, so callers get
    /// no history rather than an error.
    /// </summary>
    private static async Task<List<InstalledAppHistoryEntry>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(HistoryPath))
        {
            return new List<InstalledAppHistoryEntry>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(HistoryPath, cancellationToken);
            return JsonSerializer.Deserialize<List<InstalledAppHistoryEntry>>(json, JsonOptions) ?? new List<InstalledAppHistoryEntry>();
        }
        catch
        {
            return new List<InstalledAppHistoryEntry>();
        }
    }
}
