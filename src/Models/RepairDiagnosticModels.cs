/*
 * State enums for repair diagnostics, software-update verification, the GalnoNor assessment and
 * its components, Smart Scan results, and scheduled scan mode and frequency.
 */
namespace GalnoNor.Optimizer.Models;

public enum SoftwareUpdateVerificationState
{
    NotRun = 0,
    Verified = 1,
    NeedsReview = 2,
    Failed = 3
}

public enum SoftwareUpdateSecurityRelevance
{
    Unknown = 0,
    Low = 1,
    Moderate = 2,
    High = 3
}

public enum RepairDiagnosticState
{
    NotRun = 0,
    Running = 1,
    Healthy = 2,
    Warning = 3,
    NeedsAttention = 4,
    AdminRequired = 5,
    Error = 6
}

/// <summary>
/// Uses the same names and numbers 0–7 as SmartScanFindingCategory and adds Monitoring as 8.
/// </summary>
public enum GalnoNorAssessmentComponentKind
{
    SystemHealth = 0,
    Storage = 1,
    Performance = 2,
    WindowsReliability = 3,
    BatteryAndDevices = 4,
    DriverAndUpdateHealth = 5,
    Startup = 6,
    Cleanup = 7,
    Monitoring = 8
}

public enum GalnoNorAssessmentComponentState
{
    NotStarted = 0,
    Running = 1,
    Completed = 2,
    Unavailable = 3,
    Canceled = 4,
    Failed = 5
}

public enum GalnoNorAssessmentState
{
    NotStarted = 0,
    Running = 1,
    Completed = 2,
    CompletedWithWarnings = 3,
    Canceled = 4,
    Failed = 5
}

/// <summary>
/// Healthy is 0 here, so an unset overall state reads as Healthy.
/// </summary>
public enum SmartScanOverallState
{
    Healthy = 0,
    Incomplete = 1,
    Observe = 2,
    Attention = 3
}

/// <summary>
/// NotAvailable is 0, so a category with no state set reads as not available rather than healthy.
/// </summary>
public enum SmartScanCategoryState
{
    NotAvailable = 0,
    Healthy = 1,
    Information = 2,
    Observe = 3,
    Attention = 4
}

public enum ScheduledScanMode
{
    SmartScanOnly = 0,
    AutomaticMaintenanceProfile = 1
}

public enum ScheduledScanFrequency
{
    Daily = 0,
    Weekly = 1
}
