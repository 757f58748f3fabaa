/*
 * Declares enums for actions, their severity, source, state, risk and undo support, and for
 * history entries. Each member takes an integer value from zero in declaration order, so each
 * type's first member is its default value.
 */
namespace GalnoNor.Optimizer.Models;

public enum UnifiedActionKind
{
    Review,
    Open,
    Fix,
    Verify,
    Retry,
    Configure,
    InformationOnly
}

public enum UnifiedActionSeverity
{
    /// <summary>
    /// Values rise from Information to Critical, so integer comparisons rank severity, and
    /// reordering these members would change that ranking.
    /// </summary>
    Information,
    Observe,
    Attention,
    Critical
}

public enum UnifiedActionSource
{
    Unknown,
    SmartScan,
    Monitoring,
    SystemHealth,
    DriverRecommendation,
    ScheduledScan,
    Startup,
    Cleanup,
    Repair,
    Performance,
    Storage
}

public enum UnifiedActionState
{
    Active,
    Acknowledged,
    Resolved,
    Dismissed
}

public enum UniversalRiskLevel
{
    None,
    Low,
    Moderate,
    High,
    ReviewRequired
}

public enum UniversalUndoState
{
    NotApplicable,
    Reversible,
    GuidedRecovery,
    NotReversible,
    DependsOnAction
}

public enum UnifiedHistoryEventKind
{
    Action,
    Verification,
    HealthSnapshot,
    Incident,
    Diagnostic
}

public enum UnifiedHistorySourceKind
{
    ActionJournal,
    VerifiedOptimization,
    SystemHealth,
    PerformanceIncident,
    StorageAnalysis
}
