/*
 * Fills the recommendation-tracking, post-change resolution and System Health integration-preview
 * panels of the Driver & Update Health page from their result objects. Each panel has a matching
 * Unavailable method that writes fixed placeholder text and an error excerpt instead. Every list
 * section follows one pattern: project the model items into DriverAndUpdateDisplayItem, bind them
 * as ItemsSource, then show either the empty-state text or the list, depending on the item count.
 * RenderFailure resets the main collection panels and puts a single source entry carrying the
 * exception message. The static helpers build " • "-joined row strings, map health states to badge
 * words, and shorten error text through LimitText.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class DriverAndUpdateHealthPage : Page
{
    /// <summary>
    /// Copies a tracking result into the panel's text blocks and two lists. It evaluates nothing
    /// itself and only reflects flags and counts already computed in the result.
    /// </summary>
    private void RenderRecommendationTracking(DriverRecommendationTrackingResult tracking)
    {
        RecommendationTrackingStatusText.Text = tracking.StatusText;
        RecommendationTrackingSummaryText.Text = tracking.Summary;
        // Baseline takes precedence over everything else. Otherwise the badge reads CHANGED when
        // any of new, returned, changed or disappeared is nonzero. For example, NewOfferCount 0
        // and ReturnedCount 1 give CHANGED, and all four at zero give STABLE. UnchangedCount plays
        // no part in the badge.
        RecommendationTrackingBadgeText.Text = tracking.IsBaseline
            ? "BASELINE"
            : (tracking.NewOfferCount + tracking.ReturnedCount + tracking.ChangedCount + tracking.DisappearedCount) > 0
                ? "CHANGED"
                : "STABLE";

        RecommendationSnapshotCountText.Text = tracking.SnapshotCount.ToString();
        RecommendationHistorySpanText.Text = tracking.HistorySpanText;
        RecommendationCurrentOffersText.Text = tracking.CurrentOfferCount.ToString();
        // The 30-minute wording below is fixed text. No throttle is checked here; only the
        // SnapshotSaved flag picks which sentence is shown.
        RecommendationThisRunText.Text = tracking.SnapshotSaved ? "Saved" : "No duplicate";
        RecommendationThisRunDetailText.Text = tracking.SnapshotSaved
            ? "State changed or the 30-minute unchanged-state throttle expired."
            : "Unchanged state inside the 30-minute throttle window.";

        RecommendationNewCountText.Text = tracking.NewOfferCount.ToString();
        RecommendationChangedCountText.Text = tracking.ChangedCount.ToString();
        RecommendationDisappearedCountText.Text = tracking.DisappearedCount.ToString();
        RecommendationUnchangedCountText.Text = tracking.UnchangedCount.ToString();

        // Each change row gets the same fixed Meta line. The list is materialized so the count
        // checks below read the same items that get bound.
        List<DriverAndUpdateDisplayItem> changeItems = tracking.Changes
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.Summary,
                Detail = item.Detail,
                Meta = "Local normalized recommendation history",
                Badge = item.BadgeText
            })
            .ToList();

        RecommendationChangesItemsControl.ItemsSource = changeItems;
        // The empty text and the list are toggled as a pair, so exactly one of them is visible.
        RecommendationChangesEmptyText.Visibility = changeItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendationChangesItemsControl.Visibility = changeItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The title is the capture time in local time, using the short date/time "g" pattern of
        // the current culture. An entry is LATEST when its CapturedAt equals the first timeline
        // entry's, so the first entry is taken as the newest. Any other entry with that identical
        // timestamp is also marked LATEST.
        List<DriverAndUpdateDisplayItem> timelineItems = tracking.Timeline
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.CapturedAt.ToLocalTime().ToString("g"),
                Summary = item.Summary,
                Meta = "Normalized snapshot",
                Badge = item.CapturedAt == tracking.Timeline.FirstOrDefault()?.CapturedAt
                    ? "LATEST"
                    : "HISTORY"
            })
            .ToList();

        RecommendationTimelineItemsControl.ItemsSource = timelineItems;
        RecommendationTimelineEmptyText.Visibility = timelineItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendationTimelineItemsControl.Visibility = timelineItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The storage path is shown only when history is available.
        RecommendationStorageText.Text = tracking.HistoryAvailable
            ? $"Ready • {tracking.StoragePath}"
            : "Unavailable";
        // This privacy statement is fixed text and is written whatever the tracking result
        // contains.
        RecommendationStorageDetailText.Text =
            "Stored locally: hashed offer/device identities, display names, installed versions, " +
            "title-reported offered versions, match confidence, comparison state, and timestamps. Raw PnP IDs, " +
            "hardware IDs, compatible IDs, device instance IDs, and serial numbers are not written to this history file.";
    }

    /// <summary>
    /// Puts the tracking panel into a placeholder state. Snapshot and offer counts show a dash,
    /// while the four change counters show "0".
    /// </summary>
    private void RenderRecommendationTrackingUnavailable(string errorMessage)
    {
        RecommendationTrackingStatusText.Text = "Unavailable";
        RecommendationTrackingSummaryText.Text =
            "GalnoNor could not evaluate local driver recommendation history. Live Driver & Update evidence remains available and health classification is unchanged.";
        RecommendationTrackingBadgeText.Text = "UNAVAILABLE";
        RecommendationSnapshotCountText.Text = "—";
        RecommendationHistorySpanText.Text = "Unavailable";
        RecommendationCurrentOffersText.Text = "—";
        RecommendationThisRunText.Text = "Not saved";
        // LimitText substitutes a default sentence for a blank message and shortens long ones to
        // 180 characters plus an ellipsis.
        RecommendationThisRunDetailText.Text = LimitText(errorMessage, 180);

        RecommendationNewCountText.Text = "0";
        RecommendationChangedCountText.Text = "0";
        RecommendationDisappearedCountText.Text = "0";
        RecommendationUnchangedCountText.Text = "0";

        // Clearing ItemsSource drops the list bound by an earlier successful render, so stale rows
        // cannot reappear if visibility changes later.
        RecommendationChangesItemsControl.ItemsSource = null;
        // Only this method sets this empty-state text. RenderRecommendationTracking toggles its
        // visibility but does not write its Text.
        RecommendationChangesEmptyText.Text = "Recommendation history could not be evaluated.";
        RecommendationChangesEmptyText.Visibility = Visibility.Visible;
        RecommendationChangesItemsControl.Visibility = Visibility.Collapsed;

        RecommendationTimelineItemsControl.ItemsSource = null;
        RecommendationTimelineEmptyText.Visibility = Visibility.Visible;
        RecommendationTimelineItemsControl.Visibility = Visibility.Collapsed;

        RecommendationStorageText.Text = "Unavailable";
        RecommendationStorageDetailText.Text =
            "Live Driver & Update Health does not depend on recommendation-history storage.";
    }

    /// <summary>
    /// The badge is chosen in priority order. Any resolution evidence gives RESOLUTION EVIDENCE.
    /// Otherwise any needs-validation or returned item gives REVIEW. Otherwise any item still in
    /// the Baseline state gives WAITING, and failing all of these the badge is STABLE. For example,
    /// ResolutionEvidenceCount 0 with NeedsValidationCount 2 gives REVIEW even when Baseline items
    /// exist.
    /// </summary>
    private void RenderRecommendationResolution(DriverRecommendationResolutionResult resolution)
    {
        RecommendationResolutionStatusText.Text = resolution.StatusText;
        RecommendationResolutionSummaryText.Text = resolution.Summary;
        RecommendationResolutionBadgeText.Text = resolution.ResolutionEvidenceCount > 0
            ? "RESOLUTION EVIDENCE"
            : resolution.NeedsValidationCount > 0 || resolution.ReturnedCount > 0
                ? "REVIEW"
                : resolution.Items.Any(item => item.State == DriverRecommendationResolutionState.Baseline)
                    ? "WAITING"
                    : "STABLE";

        RecommendationResolvedCountText.Text = resolution.ResolutionEvidenceCount.ToString();
        RecommendationValidationCountText.Text = resolution.NeedsValidationCount.ToString();
        RecommendationReturnedCountText.Text = resolution.ReturnedCount.ToString();
        RecommendationStableCountText.Text = resolution.StableCount.ToString();

        // Detail puts evidence and next step on separate lines through the embedded newline.
        List<DriverAndUpdateDisplayItem> items = resolution.Items
            .Select(item => new DriverAndUpdateDisplayItem
            {
                Title = item.Title,
                Summary = item.Summary,
                Detail = $"Evidence: {item.Evidence}\nNext step: {item.NextStep}",
                Meta = $"Confidence: {item.Confidence}",
                Badge = item.BadgeText
            })
            .ToList();

        RecommendationResolutionItemsControl.ItemsSource = items;
        RecommendationResolutionEmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecommendationResolutionItemsControl.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Writes the resolution panel's placeholder state, with all four counters at "0" and the list
    /// cleared.
    /// </summary>
    private void RenderRecommendationResolutionUnavailable(string errorMessage)
    {
        RecommendationResolutionStatusText.Text = "Unavailable";
        RecommendationResolutionSummaryText.Text =
            "GalnoNor could not build post-change recommendation validation. Live Driver & Update Health remains available and System Health is unchanged.";
        RecommendationResolutionBadgeText.Text = "UNAVAILABLE";
        RecommendationResolvedCountText.Text = "0";
        RecommendationValidationCountText.Text = "0";
        RecommendationReturnedCountText.Text = "0";
        RecommendationStableCountText.Text = "0";
        RecommendationResolutionItemsControl.ItemsSource = null;
        // The error excerpt goes into the empty-state text, which is the only visible text in the
        // list area. Only this method writes that Text; RenderRecommendationResolution only
        // toggles its visibility.
        RecommendationResolutionEmptyText.Text = "Post-change validation unavailable: " + LimitText(errorMessage, 180);
        RecommendationResolutionEmptyText.Visibility = Visibility.Visible;
        RecommendationResolutionItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the integration-preview panel. The badge maps the three known states to fixed words,
    /// and any other state value shows UNKNOWN.
    /// </summary>
    private void RenderSystemHealthIntegrationPreview(DriverAndUpdateSystemHealthPreview preview)
    {
        IntegrationPreviewStatusText.Text = preview.ProposedStatusText;
        IntegrationPreviewBadgeText.Text = preview.ProposedState switch
        {
            DriverUpdateHealthState.Healthy => "HEALTHY",
            DriverUpdateHealthState.Observe => "OBSERVE",
            DriverUpdateHealthState.Attention => "ATTENTION",
            _ => "UNKNOWN"
        };
        IntegrationPreviewSummaryText.Text = preview.Summary;
        // Evidence reads Complete only when RequiredEvidenceComplete is set; any missing input
        // shows Partial.
        IntegrationEvidenceValueText.Text = preview.RequiredEvidenceComplete ? "Complete" : "Partial";
        IntegrationEvidenceDetailText.Text = preview.RequiredEvidenceComplete
            ? "Independent signature and restart evidence is readable."
            : "At least one independent integration input is unavailable.";
        // IncludedAttentionCount is shown only when an independent Attention rule exists.
        // Otherwise the value is "0" whatever that count holds.
        IntegrationAttentionRulesValueText.Text = preview.HasIndependentAttentionRule
            ? preview.IncludedAttentionCount.ToString()
            : "0";
        IntegrationAttentionRulesDetailText.Text = preview.HasIndependentAttentionRule
            ? "Independent Attention rules are defined."
            : "No independent Attention rule in Phase 6F4.";
        // The excluded value is the count of the same collection that fills the excluded list
        // below.
        IntegrationExcludedValueText.Text = preview.ExcludedDuplicateSignals.Count.ToString();
        IntegrationExcludedDetailText.Text = "Duplicate evidence streams kept out of aggregation.";
        IntegrationMonitoringValueText.Text = preview.ProactiveMonitoringEligible
            ? "Eligible"
            : "None";
        IntegrationMonitoringDetailText.Text = preview.ProactiveMonitoringEligible
            ? "An independent Attention transition can use proactive Monitoring."
            : "Existing proactive alerts are Attention-boundary alerts; this preview defines no independent Attention rule.";

        // All three lists go through CreateIntegrationDisplayItem. Select maps one-to-one, so the
        // source Count used in the visibility checks equals the bound list's length.
        IntegrationIncludedItemsControl.ItemsSource = preview.IncludedSignals
            .Select(CreateIntegrationDisplayItem)
            .ToList();
        IntegrationInformationalItemsControl.ItemsSource = preview.InformationalSignals
            .Select(CreateIntegrationDisplayItem)
            .ToList();
        IntegrationExcludedItemsControl.ItemsSource = preview.ExcludedDuplicateSignals
            .Select(CreateIntegrationDisplayItem)
            .ToList();

        // Each section's empty text and list are toggled as a pair off the same count.
        IntegrationIncludedEmptyText.Visibility = preview.IncludedSignals.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        IntegrationIncludedItemsControl.Visibility = preview.IncludedSignals.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        IntegrationInformationalEmptyText.Visibility = preview.InformationalSignals.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        IntegrationInformationalItemsControl.Visibility = preview.InformationalSignals.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        IntegrationExcludedEmptyText.Visibility = preview.ExcludedDuplicateSignals.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        IntegrationExcludedItemsControl.Visibility = preview.ExcludedDuplicateSignals.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Writes the preview panel's placeholder state. The error excerpt goes into the evidence
    /// detail line, and all three lists are cleared and collapsed.
    /// </summary>
    private void RenderSystemHealthIntegrationPreviewUnavailable(string errorMessage)
    {
        IntegrationPreviewStatusText.Text = "Unknown";
        IntegrationPreviewBadgeText.Text = "UNAVAILABLE";
        IntegrationPreviewSummaryText.Text =
            "GalnoNor could not build the validation-only System Health integration preview. Actual System Health remains unchanged.";
        IntegrationEvidenceValueText.Text = "Unknown";
        IntegrationEvidenceDetailText.Text = LimitText(errorMessage, 180);
        IntegrationAttentionRulesValueText.Text = "0";
        IntegrationAttentionRulesDetailText.Text = "No production integration was attempted.";
        IntegrationExcludedValueText.Text = "—";
        IntegrationExcludedDetailText.Text = "Preview unavailable.";
        IntegrationMonitoringValueText.Text = "None";
        IntegrationMonitoringDetailText.Text = "No Monitoring action was attempted.";

        IntegrationIncludedItemsControl.ItemsSource = null;
        IntegrationInformationalItemsControl.ItemsSource = null;
        IntegrationExcludedItemsControl.ItemsSource = null;
        IntegrationIncludedEmptyText.Visibility = Visibility.Visible;
        IntegrationIncludedItemsControl.Visibility = Visibility.Collapsed;
        IntegrationInformationalEmptyText.Visibility = Visibility.Visible;
        IntegrationInformationalItemsControl.Visibility = Visibility.Collapsed;
        IntegrationExcludedEmptyText.Visibility = Visibility.Visible;
        IntegrationExcludedItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Disposition decides first. Informational gives INFO and ExcludedDuplicate gives EXCLUDED.
    /// Only other dispositions fall through to the health-state mapping, so an excluded signal in
    /// the Attention state still reads EXCLUDED.
    /// </summary>
    private static DriverAndUpdateDisplayItem CreateIntegrationDisplayItem(
        DriverAndUpdateIntegrationSignal signal)
    {
        string badge = signal.Disposition switch
        {
            DriverAndUpdateIntegrationDisposition.Informational => "INFO",
            DriverAndUpdateIntegrationDisposition.ExcludedDuplicate => "EXCLUDED",
            _ => signal.State switch
            {
                DriverUpdateHealthState.Healthy => "HEALTHY",
                DriverUpdateHealthState.Observe => "OBSERVE",
                DriverUpdateHealthState.Attention => "ATTENTION",
                _ => "UNKNOWN"
            }
        };

        return new DriverAndUpdateDisplayItem
        {
            Title = signal.Title,
            Summary = signal.Summary,
            Meta = string.IsNullOrWhiteSpace(signal.EvidenceSource)
                ? string.Empty
                : "Evidence: " + signal.EvidenceSource,
            Badge = badge
        };
    }

    /// <summary>
    /// Resets the main collection panels after a failed collection. Values show Unknown or a dash
    /// and counters show "0". The recommendation, resolution and integration panels are not touched
    /// here.
    /// </summary>
    private void RenderFailure(Exception exception)
    {
        OverallStatusText.Text = "Unknown";
        OverallBadgeText.Text = "UNKNOWN";
        OverallSummaryText.Text = "GalnoNor could not complete Driver & Update Health collection.";
        CollectedAtText.Text = string.Empty;

        DriverHealthValueText.Text = "Unknown";
        DriverHealthDetailText.Text = "Driver evidence was not completed.";
        UpdateHealthValueText.Text = "Unknown";
        UpdateHealthDetailText.Text = "Windows Update evidence was not completed.";
        PendingUpdatesValueText.Text = "—";
        PendingUpdatesDetailText.Text = "Unavailable";
        RestartStateValueText.Text = "—";
        RestartStateDetailText.Text = "Unavailable";
        RestartReasonsText.Text = "Restart indicator sources were unavailable.";

        DriverCountText.Text = "0";
        SignedDriverCountText.Text = "0";
        UnsignedDriverCountText.Text = "0";
        UnknownSignatureCountText.Text = "0";
        NormalizedDriverCountText.Text = "0";
        CollapsedDriverCountText.Text = "0";
        SignatureReviewCountText.Text = "0";
        UpdateSuccessCountText.Text = "0";
        UpdateFailureCountText.Text = "0";

        // Every list except the sources list is cleared, and the matching empty texts are made
        // visible further down.
        DriverInventoryItemsControl.ItemsSource = null;
        SignatureReviewItemsControl.ItemsSource = null;
        ProblemDevicesItemsControl.ItemsSource = null;
        PendingUpdatesItemsControl.ItemsSource = null;
        UpdateHistoryItemsControl.ItemsSource = null;
        // The sources list is replaced with one entry that holds the exception message cut to 220
        // characters, so the failure reason stays visible.
        SourcesItemsControl.ItemsSource = new List<DriverAndUpdateDisplayItem>
        {
            new()
            {
                Title = "Driver & Update Health collection",
                Summary = LimitText(exception.Message, 220),
                Badge = "UNAVAILABLE"
            }
        };

        DriverInventoryEmptyText.Visibility = Visibility.Visible;
        DriverInventoryItemsControl.Visibility = Visibility.Collapsed;
        SignatureReviewEmptyText.Visibility = Visibility.Visible;
        SignatureReviewItemsControl.Visibility = Visibility.Collapsed;
        ProblemDevicesEmptyText.Visibility = Visibility.Visible;
        ProblemDevicesItemsControl.Visibility = Visibility.Collapsed;
        PendingUpdatesEmptyText.Visibility = Visibility.Visible;
        PendingUpdatesItemsControl.Visibility = Visibility.Collapsed;
        UpdateHistoryEmptyText.Visibility = Visibility.Visible;
        UpdateHistoryItemsControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Joins whichever of class, manufacturer and provider are non-blank. Instance text is added
    /// only for more than one instance. For example, class "Display", a blank manufacturer,
    /// provider "P" and 3 instances give "Display • Provider: P • " followed by the instance text.
    /// When nothing is added, the instance text alone is returned, so the summary is never empty.
    /// </summary>
    private static string BuildNormalizedDriverInventorySummary(NormalizedDriverInventoryItem item)
    {
        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(item.DeviceClass)) parts.Add(item.DeviceClass);
        if (!string.IsNullOrWhiteSpace(item.Manufacturer)) parts.Add(item.Manufacturer);
        if (!string.IsNullOrWhiteSpace(item.DriverProvider)) parts.Add("Provider: " + item.DriverProvider);
        if (item.InstanceCount > 1) parts.Add(item.InstanceText);
        return parts.Count == 0 ? item.InstanceText : string.Join(" • ", parts);
    }

    /// <summary>
    /// The date part is always added even when the date text is blank, so the result always has at
    /// least one part. Version, INF and signer appear only when non-blank.
    /// </summary>
    private static string BuildNormalizedDriverInventoryMeta(NormalizedDriverInventoryItem item)
    {
        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(item.DriverVersion)) parts.Add("Version " + item.DriverVersion);
        parts.Add("Date " + item.DriverDateText);
        if (!string.IsNullOrWhiteSpace(item.InfName)) parts.Add("INF " + item.InfName);
        if (!string.IsNullOrWhiteSpace(item.Signer)) parts.Add("Signer " + item.Signer);
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// The category part always comes first; KB, MSRC and the two flags are appended only when
    /// present.
    /// </summary>
    private static string BuildPendingUpdateSummary(WindowsUpdateCandidateItem item)
    {
        List<string> parts = new() { item.CategoryText + " update" };
        if (!string.IsNullOrWhiteSpace(item.KnowledgeBaseIds)) parts.Add("KB " + item.KnowledgeBaseIds);
        if (!string.IsNullOrWhiteSpace(item.MsrcSeverity)) parts.Add("MSRC " + item.MsrcSeverity);
        if (item.IsDownloaded) parts.Add("Downloaded");
        if (item.RebootRequired) parts.Add("Restart may be required");
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// The first part is always present: either the reported WUA type or a not-reported note. The
    /// raw type value is appended only when it is nonzero.
    /// </summary>
    private static string BuildPendingUpdateMeta(WindowsUpdateCandidateItem item)
    {
        List<string> parts = new()
        {
            string.IsNullOrWhiteSpace(item.UpdateType) ? "WUA type not reported" : "WUA type " + item.UpdateType
        };
        if (item.RawUpdateTypeValue != 0) parts.Add($"Raw type {item.RawUpdateTypeValue}");
        if (!string.IsNullOrWhiteSpace(item.CategoryNames)) parts.Add("Windows categories " + item.CategoryNames);
        if (item.IsMandatory) parts.Add("Mandatory flag reported");
        if (item.AutoSelectOnWebSites) parts.Add("Auto-select flag reported");
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Formats the event time as local short date/time, then the event id. An error code is
    /// appended only when non-blank.
    /// </summary>
    private static string BuildUpdateHistoryMeta(WindowsUpdateHistoryItem item)
    {
        string text = $"{item.OccurredAt.ToLocalTime():g} • Event {item.EventId}";
        if (!string.IsNullOrWhiteSpace(item.ErrorCode)) text += " • Error " + item.ErrorCode;
        return text;
    }

    private static string BuildOptionalPart(string value, string prefix)
    {
        // A blank value yields an empty string rather than a prefix with nothing after it.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + value;
    }

    /// <summary>
    /// The three known states get fixed words. Any other state uses the fallback uppercased with
    /// invariant culture, or UNKNOWN when the fallback is blank.
    /// </summary>
    private static string GetBadgeText(DriverUpdateHealthState state, string fallback)
        => state switch
        {
            DriverUpdateHealthState.Healthy => "HEALTHY",
            DriverUpdateHealthState.Observe => "OBSERVE",
            DriverUpdateHealthState.Attention => "ATTENTION",
            _ => string.IsNullOrWhiteSpace(fallback) ? "UNKNOWN" : fallback.ToUpperInvariant()
        };

    /// <summary>
    /// A null or blank value returns a fixed sentence. Otherwise the value is trimmed and, when
    /// longer than maxLength, cut to maxLength characters with an ellipsis appended. For example, a
    /// 200-character message with maxLength 180 becomes 181 characters.
    /// </summary>
    private static string LimitText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return "No additional error detail was returned.";
        string clean = value.Trim();
        return clean.Length <= maxLength ? clean : clean[..maxLength] + "…";
    }
}
