/*
 * Collects read-only battery wear and device problem evidence on a thread-pool task. It reads
 * Win32_Battery first, then capacities from root\wmi, then Win32_PnPEntity rows that carry a
 * non-zero problem code. Each reader appends one or more source status rows to result.Sources and
 * returns null when its main query throws. Evaluate then turns the two lists into battery, device
 * and overall states and summary texts. It relies on RateBatteryCapacity for each pack,
 * DriverAndUpdateHealthService.ClassifyProblem for each device, and Worst to merge states.
 */
using System.Globalization;
using System.Management;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Read-only battery wear and Plug and Play device problem evidence from Windows CIM/WMI. A source
/// that cannot be read is reported as unavailable and its part becomes Unknown, never Healthy.
/// </summary>
public sealed class BatteryAndDeviceHealthService
{
    /// <summary>
    /// Source names go into the status rows, and BatterySource or BatteryCapacitySource also goes
    /// into each rated battery's CapacitySource.
    /// </summary>
    private const string BatterySource = "Win32_Battery";
    private const string BatteryCapacitySource = "root\\wmi battery capacity (BatteryStaticData / BatteryFullChargedCapacity)";
    private const string DeviceProblemSource = "Win32_PnPEntity";

    /// <summary>
    /// Full-charge capacity as a share of design capacity: at or above 80% is Healthy, at or above
    /// 60% Observe, below 60% Attention.
    /// </summary>
    private const double HealthyCapacityPercent = 80;
    private const double ObserveCapacityPercent = 60;

    /// <summary>
    /// The token is passed to Task.Run, so an already-cancelled token stops the task from starting.
    /// After that, cancellation is checked only between the two reads, not while a WMI query runs.
    /// Progress is reported from the worker thread.
    /// </summary>
    public Task<BatteryAndDeviceHealthResult> CollectAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // CollectedAt is stamped before any query runs, so it marks the start of collection.
            var result = new BatteryAndDeviceHealthResult { CollectedAt = DateTimeOffset.Now };

            progress?.Report("Reading installed battery capacity...");
            // The battery read comes first; a null return here becomes an Unknown battery state in
            // Evaluate.
            var batteries = ReadBatteries(result.Sources);
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report("Reading Windows devices that report problems...");
            var devices = ReadProblemDevices(result.Sources);
            cancellationToken.ThrowIfCancellationRequested();

