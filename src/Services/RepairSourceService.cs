using System.Diagnostics;
using System.IO;
using System.Text;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Read-only preflight for Windows repair: servicing working space on the system drive, Microsoft
/// connectivity, the servicing services, and any update-source or servicing policy. Nothing here
/// changes a setting.
/// </summary>
public sealed class RepairSourceService
{
    private const string WindowsUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string ServicingPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Servicing";

    public RepairDiskSpaceStatus CheckRepairDiskSpace()
    {
        // The drive is the one holding the Windows folder. C:\ is used only when no root can be
        // taken from that path.
        var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (string.IsNullOrWhiteSpace(root))
        {
            root = "C:\\";
        }

        try
        {
            var drive = new DriveInfo(root);
            return BuildDiskSpaceStatus(drive.Name, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new RepairDiskSpaceStatus
            {
                DriveName = root,
                Summary = $"Free space on {root} could not be read ({ex.Message}). GalnoNor will not start a repair without it."
            };
        }
    }

    /// <summary>
    /// Below 10 GiB the repair is blocked; below 20 GiB it may run with a warning.
    /// </summary>
    public static RepairDiskSpaceStatus BuildDiskSpaceStatus(string driveName, long freeBytes, long totalBytes)
    {
        // Negative inputs are clamped to zero before the thresholds are checked.
        var status = new RepairDiskSpaceStatus
        {
            CheckedAt = DateTimeOffset.Now,
            DriveName = driveName,
            FreeBytes = Math.Max(0, freeBytes),
            TotalBytes = Math.Max(0, totalBytes)
        };

        var free = FormatGigabytes(status.FreeBytes);
        // The minimum check comes first, so a drive below both thresholds gets only the blocking
        // message. For example, 12 GiB free gets the warning text and 25 GiB the plain one.
        status.Summary = !status.HasMinimumSpace
            ? $"{driveName} has {free} free. Windows repair needs at least {FormatGigabytes(RepairDiskSpaceStatus.MinimumFreeBytes)} free before DISM RestoreHealth can run."
            : !status.HasRecommendedSpace
                ? $"{driveName} has {free} free. Repair can run, but {FormatGigabytes(RepairDiskSpaceStatus.RecommendedFreeBytes)} or more is recommended."
                : $"{driveName} has {free} free of {FormatGigabytes(status.TotalBytes)}, enough working space for Windows repair.";
        return status;
    }

    public async Task<RepairSourcePreflightResult> CheckMicrosoftOnlineRepairSourceAsync(CancellationToken cancellationToken = default)
    {
        var result = new RepairSourcePreflightResult { CheckedAt = DateTimeOffset.Now, DiskSpace = CheckRepairDiskSpace() };

        // Both checks always run. Connectivity counts as available only when DNS resolved and the
        // probe succeeded.
        var dns = await NetworkRepairService.ResolveDnsAsync(cancellationToken);
        var probe = await NetworkRepairService.ProbeMicrosoftConnectivityAsync(cancellationToken);
        result.MicrosoftConnectivityAvailable = dns.Resolved && probe.Ok;
        result.ConnectivitySummary = dns.Detail + Environment.NewLine + probe.Detail;

        (result.WindowsUpdateServiceDetected, result.WindowsUpdateServiceStatus) = await ReadServiceAsync("wuauserv", cancellationToken);
        (result.BitsServiceDetected, result.BitsServiceStatus) = await ReadServiceAsync("BITS", cancellationToken);
        (result.TrustedInstallerServiceDetected, result.TrustedInstallerServiceStatus) = await ReadServiceAsync("TrustedInstaller", cancellationToken);

        ReadPolicies(result);

        var details = new StringBuilder();
        details.AppendLine(result.ConnectivitySummary);
        details.AppendLine($"Windows Update service: {result.WindowsUpdateServiceStatus}");
        details.AppendLine($"Background Intelligent Transfer Service: {result.BitsServiceStatus}");
        details.AppendLine($"Windows Modules Installer: {result.TrustedInstallerServiceStatus}");
        details.AppendLine($"Policy: {result.PolicySummary}");
        details.AppendLine($"Working space: {result.DiskSpace.Summary}");
        result.Details = details.ToString().TrimEnd();
        return result;
    }

    /// <summary>
    /// Reads "STATE : 4 RUNNING" from sc.exe query output; the number is not localised.
    /// </summary>
    public static string ParseServiceState(string scQueryOutput)
    {
        // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes. Only the
        // first STATE line is used.
        foreach (var line in (scQueryOutput ?? string.Empty).Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0 || !line[..colon].Trim().Equals("STATE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first token after the colon is read: "4  RUNNING" gives "4", which maps to
            // Running. Any code outside 1 to 7 reads as Unknown.
            var value = line[(colon + 1)..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return value switch
            {
                "1" => "Stopped",
                "2" => "Starting",
                "3" => "Stopping",
                "4" => "Running",
                "5" => "Resuming",
                "6" => "Pausing",
                "7" => "Paused",
                _ => "Unknown"
            };
        }

        return "Unknown";
    }

    /// <summary>
    /// A service is detected when its registry key exists; its state comes from sc.exe and a
    /// disabled start type is added to the text.
    /// </summary>
    private static async Task<(bool Detected, string Status)> ReadServiceAsync(string serviceName, CancellationToken cancellationToken)
    {
        int? startType;
        try
        {
            // If the registry cannot be read, the service is reported as not detected and sc.exe
            // is never started.
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            if (key is null)
            {
                return (false, "Not installed");
            }

            // Start is read only as a DWORD (int). Any other value type gives null, so no start
            // type is added.
            startType = key.GetValue("Start") as int?;
        }
        catch
        {
            return (false, "Unknown");
        }

        var state = "Unknown";
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                Arguments = "query " + serviceName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(startInfo);
            if (process is not null)
            {
                // Output is read to the end before waiting for exit, so a full output pipe cannot
                // stall the child process.
                var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
                // Cancellation is not caught here, so an OperationCanceledException reaches the
                // caller.
                await process.WaitForExitAsync(cancellationToken);
                state = ParseServiceState(output);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The state stays Unknown.
        }

        var start = startType switch
        {
            2 => "automatic start",
            3 => "manual start",
            4 => "disabled",
            _ => null
        };
        // For example, "Running (manual start)". An unrecognised start type leaves the state
        // alone.
        return (true, start is null ? state : $"{state} ({start})");
    }

    /// <summary>
    /// A WSUS server with UseWUServer=1 is a managed update source. Any value under the servicing
    /// policy key (alternate source path, RepairContentServerSource, UseWindowsUpdate) is a
    /// servicing policy.
    /// </summary>
    private static void ReadPolicies(RepairSourcePreflightResult result)
    {
        var parts = new List<string>();
        try
        {
            using var updatePolicy = Registry.LocalMachine.OpenSubKey(WindowsUpdatePolicyKey);
            using var auPolicy = Registry.LocalMachine.OpenSubKey(WindowsUpdatePolicyKey + @"\AU");
            var server = updatePolicy?.GetValue("WUServer") as string;
            // A server name alone is not enough. UseWUServer under AU must also be the DWORD 1.
            var useServer = auPolicy?.GetValue("UseWUServer") as int? == 1;
            if (useServer && !string.IsNullOrWhiteSpace(server))
            {
                result.ManagedUpdateSourceDetected = true;
                parts.Add($"Managed Windows Update source: {server}.");
            }

            using var servicing = Registry.LocalMachine.OpenSubKey(ServicingPolicyKey);
            // The empty name is the key's default value and is excluded.
            var names = servicing?.GetValueNames().Where(name => !string.IsNullOrEmpty(name)).ToList() ?? new List<string>();
            if (names.Count > 0)
            {
                result.ServicingPolicyDetected = true;
                parts.Add("Servicing policy values: " + string.Join(", ", names.Select(name => $"{name}={servicing!.GetValue(name)}")) + ".");
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            parts.Add("Policy keys could not be read: " + ex.Message);
        }

        // PolicySummary is only overwritten when something was found or a read failed. Otherwise
        // it keeps its model default.
        if (parts.Count > 0)
        {
            result.PolicySummary = string.Join(" ", parts);
        }
    }

    /// <summary>
    /// Bytes are divided by 1024 three times but labelled GB. 10737418240 bytes shows as "10.0 GB",
    /// with the separators of the current culture.
    /// </summary>
    private static string FormatGigabytes(long bytes) => $"{bytes / 1024d / 1024d / 1024d:N1} GB";
}
