/*
 * Routes this page's button clicks to the current main window: tool buttons open the advanced tool
 * named by their Tag, and the plans button opens the upgrade view.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class ProtectionUpdatesPage : Page
{
    public ProtectionUpdatesPage()
    {
        InitializeComponent();
    }

    private void OpenTool_Click(object sender, RoutedEventArgs e)
    {
        // A click is ignored if the sender is not a Button or its Tag is not a string.
        if (sender is Button button && button.Tag is string toolId)
        {
            // Nothing happens if no main window is current.
            MainWindow.Current?.NavigateToAdvancedTool(toolId);
        }
    }

    private void PlansButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToUpgrade("hub_plan_path");
    }
}