            // Evaluate runs only when neither cancellation check threw, so a cancelled run returns
            // no partial result.
            Evaluate(result, batteries, devices);
            progress?.Report("Battery and device health evidence ready.");
            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Fills the states, texts and lists from the raw readings. Null batteries or devices mean the
    /// source could not be read.
    /// </summary>
    public static void Evaluate(
        BatteryAndDeviceHealthResult result,
        IReadOnlyList<BatteryHealthItem>? batteries,
        IReadOnlyList<DeviceProblemItem>? devices)
    {
        // ProblemDevices is sorted by the numeric value of State, highest first, then by name
        // ignoring case under the current culture. A null device list gives an empty list here but
        // still an Unknown state below.
        result.Batteries = batteries?.ToList() ?? new List<BatteryHealthItem>();
        result.ProblemDevices = (devices ?? Array.Empty<DeviceProblemItem>())
            .OrderByDescending(item => item.State)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (batteries is null)
        {
            result.BatteryState = BatteryDeviceHealthState.Unknown;
            result.BatterySummary = "Windows battery information could not be read, so battery health is not inferred.";
        }
        else if (batteries.Count == 0)
        {
            result.BatteryState = BatteryDeviceHealthState.NotApplicable;
            result.BatterySummary = "Windows reports no installed system battery. This is expected on a desktop PC.";
        }
        else
        {
            // Worst lets one worn pack set the state even if another pack is Unknown. Example:
            // packs at 90% and 70% give Observe and "1 of 2 battery packs holds less than 80% of
            // design capacity". The Unknown text is shown only when no pack is Observe or
            // Attention and at least one is Unknown.
            result.BatteryState = Worst(batteries.Select(item => item.State));
            var worn = batteries.Count(item => item.State is BatteryDeviceHealthState.Attention or BatteryDeviceHealthState.Observe);
            result.BatterySummary = result.BatteryState switch
            {
                BatteryDeviceHealthState.Healthy => $"{batteries.Count} battery pack{(batteries.Count == 1 ? string.Empty : "s")} at {HealthyCapacityPercent:N0}% or more of design capacity.",
                BatteryDeviceHealthState.Unknown => "Windows did not report both design and full-charge capacity, so battery wear is not inferred.",
                _ => $"{worn} of {batteries.Count} battery pack{(batteries.Count == 1 ? string.Empty : "s")} hold{(worn == 1 ? "s" : string.Empty)} less than {HealthyCapacityPercent:N0}% of design capacity."
            };
        }

        if (devices is null)
        {
            result.DeviceState = BatteryDeviceHealthState.Unknown;
            result.DeviceSummary = "Windows device problem records could not be read, so device health is not inferred.";
        }
        else
        {
            // An empty device list is set to Healthy explicitly, because Worst over an empty
            // sequence returns Unknown. The counts in the summary are read from the result after
            // ProblemDevices has been assigned above.
            result.DeviceState = devices.Count == 0 ? BatteryDeviceHealthState.Healthy : Worst(devices.Select(item => item.State));
            result.DeviceSummary = devices.Count == 0
                ? "Windows reports no present devices with a problem code."
                : $"Windows reports {result.DeviceAttentionCount} device{(result.DeviceAttentionCount == 1 ? string.Empty : "s")} needing review and {result.DeviceObserveCount} to observe.";
        }

        result.BatteryStatusText = GetStateText(result.BatteryState);
        result.DeviceStatusText = GetStateText(result.DeviceState);

        // A NotApplicable battery leaves the overall state to the devices.
        result.OverallState = result.BatteryState == BatteryDeviceHealthState.NotApplicable
            ? result.DeviceState
            : Worst(new[] { result.BatteryState, result.DeviceState });
        // Example: battery Healthy and devices Unknown give Unknown overall, because Worst ranks
        // Unknown above Healthy. The default summary branch covers Unknown; NotApplicable cannot
        // reach it, since DeviceState is never NotApplicable.
        result.OverallStatusText = GetStateText(result.OverallState);
        result.OverallSummary = result.OverallState switch
        {
            BatteryDeviceHealthState.Attention => "Battery or device evidence needs review. Windows-reported states alone do not prove a hardware failure.",
            BatteryDeviceHealthState.Observe => "Battery or device evidence is worth observing; no Attention condition was found.",
            BatteryDeviceHealthState.Healthy => "No battery wear or present device problem was reported by Windows.",
            _ => "Some battery or device evidence could not be read, so this area is not inferred as healthy."
        };
    }

    /// <summary>
    /// Rates one battery from its design and full-charge capacity (mWh). A missing or zero value in
    /// either is Unknown.
    /// </summary>
    public static BatteryDeviceHealthState RateBatteryCapacity(long? designCapacity, long? fullChargeCapacity)
    {
        // The pattern "is not > 0" rejects null, zero and negative values, and that also guards
        // the division below.
        if (designCapacity is not > 0 || fullChargeCapacity is not > 0)
        {
            return BatteryDeviceHealthState.Unknown;
        }

        // Example: a 50,000 mWh design with a 42,000 full charge gives 84%, which is Healthy. A
        // 35,000 full charge gives 70%, which is Observe, and 25,000 gives 50%, which is
        // Attention. Exactly 80% or exactly 60% falls into the higher band.
        var percent = fullChargeCapacity.Value * 100.0 / designCapacity.Value;
        return percent >= HealthyCapacityPercent
            ? BatteryDeviceHealthState.Healthy
            : percent >= ObserveCapacityPercent
                ? BatteryDeviceHealthState.Observe
                : BatteryDeviceHealthState.Attention;
    }

