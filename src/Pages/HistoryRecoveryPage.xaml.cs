/*
 * Code-behind for a page whose buttons hand navigation to the main window, opening an advanced
 * tool named by the button's Tag or the upgrade view with a fixed key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class HistoryRecoveryPage : Page
    {
        public HistoryRecoveryPage()
        {
            InitializeComponent();
        }

        private void OpenTool_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from anything but a Button with a string Tag are ignored.
            if (sender is Button btn && btn.Tag is string pageTag)
            {
                // Does nothing when no current main window is set.
                MainWindow.Current?.NavigateToAdvancedTool(pageTag);
            }
        }

        private void PlansButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateToUpgrade("hub_plan_path");
        }
    }
}
