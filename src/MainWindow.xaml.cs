using GalnoNor.Optimizer.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer;

/// <summary>
/// The navigation shell: a NavigationView whose items, the hubs' buttons and the pages' own
/// navigation calls all resolve to a route key and open that route's page in ContentFrame.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Route keys (menu Tags, hub buttons, NavigateToAdvancedTool callers) and the page each opens.
    /// A page is added here when it enters the build.
    /// </summary>
    private static readonly Dictionary<string, Type> Routes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AdvancedTools"] = typeof(AdvancedToolsPage),
        ["PcInsights"] = typeof(PcInsightsPage),
        ["ProtectionUpdates"] = typeof(ProtectionUpdatesPage),
        ["Settings"] = typeof(SettingsPage),
        ["Diagnostics"] = typeof(DiagnosticsPage),
        ["UserGuide"] = typeof(UserGuidePage),
        ["Onboarding"] = typeof(OnboardingPage),
        ["SystemInfo"] = typeof(SystemInfoPage),
        ["Repair"] = typeof(RepairPage),
        ["InstalledApps"] = typeof(InstalledAppsPage),
    };

    /// <summary>
    /// Review targets named by Smart Scan, History and the Dashboard, and the route that reviews each.
    /// </summary>
    private static readonly Dictionary<string, string> ReviewTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Cleanup"] = "Cleanup",
        ["Storage"] = "Storage",
        ["Startup"] = "Startup",
        ["Performance"] = "Performance",
        ["System Health"] = "SystemHealth",
        ["Driver & Update Health"] = "DriverAndUpdateHealth",
    };

    public static MainWindow? Current { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        NavigateToDashboard();
    }

    public void NavigateToAdvancedTool(string route) => Navigate(route);

    public void NavigateToUpgrade(string source) => Navigate("Upgrade", source);

    public void NavigateToSmartScanReviewTarget(string target) =>
        Navigate(ReviewTargets.TryGetValue(target, out var route) ? route : target);

    public void NavigateToDashboard() => Navigate("Dashboard");

    public void NavigateToSmartScan() => Navigate("SmartScan");

    public void NavigateToFixOptimize() => Navigate("FixOptimize");

    public void NavigateToHistoryRecovery() => Navigate("HistoryRecovery");

    public void NavigateToActionCenter() => Navigate("ActionCenter");

    public void NavigateToOnboarding() => Navigate("Onboarding");

    public void NavigateToMonitoring() => Navigate("Monitoring");

    public void NavigateToScheduledScans() => Navigate("ScheduledScans");

    /// <summary>
    /// StartupPage shows its way back to Performance only for this source.
    /// </summary>
    public void NavigateToStartupFromPerformance() => Navigate("Startup", "PerformanceActionCenter");

    public void NavigateToDeepProcessAnalysis(string processName) => Navigate("Performance", processName);

    private void RootNavigation_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string route)
        {
            Navigate(route);
        }
    }

    /// <summary>
    /// Opens the route's page; an unknown route (a page not in this build) leaves the current page.
    /// </summary>
    private void Navigate(string route, object? parameter = null)
    {
        if (Routes.TryGetValue(route, out var pageType))
        {
            ContentFrame.Navigate(pageType, parameter);
        }
    }
}
