/*
 * Records, for each sign-in, which enabled startup items had matching processes, when the first of
 * them started relative to the session's earliest Explorer process, and how much CPU and memory
 * they used. A capture polls process samples once a second and feeds each poll to one AppTracker
 * per enabled item. It then builds one measurement per tracker, adds boot-to-shell timing and,
 * when one matches this boot, the Windows boot performance event. Finished sessions are added to a
 * JSON history capped at the newest 100, and every read or write of that file takes the static
 * Gate lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Captures which enabled startup apps launched after a Windows sign-in, when they launched
/// relative to the Explorer shell, and what CPU and memory they used during the capture window.
/// Real captures run from a current-user Run entry that starts GalnoNor with
/// <see cref="LoginCaptureArgument"/>; test captures observe the current session and are kept out
/// of real trends. Sessions are saved locally in startup-login-history.json.
/// </summary>
public sealed class LoginStartupMonitorService
{
    /// <summary>
    /// IsLoginCaptureLaunch matches this against every command-line argument, ignoring case, and
    /// SetMonitorEnabled writes it into the Run entry's command.
    /// </summary>
    public const string LoginCaptureArgument = "--galnonor-login-capture";
    /// <summary>
    /// The enable message in SetMonitorEnabled repeats 75 as fixed text, so the two must change
    /// together.
    /// </summary>
    public const int DefaultCaptureSeconds = 75;

    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// SetMonitorEnabled writes this value name and IsMonitorEnabled reads it. Renaming it leaves
    /// an earlier entry in place under the old name.
    /// </summary>
    private const string RunValueName = "GalnoNor Login Monitor";
    /// <summary>
    /// Save keeps only this many sessions, choosing the newest by CapturedAt.
    /// </summary>
    private const int MaxStoredSessions = 100;
    // A shell that appeared more than ten minutes after boot belongs to a later sign-in (or a
    // fast-startup resume), so it is not a boot session and gets no boot-to-shell figure.
    private const double MaxBootToShellSeconds = 600;

    /// <summary>
    /// Static, so all instances in the process take turns reading and writing history, even if they
    /// point at different folders.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Case-insensitive property matching lets a history file whose property names differ only in
    /// case still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _stateDirectory;
    private readonly string _sessionsPath;

    public LoginStartupMonitorService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer"))
    {
    }

    public LoginStartupMonitorService(string stateDirectory)
    {
        _stateDirectory = stateDirectory;
        _sessionsPath = Path.Combine(stateDirectory, "startup-login-history.json");
    }

    public static bool IsLoginCaptureLaunch()
    {
        // Reads the process's own arguments, so it can be called before any instance exists.
        return Environment.GetCommandLineArgs()
            .Any(arg => arg.Equals(LoginCaptureArgument, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsMonitorEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunPath, writable: false);
            // Any non-blank string value counts as enabled. A missing key, a missing value or a
            // non-string value reads as disabled, and a registry error is logged and also reads as
            // disabled.
            return !string.IsNullOrWhiteSpace(key?.GetValue(RunValueName) as string);
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("LoginMonitor.Read", ex);
            return false;
        }
    }

    /// <summary>
    /// Adds or removes the current-user Run entry, then reads it back; the result reports what
    /// Windows holds afterwards.
    /// </summary>
    public StartupOperationResult SetMonitorEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the Run key, or creates it if it is absent. The using block
            // closes the key before IsMonitorEnabled reopens it for the read-back.
            using (var key = Registry.CurrentUser.CreateSubKey(RunPath, writable: true))
            {
                if (key is null)
                    return StartupOperationResult.Fail(RunValueName, "Windows did not open the current-user startup settings. Nothing was changed.");
                if (enabled)
                    key.SetValue(RunValueName, WindowsStartupService.BuildStartupCommand(LoginCaptureArgument), RegistryValueKind.String);
                else
                    key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }

            // The change counts as done only if a fresh read of the Run entry matches the
            // requested state.
            if (IsMonitorEnabled() != enabled)
                return StartupOperationResult.Fail(RunValueName, "Windows did not keep the Login Monitor startup entry in the requested state.");

            GalnoNorDiagnosticLogService.LogInfo("LoginMonitor", enabled ? "Login Monitor enabled." : "Login Monitor disabled.");
            return StartupOperationResult.Ok(RunValueName, enabled
                ? "Login Monitor enabled. GalnoNor will capture startup-app timing for 75 seconds after each future Windows sign-in."
                : "Login Monitor disabled. Existing login history was kept.");
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("LoginMonitor.Set", ex);
            return StartupOperationResult.Fail(RunValueName, "The Login Monitor startup entry could not be changed: " + ex.Message);
        }
    }

    /// <summary>Newest first.</summary>
    public List<StartupLoginSession> GetRecentSessions(int maxSessions)
    {
        lock (Gate)
        {
            // A maxSessions below 1 is raised to 1, so the newest session is returned whenever any
            // exist.
            return ReadSessions()
                .OrderByDescending(session => session.CapturedAt)
                .Take(Math.Max(1, maxSessions))
                .ToList();
        }
    }

    public Task<StartupLoginSession> CaptureTestSessionAsync(int captureSeconds, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => CaptureAsync(true, captureSeconds, progress, cancellationToken);

    /// <summary>The silent sign-in capture started by the Run entry.</summary>
    public Task<StartupLoginSession> CaptureLoginSessionAsync(int captureSeconds = DefaultCaptureSeconds, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => CaptureAsync(false, captureSeconds, progress, cancellationToken);

    private async Task<StartupLoginSession> CaptureAsync(bool isTest, int captureSeconds, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Captures shorter than five seconds are raised to five; for example, 2 becomes 5.
        captureSeconds = Math.Max(5, captureSeconds);
        var captureStartedAt = DateTime.Now;
        // Boot time comes from uptime. A capture started at 09:05:00 with TickCount64 at 300000 ms
        // gives a boot time of 09:00:00.
        var bootTime = captureStartedAt - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Only processes in this Windows session are sampled and matched, so the same apps running
        // for another signed-in user are ignored.
        var sessionId = Process.GetCurrentProcess().SessionId;

        progress?.Report("Reading enabled startup apps...");
        var enabledItems = (await new StartupManagerService().GetStartupItemsAsync(cancellationToken))
            .Where(item => item.IsEnabled)
            .ToList();
        // Each tracker holds the process names that count as its startup item.
        var trackers = enabledItems.Select(item => new AppTracker(item, StartupImpactMeasurementService.BuildProcessCandidates(item))).ToList();

        // Null when no Explorer process in this session could be read. Then launch offsets and
        // shell-based timings stay unset, and a real capture charges CPU from the derived boot
        // time.
        var shellStart = FindExplorerShellStart(sessionId);
        // CPU used before this reference is not charged to an app: a real capture charges what an
        // app used since the shell appeared; a test capture only what it used during the window.
        var cpuReference = isTest ? captureStartedAt : shellStart ?? bootTime;

        // The bound is inclusive. A 75-second capture takes 76 samples, at seconds 0 through 75,
        // with 75 one-second delays between them.
        for (var second = 0; second <= captureSeconds; second++)
        {
            // Cancellation is checked each round and also ends the delay. A cancelled capture
            // throws before Save and is not stored.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(second == 0
                ? $"Observing startup apps for {captureSeconds} seconds..."
                : $"Observing startup apps... {second}/{captureSeconds} seconds");

            var samples = StartupImpactMeasurementService.CaptureProcessSamples().Where(sample => sample.SessionId == sessionId).ToList();
            foreach (var tracker in trackers)
                tracker.Observe(samples);

            // There is no delay after the last sample, so the loop ends right after it.
            if (second < captureSeconds)
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }

        // CapturedAt and CaptureStartedAt both hold the start time, and history ordering and
        // trimming use CapturedAt.
        var session = new StartupLoginSession
        {
            SessionId = Guid.NewGuid(),
            CapturedAt = captureStartedAt,
            CaptureStartedAt = captureStartedAt,
            CaptureCompletedAt = DateTime.Now,
            CaptureSeconds = captureSeconds,
            CaptureType = isTest ? "Test / Current Session" : "Windows Login",
            IsTestCapture = isTest,
            BootTime = bootTime,
            ExplorerShellStartTime = shellStart,
            ExplorerShellReferenceFound = shellStart is not null,
            EnabledStartupItemCount = enabledItems.Count,
            Apps = trackers.Select(tracker => tracker.Build(shellStart, cpuReference)).ToList()
        };

        if (shellStart is not null)
        {
            var bootToShell = (shellStart.Value - bootTime).TotalSeconds;
            // For example, a boot at 09:00:00 and a shell at 09:00:40 give 40 s, which counts as a
            // boot session. A shell at 09:15:00 gives 900 s, over the 600 s limit, so
            // BootToShellSeconds stays null. A negative gap also fails.
            session.IsBootSession = bootToShell >= 0 && bootToShell <= MaxBootToShellSeconds;
            session.BootToShellSeconds = session.IsBootSession ? Math.Round(bootToShell, 2) : null;
            // For example, a shell at 09:00:40 and a capture start at 09:00:52 give 12.
            session.CaptureStartOffsetSeconds = Math.Round((captureStartedAt - shellStart.Value).TotalSeconds, 2);
        }

        session.MatchedStartupAppCount = session.Apps.Count(app => app.ProcessMatched);
        // An app counts here only if it has a launch offset, which needs both a matched process
        // and a shell reference. The largest of these offsets is the session's last observed
        // startup launch.
        var offsets = session.Apps.Where(app => app.LaunchOffsetSeconds is not null).Select(app => app.LaunchOffsetSeconds!.Value).ToList();
        session.LastObservedStartupLaunchSeconds = offsets.Count == 0 ? null : offsets.Max();

        progress?.Report("Reading the Windows boot performance record...");
        // The boot event is read after sampling. If it is missing, rejected or fails to read, the
        // four boot-metric properties keep their defaults and the session is still saved.
        var boot = await ReadWindowsBootEventAsync(bootTime, cancellationToken);
        if (boot is not null)
        {
            session.WindowsBootMetricAvailable = true;
            session.WindowsBootDurationSeconds = boot.Value.Total;
            session.WindowsMainPathBootSeconds = boot.Value.MainPath;
            session.WindowsPostBootSeconds = boot.Value.PostBoot;
        }

        // The session is saved before it is returned, so the caller gets one that is already in
        // the history.
        Save(session);
        progress?.Report($"Capture saved • matched {session.MatchedStartupAppCount}/{session.EnabledStartupItemCount} enabled startup apps.");
        return session;
    }

    private void Save(StartupLoginSession session)
    {
        lock (Gate)
        {
            // Reading, adding, sorting and trimming all happen inside one lock, so two saves in
            // this process cannot drop each other's session.
            var sessions = ReadSessions();
            sessions.Add(session);
            sessions = sessions.OrderByDescending(item => item.CapturedAt).Take(MaxStoredSessions).ToList();
            Directory.CreateDirectory(_stateDirectory);
            // The list goes to a .tmp file first and is then moved over the history file. A write
            // that throws partway therefore leaves the previous history file untouched.
            var tempPath = _sessionsPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(sessions, JsonOptions));
            File.Move(tempPath, _sessionsPath, overwrite: true);
        }
    }

    private List<StartupLoginSession> ReadSessions()
    {
        try
        {
            // A missing file, a file that fails to read or parse, or a null JSON document all give
            // an empty list.
            if (!File.Exists(_sessionsPath))
                return [];
            return JsonSerializer.Deserialize<List<StartupLoginSession>>(File.ReadAllText(_sessionsPath), JsonOptions) ?? [];
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("LoginMonitor.ReadSessions", ex);
            return [];
        }
    }

    /// <summary>The earliest Explorer process in this Windows session marks when the shell started.</summary>
    private static DateTime? FindExplorerShellStart(int sessionId)
    {
        DateTime? earliest = null;
        // Each Process is disposed in finally, whether or not it matched.
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            try
            {
                // Only the earliest start is kept, so Explorer processes started later in the
                // session do not move the reference.
                if (process.SessionId != sessionId) continue;
                var start = process.StartTime;
                if (earliest is null || start < earliest) earliest = start;
            }
            catch
            {
                // Exited or access denied.
            }
            finally
            {
                process.Dispose();
            }
        }
        return earliest;
    }

    /// <summary>
    /// Newest Diagnostics-Performance event 100, accepted only when its BootStartTime is this
    /// boot's (within two minutes of the uptime-derived boot time). Windows writes it after the
    /// post-boot phase, needs administrator rights to read it on many systems and writes none for
    /// a fast-startup resume; then the metric stays unavailable.
    /// </summary>
    private static async Task<(double Total, double? MainPath, double? PostBoot)?> ReadWindowsBootEventAsync(DateTime bootTime, CancellationToken cancellationToken)
    {
        try
        {
            // The event-log tool is taken from the System folder. If it is absent, the metric is
            // simply unavailable.
            var wevtutil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wevtutil.exe");
            if (!File.Exists(wevtutil)) return null;
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = wevtutil,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            // Queries the Diagnostics-Performance log for event 100, newest first (/rd:true), one
            // event only (/c:1), rendered as XML.
            process.StartInfo.ArgumentList.Add("qe");
            process.StartInfo.ArgumentList.Add("Microsoft-Windows-Diagnostics-Performance/Operational");
            process.StartInfo.ArgumentList.Add("/q:*[System[EventID=100]]");
            process.StartInfo.ArgumentList.Add("/rd:true");
            process.StartInfo.ArgumentList.Add("/c:1");
            process.StartInfo.ArgumentList.Add("/f:xml");
            if (!process.Start()) return null;
            // Both streams are read while the process runs, so a full output pipe cannot stall it
            // before it exits.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source adds a 15-second limit on top of the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                try { process.Kill(true); } catch { }
                return null;
            }
            var output = await outputTask;
            await errorTask;
            // A non-zero exit code or empty output leaves the metric unavailable.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output)) return null;

            // Collects every named Data element of the event into a map that ignores case. A
            // duplicate Name throws, reaches the catch below and returns null.
            var data = XElement.Parse(output).Descendants()
                .Where(element => element.Name.LocalName == "Data" && element.Attribute("Name") is not null)
                .ToDictionary(element => element.Attribute("Name")!.Value, element => element.Value, StringComparer.OrdinalIgnoreCase);
            // BootStartTime is parsed as UTC and compared in local time. An event whose boot start
            // is more than two minutes from bootTime belongs to another boot and is rejected, and
            // so is one with no positive BootTime.
            if (!data.TryGetValue("BootStartTime", out var startText)
                || !DateTime.TryParse(startText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var bootStartUtc)
                || Math.Abs((bootStartUtc.ToLocalTime() - bootTime).TotalMinutes) > 2
                || !TryMilliseconds(data, "BootTime", out var total))
            {
                return null;
            }
            // MainPath and PostBoot are optional; each is null when it is missing, unparsable or
            // not positive.
            return (total, TryMilliseconds(data, "MainPathBootTime", out var main) ? main : null, TryMilliseconds(data, "BootPostBootTime", out var post) ? post : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            GalnoNorDiagnosticLogService.LogException("LoginMonitor.BootEvent", ex);
            return null;
        }
    }

    /// <summary>
    /// Converts a millisecond field to seconds, rounded to two places; 12345 gives 12.35. A
    /// missing, unparsable, zero or negative value returns false with seconds set to 0.
    /// </summary>
    private static bool TryMilliseconds(Dictionary<string, string> data, string name, out double seconds)
    {
        seconds = 0;
        if (!data.TryGetValue(name, out var text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var milliseconds) || milliseconds <= 0)
            return false;
        seconds = Math.Round(milliseconds / 1000.0, 2);
        return true;
    }

    /// <summary>
    /// Gathers what one startup item's matching processes did across all samples, then turns that
    /// into one measurement.
    /// </summary>
    private sealed class AppTracker(StartupItem item, HashSet<string> candidates)
    {
        /// <summary>
        /// For each process id it keeps the start time and CPU reading from the first sample seen,
        /// and the CPU reading from the latest sample.
        /// </summary>
        private readonly Dictionary<int, (DateTime Start, double FirstCpu, double LastCpu)> _byProcess = [];
        private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The highest combined working set of matching processes within a single sample, not the
        /// sum of each process's own peak.
        /// </summary>
        private long _peakWorkingSet;
        /// <summary>
        /// The highest number of matching processes seen in one sample.
        /// </summary>
        private int _maxProcessCount;

        public void Observe(List<StartupImpactMeasurementService.ProcessSample> samples)
        {
            // An item with no candidate names never matches and reports that no process was
            // observed.
            if (candidates.Count == 0) return;
            var matches = samples.Where(sample => candidates.Contains(sample.ProcessName)).ToList();
            if (matches.Count == 0) return;
            _maxProcessCount = Math.Max(_maxProcessCount, matches.Count);
            // Negative working-set readings count as 0.
            _peakWorkingSet = Math.Max(_peakWorkingSet, matches.Sum(sample => Math.Max(0, sample.WorkingSetBytes)));
            foreach (var sample in matches)
            {
                _names.Add(sample.ProcessName);
                // For an id already seen, only LastCpu changes; the first start time and first CPU
                // reading stay.
                _byProcess[sample.ProcessId] = _byProcess.TryGetValue(sample.ProcessId, out var known)
                    ? known with { LastCpu = sample.CpuMilliseconds }
                    : (sample.StartTime, sample.CpuMilliseconds, sample.CpuMilliseconds);
            }
        }

        public StartupLoginAppMeasurement Build(DateTime? shellStart, DateTime cpuReference)
        {
            var measurement = new StartupLoginAppMeasurement
            {
                StartupItemId = item.Id,
                Name = item.Name,
                Publisher = item.Publisher,
                Category = item.Category
            };
            if (_byProcess.Count == 0)
            {
                measurement.Summary = "No matching process was observed during the capture.";
                return measurement;
            }

            // Launch time is the earliest start among matched processes. For CPU, take a reference
            // at 09:00:40. A process started at 09:00:45 and last read at 800 ms is charged 800.
            // One started at 08:59:00 and read at 1200 and then 1500 ms is charged 300.
            var firstStart = _byProcess.Values.Min(value => value.Start);
            // A process started after the reference is charged all its CPU; one already running is
            // charged only what it used while observed.
            var cpu = _byProcess.Values.Sum(value => value.Start >= cpuReference ? value.LastCpu : Math.Max(0, value.LastCpu - value.FirstCpu));
            measurement.ProcessMatched = true;
            // This is the most matches seen in one sample, not the total of distinct process ids.
            measurement.MatchedProcessCount = _maxProcessCount;
            measurement.MatchedProcessNames = string.Join(", ", _names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            measurement.FirstProcessStartTime = firstStart;
            // For example, a shell at 09:00:40 and a first start at 09:00:43.5 give 3.5 s. A
            // process that started before the shell gives a negative offset.
            measurement.LaunchOffsetSeconds = shellStart is null ? null : Math.Round((firstStart - shellStart.Value).TotalSeconds, 2);
            measurement.CpuMilliseconds = Math.Round(cpu, 0);
            measurement.PeakWorkingSetBytes = _peakWorkingSet;
            measurement.ResourceImpactLevel = StartupImpactMeasurementService.ClassifyImpact(cpu, _peakWorkingSet);
            measurement.Summary = (measurement.LaunchOffsetSeconds is null ? "Launch time relative to the shell unknown" : $"Launched {measurement.LaunchOffsetSeconds:0.0}s after the shell")
                + $" • CPU {cpu:0} ms • peak {StorageFormatting.FormatBytes(_peakWorkingSet)} • {_maxProcessCount} process{(_maxProcessCount == 1 ? string.Empty : "es")}";
            return measurement;
        }
    }
}
