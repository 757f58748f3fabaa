/*
 * Turns the change rows of a tracking result into lifecycle items for display. The only skipped
 * rows are baseline rows when no offer is current. Each kept change is classified again on its own
 * through the resolution service, and its resolution state is mapped to a lifecycle state. The
 * title, summary, next step, badge and version texts are then built from that state and the change
 * kind. Items are sorted by state priority and then by device name, and a status line and a counts
 * summary are written onto the result. The resolution service is the only per-instance state, and
 * every helper is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class DriverRecommendationLifecycleService
    {
        /// <summary>
        /// One resolver is reused for every change row that Build classifies.
        /// </summary>
        private readonly DriverRecommendationResolutionService _resolutionService = new();

        public DriverRecommendationLifecycleResult Build(DriverRecommendationTrackingResult tracking)
        {
            ArgumentNullException.ThrowIfNull(tracking);

            DriverRecommendationLifecycleResult result = new();

            foreach (DriverRecommendationChangeItem change in tracking.Changes)
            {
                // A baseline row is dropped when the scan reports zero current offers, so an empty
                // scan does not list stale rows as active baselines.
                if (change.Kind == DriverRecommendationChangeKind.Baseline
                    && tracking.CurrentOfferCount == 0)
                {
                    continue;
                }

                // The change is classified alone rather than with the whole tracking result, so
                // each item's state depends only on its own row.
                DriverRecommendationResolutionItem validatedResolution =
                    BuildValidatedResolutionItem(change);

                result.Items.Add(BuildLifecycleItem(change, validatedResolution));
            }

            // ResolutionEvidence sorts first, then NeedsValidation, Changed and Returned, with
            // Active and any other state last. Ties sort by device name, ignoring case. For
            // example, a Changed "b" comes before an Active "A".
            result.Items = result.Items
                .OrderBy(item => SortOrder(item.State))
                .ThenBy(item => item.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Runs last, after Items has been replaced by the sorted list.
            BuildSummary(result);
            return result;
        }

        // Re-run the resolution classifier for one change row.
        private DriverRecommendationResolutionItem BuildValidatedResolutionItem(
            DriverRecommendationChangeItem change)
        {
            // A one-row tracking input is built. History is marked available, and the offer count
            // is 0 for the two disappearance kinds and 1 for every other kind. The classifier
            // therefore sees an offer count that matches this single change, not the scan's real
            // total.
            DriverRecommendationTrackingResult singleChangeTracking = new()
            {
                HistoryAvailable = true,
                CurrentOfferCount = change.Kind == DriverRecommendationChangeKind.OfferDisappeared
                    || change.Kind == DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged
                    ? 0
                    : 1,
                Changes = new List<DriverRecommendationChangeItem> { change }
            };

            DriverRecommendationResolutionResult resolution =
                _resolutionService.Build(singleChangeTracking);

            DriverRecommendationResolutionItem? item = resolution.Items.FirstOrDefault();

            // When the classifier returns no item for the row, a Stable, Informational fallback is
            // built from the change's own text. Every kept change therefore still produces a
            // lifecycle item, and Stable falls to Active in MapState.
            if (item is null)
            {
                item = new DriverRecommendationResolutionItem
                {
                    State = DriverRecommendationResolutionState.Stable,
                    Confidence = DriverRecommendationResolutionConfidence.Informational,
                    Title = CleanDeviceName(change.Title),
                    Summary = change.Summary,
                    Evidence = change.Detail,
                    NextStep = "Use the current Driver & Update recommendation evidence and review any changes manually.",
                    BadgeText = "STABLE"
                };
            }

            return item;
        }

        private static DriverRecommendationLifecycleItem BuildLifecycleItem(
            DriverRecommendationChangeItem change,
            DriverRecommendationResolutionItem resolution)
        {
            DriverRecommendationLifecycleState state =
                MapState(resolution.State);

            string deviceName = CleanDeviceName(change.Title);
            // IsCurrentOffer is false only for NeedsValidation and ResolutionEvidence, the two
            // states whose wording describes an offer that is no longer returned or active.
            bool isCurrent = state != DriverRecommendationLifecycleState.NeedsValidation
                && state != DriverRecommendationLifecycleState.ResolutionEvidence;

            // Version texts prefer the current value over the previous one, and show "unknown"
            // when both are blank. For example, current " " and previous "1.2 " gives "1.2".
            return new DriverRecommendationLifecycleItem
            {
                State = state,
                Confidence = resolution.Confidence,
                DeviceName = deviceName,
                Title = BuildTitle(state, deviceName, change.Kind),
                Summary = BuildUserSummary(state, resolution, change),
                Evidence = resolution.Evidence,
                NextStep = BuildUserNextStep(state, resolution, change),
                BadgeText = GetBadgeText(state),
                InstalledVersionText = Display(FirstUseful(
                    change.CurrentInstalledVersion,
                    change.PreviousInstalledVersion)),
                OfferedVersionText = Display(FirstUseful(
                    change.CurrentOfferedVersion,
                    change.PreviousOfferedVersion)),
                IsCurrentOffer = isCurrent
            };
        }

        /// <summary>
        /// Disappearance maps to NeedsValidation, and three kinds of change collapse into Changed.
        /// Every other resolution state, including the Stable fallback, becomes Active.
        /// </summary>
        private static DriverRecommendationLifecycleState MapState(
            DriverRecommendationResolutionState state)
        {
            return state switch
            {
                DriverRecommendationResolutionState.ResolutionEvidence
                    => DriverRecommendationLifecycleState.ResolutionEvidence,

                DriverRecommendationResolutionState.OfferDisappeared
                    => DriverRecommendationLifecycleState.NeedsValidation,

                DriverRecommendationResolutionState.OfferChanged
                or DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent
                or DriverRecommendationResolutionState.MatchEvidenceChanged
                    => DriverRecommendationLifecycleState.Changed,

                DriverRecommendationResolutionState.OfferReturned
                    => DriverRecommendationLifecycleState.Returned,

                _ => DriverRecommendationLifecycleState.Active
            };
        }

        private static string BuildTitle(
            DriverRecommendationLifecycleState state,
            string deviceName,
            DriverRecommendationChangeKind changeKind)
        {
            // Only Active titles depend on the change kind. NewOffer and Baseline get their own
            // wording, and every other kind gets the generic title.
            return state switch
            {
                DriverRecommendationLifecycleState.ResolutionEvidence
                    => $"Resolution evidence: {deviceName}",

                DriverRecommendationLifecycleState.NeedsValidation
                    => $"Recommendation needs validation: {deviceName}",

                DriverRecommendationLifecycleState.Changed
                    => $"Recommendation changed: {deviceName}",

                DriverRecommendationLifecycleState.Returned
                    => $"Recommendation returned: {deviceName}",

                _ when changeKind == DriverRecommendationChangeKind.NewOffer
                    => $"Active new recommendation: {deviceName}",

                _ when changeKind == DriverRecommendationChangeKind.Baseline
                    => $"Active recommendation baseline: {deviceName}",

                _ => $"Active recommendation: {deviceName}"
            };
        }

        private static string BuildUserSummary(
            DriverRecommendationLifecycleState state,
            DriverRecommendationResolutionItem resolution,
            DriverRecommendationChangeItem change)
        {
            // Active rows of a kind other than Unchanged, NewOffer or Baseline fall through to the
            // default arm and reuse the resolver's summary. Every non-Active state gets fixed
            // wording.
            return state switch
            {
                DriverRecommendationLifecycleState.Active when change.Kind ==
                    DriverRecommendationChangeKind.Unchanged
                    => "This driver recommendation remains current and unchanged compared with the previous saved recommendation state.",

                DriverRecommendationLifecycleState.Active when change.Kind ==
                    DriverRecommendationChangeKind.NewOffer
                    => "This is a current driver recommendation that is new to the retained local recommendation history.",

                DriverRecommendationLifecycleState.Active when change.Kind ==
                    DriverRecommendationChangeKind.Baseline
                    => "GalnoNor is tracking this current driver recommendation as the local lifecycle baseline.",

                DriverRecommendationLifecycleState.Changed
                    => "This recommendation is still current, but one of its tracked inputs changed. Review the current installed/offered evidence before making a driver decision.",

                DriverRecommendationLifecycleState.NeedsValidation
                    => "The previously tracked offer is no longer returned, but the available evidence is not strong enough to call the recommendation resolved.",

                DriverRecommendationLifecycleState.ResolutionEvidence
                    => "The prior recommendation is no longer active and the observed installed-version evidence aligns with the prior offered-version evidence. GalnoNor treats this as resolution evidence, not proof of causation.",

                DriverRecommendationLifecycleState.Returned
                    => "This recommendation existed before, disappeared from an intermediate saved state, and is now current again.",

                _ => resolution.Summary
            };
        }

        private static string BuildUserNextStep(
            DriverRecommendationLifecycleState state,
            DriverRecommendationResolutionItem resolution,
            DriverRecommendationChangeItem change)
        {
            // Active gets fixed guidance, while the four other lifecycle states pass the
            // resolver's next step through unchanged. The default arm covers any further enum
            // value.
            return state switch
            {
                DriverRecommendationLifecycleState.Active
                    => "Use the current Recommended Actions and exact-match evidence above when deciding whether to install anything. No additional lifecycle action is required.",

                DriverRecommendationLifecycleState.Changed
                    => resolution.NextStep,

                DriverRecommendationLifecycleState.NeedsValidation
                    => resolution.NextStep,

                DriverRecommendationLifecycleState.ResolutionEvidence
                    => resolution.NextStep,

                DriverRecommendationLifecycleState.Returned
                    => resolution.NextStep,

                _ => "Review the current recommendation evidence."
            };
        }

        private static void BuildSummary(DriverRecommendationLifecycleResult result)
        {
            // The status reports only the first non-zero count, in the same priority order as
            // SortOrder, with singular wording for exactly one. For example, 2 NeedsValidation and
            // 5 Active gives "2 recommendations need validation".
            if (result.ResolutionEvidenceCount > 0)
            {
                result.StatusText = result.ResolutionEvidenceCount == 1
                    ? "1 recommendation has resolution evidence"
                    : $"{result.ResolutionEvidenceCount} recommendations have resolution evidence";
            }
            else if (result.NeedsValidationCount > 0)
            {
                result.StatusText = result.NeedsValidationCount == 1
                    ? "1 recommendation needs validation"
                    : $"{result.NeedsValidationCount} recommendations need validation";
            }
            else if (result.ChangedCount > 0)
            {
                result.StatusText = result.ChangedCount == 1
                    ? "1 recommendation changed"
                    : $"{result.ChangedCount} recommendations changed";
            }
            else if (result.ReturnedCount > 0)
            {
                result.StatusText = result.ReturnedCount == 1
                    ? "1 recommendation returned"
                    : $"{result.ReturnedCount} recommendations returned";
            }
            else if (result.ActiveCount > 0)
            {
                result.StatusText = result.ActiveCount == 1
                    ? "1 active driver recommendation"
                    : $"{result.ActiveCount} active driver recommendations";
            }
            else
            {
                // Reached when all five counts are zero.
                result.StatusText = "No tracked driver recommendations";
            }

            // Unlike the status text, this line always lists all five counts, including zeros.
            result.Summary =
                $"{result.ActiveCount} active • " +
                $"{result.ChangedCount} changed • " +
                $"{result.NeedsValidationCount} need validation • " +
                $"{result.ResolutionEvidenceCount} resolution evidence • " +
                $"{result.ReturnedCount} returned. " +
                "Lifecycle status is informational and never changes System Health by itself.";
        }

        private static string GetBadgeText(DriverRecommendationLifecycleState state)
        {
            // Any state not listed here, including Active, gets "ACTIVE".
            return state switch
            {
                DriverRecommendationLifecycleState.Changed => "CHANGED",
                DriverRecommendationLifecycleState.NeedsValidation => "NEEDS VALIDATION",
                DriverRecommendationLifecycleState.ResolutionEvidence => "RESOLUTION EVIDENCE",
                DriverRecommendationLifecycleState.Returned => "RETURNED",
                _ => "ACTIVE"
            };
        }

        private static int SortOrder(DriverRecommendationLifecycleState state)
        {
            // A lower number sorts earlier in Build.
            return state switch
            {
                DriverRecommendationLifecycleState.ResolutionEvidence => 0,
                DriverRecommendationLifecycleState.NeedsValidation => 1,
                DriverRecommendationLifecycleState.Changed => 2,
                DriverRecommendationLifecycleState.Returned => 3,
                _ => 4
            };
        }

        /// <summary>
        /// Everything up to and including the first colon is stripped, so "Display: Adapter X"
        /// becomes "Adapter X". When there is no colon, or the colon is the last character, the
        /// whole trimmed value is kept, so "Device:" stays "Device:". A null or blank value becomes
        /// "Windows device".
        /// </summary>
        private static string CleanDeviceName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Windows device";
            }

            int separatorIndex = value.IndexOf(':');

            if (separatorIndex < 0 || separatorIndex + 1 >= value.Length)
            {
                return value.Trim();
            }

            return value[(separatorIndex + 1)..].Trim();
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, in argument order, or an empty string
        /// when every argument is blank. Display then turns that empty string into "unknown".
        /// </summary>
        private static string FirstUseful(params string?[] values)
        {
            foreach (string? value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        private static string Display(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        }
    }
}
