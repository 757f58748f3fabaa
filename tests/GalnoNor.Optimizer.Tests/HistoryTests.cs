using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// Shares a collection with tests that change process-wide settings such as XDG_DATA_HOME, so xUnit
/// runs them one after another and never in parallel.
/// </summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and no
    /// history file leaks between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "galnonor-history-" + Guid.NewGuid().ToString("N"));

    public HistoryTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly DateTime T0 = new(2026, 3, 1, 10, 0, 0);

    private void WriteStartupHistory(params (string Name, int Minute, bool Undone)[] records) => WriteStartupHistory(_dir, records);

    /// <summary>
    /// Each record is a Startup change from enabled to disabled, which the history shows as
    /// "Disabled &lt;Name&gt;". The "s" format writes a sortable local time without an offset, e.g.
    /// minute 3 gives 2026-03-01T10:03:00.
    /// </summary>
    private static void WriteStartupHistory(string folder, params (string Name, int Minute, bool Undone)[] records)
    {
        var json = "[" + string.Join(",", records.Select(r =>
            $"{{\"OperationId\":\"{Guid.NewGuid()}\",\"Timestamp\":\"{T0.AddMinutes(r.Minute):s}\",\"ItemId\":\"{r.Name}\",\"Name\":\"{r.Name}\",\"PreviousEnabled\":true,\"NewEnabled\":false,\"Undone\":{(r.Undone ? "true" : "false")}}}")) + "]";
        File.WriteAllText(Path.Combine(folder, "startup-history.json"), json);
    }

    [Fact]
    public async Task Load_MergesModuleHistories_NewestFirstWithCountsAndStartupUndo()
    {
        // Cleanup and the other fixed-path module histories are read under a temp home.
        await CleanupTests.WithTempHomeAsync(async _ =>
        {
            // Times are interleaved across modules on purpose: DNS flush at minute 1, OneDrive at
            // 3, repair at 5 and Teams at 7. Only a merge by timestamp gives the asserted order.
            await new NetworkRepairHistoryService(_dir).AddAsync(
                new NetworkRepairActionResult { Action = NetworkRepairActionKind.FlushDns, Success = true, CompletedAt = T0.AddMinutes(1), Summary = "DNS cache flushed." },
                "Ethernet", null, null);
            await new RepairHistoryService(_dir).AddAsync(new RepairSequenceResult { Completed = true, CompletedAt = T0.AddMinutes(5) }, "Windows Integrity Repair");
            WriteStartupHistory(("OneDrive", 3, false), ("Teams", 7, true));
            var service = new GlobalHistoryService(_dir);

            var snapshot = await service.LoadAsync(200);
            // Other histories under the temp home may hold entries at other times, so only the T0
            // to T0+9 minute window is checked.
            var entries = snapshot.Entries.Where(e => e.Timestamp >= T0 && e.Timestamp <= T0.AddMinutes(9)).ToList();

            Assert.Equal(new[] { "Disabled Teams", "Windows Integrity Repair", "Disabled OneDrive", "Flush DNS Cache on Ethernet" }, entries.Select(e => e.Action));
            // Undone changes still count: both Startup records make 2, and the network and
            // integrity repairs make 2.
            Assert.Equal((2, 2), (snapshot.StartupChanges, snapshot.RepairActions));
            Assert.Equal(("Network Repair", "Completed", "DNS cache flushed."), (entries[3].ModuleText, entries[3].ResultText, entries[3].Summary));
            Assert.True(entries[0].WasUndone);
            // The newest Startup change is undone, so the undo target is the older OneDrive change.
            Assert.True(snapshot.CanUndoLatestStartup);
            Assert.Contains("Disabled OneDrive", snapshot.LatestStartupUndoDescription);
            Assert.Contains("Action: Disabled Teams", service.BuildReport(snapshot));
            // Asking for 0 entries still returns exactly one.
            Assert.Single((await service.LoadAsync(0)).Entries);
        });
    }

    [Fact]
    public async Task Load_AllStartupChangesUndone_OffersNoUndo_AndCorruptModuleFileReadsEmpty()
    {
        await CleanupTests.WithTempHomeAsync(async _ =>
        {
            // A repair history that cannot be parsed must read as empty rather than fail the whole
            // load.
            File.WriteAllText(Path.Combine(_dir, "repair-history.json"), "{not json");
            WriteStartupHistory(("OneDrive", 3, true));
            var service = new GlobalHistoryService(_dir);

            var snapshot = await service.LoadAsync();

            Assert.Single(snapshot.Entries, e => e.Timestamp == T0.AddMinutes(3));
            Assert.False(snapshot.CanUndoLatestStartup);
            Assert.Contains("No recorded activity.", service.BuildReport(new GlobalHistorySnapshot()));
        });
    }

    [Fact]
    public async Task VerifiedHistory_SaveOrUpdateReplacesSession_AndOrdersByLatestStage()
    {
        var service = new VerifiedOptimizationHistoryService(Path.Combine(_dir, "verified.json"));
        var older = new VerifiedOptimizationSession { ActionTitle = "Older", CreatedAt = T0.AddHours(1) };
        var session = new VerifiedOptimizationSession { ActionTitle = "Cleanup", CreatedAt = T0 };
        // Saving the same session object again must replace its stored entry. Only two sessions
        // may come back, not three.
        await service.SaveOrUpdateAsync(session);
        await service.SaveOrUpdateAsync(older);

        session.State = VerifiedOptimizationState.Verified;
        session.VerifiedAt = T0.AddHours(2);
        await service.SaveOrUpdateAsync(session);

        var recent = await service.GetRecentAsync(10);
        // Ordering uses the latest stage time, not CreatedAt. Cleanup was created at T0 but
        // verified at T0+2h, so it sorts before Older, created at T0+1h.
        Assert.Equal(new[] { "Cleanup", "Older" }, recent.Select(s => s.ActionTitle));
        Assert.Equal(VerifiedOptimizationState.Verified, recent[0].State);
        Assert.Single(await service.GetRecentAsync(1));
    }

    [Fact]
    public void VerifiedReport_CountsOutcomes_AndNeverCallsRegressionImproved()
    {
        var regressed = new VerifiedOptimizationSession
        {
            ActionTitle = "Disable startup app",
            OverallOutcome = VerificationOutcome.Regressed,
            State = VerifiedOptimizationState.Verified,
            MetricResults = { new VerifiedOptimizationMetricResult { Label = "Boot time", Unit = "s", Before = new() { NumericValue = 40 }, After = new() { NumericValue = 48 }, Outcome = VerificationOutcome.Regressed } }
        };
        var restart = new VerifiedOptimizationSession { OverallOutcome = VerificationOutcome.DeferredUntilRestart, RestartRequired = true };

        var report = new VerifiedOptimizationReportService().BuildHistoryReport(new[] { regressed, restart });

        Assert.Contains("Needs follow-up: 2", report);
        Assert.Contains("Outcome: Could not verify", report);
        Assert.Contains("Boot time: 40.00 s → 48.00 s • Regressed", report);
        Assert.Contains("Outcome: Restart required", report);
        Assert.DoesNotContain("Outcome: Improved", report);
    }

    [Theory]
    [InlineData("flushed", "All sources", "All event types", 1)]
    [InlineData("", "Verified Optimization", "All event types", 1)]
    [InlineData("", "All sources", "Actions", 2)]
    [InlineData("", "Unknown label", "", 3)]
    public void UnifiedHistoryFilter_UsesUiLabels(string search, string source, string type, int expected)
    {
        var events = new[]
        {
            new UnifiedHistoryEvent { SourceKind = UnifiedHistorySourceKind.ActionJournal, EventKind = UnifiedHistoryEventKind.Action, Title = "Flushed DNS" },
            new UnifiedHistoryEvent { SourceKind = UnifiedHistorySourceKind.ActionJournal, EventKind = UnifiedHistoryEventKind.Action, Title = "Cleaned temp" },
            new UnifiedHistoryEvent { SourceKind = UnifiedHistorySourceKind.VerifiedOptimization, EventKind = UnifiedHistoryEventKind.Verification, Title = "Verified" }
        };

        // "All time" applies no date limit, so default timestamps on these events do not matter.
        Assert.Equal(expected, new UnifiedHistoryQueryService().Filter(events, search, source, type, "All time").Count);
    }

    [Fact]
    public async Task RecoveryCenter_DirectUndoOnlyForNewestStartupChangeStillApplied()
    {
        // Recovery Center reads the default history folder, which only Linux test runs keep in a temp folder.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var root = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer")).FullName;
        // Discord, the newest change, is already undone. Direct undo falls to Slack, the newest
        // change still applied, and the older Zoom change only gets guided recovery.
        WriteStartupHistory(root, ("Zoom", 1, false), ("Slack", 5, false), ("Discord", 7, true));

        var snapshot = await new RecoveryCenterService().LoadAsync();

        Assert.Equal([RecoveryAvailability.AlreadyUndone, RecoveryAvailability.DirectUndo, RecoveryAvailability.GuidedRecovery],
            snapshot.Items.Where(item => item.Module == GlobalHistoryModule.Startup).Select(item => item.Availability));
    }
}
