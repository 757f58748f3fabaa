/*
 * Code-behind for the user guide page: each button hands navigation to the current main window,
 * and the website button opens the support site through the system's default handler.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class UserGuidePage : Page
{
    public UserGuidePage()
    {
        this.InitializeComponent();
    }

    private void DashboardButton_Click(object sender, RoutedEventArgs e)
    {
        // If no main window is current, the click does nothing.
        MainWindow.Current?.NavigateToDashboard();
    }

    private void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToSmartScan();
    }

    private void MaintenanceButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToFixOptimize();
    }

    private void PlansButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToUpgrade("user_guide");
    }

    private void AdvancedToolButton_Click(object sender, RoutedEventArgs e)
    {
        // The target route comes from the button's Tag; non-string or blank tags are ignored.
        if (sender is Button button && button.Tag is string route)
        {
            if (!string.IsNullOrWhiteSpace(route))
                MainWindow.Current?.NavigateToAdvancedTool(route);
        }
    }

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution lets the operating system open the address; any launch failure is
            // swallowed so the page keeps running.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://support-site.example",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
