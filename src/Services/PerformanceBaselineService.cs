using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Measures this PC over three timed samples, scores it 0–100 from weighted metrics and compares
/// each capture with a saved baseline capture. Missing evidence shrinks the available points rather
/// than scoring zero.
/// </summary>
public sealed class PerformanceBaselineService
{
    private const int SampleCount = 3;
    private const int MaxHistoryEntries = 50;
    private static readonly TimeSpan SampleGap = TimeSpan.FromSeconds(1);
    private static readonly object StoreLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly PerformanceMonitorService _monitor = new();
    private readonly string _folderPath;
    private readonly string _baselinePath;
    private readonly string _historyPath;

    public PerformanceBaselineService(string? folderPath = null)
    {
        _folderPath = folderPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        _baselinePath = Path.Combine(_folderPath, "performance-baseline.json");
        _historyPath = Path.Combine(_folderPath, "performance-baseline-history.json");
    }

    public PerformanceBaselineComparison LoadLatestComparison()
    {
        var store = Load();
        return new PerformanceBaselineComparison
        {
            Baseline = store.Baseline,
            Current = store.History.OrderByDescending(item => item.CapturedAt).FirstOrDefault()
        };
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public List<PerformanceBaselineSnapshot> GetHistory(int maxEntries)
    {
        return Load().History
            .OrderByDescending(item => item.CapturedAt)
            .Take(Math.Max(1, maxEntries))
            .ToList();
    }

    public async Task<PerformanceBaselineComparison> CaptureAndCompareAsync(
        bool updateBaselineIfMissing = true,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var samples = await CaptureSamplesAsync(progress, cancellationToken).ConfigureAwait(false);
        return Record(samples, reset: false, updateBaselineIfMissing);
    }

    public async Task<PerformanceBaselineComparison> ResetBaselineAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var samples = await CaptureSamplesAsync(progress, cancellationToken).ConfigureAwait(false);
        return Record(samples, reset: true, updateBaselineIfMissing: true);
    }

    /// <summary>
    /// Scores the samples, compares them with the stored baseline and saves the capture. reset
    /// makes this capture the new baseline; otherwise it becomes the baseline only when none exists
    /// and updateBaselineIfMissing is set.
    /// </summary>
    internal PerformanceBaselineComparison Record(
        IReadOnlyList<PerformanceSnapshot> samples,
        bool reset,
        bool updateBaselineIfMissing)
    {
        lock (StoreLock)
        {
            var store = Load();
            var baseline = reset ? null : store.Baseline;
            var current = BuildSnapshot(samples, baseline);
            if (reset || (store.Baseline is null && updateBaselineIfMissing))
            {
                store.Baseline = current;
            }

            store.History.Add(current);
            store.History = store.History
                .OrderByDescending(item => item.CapturedAt)
                .Take(MaxHistoryEntries)
                .ToList();
            Save(store);
            return new PerformanceBaselineComparison { Baseline = store.Baseline, Current = current };
        }
    }

