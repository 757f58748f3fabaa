/*
 * Code-behind for the Automatic Maintenance page. It loads the saved maintenance settings and the
 * last 30 run records, builds an evidence plan from a fresh assessment, and renders the plan
 * access, the cleanup toggle and the run history into named controls. It also runs maintenance
 * after a confirmation dialog, reporting progress as it goes, and it saves the auto-cleanup
 * choice, asking for consent only when cleanup is being turned on. Shared fields tie the handlers
 * together: _busy blocks overlapping operations, _history feeds both rendering and reports, and
 * _renderingToggle stops the toggle handler from reacting to changes the code makes itself.
 * Settings and history must load before the intelligence build, because that build consumes
 * _history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using GalnoNor.Optimizer.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class MaintenancePage : Page
{
    /// <summary>
    /// Per-page instance that reads and writes settings and history, runs maintenance, and builds
    /// and saves reports.
    /// </summary>
    private readonly AutomaticMaintenanceService _maintenanceService = new();
    /// <summary>
    /// Shared singleton that must be initialized before entitlement checks are read.
    /// </summary>
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    /// <summary>
    /// Shared coordinator that gathers the assessment the Maintenance 2.0 plan is built from.
    /// </summary>
    private readonly GalnoNorAssessmentCoordinator _assessmentCoordinator = GalnoNorAssessmentCoordinator.Instance;
    private readonly VerifiedOptimizationHistoryService _verifiedHistoryService = new();
    private readonly MaintenanceIntelligenceService _maintenanceIntelligenceService = new();
    private readonly MaintenancePageViewModel _viewModel = new();
    /// <summary>
    /// Replaced on each refresh and changed in place by the toggle handler before it is persisted,
    /// so the run dialog reads the last saved choice.
    /// </summary>
    private AutomaticMaintenanceSettings _settings = new();
    /// <summary>
    /// Holds up to 30 recent runs as returned by the service, and backs the history list, the
    /// latest-run summary and both report buttons.
    /// </summary>
    private List<AutomaticMaintenanceRunResult> _history = new();
    /// <summary>
    /// Non-null only during a run, from just before SetBusy(true) until the run's finally block
    /// disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Re-entry guard read by refresh and run, and by the enabled-state logic in the render
    /// methods.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after InitializeComponent, so Toggled events raised while the XAML loads are
    /// ignored.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// True while code itself sets AutoCleanupToggle.IsOn, so the Toggled handler returns instead
    /// of saving or showing dialogs.
    /// </summary>
    private bool _renderingToggle;

    public MaintenancePage()
    {
        InitializeComponent();
        DataContext = _viewModel;
        // Set last, so events raised by InitializeComponent see the page as not ready.
        _pageReady = true;
    }

    private async void MaintenancePage_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshPageAsync();
    }

    private async void RefreshMaintenanceButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPageAsync();
    }

    private async Task RefreshPageAsync()
    {
        // Skips the call if a refresh or a maintenance run is already in progress, so both cannot
        // overwrite _settings or _history at once.
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        PageOperationStatus.ShowBusy(
            "Refreshing Automatic Maintenance",
            "Loading the current maintenance profile and recent maintenance history.");

        try
        {
            // Initializes the subscription first, so RenderEntitlement evaluates the current plan.
            await _subscriptionService.InitializeAsync();
            _settings = await _maintenanceService.GetSettingsAsync();
            _history = await _maintenanceService.GetHistoryAsync(30);
            // Runs after the history load because the plan build reads _history. It catches its
            // own exceptions, so a failed assessment still lets the settings and history render.
            await RefreshMaintenanceIntelligenceAsync();
            RenderEntitlement();
            RenderSettings();
            RenderHistory();
            PageOperationStatus.Clear();
        }
        catch (Exception ex)
        {
            // Any failure while loading settings or history lands here; the page stays usable with
            // whatever _settings and _history held before.
            PageOperationStatus.ShowError(
                "Maintenance refresh failed",
                ex.Message);
            MaintenanceResultInfoBar.IsOpen = true;
            MaintenanceResultInfoBar.Severity = InfoBarSeverity.Error;
            MaintenanceResultInfoBar.Title = "Automatic Maintenance could not be refreshed";
            MaintenanceResultInfoBar.Message = ex.Message;
        }
        finally
        {
            // Busy is cleared before re-rendering because RenderEntitlement and RenderHistory read
            // _busy to decide which buttons are enabled.
            SetBusy(false);
            RenderEntitlement();
            RenderHistory();
        }
    }

    private async Task RefreshMaintenanceIntelligenceAsync()
    {
        try
        {
            // The view model tracks operation state separately from the summary texts set directly
            // below.
            _viewModel.BeginOperation("Building evidence-driven Maintenance 2.0 plan");
            var request = new GalnoNorAssessmentRequest
            {
                Reason = "Maintenance 2.0 evidence plan",
                RequestedComponents = new()
                {
                    GalnoNorAssessmentComponentKind.SystemHealth,
                    GalnoNorAssessmentComponentKind.WindowsReliability,
                    GalnoNorAssessmentComponentKind.DriverAndUpdateHealth,
                    GalnoNorAssessmentComponentKind.Startup,
                    GalnoNorAssessmentComponentKind.Cleanup,
                    GalnoNorAssessmentComponentKind.Monitoring
                }
            };
            // A null second argument and a token that falls back to CancellationToken.None when no
            // run is active.
            var assessment = await _assessmentCoordinator.AssessAsync(
                request,
                null,
                _runCancellation?.Token ?? CancellationToken.None);
            var verifiedHistory = await _verifiedHistoryService.GetRecentAsync(30);
            // Combines three sources: the fresh assessment, up to 30 verified optimization
            // records, and the page's own maintenance history.
            var result = _maintenanceIntelligenceService.Build(assessment, verifiedHistory, _history);
            _viewModel.Apply(result);
            _viewModel.CompleteOperation("Maintenance 2.0 plan ready");
            MaintenanceIntelligenceSummaryText.Text = result.Summary;
            // Pluralizes by count, e.g. 1 gives "1 evidence-backed item" and 3 gives "3
            // evidence-backed items".
            MaintenanceIntelligenceCountText.Text = $"{result.Items.Count} evidence-backed item{(result.Items.Count == 1 ? string.Empty : "s")}";
            MaintenanceIntelligenceList.ItemsSource = result.Items;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message so it is not reported as missing evidence.
            _viewModel.FailOperation("Maintenance evidence collection was canceled.");
            MaintenanceIntelligenceSummaryText.Text =
                "Maintenance 2.0 evidence collection was canceled. Existing maintenance controls remain available.";
        }
        catch (Exception ex)
        {
            _viewModel.FailOperation(ex.Message);
            MaintenanceIntelligenceSummaryText.Text =
                "Maintenance 2.0 evidence is temporarily unavailable. The existing validated Automatic Maintenance workflow remains unchanged.";
        }
    }

    private void RenderEntitlement()
    {
        // Evaluates full access for this feature; the tier is shown as-is via ToString.
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.AutomaticMaintenance);
        var tier = _entitlementService.GetEffectiveTier();
        MaintenancePlanText.Text = tier.ToString();
        var included = entitlement.HasFullAccess;
        MaintenanceAccessText.Text = included ? "Automatic Maintenance included" : "PLUS required";
        MaintenancePlanInfoBar.IsOpen = true;
        MaintenancePlanInfoBar.Severity = included ? InfoBarSeverity.Success : InfoBarSeverity.Informational;
        MaintenancePlanInfoBar.Title = included
            ? $"Automatic Maintenance included • GalnoNor {tier}"
            : "Automatic Maintenance • PLUS";
        MaintenancePlanInfoBar.Message = included
            ? "Your plan includes full Automatic Maintenance: health assessment, startup/reliability/storage/update/driver checks, optional approved safe cleanup, reassessment, verification, and history. It can also be used by the Scheduled Scans Automatic Maintenance profile."
            : "GalnoNor Free keeps manual scans and review tools available. Plus and Pro unlock Automatic Maintenance and scheduled unattended care within GalnoNor safety guardrails.";
        RunMaintenanceButton.Content = included ? "Run Maintenance Now" : "Automatic Maintenance • PLUS";
        // Left enabled without full access, so clicking it opens the upgrade dialog instead of
        // running.
        RunMaintenanceButton.IsEnabled = !_busy;
        // The toggle is only usable with full access and while idle, matching the rule in SetBusy.
        AutoCleanupToggle.IsEnabled = included && !_busy;
    }

    private void RenderSettings()
    {
        // The flag is raised before IsOn changes, and the finally block lowers it even if the
        // assignment throws, so the Toggled handler never saves a value it just loaded.
        _renderingToggle = true;
        try
        {
            AutoCleanupToggle.IsOn = _settings.AutoCleanupRecommended;
        }
        finally
        {
            _renderingToggle = false;
        }
    }

    private void RenderHistory()
    {
        // Clearing ItemsSource first makes the list rebind even when the same List instance is
        // assigned again.
        MaintenanceHistoryList.ItemsSource = null;
        MaintenanceHistoryList.ItemsSource = _history;
        NoMaintenanceHistoryText.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Picks the latest run by CompletedAt rather than by list order; an empty history yields
        // null and the placeholder texts.
        var latest = _history.OrderByDescending(item => item.CompletedAt).FirstOrDefault();
        if (latest is null)
        {
            LastMaintenanceRunText.Text = "Never";
            LastMaintenanceStatusText.Text = "No maintenance history";
            LastReclaimedText.Text = "0 B";
            LastCleanupDetailText.Text = "No automatic cleanup run";
        }
        else
        {
            // CompletedAt is converted to local time; "g" gives the short date plus short time in
            // the current culture.
            LastMaintenanceRunText.Text = latest.CompletedAt.ToLocalTime().ToString("g");
            LastMaintenanceStatusText.Text = $"{latest.StatusText} • {latest.CleanupModeText}";
            LastReclaimedText.Text = CleanupService.FormatBytes(latest.ReclaimedBytes);
            // File counts are shown only for runs that had cleanup enabled.
            LastCleanupDetailText.Text = latest.CleanupEnabled
                ? $"{latest.FilesDeleted} removed • {latest.FilesSkipped} skipped"
                : "Automatic cleanup was off";
        }

        var hasHistory = _history.Count > 0;
        // Report buttons need at least one run and no operation in progress.
        CopyMaintenanceReportButton.IsEnabled = hasHistory && !_busy;
        SaveMaintenanceReportButton.IsEnabled = hasHistory && !_busy;
    }

    private async void RunMaintenanceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Entitlement is checked again at click time rather than trusting the last rendered state.
        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.AutomaticMaintenance))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        // The dialog wording depends on the saved auto-cleanup setting, not on the toggle's visual
        // state.
        var fullPipelineEnabled = _settings.AutoCleanupRecommended;
        var scopeText = fullPipelineEnabled
            ? "full health assessment, read-only maintenance checks, approved safe cleanup, and verification"
            : "full health assessment, read-only maintenance checks, and verification";
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"GalnoNor will run {scopeText}.",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = fullPipelineEnabled ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
            Title = fullPipelineEnabled ? "Safe cleanup profile enabled" : "Read-only maintenance",
            Message = fullPipelineEnabled
                ? "Only fresh-scan recommended safe cleanup categories are eligible. Recycle Bin and optional categories are excluded. Locked, changed, inaccessible, or failed safety-check files remain skipped."
                : "GalnoNor will check startup changes, Windows reliability, storage pressure, supported application updates, and driver/update health without applying high-impact changes. No files or Windows settings will be changed by this maintenance run."
        });

        // No default button, so pressing Enter does not start maintenance.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Run Automatic Maintenance?",
            Content = panel,
            PrimaryButtonText = "Run Maintenance",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None
        };
        ApplyGalnoNorMaintenanceDialogBranding(dialog);

        // Any result other than the primary button, including dismissing the dialog, cancels
        // before any state changes.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Created before busy is set; the finally block disposes it and clears it.
        _runCancellation = new CancellationTokenSource();
        SetBusy(true);
        PageOperationStatus.ShowBusy(
            "Running Automatic Maintenance",
            "GalnoNor is starting the selected maintenance profile.");
        MaintenanceProgressPanel.Visibility = Visibility.Visible;
        MaintenanceResultInfoBar.IsOpen = false;

        // Progress<T> captures the UI synchronization context when constructed, so these callbacks
        // run where they can update controls.
        var progress = new Progress<string>(message =>
        {
            MaintenanceProgressText.Text = message;
            PageOperationStatus.ShowBusy(
                "Running Automatic Maintenance",
                message);
        });

        try
        {
            var result = await _maintenanceService.RunAsync(progress, _runCancellation.Token);
            MaintenanceResultInfoBar.IsOpen = true;
            // Severity is Success only when the run succeeded with zero drive-health attention
            // items, e.g. Success with a count of 2 gives Warning, and an unsuccessful run gives
            // Warning whatever the count.
            MaintenanceResultInfoBar.Severity = result.Success
                ? result.DriveHealthAttentionCount > 0
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Success
                : InfoBarSeverity.Warning;
            MaintenanceResultInfoBar.Title = result.Success
                ? "Automatic Maintenance complete"
                : "Automatic Maintenance needs review";
            // Appends the error text to the summary only when it has visible content.
            MaintenanceResultInfoBar.Message = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? result.Summary
                : $"{result.Summary} {result.ErrorMessage}";
            // History is reloaded so the new run appears in the list and the latest-run summary.
            _history = await _maintenanceService.GetHistoryAsync(30);
            RenderHistory();
            PageOperationStatus.ShowSuccess(
                "Automatic Maintenance complete",
                string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? result.Summary
                    : $"{result.Summary} {result.ErrorMessage}");
        }
        catch (OperationCanceledException)
        {
            MaintenanceResultInfoBar.IsOpen = true;
            MaintenanceResultInfoBar.Severity = InfoBarSeverity.Warning;
            MaintenanceResultInfoBar.Title = "Automatic Maintenance canceled";
            MaintenanceResultInfoBar.Message = "The maintenance run was stopped. GalnoNor did not start Startup or Repair Tools actions.";
            // History is also reloaded after cancellation, so any entry stored for the stopped run
            // is shown.
            _history = await _maintenanceService.GetHistoryAsync(30);
            RenderHistory();
            PageOperationStatus.ShowInfo(
                "Automatic Maintenance canceled",
                "The maintenance run was stopped.");
        }
        catch (Exception ex)
        {
            // A general failure does not reload history; the finally block re-renders the existing
            // _history.
            PageOperationStatus.ShowError(
                "Automatic Maintenance failed",
                ex.Message);
            MaintenanceResultInfoBar.IsOpen = true;
            MaintenanceResultInfoBar.Severity = InfoBarSeverity.Error;
            MaintenanceResultInfoBar.Title = "Automatic Maintenance failed";
            MaintenanceResultInfoBar.Message = ex.Message;
        }
        finally
        {
            // Cleanup order: dispose and clear the token source, hide progress, clear busy, then
            // re-render so buttons reflect the idle state.
            _runCancellation?.Dispose();
            _runCancellation = null;
            MaintenanceProgressPanel.Visibility = Visibility.Collapsed;
            SetBusy(false);
            RenderEntitlement();
            RenderHistory();
        }
    }

    private async void AutoCleanupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores events raised during construction and changes made by RenderSettings or by this
        // handler's own reverts.
        if (!_pageReady || _renderingToggle)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.AutomaticMaintenance))
        {
            // Without full access, the toggle is forced back off with the guard raised, so the
            // revert does not re-enter this handler; then the upgrade dialog is shown.
            _renderingToggle = true;
            AutoCleanupToggle.IsOn = false;
            _renderingToggle = false;
            await ShowUpgradeDialogAsync();
            return;
        }

        var enableAutoCleanup = AutoCleanupToggle.IsOn;
        // Consent is asked only when switching from off to on; turning it off, or re-saving an
        // already enabled state, skips the dialog.
        if (enableAutoCleanup && !_settings.AutoCleanupRecommended)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = "When Automatic Maintenance runs, GalnoNor will perform a fresh Cleanup scan and automatically remove only categories currently marked Recommended and Safe.",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Important exclusions",
                Message = "Recycle Bin, optional cleanup categories, personal folders, browser profiles, startup apps, Windows repairs, and network resets are never included in automatic cleanup."
            });

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Enable automatic safe cleanup?",
                Content = panel,
                PrimaryButtonText = "Enable Safe Cleanup",
                CloseButtonText = "Keep Off",
                DefaultButton = ContentDialogButton.None
            };
            ApplyGalnoNorMaintenanceDialogBranding(dialog);

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                // Declining the dialog reverts the toggle under the guard and leaves _settings and
                // the saved settings unchanged.
                _renderingToggle = true;
                AutoCleanupToggle.IsOn = false;
                _renderingToggle = false;
                return;
            }
        }

        // The in-memory settings are updated before saving, so a later run dialog reads the new
        // choice.
        _settings.AutoCleanupRecommended = enableAutoCleanup;
        await _maintenanceService.SaveSettingsAsync(_settings);
        MaintenanceResultInfoBar.IsOpen = true;
        MaintenanceResultInfoBar.Severity = InfoBarSeverity.Success;
        MaintenanceResultInfoBar.Title = enableAutoCleanup
            ? "Automatic safe cleanup enabled"
            : "Automatic safe cleanup disabled";
        MaintenanceResultInfoBar.Message = enableAutoCleanup
            ? "Future maintenance runs can automatically clean only freshly detected recommended safe categories."
            : "Automatic Maintenance will remain read-only until this option is enabled again.";
    }

    private void CopyMaintenanceReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Handlers recheck for history because the buttons can be clicked before a re-render
        // updates their enabled state.
        if (_history.Count == 0)
        {
            return;
        }

        // The report is built from every loaded run and placed on the clipboard as plain text.
        var package = new DataPackage();
        package.SetText(_maintenanceService.BuildReport(_history));
        Clipboard.SetContent(package);
        MaintenanceResultInfoBar.IsOpen = true;
        MaintenanceResultInfoBar.Severity = InfoBarSeverity.Success;
        MaintenanceResultInfoBar.Title = "Maintenance report copied";
        MaintenanceResultInfoBar.Message = "The Automatic Maintenance history report was copied to the clipboard.";
    }

    private async void SaveMaintenanceReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_history.Count == 0)
        {
            return;
        }

        try
        {
            // The service picks the location and returns the path shown to the user; failures are
            // reported in the info bar.
            var path = await _maintenanceService.SaveReportAsync(_history);
            MaintenanceResultInfoBar.IsOpen = true;
            MaintenanceResultInfoBar.Severity = InfoBarSeverity.Success;
            MaintenanceResultInfoBar.Title = "Maintenance report saved";
            MaintenanceResultInfoBar.Message = $"Saved to: {path}";
        }
        catch (Exception ex)
        {
            MaintenanceResultInfoBar.IsOpen = true;
            MaintenanceResultInfoBar.Severity = InfoBarSeverity.Error;
            MaintenanceResultInfoBar.Title = "Could not save maintenance report";
            MaintenanceResultInfoBar.Message = ex.Message;
        }
    }

    private async Task ShowUpgradeDialogAsync()
    {
        // The info bar message uses the entitlement's own detail text.
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.AutomaticMaintenance);
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Automatic Maintenance is available with GalnoNor Plus and Pro.",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "GalnoNor Free still includes Smart Scan and the core manual safe-cleanup workflow. Plus combines those trusted engines into the controlled maintenance workflow.",
            Opacity = .78,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "PLUS feature",
            Message = entitlement.Detail
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Automatic Maintenance • PLUS",
            Content = panel,
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.None
        };
        ApplyGalnoNorMaintenanceDialogBranding(dialog);
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Frame may be null when the page is not hosted in a Frame, in which case nothing
            // happens.
            Frame?.Navigate(typeof(UpgradePage));
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshMaintenanceButton.IsEnabled = !busy;
        RunMaintenanceButton.IsEnabled = !busy;
        // Access is checked on every call, so the toggle stays disabled for plans without full
        // access even when the page is idle.
        AutoCleanupToggle.IsEnabled = !busy && _entitlementService.HasFullAccess(GalnoNorFeature.AutomaticMaintenance);
        // While busy, both report buttons are off; when idle they depend only on whether any
        // history is loaded.
        if (busy)
        {
            CopyMaintenanceReportButton.IsEnabled = false;
            SaveMaintenanceReportButton.IsEnabled = false;
        }
        else
        {
            var hasHistory = _history.Count > 0;
            CopyMaintenanceReportButton.IsEnabled = hasHistory;
            SaveMaintenanceReportButton.IsEnabled = hasHistory;
        }
    }
/// <summary>
/// Applies fixed ARGB colors, a 1-pixel border and 14-pixel corners to every dialog this page
/// builds.
/// </summary>
private void ApplyGalnoNorMaintenanceDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new SolidColorBrush(Color.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new SolidColorBrush(Color.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        // A style is assigned only if the page resource is a Style; otherwise the dialog keeps its
        // default button style.
        if (Resources["RfDialogPrimaryButton"] is Style primaryStyle)
        {
            dialog.PrimaryButtonStyle = primaryStyle;
        }

        if (Resources["RfDialogCloseButton"] is Style closeStyle)
        {
            dialog.CloseButtonStyle = closeStyle;
        }

        // Only a string title is wrapped into a two-line header with a small caption above the
        // title. Once replaced, Title is no longer a string, so a second call leaves the header as
        // it is.
        if (dialog.Title is string title)
        {
            var titleHost = new StackPanel { Spacing = 3 };
            titleHost.Children.Add(new TextBlock
            {
                Text = "GALNONOR MAINTENANCE",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 210, 255))
            });
            titleHost.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            });
            dialog.Title = titleHost;
        }
    }
/// <summary>
/// Each shortcut passes a tool key string to the main window and does nothing if MainWindow.Current
/// is null.
/// </summary>
private void SoftwareUpdatesButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("SoftwareUpdates");

    private void InstalledAppsButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("InstalledApps");

    private void BackgroundAppsButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("BackgroundApps");

    private void BrowserPrivacyButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("BrowserPrivacy");

    private void FileFinderButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("FileFinder");

    private void RecoveryCenterButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("RecoveryCenter");

    private void PerformanceBaselineButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("PerformanceBaseline");

    private void AutomationRulesButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("AutomationRules");

    private void ScheduledScansButton_Click(object sender, RoutedEventArgs e) => MainWindow.Current?.NavigateToAdvancedTool("ScheduledScans");
}
