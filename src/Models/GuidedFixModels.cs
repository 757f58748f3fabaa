namespace GalnoNor.Optimizer.Models;

public enum GuidedFixActionKind
{
    SafeCleanup = 0,
    Review = 1
}

public enum GuidedFixActionState
{
    Ready = 0,
    Completed = 1,
    /// <summary>
    /// ReviewRequired is used for Review actions, which are never applied automatically.
    /// </summary>
    ReviewRequired = 2,
    Skipped = 3,
    Failed = 4
}
