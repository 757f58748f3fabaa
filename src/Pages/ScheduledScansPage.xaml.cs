/*
 * Drives a WinUI page where the user configures an unattended scan schedule, inspects the Windows
 * Task Scheduler task behind it, and manages local monitoring alerts and notification preferences.
 * All persistence and task work goes through one ScheduledScanService instance. The page caches
 * the last loaded settings, task health, run history, alert settings and alerts in fields:
 * LoadStateAsync refills them, and the Render methods copy them into controls. Most action
 * handlers follow one sequence: ignore the click while busy, initialize the subscription, show an
 * upgrade dialog if access is missing, set busy, call the service, reload state, report in the
 * result InfoBar, then clear busy. Because SetBusy ends by calling RenderEntitlement, control
 * enablement is recomputed on every busy change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class ScheduledScansPage : Page
{
    /// <summary>
    /// Created per page instance, unlike the three services below, which come from shared Instance
    /// properties.
    /// </summary>
    private readonly ScheduledScanService _scheduledScanService = new();
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    private readonly GalnoNorTelemetryService _telemetryService = GalnoNorTelemetryService.Instance;
    /// <summary>
    /// Limits the "upgrade shown" telemetry event to once per page instance, even though
    /// RenderEntitlement runs on every busy change and every refresh.
    /// </summary>
    private bool _scheduledScansUpgradePromptTracked;
    /// <summary>
    /// Stays false until the Loaded handler runs. Until then the frequency, notification-toggle,
    /// alert-filter and search handlers return without rendering.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// While true, every action handler returns at once and RenderEntitlement disables the editing
    /// controls. It is set and cleared only through SetBusy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Copy of _taskHealth.IsInstalled taken at the last LoadStateAsync. Status text and button
    /// enablement read it.
    /// </summary>
    private bool _taskInstalled;
    /// <summary>
    /// These cache fields start as empty objects so the Render methods can read them before the
    /// first load. SetBusy(true) in RefreshPageAsync calls RenderEntitlement, which reads
    /// _settings, _taskHealth and _alerts, before LoadStateAsync has run.
    /// </summary>
    private ScheduledScanSettings _settings = new();
    private ScheduledTaskHealthInfo _taskHealth = new();
    private List<ScheduledScanRunResult> _history = new();
    private ScheduledAlertSettings _alertSettings = new();
    private List<ScheduledAlertItem> _alerts = new();

    public ScheduledScansPage()
    {
        InitializeComponent();
        // Loading is deferred to the Loaded event because a constructor cannot await the
        // asynchronous service calls.
        Loaded += ScheduledScansPage_Loaded;
    }

    /// <summary>
    /// An async void event handler. RefreshPageAsync catches exceptions from the subscription and
    /// load steps and shows them in the result InfoBar instead of rethrowing.
    /// </summary>
    private async void ScheduledScansPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Set before the refresh so that selection and toggle events raised while loaded values
        // are pushed into controls are handled normally.
        _pageReady = true;
        await RefreshPageAsync();
    }

    /// <summary>
    /// Lets the hosting shell trigger a full reload. It takes the same path as the Refresh button,
    /// except that it does not check _busy first.
    /// </summary>
    public Task RefreshFromShellAsync()
    {
        return RefreshPageAsync();
    }

    /// <summary>
    /// Runs subscription initialization and the full state load under the busy indicator.
    /// </summary>
    private async Task RefreshPageAsync()
    {
        SetBusy(true);
        try
        {
            // Initialized before loading so that the entitlement checks in the later
            // RenderEntitlement call see current subscription state.
            await _subscriptionService.InitializeAsync();
            await LoadStateAsync();
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the user. Fields that were loaded before the
            // failing step keep their new values, and the rest keep their old ones.
            ShowResult(InfoBarSeverity.Error, "Could not refresh Scheduled Scans", ex.Message);
        }
        finally
        {
            // Runs on success and on failure. Clearing busy re-enables controls, and the three
            // renders redraw from whatever state the fields now hold.
            SetBusy(false);
            RenderEntitlement();
            RenderStatus();
            RenderTaskHealth();
        }
    }

    /// <summary>
    /// Order matters here. Task health is fetched before EvaluateMonitoringAlertsAsync, which
    /// receives it, and alerts are fetched after that evaluation, so any alert it records shows up
    /// in this load.
    /// </summary>
    private async Task LoadStateAsync()
    {
        _settings = await _scheduledScanService.GetSettingsAsync();
        _taskHealth = await _scheduledScanService.GetTaskHealthAsync();
        // Kept in step with the health snapshot just loaded, so the status text and the
        // Run/Disable enablement agree with the health display.
        _taskInstalled = _taskHealth.IsInstalled;
        // The service receives 30 here and 50 in the alert call below; this page never widens
        // those requests.
        _history = await _scheduledScanService.GetHistoryAsync(30);
        _alertSettings = await _scheduledScanService.GetAlertSettingsAsync();
        await _scheduledScanService.EvaluateMonitoringAlertsAsync(_taskHealth);
        _alerts = await _scheduledScanService.GetAlertsAsync(50);
        // Renders every section from the refreshed fields. RenderStatus and RenderTaskHealth run
        // here and again in each caller's finally block.
        RenderSettings();
        RenderAlertSettings();
        RenderHistory();
        RenderAlerts();
        RenderStatus();
        RenderTaskHealth();
    }

    /// <summary>
    /// Maps saved settings to combo box indices. Frequency index 1 means Weekly and any other
    /// frequency shows as 0. Mode index 1 means AutomaticMaintenanceProfile and anything else shows
    /// as 0. BuildSettingsFromControls reverses exactly this mapping.
    /// </summary>
    private void RenderSettings()
    {
        FrequencyComboBox.SelectedIndex = _settings.Frequency == ScheduledScanFrequency.Weekly ? 1 : 0;
        // Uses the DayOfWeek numeric value as the index (Sunday is 0, Saturday is 6), so Wednesday
        // selects index 3. The day list must keep that order, because BuildSettingsFromControls
        // casts the index back.
        WeeklyDayComboBox.SelectedIndex = (int)_settings.WeeklyDay;
        ScheduledModeComboBox.SelectedIndex = _settings.Mode == ScheduledScanMode.AutomaticMaintenanceProfile ? 1 : 0;
        ScheduleTimePicker.Time = _settings.TimeOfDay;
        // Called after the frequency index is set, so the weekly-day panel matches the loaded
        // frequency.
        RenderFrequencyState();
    }

    /// <summary>
    /// Computes the enabled state of almost every control from three inputs: feature access, the
    /// busy flag, and the cached task state. It also shows or hides the upgrade prompt card.
    /// </summary>
    private void RenderEntitlement()
    {
        bool access = _entitlementService.Evaluate(GalnoNorFeature.ScheduledScans).HasFullAccess;
        ScheduledScansUpgradePromptCard.Visibility = access ? Visibility.Collapsed : Visibility.Visible;
        ScheduledScansPlanTitleText.Text = "PLUS • SCHEDULED SCANS";
        ScheduledScansPlanDetailText.Text = "Free keeps manual Smart Scan available. Plus adds unattended scheduled scans, task health monitoring, repair controls, local alerts, and Windows notifications.";

        // Sends the shown event only for users without access, and only on the first render that
        // finds access missing.
        if (!access && !_scheduledScansUpgradePromptTracked)
        {
            TrackFeatureUpgradeEvent("feature_upgrade_shown", "scheduled_scans", "scheduled_scans");
            _scheduledScansUpgradePromptTracked = true;
        }

        bool editable = access && !_busy;
        FrequencyComboBox.IsEnabled = editable;
        ScheduleTimePicker.IsEnabled = editable;
        ScheduledModeComboBox.IsEnabled = editable;
        SaveScheduleButton.IsEnabled = access && !_busy;
        // Repair is offered only when the saved schedule is enabled and the health snapshot
        // reports NeedsRepair; having access and not being busy is not enough on its own.
        RepairScheduleButton.IsEnabled = access && !_busy && _settings.Enabled && _taskHealth.NeedsRepair;
        // Disable is offered when a task is installed or the saved settings still say enabled.
        // Either leftover can therefore be removed, even when the two disagree.
        DisableScheduleButton.IsEnabled = access && !_busy && (_taskInstalled || _settings.Enabled);
        // A manual run needs an installed task that does not need repair, and that task must be
        // enabled or in Unknown health. For example, an installed task with TaskEnabled false and
        // HealthState Unknown can still be run.
        bool canRun = _taskInstalled && !_taskHealth.NeedsRepair && (_taskHealth.TaskEnabled || _taskHealth.HealthState == ScheduledTaskHealthState.Unknown);
        RunScheduledTaskNowButton.IsEnabled = access && !_busy && canRun;
        // Refresh needs no access, only that no operation is running.
        RefreshScheduledScansButton.IsEnabled = !_busy;
        bool monitoringEditable = access && !_busy;
        MonitoringEnabledToggle.IsEnabled = monitoringEditable;
        AlertTaskHealthToggle.IsEnabled = monitoringEditable;
        AlertMissedRunsToggle.IsEnabled = monitoringEditable;
        AlertRunFailuresToggle.IsEnabled = monitoringEditable;
        AlertRepeatedFailuresToggle.IsEnabled = monitoringEditable;
        AlertDriveHealthToggle.IsEnabled = monitoringEditable;
        AlertCleanupIssuesToggle.IsEnabled = monitoringEditable;
        WindowsNotificationsEnabledToggle.IsEnabled = monitoringEditable;
        // The notification sub-controls follow the current toggle position rather than the saved
        // setting. RenderNotificationPreferenceState applies these same rules when a toggle
        // changes.
        NotifyCriticalToggle.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn;
        NotifyWarningToggle.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn;
        NotifyInfoToggle.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn;
        QuietHoursEnabledToggle.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn;
        QuietHoursStartTimePicker.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn && QuietHoursEnabledToggle.IsOn;
        QuietHoursEndTimePicker.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn && QuietHoursEnabledToggle.IsOn;
        SendTestWindowsNotificationButton.IsEnabled = monitoringEditable && WindowsNotificationsEnabledToggle.IsOn;
        SaveAlertPreferencesButton.IsEnabled = monitoringEditable;
        ResolvedAlertRetentionComboBox.IsEnabled = monitoringEditable;
        MaxAlertHistoryComboBox.IsEnabled = monitoringEditable;
        ApplyAlertRetentionButton.IsEnabled = monitoringEditable;
        // Filtering and search stay usable without access. The alert list itself, and therefore
        // its per-alert buttons, is disabled without access.
        AlertLifecycleFilterComboBox.IsEnabled = !_busy;
        AlertSeverityFilterComboBox.IsEnabled = !_busy;
        AlertSearchTextBox.IsEnabled = !_busy;
        // Clearing also needs at least one loaded alert, which matches the guard in
        // ClearScheduledAlertsButton_Click.
        ClearScheduledAlertsButton.IsEnabled = access && !_busy && _alerts.Count > 0;
        ScheduledAlertsList.IsEnabled = access && !_busy;
        // Comes last because RenderFrequencyState reads FrequencyComboBox.IsEnabled, which was set
        // a few lines above.
        RenderFrequencyState();
    }

    private void RenderStatus()
    {
        TaskInstalledText.Text = _taskInstalled ? "Installed" : "Not installed";
        if (_taskInstalled)
        {
            // A blank scheduler state falls back to generic wording instead of showing an empty
            // "state:" label.
            string state = string.IsNullOrWhiteSpace(_taskHealth.SchedulerState)
                ? "status available"
                : $"state: {_taskHealth.SchedulerState}";
            TaskInstalledDetailText.Text = $"Windows Task Scheduler has the GalnoNor task • {state}.";
        }
        else
        {
            TaskInstalledDetailText.Text = "No GalnoNor Scheduled Scan task exists in Windows Task Scheduler.";
        }

        // The schedule description appears only while the saved settings are enabled; otherwise
        // the text reads "Disabled".
        CurrentScheduleText.Text = _settings.Enabled
            ? _settings.ScheduleText
            : "Disabled";
    }

    private void RenderTaskHealth()
    {
        TaskHealthText.Text = _taskHealth.HealthTitle;
        TaskHealthDetailText.Text = _taskHealth.HealthDetail;
        NextScheduledRunText.Text = _taskHealth.NextRunText;
        // Three cases, checked in order. An installed task with a next run time is labelled as
        // reported by the scheduler. An enabled schedule with a next run time but no installed
        // task is labelled as an estimate. Everything else, including an installed task with no
        // next run time, reports that no run is scheduled.
        NextScheduledRunDetailText.Text = _taskHealth.IsInstalled && _taskHealth.NextRunTime.HasValue
            ? "Reported by Windows Task Scheduler."
            : _settings.Enabled && _taskHealth.NextRunTime.HasValue
                ? "Estimated from the saved GalnoNor schedule because the Windows task is unavailable."
                : "No active next run is scheduled.";
        LastTaskResultText.Text = _taskHealth.LastTaskResultText;
        // The detail line appears only when a last run time exists. An empty scheduler state is
        // shown as "Unknown".
        LastTaskResultDetailText.Text = _taskHealth.LastRunTime.HasValue
            ? $"Windows task last ran {_taskHealth.LastTaskRunText} • Scheduler state: {(string.IsNullOrEmpty(_taskHealth.SchedulerState) ? "Unknown" : _taskHealth.SchedulerState)}."
            : "No Windows Task Scheduler run has been recorded for the current task.";
        ScheduleMatchText.Text = _taskHealth.ScheduleMatchTitle;
        ScheduleMatchDetailText.Text = _taskHealth.ScheduleMatchDetail;
        LastSuccessfulRunText.Text = _taskHealth.LastSuccessfulRunText;
        LastSuccessfulRunDetailText.Text = _taskHealth.LastSuccessfulGalnoNorRunTime.HasValue
            ? $"Successful scheduled GalnoNor run • {_taskHealth.LastSuccessfulRunAgeText}."
            : "No successful scheduled GalnoNor run has been recorded yet.";
        ExpectedPreviousRunText.Text = _taskHealth.ExpectedPreviousRunText;
        // Checked in precedence order: a disabled schedule, then no previous occurrence, then
        // whether that occurrence counts toward missed and overdue detection.
        if (!_settings.Enabled)
        {
            ExpectedPreviousRunDetailText.Text = "The GalnoNor schedule is disabled.";
        }
        else if (!_taskHealth.ExpectedPreviousRunTime.HasValue)
        {
            ExpectedPreviousRunDetailText.Text = "No previous scheduled occurrence is available yet.";
        }
        else if (_taskHealth.ExpectedPreviousRunApplies)
        {
            ExpectedPreviousRunDetailText.Text = "This occurrence is eligible for missed-run and overdue detection after the grace period.";
        }
        else
        {
            ExpectedPreviousRunDetailText.Text = "The saved schedule was created or repaired after this occurrence, so it is not treated as missed.";
        }

        ScheduledTaskHealthInfoBar.Title = _taskHealth.HealthTitle;
        ScheduledTaskHealthInfoBar.Message = _taskHealth.HealthDetail;
        // Maps health states to InfoBar severities. Unknown is shown as a warning next to the
        // repair-type states. Any state not listed here closes the bar.
        switch (_taskHealth.HealthState)
        {
            case ScheduledTaskHealthState.Healthy:
                ScheduledTaskHealthInfoBar.IsOpen = true;
                ScheduledTaskHealthInfoBar.Severity = InfoBarSeverity.Success;
                break;
            case ScheduledTaskHealthState.Running:
                ScheduledTaskHealthInfoBar.IsOpen = true;
                ScheduledTaskHealthInfoBar.Severity = InfoBarSeverity.Informational;
                break;
            case ScheduledTaskHealthState.Missing:
            case ScheduledTaskHealthState.NeedsRepair:
            case ScheduledTaskHealthState.Missed:
            case ScheduledTaskHealthState.ScheduleMismatch:
            case ScheduledTaskHealthState.Overdue:
                ScheduledTaskHealthInfoBar.IsOpen = true;
                ScheduledTaskHealthInfoBar.Severity = InfoBarSeverity.Warning;
                break;
            case ScheduledTaskHealthState.Failed:
            case ScheduledTaskHealthState.BackgroundIncomplete:
                ScheduledTaskHealthInfoBar.IsOpen = true;
                ScheduledTaskHealthInfoBar.Severity = InfoBarSeverity.Error;
                break;
            case ScheduledTaskHealthState.Unknown:
                ScheduledTaskHealthInfoBar.IsOpen = true;
                ScheduledTaskHealthInfoBar.Severity = InfoBarSeverity.Warning;
                break;
            default:
                ScheduledTaskHealthInfoBar.IsOpen = false;
                break;
        }
    }

    /// <summary>
    /// Fills the history list and the "last scheduled run" summary from the cached history.
    /// </summary>
    private void RenderHistory()
    {
        // ItemsSource is cleared before it is reassigned so the list rebinds even when the same
        // List instance is assigned again, because List<T> raises no change notifications.
        ScheduledHistoryList.ItemsSource = null;
        ScheduledHistoryList.ItemsSource = _history;
        NoScheduledHistoryText.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Picks the latest run by CompletedAt rather than by list position. An empty history gives
        // null and the "Never" branch.
        ScheduledScanRunResult? latest = _history.OrderByDescending(item => item.CompletedAt).FirstOrDefault();
        if (latest == null)
        {
            LastScheduledRunText.Text = "Never";
            LastScheduledRunDetailText.Text = "No scheduled execution history";
        }
        else
        {
            LastScheduledRunText.Text = latest.CompletedLocalText;
            LastScheduledRunDetailText.Text = $"{latest.StatusText} • {latest.ModeText} • {latest.Summary}";
        }
    }


    /// <summary>
    /// Copies the saved alert settings into the toggles, time pickers and retention combo boxes.
    /// </summary>
    private void RenderAlertSettings()
    {
        MonitoringEnabledToggle.IsOn = _alertSettings.MonitoringEnabled;
        AlertTaskHealthToggle.IsOn = _alertSettings.AlertOnTaskHealthIssues;
        AlertMissedRunsToggle.IsOn = _alertSettings.AlertOnMissedRuns;
        AlertRunFailuresToggle.IsOn = _alertSettings.AlertOnRunFailures;
        AlertRepeatedFailuresToggle.IsOn = _alertSettings.AlertOnRepeatedFailures;
        AlertDriveHealthToggle.IsOn = _alertSettings.AlertOnDriveHealthIssues;
        AlertCleanupIssuesToggle.IsOn = _alertSettings.AlertOnCleanupIssues;
        WindowsNotificationsEnabledToggle.IsOn = _alertSettings.WindowsNotificationsEnabled;
        NotifyCriticalToggle.IsOn = _alertSettings.NotifyCritical;
        NotifyWarningToggle.IsOn = _alertSettings.NotifyWarnings;
        NotifyInfoToggle.IsOn = _alertSettings.NotifyInfo;
        QuietHoursEnabledToggle.IsOn = _alertSettings.QuietHoursEnabled;
        QuietHoursStartTimePicker.Time = _alertSettings.QuietHoursStart;
        QuietHoursEndTimePicker.Time = _alertSettings.QuietHoursEnd;
        // A stored value that is not one of the offered options rounds up to the next option. For
        // example, 45 days selects the 60-day entry.
        ResolvedAlertRetentionComboBox.SelectedIndex = GetResolvedRetentionIndex(_alertSettings.ResolvedAlertRetentionDays);
        MaxAlertHistoryComboBox.SelectedIndex = GetMaxAlertHistoryIndex(_alertSettings.MaxAlertHistoryEntries);
        WindowsNotificationStatusText.Text = _scheduledScanService.GetWindowsNotificationStatusText();
        // Runs after the toggles are set, so dependent controls are enabled according to the
        // loaded notification and quiet-hours values.
        RenderNotificationPreferenceState();
    }

    /// <summary>
    /// Applies the lifecycle filter, then the severity filter, then the text search. All three must
    /// match. Index 0, or any unlisted index, leaves a filter open.
    /// </summary>
    private void RenderAlerts()
    {
        IEnumerable<ScheduledAlertItem> filtered = _alerts;
        filtered = AlertLifecycleFilterComboBox.SelectedIndex switch
        {
            1 => filtered.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Active),
            2 => filtered.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Acknowledged),
            3 => filtered.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Resolved),
            _ => filtered
        };
        filtered = AlertSeverityFilterComboBox.SelectedIndex switch
        {
            1 => filtered.Where(item => item.Severity == ScheduledAlertSeverity.Critical),
            2 => filtered.Where(item => item.Severity == ScheduledAlertSeverity.Warning),
            3 => filtered.Where(item => item.Severity == ScheduledAlertSeverity.Info),
            _ => filtered
        };
        // A null search box text is treated as empty, and the text is trimmed, so input that is
        // only spaces applies no search.
        string searchText = AlertSearchTextBox.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered.Where(item => AlertMatchesSearch(item, searchText));
        }

        // Sorts the filtered alerts newest first by CreatedAt and materializes them once. Both the
        // list and the counts below use that single result.
        List<ScheduledAlertItem> visibleAlerts = filtered.OrderByDescending(item => item.CreatedAt).ToList();
        ScheduledAlertsList.ItemsSource = null;
        ScheduledAlertsList.ItemsSource = visibleAlerts;
        // The empty message tells "no alerts at all" apart from "all filtered out". It is visible
        // only when nothing is shown.
        NoScheduledAlertsText.Text = _alerts.Count == 0
            ? "No monitoring alerts have been recorded."
            : "No alerts match the selected filters.";
        NoScheduledAlertsText.Visibility = visibleAlerts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AlertFilterSummaryText.Text = $"{visibleAlerts.Count} shown of {_alerts.Count} total";
        // These counts use all loaded alerts, not the filtered set, so the badge and summary
        // ignore the current filters.
        int activeCount = _alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active);
        int acknowledgedCount = _alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Acknowledged);
        int resolvedCount = _alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Resolved);
        ActiveAlertBadgeText.Text = $"{activeCount} active";
        // A paused monitor takes precedence over the empty case. For example, with monitoring off
        // and no alerts, the summary still reads "Monitoring is paused • 0 active • 0 acknowledged
        // • 0 resolved."
        AlertSummaryText.Text = !_alertSettings.MonitoringEnabled
            ? $"Monitoring is paused • {activeCount} active • {acknowledgedCount} acknowledged • {resolvedCount} resolved."
            : _alerts.Count == 0
                ? "No local monitoring alerts."
                : $"{activeCount} active • {acknowledgedCount} acknowledged • {resolvedCount} resolved • {_alerts.Count} total.";
    }

    /// <summary>
    /// Matches a case-insensitive substring against the title, message, type, severity and
    /// lifecycle texts. A null title or message counts as empty.
    /// </summary>
    private static bool AlertMatchesSearch(ScheduledAlertItem item, string searchText)
    {
        return (item.Title ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || (item.Message ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || item.TypeText.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || item.SeverityText.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || item.LifecycleText.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recomputes only the notification-dependent controls, using the same rules as
    /// RenderEntitlement, so flipping a toggle does not require a full entitlement render.
    /// </summary>
    private void RenderNotificationPreferenceState()
    {
        bool editable = _entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans) && !_busy;
        bool notificationsEnabled = WindowsNotificationsEnabledToggle.IsOn;
        NotifyCriticalToggle.IsEnabled = editable && notificationsEnabled;
        NotifyWarningToggle.IsEnabled = editable && notificationsEnabled;
        NotifyInfoToggle.IsEnabled = editable && notificationsEnabled;
        QuietHoursEnabledToggle.IsEnabled = editable && notificationsEnabled;
        QuietHoursStartTimePicker.IsEnabled = editable && notificationsEnabled && QuietHoursEnabledToggle.IsOn;
        QuietHoursEndTimePicker.IsEnabled = editable && notificationsEnabled && QuietHoursEnabledToggle.IsOn;
        SendTestWindowsNotificationButton.IsEnabled = editable && notificationsEnabled;
    }

    /// <summary>
    /// Weekly is index 1. The day picker is enabled only when the frequency box itself is enabled,
    /// so it inherits that box's access and busy gating.
    /// </summary>
    private void RenderFrequencyState()
    {
        bool weekly = FrequencyComboBox.SelectedIndex == 1;
        WeeklyDayPanel.Visibility = weekly ? Visibility.Visible : Visibility.Collapsed;
        WeeklyDayComboBox.IsEnabled = weekly && FrequencyComboBox.IsEnabled;
    }

    /// <summary>
    /// Initializes the subscription again first. If access is now reported, the method only
    /// re-renders, which hides the prompt card, and records no click event.
    /// </summary>
    private async void ScheduledScansUpgradePromptButton_Click(object sender, RoutedEventArgs e)
    {
        await _subscriptionService.InitializeAsync();
        if (_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            RenderEntitlement();
            return;
        }

        TrackFeatureUpgradeEvent("feature_upgrade_clicked", "scheduled_scans", "scheduled_scans");
        // The null-conditional call skips navigation when the page has no hosting Frame. The
        // second argument passes the surface name to the upgrade page.
        Frame?.Navigate(typeof(UpgradePage), "scheduled_scans");
    }

    private void FrequencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        // Only updates the weekly-day panel. Nothing is saved until the Save button confirms.
        RenderFrequencyState();
    }

    private void NotificationPreferenceToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        // Re-evaluates which notification sub-controls are enabled from the toggles' current
        // positions.
        RenderNotificationPreferenceState();
    }

    /// <summary>
    /// Saves the schedule only after an entitlement check and a confirmation dialog.
    /// </summary>
    private async void SaveScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        // The settings are built before the dialog is shown, so its text describes exactly what
        // will be saved.
        ScheduledScanSettings settings = BuildSettingsFromControls();
        string modeText = settings.Mode == ScheduledScanMode.AutomaticMaintenanceProfile
            ? "the current Automatic Maintenance profile"
            : "read-only Smart Scan only";
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Save Scheduled Scan?",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"GalnoNor will schedule {settings.FrequencyText} at {settings.TimeText} using {modeText}.",
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                    },
                    new InfoBar
                    {
                        IsOpen = true,
                        IsClosable = false,
                        Severity = InfoBarSeverity.Informational,
                        Title = "Windows Task Scheduler",
                        Message = "The task runs as the current Windows user at least privilege, stores no Windows password, does not wake the PC, and launches GalnoNor through its packaged execution alias in silent scheduled-scan mode."
                    }
                }
            },
            PrimaryButtonText = "Save Schedule",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Branding has to be applied before ShowAsync because it swaps the string title for a
        // styled panel.
        ApplyGalnoNorScheduledScansDialogBranding(dialog);
        // Any result other than the primary button, such as Cancel or dismissing the dialog,
        // returns with nothing saved and the page never set busy.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The service returns the message that the success InfoBar shows. A full reload then
            // picks up the new task health and settings.
            string message = await _scheduledScanService.CreateOrUpdateScheduleAsync(settings);
            await LoadStateAsync();
            ShowResult(InfoBarSeverity.Success, "Scheduled Scan saved", message);
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not save Scheduled Scan", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
            RenderStatus();
            RenderTaskHealth();
        }
    }

    /// <summary>
    /// Repairs the existing schedule through the service, then reloads, under the same busy and
    /// entitlement sequence as Save but with no confirmation dialog.
    /// </summary>
    private async void RepairScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            string message = await _scheduledScanService.RepairScheduleAsync();
            await LoadStateAsync();
            ShowResult(InfoBarSeverity.Success, "Schedule repaired", message);
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not repair schedule", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
            RenderStatus();
            RenderTaskHealth();
        }
    }

    /// <summary>
    /// Removes the schedule without a confirmation dialog. The success message is fixed text and
    /// does not come from the service.
    /// </summary>
    private async void DisableScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            await _scheduledScanService.DisableScheduleAsync();
            await LoadStateAsync();
            ShowResult(InfoBarSeverity.Success, "Scheduled Scan disabled", "The GalnoNor task was removed from Windows Task Scheduler.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not disable Scheduled Scan", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
            RenderStatus();
            RenderTaskHealth();
        }
    }

    /// <summary>
    /// Asks the scheduler to start the task now. State is not reloaded, because the run happens in
    /// the background; the message tells the user to refresh once it finishes.
    /// </summary>
    private async void RunScheduledTaskNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            await _scheduledScanService.RunScheduledTaskNowAsync();
            ShowResult(
                InfoBarSeverity.Informational,
                "Scheduled task started",
                "Windows Task Scheduler accepted the run request. GalnoNor is executing in the silent --galnonor-scheduled-scan path. Click Refresh after the background run finishes to load its history and updated task health.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not start scheduled task", ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Only enablement is re-rendered here, since no state was reloaded.
            RenderEntitlement();
        }
    }

    private async void RefreshScheduledScansButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // RefreshPageAsync sets and clears busy itself, so this handler only guards against
        // overlapping operations.
        await RefreshPageAsync();
    }


    private void AlertFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        // Re-filters the cached _alerts without calling the service.
        RenderAlerts();
    }

    private void AlertSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        // Re-runs the filter on every keystroke, again using the cached alerts only.
        RenderAlerts();
    }

    /// <summary>
    /// Saves the two retention choices, then asks the service to prune alert history.
    /// </summary>
    private async void ApplyAlertRetentionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            // Only these two fields are taken from the controls. Every other alert setting is
            // saved as last loaded, not as currently toggled on screen.
            _alertSettings.ResolvedAlertRetentionDays = GetSelectedResolvedRetentionDays();
            _alertSettings.MaxAlertHistoryEntries = GetSelectedMaxAlertHistoryEntries();
            await _scheduledScanService.SaveAlertSettingsAsync(_alertSettings);
            // The service returns how many entries it removed, and that count chooses the message
            // below.
            int removed = await _scheduledScanService.ApplyAlertRetentionAsync();
            await LoadStateAsync();
            // Picks singular or plural wording: 1 gives "entry", any other count gives "entries".
            ShowResult(
                InfoBarSeverity.Success,
                "Alert retention applied",
                removed == 0
                    ? "No alert-history entries needed to be removed."
                    : $"Removed {removed} resolved alert-history entr{(removed == 1 ? "y" : "ies")} based on the saved retention policy.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not apply alert retention", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
        }
    }

    /// <summary>
    /// Turns the combo box index into days. Index 1, and any unlisted index including -1 when
    /// nothing is selected, gives 30.
    /// </summary>
    private int GetSelectedResolvedRetentionDays()
    {
        return ResolvedAlertRetentionComboBox.SelectedIndex switch
        {
            0 => 7,
            2 => 60,
            3 => 90,
            4 => 180,
            5 => 365,
            _ => 30
        };
    }

    /// <summary>
    /// Turns the combo box index into an entry limit. Index 1, and any unlisted index, gives 100.
    /// </summary>
    private int GetSelectedMaxAlertHistoryEntries()
    {
        return MaxAlertHistoryComboBox.SelectedIndex switch
        {
            0 => 50,
            2 => 200,
            3 => 500,
            _ => 100
        };
    }

    /// <summary>
    /// The inverse of GetSelectedResolvedRetentionDays, rounding up to the next option. For
    /// example, 100 days gives index 4 (180). Zero or negative gives index 0, and anything above
    /// 180 gives index 5 (365), so a non-option value is replaced by its option when saved back.
    /// </summary>
    private static int GetResolvedRetentionIndex(int days)
    {
        if (days <= 7) return 0;
        if (days <= 30) return 1;
        if (days <= 60) return 2;
        if (days <= 90) return 3;
        if (days <= 180) return 4;
        return 5;
    }

    /// <summary>
    /// Rounds up in the same way. For example, 150 entries gives index 2 (200), and anything above
    /// 200 gives index 3 (500).
    /// </summary>
    private static int GetMaxAlertHistoryIndex(int entries)
    {
        if (entries <= 50) return 0;
        if (entries <= 100) return 1;
        if (entries <= 200) return 2;
        return 3;
    }

    /// <summary>
    /// Saves every monitoring and notification preference from the controls as a new settings
    /// object.
    /// </summary>
    private async void SaveAlertPreferencesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            ScheduledAlertSettings settings = new()
            {
                MonitoringEnabled = MonitoringEnabledToggle.IsOn,
                AlertOnTaskHealthIssues = AlertTaskHealthToggle.IsOn,
                AlertOnMissedRuns = AlertMissedRunsToggle.IsOn,
                AlertOnRunFailures = AlertRunFailuresToggle.IsOn,
                AlertOnRepeatedFailures = AlertRepeatedFailuresToggle.IsOn,
                AlertOnDriveHealthIssues = AlertDriveHealthToggle.IsOn,
                AlertOnCleanupIssues = AlertCleanupIssuesToggle.IsOn,
                CleanupSkippedThreshold = Math.Max(1, _alertSettings.CleanupSkippedThreshold),
                WindowsNotificationsEnabled = WindowsNotificationsEnabledToggle.IsOn,
                NotifyCritical = NotifyCriticalToggle.IsOn,
                NotifyWarnings = NotifyWarningToggle.IsOn,
                NotifyInfo = NotifyInfoToggle.IsOn,
                QuietHoursEnabled = QuietHoursEnabledToggle.IsOn,
                QuietHoursStart = QuietHoursStartTimePicker.Time,
                QuietHoursEnd = QuietHoursEndTimePicker.Time,
                ResolvedAlertRetentionDays = GetSelectedResolvedRetentionDays(),
                MaxAlertHistoryEntries = GetSelectedMaxAlertHistoryEntries(),
                UpdatedAt = DateTimeOffset.Now
            };
            await _scheduledScanService.SaveAlertSettingsAsync(settings);
            await LoadStateAsync();
            // The message depends on two flags: paused monitoring first, then whether Windows
            // notifications are enabled.
            ShowResult(
                InfoBarSeverity.Success,
                "Monitoring preferences saved",
                settings.MonitoringEnabled
                    ? settings.WindowsNotificationsEnabled
                        ? "Local monitoring is enabled. Windows notifications will follow the saved severity routing and quiet-hours settings."
                        : "Local monitoring is enabled. Windows notifications are turned off in GalnoNor."
                    : "Local Scheduled Scan monitoring is paused. Existing alert history was preserved.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not save monitoring preferences", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
        }
    }

    /// <summary>
    /// Sends a test notification through the service and reports the text it returns.
    /// </summary>
    private async void SendTestWindowsNotificationButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            string result = await _scheduledScanService.SendTestWindowsNotificationAsync();
            // The status text is read again because the send attempt may change what the service
            // reports.
            WindowsNotificationStatusText.Text = _scheduledScanService.GetWindowsNotificationStatusText();
            ShowResult(
                result.StartsWith("Test notification sent", StringComparison.OrdinalIgnoreCase) ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                "Windows notification test",
                result);
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not send test notification", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
            // RenderEntitlement already covers these controls. This call recomputes them once more
            // from the current toggle positions.
            RenderNotificationPreferenceState();
        }
    }

    /// <summary>
    /// The alert id comes from the clicked Button's Tag. A sender that is not a Button, a Tag that
    /// is not a string, or a blank id is ignored.
    /// </summary>
    private async void AcknowledgeScheduledAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not Button { Tag: string alertId } || string.IsNullOrWhiteSpace(alertId))
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            await _scheduledScanService.AcknowledgeAlertAsync(alertId);
            // Success shows no message; the reload alone moves the alert to its new lifecycle
            // state in the list and the counts.
            await LoadStateAsync();
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not acknowledge alert", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
        }
    }

    /// <summary>
    /// Uses the same Tag-based id lookup and silent reload as acknowledgement, but moves the alert
    /// to the resolved state.
    /// </summary>
    private async void ResolveScheduledAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not Button { Tag: string alertId } || string.IsNullOrWhiteSpace(alertId))
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        SetBusy(true);
        try
        {
            await _scheduledScanService.ResolveAlertAsync(alertId);
            await LoadStateAsync();
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not resolve alert", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
        }
    }

    private async void ClearScheduledAlertsButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns early when no alerts are loaded, which matches the button's enablement rule.
        if (_busy || _alerts.Count == 0)
        {
            return;
        }

        await _subscriptionService.InitializeAsync();
        if (!_entitlementService.HasFullAccess(GalnoNorFeature.ScheduledScans))
        {
            await ShowUpgradeDialogAsync();
            return;
        }

        ContentDialog confirmation = new()
        {
            XamlRoot = XamlRoot,
            Title = "Clear monitoring alerts?",
            Content = "This clears GalnoNor's local Scheduled Scan alert history. It does not change the Windows task, schedule, scan history, or Automatic Maintenance history.",
            PrimaryButtonText = "Clear Alerts",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorScheduledScansDialogBranding(confirmation);
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await _scheduledScanService.ClearAlertsAsync();
            await LoadStateAsync();
            ShowResult(InfoBarSeverity.Success, "Monitoring alerts cleared", "The local Scheduled Scan alert history was cleared.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Could not clear monitoring alerts", ex.Message);
        }
        finally
        {
            SetBusy(false);
            RenderEntitlement();
        }
    }

    /// <summary>
    /// Builds settings from the controls. Enabled is always true, because saving is what turns the
    /// schedule on.
    /// </summary>
    private ScheduledScanSettings BuildSettingsFromControls()
    {
        // A SelectedIndex of -1, meaning nothing selected, falls back to Monday. Otherwise the
        // index is cast straight to DayOfWeek, as described in RenderSettings.
        DayOfWeek day = WeeklyDayComboBox.SelectedIndex >= 0
            ? (DayOfWeek)WeeklyDayComboBox.SelectedIndex
            : DayOfWeek.Monday;

        return new ScheduledScanSettings
        {
            Enabled = true,
            Frequency = FrequencyComboBox.SelectedIndex == 1 ? ScheduledScanFrequency.Weekly : ScheduledScanFrequency.Daily,
            WeeklyDay = day,
            TimeOfDay = ScheduleTimePicker.Time,
            Mode = ScheduledModeComboBox.SelectedIndex == 1
                ? ScheduledScanMode.AutomaticMaintenanceProfile
                : ScheduledScanMode.SmartScanOnly,
            TaskName = string.IsNullOrWhiteSpace(_settings.TaskName) ? "GalnoNor PC Optimizer - Scheduled Scan" : _settings.TaskName,
            UpdatedAt = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Sends an upgrade-funnel event tagged with the current subscription tier and status, both
    /// lowercased.
    /// </summary>
    private void TrackFeatureUpgradeEvent(string eventName, string surface, string feature)
    {
        SubscriptionState state = _subscriptionService.CurrentState;
        // The returned task is discarded, not awaited, so the UI never waits on telemetry and its
        // failures do not reach this page.
        _ = _telemetryService.TrackAsync(
            eventName,
            state.Tier.ToString().ToLowerInvariant(),
            state.Status.ToString().ToLowerInvariant(),
            new Dictionary<string, object?>
            {
                ["surface"] = surface,
                ["feature"] = feature,
                ["target_plan"] = "plus"
            });
    }

    /// <summary>
    /// Explains that the feature needs an upgrade. The InfoBar shows the detail text from the
    /// entitlement evaluation.
    /// </summary>
    private async Task ShowUpgradeDialogAsync()
    {
        FeatureEntitlement entitlement = _entitlementService.Evaluate(GalnoNorFeature.ScheduledScans);
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Scheduled Scans • PLUS",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Scheduled Scans is available with GalnoNor Plus and Pro.",
                        FontSize = 18,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = "GalnoNor Free keeps manual Smart Scan available. Plus and Pro can create, monitor, repair, run, locally alert, and route Windows notifications for unattended Smart Scan or the existing Automatic Maintenance profile.",
                        Opacity = 0.78,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new InfoBar
                    {
                        IsOpen = true,
                        IsClosable = false,
                        Severity = InfoBarSeverity.Informational,
                        Title = "PLUS feature",
                        Message = entitlement.Detail
                    }
                }
            },
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        ApplyGalnoNorScheduledScansDialogBranding(dialog);
        // Only the primary button navigates. Closing the dialog leaves the page unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            Frame?.Navigate(typeof(UpgradePage), "scheduled_scans");
        }
    }

    /// <summary>
    /// One InfoBar is reused for every result, so each call replaces the previous title, message
    /// and severity.
    /// </summary>
    private void ShowResult(InfoBarSeverity severity, string title, string message)
    {
        ScheduledScansResultInfoBar.IsOpen = true;
        ScheduledScansResultInfoBar.Severity = severity;
        ScheduledScansResultInfoBar.Title = title;
        ScheduledScansResultInfoBar.Message = message;
    }

    /// <summary>
    /// The single place where _busy changes. It shows or clears the page-level busy indicator.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (busy)
        {
            PageOperationStatus.ShowBusy(
                "Working...",
                "GalnoNor is completing the requested Scheduled Scan operation.");
        }
        else
        {
            PageOperationStatus.Clear();
        }

        // Every busy change re-renders enablement, which disables controls while an operation runs
        // and restores them afterwards.
        RenderEntitlement();
    }

    /// <summary>
    /// Applies fixed ARGB colors, a border and a corner radius to a dialog. Button styles are
    /// applied only when the page resources hold a Style under those keys.
    /// </summary>
    private void ApplyGalnoNorScheduledScansDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        if (Resources["RfDialogPrimaryButton"] is Style primaryStyle)
        {
            dialog.PrimaryButtonStyle = primaryStyle;
        }

        if (Resources["RfDialogCloseButton"] is Style closeStyle)
        {
            dialog.CloseButtonStyle = closeStyle;
        }

        // Only a string title is replaced, by a small caption stacked above the original text. A
        // title that is already an object is left untouched, so calling this twice does not wrap
        // it again.
        if (dialog.Title is string titleText)
        {
            StackPanel titlePanel = new()
            {
                Spacing = 3
            };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "GALNONOR SCHEDULED SCANS",
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 210, 255))
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = titleText,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            });
            dialog.Title = titlePanel;
        }
    }
}
