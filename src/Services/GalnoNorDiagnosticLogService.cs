using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;

namespace GalnoNor.Optimizer.Services
{
    public static class GalnoNorDiagnosticLogService
    {
        private static readonly object Gate = new();
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        private static bool _initialized;
        private const int LogRetentionDays = 30;

        private static string DiagnosticDataRoot
        {
            get
            {
                try
                {
                    var localFolderPath = ApplicationData.Current.LocalFolder.Path;
                    if (!string.IsNullOrWhiteSpace(localFolderPath))
                    {
                        return Path.Combine(localFolderPath, "GalnoNor", "Optimizer");
                    }
                }
                catch
                {
                }

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalnoNor",
                    "Optimizer");
            }
        }

        public static string LogDirectory => Path.Combine(DiagnosticDataRoot, "Logs");
        public static string StateDirectory => DiagnosticDataRoot;
        public static string ReportsDirectory
        {
            get
            {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrWhiteSpace(documents))
                {
                    return Path.Combine(documents, "GalnoNor Reports");
                }

                return Path.Combine(StateDirectory, "Reports");
            }
        }

        public static void Initialize()
        {
            lock (Gate)
            {
                if (_initialized)
                {
                    return;
                }

                _initialized = true;

                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    CleanupOldLogsInternal();
                }
                catch
                {
                }
            }

            LogInfo(
                "Application",
                $"Diagnostic session started. Session={SessionId}; Version={GetApplicationVersionText()}; Build={GetBuildConfigurationText()}");
        }

        public static void LogInfo(string source, string message)
            => Write("INFO", source, message, null);

        public static void LogWarning(string source, string message)
            => Write("WARN", source, message, null);

        public static void LogError(string source, string message)
            => Write("ERROR", source, message, null);

        public static void LogException(string source, Exception exception, string? message = null)
            => Write("EXCEPTION", source, message ?? exception?.Message ?? "Unhandled exception.", exception);

        private static void Write(string level, string source, string message, Exception? exception)
        {
            try
            {
                var path = GetTodayLogPath();
                var sb = new StringBuilder();
                sb.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"));
                sb.Append(" | ");
                sb.Append(level);
                sb.Append(" | PID=");
                sb.Append(Environment.ProcessId);
                sb.Append(" | Session=");
                sb.Append(SessionId);
                sb.Append(" | ");
                sb.Append(NormalizeSingleLine(source));
                sb.Append(" | ");
                sb.AppendLine(NormalizeSingleLine(message));
                if (exception is not null)
                {
                    sb.AppendLine(exception.ToString());
                }

                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        public static string GetApplicationVersionText()
        {
            try
            {
                var version = Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown";
            }
        }

        public static string GetPackageStatusText()
        {
            try
            {
                _ = Package.Current.Id.Name;
                return "Packaged (MSIX)";
            }
            catch
            {
                return "Developer / unpackaged";
            }
        }

        public static string GetBuildConfigurationText()
        {
#if DEBUG
            return "Debug";
#else
            return "Release";
#endif
        }

        public static string GetDiagnosticSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("GalnoNor PC Optimizer - Diagnostic Summary");
            builder.AppendLine("========================================");
            builder.AppendLine($"Generated: {DateTimeOffset.Now:g}");
            builder.AppendLine($"App version: {GetApplicationVersionText()}");
            builder.AppendLine($"Build configuration: {GetBuildConfigurationText()}");
            builder.AppendLine($"Package status: {GetPackageStatusText()}");
            builder.AppendLine($"Windows / OS: {RuntimeInformation.OSDescription}");
            builder.AppendLine($".NET runtime: {RuntimeInformation.FrameworkDescription}");
            builder.AppendLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");
            builder.AppendLine($"OS architecture: {RuntimeInformation.OSArchitecture}");
            builder.AppendLine($"Process is 64-bit: {Environment.Is64BitProcess}");
            builder.AppendLine($"Processor count: {Environment.ProcessorCount}");
            builder.AppendLine($"Log directory: {LogDirectory}");
            builder.AppendLine($"Reports directory: {ReportsDirectory}");
            builder.AppendLine($"State directory: {StateDirectory}");
            builder.AppendLine($"Session ID: {SessionId}");
            builder.AppendLine();
            builder.AppendLine("Update readiness");
            builder.AppendLine("----------------");
            builder.AppendLine("Package/update transport: Windows packaged application foundation");
            builder.AppendLine("Automatic update service: Not connected yet");
            builder.AppendLine("Code-signing / release channel: Validate before public production release");
            builder.AppendLine();
            builder.AppendLine("Privacy note");
            builder.AppendLine("------------");
            builder.AppendLine("GalnoNor diagnostics are local-only in this phase. Support bundles contain this summary and GalnoNor diagnostic log files only.");
            return builder.ToString();
        }

        public static IReadOnlyList<string> GetRecentLogFiles(int maxFiles = 7)
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    return Array.Empty<string>();
                }

                return Directory.EnumerateFiles(LogDirectory, "galnonor-*.log", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                    .Take(Math.Max(1, maxFiles))
                    .ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        public static string GetRecentLogPreview(int maxLines = 40)
        {
            try
            {
                var path = GetRecentLogFiles(1).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return "No GalnoNor diagnostic log entries have been recorded yet.";
                }

                var lines = File.ReadAllLines(path);
                var tail = lines.TakeLast(Math.Max(1, maxLines));
                return string.Join(Environment.NewLine, tail);
            }
            catch (Exception ex)
            {
                return "GalnoNor could not read the diagnostic log preview: " + ex.Message;
            }
        }

        public static void OpenLogDirectory() => OpenDirectory(LogDirectory);
        public static void OpenReportsDirectory() => OpenDirectory(ReportsDirectory);
        public static void OpenStateDirectory() => OpenDirectory(StateDirectory);

        private static void OpenDirectory(string path)
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        public static async Task<string> ExportSupportBundleAsync()
        {
            Directory.CreateDirectory(ReportsDirectory);
            Directory.CreateDirectory(LogDirectory);

            var bundleName = $"GalnoNor-Support-Bundle-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            var bundlePath = Path.Combine(ReportsDirectory, bundleName);
            var workingDirectory = Path.Combine(Path.GetTempPath(), "GalnoNorSupport", Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(workingDirectory);

                var summaryPath = Path.Combine(workingDirectory, "GalnoNor-Diagnostic-Summary.txt");
                await File.WriteAllTextAsync(summaryPath, GetDiagnosticSummary(), Encoding.UTF8);

                var logsDestination = Path.Combine(workingDirectory, "Logs");
                Directory.CreateDirectory(logsDestination);
                foreach (var logFile in GetRecentLogFiles(7))
                {
                    try
                    {
                        var destination = Path.Combine(logsDestination, Path.GetFileName(logFile));
                        File.Copy(logFile, destination, overwrite: true);
                    }
                    catch
                    {
                    }
                }

                if (File.Exists(bundlePath))
                {
                    File.Delete(bundlePath);
                }

                ZipFile.CreateFromDirectory(workingDirectory, bundlePath, CompressionLevel.Optimal, includeBaseDirectory: false);
                LogInfo("Diagnostics", "Support bundle exported: " + bundlePath);
                return bundlePath;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(workingDirectory))
                    {
                        Directory.Delete(workingDirectory, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        private static string GetTodayLogPath()
            => Path.Combine(LogDirectory, $"galnonor-{DateTime.Now:yyyy-MM-dd}.log");

        private static void CleanupOldLogsInternal()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    return;
                }

                var cutoff = DateTime.UtcNow.AddDays(-LogRetentionDays);
                foreach (var file in Directory.EnumerateFiles(LogDirectory, "galnonor-*.log", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static string NormalizeSingleLine(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
