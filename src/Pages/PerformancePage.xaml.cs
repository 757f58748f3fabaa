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
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
    private readonly GalnoNorTelemetryService _telemetryService = GalnoNorTelemetryService.Instance;
    private readonly DispatcherTimer _liveTimer = new();
    private readonly List<PerformanceHistoryEntry> _pressureSamples = new();
    private readonly List<PerformanceHistoryEntry> _liveTrendSamples = new();
    private readonly List<PerformanceSnapshot> _offenderSamples = new();
    private bool _performanceUpgradePromptTracked;
    /// <summary>
    /// Caps live trend samples at 60, about three minutes at the three-second interval.
    /// </summary>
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
        // Live monitoring ticks every three seconds once started.
        _liveTimer.Interval = TimeSpan.FromSeconds(3);
        _liveTimer.Tick += LiveTimer_Tick;
    }

    private async void PerformancePage_Loaded(object sender, RoutedEventArgs e)
    {
        // The subscription state must be initialized before the entitlement renders below, since
        // they read the user's plan to decide history depth and monitoring access.
        await _subscriptionService.InitializeAsync();
        RenderPerformanceHistoryEntitlement();
        RenderPerformanceMonitoringEntitlement();
        // Buffers are cleared on every load because the page instance can be reloaded; stale
        // samples from a previous visit would otherwise mix into the new trend, pressure and
        // offender views.
        _pressureSamples.Clear();
        _liveTrendSamples.Clear();
        _offenderSamples.Clear();
        RefreshTrendSummary();
        // The pressure assessment is passed straight to the offender summary so both panels
        // reflect the same reading rather than recomputing it.
        var pressure = RefreshPressureSummary();
        RenderLiveTrendGraphs();
        RenderOffenderSummary(pressure);
        RenderIncidentSummary();
        RenderIncidentInsights();
        // The automatic reading runs last so the summaries are already on screen while it
        // completes.
        await CapturePerformanceAsync("Automatic", false, "Loading Performance", false, null);
    }

    private void PerformancePage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stops the timer when the page leaves the visual tree so ticks never fire against an
        // unloaded page.
        StopLiveMonitor(false);
    }

    /// <summary>
    /// Called when the app goes to the tray; monitoring stops the same way as on unload.
    /// </summary>
    public void SuspendForTray()
    {
        StopLiveMonitor(false);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await CapturePerformanceAsync("Manual", true, "Refreshing Performance", true, "Performance refreshed");
    }
}
