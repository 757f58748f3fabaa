/*
 * Keeps a rolling JSON history of System Health results on disk and builds two reports from it: a
 * comparison of the two newest saved snapshots, and a trend across a time window. RecordSnapshot
 * flattens a SystemHealthResult into a snapshot, skips it if it is too close to the newest saved
 * one, trims the history by age and count, and rewrites the whole file through a temp file.
 * GetHistory is the read path that both reports use. All file access goes through one process-wide
 * lock. GetHistory returns snapshots oldest first, and the reads of history[0] and history[^1]
 * depend on that order. Each report maps states to numeric severity ranks, where a lower rank is
 * better, and then folds the per-area directions into one overall direction.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Holds no state apart from the static path and lock, so every instance shares the same history
/// file and serializes against the others.
/// </summary>
public sealed class SystemHealthHistoryService
{
    /// <summary>
    /// Snapshots older than this many days are dropped on write, counting back from the newest
    /// snapshot being recorded. This is also the largest day window that readers accept.
    /// </summary>
    private const int RetentionDays = 90;
    /// <summary>
    /// Cap on stored snapshots. When it is exceeded, the oldest are dropped so that the newest 1000
    /// survive. BuildTrendSummary also reads at most this many.
    /// </summary>
    private const int MaxHistoryEntries = 1000;
    /// <summary>
    /// Default throttle. A new snapshot within 30 minutes of the newest saved one is skipped unless
    /// HasMeaningfulStateChange finds a difference.
    /// </summary>
    private const int DefaultMinimumIntervalMinutes = 30;

    /// <summary>
    /// Trend reports need at least this many snapshots and, with the next constant, a minimum span
    /// between the oldest and the newest. HasEnoughTrendHistory checks both.
    /// </summary>
    private const int MinimumTrendSamples = 3;
    private const int MinimumTrendSpanHours = 6;
    /// <summary>
    /// Static, so it guards the file across every instance in the process. It does not coordinate
    /// with other processes.
    /// </summary>
    private static readonly object HistoryLock = new();
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
    private static readonly string HistoryPath = Path.Combine(StateDirectory, "system-health-history.json");
    /// <summary>
    /// Enums are written as their names rather than numbers, and property names are matched without
    /// regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string HistoryFilePath => HistoryPath;

    /// <summary>
    /// Returns true when the snapshot was written and false when the throttle skipped it. Read
    /// errors other than malformed JSON, and all write errors, propagate to the caller.
    /// </summary>
    public bool RecordSnapshot(SystemHealthResult result, string source = "SystemHealth", bool force = false, int minimumIntervalMinutes = DefaultMinimumIntervalMinutes)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Built before taking the lock because it only reads the result.
        var snapshot = CreateSnapshot(result, source);

        lock (HistoryLock)
        {
            // With forWrite, an unreadable file throws here instead of looking empty. Otherwise
            // the rewrite below would replace the saved history with a single entry.
            var history = ReadHistoryInternal(forWrite: true);
            // Sorting, rather than taking the last element, finds the newest snapshot even if the
            // file is not in time order.
            var latest = history.OrderByDescending(item => item.CapturedAt).FirstOrDefault();
            // Any value below 1, including zero and negatives, becomes a one-minute interval.
            var interval = TimeSpan.FromMinutes(Math.Max(1, minimumIntervalMinutes));

            if (!force && latest is not null)
            {
                // Measured between the results' own EvaluatedAt times, not the wall clock. A new
                // snapshot older than the latest gives a negative age, which is below the
                // interval. Example: latest at 10:00, new at 10:20, default 30 minutes: the age is
                // 20 minutes, so the snapshot is stored only if a state or count differs.
                var age = snapshot.CapturedAt - latest.CapturedAt;
                if (age < interval && !HasMeaningfulStateChange(latest, snapshot))
                {
                    return false;
                }
            }

            history.Add(snapshot);
            // The cutoff is relative to the new snapshot's time. A snapshot captured on day 100
            // keeps entries from day 10 onward.
            var retentionCutoff = snapshot.CapturedAt.AddDays(-RetentionDays);
            // Keeps the newest MaxHistoryEntries inside the cutoff, then sorts them ascending
            // again so the file is written oldest first.
            history = history
                .Where(item => item.CapturedAt >= retentionCutoff)
                .OrderByDescending(item => item.CapturedAt)
                .Take(MaxHistoryEntries)
                .OrderBy(item => item.CapturedAt)
                .ToList();

            // Runs while the lock is still held, so another RecordSnapshot cannot read the old
            // file and overwrite this write.
            WriteHistoryInternal(history);
            return true;
        }
    }

    /// <summary>
    /// Returns at most maxEntries of the newest snapshots from the last days, oldest first. days is
    /// clamped to 1..90 and maxEntries to at least 1, so zero or negative inputs still give a
    /// one-day window or one entry. Any read failure gives an empty list.
    /// </summary>
    public List<SystemHealthHistorySnapshot> GetHistory(int maxEntries = 500, int days = RetentionDays)
    {
        lock (HistoryLock)
        {
            // Unlike the retention cutoff in RecordSnapshot, this window is measured from the
            // current clock.
            var cutoff = DateTimeOffset.Now.AddDays(-Math.Clamp(days, 1, RetentionDays));
            // Sorting descending, taking, then sorting ascending picks the newest entries but
            // returns them in time order.
            return ReadHistoryInternal()
                .Where(item => item.CapturedAt >= cutoff)
                .OrderByDescending(item => item.CapturedAt)
                .Take(Math.Max(1, maxEntries))
                .OrderBy(item => item.CapturedAt)
                .ToList();
        }
    }

    /// <summary>
    /// Compares only the two newest snapshots inside the window. days is clamped the same way as in
    /// GetHistory.
    /// </summary>
    public SystemHealthHistoryComparison BuildLatestComparison(int days = 30)
    {
        var window = Math.Clamp(days, 1, RetentionDays);
        var recentHistory = GetHistory(2, window);
        var comparison = new SystemHealthHistoryComparison();

        // With zero or one snapshot, HasComparison stays false, and this method does not set
        // Direction, DirectionText or Summary.
        if (recentHistory.Count < 2)
        {
            if (recentHistory.Count == 1)
            {
                comparison.CurrentSnapshotAt = recentHistory[0].CapturedAt;
            }

            return comparison;
        }

        // GetHistory returns oldest first, so the last two items are the previous snapshot and
        // then the current one.
        var previous = recentHistory[^2];
        var current = recentHistory[^1];
        comparison.HasComparison = true;
        comparison.PreviousSnapshotAt = previous.CapturedAt;
        comparison.CurrentSnapshotAt = current.CapturedAt;

        // Each Add method appends at most one item, except the category step, which may add one
        // per category. An area that did not change adds nothing.
        AddOverallStateChange(comparison, previous, current);
        AddCategoryStateChanges(comparison, previous, current);
        AddSystemDriveChange(comparison, previous, current);
        AddPressureLevelChange(comparison, "cpu-pressure", "CPU Pressure", previous.CpuPressureLevel, current.CpuPressureLevel, previous.CpuAveragePercent, current.CpuAveragePercent);
        AddPressureLevelChange(comparison, "memory-pressure", "Memory Pressure", previous.MemoryPressureLevel, current.MemoryPressureLevel, previous.MemoryAveragePercent, current.MemoryAveragePercent);
        AddReliabilityChange(comparison, previous, current);
        AddBatteryDeviceChange(comparison, previous, current);

        // Items with a Stable direction, such as a change between two states of equal rank, count
        // in Changes but set neither flag. Example: one Improving and one Worsening item give
        // Mixed. Only Worsening items give Worsening. No directional items give Stable.
        var hasImproving = comparison.Changes.Any(item => item.Direction == SystemHealthTrendDirection.Improving);
        var hasWorsening = comparison.Changes.Any(item => item.Direction == SystemHealthTrendDirection.Worsening);
        comparison.Direction = hasImproving && hasWorsening
            ? SystemHealthTrendDirection.Mixed
            : hasWorsening
                ? SystemHealthTrendDirection.Worsening
                : hasImproving
                    ? SystemHealthTrendDirection.Improving
                    : SystemHealthTrendDirection.Stable;
        comparison.DirectionText = GetTrendText(comparison.Direction);
        comparison.Summary = BuildComparisonSummary(comparison);
        return comparison;
    }

    /// <summary>
    /// Compares only the oldest and the newest snapshot in the window, not the points between them.
    /// The rest of the loaded snapshots feed the count, the dates and the span.
    /// </summary>
    public SystemHealthHistorySummary BuildTrendSummary(int days = 30)
    {
        var window = Math.Clamp(days, 1, RetentionDays);
        var history = GetHistory(MaxHistoryEntries, window);
        var summary = new SystemHealthHistorySummary
        {
            GeneratedAt = DateTimeOffset.Now,
            WindowDays = window,
            SnapshotCount = history.Count,
            OldestSnapshotAt = history.FirstOrDefault()?.CapturedAt,
            LatestSnapshotAt = history.LastOrDefault()?.CapturedAt
        };

        if (history.Count >= 2)
        {
            // This indexing relies on GetHistory returning oldest first.
            summary.HistorySpan = history[^1].CapturedAt - history[0].CapturedAt;
        }

        // Example: three snapshots only 5 hours apart end to end fail the 6-hour check and get
        // placeholders, as do two snapshots 2 days apart.
        if (!HasEnoughTrendHistory(history))
        {
            summary.OverallDirection = SystemHealthTrendDirection.InsufficientHistory;
            summary.OverallDirectionText = "Insufficient history";
            summary.OverallSummary = BuildInsufficientHistorySummary(history);
            // Six placeholder metrics keep Metrics the same shape as a full report.
            AddInsufficientMetricPlaceholders(summary);
            return summary;
        }

        var oldest = history[0];
        var latest = history[^1];
        // This order matches the order of the placeholder metrics.
        summary.Metrics.Add(BuildOverallHealthTrend(oldest, latest));
        summary.Metrics.Add(BuildSystemDriveTrend(oldest, latest));
        summary.Metrics.Add(BuildPressureTrend("cpu-pressure", "CPU Pressure", oldest.CpuPressureLevel, latest.CpuPressureLevel, oldest.CpuAveragePercent, latest.CpuAveragePercent));
        summary.Metrics.Add(BuildPressureTrend("memory-pressure", "Memory Pressure", oldest.MemoryPressureLevel, latest.MemoryPressureLevel, oldest.MemoryAveragePercent, latest.MemoryAveragePercent));
        summary.Metrics.Add(BuildReliabilityTrend(oldest, latest));
        summary.Metrics.Add(BuildBatteryDeviceTrend(oldest, latest));

        // InsufficientHistory is filtered out first. The rest are folded into one direction by the
        // same rules BuildLatestComparison uses.
        var directions = summary.Metrics.Select(item => item.Direction).Where(direction => direction != SystemHealthTrendDirection.InsufficientHistory).ToArray();
        var hasImproving = directions.Contains(SystemHealthTrendDirection.Improving);
        var hasWorsening = directions.Contains(SystemHealthTrendDirection.Worsening);

        summary.OverallDirection = hasImproving && hasWorsening
            ? SystemHealthTrendDirection.Mixed
            : hasWorsening
                ? SystemHealthTrendDirection.Worsening
                : hasImproving
                    ? SystemHealthTrendDirection.Improving
                    : SystemHealthTrendDirection.Stable;
        summary.OverallDirectionText = GetTrendText(summary.OverallDirection);
        summary.OverallSummary = BuildOverallTrendSummary(summary);
        return summary;
    }

    /// <summary>
    /// Deletes the history file under the lock. Any failure is swallowed, so the caller gets no
    /// signal of whether the delete happened. A leftover .tmp file is not touched.
    /// </summary>
    public void ClearHistory()
    {
        lock (HistoryLock)
        {
            try
            {
                if (File.Exists(HistoryPath))
                {
                    File.Delete(HistoryPath);
                }
            }
            catch
            {
                // Best effort only.
            }
        }
    }

    /// <summary>
    /// Flattens the nested result into the flat snapshot shape that gets serialized.
    /// </summary>
    private static SystemHealthHistorySnapshot CreateSnapshot(SystemHealthResult result, string source)
    {
        // CapturedAt comes from the result's EvaluatedAt, so throttling, retention and windows all
        // use evaluation time. A blank source becomes the default, and any other source is
        // trimmed. Percentages are clamped to 0..100, so a reading of 104.5 is stored as 100.
        var snapshot = new SystemHealthHistorySnapshot
        {
            CapturedAt = result.EvaluatedAt,
            Source = string.IsNullOrWhiteSpace(source) ? "SystemHealth" : source.Trim(),
            OverallState = result.OverallState,
            AttentionCount = result.AttentionCount,
            ObserveCount = result.ObserveCount,
            CollectingDataCount = result.CollectingDataCount,
            UnknownCount = result.UnknownCount,
            SystemDriveFreePercent = Math.Clamp(result.Inventory.SystemDrive.FreePercent, 0, 100),
            CpuPressureLevel = result.PerformancePressure.Cpu.Level,
            CpuAveragePercent = Math.Clamp(result.PerformancePressure.Cpu.AverageValue, 0, 100),
            CpuPeakPercent = Math.Clamp(result.PerformancePressure.Cpu.PeakValue, 0, 100),
            MemoryPressureLevel = result.PerformancePressure.Memory.Level,
            MemoryAveragePercent = Math.Clamp(result.PerformancePressure.Memory.AverageValue, 0, 100),
            MemoryPeakPercent = Math.Clamp(result.PerformancePressure.Memory.PeakValue, 0, 100),
            PerformanceIncidentsLast30Days = result.PerformanceIncidentsLast30Days,
            HasActivePerformanceIncident = result.HasActivePerformanceIncident,
            WindowsReliabilityState = result.WindowsReliability.State,
            ApplicationFailuresLast7Days = result.WindowsReliability.ApplicationFailuresLast7Days,
            UnexpectedShutdownIncidentsLast7Days = result.WindowsReliability.UnexpectedShutdownIncidentsLast7Days,
            BugChecksLast30Days = result.WindowsReliability.BugChecksLast30Days,
            WindowsUpdateFailuresLast7Days = result.WindowsReliability.WindowsUpdateFailuresLast7Days,
            BatteryAndDeviceState = result.BatteryAndDeviceHealth.OverallState,
            BatteryState = result.BatteryAndDeviceHealth.BatteryState,
            DeviceState = result.BatteryAndDeviceHealth.DeviceState,
            InstalledBatteryCount = result.BatteryAndDeviceHealth.BatteryCount,
            DeviceAttentionCount = result.BatteryAndDeviceHealth.DeviceAttentionCount,
            DeviceObserveCount = result.BatteryAndDeviceHealth.DeviceObserveCount
        };

        // Each category keeps only Id, Title and State, which is all the comparison and throttle
        // checks read.
        foreach (var category in result.Categories)
        {
            snapshot.Categories.Add(new SystemHealthHistoryCategorySnapshot
            {
                Id = category.Id,
                Title = category.Title,
                State = category.State
            });
        }

        return snapshot;
    }

    /// <summary>
    /// Adds nothing when the state is unchanged. A change between two states of the same rank, such
    /// as CollectingData to Unknown, is still added, with a Stable direction.
    /// </summary>
    private static void AddOverallStateChange(SystemHealthHistoryComparison comparison, SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        if (previous.OverallState == current.OverallState)
        {
            return;
        }

        var direction = CompareRanks(GetSystemHealthSeverityRank(previous.OverallState), GetSystemHealthSeverityRank(current.OverallState));
        comparison.Changes.Add(new SystemHealthHistoryChangeItem
        {
            Id = "overall-health",
            Title = "Overall System Health",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Overall System Health changed from {previous.OverallState} to {current.OverallState}."
        });
    }

    /// <summary>
    /// Matches categories by Id without regard to case and ignores blank ids. When the previous
    /// snapshot holds the same Id twice, the last one wins.
    /// </summary>
    private static void AddCategoryStateChanges(SystemHealthHistoryComparison comparison, SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        var previousCategories = previous.Categories
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        // A category found only in current, or only in previous, adds no item here, even though
        // HasMeaningfulStateChange counts a newly appearing Id as a change.
        foreach (var currentCategory in current.Categories)
        {
            if (string.IsNullOrWhiteSpace(currentCategory.Id) || !previousCategories.TryGetValue(currentCategory.Id, out var previousCategory))
            {
                continue;
            }

            if (previousCategory.State == currentCategory.State)
            {
                continue;
            }

            var direction = CompareRanks(GetSystemHealthSeverityRank(previousCategory.State), GetSystemHealthSeverityRank(currentCategory.State));
            comparison.Changes.Add(new SystemHealthHistoryChangeItem
            {
                Id = $"category:{currentCategory.Id}",
                Title = currentCategory.Title,
                Direction = direction,
                DirectionText = GetTrendText(direction),
                Summary = $"{currentCategory.Title} changed from {previousCategory.State} to {currentCategory.State}."
            });
        }
    }

    private static void AddSystemDriveChange(SystemHealthHistoryComparison comparison, SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        // Works on the clamped percentages and ignores any move under one percentage point.
        // Example: 41.2 to 40.5 is a delta of -0.7 and adds nothing, while 41.2 to 39.9 is -1.3
        // and adds a Worsening item that shows -1.3.
        var delta = current.SystemDriveFreePercent - previous.SystemDriveFreePercent;
        if (Math.Abs(delta) < 1)
        {
            return;
        }

        var direction = delta > 0 ? SystemHealthTrendDirection.Improving : SystemHealthTrendDirection.Worsening;
        comparison.Changes.Add(new SystemHealthHistoryChangeItem
        {
            Id = "system-drive-free",
            Title = "System Drive Free Space",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"System-drive free space changed from {previous.SystemDriveFreePercent:N1}% to {current.SystemDriveFreePercent:N1}% ({delta:+0.0;-0.0;0.0} percentage points)."
        });
    }

    /// <summary>
    /// Triggered only by a level change. The averages appear in the text but never affect the
    /// direction. Normal and BriefSpike share rank 0, so a change between them is added as Stable.
    /// </summary>
    private static void AddPressureLevelChange(SystemHealthHistoryComparison comparison, string id, string title, PerformancePressureLevel previousLevel, PerformancePressureLevel currentLevel, double previousAverage, double currentAverage)
    {
        if (previousLevel == currentLevel)
        {
            return;
        }

        var direction = CompareRanks(GetPressureSeverityRank(previousLevel), GetPressureSeverityRank(currentLevel));
        comparison.Changes.Add(new SystemHealthHistoryChangeItem
        {
            Id = id,
            Title = title,
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"{title} changed from {previousLevel} ({previousAverage:N1}% average) to {currentLevel} ({currentAverage:N1}% average)."
        });
    }

    /// <summary>
    /// The indicator total adds three 7-day counts and the 30-day bug-check count into one number.
    /// </summary>
    private static void AddReliabilityChange(SystemHealthHistoryComparison comparison, SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        var previousIndicators = previous.ApplicationFailuresLast7Days + previous.UnexpectedShutdownIncidentsLast7Days + previous.BugChecksLast30Days + previous.WindowsUpdateFailuresLast7Days;
        var currentIndicators = current.ApplicationFailuresLast7Days + current.UnexpectedShutdownIncidentsLast7Days + current.BugChecksLast30Days + current.WindowsUpdateFailuresLast7Days;

        if (previous.WindowsReliabilityState == current.WindowsReliabilityState && previousIndicators == currentIndicators)
        {
            return;
        }

        // A state change sets the direction by rank and ignores the counts, so two differently
        // named states of equal rank give Stable. With the same state, the count decides, and
        // fewer events means Improving. Example: Observe with 4 indicators to Observe with 2 is
        // Improving.
        var direction = previous.WindowsReliabilityState != current.WindowsReliabilityState
            ? CompareRanks(GetReliabilitySeverityRank(previous.WindowsReliabilityState), GetReliabilitySeverityRank(current.WindowsReliabilityState))
            : currentIndicators < previousIndicators ? SystemHealthTrendDirection.Improving : currentIndicators > previousIndicators ? SystemHealthTrendDirection.Worsening : SystemHealthTrendDirection.Stable;

        comparison.Changes.Add(new SystemHealthHistoryChangeItem
        {
            Id = "windows-reliability",
            Title = "Windows Reliability",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Windows Reliability changed from {previous.WindowsReliabilityState} / {previousIndicators} tracked event indicators to {current.WindowsReliabilityState} / {currentIndicators}."
        });
    }

    private static void AddBatteryDeviceChange(SystemHealthHistoryComparison comparison, SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        var stateChanged = previous.BatteryAndDeviceState != current.BatteryAndDeviceState;
        var deviceCountsChanged = previous.DeviceAttentionCount != current.DeviceAttentionCount || previous.DeviceObserveCount != current.DeviceObserveCount;
        if (!stateChanged && !deviceCountsChanged)
        {
            return;
        }

        // Without a state change, the combined Attention plus Observe device count decides.
        // Example: 1 Attention and 2 Observe to 0 Attention and 3 Observe totals 3 both times, so
        // the item is added as Stable.
        var direction = stateChanged
            ? CompareRanks(GetBatteryDeviceSeverityRank(previous.BatteryAndDeviceState), GetBatteryDeviceSeverityRank(current.BatteryAndDeviceState))
            : CompareRanks(previous.DeviceAttentionCount + previous.DeviceObserveCount, current.DeviceAttentionCount + current.DeviceObserveCount);

        comparison.Changes.Add(new SystemHealthHistoryChangeItem
        {
            Id = "battery-device-health",
            Title = "Battery & Device Health",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Battery & Device Health changed from {previous.BatteryAndDeviceState} ({previous.DeviceAttentionCount} Attention, {previous.DeviceObserveCount} Observe) to {current.BatteryAndDeviceState} ({current.DeviceAttentionCount} Attention, {current.DeviceObserveCount} Observe)."
        });
    }

    /// <summary>
    /// Chooses the text from HasComparison, the change count and the overall direction. The default
    /// branch covers a Stable direction with at least one change item.
    /// </summary>
    private static string BuildComparisonSummary(SystemHealthHistoryComparison comparison)
    {
        if (!comparison.HasComparison)
        {
            return "A second saved System Health snapshot is needed before GalnoNor can compare the current assessment with the previous saved assessment.";
        }

        if (comparison.Changes.Count == 0)
        {
            return "No meaningful health-state or comparison-threshold change was detected since the previous saved System Health snapshot.";
        }

        var improvingCount = comparison.Changes.Count(item => item.Direction == SystemHealthTrendDirection.Improving);
        var worseningCount = comparison.Changes.Count(item => item.Direction == SystemHealthTrendDirection.Worsening);
        return comparison.Direction switch
        {
            SystemHealthTrendDirection.Improving => $"{improvingCount} comparison item{(improvingCount == 1 ? string.Empty : "s")} improved since the previous saved snapshot and none worsened.",
            SystemHealthTrendDirection.Worsening => $"{worseningCount} comparison item{(worseningCount == 1 ? string.Empty : "s")} worsened since the previous saved snapshot. Review the changed evidence before drawing a hardware conclusion.",
            SystemHealthTrendDirection.Mixed => $"The latest comparison is mixed: {improvingCount} item{(improvingCount == 1 ? string.Empty : "s")} improved and {worseningCount} worsened.",
            _ => $"{comparison.Changes.Count} comparison item{(comparison.Changes.Count == 1 ? string.Empty : "s")} changed without crossing an improving/worsening severity boundary."
        };
    }

    /// <summary>
    /// Decides whether a snapshot inside the throttle interval is still worth storing. Only states,
    /// the summary counts and the active-incident flag are compared. Drive space, pressure levels
    /// and averages, reliability event counts and device counts never bypass the throttle on their
    /// own.
    /// </summary>
    private static bool HasMeaningfulStateChange(SystemHealthHistorySnapshot previous, SystemHealthHistorySnapshot current)
    {
        if (previous.OverallState != current.OverallState ||
            previous.AttentionCount != current.AttentionCount ||
            previous.ObserveCount != current.ObserveCount ||
            previous.UnknownCount != current.UnknownCount ||
            previous.CollectingDataCount != current.CollectingDataCount ||
            previous.WindowsReliabilityState != current.WindowsReliabilityState ||
            previous.BatteryAndDeviceState != current.BatteryAndDeviceState ||
            previous.HasActivePerformanceIncident != current.HasActivePerformanceIncident)
        {
            return true;
        }

        // Uses the same case-insensitive, last-wins lookup as AddCategoryStateChanges, holding
        // just the state.
        var previousCategories = previous.Categories
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().State, StringComparer.OrdinalIgnoreCase);

        foreach (var currentCategory in current.Categories)
        {
            if (string.IsNullOrWhiteSpace(currentCategory.Id))
            {
                continue;
            }

            // A category Id that is new in current counts as a change. One that vanished from
            // current does not, because only current categories are walked.
            if (!previousCategories.TryGetValue(currentCategory.Id, out var previousState) || previousState != currentCategory.State)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Expects history sorted oldest first. It needs at least 3 snapshots and at least 6 hours
    /// between the first and the last, with exactly 6 hours passing.
    /// </summary>
    private static bool HasEnoughTrendHistory(IReadOnlyList<SystemHealthHistorySnapshot> history)
    {
        if (history.Count < MinimumTrendSamples)
        {
            return false;
        }

        return (history[^1].CapturedAt - history[0].CapturedAt) >= TimeSpan.FromHours(MinimumTrendSpanHours);
    }

    /// <summary>
    /// OldestValue and LatestValue carry severity ranks, not states. The direction comes from
    /// CompareRanks.
    /// </summary>
    private static SystemHealthMetricTrend BuildOverallHealthTrend(SystemHealthHistorySnapshot oldest, SystemHealthHistorySnapshot latest)
    {
        var oldestRank = GetSystemHealthSeverityRank(oldest.OverallState);
        var latestRank = GetSystemHealthSeverityRank(latest.OverallState);
        var direction = CompareRanks(oldestRank, latestRank);

        return new SystemHealthMetricTrend
        {
            Id = "overall-health",
            Title = "Overall System Health",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Overall state changed from {oldest.OverallState} to {latest.OverallState}.",
            OldestValue = oldestRank,
            LatestValue = latestRank,
            Unit = "severity rank"
        };
    }

    /// <summary>
    /// Uses a wider threshold than the one-point test in AddSystemDriveChange: the delta must reach
    /// 5 points either way, inclusive. Example: 30.0 to 24.5 is -5.5, which is Worsening; 30.0 to
    /// 26.0 is -4.0, which is Stable.
    /// </summary>
    private static SystemHealthMetricTrend BuildSystemDriveTrend(SystemHealthHistorySnapshot oldest, SystemHealthHistorySnapshot latest)
    {
        var delta = latest.SystemDriveFreePercent - oldest.SystemDriveFreePercent;
        var direction = delta >= 5 ? SystemHealthTrendDirection.Improving : delta <= -5 ? SystemHealthTrendDirection.Worsening : SystemHealthTrendDirection.Stable;
        return new SystemHealthMetricTrend
        {
            Id = "system-drive-free",
            Title = "System Drive Free Space",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"System-drive free space changed from {oldest.SystemDriveFreePercent:N1}% to {latest.SystemDriveFreePercent:N1}% ({delta:+0.0;-0.0;0.0} percentage points).",
            OldestValue = oldest.SystemDriveFreePercent,
            LatestValue = latest.SystemDriveFreePercent,
            Unit = "% free"
        };
    }

    /// <summary>
    /// Different ranks decide by rank. Otherwise the average must move by at least 10 points, and a
    /// rise means Worsening. Example: Elevated at 55% to Elevated at 67% is +12, Worsening. Normal
    /// to BriefSpike with a 3-point rise is Stable.
    /// </summary>
    private static SystemHealthMetricTrend BuildPressureTrend(string id, string title, PerformancePressureLevel oldestLevel, PerformancePressureLevel latestLevel, double oldestAverage, double latestAverage)
    {
        var oldestRank = GetPressureSeverityRank(oldestLevel);
        var latestRank = GetPressureSeverityRank(latestLevel);
        var averageDelta = latestAverage - oldestAverage;
        var direction = oldestRank != latestRank
            ? CompareRanks(oldestRank, latestRank)
            : averageDelta >= 10
                ? SystemHealthTrendDirection.Worsening
                : averageDelta <= -10
                    ? SystemHealthTrendDirection.Improving
                    : SystemHealthTrendDirection.Stable;

        return new SystemHealthMetricTrend
        {
            Id = id,
            Title = title,
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Pressure changed from {oldestLevel} / {oldestAverage:N1}% average to {latestLevel} / {latestAverage:N1}% average.",
            OldestValue = oldestAverage,
            LatestValue = latestAverage,
            Unit = "% average"
        };
    }

    /// <summary>
    /// Rank decides first. Only when the ranks are equal does the summed indicator count break the
    /// tie, with fewer events meaning Improving. Unlike AddReliabilityChange, differently named
    /// states of equal rank also fall through to the count.
    /// </summary>
    private static SystemHealthMetricTrend BuildReliabilityTrend(SystemHealthHistorySnapshot oldest, SystemHealthHistorySnapshot latest)
    {
        var oldestRank = GetReliabilitySeverityRank(oldest.WindowsReliabilityState);
        var latestRank = GetReliabilitySeverityRank(latest.WindowsReliabilityState);
        var direction = CompareRanks(oldestRank, latestRank);
        var oldestIndicators = oldest.ApplicationFailuresLast7Days + oldest.UnexpectedShutdownIncidentsLast7Days + oldest.BugChecksLast30Days + oldest.WindowsUpdateFailuresLast7Days;
        var latestIndicators = latest.ApplicationFailuresLast7Days + latest.UnexpectedShutdownIncidentsLast7Days + latest.BugChecksLast30Days + latest.WindowsUpdateFailuresLast7Days;

        if (direction == SystemHealthTrendDirection.Stable && latestIndicators != oldestIndicators)
        {
            direction = latestIndicators < oldestIndicators ? SystemHealthTrendDirection.Improving : SystemHealthTrendDirection.Worsening;
        }

        return new SystemHealthMetricTrend
        {
            Id = "windows-reliability",
            Title = "Windows Reliability",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Reliability changed from {oldest.WindowsReliabilityState} with {oldestIndicators} tracked recent-event indicators to {latest.WindowsReliabilityState} with {latestIndicators}.",
            OldestValue = oldestIndicators,
            LatestValue = latestIndicators,
            Unit = "event indicators"
        };
    }

    /// <summary>
    /// Only the state rank sets the direction, and the device counts appear only in the text.
    /// AddBatteryDeviceChange, by contrast, falls back to those counts.
    /// </summary>
    private static SystemHealthMetricTrend BuildBatteryDeviceTrend(SystemHealthHistorySnapshot oldest, SystemHealthHistorySnapshot latest)
    {
        var oldestRank = GetBatteryDeviceSeverityRank(oldest.BatteryAndDeviceState);
        var latestRank = GetBatteryDeviceSeverityRank(latest.BatteryAndDeviceState);
        var direction = CompareRanks(oldestRank, latestRank);

        return new SystemHealthMetricTrend
        {
            Id = "battery-device-health",
            Title = "Battery & Device Health",
            Direction = direction,
            DirectionText = GetTrendText(direction),
            Summary = $"Battery/device state changed from {oldest.BatteryAndDeviceState} to {latest.BatteryAndDeviceState}. Latest device counts: {latest.DeviceAttentionCount} Attention, {latest.DeviceObserveCount} Observe.",
            OldestValue = oldestRank,
            LatestValue = latestRank,
            Unit = "severity rank"
        };
    }

    /// <summary>
    /// A lower rank is better, so a falling rank means Improving. Example: 3 to 1 is Improving, and
    /// 0 to 2 is Worsening.
    /// </summary>
    private static SystemHealthTrendDirection CompareRanks(int oldestRank, int latestRank)
    {
        if (latestRank < oldestRank)
        {
            return SystemHealthTrendDirection.Improving;
        }

        if (latestRank > oldestRank)
        {
            return SystemHealthTrendDirection.Worsening;
        }

        return SystemHealthTrendDirection.Stable;
    }

    /// <summary>
    /// CollectingData, Unknown and any unmapped state share rank 2, between Observe and Attention.
    /// So moving from Healthy to CollectingData reads as Worsening.
    /// </summary>
    private static int GetSystemHealthSeverityRank(SystemHealthState state) => state switch
    {
        SystemHealthState.Healthy => 0,
        SystemHealthState.Observe => 1,
        SystemHealthState.CollectingData => 2,
        SystemHealthState.Unknown => 2,
        SystemHealthState.Attention => 3,
        _ => 2
    };

    /// <summary>
    /// BriefSpike ranks with Normal, so a brief spike alone never worsens the direction. Unmapped
    /// levels rank 1, the same as CollectingBaseline.
    /// </summary>
    private static int GetPressureSeverityRank(PerformancePressureLevel level) => level switch
    {
        PerformancePressureLevel.Normal => 0,
        PerformancePressureLevel.BriefSpike => 0,
        PerformancePressureLevel.CollectingBaseline => 1,
        PerformancePressureLevel.Elevated => 2,
        PerformancePressureLevel.SustainedHigh => 3,
        _ => 1
    };

    /// <summary>
    /// Unmapped states rank 1, the same as Observe.
    /// </summary>
    private static int GetReliabilitySeverityRank(WindowsReliabilityState state) => state switch
    {
        WindowsReliabilityState.Healthy => 0,
        WindowsReliabilityState.Observe => 1,
        WindowsReliabilityState.Attention => 2,
        _ => 1
    };

    /// <summary>
    /// NotApplicable ranks with Healthy, so a move between them is Stable. Unmapped states rank 1,
    /// the same as Observe.
    /// </summary>
    private static int GetBatteryDeviceSeverityRank(BatteryDeviceHealthState state) => state switch
    {
        BatteryDeviceHealthState.Healthy => 0,
        BatteryDeviceHealthState.NotApplicable => 0,
        BatteryDeviceHealthState.Observe => 1,
        BatteryDeviceHealthState.Attention => 2,
        _ => 1
    };

    /// <summary>
    /// InsufficientHistory and any unmapped value fall to the default text.
    /// </summary>
    private static string GetTrendText(SystemHealthTrendDirection direction) => direction switch
    {
        SystemHealthTrendDirection.Improving => "Improving",
        SystemHealthTrendDirection.Stable => "Stable",
        SystemHealthTrendDirection.Worsening => "Worsening",
        SystemHealthTrendDirection.Mixed => "Mixed",
        _ => "Insufficient history"
    };

    /// <summary>
    /// Called only after HasEnoughTrendHistory passes, so the default branch here stands for
    /// Stable.
    /// </summary>
    private static string BuildOverallTrendSummary(SystemHealthHistorySummary summary)
    {
        var improvingCount = summary.Metrics.Count(item => item.Direction == SystemHealthTrendDirection.Improving);
        var worseningCount = summary.Metrics.Count(item => item.Direction == SystemHealthTrendDirection.Worsening);
        var stableCount = summary.Metrics.Count(item => item.Direction == SystemHealthTrendDirection.Stable);

        return summary.OverallDirection switch
        {
            SystemHealthTrendDirection.Improving => $"Health history shows improvement across {improvingCount} tracked area{(improvingCount == 1 ? string.Empty : "s")}; no tracked area is currently classified as worsening across the comparison window.",
            SystemHealthTrendDirection.Worsening => $"Health history shows worsening across {worseningCount} tracked area{(worseningCount == 1 ? string.Empty : "s")}; review the metric details before drawing a hardware conclusion.",
            SystemHealthTrendDirection.Mixed => $"Health history is mixed: {improvingCount} tracked area{(improvingCount == 1 ? string.Empty : "s")} improved and {worseningCount} worsened.",
            _ => $"Health history is stable across the configured comparison thresholds. {stableCount} tracked area{(stableCount == 1 ? string.Empty : "s")} remained within the stable range."
        };
    }

    /// <summary>
    /// Covers three cases: no snapshots, fewer than 3 snapshots, or enough snapshots spanning under
    /// 6 hours. Example: 4 snapshots over 2.5 hours report a span of 2.5 hours.
    /// </summary>
    private static string BuildInsufficientHistorySummary(IReadOnlyList<SystemHealthHistorySnapshot> history)
    {
        if (history.Count == 0)
        {
            return $"No saved System Health snapshots are available yet. GalnoNor needs at least {MinimumTrendSamples} snapshots spanning {MinimumTrendSpanHours} hours before describing a health trend.";
        }

        if (history.Count < MinimumTrendSamples)
        {
            // Example: one snapshot gives "1 System Health snapshot is available", and two give "2
            // System Health snapshots are available".
            return $"{history.Count} System Health snapshot{(history.Count == 1 ? " is" : "s are")} available. GalnoNor needs at least {MinimumTrendSamples} snapshots spanning {MinimumTrendSpanHours} hours before describing a trend.";
        }

        var span = history[^1].CapturedAt - history[0].CapturedAt;
        return $"{history.Count} snapshots are available, but they span only {span.TotalHours:N1} hours. GalnoNor requires at least {MinimumTrendSpanHours} hours of history before describing a trend.";
    }

    /// <summary>
    /// The two arrays are parallel and must keep the same length and order. Their ids match the
    /// ones set by the trend builder methods.
    /// </summary>
    private static void AddInsufficientMetricPlaceholders(SystemHealthHistorySummary summary)
    {
        var ids = new[] { "overall-health", "system-drive-free", "cpu-pressure", "memory-pressure", "windows-reliability", "battery-device-health" };
        var titles = new[] { "Overall System Health", "System Drive Free Space", "CPU Pressure", "Memory Pressure", "Windows Reliability", "Battery & Device Health" };

        for (var index = 0; index < ids.Length; index++)
        {
            summary.Metrics.Add(new SystemHealthMetricTrend
            {
                Id = ids[index],
                Title = titles[index],
                Direction = SystemHealthTrendDirection.InsufficientHistory,
                DirectionText = "Insufficient history",
                Summary = "More saved System Health snapshots are needed before GalnoNor can describe this trend."
            });
        }
    }

    /// <summary>
    /// A missing, blank, unreadable or malformed file is treated as empty history, except that an
    /// unreadable file is thrown before a write so the saved snapshots are not overwritten. After a
    /// malformed file, the next successful save replaces it with only the surviving new entries.
    /// </summary>
    private static List<SystemHealthHistorySnapshot> ReadHistoryInternal(bool forWrite = false)
    {
        // forWrite changes only which exceptions are swallowed, through the filter on the catch
        // below.
        try
        {
            if (!File.Exists(HistoryPath))
            {
                return [];
            }

            var json = File.ReadAllText(HistoryPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return [];
            }

            // A file holding the JSON literal null deserializes to null and is treated as empty.
            return JsonSerializer.Deserialize<List<SystemHealthHistorySnapshot>>(json, JsonOptions) ?? [];
        }
        catch (Exception ex) when (!forWrite || ex is JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Replaces the whole file: the JSON goes to a .tmp file beside it, then a move with overwrite
    /// swaps it in. A failed write therefore leaves the previous file in place rather than a partly
    /// written one. Exceptions from the write or the move still reach RecordSnapshot after the
    /// cleanup below.
    /// </summary>
    private static void WriteHistoryInternal(IReadOnlyList<SystemHealthHistorySnapshot> history)
    {
        // Creates the folder on the first save and does nothing if it already exists.
        Directory.CreateDirectory(StateDirectory);
        var json = JsonSerializer.Serialize(history, JsonOptions);
        var tempPath = HistoryPath + ".tmp";

        try
        {
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, HistoryPath, overwrite: true);
        }
        finally
        {
            // Removes the temp file left behind when the write or move failed. After a successful
            // move, it no longer exists.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best effort only.
            }
        }
    }
}
