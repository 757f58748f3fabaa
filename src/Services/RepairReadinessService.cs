namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Fresh is zero, so an unset freshness reads as Fresh, not Stale.
/// </summary>
public enum SmartScanFreshnessState
{
    Fresh,
    Aging,
    Stale
}

public enum SmartScanHandoffSource
{
    None,
    LiveResult,
    PersistedSnapshot
}
