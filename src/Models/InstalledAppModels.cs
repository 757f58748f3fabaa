namespace GalnoNor.Optimizer.Models;

public enum InstalledAppRecommendationKind
{
    Information = 0,
    ReviewLargeApp = 1,
    ReviewStartupImpact = 2,
    RecentlyInstalled = 3,
    ProtectedSystemEntry = 4,
    RarelyObserved = 5,
    OptionalSoftwareReview = 6
}

public enum InstalledAppUninstallVerificationState
{
    NotRun = 0,
    VerifiedRemoved = 1,
    StillInstalled = 2,
    Failed = 3,
    Canceled = 4
}

/// <summary>
/// Bit flags, so one app can carry several categories at once; each new member must use the next
/// unused power of two.
/// </summary>
[Flags]
public enum InstalledAppCategory
{
    /// <summary>
    /// Zero means no category and cannot be tested with HasFlag, which is always true for zero.
    /// </summary>
    None = 0,
    Installed = 1,
    RarelyUsed = 2,
    Startup = 4,
    Background = 8,
    Large = 16,
    OptionalReview = 32,
    RecentlyInstalled = 64,
    Protected = 128
}