    /// <summary>
    /// Returns null only when the Win32_Battery query throws. Zero battery rows give an empty list
    /// and skip the root\wmi queries entirely.
    /// </summary>
    private static List<BatteryHealthItem>? ReadBatteries(List<BatteryDeviceSourceStatus> sources)
    {
        List<ManagementBaseObject> batteries;
        try
        {
            batteries = SystemInformationService.Query("SELECT Name, DeviceID, Status, EstimatedChargeRemaining, DesignCapacity, FullChargeCapacity FROM Win32_Battery");
            sources.Add(new BatteryDeviceSourceStatus { SourceName = BatterySource, IsAvailable = true, StatusText = $"{batteries.Count} installed battery record{(batteries.Count == 1 ? string.Empty : "s")} returned." });
        }
        catch (Exception ex)
        {
            sources.Add(new BatteryDeviceSourceStatus { SourceName = BatterySource, IsAvailable = false, StatusText = ex.Message });
            return null;
        }

        if (batteries.Count == 0)
        {
            return new List<BatteryHealthItem>();
        }

        // root\wmi holds the capacities most laptops report; Win32_Battery's own capacity fields
        // are usually empty. The lists are matched by position.
        List<ManagementBaseObject> designs = new(), fulls = new(), cycles = new();
        // The cycle-count query runs after the capacity row is already marked available. If only
        // that query throws, the catch sees both capacity lists filled, adds no unavailable row,
        // and cycle counts stay empty. If either capacity list is empty when an exception is
        // caught, an unavailable row is added. This covers a fulls query that throws after designs
        // returned rows.
        try
        {
            designs = SystemInformationService.Query("SELECT DesignedCapacity FROM BatteryStaticData", @"root\wmi");
            fulls = SystemInformationService.Query("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", @"root\wmi");
            sources.Add(new BatteryDeviceSourceStatus { SourceName = BatteryCapacitySource, IsAvailable = true, StatusText = $"{Math.Min(designs.Count, fulls.Count)} capacity record{(Math.Min(designs.Count, fulls.Count) == 1 ? string.Empty : "s")} returned." });
            cycles = SystemInformationService.Query("SELECT CycleCount FROM BatteryCycleCount", @"root\wmi");
        }
        catch (Exception ex)
        {
            if (designs.Count == 0 || fulls.Count == 0)
            {
                sources.Add(new BatteryDeviceSourceStatus { SourceName = BatteryCapacitySource, IsAvailable = false, StatusText = ex.Message });
            }
        }

        var items = new List<BatteryHealthItem>();
        for (var index = 0; index < batteries.Count; index++)
        {
            var battery = batteries[index];
            // root\wmi values are used only when both capacity lists have a row at this index.
            // Otherwise the pack falls back to Win32_Battery's own fields. So with two batteries
            // but one root\wmi row, the second pack reads from Win32_Battery.
            var fromWmi = index < designs.Count && index < fulls.Count;
            long? design = fromWmi ? Long(designs[index], "DesignedCapacity") : Long(battery, "DesignCapacity");
            long? full = fromWmi ? Long(fulls[index], "FullChargedCapacity") : Long(battery, "FullChargeCapacity");
            var state = RateBatteryCapacity(design, full);
            var charge = Long(battery, "EstimatedChargeRemaining");
            var cycleCount = index < cycles.Count ? Long(cycles[index], "CycleCount") : null;

            items.Add(new BatteryHealthItem
            {
                Name = SystemInformationService.Str(battery, "Name", SystemInformationService.Str(battery, "DeviceID", "System battery")),
                State = state,
                CapacitySummary = state == BatteryDeviceHealthState.Unknown
                    ? "Design and full-charge capacity were not both reported."
                    : $"Full charge {full!.Value:N0} mWh of {design!.Value:N0} mWh design • {full.Value * 100.0 / design.Value:N0}% capacity",
                CapacitySource = state == BatteryDeviceHealthState.Unknown ? string.Empty : fromWmi ? BatteryCapacitySource : BatterySource,
                Status = SystemInformationService.Str(battery, "Status"),
                EstimatedChargePercent = charge is >= 0 and <= 100 ? (int)charge.Value : null,
                CycleCount = cycleCount is > 0 ? (int)cycleCount.Value : null
            });
        }

        return items;
    }

