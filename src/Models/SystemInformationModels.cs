/*
 * Inventory data objects and their display strings. SystemInformationResult holds collected values
 * with "Unknown" or empty defaults, and its summary properties, like those on the module, disk,
 * graphics and network types, turn raw numbers and codes into text on each read. Byte sizes and
 * uptime go through the shared static formatter, so every type renders them the same way. Nothing
 * here collects data; these types only format what callers set.
 */
using System.Linq;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Local hardware, Windows, storage, network, and GPU inventory.
/// </summary>
public sealed class SystemInformationResult
{
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;
    public string ComputerName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = "Unknown";
    public string Model { get; set; } = "Unknown";
    public string SystemType { get; set; } = "Unknown";
    public string OsProductName { get; set; } = "Windows";
    public string OsEdition { get; set; } = string.Empty;
    public string OsDisplayVersion { get; set; } = string.Empty;
    public string OsBuild { get; set; } = string.Empty;
    public string OsArchitecture { get; set; } = string.Empty;
    public DateTimeOffset ApproximateBootTime { get; set; }
    public TimeSpan Uptime { get; set; }
    public string ProcessorName { get; set; } = "Unknown";
    public string ProcessorManufacturer { get; set; } = "Unknown";
    public int ProcessorCores { get; set; }
    public int LogicalProcessors { get; set; }
    public int ProcessorMaxMhz { get; set; }
    public ulong TotalMemoryBytes { get; set; }
    public int MemorySlotCount { get; set; }
    public ulong MemoryArrayMaxCapacityBytes { get; set; }
    public List<MemoryModuleInfo> MemoryModules { get; set; } = new();
    public SystemDiskMappingInfo SystemDiskMapping { get; set; } = new();
    public string BiosManufacturer { get; set; } = "Unknown";
    public string BiosVersion { get; set; } = "Unknown";
    public string BiosReleaseDate { get; set; } = "Unknown";
    public string BaseboardManufacturer { get; set; } = "Unknown";
    public string BaseboardProduct { get; set; } = "Unknown";
    public List<GraphicsAdapterInfo> GraphicsAdapters { get; set; } = new();
    public StorageDriveSummary SystemDrive { get; set; } = new();
    public List<PhysicalDriveHealthResult> PhysicalDrives { get; set; } = new();
    public string DriveHealthNote { get; set; } = string.Empty;
    public List<NetworkAdapterInfo> NetworkAdapters { get; set; } = new();
    public string CollectionNote { get; set; } = string.Empty;

    /// <summary>
    /// Trim removes the joining space when either part is empty, so an empty Model yields the
    /// manufacturer alone.
    /// </summary>
    public string DeviceSummary => $"{Manufacturer} {Model}".Trim();

    public string WindowsSummary
    {
        get
        {
            // Falls back to the bare build when no display version is set; display version X with
            // build 123 gives "X • Build 123".
            var version = string.IsNullOrWhiteSpace(OsDisplayVersion) ? OsBuild : $"{OsDisplayVersion} • Build {OsBuild}";
            // When both the display version and the build are empty, only the product name is
            // returned.
            return string.IsNullOrWhiteSpace(version) ? OsProductName : $"{OsProductName} • {version}";
        }
    }

    /// <summary>
    /// A core count of zero is treated as not collected, so only the logical count is shown.
    /// </summary>
    public string ProcessorSummary =>
        ProcessorCores > 0 ? $"{ProcessorCores} cores • {LogicalProcessors} logical" : $"{LogicalProcessors} logical processors";

