/*
 * Checks the performance pipeline from raw samples to reports. A classified CPU or I/O pressure
 * window feeds offender attribution and incident tracking. Stored incidents feed analytics,
 * analytics plus a current snapshot feed the action center, and that result feeds recommendations
 * and the diagnostic report. Helpers build history entries and snapshots three seconds apart from
 * one fixed time, so every window, age and timestamp in an assertion can be recomputed by hand.
 * Baseline tests build their own two-second samples and check scoring, comparison and on-disk
 * persistence in a throwaway folder.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// Joins the serialized collection because the incident test briefly changes XDG_DATA_HOME for the
/// whole process.
/// </summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public class PerformanceTests
{
    /// <summary>
    /// Fixed reference time: sample timestamps and incident ages are offsets from it, so results do
    /// not depend on the clock.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 6, 1, 12, 0, 0);
    /// <summary>
    /// 16 GiB, or 17,179,869,184 bytes, used as total memory in every snapshot.
    /// </summary>
    private const ulong Ram = 16UL * 1024 * 1024 * 1024;

    /// <summary>
    /// Builds one history entry per CPU value, the i-th captured at T0 plus 3·i seconds. Memory
    /// percent and per-second process read bytes stay constant across the window.
    /// </summary>
    private static List<PerformanceHistoryEntry> Entries(double[] cpu, double memory = 40, double io = 0) =>
        cpu.Select((value, i) => new PerformanceHistoryEntry
        {
            CapturedAt = T0.AddSeconds(3 * i),
            CpuUsagePercent = value,
            MemoryUsedPercent = memory,
            ProcessReadBytesPerSecond = io
        }).ToList();

    /// <summary>
    /// Builds a snapshot at T0 plus 3·i seconds. Each tuple becomes a process whose id is 100 plus
    /// its position, so the first process listed has id 100, which the recommendation test relies
    /// on.
    /// </summary>
    private static PerformanceSnapshot Snap(int i, double cpu, params (string Name, double Cpu, long Bytes)[] processes) => new()
    {
        CapturedAt = T0.AddSeconds(3 * i),
        CpuUsagePercent = cpu,
        MemoryUsedPercent = 50,
        TotalMemoryBytes = Ram,
        AllProcesses = processes.Select((p, n) => new PerformanceProcessSnapshot
        {
            ProcessId = 100 + n,
            Name = p.Name,
            CpuPercent = p.Cpu,
            WorkingSetBytes = p.Bytes
        }).ToList()
    };

    /// <summary>
    /// Each row is a five-sample window unless shorter. Four highs then a low is sustained, three
    /// at 75 is elevated, and one 95 among lows is a brief spike. Two samples are too few and give
    /// the baseline-collection level. Overall and CPU levels must agree because only CPU varies
    /// here.
    /// </summary>
    [Theory]
    [InlineData(new[] { 90d, 90, 90, 90, 10 }, PerformancePressureLevel.SustainedHigh)]
    [InlineData(new[] { 75d, 75, 75, 20, 20 }, PerformancePressureLevel.Elevated)]
    [InlineData(new[] { 10d, 95, 10, 10, 10 }, PerformancePressureLevel.BriefSpike)]
    [InlineData(new[] { 10d, 20, 30, 20, 10 }, PerformancePressureLevel.Normal)]
    [InlineData(new[] { 99d, 99 }, PerformancePressureLevel.CollectingBaseline)]
    public void Pressure_ClassifiesCpuWindow(double[] cpu, PerformancePressureLevel expected)
    {
        var pressure = new PerformancePressureService().Evaluate(Entries(cpu));

        Assert.Equal(expected, pressure.OverallLevel);
        Assert.Equal(expected, pressure.Cpu.Level);
    }

    [Fact]
    public void Pressure_SustainedIoIsCappedAtElevatedAndOnlyNewestWindowCounts()
    {
        // Ten samples: five at 95% CPU followed by five at 10%, all with 200 MiB (209,715,200
        // bytes) per second of process reads.
        var samples = Entries(new[] { 95d, 95, 95, 95, 95, 10, 10, 10, 10, 10 }, io: 200d * 1024 * 1024);

        var pressure = new PerformancePressureService().Evaluate(samples);

        // A count of 5 with CPU at Normal shows that only the newest five entries, the 10% ones,
        // are evaluated. The older 95% readings are ignored.
        Assert.Equal(5, pressure.SampleCount);
        Assert.Equal(PerformancePressureLevel.Normal, pressure.Cpu.Level);
        Assert.Equal(PerformancePressureLevel.SustainedHigh, pressure.ProcessIo.Level);
        // I/O alone rates sustained high, yet the overall level stops at Elevated, so I/O pressure
        // does not raise the overall level past Elevated.
        Assert.Equal(PerformancePressureLevel.Elevated, pressure.OverallLevel);
    }

    [Fact]
    public void Offender_NamesRecurringFamilyAndIgnoresRareHeavyProcess()
    {
        // The first two samples list one name in two casings at 20% and 15%, plus a heavy process
        // at 80%. The last three list that name at 35% plus an idle process. Merging the casings
        // gives 35% in every sample, hence an average of 35 over 5 samples. The 80% process
        // appears in only two of five samples and must not be chosen.
        var samples = Enumerable.Range(0, 5).Select(i => i < 2
            ? Snap(i, 92, ("chrome", 20, 1L << 30), ("Chrome", 15, 1L << 29), ("burst", 80, 1000))
            : Snap(i, 92, ("chrome", 35, 1L << 30), ("idle", 0.5, 1000))).ToList();
        // Pressure comes from a separate constant 92% window. The offender service takes both the
        // snapshots and this assessment.
        var pressure = new PerformancePressureService().Evaluate(Entries(new[] { 92d, 92, 92, 92, 92 }));

        var result = new PerformanceOffenderService().Evaluate(samples, pressure);

        Assert.Equal("chrome", result.CpuContributor?.ProcessName, ignoreCase: true);
        Assert.Equal(35, result.CpuContributor!.AverageCpuPercent, 3);
        Assert.Equal(5, result.CpuContributor.SeenSampleCount);
        // The history window leaves memory at its 40% default, and no memory contributor is
        // expected from it.
        Assert.Null(result.MemoryContributor);
    }

    [Fact]
    public void Offender_BriefSpikeNeverNamesContributor()
    {
        // Every snapshot shows one process at a steady 30%. The pressure window is only a brief
        // spike, so attribution must be withheld however consistent the process looks.
        var samples = Enumerable.Range(0, 5).Select(i => Snap(i, 30, ("chrome", 30, 1000))).ToList();
        var pressure = new PerformancePressureService().Evaluate(Entries(new[] { 10d, 95, 10, 10, 10 }));

        var result = new PerformanceOffenderService().Evaluate(samples, pressure);

        Assert.False(result.HasLikelyContributor);
        Assert.Equal("No recurring contributor assigned", result.CpuStatusText);
    }

    [Fact]
    public void Incident_OpensOnSustainedPressureStaysOnElevatedAndClosesOnNormal()
    {
        var folder = Directory.CreateTempSubdirectory("perf-incidents").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        PerformanceIncidentService service;
        // The variable is set only around construction and restored in finally. Isolation
        // therefore depends on the location the service resolves when it is built; the rest of the
        // run sees the prior value.
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            service = new PerformanceIncidentService();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }

        var pressureService = new PerformancePressureService();
        // An empty offender assessment, so incidents open without a named contributor.
        var offender = new PerformanceOffenderAssessment();
        var sustained = pressureService.Evaluate(Entries(new[] { 95d, 95, 95, 95, 95 }));
        var elevated = pressureService.Evaluate(Entries(new[] { 75d, 75, 75, 75, 75 }));
        var normal = pressureService.Evaluate(Entries(new[] { 10d, 10, 10, 10, 10 }));

        // Order matters: sustained pressure opens an incident, elevated pressure keeps it open,
        // and normal pressure closes it. Snapshot i is stamped T0 plus 3·i seconds.
        var started = service.Update(Snap(0, 95), sustained, offender);
        var held = service.Update(Snap(1, 99), elevated, offender);
        var closed = service.Update(Snap(2, 10), normal, offender);

        Assert.True(started.IncidentStarted);
        Assert.False(held.IncidentRecovered);
        Assert.NotNull(held.ActiveIncident);
        Assert.True(closed.IncidentRecovered);
        var incident = Assert.Single(service.GetIncidents());
        Assert.Equal(PerformanceIncidentState.Recovered, incident.State);
        // Snap(2, 0) is built only for its timestamp, T0 plus 6 seconds. It must equal the
        // recovery time taken from the closing update.
        Assert.Equal(Snap(2, 0).CapturedAt, incident.RecoveredAt);
        Assert.Null(service.GetActiveIncident());
    }

    /// <summary>
    /// Builds a recovered CPU incident starting daysAgo days before T0 and lasting minutes. Peak
    /// system CPU is 90 plus daysAgo mod 5, so 1 day ago gives 91 and 10 days ago gives 90.
    /// </summary>
    private static PerformanceIncidentRecord Incident(int daysAgo, string contributor, double minutes = 10) => new()
    {
        State = PerformanceIncidentState.Recovered,
        StartedAt = T0.AddDays(-daysAgo),
        RecoveredAt = T0.AddDays(-daysAgo).AddMinutes(minutes),
        TriggerResource = "CPU",
        ContributorName = contributor,
        PeakSystemCpuPercent = 90 + daysAgo % 5,
        PeakContributorCpuPercent = 40
    };

    [Fact]
    public void Analytics_CountsWindowsAndDetectsRecurringFamily()
    {
        // Ages are 1, 10, 20 and 40 days. Only the first is within 7 days and the first three are
        // within 30, with durations 10 + 20 + 10 = 40 minutes. The two same-name incidents inside
        // 30 days differ only in case and count together as 2; the one at 40 days falls outside
        // the window.
        var incidents = new[] { Incident(1, "chrome"), Incident(10, "Chrome", 20), Incident(20, "teams"), Incident(40, "chrome") };

        var summary = new PerformanceIncidentAnalyticsService().Analyze(incidents, T0);

        Assert.Equal(1, summary.IncidentsLast7Days);
        Assert.Equal(3, summary.IncidentsLast30Days);
        Assert.Equal(TimeSpan.FromMinutes(40), summary.TotalDurationLast30Days);
        Assert.True(summary.HasRecurringContributor);
        Assert.Equal(2, summary.MostFrequentContributorCount30Days);
        Assert.Equal("Recurring app-family pattern detected", summary.PatternTitle);
    }

    [Fact]
    public void Analytics_DistinctContributorsGiveMixedPattern()
    {
        // Three different names within a week, so no name repeats and the pattern is reported as
        // mixed.
        var incidents = new[] { Incident(1, "a"), Incident(2, "b"), Incident(3, "c") };

        var summary = new PerformanceIncidentAnalyticsService().Analyze(incidents, T0);

        Assert.False(summary.HasRecurringContributor);
        Assert.Equal("Multiple incidents — contributor pattern is mixed", summary.PatternTitle);
    }

    [Fact]
    public void Analytics_AndActionCenter_PassOverIncidentWithoutContributorName()
    {
        // The middle incident's name is forced to null. A count of 2 and a last incident one day
        // ago show that both services skip it rather than fail.
        var incidents = new[] { Incident(1, "chrome"), Incident(3, null!), Incident(5, "chrome") };

        var analytics = new PerformanceIncidentAnalyticsService().Analyze(incidents, T0);
        var actionCenter = new PerformanceActionCenterService().Build(analytics, incidents, null);

        Assert.Equal(2, analytics.MostFrequentContributorCount30Days);
        Assert.Equal(T0.AddDays(-1), actionCenter.LastIncidentAt);
    }

    [Theory]
    [InlineData(ProcessClassificationKind.ThirdPartyApplication, PerformanceAppTypeKind.BrowserOrWebRuntime)]
    [InlineData(ProcessClassificationKind.WindowsSystem, PerformanceAppTypeKind.WindowsSystem)]
    public void Recommendation_FromRecurringContributorSeenNow(ProcessClassificationKind kind, PerformanceAppTypeKind expected)
    {
        // Two incidents with the same name make it recurring. The current snapshot shows that name
        // at 12% with process id 100, so the action center reports it as observed now and passes
        // that id on.
        var incidents = new[] { Incident(1, "chrome"), Incident(5, "chrome") };
        var analytics = new PerformanceIncidentAnalyticsService().Analyze(incidents, T0);
        var actionCenter = new PerformanceActionCenterService().Build(analytics, incidents, Snap(0, 50, ("chrome", 12, 1L << 30)));

        // The classification decides the app type. A third-party classification maps to the
        // browser-or-web-runtime type for this name, and a system classification to the
        // Windows-system type. Both still suggest process details and Task Manager.
        var recommendation = new PerformanceActionRecommendationService().Build(
            actionCenter,
            new ProcessIntelligenceResult { ProcessName = "chrome", Classification = kind });

        Assert.True(actionCenter.ContributorCurrentlyObserved);
        Assert.Equal(100, actionCenter.RepresentativeProcessId);
        Assert.Equal(expected, recommendation.AppType);
        Assert.True(recommendation.SuggestProcessDetails);
        Assert.True(recommendation.SuggestTaskManager);
    }

    [Fact]
    public void DiagnosticReport_StatesMissingSnapshotAndSustainedHeadline()
    {
        // With no incidents, no snapshot and no pressure, every service gets empty input. The
        // report must say so rather than throw.
        var incidents = Array.Empty<PerformanceIncidentRecord>();
        var analytics = new PerformanceIncidentAnalyticsService().Analyze(incidents, T0);
        var actionCenter = new PerformanceActionCenterService().Build(analytics, incidents, null);
        var recommendation = new PerformanceActionRecommendationService().Build(actionCenter, null);
        var service = new PerformanceDiagnosticReportService();

        var empty = service.Build(null, null, null, incidents, analytics, actionCenter, recommendation);
        // The second report adds a current snapshot and a sustained 95% window. Its summary must
        // print CPU with one decimal place, as 95.0%.
        var sustained = service.Build(
            Snap(0, 95), new PerformancePressureService().Evaluate(Entries(new[] { 95d, 95, 95, 95, 95 })),
            null, incidents, analytics, actionCenter, recommendation);

        Assert.Equal("Performance baseline is still being collected", empty.Headline);
        Assert.Contains("No current performance snapshot is available", empty.PlainText);
        Assert.False(empty.HasCurrentSnapshot);
        Assert.Equal("Sustained performance pressure detected", sustained.Headline);
        Assert.Contains("CPU 95.0%", sustained.Summary);
    }

    /// <summary>
    /// Baseline sample i is taken 2·i seconds after T0. Drive free space is half the total, so a
    /// total of 0 leaves no usable drive reading.
    /// </summary>
    private static PerformanceSnapshot BaselineSample(int i, double cpu, long driveTotal = 1000) => new()
    {
        CapturedAt = T0.AddSeconds(2 * i),
        CpuUsagePercent = cpu,
        MemoryUsedPercent = 50,
        TotalMemoryBytes = Ram,
        SystemDriveTotalBytes = driveTotal,
        SystemDriveFreeBytes = driveTotal / 2,
        ProcessCount = 150,
        Uptime = TimeSpan.FromHours(3)
    };

    [Fact]
    public void Baseline_ScoresFromAvailableEvidenceAndComparesWithBaseline()
    {
        // Three samples at 20% CPU set the baseline. Three at 55% are then scored against it, and
        // a third set has no drive size.
        var baseline = PerformanceBaselineService.BuildSnapshot(
            Enumerable.Range(0, 3).Select(i => BaselineSample(i, 20)).ToList(), null);
        var worse = PerformanceBaselineService.BuildSnapshot(
            Enumerable.Range(0, 3).Select(i => BaselineSample(i, 55)).ToList(), baseline);
        var noDrive = PerformanceBaselineService.BuildSnapshot(
            Enumerable.Range(0, 3).Select(i => BaselineSample(i, 20, driveTotal: 0)).ToList(), baseline);

        // Traced: 20% CPU scores 100 (Excellent), and 55% drops it by 12 to 88 (Good), printed as
        // "-12 points vs baseline". Memory at 50% in both is Similar while CPU needs attention.
        // Without drive data the score stays 100 but evidence coverage falls to 80%, so a missing
        // metric lowers coverage, not the score.
        Assert.Equal(100, baseline.Score);
        Assert.Equal("Excellent", baseline.Rating);
        Assert.All(baseline.Metrics, metric => Assert.Equal(PerformanceBaselineChangeState.Baseline, metric.ChangeState));
        Assert.Equal((88, "Good"), (worse.Score, worse.Rating));
        Assert.Equal(PerformanceBaselineChangeState.NeedsAttention, worse.Metrics.Single(m => m.Name == "Average CPU").ChangeState);
        Assert.Equal(PerformanceBaselineChangeState.Similar, worse.Metrics.Single(m => m.Name == "Memory in use").ChangeState);
        Assert.Equal("-12 points vs baseline", new PerformanceBaselineComparison { Baseline = baseline, Current = worse }.ScoreDeltaText);
        Assert.Equal(100, noDrive.Score);
        Assert.Equal(80, noDrive.EvidenceCoveragePercent, 3);
        Assert.Equal(PerformanceBaselineChangeState.Unavailable, noDrive.Metrics.Single(m => m.Name == "System drive free").ChangeState);
    }

    [Fact]
    public void Baseline_KeepsItsOwnFileWhenCaptureHistoryIsCleared()
    {
        var folder = Path.Combine(Path.GetTempPath(), "galnonor-baseline-" + Guid.NewGuid().ToString("N"));
        // Records a baseline from three 20% samples, creating it because none exists yet.
        new PerformanceBaselineService(folder).Record(Enumerable.Range(0, 3).Select(i => BaselineSample(i, 20)).ToList(), reset: true, updateBaselineIfMissing: true);
        File.Delete(Path.Combine(folder, "performance-baseline-history.json")); // a file Privacy Center's "Clear local history" deletes

        // A new instance still loads the baseline with its score of 100 but no current result. The
        // baseline is therefore stored apart from the deleted history file.
        var comparison = new PerformanceBaselineService(folder).LoadLatestComparison();
        Assert.Equal(100, comparison.Baseline?.Score);
        Assert.Null(comparison.Current);
    }
}
