namespace GalnoNor.Optimizer.Models;

public enum AutomationRuleCondition
{
    /// <summary>
    /// Measurements an automation rule can test: drive free percent, cleanup bytes, score drop,
    /// memory percent and counts.
    /// </summary>
    LowSystemDriveFreePercent = 0,
    CleanupOpportunityBytes = 1,
    PerformanceScoreDropPoints = 2,
    MemoryUsedPercent = 3,
    EnabledStartupItemCount = 4,
    ReliabilityIncidentCount = 5
}
