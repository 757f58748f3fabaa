namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Labels for what should be reviewed about one background app, including protected and ignored.
/// </summary>
public enum BackgroundAppRecommendationKind
{
    Information = 0,
    ReviewMemory = 1,
    ReviewCpu = 2,
    ReviewStartup = 3,
    Protected = 4,
    Ignored = 5,
    ReviewPersistentActivity = 6
}
