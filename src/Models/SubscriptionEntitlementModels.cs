/*
 * Subscription tiers and statuses, the features that access is decided for, and the three access
 * levels a feature can have.
 */
namespace GalnoNor.Optimizer.Models;

public enum SubscriptionTier
{
    Free = 0,
    Plus = 1,
    Pro = 2
}

public enum SubscriptionStatus
{
    /// <summary>
    /// Unknown is 0 and separate from Free, so a default status is not mistaken for a free plan.
    /// </summary>
    Unknown = 0,
    Free = 1,
    Trialing = 2,
    Active = 3,
    PastDue = 4,
    Canceled = 5,
    Expired = 6
}

/// <summary>
/// Numbered 0 to 25 in declaration order; AdvancedAutomationRules is a separate value from
/// AutomationRules.
/// </summary>
public enum GalnoNorFeature
{
    DashboardHealthScore = 0,
    SmartScan = 1,
    PerformanceScan = 2,
    StartupAnalysis = 3,
    BasicCleanup = 4,
    AdvancedCleanup = 5,
    StartupOptimization = 6,
    PerformanceOptimization = 7,
    PerformanceHistory = 8,
    AutomaticMaintenance = 9,
    ScheduledScans = 10,
    MonitoringAlerts = 11,
    TechnicianSupport = 12,
    RemoteSupport = 13,
    TechnicianReview = 14,
    HardwareUpgradeAdvisor = 15,
    SoftwareUpdates = 16,
    InstalledAppsManager = 17,
    BackgroundAppAdvisor = 18,
    GuidedFix = 19,
    BrowserPrivacyCleanup = 20,
    FileFinder = 21,
    RecoveryCenter = 22,
    PerformanceBaseline = 23,
    AutomationRules = 24,
    AdvancedAutomationRules = 25
}

public enum FeatureAccessLevel
{
    /// <summary>
    /// Locked is 0, so a default access level is Locked.
    /// </summary>
    Locked = 0,
    Limited = 1,
    Included = 2
}
