/*
 * Exercises the storage analyzer, privacy center, cleanup, file finder and browser cache services
 * against a throwaway home folder. Most tests run inside WithTempHomeAsync, which on Linux points
 * HOME and TMPDIR at a fresh temp folder and clears the XDG data and config variables so the .NET
 * special folders fall back under that home. It restores every variable afterwards. On other
 * systems those tests return without asserting anything. Write builds fixtures as zero-filled
 * files of an exact length with an optional last-write time, so sizes and ages in the assertions
 * can be traced byte for byte. The class joins a shared xUnit collection, so tests in that
 * collection run one at a time while the process environment is changed.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// These tests point the user folders (HOME, XDG dirs, TMPDIR) at a temp folder. On Linux .NET
/// resolves the special folders from these variables; elsewhere the tests return early.
/// </summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public class CleanupTests
{
    /// <summary>
    /// Kept as long so the theory's whole-number sizes, up to 1000 GiB here, are scaled to bytes in
    /// 64-bit arithmetic.
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Expected bands are Low when free space is under 10% or under 10 GiB, Healthy when it is at
    /// least 20% and at least 20 GiB, Watch otherwise, and Unknown for a zero total. Trace 200/20:
    /// 10% is not under 10% and 20 GiB is not under 10 GiB, so it is not Low; 10% is under 20%, so
    /// it is Watch.
    /// </summary>
    [Theory]
    [InlineData(0, 0, StorageSpaceState.Unknown)]
    [InlineData(1000, 90, StorageSpaceState.Low)]      // 9% free
    [InlineData(64, 9, StorageSpaceState.Low)]         // 14% but under 10 GB
    [InlineData(200, 20, StorageSpaceState.Watch)]     // exactly 10% and 20 GB: not Low
    [InlineData(64, 19, StorageSpaceState.Watch)]      // 30% but under 20 GB
    [InlineData(1000, 150, StorageSpaceState.Watch)]   // 15%
    [InlineData(500, 100, StorageSpaceState.Healthy)]  // exactly 20%
    public void SpaceState_UsesPercentAndByteFloors(long totalGiB, long freeGiB, StorageSpaceState expected)
    {
        Assert.Equal(expected, StorageAnalyzerService.GetSpaceState(totalGiB * GiB, freeGiB * GiB));
    }

    [Fact]
    public async Task StorageAnalysis_MeasuresCategoriesAndListsEachLargeFileOnce()
    {
        await WithTempHomeAsync(async home =>
        {
            // The 5000-byte file is the only content under Downloads, so the category's size and
            // count asserted below come from this one file.
            Write(home, "Downloads/setup.bin", 5000);
            Write(home, "Music/song.bin", 3000);
            List<StorageScanProgress> reports = [];

            // SyncProgress runs each report inline in call order, so reports[^1] is the last
            // report the scan sent.
            var result = await new StorageAnalyzerService().AnalyzeAsync(new SyncProgress<StorageScanProgress>(reports.Add));

            // Assert.Single with a predicate fails on zero or several matches, so this also checks
            // that Downloads appears as exactly one category.
            var downloads = Assert.Single(result.Categories, item => item.Name == "Downloads");
            Assert.Equal(5000, downloads.SizeBytes);
            Assert.Equal(1, downloads.FileCount);
            // Documents resolves to HOME here, which holds Downloads and Music again.
            Assert.Equal(["setup.bin", "song.bin"], result.LargestFiles.Select(item => item.Name));
            Assert.Equal(100, reports[^1].Percent);
            // No physical drives are expected in this environment, but a non-blank note about
            // drive health must still be set.
            Assert.Empty(result.PhysicalDrives);
            Assert.False(string.IsNullOrWhiteSpace(result.DriveHealthNote));
        });
    }

    [Fact]
    public async Task StorageAnalysis_CanceledScanThrows()
    {
        using var canceled = new CancellationTokenSource();
        canceled.Cancel();

        // The token is canceled before the call, so the scan must stop at once even with no
        // progress sink; ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new StorageAnalyzerService().AnalyzeAsync(null, canceled.Token));
    }

    [Fact]
    public async Task PrivacyCenter_InventoryCountsOwnDataAndClearKeepsAllButHistory()
    {
        await WithTempHomeAsync(async home =>
        {
            // This is the app's state folder under LocalApplicationData, which .NET on Linux
            // resolves to HOME/.local/share once XDG_DATA_HOME is cleared.
            var state = Path.Combine(home, ".local", "share", "GalnoNor", "Optimizer");
            Write(state, "cleanup-history.json", 10);
            Write(state, "settings.json", 20);
            Write(state, "Logs/app.log", 30);
            Write(state, "Logs/trace.txt", 40);
            Write(state, "cache.bin", 50);
            var service = new PrivacyCenterService();

            // The inventory is taken before clearing, so it still sees all five files.
            var inventory = service.GetGalnoNorDataInventory();
            // Clearing is expected to delete only the history file and return 1, leaving settings
            // and logs in place.
            int deleted = await service.ClearLocalHistoryAsync();

            // Two .json files and two files under Logs are expected, and 10+20+30+40+50 = 150
            // bytes, so cache.bin counts toward the bytes even though it is neither JSON nor a
            // log.
            Assert.Equal(2, inventory.LocalJsonFiles);
            Assert.Equal(2, inventory.LocalLogFiles);
            Assert.Equal(150, inventory.LocalDataBytes);
            Assert.Equal(1, deleted);
            Assert.False(File.Exists(Path.Combine(state, "cleanup-history.json")));
            Assert.True(File.Exists(Path.Combine(state, "settings.json")));
            Assert.True(File.Exists(Path.Combine(state, "Logs", "app.log")));
        });
    }

    [Fact]
    public async Task PrivacyCenter_ReviewOnlyFindingIsNotAppliedButRecorded()
    {
        await WithTempHomeAsync(async _ =>
        {
            // A permission finding is review-only: applying it must not act or claim verification,
            // and AfterState must equal the CurrentState passed in.
            var finding = new PrivacyFinding { Id = "permission-webcam", Category = PrivacyFindingCategory.AppPermissions, CurrentState = "Allow" };

            var result = await new PrivacyCenterService().ApplyFindingAsync(finding);
            // The history is read through a separate PrivacyCenterHistoryService instance, so the
            // attempt must be recorded where a new instance can find it.
            var recent = await new PrivacyCenterHistoryService().GetRecentAsync(1);

            Assert.False(result.ActionCompleted);
            Assert.False(result.Verified);
            Assert.Equal("Allow", result.AfterState);
            Assert.Equal("permission-webcam", Assert.Single(recent).FindingId);
        });
    }

    [Fact]
    public async Task PrivacyCenter_ClearTracesDeletesTopLevelTraceFilesOnlyAndRecordsFixed()
    {
        await WithTempHomeAsync(async home =>
        {
            // ApplicationData resolves to HOME/.config on Linux, so this stands in the place of
            // the Recent folder the service looks at.
            var recent = Path.Combine(home, ".config", "Microsoft", "Windows", "Recent");
            Write(recent, "report.lnk", 10);
            // The file directly in Recent and the one in AutomaticDestinations are the 2 traces
            // reported in BeforeState; Other/keep.lnk sits in another subfolder and must be left
            // alone.
            Write(recent, "AutomaticDestinations/a.automaticDestinations-ms", 20);
            Write(recent, "Other/keep.lnk", 30);

            var result = await new PrivacyCenterService().ClearActivityTracesAsync();

            Assert.Equal(("Fixed", true), (result.VerificationOutcome, result.ActionCompleted));
            Assert.StartsWith("2 trace record(s)", result.BeforeState);
            Assert.True(File.Exists(Path.Combine(recent, "Other", "keep.lnk")));
            Assert.Equal("windows-activity-traces", Assert.Single(await new PrivacyCenterHistoryService().GetRecentAsync(1)).FindingId);
        });
    }

    [Fact]
    public async Task PrivacyCenter_ExportZipsStateFilesUnderNumberedRoot()
    {
        await WithTempHomeAsync(async home =>
        {
            var state = Path.Combine(home, ".local", "share", "GalnoNor", "Optimizer");
            Write(state, "settings.json", 20);
            Write(state, "Logs/app.log", 30);

            var path = await new PrivacyCenterService().ExportLocalDataAsync();

            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            // Entries are sorted before comparing because zip entry order is not asserted; the
            // first state root is stored under the state-1 prefix with forward-slash paths.
            Assert.Equal(["state-1/Logs/app.log", "state-1/settings.json"], zip.Entries.Select(item => item.FullName).Order());
        });
    }

    [Fact]
    public async Task CleanupScan_PreselectsOnlyRecommendedCategoriesWithOldEnoughFiles()
    {
        await WithTempHomeAsync(async home =>
        {
            // The two-day-old file counts as old enough, while fresh.tmp, written just now, does
            // not; both sit in HOME/tmp, where TMPDIR points.
            Write(home, "tmp/old.tmp", 700, DateTime.UtcNow.AddDays(-2));
            Write(home, "tmp/fresh.tmp", 300);

            var scan = await new CleanupService().ScanAsync();

            var userTemp = Assert.Single(scan.Categories, item => item.Id == "user-temp");
            Assert.Equal([700L], userTemp.Candidates.Select(item => item.Length));
            // user-temp is preselected, while the crash-dump and recycle-bin categories are
            // expected to stay unselected.
            Assert.True(userTemp.IsSelected);
            Assert.False(Assert.Single(scan.Categories, item => item.Id == "crash-dumps").IsSelected);
            Assert.False(Assert.Single(scan.Categories, item => item.IsRecycleBin).IsSelected);
        });
    }

    [Fact]
    public async Task CleanupExecution_DeletesOnlyUnchangedFilesUnderApprovedRoots()
    {
        await WithTempHomeAsync(async home =>
        {
            var old = DateTime.UtcNow.AddDays(-3);
            Write(home, "junk/a.tmp", 100, old);
            Write(home, "junk/changed.tmp", 50, old);
            Write(home, "elsewhere/b.tmp", 70, old);
            var root = Path.Combine(home, "junk");
            // Candidates carry Length 1, yet the expected ReclaimedBytes is 100, the real size of
            // a.tmp on disk.
            CleanupFileCandidate Candidate(string path, DateTime time) => new() { Path = Path.Combine(home, path), Length = 1, LastWriteTimeUtc = time };
            // There is one candidate per outcome. a.tmp matches its disk time and is deleted.
            // changed.tmp records a time one minute earlier than disk, so it counts as changed
            // since the scan. gone.tmp was never written, so it is missing. elsewhere/b.tmp lies
            // outside ApprovedRoots, so the safety check skips it.
            var category = new CleanupCategoryResult
            {
                Id = "test", Name = "Test", IsSelected = true, FileCount = 4, ApprovedRoots = [root],
                Candidates = [Candidate("junk/a.tmp", old), Candidate("junk/changed.tmp", old.AddMinutes(-1)),
                              Candidate("junk/gone.tmp", old), Candidate("elsewhere/b.tmp", old)]
            };

            var result = await new CleanupService().CleanAsync([category]);

            Assert.Equal((1, 100L), (result.FilesDeleted, result.ReclaimedBytes));
            Assert.Equal((1, 1, 1), (result.FilesSkippedChangedSinceScan, result.FilesSkippedMissing, result.FilesSkippedSafetyCheck));
            // With skipped files present, the category is expected to be reported as not
            // completed.
            Assert.False(Assert.Single(result.CategoryResults).Completed);
            Assert.True(File.Exists(Path.Combine(home, "elsewhere", "b.tmp")));
            // A new service instance must see this run in the history with its 100 reclaimed
            // bytes.
            Assert.Equal(100, new CleanupService().GetCleanupHistory(1).Single().ReclaimedBytes);
        });
    }

    [Fact]
    public async Task CleanupExecution_RecycleBinNeedsAdvancedCleanupOnFree()
    {
        await WithTempHomeAsync(async home =>
        {
            Write(home, "junk/a.tmp", 10, DateTime.UtcNow.AddDays(-3));
            var file = new CleanupCategoryResult { Id = "t", IsSelected = true, FileCount = 1, ApprovedRoots = [Path.Combine(home, "junk")] };
            // The candidate takes its time from the file itself, so it would pass the unchanged
            // check if the run went ahead.
            file.Candidates.Add(new CleanupFileCandidate { Path = Path.Combine(home, "junk", "a.tmp"), LastWriteTimeUtc = File.GetLastWriteTimeUtc(Path.Combine(home, "junk", "a.tmp")) });
            var bin = new CleanupCategoryResult { Id = "recycle-bin", IsRecycleBin = true, IsSelected = true, FileCount = 3 };

            // On the free tier a selected recycle bin blocks the whole run: not even the file
            // category is attempted, and the single error names Advanced Cleanup.
            var result = await new CleanupService().CleanAsync([file, bin]);

            Assert.Equal(0, result.CategoriesAttempted);
            Assert.Contains("Advanced Cleanup", Assert.Single(result.Errors));
            Assert.True(File.Exists(Path.Combine(home, "junk", "a.tmp")));
        });
    }

    [Fact]
    public async Task FileFinder_FlagsLargeOldInstallerAndDuplicateFilesOutsideProtectedData()
    {
        await WithTempHomeAsync(async home =>
        {
            var twoYearsAgo = DateTime.UtcNow.AddYears(-2);
            Write(home, "Downloads/big.bin", 5000);
            Write(home, "Downloads/setup.msi", 10);
            Write(home, "Desktop/old.bin", 3000, twoYearsAgo);
            Write(home, "Desktop/old-small.bin", 100, twoYearsAgo);
            Write(home, "Music/a.dat", 1500);
            Write(home, "Pictures/b.dat", 1500);
            Write(home, ".local/share/GalnoNor/state.bin", 9000, twoYearsAgo);
            // With these thresholds big.bin (5000) is large and old.bin (3000, two years) is old.
            // old-small.bin (100) is under MinimumOldFileBytes. setup.msi is flagged as an
            // installer at only 10 bytes. a.dat and b.dat have equal size and content above 1000
            // bytes, which makes one group reclaiming 1500. state.bin under the app's data folder
            // is excluded.
            var options = new FileFinderScanOptions { LargeFileThresholdBytes = 4000, MinimumOldFileBytes = 2000, MinimumDuplicateBytes = 1000 };

            var scan = await new FileFinderService().ScanAsync(options);

            Assert.Equal(["a.dat", "b.dat", "big.bin", "old.bin", "setup.msi"], scan.Items.Select(item => item.FileName).Order());
            // Six of the seven written files are inspected; the app's own state file is left out
            // before inspection.
            Assert.Equal(6, scan.FilesInspected);
            Assert.True(scan.Items.Single(item => item.FileName == "big.bin").IsLarge);
            Assert.True(scan.Items.Single(item => item.FileName == "old.bin").IsOld);
            Assert.True(scan.Items.Single(item => item.FileName == "setup.msi").IsInstallerCandidate);
            Assert.Equal((1, 1500L), (scan.DuplicateGroupCount, scan.DuplicateReclaimableBytes));
            Assert.DoesNotContain(scan.Items, item => item.IsSelected);
        });
    }

    [Fact]
    public async Task FileFinder_RecycleNeedsFullAccessOnFree()
    {
        await WithTempHomeAsync(async home =>
        {
            Write(home, "Downloads/big.bin", 5000);
            var service = new FileFinderService();
            var scan = await service.ScanAsync(new FileFinderScanOptions { LargeFileThresholdBytes = 4000 });

            // Passing every scanned item still recycles nothing on the free tier; the call reports
            // failure and the file remains.
            var result = await service.MoveSelectedToRecycleBinAsync(scan, scan.Items);

            Assert.Equal(0, result.RecycledCount);
            Assert.False(result.Success);
            Assert.True(File.Exists(Path.Combine(home, "Downloads", "big.bin")));
        });
    }

    [Fact]
    public void SafetyHarnesses_AllRulesPass()
    {
        var fileFinder = new FileFinderRegressionHarnessService().Run();
        var browser = new BrowserPrivacyRegressionHarnessService().Run();

        // Failing titles are collected, so an assertion failure names each rule that broke.
        Assert.Empty(fileFinder.Results.Where(item => !item.Passed).Select(item => item.Title));
        Assert.Empty(browser.Results.Where(item => !item.Passed).Select(item => item.Title));
    }

    [Fact]
    public async Task BrowserScan_CountsOnlySafeCacheFoldersAndSkipsSensitiveNames()
    {
        await WithTempHomeAsync(async home =>
        {
            // The service joins Windows-style relative paths; on Linux that is one folder name.
            var profile = Path.Combine(home, ".local/share", @"Google\Chrome\User Data", "Default");
            // Only content of Cache and Code Cache counts, 400 + 100 = 500 bytes in 2 files. A
            // file named Cookies is skipped even inside Cache, and the top-level Cookies and
            // History files are outside the cache folders.
            Write(profile, "Cache/data_1", 400);
            Write(profile, "Code Cache/js/index", 100);
            Write(profile, "Cache/Cookies", 999);
            Write(profile, "Cookies", 999);
            Write(profile, "History", 999);

            var scan = await new BrowserPrivacyCleanupService().ScanAsync();

            var chrome = Assert.Single(scan.Profiles);
            Assert.Equal((500L, 2), (chrome.SafeCacheBytes, chrome.SafeCacheFileCount));
            // The two cache roots are Cache and Code Cache, and a profile with safe cache found is
            // expected to start selected.
            Assert.Equal(2, chrome.CacheRoots.Count);
            Assert.True(chrome.IsSelected);
        });
    }

    /// <summary>
    /// Creates the parent folders as needed and writes zero bytes of the given length. A last-write
    /// time is applied after writing, because writing the file sets it to now.
    /// </summary>
    internal static void Write(string folder, string relativePath, int length, DateTime? lastWriteUtc = null)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
        if (lastWriteUtc is { } time)
        {
            File.SetLastWriteTimeUtc(path, time);
        }
    }

    /// <summary>
    /// Runs the test body with HOME redirected to a fresh temp folder and restores the four
    /// variables even if the body throws.
    /// </summary>
    internal static async Task WithTempHomeAsync(Func<string, Task> test)
    {
        // Anywhere but Linux the body never runs, so these tests pass there without checking
        // anything.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var home = Directory.CreateTempSubdirectory("galnonor-home").FullName;
        string[] names = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR"];
        // Current values are captured first, with null for unset ones; restoring null later
        // removes the variable again.
        var previous = names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            // With the XDG variables cleared, .NET falls back to HOME/.local/share and
            // HOME/.config, which the tests' hard-coded paths rely on.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // TMPDIR gets its own subfolder, so Path.GetTempPath resolves inside the fake home.
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName);
            await test(home);
        }
        finally
        {
            foreach (var (name, value) in previous)
            {
                Environment.SetEnvironmentVariable(name, value);
            }

            // The folder is deleted only after the variables are restored; an error from this
            // delete propagates out of the finally block.
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the thread pool; this reports in order, on the calling thread.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
