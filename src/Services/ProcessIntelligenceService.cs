using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Describes one running process from what Windows exposes about it: executable path, version
/// metadata, Authenticode signer, install location and any matching startup entry. Informational
/// only; it is not a safety verdict and nothing is changed.
/// </summary>
public sealed class ProcessIntelligenceService
{
    /// <summary>
    /// Both keys are opened under the same hive, so an approval record is matched to its own
    /// scope's Run entry.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    public Task<ProcessIntelligenceResult> AnalyzeAsync(int processId, string processName)
    {
        // Runs off the calling thread; module, version, signature and registry reads all touch the
        // disk or the registry.
        return Task.Run(() => Analyze(processId, processName));
    }

    private static ProcessIntelligenceResult Analyze(int processId, string processName)
    {
        var result = new ProcessIntelligenceResult { ProcessId = processId, ProcessName = processName };

        try
        {
            using var process = Process.GetProcessById(processId);
            // A PID can be reused, so the name must match. Otherwise the PID belongs to some other
            // process and its path is not read.
            result.ProcessAvailable = string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
            if (result.ProcessAvailable)
            {
                result.ExecutablePath = process.MainModule?.FileName ?? string.Empty;
            }
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that PID.
            result.Limitations.Add("the process has exited");
        }
        catch (Exception error)
        {
            // Any other failure, such as access denied on MainModule, is treated as a process that
            // exists but whose path cannot be read.
            result.ProcessAvailable = true;
            result.Limitations.Add($"executable path not readable ({error.Message})");
        }

        // Version, signature and startup lookups all key off the path, so they are skipped when it
        // is empty.
        if (!string.IsNullOrWhiteSpace(result.ExecutablePath))
        {
            result.FileName = Path.GetFileName(result.ExecutablePath);
            try
            {
                var version = FileVersionInfo.GetVersionInfo(result.ExecutablePath);
                result.CompanyName = version.CompanyName?.Trim() ?? string.Empty;
                result.ProductName = version.ProductName?.Trim() ?? string.Empty;
                result.FileDescription = version.FileDescription?.Trim() ?? string.Empty;
                result.FileVersion = version.FileVersion?.Trim() ?? string.Empty;
            }
            catch (Exception error)
            {
                result.Limitations.Add($"version metadata not readable ({error.Message})");
            }

            ReadSignature(result);
            ReadStartupMatch(result);
        }

        result.LocationKind = ClassifyLocation(result.ExecutablePath);
        result.LocationText = result.LocationKind switch
        {
            ProcessLocationKind.WindowsDirectory => "Windows directory",
            ProcessLocationKind.ProgramFiles => "Program Files",
            ProcessLocationKind.AppData => "User AppData",
            ProcessLocationKind.TemporaryDirectory => "Temporary folder",
            ProcessLocationKind.UserProfile => "User profile",
            ProcessLocationKind.Other => "Other location",
            _ => "Unknown location"
        };
        // Classify reads LocationKind, so the location must be set first.
        result.Classification = Classify(result);
        result.ClassificationText = result.Classification switch
        {
            ProcessClassificationKind.GalnoNor => "GalnoNor",
            ProcessClassificationKind.WindowsSystem => "Windows system component",
            ProcessClassificationKind.MicrosoftApplication => "Microsoft application",
            ProcessClassificationKind.ThirdPartyApplication => "Third-party application",
            ProcessClassificationKind.ApplicationPublisherUnknown => "Application • publisher unknown",
            _ => "Unknown"
        };

        // BuildGuidance reads ClassificationText and LocationText, so both must be filled in
        // first.
        BuildGuidance(result);
        return result;
    }

    internal static ProcessLocationKind ClassifyLocation(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return ProcessLocationKind.Unknown;
        }

