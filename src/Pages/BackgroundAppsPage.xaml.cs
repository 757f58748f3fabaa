/*
 * Drives a page that measures user-session background apps through an advisor service, lists them,
 * and lets the user explain, pause, remove from startup or ignore each one. The Loaded handler
 * loads recent history and then scans once. Each action ends with a rescan, so the counts and the
 * list match the service's latest view. The last scan is kept in a field, and the show-all toggle
 * re-filters it without scanning again. All status messages share one InfoBar, so the order of
 * writes decides which message stays visible.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class BackgroundAppsPage : Page
{
    /// <summary>
    /// Created with the page and used for its whole lifetime: the advisor performs scans and
    /// actions, and the history service feeds the Recent actions list.
    /// </summary>
    private readonly BackgroundAppAdvisorService _service = new();
    private readonly BackgroundAppHistoryService _history = new();
    /// <summary>
    /// Null until the first scan succeeds. A failed scan leaves the previous result in place,
    /// because the assignment only happens after the awaited scan returns.
    /// </summary>
    private BackgroundAppScanResult? _scan;
    /// <summary>
    /// Loaded can fire again when the page re-enters the visual tree, so this flag limits the
    /// initial history load and scan to the first time.
    /// </summary>
    private bool _loaded;

    public BackgroundAppsPage()
    {
        InitializeComponent();
    }

    private async void BackgroundAppsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        // History is awaited first, so recent actions are filled in before the slower measurement
        // starts.
        await RefreshHistoryAsync();
        await ScanAsync();
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private void ShowAllToggle_Toggled(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    private async System.Threading.Tasks.Task ScanAsync()
    {
        // The status is set before the await, so the user sees the informational message during
        // sampling.
        SetBusy(true);
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = InfoBarSeverity.Informational;
        StatusInfoBar.Title = "Measuring background activity";
        StatusInfoBar.Message = "Sampling current-session CPU and memory. No changes are being made.";
        try
        {
            _scan = await _service.ScanAsync(1800);
            AppCountText.Text = _scan.Apps.Count.ToString("N0");
            RecommendedCountText.Text = _scan.RecommendedCount.ToString("N0");
            MemoryText.Text = _scan.TotalMemoryText;
            // Runs after the counts are updated, so the list is rebuilt from the new scan.
            ApplyFilter();
            StatusInfoBar.Severity = InfoBarSeverity.Success;
            StatusInfoBar.Title = "Measurement complete";
            StatusInfoBar.Message = $"Measured {_scan.Apps.Count:N0} user-session app/process groups over {_scan.SampleMilliseconds:N0} ms. Recommendations use measured evidence, not generic boost claims.";
        }
        catch (Exception ex)
        {
            // Errors are shown and logged under a fixed category, and the finally block re-enables
            // scanning either way.
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "Measurement failed";
            StatusInfoBar.Message = ex.Message;
            GalnoNorDiagnosticLogService.LogException("BackgroundApps.Scan", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ApplyFilter()
    {
        // Before any scan has succeeded, the list is simply emptied.
        if (_scan is null)
        {
            AppsList.ItemsSource = null;
            return;
        }

        var apps = _scan.Apps.AsEnumerable();
        // The summary counts always reflect the full scan, while the list hides protected, ignored
        // and information-only entries unless show-all is on. For example, 10 apps with 2
        // protected, 1 ignored and 3 information-only, none overlapping, leaves 4 rows.
        if (!ShowAllToggle.IsOn)
            apps = apps.Where(x => !x.IsProtected && !x.IsIgnored && x.Recommendation != BackgroundAppRecommendationKind.Information);
        // ToList binds the list to a fixed snapshot instead of a query that would re-run on each
        // enumeration.
        AppsList.ItemsSource = apps.ToList();
    }

    private async void WhyButton_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their item in Tag. A click with no matching item does nothing.
        if ((sender as Button)?.Tag is not BackgroundAppItem app) return;
        await UniversalExplanationDialogService.ShowAsync(XamlRoot, UniversalExplanationService.Instance.FromBackgroundApp(app));
    }

    private async void SleepButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag check short-circuits first, so the entitlement prompt only appears for a valid
        // item.
        if ((sender as Button)?.Tag is not BackgroundAppItem app || !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.BackgroundAppAdvisor, "background_apps_sleep", "Optimize background activity")) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Optimize background activity for {app.Name}?",
            Content = "GalnoNor will only pause eligible hidden user-session processes. Apps with a visible window are protected and will not be paused. Reopening the app starts it normally. This does not uninstall the app or delete its data.",
            PrimaryButtonText = "Optimize Background Activity",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than the primary button, including dismissing the dialog, cancels the
        // action.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunActionAsync(() => _service.SleepCurrentSessionAsync(app));
    }

    private async void StartupButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not BackgroundAppItem app || !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.BackgroundAppAdvisor, "background_apps_startup", "Prevent at startup")) return;
        // This check comes after the entitlement prompt, so a user without full access sees that
        // prompt before learning there is no startup match.
        if (!app.HasEnabledStartupItem)
        {
            StatusInfoBar.IsOpen = true;
            StatusInfoBar.Severity = InfoBarSeverity.Informational;
            StatusInfoBar.Title = "No enabled startup match";
            StatusInfoBar.Message = "GalnoNor did not find an enabled, modifiable startup entry for this app.";
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Prevent {app.Name} at startup?",
            Content = "This uses GalnoNor Startup Manager and is reversible. It does not uninstall the app and you can still open it normally.",
            PrimaryButtonText = "Prevent at startup",
            CloseButtonText = "Cancel"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunActionAsync(() => _service.DisableStartupAsync(app));
    }

    private async void IgnoreButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not BackgroundAppItem app) return;
        // Each click flips the current ignored state. The rescan refreshes the counts and the
        // filtered list to match; it writes its own status, so the preference result is shown after it.
        var result = _service.SetIgnored(app, !app.IsIgnored);
        await ScanAsync();
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = InfoBarSeverity.Success;
        StatusInfoBar.Title = "Recommendation preference updated";
        StatusInfoBar.Message = result.Summary;
    }

    private async System.Threading.Tasks.Task RunActionAsync(Func<System.Threading.Tasks.Task<BackgroundAppActionResult>> action)
    {
        SetBusy(true);
        try
        {
            var result = await action();
            // History is reloaded before rescanning, so the new action appears in Recent actions
            // even if the following scan fails. ScanAsync catches its own errors and writes its own
            // status, so the action result is shown after it.
            await RefreshHistoryAsync();
            await ScanAsync();
            StatusInfoBar.IsOpen = true;
            // A verified result counts as success, an unverified success as a warning, and
            // anything else as an error.
            StatusInfoBar.Severity = result.Verified ? InfoBarSeverity.Success : result.Success ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
            StatusInfoBar.Title = "Background optimization result • " + result.VerificationOutcome;
            // The before-and-after text is only added when the action reports success.
            StatusInfoBar.Message = result.Summary + (result.Success ? $" {result.BeforeAfterText} Result: {result.VerificationOutcome}." : " Result: " + result.VerificationOutcome + ".");
        }
        catch (Exception ex)
        {
            // This catch covers failures from the action and the history reload. ScanAsync handles
            // its own errors.
            StatusInfoBar.IsOpen = true;
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "Action failed";
            StatusInfoBar.Message = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async System.Threading.Tasks.Task RefreshHistoryAsync()
    {
        // The history service is asked for at most 8 entries.
        HistoryItems.ItemsSource = await _history.GetRecentAsync(8);
    }

    private void SetBusy(bool busy)
    {
        BusyRing.IsActive = busy;
        // The ring is collapsed when idle, so it takes no layout space.
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ScanButton.IsEnabled = !busy;
    }
}
