/*
 * States for scheduled task health, Smart Scan finding categories and severities, and remote
 * support cases.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Disabled is 0, so an unset task health reads as Disabled rather than Unknown, which is 7.
/// </summary>
public enum ScheduledTaskHealthState
{
    Disabled = 0,
    Healthy = 1,
    Running = 2,
    Missing = 3,
    NeedsRepair = 4,
    Failed = 5,
    Missed = 6,
    Unknown = 7,
    ScheduleMismatch = 8,
    BackgroundIncomplete = 9,
    Overdue = 10
}

public enum SmartScanFindingCategory
{
    SystemHealth = 0,
    Storage = 1,
    Performance = 2,
    WindowsReliability = 3,
    BatteryAndDevices = 4,
    DriverAndUpdateHealth = 5,
    Startup = 6,
    Cleanup = 7
}

public enum SmartScanFindingSeverity
{
    Information = 0,
    Observe = 1,
    Attention = 2
}

public enum RemoteSupportCaseStatus
{
    Unknown = 0,
    Submitted = 1,
    Scheduled = 2,
    Ready = 3,
    InSession = 4,
    NeedsInformation = 5,
    Completed = 6,
    Canceled = 7
}
