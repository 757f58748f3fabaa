/*
 * Builds one action-center result by running four adapters over the scan, monitoring,
 * system-health and driver-workflow inputs. Their outputs are merged through the aggregation
 * service, and the merged feed, its open subset, a summary and per-source counts are packaged
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedActionCenterService
{
    private readonly SmartScanUnifiedActionAdapterService _smartScanAdapter =
        new();

    private readonly MonitoringUnifiedActionAdapterService _monitoringAdapter =
        new();

    private readonly SystemHealthUnifiedActionAdapterService _systemHealthAdapter =
        new();

    private readonly DriverRecommendationUnifiedActionAdapterService _driverRecommendationAdapter =
        new();

    private readonly UnifiedActionAggregationService _aggregationService =
        new();

    public UnifiedActionCenterResult BuildResult(
        SmartScanResult? smartScanResult,
        IEnumerable<ScheduledAlertItem>? monitoringAlerts,
        SystemHealthResult? systemHealthResult,
        DriverRecommendationWorkflowResult? driverWorkflowResult)
    {
        var smartScanActions =
            _smartScanAdapter.BuildActions(
                smartScanResult);

        var monitoringActions =
            _monitoringAdapter.BuildActions(
                monitoringAlerts);

        var systemHealthActions =
            _systemHealthAdapter.BuildActions(
                systemHealthResult);

        var driverRecommendationActions =
            _driverRecommendationAdapter.BuildActions(
                driverWorkflowResult);

        // Source order matters only for ties: duplicates and feed positions are chosen by rank,
        // and equal-ranked items keep their input order.
        var allActions = _aggregationService.BuildFeed(
            smartScanActions,
            monitoringActions,
            systemHealthActions,
            driverRecommendationActions).ToList();

        // OpenActions keeps the feed's order and equals what BuildOpenFeed returns for the same
        // inputs.
        var openActions = allActions
            .Where(action => action.IsOpen)
            .ToList();

        // The summary counts the deduplicated feed, so its total can be smaller than the sum of
        // the four per-source counts below, which are taken before merging.
        var summary =
            _aggregationService.BuildSummary(
                allActions);

        return new UnifiedActionCenterResult
        {
            GeneratedAt = DateTimeOffset.Now,
            Actions = allActions,
            OpenActions = openActions,
            Summary = summary,
            SmartScanActionCount = smartScanActions.Count,
            MonitoringActionCount = monitoringActions.Count,
            SystemHealthActionCount = systemHealthActions.Count,
            DriverRecommendationActionCount =
                driverRecommendationActions.Count
        };
    }
}
