using GalnoNor.Optimizer.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;

namespace GalnoNor.Optimizer;

public partial class App : Application
{
    /// <summary>
    /// The main window once launched; null before OnLaunched and in runs that show no window.
    /// </summary>
    public static MainWindow? CurrentWindow { get; private set; }

    public MainWindow? MainWindow => CurrentWindow;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        GalnoNorDiagnosticLogService.Initialize();

        // The Task Scheduler run shows no window: it scans, records its alerts (which reach Windows
        // through ScheduledScanService's own notifications) and exits.
        if (ScheduledScanService.IsScheduledScanLaunch())
        {
            _ = RunWithoutWindowAsync("ScheduledScan", () => new ScheduledScanService().RunScheduledScanAsync());
            return;
        }

        // The Login Monitor's sign-in run shows no window: it captures, verifies and exits.
        if (LoginStartupMonitorService.IsLoginCaptureLaunch())
        {
            _ = RunWithoutWindowAsync("LoginCapture", async () =>
            {
                var session = await new LoginStartupMonitorService().CaptureLoginSessionAsync();
                await new StartupPostLoginVerificationService().ProcessRealLoginCaptureAsync(session);
            });
            return;
        }

        // The sign-in start (WindowsStartupService's Run value) opens minimised and is not an
        // interactive launch.
        var backgroundStart = WindowsStartupService.IsBackgroundStartupLaunch();
        _ = new SubscriptionBootstrapService().RefreshAsync();
        if (!backgroundStart)
        {
            _ = InstallationTrackingService.Instance.RecordInteractiveLaunchAsync();
        }

        CurrentWindow = new MainWindow();
        if (UserPreferenceService.Instance.ShouldShowOnboarding)
        {
            CurrentWindow.NavigateToOnboarding();
        }

        RegisterAppNotifications();

        CurrentWindow.Activate();
        if (backgroundStart && CurrentWindow.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Minimize();
        }
    }

    /// <summary>
    /// ScheduledScanService shows its notifications through AppNotificationManager, which needs the
    /// app registered; their Open button leads to Scheduled Scans, whether the app is running (brought
    /// back from the notification area) or Windows starts it from the notification.
    /// </summary>
    private static void RegisterAppNotifications()
    {
        try
        {
            AppNotificationManager.Default.NotificationInvoked += (_, _) =>
                CurrentWindow?.DispatcherQueue.TryEnqueue(() =>
                {
                    CurrentWindow.ShowFromTray();
                    CurrentWindow.NavigateToScheduledScans();
                });
            AppNotificationManager.Default.Register();
            if (AppInstance.GetCurrent().GetActivatedEventArgs().Kind == ExtendedActivationKind.AppNotification)
            {
                CurrentWindow?.NavigateToScheduledScans();
            }
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("AppNotifications.Register", ex);
        }
    }

    private static async Task RunWithoutWindowAsync(string source, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException(source, ex);
        }
        finally
        {
            Current.Exit();
        }
    }
}
