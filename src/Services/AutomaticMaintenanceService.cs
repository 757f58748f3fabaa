/*
 * Runs one maintenance pass. First it checks the plan and takes a session-scoped named semaphore
 * as a try-lock. It then runs a Smart Scan and a before-state assessment, copies the evidence
 * enabled in the saved settings into a run result, optionally cleans only the categories that pass
 * a local filter, and optionally rescans to measure the after state. Finally it derives a
 * recommendation count, an outcome string and a summary, and appends the run to a capped JSON
 * history. Settings and history files are accessed only through one static in-process gate, and
 * writes go to a temp file that is then moved over the target.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

// AutomaticMaintenanceService coordinates a one-click read-first maintenance
// pass. It always collects fresh evidence (Smart Scan, startup, Windows
// reliability, storage pressure, software updates, and driver/update health),
// then applies a finite cleanup action only when the user has opted in and the
// shared Cleanup engine deems the exact target safe. High-impact repair work
// remains in explicit experimental/manual tools.
public sealed class AutomaticMaintenanceService
{
    /// <summary>
    /// One static gate serializes every settings and history file access across all instances in
    /// this process; the named semaphore covers other processes.
    /// </summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);
    /// <summary>
    /// Indented output keeps both state files readable by hand; the same options are used to read
    /// them back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The constructor fixes these paths per user, so every instance reads and writes the same two
    /// files and depends on the static gate to keep them serialized.
    /// </summary>
    private readonly string _stateDirectory;
    private readonly string _settingsPath;
    private readonly string _historyPath;
    /// <summary>
    /// Each instance creates its own scan, cleanup and update services, while the assessment
    /// coordinator is a shared singleton instance.
    /// </summary>
    private readonly SmartScanService _smartScanService = new();
    private readonly CleanupService _cleanupService = new();
    private readonly GalnoNorAssessmentCoordinator _assessmentCoordinator = GalnoNorAssessmentCoordinator.Instance;
    private readonly SoftwareUpdateService _softwareUpdateService = new();
    /// <summary>
    /// Applied on each append: the list is cut back to the 50 most recently inserted runs.
    /// </summary>
    private const int MaxHistoryEntries = 50;
    /// <summary>
    /// The Local\ prefix scopes the semaphore to the current session, so manual and scheduled runs in
    /// the same session exclude each other.
    /// </summary>
    private const string MaintenanceSemaphoreName = @"Local\GalnoNor-PC-Optimizer-Automatic-Maintenance";

    public AutomaticMaintenanceService()
    {
        _stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");
        _settingsPath = Path.Combine(_stateDirectory, "automatic-maintenance-settings.json");
        _historyPath = Path.Combine(_stateDirectory, "automatic-maintenance-history.json");
        // Created here, and again before each settings save, so the temp-file write in
        // WriteJsonAtomicAsync has a folder to write into.
        Directory.CreateDirectory(_stateDirectory);
    }

    /// <summary>
    /// Returns defaults when the file is missing, deserializes to null, or cannot be read or
    /// parsed, so a corrupt settings file yields defaults instead of an exception. The gate keeps
    /// the read from overlapping a save in this process.
    /// </summary>
    public async Task<AutomaticMaintenanceSettings> GetSettingsAsync()
    {
        await FileGate.WaitAsync();
        try
        {
            if (!File.Exists(_settingsPath))
                return new AutomaticMaintenanceSettings();

            var json = await File.ReadAllTextAsync(_settingsPath);
            return JsonSerializer.Deserialize<AutomaticMaintenanceSettings>(json, JsonOptions) ?? new AutomaticMaintenanceSettings();
        }
        catch
        {
            return new AutomaticMaintenanceSettings();
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// A null argument is rejected before any file work. UpdatedAt is stamped on the caller's own
    /// object before the gate is taken, so the caller keeps the new timestamp.
    /// </summary>
    public async Task SaveSettingsAsync(AutomaticMaintenanceSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        settings.UpdatedAt = DateTimeOffset.Now;
        await FileGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_stateDirectory);
            await WriteJsonAtomicAsync(_settingsPath, settings);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Sorts newest first by CompletedAt rather than relying on file order. It clamps count to at
    /// least 1, so a count of 0 or -5 still returns one run when history exists; with 50 stored
    /// runs and the default count, the 20 latest come back.
    /// </summary>
    public async Task<List<AutomaticMaintenanceRunResult>> GetHistoryAsync(int count = 20)
    {
        await FileGate.WaitAsync();
        try
        {
            return (await ReadHistoryInternalAsync())
                .OrderByDescending(item => item.CompletedAt)
                .Take(Math.Max(1, count))
                .ToList();
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// If the plan lacks the feature, returns a failed result without writing history. Otherwise a
    /// history entry is appended on the already-running, completed, canceled and failed paths.
    /// Cancellation is rethrown after recording; other exceptions come back as a failed result.
    /// </summary>
    public async Task<AutomaticMaintenanceRunResult> RunAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Initialization is awaited before the entitlement check reads the plan state.
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.AutomaticMaintenance))
        {
            return new AutomaticMaintenanceRunResult
            {
                StartedAt = DateTimeOffset.Now,
                CompletedAt = DateTimeOffset.Now,
                Success = false,
                Summary = "Automatic Maintenance requires GalnoNor Plus or Pro.",
                ErrorMessage = "The current plan does not include Automatic Maintenance.",
                VerificationOutcome = "Could not verify"
            };
        }

        // Declared outside the try so the finally block can reach both, whether creating the
        // semaphore, waiting on it or the run itself fails.
        Semaphore? maintenanceSemaphore = null;
        var ownsMaintenanceSemaphore = false;
        var run = new AutomaticMaintenanceRunResult { StartedAt = DateTimeOffset.Now };
        try
        {
            // The named constructor opens the semaphore if another run already created it, or
            // creates it with one free slot; either way, all runs in the session compete for that
            // single slot.
            maintenanceSemaphore = new Semaphore(1, 1, MaintenanceSemaphoreName);
            try
            {
                // A zero timeout makes this a try-lock: a second run gets an immediate false and
                // is rejected instead of queueing behind the first.
                ownsMaintenanceSemaphore = maintenanceSemaphore.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // A prior process exited without releasing the mutex; GalnoNor can
                // safely use data protected by that mutex after taking ownership.
                ownsMaintenanceSemaphore = true;
            }

            // The rejected attempt is still written to history so the user can see why nothing
            // happened. It returns with Success false and no VerificationOutcome assigned.
            if (!ownsMaintenanceSemaphore)
            {
                run.CompletedAt = DateTimeOffset.Now;
                run.Success = false;
                run.Summary = "Automatic Maintenance is already running.";
                run.ErrorMessage = "GalnoNor prevented a second manual or scheduled maintenance run from operating at the same time.";
                await AppendHistoryAsync(run);
                return run;
            }

            // Settings are read once per run, so a save made while the run is in progress does not
            // change this run.
            var settings = await GetSettingsAsync();
            // BuildRunSummary uses this flag to choose between the disabled wording and the
            // attempted or not-needed wordings.
            run.CleanupEnabled = settings.AutoCleanupRecommended;

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Running maintenance Smart Scan...");
            // This before scan supplies the free-space, recommended-cleanup and drive-health
            // baselines that EvaluateVerificationOutcome later compares against.
            var before = await _smartScanService.RunAsync(progress, cancellationToken);

            var beforeAssessment = await CollectMaintenanceAssessmentAsync(
                "Automatic Maintenance before-state",
                false,
                progress,
                cancellationToken);
            await PopulateReadOnlyMaintenanceEvidenceAsync(run, beforeAssessment, settings, progress, cancellationToken);

            // Set only after the scan, the assessment and the evidence pass all finish, so a
            // failure in any of them leaves it false.
            run.ScanCompleted = true;
            run.BeforeFreeBytes = before.SystemDriveFreeBytes;
            run.BeforeRecommendedCleanupBytes = before.CleanupRecommendedBytes;
            run.DriveHealthAttentionCount = before.DriveHealthAttentionCount;

            cancellationToken.ThrowIfCancellationRequested();
            CleanupExecutionResult? cleanupResult = null;

            // Cleanup is reached only when the saved setting is on; otherwise the pass deletes
            // nothing.
            if (settings.AutoCleanupRecommended)
            {
                progress?.Report("Refreshing safe cleanup candidates...");
                var cleanupScan = await _cleanupService.ScanAsync(progress, cancellationToken);

                // Re-apply the exact Cleanup ViewModel policy here. Never let a
                // backend convenience helper decide whether an item is recommended.
                var safeCategories =
                    cleanupScan.Categories
                        .Where(category => category.IsRecommended
                            && !category.IsRecycleBin
                            && category.HasEligibleItems)
                        .ToList();

                // Every scanned category's selection flag is overwritten, so categories outside
                // the safe list are explicitly deselected rather than left as the scan returned
                // them.
                foreach (var category in cleanupScan.Categories)
                    category.IsSelected = safeCategories.Contains(category);

                // When no category qualifies, CleanupAttempted stays false, and BuildRunSummary
                // then reports that no cleanup was needed.
                if (safeCategories.Count > 0)
                {
                    run.CleanupAttempted = true;
                    progress?.Report($"Cleaning {safeCategories.Count} recommended safe {(safeCategories.Count == 1 ? "category" : "categories")}...");
                    cleanupResult = await _cleanupService.CleanAsync(
                        safeCategories,
                        progress,
                        cancellationToken);

                    // Counts as performed if anything was deleted or any bytes were reclaimed; for
                    // example, 0 files with 4096 reclaimed bytes still counts.
                    run.CleanupPerformed = cleanupResult.FilesDeleted > 0 || cleanupResult.ReclaimedBytes > 0;
                    run.ReclaimedBytes = cleanupResult.ReclaimedBytes;
                    run.FilesDeleted = cleanupResult.FilesDeleted;
                    run.FilesSkipped = cleanupResult.FilesSkipped;
                }
                else
                {
                    progress?.Report("No recommended safe cleanup items were found.");
                }
            }

            // With verification on, a second Smart Scan and a forced-refresh assessment supply the
            // after values, and the drive-health count is replaced with the after figure.
            if (settings.VerifyAfterMaintenance)
            {
                progress?.Report("Verifying maintenance result...");
                var after = await _smartScanService.RunAsync(progress, cancellationToken);
                run.AfterFreeBytes = after.SystemDriveFreeBytes;
                run.AfterRecommendedCleanupBytes = after.CleanupRecommendedBytes;
                run.DriveHealthAttentionCount = after.DriveHealthAttentionCount;
                var afterAssessment = await CollectMaintenanceAssessmentAsync(
                    "Automatic Maintenance verification",
                    true,
                    progress,
                    cancellationToken);
                ApplyAfterAssessmentEvidence(run, afterAssessment);
            }
            else
            {
                // Without verification, the after fields copy the before figures, so free space
                // and recommended bytes show no change, and Improved can then come only from
                // ReclaimedBytes above 0.
                run.AfterFreeBytes = before.SystemDriveFreeBytes;
                run.AfterRecommendedCleanupBytes = before.CleanupRecommendedBytes;
                run.DriveHealthAttentionCount = before.DriveHealthAttentionCount;
                // The before assessment goes through the same path as the verification assessment,
                // so both branches fill the after-evidence fields the same way.
                ApplyAfterAssessmentEvidence(run, beforeAssessment);
            }

            // Order matters here. Success must be true before EvaluateVerificationOutcome runs,
            // because it returns Could not verify otherwise. The count and the outcome must both
            // be set before BuildRunSummary embeds them.
            run.RecommendationsFound = CountRecommendations(run);
            run.Success = true;
            run.VerificationOutcome = EvaluateVerificationOutcome(run);
            run.CompletedAt = DateTimeOffset.Now;
            run.Summary = BuildRunSummary(run);

            try
            {
                // Automation rules run only after the outcome is final. Any exception they throw
                // is logged and does not turn a completed maintenance run into a failure.
                await new AutomationRuleService().EvaluateAsync(true, progress, cancellationToken);
            }
            catch (Exception exception)
            {
                GalnoNorDiagnosticLogService.LogException("AutomationRules.AfterMaintenance", exception);
            }

            await AppendHistoryAsync(run);
            progress?.Report("Automatic Maintenance complete.");
            return run;
        }
        catch (OperationCanceledException)
        {
            // The canceled run is recorded in history and then rethrown, so the caller sees the
            // cancellation while the history still shows the stopped run.
            run.CompletedAt = DateTimeOffset.Now;
            run.Success = false;
            run.Summary = "Automatic Maintenance was canceled.";
            run.ErrorMessage = "The maintenance run was stopped before completion. GalnoNor did not start any Startup or Repair Tools actions.";
            run.VerificationOutcome = "Could not verify";
            await AppendHistoryAsync(run);
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception becomes a returned failed result carrying the exception message,
            // rather than propagating to the caller.
            run.CompletedAt = DateTimeOffset.Now;
            run.Success = false;
            run.Summary = "Automatic Maintenance needs review.";
            run.ErrorMessage = exception.Message;
            run.VerificationOutcome = "Could not verify";
            await AppendHistoryAsync(run);
            return run;
        }
        finally
        {
            // Release only when ownership was taken; releasing an untaken semaphore would free a
            // slot another run holds, and any release error is swallowed so Dispose still runs.
            if (ownsMaintenanceSemaphore && maintenanceSemaphore is not null)
            {
                try { maintenanceSemaphore.Release(); }
                catch { }
            }
            // Dispose closes this handle in every case, whether or not the slot was taken.
            maintenanceSemaphore?.Dispose();
        }
    }

    /// <summary>
    /// Lists each run's stored fields as they are. It touches neither files nor the gate, so
    /// callers can pass runs from GetHistoryAsync or any other list.
    /// </summary>
    public string BuildReport(IEnumerable<AutomaticMaintenanceRunResult> runs)
    {
        // The runs are sorted and materialized once, so the count line and the loop below use the
        // same ordered list.
        var materialized = runs.OrderByDescending(item => item.CompletedAt).ToList();
        var builder = new StringBuilder();

        builder.AppendLine("GalnoNor PC Optimizer - Automatic Maintenance Report");
        builder.AppendLine("====================================================");
        builder.AppendLine();
        builder.AppendLine($"Generated: {DateTimeOffset.Now.ToLocalTime():F}");
        builder.AppendLine($"Runs shown: {materialized.Count}");
        builder.AppendLine();
        builder.AppendLine("SAFETY POLICY");
        builder.AppendLine("-------------");
        builder.AppendLine("Automatic Maintenance always runs a read-only Smart Scan.");
        builder.AppendLine("Optional automatic cleanup is limited to the same fresh-scan, recommended safe cleanup categories used by GalnoNor Cleanup.");
        builder.AppendLine("Recycle Bin and optional cleanup categories are excluded from automatic cleanup.");
        builder.AppendLine("Automatic Maintenance never disables startup apps, runs SFC/DISM repairs, resets Winsock/TCP/IP, changes drivers, or restarts Windows.");
        builder.AppendLine("A cross-process lock prevents manual and scheduled maintenance from running simultaneously.");
        builder.AppendLine();
        builder.AppendLine("RUN HISTORY");
        builder.AppendLine("-----------");

        foreach (var run in materialized)
        {
            builder.AppendLine($"{run.CompletedAt.ToLocalTime():F}");
            builder.AppendLine($"  Status: {run.StatusText}");
            builder.AppendLine($"  Mode: {run.CleanupModeText}");
            builder.AppendLine($"  Summary: {run.Summary}");
            builder.AppendLine($"  Free space before: {CleanupService.FormatBytes(run.BeforeFreeBytes)}");
            builder.AppendLine($"  Free space after: {CleanupService.FormatBytes(run.AfterFreeBytes)}");
            builder.AppendLine($"  Recommended cleanup before: {CleanupService.FormatBytes(run.BeforeRecommendedCleanupBytes)}");
            builder.AppendLine($"  Recommended cleanup after: {CleanupService.FormatBytes(run.AfterRecommendedCleanupBytes)}");
            builder.AppendLine($"  Reclaimed: {CleanupService.FormatBytes(run.ReclaimedBytes)}");
            builder.AppendLine($"  Files removed: {run.FilesDeleted}");
            builder.AppendLine($"  Files skipped: {run.FilesSkipped}");
            builder.AppendLine($"  Drive-health attention count: {run.DriveHealthAttentionCount}");
            builder.AppendLine($"  Startup: {run.StartupSummary}");
            builder.AppendLine($"  Windows reliability: {run.ReliabilitySummary}");
            builder.AppendLine($"  Storage pressure: {run.StoragePressureSummary}");
            builder.AppendLine($"  Software updates: {run.SoftwareUpdateSummary}");
            builder.AppendLine($"  Driver/update health: {run.DriverHealthSummary}");
            builder.AppendLine($"  Recommendations found: {run.RecommendationsFound}");
            builder.AppendLine($"  Verification outcome: {run.VerificationOutcome}");
            // Only runs with a non-blank error message get the Error / note line.
            if (!string.IsNullOrWhiteSpace(run.ErrorMessage))
                builder.AppendLine($"  Error / note: {run.ErrorMessage}");
            builder.AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes the BuildReport text to the user's Documents folder and returns the full path of the
    /// new file.
    /// </summary>
    public async Task<string> SaveReportAsync(IEnumerable<AutomaticMaintenanceRunResult> runs)
    {
        var reportDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalnoNor Reports");
        Directory.CreateDirectory(reportDirectory);

        // The file name carries the local time to the second.
        var path = Path.Combine(
            reportDirectory,
            $"GalnoNor-Automatic-Maintenance-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

        await File.WriteAllTextAsync(path, BuildReport(runs));
        return path;
    }

    internal static string EvaluateVerificationOutcomeForValidation(AutomaticMaintenanceRunResult run)
    {
        // Test-only seam: validates the canonical outcome without starting stores.
        return EvaluateVerificationOutcome(run);
    }

    internal static bool IsHighImpactAutomaticActionForValidation(string actionName)
    {
        // Test-only seam: classifies action text as high impact by keyword.
        var value = actionName ?? string.Empty;
        // Matching is a case-insensitive substring test, so any text that contains a keyword
        // counts; for example, "Restart Explorer" matches "restart". A null name becomes empty and
        // matches nothing.
        return new[] { "uninstall", "driver install", "repair", "startup disable", "registry", "service disable", "network reset", "restart", "reboot" }
            .Any(word => value.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order decides precedence: a failed run gives Could not verify, then a pending restart wins,
    /// then any improvement, and ScanCompleted is checked only when nothing improved. Example:
    /// Success true, no restart pending, 0 reclaimed, 100 bytes free before and 150 after gives
    /// Improved.
    /// </summary>
    private static string EvaluateVerificationOutcome(AutomaticMaintenanceRunResult run)
    {
        if (!run.Success) return "Could not verify";
        if (run.RestartPending) return "Restart required";

        var cleanupImproved = run.ReclaimedBytes > 0
            || run.AfterRecommendedCleanupBytes < run.BeforeRecommendedCleanupBytes
            || run.AfterFreeBytes > run.BeforeFreeBytes;
        if (cleanupImproved) return "Improved";

        // An improvement is accepted even when ScanCompleted is false; the flag only decides
        // between the two outcomes that show no improvement.
        if (!run.ScanCompleted) return "Could not verify";
        return "No measurable change";
    }

    /// <summary>
    /// Counts areas, not items: 3 high-impact startup entries plus 2 reliability incidents give 2.
    /// Driver attention and pending Windows updates share a single area.
    /// </summary>
    private static int CountRecommendations(AutomaticMaintenanceRunResult run)
    {
        var count = 0;
        if (run.StartupHighImpactCount > 0) count++;
        if (run.ReliabilityAttentionCount > 0) count++;
        if (run.DriveHealthAttentionCount > 0) count++;
        if (run.SoftwareUpdatesAvailable > 0) count++;
        if (run.DriverAttentionCount > 0 || run.PendingWindowsUpdateCount > 0) count++;
        return count;
    }

    /// <summary>
    /// The before and verification assessments request the same six components; only the reason
    /// text and the refresh flag differ.
    /// </summary>
    private async Task<GalnoNorAssessmentSession> CollectMaintenanceAssessmentAsync(
        string reason,
        bool forceRefresh,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var request = new GalnoNorAssessmentRequest
        {
            Reason = reason,
            ForceRefresh = forceRefresh,
            RequestedComponents = new List<GalnoNorAssessmentComponentKind>
            {
                GalnoNorAssessmentComponentKind.Storage,
                GalnoNorAssessmentComponentKind.WindowsReliability,
                GalnoNorAssessmentComponentKind.DriverAndUpdateHealth,
                GalnoNorAssessmentComponentKind.Startup,
                GalnoNorAssessmentComponentKind.Cleanup,
                GalnoNorAssessmentComponentKind.Monitoring
            }
        };

        return await _assessmentCoordinator.AssessAsync(
            request,
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Each block fills its fields only when its setting is on and the assessment returned that
    /// component. Otherwise the summary reads Not checked and its counts are not assigned here.
    /// </summary>
    private async Task PopulateReadOnlyMaintenanceEvidenceAsync(
        AutomaticMaintenanceRunResult run,
        GalnoNorAssessmentSession assessment,
        AutomaticMaintenanceSettings settings,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (settings.CheckStartupChanges && assessment.Startup is not null)
        {
            run.StartupEnabledCount = assessment.Startup.EnabledCount;
            run.StartupHighImpactCount = assessment.Startup.HighMeasuredImpactCount;
            run.StartupSummary = $"{run.StartupEnabledCount} enabled • {run.StartupHighImpactCount} high measured impact";
        }
        else
        {
            run.StartupSummary = "Not checked";
        }

        if (settings.CheckWindowsReliability && assessment.WindowsReliability is not null)
        {
            var reliability = assessment.WindowsReliability;
            run.ReliabilityStatus = reliability.StatusText;
            // Adds the four incident figures into one total that mixes 7-day and 30-day spans; for
            // example, 2 app failures, 1 unexpected shutdown, 0 bug checks and 1 update failure
            // give 4.
            run.ReliabilityAttentionCount =
                reliability.ApplicationFailuresLast7Days
                + reliability.UnexpectedShutdownIncidentsLast7Days
                + reliability.BugChecksLast30Days
                + reliability.WindowsUpdateFailuresLast7Days;
            run.ReliabilitySummary = $"{reliability.StatusText} • {run.ReliabilityAttentionCount} health-relevant incident(s) in current evidence";
        }
        else
        {
            run.ReliabilitySummary = "Not checked";
        }

        if (settings.CheckStoragePressure && assessment.Storage is not null)
        {
            var drive = assessment.Storage.SystemDrive;
            run.StoragePressureSummary = $"{drive.StateText} • {drive.FreeText} free • {drive.UsedPercentText}";
        }
        else
        {
            run.StoragePressureSummary = "Not checked";
        }

        if (settings.CheckDriverHealth && assessment.DriverAndUpdateHealth is not null)
        {
            var health = assessment.DriverAndUpdateHealth;
            run.DriverAttentionCount = health.DriverAttentionCount;
            run.PendingWindowsUpdateCount = health.PendingUpdateCount;
            // Within a run, RestartPending comes from driver and update health evidence, set here
            // or in ApplyAfterAssessmentEvidence. When true, it makes the outcome Restart
            // required.
            run.RestartPending = health.RestartPending;
            run.DriverHealthSummary = $"{health.OverallStatusText} • {health.DriverAttentionCount} driver attention • {health.PendingUpdateCount} Windows update(s)";
        }
        else
        {
            run.DriverHealthSummary = "Not checked";
        }

        // The update scan runs directly rather than through the assessment coordinator. A failed
        // scan records zero updates, so it adds no recommendation area.
        if (settings.CheckSoftwareUpdates)
        {
            progress?.Report("Checking supported application updates...");
            var updates = await _softwareUpdateService.ScanAsync(cancellationToken);
            run.SoftwareUpdatesAvailable = updates.Succeeded ? updates.UpdateCount : 0;
            run.SecurityRelevantSoftwareUpdates = updates.Succeeded ? updates.SecurityRelevantCount : 0;
            run.SoftwareUpdateSummary = updates.Succeeded
                ? $"{updates.UpdateCount} available • {updates.SecurityRelevantCount} security-relevant review(s)"
                : "Update check unavailable • no automatic install attempted";
        }
        else
        {
            run.SoftwareUpdateSummary = "Not checked";
        }
    }

    /// <summary>
    /// Applies evidence for each component the assessment carries, without consulting settings.
    /// Startup and software-update fields keep the values set in the before pass.
    /// </summary>
    private static void ApplyAfterAssessmentEvidence(
        AutomaticMaintenanceRunResult run,
        GalnoNorAssessmentSession assessment)
    {
        if (assessment.Storage is not null)
        {
            var drive = assessment.Storage.SystemDrive;
            run.StoragePressureSummary = $"{drive.StateText} • {drive.FreeText} free • {drive.UsedPercentText}";
        }

        if (assessment.DriverAndUpdateHealth is not null)
        {
            var health = assessment.DriverAndUpdateHealth;
            run.DriverAttentionCount = health.DriverAttentionCount;
            run.PendingWindowsUpdateCount = health.PendingUpdateCount;
            run.RestartPending = health.RestartPending;
            run.DriverHealthSummary = $"{health.OverallStatusText} • {health.DriverAttentionCount} driver attention • {health.PendingUpdateCount} Windows update(s)";
        }

        if (assessment.WindowsReliability is not null)
        {
            var reliability = assessment.WindowsReliability;
            run.ReliabilityStatus = reliability.StatusText;
            run.ReliabilityAttentionCount =
                reliability.ApplicationFailuresLast7Days
                + reliability.UnexpectedShutdownIncidentsLast7Days
                + reliability.BugChecksLast30Days
                + reliability.WindowsUpdateFailuresLast7Days;
            run.ReliabilitySummary = $"{reliability.StatusText} • {run.ReliabilityAttentionCount} health-relevant incident(s) in current evidence";
        }
    }

    /// <summary>
    /// Picks one of three cleanup wordings: disabled, enabled but not attempted, or attempted with
    /// totals. For example, an attempt that removed 5 files and skipped 2 reads as the formatted
    /// byte total followed by 5 item(s) removed; 2 skipped.
    /// </summary>
    private static string BuildRunSummary(AutomaticMaintenanceRunResult run)
    {
        var cleanupSummary = !run.CleanupEnabled
            ? "No automatic cleanup was enabled."
            : !run.CleanupAttempted
                ? "No approved safe cleanup was needed."
                : $"{CleanupService.FormatBytes(run.ReclaimedBytes)} safely recovered; {run.FilesDeleted} item(s) removed; {run.FilesSkipped} skipped.";

        var evidence = $"{cleanupSummary} {run.RecommendationsFound} recommendation area(s) need review.";
        return $"{evidence} Verification: {run.VerificationOutcome}. High-impact changes were not performed automatically.";
    }

    /// <summary>
    /// Reads, prepends and rewrites under the gate so concurrent appends in this process cannot
    /// drop each other's entries. The newest run is inserted first, so trimming to 50 removes the
    /// oldest inserts from the end.
    /// </summary>
    private async Task AppendHistoryAsync(AutomaticMaintenanceRunResult run)
    {
        await FileGate.WaitAsync();
        try
        {
            var history = await ReadHistoryInternalAsync();
            history.Insert(0, run);

            if (history.Count > MaxHistoryEntries)
                history = history.Take(MaxHistoryEntries).ToList();

            await WriteJsonAtomicAsync(_historyPath, history);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Both callers hold the gate. A missing, null or unparsable file yields an empty list, so a
    /// corrupt history is replaced on the next append.
    /// </summary>
    private async Task<List<AutomaticMaintenanceRunResult>> ReadHistoryInternalAsync()
    {
        try
        {
            if (!File.Exists(_historyPath))
                return new List<AutomaticMaintenanceRunResult>();

            var json = await File.ReadAllTextAsync(_historyPath);
            return JsonSerializer.Deserialize<List<AutomaticMaintenanceRunResult>>(json, JsonOptions)
                   ?? new List<AutomaticMaintenanceRunResult>();
        }
        catch
        {
            return new List<AutomaticMaintenanceRunResult>();
        }
    }

    /// <summary>
    /// The full JSON is written to a sibling .tmp file and then moved over the target, so the
    /// target is replaced in one move rather than rewritten in place.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value)
    {
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(value, JsonOptions);
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
    }
}
