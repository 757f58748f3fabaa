/*
 * Lifecycle states, severities and types for scheduled alerts. Active, Info and TaskHealth are the
 * zero defaults.
 */
namespace GalnoNor.Optimizer.Models;

public enum ScheduledAlertLifecycleState
{
    Active = 0,
    Acknowledged = 1,
    Resolved = 2
}

public enum ScheduledAlertSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2
}

public enum ScheduledAlertType
{
    TaskHealth = 0,
    MissedRun = 1,
    RunFailure = 2,
    RepeatedFailures = 3,
    DriveHealth = 4,
    CleanupIssue = 5,
    SystemHealth = 6,
    DriverRecommendation = 7
}
