/*
 * Holds the outcome of one battery and device health pass: a result object with overall, battery
 * and device states, status texts and summaries, plus lists of battery readings, problem devices
 * and the data sources consulted. The counts are computed from the lists, so filling the lists is
 * enough to keep them current.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Battery and Windows Plug and Play device health for one collection pass.
/// </summary>
public sealed class BatteryAndDeviceHealthResult
{
    /// <summary>
    /// Stamped when the object is constructed, not when collection finishes.
    /// </summary>
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Each state is left at the enum's default value and each status text reads "Unknown" until
    /// the collector sets them.
    /// </summary>
    public BatteryDeviceHealthState OverallState { get; set; }
    public string OverallStatusText { get; set; } = "Unknown";
    public string OverallSummary { get; set; } = string.Empty;

    public BatteryDeviceHealthState BatteryState { get; set; }
    public string BatteryStatusText { get; set; } = "Unknown";
    public string BatterySummary { get; set; } = string.Empty;

    public BatteryDeviceHealthState DeviceState { get; set; }
    public string DeviceStatusText { get; set; } = "Unknown";
    public string DeviceSummary { get; set; } = string.Empty;

    /// <summary>
    /// The lists start empty, so a pass that finds nothing still yields zero counts instead of a
    /// null list.
    /// </summary>
    public List<BatteryHealthItem> Batteries { get; set; } = new();
    public List<DeviceProblemItem> ProblemDevices { get; set; } = new();
    public List<BatteryDeviceSourceStatus> Sources { get; set; } = new();

    /// <summary>
    /// Counts are computed from the lists on each read.
    /// </summary>
    public int BatteryCount => Batteries.Count;
    public int DeviceAttentionCount => ProblemDevices.Count(item => item.State == BatteryDeviceHealthState.Attention);
    /// <summary>
    /// Attention and Observe are counted separately, so the two counts need not add up to
    /// ProblemDevices.Count when items carry other states.
    /// </summary>
    public int DeviceObserveCount => ProblemDevices.Count(item => item.State == BatteryDeviceHealthState.Observe);

    /// <summary>
    /// False only when the battery state is NotApplicable (for example a desktop without a battery);
    /// an Unknown battery state still counts as applicable.
    /// </summary>
    public bool BatteryIsApplicable => BatteryState != BatteryDeviceHealthState.NotApplicable;
}

public sealed class BatteryHealthItem
{
    public string Name { get; set; } = string.Empty;
    public BatteryDeviceHealthState State { get; set; }
    public string CapacitySummary { get; set; } = string.Empty;
    public string CapacitySource { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// The charge and the cycle count stay null unless a value is set, which keeps "not reported"
    /// apart from zero.
    /// </summary>
    public int? EstimatedChargePercent { get; set; }
    public int? CycleCount { get; set; }
}

public sealed class DeviceProblemItem
{
    public string Name { get; set; } = string.Empty;
    public BatteryDeviceHealthState State { get; set; }
    public string Summary { get; set; } = string.Empty;
    public int ConfigManagerErrorCode { get; set; }
    public string DeviceClass { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// The outcome of one queried data source, showing whether it could be read and what it reported.
/// </summary>
public sealed class BatteryDeviceSourceStatus
{
    public string SourceName { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public string StatusText { get; set; } = string.Empty;
}
