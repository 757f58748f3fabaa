namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Actions a user can take on one background app, including ignore and unignore.
/// </summary>
public enum BackgroundAppActionKind
{
    SleepCurrentSession = 0,
    DisableStartup = 1,
    Wake = 2,
    Ignore = 3,
    Unignore = 4
}
