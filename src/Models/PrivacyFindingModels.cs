namespace GalnoNor.Optimizer.Models;

public enum PrivacyFindingCategory
{
    WindowsPrivacy = 0,
    AppPermissions = 1,
    ActivityTraces = 2,
    BrowserPrivacy = 3,
    GalnoNorData = 4
}

public enum PrivacyFindingRisk
{
    None = 0,
    Low = 1,
    Moderate = 2,
    High = 3,
    /// <summary>
    /// ReviewRequired sits above High in value but is not a higher risk; it is not an ordinal step.
    /// </summary>
    ReviewRequired = 4
}

public enum PrivacyFindingPriority
{
    Informational = 0,
    Optional = 1,
    Recommended = 2,
    /// <summary>
    /// Ordered by rising urgency.
    /// </summary>
    Attention = 3
}

public enum RecoveryActionKind
{
    None = 0,
    UndoLatestStartup = 1,
    OpenRecycleBin = 2,
    OpenModule = 3
}
