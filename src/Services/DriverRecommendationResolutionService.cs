/*
 * Turns each tracked driver-recommendation change into a display item with a state, confidence
 * level, title, explanation, next step and badge, then sorts the items and writes an overall
 * status line and summary. Build drives the flow. BuildItem maps each change kind to fixed
 * wording. BuildDisappearedAndVersionChanged handles the one kind whose outcome depends on
 * comparing version strings. SortOrder ranks the resulting states for ordering. BuildSummary runs
 * last, once Items holds the final sorted list, because its baseline check scans Items directly.
 */
using System;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Has no fields and only static helpers besides Build, so one instance can serve any number of
/// Build calls.
/// </summary>
public sealed class DriverRecommendationResolutionService
{
    public DriverRecommendationResolutionResult Build(
        DriverRecommendationTrackingResult tracking)
    {
        // A null tracking result throws ArgumentNullException. An empty Changes collection is
        // accepted and simply yields an empty Items list.
        ArgumentNullException.ThrowIfNull(tracking);

        var result = new DriverRecommendationResolutionResult();

        // Produces exactly one item per change with no de-duplication, so repeated changes show up
        // as repeated items.
        foreach (var change in tracking.Changes)
        {
            result.Items.Add(BuildItem(change));
        }

        // Orders first by the SortOrder rank and then by title, ignoring case. For example, a
        // ResolutionEvidence item (rank 0) always precedes a Baseline item (rank 7). Two Stable
        // items titled "audio" and "Bluetooth" come out in that order. The sorted copy replaces
        // the list filled above.
        result.Items = result.Items
            .OrderBy(item => SortOrder(item.State))
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Must follow the sort, since the summary reads the finished result and its Items.
        BuildSummary(result);

        return result;
    }

