/*
 * Tests the health services against fixed inputs: categories become unified actions, a current
 * result is compared with a history snapshot to make proactive alerts, reliability events are
 * rolled up, and monitoring alerts move through a lifecycle. Other tests cover the system
 * information report text, battery and device ratings, evidence intelligence and history file
 * handling. Most tests build model objects by hand around the fixed Now instant, so time-window
 * arithmetic gives the same result on every run. The reliability helper calls non-public static
 * steps of the service through reflection, in the order its list gives.
 */
using System.Reflection;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class SystemHealthTests
{
    /// <summary>
    /// Shared fixed instant that HoursAgo and AddHours offsets are measured from; the evidence test
    /// uses its own instant instead.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a category whose Title and StatusText come from its arguments, e.g. Category("disk",
    /// Healthy) gives Title "disk title" and StatusText "Healthy".
    /// </summary>
    private static SystemHealthCategoryResult Category(string id, SystemHealthState state) =>
        new() { Id = id, Title = id + " title", State = state, StatusText = state.ToString() };

    [Fact]
    public void Actions_AreBuiltFromEveryNonHealthyCategory()
    {
        var result = new SystemHealthResult { EvaluatedAt = Now };
        result.Categories.Add(Category("uptime", SystemHealthState.Healthy));
        result.Categories.Add(Category("storage-capacity", SystemHealthState.Attention));
        result.Categories.Add(Category("windows-reliability", SystemHealthState.Observe));
        // This category has no Id, so the expected action id "systemhealth:disk-memory" must come
        // from its Title: lowercased, with the ampersand and repeated spaces collapsed into one
        // hyphen.
        result.Categories.Add(new SystemHealthCategoryResult { Title = "Disk  &  Memory", State = SystemHealthState.Unknown });

        var actions = new SystemHealthUnifiedActionAdapterService().BuildActions(result);

        // The Healthy "uptime" category is expected to produce no action, and the remaining
        // actions keep the order of the categories.
        Assert.Equal(["systemhealth:storage-capacity", "systemhealth:windows-reliability", "systemhealth:disk-memory"], actions.Select(a => a.Id));
        // Expected severity mapping: Attention to Attention, Observe to Observe, and Unknown to
        // Information.
        Assert.Equal([UnifiedActionSeverity.Attention, UnifiedActionSeverity.Observe, UnifiedActionSeverity.Information], actions.Select(a => a.Severity));
        Assert.All(actions, a => Assert.Equal("System Health", a.ReviewTarget));
        // Expects EvidenceAt to be copied from the result's EvaluatedAt.
        Assert.Equal(Now, actions[0].EvidenceAt);
    }

    /// <summary>
    /// Only a move into or out of Attention should produce a candidate: Healthy to Attention
    /// creates one and Attention to Observe resolves one, while staying in Attention or going from
    /// Healthy to Observe produces none.
    /// </summary>
    [Theory]
    [InlineData(SystemHealthState.Healthy, SystemHealthState.Attention, SystemHealthProactiveAlertAction.Create)]
    [InlineData(SystemHealthState.Attention, SystemHealthState.Observe, SystemHealthProactiveAlertAction.Resolve)]
    [InlineData(SystemHealthState.Attention, SystemHealthState.Attention, null)]
    [InlineData(SystemHealthState.Healthy, SystemHealthState.Observe, null)]
    public void ProactiveAlerts_FireOnlyAcrossTheAttentionBoundary(SystemHealthState before, SystemHealthState after, SystemHealthProactiveAlertAction? expected)
    {
        var current = new SystemHealthResult { EvaluatedAt = Now };
        // The padding and case differ from the snapshot's " disk ", so a match requires trimmed,
        // case-insensitive id comparison.
        current.Categories.Add(Category(" Disk ", after));
        var previous = new SystemHealthHistorySnapshot { CapturedAt = Now.AddHours(-1) };
        previous.Categories.Add(new SystemHealthHistoryCategorySnapshot { Id = " disk ", State = before });

        var evaluation = new SystemHealthProactiveAlertService().Evaluate(current, [previous]);

        Assert.True(evaluation.HasPreviousSnapshot);
        // SingleOrDefault yields null when there is no candidate and throws if there is more than
        // one, so each case expects at most one.
        Assert.Equal(expected, evaluation.Candidates.SingleOrDefault()?.Action);
        if (expected is not null)
        {
            // The key uses the trimmed, lowercased id "disk".
            Assert.Equal("systemhealth:attention:disk", evaluation.Candidates[0].AlertKey);
        }
    }

    [Fact]
    public void ProactiveAlerts_FirstRunOrSameTimeSnapshotIsOnlyABaseline()
    {
        var current = new SystemHealthResult { EvaluatedAt = Now };
        current.Categories.Add(Category("disk", SystemHealthState.Attention));
        // A snapshot captured at the same instant as the evaluation is not treated as a previous
        // state, even though Healthy to Attention would otherwise create an alert.
        var sameTime = new SystemHealthHistorySnapshot { CapturedAt = Now };
        sameTime.Categories.Add(new SystemHealthHistoryCategorySnapshot { Id = "disk", State = SystemHealthState.Healthy });

        var evaluation = new SystemHealthProactiveAlertService().Evaluate(current, [sameTime]);

        Assert.False(evaluation.HasPreviousSnapshot);
        Assert.Empty(evaluation.Candidates);
    }

    /// <summary>
    /// Builds a reliability result with both log sources available and each event dated HoursAgo
    /// before Now.
    /// </summary>
    private static WindowsReliabilityResult Reliability(params (WindowsReliabilityEventType Type, double HoursAgo, string Subject)[] events)
    {
        var result = new WindowsReliabilityResult { CollectedAt = Now };
        result.Sources.Add(new WindowsReliabilitySourceStatus { LogName = "Application", IsAvailable = true });
        result.Sources.Add(new WindowsReliabilitySourceStatus { LogName = "System", IsAvailable = true });
        result.Events.AddRange(events.Select(e => new WindowsReliabilityEvent { Type = e.Type, OccurredAt = Now.AddHours(-e.HoursAgo), Subject = e.Subject }));
        foreach (var step in new[] { "PopulateDerivedCounts", "EvaluateState" })
        {
            // Each step is static, so Invoke gets a null target, and the result is passed in to be
            // updated in place; if a method is renamed, GetMethod returns null and the call fails
            // with NullReferenceException.
            typeof(WindowsReliabilityService).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [result]);
        }

        return result;
    }

    [Fact]
    public void Reliability_GroupsShutdownEventsIntoIncidentsAndRaisesAttention()
    {
        // 41 and 6008 five minutes apart are one restart; a second restart a day later makes two.
        var result = Reliability(
            (WindowsReliabilityEventType.KernelPower, 30, ""),
            (WindowsReliabilityEventType.UnexpectedShutdown, 29.92, ""),
            (WindowsReliabilityEventType.KernelPower, 6, ""));

        // The first two events are 0.08 hours (about 5 minutes) apart and count as one incident;
        // the event 6 hours ago counts as a second, so the expected count is two within 7 days.
        Assert.Equal(2, result.UnexpectedShutdownIncidentsLast7Days);
        Assert.Equal(WindowsReliabilityState.Attention, result.State);
    }

    [Fact]
    public void Reliability_RecurringAppNeedsThreeFailuresInSevenDays()
    {
        // "game.exe" and "GAME.EXE" should be counted as the same application.
        var result = Reliability(
            (WindowsReliabilityEventType.ApplicationCrash, 1, "game.exe"),
            (WindowsReliabilityEventType.ApplicationHang, 2, "GAME.EXE"),
            (WindowsReliabilityEventType.ApplicationCrash, 24 * 8, "game.exe"),
            (WindowsReliabilityEventType.BugCheck, 24 * 20, ""));

        // The crash at 24 * 8 = 192 hours is outside the 7-day window, which leaves two failures
        // for game.exe.
        Assert.Equal(2, result.RecurringApplicationFailureCountLast7Days);
        // The bug check at 24 * 20 = 480 hours falls inside the 30-day window.
        Assert.Equal(1, result.BugChecksLast30Days);
        Assert.Equal(WindowsReliabilityState.Observe, result.State);
    }

    [Fact]
    public async Task Reliability_UnreadableLogsAreUnknownNotHealthy()
    {
        // On Windows the logs can be read, so the test only checks behaviour on other platforms.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var result = await new WindowsReliabilityService().CollectAsync();

        Assert.Equal(WindowsReliabilityState.Unknown, result.State);
        // Expects every source to be reported as unavailable rather than being left out.
        Assert.All(result.Sources, s => Assert.False(s.IsAvailable));
    }

    /// <summary>
    /// Expected lifecycle: an open alert is Active, an acknowledged one is Acknowledged with the
    /// same Review kind, and a resolved one is InformationOnly with an empty review target.
    /// </summary>
    [Theory]
    [InlineData(false, false, UnifiedActionState.Active, UnifiedActionKind.Review, "Monitoring")]
    [InlineData(true, false, UnifiedActionState.Acknowledged, UnifiedActionKind.Review, "Monitoring")]
    [InlineData(true, true, UnifiedActionState.Resolved, UnifiedActionKind.InformationOnly, "")]
    public void MonitoringAlerts_FollowTheirLifecycle(bool acknowledged, bool resolved, UnifiedActionState state, UnifiedActionKind kind, string target)
    {
        var alert = new ScheduledAlertItem
        {
            Id = "a1",
            Severity = ScheduledAlertSeverity.Warning,
            Type = ScheduledAlertType.SystemHealth,
            AcknowledgedAt = acknowledged ? Now : null,
            ResolvedAt = resolved ? Now.AddMinutes(5) : null
        };
        var adapter = new MonitoringUnifiedActionAdapterService();

        var action = adapter.BuildActions([alert]).Single();

        Assert.Equal(state, action.State);
        Assert.Equal(kind, action.ActionKind);
        Assert.Equal(target, action.ReviewTarget);
        // A Warning alert is expected to map to Attention severity in every lifecycle state.
        Assert.Equal(UnifiedActionSeverity.Attention, action.Severity);
        // BuildOpenActions is expected to leave out resolved alerts and keep acknowledged ones.
        Assert.Equal(resolved ? 0 : 1, adapter.BuildOpenActions([alert]).Count);
    }

    [Fact]
    public void SystemInfoReport_CarriesTheInventory()
    {
        // 16UL << 30 and 100L << 30 are 16 and 100 binary gigabytes. No graphics adapters are set,
        // so the report should print its empty-list sentence.
        var inventory = new SystemInformationResult
        {
            ComputerName = "DESK-01",
            Manufacturer = "Contoso",
            Model = "Tower 5",
            OsProductName = "Windows 11 Pro",
            OsDisplayVersion = "24H2",
            OsBuild = "26100.1",
            ProcessorName = "Example CPU",
            ProcessorCores = 8,
            LogicalProcessors = 16,
            TotalMemoryBytes = 16UL << 30,
            MemorySlotCount = 4,
            MemoryModules = [new MemoryModuleInfo { CapacityBytes = 16UL << 30, SmbiosMemoryType = 34, ConfiguredSpeedMhz = 5600, FormFactorCode = 8, DeviceLocator = "DIMM1" }],
            SystemDrive = new StorageDriveSummary { DriveName = "C:", FileSystem = "NTFS", TotalBytes = 100L << 30, FreeBytes = 25L << 30, SpaceState = StorageSpaceState.Healthy },
            PhysicalDrives = [new PhysicalDriveHealthResult { FriendlyName = "NVMe 1", HealthStatus = "Warning", OperationalStatus = "Degraded" }],
            NetworkAdapters = [new NetworkAdapterInfo { Name = "Ethernet", MacAddress = "00:11:22:33:44:55", LinkSpeedBitsPerSecond = 1_000_000_000 }]
        };

        var report = new SystemInformationService().BuildReport(inventory);

        Assert.Contains("DESK-01", report);
        Assert.Contains("Contoso Tower 5", report);
        Assert.Contains("Windows 11 Pro • 24H2 • Build 26100.1", report);
        Assert.Contains("8 cores • 16 logical", report);
        // One listed module against MemorySlotCount 4 gives "1 of 4 slots", and "DDR5" is the text
        // expected for SmbiosMemoryType 34.
        Assert.Contains("DDR5 • 1 of 4 slots populated", report);
        Assert.Contains("NVMe 1", report);
        Assert.Contains("Warning • Degraded", report);
        // A link speed of 1,000,000,000 bits per second should print as "1 Gbps".
        Assert.Contains("Ethernet • 00:11:22:33:44:55 • 1 Gbps", report);
        Assert.Contains("No graphics adapters were reported.", report);
    }

    [Fact]
    public void BatteryAndDevices_DesktopWithDisabledDeviceIsObserveAndUnreadableIsUnknown()
    {
        var desktop = new BatteryAndDeviceHealthResult();
        // An empty battery list should make the battery NotApplicable, and the Observe device
        // should raise the overall state to Observe.
        BatteryAndDeviceHealthService.Evaluate(desktop, [], [new DeviceProblemItem { Name = "Card reader", State = BatteryDeviceHealthState.Observe }]);
        Assert.Equal(BatteryDeviceHealthState.NotApplicable, desktop.BatteryState);
        Assert.Equal(BatteryDeviceHealthState.Observe, desktop.OverallState);

        var unreadable = new BatteryAndDeviceHealthResult();
        // A null battery list means the batteries could not be read, so the overall state should
        // be Unknown rather than NotApplicable.
        BatteryAndDeviceHealthService.Evaluate(unreadable, null, []);
        Assert.Equal(BatteryDeviceHealthState.Unknown, unreadable.OverallState);
    }

    /// <summary>
    /// 40000 of 50000 is exactly 80 percent and rates Healthy, 39999 falls just below and rates
    /// Observe, 29999 (under 60 percent) rates Attention, and a missing design capacity rates
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData(50000L, 40000L, BatteryDeviceHealthState.Healthy)]
    [InlineData(50000L, 39999L, BatteryDeviceHealthState.Observe)]
    [InlineData(50000L, 29999L, BatteryDeviceHealthState.Attention)]
    [InlineData(null, 40000L, BatteryDeviceHealthState.Unknown)]
    public void BatteryWear_IsRatedFromDesignCapacity(long? design, long? full, BatteryDeviceHealthState expected)
    {
        Assert.Equal(expected, BatteryAndDeviceHealthService.RateBatteryCapacity(design, full));
    }

    [Fact]
    public void EvidenceIntelligence_RatesFreshnessConfidencePersistenceAndRestart()
    {
        var now = new DateTimeOffset(2026, 6, 10, 12, 0, 0, TimeSpan.Zero);
        // A null hoursAgo leaves CompletedAt empty, which is the "unavailable" case in the
        // freshness summary.
        GalnoNorAssessmentComponentStatus Component(GalnoNorAssessmentComponentKind kind, double? hoursAgo) =>
            new() { Kind = kind, State = GalnoNorAssessmentComponentState.Completed, CompletedAt = hoursAgo is null ? null : now.AddHours(-hoursAgo.Value) };
        SystemHealthHistorySnapshot Snapshot(int hoursAgo, SystemHealthState memory) => new()
        {
            CapturedAt = now.AddHours(-hoursAgo),
            Categories = [new() { Id = "storage", Title = "Storage", State = SystemHealthState.Attention }, new() { Id = "memory", Title = "Memory", State = memory }]
        };
        // Storage finished now (live), Startup finished 30 hours ago (stale), and Cleanup has no
        // completion time (unavailable).
        var assessment = new GalnoNorAssessmentSession { Components = [Component(GalnoNorAssessmentComponentKind.Storage, 0), Component(GalnoNorAssessmentComponentKind.Startup, 30), Component(GalnoNorAssessmentComponentKind.Cleanup, null)] };
        var trend = new SystemHealthHistorySummary { SnapshotCount = 3, HistorySpan = TimeSpan.FromHours(12), OverallDirectionText = "Stable" };
        var comparison = new SystemHealthHistoryComparison { HasComparison = true, DirectionText = "Worse", Changes = [new()] };
        // A session that needs a restart and finished two days ago should make the result report
        // WaitingForRestart.
        var verified = new[] { new VerifiedOptimizationSession { RestartRequired = true, ActionCompletedAt = now.AddDays(-2) } };

        // The snapshots are deliberately out of time order. Storage is in Attention in all three,
        // giving one persistent problem, while memory moves from Observe to Healthy to Attention.
        // nowOverride pins the clock used for freshness.
        var result = new HealthEvidenceIntelligenceService().Build(assessment, trend, comparison,
            [Snapshot(12, SystemHealthState.Observe), Snapshot(0, SystemHealthState.Attention), Snapshot(6, SystemHealthState.Healthy)], verified, nowOverride: now);

        Assert.Equal("1 live • 1 stale • 1 unavailable", result.FreshnessSummary);
        Assert.Equal("Established evidence: 3 snapshots", result.ConfidenceLabel);
        // Expected to be true from the comparison, which has HasComparison set and one change.
        Assert.True(result.EvidenceChangedSinceLastScan);
        Assert.Equal(1, result.PersistentProblemCount);
        Assert.Contains(": Storage.", result.PersistentProblemSummary);
        Assert.True(result.WaitingForRestart);
    }

    [Fact]
    public void History_AnUnreadableFileRefusesTheSnapshotInsteadOfReplacingTheSavedHistory()
    {
        var service = new SystemHealthHistoryService();
        var result = new SystemHealthResult { EvaluatedAt = DateTimeOffset.Now };
        result.Categories.Add(Category("disk", SystemHealthState.Healthy));
        // force: true is passed so the snapshot is saved for this test, and the saved count is
        // read back afterwards.
        service.RecordSnapshot(result, force: true);
        var saved = service.GetHistory().Count;

        // Opening the history file with FileShare.None holds an exclusive handle, so the service
        // cannot read the file while this block runs.
        using (new FileStream(service.HistoryFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => service.RecordSnapshot(result, force: true));
        }

        // After the handle is released, the count must be unchanged: the failed record must not
        // have overwritten the saved history.
        Assert.Equal(saved, service.GetHistory().Count);
    }
}