    public string MemorySummary => SystemInformationFormatting.FormatBytes(TotalMemoryBytes) + " installed";
    public string MemoryTopologySummary
    {
        get
        {
            // Picks the first module whose type text is not "Unknown", which includes unnamed
            // codes shown as "SMBIOS type N". With no modules, or with only unknown types, the
            // result is "Unknown type".
            var memoryType = MemoryModules.Select(module => module.MemoryTypeText).FirstOrDefault(value => !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase)) ?? "Unknown type";
            // When the slot count is known, 2 modules and 4 slots give "2 of 4 slots populated".
            // Otherwise the text uses singular or plural module wording, such as "1 module
            // detected".
            var capacity = MemorySlotCount > 0
                ? $"{MemoryModules.Count} of {MemorySlotCount} slots populated"
                : $"{MemoryModules.Count} module{(MemoryModules.Count == 1 ? "" : "s")} detected";
            return $"{memoryType} • {capacity}";
        }
    }
    public string UptimeText => SystemInformationFormatting.FormatUptime(Uptime);
    /// <summary>
    /// A drive is counted when its health text is not "Healthy" (ignoring case) or its operational
    /// status does not contain "OK" anywhere. A drive that fails both tests is still counted once.
    /// </summary>
    public int DriveHealthAttentionCount => PhysicalDrives.Count(drive => !drive.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) || !drive.OperationalStatus.Contains("OK", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Best-effort physical memory module metadata from WMI.
/// </summary>
public sealed class MemoryModuleInfo
{
    public string Manufacturer { get; set; } = "Unknown";
    public string PartNumber { get; set; } = "Unknown";
    public ulong CapacityBytes { get; set; }
    public int SpeedMhz { get; set; }
    public int ConfiguredSpeedMhz { get; set; }
    public int SmbiosMemoryType { get; set; }
    public int FormFactorCode { get; set; }
    public string DeviceLocator { get; set; } = string.Empty;
    public string BankLabel { get; set; } = string.Empty;

    public string CapacityText => SystemInformationFormatting.FormatBytes(CapacityBytes);
    /// <summary>
    /// Configured speed takes precedence over rated speed, and zero in both gives "Unknown". N0
    /// adds a group separator, so 4800 gives "4,800 MT/s" under en-US formatting.
    /// </summary>
    public string SpeedText => ConfiguredSpeedMhz > 0 ? $"{ConfiguredSpeedMhz:N0} MT/s" : SpeedMhz > 0 ? $"{SpeedMhz:N0} MT/s" : "Unknown";
    /// <summary>
    /// Only the listed SMBIOS codes get a name. Any other positive code is shown as a number, and
    /// zero or a negative code gives "Unknown".
    /// </summary>
    public string MemoryTypeText => SmbiosMemoryType switch { 20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", > 0 => $"SMBIOS type {SmbiosMemoryType}", _ => "Unknown" };
    /// <summary>
    /// Same scheme as the memory type: three codes are named, other positive codes are shown as
    /// numbers, and non-positive codes give "Unknown".
    /// </summary>
    public string FormFactorText => FormFactorCode switch { 8 => "DIMM", 12 => "SODIMM", 23 => "LGA", > 0 => $"Form factor {FormFactorCode}", _ => "Unknown" };
    public string LocationText
    {
        get
        {
            // Both parts are trimmed, and blank values collapse to empty, before they are
            // compared.
            var locator = string.IsNullOrWhiteSpace(DeviceLocator) ? string.Empty : DeviceLocator.Trim();
            var bank = string.IsNullOrWhiteSpace(BankLabel) ? string.Empty : BankLabel.Trim();
            // Both parts are shown only when both are present and differ ignoring case, so a bank
            // label that repeats the locator is not printed twice.
            if (!string.IsNullOrWhiteSpace(locator) && !string.IsNullOrWhiteSpace(bank) && !locator.Equals(bank, StringComparison.OrdinalIgnoreCase))
            {
                return $"{locator} • {bank}";
            }

            // Otherwise the locator is preferred, then the bank label, then "Unknown slot".
            return string.IsNullOrWhiteSpace(locator) ? string.IsNullOrWhiteSpace(bank) ? "Unknown slot" : bank : locator;
        }
    }

    public string ModuleSummary => $"{CapacityText} • {MemoryTypeText} • {SpeedText} • {FormFactorText} • {LocationText}";

    /// <summary>
    /// No item template is used for the list, so ToString is the displayed text: the module
    /// summary, then manufacturer and part number.
    /// </summary>
    public override string ToString() => $"{ModuleSummary} • {Manufacturer} {PartNumber}".TrimEnd();
}

/// <summary>
/// Best-effort mapping from the Windows system volume to its physical disk.
/// </summary>
public sealed class SystemDiskMappingInfo
{
    public bool IsMapped { get; set; }
    public string DriveLetter { get; set; } = string.Empty;
    /// <summary>
    /// -1 means no disk number. MappingSummary prints the number only when IsMapped is true.
    /// </summary>
    public int DiskNumber { get; set; } = -1;
    public string FriendlyName { get; set; } = "Unknown";
    public string BusType { get; set; } = "Unknown";
    public string MediaType { get; set; } = "Unknown";
    public string PartitionStyle { get; set; } = "Unknown";
    public ulong SizeBytes { get; set; }
    public bool IsBoot { get; set; }
    public bool IsSystem { get; set; }
    /// <summary>
    /// A zero size shows "Unknown" rather than "0 B".
    /// </summary>
    public string SizeText => SizeBytes > 0 ? SystemInformationFormatting.FormatBytes(SizeBytes) : "Unknown";
    public string MappingSummary => IsMapped
        ? $"{DriveLetter} → Disk {DiskNumber} • {FriendlyName} • {BusType} • {MediaType} • {SizeText}"
        : "System volume could not be mapped to a physical disk.";
}

/// <summary>
/// Video adapter metadata. AdapterRam may reflect legacy 32-bit WMI limits.
/// </summary>
public sealed class GraphicsAdapterInfo
{
    public string Name { get; set; } = "Unknown";
    public string DriverVersion { get; set; } = "Unknown";
    public ulong AdapterRamBytes { get; set; }

    /// <summary>
    /// A zero value shows "Not reported", and AdapterSummary below then leaves the memory part out.
    /// </summary>
    public string MemoryText => AdapterRamBytes > 0 ? SystemInformationFormatting.FormatBytes(AdapterRamBytes) : "Not reported";
    public string AdapterSummary => AdapterRamBytes > 0
        ? $"Windows-reported VRAM {MemoryText} • Driver {DriverVersion}"
        : $"Driver {DriverVersion}";

    /// <summary>
    /// No item template is used for the list, so ToString is the displayed text.
    /// </summary>
    public override string ToString() => $"{Name} • {AdapterSummary}";
}

/// <summary>
/// An active network adapter as reported by Windows. No item template is used for the list, so
/// ToString is the displayed text.
/// </summary>
public sealed class NetworkAdapterInfo
{
    public string Name { get; set; } = "Unknown";
    public string Description { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    /// <summary>
    /// Zero means the link speed was not reported.
    /// </summary>
    public ulong LinkSpeedBitsPerSecond { get; set; }

    /// <summary>
    /// Arms are tried in order: zero, then one gigabit or more, then megabits. 2,500,000,000 gives
    /// "2.5 Gbps", 100,000 gives "0.1 Mbps", and 500 rounds to "0 Mbps".
    /// </summary>
    public string LinkSpeedText => LinkSpeedBitsPerSecond switch
    {
        0 => "Speed not reported",
        >= 1_000_000_000 => $"{LinkSpeedBitsPerSecond / 1_000_000_000.0:0.#} Gbps",
        _ => $"{LinkSpeedBitsPerSecond / 1_000_000.0:0.#} Mbps"
    };

    /// <summary>
    /// Name, then description when it differs, MAC address when known, and link speed.
    /// </summary>
    public override string ToString()
    {
        // Name falls back to "Unknown" and is trimmed, and parts[0] is then the reference value
        // for the duplicate check below.
        var parts = new List<string> { string.IsNullOrWhiteSpace(Name) ? "Unknown" : Name.Trim() };
        // Description is skipped when it matches the name ignoring case, so an adapter whose name
        // and description match is listed once.
        if (!string.IsNullOrWhiteSpace(Description) && !Description.Trim().Equals(parts[0], StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(Description.Trim());
        }

        if (!string.IsNullOrWhiteSpace(MacAddress))
        {
            parts.Add(MacAddress.Trim());
        }

        // The link speed is always last, even when it reads "Speed not reported".
        parts.Add(LinkSpeedText);
        return string.Join(" • ", parts);
    }
}

public static class SystemInformationFormatting
{
    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the TB suffix is reached, so anything
    /// larger stays in TB. For example, 17,179,869,184 bytes take three steps to 16 and print "16.0
    /// GB", and 1,500 bytes print "1 KB".
    /// </summary>
    public static string FormatBytes(ulong bytes)
    {
        double value = bytes;
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var index = 0;

        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Index 3 and above (GB and TB) get one decimal place, while B, KB and MB are rounded to
        // whole numbers.
        return index >= 3 ? $"{value:N1} {suffixes[index]}" : $"{value:N0} {suffixes[index]}";
    }

    /// <summary>
    /// Uses 1000-based thresholds, unlike FormatBytes, and only Gbps keeps a decimal: 1,500,000,000
    /// gives "1.5 Gbps" and 1,400,000 gives "1 Mbps". Zero and negative values fall through to the
    /// bps branch.
    /// </summary>
    public static string FormatBitRate(long bitsPerSecond)
    {
        if (bitsPerSecond >= 1_000_000_000L) return $"{bitsPerSecond / 1_000_000_000d:N1} Gbps";
        if (bitsPerSecond >= 1_000_000L) return $"{bitsPerSecond / 1_000_000d:N0} Mbps";
        if (bitsPerSecond >= 1_000L) return $"{bitsPerSecond / 1_000d:N0} Kbps";
        return $"{bitsPerSecond:N0} bps";
    }

    /// <summary>
    /// The leading unit is truncated from TotalDays or TotalHours, and the smaller units come from
    /// the Hours and Minutes components. So 1.5 days gives "1d 12h 0m", 90 minutes gives "1h 30m",
    /// and anything under an hour shows minutes only, with seconds dropped.
    /// </summary>
    public static string FormatUptime(TimeSpan uptime)
    {
        if (uptime.TotalDays >= 1) return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
        if (uptime.TotalHours >= 1) return $"{(int)uptime.TotalHours}h {uptime.Minutes}m";
        return $"{uptime.Minutes}m";
    }
}
