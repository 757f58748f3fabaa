/*
 * Fills the guidance, recommendation lifecycle, lifecycle archive and recommendation monitoring
 * sections of the Driver & Update page, and handles the buttons for copying the workflow summary,
 * showing change tracking, follow-up dates and decision notes. Each section has a Render method
 * that writes status, summary, a badge and counts, then binds a freshly built list of
 * DriverAndUpdateDisplayItem to an ItemsControl and shows either that list or its empty text. Each
 * section also has an Unavailable counterpart that resets the same controls to placeholders and
 * shows the error message. The button handlers read a recommendation key from the button's Tag and
 * use the page state _lastRecommendationWorkflow and _lastDecisionNotes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class DriverAndUpdateHealthPage : Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector {

        /// <summary>
        /// Match confidence is checked before the version comparison, so only High confidence ever
        /// shows a comparison badge. For example, Moderate with OfferedAppearsNewer gives
        /// "CANDIDATE". Any confidence other than High or Moderate gives "UNRESOLVED". With High
        /// confidence, any comparison value not listed falls through to "EXACT MATCH".
        /// </summary>
        private static string GetVersionIntelligenceBadge(DriverVersionIntelligenceItem item)
        {
            if (item.MatchConfidence != DriverMatchConfidence.High)
            {
                return item.MatchConfidence == DriverMatchConfidence.Moderate
                    ? "CANDIDATE"
                    : "UNRESOLVED";
            }

            return item.VersionComparison switch
            {
                DriverVersionComparison.OfferedAppearsNewer => "NEWER EVIDENCE",
                DriverVersionComparison.Same => "SAME VERSION",
                DriverVersionComparison.InstalledAppearsNewer => "INSTALLED NEWER",
                _ => "EXACT MATCH"
            };
        }

        private void RenderGuidance(DriverAndUpdateGuidanceResult guidance)
        {
            GuidanceStatusText.Text = guidance.StatusText;
            GuidanceSummaryText.Text = guidance.Summary;
            // The badge takes the first non-zero count in the order recommended, review, optional.
            // For example, 0 recommended, 2 review and 5 optional gives "REVIEW". When all three
            // are zero the badge is "CLEAR", even if InformationCount is above zero.
            GuidanceBadgeText.Text = guidance.RecommendedCount > 0
                ? "RECOMMENDED"
                : guidance.ReviewCount > 0
                    ? "REVIEW"
                    : guidance.OptionalCount > 0
                        ? "OPTIONAL"
                        : "CLEAR";

            GuidanceRecommendedCountText.Text = guidance.RecommendedCount.ToString();
            GuidanceReviewCountText.Text = guidance.ReviewCount.ToString();
            GuidanceOptionalCountText.Text = guidance.OptionalCount.ToString();
            GuidanceInformationCountText.Text = guidance.InformationCount.ToString();

            // ToList materializes the projection once, so the same list feeds ItemsSource and both
            // Count checks below. The priority text is upper-cased with the invariant culture, so
            // the badge does not change with the user's culture.
            var displayItems = guidance.Items.Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.WhyItMatters, Detail = item.NextStep, Meta = BuildGuidanceMeta(item),
                Badge = item.PriorityText.ToUpperInvariant()
            }).ToList();

            GuidanceItemsControl.ItemsSource = displayItems;
            // The empty text and the list are switched as a pair, so exactly one of them is
            // visible.
            GuidanceEmptyText.Visibility = displayItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GuidanceItemsControl.Visibility = displayItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds a multi-line meta block joined with "\n". Null or whitespace-only evidence fields
        /// add no line. When nothing qualifies, the result is an empty string.
        /// </summary>
        private static string BuildGuidanceMeta(DriverAndUpdateGuidanceItem item)
        {
            var parts = new List<string>();

            // NotApplicable confidence hides both the confidence line and its reason, because the
            // reason is only checked inside this branch.
            if (item.Confidence != DriverAndUpdateGuidanceConfidence.NotApplicable)
            {
                parts.Add($"Confidence: {item.ConfidenceText}");

                if (!string.IsNullOrWhiteSpace(item.ConfidenceReason))
                {
                    parts.Add(item.ConfidenceReason);
                }
            }

            if (!string.IsNullOrWhiteSpace(item.InstalledEvidence))
            {
                parts.Add($"Installed: {item.InstalledEvidence}");
            }

            if (!string.IsNullOrWhiteSpace(item.OfferedEvidence))
            {
                parts.Add($"Offered: {item.OfferedEvidence}");
            }

            if (!string.IsNullOrWhiteSpace(item.EvidenceSource))
            {
                parts.Add($"Evidence: {item.EvidenceSource}");
            }

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Clears ItemsSource so items from an earlier successful render do not stay bound. Every
        /// count is reset to "0", and the error is passed through LimitText with 180 before it goes
        /// into the empty text.
        /// </summary>
        private void RenderGuidanceUnavailable(string errorMessage)
        {
            GuidanceStatusText.Text = "Unavailable";
            GuidanceSummaryText.Text = "GalnoNor could not generate Driver & Update recommended actions because the evidence collection did not complete.";
            GuidanceBadgeText.Text = "UNAVAILABLE";
            GuidanceRecommendedCountText.Text = "0";
            GuidanceReviewCountText.Text = "0";
            GuidanceOptionalCountText.Text = "0";
            GuidanceInformationCountText.Text = "0";
            GuidanceItemsControl.ItemsSource = null;
            GuidanceEmptyText.Text = $"Guidance unavailable: {LimitText(errorMessage, 180)}";
            GuidanceEmptyText.Visibility = Visibility.Visible;
            GuidanceItemsControl.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The badge takes the first non-zero count in the order resolution evidence, needs
        /// validation, changed, returned, active. For example, 1 active and 1 returned gives
        /// "RETURNED". With all counts at zero the badge is "CLEAR".
        /// </summary>
        private void RenderRecommendationLifecycle(DriverRecommendationLifecycleResult lifecycle)
        {
            RecommendationLifecycleStatusText.Text = lifecycle.StatusText;
            RecommendationLifecycleSummaryText.Text = lifecycle.Summary;
            RecommendationLifecycleBadgeText.Text = lifecycle.ResolutionEvidenceCount > 0
                ? "RESOLUTION EVIDENCE"
                : lifecycle.NeedsValidationCount > 0
                    ? "NEEDS VALIDATION"
                    : lifecycle.ChangedCount > 0
                        ? "CHANGED"
                        : lifecycle.ReturnedCount > 0
                            ? "RETURNED"
                            : lifecycle.ActiveCount > 0
                                ? "ACTIVE"
                                : "CLEAR";

            RecommendationLifecycleActiveCountText.Text = lifecycle.ActiveCount.ToString();
            RecommendationLifecycleChangedCountText.Text = lifecycle.ChangedCount.ToString();
            RecommendationLifecycleValidationCountText.Text = lifecycle.NeedsValidationCount.ToString();
            RecommendationLifecycleResolutionCountText.Text = lifecycle.ResolutionEvidenceCount.ToString();
            RecommendationLifecycleReturnedCountText.Text = lifecycle.ReturnedCount.ToString();

            // Detail puts evidence and next step on two lines. Meta joins confidence, both version
            // texts and the current-offer flag with bullets, and the flag is shown as "Yes" or
            // "No".
            var displayItems = lifecycle.Items.Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title, Summary = item.Summary,
                Detail = $"Evidence: {item.Evidence}\nNext step: {item.NextStep}",
                Meta = $"Lifecycle evidence: {item.Confidence} • Installed: {item.InstalledVersionText} • Offered: {item.OfferedVersionText} • Current offer: {(item.IsCurrentOffer ? "Yes" : "No")}", Badge = item.BadgeText
            }).ToList();

            RecommendationLifecycleItemsControl.ItemsSource = displayItems;
            // The same paired toggle as in guidance: with no lifecycle items only the empty text
            // shows.
            RecommendationLifecycleEmptyText.Visibility = displayItems.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            RecommendationLifecycleItemsControl.Visibility = displayItems.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Mirrors RenderGuidanceUnavailable for the lifecycle section. All five counts become "0"
        /// and the list is unbound, and the error goes through LimitText with 180.
        /// </summary>
        private void RenderRecommendationLifecycleUnavailable(string errorMessage)
        {
            RecommendationLifecycleStatusText.Text = "Unavailable";
            RecommendationLifecycleSummaryText.Text = "GalnoNor could not build the user-facing recommendation lifecycle. Live Driver & Update Health remains available and System Health is unchanged.";
            RecommendationLifecycleBadgeText.Text = "UNAVAILABLE";
            RecommendationLifecycleActiveCountText.Text = "0";
RecommendationLifecycleChangedCountText.Text = "0";
RecommendationLifecycleValidationCountText.Text = "0";
RecommendationLifecycleResolutionCountText.Text = "0";
RecommendationLifecycleReturnedCountText.Text = "0";
RecommendationLifecycleItemsControl.ItemsSource = null;
RecommendationLifecycleEmptyText.Text = $"Recommendation lifecycle unavailable: {LimitText(errorMessage, 180)}";
RecommendationLifecycleEmptyText.Visibility = Visibility.Visible;
            RecommendationLifecycleItemsControl.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Establishing a baseline takes precedence over new events. For example, a baseline run
        /// that added 12 events still shows "BASELINE". Without a baseline, 0 added events gives
        /// "CURRENT" and any positive number gives "UPDATED".
        /// </summary>
        private void RenderRecommendationLifecycleArchive(DriverRecommendationLifecycleArchiveResult archive)
        {
            LifecycleArchiveStatusText.Text = archive.StatusText;
            LifecycleArchiveSummaryText.Text = archive.Summary;
            LifecycleArchiveBadgeText.Text = archive.ArchiveBaselineEstablished
                ? "BASELINE"
                : archive.EventsAddedThisRun > 0
                    ? "UPDATED"
                    : "CURRENT";
            LifecycleArchiveEventCountText.Text = archive.EventCount.ToString();
            LifecycleArchiveTrackedCountText.Text = archive.TrackedRecommendationCount.ToString();
            LifecycleArchiveResolutionCountText.Text = archive.ResolutionEvidenceCount.ToString();
            LifecycleArchiveThisRunText.Text = archive.EventsAddedThisRun.ToString();

            // Recent events and resolution archive entries are each copied field by field into
            // display items. Each list has its own empty text and its own visibility toggle.
            var recentDisplayItems = archive.RecentEvents.Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.Summary,
                Detail = item.Detail,
                Meta = item.Meta,
                Badge = item.Badge
            }).ToList();

            LifecycleArchiveRecentItemsControl.ItemsSource = recentDisplayItems;
            LifecycleArchiveRecentEmptyText.Visibility = recentDisplayItems.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            LifecycleArchiveRecentItemsControl.Visibility = recentDisplayItems.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;

            var resolutionDisplayItems = archive.ResolutionArchive.Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.Summary,
                Detail = item.Detail,
                Meta = item.Meta,
                Badge = item.Badge
            }).ToList();

            LifecycleArchiveResolutionItemsControl.ItemsSource = resolutionDisplayItems;
            LifecycleArchiveResolutionEmptyText.Visibility = resolutionDisplayItems.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            LifecycleArchiveResolutionItemsControl.Visibility = resolutionDisplayItems.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The storage path is shown only when ArchiveAvailable is true; otherwise the text is
            // just "Unavailable".
            LifecycleArchiveStorageText.Text = archive.ArchiveAvailable
                ? $"Ready • {archive.StoragePath}"
                : "Unavailable";
            // This retention and field text is a fixed string and is not read from the archive
            // result.
            LifecycleArchiveStorageDetailText.Text = "Retention: 180 days • Maximum: 500 events. Stored fields are limited to an opaque recommendation hash, display name, lifecycle state/transition, installed/offered version text, current-offer flag, confidence, reason code, and timestamp. Raw PnP IDs, hardware IDs, compatible IDs, device instance IDs, matched identifiers, and serial numbers are not written to this archive.";
        }

        /// <summary>
        /// Here the event, tracked and resolution counts show "—" rather than "0", because the
        /// archive could not be evaluated. This-run stays "0", since no events were added. Both
        /// lists are unbound and their empty texts are shown.
        /// </summary>
        private void RenderRecommendationLifecycleArchiveUnavailable(string errorMessage)
        {
            LifecycleArchiveStatusText.Text = "Unavailable";
            LifecycleArchiveSummaryText.Text = "GalnoNor could not evaluate the local lifecycle archive. Live Driver & Update Health and the current production lifecycle remain available.";
            LifecycleArchiveBadgeText.Text = "UNAVAILABLE";
            LifecycleArchiveEventCountText.Text = "—";
            LifecycleArchiveTrackedCountText.Text = "—";
            LifecycleArchiveResolutionCountText.Text = "—";
            LifecycleArchiveThisRunText.Text = "0";
            LifecycleArchiveRecentItemsControl.ItemsSource = null;
            LifecycleArchiveRecentEmptyText.Text = $"Lifecycle archive unavailable: {LimitText(errorMessage, 180)}";
            LifecycleArchiveRecentEmptyText.Visibility = Visibility.Visible;
            LifecycleArchiveRecentItemsControl.Visibility = Visibility.Collapsed;
            LifecycleArchiveResolutionItemsControl.ItemsSource = null;
            LifecycleArchiveResolutionEmptyText.Text = "Resolution archive is unavailable because lifecycle-archive storage could not be evaluated.";
            LifecycleArchiveResolutionEmptyText.Visibility = Visibility.Visible;
            LifecycleArchiveResolutionItemsControl.Visibility = Visibility.Collapsed;
            LifecycleArchiveStorageText.Text = "Unavailable";
            LifecycleArchiveStorageDetailText.Text = "Archive failure does not change current recommendation lifecycle, Driver & Update Health, System Health, or Monitoring.";
        }
        /// <summary>
        /// Combines the evaluation, which decides what should happen, with the publish result,
        /// which reports what was published. The summary is the two summaries joined by a space.
        /// </summary>
        private void RenderRecommendationMonitoring(
            DriverRecommendationMonitoringEvaluation evaluation,
            DriverRecommendationMonitoringPublishResult publishResult)
        {
            RecommendationMonitoringStatusText.Text = publishResult.StatusText;
            RecommendationMonitoringSummaryText.Text = $"{evaluation.Summary} {publishResult.Summary}";
            // Only the Active state looks at the evaluation: with actions the badge is "ACTIVE",
            // without them "QUIET". Any state not listed shows "NOT EVALUATED".
            RecommendationMonitoringBadgeText.Text = publishResult.State switch
            {
                DriverRecommendationMonitoringPublishState.Active => evaluation.HasActions ? "ACTIVE" : "QUIET",
                DriverRecommendationMonitoringPublishState.MonitoringPaused => "PAUSED",
                DriverRecommendationMonitoringPublishState.UpgradeRequired => "PLUS REQUIRED",
                DriverRecommendationMonitoringPublishState.Failed => "UNAVAILABLE",
                _ => "NOT EVALUATED"
            };
            RecommendationMonitoringSourceCountText.Text = evaluation.SourceEventCount.ToString();
            RecommendationMonitoringCreateCountText.Text = evaluation.CreateCount.ToString();
            RecommendationMonitoringResolveCountText.Text = evaluation.ResolveCount.ToString();
            // Create and resolve counts come from the evaluation, while the published count is the
            // publish result's created plus resolved. For example, 2 created and 1 resolved show
            // "3", even if the evaluation planned a different number.
            RecommendationMonitoringPublishedCountText.Text = (publishResult.CreatedCount + publishResult.ResolvedCount).ToString();

            // Any action other than CreateOrUpdate is shown with the resolve text, and only the
            // create text includes severity.
            var items = evaluation.Candidates.Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.Message,
                Detail = item.Action == DriverRecommendationMonitoringActionKind.CreateOrUpdate
                    ? $"Monitoring action: Create • Severity: {item.Severity}"
                    : "Monitoring action: Resolve matching prior lifecycle alert",
                Meta = $"Lifecycle state: {item.SourceState} • " +
                       "Dedupe key is derived from the opaque recommendation identity.",
                Badge = item.BadgeText
            }).ToList();

            RecommendationMonitoringItemsControl.ItemsSource = items;
            // The empty text is set on every render, but it is only visible when there are no
            // candidates. Zero source events is checked first, then no actions. The last message
            // covers source events with HasActions set but no candidates.
            RecommendationMonitoringItemsEmptyText.Text = evaluation.SourceEventCount == 0
                ? "No new lifecycle archive event was written, so no Driver Recommendation Monitoring action was generated."
                : !evaluation.HasActions
                    ? "Only Active/Changed lifecycle history was archived. Those states intentionally remain quiet in Monitoring."
                    : "No Driver Recommendation Monitoring actions were generated.";
            RecommendationMonitoringItemsEmptyText.Visibility = items.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            RecommendationMonitoringItemsControl.Visibility = items.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void RenderRecommendationMonitoringUnavailable(string errorMessage)
        {
            RecommendationMonitoringStatusText.Text = "Unavailable";
            RecommendationMonitoringSummaryText.Text = "GalnoNor could not evaluate Driver Recommendation Monitoring integration. Current Driver & Update Health, lifecycle, and archive evidence remain independent from Monitoring publication.";
            RecommendationMonitoringBadgeText.Text = "UNAVAILABLE";
            RecommendationMonitoringSourceCountText.Text = "—";
            RecommendationMonitoringCreateCountText.Text = "—";
            RecommendationMonitoringResolveCountText.Text = "—";
            RecommendationMonitoringPublishedCountText.Text = "0";
            RecommendationMonitoringItemsControl.ItemsSource = null;
            RecommendationMonitoringItemsEmptyText.Text = $"Lifecycle Monitoring unavailable: {LimitText(errorMessage, 180)}";
            RecommendationMonitoringItemsEmptyText.Visibility = Visibility.Visible;
            RecommendationMonitoringItemsControl.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Requires an earlier collection run, because the clipboard text is built from
        /// _lastRecommendationWorkflow. Failures while building the text or writing it to the
        /// clipboard are shown in the banner instead of being thrown from the handler.
        /// </summary>
        private void CopyWorkflowSummaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastRecommendationWorkflow is null)
            {
                StatusBannerText.Text = "Run Driver & Update collection before copying the workflow summary.";
                return;
            }

            try
            {
                var text = _recommendationReviewActionService
                    .BuildWorkflowSummaryClipboardText(_lastRecommendationWorkflow);
                CopyTextToClipboard(text);
                StatusBannerText.Text = "Driver Recommendation workflow summary copied to the clipboard. Raw device identifiers are not included.";
            }
            catch (Exception ex)
            {
                StatusBannerText.Text = $"Workflow summary could not be copied: {LimitText(ex.Message, 180)}";
            }
        }

        /// <summary>
        /// Scrolls the change-tracking anchor into view. It does not reload any data.
        /// </summary>
        private void ViewRecommendationHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            RecommendationTrackingAnchor.StartBringIntoView();
            StatusBannerText.Text = "Showing Driver Recommendation Change Tracking.";
        }
        /// <summary>
        /// The button's Tag must be a non-blank string key. A missing, non-string or blank Tag is
        /// reported in the banner, and no dialog opens.
        /// </summary>
        private async void RecommendationFollowUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string recommendationKey
                || string.IsNullOrWhiteSpace(recommendationKey))
            {
                StatusBannerText.Text = "The selected recommendation could not be identified for a follow-up date.";
                return;
            }

            // The button's XamlRoot is passed along so the dialog can attach to the same window as
            // the clicked button.
            await ShowFollowUpDialogAsync(recommendationKey, button.XamlRoot);
        }

        /// <summary>
        /// Unlike the follow-up button, a bad Tag here returns without any message.
        /// </summary>
        private async void RecommendationFollowUpClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string recommendationKey
                || string.IsNullOrWhiteSpace(recommendationKey))
            {
                return;
            }

            // The button stays disabled while the clear is awaited, so repeated clicks cannot
            // start a second clear. The finally block turns it back on after success or failure.
            button.IsEnabled = false;

            try
            {
                var records = await _recommendationFollowUpService.ClearFollowUpAsync(
                    recommendationKey);

                // The follow-up list is rendered before monitoring is applied. If the monitoring
                // step throws, the cleared list is already shown and the banner reports the error.
                RenderRecommendationFollowUps(records);
                await ApplyRecommendationFollowUpMonitoringAsync(records);
                StatusBannerText.Text = "Cleared the local Driver Recommendation follow-up. Any matching Follow-Up Monitoring reminder was resolved if present. No driver, health, lifecycle, or Windows Update state changed.";
            }
            catch (Exception ex)
            {
                StatusBannerText.Text = $"Follow-up date could not be cleared: {LimitText(ex.Message, 180)}";
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The display name is resolved before the dialog opens, so the dialog can name the
        /// recommendation even when the workflow has no entry for it.
        /// </summary>
        private async void RecommendationDecisionNoteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string recommendationKey
                || string.IsNullOrWhiteSpace(recommendationKey))
            {
                StatusBannerText.Text = "The selected recommendation could not be identified for a decision note.";
                return;
            }

            var displayName = ResolveRecommendationDisplayName(recommendationKey);
            await ShowSavedDecisionNoteDialogAsync(recommendationKey, displayName, button.XamlRoot);
        }

        /// <summary>
        /// As with follow-ups, a bad Tag exits with no message. The display name is resolved before
        /// the button is disabled and is passed both to the notes service and to the banner text.
        /// </summary>
        private async void RecommendationDecisionNoteClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string recommendationKey
                || string.IsNullOrWhiteSpace(recommendationKey))
            {
                return;
            }

            var displayName = ResolveRecommendationDisplayName(recommendationKey);
            button.IsEnabled = false;

            try
            {
                var records = await _recommendationDecisionNotesService.ClearNoteAsync(
                    recommendationKey,
                    displayName);

                RenderDecisionNotes(records);
                StatusBannerText.Text = $"Cleared the local decision note for {displayName}. Note-change audit metadata remains local; no driver, health, lifecycle, Monitoring, or Windows Update state changed.";
            }
            catch (Exception ex)
            {
                StatusBannerText.Text = $"Decision note could not be cleared: {LimitText(ex.Message, 180)}";
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The key is looked up in the last workflow first, then in the last decision notes, using
        /// an ordinal and case-sensitive match. Names that are null or whitespace-only are skipped.
        /// For example, a workflow entry with a blank name and a note named "Audio" gives "Audio";
        /// with neither the result is "Driver recommendation".
        /// </summary>
        private string ResolveRecommendationDisplayName(string recommendationKey)
        {
            // If _lastRecommendationWorkflow is null, or no item matches, the null-conditional
            // chain yields null and the decision-notes lookup is used next.
            var workflowName = _lastRecommendationWorkflow?.Items.FirstOrDefault(item =>
                    string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal))
                ?.DeviceName;

            if (!string.IsNullOrWhiteSpace(workflowName))
            {
                return workflowName;
            }

            var noteName = _lastDecisionNotes?.Records.FirstOrDefault(item =>
                    string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal))
                ?.DisplayName;

            return string.IsNullOrWhiteSpace(noteName) ? "Driver recommendation" : noteName;
        }
    }
}
