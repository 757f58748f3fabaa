namespace GalnoNor.Optimizer.Infrastructure;

/// <summary>
/// Declares the GalnoNor.Optimizer.Infrastructure namespace that the release-build
/// DeveloperDiagnosticsPage imports; its callers use no type of it yet.
/// </summary>
internal static class InfrastructureNamespace
{
}