    /// <summary>
    /// Builds the scored capture. With a baseline, each metric is judged against the baseline's
    /// metric of the same name.
    /// </summary>
    public static PerformanceBaselineSnapshot BuildSnapshot(
        IReadOnlyList<PerformanceSnapshot> samples,
        PerformanceBaselineSnapshot? baseline)
    {
        var metrics = new List<PerformanceBaselineMetric>
        {
            Metric("Average CPU", "Processor", PerformanceBaselineMetricDirection.LowerIsBetter, 25, 10,
                samples.Count == 0 ? null : samples.Average(sample => sample.CpuUsagePercent), 20, 90,
                value => $"{value:0.0}%", $"{samples.Count} timed samples of system CPU time"),
            Metric("Memory in use", "Memory", PerformanceBaselineMetricDirection.LowerIsBetter, 25, 5,
                samples.Where(sample => sample.TotalMemoryBytes > 0).Select(sample => sample.MemoryUsedPercent).DefaultIfEmpty(double.NaN).Average(), 50, 95,
                value => $"{value:0.0}%", "Physical memory in use across the samples"),
            Metric("System drive free", "Storage", PerformanceBaselineMetricDirection.HigherIsBetter, 20, 5,
                samples.Where(sample => sample.SystemDriveTotalBytes > 0).Select(sample => sample.SystemDriveFreePercent).DefaultIfEmpty(double.NaN).Average(), 25, 5,
                value => $"{value:0.0}% free", "Free space on the Windows drive"),
            Metric("Process file I/O", "Storage", PerformanceBaselineMetricDirection.LowerIsBetter, 10, 25,
                samples.Count == 0 ? null : samples.Average(sample => sample.ProcessIoBytesPerSecond), 5d * 1024 * 1024, 100d * 1024 * 1024,
                value => PerformanceMonitorService.FormatBytesPerSecond(value), "Observed file I/O of readable processes"),
            Metric("Running processes", "Background load", PerformanceBaselineMetricDirection.LowerIsBetter, 20, 10,
                samples.Count == 0 ? null : samples.Average(sample => sample.ProcessCount), 150, 400,
                value => $"{value:0}", "Processes running during the samples"),
            Metric("Uptime", "Background load", PerformanceBaselineMetricDirection.Informational, 0, 0,
                samples.Count == 0 ? null : samples[^1].Uptime.TotalHours, 0, 0,
                value => PerformanceMonitorService.FormatUptime(TimeSpan.FromHours(value)), "Time since Windows last started")
        };

        foreach (var metric in metrics)
        {
            Compare(metric, baseline?.Metrics.FirstOrDefault(item => item.Name == metric.Name));
        }

        var scored = metrics.Where(metric => metric.Direction != PerformanceBaselineMetricDirection.Informational).ToList();
        var possible = scored.Sum(metric => metric.MaxPoints);
        var available = scored.Where(metric => metric.Value.HasValue).Sum(metric => metric.MaxPoints);
        var earned = scored.Sum(metric => metric.EarnedPoints);
        var score = Score(earned, available);
        var coverage = possible <= 0 ? 0 : available / possible * 100;

        return new PerformanceBaselineSnapshot
        {
            CapturedAt = samples.Count == 0 ? DateTime.Now : samples[^1].CapturedAt,
            Score = score,
            Rating = Rating(score),
            Confidence = samples.Count >= SampleCount && coverage >= 90 ? "High" : coverage >= 60 ? "Medium" : "Low",
            EvidenceCoveragePercent = coverage,
            Summary = $"{Rating(score)} • {score}/100 from {samples.Count} sample{(samples.Count == 1 ? string.Empty : "s")}",
            Metrics = metrics,
            Categories = scored
                .GroupBy(metric => metric.Category)
                .Select(group => new PerformanceBaselineCategory
                {
                    Name = group.Key,
                    AvailablePoints = group.Where(metric => metric.Value.HasValue).Sum(metric => metric.MaxPoints),
                    Score = Score(group.Sum(metric => metric.EarnedPoints), group.Where(metric => metric.Value.HasValue).Sum(metric => metric.MaxPoints))
                })
                .ToList()
        };
    }

    public static int Score(double earned, double available) =>
        available <= 0 ? 0 : (int)Math.Round(Math.Clamp(earned / available * 100, 0, 100));

    public static string Rating(int score) =>
        score >= 90 ? "Excellent" : score >= 80 ? "Good" : score >= 70 ? "Fair" : score >= 60 ? "Needs Attention" : "Significant Issues";