    /// <summary>
    /// Only the disappeared-and-version-changed kind needs a version comparison, so it is the only
    /// one delegated to a helper. Every other kind gets fixed wording. Any kind not listed,
    /// including an unchanged one, falls to the Stable default. Evidence usually comes from
    /// change.Detail. The plain disappearance case uses change.Summary instead. The
    /// match-confidence kinds pass through the change's own Summary and BadgeText unchanged.
    /// </summary>
    private static DriverRecommendationResolutionItem BuildItem(
        DriverRecommendationChangeItem change)
    {
        // For a returned offer, the evidence is prefixed with the last-seen time in local short
        // date/time format only when LastSeenAt has a value. Otherwise Detail is used alone.
        return change.Kind switch
        {
            DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged =>
                BuildDisappearedAndVersionChanged(change),
            DriverRecommendationChangeKind.OfferDisappeared =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.OfferDisappeared,
                    Confidence = DriverRecommendationResolutionConfidence.Moderate,
                    Title = $"Offer disappeared: {CleanTitle(change.Title)}",
                    Summary = "A previously tracked Windows Update driver offer is no longer returned, but GalnoNor did not observe a changed installed version for the matched local device.",
                    Evidence = change.Summary,
                    NextStep = "Refresh after normal Windows servicing/restart activity and verify the device remains healthy. An offer can disappear because of installation, supersedence, ranking, restart state, or other Windows Update behavior, so GalnoNor does not call this resolved from disappearance alone.",
                    BadgeText = "VALIDATE"
                },
            DriverRecommendationChangeKind.InstalledVersionChanged =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent,
                    Confidence = DriverRecommendationResolutionConfidence.Moderate,
                    Title = $"Installed version changed while offer remains: {CleanTitle(change.Title)}",
                    Summary = $"Windows reports the installed driver version changed from {Display(change.PreviousInstalledVersion)} to {Display(change.CurrentInstalledVersion)}, while the same normalized Windows Update offer is still present.",
                    Evidence = change.Detail,
                    NextStep = "Review the current Windows Update offer and device/provider details again. A changed installed version does not prove the remaining offer is wrong or unnecessary; Windows Update ranking and package applicability can change independently.",
                    BadgeText = "POST-CHANGE"
                },
            DriverRecommendationChangeKind.OfferReturned =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.OfferReturned,
                    Confidence = DriverRecommendationResolutionConfidence.Moderate,
                    Title = $"Recommendation returned: {CleanTitle(change.Title)}",
                    Summary = "This normalized driver offer existed in older retained history, disappeared from the immediately previous snapshot, and is now present again.",
                    Evidence = change.LastSeenAt.HasValue
                        ? $"Previously seen {change.LastSeenAt.Value.ToLocalTime():g}. {change.Detail}"
                        : change.Detail,
                    NextStep = "Treat the offer as current Windows Update evidence again. Re-check the exact device match and installed/offered evidence before deciding whether to install anything; recurrence does not prove a prior update failed or rolled back.",
                    BadgeText = "RETURNED"
                },
            DriverRecommendationChangeKind.OfferedVersionChanged =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.OfferChanged,
                    Confidence = DriverRecommendationResolutionConfidence.Moderate,
                    Title = $"Windows Update offer changed: {CleanTitle(change.Title)}",
                    Summary = $"The tracked offer changed from title-reported version {Display(change.PreviousOfferedVersion)} to {Display(change.CurrentOfferedVersion)}.",
                    Evidence = change.Detail,
                    NextStep = "Review the current Windows Update package as a new servicing state. GalnoNor does not assume the newer or different title/version is preferable without the current exact-match evidence.",
                    BadgeText = "OFFER CHANGED"
                },
            DriverRecommendationChangeKind.MatchConfidenceImproved or
            DriverRecommendationChangeKind.MatchConfidenceReduced =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.MatchEvidenceChanged,
                    Confidence = DriverRecommendationResolutionConfidence.Moderate,
                    Title = CleanTitle(change.Title),
                    Summary = change.Summary,
                    Evidence = change.Detail,
                    NextStep = "Use the current exact-match evidence shown by Driver Version & Compatibility Intelligence. GalnoNor keeps recommendation wording conservative whenever exact local identifier support changes.",
                    BadgeText = change.BadgeText
                },
            DriverRecommendationChangeKind.NewOffer =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.NewRecommendation,
                    Confidence = DriverRecommendationResolutionConfidence.Informational,
                    Title = CleanTitle(change.Title),
                    Summary = "This driver offer is new to the retained local recommendation history.",
                    Evidence = change.Detail,
                    NextStep = "Review the current exact-match and version evidence. A new offer is maintenance context and does not by itself lower System Health.",
                    BadgeText = "NEW"
                },
            DriverRecommendationChangeKind.Baseline =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.Baseline,
                    Confidence = DriverRecommendationResolutionConfidence.Informational,
                    Title = CleanTitle(change.Title),
                    Summary = "This is the initial local recommendation baseline, so no post-change conclusion is available yet.",
                    Evidence = change.Detail,
                    NextStep = "Future saved snapshots can validate whether the recommendation remains stable, changes, disappears, or returns.",
                    BadgeText = "BASELINE"
                },
            _ =>
                new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.Stable,
                    Confidence = DriverRecommendationResolutionConfidence.Informational,
                    Title = CleanTitle(change.Title),
                    Summary = "The normalized driver offer, installed version, offered title version, and match evidence are stable compared with the previous saved snapshot.",
                    Evidence = change.Detail,
                    NextStep = "No post-change validation action is needed from recommendation history alone.",
                    BadgeText = "STABLE"
                }
        };
    }

    /// <summary>
    /// Decides between the only High-confidence outcome and a Moderate post-change outcome. The
    /// deciding test is whether the new installed version equals the version the prior offer
    /// reported.
    /// </summary>
    private static DriverRecommendationResolutionItem BuildDisappearedAndVersionChanged(
        DriverRecommendationChangeItem change)
    {
        // Both strings must be non-blank before comparing. Each side is trimmed and stripped of
        // leading 'v'/'V', then compared ignoring case. For example, " v31.0.101.4502" and
        // "31.0.101.4502" match. "31.0.101.4502" and "31.0.101.4575" do not. The comparison is
        // purely textual, so "1.0" and "1.0.0" also differ. A blank prior offered version always
        // leads to the Moderate branch.
        var installedMatchesOfferedVersion =
            !string.IsNullOrWhiteSpace(change.PreviousOfferedVersion) &&
            !string.IsNullOrWhiteSpace(change.CurrentInstalledVersion) &&
            string.Equals(
                NormalizeVersion(change.PreviousOfferedVersion),
                NormalizeVersion(change.CurrentInstalledVersion),
                StringComparison.OrdinalIgnoreCase);

        if (installedMatchesOfferedVersion)
        {
            // This is the only place the service assigns High confidence.
            return new DriverRecommendationResolutionItem
            {
                State = DriverRecommendationResolutionState.ResolutionEvidence,
                Confidence = DriverRecommendationResolutionConfidence.High,
                Title = $"Strong resolution evidence: {CleanTitle(change.Title)}",
                Summary = $"The previously tracked offer disappeared, Windows reports the installed version changed from {Display(change.PreviousInstalledVersion)} to {Display(change.CurrentInstalledVersion)}, and the new installed version matches the prior title-reported offered version {Display(change.PreviousOfferedVersion)}.",
                Evidence = "Three observations align: the prior exact recommendation existed, the offer is no longer returned, and the installed version now matches the prior title-reported offered value.",
                NextStep = "Verify the device works normally and refresh GalnoNor after the next normal restart/servicing cycle. GalnoNor calls this resolution evidence, not proof that the prior Windows Update offer caused the version change.",
                BadgeText = "RESOLUTION EVIDENCE"
            };
        }

        // Reuses the InstalledVersionChangedOfferPresent state, so this item sorts at rank 1
        // alongside offer-still-present changes.
        return new DriverRecommendationResolutionItem
        {
            State = DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent,
            Confidence = DriverRecommendationResolutionConfidence.Moderate,
            Title = $"Post-change validation needed: {CleanTitle(change.Title)}",
            Summary = $"The previously tracked offer disappeared and Windows reports a changed installed version ({Display(change.PreviousInstalledVersion)} → {Display(change.CurrentInstalledVersion)}), but the new installed version does not match the prior title-reported offered version {Display(change.PreviousOfferedVersion)}.",
            Evidence = change.Summary,
            NextStep = "Treat this as a real post-change state, but do not assume which package or action produced it. Review the current installed provider/version and confirm the device is functioning before drawing a resolution conclusion.",
            BadgeText = "POST-CHANGE"
        };
    }

    /// <summary>
    /// Picks exactly one wording by precedence: any resolution evidence first, then validation or
    /// returned items, then baseline-only history, and finally the stable fallback. Each branch
    /// returns so that later ones never overwrite the text.
    /// </summary>
    private static void BuildSummary(DriverRecommendationResolutionResult result)
    {
        if (result.ResolutionEvidenceCount > 0)
        {
            // Chooses singular or plural wording. A count of 1 gives "1 recommendation shows
            // resolution evidence", and a count of 3 gives "3 recommendations show resolution
            // evidence".
            result.StatusText = result.ResolutionEvidenceCount == 1
                ? "1 recommendation shows resolution evidence"
                : $"{result.ResolutionEvidenceCount} recommendations show resolution evidence";

            result.Summary =
                $"{result.ResolutionEvidenceCount} resolution evidence • " +
                $"{result.NeedsValidationCount} need validation • " +
                $"{result.ReturnedCount} returned • " +
                $"{result.StableCount} stable. " +
                "Resolution evidence describes aligned observations and never claims causation from timing alone.";

            return;
        }

        // Validation and returned items are reviewed together. For example, 2 needing validation
        // plus 1 returned gives "3 post-change items to review".
        if (result.NeedsValidationCount > 0 || result.ReturnedCount > 0)
        {
            var count = result.NeedsValidationCount + result.ReturnedCount;

            result.StatusText = count == 1
                ? "1 post-change item to review"
                : $"{count} post-change items to review";

            // Writes a literal 0 for resolution evidence because this branch is reached only when
            // that count is not above zero.
            result.Summary =
                $"0 resolution evidence • " +
                $"{result.NeedsValidationCount} need validation • " +
                $"{result.ReturnedCount} returned • " +
                $"{result.StableCount} stable. " +
                "GalnoNor reports what changed without assuming why it changed.";

            return;
        }

        // Unlike the other branches, this one scans Items for a Baseline state instead of reading
        // a count property.
        if (result.Items.Any(item => item.State == DriverRecommendationResolutionState.Baseline))
        {
            result.StatusText = "Waiting for post-change history";
            result.Summary =
                "The current records are baseline history. Another saved state change is needed before GalnoNor can validate recommendation resolution behavior.";
            return;
        }

        // Reached when none of the earlier conditions held.
        result.StatusText = "No post-change event";
        result.Summary =
            $"0 resolution evidence • 0 need validation • 0 returned • {result.StableCount} stable. " +
            "Current recommendation state matches the previous saved snapshot.";
    }

    /// <summary>
    /// Lower ranks sort first, putting resolution evidence at the top and Baseline near the bottom.
    /// Stable and any state not listed share rank 8 and sort last.
    /// </summary>
    private static int SortOrder(DriverRecommendationResolutionState state)
    {
        return state switch
        {
            DriverRecommendationResolutionState.ResolutionEvidence => 0,
            DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent => 1,
            DriverRecommendationResolutionState.OfferDisappeared => 2,
            DriverRecommendationResolutionState.OfferReturned => 3,
            DriverRecommendationResolutionState.OfferChanged => 4,
            DriverRecommendationResolutionState.MatchEvidenceChanged => 5,
            DriverRecommendationResolutionState.NewRecommendation => 6,
            DriverRecommendationResolutionState.Baseline => 7,
            _ => 8
        };
    }

    /// <summary>
    /// Drops everything up to and including the first colon and trims the remainder. For example,
    /// "Intel - Display: Intel(R) UHD" becomes "Intel(R) UHD". When there is no colon, or the colon
    /// is the last character, the value comes back unchanged and untrimmed. IndexOf is called on
    /// the value directly, so it must not be null.
    /// </summary>
    private static string CleanTitle(string value)
    {
        var colonIndex = value.IndexOf(':');

        return colonIndex >= 0 && colonIndex + 1 < value.Length
            ? value[(colonIndex + 1)..].Trim()
            : value;
    }

    /// <summary>
    /// TrimStart removes every leading 'v' or 'V', so "vV2.1" becomes "2.1". Whitespace is trimmed
    /// only before that step.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        return value.Trim().TrimStart('v', 'V');
    }

    /// <summary>
    /// Null or blank values print as lowercase "unknown", so a summary can read "changed from
    /// unknown to 2.0".
    /// </summary>
    private static string Display(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim();
    }
}
