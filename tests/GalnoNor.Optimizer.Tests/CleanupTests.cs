using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// These tests point the user folders (HOME, XDG dirs, TMPDIR) at a temp folder, so they run
/// alone, after the parallel collections. On Linux .NET resolves the special folders from these
/// variables; elsewhere the tests return early.
/// </summary>
[CollectionDefinition(nameof(CleanupHomeCollection), DisableParallelization = true)]
public sealed class CleanupHomeCollection;

[Collection(nameof(CleanupHomeCollection))]
public class CleanupTests
{
    private const long GiB = 1024L * 1024 * 1024;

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
            Write(home, "Downloads/setup.bin", 5000);
            Write(home, "Music/song.bin", 3000);
            List<StorageScanProgress> reports = [];

            var result = await new StorageAnalyzerService().AnalyzeAsync(new SyncProgress<StorageScanProgress>(reports.Add));

            var downloads = Assert.Single(result.Categories, item => item.Name == "Downloads");
            Assert.Equal(5000, downloads.SizeBytes);
            Assert.Equal(1, downloads.FileCount);
            // Documents resolves to HOME here, which holds Downloads and Music again.
            Assert.Equal(["setup.bin", "song.bin"], result.LargestFiles.Select(item => item.Name));
            Assert.Equal(100, reports[^1].Percent);
            Assert.Empty(result.PhysicalDrives);
            Assert.False(string.IsNullOrWhiteSpace(result.DriveHealthNote));
        });
    }

    [Fact]
    public async Task StorageAnalysis_CanceledScanThrows()
    {
        using var canceled = new CancellationTokenSource();
        canceled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new StorageAnalyzerService().AnalyzeAsync(null, canceled.Token));
    }

    [Fact]
    public async Task PrivacyCenter_InventoryCountsOwnDataAndClearKeepsAllButHistory()
    {
        await WithTempHomeAsync(async home =>
        {
            var state = Path.Combine(home, ".local", "share", "GalnoNor", "Optimizer");
            Write(state, "cleanup-history.json", 10);
            Write(state, "settings.json", 20);
            Write(state, "Logs/app.log", 30);
            Write(state, "Logs/trace.txt", 40);
            Write(state, "cache.bin", 50);
            var service = new PrivacyCenterService();

            var inventory = service.GetGalnoNorDataInventory();
            int deleted = await service.ClearLocalHistoryAsync();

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
            var finding = new PrivacyFinding { Id = "permission-webcam", Category = PrivacyFindingCategory.AppPermissions, CurrentState = "Allow" };

            var result = await new PrivacyCenterService().ApplyFindingAsync(finding);
            var recent = await new PrivacyCenterHistoryService().GetRecentAsync(1);

            Assert.False(result.ActionCompleted);
            Assert.False(result.Verified);
            Assert.Equal("Allow", result.AfterState);
            Assert.Equal("permission-webcam", Assert.Single(recent).FindingId);
        });
    }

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

    internal static async Task WithTempHomeAsync(Func<string, Task> test)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var home = Directory.CreateTempSubdirectory("galnonor-home").FullName;
        string[] names = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR"];
        var previous = names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName);
            await test(home);
        }
        finally
        {
            foreach (var (name, value) in previous)
            {
                Environment.SetEnvironmentVariable(name, value);
            }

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