    /// <summary>
    /// Full points at or better than best, none at or worse than worst, linear between.
    /// </summary>
    private static PerformanceBaselineMetric Metric(
        string name,
        string category,
        PerformanceBaselineMetricDirection direction,
        double maxPoints,
        double noiseThresholdPercent,
        double? value,
        double best,
        double worst,
        Func<double, string> format,
        string evidence)
    {
        if (value is { } number && double.IsNaN(number))
        {
            value = null;
        }

        var metric = new PerformanceBaselineMetric
        {
            Name = name,
            Category = category,
            Direction = direction,
            MaxPoints = maxPoints,
            NoiseThresholdPercent = noiseThresholdPercent,
            Value = value,
            ValueText = value is { } shown ? format(shown) : "Unavailable",
            Evidence = evidence
        };

        if (value is { } measured && direction != PerformanceBaselineMetricDirection.Informational && best != worst)
        {
            metric.EarnedPoints = maxPoints * Math.Clamp((worst - measured) / (worst - best), 0, 1);
        }

        return metric;
    }

    private static void Compare(PerformanceBaselineMetric metric, PerformanceBaselineMetric? baseline)
    {
        if (metric.Value is not { } current)
        {
            metric.ChangeState = PerformanceBaselineChangeState.Unavailable;
            metric.BaselineText = baseline?.ValueText ?? "—";
            metric.ChangeText = "Not measured in this capture";
            return;
        }

        if (baseline?.Value is not { } reference)
        {
            metric.ChangeState = PerformanceBaselineChangeState.Baseline;
            metric.BaselineText = baseline?.ValueText ?? metric.ValueText;
            metric.ChangeText = "Baseline reference";
            return;
        }

        metric.BaselineText = baseline.ValueText;
        if (metric.Direction == PerformanceBaselineMetricDirection.Informational)
        {
            metric.ChangeState = PerformanceBaselineChangeState.Baseline;
            metric.ChangeText = "Informational";
            return;
        }

        var changePercent = reference == 0
            ? (current == 0 ? 0 : 100)
            : (current - reference) / Math.Abs(reference) * 100;
        if (Math.Abs(changePercent) < metric.NoiseThresholdPercent)
        {
            metric.ChangeState = PerformanceBaselineChangeState.Similar;
            metric.ChangeText = "Within normal variation";
            return;
        }

        var better = metric.Direction == PerformanceBaselineMetricDirection.LowerIsBetter ? current < reference : current > reference;
        metric.ChangeState = better ? PerformanceBaselineChangeState.Improved : PerformanceBaselineChangeState.NeedsAttention;
        metric.ChangeText = $"{(changePercent > 0 ? "+" : string.Empty)}{changePercent:0}% vs baseline";
    }

    private async Task<List<PerformanceSnapshot>> CaptureSamplesAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var samples = new List<PerformanceSnapshot>();
        for (var index = 1; index <= SampleCount; index++)
        {
            progress?.Report($"Collecting sample {index} of {SampleCount}…");
            samples.Add(await _monitor.CaptureAsync(1000, cancellationToken).ConfigureAwait(false));
            if (index < SampleCount)
            {
                await Task.Delay(SampleGap, cancellationToken).ConfigureAwait(false);
            }
        }

        progress?.Report("Scoring and comparing with the baseline…");
        return samples;
    }

    /// <summary>
    /// The baseline keeps its own file; the captures are history, which Privacy Center's
    /// "Clear local history" deletes.
    /// </summary>
    private BaselineStore Load() => new()
    {
        Baseline = Read<PerformanceBaselineSnapshot>(_baselinePath),
        History = Read<List<PerformanceBaselineSnapshot>>(_historyPath) ?? new()
    };

    private static T? Read<T>(string path) where T : class
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
            }
        }
        catch
        {
            // A damaged file is treated as no saved captures.
        }

        return null;
    }

    private void Save(BaselineStore store)
    {
        Directory.CreateDirectory(_folderPath);
        foreach (var (path, value) in new (string, object?)[] { (_baselinePath, store.Baseline), (_historyPath, store.History) })
        {
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, JsonOptions));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    private sealed class BaselineStore
    {
        public PerformanceBaselineSnapshot? Baseline { get; set; }
        public List<PerformanceBaselineSnapshot> History { get; set; } = new();
    }
}
