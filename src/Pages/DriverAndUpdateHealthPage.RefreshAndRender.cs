/*
 * Collects read-only driver and Windows Update evidence and turns it into the Driver & Update
 * Health page's sections. RefreshAsync is the single entry point: it awaits the collection
 * service, passes the result through a chain of recommendation services where each step consumes
 * an earlier step's output, and only then calls the Render* methods. Render fills the core
 * evidence panels, and RenderVersionIntelligence shows installed-versus-offered driver matching,
 * using the Build*Text helpers to format it. Every section has an Unavailable counterpart so that
 * a failure replaces the panels with an error text instead of leaving stale data.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using GalnoNor.Optimizer.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Code-behind adapter for Driver &amp; Update Health.
///
/// Guardrail:
/// This page remains presentation-only. It must not install drivers,
/// enable/disable devices or change Windows Update settings.
/// </summary>
public sealed partial class DriverAndUpdateHealthPage : Page
{
    /// <summary>
    /// The view model becomes the page's DataContext. Each service below is created once per page
    /// instance and reused by every refresh.
    /// </summary>
    private readonly DriverAndUpdateHealthPageViewModel _viewModel = new();
    private readonly DriverAndUpdateHealthService _service = new();
    private readonly DriverAndUpdateSystemHealthProjectionService _systemHealthProjectionService = new();
    private readonly DriverAndUpdateGuidanceService _guidanceService = new();
    private readonly DriverVersionIntelligenceService _versionIntelligenceService = new();
    private readonly DriverRecommendationHistoryService _recommendationHistoryService = new();
    private readonly DriverRecommendationResolutionService _recommendationResolutionService = new();
    private readonly DriverRecommendationLifecycleService _recommendationLifecycleService = new();
    private readonly DriverRecommendationLifecycleArchiveService _recommendationLifecycleArchiveService = new();
    private readonly DriverRecommendationMonitoringEvaluationService _recommendationMonitoringEvaluationService = new();
    private readonly DriverRecommendationMonitoringPublisherService _recommendationMonitoringPublisherService = new();
    private readonly DriverRecommendationWorkflowService _recommendationWorkflowService = new();
    private readonly DriverRecommendationReviewActionService _recommendationReviewActionService = new();
    private readonly DriverRecommendationDecisionNotesService _recommendationDecisionNotesService = new();
    private readonly DriverRecommendationFollowUpService _recommendationFollowUpService = new();
    private readonly DriverRecommendationFollowUpMonitoringEvaluationService _recommendationFollowUpMonitoringEvaluationService = new();
    private readonly DriverRecommendationFollowUpMonitoringPublisherService _recommendationFollowUpMonitoringPublisherService = new();

    public DriverAndUpdateHealthPage()
    {
        InitializeComponent();
        // Bindings in the markup resolve against this view model, which RefreshAsync updates
        // through Apply before any of the code-behind rendering runs.
        DataContext = _viewModel;
    }

    /// <summary>
    /// The Loaded handler and the refresh button both go through RefreshAsync, so the in-progress
    /// guard there also covers a click that arrives while the load-time refresh is still running.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Re-entrancy guard. A second call during a refresh returns at once rather than queueing,
        // so two collections never overlap or interleave their rendering.
        if (_refreshInProgress)
        {
            return;
        }

        _refreshInProgress = true;
        // The button stays disabled until the finally block below, which re-enables it on both
        // success and failure.
        RefreshButton.IsEnabled = false;
        StatusBannerText.Text = "Collecting read-only Driver & Update Health evidence...";

        try
        {
            // Progress<T> captures the synchronization context it is created on, here the UI
            // thread, so the callback can write to the banner directly. Blank messages are
            // skipped, so the banner keeps the last meaningful status.
            var progress = new Progress<string>(message =>
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    StatusBannerText.Text = message;
                }
            });

            var result = await _service.CollectAsync(
                progress,
                CancellationToken.None);

            // The view model is updated before the derived services run. If a later step throws,
            // the bound view-model state already reflects this collection, while the code-behind
            // panels switch to their Unavailable texts.
            _viewModel.Apply(result);

            var integrationPreview = _systemHealthProjectionService.BuildPreview(result);
            var versionIntelligence = _versionIntelligenceService.Build(result);
            // Guidance depends on version intelligence, so the call on the previous line must come
            // first.
            var guidance = _guidanceService.Build(result, versionIntelligence);
            var tracking = await _recommendationHistoryService.EvaluateAndRecordAsync(result, versionIntelligence, CancellationToken.None);
            // The tracking result is kept in a field so that it outlives this refresh.
            _lastRecommendationTracking = tracking;
            // The workflow, resolution, lifecycle and archive steps all derive from tracking.
            // Monitoring then derives from the archive, and publishing derives from that
            // evaluation, so this order must be preserved.
            var recommendationWorkflow = await _recommendationWorkflowService.EvaluateAsync(tracking, CancellationToken.None);
            var resolution = _recommendationResolutionService.Build(tracking);
            var lifecycle = _recommendationLifecycleService.Build(tracking);
            var lifecycleArchive = await _recommendationLifecycleArchiveService.EvaluateAndRecordAsync(tracking, CancellationToken.None);
            var recommendationMonitoringEvaluation = _recommendationMonitoringEvaluationService.Build(lifecycleArchive);
            var recommendationMonitoringPublishResult = await _recommendationMonitoringPublisherService.ApplyAsync(recommendationMonitoringEvaluation);

            // Rendering starts only after every required evaluation has finished, so a failure in
            // any of them reaches the outer catch before any panel has been partly updated from
            // this pass.
            Render(result);
            RenderGuidance(guidance);
            RenderRecommendationWorkflow(recommendationWorkflow);

            // Follow-ups and their monitoring have their own try block. If they throw, only these
            // two sections become unavailable and the rest of the refresh continues.
            try
            {
                var recommendationFollowUps = await _recommendationFollowUpService.EvaluateAsync(recommendationWorkflow, CancellationToken.None);
                RenderRecommendationFollowUps(recommendationFollowUps);
                // Runs after the follow-ups have been rendered, so a monitoring failure here also
                // replaces the follow-up panel with the unavailable text through the catch below.
                await ApplyRecommendationFollowUpMonitoringAsync(recommendationFollowUps);
            }
            catch (Exception ex)
            {
                RenderRecommendationFollowUpsUnavailable(ex.Message);
                RenderRecommendationFollowUpMonitoringUnavailable(ex.Message);
            }

            // Decision notes are isolated the same way, so that a failure here leaves the other
            // sections rendered.
            try
            {
                var recommendationDecisionNotes = await _recommendationDecisionNotesService.EvaluateAsync(recommendationWorkflow, CancellationToken.None);
                RenderDecisionNotes(recommendationDecisionNotes);
            }
            catch (Exception ex)
            {
                RenderDecisionNotesUnavailable(ex.Message);
            }

            RenderRecommendationLifecycle(lifecycle);
            RenderRecommendationLifecycleArchive(lifecycleArchive);
            RenderRecommendationMonitoring(recommendationMonitoringEvaluation, recommendationMonitoringPublishResult);
            RenderVersionIntelligence(versionIntelligence);
            RenderRecommendationTracking(tracking);
            RenderRecommendationResolution(resolution);
            RenderSystemHealthIntegrationPreview(integrationPreview);

            // The banner is set last and overwrites any progress message. It carries the view
            // model's freshness text and the collection time in the local short date-time format.
            StatusBannerText.Text =
                $"{_viewModel.EvidenceFreshnessText} • " +
                $"Driver & Update Health evidence, exact-match intelligence, guidance, local recommendation workflow, follow-ups, reminder controls, Follow-Up Monitoring, decision notes, lifecycle, lifecycle archive, Monitoring integration, change tracking, and post-change validation ready • " +
                $"{result.CollectedAt.ToLocalTime():g}. " +
                "Presentation state flows through the shared ViewModel boundary. No drivers, devices, Windows Update settings, or updates were changed.";
        }
        catch (Exception ex)
        {
            RenderFailure(ex);
            RenderGuidanceUnavailable(ex.Message);
            RenderRecommendationWorkflowUnavailable(ex.Message);
            RenderRecommendationFollowUpsUnavailable(ex.Message);
            RenderRecommendationFollowUpMonitoringUnavailable(ex.Message);
            RenderDecisionNotesUnavailable(ex.Message);
            RenderRecommendationLifecycleUnavailable(ex.Message);
            RenderRecommendationLifecycleArchiveUnavailable(ex.Message);
            RenderRecommendationMonitoringUnavailable(ex.Message);
            RenderVersionIntelligenceUnavailable(ex.Message);
            RenderRecommendationTrackingUnavailable(ex.Message);
            RenderRecommendationResolutionUnavailable(ex.Message);
            RenderSystemHealthIntegrationPreviewUnavailable(ex.Message);
            StatusBannerText.Text =
                "Driver & Update Health collection could not be completed: " +
                LimitText(ex.Message, 220);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            // Cleared after the button is re-enabled, in finally, so the guard can never stay
            // stuck after an exception.
            _refreshInProgress = false;
        }
    }

    /// <summary>
    /// Fills the core evidence panels from one collection result. Each list is ordered, capped and
    /// projected into display items, and then either its items control or its empty-state text is
    /// shown, never both.
    /// </summary>
    private void Render(DriverAndUpdateHealthResult result)
    {
        OverallStatusText.Text = result.OverallStatusText;
        OverallBadgeText.Text = GetBadgeText(result.OverallState, result.OverallStatusText);
        OverallSummaryText.Text = result.OverallSummary;
        CollectedAtText.Text =
            $"Collected {result.CollectedAt.ToLocalTime():g}";

        DriverHealthValueText.Text = result.DriverStatusText;
        DriverHealthDetailText.Text = result.DriverSummary;

        UpdateHealthValueText.Text = result.UpdateStatusText;
        UpdateHealthDetailText.Text = result.UpdateSummary;

        PendingUpdatesValueText.Text = result.PendingUpdateCount.ToString();
        PendingUpdatesDetailText.Text =
            $"{result.PendingDriverUpdateCount} driver • {result.PendingSoftwareUpdateCount} software";

        // Three states: Unknown when the restart indicators could not be read, otherwise Pending
        // or Clear. Unreadable evidence is kept separate from "Clear".
        RestartStateValueText.Text = !result.RestartEvidenceAvailable
            ? "Unknown"
            : result.RestartPending
                ? "Pending"
                : "Clear";
        RestartStateDetailText.Text = !result.RestartEvidenceAvailable
            ? "GalnoNor could not read the standard restart-pending indicators."
            : result.RestartPending
                ? "Windows reports at least one standard restart-pending indicator."
                : "No standard restart-pending indicator was found.";
        // The plural suffix follows the reason count. One reason gives "Active source: A", and two
        // give "Active sources: A • B".
        RestartReasonsText.Text = !result.RestartEvidenceAvailable
            ? "Restart indicator sources were unavailable."
            : result.RestartPendingReasons.Count == 0
                ? "No standard restart-pending source is currently active."
                : "Active source" +
                  (result.RestartPendingReasons.Count == 1
                      ? string.Empty
                      : "s") +
                  ": " +
                  string.Join(" • ", result.RestartPendingReasons);

        DriverCountText.Text = result.Drivers.Count.ToString();
        SignedDriverCountText.Text = result.SignedDriverCount.ToString();
        UnsignedDriverCountText.Text = result.UnsignedDriverCount.ToString();
        UnknownSignatureCountText.Text =
            result.UnknownSignatureDriverCount.ToString();
        NormalizedDriverCountText.Text =
            result.NormalizedDriverCount.ToString();
        CollapsedDriverCountText.Text =
            result.CollapsedDuplicateDriverRecordCount.ToString();
        SignatureReviewCountText.Text =
            result.SignatureReviewGroupCount.ToString();
        UpdateSuccessCountText.Text =
            result.UpdateSuccessesLast7Days.ToString();
        UpdateFailureCountText.Text =
            result.UpdateFailuresLast7Days.ToString();

        // Takes the first 20 normalized drivers in the order the result supplies them, with no
        // re-sorting. A driver with a blank name falls back to "Windows driver".
        var driverItems = result.NormalizedDrivers
            .Take(20)
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = string.IsNullOrWhiteSpace(item.Name)
                    ? "Windows driver"
                    : item.Name,
                Summary = BuildNormalizedDriverInventorySummary(item),
                Meta = BuildNormalizedDriverInventoryMeta(item),
                Badge = item.SignatureText.ToUpperInvariant()
            })
            .ToList();

        DriverInventoryItemsControl.ItemsSource = driverItems;
        // The empty text and the items control are toggled as a pair, so exactly one of them is
        // visible.
        DriverInventoryEmptyText.Visibility = driverItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        DriverInventoryItemsControl.Visibility = driverItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // GetValueOrDefault treats both false and null as not signed, so this list holds
        // explicitly unsigned drivers and drivers with unknown signature status. The explicitly
        // unsigned ones (HasValue) sort first, then ordering is by name ignoring case, capped at
        // 20.
        var signatureReviewItems = result.NormalizedDrivers
            .Where(item => !item.IsSigned.GetValueOrDefault())
            .OrderBy(item => item.IsSigned.HasValue ? 0 : 1)
            .ThenBy(
                item => item.Name,
                StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = string.IsNullOrWhiteSpace(item.Name)
                    ? "Windows driver"
                    : item.Name,
                Summary = BuildNormalizedDriverInventorySummary(item),
                Meta = BuildNormalizedDriverInventoryMeta(item),
                Badge = item.SignatureText.ToUpperInvariant()
            })
            .ToList();

        SignatureReviewItemsControl.ItemsSource = signatureReviewItems;
        SignatureReviewEmptyText.Visibility = signatureReviewItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        SignatureReviewItemsControl.Visibility = signatureReviewItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Booleans sort false before true, so the descending order puts Attention-state devices
        // first, then ordering is by name. This list is not capped.
        var problemItems = result.DriverProblems
            .OrderByDescending(item =>
                item.State == DriverUpdateHealthState.Attention)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = string.IsNullOrWhiteSpace(item.Name)
                    ? "Windows device"
                    : item.Name,
                Summary =
                    $"ConfigManager code {item.ConfigManagerErrorCode}" +
                    BuildOptionalPart(item.DeviceClass, " • ") +
                    BuildOptionalPart(item.Manufacturer, " • "),
                Detail = item.Detail,
                Badge = item.StatusText.ToUpperInvariant()
            })
            .ToList();

        ProblemDevicesItemsControl.ItemsSource = problemItems;
        ProblemDevicesEmptyText.Visibility = problemItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        ProblemDevicesItemsControl.Visibility = problemItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Driver updates sort ahead of software updates (true before false in descending order),
        // then ordering is by title, capped at 20.
        var pendingItems = result.PendingUpdates
            .OrderByDescending(item => item.IsDriverUpdate)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = string.IsNullOrWhiteSpace(item.Title)
                    ? "Windows Update"
                    : item.Title,
                Summary = BuildPendingUpdateSummary(item),
                Meta = BuildPendingUpdateMeta(item),
                Badge = item.CategoryText.ToUpperInvariant()
            })
            .ToList();

        PendingUpdatesItemsControl.ItemsSource = pendingItems;
        PendingUpdatesEmptyText.Visibility = pendingItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        PendingUpdatesItemsControl.Visibility = pendingItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The newest events come first, and only the most recent 12 are shown.
        var updateHistoryItems = result.UpdateHistory
            .OrderByDescending(item => item.OccurredAt)
            .Take(12)
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = string.IsNullOrWhiteSpace(item.Title)
                    ? "Windows Update event"
                    : item.Title,
                Summary = item.WasSuccessful
                    ? "Windows recorded a successful update installation."
                    : "Windows recorded an update installation failure.",
                Meta = BuildUpdateHistoryMeta(item),
                Badge = item.StatusText.ToUpperInvariant()
            })
            .ToList();

        UpdateHistoryItemsControl.ItemsSource = updateHistoryItems;
        UpdateHistoryEmptyText.Visibility = updateHistoryItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateHistoryItemsControl.Visibility = updateHistoryItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The sources list has no empty-state pair. Each source's badge only reflects whether it
        // was readable.
        SourcesItemsControl.ItemsSource = result.Sources
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.SourceName,
                Summary = item.StatusText,
                Badge = item.IsAvailable ? "READABLE" : "UNAVAILABLE"
            })
            .ToList();
    }


    /// <summary>
    /// Shows the installed-versus-offered matching counts and one item per intelligence entry. The
    /// item detail is four newline-separated lines: match and comparison status, the installed
    /// driver, the offered driver and the next step.
    /// </summary>
    private void RenderVersionIntelligence(DriverVersionIntelligenceResult intelligence)
    {
        VersionIntelligenceStatusText.Text = intelligence.StatusText;
        VersionIntelligenceSummaryText.Text = intelligence.Summary;
        VersionOfferCountText.Text = intelligence.DriverOfferCount.ToString();
        VersionExactMatchCountText.Text = intelligence.HighConfidenceMatchCount.ToString();
        VersionNewerEvidenceCountText.Text = intelligence.NewerVersionEvidenceCount.ToString();
        VersionUnresolvedCountText.Text = intelligence.UnresolvedCount.ToString();

        var items = intelligence.Items
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.UpdateTitle,
                Summary = item.Summary,
                Detail =
                    $"Match: {item.MatchStatusText} • Comparison: {item.ComparisonStatusText}\n" +
                    $"Installed: {BuildInstalledDriverText(item)}\n" +
                    $"Offered: {BuildOfferedDriverText(item)}\n" +
                    $"Next step: {item.NextStep}",
                Meta = BuildVersionEvidenceText(item),
                Badge = GetVersionIntelligenceBadge(item)
            })
            .ToList();

        VersionIntelligenceItemsControl.ItemsSource = items;
        VersionIntelligenceEmptyText.Visibility = items.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        VersionIntelligenceItemsControl.Visibility = items.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Zeroes every counter and clears ItemsSource so that no item from an earlier successful
    /// refresh stays visible. The error, limited to 180 characters, goes into the empty-state text.
    /// </summary>
    private void RenderVersionIntelligenceUnavailable(string errorMessage)
    {
        VersionIntelligenceStatusText.Text = "Unavailable";
        VersionIntelligenceSummaryText.Text =
            "GalnoNor could not build installed-vs-offered driver matching because Driver & Update evidence collection did not complete.";
        VersionOfferCountText.Text = "0";
        VersionExactMatchCountText.Text = "0";
        VersionNewerEvidenceCountText.Text = "0";
        VersionUnresolvedCountText.Text = "0";
        VersionIntelligenceItemsControl.ItemsSource = null;
        VersionIntelligenceEmptyText.Text =
            "Version intelligence unavailable: " +
            LimitText(errorMessage, 180);
        VersionIntelligenceEmptyText.Visibility = Visibility.Visible;
        VersionIntelligenceItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns a fixed notice when no installed driver name is linked. Otherwise it joins the name,
    /// optional version, the always-present date, optional provider and optional INF, for example
    /// "Name • version 1.2 • date D • INF x.inf" when the provider is blank.
    /// </summary>
    private static string BuildInstalledDriverText(DriverVersionIntelligenceItem item)
    {
        if (string.IsNullOrWhiteSpace(item.InstalledDriverName))
        {
            return "No exact installed driver record linked";
        }

        var parts = new List<string> { item.InstalledDriverName };

        if (!string.IsNullOrWhiteSpace(item.InstalledDriverVersion))
        {
            parts.Add("version " + item.InstalledDriverVersion);
        }

        // The date part is always added, even when the optional parts around it are skipped.
        parts.Add("date " + item.InstalledDriverDateText);

        if (!string.IsNullOrWhiteSpace(item.InstalledProvider))
        {
            parts.Add("provider " + item.InstalledProvider);
        }

        if (!string.IsNullOrWhiteSpace(item.InstalledInfName))
        {
            parts.Add("INF " + item.InstalledInfName);
        }

        return string.Join(" • ", parts);
    }

    /// <summary>
    /// The result always has at least two parts: the title version, or a placeholder saying it is
    /// unavailable, and the WUA driver date. Provider and model follow only when present.
    /// </summary>
    private static string BuildOfferedDriverText(DriverVersionIntelligenceItem item)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.OfferedTitleVersion))
        {
            parts.Add("title version " + item.OfferedTitleVersion);
        }
        else
        {
            parts.Add("title version unavailable");
        }

        parts.Add("WUA driver date " + item.OfferedDriverDateText);

        if (!string.IsNullOrWhiteSpace(item.OfferedProvider))
        {
            parts.Add("provider " + item.OfferedProvider);
        }

        if (!string.IsNullOrWhiteSpace(item.OfferedModel))
        {
            parts.Add("model " + item.OfferedModel);
        }

        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Lists whichever of the three identifiers are present. When none are, it names the general
    /// evidence sources instead of returning a bare "Evidence: " prefix.
    /// </summary>
    private static string BuildVersionEvidenceText(DriverVersionIntelligenceItem item)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.OfferedHardwareId))
        {
            parts.Add("WUA match ID: " + item.OfferedHardwareId);
        }

        if (!string.IsNullOrWhiteSpace(item.MatchedIdentifier))
        {
            parts.Add("Local exact ID: " + item.MatchedIdentifier);
        }

        if (!string.IsNullOrWhiteSpace(item.InstalledDeviceId))
        {
            parts.Add("Device ID: " + item.InstalledDeviceId);
        }

        if (parts.Count == 0)
        {
            return "Evidence: Windows Update Agent / local PnP driver inventory";
        }

        return "Evidence: " + string.Join(" • ", parts);
    }
}