    /// <summary>
    /// Returns null and adds an unavailable row when the query or any step in the loop throws. The
    /// success row counts the items kept after classification, not the rows WMI returned.
    /// </summary>
    private static List<DeviceProblemItem>? ReadProblemDevices(List<BatteryDeviceSourceStatus> sources)
    {
        try
        {
            var devices = SystemInformationService.Query("SELECT Name, DeviceID, PNPClass, Manufacturer, Status, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            var items = new List<DeviceProblemItem>();
            foreach (var device in devices)
            {
                // A missing code becomes 0 before classification, and the long is cast to int
                // without a range check.
                var code = (int)(Long(device, "ConfigManagerErrorCode") ?? 0);
                // Driver & Update Health rates the same codes; one rule serves both.
                if (DriverAndUpdateHealthService.ClassifyProblem(code) is not { } problem)
                {
                    continue;
                }

                items.Add(new DeviceProblemItem
                {
                    Name = SystemInformationService.Str(device, "Name", SystemInformationService.Str(device, "DeviceID", "Unnamed device")),
                    State = problem.State == DriverUpdateHealthState.Observe ? BatteryDeviceHealthState.Observe : BatteryDeviceHealthState.Attention,
                    Summary = problem.Detail,
                    ConfigManagerErrorCode = code,
                    DeviceClass = SystemInformationService.Str(device, "PNPClass"),
                    Manufacturer = SystemInformationService.Str(device, "Manufacturer"),
                    Status = SystemInformationService.Str(device, "Status")
                });
            }

            sources.Add(new BatteryDeviceSourceStatus { SourceName = DeviceProblemSource, IsAvailable = true, StatusText = $"{items.Count} present device problem record{(items.Count == 1 ? string.Empty : "s")} returned." });
            return items;
        }
        catch (Exception ex)
        {
            sources.Add(new BatteryDeviceSourceStatus { SourceName = DeviceProblemSource, IsAvailable = false, StatusText = ex.Message });
            return null;
        }
    }

    /// <summary>
    /// Attention outranks Observe, then Unknown, then Healthy; NotApplicable counts as Healthy.
    /// </summary>
    private static BatteryDeviceHealthState Worst(IEnumerable<BatteryDeviceHealthState> states)
    {
        // The states are materialised once because the checks below enumerate them several times.
        var list = states.ToList();
        if (list.Contains(BatteryDeviceHealthState.Attention)) return BatteryDeviceHealthState.Attention;
        if (list.Contains(BatteryDeviceHealthState.Observe)) return BatteryDeviceHealthState.Observe;
        // Example: Healthy and Unknown give Unknown, while Unknown and Observe give Observe. A
        // list of only NotApplicable states reaches the final Healthy return.
        if (list.Count == 0 || list.Contains(BatteryDeviceHealthState.Unknown)) return BatteryDeviceHealthState.Unknown;
        return BatteryDeviceHealthState.Healthy;
    }

    /// <summary>
    /// Any state not listed, including Unknown, is shown as "Unknown".
    /// </summary>
    private static string GetStateText(BatteryDeviceHealthState state) => state switch
    {
        BatteryDeviceHealthState.NotApplicable => "Not applicable",
        BatteryDeviceHealthState.Healthy => "Healthy",
        BatteryDeviceHealthState.Observe => "Observe",
        BatteryDeviceHealthState.Attention => "Attention",
        _ => "Unknown"
    };

    /// <summary>
    /// Returns null when the property value is null or cannot be converted to a 64-bit integer.
    /// Only format, cast and overflow exceptions are caught; any other exception from reading the
    /// property reaches the caller.
    /// </summary>
    private static long? Long(ManagementBaseObject item, string property)
    {
        try
        {
            return item[property] is { } value ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : null;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }
}
