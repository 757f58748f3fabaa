/*
 * Tests the startup features: how startup items are categorised, how login captures become trends
 * and history, how post-login verification links a real capture to an earlier startup change, and
 * how uninstall commands and installed-app recommendations are handled. Each test gets its own
 * temporary directory through the constructor and Dispose. The Session helper builds login
 * captures dated whole days after T0.
 */
using System.Text.Json;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// The directory name is unique for each test instance. xUnit makes a new instance for every
    /// test, so history files never leak from one test to another.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "galnonor-startup-" + Guid.NewGuid().ToString("N"));
    private static readonly DateTime T0 = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Local);

    public StartupTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The delete is recursive, so it also removes the history files the tests wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("MsMpEng defender", "Security", "Keep Enabled")]
    [InlineData("DropboxUpdate", "Cloud Sync", "Keep If Used")] // first group wins over Desktop Helper
    [InlineData("Steam", "Game Launcher", "Usually Optional")]
    public void StartupRecommendation_FirstMatchingGroupWins(string name, string category, string recommendation)
    {
        var item = new StartupItem { Name = name, Command = "\"C:\\Apps\\" + name + ".exe\"" };
        new StartupRecommendationService().ApplyRecommendation(item);
        Assert.Equal((category, recommendation), (item.Category, item.Recommendation));
    }

    /// <summary>
    /// A null boot value marks the Windows boot metric as unavailable, and a null shell value marks
    /// a capture as not a boot session. A null offset leaves Apps empty. CpuMilliseconds grows with
    /// the day number.
    /// </summary>
    private static StartupLoginSession Session(int day, double? boot, double? shell, bool test = false, double? offset = null) => new()
    {
        SessionId = Guid.NewGuid(),
        CapturedAt = T0.AddDays(day),
        IsTestCapture = test,
        WindowsBootMetricAvailable = boot is not null,
        WindowsBootDurationSeconds = boot,
        IsBootSession = shell is not null,
        BootToShellSeconds = shell,
        Apps = offset is null ? [] : [new StartupLoginAppMeasurement { StartupItemId = "app", Name = "App", ProcessMatched = true, LaunchOffsetSeconds = offset, CpuMilliseconds = 100 * day }]
    };

    [Fact]
    public void LoginTrend_UsesRealCapturesOnly_RollingAverageAndChange()
    {
        // The test capture on day 4 is counted apart from the three real ones. With a rolling
        // count of 2, the average uses days 2 and 3: (30+20)/2 = 25. Best and worst come from all
        // three real captures. Boot-to-shell skips day 2, so its change is 10−20 = −10. The app
        // appears on days 1 and 2 only, so its offset change is 6−10 = −4.
        var sessions = new[]
        {
            Session(1, 40, 20, offset: 10),
            Session(2, 30, null, offset: 6),
            Session(3, 20, 10),
            Session(4, 5, 1, test: true, offset: 1)
        };

        var trend = new StartupLoginTrendService().BuildSummary(sessions, rollingSessionCount: 2);

        Assert.Equal((3, 1, 2), (trend.SessionCount, trend.TestCaptureCount, trend.RollingSessionCountUsed));
        Assert.Equal(25, trend.WindowsBoot.Average);           // the two newest real captures
        Assert.Equal((20d, 40d), (trend.WindowsBoot.Best!.Value, trend.WindowsBoot.Worst!.Value));
        Assert.Equal(-10, trend.WindowsBoot.Change);
        Assert.Equal(-10, trend.BootToShell.Change);            // the session without the value is skipped
        Assert.Contains("10.0s earlier", trend.BootToShell.TrendText);
        var app = Assert.Single(trend.AppTrends);
        Assert.Equal((2, -4d), (app.SampleCount, app.LaunchOffsetChangeSeconds!.Value));
    }

    [Fact]
    public void LoginMonitor_RecentSessions_NewestFirstAndUnreadableFileIsEmpty()
    {
        // The monitor reads this file name from the directory it is given.
        var path = Path.Combine(_dir, "startup-login-history.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new[] { Session(1, 30, 10), Session(3, 20, 9), Session(2, 25, 8, test: true) }));
        var monitor = new LoginStartupMonitorService(_dir);

        // Results are ordered by CapturedAt, newest first, and the count is capped at 2. The day-2
        // test capture is still returned here, so this read does not filter out test captures.
        Assert.Equal(new[] { T0.AddDays(3), T0.AddDays(2) }, monitor.GetRecentSessions(2).Select(s => s.CapturedAt));

        // Malformed JSON gives an empty list instead of an exception.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(monitor.GetRecentSessions(30));
    }

    [Fact]
    public async Task PostLoginVerification_LinksEarlierChangeOnce_AndIgnoresTestCaptures()
    {
        var history = new VerifiedOptimizationHistoryService(Path.Combine(_dir, "verified.json"));
        var original = new VerifiedOptimizationSession
        {
            Domain = VerifiedOptimizationDomain.Startup,
            SourceHistoryType = "Startup",
            ActionId = "startup.disable:HKCU|Run|Teams",
            ActionTitle = "Disable Teams at startup",
            ActionSucceeded = true,
            ActionCompletedAt = new DateTimeOffset(T0),
            BeforeMetrics = [new VerificationMetricSnapshot { Key = "startup.windows-boot-duration-seconds", Label = "Windows Boot Duration", Unit = "s", NumericValue = 40 }]
        };
        // This stored startup change, completed at T0 with a before boot time of 40 s, is what
        // later real captures get linked to.
        await history.SaveOrUpdateAsync(original);
        var service = new StartupPostLoginVerificationService(history, new StartupVerifiedOptimizationAdapterService(), new VerifiedOptimizationComparisonService());

        // A test capture dated after the change still yields nothing.
        Assert.Empty(await service.ProcessRealLoginCaptureAsync(Session(1, 30, 12, test: true)));
        var login = Session(1, 30, 12);
        var created = Assert.Single(await service.ProcessRealLoginCaptureAsync(login));
        // The outcome is action-only, not a confirmed improvement. The new session carries its own
        // source type, so it can be told apart from the original Startup entry.
        Assert.Equal(VerificationOutcome.VerifiedActionOnly, created.OverallOutcome);
        Assert.Equal("StartupPostLoginVerification", created.SourceHistoryType);
        // Sending the same login again creates nothing new; each capture is linked only once.
        Assert.Empty(await service.ProcessRealLoginCaptureAsync(login));
        // A capture older than the change is not evidence about it.
        Assert.Empty(await service.ProcessRealLoginCaptureAsync(Session(-1, 30, 12)));
    }

    [Fact]
    public void VerifiedStartup_BeforeMetricsHoldOneEnabledCount_FromTheInventory()
    {
        // Item A leaves IsEnabled at its default and B sets it to false. The expected count of 1
        // means the default counts as enabled.
        var items = new[] { new StartupItem { Name = "A" }, new StartupItem { Name = "B", IsEnabled = false } };
        var login = Session(1, 30, 12);
        // The login's own count of 7 is set on purpose so the assertion can show it is ignored in
        // favour of the inventory.
        login.EnabledStartupItemCount = 7;

        var metrics = new StartupVerifiedOptimizationAdapterService().CaptureBeforeMetrics(items, items[0], login);

        Assert.Equal(1, Assert.Single(metrics, m => m.Key == StartupVerifiedOptimizationAdapterService.EnabledStartupCountKey).NumericValue);
    }

    /// <summary>
    /// An unquoted path is kept whole even though ".exe" appears in the middle. A plain command
    /// splits at its first space.
    /// </summary>
    [Theory]
    [InlineData("C:\\Tools\\remover.exes.exe", "C:\\Tools\\remover.exes.exe", "")]
    [InlineData("rundll32 setupapi.dll,InstallHinfSection", "rundll32", "setupapi.dll,InstallHinfSection")]
    public void InstalledApps_ParseUninstallCommand(string command, string file, string arguments)
    {
        Assert.True(InstalledAppsService.TryParseCommandLine(command, out var parsedFile, out var parsedArguments));
        Assert.Equal((file, arguments), (parsedFile, parsedArguments));
    }

    /// <summary>
    /// An opening quote with no closing quote makes parsing fail instead of guessing where the path
    /// ends.
    /// </summary>
    [Fact]
    public void InstalledApps_ParseRejectsUnterminatedQuote()
        => Assert.False(InstalledAppsService.TryParseCommandLine("\"C:\\Vendor\\uninstall.exe /S", out _, out _));

    /// <summary>
    /// Only an msiexec file has its install switch rewritten, keeping the other switches in place:
    /// "-i" becomes "/X". Arguments that already hold /X, and non-msiexec files, come back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("C:\\Windows\\System32\\msiexec.exe", "/norestart -i {ABC}", "/norestart /X {ABC}")]
    [InlineData("msiexec", "/X{ABC}", "/X{ABC}")]
    [InlineData("setup.exe", "/I{ABC}", "/I{ABC}")]
    public void InstalledApps_MsiInstallSwitchBecomesUninstall(string file, string arguments, string expected)
        => Assert.Equal(expected, InstalledAppsService.NormalizeWindowsInstallerArguments(file, arguments));

    /// <summary>
    /// The size is given in MiB and converted to bytes. The install date is ageDays before today. A
    /// system entry with coverage is protected even though it is large, old, in startup and rarely
    /// used.
    /// </summary>
    [Theory]
    [InlineData(600, 400, 0, false, false, true, false, InstalledAppRecommendationKind.Information)]
    [InlineData(2048, 400, 2, true, true, true, false, InstalledAppRecommendationKind.ProtectedSystemEntry)]
    public void InstalledApps_RecommendationRules(long sizeMiB, int ageDays, int startup, bool system, bool coverage, bool rare, bool microsoft, InstalledAppRecommendationKind expected)
        => Assert.Equal(expected, InstalledAppsService.EvaluateRecommendationWithUsageForValidation(sizeMiB * 1024 * 1024, DateTime.Today.AddDays(-ageDays), startup, system, coverage, rare, microsoft));

    /// <summary>
    /// Every result in the built-in regression harness must pass, and the failing result's title is
    /// used as the assertion message.
    /// </summary>
    [Fact]
    public void InstalledApps_RegressionHarnessPasses()
        => Assert.All(new InstalledAppsRegressionHarnessService().Run().Results, result => Assert.True(result.Passed, result.Title));
}
