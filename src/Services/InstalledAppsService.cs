/*
 * Builds the installed-programs list from the registry uninstall keys and advises on each entry,
 * using startup entries, running processes and usage evidence. Each read goes through
 * ReadUninstallEntries or FindEntry, which filter keys through ReadEntry. Entries carry an id of
 * hive, view and key name, so the analysis and uninstall paths can re-read the live key instead of
 * trusting the possibly stale item they are handed. UninstallAsync checks entitlement, refuses
 * protected entries, parses the registered command with TryParseCommandLine and launches it
 * through the shell. It then polls the registry until the key disappears or a minute passes. Each
 * outcome it reaches after the entitlement and protection checks is appended to the install
 * history.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Installed-programs inventory from the registered uninstall entries (HKLM and HKCU
/// ...\Uninstall, 64- and 32-bit views), with evidence-based advice, a read-only analysis before
/// uninstall, and uninstall through the entry's own registered uninstaller followed by a check that
/// the entry is gone.
/// </summary>
public sealed class InstalledAppsService
{
    /// <summary>
    /// Opened relative to each hive and view; FindEntry appends the entry's key name to it.
    /// </summary>
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes), the threshold for the Large category and for ReviewLargeApp.
    /// </summary>
    private const long LargeAppBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// 500 MiB, the minimum size for an OptionalSoftwareReview verdict.
    /// </summary>
    private const long OptionalReviewMinimumBytes = 500L * 1024 * 1024;
    private const int RecentInstallDays = 30;
    /// <summary>
    /// Measured from when the uninstaller exits; with 2-second waits this allows about 30 extra
    /// registry checks.
    /// </summary>
    private static readonly TimeSpan RemovalCheckWindow = TimeSpan.FromSeconds(60);

    private readonly StartupManagerService _startupManager = new();
    private readonly AppUsageObservationService _usage = new();
    private readonly InstalledAppHistoryService _history = new();

    /// <summary>
    /// The token handed to Task.Run only stops the work from starting; once running, cancellation
    /// is checked per entry.
    /// </summary>
    public Task<List<InstalledAppItem>> GetInstalledAppsAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => GetInstalledApps(cancellationToken), cancellationToken);

    /// <summary>
    /// Gathers all inputs once (entries, startup items, running paths), then derives
    /// recommendation, categories and texts for each entry and sorts the result.
    /// </summary>
    private List<InstalledAppItem> GetInstalledApps(CancellationToken cancellationToken)
    {
        var entries = ReadUninstallEntries();
        List<StartupItem> startupItems;
        // Startup items are optional input: a failure is logged and the inventory continues
        // without them, but cancellation still propagates.
        try { startupItems = _startupManager.GetStartupItems(cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            GalnoNorDiagnosticLogService.LogException("InstalledApps.StartupItems", ex);
            startupItems = [];
        }
        // Collected once and matched to every app by install-folder prefix, not queried per app.
        var runningPaths = GetRunningProcessPaths();
        _usage.RecordCurrentSessionProcessesIfDue();

        var apps = new List<InstalledAppItem>();
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var app = entry.Item;
            // Counts startup items tied to the app either by executable path or by name prefix
            // (see IsRelated).
            app.RelatedStartupCount = startupItems.Count(item => IsRelated(app, item.ExecutablePath, item.Name));
            var evidence = _usage.GetEvidence(entry.MainExecutable, app.Name);
            // Substring match, ignoring case, on the publisher text.
            var microsoft = app.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
            // GalnoNor's own entry is forced to ProtectedSystemEntry whatever its usage evidence
            // says; every other entry goes through the usage-aware rule.
            app.Recommendation = app.IsGalnoNorSelf
                ? InstalledAppRecommendationKind.ProtectedSystemEntry
                : EvaluateRecommendationWithUsageForValidation(app.EstimatedSizeBytes, app.InstallDate, app.RelatedStartupCount, app.IsSystemComponent, evidence.HasSufficientCoverage, evidence.IsRarelyObserved, microsoft);

            // Categories are flags and accumulate: a 2 GiB app with one startup entry ends up
            // Installed | Startup | Large.
            var categories = InstalledAppCategory.Installed;
            // Unlike the recommendation rule, RarelyUsed ignores the install date, so a recent app
            // can carry this flag.
            if (evidence.HasSufficientCoverage && evidence.IsRarelyObserved) categories |= InstalledAppCategory.RarelyUsed;
            if (app.RelatedStartupCount > 0) categories |= InstalledAppCategory.Startup;
            // Background means some running module lives under the install folder; an empty or
            // very short InstallLocation never matches.
            if (runningPaths.Any(path => IsUnder(path, app.InstallLocation))) categories |= InstalledAppCategory.Background;
            if (app.EstimatedSizeBytes >= LargeAppBytes) categories |= InstalledAppCategory.Large;
            if (app.Recommendation == InstalledAppRecommendationKind.OptionalSoftwareReview) categories |= InstalledAppCategory.OptionalReview;
            if (IsRecent(app.InstallDate)) categories |= InstalledAppCategory.RecentlyInstalled;
            if (app.IsSystemComponent || app.IsGalnoNorSelf) categories |= InstalledAppCategory.Protected;
            app.Categories = categories;

            app.UsageEvidenceText = !evidence.HasSufficientCoverage
                ? $"GalnoNor has observed this PC for {evidence.CoverageDays} day(s) and {evidence.SampleCount} sample(s); 30 days and 10 samples are needed before usage is judged."
                : evidence.LastObservedRunningAt is null
                    ? $"Not seen running in {evidence.SampleCount} GalnoNor samples over {evidence.CoverageDays} days."
                    : $"Last seen running {evidence.LastObservedRunningAt.Value.LocalDateTime:d} ({evidence.ObservedSampleCount} of {evidence.SampleCount} samples over {evidence.CoverageDays} days).";
            app.RecommendationReason = ReasonFor(app.Recommendation, app);
            // The plural is chosen from the count: 1 gives "entry", 2 gives "entries".
            app.ExpectedResult = app.IsSystemComponent || app.IsGalnoNorSelf
                ? "No change is offered for this protected entry."
                : "Uninstalling frees about " + app.SizeText + " as reported by the entry" + (app.RelatedStartupCount > 0 ? $" and removes {app.RelatedStartupCount} related startup entr{(app.RelatedStartupCount == 1 ? "y" : "ies")} if the uninstaller cleans them up." : ".");
            apps.Add(app);
        }

        // Sorted by recommendation rank, then by name; ProtectedSystemEntry falls to the default
        // rank 6 and is listed last.
        return apps
            .OrderBy(app => RecommendationOrder(app.Recommendation))
            .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Read-only: re-reads the entry and gathers what an uninstall would touch.</summary>
    public Task<InstalledAppUninstallAnalysis> AnalyzeBeforeUninstallAsync(InstalledAppItem app, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        return Task.Run(() =>
        {
            var analysis = new InstalledAppUninstallAnalysis { AppName = app.Name };
            // Re-reads the live registry key, so the findings describe the current state rather
            // than the item captured at inventory time.
            var entry = FindEntry(app.RegistryEntryId);
            if (entry is null)
            {
                analysis.Findings.Add("The uninstall entry is no longer registered; the app may already be removed. Refresh the list.");
                return analysis;
            }

            if (app.IsGalnoNorSelf || entry.Item.IsSystemComponent)
                analysis.Findings.Add(app.RiskText);
            if (!TryParseCommandLine(entry.Item.UninstallCommand, out var file, out var arguments))
                analysis.Findings.Add("The entry has no usable uninstall command, so GalnoNor cannot launch an uninstaller for it.");
            else
            {
                // Only entries flagged as Windows Installer have their /I switch shown as /X here.
                if (entry.Item.IsWindowsInstaller) arguments = NormalizeWindowsInstallerArguments(file, arguments);
                analysis.Findings.Add($"Registered uninstaller: {file} {arguments}".TrimEnd());
                analysis.Findings.Add(entry.Item.IsWindowsInstaller ? "Windows Installer (MSI) package: Windows removes it with msiexec." : "Vendor uninstaller: its own window guides the removal.");
            }
            // The id begins with the hive name taken from Sources, so "HKLM" marks a machine-wide
            // entry.
            if (entry.RegistryEntryId.StartsWith("HKLM", StringComparison.Ordinal))
                analysis.Findings.Add("Installed for all users: Windows will likely ask for administrator approval.");

            // File names of running processes under the install folder, listed once each
            // regardless of case.
            var running = GetRunningProcessPaths().Where(path => IsUnder(path, app.InstallLocation)).Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            analysis.Findings.Add(running.Count == 0
                ? "No running process from its install folder was found."
                : "Running now: " + string.Join(", ", running) + ". Save your work and close it before uninstalling.");

            List<StartupItem> startupItems;
            // Same tolerant pattern as the inventory, except the failure is not logged here.
            try { startupItems = _startupManager.GetStartupItems(cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { startupItems = []; }
            var related = startupItems.Where(item => IsRelated(app, item.ExecutablePath, item.Name)).Select(item => item.Name).ToList();
            analysis.Findings.Add(related.Count == 0 ? "No related startup entries." : "Related startup entries: " + string.Join(", ", related) + ".");
            analysis.Findings.Add("Reported size: " + app.SizeText + ". " + app.UsageEvidenceText);
            analysis.Findings.Add("GalnoNor cannot reinstall the app; keep its installer or a trusted source if you may need it again.");
            // Mirrors the guards in UninstallAsync: not self, not a system component and a command
            // that parses.
            analysis.CanUninstall = !app.IsGalnoNorSelf && !entry.Item.IsSystemComponent && TryParseCommandLine(entry.Item.UninstallCommand, out _, out _);
            return analysis;
        }, cancellationToken);
    }

    /// <summary>
    /// Launches the entry's registered uninstaller, waits for it, then checks (for up to a minute)
    /// whether the entry is gone. Only a vanished entry counts as a verified removal.
    /// </summary>
    public async Task<InstalledAppUninstallResult> UninstallAsync(InstalledAppItem app, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Starts as NotRun; the entitlement and protected-entry exits keep that state and are not
        // written to history.
        var result = new InstalledAppUninstallResult { AppName = app.Name, VerificationState = InstalledAppUninstallVerificationState.NotRun };

        // The entitlement check comes before any registry read or process launch.
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.InstalledAppsManager))
        {
            result.Summary = "Launching uninstallers is included with GalnoNor Plus and Pro. Free can inventory apps and analyze before uninstall. Nothing was changed.";
            return result;
        }

        // An entry that is already gone counts as verified removed and is recorded without
        // launching anything.
        var entry = FindEntry(app.RegistryEntryId);
        if (entry is null)
        {
            result.VerificationState = InstalledAppUninstallVerificationState.VerifiedRemoved;
            result.Summary = $"{app.Name} is no longer registered as installed.";
            await RecordAsync(result);
            return result;
        }
        if (app.IsGalnoNorSelf || entry.Item.IsSystemComponent)
        {
            result.Summary = app.RiskText + " Nothing was changed.";
            return result;
        }
        // Parses the command from the freshly read key, not from the item passed in.
        if (!TryParseCommandLine(entry.Item.UninstallCommand, out var file, out var arguments))
        {
            result.VerificationState = InstalledAppUninstallVerificationState.Failed;
            result.Summary = $"{app.Name} has no usable registered uninstall command. Nothing was changed.";
            await RecordAsync(result);
            return result;
        }
        // Normalizes when the entry is flagged as MSI or when the command itself invokes msiexec.
        if (entry.Item.IsWindowsInstaller || IsMsiExec(file))
            arguments = NormalizeWindowsInstallerArguments(file, arguments);

        try
        {
            // Shell execution lets Windows show its elevation prompt; Process.Start can return
            // null here, in which case there is nothing to wait for.
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
            result.UninstallerStarted = true;
            if (process is not null)
            {
                // Cancellation only stops the wait; the uninstaller keeps running, and the
                // exception escapes without a history record.
                await process.WaitForExitAsync(cancellationToken);
                // ExitCode can throw when it is unavailable; it is then left unset and omitted
                // from the summary.
                try { result.ExitCode = process.ExitCode; } catch (InvalidOperationException) { }
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 (ERROR_CANCELLED) is what the launch reports when the user
            // declines the approval prompt.
            result.VerificationState = InstalledAppUninstallVerificationState.Canceled;
            result.Summary = $"The uninstall of {app.Name} was canceled at the Windows approval prompt. Nothing was changed.";
            await RecordAsync(result);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other launch failure is recorded as Failed, with the exception message in the
            // summary.
            result.VerificationState = InstalledAppUninstallVerificationState.Failed;
            result.Summary = $"The registered uninstaller for {app.Name} could not be started: {ex.Message}";
            await RecordAsync(result);
            return result;
        }

        // Many uninstallers hand over to a copy of themselves and exit at once, so the entry is
        // polled for a while before it is reported as still installed.
        var deadline = DateTime.UtcNow + RemovalCheckWindow;
        // Checks once at once, then every 2 seconds until the deadline; an entry that disappears 5
        // seconds after exit is seen on the third check, at about 6 seconds.
        var removed = FindEntry(app.RegistryEntryId) is null;
        while (!removed && DateTime.UtcNow < deadline)
        {
            // A cancellation here throws out of the method, and the result is not recorded.
            await Task.Delay(2000, cancellationToken);
            removed = FindEntry(app.RegistryEntryId) is null;
        }

        // StillInstalled carries the exit code in its summary whenever one was read.
        result.VerificationState = removed ? InstalledAppUninstallVerificationState.VerifiedRemoved : InstalledAppUninstallVerificationState.StillInstalled;
        result.Summary = removed
            ? $"{app.Name} was uninstalled; its uninstall entry is no longer registered."
            : $"The uninstaller for {app.Name} finished{(result.ExitCode is int code ? $" (exit code {code})" : string.Empty)}, but the app is still registered. It may have been canceled, need a restart, or still be running.";
        await RecordAsync(result);
        return result;
    }

    /// <summary>
    /// Splits a registered command into file and arguments: a quoted path ends at its closing
    /// quote; an unquoted one ends after ".exe" (paths may hold spaces) or, without ".exe", at the
    /// first space. Blank or unterminated commands are rejected.
    /// </summary>
    public static bool TryParseCommandLine(string commandLine, out string fileName, out string arguments)
    {
        // Outputs are reset first, so every false return leaves both of them empty.
        fileName = string.Empty;
        arguments = string.Empty;
        var command = (commandLine ?? string.Empty).Trim();
        if (command.Length == 0) return false;

        if (command[0] == '"')
        {
            var close = command.IndexOf('"', 1);
            // Rejects an unterminated quote (IndexOf returns -1) and an empty pair of quotes
            // (close == 1).
            if (close <= 1) return false;
            fileName = command[1..close].Trim();
            arguments = command[(close + 1)..].Trim();
        }
        else
        {
            var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var end = exe >= 0 && (exe + 4 == command.Length || char.IsWhiteSpace(command[exe + 4]))
                ? exe + 4
                : command.IndexOfAny([' ', '\t']) is var space and >= 0 ? space : command.Length;
            fileName = command[..end].Trim();
            arguments = command[end..].Trim();
        }

        // Only the file part is expanded (for example %ProgramFiles%); the arguments are passed as
        // written.
        fileName = Environment.ExpandEnvironmentVariables(fileName);
        return fileName.Length > 0;
    }

    /// <summary>
    /// For msiexec, an /I (install/repair) product switch becomes /X (uninstall); other arguments
    /// and other programs are left unchanged.
    /// </summary>
    public static string NormalizeWindowsInstallerArguments(string fileName, string arguments)
    {
        // Replaces /I or -I, at the start or after whitespace and followed by optional spaces and
        // a "{", keeping the whitespace before it. "/I{ABC}" becomes "/X{ABC}" and "/i {ABC}"
        // becomes "/X {ABC}", but "/I package.msi" and "/qn" are untouched. Null arguments come
        // back as an empty string.
        if (!IsMsiExec(fileName)) return arguments;
        return Regex.Replace(arguments ?? string.Empty, @"(^|\s)[/-][Ii](?=\s*\{)", "$1/X");
    }

    /// <summary>
    /// First match wins: system component, related startup entries, large size, recent install,
    /// otherwise information only.
    /// </summary>
    public static InstalledAppRecommendationKind EvaluateRecommendation(long estimatedSizeBytes, DateTime? installDate, int relatedStartupCount, bool isSystemComponent)
    {
        // Order decides ties: a 2 GiB app with one startup entry gets ReviewStartupImpact, not
        // ReviewLargeApp.
        if (isSystemComponent) return InstalledAppRecommendationKind.ProtectedSystemEntry;
        if (relatedStartupCount > 0) return InstalledAppRecommendationKind.ReviewStartupImpact;
        if (estimatedSizeBytes >= LargeAppBytes) return InstalledAppRecommendationKind.ReviewLargeApp;
        if (IsRecent(installDate)) return InstalledAppRecommendationKind.RecentlyInstalled;
        return InstalledAppRecommendationKind.Information;
    }

    /// <summary>
    /// The rule the inventory uses. After the protected and startup checks, an app installed more
    /// than 30 days ago that GalnoNor rarely saw running over sufficient coverage is "rarely
    /// observed"; it becomes an optional-software candidate only when it is also at least 500 MiB
    /// and not from Microsoft.
    /// </summary>
    public static InstalledAppRecommendationKind EvaluateRecommendationWithUsageForValidation(long estimatedSizeBytes, DateTime? installDate, int relatedStartupCount, bool isSystemComponent, bool hasSufficientCoverage, bool isRarelyObserved, bool isMicrosoftPublisher)
    {
        // Only ReviewLargeApp and Information baselines can be replaced by usage-based verdicts
        // below.
        var baseline = EvaluateRecommendation(estimatedSizeBytes, installDate, relatedStartupCount, isSystemComponent);
        if (baseline is InstalledAppRecommendationKind.ProtectedSystemEntry or InstalledAppRecommendationKind.ReviewStartupImpact or InstalledAppRecommendationKind.RecentlyInstalled)
            return baseline;
        // The IsRecent check matters for large apps: a 2 GiB app installed 10 days ago stays
        // ReviewLargeApp even when rarely observed.
        if (!hasSufficientCoverage || !isRarelyObserved || IsRecent(installDate))
            return baseline;
        // Example: a rarely observed 600 MiB app from another publisher gives
        // OptionalSoftwareReview; at 300 MiB, or with a Microsoft publisher, it gives
        // RarelyObserved.
        return estimatedSizeBytes >= OptionalReviewMinimumBytes && !isMicrosoftPublisher
            ? InstalledAppRecommendationKind.OptionalSoftwareReview
            : InstalledAppRecommendationKind.RarelyObserved;
    }

    /// <summary>
    /// Uses CancellationToken.None so a result is still recorded after the caller cancels; history
    /// failures are logged and never reach the caller.
    /// </summary>
    private async Task RecordAsync(InstalledAppUninstallResult result)
    {
        try
        {
            await _history.AddAsync(new InstalledAppHistoryEntry
            {
                CompletedAt = DateTimeOffset.Now,
                AppName = result.AppName,
                Action = "Uninstall",
                Summary = result.Summary,
                VerificationOutcome = result.VerificationOutcome
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("InstalledApps.History", ex);
        }
    }

    private static bool IsMsiExec(string fileName)
    {
        // Strips quotes and any directory, so "C:\Windows\System32\MsiExec.exe" reduces to
        // "MsiExec.exe" and matches.
        var name = (fileName ?? string.Empty).Trim().Trim('"');
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.Equals("msiexec", StringComparison.OrdinalIgnoreCase) || name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares dates only, so an app installed exactly 30 days ago still counts as recent; a
    /// missing date is never recent.
    /// </summary>
    private static bool IsRecent(DateTime? installDate)
        => installDate is not null && installDate.Value.Date >= DateTime.Today.AddDays(-RecentInstallDays);

    /// <summary>
    /// Lower ranks are listed first; ProtectedSystemEntry and any other kind share rank 6.
    /// </summary>
    private static int RecommendationOrder(InstalledAppRecommendationKind kind) => kind switch
    {
        InstalledAppRecommendationKind.ReviewStartupImpact => 0,
        InstalledAppRecommendationKind.OptionalSoftwareReview => 1,
        InstalledAppRecommendationKind.ReviewLargeApp => 2,
        InstalledAppRecommendationKind.RarelyObserved => 3,
        InstalledAppRecommendationKind.RecentlyInstalled => 4,
        InstalledAppRecommendationKind.Information => 5,
        _ => 6
    };

    private static string ReasonFor(InstalledAppRecommendationKind kind, InstalledAppItem app) => kind switch
    {
        InstalledAppRecommendationKind.ProtectedSystemEntry => app.RiskText,
        InstalledAppRecommendationKind.ReviewStartupImpact => app.StartupImpactSummary + ". Review it in Startup Manager before deciding on removal.",
        InstalledAppRecommendationKind.ReviewLargeApp => "The entry reports " + app.SizeText + ". Size alone does not mean it is unused.",
        InstalledAppRecommendationKind.RecentlyInstalled => "Installed on " + app.InstallDateText + ". Recently installed apps are not judged by usage.",
        InstalledAppRecommendationKind.RarelyObserved => "GalnoNor rarely saw this app running over 30+ days of observation.",
        InstalledAppRecommendationKind.OptionalSoftwareReview => "Rarely seen running over 30+ days, " + app.SizeText + ", and not a Microsoft or system entry: optional software worth reviewing.",
        _ => "No evidence suggests any action."
    };

    /// <summary>
    /// Related either by an executable under the install folder, after environment-variable
    /// expansion, or by one normalized name being a prefix of the other. "Acme Sync Tool" and
    /// startup entry "AcmeSync" match as "acmesynctool" and "acmesync". Names shorter than 4
    /// letters or digits never match by name.
    /// </summary>
    private static bool IsRelated(InstalledAppItem app, string executablePath, string startupName)
    {
        if (!string.IsNullOrWhiteSpace(executablePath) && IsUnder(Environment.ExpandEnvironmentVariables(executablePath), app.InstallLocation))
            return true;
        var appToken = NormalizeName(app.Name);
        var startupToken = NormalizeName(startupName);
        return appToken.Length >= 4 && startupToken.Length >= 4
            && (appToken.StartsWith(startupToken, StringComparison.Ordinal) || startupToken.StartsWith(appToken, StringComparison.Ordinal));
    }

    /// <summary>
    /// Appending "\" keeps "C:\App" from matching "C:\Apple\x.exe". Roots shorter than 4
    /// characters, such as a bare "C:", are rejected so that a drive root does not contain every
    /// process.
    /// </summary>
    private static bool IsUnder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
        var root = folder.Trim().Trim('"').TrimEnd('\\', '/');
        if (root.Length < 4) return false;
        return path.Trim('"').StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so spacing and punctuation do not affect name
    /// matching.
    /// </summary>
    private static string NormalizeName(string value)
        => new string((value ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Reading MainModule can throw for protected or exited processes; those are skipped, and every
    /// Process object is disposed.
    /// </summary>
    private static List<string> GetRunningProcessPaths()
    {
        var paths = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var path = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path)) paths.Add(path);
            }
            catch
            {
                // Protected or exited process.
            }
            finally
            {
                process.Dispose();
            }
        }
        return paths;
    }

    /// <summary>
    /// MainExecutable comes from DisplayIcon and feeds the usage evidence lookup; it is empty when
    /// the icon is not an .exe.
    /// </summary>
    private sealed record UninstallEntry(string RegistryEntryId, InstalledAppItem Item, string MainExecutable);

    /// <summary>
    /// The order matters: deduplication keeps the first entry seen, so HKLM 64-bit wins over the
    /// other views.
    /// </summary>
    private static readonly (RegistryHive Hive, string HiveName, RegistryView View)[] Sources =
    [
        (RegistryHive.LocalMachine, "HKLM", RegistryView.Registry64),
        (RegistryHive.LocalMachine, "HKLM", RegistryView.Registry32),
        (RegistryHive.CurrentUser, "HKCU", RegistryView.Registry64),
        (RegistryHive.CurrentUser, "HKCU", RegistryView.Registry32)
    ];

    /// <summary>
    /// Entries as Programs and Features lists them: a display name, an uninstall command (or an
    /// MSI registration), and not an update or a child of another entry. The same app seen in
    /// two views is listed once.
    /// </summary>
    private static List<UninstallEntry> ReadUninstallEntries()
    {
        var entries = new List<UninstallEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in Sources)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(source.Hive, source.View);
                using var uninstall = baseKey.OpenSubKey(UninstallPath, writable: false);
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    // The id takes the form "HKLM|Registry64|<key name>", which FindEntry splits
                    // back on "|".
                    var id = $"{source.HiveName}|{source.View}|{name}";
                    using var key = uninstall.OpenSubKey(name, writable: false);
                    var entry = key is null ? null : ReadEntry(id, name, key);
                    if (entry is null) continue;
                    // Duplicates are found by name, version and publisher, ignoring case, not by
                    // registry key.
                    if (seen.Add(entry.Item.Name + "|" + entry.Item.Version + "|" + entry.Item.Publisher))
                        entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                // A failure in one hive or view is logged, and the remaining sources are still
                // read.
                GalnoNorDiagnosticLogService.LogException("InstalledApps.Read." + source.HiveName + "." + source.View, ex);
            }
        }
        return entries;
    }

    private static UninstallEntry? FindEntry(string registryEntryId)
    {
        var parts = (registryEntryId ?? string.Empty).Split('|');
        // The view is parsed from its enum name as written into the id; any other shape returns
        // null.
        if (parts.Length != 3 || !Enum.TryParse<RegistryView>(parts[1], out var view)) return null;
        var hive = parts[0] == "HKLM" ? RegistryHive.LocalMachine : parts[0] == "HKCU" ? RegistryHive.CurrentUser : (RegistryHive?)null;
        if (hive is null) return null;
        using var baseKey = RegistryKey.OpenBaseKey(hive.Value, view);
        using var key = baseKey.OpenSubKey(UninstallPath + "\\" + parts[2], writable: false);
        // A null from ReadEntry also counts as not found, so a key that no longer passes the
        // filters is treated as removed.
        return key is null ? null : ReadEntry(registryEntryId, parts[2], key);
    }

    private static UninstallEntry? ReadEntry(string id, string keyName, RegistryKey key)
    {
        var name = (key.GetValue("DisplayName") as string ?? string.Empty).Trim();
        if (name.Length == 0) return null;
        // Entries that name a parent key are children of another entry and are skipped.
        if (!string.IsNullOrWhiteSpace(key.GetValue("ParentKeyName") as string)) return null;
        var releaseType = key.GetValue("ReleaseType") as string ?? string.Empty;
        if (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase) || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)) return null;

        var windowsInstaller = ReadInt(key, "WindowsInstaller") == 1;
        var command = (key.GetValue("UninstallString") as string ?? string.Empty).Trim();
        // With no UninstallString, an MSI entry whose key name begins with "{" gets a command
        // built from that name, such as "MsiExec.exe /X{...}".
        if (command.Length == 0 && windowsInstaller && keyName.StartsWith('{'))
            command = "MsiExec.exe /X" + keyName;
        if (command.Length == 0) return null;

        var installLocation = (key.GetValue("InstallLocation") as string ?? string.Empty).Trim().Trim('"');
        var displayIcon = (key.GetValue("DisplayIcon") as string ?? string.Empty).Trim();
        // DisplayIcon is often "path,index"; only the part before the first comma is kept, with
        // its quotes removed.
        var iconPath = displayIcon.Split(',')[0].Trim().Trim('"');
        var mainExecutable = iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Environment.ExpandEnvironmentVariables(iconPath) : string.Empty;

        var item = new InstalledAppItem
        {
            Name = name,
            Version = (key.GetValue("DisplayVersion") as string ?? string.Empty).Trim(),
            Publisher = (key.GetValue("Publisher") as string ?? string.Empty).Trim(),
            InstallLocation = installLocation,
            InstallDate = ParseInstallDate(key.GetValue("InstallDate") as string),
            EstimatedSizeBytes = Math.Max(0, (long)ReadInt(key, "EstimatedSize")) * 1024,
            IsSystemComponent = ReadInt(key, "SystemComponent") == 1,
            IsGalnoNorSelf = name.Contains("GalnoNor", StringComparison.OrdinalIgnoreCase),
            RegistryEntryId = id,
            UninstallCommand = command,
            IsWindowsInstaller = windowsInstaller
        };
        return new UninstallEntry(id, item, mainExecutable);
    }

    private static int ReadInt(RegistryKey key, string name)
    {
        var value = key.GetValue(name);
        // Accepts a DWORD value or a numeric string; any other type or text reads as 0.
        return value switch
        {
            int number => number,
            string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };
    }

    /// <summary>InstallDate is registered as yyyyMMdd.</summary>
    private static DateTime? ParseInstallDate(string? value)
        => DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
