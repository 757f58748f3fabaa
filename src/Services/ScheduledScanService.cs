/*
 * Keeps an unattended scan schedule for the current Windows user. It saves the schedule, registers
 * it as a Task Scheduler task through schtasks.exe, reads the task back through PowerShell to
 * grade its health, and performs the scan when the process is launched with the scheduled
 * argument. Settings, run history and the alert list are JSON files under local app data, and they
 * are read and written only while holding one static semaphore. A scheduled run appends history,
 * raises run alerts, and then publishes driver follow-up reminders. Health results feed
 * EvaluateMonitoringAlertsAsync, which resolves recovered task-health alerts before adding new
 * ones. New alerts are deduplicated by key and may also raise a Windows notification, subject to
 * severity routing and quiet hours.
 */
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using WindowsAppNotificationBuilder = Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder;
using WindowsAppNotificationButton = Microsoft.Windows.AppNotifications.Builder.AppNotificationButton;
using GalnoNor.Optimizer.Diagnostics;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Every instance builds the same file paths, so separate instances in one process work on the same
/// files and are kept apart only by the static FileGate.
/// </summary>
public sealed class ScheduledScanService
{
    /// <summary>
    /// IsScheduledScanLaunch looks for this argument in the command line, ignoring case.
    /// CreateOrUpdateScheduleAsync writes it after the quoted executable in the task action. The
    /// health check only tests that the task's arguments contain it as a substring.
    /// </summary>
    public const string ScheduledScanArgument = "--galnonor-scheduled-scan";
    /// <summary>
    /// Used in two places: to build the full alias path under WindowsApps, and as the file-name
    /// fallback in IsExpectedTaskAction when the task's full path differs from the expected one.
    /// </summary>
    public const string ExecutionAliasName = "galnonoroptimizer.exe";
    /// <summary>
    /// Used wherever the stored task name is null or whitespace, so schtasks and PowerShell always
    /// receive a name.
    /// </summary>
    public const string DefaultTaskName = "GalnoNor PC Optimizer - Scheduled Scan";

    /// <summary>
    /// AppendHistoryAsync cuts stored history to the newest 50 entries. Health and alert evaluation
    /// read the same number, so together they look at the whole stored history.
    /// </summary>
    private const int MaxHistoryEntries = 50;
    /// <summary>
    /// A hard ceiling on the stored alert list. AddAlertIfNewAsync truncates to it, and it is the
    /// upper clamp for the user-set MaxAlertHistoryEntries.
    /// </summary>
    private const int AbsoluteMaxAlertEntries = 500;
    /// <summary>
    /// The Local\ prefix puts the named mutex in the current session's namespace. The overlap guard
    /// in RunScheduledScanAsync therefore only sees runs started in the same session.
    /// </summary>
    private const string ScheduledRunMutexName = @"Local\GalnoNor-PC-Optimizer-Scheduled-Scan";

    /// <summary>
    /// Count 1 makes this a lock shared by every instance in the process. It is not re-entrant, so
    /// a method that holds it must only call the ...InternalAsync readers, which take no lock.
    /// Calling a public getter while holding it would wait forever.
    /// </summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);
    /// <summary>
    /// Shared by every read and write of the state files. Indented output keeps the files readable
    /// by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The per-user folder that holds all five state files. The constructor creates it.
    /// </summary>
    private readonly string _stateDirectory;
    private readonly string _settingsPath;
    private readonly string _historyPath;
    /// <summary>
    /// A plain text log that WriteErrorAsync appends to without taking FileGate.
    /// </summary>
    private readonly string _backgroundErrorPath;
    private readonly string _alertSettingsPath;
    private readonly string _alertHistoryPath;
    /// <summary>
    /// Used only when the saved mode is not the automatic maintenance profile.
    /// </summary>
    private readonly SmartScanService _smartScanService = new();

    public ScheduledScanService()
    {
        _stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        _settingsPath = Path.Combine(_stateDirectory, "scheduled-scan-settings.json");
        _historyPath = Path.Combine(_stateDirectory, "scheduled-scan-history.json");
        _backgroundErrorPath = Path.Combine(_stateDirectory, "scheduled-scan-errors.log");
        _alertSettingsPath = Path.Combine(_stateDirectory, "scheduled-alert-settings.json");
        _alertHistoryPath = Path.Combine(_stateDirectory, "scheduled-alert-history.json");

        // The folder is created eagerly here. Several writers also call CreateDirectory before
        // writing, so a folder deleted after construction is restored.
        Directory.CreateDirectory(_stateDirectory);
    }

