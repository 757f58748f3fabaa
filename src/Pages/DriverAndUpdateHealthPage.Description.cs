using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Combined System Monitoring workspace for pending updates and driver health.
/// </summary>
public sealed partial class DriverAndUpdateHealthPage : Page
{
}
