/*
 * Runs a system health assessment when the page first loads and whenever Refresh is clicked, then
 * draws the result into several page sections made of cards built in code. RunHealthAnalysisAsync
 * is the one path through the page. It awaits the health service and renders the current result.
 * It then records history, evaluates and publishes proactive alerts, builds evidence intelligence
 * and feeds the view model, and finally sums everything up in the status InfoBar. A failure in the
 * history stage is caught on its own, so the current assessment still shows. The _isRunning flag
 * and a per-run CancellationTokenSource are the page state that keeps runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using GalnoNor.Optimizer.ViewModels;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class SystemHealthPage : Page
    {
        /// <summary>
        /// Token source for the run in progress. Each run creates it at the start, and the finally
        /// block disposes it and sets it to null, so it is null whenever no analysis is running.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// Guard against re-entry, held for the whole of RunHealthAnalysisAsync. A Loaded event and
        /// a Refresh click, or repeated clicks, therefore cannot start overlapping analyses. The
        /// Refresh button is also disabled while this is true.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Loaded can be raised again when the page re-enters the visual tree. This flag limits the
        /// automatic analysis to the first load, so later analyses only run on an explicit refresh.
        /// </summary>
        private bool _hasLoaded;
        private readonly SystemHealthService _systemHealthService = new();
        private readonly SystemHealthHistoryService _systemHealthHistoryService = new();
        private readonly SystemHealthProactiveAlertService _systemHealthProactiveAlertService = new();
        private readonly SystemHealthMonitoringPublisherService _systemHealthMonitoringPublisherService = new();
        private readonly HealthEvidenceIntelligenceService _healthEvidenceIntelligenceService = new();
        /// <summary>
        /// Set as the DataContext in the constructor and filled by Apply only after the history
        /// stage succeeds. XAML bindings therefore show the values of the last successful history
        /// run, or the initial values until one succeeds.
        /// </summary>
        private readonly SystemHealthPageViewModel _viewModel = new();

        public SystemHealthPage()
        {
            this.InitializeComponent();
            // The DataContext is assigned after InitializeComponent, so the bindings declared in
            // XAML resolve against this view model instance.
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// async void is required by the event handler signature. RunHealthAnalysisAsync catches
        /// failures from the analysis itself inside its own try block.
        /// </summary>
        private async void SystemHealthPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the await, so a second Loaded that arrives while the first
            // analysis is still running also returns here.
            if (_hasLoaded) return;
            _hasLoaded = true;
            await RunHealthAnalysisAsync();
        }

        /// <summary>
        /// Manual refresh uses the same path as the first load. If an analysis is already in
        /// progress, the call returns at once because of the _isRunning guard.
        /// </summary>
        private async void RefreshHealthButton_Click(object sender, RoutedEventArgs e)
        {
            await RunHealthAnalysisAsync();
        }

        /// <summary>
        /// Order of work: prepare the UI, create a fresh cancellation token, await the core
        /// analysis, render the current result, then run the history, alert and evidence stage in
        /// its own try/catch. The InfoBar is written last so it can combine the summary texts from
        /// both stages. The finally block restores the UI in every outcome: success, cancellation
        /// or error.
        /// </summary>
        private async Task RunHealthAnalysisAsync()
        {
            // Both callers are UI-thread event handlers, and nothing is awaited between this check
            // and the assignment, so two calls cannot both pass the check.
            if (_isRunning) return;
            _isRunning = true;
            // Disabling Refresh and hiding the previous InfoBar means a stale message is never
            // shown next to the progress panel of a new run.
            RefreshHealthButton.IsEnabled = false;
            HealthStatusInfoBar.IsOpen = false;
            CollectionProgressPanel.Visibility = Visibility.Visible;

            // Cancels and disposes any source left from an earlier run before creating a new one.
            // Normally the finally block has already set this field to null, so both calls then do
            // nothing.
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();

            // Progress<T> captures the SynchronizationContext that is current when it is
            // constructed, which here is the UI thread. Reports raised from background work in the
            // service are therefore posted back to update CollectionStatusText.
            var progress = new Progress<string>(message => CollectionStatusText.Text = message);

            try
            {
                // If this throws, whether by cancellation or any other exception, every rendering
                // step below is skipped and control goes straight to the outer catch blocks.
                var result = await _systemHealthService.AnalyzeAsync(progress, _cancellation.Token);
                // The current result is rendered before any history work, so these sections stay
                // filled even when the history stage below fails.
                RenderResult(result);
                RenderReliability(result.WindowsReliability);
                RenderBatteryDeviceHealth(result.BatteryAndDeviceHealth);
                // Fallback texts for the InfoBar message. Every path through the inner try/catch
                // replaces both of them before they are read at the message step.
                var historySummary = "Health history was not recorded.";
                var proactiveSummary = "Proactive Monitoring was not evaluated.";
                try
                {
                    ((IProgress<string>)progress).Report("Recording System Health history...");
                    // A false return is shown as "No duplicate" and explained in the InfoBar as no
                    // new snapshot being needed. The second argument tags the snapshot with this
                    // page as its source.
                    var snapshotRecorded = _systemHealthHistoryService.RecordSnapshot(result, "SystemHealthPage");
                    // The trend and comparison are read after RecordSnapshot, so a snapshot saved
                    // in this run can be part of them.
                    var trendSummary = _systemHealthHistoryService.BuildTrendSummary();
                    var comparison = _systemHealthHistoryService.BuildLatestComparison();
                    // Two history windows are used. The most recent 6 snapshots drive the timeline
                    // and the evidence intelligence. Up to 24 drive the trend charts and the
                    // proactive alert evaluation.
                    var recentHistory = _systemHealthHistoryService.GetHistory(6);
                    var chartHistory = _systemHealthHistoryService.GetHistory(24);
                    // The alert evaluation compares the fresh result against the 24-snapshot
                    // window, not only the latest stored snapshot.
                    var proactiveAlertEvaluation = _systemHealthProactiveAlertService.Evaluate(result, chartHistory);
                    // Publishing is awaited here and receives no cancellation token. Its Summary
                    // becomes the proactive part of the InfoBar message.
                    var publishResult = await _systemHealthMonitoringPublisherService.ApplyAsync(proactiveAlertEvaluation);
                    proactiveSummary = publishResult.Summary;
                    // Storage readiness is only a check that the history file exists after
                    // recording, not a read of its contents.
                    var storageReady = File.Exists(_systemHealthHistoryService.HistoryFilePath);
                    RenderProactiveAlertIntegration(proactiveAlertEvaluation, publishResult);
                    RenderHealthHistory(trendSummary, comparison, recentHistory, chartHistory, snapshotRecorded, storageReady);
                    // Evidence intelligence combines the assessment currently held by the shared
                    // coordinator with this run's trend, comparison and 6-snapshot history.
                    // verifiedHistory is passed as null, and result.EvaluatedAt is the fallback
                    // evidence timestamp.
                    var evidenceIntelligence = _healthEvidenceIntelligenceService.Build(
                        assessment: Services.GalnoNorAssessmentCoordinator.Instance.CurrentAssessment,
                        trend: trendSummary,
                        comparison: comparison,
                        history: recentHistory,
                        verifiedHistory: null,
                        fallbackEvidenceAt: result.EvaluatedAt);
                    // The view model is updated only on this success path. If any earlier step in
                    // the block throws, the EvidenceStatusText and TrendStatusText used in the
                    // InfoBar message keep their previous values.
                    _viewModel.Apply(result, evidenceIntelligence);
                    historySummary = snapshotRecorded
                        ? "A normalized System Health history snapshot was saved."
                        : "Health history was checked; no duplicate snapshot was needed inside the 30-minute throttle window.";
                }
                catch (Exception historyEx)
                {
                    RenderProactiveAlertIntegrationUnavailable(historyEx.Message);
                    proactiveSummary = "Proactive Monitoring could not compare against Health History; no new System Health alert was created.";
                    RenderHealthHistoryUnavailable(historyEx.Message);
                    historySummary = "Current health completed, but local Health History could not be updated.";
                }
                
                // The InfoBar is filled only once both stages have finished, so its message
                // reflects the outcome of the history stage.
                HealthStatusInfoBar.Severity = GetInfoBarSeverity(result.OverallState);
                HealthStatusInfoBar.Title = "System Health • " + result.OverallStatusText;
                // Example: a Healthy result evaluated at 14:05 gives a Success bar whose message
                // starts "Evaluated <local short date> 14:05." followed by the view model's
                // evidence and trend status texts, the history and proactive summaries, and the
                // fixed statement that nothing was changed.
                HealthStatusInfoBar.Message =
                    $"Evaluated {result.EvaluatedAt.ToLocalTime():g}. {_viewModel.EvidenceStatusText}. {_viewModel.TrendStatusText}. " +
                    "Windows Reliability, Battery & Device Health, and Driver & Update Health are integrated. " +
                    historySummary + " Health History remains informational. " + proactiveSummary + " " +
                    "No system settings, devices, drivers, power settings, or Event Logs were changed.";
                HealthStatusInfoBar.IsOpen = true;
            }
            catch (OperationCanceledException)
            {
                HealthStatusInfoBar.Severity = InfoBarSeverity.Informational;
                HealthStatusInfoBar.Title = "System Health";
                HealthStatusInfoBar.Message = "Health collection was canceled.";
                HealthStatusInfoBar.IsOpen = true;
            }
            catch (Exception ex)
            {
                HealthStatusInfoBar.Severity = InfoBarSeverity.Error;
                HealthStatusInfoBar.Title = "System Health could not complete";
                HealthStatusInfoBar.Message = ex.Message;
                HealthStatusInfoBar.IsOpen = true;
            }
            finally
            {
                CollectionProgressPanel.Visibility = Visibility.Collapsed;
                RefreshHealthButton.IsEnabled = true;
                _isRunning = false;
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }

        /// <summary>
        /// Writes the headline texts and counts, then rebuilds the category cards from
        /// result.Categories in their given order.
        /// </summary>
        private void RenderResult(SystemHealthResult result)
        {
            OverallHealthText.Text = result.OverallStatusText;
            OverallStateBadgeText.Text = GetBadgeText(result.OverallState);
            OverallSummaryText.Text = result.OverallSummary;
            EvaluatedAtText.Text = $"Evaluated {result.EvaluatedAt.ToLocalTime():g}";
            AttentionCountText.Text = result.AttentionCount.ToString();
            CollectingCountText.Text = result.CollectingDataCount.ToString();
            HistorySamplesText.Text = result.PerformanceHistorySampleCount.ToString();
            IncidentCountText.Text = result.PerformanceIncidentsLast30Days.ToString();

            // The panel is cleared first so that repeated refreshes replace the cards instead of
            // adding to them.
            HealthCategoriesPanel.Children.Clear();
            foreach (var category in result.Categories)
            {
                HealthCategoriesPanel.Children.Add(CreateHealthCategoryCard(category));
            }
        }

        /// <summary>
        /// Fills the reliability section: status texts, counts for the 7-day and 30-day windows, an
        /// optional panel for a recurring application, cards for each source log, and a filtered,
        /// ranked list of event highlights.
        /// </summary>
        private void RenderReliability(WindowsReliabilityResult reliability)
        {
            ReliabilityStateText.Text = reliability.StatusText;
            ReliabilityStateBadgeText.Text = GetReliabilityBadgeText(reliability.State);
            ReliabilitySummaryText.Text = reliability.Summary;
            ReliabilityCollectedAtText.Text =
                $"Collected {reliability.CollectedAt.ToLocalTime():g} • Lookback {reliability.LookbackDays} days";
            ApplicationFailuresText.Text = reliability.ApplicationFailuresLast7Days.ToString();
            UnexpectedShutdownsText.Text = reliability.UnexpectedShutdownIncidentsLast7Days.ToString();
            BugChecksText.Text = reliability.BugChecksLast30Days.ToString();
            UpdateFailuresText.Text = reliability.WindowsUpdateFailuresLast7Days.ToString();

            // The recurring-application panel appears only with at least 2 failures and a
            // non-blank application name. For example, a count of 1, or a count of 3 with an empty
            // name, collapses the panel.
            if (reliability.RecurringApplicationFailureCountLast7Days >= 2 &&
                !string.IsNullOrWhiteSpace(reliability.RecurringApplicationName))
            {
                RecurringApplicationText.Text =
                    $"{reliability.RecurringApplicationName} • {reliability.RecurringApplicationFailureCountLast7Days} crash/hang events in the last 7 days";
                RecurringApplicationPanel.Visibility = Visibility.Visible;
            }
            else
            {
                RecurringApplicationPanel.Visibility = Visibility.Collapsed;
            }

            // Source cards are rebuilt from scratch on every render, one card for each entry in
            // reliability.Sources.
            ReliabilitySourcesPanel.Children.Clear();
            foreach (var source in reliability.Sources)
            {
                ReliabilitySourcesPanel.Children.Add(CreateReliabilitySourceCard(source));
            }

            ReliabilityEventsPanel.Children.Clear();
            // The highlight list is a derived selection of events (see
            // GetHighlightedReliabilityEvents), not reliability.Events shown as it is.
            var highlightedEvents = GetHighlightedReliabilityEvents(reliability);

            // When nothing qualifies, one explanatory card is shown instead, and its wording
            // depends on whether the required sources were readable.
            if (highlightedEvents.Length == 0)
            {
                ReliabilityEventsPanel.Children.Add(CreateEmptyReliabilityEventsCard(reliability));
                return;
            }

            foreach (var evt in highlightedEvents)
            {
                ReliabilityEventsPanel.Children.Add(CreateReliabilityEventCard(evt));
            }
        }

        /// <summary>
        /// Builds the displayed event list in three ranked tiers: events in the last 7 days, older
        /// restart-class events, then other older events. The list is capped at 8, and up to 2
        /// context-only Windows Error Reporting events are appended after the cap, so the result
        /// holds at most 10 events.
        /// </summary>
        private static WindowsReliabilityEvent[] GetHighlightedReliabilityEvents(
            WindowsReliabilityResult reliability)
        {
            // The 7-day cutoff is taken from the time the data was collected, not from the current
            // clock, so the tiers stay consistent with the collected counts.
            var recentCutoff = reliability.CollectedAt.AddDays(-7);
            // Normalization drops events that do not count toward current health and merges
            // Kernel-Power and unexpected-shutdown pairs, so each tier works on de-duplicated
            // restart incidents.
            var normalizedEvents = BuildNormalizedHealthHighlightEvents(reliability.Events);
            // Within each tier, events are ordered by display priority (bug checks first), then
            // newest first.
            var recentEvents = normalizedEvents
                .Where(item => item.OccurredAt >= recentCutoff)
                .OrderBy(item => GetReliabilityDisplayPriority(item.Type))
                .ThenByDescending(item => item.OccurredAt);
            // Older restart-class events are ranked ahead of other older events, so an old bug
            // check is still shown before old application crashes.
            var criticalRestartHistory = normalizedEvents
                .Where(item => item.OccurredAt < recentCutoff &&
                               IsCriticalRestartHistory(item.Type))
                .OrderBy(item => GetReliabilityDisplayPriority(item.Type))
                .ThenByDescending(item => item.OccurredAt);
            var otherPriorHistory = normalizedEvents
                .Where(item => item.OccurredAt < recentCutoff &&
                               !IsCriticalRestartHistory(item.Type))
                .OrderBy(item => GetReliabilityDisplayPriority(item.Type))
                .ThenByDescending(item => item.OccurredAt);

            // The cap is applied after the tiers are joined, so older tiers only fill the slots
            // left over. Example: 6 recent events, 3 older restart events and 4 other older events
            // give the 6 recent events plus the 2 newest-ranked restart events.
            var prioritizedEvents = recentEvents
                .Concat(criticalRestartHistory)
                .Concat(otherPriorHistory)
                .Take(8)
                .ToArray();

            // Context events come from the raw Events list, because normalization removed them.
            // They are Windows Error Reporting entries that do not count toward health, newest
            // first. They are added after the cap of 8 and so never take a highlight slot; their
            // cards carry a CONTEXT badge.
            var supportingContext = reliability.Events
                .Where(item => !item.CountsTowardCurrentHealth &&
                               item.Type == WindowsReliabilityEventType.WindowsErrorReporting)
                .OrderByDescending(item => item.OccurredAt)
                .Take(2)
                .ToArray();

            return prioritizedEvents.Concat(supportingContext).ToArray();
        }

        /// <summary>
        /// Keeps only events that count toward current health, sorted newest first. Each
        /// Kernel-Power event, newest first, is paired with the closest unconsumed
        /// unexpected-shutdown event within 10 minutes either way, and each pair becomes one
        /// synthetic highlight. All remaining events follow, one entry each.
        /// </summary>
        private static List<WindowsReliabilityEvent> BuildNormalizedHealthHighlightEvents(
            IEnumerable<WindowsReliabilityEvent> events)
        {
            var orderedEvents = events
                .Where(item => item.CountsTowardCurrentHealth)
                .OrderByDescending(item => item.OccurredAt)
                .ToList();

            // Records events already merged into a pair, so a shutdown cannot pair with two
            // Kernel-Power events and neither member of a pair is emitted again on its own.
            var consumed = new HashSet<WindowsReliabilityEvent>();
            var normalized = new List<WindowsReliabilityEvent>();

            foreach (var kernelPower in orderedEvents.Where(item =>
                         item.Type == WindowsReliabilityEventType.KernelPower))
            {
                if (consumed.Contains(kernelPower))
                {
                    continue;
                }

                // Distance is the absolute time difference, so a shutdown record before or after
                // the Kernel-Power event can match. Example: Kernel-Power at 10:05 with shutdowns
                // at 09:58 and 10:20 pairs with 09:58 (7 minutes); the 15-minute gap is over the
                // limit.
                var pairedShutdown = orderedEvents
                    .Where(item =>
                        !consumed.Contains(item) &&
                        item.Type == WindowsReliabilityEventType.UnexpectedShutdown)
                    .Select(item => new
                    {
                        Event = item,
                        Distance = (item.OccurredAt - kernelPower.OccurredAt).Duration()
                    })
                    .Where(item => item.Distance <= TimeSpan.FromMinutes(10))
                    .OrderBy(item => item.Distance)
                    .Select(item => item.Event)
                    .FirstOrDefault();

                // An unmatched Kernel-Power event stays unconsumed and is emitted as a standalone
                // event by the second loop.
                if (pairedShutdown is null)
                {
                    continue;
                }

                consumed.Add(kernelPower);
                consumed.Add(pairedShutdown);
                // Paired highlights are added before the unpaired events, so this list is not in
                // time order. The callers re-sort it by priority and time.
                normalized.Add(CreatePairedRestartHighlight(kernelPower, pairedShutdown));
            }

            // Unpaired events keep the newest-first order from orderedEvents.
            foreach (var evt in orderedEvents)
            {
                if (!consumed.Contains(evt))
                {
                    normalized.Add(evt);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Builds one synthetic event for a merged restart. It is typed as Kernel-Power, so it gets
        /// display priority 1 and counts as restart history, and it is marked Critical and counting
        /// toward current health. Its Detail text names both source timestamps.
        /// </summary>
        private static WindowsReliabilityEvent CreatePairedRestartHighlight(
            WindowsReliabilityEvent kernelPower,
            WindowsReliabilityEvent unexpectedShutdown)
        {
            // The later of the two timestamps is used, with a tie going to the Kernel-Power time.
            // Example: Kernel-Power at 10:02 and shutdown at 10:00 gives 10:02, which decides
            // whether the pair falls inside the 7-day tier.
            var occurredAt = kernelPower.OccurredAt >= unexpectedShutdown.OccurredAt
                ? kernelPower.OccurredAt
                : unexpectedShutdown.OccurredAt;

            return new WindowsReliabilityEvent
            {
                OccurredAt = occurredAt,
                Type = WindowsReliabilityEventType.KernelPower,
                Severity = WindowsReliabilitySeverity.Critical,
                LogName = "System",
                Provider = "Kernel-Power + EventLog",
                EventId = 41,
                Subject = "Windows",
                Summary = "Windows recorded one unclean restart incident.",
                Detail = $"GalnoNor grouped Kernel-Power Event 41 ({kernelPower.OccurredAt.ToLocalTime():g}) with EventLog Event 6008 ({unexpectedShutdown.OccurredAt.ToLocalTime():g}) because the records occurred within 10 minutes. Both source events remain in the underlying evidence; this highlight is shown once to avoid double-counting the same restart.",
                CountsTowardCurrentHealth = true
            };
        }

        /// <summary>
        /// The restart-class types that are promoted in the older-history tier. The merged
        /// highlight qualifies because it is typed as Kernel-Power.
        /// </summary>
        private static bool IsCriticalRestartHistory(WindowsReliabilityEventType type)
        {
            return type is
                WindowsReliabilityEventType.BugCheck or
                WindowsReliabilityEventType.KernelPower or
                WindowsReliabilityEventType.UnexpectedShutdown;
        }

        /// <summary>
        /// Lower numbers sort first. Kernel-Power and unexpected shutdown share 1, crash and hang
        /// share 2, and any type not listed sorts last at 5, so ties inside a priority are broken
        /// by time alone.
        /// </summary>
        private static int GetReliabilityDisplayPriority(WindowsReliabilityEventType type)
        {
            return type switch
            {
                WindowsReliabilityEventType.BugCheck => 0,
                WindowsReliabilityEventType.KernelPower => 1,
                WindowsReliabilityEventType.UnexpectedShutdown => 1,
                WindowsReliabilityEventType.ApplicationCrash => 2,
                WindowsReliabilityEventType.ApplicationHang => 2,
                WindowsReliabilityEventType.WindowsUpdateFailure => 3,
                WindowsReliabilityEventType.WindowsErrorReporting => 4,
                _ => 5
            };
        }

        /// <summary>
        /// Fills the battery and device section. Each list shows either item cards or a single
        /// message card that explains why it is empty. Source cards are rebuilt from result.Sources
        /// on every call.
        /// </summary>
        private void RenderBatteryDeviceHealth(BatteryAndDeviceHealthResult result)
        {
            BatteryDeviceOverallStateText.Text = result.OverallStatusText;
            BatteryDeviceOverallBadgeText.Text = GetBatteryDeviceBadgeText(result.OverallState);
            BatteryDeviceOverallSummaryText.Text = result.OverallSummary;
            BatteryDeviceCollectedAtText.Text = $"Collected {result.CollectedAt.ToLocalTime():g}";

            BatteryStateText.Text = result.BatteryStatusText;
            BatterySummaryText.Text = result.BatterySummary;
            DeviceStateText.Text = result.DeviceStatusText;
            DeviceSummaryText.Text = result.DeviceSummary;

            BatteryCountText.Text = result.BatteryCount.ToString();
            DeviceAttentionCountText.Text = result.DeviceAttentionCount.ToString();
            DeviceObserveCountText.Text = result.DeviceObserveCount.ToString();

            BatteryDetailsPanel.Children.Clear();
            // With no battery entries, the title separates a machine with no battery
            // (NotApplicable) from any other state, where the details could not be read. The
            // status text becomes the badge.
            if (result.Batteries.Count == 0)
            {
                var title = result.BatteryState == BatteryDeviceHealthState.NotApplicable
                    ? "No system battery"
                    : "Battery details unavailable";

                BatteryDetailsPanel.Children.Add(CreateValidationMessageCard(
                    title,
                    result.BatterySummary,
                    result.BatteryStatusText));
            }
            else
            {
                foreach (var battery in result.Batteries)
                {
                    BatteryDetailsPanel.Children.Add(CreateBatteryHealthCard(battery));
                }
            }

            DeviceProblemsPanel.Children.Clear();
            // An empty problem-device list counts as "No current problem devices" only when the
            // device state is Healthy. An empty list in any other state, such as Observe or
            // Unknown, is labelled as unavailable details.
            if (result.ProblemDevices.Count == 0)
            {
                DeviceProblemsPanel.Children.Add(CreateValidationMessageCard(
                    result.DeviceState == BatteryDeviceHealthState.Healthy
                        ? "No current problem devices"
                        : "Device details unavailable",
                    result.DeviceSummary,
                    result.DeviceStatusText));
            }
            else
            {
                foreach (var device in result.ProblemDevices)
                {
                    DeviceProblemsPanel.Children.Add(CreateDeviceProblemCard(device));
                }
            }

            BatteryDeviceSourcesPanel.Children.Clear();
            foreach (var source in result.Sources)
            {
                BatteryDeviceSourcesPanel.Children.Add(CreateBatteryDeviceSourceCard(source));
            }
        }

        /// <summary>
        /// Two-column card: the text stack fills the first column, which takes the remaining width,
        /// and the state badge sits in the auto-sized second column.
        /// </summary>
        private Border CreateBatteryHealthCard(BatteryHealthItem battery)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = battery.Name,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = battery.CapacitySummary,
                FontSize = 12,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });

            // The details line starts with the Windows status and adds each optional part only
            // when it is present. Example: a blank status, 80% charge, 1234 cycles and no capacity
            // source give "Windows status: Not reported • Current charge: 80% • Cycle count:
            // 1,234", with group separators that follow the current culture.
            var details = $"Windows status: {GetDisplayValue(battery.Status)}";
            if (battery.EstimatedChargePercent.HasValue)
            {
                details += $" • Current charge: {battery.EstimatedChargePercent.Value}%";
            }

            if (battery.CycleCount.HasValue)
            {
                details += $" • Cycle count: {battery.CycleCount.Value:N0}";
            }

            if (!string.IsNullOrWhiteSpace(battery.CapacitySource))
            {
                details += $" • Capacity source: {battery.CapacitySource}";
            }

            stack.Children.Add(new TextBlock
            {
                Text = details,
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(GetBatteryDeviceBadgeText(battery.State));
            // The badge must be moved to column 1 explicitly; otherwise it would overlap the text
            // stack in column 0.
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Same layout as the battery card, with a metadata line of error code, class, manufacturer
        /// and status. Devices in Attention get the alternate card background so they stand out.
        /// </summary>
        private Border CreateDeviceProblemCard(DeviceProblemItem device)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = device.Name,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = device.Summary,
                FontSize = 12,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });

            // Blank class, manufacturer or status fields read "Not reported" instead of leaving
            // gaps between the separators.
            var metadata = $"Code {device.ConfigManagerErrorCode} • Class: {GetDisplayValue(device.DeviceClass)} • Manufacturer: {GetDisplayValue(device.Manufacturer)} • Windows status: {GetDisplayValue(device.Status)}";
            stack.Children.Add(new TextBlock
            {
                Text = metadata,
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(GetBatteryDeviceBadgeText(device.State));
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush(device.State == BatteryDeviceHealthState.Attention ? "RfCardAlt" : "RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Source cards show only readability. The badge reads READABLE or UNAVAILABLE from
        /// IsAvailable.
        /// </summary>
        private Border CreateBatteryDeviceSourceCard(BatteryDeviceSourceStatus source)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = source.SourceName,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = source.StatusText,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(source.IsAvailable ? "READABLE" : "UNAVAILABLE");
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Shared card for empty-state, placeholder and informational messages used throughout the
        /// page. The title does not wrap, but the detail does.
        /// </summary>
        private Border CreateValidationMessageCard(string title, string detail, string badgeText)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText")
            });
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            // The invariant culture keeps badge casing independent of the user's locale, for
            // example for the Turkish dotted and dotless i.
            var badge = CreateBadge(badgeText.ToUpperInvariant());
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Blank or whitespace-only values become "Not reported", and all others are trimmed.
        /// Example: "  ACPI  " becomes "ACPI".
        /// </summary>
        private static string GetDisplayValue(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Not reported" : value.Trim();
        }

        /// <summary>
        /// Shows one of three states: Baseline when no earlier snapshot exists, Quiet when a
        /// comparison produced no actions, or Candidate/Recovery when actions exist. The counts,
        /// publishing status and candidate cards are filled in every case.
        /// </summary>
        private void RenderProactiveAlertIntegration(
            SystemHealthProactiveAlertEvaluation evaluation,
            SystemHealthMonitoringPublishResult publishResult)
        {
            ProactiveAlertCreateCountText.Text = evaluation.CreateCount.ToString();
            ProactiveAlertResolveCountText.Text = evaluation.ResolveCount.ToString();
            ProactiveAlertPublishingText.Text = publishResult.StatusText;
            // The publish summary is appended only when it is not blank, separated by a single
            // space.
            ProactiveAlertSummaryText.Text = string.IsNullOrWhiteSpace(publishResult.Summary)
                ? evaluation.Summary
                : evaluation.Summary + " " + publishResult.Summary;

            // Without an earlier snapshot no transition can be detected, so this branch takes
            // precedence over the action checks below.
            if (!evaluation.HasPreviousSnapshot)
            {
                ProactiveAlertStateText.Text = "Baseline";
                ProactiveAlertBadgeText.Text = "BASELINE";
                ProactiveAlertPreviousSnapshotText.Text = "None yet";
                ProactiveAlertRangeText.Text =
                    $"Current assessment {evaluation.CurrentAssessmentAt.ToLocalTime():g} • no earlier legitimate saved snapshot was available.";
            }
            else if (!evaluation.HasActions)
            {
                ProactiveAlertStateText.Text = "No new alert action";
                ProactiveAlertBadgeText.Text = "QUIET";
                // "Available" covers a previous snapshot that exists but has no timestamp. The
                // range text below makes the same distinction.
                ProactiveAlertPreviousSnapshotText.Text =
                    evaluation.PreviousSnapshotAt?.ToLocalTime().ToString("g") ?? "Available";
                ProactiveAlertRangeText.Text = evaluation.PreviousSnapshotAt.HasValue
                    ? $"Compared {evaluation.PreviousSnapshotAt.Value.ToLocalTime():g} → {evaluation.CurrentAssessmentAt.ToLocalTime():g}"
                    : $"Compared with the previous saved snapshot → {evaluation.CurrentAssessmentAt.ToLocalTime():g}";
            }
            else
            {
                // Creation takes precedence: with 1 create and 2 resolves the state still reads
                // Candidate, and Recovery appears only when nothing is being created.
                ProactiveAlertStateText.Text = evaluation.CreateCount > 0
                    ? "Candidate detected"
                    : "Recovery detected";
                ProactiveAlertBadgeText.Text = evaluation.CreateCount > 0
                    ? "CANDIDATE"
                    : "RECOVERY";
                ProactiveAlertPreviousSnapshotText.Text =
                    evaluation.PreviousSnapshotAt?.ToLocalTime().ToString("g") ?? "Available";
                ProactiveAlertRangeText.Text = evaluation.PreviousSnapshotAt.HasValue
                    ? $"Compared {evaluation.PreviousSnapshotAt.Value.ToLocalTime():g} → {evaluation.CurrentAssessmentAt.ToLocalTime():g}"
                    : $"Compared with the previous saved snapshot → {evaluation.CurrentAssessmentAt.ToLocalTime():g}";
            }

            ProactiveAlertCandidatesPanel.Children.Clear();
            // With no candidates, one message card explains why. The detail depends on whether a
            // previous snapshot exists and, if so, on whether publishing is available.
            if (evaluation.Candidates.Count == 0)
            {
                var title = evaluation.HasPreviousSnapshot
                    ? "No proactive alert action"
                    : "Baseline established";
                var detail = evaluation.HasPreviousSnapshot
                    ? publishResult.PublishingAvailable
                        ? "No health category newly entered or left Attention. Existing unchanged Attention conditions remain quiet; Monitoring is connected and no alert-history action was needed."
                        : "No health category newly entered or left Attention. Existing unchanged Attention conditions remain quiet. "
                          + $"Publishing status: {publishResult.StatusText}."
                    : "GalnoNor needs an earlier legitimate saved System Health snapshot before it can identify a new Attention transition.";

                ProactiveAlertCandidatesPanel.Children.Add(CreateValidationMessageCard(
                    title,
                    detail,
                    evaluation.HasPreviousSnapshot ? "NO ACTION" : "BASELINE"));
                return;
            }

            // One card for each candidate, in the order the evaluation returned them.
            foreach (var candidate in evaluation.Candidates)
            {
                ProactiveAlertCandidatesPanel.Children.Add(CreateProactiveAlertCandidateCard(candidate));
            }
        }


        /// <summary>
        /// Placeholder layout used when the history stage threw. Every field of the section is
        /// overwritten, so no value from an earlier successful run is left next to the error.
        /// </summary>
        private void RenderProactiveAlertIntegrationUnavailable(string errorMessage)
        {
            ProactiveAlertStateText.Text = "Unavailable";
            ProactiveAlertBadgeText.Text = "UNAVAILABLE";
            ProactiveAlertSummaryText.Text = "Current System Health can still complete, but proactive Monitoring could not compare the assessment because normalized Health History was unavailable.";
            // The exception message is appended only when it is not blank.
            ProactiveAlertRangeText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "Proactive comparison unavailable."
                : "Proactive comparison unavailable: " + errorMessage;
            ProactiveAlertPreviousSnapshotText.Text = "Unavailable";
            ProactiveAlertCreateCountText.Text = "—";
            ProactiveAlertResolveCountText.Text = "—";
            ProactiveAlertPublishingText.Text = "Unavailable";
            ProactiveAlertCandidatesPanel.Children.Clear();
            ProactiveAlertCandidatesPanel.Children.Add(CreateValidationMessageCard(
                "Proactive Monitoring unavailable",
                "No new System Health alert was created. Current System Health remains independent from Monitoring publication.",
                "UNAVAILABLE"));
        }

        /// <summary>
        /// Turns a candidate into a message card. The Resolve action shows RESOLVE, and every other
        /// action shows CREATE. Severities other than Critical and Warning read as Info.
        /// </summary>
        private Border CreateProactiveAlertCandidateCard(SystemHealthProactiveAlertCandidate candidate)
        {
            var badge = candidate.Action == SystemHealthProactiveAlertAction.Resolve
                ? "RESOLVE"
                : "CREATE";
            var severityText = candidate.Severity switch
            {
                SystemHealthProactiveAlertSeverity.Critical => "Critical",
                SystemHealthProactiveAlertSeverity.Warning => "Warning",
                _ => "Info"
            };

            // The detail text ends with the previous and current states (as badge words), the
            // alert key and the severity.
            var detail = candidate.Message
                + $" Transition: {GetBadgeText(candidate.PreviousState)} → {GetBadgeText(candidate.CurrentState)}."
                + $" Future Monitoring key: {candidate.AlertKey}."
                + $" Candidate severity: {severityText}."
                + " The candidate is routed through the existing Monitoring Center pipeline when Monitoring access and preferences allow it.";

            return CreateValidationMessageCard(candidate.Title, detail, badge);
        }

        /// <summary>
        /// Fills the history section from the trend summary and comparison. It then rebuilds the
        /// metric cards, the 24-snapshot charts and the 6-snapshot timeline. snapshotRecorded and
        /// storageReady only set the two status labels.
        /// </summary>
        private void RenderHealthHistory(
            SystemHealthHistorySummary summary,
            SystemHealthHistoryComparison comparison,
            IReadOnlyList<SystemHealthHistorySnapshot> recentHistory,
            IReadOnlyList<SystemHealthHistorySnapshot> chartHistory,
            bool snapshotRecorded,
            bool storageReady)
        {
            HealthTrendStateText.Text = summary.OverallDirectionText;
            HealthTrendBadgeText.Text = GetHealthTrendBadgeText(summary.OverallDirection);
            HealthTrendSummaryText.Text = summary.OverallSummary;
            HealthTrendWindowText.Text = $"{summary.WindowDays}-day trend window • Generated {summary.GeneratedAt.ToLocalTime():g}";

            HealthHistorySnapshotCountText.Text = summary.SnapshotCount.ToString();
            HealthHistorySpanText.Text = FormatHistorySpan(summary.HistorySpan, summary.SnapshotCount);
            // False from RecordSnapshot is shown as "No duplicate", not as a failure.
            HealthHistorySaveStateText.Text = snapshotRecorded ? "Saved" : "No duplicate";
            HealthHistoryStorageStateText.Text = storageReady
                ? "Ready • local history file is present"
                : "Unavailable • local history file was not found";

            RenderLatestComparison(comparison);

            HealthTrendMetricsPanel.Children.Clear();
            foreach (var metric in summary.Metrics)
            {
                HealthTrendMetricsPanel.Children.Add(CreateHealthTrendMetricCard(metric));
            }

            RenderHealthTrendCharts(chartHistory, summary);
            RenderHealthTimeline(recentHistory);
        }

        /// <summary>
        /// Resets every part of the history section, including the comparison, metric cards, all
        /// four chart hosts and the timeline, so that nothing drawn by an earlier successful run
        /// remains next to the error.
        /// </summary>
        private void RenderHealthHistoryUnavailable(string errorMessage)
        {
            HealthTrendStateText.Text = "Unavailable";
            HealthTrendBadgeText.Text = "UNAVAILABLE";
            HealthTrendSummaryText.Text = "Current System Health completed, but GalnoNor could not update or read its local Health History file.";
            HealthTrendWindowText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "Local history error"
                : "Local history error: " + errorMessage;

            HealthHistorySnapshotCountText.Text = "—";
            HealthHistorySpanText.Text = "—";
            HealthHistorySaveStateText.Text = "Not saved";
            HealthHistoryStorageStateText.Text = "Unavailable";

            HealthComparisonStateText.Text = "Unavailable";
            HealthComparisonBadgeText.Text = "UNAVAILABLE";
            HealthComparisonSummaryText.Text = "Latest-snapshot comparison is unavailable because local Health History could not be read.";
            HealthComparisonRangeText.Text = "Comparison unavailable.";
            HealthComparisonChangesPanel.Children.Clear();
            HealthComparisonChangesPanel.Children.Add(CreateValidationMessageCard(
                "Comparison unavailable",
                "The current health assessment remains valid even when historical comparison data cannot be read.",
                "UNKNOWN"));

            HealthTrendMetricsPanel.Children.Clear();
            HealthTrendMetricsPanel.Children.Add(CreateValidationMessageCard(
                "Health History unavailable",
                "The current health assessment remains valid. Trend history is a separate GalnoNor local-data feature and does not affect current System Health.",
                "UNKNOWN"));
            // Every chart host is cleared before its placeholder is added, because chart cards
            // from a previous run may still be there.
            SystemDriveTrendChartHost.Children.Clear();
            CpuTrendChartHost.Children.Clear();
            MemoryTrendChartHost.Children.Clear();
            OverallHealthTrendChartHost.Children.Clear();
            SystemDriveTrendChartHost.Children.Add(CreateValidationMessageCard(
                "System Drive chart unavailable",
                "Saved System Health history could not be loaded.",
                "UNKNOWN"));
            CpuTrendChartHost.Children.Add(CreateValidationMessageCard(
                "CPU chart unavailable",
                "Saved System Health history could not be loaded.",
                "UNKNOWN"));
            MemoryTrendChartHost.Children.Add(CreateValidationMessageCard(
                "Memory chart unavailable",
                "Saved System Health history could not be loaded.",
                "UNKNOWN"));
            OverallHealthTrendChartHost.Children.Add(CreateValidationMessageCard(
                "Health-state chart unavailable",
                "Saved System Health history could not be loaded.",
                "UNKNOWN"));
            HealthHistoryTimelinePanel.Children.Clear();
            HealthHistoryTimelinePanel.Children.Add(CreateValidationMessageCard(
                "Timeline unavailable",
                "Recent saved System Health snapshots could not be loaded.",
                "UNKNOWN"));
        }

        /// <summary>
        /// The range text has three cases: both timestamps when a comparison exists, only the
        /// current one when there is a single saved snapshot, and otherwise a "none available"
        /// line.
        /// </summary>
        private void RenderLatestComparison(SystemHealthHistoryComparison comparison)
        {
            HealthComparisonStateText.Text = comparison.DirectionText;
            // Without a comparison the badge shows NEED 2 SNAPSHOTS, whatever the direction value.
            HealthComparisonBadgeText.Text = comparison.HasComparison
                ? GetHealthTrendBadgeText(comparison.Direction)
                : "NEED 2 SNAPSHOTS";
            HealthComparisonSummaryText.Text = comparison.Summary;

            if (comparison.HasComparison &&
                comparison.PreviousSnapshotAt.HasValue &&
                comparison.CurrentSnapshotAt.HasValue)
            {
                HealthComparisonRangeText.Text =
                    $"Previous {comparison.PreviousSnapshotAt.Value.ToLocalTime():g} • Current {comparison.CurrentSnapshotAt.Value.ToLocalTime():g}";
            }
            else if (comparison.CurrentSnapshotAt.HasValue)
            {
                HealthComparisonRangeText.Text =
                    $"Current saved snapshot: {comparison.CurrentSnapshotAt.Value.ToLocalTime():g} • Previous snapshot not available yet.";
            }
            else
            {
                HealthComparisonRangeText.Text = "No saved snapshot is available for comparison.";
            }

            HealthComparisonChangesPanel.Children.Clear();
            // Without a comparison, the changes panel shows one waiting card and stops.
            if (!comparison.HasComparison)
            {
                HealthComparisonChangesPanel.Children.Add(CreateValidationMessageCard(
                    "Waiting for another saved snapshot",
                    "GalnoNor will populate What Changed after a second normalized System Health snapshot is saved.",
                    "NEED 2 SNAPSHOTS"));
                return;
            }

            // A comparison with zero changes is shown as STABLE instead of as an empty panel.
            if (comparison.Changes.Count == 0)
            {
                HealthComparisonChangesPanel.Children.Add(CreateValidationMessageCard(
                    "No meaningful change detected",
                    "The newest two saved snapshots did not cross a health-state or comparison threshold.",
                    "STABLE"));
                return;
            }

            foreach (var change in comparison.Changes)
            {
                HealthComparisonChangesPanel.Children.Add(CreateHistoryChangeCard(change));
            }
        }

        /// <summary>
        /// Change card: title, summary and a badge for the change's trend direction.
        /// </summary>
        private Border CreateHistoryChangeCard(SystemHealthHistoryChangeItem change)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = change.Title,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = change.Summary,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(GetHealthTrendBadgeText(change.Direction));
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Draws four bar charts from the history window. Each chart's badge direction is looked up
        /// by metric Id, ignoring case, in the trend summary; a missing metric falls back to
        /// InsufficientHistory.
        /// </summary>
        private void RenderHealthTrendCharts(
            IReadOnlyList<SystemHealthHistorySnapshot> history,
            SystemHealthHistorySummary summary)
        {
            SystemDriveTrendChartHost.Children.Clear();
            CpuTrendChartHost.Children.Clear();
            MemoryTrendChartHost.Children.Clear();
            OverallHealthTrendChartHost.Children.Clear();

            var systemDriveSummary = summary.Metrics.FirstOrDefault(item => item.Id.Equals("system-drive-free", StringComparison.OrdinalIgnoreCase));
            var cpuSummary = summary.Metrics.FirstOrDefault(item => item.Id.Equals("cpu-pressure", StringComparison.OrdinalIgnoreCase));
            var memorySummary = summary.Metrics.FirstOrDefault(item => item.Id.Equals("memory-pressure", StringComparison.OrdinalIgnoreCase));
            var overallSummaryTrend = summary.Metrics.FirstOrDefault(item => item.Id.Equals("overall-health", StringComparison.OrdinalIgnoreCase));

            // Percentages are clamped to 0–100 before charting, so a stored value of 104.2 is
            // drawn and labelled as 100.
            var systemDriveValues = history.Select(item => Math.Clamp(item.SystemDriveFreePercent, 0, 100)).ToArray();
            var cpuValues = history.Select(item => Math.Clamp(item.CpuAveragePercent, 0, 100)).ToArray();
            var memoryValues = history.Select(item => Math.Clamp(item.MemoryAveragePercent, 0, 100)).ToArray();
            // Health states are mapped to 0–3 to share the bar scale (see
            // GetSystemHealthChartSeverity).
            var overallStateValues = history.Select(item => (double)GetSystemHealthChartSeverity(item.OverallState)).ToArray();

            // The label uses the last element of the array as the latest value, formatted with one
            // decimal. An empty history shows "No saved data".
            SystemDriveTrendChartHost.Children.Add(CreateHealthTrendChartCard(
                "System Drive Free Space",
                systemDriveValues,
                0,
                100,
                systemDriveValues.Length == 0 ? "No saved data" : $"{systemDriveValues[^1]:N1}% free",
                "0–100% free",
                systemDriveSummary?.Direction ?? SystemHealthTrendDirection.InsufficientHistory));

            CpuTrendChartHost.Children.Add(CreateHealthTrendChartCard(
                "CPU Average",
                cpuValues,
                0,
                100,
                cpuValues.Length == 0 ? "No saved data" : $"{cpuValues[^1]:N1}% average",
                "0–100% utilization",
                cpuSummary?.Direction ?? SystemHealthTrendDirection.InsufficientHistory));

            MemoryTrendChartHost.Children.Add(CreateHealthTrendChartCard(
                "Memory Average",
                memoryValues,
                0,
                100,
                memoryValues.Length == 0 ? "No saved data" : $"{memoryValues[^1]:N1}% average",
                "0–100% utilization",
                memorySummary?.Direction ?? SystemHealthTrendDirection.InsufficientHistory));

            // The state chart uses the range 0–3, and its latest label is the enum name of the
            // last snapshot's state.
            OverallHealthTrendChartHost.Children.Add(CreateHealthTrendChartCard(
                "Overall Health State",
                overallStateValues,
                0,
                3,
                history.Count == 0 ? "No saved data" : history[^1].OverallState.ToString(),
                "Healthy 0 • Observe 1 • Unknown/Collecting 2 • Attention 3",
                overallSummaryTrend?.Direction ?? SystemHealthTrendDirection.InsufficientHistory));
        }

        /// <summary>
        /// Draws a simple bar chart as a grid with one star-sized column per value. The header
        /// holds the title, the latest value and the trend badge, and two caption lines sit below
        /// the chart.
        /// </summary>
        private Border CreateHealthTrendChartCard(
            string title,
            IReadOnlyList<double> values,
            double minimumValue,
            double maximumValue,
            string latestValueText,
            string scaleText,
            SystemHealthTrendDirection direction)
        {
            var root = new StackPanel { Spacing = 8 };

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel { Spacing = 2 };
            titleStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = latestValueText,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            header.Children.Add(titleStack);
            var badge = CreateBadge(GetHealthTrendBadgeText(direction));
            Grid.SetColumn(badge, 1);
            header.Children.Add(badge);
            root.Children.Add(header);

            var chart = new Grid
            {
                Height = 86,
                ColumnSpacing = 3
            };

            // Only the last 24 values are drawn, so a longer list keeps its newest values.
            var displayValues = values.Count > 24
                ? values.Skip(values.Count - 24).ToArray()
                : values.ToArray();

            if (displayValues.Length == 0)
            {
                chart.Children.Add(new TextBlock
                {
                    Text = "No saved snapshots",
                    FontSize = 12,
                    Foreground = GetResourceBrush("RfMuted"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            else
            {
                for (var index = 0; index < displayValues.Length; index++)
                {
                    chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var value = displayValues[index];
                    // The range is kept positive so that a minimum equal to the maximum cannot
                    // cause a division by zero.
                    var range = Math.Max(0.0001, maximumValue - minimumValue);
                    var normalized = Math.Clamp((value - minimumValue) / range, 0, 1);
                    // Bars run from 8 to 78 pixels inside the 86-pixel chart, so even a zero value
                    // shows a visible stub. Example: 50 on a 0–100 scale gives 0.5, which gives
                    // 43; state 2 on a 0–3 scale gives about 0.667, which gives about 54.7.
                    var barHeight = 8 + (normalized * 70);

                    // The last bar is fully opaque and earlier bars are at 0.55, so the latest
                    // value stands out.
                    var bar = new Border
                    {
                        Height = barHeight,
                        MinWidth = 4,
                        MaxWidth = 18,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Background = GetResourceBrush("RfBlue"),
                        CornerRadius = new CornerRadius(3),
                        Opacity = index == displayValues.Length - 1 ? 1.0 : 0.55
                    };

                    Grid.SetColumn(bar, index);
                    chart.Children.Add(bar);
                }
            }

            root.Children.Add(chart);
            // The caption's wording is chosen from values.Count, the length of the list passed in:
            // 0 and 1 get their own sentences, and any larger number is inserted into the text.
            var windowText = values.Count switch
            {
                0 => "No saved snapshots in the chart window.",
                1 => "1 saved snapshot • visualization has started; another saved snapshot is needed to show movement.",
                _ => $"{values.Count} saved snapshots shown • oldest to newest from left to right."
            };

            root.Children.Add(new TextBlock
            {
                Text = windowText,
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(new TextBlock
            {
                Text = scaleText,
                FontSize = 9,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = root
            };
        }

        /// <summary>
        /// Matches the scale caption of the state chart: Healthy 0, Observe 1, CollectingData and
        /// Unknown 2, Attention 3. Any other state is also drawn at 2.
        /// </summary>
        private static int GetSystemHealthChartSeverity(SystemHealthState state)
        {
            return state switch
            {
                SystemHealthState.Healthy => 0,
                SystemHealthState.Observe => 1,
                SystemHealthState.CollectingData => 2,
                SystemHealthState.Unknown => 2,
                SystemHealthState.Attention => 3,
                _ => 2
            };
        }

        /// <summary>
        /// The timeline always shows the newest snapshot first, sorted by CapturedAt, whatever
        /// order the history list has.
        /// </summary>
        private void RenderHealthTimeline(IReadOnlyList<SystemHealthHistorySnapshot> recentHistory)
        {
            HealthHistoryTimelinePanel.Children.Clear();

            if (recentHistory.Count == 0)
            {
                HealthHistoryTimelinePanel.Children.Add(CreateValidationMessageCard(
                    "No saved snapshots",
                    "A successful System Health assessment will create the first normalized local history snapshot.",
                    "EMPTY"));
                return;
            }

            foreach (var snapshot in recentHistory.OrderByDescending(item => item.CapturedAt))
            {
                HealthHistoryTimelinePanel.Children.Add(CreateHealthTimelineCard(snapshot));
            }
        }

        /// <summary>
        /// Timeline card: capture time, state counts and the stored metric levels, with a badge for
        /// the overall state.
        /// </summary>
        private Border CreateHealthTimelineCard(SystemHealthHistorySnapshot snapshot)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = snapshot.CapturedAt.ToLocalTime().ToString("g"),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText")
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"Overall {snapshot.OverallState} • Attention {snapshot.AttentionCount} • Observe {snapshot.ObserveCount} • Unknown {snapshot.UnknownCount}",
                FontSize = 12,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"System drive {snapshot.SystemDriveFreePercent:N1}% free • CPU {snapshot.CpuPressureLevel} • Memory {snapshot.MemoryPressureLevel} • Reliability {snapshot.WindowsReliabilityState} • Battery/Device {snapshot.BatteryAndDeviceState}",
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(GetSystemHealthHistoryBadgeText(snapshot.OverallState));
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Shorter than GetBadgeText: CollectingData reads COLLECTING here, and every unlisted
        /// state reads UNKNOWN.
        /// </summary>
        private static string GetSystemHealthHistoryBadgeText(SystemHealthState state)
        {
            return state switch
            {
                SystemHealthState.Healthy => "HEALTHY",
                SystemHealthState.Observe => "OBSERVE",
                SystemHealthState.Attention => "ATTENTION",
                SystemHealthState.CollectingData => "COLLECTING",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// Metric trend card: title, summary and a direction badge.
        /// </summary>
        private Border CreateHealthTrendMetricCard(SystemHealthMetricTrend metric)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = metric.Title,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = metric.Summary,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var badge = CreateBadge(GetHealthTrendBadgeText(metric.Direction));
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Examples: 1 snapshot gives "Just started"; 36 hours gives "1.5 days"; 3 hours gives "3.0
        /// hours"; 45 minutes gives "45 min". A negative span fails both checks and is clamped to
        /// "0 min".
        /// </summary>
        private static string FormatHistorySpan(TimeSpan span, int snapshotCount)
        {
            if (snapshotCount <= 1)
            {
                return "Just started";
            }

            if (span.TotalDays >= 1)
            {
                return $"{span.TotalDays:N1} days";
            }

            if (span.TotalHours >= 1)
            {
                return $"{span.TotalHours:N1} hours";
            }

            return $"{Math.Max(0, span.TotalMinutes):N0} min";
        }

        /// <summary>
        /// Any direction not listed, including InsufficientHistory, shows as INSUFFICIENT HISTORY.
        /// </summary>
        private static string GetHealthTrendBadgeText(SystemHealthTrendDirection direction)
        {
            return direction switch
            {
                SystemHealthTrendDirection.Improving => "IMPROVING",
                SystemHealthTrendDirection.Stable => "STABLE",
                SystemHealthTrendDirection.Worsening => "WORSENING",
                SystemHealthTrendDirection.Mixed => "MIXED",
                _ => "INSUFFICIENT HISTORY"
            };
        }

        /// <summary>
        /// Category card. The detail line and the evidence line are added only when they have text,
        /// and categories in Attention get the alternate background.
        /// </summary>
        private Border CreateHealthCategoryCard(SystemHealthCategoryResult category)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { Spacing = 5 };
            textStack.Children.Add(new TextBlock
            {
                Text = category.Title,
                FontSize = 17,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            textStack.Children.Add(new TextBlock
            {
                Text = category.Summary,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });

            if (!string.IsNullOrWhiteSpace(category.Detail))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = category.Detail,
                    FontSize = 12,
                    Foreground = GetResourceBrush("RfMuted"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            var evidenceText = BuildEvidenceText(category);
            if (!string.IsNullOrWhiteSpace(evidenceText))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = evidenceText,
                    FontSize = 10,
                    Foreground = GetResourceBrush("RfMuted"),
                    Opacity = 0.82,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            content.Children.Add(textStack);

            // The badge shows the category's own StatusText in upper case, not a mapped state
            // word.
            var badge = CreateBadge(category.StatusText.ToUpperInvariant());
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush(category.State == SystemHealthState.Attention ? "RfCardAlt" : "RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Reliability source card: log name, purpose and status, with a badge saying whether the
        /// log was readable.
        /// </summary>
        private Border CreateReliabilitySourceCard(WindowsReliabilitySourceStatus source)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = source.LogName,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = source.Purpose,
                FontSize = 11,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = source.StatusText,
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);

            var badge = CreateBadge(source.IsAvailable ? "READABLE" : "UNAVAILABLE");
            Grid.SetColumn(badge, 1);
            content.Children.Add(badge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Event card. The badge shows the severity for events that count toward health and CONTEXT
        /// for the others. The background follows Critical severity even for context events.
        /// </summary>
        private Border CreateReliabilityEventCard(WindowsReliabilityEvent reliabilityEvent)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock
            {
                Text = reliabilityEvent.TypeText,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText")
            });
            stack.Children.Add(new TextBlock
            {
                Text = reliabilityEvent.Summary,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfText"),
                TextWrapping = TextWrapping.Wrap
            });

            if (!string.IsNullOrWhiteSpace(reliabilityEvent.Detail))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = reliabilityEvent.Detail,
                    FontSize = 11,
                    Foreground = GetResourceBrush("RfMuted"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // The metadata line adds the subject only when it is not blank.
            var metadata = $"{reliabilityEvent.OccurredAt.ToLocalTime():g} • {reliabilityEvent.LogName} • {reliabilityEvent.Provider} • Event {reliabilityEvent.EventId}";
            if (!string.IsNullOrWhiteSpace(reliabilityEvent.Subject))
            {
                metadata += " • " + reliabilityEvent.Subject;
            }

            stack.Children.Add(new TextBlock
            {
                Text = metadata,
                FontSize = 10,
                Foreground = GetResourceBrush("RfMuted"),
                Opacity = 0.82,
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(stack);
            var scopeBadge = CreateBadge(
                reliabilityEvent.CountsTowardCurrentHealth
                    ? GetReliabilitySeverityText(reliabilityEvent.Severity)
                    : "CONTEXT");
            Grid.SetColumn(scopeBadge, 1);
            content.Children.Add(scopeBadge);

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush(reliabilityEvent.Severity == WindowsReliabilitySeverity.Critical ? "RfCardAlt" : "RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// The empty-list message tells no matching events apart from sources that could not be
        /// fully read, using HasRequiredSources.
        /// </summary>
        private Border CreateEmptyReliabilityEventsCard(WindowsReliabilityResult reliability)
        {
            var message = reliability.HasRequiredSources
                ? $"No matching normalized reliability events were returned in the {reliability.LookbackDays}-day lookback window."
                : "No event list is shown because required Windows reliability sources were not fully readable.";

            return new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = GetResourceBrush("RfCard"),
                BorderBrush = GetResourceBrush("RfBorder"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = message,
                    FontSize = 12,
                    Foreground = GetResourceBrush("RfMuted"),
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        /// <summary>
        /// Outlined pill badge. The top alignment and left margin keep it beside the first text
        /// line in the two-column card layout.
        /// </summary>
        private Border CreateBadge(string text)
        {
            var badge = new Border
            {
                Padding = new Thickness(10, 5, 10, 5),
                CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(14, 0, 0, 0),
                BorderBrush = GetResourceBrush("RfBlue"),
                BorderThickness = new Thickness(1)
            };
            badge.Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfBlue")
            };
            return badge;
        }

        /// <summary>
        /// Joins the optional evidence parts with " • ", adding the separator only once text
        /// exists. Example: no source, 12 samples and a timestamp give "Samples: 12 • Updated:
        /// &lt;time&gt;". With no parts it returns an empty string and the card omits the line.
        /// </summary>
        private static string BuildEvidenceText(SystemHealthCategoryResult category)
        {
            var text = string.IsNullOrWhiteSpace(category.EvidenceSource)
                ? string.Empty
                : "Evidence: " + category.EvidenceSource;

            if (category.SampleCount.HasValue)
            {
                text += string.IsNullOrWhiteSpace(text)
                    ? $"Samples: {category.SampleCount.Value}"
                    : $" • Samples: {category.SampleCount.Value}";
            }

            if (category.EvidenceAt.HasValue)
            {
                text += string.IsNullOrWhiteSpace(text)
                    ? $"Updated: {category.EvidenceAt.Value.ToLocalTime():g}"
                    : $" • Updated: {category.EvidenceAt.Value.ToLocalTime():g}";
            }

            return text;
        }

        /// <summary>
        /// Looks the key up in the page's Resources. A missing key, or a value that is not a Brush,
        /// falls back to the application's TextFillColorPrimaryBrush, so a wrong key draws in that
        /// color instead of failing.
        /// </summary>
        private Brush GetResourceBrush(string key)
        {
            if (Resources.TryGetValue(key, out var value) && value is Brush brush)
            {
                return brush;
            }

            return (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        }

        /// <summary>
        /// Any state not listed shows as UNKNOWN.
        /// </summary>
        private static string GetBatteryDeviceBadgeText(BatteryDeviceHealthState state)
        {
            return state switch
            {
                BatteryDeviceHealthState.Healthy => "HEALTHY",
                BatteryDeviceHealthState.Observe => "OBSERVE",
                BatteryDeviceHealthState.Attention => "ATTENTION",
                BatteryDeviceHealthState.NotApplicable => "NOT APPLICABLE",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// Used for the overall badge and for candidate transitions; CollectingData reads
        /// COLLECTING DATA here.
        /// </summary>
        private static string GetBadgeText(SystemHealthState state)
        {
            return state switch
            {
                SystemHealthState.Healthy => "HEALTHY",
                SystemHealthState.Observe => "OBSERVE",
                SystemHealthState.Attention => "ATTENTION",
                SystemHealthState.CollectingData => "COLLECTING DATA",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// Any reliability state not listed shows as UNKNOWN.
        /// </summary>
        private static string GetReliabilityBadgeText(WindowsReliabilityState state)
        {
            return state switch
            {
                WindowsReliabilityState.Healthy => "HEALTHY",
                WindowsReliabilityState.Observe => "OBSERVE",
                WindowsReliabilityState.Attention => "ATTENTION",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// Any severity other than Critical or Warning shows as INFO.
        /// </summary>
        private static string GetReliabilitySeverityText(WindowsReliabilitySeverity severity)
        {
            return severity switch
            {
                WindowsReliabilitySeverity.Critical => "CRITICAL",
                WindowsReliabilitySeverity.Warning => "WARNING",
                _ => "INFO"
            };
        }

        /// <summary>
        /// Attention maps to Warning, not Error; the Error severity is used only when the analysis
        /// itself throws. Every state other than Healthy and Attention maps to Informational.
        /// </summary>
        private static InfoBarSeverity GetInfoBarSeverity(SystemHealthState state)
        {
            return state switch
            {
                SystemHealthState.Healthy => InfoBarSeverity.Success,
                SystemHealthState.Attention => InfoBarSeverity.Warning,
                SystemHealthState.Observe => InfoBarSeverity.Informational,
                SystemHealthState.CollectingData => InfoBarSeverity.Informational,
                _ => InfoBarSeverity.Informational
            };
        }
    }
}