    /// <summary>
    /// Reads the process-wide command line rather than arguments passed to Main, so any code in the
    /// process can ask. The argument may appear in any position.
    /// </summary>
    public static bool IsScheduledScanLaunch()
    {
        return Environment.GetCommandLineArgs()
            .Any(arg => arg.Equals(ScheduledScanArgument, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a fresh default object when the file is missing or any read or parse step throws.
    /// Callers cannot tell a corrupt file from an absent one.
    /// </summary>
    public async Task<ScheduledScanSettings> GetSettingsAsync()
    {
        await FileGate.WaitAsync();
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new ScheduledScanSettings();
            }

            var json = await File.ReadAllTextAsync(_settingsPath);
            var settings = JsonSerializer.Deserialize<ScheduledScanSettings>(json, JsonOptions)
                         ?? new ScheduledScanSettings();

            // Only a successfully parsed file gets this fallback. Defaults returned on the other
            // paths skip it, which is why callers apply the same DefaultTaskName fallback again.
            if (string.IsNullOrWhiteSpace(settings.TaskName))
            {
                settings.TaskName = DefaultTaskName;
            }

            return settings;
        }
        catch
        {
            return new ScheduledScanSettings();
        }
        finally
        {
            // Releasing in finally keeps the gate usable even when reading or parsing throws.
            // Otherwise every later file operation in the process would wait forever.
            FileGate.Release();
        }
    }

    /// <summary>
    /// Sorts newest first by CompletedAt, then takes count items. A count below 1 is treated as 1,
    /// so GetHistoryAsync(0) still returns the newest entry if one exists.
    /// </summary>
    public async Task<List<ScheduledScanRunResult>> GetHistoryAsync(int count = 20)
    {
        await FileGate.WaitAsync();
        try
        {
            var history = await ReadHistoryInternalAsync();
            return history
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
    /// Applies the same normalisation as SaveAlertSettingsAsync, so a hand-edited file is pulled
    /// into range on read. For example, a retention of 0 days becomes 1, 900 becomes 365, and a
    /// history limit of 10 becomes 25. Any failure returns defaults without these clamps.
    /// </summary>
    public async Task<ScheduledAlertSettings> GetAlertSettingsAsync()
    {
        await FileGate.WaitAsync();
        try
        {
            if (!File.Exists(_alertSettingsPath))
            {
                return new ScheduledAlertSettings();
            }

            var json = await File.ReadAllTextAsync(_alertSettingsPath);
            var settings = JsonSerializer.Deserialize<ScheduledAlertSettings>(json, JsonOptions)
                         ?? new ScheduledAlertSettings();
            // A threshold of at least 1 means a maintenance run with zero skipped files can never
            // raise the cleanup alert.
            settings.CleanupSkippedThreshold = Math.Max(1, settings.CleanupSkippedThreshold);
            // An out-of-range quiet-hours time, such as a negative value or one of a day or more,
            // falls back to 02:00 through NormalizeTimeOfDay.
            settings.QuietHoursStart = NormalizeTimeOfDay(settings.QuietHoursStart);
            settings.QuietHoursEnd = NormalizeTimeOfDay(settings.QuietHoursEnd);
            settings.ResolvedAlertRetentionDays = Math.Clamp(settings.ResolvedAlertRetentionDays, 1, 365);
            settings.MaxAlertHistoryEntries = Math.Clamp(settings.MaxAlertHistoryEntries, 25, AbsoluteMaxAlertEntries);
            return settings;
        }
        catch
        {
            return new ScheduledAlertSettings();
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Normalises and stamps the caller's object before taking the gate. The caller therefore sees
    /// the clamped values and the new UpdatedAt even if the write later fails.
    /// </summary>
    public async Task SaveAlertSettingsAsync(ScheduledAlertSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        settings.CleanupSkippedThreshold = Math.Max(1, settings.CleanupSkippedThreshold);
        settings.QuietHoursStart = NormalizeTimeOfDay(settings.QuietHoursStart);
        settings.QuietHoursEnd = NormalizeTimeOfDay(settings.QuietHoursEnd);
        settings.ResolvedAlertRetentionDays = Math.Clamp(settings.ResolvedAlertRetentionDays, 1, 365);
        settings.MaxAlertHistoryEntries = Math.Clamp(settings.MaxAlertHistoryEntries, 25, AbsoluteMaxAlertEntries);
        settings.UpdatedAt = DateTimeOffset.Now;

        await FileGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_stateDirectory);
            await WriteJsonAtomicAsync(_alertSettingsPath, settings);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// ApplyAlertRetentionAsync takes and releases FileGate itself. It has to finish before this
    /// method acquires the gate, because waiting on the gate a second time here would deadlock.
    /// </summary>
    public async Task<List<ScheduledAlertItem>> GetAlertsAsync(int count = 50)
    {
        // Apply retention before returning data so stale history is not shown.
        await ApplyAlertRetentionAsync();

        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            return alerts
                .OrderByDescending(item => item.CreatedAt)
                .Take(Math.Max(1, count))
                .ToList();
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Prunes in two passes and returns how many alerts were dropped. The first pass removes
    /// resolved alerts older than the retention window. The second drops the oldest remaining
    /// resolved alerts until the total fits the history limit.
    /// </summary>
    public async Task<int> ApplyAlertRetentionAsync()
    {
        // Alert settings are read before the gate is taken, because GetAlertSettingsAsync acquires
        // the same non-re-entrant gate.
        var settings = await GetAlertSettingsAsync();
        var retentionDays = Math.Clamp(settings.ResolvedAlertRetentionDays, 1, 365);
        var maxEntries = Math.Clamp(settings.MaxAlertHistoryEntries, 25, AbsoluteMaxAlertEntries);
        // With the default clamp range, a retention of 30 days makes the cutoff exactly 30 days
        // before now. Resolved alerts whose resolution falls before that point are dropped.
        var cutoff = DateTimeOffset.Now.AddDays(-retentionDays);

        await FileGate.WaitAsync();
        try
        {
            var current = await ReadAlertHistoryInternalAsync();
            var before = current.Count;
            // The age of a resolved alert is its ResolvedAt, or its CreatedAt if ResolvedAt was
            // never set. Active and acknowledged alerts pass this filter whatever their age.
            var retained = current
                .Where(item => item.LifecycleState != ScheduledAlertLifecycleState.Resolved
                    || (item.ResolvedAt ?? item.CreatedAt) >= cutoff)
                .OrderByDescending(item => item.CreatedAt)
                .ToList();

            // Resolved history only fills the slots left after all actionable
            // (active/acknowledged) alerts; actionable alerts are always kept.
            var resolved = retained
                .Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Resolved)
                .OrderByDescending(item => item.CreatedAt)
                .ToList();
            var actionable = retained
                .Where(item => item.LifecycleState != ScheduledAlertLifecycleState.Resolved)
                .OrderByDescending(item => item.CreatedAt)
                .ToList();
            // Example with a limit of 25: 20 actionable and 10 resolved alerts leave 5 slots, so
            // only the 5 newest resolved alerts stay. With 30 actionable alerts there are 0 slots,
            // and the list keeps all 30 even though that exceeds the limit.
            var remainingSlots = Math.Max(0, maxEntries - actionable.Count);
            retained = actionable
                .Concat(resolved.Take(remainingSlots))
                .OrderByDescending(item => item.CreatedAt)
                .ToList();

            // The file is rewritten only when something was dropped, so a call that prunes nothing
            // leaves the file untouched.
            var removed = Math.Max(0, before - retained.Count);
            if (removed > 0)
            {
                await WriteJsonAtomicAsync(_alertHistoryPath, retained);
            }

            return removed;
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Writes an empty JSON array rather than deleting the file, so later reads find valid, empty
    /// history.
    /// </summary>
    public async Task ClearAlertsAsync()
    {
        await FileGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_stateDirectory);
            await WriteJsonAtomicAsync(_alertHistoryPath, new List<ScheduledAlertItem>());
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Moves one alert from Active to Acknowledged, matching the id exactly and by case. A blank
    /// id, an unknown id, or an alert already acknowledged or resolved returns without writing.
    /// </summary>
    public async Task AcknowledgeAlertAsync(string alertId)
    {
        if (string.IsNullOrWhiteSpace(alertId))
        {
            return;
        }

        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            var alert = alerts.FirstOrDefault(item => string.Equals(item.Id, alertId, StringComparison.Ordinal));
            if (alert is null || alert.LifecycleState != ScheduledAlertLifecycleState.Active)
            {
                return;
            }

            alert.LifecycleState = ScheduledAlertLifecycleState.Acknowledged;
            alert.AcknowledgedAt = DateTimeOffset.Now;
            await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Resolves an alert that is Active or Acknowledged and stamps ResolvedAt. Blank or unknown ids
    /// and alerts already resolved leave the file unwritten.
    /// </summary>
    public async Task ResolveAlertAsync(string alertId)
    {
        if (string.IsNullOrWhiteSpace(alertId))
        {
            return;
        }

        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            var alert = alerts.FirstOrDefault(item => string.Equals(item.Id, alertId, StringComparison.Ordinal));
            if (alert is null || alert.LifecycleState == ScheduledAlertLifecycleState.Resolved)
            {
                return;
            }

            alert.LifecycleState = ScheduledAlertLifecycleState.Resolved;
            alert.ResolvedAt = DateTimeOffset.Now;
            await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Reports the operating system's notification permission for this app. Any exception from
    /// AppNotificationManager becomes a readable message instead of propagating.
    /// </summary>
    public string GetWindowsNotificationStatusText()
    {
        try
        {
            var setting = AppNotificationManager.Default.Setting;
            return setting == AppNotificationSetting.Enabled
                ? "Windows notifications are ready."
                : $"Windows notification setting: {setting}.";
        }
        catch (Exception ex)
        {
            return "Windows notifications are unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Respects the app's master notification switch but bypasses quiet hours and severity routing.
    /// It calls TryShowWindowsNotification directly instead of AddAlertIfNewAsync, so nothing is
    /// written to alert history.
    /// </summary>
    public async Task<string> SendTestWindowsNotificationAsync()
    {
        var settings = await GetAlertSettingsAsync();
        if (!settings.WindowsNotificationsEnabled)
        {
            return "Windows notifications are turned off in GalnoNor alert preferences.";
        }

        var testAlert = new ScheduledAlertItem
        {
            Severity = ScheduledAlertSeverity.Warning,
            Type = ScheduledAlertType.TaskHealth,
            Title = "GalnoNor notification test",
            Message = "Windows notification delivery is working. This test does not add an item to Monitoring & alerts history.",
            DedupeKey = "test:" + DateTimeOffset.UtcNow.UtcDateTime.Ticks
        };

        return TryShowWindowsNotification(testAlert, settings, bypassQuietHours: true, bypassSeverityRouting: true)
            ? "Test notification sent to Windows Notification Center."
            : "Windows did not accept the test notification. Check Windows notification settings and make sure GalnoNor is not running elevated.";
    }

    /// <summary>
    /// Turns a health result into alerts. Recovered task-health alerts are resolved first, and that
    /// step runs even when monitoring is disabled. After the repeated-failure check, only the first
    /// matching state branch below adds an alert, because the branches return early.
    /// </summary>
    public async Task EvaluateMonitoringAlertsAsync(ScheduledTaskHealthInfo health)
    {
        if (health is null)
        {
            throw new ArgumentNullException(nameof(health));
        }

        await ResolveRecoveredTaskHealthAlertsAsync(health);

        var alertSettings = await GetAlertSettingsAsync();
        if (!alertSettings.MonitoringEnabled)
        {
            return;
        }

        var settings = await GetSettingsAsync();
        // Each key includes scheduleKey, the tick count of the last schedule save. Saving a
        // schedule therefore yields new keys, and the same problem can be raised again while an
        // older unresolved alert still exists.
        var scheduleKey = settings.UpdatedAt.UtcDateTime.Ticks.ToString();
        // Ties a missed-run alert to one expected occurrence. The same missed occurrence seen by
        // later health checks dedupes, while the next missed occurrence gets its own alert.
        var occurrenceKey = health.ExpectedPreviousRunTime?.UtcDateTime.Ticks.ToString() ?? "none";
        var taskRunKey = health.LastRunTime?.UtcDateTime.Ticks.ToString() ?? "none";

        List<ScheduledScanRunResult>? history = null;
        ScheduledScanRunResult? latestOperationalFailure = null;
        // History is loaded only when failures were counted. The latest operational failure
        // ignores runs skipped because another run held the mutex, matching how
        // CountConsecutiveOperationalFailures treats them.
        if (health.ConsecutiveGalnoNorFailures > 0)
        {
            history = await GetHistoryAsync(MaxHistoryEntries);
            latestOperationalFailure = history
                .Where(item => !item.Success && item.CompletedAt != default && !IsDuplicateOrOverlapRun(item))
                .OrderByDescending(item => item.CompletedAt)
                .FirstOrDefault();
        }

        if (alertSettings.AlertOnRepeatedFailures && health.ConsecutiveGalnoNorFailures >= 2)
        {
            // The key combines the failure count with the time of the newest real failure. A third
            // consecutive failure therefore yields a new key rather than matching the alert raised
            // at two.
            var repeatedFailureKey = latestOperationalFailure is not null
                ? latestOperationalFailure.CompletedAt.UtcDateTime.Ticks.ToString()
                : taskRunKey;

            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Critical,
                Type = ScheduledAlertType.RepeatedFailures,
                Title = "Repeated scheduled failures",
                Message = $"The last {health.ConsecutiveGalnoNorFailures} scheduled GalnoNor runs need review. Check Scheduled execution history before relying on unattended maintenance.",
                DedupeKey = "repeatedrun:" + health.ConsecutiveGalnoNorFailures + ":" + repeatedFailureKey + ":" + scheduleKey
            });
        }

        // A missed run returns early, so it never also produces a run-failure or task-health
        // alert. A repeated-failure alert may already have been added above.
        if (health.HealthState == ScheduledTaskHealthState.Missed && alertSettings.AlertOnMissedRuns)
        {
            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.MissedRun,
                Title = "Scheduled run was missed",
                Message = health.HealthDetail,
                DedupeKey = "missed:" + occurrenceKey + ":" + scheduleKey
            });
            return;
        }

        if ((health.HealthState == ScheduledTaskHealthState.Failed
            || health.HealthState == ScheduledTaskHealthState.BackgroundIncomplete
            || health.HealthState == ScheduledTaskHealthState.Overdue)
            && alertSettings.AlertOnRunFailures)
        {
            // When a failed run is known, the key has the same "runfailure:" plus CompletedAt
            // ticks form that EvaluateRunAlertsAsync builds. The same failure seen by both paths
            // dedupes while the first alert is unresolved. Other states fall back to a key built
            // from the state, the occurrence, the last task run and the schedule.
            var runFailureKey = health.HealthState == ScheduledTaskHealthState.Failed && latestOperationalFailure is not null
                ? "runfailure:" + latestOperationalFailure.CompletedAt.UtcDateTime.Ticks
                : $"healthrun:{health.HealthState}:{occurrenceKey}:{taskRunKey}:{scheduleKey}";

            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = health.HealthState == ScheduledTaskHealthState.Failed ? ScheduledAlertSeverity.Critical : ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.RunFailure,
                Title = health.HealthTitle,
                Message = health.HealthDetail,
                DedupeKey = runFailureKey
            });
            return;
        }

        // Healthy, Running and Disabled reach no branch, so they add nothing here. Their
        // task-health alerts were already resolved at the start.
        if (health.HealthState == ScheduledTaskHealthState.Missing
            || health.HealthState == ScheduledTaskHealthState.NeedsRepair
            || health.HealthState == ScheduledTaskHealthState.ScheduleMismatch
            || health.HealthState == ScheduledTaskHealthState.Unknown)
        {
            if (alertSettings.AlertOnTaskHealthIssues)
            {
                await AddAlertIfNewAsync(new ScheduledAlertItem
                {
                    Severity = ScheduledAlertSeverity.Warning,
                    Type = ScheduledAlertType.TaskHealth,
                    Title = health.HealthTitle,
                    Message = health.HealthDetail,
                    DedupeKey = $"taskhealth:{health.HealthState}:{scheduleKey}:{health.ActionPath}:{health.ActionArguments}:{health.TriggerStartBoundary?.UtcDateTime.Ticks.ToString() ?? "none"}"
                });
            }
        }
    }

    /// <summary>
    /// Relies only on schtasks /Query exit code 0. Any non-zero result, including failures
    /// unrelated to whether the task exists, reads as not installed.
    /// </summary>
    public async Task<bool> IsTaskInstalledAsync()
    {
        var settings = await GetSettingsAsync();
        var taskName = string.IsNullOrWhiteSpace(settings.TaskName) ? DefaultTaskName : settings.TaskName;

        var result = await RunSchtasksArgumentListAsync(new[] { "/Query", "/TN", taskName });
        return result.ExitCode == 0;
    }


    /// <summary>
    /// Builds a ScheduledTaskHealthInfo in stages, and the first condition that applies sets the
    /// final state and returns. The order is: not installed, status unreadable, schedule disabled,
    /// configuration mismatch, running, failed task result, repeated failures, missed, launched
    /// without a record, recorded without success, then healthy.
    /// </summary>
    public async Task<ScheduledTaskHealthInfo> GetTaskHealthAsync()
    {
        var settings = await GetSettingsAsync();
        var history = await GetHistoryAsync(MaxHistoryEntries);
        var lastSuccessfulGalnoNorRun = history
            .Where(item => item.Success && item.CompletedAt != default)
            .OrderByDescending(item => item.CompletedAt)
            .FirstOrDefault();

        var health = new ScheduledTaskHealthInfo
        {
            SettingsEnabled = settings.Enabled,
            LastSuccessfulGalnoNorRunTime = lastSuccessfulGalnoNorRun?.CompletedAt,
            LastSuccessfulRunAgeText = BuildRunAgeText(lastSuccessfulGalnoNorRun?.CompletedAt),
            ConsecutiveGalnoNorFailures = CountConsecutiveOperationalFailures(history, settings.UpdatedAt)
        };

        var taskName = string.IsNullOrWhiteSpace(settings.TaskName) ? DefaultTaskName : settings.TaskName;
        // IsTaskInstalledAsync re-reads settings and resolves the task name on its own, in the
        // same way as the line above.
        health.IsInstalled = await IsTaskInstalledAsync();

        if (!health.IsInstalled)
        {
            // With no task to query, the next run is predicted locally from the saved time and day
            // through ComputeNextStartBoundary.
            health.NextRunTime = settings.Enabled ? ToLocalDateTimeOffset(ComputeNextStartBoundary(settings)) : null;
            health.ScheduleMatchTitle = settings.Enabled ? "Task missing" : "No active schedule";
            health.ScheduleMatchDetail = settings.Enabled
                ? "GalnoNor cannot compare the saved schedule because the Windows task is missing."
                : "There is no enabled GalnoNor schedule to compare.";

            if (settings.Enabled)
            {
                health.HealthState = ScheduledTaskHealthState.Missing;
                health.HealthTitle = "Task missing";
                health.HealthDetail = "GalnoNor has an enabled schedule, but the Windows scheduled task is missing. Repair Schedule will recreate it.";
                health.NeedsRepair = true;
            }
            else
            {
                health.HealthState = ScheduledTaskHealthState.Disabled;
                health.HealthTitle = "Disabled";
                health.HealthDetail = "No active GalnoNor schedule is configured.";
            }

            return health;
        }

        var snapshot = await TryGetTaskSchedulerSnapshotAsync(taskName);
        if (snapshot is null)
        {
            health.HealthState = ScheduledTaskHealthState.Unknown;
            health.HealthTitle = "Status unavailable";
            health.HealthDetail = "The Windows task exists, but GalnoNor could not read its detailed Task Scheduler status.";
            health.ScheduleMatchTitle = "Status unavailable";
            health.ScheduleMatchDetail = "GalnoNor could not read enough Task Scheduler detail to compare the installed task with the saved schedule.";
            health.NextRunTime = settings.Enabled ? ToLocalDateTimeOffset(ComputeNextStartBoundary(settings)) : null;
            return health;
        }

        health.SchedulerState = snapshot.State;
        // Any scheduler state other than "Disabled", such as Ready, Running or Queued, counts as
        // an enabled task.
        health.TaskEnabled = !snapshot.State.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
        health.NextRunTime = ParseUtcTimestamp(snapshot.NextRunTimeUtc);
        health.LastRunTime = ParseUtcTimestamp(snapshot.LastRunTimeUtc);
        // The task result is kept only when a last run time exists, so a task that has never run
        // carries no result into the failure checks below.
        health.LastTaskResult = health.LastRunTime is null ? null : snapshot.LastTaskResult;
        health.ActionPath = snapshot.Execute ?? string.Empty;
        health.ActionArguments = snapshot.Arguments ?? string.Empty;
        health.TriggerCount = snapshot.TriggerCount;
        health.TriggerType = snapshot.TriggerClass ?? string.Empty;
        health.TriggerStartBoundary = ParseLocalTimestamp(snapshot.TriggerStartBoundary);
        health.TriggerDaysInterval = snapshot.DaysInterval;
        health.TriggerWeeksInterval = snapshot.WeeksInterval;
        health.TriggerDaysOfWeekMask = snapshot.DaysOfWeekMask;
        health.LogonType = snapshot.LogonType ?? string.Empty;
        health.RunLevel = snapshot.RunLevel ?? string.Empty;

        // An unregistered alias yields an empty string. IsExpectedTaskAction then returns false,
        // which reports the task action as changed.
        var executionAliasPath = TryGetExecutionAliasPath();
        health.ActionMatchesGalnoNor = IsExpectedTaskAction(health.ActionPath, executionAliasPath);
        health.ArgumentsMatchGalnoNor = health.ActionArguments.IndexOf(ScheduledScanArgument, StringComparison.OrdinalIgnoreCase) >= 0;
        health.TriggerMatchesSchedule = DoesTriggerMatchSettings(settings, snapshot, health.TriggerStartBoundary);
        // No-wake is reported on its own for display, and it is also one of the conditions inside
        // the security check on the next line.
        health.WakeBehaviorMatchesGalnoNor = !snapshot.WakeToRun;
        health.SecurityMatchesGalnoNor = DoesTaskSecurityMatchGalnoNor(health.LogonType, health.RunLevel, snapshot.WakeToRun);

        // An installed task with a disabled saved schedule is flagged, but the occurrence checks
        // are skipped because the saved schedule no longer describes what should run.
        if (!settings.Enabled)
        {
            health.HealthState = ScheduledTaskHealthState.NeedsRepair;
            health.HealthTitle = "Task still installed";
            health.HealthDetail = "Windows still has a GalnoNor scheduled task even though the GalnoNor schedule is disabled. Use Disable Schedule to remove it.";
            health.ScheduleMatchTitle = "GalnoNor schedule disabled";
            health.ScheduleMatchDetail = "The Windows task still exists while the saved GalnoNor schedule is disabled.";
            return health;
        }

        // When several things differ, only one reason is reported. The priority is: task disabled,
        // then action or arguments, then logon, run level and wake settings, then the trigger.
        if (!health.TaskEnabled || !health.ActionMatchesGalnoNor || !health.ArgumentsMatchGalnoNor || !health.SecurityMatchesGalnoNor || !health.TriggerMatchesSchedule)
        {
            health.NeedsRepair = true;
            health.ScheduleMatchTitle = "Mismatch detected";
            if (!health.TaskEnabled)
            {
                health.HealthState = ScheduledTaskHealthState.NeedsRepair;
                health.HealthTitle = "Task disabled";
                health.HealthDetail = "The Windows scheduled task is disabled. Repair Schedule will recreate the GalnoNor task from the saved schedule.";
                health.ScheduleMatchDetail = "The saved GalnoNor schedule is enabled, but the Windows task itself is disabled.";
            }
            else if (!health.ActionMatchesGalnoNor || !health.ArgumentsMatchGalnoNor)
            {
                health.HealthState = ScheduledTaskHealthState.NeedsRepair;
                health.HealthTitle = "Task action changed";
                health.HealthDetail = "The Windows task action no longer matches the current GalnoNor packaged execution alias and silent scheduled-scan argument.";
                health.ScheduleMatchDetail = "The installed task action or arguments differ from GalnoNor's saved task configuration.";
            }
            else if (!health.SecurityMatchesGalnoNor)
            {
                health.HealthState = ScheduledTaskHealthState.NeedsRepair;
                health.HealthTitle = "Task safety settings changed";
                health.HealthDetail = "The Windows task no longer matches GalnoNor's least-privilege interactive/no-wake safety profile. Repair Schedule will restore the validated configuration.";
                health.ScheduleMatchDetail = "The task's logon, run-level, or wake setting differs from the validated GalnoNor configuration.";
            }
            else
            {
                health.HealthState = ScheduledTaskHealthState.ScheduleMismatch;
                health.HealthTitle = "Schedule mismatch";
                health.HealthDetail = $"The Windows task trigger no longer matches the saved GalnoNor schedule ({settings.FrequencyText} at {settings.TimeText}). Repair Schedule will restore it.";
                health.ScheduleMatchDetail = BuildTriggerMismatchDetail(settings, health);
            }

            return health;
        }

        health.ScheduleMatchTitle = "Matches saved schedule";
        health.ScheduleMatchDetail = BuildTriggerMatchDetail(settings, health);

        // A running task is reported before any occurrence check, so an in-progress run is never
        // graded as missed or incomplete.
        if (snapshot.State.Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            health.HealthState = ScheduledTaskHealthState.Running;
            health.HealthTitle = "Running";
            health.HealthDetail = "Windows Task Scheduler reports that the GalnoNor scheduled task is currently running.";
            return health;
        }

        var now = DateTimeOffset.Now;
        // Always the most recent scheduled slot at or before now, computed from the saved settings
        // rather than from the task's trigger.
        var expectedPreviousRun = ComputePreviousScheduledOccurrence(settings, now);
        health.ExpectedPreviousRunTime = expectedPreviousRun;
        // An occurrence earlier than the last schedule save is not held against the new schedule.
        // Saving at 02:30 for a 02:00 daily time makes today's 02:00 exempt.
        var expectedOccurrenceAppliesSinceSettingsChanged = expectedPreviousRun is not null && expectedPreviousRun.Value >= settings.UpdatedAt.ToLocalTime();
        // A 30-minute grace period. A 02:00 occurrence cannot be judged missed or incomplete
        // before 02:30.
        var occurrencePassed30Minutes = expectedPreviousRun is not null && now - expectedPreviousRun.Value >= TimeSpan.FromMinutes(30);
        // The two-minute allowance covers a launch a little ahead of the scheduled minute or small
        // clock differences between Task Scheduler and GalnoNor.
        var taskRanForOccurrence = expectedPreviousRun is not null && health.LastRunTime is not null && health.LastRunTime.Value.ToLocalTime() >= expectedPreviousRun.Value.AddMinutes(-2);
        var hasGalnoNorHistoryForOccurrence = expectedPreviousRun is not null && HasGalnoNorRunAtOrAfter(history, expectedPreviousRun.Value.AddMinutes(-2));
        var hasSuccessfulGalnoNorHistoryForOccurrence = expectedPreviousRun is not null && HasSuccessfulGalnoNorRunAtOrAfter(history, expectedPreviousRun.Value.AddMinutes(-2));
        health.ExpectedPreviousRunApplies = expectedOccurrenceAppliesSinceSettingsChanged;

        // A launch counts only if it started no earlier than one minute before the last schedule
        // save and reported a result. An old failure from a previous schedule therefore does not
        // mark the new one Failed.
        var taskRecentlyLaunched = health.LastRunTime is not null
            && health.LastRunTime.Value.ToLocalTime() >= settings.UpdatedAt.ToLocalTime().AddMinutes(-1)
            && health.LastTaskResult is not null;

        // Task Scheduler's own non-zero result is checked before GalnoNor history, because the
        // process may have failed before it could write history.
        if (taskRecentlyLaunched && health.LastTaskResult != 0)
        {
            health.HealthState = ScheduledTaskHealthState.Failed;
            health.HealthTitle = "Last task failed";
            health.HealthDetail = $"Windows Task Scheduler last returned {health.LastTaskResultText}. Review the latest Scheduled Scan history or background error log.";
            return health;
        }

        if (health.ConsecutiveGalnoNorFailures >= 2)
        {
            health.HealthState = ScheduledTaskHealthState.Failed;
            health.HealthTitle = "Repeated GalnoNor failures";
            health.HealthDetail = $"The last {health.ConsecutiveGalnoNorFailures} scheduled GalnoNor runs need review. Open Scheduled execution history before relying on unattended maintenance.";
            return health;
        }

        // These checks run in order and the first match wins: missed, then launched without a
        // GalnoNor record, then recorded without success.
        if (expectedPreviousRun is not null
            && expectedOccurrenceAppliesSinceSettingsChanged
            && occurrencePassed30Minutes
            && !taskRanForOccurrence)
        {
            health.HealthState = ScheduledTaskHealthState.Missed;
            health.HealthTitle = "Missed scheduled run";
            health.HealthDetail = $"GalnoNor expected a run around {expectedPreviousRun:g}, but Task Scheduler has no matching run after that time. The PC may have been asleep, signed out, or unavailable.";
            health.MissedRunDetected = true;
            health.IsOverdue = true;
            return health;
        }

        // Task Scheduler reported success for the occurrence, but no history entry exists from two
        // minutes before it onward. The extra five-minute wait after the launch keeps a run that
        // is still finishing from being flagged.
        if (expectedPreviousRun is not null
            && expectedOccurrenceAppliesSinceSettingsChanged
            && occurrencePassed30Minutes
            && taskRanForOccurrence
            && health.LastTaskResult == 0
            && !hasGalnoNorHistoryForOccurrence
            && health.LastRunTime is not null
            && DateTimeOffset.Now - health.LastRunTime.Value.ToLocalTime() >= TimeSpan.FromMinutes(5))
        {
            health.HealthState = ScheduledTaskHealthState.BackgroundIncomplete;
            health.HealthTitle = "Background run incomplete";
            health.HealthDetail = "Windows reports that the scheduled task launched successfully, but GalnoNor did not record a matching scheduled execution. Review the background error log and run the task manually for verification.";
            health.IsOverdue = true;
            return health;
        }

        if (expectedPreviousRun is not null
            && expectedOccurrenceAppliesSinceSettingsChanged
            && occurrencePassed30Minutes
            && taskRanForOccurrence
            && hasGalnoNorHistoryForOccurrence
            && !hasSuccessfulGalnoNorHistoryForOccurrence)
        {
            health.HealthState = ScheduledTaskHealthState.Overdue;
            health.HealthTitle = "Scheduled run needs review";
            health.HealthDetail = $"GalnoNor ran after the expected {expectedPreviousRun:g} occurrence, but no successful scheduled run was recorded. Review the latest history entry.";
            health.IsOverdue = true;
            return health;
        }

        // True when the task never ran, or when history holds any run completed from two minutes
        // before the last launch onward.
        health.GalnoNorRunMatchesLastTaskAttempt = health.LastRunTime is null || HasGalnoNorRunAtOrAfter(history, health.LastRunTime.Value.ToLocalTime().AddMinutes(-2));

        health.HealthState = ScheduledTaskHealthState.Healthy;
        health.HealthTitle = "Healthy";
        health.HealthDetail = health.LastRunTime is null
            ? "The Windows task matches the saved GalnoNor schedule and safety profile. It has not run since this schedule was created."
            : $"The Windows task matches the saved GalnoNor schedule and safety profile. Last successful GalnoNor run: {health.LastSuccessfulRunAgeText}.";
        return health;
    }

    /// <summary>
    /// Rebuilds the task from the saved settings. Because CreateOrUpdateScheduleAsync passes /F,
    /// this overwrites whatever the existing task has become.
    /// </summary>
    public async Task<string> RepairScheduleAsync()
    {
        var settings = await GetSettingsAsync();
        if (!settings.Enabled)
        {
            throw new InvalidOperationException("The GalnoNor schedule is disabled. Save a schedule before using Repair Schedule.");
        }

        var message = await CreateOrUpdateScheduleAsync(settings);
        return "Schedule repaired. " + message;
    }

    /// <summary>
    /// The entitlement check and alias lookup can throw before anything changes. The settings
    /// object is then stamped Enabled with a new UpdatedAt, the task is created, and the settings
    /// file is saved only after schtasks succeeds.
    /// </summary>
    public async Task<string> CreateOrUpdateScheduleAsync(ScheduledScanSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            throw new InvalidOperationException("Scheduled Scans requires GalnoNor Plus or Pro.");
        }

        var executablePath = GetExecutionAliasPath();
        settings.Enabled = true;
        settings.TaskName = string.IsNullOrWhiteSpace(settings.TaskName) ? DefaultTaskName : settings.TaskName;
        settings.UpdatedAt = DateTimeOffset.Now;

        var timeOfDay = NormalizeTimeOfDay(settings.TimeOfDay);
        // Formats the normalised time as 24-hour HH:mm for /ST. For example, 7 hours 5 minutes
        // becomes "07:05".
        var startTime = $"{timeOfDay.Hours:00}:{timeOfDay.Minutes:00}";
        // /TR quotes the alias path and appends the scheduled argument, and ArgumentList passes
        // the whole action as one argument. /RL LIMITED and /IT request a limited run level that
        // runs only while the user is logged on. /F replaces an existing task of the same name.
        var arguments = new List<string>
        {
            "/Create",
            "/TN", settings.TaskName,
            "/TR", "\"" + executablePath + "\" " + ScheduledScanArgument,
            "/SC", settings.Frequency == ScheduledScanFrequency.Weekly ? "WEEKLY" : "DAILY",
            "/ST", startTime,
            "/RL", "LIMITED",
            "/IT",
            "/F"
        };

        // Weekly schedules add one /D day, taken from GetSchtasksDay.
        if (settings.Frequency == ScheduledScanFrequency.Weekly)
        {
            arguments.Add("/D");
            arguments.Add(GetSchtasksDay(settings.WeeklyDay));
        }

        var result = await RunSchtasksArgumentListAsync(arguments);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(BuildSchtasksFailureMessage("Windows Task Scheduler could not create the GalnoNor schedule.", result));
        }

        // The new UpdatedAt is saved here. That moves scheduleKey and the cutoff for counting
        // consecutive failures, so earlier failures stop counting against the new schedule.
        await SaveSettingsAsync(settings);
        return "Windows task created: " + settings.ScheduleText;
    }

    /// <summary>
    /// A task that is already missing is not an error. If deletion fails, the exception is thrown
    /// before settings are saved, so the saved schedule stays enabled and the health check still
    /// reports the task.
    /// </summary>
    public async Task DisableScheduleAsync()
    {
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            throw new InvalidOperationException("Scheduled Scans requires GalnoNor Plus or Pro.");
        }

        var settings = await GetSettingsAsync();
        var taskName = string.IsNullOrWhiteSpace(settings.TaskName) ? DefaultTaskName : settings.TaskName;

        var queryResult = await RunSchtasksArgumentListAsync(new[] { "/Query", "/TN", taskName });
        if (queryResult.ExitCode == 0)
        {
            var deleteResult = await RunSchtasksArgumentListAsync(new[] { "/Delete", "/TN", taskName, "/F" });
            if (deleteResult.ExitCode != 0)
            {
                throw new InvalidOperationException(BuildSchtasksFailureMessage("Windows Task Scheduler could not remove the GalnoNor schedule.", deleteResult));
            }
        }

        settings.Enabled = false;
        settings.UpdatedAt = DateTimeOffset.Now;
        await SaveSettingsAsync(settings);
    }

    /// <summary>
    /// Asks Task Scheduler to start the existing task at once. The launched process then takes the
    /// same scheduled-scan path as a timed run, including the mutex guard.
    /// </summary>
    public async Task RunScheduledTaskNowAsync()
    {
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            throw new InvalidOperationException("Scheduled Scans requires GalnoNor Plus or Pro.");
        }

        var settings = await GetSettingsAsync();
        var taskName = string.IsNullOrWhiteSpace(settings.TaskName) ? DefaultTaskName : settings.TaskName;

        var result = await RunSchtasksArgumentListAsync(new[] { "/Run", "/TN", taskName });
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(BuildSchtasksFailureMessage("Windows Task Scheduler could not start the GalnoNor task.", result));
        }
    }

