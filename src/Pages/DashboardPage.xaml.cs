/*
 * Fills the dashboard's summary cards and recommendations panel from several services. The cards
 * cover system health, storage, cleanup, startup, driver/update, baseline, verified optimizations,
 * health trend and monitoring. On load it first paints from data already at hand: the last stored
 * scan result and the saved performance baseline. It then runs the monitoring, shared assessment
 * and verification history refreshes together and rebuilds the command-center snapshot once all
 * three finish. RefreshCommandCenterSnapshotFromSharedState is the hub: it combines the
 * coordinator's current assessment with the action-center provider's cached result and re-renders
 * most cards from them. Several renderers write the same text blocks, so the order of calls
 * decides which text stays visible. Navigation handlers prefer MainWindow.Current and fall back to
 * the page's own Frame.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Services;
using GalnoNor.Optimizer.Models;

using System;
using System.Linq;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class DashboardPage : Page
    {
        /// <summary>
        /// Read for the lifetime reclaimed-bytes total, both in the no-scan fallback on load and in
        /// the shared cleanup card.
        /// </summary>
        private readonly CleanupService _cleanupService = new();
        private readonly ScheduledScanService _scheduledScanService = new();
        private readonly PerformanceBaselineService _performanceBaselineService = new();
        private readonly SystemHealthHistoryService _systemHealthHistoryService = new();
        private readonly VerifiedOptimizationHistoryService _verifiedOptimizationHistoryService = new();
        private readonly DashboardCommandCenterService _commandCenterService = new();
        /// <summary>
        /// Shared instance whose CurrentResult feeds both the snapshot builder and the driver
        /// recommendation count, so refreshing it changes what the next snapshot rebuild shows.
        /// </summary>
        private readonly UnifiedActionCenterProviderService _actionCenterProvider = UnifiedActionCenterProviderService.Instance;
        /// <summary>
        /// Set once EnsureSharedAssessmentAsync starts and never cleared, so this page instance
        /// collects or joins an assessment at most once even if Loaded fires again.
        /// </summary>
        private bool _assessmentRefreshStarted;

        /// <summary>
        /// Replaced on every snapshot rebuild; public so callers outside the page can read the last
        /// snapshot. It starts as an empty default until the first rebuild.
        /// </summary>
        public DashboardCommandCenterSnapshot CurrentCommandCenterSnapshot { get; private set; } = new();

        public DashboardPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Paints cheap, local data first so the page is not blank while the three asynchronous
        /// refreshes run.
        /// </summary>
        private async void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshExperiencePresentation();
            RefreshPerformanceBaselineSummary();

            // A stored scan result fills the health, storage, cleanup and startup cards as a first
            // pass; the shared assessment cards overwrite these texts later whenever an assessment
            // exists.
            if (ScanState.LatestResult is not null)
            {
                RenderScanResult(ScanState.LatestResult);
                DashboardScanStatusText.Text = $"Last scan: {ScanState.LatestResult.ScannedAt:g}";
            }
            else
            {
                DashboardScanStatusText.Text = "No scan result yet. Open Scan to run a fresh investigation.";
                // Without a scan, the cleanup detail shows only the lifetime reclaimed total until
                // the shared cleanup card replaces it.
                CleanupDetailText.Text = $"{SmartScanService.FormatBytes(_cleanupService.GetTotalReclaimedBytes())} reclaimed by GalnoNor so far.";
            }

            // First rebuild uses whatever assessment and action-center result are already cached,
            // so the command center shows something before any refresh completes.
            RefreshCommandCenterSnapshotFromSharedState();

            // All three tasks are started before anything is awaited, so they overlap; WhenAll
            // then waits for the slowest.
            var monitoringTask = RefreshMonitoringSummaryAsync();
            var sharedAssessmentTask = EnsureSharedAssessmentAsync();
            var verificationHistoryTask = RefreshVerifiedOptimizationSummaryAsync();
            await System.Threading.Tasks.Task.WhenAll(monitoringTask, sharedAssessmentTask, verificationHistoryTask);
            // Second rebuild after all refreshes finish picks up the new action-center result.
            // When an assessment is available, it also overwrites the monitoring texts that
            // RefreshMonitoringSummaryAsync just wrote.
            RefreshCommandCenterSnapshotFromSharedState();
        }

        /// <summary>
        /// Public so it can be called again when the experience mode changes. Every label here
        /// switches between the Advanced wording and the plainer wording used for any other mode.
        /// </summary>
        public void RefreshExperiencePresentation()
        {
            // Preferences are loaded before ExperienceMode is read, so the first call does not see
            // an unloaded value.
            UserPreferenceService.Instance.EnsureLoaded();
            var advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;

            DashboardEyebrowText.Text = advanced
                ? "GALNONOR SYSTEM OVERVIEW"
                : "YOUR PC AT A GLANCE";
            DashboardTitleText.Text = advanced ? "PC Health Dashboard" : "Your PC Health";
            DashboardSubtitleText.Text = advanced
                ? "Review system health, performance signals, evidence freshness, and safe optimization opportunities before making changes."
                : "See what needs attention, what GalnoNor recommends, and what changed after a fix.";
            CommandCenterLabelText.Text = advanced ? "COMMAND CENTER" : "RECOMMENDED NEXT STEPS";
            OpenActionCenterButton.Content = advanced ? "Open Action Center" : "Review Recommended Actions";
            // The per-category baseline line is hidden outside Advanced mode, though its text is
            // still filled.
            BaselineTechnicalText.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
            OpenBaselineButton.Content = advanced ? "Open Baseline Evidence" : "Why This Score?";
            // The baseline detail sentence is also worded by mode, so it is re-rendered here
            // rather than left with the previous mode's text.
            RefreshPerformanceBaselineSummary();
        }

        /// <summary>
        /// Shows one of three states: not yet measured, measured (with or without an earlier
        /// baseline to compare), or failed to load.
        /// </summary>
        private void RefreshPerformanceBaselineSummary()
        {
            try
            {
                var comparison = _performanceBaselineService.LoadLatestComparison();
                var current = comparison.Current;
                if (current is null)
                {
                    BaselineValueText.Text = "—";
                    BaselineRatingText.Text = "Not measured yet";
                    BaselineDetailText.Text = "Run Smart Scan to establish a transparent performance reference for this PC.";
                    BaselineDeltaText.Text = "No comparison yet";
                    BaselineTechnicalText.Text = "No baseline evidence has been captured yet.";
                    return;
                }

                BaselineValueText.Text = current.Score.ToString();
                BaselineRatingText.Text = current.Rating;
                var advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;
                BaselineDetailText.Text = advanced
                    ? $"Measured {current.Score}/100 with {current.Confidence.ToLowerInvariant()} confidence across {current.EvidenceCoveragePercent:0}% available evidence."
                    : $"Your PC scored {current.Score}/100 ({current.Rating}). GalnoNor uses measured evidence, not a generic speed-boost claim.";
                // With no earlier baseline, the current measurement becomes the reference, so
                // there is no delta to show yet.
                BaselineDeltaText.Text = comparison.Baseline is null ? "Baseline established" : comparison.ScoreDeltaText;
                // Takes at most the first four categories. For example, categories A scoring 80
                // and B scoring 65 give "A: 80/100 • B: 65/100".
                var compactCategories = string.Join(" • ", current.Categories.Take(4).Select(category => $"{category.Name}: {category.Score}/100"));
                // With no categories, the line falls back to the capture time text.
                BaselineTechnicalText.Text = string.IsNullOrWhiteSpace(compactCategories)
                    ? "Captured " + current.CapturedText
                    : compactCategories;
            }
            catch (Exception ex)
            {
                BaselineValueText.Text = "—";
                BaselineRatingText.Text = "Baseline unavailable";
                BaselineDetailText.Text = "GalnoNor could not load the saved performance baseline.";
                // The exception message goes into the delta slot, trimmed to 120 characters plus
                // an ellipsis.
                BaselineDeltaText.Text = LimitCommandCenterText(ex.Message, 120);
                BaselineTechnicalText.Text = "Open PC Performance Baseline for details.";
            }
        }

        /// <summary>
        /// Loads up to 50 recent sessions, counts them by outcome and describes sessions[0] as the
        /// latest.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshVerifiedOptimizationSummaryAsync()
        {
            try
            {
                var sessions = await _verifiedOptimizationHistoryService.GetRecentAsync(50);
                // Improved, Unchanged and VerifiedActionOnly make up the Verified total, while
                // Regressed, Failed and DeferredUntilRestart count as follow-up. Any other outcome
                // counts toward neither. For example, 3 improved, 2 unchanged, 1 action-only and 1
                // failed show Improved 3, Verified 6, Follow-up 1.
                var improvedCount = sessions.Count(item => item.OverallOutcome == VerificationOutcome.Improved);
                var noMeasurableChangeCount = sessions.Count(item => item.OverallOutcome == VerificationOutcome.Unchanged);
                var actionVerifiedCount = sessions.Count(item => item.OverallOutcome == VerificationOutcome.VerifiedActionOnly);
                var followUpCount = sessions.Count(item =>
                    item.OverallOutcome == VerificationOutcome.Regressed
                    || item.OverallOutcome == VerificationOutcome.Failed
                    || item.OverallOutcome == VerificationOutcome.DeferredUntilRestart);
                var verifiedCount = improvedCount + noMeasurableChangeCount + actionVerifiedCount;

                // N0 adds group separators, so 1200 shows as "1,200" in an English culture.
                VerifiedOptimizationImprovedText.Text = $"Improved: {improvedCount:N0}";
                VerifiedOptimizationVerifiedText.Text = $"Verified: {verifiedCount:N0}";
                VerifiedOptimizationFollowUpText.Text = $"Follow-up: {followUpCount:N0}";

                // The three counters are written before this check, so an empty history still
                // shows zeros alongside the empty message.
                if (sessions.Count == 0)
                {
                    VerifiedOptimizationValueText.Text = "No verified optimizations yet";
                    VerifiedOptimizationDetailText.Text = "Completed Scan → Fix → Verify actions will appear here once GalnoNor records evidence.";
                    return;
                }

                var latest = sessions[0];
                var outcome = VerificationOutcomeText(latest.OverallOutcome);
                var title = SafeVerifiedActionTitle(latest);
                VerifiedOptimizationValueText.Text = $"{outcome} • {title}";

                // Uses the most specific timestamp available: verification time, then action
                // completion, then action start, and finally creation.
                var recordedAt = latest.VerifiedAt
                    ?? latest.ActionCompletedAt
                    ?? latest.ActionStartedAt
                    ?? latest.CreatedAt;
                var timestamp = recordedAt.ToLocalTime().ToString("g");
                // The detail prefers the verification summary, then the action result summary,
                // then a generic sentence, each trimmed.
                var detail = !string.IsNullOrWhiteSpace(latest.VerificationSummary)
                    ? latest.VerificationSummary.Trim()
                    : !string.IsNullOrWhiteSpace(latest.ActionResultSummary)
                        ? latest.ActionResultSummary.Trim()
                        : "Evidence-backed optimization record saved.";
                VerifiedOptimizationDetailText.Text = $"Latest: {timestamp} • {detail}";
            }
            catch (Exception ex)
            {
                VerifiedOptimizationValueText.Text = "Evidence history unavailable";
                VerifiedOptimizationDetailText.Text = LimitCommandCenterText(ex.Message, 180);
                VerifiedOptimizationImprovedText.Text = "Improved: unavailable";
                VerifiedOptimizationVerifiedText.Text = "Verified: unavailable";
                VerifiedOptimizationFollowUpText.Text = "Follow-up: unavailable";
            }
        }

        /// <summary>
        /// Title fallback chain: trimmed title, then trimmed action id, then a fixed label, so the
        /// card never shows an empty title.
        /// </summary>
        private static string SafeVerifiedActionTitle(VerifiedOptimizationSession session)
        {
            if (!string.IsNullOrWhiteSpace(session.ActionTitle))
            {
                return session.ActionTitle.Trim();
            }

            if (!string.IsNullOrWhiteSpace(session.ActionId))
            {
                return session.ActionId.Trim();
            }

            return "Verified action";
        }

        /// <summary>
        /// The state is always passed as Verified because every session shown here comes from
        /// verified history.
        /// </summary>
        private static string VerificationOutcomeText(VerificationOutcome outcome)
        {
            return VerificationPresentationService.CustomerOutcome(outcome, VerifiedOptimizationState.Verified);
        }

        private void OpenVerifiedOptimizationHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            Frame?.Navigate(typeof(HistoryPage));
        }

        /// <summary>
        /// First tries a fresh assessment from the coordinator and only starts a collection when
        /// none exists. A failed collection shows "unavailable" only if the rebuilt snapshot still
        /// has no assessment, so an earlier cached assessment stays on screen.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureSharedAssessmentAsync()
        {
            if (_assessmentRefreshStarted)
            {
                return;
            }

            // The flag is set before the first await, so a second call made while this one is
            // still awaiting returns immediately instead of starting another collection.
            _assessmentRefreshStarted = true;
            var coordinator = GalnoNorAssessmentCoordinator.Instance;
            var latest = coordinator.GetFreshAssessment(null);
            if (latest is not null)
            {
                UpdateHealthHistoryFromSharedAssessment(latest);
                // The action center is refreshed after the assessment and before the rebuild,
                // because the snapshot combines both.
                await RefreshSharedActionCenterAsync();
                RefreshCommandCenterSnapshotFromSharedState();
                return;
            }

            // The status wording depends on whether this call joins a collection already running
            // or starts a new one.
            CommandCenterAssessmentText.Text = coordinator.IsAssessmentRunning
                ? "Assessment: joining current collection..."
                : "Assessment: collecting current PC evidence...";
            try
            {
                var request = new GalnoNorAssessmentRequest
                {
                    Reason = "Dashboard 2.0 command center",
                    ForceRefresh = false,
                    RequestedAt = DateTimeOffset.Now
                };
                // ForceRefresh is false, so the coordinator is asked for an assessment without
                // forcing a new collection.
                var session = await coordinator.AssessAsync(request, null);
                UpdateHealthHistoryFromSharedAssessment(session);
                await RefreshSharedActionCenterAsync();
                RefreshCommandCenterSnapshotFromSharedState();
            }
            catch (Exception ex)
            {
                // The snapshot is rebuilt even on failure, so whatever assessment the coordinator
                // still holds is rendered before deciding to show the error.
                RefreshCommandCenterSnapshotFromSharedState();
                if (!CurrentCommandCenterSnapshot.AssessmentAvailable)
                {
                    CommandCenterAssessmentText.Text = "Assessment: unavailable";
                    CommandCenterDetailText.Text = LimitCommandCenterText(ex.Message, 180);
                }
            }
        }

        /// <summary>
        /// Errors are swallowed, so the provider keeps its previous CurrentResult and the following
        /// rebuild uses that.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSharedActionCenterAsync()
        {
            try
            {
                await _actionCenterProvider.GetCurrentAsync(forceRefresh: false);
            }
            catch
            {
                // System Health and other shared cards can still load; the command center retains its own unavailable state.
            }
        }

        /// <summary>
        /// A null or whitespace message is replaced by a generic sentence. Longer text is cut and
        /// "..." is appended, so the result can be maxLength + 3 characters; a 200-character
        /// message with a limit of 180 becomes 183 characters.
        /// </summary>
        private static string LimitCommandCenterText(string value, int maxLength)
        {
            var text = string.IsNullOrWhiteSpace(value)
                ? "The shared GalnoNor assessment could not be collected."
                : value.Trim();
            return text.Length <= maxLength ? text : text[..maxLength] + "...";
        }

        /// <summary>
        /// Public so the shell can trigger a rebuild. Each call builds a new snapshot and
        /// re-renders the command center, shared cards, recommendations, monitoring summary and
        /// health trend in that order.
        /// </summary>
        public void RefreshCommandCenterSnapshotFromSharedState()
        {
            var assessment = GalnoNorAssessmentCoordinator.Instance.CurrentAssessment;
            var actionCenterResult = _actionCenterProvider.CurrentResult;
            // Asks the snapshot for the top five actions, although the recommendations panel shows
            // at most three of them.
            CurrentCommandCenterSnapshot = _commandCenterService.BuildSnapshot(
                assessment,
                actionCenterResult,
                topActionCount: 5);
            RenderCommandCenterSnapshot(CurrentCommandCenterSnapshot);
            // Without an assessment, the cards keep whatever the stored scan result or earlier
            // renders left in them.
            if (assessment is not null)
            {
                RenderSharedAssessmentCards(assessment);
            }

            RenderSharedRecommendations(CurrentCommandCenterSnapshot);
            RenderSharedMonitoringSummary(CurrentCommandCenterSnapshot);
            // The trend is re-read on every rebuild, so a snapshot just recorded by
            // UpdateHealthHistoryFromSharedAssessment appears here.
            RenderDashboardHealthTrend();
        }

        /// <summary>
        /// Saves the assessment's system health into history only when present; any failure is
        /// swallowed so history problems never stop the refresh.
        /// </summary>
        private void UpdateHealthHistoryFromSharedAssessment(GalnoNorAssessmentSession assessment)
        {
            if (assessment.SystemHealth is null)
            {
                return;
            }

            try
            {
                _systemHealthHistoryService.RecordSnapshot(assessment.SystemHealth, "Dashboard2", false, 30);
            }
            catch
            {
                // Dashboard health trend is evidence history only; never block the command center refresh.
            }
        }

        /// <summary>
        /// Both history queries use 30, matching the "30-day window" text shown on the card.
        /// </summary>
        private void RenderDashboardHealthTrend()
        {
            try
            {
                var summary = _systemHealthHistoryService.BuildTrendSummary(30);
                var comparison = _systemHealthHistoryService.BuildLatestComparison(30);
                HealthTrendValueText.Text = "30-Day Trend: " + summary.OverallDirectionText;
                HealthTrendDetailText.Text = summary.OverallSummary;
                HealthTrendSnapshotText.Text = $"Snapshots: {summary.SnapshotCount} • " +
                    "30-day window";
                // When the history has no comparison, the label asks for another saved snapshot
                // instead of a direction.
                HealthTrendComparisonText.Text = comparison.HasComparison
                    ? "Latest Change: " + comparison.DirectionText
                    : "Latest Change: need another saved snapshot";
            }
            catch (Exception ex)
            {
                HealthTrendValueText.Text = "Health history unavailable";
                HealthTrendDetailText.Text = LimitCommandCenterText(ex.Message, 180);
                HealthTrendSnapshotText.Text = "Snapshots: unavailable";
                HealthTrendComparisonText.Text = "Latest Change: unavailable";
            }
        }

        /// <summary>
        /// Prefers the main window's review navigation and falls back to the page's Frame when no
        /// main window is registered.
        /// </summary>
        private void OpenSystemHealthHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current is { } mainWindow)
            {
                mainWindow.NavigateToSmartScanReviewTarget("System Health");
            }
            else
            {
                Frame?.Navigate(typeof(SystemHealthPage));
            }
        }

        /// <summary>
        /// Does nothing without an assessment, leaving the texts from
        /// RefreshMonitoringSummaryAsync. Otherwise it overwrites them from the snapshot.
        /// </summary>
        private void RenderSharedMonitoringSummary(DashboardCommandCenterSnapshot snapshot)
        {
            if (!snapshot.AssessmentAvailable)
            {
                return;
            }

            // Alerts take priority over schedule state. One alert reads "1 Active Alert" and two
            // read "2 Active Alerts"; with no alerts, the value reflects whether scans are
            // configured.
            MonitoringHealthValueText.Text = snapshot.MonitoringActiveAlertCount > 0
                ? $"{snapshot.MonitoringActiveAlertCount} Active Alert{(snapshot.MonitoringActiveAlertCount == 1 ? string.Empty : "s")}"
                : snapshot.ScheduledScansConfigured
                    ? "Scheduled Monitoring Active"
                    : "Scheduled Monitoring Idle";
            var scheduleText = snapshot.ScheduledScansConfigured
                ? "Scheduled scans enabled"
                : "No active GalnoNor schedule is configured";
            var alertText = snapshot.MonitoringActiveAlertCount > 0
                ? $"{snapshot.MonitoringActiveAlertCount} active alert{(snapshot.MonitoringActiveAlertCount == 1 ? string.Empty : "s")}"
                : "No active monitoring alerts";
            MonitoringHealthDetailText.Text = $"{scheduleText} • {alertText}";
            var lastSuccess = snapshot.LastScheduledScanAt.HasValue
                ? snapshot.LastScheduledScanAt.Value.ToLocalTime().ToString("g")
                : "none recorded";
            // A missing next time means something different when scans are configured ("not
            // currently available") than when they are not ("not scheduled").
            var nextSuccess = snapshot.NextScheduledScanAt.HasValue
                ? snapshot.NextScheduledScanAt.Value.ToLocalTime().ToString("g")
                : snapshot.ScheduledScansConfigured
                    ? "not currently available"
                    : "not scheduled";
            MonitoringLastSuccessText.Text = $"Last scheduled scan: {lastSuccess} • Next scheduled scan: {nextSuccess}";
        }

        /// <summary>
        /// The storage card also receives the cleanup result because its detail line includes
        /// reviewable cleanup bytes.
        /// </summary>
        private void RenderSharedAssessmentCards(GalnoNorAssessmentSession assessment)
        {
            RenderSharedSystemHealthCard(assessment.SystemHealth);
            RenderSharedStorageCard(assessment.Storage, assessment.Cleanup);
            RenderSharedCleanupCard(assessment.Cleanup);
            RenderSharedStartupCard(assessment.Startup);
            RenderSharedDriverUpdateCard(assessment.DriverAndUpdateHealth);
        }

        private void RenderSharedDriverUpdateCard(DriverAndUpdateHealthResult driverUpdate)
        {
            // The count comes from the action-center result, or 0 when it has none, and is written
            // before the null check, so it shows even when driver evidence is missing.
            var driverRecommendationCount = _actionCenterProvider.CurrentResult?.DriverRecommendationActionCount ?? 0;
            DriverRecommendationCountText.Text = $"Recommendations: {driverRecommendationCount}";

            if (driverUpdate is null)
            {
                DriverUpdateValueText.Text = "Driver & Update evidence unavailable";
                DriverUpdateDetailText.Text = "Open Driver & Update Health to collect current evidence.";
                DriverUpdatePendingText.Text = "Updates: unavailable";
                DriverRestartText.Text = "Restart: unknown";
                return;
            }

            // Falls back to the enum name of the overall state when no status text is supplied.
            DriverUpdateValueText.Text = string.IsNullOrWhiteSpace(driverUpdate.OverallStatusText)
                ? driverUpdate.OverallState.ToString()
                : driverUpdate.OverallStatusText;
            DriverUpdateDetailText.Text = string.IsNullOrWhiteSpace(driverUpdate.OverallSummary)
                ? "Current driver and Windows Update evidence has been collected."
                : driverUpdate.OverallSummary;
            DriverUpdatePendingText.Text = $"Updates: {driverUpdate.PendingUpdateCount} pending";
            DriverRestartText.Text = driverUpdate.RestartPending ? "Restart: pending" : "Restart: not pending";
        }

        private void RenderSharedSystemHealthCard(SystemHealthResult health)
        {
            // A null health result leaves the card's previous text in place.
            if (health is null)
            {
                return;
            }

            SystemHealthValueText.Text = string.IsNullOrWhiteSpace(health.OverallStatusText)
                ? "Current"
                : health.OverallStatusText;
            // Detail priority: the service summary, then the attention count, then the observe
            // count, then a generic line. For example, 0 attention items and 2 observe items give
            // "2 items to observe."
            SystemHealthDetailText.Text = !string.IsNullOrWhiteSpace(health.OverallSummary)
                ? health.OverallSummary
                : health.AttentionCount > 0
                    ? $"{health.AttentionCount} attention item{(health.AttentionCount == 1 ? string.Empty : "s")} found."
                    : health.ObserveCount > 0
                        ? $"{health.ObserveCount} item{(health.ObserveCount == 1 ? string.Empty : "s")} to observe."
                        : "Shared System Health assessment is current.";
        }

        private void RenderSharedStorageCard(StorageAnalysisResult storage, CleanupScanResult cleanup)
        {
            if (storage is null)
            {
                return;
            }

            var systemDrive = storage.SystemDrive;
            StorageValueText.Text = SmartScanService.FormatBytes(systemDrive.FreeBytes) + " Free";
            // Reviewable cleanup uses the cleanup result's total eligible bytes, not the
            // recommended subset the cleanup card shows.
            var reviewableCleanup = cleanup is null
                ? "cleanup evidence unavailable"
                : SmartScanService.FormatBytes(cleanup.TotalEligibleBytes) + " reviewable cleanup";
            StorageDetailText.Text = $"{systemDrive.FreePercent:0}% free • {reviewableCleanup}";
        }

        private void RenderSharedCleanupCard(CleanupScanResult cleanup)
        {
            if (cleanup is null)
            {
                return;
            }

            // Only categories that are both recommended and have eligible items count toward the
            // recommended figure.
            var recommendedCategories = cleanup.Categories
                .Where(category => category.IsRecommended && category.HasEligibleItems)
                .ToList();
            // Negative byte and file counts are clamped to zero before summing. For example,
            // recommended categories with 100 and 250 files and one reporting -1 give 350 items.
            var recommendedBytes = recommendedCategories.Sum(category => Math.Max(0L, category.BytesFound));
            var recommendedItems = recommendedCategories.Sum(category => Math.Max(0, category.FileCount));
            // The Recycle Bin is reported separately as optional, using the first category flagged
            // as Recycle Bin.
            var recycleBin = cleanup.Categories.FirstOrDefault(category => category.IsRecycleBin);
            var recycleBinBytes = recycleBin is null ? 0L : Math.Max(0L, recycleBin.BytesFound);
            var reclaimedBytes = _cleanupService.GetTotalReclaimedBytes();

            // Any positive recommended total shows the recommended card. Otherwise the card reads
            // "Up to Date" and mentions only the optional Recycle Bin amount, if any.
            if (recommendedBytes > 0)
            {
                CleanupValueText.Text = SmartScanService.FormatBytes(recommendedBytes) + " Recommended";
                var recycleText = recycleBinBytes > 0
                    ? " • " + SmartScanService.FormatBytes(recycleBinBytes) + " Recycle Bin optional"
                    : string.Empty;
                CleanupDetailText.Text = $"{recommendedItems} safe item{(recommendedItems == 1 ? string.Empty : "s")}{recycleText} • {SmartScanService.FormatBytes(reclaimedBytes)} reclaimed by GalnoNor";
                return;
            }

            CleanupValueText.Text = "Up to Date";
            var optionalText = recycleBinBytes > 0
                ? SmartScanService.FormatBytes(recycleBinBytes) + " Recycle Bin optional • "
                : "No recommended safe cleanup • ";
            CleanupDetailText.Text = optionalText + SmartScanService.FormatBytes(reclaimedBytes) + " reclaimed by GalnoNor";
        }

        /// <summary>
        /// A null startup result leaves the startup card unchanged.
        /// </summary>
        private void RenderSharedStartupCard(GalnoNorStartupAssessmentResult startup)
        {
            if (startup is null)
            {
                return;
            }

            StartupValueText.Text = $"{startup.EnabledCount} Startup Item{(startup.EnabledCount == 1 ? string.Empty : "s")}";
            // Only the high measured-impact count decides the detail wording; the enabled count
            // appears only in the value text.
            StartupDetailText.Text = startup.HighMeasuredImpactCount > 0
                ? $"{startup.HighMeasuredImpactCount} enabled item{(startup.HighMeasuredImpactCount == 1 ? string.Empty : "s")} " +
                  "currently show high measured impact."
                : "No enabled startup item currently shows high measured impact.";
        }

        /// <summary>
        /// Beginner mode writes fixed wording derived from availability and the open-action count.
        /// Other modes show the status and detail text that the snapshot service composed.
        /// </summary>
        private void RenderCommandCenterSnapshot(DashboardCommandCenterSnapshot snapshot)
        {
            var beginner = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Beginner;
            if (beginner)
            {
                if (!snapshot.AssessmentAvailable)
                {
                    CommandCenterStatusText.Text = "Run a scan to check your PC";
                    CommandCenterDetailText.Text = "GalnoNor will collect current evidence, explain what it finds, and recommend safe next steps.";
                }
                else if (snapshot.OpenActionCount == 0)
                {
                    CommandCenterStatusText.Text = "No important actions need attention";
                    CommandCenterDetailText.Text = "Your current GalnoNor assessment has no open recommended actions. Details are still available if you want to review the evidence.";
                }
                else
                {
                    CommandCenterStatusText.Text = $"{snapshot.OpenActionCount} item{(snapshot.OpenActionCount == 1 ? string.Empty : "s")} need attention";
                    CommandCenterDetailText.Text = "Review the recommended actions in order. GalnoNor will explain the evidence before supported changes are applied.";
                }
            }
            else
            {
                CommandCenterStatusText.Text = snapshot.OverallStatus;
                CommandCenterDetailText.Text = snapshot.OverallDetail;
            }

            // The open-action count is shown in both modes and only the wording differs, for
            // example "1 recommended action" versus "3 open actions".
            CommandCenterOpenActionsText.Text = beginner
                ? $"{snapshot.OpenActionCount} recommended action{(snapshot.OpenActionCount == 1 ? string.Empty : "s")}"
                : $"{snapshot.OpenActionCount} open action{(snapshot.OpenActionCount == 1 ? string.Empty : "s")}";
            // Returns before the freshness line, which needs an assessment time.
            if (!snapshot.AssessmentAvailable)
            {
                CommandCenterAssessmentText.Text = beginner ? "Last check: not available" : "Assessment: not available";
                return;
            }

            // Beginner text puts the time before freshness, while other modes put freshness first.
            var freshness = snapshot.AssessmentFresh ? "current" : "stale";
            var assessedText = snapshot.AssessedAt.HasValue
                ? snapshot.AssessedAt.Value.ToLocalTime().ToString("g")
                : "unknown";
            CommandCenterAssessmentText.Text = beginner
                ? "Last check: " + assessedText + " • " + freshness
                : "Assessment: " + freshness + " • " + assessedText;
        }

        private void OpenActionCenterButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current is { } mainWindow)
            {
                mainWindow.NavigateToActionCenter();
                return;
            }

            Frame?.Navigate(typeof(UnifiedActionCenterPage));
        }

        /// <summary>
        /// Shell entry point: refreshes monitoring and then rebuilds the snapshot. When an
        /// assessment exists, the rebuild replaces the monitoring texts just written.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshMonitoringSummaryFromShellAsync()
        {
            await RefreshMonitoringSummaryAsync();
            RefreshCommandCenterSnapshotFromSharedState();
        }

        /// <summary>
        /// Reads scheduled-task health and up to 500 alerts. Only alerts in the Active lifecycle
        /// state count, and critical alerts are counted among those active ones.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshMonitoringSummaryAsync()
        {
            try
            {
                var health = await _scheduledScanService.GetTaskHealthAsync();
                var alerts = await _scheduledScanService.GetAlertsAsync(500);
                var activeAlerts = alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active);
                var activeCritical = alerts.Count(item => item.LifecycleState == ScheduledAlertLifecycleState.Active && item.Severity == ScheduledAlertSeverity.Critical);

                if (activeAlerts > 0)
                {
                    MonitoringHealthValueText.Text = $"{activeAlerts} Active Alert{(activeAlerts == 1 ? string.Empty : "s")}";
                    // The newest active alert by CreatedAt supplies the title shown beside the
                    // counts.
                    var newest = alerts.Where(item => item.LifecycleState == ScheduledAlertLifecycleState.Active).OrderByDescending(item => item.CreatedAt).FirstOrDefault();
                    // With critical alerts, the detail leads with their count and falls back to
                    // the task health title if no newest alert is found. Otherwise it leads with
                    // the health title.
                    MonitoringHealthDetailText.Text = activeCritical > 0
                        ? $"{activeCritical} critical alert{(activeCritical == 1 ? string.Empty : "s")} • {newest?.Title ?? health.HealthTitle}"
                        : health.HealthTitle + " • " + (newest?.Title ?? "Review Monitoring & alerts");
                }
                else
                {
                    // With no active alerts, Healthy and Disabled get fixed wording and any other
                    // state shows the service's health title.
                    MonitoringHealthValueText.Text = health.HealthState == ScheduledTaskHealthState.Healthy
                        ? "Monitoring Healthy"
                        : health.HealthState == ScheduledTaskHealthState.Disabled
                            ? "Scheduled Monitoring Idle"
                            : health.HealthTitle;
                    MonitoringHealthDetailText.Text = health.HealthDetail;
                }

                MonitoringLastSuccessText.Text = health.LastSuccessfulGalnoNorRunTime.HasValue
                    ? $"Last successful scheduled run: {health.LastSuccessfulGalnoNorRunTime.Value.ToLocalTime():g}"
                    : "Last successful scheduled run: none recorded yet";
            }
            catch (Exception ex)
            {
                MonitoringHealthValueText.Text = "Monitoring status unavailable";
                // Here the raw exception message is shown as is, without passing through
                // LimitCommandCenterText.
                MonitoringHealthDetailText.Text = ex.Message;
                MonitoringLastSuccessText.Text = "Open Scheduled Scans for details.";
            }
        }

        private void OpenBaselineButton_Click(object sender, RoutedEventArgs e)
        {
            Frame?.Navigate(typeof(PerformanceBaselinePage));
        }

        private void OpenDriverUpdateHealthButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current is { } mainWindow)
            {
                mainWindow.NavigateToSmartScanReviewTarget("Driver & Update Health");
                return;
            }

            Frame?.Navigate(typeof(DriverAndUpdateHealthPage));
        }

        private void OpenMonitoringButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current is { } mainWindow)
            {
                mainWindow.NavigateToMonitoring();
                return;
            }

            Frame?.Navigate(typeof(MonitoringPage));
        }

        /// <summary>
        /// With no main window, the fallback opens the guided fix page rather than a scan page.
        /// </summary>
        private void DashboardScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current is { } mainWindow)
            {
                mainWindow.NavigateToSmartScan();
                return;
            }

            Frame?.Navigate(typeof(GuidedFixPage));
        }

        /// <summary>
        /// Fills the same cards as the shared renderers from a stored scan result, then replaces
        /// the recommendations panel with the scan's own recommendation strings.
        /// </summary>
        private void RenderScanResult(SmartScanResult result)
        {
            var attentionCount = GetAttentionCount(result);
            // The health card wording depends only on GetAttentionCount: zero gives "Looks Good"
            // with memory usage, and any other count asks for review.
            if (attentionCount == 0)
            {
                SystemHealthValueText.Text = "Looks Good";
                SystemHealthDetailText.Text = $"Memory usage is {result.MemoryUsedPercent:0}%. No high-priority issue was detected.";
            }
            else
            {
                SystemHealthValueText.Text = "Attention Recommended";
                SystemHealthDetailText.Text = $"{attentionCount} item{(attentionCount == 1 ? "" : "s")} should be reviewed.";
            }

            StorageValueText.Text = SmartScanService.FormatBytes(result.SystemDriveFreeBytes) + " Free";
            StorageDetailText.Text = $"{result.SystemDriveFreePercent:0}% free • {SmartScanService.FormatBytes(result.CleanupEligibleBytes)} reviewable cleanup";
            if (result.CleanupRecommendedBytes > 0)
            {
                CleanupValueText.Text = SmartScanService.FormatBytes(result.CleanupRecommendedBytes) + " Recommended";
                var recycleText = result.RecycleBinBytes > 0
                    ? " • " + SmartScanService.FormatBytes(result.RecycleBinBytes) + " Recycle Bin optional"
                    : string.Empty;
                CleanupDetailText.Text = $"{result.CleanupRecommendedItemCount} safe item{(result.CleanupRecommendedItemCount == 1 ? "" : "s")}{recycleText} • {SmartScanService.FormatBytes(result.CleanupTotalReclaimedBytes)} reclaimed by GalnoNor";
            }
            else
            {
                CleanupValueText.Text = "Up to Date";
                var optionalText = result.RecycleBinBytes > 0
                    ? SmartScanService.FormatBytes(result.RecycleBinBytes) + " Recycle Bin optional • "
                    : "No recommended safe cleanup • ";
                CleanupDetailText.Text = optionalText + SmartScanService.FormatBytes(result.CleanupTotalReclaimedBytes) + " reclaimed by GalnoNor";
            }
            StartupValueText.Text = $"{result.StartupItemCount} Startup Items";
            // Uses the same threshold of 10 that GetAttentionCount counts as an attention item.
            StartupDetailText.Text = result.StartupItemCount >= 10
                ? "Review startup applications that may slow sign-in."
                : "Startup item count is within the basic review threshold.";

            RenderRecommendations(result);
        }

        /// <summary>
        /// Clears the panel first, so it holds only these actions and no leftover scan
        /// recommendations.
        /// </summary>
        private void RenderSharedRecommendations(DashboardCommandCenterSnapshot snapshot)
        {
            RecommendationsPanel.Children.Clear();

            if (snapshot.TopActions.Count == 0)
            {
                RecommendationsSummaryText.Text = "No open actions require review";
                RecommendationsPanel.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Success,
                    Title = "No open actions",
                    Message = "The current shared assessment does not have any open actions that require review."
                });
                return;
            }

            // Shows at most three actions. For example, 7 open actions with 5 top actions read
            // "Showing top 3 of 7 open actions", while 2 open and 2 top read "2 open actions".
            var shownCount = Math.Min(3, snapshot.TopActions.Count);
            RecommendationsSummaryText.Text = snapshot.OpenActionCount <= shownCount
                ? $"{snapshot.OpenActionCount} open action{(snapshot.OpenActionCount == 1 ? string.Empty : "s")}"
                : $"Showing top {shownCount} of {snapshot.OpenActionCount} open actions";

            foreach (var action in snapshot.TopActions.Take(shownCount))
            {
                var message = BuildSharedRecommendationMessage(action);
                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = GetSharedRecommendationSeverity(action.Severity),
                    Title = string.IsNullOrWhiteSpace(action.Title) ? "Review recommended" : action.Title,
                    Message = message
                });

                // A review button is added only for actionable items with a target. The trimmed
                // target is stored in Tag for the click handler to read.
                if (action.IsActionable && !string.IsNullOrWhiteSpace(action.ReviewTarget))
                {
                    var reviewButton = new Button
                    {
                        Content = string.IsNullOrWhiteSpace(action.ActionLabel) ? "Review" : action.ActionLabel.Trim(),
                        Tag = action.ReviewTarget.Trim(),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Padding = new Thickness(14, 7, 14, 7)
                    };
                    // Each new button gets its own handler subscription; the buttons are removed
                    // by the next Clear of the panel.
                    reviewButton.Click += SharedRecommendationReviewButton_Click;
                    panel.Children.Add(reviewButton);
                }

                RecommendationsPanel.Children.Add(panel);
            }
        }

        /// <summary>
        /// Maps the snapshot's severity strings onto InfoBar severities; unrecognised strings fall
        /// back to Informational, the same as Observe.
        /// </summary>
        private static InfoBarSeverity GetSharedRecommendationSeverity(string severity)
        {
            return severity switch
            {
                "Critical" => InfoBarSeverity.Error,
                "Attention" => InfoBarSeverity.Warning,
                "Observe" => InfoBarSeverity.Informational,
                _ => InfoBarSeverity.Informational
            };
        }

        private static string BuildSharedRecommendationMessage(DashboardTopAction action)
        {
            if (!string.IsNullOrWhiteSpace(action.Summary))
            {
                return action.Summary.Trim();
            }

            return "Open Action Center for additional details.";
        }

        /// <summary>
        /// Reads the target from the button's Tag and ignores senders that are not Buttons with a
        /// non-blank string Tag.
        /// </summary>
        private void SharedRecommendationReviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string rawTarget }
                || string.IsNullOrWhiteSpace(rawTarget))
            {
                return;
            }

            var target = NormalizeSharedRecommendationTarget(rawTarget);
            // Navigation happens only through the main window; unlike the other handlers, there is
            // no Frame fallback here.
            MainWindow.Current?.NavigateToSmartScanReviewTarget(target);
        }

        /// <summary>
        /// Maps alternate target names onto the names passed to NavigateToSmartScanReviewTarget,
        /// such as "SystemHealth" to "System Health". Unknown targets are returned trimmed and
        /// unchanged.
        /// </summary>
        private static string NormalizeSharedRecommendationTarget(string reviewTarget)
        {
            var value = reviewTarget.Trim();
            return value switch
            {
                "Monitoring" => "Monitoring Center",
                "Driver Updates" => "Driver & Update Health",
                "Driver Recommendation" => "Driver & Update Health",
                "SystemHealth" => "System Health",
                "ScheduledScans" => "Scheduled Scans",
                _ => value
            };
        }

        /// <summary>
        /// Each recommendation string becomes one InfoBar. A string starting with "No obvious
        /// high-priority issue", in any case, is shown as a success rather than a warning.
        /// </summary>
        private void RenderRecommendations(SmartScanResult result)
        {
            RecommendationsPanel.Children.Clear();

            foreach (var recommendation in result.Recommendations)
            {
                var isNoIssue = recommendation.StartsWith("No obvious high-priority issue", StringComparison.OrdinalIgnoreCase);

                RecommendationsPanel.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = isNoIssue ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                    Title = isNoIssue ? "Scan complete" : "Review recommended",
                    Message = recommendation
                });
            }

            // An empty recommendation list still gets one success bar, so the panel is never left
            // blank after a scan.
            if (result.Recommendations.Count == 0)
            {
                RecommendationsPanel.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Success,
                    Title = "Scan complete",
                    Message = "No recommendations were generated."
                });
            }
        }

        /// <summary>
        /// Four independent checks, so the result is between 0 and 4. Drive and memory percentages
        /// count only when their totals are above zero. For example, 12% free space, 600 MiB
        /// recommended cleanup, 8 startup items and 90% memory use give 3.
        /// </summary>
        private static int GetAttentionCount(SmartScanResult result)
        {
            var count = 0;

            if (result.SystemDriveTotalBytes > 0 && result.SystemDriveFreePercent < 15)
                count++;

            // 500 MiB is 524,288,000 bytes; the cleanup check counts when the recommended amount
            // reaches it.
            if (result.CleanupRecommendedBytes >= 500L * 1024 * 1024)
                count++;

            if (result.StartupItemCount >= 10)
                count++;

            if (result.TotalMemoryBytes > 0 && result.MemoryUsedPercent >= 85)
                count++;

            return count;
        }
    }
}
