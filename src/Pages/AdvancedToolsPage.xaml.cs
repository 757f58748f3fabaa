/*
 * Page whose buttons hand navigation to the current main window, with tool buttons passing their
 * string Tag as the route.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class AdvancedToolsPage : Page
{
    public AdvancedToolsPage()
    {
        this.InitializeComponent();
    }

    private void OpenTool_Click(object sender, RoutedEventArgs e)
    {
        // Ignored unless the sender is a Button with a string Tag, and does nothing when no main
        // window is current.
        if (sender is Button { Tag: string route })
        {
            MainWindow.Current?.NavigateToAdvancedTool(route);
        }
    }

    private void PlansButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToUpgrade("hub_plan_path");
    }
}