    /// <summary>
    /// Each branch, including blocked, disabled, duplicate, canceled and failed runs, records a
    /// history entry and evaluates alerts before returning the run. Only unexpected exceptions are
    /// also written to the background error log.
    /// </summary>
    public async Task<ScheduledScanRunResult> RunScheduledScanAsync(CancellationToken cancellationToken = default)
    {
        var run = new ScheduledScanRunResult
        {
            StartedAt = DateTimeOffset.Now
        };

        // Declared outside the try so that finally can release and dispose the mutex whichever
        // branch returns.
        Mutex? runMutex = null;
        var ownsMutex = false;
        try
        {
            await SubscriptionService.Instance.InitializeAsync();
            if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.ScheduledScans))
            {
                run.CompletedAt = DateTimeOffset.Now;
                run.Success = false;
                run.Summary = "Scheduled Scan was blocked because the current plan does not include Scheduled Scans.";
                run.ErrorMessage = "GalnoNor Plus or Pro is required.";
                await AppendHistoryAndEvaluateAlertsAsync(run);
                return run;
            }

            var settings = await GetSettingsAsync();
            run.Mode = settings.Mode;
            if (!settings.Enabled)
            {
                run.CompletedAt = DateTimeOffset.Now;
                run.Success = false;
                run.Summary = "The Windows task launched, but the GalnoNor schedule is disabled.";
                await AppendHistoryAndEvaluateAlertsAsync(run);
                return run;
            }

