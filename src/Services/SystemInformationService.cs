using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Read-only inventory of Windows, hardware, memory, graphics, storage and active network
/// adapters, read from WMI/CIM, the registry and .NET. Nothing on the system is changed. A section
/// that cannot be read keeps its defaults and is named in CollectionNote.
/// </summary>
public sealed class SystemInformationService
{
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    public Task<SystemInformationResult> CollectAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Collect(progress, cancellationToken), cancellationToken);
    }

    public string BuildReport(SystemInformationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("GalnoNor Optimizer - System Information Report");
        builder.AppendLine($"Collected: {result.CollectedAt.ToLocalTime():F}");
        builder.AppendLine("Read-only inventory. No system settings were changed.");
        builder.AppendLine();

        AppendHeader(builder, "DEVICE");
        builder.AppendLine($"Computer name: {Text(result.ComputerName)}");
        builder.AppendLine($"Manufacturer / model: {Text(result.DeviceSummary)}");
        builder.AppendLine($"System type: {Text(result.SystemType)}");
        builder.AppendLine($"Baseboard: {Text((result.BaseboardManufacturer + " " + result.BaseboardProduct).Trim())}");
        builder.AppendLine($"BIOS: {result.BiosManufacturer} • {result.BiosVersion} • {result.BiosReleaseDate}");
        builder.AppendLine();

        AppendHeader(builder, "WINDOWS");
        builder.AppendLine($"Windows: {result.WindowsSummary}");
        builder.AppendLine($"Edition: {Text(result.OsEdition)}");
        builder.AppendLine($"Architecture: {Text(result.OsArchitecture)}");
        builder.AppendLine($"Approximate boot time: {result.ApproximateBootTime.ToLocalTime():g}");
        builder.AppendLine($"Uptime: {result.UptimeText}");
        builder.AppendLine();

        AppendHeader(builder, "PROCESSOR");
        builder.AppendLine($"{Text(result.ProcessorName)} • {result.ProcessorManufacturer}");
        builder.AppendLine(result.ProcessorSummary + (result.ProcessorMaxMhz > 0 ? $" • up to {result.ProcessorMaxMhz:N0} MHz" : string.Empty));
        builder.AppendLine();

        AppendHeader(builder, "MEMORY");
        builder.AppendLine(result.MemorySummary);
        builder.AppendLine(result.MemoryTopologySummary);
        if (result.MemoryArrayMaxCapacityBytes > 0)
        {
            builder.AppendLine($"Board-reported maximum: {SystemInformationFormatting.FormatBytes(result.MemoryArrayMaxCapacityBytes)}");
        }

        foreach (var module in result.MemoryModules)
        {
            builder.AppendLine($"  {module}");
        }

        builder.AppendLine();

        AppendHeader(builder, "GRAPHICS");
        if (result.GraphicsAdapters.Count == 0)
        {
            builder.AppendLine("No graphics adapters were reported.");
        }

        foreach (var adapter in result.GraphicsAdapters)
        {
            builder.AppendLine(adapter.ToString());
        }

        builder.AppendLine();

        AppendHeader(builder, "STORAGE");
        var drive = result.SystemDrive;
        builder.AppendLine($"System drive: {Text(drive.DriveName)} • {Text(drive.FileSystem)} • {drive.FreeText} free of {drive.TotalText} • {drive.StateText}");
        builder.AppendLine($"System disk: {result.SystemDiskMapping.MappingSummary}");
        if (result.PhysicalDrives.Count == 0)
        {
            builder.AppendLine("No Windows physical-drive health records were available.");
        }

        foreach (var physical in result.PhysicalDrives)
        {
            builder.AppendLine($"  {physical}");
        }

        if (!string.IsNullOrWhiteSpace(result.DriveHealthNote))
        {
            builder.AppendLine(result.DriveHealthNote);
        }

        builder.AppendLine();

        AppendHeader(builder, "NETWORK");
        if (result.NetworkAdapters.Count == 0)
        {
            builder.AppendLine("No active network adapters were reported.");
        }

        foreach (var adapter in result.NetworkAdapters)
        {
            builder.AppendLine(adapter.ToString());
        }

        if (!string.IsNullOrWhiteSpace(result.CollectionNote))
        {
            builder.AppendLine();
            AppendHeader(builder, "COLLECTION NOTES");
            builder.AppendLine(result.CollectionNote);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes the report to Documents\GalnoNor Reports (local app data when Documents cannot be
    /// resolved) and returns the file path.
    /// </summary>
    public async Task<string> SaveReportAsync(SystemInformationResult result, CancellationToken cancellationToken = default)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var folder = string.IsNullOrWhiteSpace(documents)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "Reports")
            : Path.Combine(documents, "GalnoNor Reports");
        Directory.CreateDirectory(folder);

        var path = Path.Combine(folder, $"GalnoNor-System-Information-{result.CollectedAt.ToLocalTime():yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, BuildReport(result), cancellationToken);
        return path;
    }

    private SystemInformationResult Collect(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var result = new SystemInformationResult
        {
            CollectedAt = DateTimeOffset.Now,
            ComputerName = Environment.MachineName
        };
        var failures = new List<string>();

        void Step(string message, string section, Action<SystemInformationResult> action)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(message);
            try
            {
                action(result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failures.Add($"{section}: {ex.Message}");
            }
        }

        Step("Reading Windows version...", "Windows", ReadWindows);
        Step("Reading device and firmware details...", "Device", ReadDevice);
        Step("Reading processor details...", "Processor", ReadProcessor);
        Step("Reading memory modules...", "Memory", ReadMemory);
        Step("Reading graphics adapters...", "Graphics", ReadGraphics);
        var storage = new StorageAnalyzerService();
        Step("Reading system drive capacity...", "System drive", item => item.SystemDrive = storage.GetSystemDriveSummary());
        Step("Reading Windows physical-drive health...", "Physical drives", item =>
            (item.PhysicalDrives, item.DriveHealthNote) = storage.GetPhysicalDriveHealthAsync(cancellationToken).GetAwaiter().GetResult());
        Step("Mapping the system volume to its physical disk...", "System disk mapping", ReadSystemDiskMapping);
        Step("Reading active network adapters...", "Network", ReadNetworkAdapters);

        cancellationToken.ThrowIfCancellationRequested();
        result.CollectionNote = failures.Count == 0
            ? string.Empty
            : "Some sections could not be read: " + string.Join("; ", failures);
        progress?.Report("System information ready.");
        return result;
    }

    private static void ReadWindows(SystemInformationResult result)
    {
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        result.Uptime = uptime;
        result.ApproximateBootTime = DateTimeOffset.Now - uptime;
        result.OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            if (key is not null)
            {
                result.OsProductName = key.GetValue("ProductName") as string ?? result.OsProductName;
                result.OsEdition = key.GetValue("EditionID") as string ?? string.Empty;
                result.OsDisplayVersion = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? string.Empty;
                var build = key.GetValue("CurrentBuildNumber") as string ?? key.GetValue("CurrentBuild") as string ?? string.Empty;
                result.OsBuild = key.GetValue("UBR") is int ubr && !string.IsNullOrWhiteSpace(build) ? $"{build}.{ubr}" : build;
            }
        }

        // The WMI caption names Windows 11 correctly, while the registry ProductName still says
        // "Windows 10" on Windows 11.
        foreach (var os in Query("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem"))
        {
            var caption = Str(os, "Caption");
            if (!string.IsNullOrWhiteSpace(caption))
            {
                result.OsProductName = caption.Replace("Microsoft ", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            }

            var architecture = Str(os, "OSArchitecture");
            if (!string.IsNullOrWhiteSpace(architecture))
            {
                result.OsArchitecture = architecture;
            }
        }
    }

    private static void ReadDevice(SystemInformationResult result)
    {
        foreach (var system in Query("SELECT Name, Manufacturer, Model, SystemType, TotalPhysicalMemory FROM Win32_ComputerSystem"))
        {
            result.ComputerName = Str(system, "Name", result.ComputerName);
            result.Manufacturer = Str(system, "Manufacturer", "Unknown");
            result.Model = Str(system, "Model", "Unknown");
            result.SystemType = Str(system, "SystemType", "Unknown");
            result.TotalMemoryBytes = ULong(system, "TotalPhysicalMemory");
        }

        foreach (var bios in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            result.BiosManufacturer = Str(bios, "Manufacturer", "Unknown");
            result.BiosVersion = Str(bios, "SMBIOSBIOSVersion", "Unknown");
            var released = Str(bios, "ReleaseDate");
            result.BiosReleaseDate = string.IsNullOrWhiteSpace(released)
                ? "Unknown"
                : ManagementDateTimeConverter.ToDateTime(released).ToString("d", CultureInfo.CurrentCulture);
        }

        foreach (var board in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            result.BaseboardManufacturer = Str(board, "Manufacturer", "Unknown");
            result.BaseboardProduct = Str(board, "Product", "Unknown");
        }
    }

    private static void ReadProcessor(SystemInformationResult result)
    {
        var processors = Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
        if (processors.Count == 0)
        {
            result.LogicalProcessors = Environment.ProcessorCount;
            return;
        }

        // Multi-socket systems add their cores; the first socket names the processor.
        result.ProcessorName = Str(processors[0], "Name", "Unknown");
        result.ProcessorManufacturer = Str(processors[0], "Manufacturer", "Unknown");
        result.ProcessorCores = processors.Sum(item => (int)ULong(item, "NumberOfCores"));
        result.LogicalProcessors = processors.Sum(item => (int)ULong(item, "NumberOfLogicalProcessors"));
        result.ProcessorMaxMhz = processors.Max(item => (int)ULong(item, "MaxClockSpeed"));
        if (result.LogicalProcessors <= 0)
        {
            result.LogicalProcessors = Environment.ProcessorCount;
        }
    }

    private static void ReadMemory(SystemInformationResult result)
    {
        foreach (var module in Query("SELECT Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor, DeviceLocator, BankLabel FROM Win32_PhysicalMemory"))
        {
            result.MemoryModules.Add(new MemoryModuleInfo
            {
                Manufacturer = Str(module, "Manufacturer", "Unknown"),
                PartNumber = Str(module, "PartNumber", "Unknown"),
                CapacityBytes = ULong(module, "Capacity"),
                SpeedMhz = (int)ULong(module, "Speed"),
                ConfiguredSpeedMhz = (int)ULong(module, "ConfiguredClockSpeed"),
                SmbiosMemoryType = (int)ULong(module, "SMBIOSMemoryType"),
                FormFactorCode = (int)ULong(module, "FormFactor"),
                DeviceLocator = Str(module, "DeviceLocator"),
                BankLabel = Str(module, "BankLabel")
            });
        }

        // Use 3 is system memory; arrays for video or flash memory are not counted as slots.
        foreach (var array in Query("SELECT Use, MemoryDevices, MaxCapacity, MaxCapacityEx FROM Win32_PhysicalMemoryArray"))
        {
            if (ULong(array, "Use") != 3)
            {
                continue;
            }

            result.MemorySlotCount += (int)ULong(array, "MemoryDevices");
            var maxKilobytes = ULong(array, "MaxCapacityEx");
            if (maxKilobytes == 0)
            {
                maxKilobytes = ULong(array, "MaxCapacity");
            }

            result.MemoryArrayMaxCapacityBytes += maxKilobytes * 1024UL;
        }

        if (result.TotalMemoryBytes == 0)
        {
            result.TotalMemoryBytes = (ulong)result.MemoryModules.Sum(item => (decimal)item.CapacityBytes);
        }
    }

    private static void ReadGraphics(SystemInformationResult result)
    {
        foreach (var adapter in Query("SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController"))
        {
            result.GraphicsAdapters.Add(new GraphicsAdapterInfo
            {
                Name = Str(adapter, "Name", "Unknown"),
                DriverVersion = Str(adapter, "DriverVersion", "Unknown"),
                AdapterRamBytes = ULong(adapter, "AdapterRAM")
            });
        }
    }

    private static void ReadSystemDiskMapping(SystemInformationResult result)
    {
        var letter = result.SystemDrive.DriveName.TrimEnd(':', '\\');
        if (letter.Length != 1)
        {
            return;
        }

        // DriveLetter is a CIM char16, so the partitions are matched here rather than in the query.
        var partition = Query("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", StorageNamespace)
            .FirstOrDefault(item => char.ToUpperInvariant(item["DriveLetter"] switch
            {
                char value => value,
                ushort value => (char)value,
                string { Length: 1 } value => value[0],
                _ => '\0'
            }) == char.ToUpperInvariant(letter[0]));
        if (partition is null)
        {
            return;
        }

        var diskNumber = (int)ULong(partition, "DiskNumber");
        var disk = Query($"SELECT FriendlyName, BusType, PartitionStyle, Size, IsBoot, IsSystem FROM MSFT_Disk WHERE Number = {diskNumber}", StorageNamespace).FirstOrDefault();
        if (disk is null)
        {
            return;
        }

        var physical = Query($"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'", StorageNamespace).FirstOrDefault();
        result.SystemDiskMapping = new SystemDiskMappingInfo
        {
            IsMapped = true,
            DriveLetter = letter + ":",
            DiskNumber = diskNumber,
            FriendlyName = Str(disk, "FriendlyName", "Unknown"),
            BusType = BusTypeText(ULong(disk, "BusType")),
            MediaType = physical is null ? "Unknown" : MediaTypeText(ULong(physical, "MediaType")),
            PartitionStyle = ULong(disk, "PartitionStyle") switch { 1 => "MBR", 2 => "GPT", _ => "Unknown" },
            SizeBytes = ULong(disk, "Size"),
            IsBoot = disk["IsBoot"] is true,
            IsSystem = disk["IsSystem"] is true
        };
    }

    private static void ReadNetworkAdapters(SystemInformationResult result)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            var mac = adapter.GetPhysicalAddress().GetAddressBytes();
            result.NetworkAdapters.Add(new NetworkAdapterInfo
            {
                Name = adapter.Name,
                Description = adapter.Description,
                MacAddress = mac.Length == 0 ? string.Empty : string.Join(":", mac.Select(value => value.ToString("X2"))),
                LinkSpeedBitsPerSecond = adapter.Speed > 0 ? (ulong)adapter.Speed : 0
            });
        }
    }

    private static void AppendHeader(StringBuilder builder, string title)
    {
        builder.AppendLine(title);
        builder.AppendLine(new string('-', title.Length));
    }

    private static string Text(string value) => string.IsNullOrWhiteSpace(value) ? "Not reported" : value.Trim();

    internal static List<ManagementBaseObject> Query(string query, string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var collection = searcher.Get();
        return collection.Cast<ManagementBaseObject>().ToList();
    }

    internal static string Str(ManagementBaseObject item, string property, string fallback = "")
    {
        var value = item[property]?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static ulong ULong(ManagementBaseObject item, string property)
    {
        try
        {
            return item[property] is { } value ? Convert.ToUInt64(value, CultureInfo.InvariantCulture) : 0;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    private static string MediaTypeText(ulong code) => code switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ => "Unspecified"
    };

    private static string BusTypeText(ulong code) => code switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        15 => "File Backed Virtual",
        16 => "Storage Spaces",
        17 => "NVMe",
        _ => "Unknown"
    };
}
