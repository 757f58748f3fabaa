namespace GalnoNor.Optimizer.Models;

public enum HardwareUpgradeConfidence
{
    Low = 0,
    Moderate = 1,
    /// <summary>
    /// Ordered so that higher numbers mean stronger confidence.
    /// </summary>
    High = 2
}

public enum HardwareUpgradePriority
{
    None = 0,
    Low = 1,
    Moderate = 2,
    High = 3
}
