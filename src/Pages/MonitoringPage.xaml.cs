/*
 * Loads scheduled-scan task health, schedule, alert settings, up to 500 alerts and up to 50 run
 * records from the scan service, then shows a summary, a filterable alert list with a detail pane,
 * recent run history and text or CSV exports. Loaded attaches a handler for the shared monitoring
 * state's Changed event, marks the page ready and refreshes. Unloaded reverses both. RefreshAsync
 * is the single path that refills the cached fields, and the render methods and exports only read
 * those fields. The exports therefore reflect the last successful refresh, not a new read.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class MonitoringPage : Page
{
    /// <summary>
    /// The scan service is created for this page, while the other four services come from their
    /// static Instance properties.
    /// </summary>
    private readonly ScheduledScanService _scheduledScanService = new();
    private readonly MonitoringStateService _monitoringStateService = MonitoringStateService.Instance;
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    private readonly GalnoNorTelemetryService _telemetryService = GalnoNorTelemetryService.Instance;

    /// <summary>
    /// Cached results of the last successful refresh. They start empty, so filtering, counting and
    /// exporting before the first load simply see no data.
    /// </summary>
    private List<ScheduledAlertItem> _alerts = new();
    private List<ScheduledScanRunResult> _runs = new();

    /// <summary>
    /// Limits the "feature_upgrade_shown" event to once per page instance, even though the prompt
    /// is re-rendered on every refresh.
    /// </summary>
    private bool _monitoringUpgradePromptTracked;
    /// <summary>
    /// Null until the first refresh succeeds. RenderSummary does nothing while any of these three
    /// is null, and the text report substitutes fallback wording instead.
    /// </summary>
    private ScheduledTaskHealthInfo? _health;
    private ScheduledScanSettings? _schedule;
    private ScheduledAlertSettings? _alertSettings;
    /// <summary>
    /// True between Loaded and Unloaded. Event-driven refreshes, shell refreshes and filter changes
    /// are ignored while it is false.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// Reentrancy guard: a refresh requested while one is running returns at once rather than
    /// queuing.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Stops a repeated Loaded from attaching the Changed handler twice, and lets Unloaded detach
    /// it only when attached.
    /// </summary>
    private bool _subscribed;

    public MonitoringPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void event handler. RefreshAsync catches its own exceptions, so nothing escapes to the
    /// dispatcher from here.
    /// </summary>
    private async void MonitoringPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _monitoringStateService.Changed += MonitoringStateService_Changed;
            _subscribed = true;
        }

        _pageReady = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Clearing _pageReady first makes any refresh already queued by MonitoringStateService_Changed
    /// skip its work.
    /// </summary>
    private void MonitoringPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _pageReady = false;

        if (_subscribed)
        {
            _monitoringStateService.Changed -= MonitoringStateService_Changed;
            _subscribed = false;
        }
    }

    /// <summary>
    /// The state service may raise Changed from any thread, so the refresh is marshalled onto the
    /// page's dispatcher queue. _pageReady is checked inside the queued callback because the page
    /// can unload between enqueueing and running.
    /// </summary>
    private void MonitoringStateService_Changed(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (_pageReady)
            {
                await RefreshAsync();
            }
        });
    }

    /// <summary>
    /// Entry point for the hosting shell. It returns an already-completed task when the page is not
    /// loaded.
    /// </summary>
    public Task RefreshFromShellAsync()
    {
        if (!_pageReady)
            return Task.CompletedTask;

        return RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A call that arrives during a refresh returns a completed task, so an awaiting caller
        // resumes before the running refresh finishes.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        RefreshButton.IsEnabled = false;
        PageOperationStatus.ShowBusy("Refreshing Monitoring Center", "Reading task health, alert history, and recent scheduled executions.");

        try
        {
            // Subscription state is awaited before the upgrade prompt is rendered and before any
            // monitoring data is read.
            await _subscriptionService.InitializeAsync();
            RenderMonitoringUpgradePrompt();

            // All five reads are started before any is awaited, so they run concurrently.
            var healthTask = _scheduledScanService.GetTaskHealthAsync();
            var scheduleTask = _scheduledScanService.GetSettingsAsync();
            var alertSettingsTask = _scheduledScanService.GetAlertSettingsAsync();
            var alertsTask = _scheduledScanService.GetAlertsAsync(500);
            var historyTask = _scheduledScanService.GetHistoryAsync(50);

            // If any read throws, WhenAll rethrows into the catch before any field below is
            // assigned, so the previously cached data stay as they were.
            await Task.WhenAll(healthTask, scheduleTask, alertSettingsTask, alertsTask, historyTask);

            // The tasks have already completed, so these awaits only unwrap their results.
            _health = await healthTask;
            _schedule = await scheduleTask;
            _alertSettings = await alertSettingsTask;
            _alerts = await alertsTask;
            _runs = await historyTask;

            RenderSummary();
            // ApplyFilters also reapplies the user's current search, filter and sort choices to
            // the new alert list.
            ApplyFilters();
            RenderRunHistory();
            PageOperationStatus.Clear();
        }
        catch (Exception ex)
        {
            // A refresh failure is reported in both the page status area and the export info bar.
            PageOperationStatus.ShowError("Monitoring refresh failed", ex.Message);
            ExportStatusInfoBar.Severity = InfoBarSeverity.Error;
            ExportStatusInfoBar.Title = "Monitoring refresh failed";
            ExportStatusInfoBar.Message = ex.Message;
            ExportStatusInfoBar.IsOpen = true;
        }
        finally
        {
            // Runs on success and failure alike, so the button never stays disabled after an
            // error.
            _refreshing = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RenderSummary()
    {
        if (_health is null || _schedule is null || _alertSettings is null)
        {
            return;
        }

        // Only active alerts are counted. For example, with 3 active alerts (1 critical) and 2
        // resolved critical alerts, the cards show 3 and 1.
        var activeCount = _alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active);
        var criticalCount = _alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active && item.Severity == ScheduledAlertSeverity.Critical);

        TaskHealthValueText.Text = _health.HealthTitle;
        TaskHealthDetailText.Text = _health.HealthDetail;
        ActiveAlertsValueText.Text = activeCount.ToString();
        // The plural suffix is dropped only for exactly one alert.
        ActiveAlertsDetailText.Text = activeCount == 0 ? "No active monitoring alerts." : $"{activeCount} alert{(activeCount == 1 ? string.Empty : "s")} currently need review.";
        CriticalAlertsValueText.Text = criticalCount.ToString();
        MonitoringStateText.Text = _alertSettings.MonitoringEnabled ? "Local monitoring is enabled." : "Local monitoring is paused.";
        // Converted to local time and formatted with "g", the culture's short date and short time.
        LastSuccessValueText.Text = _health.LastSuccessfulGalnoNorRunTime.HasValue
            ? _health.LastSuccessfulGalnoNorRunTime.Value.ToLocalTime().ToString("g")
            : "None yet";
        ScheduleSummaryText.Text = _schedule.Enabled
            ? _schedule.ScheduleText
            : "Scheduled scans are disabled.";
    }

    /// <summary>
    /// Narrows _alerts by the search text, then by lifecycle, severity, type and date, and finally
    /// sorts. A selection index of 0 leaves that filter off. The result is materialised once so the
    /// list, the count text and the empty-state flag all use the same snapshot.
    /// </summary>
    private void ApplyFilters()
    {
        if (!_pageReady)
            return;

        IEnumerable<ScheduledAlertItem> filtered = _alerts;

        // Whitespace-only search text counts as no search.
        var search = AlertSearchBox.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(item =>
                Contains(item.Title, search) ||
                Contains(item.Message, search) ||
                Contains(item.TypeText, search) ||
                Contains(item.SeverityText, search) ||
                Contains(item.LifecycleText, search));
        }

        filtered = ApplyLifecycleFilter(filtered);
        filtered = ApplySeverityFilter(filtered);
        filtered = ApplyTypeFilter(filtered);
        filtered = ApplyDateFilter(filtered);
        filtered = ApplySort(filtered);

        // With 500 alerts and 20 matching, the summary reads "20 shown of 500 total".
        var items = filtered.ToList();
        AlertListView.ItemsSource = items;
        FilterSummaryText.Text = $"{items.Count} shown of {_alerts.Count} total";
        NoAlertsText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (items.Count == 0)
        {
            AlertListView.SelectedItem = null;
            RenderAlertDetails(null);
        }
        else if (AlertListView.SelectedItem is ScheduledAlertItem selected &&
                 !items.Any(item => string.Equals(item.Id, selected.Id, StringComparison.Ordinal)))
        {
            AlertListView.SelectedItem = null;
            RenderAlertDetails(null);
        }
    }

    /// <summary>
    /// These indexes must match the order of the items in the combo box. Any unmapped index,
    /// including 0, returns the source unchanged.
    /// </summary>
    private IEnumerable<ScheduledAlertItem> ApplyLifecycleFilter(IEnumerable<ScheduledAlertItem> source)
    {
        return LifecycleFilterComboBox.SelectedIndex switch
        {
            1 => source.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Active),
            2 => source.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Acknowledged),
            3 => source.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Resolved),
            _ => source
        };
    }

    private IEnumerable<ScheduledAlertItem> ApplySeverityFilter(IEnumerable<ScheduledAlertItem> source)
    {
        return SeverityFilterComboBox.SelectedIndex switch
        {
            1 => source.Where(item => item.Severity == ScheduledAlertSeverity.Critical),
            2 => source.Where(item => item.Severity == ScheduledAlertSeverity.Warning),
            3 => source.Where(item => item.Severity == ScheduledAlertSeverity.Info),
            _ => source
        };
    }

    /// <summary>
    /// Indexes 1 through 8 each select one alert type. All other indexes return every alert.
    /// </summary>
    private IEnumerable<ScheduledAlertItem> ApplyTypeFilter(IEnumerable<ScheduledAlertItem> source)
    {
        return TypeFilterComboBox.SelectedIndex switch
        {
            1 => source.Where(item => item.Type == ScheduledAlertType.TaskHealth),
            2 => source.Where(item => item.Type == ScheduledAlertType.MissedRun),
            3 => source.Where(item => item.Type == ScheduledAlertType.RunFailure),
            4 => source.Where(item => item.Type == ScheduledAlertType.RepeatedFailures),
            5 => source.Where(item => item.Type == ScheduledAlertType.DriveHealth),
            6 => source.Where(item => item.Type == ScheduledAlertType.CleanupIssue),
            7 => source.Where(item => item.Type == ScheduledAlertType.SystemHealth),
            8 => source.Where(item => item.Type == ScheduledAlertType.DriverRecommendation),
            _ => source
        };
    }

    private IEnumerable<ScheduledAlertItem> ApplyDateFilter(IEnumerable<ScheduledAlertItem> source)
    {
        // The cutoff is taken from the clock at filter time. Index 2 keeps alerts created at or
        // after exactly seven days before now.
        DateTimeOffset? cutoff = DateFilterComboBox.SelectedIndex switch
        {
            1 => DateTimeOffset.Now.AddHours(-24),
            2 => DateTimeOffset.Now.AddDays(-7),
            3 => DateTimeOffset.Now.AddDays(-30),
            4 => DateTimeOffset.Now.AddDays(-90),
            _ => null
        };

        if (cutoff is null)
        {
            return source;
        }

        // DateTimeOffset compares the underlying instants, so alerts stored with different offsets
        // are compared correctly.
        return source.Where(item => item.CreatedAt >= cutoff.Value);
    }

    private IEnumerable<ScheduledAlertItem> ApplySort(IEnumerable<ScheduledAlertItem> source)
    {
        // Index 2 orders by the Severity enum's underlying value, highest first. Index 3 orders by
        // the lifecycle enum's value, lowest first. Both then put the newest first, and the
        // default is newest first.
        return SortComboBox.SelectedIndex switch
        {
            1 => source.OrderBy(item => item.CreatedAt),
            2 => source.OrderByDescending(item => item.Severity).ThenByDescending(item => item.CreatedAt),
            3 => source.OrderBy(item => item.LifecycleState).ThenByDescending(item => item.CreatedAt),
            _ => source.OrderByDescending(item => item.CreatedAt)
        };
    }

    /// <summary>
    /// A null or blank field never matches. Matching is ordinal and case-insensitive, so "FAIL"
    /// finds "Run failure".
    /// </summary>
    private static bool Contains(string? value, string search)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void RenderRunHistory()
    {
        // Shows the 12 newest runs by CompletedAt from the up to 50 fetched.
        var recent = _runs
            .OrderByDescending(item => item.CompletedAt)
            .Take(12)
            .ToList();

        RunHistoryListView.ItemsSource = recent;

        if (recent.Count == 0)
        {
            RunHistorySummaryText.Text = "No scheduled execution history has been recorded yet.";
            return;
        }

        // Counts successes among the displayed runs only. With 12 shown and 10 succeeded, the text
        // reads "12 recent runs • 10 completed successfully".
        var succeeded = recent.Count(item => item.Success);
        RunHistorySummaryText.Text = $"{recent.Count} recent run{(recent.Count == 1 ? string.Empty : "s")} • {succeeded} completed successfully";
    }

    /// <summary>
    /// A null alert shows placeholder text and blanks every other detail field, so nothing from a
    /// previous selection lingers.
    /// </summary>
    private void RenderAlertDetails(ScheduledAlertItem? alert)
    {
        if (alert is null)
        {
            DetailTitleText.Text = "Select an alert";
            DetailMetaText.Text = "Choose an alert from the list to inspect its full monitoring record.";
            DetailMessageText.Text = string.Empty;
            DetailLifecycleText.Text = string.Empty;
            DetailNotificationText.Text = string.Empty;
            DetailResolutionText.Text = string.Empty;
            return;
        }

        DetailTitleText.Text = alert.Title;
        DetailMetaText.Text = $"{alert.SeverityText} • {alert.TypeText} • Created {alert.CreatedLocalText}";
        DetailMessageText.Text = alert.Message;

        // Missing timestamps become explicit "Not acknowledged" or "Not resolved" wording rather
        // than empty text.
        var acknowledged = alert.AcknowledgedAt.HasValue
            ? $"Acknowledged {alert.AcknowledgedAt.Value.ToLocalTime():g}"
            : "Not acknowledged";

        var resolved = alert.ResolvedAt.HasValue
            ? $"Resolved {alert.ResolvedAt.Value.ToLocalTime():g}"
            : "Not resolved";

        DetailLifecycleText.Text = $"{alert.LifecycleText} • {acknowledged} • {resolved}";
        DetailNotificationText.Text = alert.NotificationStatusText;
        DetailResolutionText.Text = string.IsNullOrWhiteSpace(alert.ResolutionNote)
            ? "Resolution note: none"
            : "Resolution note: " + alert.ResolutionNote;
    }

    /// <summary>
    /// Shared by all filter controls. The untyped event-argument parameter lets one handler serve
    /// events with different argument types.
    /// </summary>
    private void AlertFilter_Changed(object sender, object e)
    {
        if (!_pageReady)
            return;

        ApplyFilters();
    }

    private void AlertListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-alert selection falls through the cast as null and shows the placeholder.
        RenderAlertDetails(AlertListView.SelectedItem as ScheduledAlertItem);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Shows the upgrade card and the "• PLUS" button suffix when the monitoring-alerts feature
    /// lacks full access.
    /// </summary>
    private void RenderMonitoringUpgradePrompt()
    {
        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);
        var locked = !entitlement.HasFullAccess;

        MonitoringUpgradePromptCard.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        OpenScheduledScansButton.Content = entitlement.HasFullAccess ? "Scheduled Scan Settings" : "Scheduled Scan Settings • PLUS";

        // Nothing is tracked when access is full or when the shown event was already sent.
        if (!locked || _monitoringUpgradePromptTracked)
        {
            return;
        }

        TrackFeatureUpgradeEvent("feature_upgrade_shown", "monitoring_center", "monitoring_alerts");
        _monitoringUpgradePromptTracked = true;
    }

    private void MonitoringUpgradePromptButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the shown event, a click is tracked on every press. The surface name is passed to
        // the upgrade page as the navigation parameter.
        TrackFeatureUpgradeEvent("feature_upgrade_clicked", "monitoring_center", "monitoring_alerts");
        Frame?.Navigate(typeof(UpgradePage), "monitoring_center");
    }

    /// <summary>
    /// Fire-and-forget: the telemetry task is discarded, so its completion or failure is never
    /// observed here. Tier and status are sent as lowercase enum names.
    /// </summary>
    private void TrackFeatureUpgradeEvent(string eventName, string surface, string feature)
    {
        var state = _subscriptionService.CurrentState;
        _ = _telemetryService.TrackAsync(eventName, state.Tier.ToString().ToLowerInvariant(), state.Status.ToString().ToLowerInvariant(), new Dictionary<string, object?>
        {
            ["surface"] = surface,
            ["feature"] = feature,
            ["target_plan"] = "plus"
        });
    }

    private void OpenScheduledScansButton_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the main window's own navigation, falling back to this page's Frame. With
        // neither available, nothing happens.
        var mainWindow = MainWindow.Current;
        if (mainWindow is not null)
        {
            mainWindow.NavigateToScheduledScans();
            return;
        }

        Frame?.Navigate(typeof(ScheduledScansPage));
    }

    private async void ExportTextButton_Click(object sender, RoutedEventArgs e)
    {
        // Disables both export buttons and Refresh until the finally block runs.
        SetExportBusy(true, "Exporting monitoring report...");

        try
        {
            var directory = GetReportDirectory();
            Directory.CreateDirectory(directory);

            // The file name has second precision. Two exports within the same second produce the
            // same path, and WriteAllTextAsync replaces the earlier file.
            var path = Path.Combine(directory, $"GalnoNor-Monitoring-Report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            await File.WriteAllTextAsync(path, BuildTextReport(), Encoding.UTF8);
            ShowExportSuccess("Full monitoring report saved to " + path);
            PageOperationStatus.ShowSuccess("Monitoring report exported", path);
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError("Monitoring export failed", ex.Message);
            ShowExportFailure(ex.Message);
        }
        finally
        {
            // Leaves the success or error status visible instead of clearing it.
            SetExportBusy(false, string.Empty, clearStatus: false);
        }
    }

    private async void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        SetExportBusy(true, "Exporting alert history...");

        try
        {
            var directory = GetReportDirectory();
            Directory.CreateDirectory(directory);

            var path = Path.Combine(directory, $"GalnoNor-Monitoring-Alerts-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            await File.WriteAllTextAsync(path, BuildAlertsCsv(), Encoding.UTF8);
            ShowExportSuccess("Alert history CSV saved to " + path);
            PageOperationStatus.ShowSuccess("Alert history exported", path);
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError("Alert export failed", ex.Message);
            ShowExportFailure(ex.Message);
        }
        finally
        {
            SetExportBusy(false, string.Empty, clearStatus: false);
        }
    }

    private void SetExportBusy(bool busy, string message, bool clearStatus = true)
    {
        ExportTextButton.IsEnabled = !busy;
        ExportCsvButton.IsEnabled = !busy;
        // Refresh is re-enabled only when no refresh is in progress, so finishing an export cannot
        // unlock a running refresh.
        RefreshButton.IsEnabled = !busy && !_refreshing;

        if (busy)
        {
            PageOperationStatus.ShowBusy("Working...", message);
            return;
        }

        if (clearStatus)
        {
            PageOperationStatus.Clear();
        }
    }

    /// <summary>
    /// Builds four sections: system status, alert counts, every cached alert newest first, and up
    /// to 25 newest runs. The run section can list more than the 12 shown on the page, but never
    /// more than the 50 fetched.
    /// </summary>
    private string BuildTextReport()
    {
        var builder = new StringBuilder();
        builder.AppendLine("GalnoNor PC Optimizer - Monitoring Report");
        builder.AppendLine("========================================");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:g}");
        builder.AppendLine();

        builder.AppendLine("SYSTEM STATUS");
        builder.AppendLine("-------------");
        builder.AppendLine($"Task health: {_health?.HealthTitle ?? "Unavailable"}");
        builder.AppendLine($"Task detail: {_health?.HealthDetail ?? "Unavailable"}");
        // The comparison with true makes a null schedule print "Disabled", and guarantees
        // _schedule is non-null in the branch that reads ScheduleText.
        builder.AppendLine($"Schedule: {(_schedule?.Enabled == true ? _schedule.ScheduleText : "Disabled")}");
        builder.AppendLine($"Next run: {_health?.NextRunText ?? "Unavailable"}");
        builder.AppendLine($"Last successful GalnoNor run: {_health?.LastSuccessfulRunText ?? "None recorded"}");
        builder.AppendLine($"Monitoring: {(_alertSettings?.MonitoringEnabled == true ? "Enabled" : "Paused")}");
        builder.AppendLine();

        builder.AppendLine("ALERT SUMMARY");
        builder.AppendLine("-------------");
        builder.AppendLine($"Total alerts: {_alerts.Count}");
        builder.AppendLine($"Active: {_alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active)}");
        builder.AppendLine($"Acknowledged: {_alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Acknowledged)}");
        builder.AppendLine($"Resolved: {_alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Resolved)}");
        builder.AppendLine($"Critical active: {_alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active && item.Severity == ScheduledAlertSeverity.Critical)}");
        builder.AppendLine();

        builder.AppendLine("ALERT HISTORY");
        builder.AppendLine("-------------");
        if (_alerts.Count == 0)
        {
            builder.AppendLine("No monitoring alerts recorded.");
        }
        else
        {
            foreach (var alert in _alerts.OrderByDescending(item => item.CreatedAt))
            {
                builder.AppendLine($"[{alert.CreatedAt.ToLocalTime():g}] {alert.SeverityText} | {alert.TypeText} | {alert.LifecycleText}");
                builder.AppendLine(alert.Title);
                builder.AppendLine(alert.Message);
                if (!string.IsNullOrWhiteSpace(alert.ResolutionNote))
                {
                    builder.AppendLine($"Resolution note: {alert.ResolutionNote}");
                }
                builder.AppendLine();
            }
        }

        builder.AppendLine("RECENT SCHEDULED EXECUTIONS");
        builder.AppendLine("---------------------------");
        if (_runs.Count == 0)
        {
            builder.AppendLine("No scheduled execution history recorded.");
        }
        else
        {
            foreach (var run in _runs.OrderByDescending(item => item.CompletedAt).Take(25))
            {
                builder.AppendLine($"[{run.CompletedLocalText}] {run.ModeText} | {run.StatusText}");
                builder.AppendLine(run.Summary);
                if (!string.IsNullOrWhiteSpace(run.ErrorMessage))
                {
                    builder.AppendLine($"Error: {run.ErrorMessage}");
                }
                builder.AppendLine();
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes one header row and one row per cached alert, newest first, ignoring the on-screen
    /// filters. Timestamps are local time with their UTC offset, and missing ones become empty
    /// fields.
    /// </summary>
    private string BuildAlertsCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Created,Severity,Type,Lifecycle,Title,Message,AcknowledgedAt,ResolvedAt,NotificationShownAt,ResolutionNote");
        foreach (var alert in _alerts.OrderByDescending(item => item.CreatedAt))
        {
            // Every field is quoted, so commas and line breaks inside titles or messages stay
            // within their field.
            builder.AppendLine(string.Join(",",
                Csv(alert.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz")),
                Csv(alert.SeverityText),
                Csv(alert.TypeText),
                Csv(alert.LifecycleText),
                Csv(alert.Title),
                Csv(alert.Message),
                Csv(alert.AcknowledgedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? string.Empty),
                Csv(alert.ResolvedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? string.Empty),
                Csv(alert.NotificationShownAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? string.Empty),
                Csv(alert.ResolutionNote)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Null becomes an empty quoted field, and inner quotes are doubled, so the input a"b becomes
    /// "a""b".
    /// </summary>
    private static string Csv(string? value)
    {
        var safe = value ?? string.Empty;
        return $"\"{safe.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// Uses a folder under Documents, falling back to local application data when the Documents
    /// path is empty.
    /// </summary>
    private static string GetReportDirectory()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents))
        {
            return Path.Combine(documents, "GalnoNor Reports");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "Reports");
    }

    /// <summary>
    /// Reuses the same info bar that also reports refresh failures.
    /// </summary>
    private void ShowExportSuccess(string message)
    {
        ExportStatusInfoBar.Severity = InfoBarSeverity.Success;
        ExportStatusInfoBar.Title = "Export complete";
        ExportStatusInfoBar.Message = message;
        ExportStatusInfoBar.IsOpen = true;
    }

    private void ShowExportFailure(string message)
    {
        ExportStatusInfoBar.Severity = InfoBarSeverity.Error;
        ExportStatusInfoBar.Title = "Export failed";
        ExportStatusInfoBar.Message = message;
        ExportStatusInfoBar.IsOpen = true;
    }
}
