/*
 * Forwards button clicks to the main window's navigation: each tool button passes its string Tag
 * as the tool key, and the plans button passes a fixed key to NavigateToUpgrade.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class FixOptimizePage : Page
    {
        public FixOptimizePage()
        {
            this.InitializeComponent();
        }

        private void OpenTool_Click(object sender, RoutedEventArgs e)
        {
            // Senders that are not Buttons, or whose Tag is not a string, are ignored.
            if (sender is Button btn && btn.Tag is string toolKey)
            {
                // Does nothing when MainWindow.Current is null.
                MainWindow.Current?.NavigateToAdvancedTool(toolKey);
            }
        }

        private void PlansButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateToUpgrade("hub_plan_path");
        }
    }
}
