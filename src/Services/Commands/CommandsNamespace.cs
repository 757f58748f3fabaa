namespace GalnoNor.Optimizer.Services.Commands;

/// <summary>
/// Declares the GalnoNor.Optimizer.Services.Commands namespace that SmartScanHandoffService
/// imports; its callers use no type of it yet.
/// </summary>
internal static class CommandsNamespace
{
}
