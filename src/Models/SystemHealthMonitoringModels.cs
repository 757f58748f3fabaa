/*
 * Proactive health alert actions and severities, plus publish states with the same names and
 * numbers as the driver monitoring ones.
 */
namespace GalnoNor.Optimizer.Models;

public enum SystemHealthProactiveAlertAction
{
    None = 0,
    Create = 1,
    Resolve = 2
}

public enum SystemHealthProactiveAlertSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2
}

public enum SystemHealthMonitoringPublishState
{
    NotEvaluated = 0,
    Active = 1,
    MonitoringPaused = 2,
    UpgradeRequired = 3,
    Failed = 4
}
