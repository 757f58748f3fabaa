/*
 * Backs the Performance page: it creates its own analysis services, takes three shared Instance
 * services, and keeps a live timer, bounded sample lists and the latest assessments as page state.
 * On load it waits for subscription setup, renders the entitlement panels, clears the sample
 * lists, renders every summary from those empty lists and then runs an automatic capture.
 * Unloading the page or suspending to the tray stops the live monitor, and the Refresh button runs
 * a manual capture. The second part holds static helpers for the process dialogs, which build
 * detail cells, format missing values and derive risk level, reasons and rank from contribution
 * scores.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    private readonly PerformanceMonitorService _performanceService = new();
    private readonly PerformanceHistoryService _historyService = new();
    private readonly PerformancePressureService _pressureService = new();
    private readonly PerformanceOffenderService _offenderService = new();
    private readonly ProcessIntelligenceService _processIntelligenceService = new();
    private readonly ProcessRelationshipService _processRelationshipService = new();
    private readonly ProcessAggregateImpactService _processAggregateImpactService = new();
    private readonly PerformanceIncidentService _incidentService = new();
    private readonly PerformanceIncidentAnalyticsService _incidentAnalyticsService = new();
    private readonly PerformanceActionCenterService _actionCenterService = new();
    private readonly PerformanceActionRecommendationService _actionRecommendationService = new();
    private readonly PerformanceDiagnosticReportService _diagnosticReportService = new();
    /// <summary>
    /// These three come from shared Instance properties, while the services above are new objects
    /// for each page instance.
    /// </summary>
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    private readonly GalnoNorTelemetryService _telemetryService = GalnoNorTelemetryService.Instance;
    /// <summary>
    /// Set to a three-second interval in the constructor and not started there; LiveTimer_Tick is
    /// its only handler.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new();
    private readonly List<PerformanceHistoryEntry> _pressureSamples = new();
    private readonly List<PerformanceHistoryEntry> _liveTrendSamples = new();
    private readonly List<PerformanceSnapshot> _offenderSamples = new();
    private bool _performanceUpgradePromptTracked;
    private const int MaxLiveTrendSamples = 60;
    private const int MaxOffenderSamples = 8;
    private const int FreePerformanceHistorySamples = 10;
    private const int FullPerformanceHistorySamples = 100;
    private PerformancePressureAssessment? _latestPressure;
    private PerformanceOffenderAssessment? _latestOffenderAssessment;
    private PerformanceSnapshot? _latestSnapshot;
    private PerformanceProcessSnapshot? _actionCenterProcess;
    private ProcessIntelligenceResult? _actionCenterIntelligence;
    private int _actionCenterIntelligenceProcessId;
    private string _actionCenterIntelligenceProcessName = string.Empty;
    private bool _actionCenterIntelligenceLoading;
    private int _actionCenterIntelligenceRequestId;
    private bool _busy;
    private bool _liveMonitoring;

    public PerformancePage()
    {
        InitializeComponent();
        // The interval is set before the Tick subscription, and the timer is not started, so
        // nothing ticks until live monitoring starts.
        _liveTimer.Interval = TimeSpan.FromSeconds(3);
        _liveTimer.Tick += LiveTimer_Tick;
    }

    private async void PerformancePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Awaited first so the two entitlement renders run only after subscription initialization
        // has finished.
        await _subscriptionService.InitializeAsync();
        RenderPerformanceHistoryEntitlement();
        RenderPerformanceMonitoringEntitlement();
        // The lists are fields, so they are cleared on every Loaded; otherwise samples from an
        // earlier visit to the same page instance would feed the renders below.
        _pressureSamples.Clear();
        _liveTrendSamples.Clear();
        _offenderSamples.Clear();
        RefreshTrendSummary();
        // The pressure assessment returned here is passed on to the offender summary, so this call
        // must come before RenderOffenderSummary.
        var pressure = RefreshPressureSummary();
        RenderLiveTrendGraphs();
        RenderOffenderSummary(pressure);
        RenderIncidentSummary();
        RenderIncidentInsights();
        // Unlike the Refresh button, this passes "Automatic", false for both flags and a null
        // completion message.
        await CapturePerformanceAsync("Automatic", false, "Loading Performance", false, null);
    }

    private void PerformancePage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unload and tray suspension take the same path, both calling StopLiveMonitor with false.
        StopLiveMonitor(false);
    }

    public void SuspendForTray()
    {
        StopLiveMonitor(false);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await CapturePerformanceAsync("Manual", true, "Refreshing Performance", true, "Performance refreshed");
    }
}

/// <summary>
/// Small helpers the process dialogs call: identity refresh, safe actions, detail rows and the
/// risk-contribution texts.
/// </summary>
public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// The same PID and name in the newest snapshot when present, otherwise the process as it was
    /// when the dialog opened.
    /// </summary>
    private static PerformanceProcessSnapshot CreateProcessIdentitySnapshot(
        PerformanceProcessSnapshot process,
        PerformanceSnapshot? latestSnapshot)
    {
        // PID and name must both match, names compared case-insensitively, so a reused PID now
        // held by another program does not replace the dialog's process; a null snapshot or no
        // match returns the original.
        return latestSnapshot?.AllProcesses.FirstOrDefault(item =>
                   item.ProcessId == process.ProcessId &&
                   string.Equals(item.Name, process.Name, StringComparison.OrdinalIgnoreCase))
               ?? process;
    }

    /// <summary>
    /// The synchronous call is wrapped in a completed Task so it fits the async action signature
    /// used by the dialogs.
    /// </summary>
    private static Task OpenProcessFileLocationAsync(PerformanceProcessSnapshot process, InfoBar actionStatus)
    {
        TryOpenProcessFileLocation(process.ProcessId, process.Name, actionStatus);
        return Task.CompletedTask;
    }

    private static Task OpenTaskManagerForProcessAsync(PerformanceProcessSnapshot process, InfoBar actionStatus)
    {
        TryOpenTaskManager(actionStatus);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting XamlRoot is required for a ContentDialog in WinUI 3; without it ShowAsync cannot
    /// find where to place the dialog.
    /// </summary>
    private async Task ShowErrorDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Close"
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);
        await dialog.ShowAsync();
    }

    private static InfoBar CreateInlineInfoBar(string title, string message)
    {
        // Not closable by the user, so it stays visible until its owner removes it or changes
        // IsOpen.
        return new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = title,
            Message = message
        };
    }

    private static void AddDetailRow(Grid grid, int row, int column, string label, string value)
    {
        // Grows the grid on demand: adding row 3 to a grid with no rows first adds four
        // Auto-height rows, indexes 0 to 3.
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var cell = new StackPanel { Spacing = 2 };
        // The label is upper-cased with invariant culture, so the result does not depend on the
        // user's locale.
        cell.Children.Add(CreateProcessDetailLabel(label.ToUpperInvariant()));
        cell.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// A null byte count shows "Not available" instead of a formatted zero.
    /// </summary>
    private static string FormatMemory(long? bytes) =>
        bytes is { } value ? PerformanceMonitorService.FormatBytes(value) : "Not available";

    /// <summary>
    /// CPU seconds are turned into a TimeSpan and shown with the uptime formatter; null shows "Not
    /// available".
    /// </summary>
    private static string FormatCpuSeconds(double? seconds) =>
        seconds is { } value ? PerformanceMonitorService.FormatUptime(TimeSpan.FromSeconds(value)) : "Not available";

    /// <summary>
    /// Collapses runs of whitespace; blank text becomes "Not available".
    /// </summary>
    private static string NormalizeDisplayText(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? "Not available"
            : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static Grid MakeBreakdownRow(string label, string value)
    {
        var row = new Grid();
        // The label takes the remaining width and the value column sizes to its text, which pushes
        // the value to the right edge.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = label, Opacity = 0.78 });
        var valueText = new TextBlock { Text = value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        return row;
    }

    private static TextBlock MakeReasonBlock(IEnumerable<string> reasons)
    {
        // Materialized once so the count check and the join do not enumerate the source twice.
        var lines = reasons.ToList();
        return new TextBlock
        {
            Text = lines.Count == 0 ? "No single resource stands out." : string.Join(Environment.NewLine, lines.Select(line => "• " + line)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
    }

    private static string ComputeRiskText(PerformanceProcessSnapshot process)
    {
        // Arms are checked in order: 60 gives High, 59 gives Moderate, 30 gives Moderate, 29 gives
        // Low.
        var level = process.RiskContributionScore switch
        {
            >= 60 => "High",
            >= 30 => "Moderate",
            _ => "Low"
        };
        return $"{level} current contribution • {process.RiskContributionScore}/100 • {process.CpuText} CPU • {process.MemoryText} memory";
    }

    /// <summary>
    /// One reason per component that earned at least half of its points.
    /// </summary>
    private static IEnumerable<string> ComputeRiskReasons(PerformanceProcessSnapshot process)
    {
        // Doubling avoids a fractional threshold: a CPU score of 18 gives 36 and passes, while 17
        // gives 34 and does not.
        if (process.CpuRiskScore * 2 >= 35)
        {
            yield return $"High CPU share ({process.CpuText}).";
        }

        if (process.MemoryRiskScore * 2 >= 35)
        {
            yield return $"Large working set ({process.MemoryText}).";
        }

        // The disk threshold is 20 when doubled, so a disk score of 10 qualifies and 9 does not.
        if (process.DiskRiskScore * 2 >= 20)
        {
            yield return $"Heavy file I/O ({process.IoText}).";
        }

        if (process.HandleThreadRiskScore * 2 >= 10)
        {
            // A missing handle or thread count prints as "?" rather than dropping the reason.
            yield return $"Many handles or threads ({process.HandleCount?.ToString() ?? "?"} handles, {process.ThreadCount?.ToString() ?? "?"} threads).";
        }
    }

    /// <summary>
    /// 1-based position of the process by contribution score in the latest census.
    /// </summary>
    private int RiskRank(PerformanceProcessSnapshot process)
    {
        var census = _latestSnapshot?.AllProcesses;
        if (census is null || census.Count == 0)
        {
            // With no census to compare against, the process is ranked first.
            return 1;
        }

        // Only strictly higher scores count, so ties share a rank: with scores 80, 50, 50 and 20,
        // both 50s rank 2 and the 20 ranks 4.
        return census.Count(item => item.RiskContributionScore > process.RiskContributionScore) + 1;
    }
}
