/*
 * Keeps a capped JSON history of storage analysis results in the user's local application data
 * folder, and turns an entry into a plain-text report. AddAsync and GetRecentAsync both hold a
 * static one-slot semaphore while they use the whole file, so those calls run one at a time across
 * every instance in the process. LoadInternalAsync turns a missing or unreadable file into an
 * empty list. BuildReport only formats text, and SaveReportAsync writes that text to a timestamped
 * file under Documents without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StorageAnalysisHistoryService
{
    private const int MaxEntries = 20;

    /// <summary>
    /// Static, so every instance shares it; the count of one makes the read-modify-write in
    /// AddAsync exclusive, and the async wait avoids blocking threads.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _historyPath;

    public StorageAnalysisHistoryService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        // Creating the folder up front means the later history write does not fail on a missing
        // directory; the call succeeds when the folder already exists.
        Directory.CreateDirectory(folder);
        _historyPath = Path.Combine(folder, "storage-analysis-history.json");
    }

    public async Task<StorageAnalysisHistoryEntry> AddAsync(StorageAnalysisResult result)
    {
        // A fresh Guid per call means adding the same result twice stores two separate entries.
        var entry = new StorageAnalysisHistoryEntry
        {
            Id = Guid.NewGuid(),
            CompletedAt = result.CompletedAt,
            Result = result
        };

        await FileLock.WaitAsync();

        try
        {
            var entries = await LoadInternalAsync();
            // The new entry goes to the front, so Take keeps the most recently added entries in
            // list order, not the latest CompletedAt values; with 20 stored, the add makes 21 and
            // the oldest-added one is dropped.
            entries.Insert(0, entry);

            if (entries.Count > MaxEntries)
            {
                entries = entries.Take(MaxEntries).ToList();
            }

            var json = JsonSerializer.Serialize(entries, JsonOptions);
            // The whole file is rewritten, so a file that LoadInternalAsync could not read is
            // replaced by just the new list.
            await File.WriteAllTextAsync(_historyPath, json);
        }
        finally
        {
            FileLock.Release();
        }

        return entry;
    }

    public async Task<List<StorageAnalysisHistoryEntry>> GetRecentAsync(int count = 20)
    {
        await FileLock.WaitAsync();

        try
        {
            var entries = await LoadInternalAsync();

            // Entries are re-sorted by CompletedAt here regardless of file order, and a count of
            // zero or less is raised to one, so GetRecentAsync(0) still returns one entry when any
            // exist.
            return entries
                .OrderByDescending(item => item.CompletedAt)
                .Take(Math.Max(1, count))
                .ToList();
        }
        finally
        {
            FileLock.Release();
        }
    }

    public async Task<StorageAnalysisHistoryEntry?> GetLatestAsync()
    {
        // Reuses GetRecentAsync, which takes the lock itself; this method must not hold the lock
        // first, since the semaphore is not reentrant. An empty history yields null.
        var recent = await GetRecentAsync(1);
        return recent.FirstOrDefault();
    }

    public string BuildReport(StorageAnalysisHistoryEntry entry)
    {
        var result = entry.Result;

        var builder = new StringBuilder();

        builder.AppendLine("GalnoNor PC Optimizer - Storage Analysis Report");
        builder.AppendLine("============================================");
        builder.AppendLine();
        builder.AppendLine($"Completed: {entry.CompletedAt.ToLocalTime():F}");
        builder.AppendLine($"System drive: {result.SystemDrive.DriveName}");
        builder.AppendLine($"Capacity: {result.SystemDrive.TotalText}");
        builder.AppendLine($"Used: {result.SystemDrive.UsedText} ({result.SystemDrive.UsedPercent:N1}%)");
        builder.AppendLine($"Free: {result.SystemDrive.FreeText} ({result.SystemDrive.FreePercent:N1}%)");
        builder.AppendLine($"Space status: {result.SystemDrive.StateText}");
        builder.AppendLine();
        builder.AppendLine("IMPORTANT");
        builder.AppendLine("---------");
        builder.AppendLine("Category sizes and large files are storage usage findings. They are not automatically recoverable space and are not deletion recommendations.");
        builder.AppendLine();

        builder.AppendLine("STORAGE CATEGORIES");
        builder.AppendLine("------------------");

        // Categories are listed largest first, while largest files and physical drives keep the
        // order stored in the result.
        foreach (var category in result.Categories.OrderByDescending(item => item.SizeBytes))
        {
            builder.AppendLine($"{category.Name}: {category.SizeText} • {category.FileCountText} • {category.StatusText}");
            builder.AppendLine($"  {category.Path}");

            if (!string.IsNullOrWhiteSpace(category.Note))
            {
                builder.AppendLine($"  {category.Note}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("LARGEST LOCAL FILES FOUND");
        builder.AppendLine("-------------------------");

        if (result.LargestFiles.Count == 0)
        {
            builder.AppendLine("No files of 100 MB or larger were found in the scanned categories.");
        }
        else
        {
            foreach (var file in result.LargestFiles)
            {
                builder.AppendLine($"{file.SizeText} • {file.Name}");
                builder.AppendLine($"  {file.FullPath}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("PHYSICAL DRIVE HEALTH");
        builder.AppendLine("---------------------");

        if (result.PhysicalDrives.Count == 0)
        {
            builder.AppendLine("No Windows physical-drive health records were available.");
        }
        else
        {
            foreach (var drive in result.PhysicalDrives)
            {
                builder.AppendLine($"{drive.FriendlyName} • {drive.MediaType} • {drive.SizeText} • {drive.HealthSummary} • {drive.BusType}");
            }
        }

        builder.AppendLine();
        builder.AppendLine(result.DriveHealthNote);
        builder.AppendLine();
        builder.AppendLine("SAFETY");
        builder.AppendLine("------");
        builder.AppendLine("Storage Analyzer is read-only. Use GalnoNor Cleanup to review eligible temporary/cache data. Review personal large files yourself before deleting or moving them.");

        return builder.ToString();
    }

    public async Task<string> SaveReportAsync(StorageAnalysisHistoryEntry entry)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalnoNor Reports");

        Directory.CreateDirectory(folder);

        // The timestamp goes to the second, so saving the same entry twice overwrites the earlier
        // report.
        var fileName = $"GalnoNor-Storage-Report-{entry.CompletedAt.ToLocalTime():yyyyMMdd-HHmmss}.txt";
        var path = Path.Combine(folder, fileName);

        await File.WriteAllTextAsync(path, BuildReport(entry));
        return path;
    }

    private async Task<List<StorageAnalysisHistoryEntry>> LoadInternalAsync()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new List<StorageAnalysisHistoryEntry>();
            }

            var json = await File.ReadAllTextAsync(_historyPath);
            // JSON holding the literal null deserializes to null, which the fallback turns into an
            // empty list.
            return JsonSerializer.Deserialize<List<StorageAnalysisHistoryEntry>>(json, JsonOptions) ?? new List<StorageAnalysisHistoryEntry>();
        }
        catch
        {
            return new List<StorageAnalysisHistoryEntry>();
        }
    }
}