            // Created without initial ownership. WaitOne(0) then tries once and does not wait, so
            // an overlapping launch returns immediately instead of queuing behind the running
            // scan.
            runMutex = new Mutex(false, ScheduledRunMutexName);
            try
            {
                ownsMutex = runMutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous holder exited without releasing it.
                // WaitOne still grants ownership in that case, so the run continues and finally
                // releases the mutex.
                ownsMutex = true;
            }

            if (!ownsMutex)
            {
                run.CompletedAt = DateTimeOffset.Now;
                run.Success = false;
                run.Summary = "Another GalnoNor scheduled scan is already running.";
                // IsDuplicateOrOverlapRun finds these runs by the words "already running" and
                // "duplicate". Rewording these texts would start counting skipped launches as
                // operational failures.
                run.ErrorMessage = "The duplicate scheduled launch was safely skipped.";
                await AppendHistoryAndEvaluateAlertsAsync(run);
                return run;
            }

            // Cancellation is checked only after the mutex is owned, so a canceled run still
            // reaches finally and releases it.
            cancellationToken.ThrowIfCancellationRequested();

            if (settings.Mode == ScheduledScanMode.AutomaticMaintenanceProfile)
            {
                var maintenanceService = new AutomaticMaintenanceService();
                // The maintenance result supplies success, the summary, the error message and the
                // drive and cleanup figures. FilesSkipped later drives the cleanup-skips alert.
                var maintenance = await maintenanceService.RunAsync(null, cancellationToken);
                run.CompletedAt = DateTimeOffset.Now;
                run.Success = maintenance.Success;
                run.Summary = maintenance.Success
                    ? "Scheduled Automatic Maintenance completed. " + maintenance.Summary
                    : "Scheduled Automatic Maintenance needs review. " + maintenance.Summary;
                run.ErrorMessage = maintenance.ErrorMessage;
                run.SystemDriveFreeBytes = maintenance.AfterFreeBytes;
                run.RecommendedCleanupBytes = maintenance.AfterRecommendedCleanupBytes;
                run.DriveHealthAttentionCount = maintenance.DriveHealthAttentionCount;
                run.ReclaimedBytes = maintenance.ReclaimedBytes;
                run.FilesDeleted = maintenance.FilesDeleted;
                run.FilesSkipped = maintenance.FilesSkipped;
            }
            else
            {
                var scan = await _smartScanService.RunAsync(null, cancellationToken);
                // Publishes the scan result to the shared ScanState holder as the latest result.
                ScanState.LatestResult = scan;
                run.CompletedAt = DateTimeOffset.Now;
                // Smart Scan mode counts as successful whenever RunAsync returns. Failures reach
                // the outer catch blocks as exceptions instead.
                run.Success = true;
                run.SystemDriveFreeBytes = scan.SystemDriveFreeBytes;
                run.RecommendedCleanupBytes = scan.CleanupRecommendedBytes;
                run.DriveHealthAttentionCount = scan.DriveHealthAttentionCount;
                run.Summary = scan.DriveHealthAttentionCount > 0
                    ? $"Scheduled Smart Scan completed. Windows reports {scan.DriveHealthAttentionCount} drive-health item(s) needing review."
                    : "Scheduled Smart Scan completed successfully.";

                // Automation rules run after the scan result is recorded in run. Their failures
                // are logged and never change the run's success.
                try
                {
                    await new AutomationRuleService().EvaluateAsync(false, null, cancellationToken);
                }
                catch (Exception ruleException)
                {
                    GalnoNorDiagnosticLogService.LogException("AutomationRules.AfterScheduledScan", ruleException, null);
                }
            }