        // The separator is appended so that a folder such as C:\Windows does not match
        // C:\WindowsApps\x.exe. An empty folder, which GetFolderPath returns for an undefined
        // folder, never matches.
        static bool Under(string path, string? folder) =>
            !string.IsNullOrWhiteSpace(folder) &&
            path.StartsWith(folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        // The checks run from the most specific folder to the broadest. Temp comes before AppData,
        // and AppData before the user profile, because each can sit inside the next.
        if (Under(path, Path.GetTempPath().TrimEnd('\\', '/')))
        {
            return ProcessLocationKind.TemporaryDirectory;
        }

        if (Under(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
        {
            return ProcessLocationKind.WindowsDirectory;
        }

        if (Under(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) ||
            Under(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)))
        {
            return ProcessLocationKind.ProgramFiles;
        }

        if (Under(path, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ||
            Under(path, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
        {
            return ProcessLocationKind.AppData;
        }

        return Under(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            ? ProcessLocationKind.UserProfile
            : ProcessLocationKind.Other;
    }

    internal static ProcessClassificationKind Classify(ProcessIntelligenceResult result)
    {
        var ownPath = Environment.ProcessPath;
        // This check comes first so that GalnoNor's own executable is never labelled as a Windows
        // or Microsoft component.
        if ((!string.IsNullOrWhiteSpace(ownPath) && string.Equals(ownPath, result.ExecutablePath, StringComparison.OrdinalIgnoreCase)) ||
            result.ProductName.Contains("GalnoNor", StringComparison.OrdinalIgnoreCase) ||
            result.CompanyName.Contains("GalnoNor", StringComparison.OrdinalIgnoreCase))
        {
            return ProcessClassificationKind.GalnoNor;
        }

        if (string.IsNullOrWhiteSpace(result.ExecutablePath))
        {
            return ProcessClassificationKind.Unknown;
        }

        // The publisher test uses the self-reported CompanyName from the version resource, not the
        // signer.
        var microsoft = result.CompanyName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
        if (microsoft && result.LocationKind == ProcessLocationKind.WindowsDirectory)
        {
            return ProcessClassificationKind.WindowsSystem;
        }

        if (microsoft)
        {
            return ProcessClassificationKind.MicrosoftApplication;
        }

        return string.IsNullOrWhiteSpace(result.CompanyName)
            ? ProcessClassificationKind.ApplicationPublisherUnknown
            : ProcessClassificationKind.ThirdPartyApplication;
    }

    private static void ReadSignature(ProcessIntelligenceResult result)
    {
        try
        {
#pragma warning disable SYSLIB0057
            // Only the signer certificate is read; nothing here checks its chain or revocation.
            using var certificate = X509Certificate.CreateFromSignedFile(result.ExecutablePath);
#pragma warning restore SYSLIB0057
            result.HasSignatureMetadata = true;
            result.SignerSubject = certificate.Subject;
            result.SignatureText = $"Signed by {certificate.Subject}";
        }
        catch
        {
            // No embedded Authenticode signature (catalog-signed files also land here).
        }
    }

    private static void ReadStartupMatch(ProcessIntelligenceResult result)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The current user is searched before all users, and the first matching value wins.
            foreach (var (hive, scope) in new[] { (Registry.CurrentUser, "Current user"), (Registry.LocalMachine, "All users") })
            {
                using var run = hive.OpenSubKey(RunKeyPath);
                if (run is null)
                {
                    continue;
                }

                foreach (var name in run.GetValueNames())
                {
                    // The command may quote the path and add arguments, so it is matched by
                    // containment rather than equality. Non-string values are skipped.
                    if (run.GetValue(name) is not string command ||
                        !command.Contains(result.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    result.StartupMatchFound = true;
                    result.StartupItemName = name;
                    result.StartupSource = "Registry Run key";
                    result.StartupScope = scope;
                    result.StartupEnabled = IsStartupApproved(hive, name);
                    result.StartupStatusText = $"{name} • {scope} Run key • {(result.StartupEnabled ? "enabled" : "disabled")}";
                    return;
                }
            }
        }
        catch (Exception error)
        {
            result.Limitations.Add($"startup entries not readable ({error.Message})");
        }
    }

    /// <summary>
    /// Task Manager records a disabled Run entry under StartupApproved with an odd first byte;
    /// no record means enabled.
    /// </summary>
    private static bool IsStartupApproved(RegistryKey hive, string valueName)
    {
        using var approved = hive.OpenSubKey(ApprovedRunKeyPath);
        // A missing key, a missing value, or a non-binary or empty value counts as enabled.
        // Otherwise an even first byte means enabled, so 2 is enabled and 3 is disabled.
        return approved?.GetValue(valueName) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }

    private static void BuildGuidance(ProcessIntelligenceResult result)
    {
        result.UserImpact = !string.IsNullOrWhiteSpace(result.FileDescription)
            ? $"{result.FileDescription} ({result.ProcessName})"
            : result.ProcessName;
        result.GalnoNorView = $"{result.ClassificationText} running from {result.LocationText.ToLowerInvariant()}" +
                              (result.HasSignatureMetadata ? $"; {result.SignatureText.ToLowerInvariant()}" : "; no embedded signer metadata") +
                              (result.StartupMatchFound ? $"; starts with Windows ({result.StartupStatusText})." : ".");
        // The startup advice applies only to classifications not matched by an earlier arm.
        result.Action = result.Classification switch
        {
            ProcessClassificationKind.GalnoNor => "No action needed; this is GalnoNor itself.",
            ProcessClassificationKind.WindowsSystem => "Leave it running; Windows manages this component.",
            ProcessClassificationKind.Unknown => "Open Task Manager to review it; Windows did not expose its file.",
            _ when result.StartupMatchFound && result.StartupEnabled => "If you do not need it at sign-in, review it in Startup Manager.",
            _ => "Close the application normally if you are not using it."
        };
        // The "could not be inspected" wording is used only when the process was not found and no
        // path was read.
        result.SummaryText = !result.ProcessAvailable && string.IsNullOrWhiteSpace(result.ExecutablePath)
            ? $"{result.ProcessName} (PID {result.ProcessId}) could not be inspected: {string.Join("; ", result.Limitations)}."
            : $"{result.ProcessName} is classified as {result.ClassificationText.ToLowerInvariant()} from {result.LocationText.ToLowerInvariant()}. " +
              result.StartupStatusText + ".";
    }
}
