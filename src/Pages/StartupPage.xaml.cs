/*
 * Runs a page that scans Windows startup entries and shows them in a filterable list with summary
 * counts. From it the user can enable or disable an entry, undo the last change, sample startup
 * resource use, and manage and review login-time captures. Each scan result goes into _allItems,
 * which the summary, the filters, Id lookups and the verification metrics all read. Long actions
 * set _operationInProgress and the busy state, and the click handlers return early while it is
 * set. An enable/disable goes through confirmation, a plan check and a verification session, and
 * any verification step may fail without blocking the change.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class StartupPage : Page
{
    private readonly StartupManagerService _startupService = new();
    private readonly StartupImpactMeasurementService _measurementService = new();
    private readonly LoginStartupMonitorService _loginMonitorService = new();
    private readonly StartupLoginTrendService _loginTrendService = new();
    /// <summary>
    /// These two services come from their static Instance properties rather than being constructed
    /// here, unlike the other services on this page. Startup-optimization and monitoring gating,
    /// plus the subscription initialization awaited on load, all go through them.
    /// </summary>
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    private readonly StartupVerifiedOptimizationAdapterService _startupVerificationAdapter = new();
    private readonly VerifiedOptimizationSessionCoordinator _verificationCoordinator = new();
    private readonly VerifiedOptimizationHistoryService _verificationHistoryService = new();
    /// <summary>
    /// Holds the latest scan result. The summary counts, the filtered list, Id lookups for the
    /// action buttons, and the before/after verification metrics all read from it. Each refresh
    /// replaces the whole list, so an item reference taken before a refresh belongs to the older
    /// list and must be looked up again by Id.
    /// </summary>
    private List<StartupItem> _allItems = [];
    /// <summary>
    /// Stays false until InitializeComponent has returned. Selection and text-change events raised
    /// while the XAML is still being built therefore skip ApplyFilter, and RefreshStartupItemsAsync
    /// does nothing until then.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// A single guard flag used on the UI thread. The measurement, capture and startup-change paths
    /// set it. Click handlers return early while it is true, and RefreshStartupItemsAsync reads it
    /// to decide whether it owns the busy indicator and status banner.
    /// </summary>
    private bool _operationInProgress;

    public StartupPage()
    {
        InitializeComponent();
        // Set after InitializeComponent so that events raised during control construction are
        // ignored by the handlers that check this flag.
        _pageReady = true;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The return button is shown only when navigation passed the string
        // "PerformanceActionCenter", compared case-insensitively. Any other parameter, including
        // null or a non-string, hides it. This runs on every navigation, so the visibility is
        // reset each time the page is entered.
        var fromPerformance = e.Parameter is string source &&
                              source.Equals("PerformanceActionCenter", StringComparison.OrdinalIgnoreCase);
        ReturnToPerformanceButton.Visibility = fromPerformance ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ReturnToPerformanceButton_Click(object sender, RoutedEventArgs e)
    {
        // The back stack is preferred so the user returns to the exact prior page. Only when there
        // is no history, such as when the page was reached directly, does it ask the main window
        // to open the Performance tool. If MainWindow.Current is null, nothing happens.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
            return;
        }

        MainWindow.Current?.NavigateToAdvancedTool("Performance");
    }

    private async void StartupPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscription state is initialized before either entitlement render so that the plan
        // banners and the Undo button reflect the loaded plan rather than a default.
        await _subscriptionService.InitializeAsync();
        RenderStartupOptimizationEntitlement();
        RenderMonitoringEntitlement();
        // The refresh catches its own scan errors, so the monitor UI update below still runs if
        // the scan fails.
        await RefreshStartupItemsAsync();
        UpdateLoginMonitorUi();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The only caller that asks for a success banner. A refresh started this way also resets
        // the status text to the scanning message and then to the refresh time.
        await RefreshStartupItemsAsync(showSuccess: true);
    }

    private async void LoginMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is also disabled by SetBusyState; this check covers a click that arrives
        // before that takes effect.
        if (_operationInProgress) return;

        // Only turning the monitor on requires the MonitoringAlerts entitlement. Turning an
        // enabled monitor off is allowed on every plan, so a user who lost access can still stop
        // it.
        var enabled = _loginMonitorService.IsMonitorEnabled();
        if (!enabled && !_entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts))
        {
            await ShowMonitoringUpgradeDialogAsync("Login Monitor");
            return;
        }

        // Title, body and button text all follow the current state, so the dialog always offers
        // the opposite of what is in effect now.
        var title = enabled ? "Disable login startup monitoring?" : "Enable login startup monitoring?";
        var content = enabled
            ? "GalnoNor will stop launching its silent login-capture mode at future Windows sign-ins. Existing login history will be kept."
            : "GalnoNor will add a current-user Windows startup entry for itself. At each future sign-in it will launch silently, capture startup timing/resource data for 75 seconds, save the results locally, and then exit. You can disable this at any time.";

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = enabled ? "Disable Monitor" : "Enable Monitor",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Branding replaces the string title with a styled panel, so it is applied after Title is
        // set and before the dialog is shown.
        ApplyGalnoNorStartupDialogBranding(dialog);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The inverse of the state read earlier is requested. The service's message is shown
        // whether or not it succeeded, and "enabled" still holds the old state, which is why it
        // picks the "disabled" wording after turning the monitor off.
        var result = _loginMonitorService.SetMonitorEnabled(!enabled);
        StartupPageStatusText.Text = result.Message;
        if (result.Success)
            PageOperationStatus.ShowSuccess(enabled ? "Login Monitor disabled" : "Login Monitor enabled", result.Message);
        else
            PageOperationStatus.ShowInfo("Login Monitor was not changed", result.Message);

        // The plan banner is re-rendered because its warning case depends on whether the monitor
        // is currently enabled, not only on the plan.
        UpdateLoginMonitorUi();
        RenderMonitoringEntitlement();
    }

    private async void LoginTrendsButton_Click(object sender, RoutedEventArgs e)
    {
        // This dialog only reads stored sessions, so it sets no busy state. It still refuses to
        // open while another action runs.
        if (_operationInProgress) return;

        // Reads with an argument of 60, while the status line and the verification baseline read
        // with 30. The three views can therefore cover different sets of sessions.
        var sessions = _loginMonitorService.GetRecentSessions(60);
        // The split lists are ordered newest first by CapturedAt. They drive the per-session
        // cards, while the counts and averages come from the trend summary built from the unsplit
        // list.
        var realSessions = sessions
            .Where(session => !session.IsTestCapture)
            .OrderByDescending(session => session.CapturedAt)
            .ToList();
        var testSessions = sessions
            .Where(session => session.IsTestCapture)
            .OrderByDescending(session => session.CapturedAt)
            .ToList();
        // The summary receives both real and test sessions. The section text promises that it
        // keeps test captures out of the averages and reports them only as TestCaptureCount.
        var trend = _loginTrendService.BuildSummary(sessions);

        var root = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(0, 0, 24, 24)
        };

        root.Children.Add(new TextBlock
        {
            Text = "Login / Boot Startup Trends",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold
        });
        root.Children.Add(new TextBlock
        {
            Text = "Real Windows login/boot captures drive the trend statistics. TEST / CURRENT SESSION captures remain visible in a separate section but never affect real boot, shell, launch, or per-app averages.",
            FontSize = 12,
            Opacity = 0.68,
            TextWrapping = TextWrapping.Wrap
        });

        root.Children.Add(CreateSectionHeading(
            "Real Login / Boot History",
            $"{trend.SessionCount} real capture{(trend.SessionCount == 1 ? "" : "s")}"));

        // With no real sessions, none of the real-trend cards are built. The message then depends
        // on whether test captures exist, so a user who ran only tests is told the pipeline works.
        if (trend.SessionCount == 0)
        {
            root.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "No real login captures yet",
                Message = trend.TestCaptureCount > 0
                    ? $"You have {trend.TestCaptureCount} TEST capture{(trend.TestCaptureCount == 1 ? "" : "s")}. The validation pipeline is working. Real login/boot trend cards will populate after GalnoNor captures an actual Windows sign-in."
                    : "Enable Login Monitor for future Windows sign-ins, or use Test Login Capture to validate the pipeline while you remain signed in."
            });
        }
        else
        {
            // The rolling count from the summary labels the averages, so a label reads for example
            // "LAST 5" when five sessions fed them.
            var rollingCount = trend.RollingSessionCountUsed;
            var trendGrid = new Grid { ColumnSpacing = 10 };
            // Five equal star columns for the five cards. The first card keeps the default column
            // 0, and each later card is placed with Grid.SetColumn.
            for (var column = 0; column < 5; column++)
                trendGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var realCard = CreateTrendMetricCard(
                "REAL CAPTURES",
                trend.SessionCount.ToString(),
                trend.LatestCaptureAt is null ? "No real capture" : $"Latest {trend.LatestCaptureAt:g}");
            trendGrid.Children.Add(realCard);

            // Each average card shows the mean in seconds and a best/worst/sample-count line. A
            // metric with no samples shows "n/a" and the no-samples text.
            var bootCard = CreateTrendMetricCard(
                $"AVG WINDOWS BOOT · LAST {rollingCount}",
                FormatSeconds(trend.WindowsBoot.Average),
                BuildRangeDetail(trend.WindowsBoot));
            Grid.SetColumn(bootCard, 1);
            trendGrid.Children.Add(bootCard);

            var shellCard = CreateTrendMetricCard(
                $"AVG BOOT → SHELL · LAST {rollingCount}",
                FormatSeconds(trend.BootToShell.Average),
                BuildRangeDetail(trend.BootToShell));
            Grid.SetColumn(shellCard, 2);
            trendGrid.Children.Add(shellCard);

            var launchCard = CreateTrendMetricCard(
                $"AVG LAST APP · LAST {rollingCount}",
                FormatSeconds(trend.LastStartupLaunch.Average),
                BuildRangeDetail(trend.LastStartupLaunch));
            Grid.SetColumn(launchCard, 3);
            trendGrid.Children.Add(launchCard);

            var testCard = CreateTrendMetricCard(
                "TEST CAPTURES",
                trend.TestCaptureCount.ToString(),
                "Stored separately; excluded from real trends");
            Grid.SetColumn(testCard, 4);
            trendGrid.Children.Add(testCard);

            root.Children.Add(trendGrid);

            root.Children.Add(CreateSectionHeading(
                "Latest vs Previous",
                "Negative timing changes mean earlier / faster"));

            // Three equal columns pair the latest and previous value for each of the three timing
            // metrics.
            var comparisonGrid = new Grid { ColumnSpacing = 10 };
            for (var column = 0; column < 3; column++)
                comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bootComparison = CreateComparisonCard("WINDOWS BOOT", trend.WindowsBoot);
            comparisonGrid.Children.Add(bootComparison);
            var shellComparison = CreateComparisonCard("BOOT → SHELL", trend.BootToShell);
            Grid.SetColumn(shellComparison, 1);
            comparisonGrid.Children.Add(shellComparison);
            var launchComparison = CreateComparisonCard("LAST STARTUP APP", trend.LastStartupLaunch);
            Grid.SetColumn(launchComparison, 2);
            comparisonGrid.Children.Add(launchComparison);
            root.Children.Add(comparisonGrid);

            root.Children.Add(CreateSectionHeading(
                "Recent Real Login Captures",
                "Relative bars compare timing across recent real sessions"));
            // Only the eight newest real sessions get bar rows, and their bars share one scale
            // computed from those eight alone.
            AddRealSessionHistory(root, realSessions.Take(8).ToList());

            // The per-app section is added only when the summary produced app trends, so no empty
            // heading appears.
            if (trend.AppTrends.Count > 0)
            {
                root.Children.Add(CreateSectionHeading(
                    "Per-App Login Trends",
                    "Real login captures only"));
                foreach (var app in trend.AppTrends)
                    root.Children.Add(CreateAppTrendCard(app));
            }
        }

        // The test section is built whether or not real sessions exist, because test captures are
        // listed independently of the real trends.
        root.Children.Add(CreateSectionHeading(
            "Test Capture History",
            $"{trend.TestCaptureCount} validation capture{(trend.TestCaptureCount == 1 ? "" : "s")}"));

        if (testSessions.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "No TEST / CURRENT SESSION captures have been saved.",
                FontSize = 12,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            root.Children.Add(new TextBlock
            {
                Text = "Test captures validate process matching, CPU sampling, memory sampling, and local history while you stay signed in. They do not contain genuine login timing and are excluded from real trend averages.",
                FontSize = 12,
                Opacity = 0.68,
                TextWrapping = TextWrapping.Wrap
            });

            // Index 0 is the newest test session because testSessions is ordered by CapturedAt
            // descending, and this branch only runs when the list is non-empty.
            var latestTest = testSessions[0];
            // The page's own monitor entry is dropped from the apps, and one is subtracted from
            // the enabled count when it is present. For example, six enabled items including the
            // monitor, with three other apps matched, shows "3/5".
            var latestTestApps = GetUserFacingTestApps(latestTest);
            var latestMatched = latestTestApps.Count(app => app.ProcessMatched);
            var latestEnabled = GetUserFacingEnabledStartupCount(latestTest);
            // High and Medium are counted only among matched apps, with case-insensitive exact
            // comparison. An unmatched app with a High level therefore adds nothing.
            var latestHigh = latestTestApps.Count(app => app.ProcessMatched && app.ResourceImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase));
            var latestMedium = latestTestApps.Count(app => app.ProcessMatched && app.ResourceImpactLevel.Equals("Medium", StringComparison.OrdinalIgnoreCase));
            var testGrid = new Grid { ColumnSpacing = 10 };
            for (var column = 0; column < 4; column++)
                testGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var testRunCard = CreateTrendMetricCard(
                "TEST CAPTURES",
                trend.TestCaptureCount.ToString(),
                trend.LatestTestCaptureAt is null
                    ? "Validation history"
                    : $"Latest {trend.LatestTestCaptureAt:g}");
            testGrid.Children.Add(testRunCard);
            var testMatchedCard = CreateTrendMetricCard(
                "LATEST MATCHED",
                $"{latestMatched}/{latestEnabled}",
                "User-facing enabled startup apps");
            Grid.SetColumn(testMatchedCard, 1);
            testGrid.Children.Add(testMatchedCard);
            var testHighCard = CreateTrendMetricCard(
                "LATEST HIGH",
                latestHigh.ToString(),
                "Current-session resource sample");
            Grid.SetColumn(testHighCard, 2);
            testGrid.Children.Add(testHighCard);
            var testMediumCard = CreateTrendMetricCard(
                "LATEST MEDIUM",
                latestMedium.ToString(),
                $"{latestTest.CaptureSeconds}s validation sample");
            Grid.SetColumn(testMediumCard, 3);
            testGrid.Children.Add(testMediumCard);
            root.Children.Add(testGrid);

            foreach (var session in testSessions.Take(8))
                root.Children.Add(CreateTestCaptureCard(session));
        }

        // The fixed width and the disabled horizontal scroll bar make wide content wrap inside the
        // dialog instead of scrolling sideways. Long histories scroll vertically past 760 pixels.
        var scroll = new ScrollViewer
        {
            Content = root,
            MaxHeight = 760,
            Width = 1160,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Login Startup History",
            Content = scroll,
            CloseButtonText = "Close",
            Width = 1220,
            MinWidth = 1180,
            MaxWidth = 1240
        };
        ApplyGalnoNorStartupDialogBranding(dialog);
        // ContentDialog's template reads its width limits from these theme resources, so the Width
        // properties alone do not widen it. The values are doubles because the resources are typed
        // as Double.
        dialog.Resources["ContentDialogMinWidth"] = 1180d;
        dialog.Resources["ContentDialogMaxWidth"] = 1240d;
        await dialog.ShowAsync();
    }

    private async void MeasureImpactButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress) return;

        // Only enabled items are measured. With none, the method stops before setting the busy
        // state or the operation flag.
        var enabledItems = _allItems.Where(item => item.IsEnabled).ToList();
        if (enabledItems.Count == 0)
        {
            StartupPageStatusText.Text = "There are no enabled startup items to measure.";
            return;
        }

        // The flag is set before the first await so that a second click during measurement is
        // refused.
        _operationInProgress = true;
        SetBusyState(true);
        PageOperationStatus.ShowBusy("Measuring startup impact", "Sampling enabled startup applications for approximately 10 seconds.");

        try
        {
            // Progress<T> captures the UI synchronization context when it is constructed here, so
            // its callbacks may update UI controls directly.
            var progress = new Progress<string>(message =>
            {
                StartupPageStatusText.Text = message;
                PageOperationStatus.ShowBusy("Measuring startup impact", message);
            });

            // The 10 passed here matches the "approximately 10 seconds" in the busy banner.
            var measurements = await _measurementService.MeasureAsync(enabledItems, 10, progress);
            // The observed count includes only items whose process was matched. The high count
            // covers every returned measurement with a "High" level, whether matched or not.
            var measuredCount = measurements.Count(item => item.ProcessMatched);
            var highCount = measurements.Count(item => item.MeasuredImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase));

            // Because _operationInProgress is true, the refresh leaves the busy state and banner
            // alone. Passing true keeps the status text, which the next line then replaces with
            // the measurement summary.
            await RefreshStartupItemsAsync(true);
            StartupPageStatusText.Text = $"Measurement complete: {measuredCount} running startup app{(measuredCount == 1 ? "" : "s")} observed; {highCount} measured high impact.";
            PageOperationStatus.ShowSuccess(
                "Startup impact measurement complete",
                $"{measuredCount} running startup app{(measuredCount == 1 ? "" : "s")} observed; {highCount} measured high impact.");
        }
        catch (OperationCanceledException)
        {
            PageOperationStatus.ShowInfo("Startup impact measurement canceled", "The measurement was stopped before completion.");
            StartupPageStatusText.Text = "Startup impact measurement was canceled.";
        }
        catch (Exception exception)
        {
            PageOperationStatus.ShowError("Unable to measure startup impact", exception.Message);
            StartupPageStatusText.Text = "Unable to measure startup impact: " + exception.Message;
        }
        finally
        {
            // Cleared in finally so that a failed or canceled measurement does not leave every
            // button disabled.
            _operationInProgress = false;
            SetBusyState(false);
        }
    }

    private async void ViewHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress) return;

        // Each stored measurement becomes one card: name with measured level, timestamp with
        // publisher, the summary, and a matched-process line only when that text is not blank.
        var history = _measurementService.GetRecentHistory(60);
        var root = new StackPanel { Spacing = 10 };

        if (history.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "No measured startup-impact history exists yet. Run Measure Impact first.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (var measurement in history)
            {
                var border = new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"]
                };

                var stack = new StackPanel { Spacing = 4 };
                stack.Children.Add(new TextBlock
                {
                    Text = $"{measurement.Name} — {measurement.MeasuredImpactLevel}",
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                stack.Children.Add(new TextBlock
                {
                    Text = $"{measurement.Timestamp:g} • {measurement.Publisher}",
                    FontSize = 12,
                    Opacity = 0.65,
                    TextWrapping = TextWrapping.Wrap
                });
                stack.Children.Add(new TextBlock
                {
                    Text = measurement.Summary,
                    FontSize = 12,
                    Opacity = 0.8,
                    TextWrapping = TextWrapping.Wrap
                });
                if (!string.IsNullOrWhiteSpace(measurement.MatchedProcessNames))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = "Matched: " + measurement.MatchedProcessNames,
                        FontSize = 11,
                        Opacity = 0.55,
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                border.Child = stack;
                root.Children.Add(border);
            }
        }

        var scroll = new ScrollViewer
        {
            Content = root,
            MaxHeight = 520,
            Width = 720
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Startup Impact History",
            Content = scroll,
            CloseButtonText = "Close"
        };
        ApplyGalnoNorStartupDialogBranding(dialog);
        await dialog.ShowAsync();
    }

    private async void StartupActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress) return;
        // The action button's Tag carries the item Id as a string. A click from a button with any
        // other Tag is ignored.
        if (sender is not Button { Tag: string itemId }) return;

        // The item is looked up again by Id, compared case-insensitively, in the current list, so
        // a click that arrives after a refresh still acts on the fresh item. Null means the entry
        // disappeared from the latest scan.
        var item = _allItems.FirstOrDefault(candidate => candidate.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            StartupPageStatusText.Text = "Startup item was not found. Refresh and try again.";
            return;
        }

        // The plan check applies only when the item is enabled, that is, when the action would
        // disable it. Enabling a disabled entry is allowed on every plan so a previous change can
        // always be reverted.
        if (item.IsEnabled && !_entitlementService.HasFullAccess(GalnoNorFeature.StartupOptimization))
        {
            await ShowStartupOptimizationUpgradeDialogAsync(item);
            return;
        }

        // This is checked after the plan check, so a Free user clicking an enabled item that
        // cannot be modified sees the upgrade dialog rather than this message.
        if (!item.CanModify)
        {
            StartupPageStatusText.Text = "Administrator privileges are required for this startup item.";
            return;
        }

        // The requested action is always the opposite of the item's current state.
        var enabling = !item.IsEnabled;
        var result = await ShowConfirmationAsync(item, enabling);
        if (result != ContentDialogResult.Primary)
            return;

        // The lambda captures the Id and the target state. The service call therefore runs only
        // inside the verified wrapper, after its busy state and before-snapshot are set up.
        await RunVerifiedStartupOperationAsync(
            item,
            enabling,
            async () => await _startupService.SetEnabledAsync(item.Id, enabling));
    }

    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress) return;

        // Unlike a single entry's Enable, undo is gated by the plan in both directions.
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.StartupOptimization))
        {
            await ShowStartupOptimizationUpgradeDialogAsync();
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Undo last startup change?",
            Content = "GalnoNor will restore the previous enabled/disabled state of the most recent startup change.",
            PrimaryButtonText = "Undo",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorStartupDialogBranding(dialog);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Undo goes through the path without a verification session, so it leaves no before/after
        // evidence.
        await RunStartupOperationAsync(async () => await _startupService.UndoLastChangeAsync());
    }

    private void StartupUpgradePromptButton_Click(object sender, RoutedEventArgs e)
    {
        // The "startup" parameter tells UpgradePage which feature led here. The upgrade dialogs
        // below navigate without a parameter.
        Frame?.Navigate(typeof(UpgradePage), "startup");
    }

    private async Task RunVerifiedStartupOperationAsync(
        StartupItem item,
        bool targetEnabled,
        Func<Task<StartupOperationResult>> operation)
    {
        // Busy state is set before the verification snapshot is awaited, so the page is locked
        // while the before-metrics are saved. TryStartStartupVerificationAsync catches every
        // exception, so calling it outside the try cannot leave the flag set.
        _operationInProgress = true;
        SetBusyState(true);
        PageOperationStatus.ShowBusy("Updating Startup Manager", "Applying the confirmed startup change.");
        // The before-metrics are taken from _allItems as it stood before the change. A null
        // session switches off every later verification step.
        var verificationSession = await TryStartStartupVerificationAsync(item, targetEnabled);

        try
        {
            var result = await operation();
            StartupPageStatusText.Text = result.Message;

            // The outcome is recorded before the rescan, so the session holds the action result
            // even if the refresh or the after-comparison fails.
            await RecordStartupActionResultAsync(verificationSession, item, targetEnabled, result);

            if (result.Success)
            {
                // The refresh replaces _allItems, so the item is found again by Id. If it vanished
                // from the new scan, verification returns false.
                await RefreshStartupItemsAsync(true);
                var refreshedItem = _allItems.FirstOrDefault(candidate => candidate.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
                var verified = await CompleteStartupConfigurationVerificationAsync(verificationSession, refreshedItem);
                // The suffix distinguishes configuration evidence from performance evidence. A
                // confirmed state change still leaves real startup timing to a later genuine login
                // capture.
                var suffix = verified
                    ? " • Configuration verified; startup performance awaits a later real login/boot capture."
                    : " • Startup change completed; configuration verification evidence was incomplete.";
                StartupPageStatusText.Text = result.Message + suffix;
                PageOperationStatus.ShowSuccess("Startup change completed", result.Message + suffix);
            }
            else
            {
                PageOperationStatus.ShowInfo("Startup change was not completed", result.Message);
            }
        }
        catch (Exception exception)
        {
            // An exception from the action or the refresh marks the session failed, unless there
            // is no session or it is already terminal.
            await FailStartupVerificationAsync(verificationSession, exception);
            PageOperationStatus.ShowError("Startup operation failed", exception.Message);
            StartupPageStatusText.Text = "Startup operation failed: " + exception.Message;
        }
        finally
        {
            _operationInProgress = false;
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Creates the session, records the before-metrics together with the newest real login session,
    /// marks the action as started, and persists it, in that order. Any exception along the way
    /// returns null, and later steps treat null as "no verification".
    /// </summary>
    private async Task<VerifiedOptimizationSession?> TryStartStartupVerificationAsync(
        StartupItem item,
        bool targetEnabled)
    {
        try
        {
            var latest = GetLatestRealLoginSession();
            var session = _startupVerificationAdapter.CreateSession(_verificationCoordinator, item, targetEnabled);
            _verificationCoordinator.CaptureBefore(session, _startupVerificationAdapter.CaptureBeforeMetrics(_allItems, item, latest));
            _verificationCoordinator.MarkActionStarted(session);
            await _verificationHistoryService.SaveOrUpdateAsync(session);
            return session;
        }
        catch
        {
            return null;
        }
    }

    private async Task RecordStartupActionResultAsync(
        VerifiedOptimizationSession? session,
        StartupItem item,
        bool targetEnabled,
        StartupOperationResult result)
    {
        // No session means verification was never started, so there is nothing to record.
        if (session is null) return;

        try
        {
            // Success is judged by the adapter from the full result, and the summary and detail
            // texts are built from the item and target state, then saved with the session.
            _verificationCoordinator.RecordActionResult(
                session,
                _startupVerificationAdapter.WasStartupActionSuccessful(result),
                _startupVerificationAdapter.BuildActionResultSummary(item, targetEnabled, result),
                _startupVerificationAdapter.BuildActionResultDetail(item, targetEnabled, result));
            await _verificationHistoryService.SaveOrUpdateAsync(session);
        }
        catch
        {
            // Verification evidence must never block a completed user action.
        }
    }

    /// <summary>
    /// Returns false without recording anything when there is no session, the item vanished after
    /// the rescan, or the session has already failed. Otherwise it captures the after-metrics from
    /// the refreshed list, runs the immediate comparison rules, and saves.
    /// </summary>
    private async Task<bool> CompleteStartupConfigurationVerificationAsync(
        VerifiedOptimizationSession? session,
        StartupItem? refreshedItem)
    {
        if (session is null || refreshedItem is null || session.State == VerifiedOptimizationState.Failed)
            return false;

        try
        {
            var after = _startupVerificationAdapter.CaptureImmediateAfterMetrics(_allItems, refreshedItem);
            _verificationCoordinator.CaptureAfterAndVerify(
                session,
                after,
                _startupVerificationAdapter.BuildImmediateComparisonRules());
            await _verificationHistoryService.SaveOrUpdateAsync(session);

            // Verified means only that the metric keyed "startup.target-enabled-state" has numeric
            // values before and after, and that they differ. Values of 1 and 0 give true; equal
            // values, or a missing value on either side, give false.
            return session.MetricResults.Any(metric =>
                metric.Key.Equals("startup.target-enabled-state", StringComparison.OrdinalIgnoreCase) &&
                metric.Before?.NumericValue is not null &&
                metric.After?.NumericValue is not null &&
                metric.Before.NumericValue.Value != metric.After.NumericValue.Value);
        }
        catch
        {
            // The startup change can still be verified later by a genuine
            // login/boot capture, which remains a separate evidence class.
            return false;
        }
    }

    /// <summary>
    /// A missing session or one already in a terminal state is left as it is, so a completed or
    /// failed record is not overwritten.
    /// </summary>
    private async Task FailStartupVerificationAsync(VerifiedOptimizationSession? session, Exception exception)
    {
        if (session is null || session.IsTerminal) return;

        try
        {
            _verificationCoordinator.Fail(
                session,
                "Startup action or verification did not complete.",
                exception.Message);
            await _verificationHistoryService.SaveOrUpdateAsync(session);
        }
        catch
        {
            // If verification itself fails here, the visible operation error is
            // still surfaced.
        }
    }

    /// <summary>
    /// Picks the newest non-test session by CapturedAt from the sessions read with argument 30.
    /// Returns null when none are real.
    /// </summary>
    private StartupLoginSession? GetLatestRealLoginSession()
    {
        return _loginMonitorService
            .GetRecentSessions(30)
            .Where(session => !session.IsTestCapture)
            .OrderByDescending(session => session.CapturedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same lock, status and refresh sequence as the verified path, but with no verification
    /// session.
    /// </summary>
    private async Task RunStartupOperationAsync(Func<Task<StartupOperationResult>> operation)
    {
        _operationInProgress = true;
        SetBusyState(true);
        PageOperationStatus.ShowBusy("Updating Startup Manager", "Applying the confirmed startup change.");

        try
        {
            var result = await operation();
            StartupPageStatusText.Text = result.Message;
            if (result.Success)
            {
                await RefreshStartupItemsAsync(true);
                PageOperationStatus.ShowSuccess("Startup change completed", result.Message);
            }
            else
            {
                PageOperationStatus.ShowInfo("Startup change was not completed", result.Message);
            }
        }
        catch (Exception exception)
        {
            PageOperationStatus.ShowError("Startup operation failed", exception.Message);
            StartupPageStatusText.Text = "Startup operation failed: " + exception.Message;
        }
        finally
        {
            _operationInProgress = false;
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Per-item action buttons are not disabled here; their handlers rely on _operationInProgress
    /// instead. Undo is recomputed on every call, so after an operation it reflects the plan and
    /// whether an undoable change now exists.
    /// </summary>
    private void SetBusyState(bool busy)
    {
        StartupProgress.IsActive = busy;
        StartupProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !busy;
        MeasureImpactButton.IsEnabled = !busy;
        ViewHistoryButton.IsEnabled = !busy;
        LoginMonitorButton.IsEnabled = !busy;
        TestLoginCaptureButton.IsEnabled = !busy;
        LoginTrendsButton.IsEnabled = !busy;
        // The tooltip follows the plan rather than the busy state, so a Free user still sees why
        // Undo is unavailable.
        var hasStartupOptimization = _entitlementService.HasFullAccess(GalnoNorFeature.StartupOptimization);
        UndoButton.IsEnabled = !busy && hasStartupOptimization && _startupService.HasUndoableChange();
        ToolTipService.SetToolTip(UndoButton, hasStartupOptimization
            ? "Undo the most recent GalnoNor startup optimization change."
            : "Undo Last Change is part of full Startup Optimization. You can still re-enable a disabled entry directly on GalnoNor Free.");
    }

    /// <summary>
    /// Chooses one of three banners. With full access it shows success. Without access but with the
    /// monitor already on, it warns that the monitor can only be turned off. Otherwise it shows an
    /// informational Plus prompt. The monitor button is then refreshed to match.
    /// </summary>
    private void RenderMonitoringEntitlement()
    {
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);
        var monitorEnabled = _loginMonitorService.IsMonitorEnabled();

        if (entitlement.HasFullAccess)
        {
            MonitoringPlanInfoBar.Severity = InfoBarSeverity.Success;
            MonitoringPlanInfoBar.Title = $"Monitoring / Alerts included • GalnoNor {entitlement.EffectiveTier}";
            MonitoringPlanInfoBar.Message =
                "Your plan includes automatic Login Monitor activation and the Monitoring / Alerts entitlement used by background monitoring features. Manual analysis and manual capture tools remain user-controlled.";
        }
        else if (monitorEnabled)
        {
            MonitoringPlanInfoBar.Severity = InfoBarSeverity.Warning;
            MonitoringPlanInfoBar.Title = "Monitoring / Alerts • PLUS — Login Monitor currently enabled";
            MonitoringPlanInfoBar.Message =
                "The Login Monitor was enabled before the current Free entitlement took effect. GalnoNor will not silently change Windows startup state. You can disable the monitor at any time; enabling it again requires Plus or Pro.";
        }
        else
        {
            MonitoringPlanInfoBar.Severity = InfoBarSeverity.Informational;
            MonitoringPlanInfoBar.Title = "Monitoring / Alerts • PLUS";
            MonitoringPlanInfoBar.Message =
                "GalnoNor Free keeps manual startup analysis, Measure Impact, Test Login Capture, Login Trends, and history available. Plus and Pro unlock automatic Login Monitor activation and future background alert features.";
        }

        // The button label and suffix text depend on the same entitlement and monitor state, so
        // they are updated together with the banner.
        UpdateLoginMonitorUi();
    }

    private async Task ShowMonitoringUpgradeDialogAsync(string featureName)
    {
        // The entitlement is evaluated only for its optional UpgradeMessage, which is appended
        // when it is not blank.
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = $"{featureName} is available with GalnoNor Plus.",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = "GalnoNor Free keeps manual analysis and manual diagnostic checks available. Plus and Pro unlock automatic/background monitoring so GalnoNor can collect supported monitoring data without you manually starting each check.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "PLUS feature",
            Message = "Monitoring remains user-controlled. GalnoNor does not silently enable background monitoring during an upgrade, and disabling an already-enabled monitor is never paywalled."
        });
        if (!string.IsNullOrWhiteSpace(entitlement.UpgradeMessage))
        {
            content.Children.Add(new TextBlock
            {
                Text = entitlement.UpgradeMessage,
                FontSize = 12,
                Opacity = 0.6,
                TextWrapping = TextWrapping.Wrap
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Monitoring / Alerts • PLUS",
            Content = content,
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorStartupDialogBranding(dialog);
        // Only the primary button navigates. Closing the dialog leaves the page unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            Frame?.Navigate(typeof(UpgradePage));
    }

    /// <summary>
    /// With full access the action column header loses its PLUS tag and the banner switches to
    /// success. Undo availability is recalculated from the same evaluation.
    /// </summary>
    private void RenderStartupOptimizationEntitlement()
    {
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.StartupOptimization);
        if (entitlement.HasFullAccess)
        {
            ActionColumnHeaderText.Text = "ACTION";
            StartupOptimizationPlanInfoBar.Severity = InfoBarSeverity.Success;
            StartupOptimizationPlanInfoBar.Title = $"Startup Optimization included • GalnoNor {entitlement.EffectiveTier}";
            StartupOptimizationPlanInfoBar.Message =
                "Your plan includes the full user-controlled Startup Optimization workflow. GalnoNor still requires confirmation before disabling or enabling a supported startup entry.";
        }
        else
        {
            ActionColumnHeaderText.Text = "ACTION • PLUS";
            StartupOptimizationPlanInfoBar.Severity = InfoBarSeverity.Informational;
            StartupOptimizationPlanInfoBar.Title = "Startup Optimization • PLUS";
            StartupOptimizationPlanInfoBar.Message =
                "GalnoNor Free includes startup analysis, estimated and measured impact, recommendations, and startup visibility. Plus and Pro unlock disabling supported startup entries. Re-enabling an entry that GalnoNor previously disabled remains available for recovery.";
        }

        var hasStartupOptimization = entitlement.HasFullAccess;
        // Reads _operationInProgress directly, since this runs outside SetBusyState, so a render
        // during a running operation keeps Undo disabled.
        UndoButton.IsEnabled = !_operationInProgress && hasStartupOptimization && _startupService.HasUndoableChange();
        ToolTipService.SetToolTip(UndoButton, hasStartupOptimization
            ? "Undo the most recent GalnoNor startup optimization change."
            : "Undo Last Change is part of full Startup Optimization. You can still re-enable a disabled entry directly on GalnoNor Free.");
    }

    /// <summary>
    /// The item is optional. When it is given and has a non-blank name, the dialog names the entry
    /// being disabled; otherwise the wording is generic, as for Undo.
    /// </summary>
    private async Task ShowStartupOptimizationUpgradeDialogAsync(StartupItem? item = null)
    {
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.StartupOptimization);
        var featureContext = item is not null && !string.IsNullOrWhiteSpace(item.Name)
            ? $"Disabling {item.Name} from Windows startup"
            : "Changing an enabled startup entry";

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = "Full Startup Optimization is available with GalnoNor Plus.",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = $"{featureContext} is an optimization action. GalnoNor Free keeps the analysis visible so you can see the app, publisher, estimated impact, measured impact, and recommendation before deciding whether Plus is useful for you.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "PLUS feature",
            Message = "Plus and Pro unlock user-confirmed Disable/Enable optimization controls. GalnoNor never disables startup apps automatically."
        });
        content.Children.Add(new TextBlock
        {
            Text = "Safety note: if GalnoNor previously disabled an entry, the direct Enable action remains available on Free so you can always restore it.",
            FontSize = 12,
            Opacity = 0.64,
            TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(entitlement.UpgradeMessage))
        {
            content.Children.Add(new TextBlock
            {
                Text = entitlement.UpgradeMessage,
                FontSize = 12,
                Opacity = 0.58,
                TextWrapping = TextWrapping.Wrap
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Startup Optimization • PLUS",
            Content = content,
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorStartupDialogBranding(dialog);
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            Frame?.Navigate(typeof(UpgradePage));
    }

    /// <summary>
    /// The dialog shows the item's estimated and measured levels, recommendation, reason and
    /// measurement summary. The backup sentence follows the direction, and the primary button label
    /// matches it, so the result is Primary only when the user confirmed this exact action.
    /// </summary>
    private async Task<ContentDialogResult> ShowConfirmationAsync(StartupItem item, bool enabling)
    {
        var actionText = enabling ? "Enable" : "Disable";
        var backupText = enabling
            ? "GalnoNor will restore this startup entry from its saved backup."
            : "GalnoNor will save the original startup configuration before disabling it. No program files will be deleted.";

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = $"{item.Name}\n{item.Publisher}\n" +
                   $"Estimated: {item.ImpactLevel}\n" +
                   $"Measured: {item.MeasuredImpactLevel}\n" +
                   $"Recommendation: {item.Recommendation}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = item.RecommendationReason,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.78
        });
        content.Children.Add(new TextBlock
        {
            Text = item.MeasurementSummary,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        });
        content.Children.Add(new TextBlock
        {
            Text = backupText,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.78
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"{actionText} startup item?",
            Content = content,
            PrimaryButtonText = actionText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorStartupDialogBranding(dialog);
        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Does nothing before the page is ready. It owns the busy indicator and banner only when no
    /// other operation holds the lock. For example, when called from the verified path with true,
    /// it neither toggles the busy state nor touches the banner or the status text.
    /// </summary>
    private async Task RefreshStartupItemsAsync(bool preserveStatusText = false, bool showSuccess = false)
    {
        if (!_pageReady)
            return;

        var manageBusyState = !_operationInProgress;
        if (manageBusyState)
        {
            SetBusyState(true);
            PageOperationStatus.ShowBusy("Refreshing Startup Manager", "Scanning the current Windows startup locations.");
        }

        if (!preserveStatusText)
            StartupPageStatusText.Text = "Scanning startup locations...";

        try
        {
            // Assigned only after the scan completes. If it throws, the catch runs and the
            // previous list, summary and filter are kept.
            _allItems = await _startupService.GetStartupItemsAsync();
            // The summary is computed before the filter so the counts always cover the full scan,
            // whatever filters are selected.
            UpdateSummary();
            ApplyFilter();
            UpdateLoginMonitorUi();
            // Both plan banners are re-rendered because Undo availability depends on the new undo
            // state and the monitor banner on the monitor state.
            RenderStartupOptimizationEntitlement();
            RenderMonitoringEntitlement();

            if (!preserveStatusText)
            {
                // Short-time format in the current culture.
                StartupPageStatusText.Text = $"Last refreshed: {DateTime.Now:t}";
            }

            if (manageBusyState)
            {
                // showSuccess is honoured only when this call owns the banner. Otherwise the
                // running operation reports its own result.
                if (showSuccess)
                    PageOperationStatus.ShowSuccess("Startup Manager refreshed", $"Loaded {_allItems.Count} startup item{(_allItems.Count == 1 ? "" : "s")}.");
                else
                    PageOperationStatus.Clear();
            }
        }
        catch (Exception exception)
        {
            PageOperationStatus.ShowError("Unable to scan startup items", exception.Message);
            StartupPageStatusText.Text = "Unable to scan startup items: " + exception.Message;
        }
        finally
        {
            if (manageBusyState)
                SetBusyState(false);
        }
    }

    private void UpdateLoginMonitorUi()
    {
        // The label has three states: a disable option whenever the monitor is on, a plain enable
        // option with access, and an enable option tagged PLUS without access.
        var enabled = _loginMonitorService.IsMonitorEnabled();
        var canEnableMonitor = _entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts);
        LoginMonitorButton.Content = enabled ? "Disable Login Monitor" : (canEnableMonitor ? "Enable Login Monitor" : "Enable Login Monitor • PLUS");
        ToolTipService.SetToolTip(LoginMonitorButton, enabled
            ? "Disable GalnoNor automatic login monitoring. This recovery/control action is available on every plan."
            : canEnableMonitor
                ? "Enable automatic login monitoring for future Windows sign-ins."
                : "Automatic Login Monitor activation is available with GalnoNor Plus or Pro.");

        // Reads sessions with argument 30. Real and test captures are counted separately for the
        // status line.
        var allSessions = _loginMonitorService.GetRecentSessions(30);
        var realSessions = allSessions.Where(session => !session.IsTestCapture).ToList();
        var testCount = allSessions.Count(session => session.IsTestCapture);
        // Takes the first real session in the order GetRecentSessions returns them; no sort is
        // applied here.
        var latestReal = realSessions.FirstOrDefault();
        var realText = realSessions.Count == 0
            ? "no real login captures"
            : $"{realSessions.Count} real login capture{(realSessions.Count == 1 ? "" : "s")}";
        var testText = $"{testCount} test capture{(testCount == 1 ? "" : "s")}";
        // No suffix with full access. Without it, the suffix says disabling is allowed or that
        // Plus is needed, depending on whether the monitor is on.
        var entitlementSuffix = canEnableMonitor
            ? string.Empty
            : enabled ? " • Free plan: monitor can be disabled" : " • PLUS required to enable";

        if (latestReal is null)
        {
            LoginMonitorStatusText.Text =
                $"Login monitor: {(enabled ? "enabled" : "disabled")} • {realText} • {testText}{entitlementSuffix}";
        }
        else
        {
            // A null last-launch value prints as "n/a".
            var lastLaunch = FormatSeconds(latestReal.LastObservedStartupLaunchSeconds);
            LoginMonitorStatusText.Text =
                $"Login monitor: {(enabled ? "enabled" : "disabled")} • {realText} • {testText} • " +
                $"Latest real: {latestReal.CapturedAt:g} • " +
                $"last app launch {lastLaunch}{entitlementSuffix}";
        }
    }

    /// <summary>
    /// A star column for the title and an auto column for the detail, which keeps the detail
    /// right-aligned beside the title. The Border wrapper gives callers a single element to add.
    /// </summary>
    private static Border CreateSectionHeading(string title, string detail)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 6, 0, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(titleText);

        var detailText = new TextBlock
        {
            Text = detail,
            FontSize = 11,
            Opacity = 0.58,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(detailText, 1);
        grid.Children.Add(detailText);

        return new Border { Child = grid };
    }

    /// <summary>
    /// Example: Best 12.3, Worst 20.1 over 3 samples gives "Best 12.3s • Worst 20.1s • 3 samples".
    /// One sample uses the singular, and zero samples returns the fixed message.
    /// </summary>
    private static string BuildRangeDetail(StartupLoginMetricTrend metric)
    {
        if (metric.SampleCount == 0)
            return "No metric samples available";

        return $"Best {FormatSeconds(metric.Best)} • " +
               $"Worst {FormatSeconds(metric.Worst)} • {metric.SampleCount} sample{(metric.SampleCount == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Latest and Previous print "n/a" when absent. The change is signed, and near-zero changes
    /// print as "0.0s".
    /// </summary>
    private static Border CreateComparisonCard(string label, StartupLoginMetricTrend metric)
    {
        var latest = FormatSeconds(metric.Latest);
        var previous = FormatSeconds(metric.Previous);
        var change = FormatSignedSeconds(metric.Change);

        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"Latest {latest}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"Previous {previous} • Change {change}",
            FontSize = 11,
            Opacity = 0.72,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = metric.TrendText,
            FontSize = 11,
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = stack
        };
    }

    /// <summary>
    /// All bars across all sessions share one maximum, so their lengths are comparable between
    /// rows.
    /// </summary>
    private static void AddRealSessionHistory(
        StackPanel parent,
        List<StartupLoginSession> sessions)
    {
        if (sessions.Count == 0) return;

        // Takes the largest non-null value among the three metrics of every session.
        // DefaultIfEmpty(1) stops Max throwing when every value is null. Example: sessions
        // 30/12/45 and 28/10/null give 45, so a 30-second bar fills two thirds.
        double maximum = sessions
            .SelectMany(session => new[]
            {
                session.WindowsBootDurationSeconds,
                session.BootToShellSeconds,
                session.LastObservedStartupLaunchSeconds
            })
            .Where(value => value is not null)
            .Select(value => value!.Value)
            .DefaultIfEmpty(1)
            .Max();

        foreach (var session in sessions)
        {
            var card = new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = GetCardBrush()
            };

            var stack = new StackPanel { Spacing = 8 };
            // The label only separates sessions flagged as boot from plain sign-ins.
            var sessionKind = session.IsBootSession ? "WINDOWS BOOT / LOGIN" : "WINDOWS LOGIN";
            stack.Children.Add(new TextBlock
            {
                Text = $"{session.CapturedAt:g} — {sessionKind}",
                FontWeight = FontWeights.SemiBold
            });
            stack.Children.Add(CreateMetricBar(
                "Windows boot",
                session.WindowsBootDurationSeconds,
                maximum));
            stack.Children.Add(CreateMetricBar(
                "Boot → shell",
                session.BootToShellSeconds,
                maximum));
            stack.Children.Add(CreateMetricBar(
                "Last startup app",
                session.LastObservedStartupLaunchSeconds,
                maximum));
            // The footer shows matched over enabled startup apps and whether the session's Windows
            // boot metric was available.
            stack.Children.Add(new TextBlock
            {
                Text = $"Matched {session.MatchedStartupAppCount}/{session.EnabledStartupItemCount} enabled startup apps" +
                       (session.WindowsBootMetricAvailable
                            ? " • Windows Event 100 available"
                            : " • Windows Event 100 unavailable"),
                FontSize = 11,
                Opacity = 0.58,
                TextWrapping = TextWrapping.Wrap
            });

            card.Child = stack;
            parent.Children.Add(card);
        }
    }

    /// <summary>
    /// Three columns: a fixed 130-pixel label, a star-sized bar, and a 64-pixel value.
    /// </summary>
    private static Grid CreateMetricBar(string label, double? value, double maximum)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Opacity = 0.72,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(labelText);

        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = Math.Max(1, maximum),
            Value = value ?? 0,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bar, 1);
        grid.Children.Add(bar);

        var valueText = new TextBlock
        {
            Text = FormatSeconds(value),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(valueText);

        return grid;
    }

    /// <summary>
    /// The title row shows name, publisher, real sample count and latest level, followed by four
    /// cells: launch offset, average/best/worst offsets, CPU and peak memory.
    /// </summary>
    private static Border CreateAppTrendCard(StartupLoginAppTrend trend)
    {
        var stack = new StackPanel { Spacing = 6 };
        var titleGrid = new Grid();
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleGrid.Children.Add(new TextBlock
        {
            Text = $"{trend.Name} — {trend.Publisher}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        var samples = new TextBlock
        {
            Text = $"{trend.SampleCount} real capture{(trend.SampleCount == 1 ? "" : "s")} • {trend.LatestResourceImpactLevel}",
            FontSize = 11,
            Opacity = 0.62
        };
        Grid.SetColumn(samples, 1);
        titleGrid.Children.Add(samples);
        stack.Children.Add(titleGrid);

        var metricsGrid = new Grid { ColumnSpacing = 10 };
        for (var column = 0; column < 4; column++)
            metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        metricsGrid.Children.Add(CreateSmallMetric(
            "LATEST LAUNCH",
            FormatSeconds(trend.LatestLaunchOffsetSeconds),
            trend.TrendText));
        var averageCard = CreateSmallMetric(
            "AVG / BEST / WORST",
            $"{FormatSeconds(trend.AverageLaunchOffsetSeconds)} / {FormatSeconds(trend.BestLaunchOffsetSeconds)} / {FormatSeconds(trend.WorstLaunchOffsetSeconds)}",
            "Launch offset history");
        Grid.SetColumn(averageCard, 1);
        metricsGrid.Children.Add(averageCard);
        var cpuCard = CreateSmallMetric(
            "CPU",
            $"Latest {trend.LatestCpuMilliseconds:0} ms",
            $"Avg {trend.AverageCpuMilliseconds:0} ms • {trend.CpuTrendText}");
        Grid.SetColumn(cpuCard, 2);
        metricsGrid.Children.Add(cpuCard);
        // Byte counts are formatted by SmartScanService's shared helper.
        var peakMemory = SmartScanService.FormatBytes(trend.LatestPeakWorkingSetBytes);
        var averageMemory = SmartScanService.FormatBytes(trend.AveragePeakWorkingSetBytes);
        var memoryCard = CreateSmallMetric(
            "PEAK MEMORY",
            "Latest " + peakMemory,
            "Avg " + averageMemory + " • " + trend.MemoryTrendText);
        Grid.SetColumn(memoryCard, 3);
        metricsGrid.Children.Add(memoryCard);
        stack.Children.Add(metricsGrid);

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = stack
        };
    }

    /// <summary>
    /// Compact sibling of CreateTrendMetricCard: smaller fonts, padding and corners, on the
    /// secondary card brush with a fallback.
    /// </summary>
    private static Border CreateSmallMetric(string label, string value, string detail)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Opacity = 0.66
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.56,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = GetSubtleCardBrush(),
            Child = stack
        };
    }

    private static Border CreateTestCaptureCard(StartupLoginSession session)
    {
        // Keeps only matched apps other than the page's own monitor. The High, Medium and Low
        // counts cover these alone, so a level outside those three is counted in none of them.
        var apps = GetUserFacingTestApps(session).Where(app => app.ProcessMatched).ToList();
        var matched = apps.Count;
        var high = apps.Count(app => app.ResourceImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase));
        var medium = apps.Count(app => app.ResourceImpactLevel.Equals("Medium", StringComparison.OrdinalIgnoreCase));
        var low = apps.Count(app => app.ResourceImpactLevel.Equals("Low", StringComparison.OrdinalIgnoreCase));
        // The denominator is the session's enabled count minus one when the monitor appears in its
        // apps, the same way as in the summary grid.
        var enabledCount = GetUserFacingEnabledStartupCount(session);
        // Up to five apps, ordered by CPU time and then by peak memory for ties. Example: two apps
        // at 400 ms sort by larger working set first.
        var topApps = apps
            .OrderByDescending(app => app.CpuMilliseconds)
            .ThenByDescending(app => app.PeakWorkingSetBytes)
            .Take(5)
            .ToList();
        var root = new StackPanel { Spacing = 10 };
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = $"{session.CapturedAt:g} — TEST / CURRENT SESSION",
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        });
        var captureText = new TextBlock
        {
            Text = $"{session.CaptureSeconds}s sample",
            FontSize = 11,
            Opacity = 0.58,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(captureText, 1);
        header.Children.Add(captureText);
        root.Children.Add(header);

        var grid = new Grid { ColumnSpacing = 8 };
        for (var column = 0; column < 4; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(CreateSmallMetric("MATCHED", $"{matched}/{enabledCount}", "Enabled startup apps"));
        var highCard = CreateSmallMetric("HIGH", high.ToString(), "Resource impact");
        Grid.SetColumn(highCard, 1);
        grid.Children.Add(highCard);
        var mediumCard = CreateSmallMetric("MEDIUM", medium.ToString(), "Resource impact");
        Grid.SetColumn(mediumCard, 2);
        grid.Children.Add(mediumCard);
        var lowCard = CreateSmallMetric("LOW", low.ToString(), "Resource impact");
        Grid.SetColumn(lowCard, 3);
        grid.Children.Add(lowCard);
        root.Children.Add(grid);

        if (topApps.Count > 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "Top observed startup apps",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.72
            });
            foreach (var app in topApps)
            {
                // Fixed widths for CPU, memory and level keep those values aligned across rows,
                // and long names are trimmed with an ellipsis.
                var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(8, 5, 8, 5) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
                var name = new TextBlock
                {
                    Text = app.Name,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(name);
                var cpu = new TextBlock
                {
                    Text = $"{app.CpuMilliseconds:0} ms CPU",
                    FontSize = 11,
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(cpu, 1);
                row.Children.Add(cpu);
                var memory = new TextBlock
                {
                    Text = SmartScanService.FormatBytes(app.PeakWorkingSetBytes),
                    FontSize = 11,
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(memory, 2);
                row.Children.Add(memory);
                var risk = new TextBlock
                {
                    Text = app.ResourceImpactLevel,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(risk, 3);
                row.Children.Add(risk);
                root.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = GetSubtleCardBrush(),
                    Child = row
                });
            }
        }
        else
        {
            // Shown when no user-facing app process matched, so the card still explains an empty
            // result.
            root.Children.Add(new TextBlock
            {
                Text = "No user-facing startup app process was matched during this validation capture.",
                FontSize = 11,
                Opacity = 0.62,
                TextWrapping = TextWrapping.Wrap
            });
        }

        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Background = GetCardBrush(),
            Child = root
        };
    }

    /// <summary>
    /// Used by both the summary grid and each test card, so both exclude the page's own monitor
    /// from app counts.
    /// </summary>
    private static List<StartupLoginAppMeasurement> GetUserFacingTestApps(
        StartupLoginSession session)
    {
        return session.Apps
            .Where(app => !IsGalnoNorInternalLoginMonitor(app))
            .ToList();
    }

    /// <summary>
    /// Subtracts one when the session's app list includes the monitor entry, clamped at zero.
    /// Example: 7 becomes 6, while 0 with a monitor entry stays 0 rather than becoming -1.
    /// </summary>
    private static int GetUserFacingEnabledStartupCount(StartupLoginSession session)
    {
        var includeGalnoNorInternalOverhead = session.Apps
            .Any(app => IsGalnoNorInternalLoginMonitor(app));
        return Math.Max(
            0,
            session.EnabledStartupItemCount - (includeGalnoNorInternalOverhead ? 1 : 0));
    }

    /// <summary>
    /// Matches two name spellings, case-insensitively and exactly; any other spelling counts as a
    /// user-facing app.
    /// </summary>
    private static bool IsGalnoNorInternalLoginMonitor(StartupLoginAppMeasurement app)
    {
        return app.Name.Equals("GalnoNorLoginMonitor", StringComparison.OrdinalIgnoreCase) ||
               app.Name.Equals("GalnoNor Login Monitor", StringComparison.OrdinalIgnoreCase);
    }

    private static Brush GetCardBrush()
    {
        return (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
    }

    /// <summary>
    /// Falls back to the default card brush when the secondary key is missing or is not a Brush, so
    /// the small cards always get a background.
    /// </summary>
    private static Brush GetSubtleCardBrush()
    {
        if (Application.Current.Resources.TryGetValue(
                "CardBackgroundFillColorSecondaryBrush",
                out var brush) &&
            brush is Brush typedBrush)
        {
            return typedBrush;
        }

        return GetCardBrush();
    }

    /// <summary>
    /// Values within 0.05 of zero print as "0.0s" with no sign. Positive values get an explicit
    /// "+", and negatives keep their own minus. Examples: 1.26 gives "+1.3s", -0.04 gives "0.0s",
    /// -2.0 gives "-2.0s".
    /// </summary>
    private static string FormatSignedSeconds(double? seconds)
    {
        if (seconds is null) return "n/a";
        if (Math.Abs(seconds.Value) < 0.05) return "0.0s";
        if (seconds.Value > 0) return $"+{seconds.Value:0.0}s";
        return $"{seconds.Value:0.0}s";
    }

    /// <summary>
    /// Looks up the default card brush directly, as ViewHistoryButton_Click does.
    /// </summary>
    private static Border CreateTrendMetricCard(string label, string value, string detail)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child = stack
        };
    }

    /// <summary>
    /// One decimal place in the current culture, so the separator may be a comma. Null returns
    /// "n/a", which every card and bar uses for missing metrics.
    /// </summary>
    private static string FormatSeconds(double? seconds)
    {
        if (seconds is null) return "n/a";
        return $"{seconds.Value:0.0}s";
    }

    /// <summary>
    /// Total, enabled and disabled cover every scanned item. The optional, estimated-high and
    /// measured-high counts include only enabled items and compare the values exactly, ignoring
    /// case.
    /// </summary>
    private void UpdateSummary()
    {
        TotalCountText.Text = _allItems.Count.ToString();
        EnabledCountText.Text = _allItems.Count(item => item.IsEnabled).ToString();
        DisabledCountText.Text = _allItems.Count(item => !item.IsEnabled).ToString();
        OptionalCountText.Text = _allItems.Count(item =>
            item.IsEnabled && item.Recommendation.Equals("Usually Optional", StringComparison.OrdinalIgnoreCase)).ToString();
        HighImpactCountText.Text = _allItems.Count(item => item.IsEnabled && item.ImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase)).ToString();
        MeasuredHighCountText.Text = _allItems.Count(item => item.IsEnabled && item.MeasuredImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase)).ToString();
    }

    private void StartupSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // All six filter controls share one guard and one rebuild, so any change recomputes the
        // whole filtered list.
        if (_pageReady) ApplyFilter();
    }

    private void ScopeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pageReady) ApplyFilter();
    }

    private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pageReady) ApplyFilter();
    }

    private void ImpactFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pageReady) ApplyFilter();
    }

    private void MeasuredFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pageReady) ApplyFilter();
    }

    private void RecommendationFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pageReady) ApplyFilter();
    }

    /// <summary>
    /// The filters combine with AND. Each combo box compares its selected text exactly, ignoring
    /// case, and its "All" entry switches it off. The search, trimmed and skipped when blank,
    /// matches a substring in any of twelve text fields. Example: "Enabled" status with search
    /// "upd" keeps enabled items having "upd" in any field.
    /// </summary>
    private void ApplyFilter()
    {
        // Also returns while any named control is still null, so a change event raised before the
        // controls exist cannot dereference them.
        if (!_pageReady || StartupList is null || EmptyStateText is null || StartupSearchBox is null ||
            ScopeFilter is null || StatusFilter is null || ImpactFilter is null || MeasuredFilter is null || RecommendationFilter is null)
            return;

        var search = StartupSearchBox.Text?.Trim() ?? string.Empty;
        var scope = GetSelectedText(ScopeFilter, "All scopes");
        var status = GetSelectedText(StatusFilter, "All statuses");
        var impact = GetSelectedText(ImpactFilter, "All estimates");
        var measured = GetSelectedText(MeasuredFilter, "All measured");
        var recommendation = GetSelectedText(RecommendationFilter, "All recommendations");

        IEnumerable<StartupItem> filtered = _allItems;

        if (!scope.Equals("All scopes", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => item.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase));

        // Only "Enabled" and "Disabled" filter by status; any other selection keeps both states.
        if (status.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => item.IsEnabled);
        else if (status.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => !item.IsEnabled);

        if (!impact.Equals("All estimates", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => item.ImpactLevel.Equals(impact, StringComparison.OrdinalIgnoreCase));

        if (!measured.Equals("All measured", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => item.MeasuredImpactLevel.Equals(measured, StringComparison.OrdinalIgnoreCase));

        if (!recommendation.Equals("All recommendations", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => item.Recommendation.Equals(recommendation, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(item =>
                Contains(item.Name, search) ||
                Contains(item.Publisher, search) ||
                Contains(item.Category, search) ||
                Contains(item.Command, search) ||
                Contains(item.Source, search) ||
                Contains(item.Location, search) ||
                Contains(item.ImpactLevel, search) ||
                Contains(item.MeasuredImpactLevel, search) ||
                Contains(item.MeasurementSummary, search) ||
                Contains(item.Recommendation, search) ||
                Contains(item.RecommendationReason, search) ||
                Contains(item.StatusText, search));
        }

        // The result is materialized once so the list gets a fixed snapshot and the empty-state
        // check uses its count.
        var results = filtered.ToList();
        StartupList.ItemsSource = results;
        EmptyStateText.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only a ComboBoxItem with non-null Content yields its text. No selection or any other item
    /// type returns the fallback, which equals the "All" option and so switches the filter off.
    /// </summary>
    private static string GetSelectedText(ComboBox comboBox, string fallback)
    {
        return comboBox.SelectedItem is ComboBoxItem { Content: { } content }
            ? content.ToString() ?? fallback
            : fallback;
    }

    /// <summary>
    /// Null or blank fields never match and never throw, because string.IsNullOrWhiteSpace accepts
    /// null.
    /// </summary>
    private static bool Contains(string value, string search)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies fixed ARGB brushes, a border and corner radius, and copies each button style from
    /// the page resources only when the entry is a Style. A string title is replaced by a two-line
    /// panel; once replaced, Title is no longer a string, so a second call leaves the title alone.
    /// </summary>
    private void ApplyGalnoNorStartupDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);
        if (Resources["RfDialogPrimaryButton"] is Microsoft.UI.Xaml.Style primaryStyle) dialog.PrimaryButtonStyle = primaryStyle;
        if (Resources["RfDialogSecondaryButton"] is Microsoft.UI.Xaml.Style secondaryStyle) dialog.SecondaryButtonStyle = secondaryStyle;
        if (Resources["RfDialogCloseButton"] is Microsoft.UI.Xaml.Style closeStyle) dialog.CloseButtonStyle = closeStyle;
        if (dialog.Title is string dialogTitle)
        {
            var title = new StackPanel { Spacing = 3 };
            title.Children.Add(new TextBlock
            {
                Text = "GALNONOR STARTUP",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 0, 210, 255))
            });
            title.Children.Add(new TextBlock
            {
                Text = dialogTitle,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            });
            dialog.Title = title;
        }
    }

    private async void StartupWhyButton_Click(object sender, RoutedEventArgs e)
    {
        // This button's Tag carries the whole StartupItem rather than an Id string. The
        // explanation is built from that object and opens even while an operation is running.
        if (sender is Button { Tag: StartupItem item })
            await UniversalExplanationDialogService.ShowAsync(
                XamlRoot,
                UniversalExplanationService.Instance.FromStartupItem(item));
    }

    private async void TestLoginCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress) return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Run a 75-second test login capture?",
            Content = new TextBlock
            {
                Text = "GalnoNor will stay open and observe matching startup-app processes for 75 seconds. This verifies the capture, history, and trend pipeline without logging out. The result will be labeled TEST / CURRENT SESSION and will not be included in real login/boot trend averages.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Run Test",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorStartupDialogBranding(dialog);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Set only after the user confirms, so cancelling the dialog leaves the page unlocked.
        _operationInProgress = true;
        SetBusyState(true);
        PageOperationStatus.ShowBusy(
            "Running test login capture",
            "GalnoNor is observing startup-app activity for the 75-second test window.");

        // Progress<T> posts reports asynchronously to the UI context, so a report queued just
        // before the capture ends can run after the final message. This flag, cleared on
        // completion, failure and in finally, drops such late reports before they overwrite the
        // result.
        var acceptCaptureProgress = true;
        try
        {
            var progress = new Progress<string>(message =>
            {
                if (!acceptCaptureProgress || !_operationInProgress) return;
                StartupPageStatusText.Text = message;
                PageOperationStatus.ShowBusy("Running test login capture", message);
            });
            // The 75 seconds here matches the dialog title and the busy message.
            var session = await _loginMonitorService.CaptureTestSessionAsync(75, progress);
            acceptCaptureProgress = false;
            StartupPageStatusText.Text =
                $"TEST capture saved • Matched {session.MatchedStartupAppCount}/{session.EnabledStartupItemCount} " +
                "enabled startup apps • Excluded from real login/boot trend averages.";
            PageOperationStatus.ShowSuccess(
                "Test login capture complete",
                $"Matched {session.MatchedStartupAppCount}/{session.EnabledStartupItemCount} enabled startup apps. The TEST capture was excluded from real login/boot trend averages.");
            // Refreshes the monitor status line so its test-capture count includes the capture
            // just saved.
            UpdateLoginMonitorUi();
        }
        catch (Exception exception)
        {
            acceptCaptureProgress = false;
            PageOperationStatus.ShowError("Test login capture failed", exception.Message);
            StartupPageStatusText.Text = "Test login capture failed: " + exception.Message;
        }
        finally
        {
            acceptCaptureProgress = false;
            _operationInProgress = false;
            SetBusyState(false);
        }
    }
}
