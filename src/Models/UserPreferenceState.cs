/*
 * Saved user preferences covering onboarding, the analytics opt-in and the Beginner or Advanced
 * mode, plus a result type for checking local JSON files.
 */
namespace GalnoNor.Optimizer.Models;

public enum ExperienceMode
{
    Beginner = 0,
    Advanced = 1
}

public sealed class UserPreferenceState
{
    /// <summary>
    /// New state objects start at schema version 2.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public bool OnboardingCompleted { get; set; }
    public string OnboardingVersion { get; set; } = string.Empty;
    public DateTimeOffset? OnboardingCompletedAt { get; set; }
    public bool AnalyticsEnabled { get; set; }
    public ExperienceMode ExperienceMode { get; set; }
    /// <summary>
    /// ExperienceMode defaults to Beginner (0), so this flag is what shows whether a mode was
    /// actually chosen.
    /// </summary>
    public bool ExperienceModeSelected { get; set; }
}

public sealed class LocalDataHealthResult
{
    public int JsonFileCount { get; set; }

    public int InvalidJsonFileCount { get; set; }

    public string Summary { get; set; } = string.Empty;
}
