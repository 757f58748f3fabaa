namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Families and tones for GalnoNor status badges; tone runs from Neutral to Critical.
/// </summary>
public enum GalnoNorStatusFamily
{
    Health = 0,
    Priority = 1,
    Workflow = 2,
    Evidence = 3,
    Verification = 4
}

public enum GalnoNorStatusTone
{
    Neutral = 0,
    Information = 1,
    Success = 2,
    Warning = 3,
    Critical = 4
}
