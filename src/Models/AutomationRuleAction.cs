/*
 * Numbered actions an automation rule can be set to take, from notifying only to running
 * recommended safe cleanup or opening a review.
 */
namespace GalnoNor.Optimizer.Models;

public enum AutomationRuleAction
{
    NotifyOnly = 0,
    ReviewSafeCleanup = 1,
    RunRecommendedSafeCleanup = 2,
    ReviewPerformanceBaseline = 3,
    ReviewStartup = 4,
    ReviewReliability = 5,
    ReviewBackgroundApps = 6
}
