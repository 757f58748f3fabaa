/*
 * Builds a trend summary from captured login sessions. Sessions are sorted newest first, and test
 * captures are counted but kept out of every calculation. The real sessions feed three timing
 * metrics and a capped list of per-app trends. BuildSummary drives the work: BuildMetric and
 * BuildAppTrends find latest, previous, average and extreme values, Difference gives the
 * latest-minus-previous change, and the text builders turn each change into a sentence. Nothing is
 * kept between calls, so each summary depends only on the sessions passed in.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StartupLoginTrendService
{
    public StartupLoginTrendSummary BuildSummary(
        IEnumerable<StartupLoginSession> sessions,
        int rollingSessionCount = 5,
        int maxAppTrends = 12)
    {
        // Sorting newest first lets index 0 mean "latest" and Take mean "most recent" everywhere
        // below, and the two Where filters keep that order.
        var sorted = sessions.OrderByDescending(session => session.CapturedAt).ToList();
        var realSessions = sorted.Where(session => !session.IsTestCapture).ToList();
        var testSessions = sorted.Where(session => session.IsTestCapture).ToList();
        var summary = new StartupLoginTrendSummary
        {
            SessionCount = realSessions.Count,
            TestCaptureCount = testSessions.Count,
            LatestTestCaptureAt = testSessions.FirstOrDefault()?.CapturedAt
        };

        // With no real sessions, the summary holds only the counts and the latest test capture
        // time, and the metric and app properties keep the model's defaults.
        if (realSessions.Count == 0)
        {
            return summary;
        }

        // A zero or negative rolling count is raised to 1, so the window always holds at least the
        // newest session. For example, rollingSessionCount 0 with 8 real sessions averages only
        // the newest one.
        var rollingCount = Math.Max(1, rollingSessionCount);
        var rollingSessions = realSessions.Take(rollingCount).ToList();
        // This records the window size actually used, which is smaller than requested when there
        // are fewer real sessions. For example, 3 sessions with the default of 5 gives 3.
        summary.RollingSessionCountUsed = rollingSessions.Count;
        var latest = realSessions[0];
        summary.LatestCaptureAt = latest.CapturedAt;

        summary.WindowsBoot = BuildMetric(realSessions, rollingSessions, session => session.WindowsBootDurationSeconds, "Windows boot duration");
        summary.BootToShell = BuildMetric(realSessions, rollingSessions, session => session.BootToShellSeconds, "Boot-to-shell");
        summary.LastStartupLaunch = BuildMetric(realSessions, rollingSessions, session => session.LastObservedStartupLaunchSeconds, "Last observed startup launch");

        // These flat properties copy values from the metric objects just built, so they have to
        // come after the three BuildMetric calls.
        summary.LatestWindowsBootSeconds = summary.WindowsBoot.Latest;
        summary.AverageWindowsBootSeconds = summary.WindowsBoot.Average;
        summary.WindowsBootChangeSeconds = summary.WindowsBoot.Change;
        summary.LatestBootToShellSeconds = summary.BootToShell.Latest;
        summary.AverageBootToShellSeconds = summary.BootToShell.Average;
        summary.BootToShellChangeSeconds = summary.BootToShell.Change;
        summary.LatestLastLaunchSeconds = summary.LastStartupLaunch.Latest;
        summary.AverageLastLaunchSeconds = summary.LastStartupLaunch.Average;
        summary.LastLaunchChangeSeconds = summary.LastStartupLaunch.Change;
        summary.WindowsBootTrendText = summary.WindowsBoot.TrendText;
        summary.BootTrendText = summary.BootToShell.TrendText;
        summary.StartupLaunchTrendText = summary.LastStartupLaunch.TrendText;
        // App trends draw on all real sessions, not only the rolling window.
        summary.AppTrends = BuildAppTrends(realSessions, maxAppTrends);
        return summary;
    }

    /// <summary>
    /// Average uses only the rolling window, while sample count, best and worst use all real
    /// sessions. Latest and previous are the first two sessions that actually have a value, so a
    /// session without the metric is skipped. For example, values null, 42, 40 (newest first) give
    /// latest 42, previous 40 and change 2.
    /// </summary>
    private static StartupLoginMetricTrend BuildMetric(
        List<StartupLoginSession> allRealSessions,
        List<StartupLoginSession> rollingSessions,
        Func<StartupLoginSession, double?> selector,
        string label)
    {
        var all = allRealSessions.Select(selector).Where(value => value is not null).Select(value => value!.Value).ToList();
        var rolling = rollingSessions.Select(selector).Where(value => value is not null).Select(value => value!.Value).ToList();
        var recentPair = allRealSessions.Select(selector).Where(value => value is not null).Select(value => value!.Value).Take(2).ToList();
        double? latest = recentPair.Count >= 1 ? recentPair[0] : null;
        double? previous = recentPair.Count >= 2 ? recentPair[1] : null;
        var change = Difference(latest, previous);
        return new StartupLoginMetricTrend
        {
            SampleCount = all.Count,
            Latest = latest,
            Previous = previous,
            Average = rolling.Count == 0 ? null : rolling.Average(),
            Best = all.Count == 0 ? null : all.Min(),
            Worst = all.Count == 0 ? null : all.Max(),
            Change = change,
            TrendText = BuildTimingTrendText(label, change)
        };
    }

    /// <summary>
    /// Only rows whose process matched are kept, grouped by startup item id with case ignored. Each
    /// group becomes one trend. Trends with more samples come first, ties go to the higher average
    /// CPU, and the list is capped at maxAppTrends, never fewer than 1.
    /// </summary>
    private static List<StartupLoginAppTrend> BuildAppTrends(List<StartupLoginSession> realSessions, int maxAppTrends)
    {
        return realSessions
            .SelectMany(session => session.Apps.Select(app => new { Session = session, App = app }))
            .Where(row => row.App.ProcessMatched)
            .ToList()
            .GroupBy(row => row.App.StartupItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Re-sorting inside the group makes index 0 the newest row, so name, publisher,
                // category and impact level come from the latest capture.
                var ordered = group.OrderByDescending(row => row.Session.CapturedAt).ToList();
                var latest = ordered[0].App;
                var previousApp = ordered.Count > 1 ? ordered[1].App : null;
                var launchValues = ordered.Select(row => row.App.LaunchOffsetSeconds).Where(value => value is not null).Select(value => value!.Value).ToList();
                var latestOffset = latest.LaunchOffsetSeconds;
                // Unlike the session metrics, previous here is always the second-newest row. If
                // that row has no offset, the change is null instead of falling back to an older
                // value.
                var previousOffset = previousApp?.LaunchOffsetSeconds;
                var change = Difference(latestOffset, previousOffset);
                var latestCpu = latest.CpuMilliseconds;
                // CPU and memory averages use every row in the group, and their changes exist
                // whenever a second row does. The memory average is computed as a double and
                // truncated toward zero when cast to long.
                var averageCpu = ordered.Average(row => row.App.CpuMilliseconds);
                double? cpuChange = previousApp is null ? null : latest.CpuMilliseconds - previousApp.CpuMilliseconds;
                var latestMemory = latest.PeakWorkingSetBytes;
                var averageMemory = (long)ordered.Average(row => (double)row.App.PeakWorkingSetBytes);
                long? memoryChange = previousApp is null ? null : latest.PeakWorkingSetBytes - previousApp.PeakWorkingSetBytes;
                return new StartupLoginAppTrend
                {
                    StartupItemId = latest.StartupItemId,
                    Name = latest.Name,
                    Publisher = latest.Publisher,
                    Category = latest.Category,
                    SampleCount = ordered.Count,
                    LatestCaptureAt = ordered[0].Session.CapturedAt,
                    LatestResourceImpactLevel = latest.ResourceImpactLevel,
                    LatestLaunchOffsetSeconds = latestOffset,
                    PreviousLaunchOffsetSeconds = previousOffset,
                    AverageLaunchOffsetSeconds = launchValues.Count == 0 ? null : launchValues.Average(),
                    BestLaunchOffsetSeconds = launchValues.Count == 0 ? null : launchValues.Min(),
                    WorstLaunchOffsetSeconds = launchValues.Count == 0 ? null : launchValues.Max(),
                    LaunchOffsetChangeSeconds = change,
                    LatestCpuMilliseconds = latestCpu,
                    AverageCpuMilliseconds = averageCpu,
                    CpuChangeMilliseconds = cpuChange,
                    LatestPeakWorkingSetBytes = latestMemory,
                    AveragePeakWorkingSetBytes = averageMemory,
                    PeakMemoryChangeBytes = memoryChange,
                    TrendText = BuildTimingTrendText("Launch offset", change),
                    CpuTrendText = BuildResourceTrendText("CPU", cpuChange, "ms"),
                    MemoryTrendText = BuildMemoryTrendText(memoryChange)
                };
            })
            .OrderByDescending(trend => trend.SampleCount)
            .ThenByDescending(trend => trend.AverageCpuMilliseconds)
            .Take(Math.Max(1, maxAppTrends))
            .ToList();
    }

    /// <summary>
    /// The result is null when either value is missing, and positive when the latest value is
    /// larger.
    /// </summary>
    private static double? Difference(double? latest, double? previous)
    {
        if (latest is null || previous is null)
        {
            return null;
        }

        return latest.Value - previous.Value;
    }

    private static string BuildTimingTrendText(string label, double? changeSeconds)
    {
        if (changeSeconds is null)
        {
            return $"{label}: another real login capture is needed before a trend can be calculated.";
        }

        var value = changeSeconds.Value;
        // A change of less than half a second either way counts as unchanged. For example, -0.4
        // reports unchanged, while -1.26 reports "1.3s earlier".
        if (Math.Abs(value) < 0.5)
        {
            return $"{label}: essentially unchanged from the previous real capture.";
        }

        return value < 0
            ? $"{label}: {Math.Abs(value):0.0}s earlier than the previous real capture."
            : $"{label}: {value:0.0}s later than the previous real capture.";
    }

    private static string BuildResourceTrendText(string label, double? change, string unit)
    {
        if (change is null)
        {
            return $"{label}: another real login capture is needed for comparison.";
        }

        // Changes smaller than one unit count as unchanged. Otherwise the number is rounded with
        // no decimals, so a change of -12.6 ms reads "13 ms lower".
        if (Math.Abs(change.Value) < 1)
        {
            return $"{label}: essentially unchanged from the previous real capture.";
        }

        var direction = change.Value < 0 ? "lower" : "higher";
        return $"{label}: {Math.Abs(change.Value):0} {unit} {direction} than the previous real capture.";
    }

    private static string BuildMemoryTrendText(long? changeBytes)
    {
        if (changeBytes is null)
        {
            return "Peak memory: another real login capture is needed for comparison.";
        }

        var value = changeBytes.Value;
        // Changes under 1,048,576 bytes count as unchanged. Otherwise bytes are converted to MB
        // with at most one decimal, so 3,670,016 bytes reads "3.5 MB".
        if (Math.Abs(value) < 1024L * 1024L)
        {
            return "Peak memory: essentially unchanged from the previous real capture.";
        }

        var direction = value < 0 ? "lower" : "higher";
        var mb = Math.Abs(value) / 1024d / 1024d;
        return $"Peak memory: {mb:0.#} MB {direction} than the previous real capture.";
    }
}
