using GalnoNor.Optimizer.Pages;
using GalnoNor.Optimizer.Services;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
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
    /// </summary>
    private static readonly Dictionary<string, Type> Routes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = typeof(DashboardPage),
        ["SmartScan"] = typeof(GuidedFixPage),
        ["SmartScanDetails"] = typeof(SmartScanPage),
        ["FixOptimize"] = typeof(FixOptimizePage),
        ["PcInsights"] = typeof(PcInsightsPage),
        ["ProtectionUpdates"] = typeof(ProtectionUpdatesPage),
        ["HistoryRecovery"] = typeof(HistoryRecoveryPage),
        ["AdvancedTools"] = typeof(AdvancedToolsPage),
        ["ActionCenter"] = typeof(UnifiedActionCenterPage),
        ["GuidedFix"] = typeof(GuidedFixPage),
        ["Cleanup"] = typeof(CleanupPage),
        ["Storage"] = typeof(StoragePage),
        ["FileFinder"] = typeof(FileFinderPage),
        ["BrowserPrivacy"] = typeof(BrowserPrivacyPage),
        ["PrivacyCenter"] = typeof(PrivacyCenterPage),
        ["Startup"] = typeof(StartupPage),
        ["BackgroundApps"] = typeof(BackgroundAppsPage),
        ["InstalledApps"] = typeof(InstalledAppsPage),
        ["Performance"] = typeof(PerformancePage),
        ["PerformanceBaseline"] = typeof(PerformanceBaselinePage),
        ["SystemHealth"] = typeof(SystemHealthPage),
        ["SystemInfo"] = typeof(SystemInfoPage),
        ["Monitoring"] = typeof(MonitoringPage),
        ["DriverAndUpdateHealth"] = typeof(DriverAndUpdateHealthPage),
        ["SoftwareUpdates"] = typeof(SoftwareUpdatesPage),
        ["Repair"] = typeof(RepairPage),
        ["Maintenance"] = typeof(MaintenancePage),
        ["ScheduledScans"] = typeof(ScheduledScansPage),
        ["AutomationRules"] = typeof(AutomationRulesPage),
        ["History"] = typeof(HistoryPage),
        ["RecoveryCenter"] = typeof(RecoveryCenterPage),
        ["TechnicianReview"] = typeof(TechnicianReviewPage),
        ["RemoteSupport"] = typeof(RemoteSupportPage),
        ["HardwareUpgradeAdvisor"] = typeof(HardwareUpgradeAdvisorPage),
        ["DeveloperDiagnostics"] = typeof(DeveloperDiagnosticsPage),
        ["Upgrade"] = typeof(UpgradePage),
        ["Settings"] = typeof(SettingsPage),
        ["Diagnostics"] = typeof(DiagnosticsPage),
        ["UserGuide"] = typeof(UserGuidePage),
        ["Onboarding"] = typeof(OnboardingPage),
    };

    /// <summary>
    /// Review targets named by Smart Scan, History and the Dashboard, and the route that reviews each.
    /// </summary>
    private static readonly Dictionary<string, string> ReviewTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Cleanup"] = "Cleanup",
        ["Storage"] = "Storage",
        ["Storage Analyzer"] = "Storage",
        ["Storage Analyzer & Drive Health"] = "Storage",
        ["Startup"] = "Startup",
        ["Startup Manager"] = "Startup",
        ["Performance"] = "Performance",
        ["System Health"] = "SystemHealth",
        ["Battery & Device Health"] = "SystemHealth",
        ["Windows Reliability"] = "SystemHealth",
        ["Driver & Update Health"] = "DriverAndUpdateHealth",
        ["Monitoring"] = "Monitoring",
        ["Monitoring Center"] = "Monitoring",
        ["Scheduled Scans"] = "ScheduledScans",
    };

    public static new MainWindow? Current { get; private set; }

    private readonly DispatcherTimer _shellRefreshTimer = new();
    private TrayIconWithContextMenu? _trayIcon;
    private System.Drawing.Icon? _trayIconImage;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        NavigateToDashboard();
        AppWindow.Closing += AppWindow_Closing;
        _shellRefreshTimer.Interval = TrayLifecyclePolicyService.ForegroundTrayRefreshInterval;
        _shellRefreshTimer.Tick += ShellRefreshTimer_Tick;
        _shellRefreshTimer.Start();
    }

    /// <summary>
    /// Brings the window back from the notification area (the icon's Open, an app notification).
    /// </summary>
    public void ShowFromTray()
    {
        _shellRefreshTimer.Interval = TrayLifecyclePolicyService.ForegroundTrayRefreshInterval;
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Closing the window hides it to the notification-area icon while the tray policy allows;
    /// the icon's Exit ends the app.
    /// </summary>
    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exiting || !TrayLifecyclePolicyService.CloseToTrayEnabled)
        {
            return;
        }

        args.Cancel = true;
        if (_trayIcon is null)
        {
            // The icon's clicks arrive on its own message thread, so each is queued onto the UI thread.
            _trayIconImage = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            _trayIcon = new TrayIconWithContextMenu("GalnoNor Optimizer")
            {
                Icon = _trayIconImage?.Handle ?? 0,
                ToolTip = Title,
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("Open", (_, _) => DispatcherQueue.TryEnqueue(ShowFromTray)),
                        new PopupMenuItem("Exit", (_, _) => DispatcherQueue.TryEnqueue(ExitFromTray)),
                    },
                },
            };
            _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
            {
                if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                {
                    DispatcherQueue.TryEnqueue(ShowFromTray);
                }
            };
            _trayIcon.Create();
        }

        (ContentFrame.Content as PerformancePage)?.SuspendForTray();
        _shellRefreshTimer.Interval = TrayLifecyclePolicyService.BackgroundTrayRefreshInterval;
        AppWindow.Hide();
    }

    private void ExitFromTray()
    {
        _exiting = true;
        _shellRefreshTimer.Stop();
        _trayIcon?.Dispose();
        Application.Current.Exit();
    }

    /// <summary>
    /// Refreshes the shown Monitoring or Scheduled Scans page on the tray policy's interval.
    /// </summary>
    private void ShellRefreshTimer_Tick(object? sender, object e)
    {
        _ = (ContentFrame.Content as MonitoringPage)?.RefreshFromShellAsync();
        _ = (ContentFrame.Content as ScheduledScansPage)?.RefreshFromShellAsync();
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