            await AppendHistoryAndEvaluateAlertsAsync(run);
            return run;
        }
        catch (OperationCanceledException)
        {
            run.CompletedAt = DateTimeOffset.Now;
            run.Success = false;
            run.Summary = "Scheduled Scan was canceled.";
            run.ErrorMessage = "The background run stopped before completion.";
            await AppendHistoryAndEvaluateAlertsAsync(run);
            return run;
        }
        catch (Exception ex)
        {
            run.CompletedAt = DateTimeOffset.Now;
            run.Success = false;
            run.Summary = "Scheduled Scan needs review.";
            run.ErrorMessage = ex.Message;
            await AppendHistoryAndEvaluateAlertsAsync(run);
            // The error is logged after the history entry and alerts, so a failure in logging
            // cannot keep the run out of history.
            await WriteErrorAsync(ex);
            return run;
        }
        finally
        {
            // Only a thread that owns the mutex may release it. A run that lost the WaitOne race
            // skips the release but still disposes its handle.
            if (ownsMutex && runMutex is not null)
            {
                try
                {
                    runMutex.ReleaseMutex();
                }
                catch
                {
                    // Releasing the run guard is best-effort.
                }
            }

            runMutex?.Dispose();
        }
    }

    /// <summary>
    /// Runs one PowerShell command that reads the task and its run info and prints a compact JSON
    /// object. That object maps case-insensitively onto TaskSchedulerSnapshot. A non-zero exit,
    /// empty output or any exception returns null, which GetTaskHealthAsync reports as "Status
    /// unavailable".
    /// </summary>
    private static async Task<TaskSchedulerSnapshot?> TryGetTaskSchedulerSnapshotAsync(string taskName)
    {
        try
        {
            // The task name sits inside single-quoted PowerShell strings, so it is escaped before
            // interpolation.
            var escapedTaskName = EscapePowerShellSingleQuoted(taskName);
            // The doubled braces are C# escapes that become literal PowerShell script-block
            // braces. Only the first action and the first trigger are read. Run times not after
            // 2000-01-01 come out as null, and the others as UTC round-trip strings. Absent
            // trigger fields become 0 or an empty string.
            var result = await RunPowerShellAsync($"$ErrorActionPreference='Stop';$task=Get-ScheduledTask -TaskName '{escapedTaskName}' -ErrorAction Stop;$info=Get-ScheduledTaskInfo -TaskName '{escapedTaskName}' -ErrorAction Stop;$action=@($task.Actions)[0];$triggers=@($task.Triggers);$trigger=if($triggers.Count -gt 0){{$triggers[0]}}else{{$null}};$obj=[pscustomobject]@{{State=[string]$task.State;NextRunTimeUtc=if($info.NextRunTime -gt [datetime]'2000-01-01'){{ $info.NextRunTime.ToUniversalTime().ToString('o') }}else{{$null}};LastRunTimeUtc=if($info.LastRunTime -gt [datetime]'2000-01-01'){{ $info.LastRunTime.ToUniversalTime().ToString('o') }}else{{$null}};LastTaskResult=[long]$info.LastTaskResult;Execute=[string]$action.Execute;Arguments=[string]$action.Arguments;TriggerCount=[int]$triggers.Count;TriggerClass=if($null -ne $trigger){{[string]$trigger.CimClass.CimClassName}}else{{''}};TriggerStartBoundary=if($null -ne $trigger){{[string]$trigger.StartBoundary}}else{{''}};DaysInterval=if($null -ne $trigger -and $null -ne $trigger.DaysInterval){{[int]$trigger.DaysInterval}}else{{0}};WeeksInterval=if($null -ne $trigger -and $null -ne $trigger.WeeksInterval){{[int]$trigger.WeeksInterval}}else{{0}};DaysOfWeekMask=if($null -ne $trigger -and $null -ne $trigger.DaysOfWeek){{[int]$trigger.DaysOfWeek}}else{{0}};LogonType=[string]$task.Principal.LogonType;RunLevel=[string]$task.Principal.RunLevel;WakeToRun=[bool]$task.Settings.WakeToRun}};$obj|ConvertTo-Json -Compress");
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
            {
                return null;
            }

            return JsonSerializer.Deserialize<TaskSchedulerSnapshot>(result.StandardOutput.Trim(), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Launches powershell.exe from the System folder by full path, not through a PATH lookup.
    /// -NoProfile and -NonInteractive keep user profiles and prompts out of the run.
    /// </summary>
    private static async Task<ProcessResult> RunPowerShellAsync(string script)
    {
        var powerShellPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = powerShellPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-Command");
        startInfo.ArgumentList.Add(script);

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException("GalnoNor could not read Windows Task Scheduler status.");
        }

        // Both output streams are read before waiting for exit. If a redirected pipe filled up
        // while nothing was reading it, the child and this method could wait on each other
        // forever.
        var standardOutputTask = process.StandardOutput.ReadToEndAsync();
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        return new ProcessResult
        {
            ExitCode = process.ExitCode,
            StandardOutput = await standardOutputTask,
            StandardError = await standardErrorTask
        };
    }

    /// <summary>
    /// PowerShell treats the curly single quotes as quote marks as well as the ASCII apostrophe,
    /// and doubling any of them escapes it. For example, it's becomes it''s.
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        return value
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }

    /// <summary>
    /// Parses the round-trip strings from the snapshot. Blank or unparseable text yields null
    /// rather than an exception.
    /// </summary>
    private static DateTimeOffset? ParseUtcTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Treats the wall-clock value as local time, and the offset comes from the local time zone.
    /// </summary>
    private static DateTimeOffset ToLocalDateTimeOffset(DateTime value)
    {
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local));
    }

    /// <summary>
    /// Daily example at 02:00: at 01:30 today's slot is still ahead, so the result is yesterday at
    /// 02:00. Weekly example for Monday: on Wednesday, (3 - 1 + 7) % 7 = 2 gives this week's
    /// Monday. On Monday at 01:00 the same-day slot is ahead, so the result moves back 7 days.
    /// </summary>
    private static DateTimeOffset? ComputePreviousScheduledOccurrence(ScheduledScanSettings settings, DateTimeOffset now)
    {
        var localNow = now.ToLocalTime().DateTime;
        var timeOfDay = NormalizeTimeOfDay(settings.TimeOfDay);

        if (settings.Frequency == ScheduledScanFrequency.Daily)
        {
            var candidate = localNow.Date.Add(timeOfDay);
            if (candidate > localNow)
            {
                candidate = candidate.AddDays(-1);
            }

            return ToLocalDateTimeOffset(candidate);
        }

        var daysSinceTarget = ((int)localNow.DayOfWeek - (int)settings.WeeklyDay + 7) % 7;
        var previousTargetDay = localNow.Date.AddDays(-daysSinceTarget);
        var weeklyCandidate = previousTargetDay.Add(timeOfDay);
        if (weeklyCandidate > localNow)
        {
            weeklyCandidate = weeklyCandidate.AddDays(-7);
        }

        return ToLocalDateTimeOffset(weeklyCandidate);
    }

    /// <summary>
    /// Task Scheduler start boundaries may or may not carry an offset. Either way the result is
    /// expressed in local time, so it can be compared with the saved local time of day.
    /// </summary>
    private static DateTimeOffset? ParseLocalTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(value, out var offset))
        {
            return offset.ToLocalTime();
        }

        if (DateTime.TryParse(value, out var local))
        {
            return ToLocalDateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local));
        }

        return null;
    }

    private static bool DoesTriggerMatchSettings(ScheduledScanSettings settings, TaskSchedulerSnapshot snapshot, DateTimeOffset? triggerStartBoundary)
    {
        // Exactly one trigger is required; an extra trigger added outside GalnoNor counts as a
        // mismatch.
        if (snapshot.TriggerCount != 1 || triggerStartBoundary is null)
        {
            return false;
        }

        var triggerClass = snapshot.TriggerClass ?? string.Empty;
        // Matches the frequency by finding "Daily" or "Weekly", ignoring case, anywhere in the
        // trigger's class name.
        var triggerTypeMatches = settings.Frequency == ScheduledScanFrequency.Daily
            ? triggerClass.IndexOf("Daily", StringComparison.OrdinalIgnoreCase) >= 0
            : triggerClass.IndexOf("Weekly", StringComparison.OrdinalIgnoreCase) >= 0;

        if (!triggerTypeMatches)
        {
            return false;
        }

        var expectedTimeOfDay = NormalizeTimeOfDay(settings.TimeOfDay);
        var actualTimeOfDay = triggerStartBoundary.Value.ToLocalTime().TimeOfDay;
        // Allows one minute of difference. A saved 02:00 matches a trigger at 02:01 but not at
        // 02:02.
        if (Math.Abs((actualTimeOfDay - expectedTimeOfDay).TotalMinutes) > 1)
        {
            return false;
        }

        if (settings.Frequency == ScheduledScanFrequency.Daily)
        {
            // An interval of 0 is what the snapshot script emits when the property was absent, so
            // it is accepted along with an interval of 1.
            return snapshot.DaysInterval == 0 || snapshot.DaysInterval == 1;
        }

        if (snapshot.WeeksInterval != 0 && snapshot.WeeksInterval != 1)
        {
            return false;
        }

        // A mask of 0 means the script could not read the days, so it is accepted instead of
        // reported as a mismatch.
        if (snapshot.DaysOfWeekMask == 0)
        {
            return true;
        }

        var expectedDayMask = GetTaskSchedulerDayMask(settings.WeeklyDay);
        return snapshot.DaysOfWeekMask == expectedDayMask;
    }

    /// <summary>
    /// Blank logon type or run level is accepted. Any other value must contain "Interactive" and
    /// "Limited" respectively, and wake-to-run must be off.
    /// </summary>
    private static bool DoesTaskSecurityMatchGalnoNor(string logonType, string runLevel, bool wakeToRun)
    {
        var hasUserToken = string.IsNullOrWhiteSpace(logonType) || logonType.IndexOf("Interactive", StringComparison.OrdinalIgnoreCase) >= 0;
        var isLeastPrivilege = string.IsNullOrWhiteSpace(runLevel) || runLevel.IndexOf("Limited", StringComparison.OrdinalIgnoreCase) >= 0;
        return hasUserToken && isLeastPrivilege && !wakeToRun;
    }

    /// <summary>
    /// One bit per day with Sunday as the lowest bit, so Wednesday is 8. An unexpected value maps
    /// to 0, which never equals a non-zero mask read from the task.
    /// </summary>
    private static int GetTaskSchedulerDayMask(DayOfWeek day)
    {
        return day switch
        {
            DayOfWeek.Sunday => 1,
            DayOfWeek.Monday => 2,
            DayOfWeek.Tuesday => 4,
            DayOfWeek.Wednesday => 8,
            DayOfWeek.Thursday => 16,
            DayOfWeek.Friday => 32,
            DayOfWeek.Saturday => 64,
            _ => 0
        };
    }

    private static string BuildTriggerMatchDetail(ScheduledScanSettings settings, ScheduledTaskHealthInfo health)
    {
        var wakeDetail = health.WakeBehaviorMatchesGalnoNor ? "no wake" : "wake setting changed";
        return $"Windows trigger matches {settings.FrequencyText} at {settings.TimeText}; action, least-privilege profile, and {wakeDetail} setting match GalnoNor.";
    }

    private static string BuildTriggerMismatchDetail(ScheduledScanSettings settings, ScheduledTaskHealthInfo health)
    {
        var actualTime = health.TriggerStartBoundary?.ToLocalTime().ToString("t") ?? "unknown time";
        var actualType = string.IsNullOrWhiteSpace(health.TriggerType) ? "unknown trigger" : health.TriggerType;
        return $"Saved: {settings.FrequencyText} at {settings.TimeText}. Windows: {actualType} at {actualTime}.";
    }

    /// <summary>
    /// Example ages: 90 seconds gives "just now", 45 minutes gives "45 min ago", and 90 minutes
    /// rounds 1.5 hours to "2 hr ago". 36 hours is floored to "1 day(s) ago". A completion time in
    /// the future is clamped to zero and shows "just now".
    /// </summary>
    private static string BuildRunAgeText(DateTimeOffset? completedAt)
    {
        if (completedAt is null)
        {
            return "No successful scheduled run yet";
        }

        var age = DateTimeOffset.Now - completedAt.Value.ToLocalTime();
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        if (age < TimeSpan.FromMinutes(2))
        {
            return "just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return $"{Math.Max(1, (int)Math.Round(age.TotalMinutes))} min ago";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"{Math.Max(1, (int)Math.Round(age.TotalHours))} hr ago";
        }

        return $"{Math.Max(1, (int)Math.Floor(age.TotalDays))} day(s) ago";
    }

    /// <summary>
    /// Recognises mutex-skip runs only by the words in their summary and error text, which
    /// RunScheduledScanAsync writes. Any run whose text contains these words is excluded from
    /// failure counting.
    /// </summary>
    private static bool IsDuplicateOrOverlapRun(ScheduledScanRunResult run)
    {
        var text = run.Summary + " " + run.ErrorMessage;
        return text.IndexOf("already running", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Walks completed runs newest first and stops at the first success. Skipped duplicate runs
    /// neither count nor stop the walk. For example, newest to oldest: failure, duplicate, failure,
    /// success, failure gives 2.
    /// </summary>
    private static int CountConsecutiveOperationalFailures(
        IEnumerable<ScheduledScanRunResult> history,
        DateTimeOffset scheduleUpdatedAt)
    {
        var count = 0;
        foreach (var item in history
            .Where(item => item.CompletedAt != default && item.CompletedAt >= scheduleUpdatedAt.AddMinutes(-1))
            .OrderByDescending(item => item.CompletedAt))
        {
            if (item.Success)
            {
                break;
            }

            if (IsDuplicateOrOverlapRun(item))
            {
                continue;
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Compares completion times in local time against a local threshold. Entries without a
    /// completion time never match.
    /// </summary>
    private static bool HasGalnoNorRunAtOrAfter(IEnumerable<ScheduledScanRunResult> history, DateTimeOffset threshold)
    {
        return history.Any(item => item.CompletedAt != default && item.CompletedAt.ToLocalTime() >= threshold);
    }

    private static bool HasSuccessfulGalnoNorRunAtOrAfter(IEnumerable<ScheduledScanRunResult> history, DateTimeOffset threshold)
    {
        return history.Any(item => item.Success && item.CompletedAt != default && item.CompletedAt.ToLocalTime() >= threshold);
    }

    /// <summary>
    /// Accepts an exact path match, ignoring case and surrounding quotes. It also accepts any path
    /// whose file name is the alias name, so a differently resolved WindowsApps path still matches.
    /// </summary>
    private static bool IsExpectedTaskAction(string? actualPath, string expectedPath)
    {
        if (string.IsNullOrWhiteSpace(actualPath) || string.IsNullOrWhiteSpace(expectedPath))
        {
            return false;
        }

        var normalizedActual = actualPath.Trim().Trim('"');
        var normalizedExpected = expectedPath.Trim().Trim('"');

        if (string.Equals(normalizedActual, normalizedExpected, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(Path.GetFileName(normalizedActual), ExecutionAliasName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public route for other monitoring code, such as the driver follow-up publisher, to add
    /// alerts with the same deduplication and notification rules.
    /// </summary>
    public Task<bool> PublishMonitoringAlertIfNewAsync(ScheduledAlertItem alert)
    {
        if (alert is null)
        {
            throw new ArgumentNullException(nameof(alert));
        }

        return AddAlertIfNewAsync(alert);
    }

    /// <summary>
    /// Resolves every unresolved alert with this exact key, not just the first, and writes only if
    /// at least one changed. A blank resolution note falls back to the built-in text.
    /// </summary>
    public async Task<int> ResolveMonitoringAlertsByDedupeKeyAsync(string dedupeKey, string resolutionNote)
    {
        if (string.IsNullOrWhiteSpace(dedupeKey))
        {
            return 0;
        }

        var resolvedCount = 0;
        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            var now = DateTimeOffset.Now;
            foreach (var alert in alerts)
            {
                if (alert.LifecycleState == ScheduledAlertLifecycleState.Resolved
                    || !string.Equals(alert.DedupeKey, dedupeKey, StringComparison.Ordinal))
                {
                    continue;
                }

                alert.LifecycleState = ScheduledAlertLifecycleState.Resolved;
                alert.ResolvedAt = now;
                alert.ResolutionNote = string.IsNullOrWhiteSpace(resolutionNote)
                    ? "GalnoNor detected that the monitored condition no longer needs Attention."
                    : resolutionNote.Trim();
                resolvedCount++;
            }

            if (resolvedCount > 0)
            {
                await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
            }
        }
        finally
        {
            FileGate.Release();
        }

        return resolvedCount;
    }

    /// <summary>
    /// Removes every alert with this exact key, whatever its state. This differs from resolving,
    /// which keeps the entry in history.
    /// </summary>
    public async Task<int> RemoveMonitoringAlertsByDedupeKeyAsync(string dedupeKey)
    {
        if (string.IsNullOrWhiteSpace(dedupeKey))
        {
            return 0;
        }

        var removedCount = 0;
        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            removedCount = alerts.RemoveAll(item => string.Equals(item.DedupeKey, dedupeKey, StringComparison.Ordinal));
            if (removedCount > 0)
            {
                await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
            }
        }
        finally
        {
            FileGate.Release();
        }

        return removedCount;
    }

    /// <summary>
    /// Deduplicates only against unresolved alerts, so a key that was resolved earlier can raise a
    /// new alert. The notification is sent after the gate is released, because
    /// GetAlertSettingsAsync takes the same gate.
    /// </summary>
    private async Task<bool> AddAlertIfNewAsync(ScheduledAlertItem alert)
    {
        if (alert is null)
        {
            return false;
        }

        var added = false;
        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            if (!string.IsNullOrWhiteSpace(alert.DedupeKey)
                && alerts.Any(item => item.LifecycleState != ScheduledAlertLifecycleState.Resolved
                    && string.Equals(item.DedupeKey, alert.DedupeKey, StringComparison.Ordinal)))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(alert.Id))
            {
                alert.Id = Guid.NewGuid().ToString("N");
            }

            if (alert.CreatedAt == default)
            {
                alert.CreatedAt = DateTimeOffset.Now;
            }

            // Forced to Active whatever state the caller set, since every newly stored alert
            // starts in the actionable part of history.
            alert.LifecycleState = ScheduledAlertLifecycleState.Active;
            // New alerts go to the front of the list. When the list goes past the cap, Take keeps
            // the first 500 in list order.
            alerts.Insert(0, alert);
            if (alerts.Count > AbsoluteMaxAlertEntries)
            {
                alerts = alerts.Take(AbsoluteMaxAlertEntries).ToList();
            }
            await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
            added = true;
        }
        finally
        {
            FileGate.Release();
        }

        if (added)
        {
            try
            {
                var settings = await GetAlertSettingsAsync();
                TryShowWindowsNotification(alert, settings, bypassQuietHours: false, bypassSeverityRouting: false);
            }
            catch
            {
                // Notification delivery is best-effort. Alert history remains authoritative.
            }
        }

        return added;
    }

    /// <summary>
    /// Runs only for Healthy, Running or Disabled. It then resolves every unresolved task-health
    /// alert at once and leaves alerts of other types untouched.
    /// </summary>
    private async Task ResolveRecoveredTaskHealthAlertsAsync(ScheduledTaskHealthInfo health)
    {
        if (!(health.HealthState == ScheduledTaskHealthState.Healthy
            || health.HealthState == ScheduledTaskHealthState.Running
            || health.HealthState == ScheduledTaskHealthState.Disabled))
        {
            return;
        }

        await FileGate.WaitAsync();
        try
        {
            var alerts = await ReadAlertHistoryInternalAsync();
            var changed = false;
            foreach (var alert in alerts.Where(item =>
                item.Type == ScheduledAlertType.TaskHealth
                && item.LifecycleState != ScheduledAlertLifecycleState.Resolved))
            {
                alert.LifecycleState = ScheduledAlertLifecycleState.Resolved;
                alert.ResolvedAt = DateTimeOffset.Now;
                changed = true;
            }

            if (changed)
            {
                await WriteJsonAtomicAsync(_alertHistoryPath, alerts);
            }
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Checks in order: the app's master switch, severity routing, quiet hours by local time, then
    /// the operating system's notification permission. Any false returns before a notification is
    /// built, and exceptions while building or showing also return false.
    /// </summary>
    private static bool TryShowWindowsNotification(ScheduledAlertItem alert, ScheduledAlertSettings settings, bool bypassQuietHours, bool bypassSeverityRouting)
    {
        if (!settings.WindowsNotificationsEnabled)
        {
            return false;
        }

        if (!bypassSeverityRouting && !ShouldNotifyForSeverity(settings, alert.Severity))
        {
            return false;
        }

        if (!bypassQuietHours && settings.QuietHoursEnabled)
        {
            var current = DateTime.Now.TimeOfDay;
            if (IsWithinQuietHours(current, settings.QuietHoursStart, settings.QuietHoursEnd))
            {
                return false;
            }
        }

        try
        {
            if (AppNotificationManager.Default.Setting != AppNotificationSetting.Enabled)
            {
                return false;
            }

            var severity = alert.SeverityText;
            var body = string.IsNullOrWhiteSpace(alert.Message) ? alert.Title : alert.Message;
            // Bodies longer than 220 characters are cut to 217 plus "...", so the text stays at
            // exactly 220 characters.
            if (body.Length > 220)
            {
                body = body.Substring(0, 217) + "...";
            }

            var isTestNotification = !string.IsNullOrWhiteSpace(alert.DedupeKey)
                && alert.DedupeKey.StartsWith("test:", StringComparison.OrdinalIgnoreCase);

            // The same action, destination and alertId arguments go on the body and on each
            // button. Activation can therefore open the scheduled-scans page for this alert.
            var builder = new WindowsAppNotificationBuilder()
                .AddArgument("action", "open")
                .AddArgument("destination", "scheduled-scans")
                .AddArgument("alertId", alert.Id)
                .AddText("GalnoNor PC Optimizer • " + severity)
                .AddText(alert.Title)
                .AddText(body)
                .AddButton(new WindowsAppNotificationButton("Open")
                    .AddArgument("action", "open")
                    .AddArgument("destination", "scheduled-scans")
                    .AddArgument("alertId", alert.Id));

            if (!isTestNotification)
            {
                builder.AddButton(new WindowsAppNotificationButton("Acknowledge")
                    .AddArgument("action", "acknowledge")
                    .AddArgument("destination", "scheduled-scans")
                    .AddArgument("alertId", alert.Id));
            }

            var notification = builder.BuildNotification();

            AppNotificationManager.Default.Show(notification);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Warning and Critical have their own switches. Any other severity value uses the Info switch.
    /// </summary>
    private static bool ShouldNotifyForSeverity(ScheduledAlertSettings settings, ScheduledAlertSeverity severity)
    {
        return severity switch
        {
            ScheduledAlertSeverity.Warning => settings.NotifyWarnings,
            ScheduledAlertSeverity.Critical => settings.NotifyCritical,
            _ => settings.NotifyInfo
        };
    }

    /// <summary>
    /// A start equal to the end means no quiet period. The window includes its start and excludes
    /// its end, and it wraps past midnight when start is after end. For 22:00 to 07:00, 23:00 and
    /// 06:59 are quiet but 07:00 is not.
    /// </summary>
    private static bool IsWithinQuietHours(TimeSpan current, TimeSpan start, TimeSpan end)
    {
        start = NormalizeTimeOfDay(start);
        end = NormalizeTimeOfDay(end);

        if (start == end)
        {
            return false;
        }

        if (start < end)
        {
            return current >= start && current < end;
        }

        return current >= start || current < end;
    }

    /// <summary>
    /// Must be called with FileGate held. A missing or unreadable file yields an empty list, and a
    /// caller that then writes replaces the file with its in-memory list.
    /// </summary>
    private async Task<List<ScheduledAlertItem>> ReadAlertHistoryInternalAsync()
    {
        try
        {
            if (!File.Exists(_alertHistoryPath))
            {
                return new List<ScheduledAlertItem>();
            }

            var json = await File.ReadAllTextAsync(_alertHistoryPath);
            return JsonSerializer.Deserialize<List<ScheduledAlertItem>>(json, JsonOptions)
                   ?? new List<ScheduledAlertItem>();
        }
        catch
        {
            return new List<ScheduledAlertItem>();
        }
    }

    /// <summary>
    /// Private write path used by schedule creation and disabling. The values saved are whatever
    /// the caller has already stamped.
    /// </summary>
    private async Task SaveSettingsAsync(ScheduledScanSettings settings)
    {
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
    /// Inserts the run at the front and keeps the first 50 entries. Readers re-sort by CompletedAt
    /// anyway.
    /// </summary>
    private async Task AppendHistoryAsync(ScheduledScanRunResult run)
    {
        await FileGate.WaitAsync();
        try
        {
            var history = await ReadHistoryInternalAsync();
            history.Insert(0, run);
            if (history.Count > MaxHistoryEntries)
            {
                history = history.Take(MaxHistoryEntries).ToList();
            }

            await WriteJsonAtomicAsync(_historyPath, history);
        }
        finally
        {
            FileGate.Release();
        }
    }

    private async Task<List<ScheduledScanRunResult>> ReadHistoryInternalAsync()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new List<ScheduledScanRunResult>();
            }

            var json = await File.ReadAllTextAsync(_historyPath);
            return JsonSerializer.Deserialize<List<ScheduledScanRunResult>>(json, JsonOptions)
                   ?? new List<ScheduledScanRunResult>();
        }
        catch
        {
            return new List<ScheduledScanRunResult>();
        }
    }

    /// <summary>
    /// History is appended first so that EvaluateRunAlertsAsync, when it re-reads history, counts
    /// this run among the consecutive failures.
    /// </summary>
    private async Task AppendHistoryAndEvaluateAlertsAsync(ScheduledScanRunResult run)
    {
        await AppendHistoryAsync(run);
        await EvaluateRunAlertsAsync(run);
        await EvaluateDriverRecommendationFollowUpRemindersAsync();
    }

    /// <summary>
    /// Builds the current driver follow-up state and hands this instance to the publisher. Any
    /// exception is swallowed, so reminders cannot change the run's outcome.
    /// </summary>
    private async Task EvaluateDriverRecommendationFollowUpRemindersAsync()
    {
        try
        {
            var followUpService = new DriverRecommendationFollowUpService();
            var followUps = await followUpService.GetCurrentAsync(default);
            var evaluationService = new DriverRecommendationFollowUpMonitoringEvaluationService();
            var evaluation = evaluationService.Build(followUps);
            var publisher = new DriverRecommendationFollowUpMonitoringPublisherService(this);
            await publisher.ApplyAsync(evaluation);
        }
        catch
        {
            // Driver-follow-up reminders must never make scheduled cleanup fail.
        }
    }

    /// <summary>
    /// Raises alerts from a single run: run failure, drive-health items, cleanup skips in
    /// maintenance mode, and repeated failures. Each check is independent, so one run can add
    /// several alerts.
    /// </summary>
    private async Task EvaluateRunAlertsAsync(ScheduledScanRunResult run)
    {
        var alertSettings = await GetAlertSettingsAsync();
        if (!alertSettings.MonitoringEnabled)
        {
            return;
        }

        var duplicateOrOverlap = IsDuplicateOrOverlapRun(run);
        // Keys use the completion time, or the start time when the run never recorded one, as
        // ticks.
        var runKey = (run.CompletedAt != default ? run.CompletedAt : run.StartedAt).UtcDateTime.Ticks.ToString();

        if (!run.Success && !duplicateOrOverlap && alertSettings.AlertOnRunFailures)
        {
            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Critical,
                Type = ScheduledAlertType.RunFailure,
                Title = "Scheduled GalnoNor run needs review",
                Message = string.IsNullOrWhiteSpace(run.ErrorMessage) ? run.Summary : run.Summary + " " + run.ErrorMessage,
                DedupeKey = "runfailure:" + runKey
            });
        }

        if (run.DriveHealthAttentionCount > 0 && alertSettings.AlertOnDriveHealthIssues)
        {
            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.DriveHealth,
                Title = "Drive-health item detected",
                Message = $"The scheduled run reported {run.DriveHealthAttentionCount} drive-health item(s) that should be reviewed.",
                DedupeKey = $"drivehealth:{runKey}:{run.DriveHealthAttentionCount}"
            });
        }

        // Cleanup alerts apply only to the automatic maintenance profile. With a threshold of 5,
        // five skipped files raise the alert and four do not.
        if (run.Mode == ScheduledScanMode.AutomaticMaintenanceProfile
            && run.FilesSkipped >= Math.Max(1, alertSettings.CleanupSkippedThreshold)
            && alertSettings.AlertOnCleanupIssues)
        {
            await AddAlertIfNewAsync(new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.CleanupIssue,
                Title = "Automatic cleanup skipped items",
                Message = $"Automatic Maintenance skipped {run.FilesSkipped} item(s). Skips can be normal for locked or changed files, but this exceeded the alert threshold of {alertSettings.CleanupSkippedThreshold}.",
                DedupeKey = $"cleanupskips:{runKey}:{run.FilesSkipped}"
            });
        }

        if (!run.Success && !duplicateOrOverlap && alertSettings.AlertOnRepeatedFailures)
        {
            // Reads the schedule and history again after this run was appended, so the count
            // includes it. The key includes the count, so each added failure after the second can
            // raise a new alert.
            var schedule = await GetSettingsAsync();
            var recentHistory = await GetHistoryAsync(MaxHistoryEntries);
            var consecutive = CountConsecutiveOperationalFailures(recentHistory, schedule.UpdatedAt);
            if (consecutive >= 2)
            {
                await AddAlertIfNewAsync(new ScheduledAlertItem
                {
                    Severity = ScheduledAlertSeverity.Critical,
                    Type = ScheduledAlertType.RepeatedFailures,
                    Title = "Repeated scheduled failures",
                    Message = $"GalnoNor has recorded {consecutive} consecutive scheduled runs that need review.",
                    DedupeKey = $"repeatedrun:{consecutive}:{runKey}:{schedule.UpdatedAt.UtcDateTime.Ticks}"
                });
            }
        }
    }

    /// <summary>
    /// Static so that code without a service instance can log. It creates a throwaway instance,
    /// which also ensures the state folder exists.
    /// </summary>
    public static async Task WriteBackgroundErrorAsync(Exception exception)
    {
        try
        {
            var service = new ScheduledScanService();
            await service.WriteErrorAsync(exception);
        }
        catch
        {
            // Never let fallback logging throw.
        }
    }

    /// <summary>
    /// Each entry is an ISO 8601 timestamp and the full exception text, followed by a blank line.
    /// The log is appended without FileGate, and any failure is dropped.
    /// </summary>
    private async Task WriteErrorAsync(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(_stateDirectory);
            var line = $"[{DateTimeOffset.Now:O}] {exception}{Environment.NewLine}{Environment.NewLine}";
            await File.AppendAllTextAsync(_backgroundErrorPath, line);
        }
        catch
        {
            // Background failures should not crash the silent run.
        }
    }

    /// <summary>
    /// Local prediction of the next start, used when the task cannot be queried. A slot exactly at
    /// now counts as passed: daily at 02:00 checked at 02:00 gives tomorrow. Weekly uses the number
    /// of days ahead to the target day.
    /// </summary>
    private static DateTime ComputeNextStartBoundary(ScheduledScanSettings settings)
    {
        var now = DateTime.Now;
        var timeOfDay = NormalizeTimeOfDay(settings.TimeOfDay);

        if (settings.Frequency == ScheduledScanFrequency.Daily)
        {
            var nextDaily = now.Date.Add(timeOfDay);
            if (nextDaily <= now)
            {
                nextDaily = nextDaily.AddDays(1);
            }

            return nextDaily;
        }

        var daysUntilTarget = ((int)settings.WeeklyDay - (int)now.DayOfWeek + 7) % 7;
        var weeklyCandidate = now.Date.AddDays(daysUntilTarget).Add(timeOfDay);
        if (weeklyCandidate <= now)
        {
            weeklyCandidate = weeklyCandidate.AddDays(7);
        }

        return weeklyCandidate;
    }

    /// <summary>
    /// Any value below zero or of a full day or more, including exactly 24:00, becomes 02:00. Saved
    /// settings therefore always yield a valid time of day.
    /// </summary>
    private static TimeSpan NormalizeTimeOfDay(TimeSpan value)
    {
        if (value < TimeSpan.Zero || value >= TimeSpan.FromDays(1))
        {
            return new TimeSpan(2, 0, 0);
        }

        return value;
    }

    private static string BuildTaskXml(ScheduledScanSettings settings, string executablePath, string userSid, DateTime startBoundary)
    {
        var escapedExecutable = EscapeXml(executablePath);
        var escapedWorkingDir = EscapeXml(Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory);
        var escapedUserSid = EscapeXml(userSid);

        var triggerXml = settings.Frequency == ScheduledScanFrequency.Weekly
            ? BuildWeeklyTriggerXml(settings, startBoundary)
            : BuildDailyTriggerXml(startBoundary);

        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Description>GalnoNor PC Optimizer scheduled background scan.</Description>
  </RegistrationInfo>
  <Triggers>
{triggerXml}
  </Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>{escapedUserSid}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>LeastPrivilege</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT4H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>{escapedExecutable}</Command>
      <Arguments>{ScheduledScanArgument}</Arguments>
      <WorkingDirectory>{escapedWorkingDir}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>
""";
    }

    private static string BuildDailyTriggerXml(DateTime startBoundary)
    {
        return $"""
    <CalendarTrigger>
      <StartBoundary>{startBoundary:yyyy-MM-ddTHH:mm:ss}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByDay>
        <DaysInterval>1</DaysInterval>
      </ScheduleByDay>
    </CalendarTrigger>
""";
    }

    private static string BuildWeeklyTriggerXml(ScheduledScanSettings settings, DateTime startBoundary)
    {
        var dayName = settings.WeeklyDay.ToString(); // Sunday...Saturday
        return $"""
    <CalendarTrigger>
      <StartBoundary>{startBoundary:yyyy-MM-ddTHH:mm:ss}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByWeek>
        <WeeksInterval>1</WeeksInterval>
        <DaysOfWeek>
          <{dayName} />
        </DaysOfWeek>
      </ScheduleByWeek>
    </CalendarTrigger>
""";
    }

    /// <summary>
    /// Converts a day to the three-letter day code passed to schtasks /D. An unexpected value falls
    /// back to Monday.
    /// </summary>
    private static string GetSchtasksDay(DayOfWeek day)
    {
        return day switch
        {
            DayOfWeek.Sunday => "SUN",
            DayOfWeek.Monday => "MON",
            DayOfWeek.Tuesday => "TUE",
            DayOfWeek.Wednesday => "WED",
            DayOfWeek.Thursday => "THU",
            DayOfWeek.Friday => "FRI",
            DayOfWeek.Saturday => "SAT",
            _ => "MON"
        };
    }

    private static string EscapeXml(string value)
    {
        return SecurityElement.Escape(value) ?? string.Empty;
    }

    /// <summary>
    /// Each element goes through ArgumentList, and .NET quotes each one separately. Task names and
    /// actions containing spaces therefore reach schtasks as single arguments.
    /// </summary>
    private static async Task<ProcessResult> RunSchtasksArgumentListAsync(IEnumerable<string> arguments)
    {
        var schtasksPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = schtasksPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException("GalnoNor could not start Windows Task Scheduler.");
        }

        var standardOutputTask = process.StandardOutput.ReadToEndAsync();
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        return new ProcessResult
        {
            ExitCode = process.ExitCode,
            StandardOutput = await standardOutputTask,
            StandardError = await standardErrorTask
        };
    }

    private static async Task<ProcessResult> RunSchtasksAsync(string arguments)
    {
        var schtasksPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = schtasksPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException("GalnoNor could not start Windows Task Scheduler.");
        }

        var standardOutputTask = process.StandardOutput.ReadToEndAsync();
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        return new ProcessResult
        {
            ExitCode = process.ExitCode,
            StandardOutput = await standardOutputTask,
            StandardError = await standardErrorTask
        };
    }

    /// <summary>
    /// Prefers trimmed standard error, then standard output. Only when both are empty does the
    /// message fall back to the exit code.
    /// </summary>
    private static string BuildSchtasksFailureMessage(string heading, ProcessResult result)
    {
        var detail = !string.IsNullOrWhiteSpace(result.StandardError)
            ? result.StandardError.Trim()
            : result.StandardOutput.Trim();

        if (!string.IsNullOrWhiteSpace(detail))
        {
            return heading + " " + detail;
        }

        return $"{heading} Exit code: {result.ExitCode}.";
    }

    private static string QuoteArgument(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Uses the LOCALAPPDATA variable, or the profile's AppData\Local when it is unset. It throws
    /// when the alias file is absent, which is why schedule creation fails until the packaged app
    /// has been launched once.
    /// </summary>
    private static string GetExecutionAliasPath()
    {
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            localAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",
                "Local");
        }

        var aliasPath = Path.Combine(localAppData, "Microsoft", "WindowsApps", ExecutionAliasName);
        if (!File.Exists(aliasPath))
        {
            throw new InvalidOperationException(
                "GalnoNor's packaged execution alias is not registered yet. Rebuild and launch GalnoNor once so Windows registers galnonoroptimizer.exe, then save the schedule again.");
        }

        return aliasPath;
    }

    /// <summary>
    /// Non-throwing variant for health checks. An empty result makes IsExpectedTaskAction report a
    /// mismatch.
    /// </summary>
    private static string TryGetExecutionAliasPath()
    {
        try
        {
            return GetExecutionAliasPath();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Serialises and writes to a ".tmp" file beside the target, then moves it over the target. A
    /// failure while writing leaves the previous file in place.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value)
    {
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(value, JsonOptions);
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

    /// <summary>
    /// Property names must match the keys in the PowerShell script. A renamed key does not fail;
    /// the property silently keeps its default.
    /// </summary>
    private sealed class TaskSchedulerSnapshot
    {
        public string State { get; set; } = string.Empty;
        public string? NextRunTimeUtc { get; set; }
        public string? LastRunTimeUtc { get; set; }
        /// <summary>
        /// Held as a long because the script casts the task result to a 64-bit integer.
        /// </summary>
        public long LastTaskResult { get; set; }
        public string? Execute { get; set; }
        public string? Arguments { get; set; }
        public int TriggerCount { get; set; }
        public string? TriggerClass { get; set; }
        public string? TriggerStartBoundary { get; set; }
        public int DaysInterval { get; set; }
        public int WeeksInterval { get; set; }
        public int DaysOfWeekMask { get; set; }
        public string? LogonType { get; set; }
        public string? RunLevel { get; set; }
        public bool WakeToRun { get; set; }
    }

    /// <summary>
    /// The exit code and captured output of a child process, used for both PowerShell and schtasks
    /// calls.
    /// </summary>
    private sealed class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; } = string.Empty;
        public string StandardError { get; set; } = string.Empty;
    }
}
