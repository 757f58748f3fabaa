namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Identifies which feature area a shared history entry belongs to. The eleven values run from 0 to
/// 10.
/// </summary>
public enum GlobalHistoryModule
{
    Startup = 0,
    Cleanup = 1,
    WindowsRepair = 2,
    NetworkRepair = 3,
    SoftwareUpdate = 4,
    InstalledApps = 5,
    BackgroundApps = 6,
    GuidedFix = 7,
    BrowserPrivacy = 8,
    FileFinder = 9,
    AutomationRules = 10
}
