using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Saves compact performance samples locally and summarises them into trends. Manual and other
/// user-started samples are always saved; Live Monitor samples are throttled so a record is not
/// written every few seconds.
/// </summary>
public sealed class PerformanceHistoryService
{
    private const int MaxHistoryEntries = 500;
    private const int RetentionDays = 30;
    private static readonly TimeSpan LiveMinimumInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Halves of the trend window whose averages differ by less than this many points are stable.
    /// </summary>
    private const double TrendChangeThreshold = 5;

    private static readonly object HistoryLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _folderPath;
    private readonly string _filePath;

    public PerformanceHistoryService(string? folderPath = null)
    {
        _folderPath = folderPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        _filePath = Path.Combine(_folderPath, "performance-history.json");
    }

    /// <summary>
    /// Returns false when a Live sample is skipped because the newest saved sample is under a
    /// minute old; force saves it anyway.
    /// </summary>
    public bool RecordSnapshot(PerformanceSnapshot snapshot, string source, bool force = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var topCpu = snapshot.TopCpuProcesses.FirstOrDefault();
        var topMemory = snapshot.TopMemoryProcesses.FirstOrDefault();
        var entry = new PerformanceHistoryEntry
        {
            CapturedAt = snapshot.CapturedAt,
            Source = source,
            CpuUsagePercent = snapshot.CpuUsagePercent,
            MemoryUsedPercent = snapshot.MemoryUsedPercent,
            ProcessReadBytesPerSecond = snapshot.ProcessReadBytesPerSecond,
            ProcessWriteBytesPerSecond = snapshot.ProcessWriteBytesPerSecond,
            SystemDriveFreeBytes = snapshot.SystemDriveFreeBytes,
            ProcessCount = snapshot.ProcessCount,
            TopCpuProcessName = topCpu?.Name ?? string.Empty,
            TopCpuProcessId = topCpu?.ProcessId ?? 0,
            TopCpuProcessPercent = topCpu?.CpuPercent ?? 0,
            TopMemoryProcessName = topMemory?.Name ?? string.Empty,
            TopMemoryProcessId = topMemory?.ProcessId ?? 0,
            TopMemoryProcessBytes = topMemory?.WorkingSetBytes ?? 0
        };

        lock (HistoryLock)
        {
            var history = Load();
            var latest = history.OrderByDescending(item => item.CapturedAt).FirstOrDefault();
            if (!force &&
                latest is not null &&
                string.Equals(source, "Live", StringComparison.OrdinalIgnoreCase) &&
                entry.CapturedAt - latest.CapturedAt < LiveMinimumInterval)
            {
                return false;
            }

            history.Add(entry);
            var cutoff = entry.CapturedAt.AddDays(-RetentionDays);
            history = history
                .Where(item => item.CapturedAt >= cutoff)
                .OrderByDescending(item => item.CapturedAt)
                .Take(MaxHistoryEntries)
                .ToList();
            Save(history);
            return true;
        }
    }

    /// <summary>
    /// Newest first, at most maxEntries.
    /// </summary>
    public List<PerformanceHistoryEntry> GetHistory(int maxEntries)
    {
        lock (HistoryLock)
        {
            return Load()
                .OrderByDescending(item => item.CapturedAt)
                .Take(Math.Max(1, maxEntries))
                .ToList();
        }
    }

    /// <summary>
    /// Summarises the newest windowSize samples. With fewer than minimumUsefulSamples in the window
    /// the averages are still given, but the trend texts ask for more history.
    /// </summary>
    public PerformanceTrendSummary BuildTrendSummary(
        IEnumerable<PerformanceHistoryEntry> history,
        int windowSize,
        int minimumUsefulSamples)
    {
        var all = history.ToList();
        var window = all
            .OrderByDescending(item => item.CapturedAt)
            .Take(Math.Max(1, windowSize))
            .OrderBy(item => item.CapturedAt)
            .ToList();

        var summary = new PerformanceTrendSummary
        {
            TotalSamples = all.Count,
            WindowSamples = window.Count
        };

        if (window.Count == 0)
        {
            summary.CpuTrendText = "More history needed.";
            summary.MemoryTrendText = "More history needed.";
            return summary;
        }

        summary.WindowStart = window[0].CapturedAt;
        summary.WindowEnd = window[^1].CapturedAt;
        summary.AverageCpuPercent = window.Average(item => item.CpuUsagePercent);
        summary.PeakCpuPercent = window.Max(item => item.CpuUsagePercent);
        summary.AverageMemoryPercent = window.Average(item => item.MemoryUsedPercent);
        summary.PeakMemoryPercent = window.Max(item => item.MemoryUsedPercent);
        summary.PeakProcessIoBytesPerSecond = window.Max(item => item.ProcessIoBytesPerSecond);

        if (window.Count >= 2 && window[0].SystemDriveFreeBytes > 0 && window[^1].SystemDriveFreeBytes > 0)
        {
            summary.FreeSpaceChangeBytes = window[^1].SystemDriveFreeBytes - window[0].SystemDriveFreeBytes;
        }

        var minimum = Math.Max(2, minimumUsefulSamples);
        if (window.Count < minimum)
        {
            summary.CpuTrendText = $"More history needed ({window.Count}/{minimum} samples).";
            summary.MemoryTrendText = summary.CpuTrendText;
            return summary;
        }

        summary.CpuTrendText = DescribeTrend("CPU", window.Select(item => item.CpuUsagePercent).ToList());
        summary.MemoryTrendText = DescribeTrend("Memory", window.Select(item => item.MemoryUsedPercent).ToList());
        return summary;
    }

    /// <summary>
    /// Compares the average of the older half of the window with the newer half.
    /// </summary>
    private static string DescribeTrend(string resource, IReadOnlyList<double> values)
    {
        var half = values.Count / 2;
        var older = values.Take(half).Average();
        var newer = values.Skip(values.Count - half).Average();
        var change = newer - older;
        if (change >= TrendChangeThreshold)
        {
            return $"{resource} rising • +{change:0.0} points across the window";
        }

        if (change <= -TrendChangeThreshold)
        {
            return $"{resource} falling • {change:0.0} points across the window";
        }

        return $"{resource} stable across the window";
    }

    private List<PerformanceHistoryEntry> Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new List<PerformanceHistoryEntry>();
            }

            var json = File.ReadAllText(_filePath);
            return string.IsNullOrWhiteSpace(json)
                ? new List<PerformanceHistoryEntry>()
                : JsonSerializer.Deserialize<List<PerformanceHistoryEntry>>(json, JsonOptions) ?? new List<PerformanceHistoryEntry>();
        }
        catch
        {
            return new List<PerformanceHistoryEntry>();
        }
    }

    private void Save(List<PerformanceHistoryEntry> history)
    {
        Directory.CreateDirectory(_folderPath);
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(history, JsonOptions));
        File.Move(tempPath, _filePath, overwrite: true);
    }
}
