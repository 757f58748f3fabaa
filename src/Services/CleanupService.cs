/*
 * Finds and deletes old files in a fixed set of per-user and Windows temporary, crash-dump,
 * shader-cache and error-report folders, and can empty the Windows Recycle Bin through shell32.
 * ScanAsync builds one CleanupCategoryResult per category, recording the approved root folders and
 * a list of candidate files with their size and last-write time. CleanAsync takes those results
 * back, checks plan entitlements, and re-validates each candidate against the scan-time snapshot
 * before deleting it. Running totals accumulate in one CleanupExecutionResult and are split per
 * category. Each run ends by appending a summary to a JSON history file that is shared under a
 * static lock.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class CleanupService
{
    /// <summary>
    /// Static, so it serializes history reads and writes across every instance in this process, but
    /// not across processes.
    /// </summary>
    private static readonly object HistoryLock = new();
    /// <summary>
    /// Per-user folder that holds the history file; WriteHistory creates it on first save.
    /// </summary>
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
    private static readonly string CleanupHistoryPath = Path.Combine(StateDirectory, "cleanup-history.json");
    /// <summary>
    /// Used for both reading and writing history, so the file layout stays consistent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// SHERB flag values for SHEmptyRecycleBin; CleanRecycleBin combines all three so emptying
    /// shows no confirmation, progress window or sound.
    /// </summary>
    private const uint ShErbNoConfirmation = 0x00000001;
    private const uint ShErbNoProgressUi = 0x00000002;
    private const uint ShErbNoSound = 0x00000004;
    /// <summary>
    /// Cap on stored history entries; SaveHistory keeps only the newest this many.
    /// </summary>
    private const int MaxHistoryEntries = 100;

    /// <summary>
    /// Managed mirror of the shell's SHQUERYRBINFO; ScanRecycleBin sets cbSize from Marshal.SizeOf
    /// of this layout before calling the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Runs the whole scan on a thread-pool thread and returns its categories in a fixed order:
    /// five file categories, then the Recycle Bin.
    /// </summary>
    public async Task<CleanupScanResult> ScanAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            DateTime started = DateTime.UtcNow;
            List<CleanupCategoryResult> categories = [];

            // Each file category passes its own minimum age, which ScanFileCategory turns into a
            // last-write cutoff; user temp uses 24 hours.
            progress?.Report("Scanning user temporary files...");
            categories.Add(ScanFileCategory(
                "user-temp",
                "User Temporary Files",
                "Temporary files created by applications for the current Windows account. GalnoNor only includes files that have not been modified in the last 24 hours.",
                "Safe",
                "Locked or active files are skipped.",
                [Path.GetTempPath()],
                TimeSpan.FromHours(24),
                recommended: true,
                cancellationToken));

            // Cancellation is checked between categories as well as inside the directory walk, and
            // surfaces as an OperationCanceledException from the awaited task.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Scanning Windows temporary files...");
            // Windows Temp uses a 7-day age, and its access note warns that files needing
            // administrator rights will be skipped.
            string windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            categories.Add(ScanFileCategory(
                "windows-temp",
                "Windows Temporary Files",
                "Older files in the Windows Temp folder. GalnoNor only includes files that have not been modified in the last 7 days.",
                "Safe",
                "Some system or locked files may require administrator access and will be skipped.",
                [windowsTemp],
                TimeSpan.FromDays(7),
                recommended: true,
                cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Scanning crash dumps...");
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            categories.Add(ScanFileCategory(
                "crash-dumps",
                "Application Crash Dumps",
                "Crash dump files generated when applications fail. These are useful mainly for troubleshooting and can consume significant disk space.",
                "Safe",
                "Only crash dumps older than 24 hours are included.",
                [Path.Combine(localAppData, "CrashDumps")],
                TimeSpan.FromHours(24),
                recommended: true,
                cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Scanning DirectX shader cache...");
            categories.Add(ScanFileCategory(
                "directx-cache",
                "DirectX Shader Cache",
                "Cached graphics shader data. Windows and games can rebuild this cache when needed.",
                "Safe",
                "Only cache files older than 24 hours are included.",
                [Path.Combine(localAppData, "D3DSCache")],
                TimeSpan.FromHours(24),
                recommended: true,
                cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Scanning Windows Error Reporting files...");
            // This category scans two roots, and both are recorded as approved roots for the later
            // deletion check.
            categories.Add(ScanFileCategory(
                "wer",
                "Windows Error Reports",
                "Local Windows Error Reporting archives and queued reports. These are primarily useful when diagnosing application or Windows failures.",
                "Safe",
                "Only local reports older than 3 days are included.",
                [Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"), Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue")],
                TimeSpan.FromDays(3),
                recommended: true,
                cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Checking Recycle Bin...");
            // The Recycle Bin is added last and is never preselected.
            categories.Add(ScanRecycleBin());

            // Negative counts are clamped to zero so one bad provider cannot reduce the totals.
            long totalBytes = categories.Sum(category => Math.Max(0, category.BytesFound));
            int totalFiles = categories.Sum(category => Math.Max(0, category.FileCount));

            // ScannedAt is local time, while Duration is measured from UTC timestamps so clock
            // changes in local time do not distort it.
            return new CleanupScanResult
            {
                ScannedAt = DateTime.Now,
                Duration = DateTime.UtcNow - started,
                Categories = categories,
                TotalEligibleBytes = totalBytes,
                TotalEligibleFiles = totalFiles
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes the selected categories that still have eligible items, after entitlement checks,
    /// and then records the run in history.
    /// </summary>
    public async Task<CleanupExecutionResult> CleanAsync(IEnumerable<CleanupCategoryResult> categories, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Subscription state is initialized before either entitlement lookup below.
        await Services.SubscriptionService.Instance.InitializeAsync();
        // Categories the user has not selected, or that found nothing, are dropped here and do not
        // appear in the attempted count or per-category results.
        List<CleanupCategoryResult> selected = categories.Where(category => category.IsSelected && category.HasEligibleItems).ToList();

        Models.FeatureEntitlement basic = FeatureEntitlementService.Instance.Evaluate(Models.GalnoNorFeature.BasicCleanup);
        // A locked basic-cleanup entitlement returns before any file is touched and before history
        // is saved, so denied attempts leave no history entry.
        if (basic.AccessLevel == Models.FeatureAccessLevel.Locked)
        {
            return CreateEntitlementDeniedResult(selected, "Cleanup is not available for the current plan. Nothing was changed.");
        }

        // The Recycle Bin is recognized by its flag or by its id compared case-insensitively, and
        // selecting it requires full AdvancedCleanup access.
        bool includesRecycleBin = selected.Any(category => category.IsRecycleBin || category.Id.Equals("recycle-bin", StringComparison.OrdinalIgnoreCase));
        if (includesRecycleBin && !Services.FeatureEntitlementService.Instance.HasFullAccess(Models.GalnoNorFeature.AdvancedCleanup))
        {
            return CreateEntitlementDeniedResult(selected, "Advanced Cleanup is included with GalnoNor Plus and Pro. Free can use the approved basic cleanup categories. Nothing was changed.");
        }

        CleanupExecutionResult result = await Task.Run(() =>
        {
            DateTime started = DateTime.UtcNow;
            CleanupExecutionResult execution = new()
            {
                CategoriesAttempted = selected.Count,
                EstimatedSelectedBytes = selected.Sum(category => Math.Max(0, category.BytesFound))
            };

            // Categories are processed one after another, and all counters are cumulative across
            // the run.
            foreach (CleanupCategoryResult category in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Cleaning {category.Name}...");

                // Counters are snapshotted before each category so the differences afterward give
                // that category's share; for example, ReclaimedBytes going from 500 to 1,700
                // records 1,200 for the category.
                long reclaimedBefore = execution.ReclaimedBytes;
                int deletedBefore = execution.FilesDeleted;
                int skippedBefore = execution.FilesSkipped;
                int skippedLockedBefore = execution.FilesSkippedLockedOrAccessDenied;
                int skippedChangedBefore = execution.FilesSkippedChangedSinceScan;
                int skippedMissingBefore = execution.FilesSkippedMissing;
                int skippedSafetyBefore = execution.FilesSkippedSafetyCheck;
                int skippedOtherBefore = execution.FilesSkippedOther;

                // Completed reflects the cleaner's own verdict, not whether any bytes were freed.
                bool completed = category.IsRecycleBin
                    ? CleanRecycleBin(category, execution)
                    : CleanFileCategory(category, execution, cancellationToken);

                long reclaimedForCategory = execution.ReclaimedBytes - reclaimedBefore;
                // CategoriesReclaimed counts categories that freed at least one byte, separately
                // from CategoriesCompleted, so a category can be completed yet not reclaimed, or
                // the reverse.
                bool categoryMadeProgress = reclaimedForCategory > 0;
                CleanupCategoryExecutionResult categoryResult = new()
                {
                    CategoryId = category.Id,
                    CategoryName = category.Name,
                    AttemptedBytes = category.BytesFound,
                    ReclaimedBytes = Math.Max(0, reclaimedForCategory),
                    FilesDeleted = Math.Max(0, execution.FilesDeleted - deletedBefore),
                    FilesSkipped = Math.Max(0, execution.FilesSkipped - skippedBefore),
                    FilesSkippedLockedOrAccessDenied = Math.Max(0, execution.FilesSkippedLockedOrAccessDenied - skippedLockedBefore),
                    FilesSkippedChangedSinceScan = Math.Max(0, execution.FilesSkippedChangedSinceScan - skippedChangedBefore),
                    FilesSkippedMissing = Math.Max(0, execution.FilesSkippedMissing - skippedMissingBefore),
                    FilesSkippedSafetyCheck = Math.Max(0, execution.FilesSkippedSafetyCheck - skippedSafetyBefore),
                    FilesSkippedOther = Math.Max(0, execution.FilesSkippedOther - skippedOtherBefore),
                    Completed = completed
                };
                execution.CategoryResults.Add(categoryResult);

                if (completed)
                {
                    execution.CategoriesCompleted++;
                }

                if (categoryMadeProgress)
                {
                    execution.CategoriesReclaimed++;
                }
            }

            execution.CompletedAt = DateTime.Now;
            execution.Duration = DateTime.UtcNow - started;
            return execution;
        }, cancellationToken);

        // History is written only after the task finishes; a cancellation thrown inside the task
        // skips this line, and a failure while writing history propagates to the caller even
        // though files were already deleted.
        SaveHistory(result, GetSystemDriveFreeBytes());
        return result;
    }

    /// <summary>
    /// Builds the result for a blocked run: zero categories attempted, the selected byte estimate
    /// for display, and the denial message as an error.
    /// </summary>
    private static CleanupExecutionResult CreateEntitlementDeniedResult(IReadOnlyCollection<CleanupCategoryResult> selected, string message)
    {
        return new CleanupExecutionResult
        {
            CompletedAt = DateTime.Now,
            CategoriesAttempted = 0,
            EstimatedSelectedBytes = selected.Sum(category => Math.Max(0, category.BytesFound)),
            Errors = { message },
            Messages = { "Entitlement check blocked cleanup before any file operation began." }
        };
    }

    /// <summary>
    /// Returns the newest entries first; any maxEntries below 1 is raised to 1.
    /// </summary>
    public List<CleanupHistoryEntry> GetCleanupHistory(int maxEntries = 50)
    {
        lock (HistoryLock)
        {
            return ReadHistory()
                .OrderByDescending(entry => entry.CompletedAt)
                .Take(Math.Max(1, maxEntries))
                .ToList();
        }
    }

    /// <summary>
    /// Sums reclaimed bytes over the stored history, so it covers at most the last
    /// MaxHistoryEntries runs.
    /// </summary>
    public long GetTotalReclaimedBytes()
    {
        lock (HistoryLock)
        {
            return ReadHistory().Sum(entry => Math.Max(0, entry.ReclaimedBytes));
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, with up to two decimals; for
    /// example, 1536 gives "1.5 KB". Larger values stay in TB, and zero or negative gives "0 B".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {suffixes[index]}";
    }

    /// <summary>
    /// Reports free space on the drive holding the Windows folder and returns 0 if the root cannot
    /// be found, the drive is not ready, or any call throws.
    /// </summary>
    public static long GetSystemDriveFreeBytes()
    {
        try
        {
            string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrWhiteSpace(root)) return 0;
            DriveInfo drive = new(root);
            return drive.IsReady ? drive.AvailableFreeSpace : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Builds one file category: it normalizes each root, records it as approved even if the folder
    /// does not exist, walks the existing ones, and then derives size, count, location text and
    /// default selection from the candidates.
    /// </summary>
    private static CleanupCategoryResult ScanFileCategory(
        string id,
        string name,
        string description,
        string safetyLabel,
        string accessNote,
        IEnumerable<string> roots,
        TimeSpan minimumAge,
        bool recommended,
        CancellationToken cancellationToken)
    {
        CleanupCategoryResult category = new()
        {
            Id = id,
            Name = name,
            Description = description,
            SafetyLabel = safetyLabel,
            AccessNote = accessNote,
            IsRecommended = recommended
        };

        // Files last written at or before this cutoff qualify; with a 24-hour age, a file written
        // 25 hours ago is included and one written 23 hours ago is not.
        DateTime cutoffUtc = DateTime.UtcNow - minimumAge;

        foreach (string root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(root)) continue;

            string? normalizedRoot = NormalizeDirectory(root);
            if (string.IsNullOrWhiteSpace(normalizedRoot)) continue;

            // The root is approved before the existence check so LocationText still lists folders
            // that are absent right now.
            category.ApprovedRoots.Add(normalizedRoot);
            if (!Directory.Exists(normalizedRoot)) continue;

            ScanDirectoryTree(normalizedRoot, cutoffUtc, category, cancellationToken);
        }

        category.BytesFound = category.Candidates.Sum(candidate => Math.Max(0, candidate.Length));
        category.FileCount = category.Candidates.Count;
        category.LocationText = category.ApprovedRoots.Count == 0
            ? "Location unavailable"
            : string.Join(" • ", category.ApprovedRoots);
        // Recommended categories start selected only when they found something.
        category.IsSelected = category.IsRecommended && category.HasEligibleItems;
        return category;
    }

    /// <summary>
    /// Iterative depth-first walk using an explicit stack, so deep trees do not grow the call
    /// stack.
    /// </summary>
    private static void ScanDirectoryTree(
        string root,
        DateTime cutoffUtc,
        CleanupCategoryResult category,
        CancellationToken cancellationToken)
    {
        Stack<string> directories = new();
        directories.Push(root);

        while (directories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string directory = directories.Pop();

            try
            {
                DirectoryInfo directoryInfo = new(directory);
                // The root itself is skipped if it is a reparse point, and a root whose attributes
                // cannot be read is skipped too.
                if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }

            try
            {
                // Only scan/delete regular files, never links/junctions/symlinks.
                foreach (string file in Directory.EnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    TryAddCandidate(file, cutoffUtc, category);
                }
            }
            catch
            {
                // Inaccessible subdirectory. Continue scanning the rest.
            }

            try
            {
                foreach (string subDirectory in Directory.EnumerateDirectories(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        DirectoryInfo subDirectoryInfo = new(subDirectory);
                        // Junctions and symbolic-link folders are not pushed, which keeps the walk
                        // inside the real tree under the root and prevents cycles.
                        if ((subDirectoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }

                        directories.Push(subDirectory);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Adds a file only if it still exists, is not a reparse point and is old enough; the stored
    /// last-write time is what CleanFileCategory later compares against.
    /// </summary>
    private static void TryAddCandidate(string filePath, DateTime cutoffUtc, CleanupCategoryResult category)
    {
        try
        {
            FileInfo info = new(filePath);
            if (!info.Exists) return;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return;
            if (info.LastWriteTimeUtc > cutoffUtc) return;

            category.Candidates.Add(new CleanupFileCandidate
            {
                Path = info.FullName,
                Length = Math.Max(0, info.Length),
                LastWriteTimeUtc = info.LastWriteTimeUtc
            });
        }
        catch
        {
            // Locked, removed, or access denied while enumerating. Safe to skip.
        }
    }

    /// <summary>
    /// Deletes one category's candidates after re-checking each one, counting every outcome in the
    /// shared result, and returns false only when a path falls outside the approved roots or an
    /// unexpected exception occurs.
    /// </summary>
    private static bool CleanFileCategory(CleanupCategoryResult category, CleanupExecutionResult result, CancellationToken cancellationToken)
    {
        bool allFilesSucceeded = true;

        foreach (CleanupFileCandidate candidate in category.Candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // A file that has disappeared since the scan counts as missing and still leaves
                // the category complete.
                if (!File.Exists(candidate.Path))
                {
                    result.FilesSkipped++;
                    result.FilesSkippedMissing++;
                    continue;
                }

                string fullPath = Path.GetFullPath(candidate.Path);
                // Guards against candidate paths that resolve outside the category's roots; this
                // is the only skip reason that also adds an error message.
                if (!IsUnderApprovedRoot(fullPath, category.ApprovedRoots))
                {
                    result.FilesSkipped++;
                    result.FilesSkippedSafetyCheck++;
                    result.Errors.Add($"Skipped path outside approved cleanup roots: {fullPath}");
                    allFilesSucceeded = false;
                    continue;
                }

                FileInfo current = new(fullPath);
                // A file that became a reparse point after the scan is skipped under the safety
                // check without an error message.
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    result.FilesSkipped++;
                    result.FilesSkippedSafetyCheck++;
                    continue;
                }

                // Any change in last-write time since the scan means the file was touched again,
                // so it is left in place.
                if (current.LastWriteTimeUtc != candidate.LastWriteTimeUtc)
                {
                    result.FilesSkipped++;
                    result.FilesSkippedChangedSinceScan++;
                    continue;
                }

                // The size is read now rather than taken from the scan, so reclaimed bytes reflect
                // the file actually deleted.
                long fileSize = Math.Max(0, current.Length);
                File.Delete(fullPath);
                result.FilesDeleted++;
                result.ReclaimedBytes += fileSize;
            }
            catch (UnauthorizedAccessException)
            {
                result.FilesSkipped++;
                result.FilesSkippedLockedOrAccessDenied++;
            }
            catch (IOException)
            {
                result.FilesSkipped++;
                result.FilesSkippedLockedOrAccessDenied++;
            }
            catch (Exception ex)
            {
                result.FilesSkipped++;
                result.FilesSkippedOther++;
                allFilesSucceeded = false;
                result.Errors.Add($"{category.Name}: {ex.Message}");
            }
        }

        // The message reports the number of scanned candidates processed, not the number deleted.
        result.Messages.Add($"{category.Name}: processed {category.Candidates.Count} scanned file{(category.Candidates.Count == 1 ? "" : "s")}.");
        return allFilesSucceeded;
    }

    /// <summary>
    /// Builds the Recycle Bin category from the shell query, with a "Review First" label and never
    /// selected.
    /// </summary>
    private static CleanupCategoryResult ScanRecycleBin()
    {
        CleanupCategoryResult category = new()
        {
            Id = "recycle-bin",
            Name = "Recycle Bin",
            Description = "Files you previously deleted. Emptying the Recycle Bin permanently removes them.",
            SafetyLabel = "Review First",
            AccessNote = "Not selected automatically. Emptying the Recycle Bin cannot be undone by GalnoNor.",
            IsRecommended = false,
            IsSelected = false,
            IsRecycleBin = true,
            LocationText = "Windows Recycle Bin"
        };

        try
        {
            // A null root path asks about the Recycle Bins on all drives; a return of 0 means
            // success, and otherwise size and count stay at zero.
            SHQUERYRBINFO info = new() { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            int result = SHQueryRecycleBin(null, ref info);
            if (result == 0)
            {
                category.BytesFound = Math.Max(0, info.i64Size);
                // The item count is a 64-bit value clamped into an int, so counts above
                // int.MaxValue show as int.MaxValue.
                category.FileCount = info.i64NumItems > int.MaxValue ? int.MaxValue : (int)Math.Max(0, info.i64NumItems);
            }
        }
        catch
        {
            // Scanning should never fail completely because one provider is unavailable.
        }

        category.IsSelected = false;
        return category;
    }

    /// <summary>
    /// Empties every Recycle Bin without prompting; a nonzero return is reported as a hexadecimal
    /// HRESULT and marks the category incomplete.
    /// </summary>
    private static bool CleanRecycleBin(CleanupCategoryResult category, CleanupExecutionResult result)
    {
        try
        {
            int response = SHEmptyRecycleBin(nint.Zero, null, ShErbNoConfirmation | ShErbNoProgressUi | ShErbNoSound);
            if (response != 0)
            {
                result.Errors.Add($"Recycle Bin cleanup returned Windows error 0x{response:X8}.");
                return false;
            }

            // Reclaimed bytes and files come from the scan-time figures, because the bin is not
            // re-queried before emptying.
            result.ReclaimedBytes += Math.Max(0, category.BytesFound);
            result.FilesDeleted += Math.Max(0, category.FileCount);
            result.Messages.Add("Recycle Bin: emptied successfully.");
            return true;
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Recycle Bin: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Accepts a path only if it lies strictly below some root, compared case-insensitively after a
    /// separator is appended.
    /// </summary>
    private static bool IsUnderApprovedRoot(string fullPath, IEnumerable<string> roots)
    {
        string candidate = Path.GetFullPath(fullPath);
        foreach (string root in roots)
        {
            string normalizedRoot = NormalizeDirectory(root) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedRoot)) continue;

            // The appended separator stops prefix matches on sibling folders; for example, root
            // C:\Temp gives "C:\Temp\", so C:\Temp2\a.txt is rejected while C:\Temp\a.txt is
            // accepted.
            string rootWithSeparator = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Expands environment variables, makes the path absolute and strips trailing separators, so a
    /// temp path ending in a backslash matches the same root form used in IsUnderApprovedRoot;
    /// returns null if any step throws.
    /// </summary>
    private static string? NormalizeDirectory(string path)
    {
        try
        {
            string expanded = Environment.ExpandEnvironmentVariables(path);
            return Path.GetFullPath(expanded).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Appends a summary of this run, including per-category figures and free space after cleanup,
    /// to the stored history under the history lock.
    /// </summary>
    private static void SaveHistory(CleanupExecutionResult result, long freeSpaceAfterBytes)
    {
        lock (HistoryLock)
        {
            List<CleanupHistoryEntry> history = ReadHistory();
            history.Add(new CleanupHistoryEntry
            {
                CompletedAt = result.CompletedAt,
                ReclaimedBytes = result.ReclaimedBytes,
                FilesDeleted = result.FilesDeleted,
                FilesSkipped = result.FilesSkipped,
                FilesSkippedLockedOrAccessDenied = result.FilesSkippedLockedOrAccessDenied,
                FilesSkippedChangedSinceScan = result.FilesSkippedChangedSinceScan,
                FilesSkippedMissing = result.FilesSkippedMissing,
                FilesSkippedSafetyCheck = result.FilesSkippedSafetyCheck,
                FilesSkippedOther = result.FilesSkippedOther,
                CategoriesCompleted = result.CategoriesCompleted,
                CategoriesAttempted = result.CategoriesAttempted,
                CategoriesReclaimed = result.CategoriesReclaimed,
                FreeSpaceAfterBytes = freeSpaceAfterBytes,
                Categories = result.CategoryResults
                    .Select(category => new CleanupHistoryCategoryEntry
                    {
                        CategoryId = category.CategoryId,
                        CategoryName = category.CategoryName,
                        ReclaimedBytes = category.ReclaimedBytes,
                        FilesDeleted = category.FilesDeleted,
                        FilesSkipped = category.FilesSkipped,
                        FilesSkippedLockedOrAccessDenied = category.FilesSkippedLockedOrAccessDenied,
                        FilesSkippedChangedSinceScan = category.FilesSkippedChangedSinceScan,
                        FilesSkippedMissing = category.FilesSkippedMissing,
                        FilesSkippedSafetyCheck = category.FilesSkippedSafetyCheck,
                        FilesSkippedOther = category.FilesSkippedOther
                    })
                    .ToList()
            });

            // Keeps the newest MaxHistoryEntries by completion time, then stores them oldest
            // first; with 100 stored entries plus the new one, the oldest is dropped.
            WriteHistory(history
                .OrderByDescending(entry => entry.CompletedAt)
                .Take(MaxHistoryEntries)
                .OrderBy(entry => entry.CompletedAt)
                .ToList());
        }
    }

    /// <summary>
    /// A missing file, unreadable file or JSON that fails to parse all yield an empty list, so the
    /// next save rewrites the file with only the new entry.
    /// </summary>
    private static List<CleanupHistoryEntry> ReadHistory()
    {
        try
        {
            if (!File.Exists(CleanupHistoryPath)) return [];
            string json = File.ReadAllText(CleanupHistoryPath);
            return JsonSerializer.Deserialize<List<CleanupHistoryEntry>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Writes the full JSON to a .tmp file beside the history, copies it over the real file and
    /// deletes the temp file; exceptions here are not caught.
    /// </summary>
    private static void WriteHistory(List<CleanupHistoryEntry> history)
    {
        Directory.CreateDirectory(StateDirectory);
        string tempPath = CleanupHistoryPath + ".tmp";
        string json = JsonSerializer.Serialize(history, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Copy(tempPath, CleanupHistoryPath, overwrite: true);
        File.Delete(tempPath);
    }
}
