/*
 * These models carry the scheduled monitoring data: the Windows scheduled task's state, the alert
 * settings, each alert raised, and the result of each scheduled scan. Nothing here computes health
 * or runs a task. Callers fill the raw fields and flags, and the read-only properties turn them
 * into display text. An alert's lifecycle comes only from its AcknowledgedAt and ResolvedAt
 * timestamps. Setting LifecycleState just edits those two values.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Raw task facts (trigger, action, security, run times, last result) sit beside match flags and
/// display strings. Nothing in this class derives one from another, so the code that fills it must
/// keep them consistent. The string defaults describe a record that has not been checked yet.
/// </summary>
public sealed class ScheduledTaskHealthInfo
{
    public bool IsInstalled { get; set; }
    public bool SettingsEnabled { get; set; }
    public bool TaskEnabled { get; set; }
    public bool ActionMatchesGalnoNor { get; set; }
    public bool ArgumentsMatchGalnoNor { get; set; }
    public bool TriggerMatchesSchedule { get; set; }
    public bool SecurityMatchesGalnoNor { get; set; }
    public bool WakeBehaviorMatchesGalnoNor { get; set; }
    /// <summary>
    /// This is a plain settable flag. The class never computes it from the various *Matches* flags.
    /// </summary>
    public bool NeedsRepair { get; set; }
    public bool MissedRunDetected { get; set; }
    public bool ExpectedPreviousRunApplies { get; set; }
    public bool IsOverdue { get; set; }
    public bool GalnoNorRunMatchesLastTaskAttempt { get; set; }
    public int TriggerCount { get; set; }
    public int TriggerDaysInterval { get; set; }
    public int TriggerWeeksInterval { get; set; }
    public int TriggerDaysOfWeekMask { get; set; }
    public int ConsecutiveGalnoNorFailures { get; set; }
    public DateTimeOffset? NextRunTime { get; set; }
    public DateTimeOffset? LastRunTime { get; set; }
    public DateTimeOffset? ExpectedPreviousRunTime { get; set; }
    public DateTimeOffset? TriggerStartBoundary { get; set; }
    public DateTimeOffset? LastSuccessfulGalnoNorRunTime { get; set; }
    /// <summary>
    /// A null value means no result was recorded, which LastTaskResultText shows as "No result".
    /// </summary>
    public long? LastTaskResult { get; set; }
    public ScheduledTaskHealthState HealthState { get; set; } = ScheduledTaskHealthState.Unknown;
    public string SchedulerState { get; set; } = string.Empty;
    public string ActionPath { get; set; } = string.Empty;
    public string ActionArguments { get; set; } = string.Empty;
    public string TriggerType { get; set; } = string.Empty;
    public string LogonType { get; set; } = string.Empty;
    public string RunLevel { get; set; } = string.Empty;
    public string HealthTitle { get; set; } = "Unknown";
    public string HealthDetail { get; set; } = "Task health has not been checked yet.";
    public string ScheduleMatchTitle { get; set; } = "Not checked";
    public string ScheduleMatchDetail { get; set; } = "GalnoNor has not compared the Windows task with the saved schedule yet.";
    public string LastSuccessfulRunAgeText { get; set; } = "No successful scheduled run yet";
    /// <summary>
    /// Each time text converts to local time and uses the current culture's "g" short date and time
    /// pattern. A null value gives a fixed fallback word instead.
    /// </summary>
    public string NextRunText => NextRunTime.HasValue ? NextRunTime.Value.ToLocalTime().ToString("g") : "Not scheduled";
    public string LastTaskRunText => LastRunTime.HasValue ? LastRunTime.Value.ToLocalTime().ToString("g") : "Never";
    public string LastSuccessfulRunText => LastSuccessfulGalnoNorRunTime.HasValue ? LastSuccessfulGalnoNorRunTime.Value.ToLocalTime().ToString("g") : "Never";
    public string ExpectedPreviousRunText => ExpectedPreviousRunTime.HasValue ? ExpectedPreviousRunTime.Value.ToLocalTime().ToString("g") : "Not applicable";

    public string LastTaskResultText
    {
        get
        {
            if (!LastTaskResult.HasValue)
                return "No result";

            if (LastTaskResult.Value == 0)
                return "Success (0)";

            // The cast keeps the low 32 bits in the default unchecked context, so a negative
            // result prints as its unsigned pattern. For example, -1 gives 0xFFFFFFFF and 5 gives
            // 0x00000005.
            var value = (uint)LastTaskResult.Value;
            return $"0x{value:X8}";
        }
    }
}

/// <summary>
/// Every alert category and notification toggle starts on. QuietHoursEnabled,
/// AllowCriticalDuringQuietHours and NotifyInfo start off, because they have no initializer.
/// </summary>
public sealed class ScheduledAlertSettings
{
    public bool MonitoringEnabled { get; set; } = true;
    public bool AlertOnTaskHealthIssues { get; set; } = true;
    public bool AlertOnMissedRuns { get; set; } = true;
    public bool AlertOnRunFailures { get; set; } = true;
    public bool AlertOnRepeatedFailures { get; set; } = true;
    public bool AlertOnDriveHealthIssues { get; set; } = true;
    public bool AlertOnCleanupIssues { get; set; } = true;
    public bool WindowsNotificationsEnabled { get; set; } = true;
    public bool NotifyOnWarnings { get; set; } = true;
    public bool NotifyOnCritical { get; set; } = true;
    /// <summary>
    /// The default start (22:00) is later than the default end (07:00), so the window wraps past
    /// midnight. Any comparison against it has to handle start &gt; end.
    /// </summary>
    public TimeSpan QuietHoursStart { get; set; } = new(22, 0, 0);
    public TimeSpan QuietHoursEnd { get; set; } = new(7, 0, 0);
    public int CleanupSkippedThreshold { get; set; } = 10;
    public int ResolvedAlertRetentionDays { get; set; } = 30;
    public int MaxAlertHistoryEntries { get; set; } = 100;
    /// <summary>
    /// This defaults to the moment the object is constructed, not the moment a setting changes.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// NotifyWarnings and NotifyCritical read and write the same values as NotifyOnWarnings and
    /// NotifyOnCritical. Setting either name changes both.
    /// </summary>
    public bool NotifyWarnings { get => NotifyOnWarnings; set => NotifyOnWarnings = value; }
    public bool NotifyCritical { get => NotifyOnCritical; set => NotifyOnCritical = value; }
    public bool NotifyInfo { get; set; }
    public bool QuietHoursEnabled { get; set; }
    public bool AllowCriticalDuringQuietHours { get; set; }
}

public sealed class ScheduledAlertItem
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex Guid with no hyphens ("N" format).
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public ScheduledAlertSeverity Severity { get; set; }
    public ScheduledAlertType Type { get; set; }
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public DateTimeOffset? NotificationShownAt { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string DedupeKey { get; set; } = string.Empty;
    public string ResolutionNote { get; set; } = string.Empty;

    public bool IsResolved => ResolvedAt.HasValue;
    /// <summary>
    /// This is false once ResolvedAt is set, even if AcknowledgedAt still holds a time.
    /// </summary>
    public bool IsAcknowledged => !ResolvedAt.HasValue && AcknowledgedAt.HasValue;
    public bool IsActive => !ResolvedAt.HasValue;
    public bool CanAcknowledge => !ResolvedAt.HasValue && !AcknowledgedAt.HasValue;
    public bool CanResolve => !ResolvedAt.HasValue;
    /// <summary>
    /// On read, resolved wins over acknowledged, and acknowledged wins over active. On write,
    /// Active clears both stamps, and Acknowledged clears ResolvedAt but keeps any earlier
    /// acknowledgement time. Resolved only fills ResolvedAt if it is empty and leaves
    /// AcknowledgedAt alone. Example: acknowledged at 09:00, resolved, then set back to
    /// Acknowledged gives ResolvedAt null with AcknowledgedAt still 09:00. Any other enum value
    /// changes nothing.
    /// </summary>
    public ScheduledAlertLifecycleState LifecycleState
    {
        get => ResolvedAt.HasValue
            ? ScheduledAlertLifecycleState.Resolved
            : AcknowledgedAt.HasValue
                ? ScheduledAlertLifecycleState.Acknowledged
                : ScheduledAlertLifecycleState.Active;
        set
        {
            switch (value)
            {
                case ScheduledAlertLifecycleState.Active:
                    AcknowledgedAt = null;
                    ResolvedAt = null;
                    break;

                case ScheduledAlertLifecycleState.Acknowledged:
                    ResolvedAt = null;
                    // The ??= keeps the first acknowledgement time, so repeated sets do not move
                    // it forward.
                    AcknowledgedAt ??= DateTimeOffset.Now;
                    break;

                case ScheduledAlertLifecycleState.Resolved:
                    ResolvedAt ??= DateTimeOffset.Now;
                    break;
            }
        }
    }

    public string LifecycleText => LifecycleState switch
    {
        ScheduledAlertLifecycleState.Acknowledged => "Acknowledged",
        ScheduledAlertLifecycleState.Resolved => "Resolved",
        _ => "Active"
    };

    public string CreatedLocalText => CreatedAt.ToLocalTime().ToString("g");

    /// <summary>
    /// NotificationShownAt is the only input, so an alert with no recorded notification always
    /// shows the fallback text.
    /// </summary>
    public string NotificationStatusText => NotificationShownAt.HasValue
        ? $"Windows notification shown {NotificationShownAt.Value.ToLocalTime():g}"
        : "No Windows notification recorded";

    public string SeverityText => Severity switch
    {
        ScheduledAlertSeverity.Critical => "Critical",
        ScheduledAlertSeverity.Warning => "Warning",
        _ => "Info"
    };

    /// <summary>
    /// Any type not listed here, including future enum values, displays as "Monitoring".
    /// </summary>
    public string TypeText => Type switch
    {
        ScheduledAlertType.TaskHealth => "Task health",
        ScheduledAlertType.MissedRun => "Missed run",
        ScheduledAlertType.RunFailure => "Run failure",
        ScheduledAlertType.RepeatedFailures => "Repeated failures",
        ScheduledAlertType.DriveHealth => "Drive health",
        ScheduledAlertType.CleanupIssue => "Cleanup",
        ScheduledAlertType.SystemHealth => "System health",
        ScheduledAlertType.DriverRecommendation => "Driver recommendation",
        _ => "Monitoring"
    };
}

/// <summary>
/// A CompletedAt equal to default(DateTimeOffset) is treated as not completed by
/// CompletedLocalText.
/// </summary>
public sealed class ScheduledScanRunResult
{
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public ScheduledScanMode Mode { get; set; }
    public bool Success { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public long SystemDriveFreeBytes { get; set; }
    public long RecommendedCleanupBytes { get; set; }
    public int DriveHealthAttentionCount { get; set; }
    public long ReclaimedBytes { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesSkipped { get; set; }
    public string StatusText => Success ? "Completed" : "Needs review";
    /// <summary>
    /// Every mode other than AutomaticMaintenanceProfile is labelled "Smart Scan only".
    /// </summary>
    public string ModeText => Mode == ScheduledScanMode.AutomaticMaintenanceProfile
        ? "Automatic Maintenance"
        : "Smart Scan only";
    public string CompletedLocalText => CompletedAt != default
        ? CompletedAt.ToLocalTime().ToString("g")
        : "Not completed";
}
