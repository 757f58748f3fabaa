/*
 * Drives the recommendation workflow, follow-up and decision-notes panels of the driver and update
 * health page. Each per-item button carries its recommendation key in Tag. The copy handler looks
 * the key up in the last rendered workflow. The dismiss, restore, review and recheck handlers send
 * the key and the last tracking snapshot to the workflow service, re-render from the result it
 * returns, and choose a banner message from the matching item's new state. Each Render method
 * caches its result in a field and fills counts, a badge and item lists, while each Unavailable
 * method shows dashes and an error message instead. Follow-up monitoring is evaluated and
 * published first, then each follow-up record is flagged with its active-reminder state before the
 * follow-ups list is rendered.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class DriverAndUpdateHealthPage : Page
{
    /// <summary>
    /// Reads only the cached workflow and never calls the workflow service, so unlike the other
    /// handlers it is not blocked while a refresh is in progress.
    /// </summary>
    private void RecommendationWorkflowCopyDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs a rendered workflow and a Button whose Tag holds a non-blank string key; any other
        // sender or Tag sets the banner instead of throwing.
        if (_lastRecommendationWorkflow is null
            || sender is not Button button
            || button.Tag is not string recommendationKey
            || string.IsNullOrWhiteSpace(recommendationKey))
        {
            StatusBannerText.Text = "Recommendation details are not currently available to copy.";
            return;
        }

        // The comparison is ordinal, so keys must match exactly, including case; if two items
        // shared a key, the first one in Items would be copied.
        var item = _lastRecommendationWorkflow.Items.FirstOrDefault(candidate =>
            string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
        // The item can be missing if a later render replaced the cached workflow with one that no
        // longer holds this key.
        if (item is null)
        {
            StatusBannerText.Text = "The selected recommendation is no longer present in the current workflow.";
            return;
        }

        // The catch covers failures both in building the text and in the clipboard calls, so the
        // click reports them on the banner and does not crash.
        try
        {
            CopyTextToClipboard(_recommendationReviewActionService.BuildRecommendationClipboardText(item));
            StatusBannerText.Text = $"Copied review details for {item.DeviceName}. Raw device identifiers are not included.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = $"Recommendation details could not be copied: {LimitText(ex.Message, 180)}";
        }
    }

    private static void CopyTextToClipboard(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        // Flush asks Windows to keep the content on the clipboard after the app exits, instead of
        // providing it only while the app runs.
        Clipboard.Flush();
    }

    /// <summary>
    /// Event handlers must be async void, so every exception is caught inside and reported on the
    /// banner.
    /// </summary>
    private async void RecommendationWorkflowDismissButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently, with no banner, during a refresh or before a tracking snapshot exists,
        // because the service call needs that snapshot.
        if (_refreshInProgress
            || _lastRecommendationTracking is null
            || sender is not Button button
            || button.Tag is not string recommendationKey
            || string.IsNullOrWhiteSpace(recommendationKey))
        {
            return;
        }

        // Disabling the button blocks repeat clicks while the call is awaited; the finally block
        // re-enables it on success and on failure alike.
        button.IsEnabled = false;
        try
        {
            var result = await _recommendationWorkflowService.DismissAsync(recommendationKey, _lastRecommendationTracking);
            // The result is rendered before the lookup, so the cache and the lists match the
            // service even when the item is missing from the result.
            RenderRecommendationWorkflow(result);
            var item = result.Items.FirstOrDefault(candidate =>
                string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // The dismissed message appears only when the returned item reports IsDismissed true;
            // a missing item or a false flag both give the not-dismissed message.
            StatusBannerText.Text = item?.IsDismissed == true
                ? $"Dismissed {item.DeviceName} from the normal review surface. Lifecycle/history evidence and Windows Update remain unchanged."
                : "The selected recommendation was not dismissed.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = $"Recommendation could not be dismissed: {LimitText(ex.Message, 180)}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void RecommendationWorkflowRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_refreshInProgress
            || _lastRecommendationTracking is null
            || sender is not Button button
            || button.Tag is not string recommendationKey
            || string.IsNullOrWhiteSpace(recommendationKey))
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            // Same guard, button handling and render order as dismiss; only the service call and
            // the messages differ.
            var result = await _recommendationWorkflowService.RestoreAsync(recommendationKey, _lastRecommendationTracking);
            RenderRecommendationWorkflow(result);
            var item = result.Items.FirstOrDefault(candidate =>
                string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // Any returned item counts as restored, and even a missing item gives a success-style
            // message rather than a failure.
            StatusBannerText.Text = item is not null
                ? $"Restored {item.DeviceName} to the normal recommendation review surface."
                : "The deferred recommendation was restored.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = $"Recommendation could not be restored: {LimitText(ex.Message, 180)}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void RecommendationWorkflowReviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_refreshInProgress
            || _lastRecommendationTracking is null
            || sender is not Button button
            || button.Tag is not string recommendationKey
            || string.IsNullOrWhiteSpace(recommendationKey))
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            // The same button both adds and removes, so the new state is read from the returned
            // item, not assumed from the click.
            var result = await _recommendationWorkflowService.ToggleReviewAsync(recommendationKey, _lastRecommendationTracking);
            RenderRecommendationWorkflow(result);

            var item = result.Items.FirstOrDefault(candidate =>
                string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // A missing item or IsMarkedForReview false both give the removal message; for
            // example, if the key vanished from the result, the banner still reads as removed.
            StatusBannerText.Text = item?.IsMarkedForReview == true
                ? $"Marked {item.DeviceName} for local review. No driver or Windows Update change was made."
                : "Removed the selected recommendation from the local review queue. No driver or Windows Update change was made.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = $"Recommendation workflow could not be updated: {LimitText(ex.Message, 180)}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void RecommendationWorkflowRecheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (_refreshInProgress
            || _lastRecommendationTracking is null
            || sender is not Button button
            || button.Tag is not string recommendationKey
            || string.IsNullOrWhiteSpace(recommendationKey))
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            // Toggles a saved post-restart recheck; the service decides the resulting state, which
            // may already be RestartObserved.
            var result = await _recommendationWorkflowService.ToggleRecheckAfterRestartAsync(recommendationKey, _lastRecommendationTracking);
            RenderRecommendationWorkflow(result);

            var item = result.Items.FirstOrDefault(candidate =>
                string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // A null item makes the switch input null, which falls to the default cleared message,
            // as does any state other than the two named ones.
            StatusBannerText.Text = item?.RecheckState switch
            {
                DriverRecommendationRecheckState.AwaitingRestart =>
                    $"Recheck saved for {item.DeviceName}. GalnoNor will not restart Windows; reopen or refresh this page after the next reboot.",
                DriverRecommendationRecheckState.RestartObserved =>
                    $"Restart was already observed for {item.DeviceName}; current Driver & Update evidence has been recollected.",
                _ => "The saved post-restart recheck workflow was cleared. No Windows setting or driver was changed."
            };
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = $"Post-restart recheck workflow could not be updated: {LimitText(ex.Message, 180)}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Caches the workflow for the copy handler before touching any control, then fills every count
    /// and both item lists.
    /// </summary>
    private void RenderRecommendationWorkflow(DriverRecommendationWorkflowResult workflow)
    {
        _lastRecommendationWorkflow = workflow;

        RecommendationWorkflowStatusText.Text = workflow.StatusText;
        RecommendationWorkflowSummaryText.Text = workflow.Summary;
        // The badge takes the first nonzero count in this order: observed, awaiting, marked,
        // current. For example, 0 observed, 2 awaiting and 5 marked gives WAITING.
        RecommendationWorkflowBadgeText.Text = workflow.RestartObservedCount > 0
            ? "RECHECKED"
            : workflow.AwaitingRestartCount > 0
                ? "WAITING"
                : workflow.MarkedForReviewCount > 0
                    ? "REVIEW QUEUE"
                    : workflow.CurrentRecommendationCount > 0
                        ? "READY"
                        : "CLEAR";
        RecommendationWorkflowCurrentCountText.Text = workflow.CurrentRecommendationCount.ToString();
        RecommendationWorkflowReviewCountText.Text = workflow.MarkedForReviewCount.ToString();
        RecommendationWorkflowWaitingCountText.Text = workflow.AwaitingRestartCount.ToString();
        RecommendationWorkflowObservedCountText.Text = workflow.RestartObservedCount.ToString();
        RecommendationWorkflowActiveSurfaceCountText.Text = workflow.ActiveSurfaceCount.ToString();
        RecommendationWorkflowSnoozedCountText.Text = workflow.SnoozedCount.ToString();
        RecommendationWorkflowDismissedCountText.Text = workflow.DismissedCount.ToString();
        RecommendationWorkflowStorageText.Text = workflow.StoragePath;

        RecommendationWorkflowItemsControl.ItemsSource = workflow.ActiveItems;
        RecommendationWorkflowDeferredItemsControl.ItemsSource = workflow.DeferredItems;
        // The empty text and its list get opposite visibilities, so only one of them shows; the
        // deferred empty text keeps whatever text it already has, because only its visibility is
        // set.
        RecommendationWorkflowEmptyText.Text = workflow.ActiveItems.Count == 0
            ? "No recommendations are currently on the active review surface."
            : string.Empty;
        RecommendationWorkflowEmptyText.Visibility = workflow.ActiveItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecommendationWorkflowItemsControl.Visibility = workflow.ActiveItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        RecommendationWorkflowDeferredEmptyText.Visibility = workflow.DeferredItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecommendationWorkflowDeferredItemsControl.Visibility = workflow.DeferredItems.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Order matters: the evaluation is built, published and rendered first, and the active keys
    /// are queried only afterwards, so the flags reflect reminders this run just created or
    /// resolved.
    /// </summary>
    private async Task ApplyRecommendationFollowUpMonitoringAsync(DriverRecommendationFollowUpsResult followUps)
    {
        try
        {
            var evaluation = _recommendationFollowUpMonitoringEvaluationService.Build(followUps);
            var publishResult = await _recommendationFollowUpMonitoringPublisherService.ApplyAsync(evaluation);
            RenderRecommendationFollowUpMonitoring(evaluation, publishResult);

            // Asks only about the keys of these records; the returned set is then checked per
            // record with Contains.
            var activeKeys = await _recommendationFollowUpMonitoringPublisherService.GetActiveRecommendationKeysAsync(
                followUps.Records.Select(item => item.RecommendationKey));
            foreach (var followUpItem in followUps.Records)
            {
                // Overwrites the flag on every record of the passed object, so the follow-ups
                // render below shows the updated reminder state.
                followUpItem.HasActiveMonitoringReminder = activeKeys.Contains(followUpItem.RecommendationKey);
            }

            RenderRecommendationFollowUps(followUps);
        }
        catch (Exception ex)
        {
            // A failure at any step, including the key lookup or the follow-ups render, replaces
            // the monitoring panel with the unavailable view; the follow-ups list is not
            // re-rendered here.
            RenderRecommendationFollowUpMonitoringUnavailable(ex.Message);
        }
    }

    /// <summary>
    /// The publish state picks the badge first; for any other state the counts decide in the order
    /// created, resolved, duplicates suppressed. For example, 0 created and 1 resolved gives
    /// RESOLVED.
    /// </summary>
    private void RenderRecommendationFollowUpMonitoring(
        DriverRecommendationFollowUpMonitoringEvaluation evaluation,
        DriverRecommendationFollowUpMonitoringPublishResult publishResult)
    {
        FollowUpMonitoringStatusText.Text = publishResult.StatusText;
        FollowUpMonitoringSummaryText.Text = publishResult.Summary;
        FollowUpMonitoringBadgeText.Text = publishResult.State switch
        {
            DriverRecommendationFollowUpMonitoringPublishState.MonitoringPaused => "PAUSED",
            DriverRecommendationFollowUpMonitoringPublishState.UpgradeRequired => "PLUS",
            DriverRecommendationFollowUpMonitoringPublishState.Failed => "UNAVAILABLE",
            _ => publishResult.CreatedCount > 0
                ? "CREATED"
                : publishResult.ResolvedCount > 0
                    ? "RESOLVED"
                    : publishResult.DuplicateSuppressedCount > 0
                        ? "ACTIVE"
                        : "QUIET"
        };
        // The eligible count comes from the evaluation, while the create, resolve and published
        // counts come from the publish result, so the two can differ.
        FollowUpMonitoringEligibleCountText.Text = evaluation.CreateCount.ToString();
        FollowUpMonitoringCreateCountText.Text = publishResult.RequestedCreateCount.ToString();
        FollowUpMonitoringResolveCountText.Text = publishResult.RequestedResolveCount.ToString();
        FollowUpMonitoringPublishedCountText.Text = publishResult.PublishedThisRun.ToString();
    }

    /// <summary>
    /// Resets only the monitoring panel; the follow-up records and their cache are left as they
    /// were.
    /// </summary>
    private void RenderRecommendationFollowUpMonitoringUnavailable(string errorMessage)
    {
        FollowUpMonitoringStatusText.Text = "Unavailable";
        FollowUpMonitoringSummaryText.Text = $"Follow-Up state remains available, but the optional Monitoring reminder integration could not be evaluated: {LimitText(errorMessage, 180)}";
        FollowUpMonitoringBadgeText.Text = "UNAVAILABLE";
        FollowUpMonitoringEligibleCountText.Text = "—";
        FollowUpMonitoringCreateCountText.Text = "—";
        FollowUpMonitoringResolveCountText.Text = "—";
        FollowUpMonitoringPublishedCountText.Text = "—";
    }

    /// <summary>
    /// Caches the result, then sets the badge by precedence: overdue, then due today, then
    /// scheduled, otherwise CLEAR.
    /// </summary>
    private void RenderRecommendationFollowUps(DriverRecommendationFollowUpsResult followUps)
    {
        _lastRecommendationFollowUps = followUps;

        RecommendationFollowUpsStatusText.Text = followUps.StatusText;
        RecommendationFollowUpsSummaryText.Text = followUps.Summary;
        RecommendationFollowUpsBadgeText.Text = followUps.OverdueCount > 0
            ? "OVERDUE"
            : followUps.DueTodayCount > 0
                ? "DUE TODAY"
                : followUps.ScheduledCount > 0
                    ? "SCHEDULED"
                    : "CLEAR";
        RecommendationFollowUpsScheduledCountText.Text = followUps.ScheduledCount.ToString();
        RecommendationFollowUpsUpcomingCountText.Text = followUps.UpcomingCount.ToString();
        RecommendationFollowUpsDueTodayCountText.Text = followUps.DueTodayCount.ToString();
        RecommendationFollowUpsOverdueCountText.Text = followUps.OverdueCount.ToString();
        RecommendationFollowUpsReminderOnCountText.Text = followUps.MonitoringReminderEnabledCount.ToString();
        RecommendationFollowUpsReminderOffCountText.Text = followUps.MonitoringReminderDisabledCount.ToString();
        RecommendationFollowUpsReminderReadyCountText.Text = followUps.MonitoringReminderReadyCount.ToString();
        RecommendationFollowUpsMonitoringActiveCountText.Text = followUps.ActiveMonitoringReminderCount.ToString();
        RecommendationFollowUpsStorageText.Text = followUps.StoragePath;

        // OrderedRecords is read once into a local, so binding and both visibility checks use the
        // same collection.
        var orderedRecords = followUps.OrderedRecords;
        RecommendationFollowUpsItemsControl.ItemsSource = orderedRecords;
        RecommendationFollowUpsEmptyText.Visibility = orderedRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendationFollowUpsItemsControl.Visibility = orderedRecords.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clears the cache so it no longer holds an earlier result, unbinds the list, and shows the
    /// error in the empty text.
    /// </summary>
    private void RenderRecommendationFollowUpsUnavailable(string errorMessage)
    {
        _lastRecommendationFollowUps = null;
        RecommendationFollowUpsStatusText.Text = "Unavailable";
        RecommendationFollowUpsSummaryText.Text = "GalnoNor could not load the optional local recommendation follow-up file. Driver & Update Health, recommendation workflow, Decision Notes, lifecycle, Monitoring, and Windows Update remain independent from follow-up dates.";
        RecommendationFollowUpsBadgeText.Text = "UNAVAILABLE";
        RecommendationFollowUpsScheduledCountText.Text = "—";
        RecommendationFollowUpsUpcomingCountText.Text = "—";
        RecommendationFollowUpsDueTodayCountText.Text = "—";
        RecommendationFollowUpsOverdueCountText.Text = "—";
        RecommendationFollowUpsReminderOnCountText.Text = "—";
        RecommendationFollowUpsReminderOffCountText.Text = "—";
        RecommendationFollowUpsReminderReadyCountText.Text = "—";
        RecommendationFollowUpsMonitoringActiveCountText.Text = "—";
        RecommendationFollowUpsItemsControl.ItemsSource = null;
        RecommendationFollowUpsEmptyText.Text = $"Follow-ups unavailable: {LimitText(errorMessage, 180)}";
        RecommendationFollowUpsEmptyText.Visibility = Visibility.Visible;
        RecommendationFollowUpsItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Caches the notes, then shows NOTES when any note is active, AUDIT when there are only audit
    /// events, otherwise EMPTY.
    /// </summary>
    private void RenderDecisionNotes(DriverRecommendationDecisionNotesResult notes)
    {
        _lastDecisionNotes = notes;

        DecisionNotesStatusText.Text = notes.StatusText;
        DecisionNotesSummaryText.Text = notes.Summary;
        DecisionNotesBadgeText.Text = notes.ActiveNoteCount > 0
            ? "NOTES"
            : notes.AuditEventCount > 0
                ? "AUDIT"
                : "EMPTY";
        DecisionNotesActiveCountText.Text = notes.ActiveNoteCount.ToString();
        DecisionNotesRecordCountText.Text = notes.RecordCount.ToString();
        DecisionNotesAuditCountText.Text = notes.AuditEventCount.ToString();
        DecisionNotesStorageText.Text = notes.StoragePath;

        // Binds Records directly; its count alone decides whether the list or the empty text is
        // shown.
        DecisionNotesItemsControl.ItemsSource = notes.Records;
        DecisionNotesEmptyText.Visibility = notes.Records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DecisionNotesItemsControl.Visibility = notes.Records.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderDecisionNotesUnavailable(string errorMessage)
    {
        // Clearing the cache keeps a stale notes result from outliving the failed load.
        _lastDecisionNotes = null;
        DecisionNotesStatusText.Text = "Unavailable";
        DecisionNotesSummaryText.Text = "GalnoNor could not load the optional local decision-notes file. Driver & Update Health, recommendation workflow, lifecycle, Monitoring, and Windows Update remain independent from decision notes.";
        DecisionNotesBadgeText.Text = "UNAVAILABLE";
        DecisionNotesActiveCountText.Text = "—";
        DecisionNotesRecordCountText.Text = "—";
        DecisionNotesAuditCountText.Text = "—";
        DecisionNotesItemsControl.ItemsSource = null;
        DecisionNotesEmptyText.Text = $"Decision notes unavailable: {LimitText(errorMessage, 180)}";
        DecisionNotesEmptyText.Visibility = Visibility.Visible;
        DecisionNotesItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Leaves _lastRecommendationWorkflow as it was, so the copy handler can still find items from
    /// the last successful render.
    /// </summary>
    private void RenderRecommendationWorkflowUnavailable(string errorMessage)
    {
        RecommendationWorkflowStatusText.Text = "Unavailable";
        RecommendationWorkflowSummaryText.Text = "GalnoNor could not load the local Driver Recommendation workflow. Driver & Update Health and all recommendation evidence remain independent from this optional local workflow.";
        RecommendationWorkflowBadgeText.Text = "UNAVAILABLE";
        RecommendationWorkflowCurrentCountText.Text = "—";
        RecommendationWorkflowReviewCountText.Text = "—";
        RecommendationWorkflowWaitingCountText.Text = "—";
        RecommendationWorkflowObservedCountText.Text = "—";
        RecommendationWorkflowActiveSurfaceCountText.Text = "—";
        RecommendationWorkflowSnoozedCountText.Text = "—";
        RecommendationWorkflowDismissedCountText.Text = "—";
        // Both lists are unbound and the deferred empty text is shown, so no earlier items remain
        // visible beside the error.
        RecommendationWorkflowItemsControl.ItemsSource = null;
        RecommendationWorkflowDeferredItemsControl.ItemsSource = null;
        RecommendationWorkflowDeferredEmptyText.Visibility = Visibility.Visible;
        RecommendationWorkflowDeferredItemsControl.Visibility = Visibility.Collapsed;
        // The error message goes into the active list's empty text, which is made visible while
        // that list is collapsed.
        RecommendationWorkflowEmptyText.Text = $"Recommendation workflow unavailable: {LimitText(errorMessage, 180)}";
        RecommendationWorkflowEmptyText.Visibility = Visibility.Visible;
        RecommendationWorkflowItemsControl.Visibility = Visibility.Collapsed;
    }
}
