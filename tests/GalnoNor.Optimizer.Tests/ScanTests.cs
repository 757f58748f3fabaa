using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class ScanTests
{
    private static SmartScanFinding Finding(string id, SmartScanFindingSeverity severity, string reviewTarget) => new()
    {
        Id = id,
        Category = SmartScanFindingCategory.Storage,
        Severity = severity,
        Title = "Finding " + id,
        ReviewTarget = reviewTarget
    };

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "galnonor-scan-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task SnapshotService_KeepsNewestScanWithItsCounts()
    {
        var service = new SmartScanSnapshotService(TempFolder());
        var newer = new SmartScanResult { ScannedAt = new DateTime(2026, 6, 2, 9, 0, 0), Findings = [Finding("a", SmartScanFindingSeverity.Attention, "Storage Analyzer")] };
        await service.SaveAsync(newer);
        await service.SaveAsync(new SmartScanResult { ScannedAt = new DateTime(2026, 6, 1, 9, 0, 0) });

        var latest = await service.GetLatestAsync();

        Assert.NotNull(latest);
        Assert.Equal(newer.ScannedAt, latest.ScannedAt);
        Assert.Equal(1, latest.AttentionFindingCount);
        Assert.Equal("Storage Analyzer", Assert.Single(latest.Findings).ReviewTarget);
    }

    [Fact]
    public async Task SnapshotService_CorruptFileReadsAsNoScan()
    {
        var folder = TempFolder();
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "smart-scan-snapshots.json"), "{ not json");

        Assert.Null(await new SmartScanSnapshotService(folder).GetLatestAsync());
    }

    [Fact]
    public async Task Handoff_LiveResultCarriesEachFindingsReviewTargetAndFreshness()
    {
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
        var report = new UnifiedActionCenterTestHarnessService().Run();

        Assert.Contains("RESULT: PASS", report);
    }

    [Fact]
    public void SmartScanActions_SkipInformationWithoutTargetAndMergeRepeatedFindings()
    {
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

        var actions = adapter.BuildActions(scan);
        var feed = new UnifiedActionAggregationService().BuildFeed(actions, adapter.BuildActions(scan));

        Assert.Equal(["smartscan:drive", "smartscan:hint"], actions.Select(item => item.DedupeKey));
        Assert.Equal(2, feed.Count);
        Assert.Equal(UnifiedActionSeverity.Attention, feed[0].Severity);
        Assert.Empty(adapter.BuildActions(null));
    }

    [Theory]
    [InlineData(23, 30, true)]
    [InlineData(6, 59, true)]
    [InlineData(7, 0, false)]
    [InlineData(12, 0, false)]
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
        Assert.True(GalnoNorNotificationService.IsQuietHoursActive(new ScheduledAlertSettings { QuietHoursEnabled = true, QuietHoursStart = new(8, 0, 0), QuietHoursEnd = new(8, 0, 0) }, noon));
    }

    [Fact]
    public void AutomationRule_TriggersAfterConsecutiveMatchesAndRespectsCooldown()
    {
        var rule = new AutomationRuleDefinition { Condition = AutomationRuleCondition.MemoryUsedPercent, Threshold = 85, ConsecutiveMatchesRequired = 2, CooldownHours = 24 };
        var start = new DateTimeOffset(2026, 6, 1, 8, 0, 0, TimeSpan.Zero);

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
        Assert.Equal(expected, AutomationRuleService.IsMatch(condition, observed, threshold));
    }

    [Fact]
    public void AutomationRules_DefaultsAreOptInAndKeepTheirIds()
    {
        var folder = TempFolder();
        var first = new AutomationRuleService(folder).GetRules();
        var second = new AutomationRuleService(folder).GetRules();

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
        var open = Enumerable.Range(0, 12).Select(i => new UnifiedActionItem { Id = "a" + i, Title = "Action " + i }).ToList();
        var center = new UnifiedActionCenterResult { Actions = open, OpenActions = open };

        var snapshot = new DashboardCommandCenterService().BuildSnapshot(null, center, requested);

        Assert.Equal(open.Take(expected).Select(a => a.Title), snapshot.TopActions.Select(a => a.Title));
    }
}
