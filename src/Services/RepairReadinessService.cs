/*
 * Declares the handoff source enum, whose zero default is None.
 */
namespace GalnoNor.Optimizer.Services;

public enum SmartScanHandoffSource
{
    None,
    LiveResult,
    PersistedSnapshot
}
