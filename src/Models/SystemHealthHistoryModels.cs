/*
 * Models for System Health history: a saved snapshot of overall and per-area health figures, a
 * comparison between two snapshots, per-category change items, and a metric trend over saved
 * history. Snapshots hold counts, percentages and states as plain values. The comparison's
 * defaults describe the state before a second snapshot exists.
 */
using System;
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One saved assessment. CapturedAt defaults to the local time at construction, and Categories
/// lists each category's state by Id.
/// </summary>
public sealed class SystemHealthHistorySnapshot
{
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;

    public string Source { get; set; } = string.Empty;

    public SystemHealthState OverallState { get; set; }

    public int AttentionCount { get; set; }

    public int ObserveCount { get; set; }

    public int CollectingDataCount { get; set; }

    public int UnknownCount { get; set; }

    public double SystemDriveFreePercent { get; set; }

    public PerformancePressureLevel CpuPressureLevel { get; set; }

    public double CpuAveragePercent { get; set; }

    public double CpuPeakPercent { get; set; }

    public PerformancePressureLevel MemoryPressureLevel { get; set; }

    public double MemoryAveragePercent { get; set; }

    public double MemoryPeakPercent { get; set; }

    public int PerformanceIncidentsLast30Days { get; set; }

    public bool HasActivePerformanceIncident { get; set; }

    public WindowsReliabilityState WindowsReliabilityState { get; set; }

    public int ApplicationFailuresLast7Days { get; set; }

    public int UnexpectedShutdownIncidentsLast7Days { get; set; }

    public int BugChecksLast30Days { get; set; }

    public int WindowsUpdateFailuresLast7Days { get; set; }

    /// <summary>
    /// Keeps a combined battery-and-device state next to the separate battery and device states.
    /// </summary>
    public BatteryDeviceHealthState BatteryAndDeviceState { get; set; }

    public BatteryDeviceHealthState BatteryState { get; set; }

    public BatteryDeviceHealthState DeviceState { get; set; }

    public int InstalledBatteryCount { get; set; }

    public int DeviceAttentionCount { get; set; }

    public int DeviceObserveCount { get; set; }

    public List<SystemHealthHistoryCategorySnapshot> Categories { get; set; } = [];
}

public sealed class SystemHealthHistoryCategorySnapshot
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public SystemHealthState State { get; set; }
}

public sealed class SystemHealthHistoryComparison
{
    /// <summary>
    /// False by default, and the default DirectionText and Summary describe the case where only one
    /// snapshot has been saved.
    /// </summary>
    public bool HasComparison { get; set; }

    public DateTimeOffset? PreviousSnapshotAt { get; set; }

    public DateTimeOffset? CurrentSnapshotAt { get; set; }

    public SystemHealthTrendDirection Direction { get; set; }

    public string DirectionText { get; set; } = "Need another snapshot";

    public string Summary { get; set; } =
        "A second saved System Health snapshot is needed before GalnoNor can compare the current assessment with the previous saved assessment.";

    public List<SystemHealthHistoryChangeItem> Changes { get; set; } = [];
}

public sealed class SystemHealthHistoryChangeItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public SystemHealthTrendDirection Direction { get; set; } = SystemHealthTrendDirection.Stable;

    public string DirectionText { get; set; } = "Stable";

    public string Summary { get; set; } = string.Empty;
}

public sealed class SystemHealthMetricTrend
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public SystemHealthTrendDirection Direction { get; set; }

    public string DirectionText { get; set; } = "Insufficient history";

    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// The oldest and latest values are nullable, so a missing endpoint stays distinct from 0. The
    /// unit is kept as a separate string.
    /// </summary>
    public double? OldestValue { get; set; }

    public double? LatestValue { get; set; }

    public string Unit { get; set; } = string.Empty;
}
