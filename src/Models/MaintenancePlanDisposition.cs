namespace GalnoNor.Optimizer.Models;

public enum MaintenancePlanDisposition
{
    /// <summary>
    /// How a maintenance plan item is handled, from safe automatic through review-only to verified.
    /// </summary>
    SafeAutomatic = 0,
    ReviewOnly = 1,
    Informational = 2,
    WaitingForRestart = 3,
    Verified = 4
}
