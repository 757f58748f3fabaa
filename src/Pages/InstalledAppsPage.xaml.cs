/*
 * Lists the installed apps read through InstalledAppsService and lets the user open an
 * explanation, run a pre-uninstall analysis or start an uninstall for one entry. Each row button
 * carries its InstalledAppItem in Tag, and the handlers read it back from there. The whole
 * inventory is kept in _apps, and ApplyFilter shows either all of it or only the entries with
 * advice, depending on the toggle. An uninstall must first pass the full-access entitlement prompt
 * and a confirmation. Afterwards the history and the inventory are re-read before the verification
 * result is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class InstalledAppsPage : Page
{
    private readonly InstalledAppsService _service = new();
    private readonly InstalledAppHistoryService _history = new();
    /// <summary>
    /// Last loaded inventory. It starts empty, so toggling the filter before the first load just
    /// shows an empty list.
    /// </summary>
    private List<InstalledAppItem> _apps = [];
    /// <summary>
    /// Set on the first Loaded event so a later Loaded event on the same instance does not repeat
    /// the initial reads; the Refresh button reloads instead.
    /// </summary>
    private bool _loaded;

    public InstalledAppsPage()
    {
        InitializeComponent();
    }

    private async void InstalledAppsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await RefreshHistoryAsync();
        await LoadAppsAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAppsAsync();
    }

    private void ShowAllToggle_Toggled(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    private async System.Threading.Tasks.Task LoadAppsAsync()
    {
        SetBusy(true);
        ShowStatus(InfoBarSeverity.Informational, "Reading installed apps", "Reading the registered uninstall entries. No changes are being made.");
        try
        {
            // Replaces the cached list only when the read succeeds; if it throws, _apps, both
            // counts and the shown list keep their previous values.
            _apps = await _service.GetInstalledAppsAsync();
            AppCountText.Text = _apps.Count.ToString("N0");
            // Counts the advice entries whatever the toggle shows; for example, 120 apps of which
            // 30 are Information or ProtectedSystemEntry give 90.
            AdviceCountText.Text = _apps.Count(HasAdvice).ToString("N0");
            ApplyFilter();
            ShowStatus(InfoBarSeverity.Success, "Inventory complete", $"Found {_apps.Count:N0} registered apps. Advice uses install metadata, startup relationships and GalnoNor's own observation, never size alone.");
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "Inventory failed", ex.Message);
            GalnoNorDiagnosticLogService.LogException("InstalledApps.Load", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Any recommendation kind other than these two counts as advice, so a new kind added later is
    /// shown in the filtered view by default.
    /// </summary>
    private static bool HasAdvice(InstalledAppItem app)
        => app.Recommendation is not (InstalledAppRecommendationKind.Information or InstalledAppRecommendationKind.ProtectedSystemEntry);

    private void ApplyFilter()
    {
        // The toggle is read on every call, so the same method serves both the load and each
        // toggle change.
        AppsList.ItemsSource = (ShowAllToggle.IsOn ? _apps : _apps.Where(HasAdvice)).ToList();
    }

    private async void WhyButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button whose Tag holds an InstalledAppItem.
        if ((sender as Button)?.Tag is not InstalledAppItem app) return;
        await UniversalExplanationDialogService.ShowAsync(XamlRoot, UniversalExplanationService.Instance.FromInstalledApp(app));
    }

    private async void AnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not InstalledAppItem app) return;
        SetBusy(true);
        try
        {
            // The analysis dialog is awaited inside the busy state, so Refresh stays disabled
            // until the user closes it.
            var analysis = await _service.AnalyzeBeforeUninstallAsync(app);
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = $"Before uninstalling {app.Name}",
                Content = new ScrollViewer { Content = new TextBlock { Text = analysis.Summary, TextWrapping = TextWrapping.Wrap } },
                CloseButtonText = "Close"
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "Analysis failed", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Because of the short-circuit, the entitlement prompt appears only when the Tag holds an
        // app; if full access is not granted, the handler returns and nothing happens to the
        // entry.
        if ((sender as Button)?.Tag is not InstalledAppItem app || !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.InstalledAppsManager, "installed_apps_uninstall", "Uninstall")) return;
        // System components and this app's own entry are refused after the entitlement check; only
        // their risk text is shown.
        if (app.IsSystemComponent || app.IsGalnoNorSelf)
        {
            ShowStatus(InfoBarSeverity.Informational, "Protected entry", app.RiskText);
            return;
        }
        // Close is the default button, so pressing Enter cancels instead of starting the
        // uninstaller.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Uninstall {app.Name}?",
            Content = app.RiskText + " GalnoNor launches the app's registered uninstaller and then checks whether the app is still registered.",
            PrimaryButtonText = "Uninstall",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than the primary button, including dismissing the dialog, cancels the
        // uninstall.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        SetBusy(true);
        try
        {
            ShowStatus(InfoBarSeverity.Informational, "Uninstaller running", $"Follow the uninstaller for {app.Name}. GalnoNor verifies the result when it finishes.");
            // The result's VerificationState picks the final severity: VerifiedRemoved gives
            // Success, Canceled or NotRun gives Informational, and any other state gives Warning.
            var result = await _service.UninstallAsync(app);
            await RefreshHistoryAsync();
            await LoadAppsAsync();
            // Shown after the reload, which replaces the status with its own.
            ShowStatus(
                result.VerificationState == InstalledAppUninstallVerificationState.VerifiedRemoved ? InfoBarSeverity.Success
                    : result.VerificationState is InstalledAppUninstallVerificationState.Canceled or InstalledAppUninstallVerificationState.NotRun ? InfoBarSeverity.Informational
                    : InfoBarSeverity.Warning,
                "Uninstall result • " + result.VerificationOutcome,
                result.Summary);
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "Uninstall failed", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async System.Threading.Tasks.Task RefreshHistoryAsync()
    {
        // Fills the history list with up to 8 recent entries.
        HistoryItems.ItemsSource = await _history.GetRecentAsync(8);
    }

    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        // IsOpen is set on every call because the bar may have been closed since it was last
        // shown.
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = severity;
        StatusInfoBar.Title = title;
        StatusInfoBar.Message = message;
    }

    private void SetBusy(bool busy)
    {
        BusyRing.IsActive = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Only the Refresh button is disabled; the filter toggle and the row buttons stay usable
        // while busy.
        RefreshButton.IsEnabled = !busy;
    }
}
