/*
 * Samples every process in the current session twice, a short delay apart, to estimate each one's
 * CPU share and memory. It groups the samples into apps by executable path, or by process name
 * when no path is known, and attaches matching startup entries and the persisted ignore state.
 * Each app is then classified into a recommendation kind, first by fixed thresholds and then by
 * longer-term observation evidence. The action methods work on an item taken from a scan, check
 * entitlement and protection first, and record each outcome in history. Sleeping an app re-runs a
 * short scan to confirm the app is gone.
 */
using System.Diagnostics;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class BackgroundAppAdvisorService
{
    /// <summary>
    /// Each advisor instance creates its own startup, history and observation services; the scan
    /// and the action methods share them.
    /// </summary>
    private readonly StartupManagerService _startup = new();
    private readonly BackgroundAppHistoryService _history = new();
    private readonly AppUsageObservationService _usageObservations = new();
    /// <summary>
    /// The ignore list is a JSON array of lowercased keys built by IgnoreKey, kept under the user's
    /// local application data folder.
    /// </summary>
    private static readonly string IgnorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "background-app-ignored.json");
    /// <summary>
    /// These entries are checked against Process.ProcessName, which carries no ".exe" extension,
    /// and the check ignores case.
    /// </summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "smss", "csrss", "wininit", "services", "lsass", "svchost", "winlogon", "dwm", "fontdrvhost", "audiodg", "sihost", "explorer", "startmenuexperiencehost", "shellexperiencehost", "searchhost", "runtimebroker", "galnonor.optimizer"
    };

    /// <summary>
    /// The scan is a two-pass measurement: capture a CPU-time baseline, wait out the sample window,
    /// then read CPU time again for each process that still exists. Processes that exit or cannot
    /// be read in between are dropped.
    /// </summary>
    public async Task<BackgroundAppScanResult> ScanAsync(int sampleMilliseconds = 1800, CancellationToken cancellationToken = default)
    {
        // The window is clamped to 800–5000 ms, so 300 becomes 800 and 10000 becomes 5000. The
        // clamped value is both the CPU divisor and the SampleMilliseconds reported back.
        sampleMilliseconds = Math.Clamp(sampleMilliseconds, 800, 5000);
        List<StartupItem> startupItems;
        // If startup enumeration fails, the scan goes on with an empty list, so no app gets
        // startup matches in this pass.
        try { startupItems = await _startup.GetStartupItemsAsync(cancellationToken); }
        catch { startupItems = new(); }
        var ignored = LoadIgnored();
        int currentSession;
        // A session of -1 turns off the same-session filter in TryCapture.
        try { currentSession = Process.GetCurrentProcess().SessionId; }
        catch { currentSession = -1; }

        var initial = new Dictionary<int, ProcessSample>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process object is disposed right after its baseline is copied into a
            // ProcessSample; the second pass opens the process again by id.
            using (process)
            {
                var sample = TryCapture(process, currentSession);
                if (sample != null) initial[sample.Id] = sample;
            }
        }

        // Cancelling during the window throws here, so no partial result is returned.
        await Task.Delay(sampleMilliseconds, cancellationToken);
        var final = new List<ProcessSample>();
        foreach (var entry in initial)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // GetProcessById throws for a process that has exited, and the empty catch drops
                // that sample from the result.
                using var process = Process.GetProcessById(entry.Key);
                var sample = entry.Value;
                var cpu = process.TotalProcessorTime;
                var memory = process.WorkingSet64;
                // A negative delta is floored at zero. CPU share is spread over all logical
                // processors: with 4 processors, 900 ms of CPU over an 1800 ms window gives
                // 900/1800/4*100 = 12.5%. The result is capped at 100.
                var delta = Math.Max(0, (cpu - sample.Cpu).TotalMilliseconds);
                var percent = Math.Min(100, delta / sampleMilliseconds / Math.Max(1, Environment.ProcessorCount) * 100);
                sample.CpuPercent = percent;
                sample.WorkingSetBytes = Math.Max(0, memory);
                sample.HasVisibleWindow = process.MainWindowHandle != IntPtr.Zero;
                final.Add(sample);
            }
            catch { }
        }

        // Grouping ignores case, so differently cased paths to one executable become one app. The
        // null filter matches BuildItem's nullable return.
        var apps = final
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Path) ? x.Name : x.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => BuildItem(g.ToList(), startupItems, ignored))
            .Where(x => x != null)
            .Cast<BackgroundAppItem>()
            .ToList();

        // Running apps are recorded first, and evidence is read for each app afterwards.
        _usageObservations.RecordRunningApps(apps.Select(item => (item.ExecutablePath, item.Name)));
        foreach (var app in apps)
        {
            var evidence = _usageObservations.GetEvidence(app.ExecutablePath, app.Name);
            app.ObservationCoverageDays = evidence.CoverageDays;
            app.ObservationSampleCount = evidence.SampleCount;
            app.ObservedRunningSampleCount = evidence.ObservedSampleCount;
            app.LastObservedRunningAt = evidence.LastObservedRunningAt;
            // This replaces the threshold-only recommendation set in BuildItem with one that can
            // also use observation evidence. The explanation texts are then rebuilt to match.
            app.Recommendation = EvaluateRecommendationWithObservation(app.CpuPercent, app.WorkingSetBytes, app.HasEnabledStartupItem, app.IsProtected, app.IsIgnored, app.HasVisibleWindow, app.ObservationSampleCount, app.ObservedActivityPercent);
            ApplyCommercialExplanation(app);
        }

        // Apps are ordered by recommendation score first, then by higher CPU, then by larger
        // memory, and finally by name ignoring case.
        apps = apps
            .OrderByDescending(x => RecommendationScore(x.Recommendation))
            .ThenByDescending(x => x.CpuPercent)
            .ThenByDescending(x => x.WorkingSetBytes)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // RecommendedCount counts only the four Review kinds; Information, Ignored and Protected
        // are excluded.
        return new BackgroundAppScanResult
        {
            CapturedAt = DateTimeOffset.Now,
            SampleMilliseconds = sampleMilliseconds,
            Apps = apps,
            TotalWorkingSetBytes = apps.Sum(x => x.WorkingSetBytes),
            RecommendedCount = apps.Count(x => x.Recommendation is BackgroundAppRecommendationKind.ReviewCpu or BackgroundAppRecommendationKind.ReviewMemory or BackgroundAppRecommendationKind.ReviewStartup or BackgroundAppRecommendationKind.ReviewPersistentActivity)
        };
    }

    /// <summary>
    /// The checks run in order: entitlement, then protection, then whether the scanned item had a
    /// visible window. All of them use the item's scan-time values. Each distinct process is asked
    /// to close and given up to 2 s; if it is still running, its process tree is killed and given
    /// up to 3 s.
    /// </summary>
    public async Task<BackgroundAppActionResult> SleepCurrentSessionAsync(BackgroundAppItem app, CancellationToken cancellationToken = default)
    {
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.BackgroundAppAdvisor))
            return Failed(app, BackgroundAppActionKind.SleepCurrentSession, "Sleeping background apps is included with GalnoNor Plus and Pro. Free can scan and review evidence.");
        if (!CanActOn(app))
            return Failed(app, BackgroundAppActionKind.SleepCurrentSession, "GalnoNor will not end protected Windows or GalnoNor processes.");
        if (app.HasVisibleWindow)
            return Failed(app, BackgroundAppActionKind.SleepCurrentSession, "GalnoNor will not pause an app while it has a visible window. Save your work and close the app normally, or review its startup/background settings instead.");

        var result = NewResult(app, BackgroundAppActionKind.SleepCurrentSession);
        int stopped = 0;
        // Distinct stops a repeated id from being handled twice.
        foreach (var id in app.ProcessIds.Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var process = Process.GetProcessById(id);
                // Protection is checked again on the live process. If the check throws, the
                // process counts as protected and is skipped.
                if (IsProtectedProcess(process)) continue;
                var closed = false;
                try { closed = process.CloseMainWindow(); } catch { }
                if (closed)
                {
                    // A timeout or cancellation during this wait is swallowed, and the HasExited
                    // check below decides whether to kill.
                    try { await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(2), cancellationToken); } catch { }
                }
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    try { await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(3), cancellationToken); } catch { }
                }
                // Only processes confirmed to have exited count toward stopped. Success needs at
                // least one.
                if (process.HasExited) stopped++;
            }
            catch { }
        }

        await Task.Delay(500, cancellationToken);
        // A 900 ms rescan falls within the clamp range. Verified is true when no app in that scan
        // matches this one by path, or by name when there is no path.
        var scan = await ScanAsync(900, cancellationToken);
        var after = FindMatching(scan, app);
        result.AfterMemoryBytes = after?.WorkingSetBytes ?? 0;
        result.AfterCpuPercent = after?.CpuPercent ?? 0;
        result.Success = stopped > 0;
        result.Verified = after == null || after.ProcessCount == 0;
        result.Summary = result.Verified
            ? $"Paused {app.Name} for this Windows session. Launching the app again wakes it normally."
            : $"GalnoNor stopped {stopped} process(es), but {app.Name} started or remained active again. Review its background/startup settings.";
        // CancellationToken.None lets the history write finish even if the caller has cancelled.
        await _history.AddAsync(result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// Only enabled, modifiable startup entries that match the app are disabled. The startup list
    /// is then read again to check the result.
    /// </summary>
    public async Task<BackgroundAppActionResult> DisableStartupAsync(BackgroundAppItem app, CancellationToken cancellationToken = default)
    {
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.BackgroundAppAdvisor))
            return Failed(app, BackgroundAppActionKind.DisableStartup, "Preventing background apps at startup is included with GalnoNor Plus and Pro.");
        if (!CanActOn(app))
            return Failed(app, BackgroundAppActionKind.DisableStartup, "GalnoNor will not change protected Windows or GalnoNor startup behavior.");

        var result = NewResult(app, BackgroundAppActionKind.DisableStartup);
        var items = await _startup.GetStartupItemsAsync(cancellationToken);
        var matches = items.Where(x => x.IsEnabled && x.CanModify && StartupMatches(x, app)).ToList();
        if (matches.Count == 0)
            return Failed(app, BackgroundAppActionKind.DisableStartup, "No enabled, modifiable startup entry matched this application.");

        int changed = 0;
        foreach (var match in matches)
        {
            var operationResult = await _startup.SetEnabledAsync(match.Id, false, cancellationToken);
            if (operationResult.Success) changed++;
        }
        // This re-check considers every enabled match, including entries that are not modifiable.
        // Any one of them keeps Verified false.
        var stillEnabled = (await _startup.GetStartupItemsAsync(cancellationToken)).Any(x => x.IsEnabled && StartupMatches(x, app));
        result.Success = changed > 0;
        result.Verified = changed > 0 && !stillEnabled;
        // The after values are the scan's values; this action does not measure again.
        result.AfterMemoryBytes = app.WorkingSetBytes;
        result.AfterCpuPercent = app.CpuPercent;
        result.Summary = result.Verified
            ? $"Disabled {changed} startup entr{(changed == 1 ? "y" : "ies")} for {app.Name}. The app can still be launched normally."
            : $"Changed {changed} startup entr{(changed == 1 ? "y" : "ies")}, but an enabled match remains. Review Startup Manager.";
        await _history.AddAsync(result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// Launching requires a non-blank executable path that exists on disk. It goes through the
    /// shell, then waits 700 ms.
    /// </summary>
    public async Task<BackgroundAppActionResult> WakeAsync(BackgroundAppItem app, CancellationToken cancellationToken = default)
    {
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.BackgroundAppAdvisor))
            return Failed(app, BackgroundAppActionKind.Wake, "Wake is included with GalnoNor Plus and Pro.");
        if (string.IsNullOrWhiteSpace(app.ExecutablePath) || !File.Exists(app.ExecutablePath))
            return Failed(app, BackgroundAppActionKind.Wake, "GalnoNor does not have a safe executable path to launch this app.");

        var result = NewResult(app, BackgroundAppActionKind.Wake);
        try
        {
            Process.Start(new ProcessStartInfo(app.ExecutablePath) { UseShellExecute = true });
            await Task.Delay(700, cancellationToken);
            result.Success = true;
            // Verified is set because Process.Start did not throw; no running process is checked
            // afterwards.
            result.Verified = true;
            result.AfterMemoryBytes = app.WorkingSetBytes;
            result.AfterCpuPercent = app.CpuPercent;
            result.Summary = $"Started {app.Name}. Windows and the app control its normal foreground/background behavior from here.";
        }
        catch (Exception ex)
        {
            // Success and Verified keep their default values from NewResult here, and the
            // exception message is shown to the user.
            result.Summary = $"GalnoNor could not start {app.Name}: {ex.Message}";
        }
        await _history.AddAsync(result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// This reads the stored set, adds or removes this app's key, and writes the set back.
    /// SaveIgnored swallows write errors, so the returned result reports success either way. The
    /// next ScanAsync loads the file again and uses the change.
    /// </summary>
    public BackgroundAppActionResult SetIgnored(BackgroundAppItem app, bool ignored)
    {
        var values = LoadIgnored();
        var key = IgnoreKey(app);
        if (ignored) values.Add(key);
        else values.Remove(key);
        SaveIgnored(values);
        return new BackgroundAppActionResult
        {
            Action = ignored ? BackgroundAppActionKind.Ignore : BackgroundAppActionKind.Unignore,
            AppName = app.Name,
            Success = true,
            Verified = true,
            BeforeMemoryBytes = app.WorkingSetBytes,
            AfterMemoryBytes = app.WorkingSetBytes,
            BeforeCpuPercent = app.CpuPercent,
            AfterCpuPercent = app.CpuPercent,
            Summary = ignored ? $"{app.Name} will be hidden from recommended background-app actions." : $"{app.Name} can appear in recommendations again."
        };
    }

    /// <summary>
    /// The order of the rules decides the result. Protected comes before Ignored, then CPU of at
    /// least 4%, then at least 500 MiB, then an enabled startup entry together with at least 180
    /// MiB. For example, 2% CPU and 250 MiB give ReviewStartup with an enabled startup entry and
    /// Information without one.
    /// </summary>
    public static BackgroundAppRecommendationKind EvaluateRecommendation(double cpuPercent, long memoryBytes, bool hasStartup, bool protectedProcess, bool ignored)
    {
        if (protectedProcess) return BackgroundAppRecommendationKind.Protected;
        if (ignored) return BackgroundAppRecommendationKind.Ignored;
        if (cpuPercent >= 4) return BackgroundAppRecommendationKind.ReviewCpu;
        if (memoryBytes >= 500L * 1024 * 1024) return BackgroundAppRecommendationKind.ReviewMemory;
        if (hasStartup && memoryBytes >= 180L * 1024 * 1024) return BackgroundAppRecommendationKind.ReviewStartup;
        return BackgroundAppRecommendationKind.Information;
    }

    /// <summary>
    /// This forwards to the private observation-aware evaluator without changing any argument.
    /// </summary>
    internal static BackgroundAppRecommendationKind EvaluateRecommendationWithObservationForValidation(double cpuPercent, long memoryBytes, bool hasStartup, bool protectedProcess, bool ignored, bool hasVisibleWindow, int sampleCount, double activityPercent)
        => EvaluateRecommendationWithObservation(cpuPercent, memoryBytes, hasStartup, protectedProcess, ignored, hasVisibleWindow, sampleCount, activityPercent);

    /// <summary>
    /// Protection and ignore state still come first. A windowless app with at least 10 samples, at
    /// least 70% observed activity, and either 0.5% CPU or 200 MiB is marked
    /// ReviewPersistentActivity. For example, 12 samples at 75% with 0.6% CPU qualify, but 9
    /// samples fall through to the plain thresholds.
    /// </summary>
    private static BackgroundAppRecommendationKind EvaluateRecommendationWithObservation(double cpuPercent, long memoryBytes, bool hasStartup, bool protectedProcess, bool ignored, bool hasVisibleWindow, int sampleCount, double activityPercent)
    {
        if (protectedProcess) return BackgroundAppRecommendationKind.Protected;
        if (ignored) return BackgroundAppRecommendationKind.Ignored;
        if (!hasVisibleWindow && sampleCount >= 10 && activityPercent >= 70 && (cpuPercent >= 0.5 || memoryBytes >= 200L * 1024 * 1024))
            return BackgroundAppRecommendationKind.ReviewPersistentActivity;
        return EvaluateRecommendation(cpuPercent, memoryBytes, hasStartup, protectedProcess, ignored);
    }

    private static BackgroundAppItem? BuildItem(List<ProcessSample> samples, List<StartupItem> startup, HashSet<string> ignored)
    {
        // GroupBy never makes empty groups, but this guard keeps the method total.
        if (samples.Count == 0) return null;
        var first = samples[0];
        // The first sample supplies the id, name, path and publisher. Memory and CPU are summed
        // over all processes, with CPU capped at 100. One visible window, or one protected
        // process, marks the whole app.
        var item = new BackgroundAppItem
        {
            Id = !string.IsNullOrWhiteSpace(first.Path) ? first.Path : first.Name,
            Name = FriendlyName(first),
            ExecutablePath = first.Path,
            Publisher = first.Publisher,
            ProcessIds = samples.Select(x => x.Id).ToList(),
            WorkingSetBytes = samples.Sum(x => Math.Max(0, x.WorkingSetBytes)),
            CpuPercent = Math.Min(100, samples.Sum(x => Math.Max(0, x.CpuPercent))),
            HasVisibleWindow = samples.Any(x => x.HasVisibleWindow),
            IsProtected = samples.Any(x => x.Protected)
        };
        // RelatedStartupCount includes disabled entries. Only enabled entries set
        // HasEnabledStartupItem.
        var relatedStartup = startup.Where(x => StartupMatches(x, item)).ToList();
        item.RelatedStartupCount = relatedStartup.Count;
        item.HasEnabledStartupItem = relatedStartup.Any(x => x.IsEnabled);
        item.IsIgnored = ignored.Contains(IgnoreKey(item));
        // This recommendation is provisional; ScanAsync overwrites it once observation evidence is
        // attached.
        item.Recommendation = EvaluateRecommendation(item.CpuPercent, item.WorkingSetBytes, item.HasEnabledStartupItem, item.IsProtected, item.IsIgnored);
        ApplyCommercialExplanation(item);
        return item;
    }

    /// <summary>
    /// The advisor's own process, and processes in other sessions, are skipped. Failing to read the
    /// module path or version info leaves path empty and publisher "Unknown" without dropping the
    /// sample. Any other failure returns null.
    /// </summary>
    private static ProcessSample? TryCapture(Process process, int currentSession)
    {
        try
        {
            if (process.Id == Environment.ProcessId) return null;
            if (currentSession >= 0 && process.SessionId != currentSession) return null;
            var name = process.ProcessName ?? string.Empty;
            var path = string.Empty;
            var publisher = "Unknown";
            try
            {
                path = process.MainModule?.FileName ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    publisher = string.IsNullOrWhiteSpace(info.CompanyName) ? "Unknown" : info.CompanyName;
                }
            }
            catch { }
            return new ProcessSample
            {
                Id = process.Id,
                Name = name,
                Path = path,
                Publisher = publisher,
                Cpu = process.TotalProcessorTime,
                WorkingSetBytes = process.WorkingSet64,
                HasVisibleWindow = process.MainWindowHandle != IntPtr.Zero,
                Protected = IsProtected(name, path)
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// If the process can no longer be read, it is treated as protected, so the sleep action leaves
    /// it alone.
    /// </summary>
    private static bool IsProtectedProcess(Process process)
    {
        try
        {
            string path = string.Empty;
            try { path = process.MainModule?.FileName ?? string.Empty; } catch { }
            return IsProtected(process.ProcessName, path);
        }
        catch { return true; }
    }

    /// <summary>
    /// A process is protected when its name is in the list, when its name starts with "GalnoNor",
    /// or when its path lies under the Windows folder. For example, a process running from the
    /// System32 folder inside it is protected. Comparisons ignore case.
    /// </summary>
    private static bool IsProtected(string name, string path)
    {
        if (ProtectedNames.Contains(name)) return true;
        if (name.StartsWith("GalnoNor", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(path))
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windows) && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// This checks the item's aggregated protection flag and its display name, which comes from the
    /// file name when a path is known.
    /// </summary>
    private static bool CanActOn(BackgroundAppItem app) => !app.IsProtected && !app.Name.StartsWith("GalnoNor", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Higher scores sort first. Protected and any unlisted kind score 0 and end up last.
    /// </summary>
    private static int RecommendationScore(BackgroundAppRecommendationKind value) => value switch { BackgroundAppRecommendationKind.ReviewPersistentActivity => 6, BackgroundAppRecommendationKind.ReviewCpu => 5, BackgroundAppRecommendationKind.ReviewMemory => 4, BackgroundAppRecommendationKind.ReviewStartup => 3, BackgroundAppRecommendationKind.Information => 2, BackgroundAppRecommendationKind.Ignored => 1, _ => 0 };

    /// <summary>
    /// ScanAsync calls this twice per app: once in BuildItem and once after the observation fields
    /// are assigned, so the evidence text is rebuilt with them set.
    /// </summary>
    private static void ApplyCommercialExplanation(BackgroundAppItem app)
    {
        app.RecommendationText = app.Recommendation switch
        {
            BackgroundAppRecommendationKind.ReviewPersistentActivity => "Reduce background activity. GalnoNor has repeatedly observed this app running without a visible window and it is using measurable resources.",
            BackgroundAppRecommendationKind.ReviewCpu => "Background CPU activity was measurable during the sample. Confirm it persists before acting.",
            BackgroundAppRecommendationKind.ReviewMemory => "This app is holding a relatively large amount of memory. Review whether it needs to remain active.",
            BackgroundAppRecommendationKind.ReviewStartup => "This app uses meaningful resources and starts with Windows. Consider preventing automatic startup.",
            BackgroundAppRecommendationKind.Protected => "Protected Windows/GalnoNor process. GalnoNor will not stop or alter it.",
            BackgroundAppRecommendationKind.Ignored => "You chose to ignore this app in recommendations.",
            _ => "No strong optimization recommendation from this evidence."
        };
        app.EvidenceText = $"Current measurement: {app.CpuText}, {app.MemoryText}, {app.ProcessCount} process(es). {app.StartupText}. {app.ObservationText}.";
        app.WhyItMatters = "Persistent background CPU, memory, and startup activity can reduce resources available to foreground work. GalnoNor uses measured evidence from this PC instead of generic app blocklists.";
        // Protection takes precedence over a visible window when choosing the risk text.
        app.RiskText = app.IsProtected ? "Protected • no GalnoNor action is offered" : app.HasVisibleWindow ? "Review required • GalnoNor will not pause an app with a visible window" : "Low to moderate • pausing can delay notifications, syncing, or vendor background tasks";
        app.ExpectedResult = app.HasEnabledStartupItem
            ? "If startup is disabled, the app should no longer start automatically at the next sign-in. GalnoNor verifies the startup entry state."
            : "If paused for this session, its background processes should stop and measured CPU/memory should fall. Launching the app wakes it normally.";
    }

    /// <summary>
    /// An app matches a startup entry when the normalized full paths are equal, or else when the
    /// startup command contains the app's file name. Without a path, the file name is taken as Name
    /// plus ".exe". For example, an app at a path ending in foo.exe matches a command that runs any
    /// "foo.exe" with arguments.
    /// </summary>
    private static bool StartupMatches(StartupItem startup, BackgroundAppItem app)
    {
        var appPath = Normalize(app.ExecutablePath);
        var startupPath = Normalize(startup.ExecutablePath);
        if (!string.IsNullOrWhiteSpace(appPath) && !string.IsNullOrWhiteSpace(startupPath) && appPath == startupPath) return true;
        var appFile = Path.GetFileName(app.ExecutablePath);
        if (string.IsNullOrWhiteSpace(appFile)) appFile = $"{app.Name}.exe";
        return !string.IsNullOrWhiteSpace(appFile) && (startup.Command?.IndexOf(appFile, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }

    private static string Normalize(string value)
    {
        // Environment variables are expanded before the path is resolved. If resolving throws, the
        // trimmed, lowercased raw string is used, so the comparison still works on text.
        try { return string.IsNullOrWhiteSpace(value) ? string.Empty : Path.GetFullPath(Environment.ExpandEnvironmentVariables(value)).Trim().ToLowerInvariant(); }
        catch { return value?.Trim().ToLowerInvariant() ?? string.Empty; }
    }

    private static string FriendlyName(ProcessSample sample)
    {
        // The file name without extension is preferred; the process name is used when there is no
        // path.
        var fileName = Path.GetFileNameWithoutExtension(sample.Path);
        return string.IsNullOrWhiteSpace(fileName) ? sample.Name : fileName;
    }

    /// <summary>
    /// Keys are trimmed and lowercased. An app keyed by path and the same app keyed by name give
    /// different keys.
    /// </summary>
    private static string IgnoreKey(BackgroundAppItem app) => (!string.IsNullOrWhiteSpace(app.ExecutablePath) ? app.ExecutablePath : app.Name).Trim().ToLowerInvariant();

    private static HashSet<string> LoadIgnored()
    {
        try
        {
            // A missing or unreadable file gives an empty set. A deserialized set uses the default
            // comparer, which still matches because every stored key is lowercase.
            if (!File.Exists(IgnorePath)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(IgnorePath)) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }
    private static void SaveIgnored(HashSet<string> values)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IgnorePath)!);
            // The keys are written sorted, and the folder is created first. Any failure is
            // swallowed.
            File.WriteAllText(IgnorePath, JsonSerializer.Serialize(values.OrderBy(x => x).ToList(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// An item with a path is matched by normalized path only; an item without one is matched by
    /// name only.
    /// </summary>
    private static BackgroundAppItem? FindMatching(BackgroundAppScanResult scan, BackgroundAppItem app)
        => scan.Apps.FirstOrDefault(x => (!string.IsNullOrWhiteSpace(app.ExecutablePath) && string.Equals(Normalize(x.ExecutablePath), Normalize(app.ExecutablePath), StringComparison.OrdinalIgnoreCase)) || (string.IsNullOrWhiteSpace(app.ExecutablePath) && string.Equals(x.Name, app.Name, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Success and Verified start false and the Summary is empty; each action sets them.
    /// </summary>
    private static BackgroundAppActionResult NewResult(BackgroundAppItem app, BackgroundAppActionKind action)
        => new() { Action = action, AppName = app.Name, BeforeMemoryBytes = app.WorkingSetBytes, BeforeCpuPercent = app.CpuPercent };
    private static BackgroundAppActionResult Failed(BackgroundAppItem app, BackgroundAppActionKind action, string message)
        => new() { Action = action, AppName = app.Name, BeforeMemoryBytes = app.WorkingSetBytes, AfterMemoryBytes = app.WorkingSetBytes, BeforeCpuPercent = app.CpuPercent, AfterCpuPercent = app.CpuPercent, Success = false, Verified = false, Summary = message };

    /// <summary>
    /// TryCapture creates a sample holding the cumulative CPU-time baseline in Cpu. ScanAsync then
    /// updates the same object with CpuPercent, memory and window state from the second read.
    /// </summary>
    private sealed class ProcessSample
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Publisher { get; set; } = "Unknown";
        public TimeSpan Cpu { get; set; }
        public double CpuPercent { get; set; }
        public long WorkingSetBytes { get; set; }
        public bool HasVisibleWindow { get; set; }
        public bool Protected { get; set; }
    }
}
