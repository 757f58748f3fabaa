/*
 * Forwards button clicks to the main window: tool buttons pass their string Tag as the tool key,
 * and the plans button opens the upgrade page with a fixed string argument.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Page with shortcuts to advanced tools and plan options.
/// </summary>
public sealed partial class PcInsightsPage : Page
{
    public PcInsightsPage()
    {
        InitializeComponent();
    }

    private void OpenTool_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from a non-Button sender or a Button without a string Tag are ignored.
        if (sender is Button btn && btn.Tag is string tag)
        {
            MainWindow.Current?.NavigateToAdvancedTool(tag);
        }
    }

    private void PlansButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToUpgrade("hub_plan_path");
    }
}
