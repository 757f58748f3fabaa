namespace GalnoNor.Optimizer.Diagnostics;

/// <summary>
/// Declares the GalnoNor.Optimizer.Diagnostics namespace that ScheduledScanService imports; its
/// callers use no type of it yet.
/// </summary>
internal static class DiagnosticsNamespace
{
}
