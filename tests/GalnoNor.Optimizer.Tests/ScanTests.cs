/*
 * Covers smart-scan storage and handoff, the unified action feed, notification quiet hours,
 * automation rules, the dashboard's top actions, the maintenance plan, alert retention and
 * scheduled-task health. Persistent services get a fresh temp folder per test, and corrupt files
 * are written to check that they read as empty. One test swaps the shared static
 * ScanState.LatestResult and restores it in finally. Two reach private members of
 * ScheduledScanService through reflection, so renaming those members breaks the tests at run time.
 */
using System.Reflection;
using System.Text.Json;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class ScanTests
{
    /// <summary>
    /// Every finding made here is in the Storage category; only id, severity and review target
    /// vary.
    /// </summary>
    private static SmartScanFinding Finding(string id, SmartScanFindingSeverity severity, string reviewTarget) => new()
    {
        Id = id,
        Category = SmartScanFindingCategory.Storage,
        Severity = severity,
        Title = "Finding " + id,
        ReviewTarget = reviewTarget
    };

    /// <summary>
    /// Returns a new unique path on each call. The services under test are expected to create it
    /// when they write.
    /// </summary>
    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "galnonor-scan-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task SnapshotService_KeepsNewestScanWithItsCounts()
    {
        var service = new SmartScanSnapshotService(TempFolder());
        var newer = new SmartScanResult { ScannedAt = new DateTime(2026, 6, 2, 9, 0, 0), Findings = [Finding("a", SmartScanFindingSeverity.Attention, "Storage Analyzer")] };
        // The newer scan is saved first and the older one second, so the latest must be picked by
        // scan time, not by save order.
        await service.SaveAsync(newer);
        await service.SaveAsync(new SmartScanResult { ScannedAt = new DateTime(2026, 6, 1, 9, 0, 0) });

        var latest = await service.GetLatestAsync();

        Assert.NotNull(latest);
        Assert.Equal(newer.ScannedAt, latest.ScannedAt);
        // The kept scan reports its own attention count and each finding's review target.
        Assert.Equal(1, latest.AttentionFindingCount);
        Assert.Equal("Storage Analyzer", Assert.Single(latest.Findings).ReviewTarget);
    }

    [Fact]
    public async Task SnapshotService_CorruptFileReadsAsNoScan()
    {
        var folder = TempFolder();
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "smart-scan-history.json"), "{ not json");

        // Invalid JSON must read as no saved scan.
        Assert.Null(await new SmartScanSnapshotService(folder).GetLatestAsync());
    }

    [Fact]
    public async Task Handoff_LiveResultCarriesEachFindingsReviewTargetAndFreshness()
    {
        // LatestResult is static and shared, so the prior value is kept here and restored in
        // finally.
        var previous = ScanState.LatestResult;
        try
        {
            ScanState.LatestResult = new SmartScanResult
            {
                ScannedAt = DateTime.Now.AddHours(-8),
                Findings = [Finding("startup", SmartScanFindingSeverity.Observe, "Startup Manager")]
            };

            var handoff = await new SmartScanHandoffService().GetLatestAsync();

            Assert.Equal(SmartScanHandoffSource.LiveResult, handoff.Source);
            Assert.Equal(SmartScanFreshnessState.Aging, handoff.Freshness.State);
            Assert.Equal("Startup Manager", Assert.Single(handoff.Findings).ReviewTarget);
        }
        finally
        {
            ScanState.LatestResult = previous;
        }
    }

    [Fact]
    public void ActionCenter_AggregatesDeduplicatesAndOrdersEverySource()
    {
        // The harness runs its own checks and returns a text report. This test passes only if that
        // report holds the pass marker.
        var report = new UnifiedActionCenterTestHarnessService().Run();

        Assert.Contains("RESULT: PASS", report);
    }

    [Fact]
    public void SmartScanActions_SkipInformationWithoutTargetAndMergeRepeatedFindings()
    {
        // Three findings: attention with a target, information with an empty target, and
        // information with a target.
        var scan = new SmartScanResult
        {
            ScannedAt = DateTime.Now,
            Findings =
            [
                Finding("drive", SmartScanFindingSeverity.Attention, "Storage Analyzer"),
                Finding("note", SmartScanFindingSeverity.Information, string.Empty),
                Finding("hint", SmartScanFindingSeverity.Information, "Cleanup")
            ]
        };
        var adapter = new SmartScanUnifiedActionAdapterService();

        // The empty-target information item is skipped. The other two get keys formed from the
        // prefix and their id.
        var actions = adapter.BuildActions(scan);
        // Feeding the same two actions twice yields two entries, so items with equal keys merge.
        // The attention item sorts ahead of the information one.
        var feed = new UnifiedActionAggregationService().BuildFeed(actions, adapter.BuildActions(scan));

        Assert.Equal(["smartscan:drive", "smartscan:hint"], actions.Select(item => item.DedupeKey));
        Assert.Equal(2, feed.Count);
        Assert.Equal(UnifiedActionSeverity.Attention, feed[0].Severity);
        // A null scan yields no actions.
        Assert.Empty(adapter.BuildActions(null));
    }

    /// <summary>
    /// Quiet hours run from 22:00 to 07:00. 23:30 falls inside, while 07:00 itself is outside, so
    /// the end time is exclusive.
    /// </summary>
    [Theory]
    [InlineData(23, 30, true)]
    [InlineData(7, 0, false)]
    public void QuietHours_WindowCrossingMidnight(int hour, int minute, bool expected)
    {
        var settings = new ScheduledAlertSettings { QuietHoursEnabled = true, QuietHoursStart = new(22, 0, 0), QuietHoursEnd = new(7, 0, 0) };
        var now = new DateTimeOffset(new DateTime(2026, 6, 1, hour, minute, 0, DateTimeKind.Local));

        Assert.Equal(expected, GalnoNorNotificationService.IsQuietHoursActive(settings, now));
    }

    [Fact]
    public void QuietHours_OffWhenDisabledAndAllDayWhenStartEqualsEnd()
    {
        var noon = new DateTimeOffset(new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Local));

        Assert.False(GalnoNorNotificationService.IsQuietHoursActive(new ScheduledAlertSettings { QuietHoursEnabled = false }, noon));
        // An equal start and end is treated as the whole day, so noon is quiet.
        Assert.True(GalnoNorNotificationService.IsQuietHoursActive(new ScheduledAlertSettings { QuietHoursEnabled = true, QuietHoursStart = new(8, 0, 0), QuietHoursEnd = new(8, 0, 0) }, noon));
    }

    [Fact]
    public void AutomationRule_TriggersAfterConsecutiveMatchesAndRespectsCooldown()
    {
        // Memory at or above 85% must be seen twice in a row; after that, further triggers are
        // held back for 24 hours.
        var rule = new AutomationRuleDefinition { Condition = AutomationRuleCondition.MemoryUsedPercent, Threshold = 85, ConsecutiveMatchesRequired = 2, CooldownHours = 24 };
        var start = new DateTimeOffset(2026, 6, 1, 8, 0, 0, TimeSpan.Zero);

        // Traced: 90 at hour 0 is a first match, and 50 at hour 1 resets the run to 0. 90 at hour
        // 2 and 85 at hour 3 make two in a row and trigger, so 85 itself counts as a match.
        // Matches at hours 4 and 5 fall inside the cooldown. Hour 28 is 25 hours after the trigger
        // and fires again.
        Assert.False(AutomationRuleService.ApplyObservation(rule, 90, start));
        Assert.False(AutomationRuleService.ApplyObservation(rule, 50, start.AddHours(1)));
        Assert.Equal(0, rule.ConsecutiveMatches);
        Assert.False(AutomationRuleService.ApplyObservation(rule, 90, start.AddHours(2)));
        Assert.True(AutomationRuleService.ApplyObservation(rule, 85, start.AddHours(3)));
        Assert.False(AutomationRuleService.ApplyObservation(rule, 95, start.AddHours(4)));
        Assert.False(AutomationRuleService.ApplyObservation(rule, 95, start.AddHours(5)));
        Assert.True(AutomationRuleService.ApplyObservation(rule, 95, start.AddHours(28)));
        Assert.Equal(95, rule.LastObservedValue);
    }

    [Theory]
    [InlineData(AutomationRuleCondition.LowSystemDriveFreePercent, 14.9, 15, true)]
    [InlineData(AutomationRuleCondition.LowSystemDriveFreePercent, 15, 15, false)]
    [InlineData(AutomationRuleCondition.EnabledStartupItemCount, 15, 15, true)]
    [InlineData(AutomationRuleCondition.CleanupOpportunityBytes, 4.9, 5, false)]
    public void AutomationRule_MatchDirectionFollowsCondition(AutomationRuleCondition condition, double observed, double threshold, bool expected)
    {
        // Drive free percent matches only strictly below the threshold (14.9 yes, 15 no). Startup
        // count matches at the threshold itself. Cleanup bytes below the threshold do not match.
        Assert.Equal(expected, AutomationRuleService.IsMatch(condition, observed, threshold));
    }

    [Fact]
    public void AutomationRules_DefaultsAreOptInAndKeepTheirIds()
    {
        var folder = TempFolder();
        // The second instance must read the ids the first wrote, so the defaults are created once
        // and kept.
        var first = new AutomationRuleService(folder).GetRules();
        var second = new AutomationRuleService(folder).GetRules();

        // One default rule per condition value, all disabled until the user opts in.
        Assert.Equal(Enum.GetValues<AutomationRuleCondition>().Length, first.Count);
        Assert.All(first, rule => Assert.False(rule.IsEnabled));
        Assert.Equal(first.Select(rule => rule.Id), second.Select(rule => rule.Id));
        Assert.Empty(new AutomationRuleService(folder).GetHistory(10));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(5, 5)]
    [InlineData(50, 10)]
    public void Dashboard_TopActionsFollowActionCenterOrderWithinClamp(int requested, int expected)
    {
        // Twelve open actions, more than the largest count returned.
        var open = Enumerable.Range(0, 12).Select(i => new UnifiedActionItem { Id = "a" + i, Title = "Action " + i }).ToList();
        var center = new UnifiedActionCenterResult { Actions = open, OpenActions = open };

        // Requests of 0, 5 and 50 return 1, 5 and 10. The count is clamped to the range 1 to 10,
        // and action-center order is kept.
        var snapshot = new DashboardCommandCenterService().BuildSnapshot(null, center, requested);

        Assert.Equal(open.Take(expected).Select(a => a.Title), snapshot.TopActions.Select(a => a.Title));
    }

    [Fact]
    public void MaintenancePlan_OnlyValidatedCleanupIsAutomaticAndRecentHistoryCounts()
    {
        // Of the three cleanup categories, only the first, 4096 bytes in 2 files, becomes safe
        // automatic; the recycle-bin and non-recommended ones are left out. Startup has two items
        // rated high in different casing, one of them disabled. One component has failed.
        var assessment = new GalnoNorAssessmentSession
        {
            Cleanup = new CleanupScanResult
            {
                TotalEligibleBytes = 1,
                Categories =
                [
                    new() { IsRecommended = true, BytesFound = 4096, FileCount = 2 },
                    new() { IsRecommended = true, IsRecycleBin = true, BytesFound = 1 << 30, FileCount = 9 },
                    new() { IsRecommended = false, BytesFound = 1 << 20, FileCount = 5 }
                ]
            },
            Startup = new GalnoNorStartupAssessmentResult { Items = [new() { MeasuredImpactLevel = "high" }, new() { MeasuredImpactLevel = "High", IsEnabled = false }] },
            Components = [new() { Kind = GalnoNorAssessmentComponentKind.Performance, State = GalnoNorAssessmentComponentState.Failed, ErrorMessage = "Counters unavailable" }]
        };
        // One session waits for a restart after an action a day ago. The other was verified 40
        // days ago.
        var verified = new[]
        {
            new VerifiedOptimizationSession { RestartRequired = true, ActionCompletedAt = DateTimeOffset.Now.AddDays(-1) },
            new VerifiedOptimizationSession { VerifiedAt = DateTimeOffset.Now.AddDays(-40) }
        };
        var runs = new[] { new AutomaticMaintenanceRunResult { CompletedAt = DateTimeOffset.Now, Success = false, Summary = "Locked file" } };

        var plan = new MaintenanceIntelligenceService().Build(assessment, verified, runs);

        Assert.Equal(["cleanup.recommended-safe", "startup.high-impact", "assessment.warning:Performance"], plan.Items.Take(3).Select(i => i.Id));
        // 4096 bytes shows as 4 KB, so sizes use 1024-byte units. The detail uses the category
        // bytes, not TotalEligibleBytes of 1.
        Assert.StartsWith("4 KB across 2 files.", plan.Items[0].Detail);
        // The item's text joins category, title and disposition with bullets, then puts the detail
        // on a new line.
        Assert.StartsWith("Cleanup • Recommended safe cleanup is available • Safe automatic\n4 KB across 2 files.", plan.Items[0].ToString());
        // Only the enabled high-impact item is counted, and the impact level's casing is ignored.
        Assert.StartsWith("1 enabled startup item currently", plan.Items[1].Detail);
        Assert.Equal("Counters unavailable", plan.Items[2].Detail);
        // One safe automatic item, three review-only items and one waiting for restart from the
        // session a day ago. None counts as verified, since the only verification is 40 days old.
        Assert.Equal((1, 3, 1, 0), (plan.SafeAutomaticCount, plan.ReviewOnlyCount, plan.WaitingForRestartCount, plan.VerifiedCount));
        // With no inputs at all, the plan still holds one informational item.
        Assert.Equal(MaintenancePlanDisposition.Informational, Assert.Single(new MaintenanceIntelligenceService().Build(null, null, null).Items).Disposition);
    }

    [Fact]
    public async Task AlertRetention_DropsAgedResolvedAndCapsResolvedBehindActionableAlerts()
    {
        var folder = TempFolder();
        // Redirect is expected to point the service at folder, so the alert file written below is
        // the one the service reads.
        var service = DriversTests.Redirect(new ScheduledScanService(), folder);
        await service.SaveAlertSettingsAsync(new ScheduledAlertSettings { ResolvedAlertRetentionDays = 30, MaxAlertHistoryEntries = 1 }); // cap clamps to 25
        var now = DateTimeOffset.Now;
        // Builds 20 open alerts (every other one acknowledged), 10 resolved ones, r0 to r9, an
        // hour apart, and one resolved 31 days ago.
        var alerts = Enumerable.Range(0, 20).Select(i => new ScheduledAlertItem { Id = "a" + i, CreatedAt = now.AddMinutes(-i), AcknowledgedAt = i % 2 == 0 ? now : null })
            .Concat(Enumerable.Range(0, 10).Select(i => new ScheduledAlertItem { Id = "r" + i, CreatedAt = now.AddHours(-i), ResolvedAt = now }))
            .Append(new ScheduledAlertItem { Id = "old", CreatedAt = now.AddDays(-40), ResolvedAt = now.AddDays(-31) });
        await File.WriteAllTextAsync(Path.Combine(folder, "scheduled-alert-history.json"), JsonSerializer.Serialize(alerts));

        // Traced: the 31-day-old alert is past the 30-day retention. The cap of 25 keeps all 20
        // open alerts and leaves 5 slots, filled by the newest resolved, r0 to r4, so r5 to r9
        // also go: 1 + 5 = 6 removed. Acknowledged alerts still count as open.
        Assert.Equal(6, await service.ApplyAlertRetentionAsync());
        var kept = await service.GetAlertsAsync(100);
        Assert.Equal(20, kept.Count(alert => !alert.IsResolved));
        Assert.Equal(["r0", "r1", "r2", "r3", "r4"], kept.Where(alert => alert.IsResolved).Select(alert => alert.Id));
    }

    /// <summary>
    /// The saved schedule is weekly on Wednesday at 02:00. The rows vary trigger class, trigger
    /// count, day mask and start minute, and only the first row, one minute off, matches.
    /// </summary>
    [Theory]
    [InlineData("MSFT_TaskWeeklyTrigger", 1, 0, 1, true)] // unread day mask, one minute drift
    [InlineData("MSFT_TaskWeeklyTrigger", 1, 2, 0, false)]
    [InlineData("MSFT_TaskWeeklyTrigger", 1, 8, 2, false)]
    [InlineData("MSFT_TaskDailyTrigger", 1, 8, 0, false)]
    [InlineData("MSFT_TaskWeeklyTrigger", 2, 8, 0, false)]
    public void TaskHealth_TriggerMatchesSavedWeeklySchedule(string triggerClass, int triggerCount, int dayMask, int minute, bool expected)
    {
        // Creates the private nested snapshot type and sets its properties by name, with one week
        // between runs.
        var snapshot = Activator.CreateInstance(typeof(ScheduledScanService).GetNestedType("TaskSchedulerSnapshot", BindingFlags.NonPublic)!)!;
        foreach (var (name, value) in new (string, object)[] { ("TriggerClass", triggerClass), ("TriggerCount", triggerCount), ("DaysOfWeekMask", dayMask), ("WeeksInterval", 1) })
            snapshot.GetType().GetProperty(name)!.SetValue(snapshot, value);
        var settings = new ScheduledScanSettings { Frequency = ScheduledScanFrequency.Weekly, WeeklyDay = DayOfWeek.Wednesday, TimeOfDay = new(2, 0, 0) };
        // Start falls on the scheduled day at 02:minute local time, so the minute value sets the
        // drift from the saved time.
        DateTimeOffset? start = new DateTime(2026, 6, 3, 2, minute, 0, DateTimeKind.Local);

        var matches = typeof(ScheduledScanService).GetMethod("DoesTriggerMatchSettings", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [settings, snapshot, start]);

        Assert.Equal(expected, matches);
    }
}
