/*
 * Models for the Privacy Center. An assessment collects findings together with permission and
 * activity-trace counts. Each finding carries a category, priority, risk, current and desired
 * state, a settings link, and flags for direct apply, user selection and reversibility. Action
 * results record what was done for a finding, its before and after state and whether it was
 * verified. A data inventory describes what GalnoNor keeps locally.
 */
namespace GalnoNor.Optimizer.Models;

public enum PrivacyFindingCategory
{
    WindowsPrivacy = 0,
    AppPermissions = 1,
    ActivityTraces = 2,
    BrowserPrivacy = 3,
    GalnoNorData = 4
}

/// <summary>
/// ReviewRequired is numbered 4, above High, so sorting by numeric value puts it after High even
/// though it is not a higher risk.
/// </summary>
public enum PrivacyFindingRisk
{
    None = 0,
    Low = 1,
    Moderate = 2,
    High = 3,
    ReviewRequired = 4
}

/// <summary>
/// Higher numbers are more urgent here, with Attention at 3; DriverAndUpdateGuidancePriority runs
/// the other way.
/// </summary>
public enum PrivacyFindingPriority
{
    Informational = 0,
    Optional = 1,
    Recommended = 2,
    Attention = 3
}

/// <summary>
/// None is 0, so a default value means no recovery action.
/// </summary>
public enum RecoveryActionKind
{
    None = 0,
    UndoLatestStartup = 1,
    OpenRecycleBin = 2,
    OpenModule = 3
}

public sealed class PrivacyFinding
{
    public string Id { get; set; } = string.Empty;
    public PrivacyFindingCategory Category { get; set; }
    public PrivacyFindingPriority Priority { get; set; }
    public PrivacyFindingRisk Risk { get; set; }
    public string Title { get; set; } = string.Empty;
    public string WhatHappened { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string AdvancedEvidence { get; set; } = string.Empty;
    public string RecommendedAction { get; set; } = string.Empty;
    public string ExpectedResult { get; set; } = string.Empty;
    public string CurrentState { get; set; } = string.Empty;
    public string DesiredState { get; set; } = string.Empty;
    public string SettingsUri { get; set; } = string.Empty;
    /// <summary>
    /// True only where GalnoNor can change the setting itself; other findings are review-only.
    /// </summary>
    public bool CanApplyDirectly { get; set; }
    public bool IsUserSelected { get; set; }
    public bool IsReversible { get; set; }

    /// <summary>
    /// The default arm covers any number cast into Category that is not a named member.
    /// </summary>
    public string CategoryText => Category switch
    {
        PrivacyFindingCategory.WindowsPrivacy => "Windows Privacy",
        PrivacyFindingCategory.AppPermissions => "App Permissions",
        PrivacyFindingCategory.ActivityTraces => "Activity Traces",
        PrivacyFindingCategory.BrowserPrivacy => "Browser Privacy",
        PrivacyFindingCategory.GalnoNorData => "GalnoNor Data",
        _ => "Privacy"
    };

    public string RiskText => Risk switch
    {
        PrivacyFindingRisk.None => "No risk",
        PrivacyFindingRisk.Low => "Low risk",
        PrivacyFindingRisk.Moderate => "Moderate risk",
        PrivacyFindingRisk.High => "High risk",
        PrivacyFindingRisk.ReviewRequired => "Review required",
        _ => "Unknown risk"
    };
}

public sealed class PrivacyAssessmentResult
{
    public List<PrivacyFinding> Findings { get; set; } = new();
    public int PermissionCategoriesReviewed { get; set; }
    /// <summary>
    /// Allowed app records summed across the reviewed sensitive capabilities.
    /// </summary>
    public int AppsWithAllowedSensitivePermissions { get; set; }
    public int ActivityTraceFiles { get; set; }
    public int ActivityTraceRegistryValues { get; set; }
    /// <summary>
    /// Total size of the activity traces counted in the two fields above.
    /// </summary>
    public long ActivityTraceBytes { get; set; }
}

/// <summary>
/// Outcome of a Privacy Center action; also the record stored in privacy-center-history.json.
/// </summary>
public sealed class PrivacyActionResult
{
    public string FindingId { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string BeforeState { get; set; } = string.Empty;
    public string AfterState { get; set; } = string.Empty;
    /// <summary>
    /// ActionCompleted and Verified are stored separately, so a completed action can still show
    /// Verified as false.
    /// </summary>
    public bool ActionCompleted { get; set; }
    public bool Verified { get; set; }
    public string VerificationOutcome { get; set; } = string.Empty;
    public string RiskText { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// What GalnoNor itself stores locally, shown in the Privacy Center.
/// </summary>
public sealed class PrivacyDataInventory
{
    public string StateDirectory { get; set; } = string.Empty;
    public int LocalJsonFiles { get; set; }
    public int LocalLogFiles { get; set; }
    public long LocalDataBytes { get; set; }
    public bool AnalyticsEnabled { get; set; }
    public string InstallTrackingSummary { get; set; } = string.Empty;
}
