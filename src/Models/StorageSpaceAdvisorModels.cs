namespace GalnoNor.Optimizer.Models;

/// <summary>
/// How a change can be undone, from direct undo through not reversible, or already undone.
/// </summary>
public enum RecoveryAvailability
{
    DirectUndo = 0,
    GuidedRecovery = 1,
    ReviewOnly = 2,
    NotReversible = 3,
    AlreadyUndone = 4
}
