/*
 * Converts newly archived lifecycle events into Monitoring candidates, handling the events in
 * ObservedAt order. An event yields a Resolve candidate when it leaves an alert-owning state, and
 * a Create candidate when it enters one. The alert-owning states are NeedsValidation, Returned and
 * ResolutionEvidence. Alert keys combine the recommendation key with a state identifier, so a
 * create and a later resolve for the same recommendation and state share one key. Events that
 * yield neither kind are counted as ignored, and the status and summary are built from the counts.
 * The evaluation only lists candidates and publishes nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class DriverRecommendationMonitoringEvaluationService
    {
        public DriverRecommendationMonitoringEvaluation Build(
            DriverRecommendationLifecycleArchiveResult archive)
        {
            ArgumentNullException.ThrowIfNull(archive);

            DriverRecommendationMonitoringEvaluation evaluation = new()
            {
                EvaluatedAt = DateTimeOffset.Now,
                SourceEventCount = archive.NewEvents.Count
            };

            // Within one event the Resolve is added before the Create. A NeedsValidation to
            // Returned event therefore lists a resolve for the needs-validation key, then a create
            // for the returned key.
            foreach (DriverRecommendationLifecycleArchiveEvent currentEvent in
                archive.NewEvents.OrderBy(item => item.ObservedAt))
            {
                AddRecoveryCandidateIfNeeded(evaluation.Candidates, currentEvent);
                bool createAdded = AddCreateCandidateIfNeeded(evaluation.Candidates, currentEvent);
                // Repeats the test inside AddRecoveryCandidateIfNeeded because that method returns
                // nothing, so the two conditions must be changed together.
                bool recoveryAdded = currentEvent.PreviousState is { } previousState
                    && IsAlertOwningState(previousState)
                    && previousState != currentEvent.State;

                // An event is ignored only when its previous state and its current state are both
                // outside the alert-owning set, or when an alert-owning previous state is
                // unchanged and the current state still does not own an alert.
                if (!createAdded && !recoveryAdded)
                {
                    evaluation.IgnoredEventCount++;
                }
            }

            BuildSummary(evaluation);
            return evaluation;
        }

        private static void AddRecoveryCandidateIfNeeded(
            List<DriverRecommendationMonitoringCandidate> candidates,
            DriverRecommendationLifecycleArchiveEvent currentEvent)
        {
            if (currentEvent.PreviousState is not { } previousState)
            {
                return;
            }

            // No resolve is added when the prior state owned no alert, or when the state did not
            // change. A Returned to Returned event adds no resolve, but still adds a create with
            // the same returned key.
            if (!IsAlertOwningState(previousState) || previousState == currentEvent.State)
            {
                return;
            }

            // Severity and AlertKey come from the previous state, so the key matches the one its
            // earlier Create used. SourceState records the new state.
            candidates.Add(new DriverRecommendationMonitoringCandidate
            {
                Action = DriverRecommendationMonitoringAction.Resolve,
                Severity = GetSeverity(previousState),
                SourceState = currentEvent.State,
                RecommendationKey = currentEvent.RecommendationKey,
                AlertKey = BuildAlertKey(currentEvent.RecommendationKey, previousState),
                Title = "Resolve prior driver recommendation alert: " + currentEvent.DeviceName,
                Message =
                    $"The Driver Recommendation Lifecycle moved from {GetStateText(previousState)} to {GetStateText(currentEvent.State)}. " +
                    "GalnoNor can resolve the matching earlier Monitoring alert while preserving it in Monitoring history.",
                BadgeText = "RESOLVE"
            });
        }

        private static bool AddCreateCandidateIfNeeded(
            List<DriverRecommendationMonitoringCandidate> candidates,
            DriverRecommendationLifecycleArchiveEvent currentEvent)
        {
            if (!IsAlertOwningState(currentEvent.State))
            {
                return false;
            }

            // Severity and badge follow the current state: Warning for NeedsValidation and Info
            // for the other two alert-owning states.
            candidates.Add(new DriverRecommendationMonitoringCandidate
            {
                Action = DriverRecommendationMonitoringAction.Create,
                Severity = GetSeverity(currentEvent.State),
                SourceState = currentEvent.State,
                RecommendationKey = currentEvent.RecommendationKey,
                AlertKey = BuildAlertKey(currentEvent.RecommendationKey, currentEvent.State),
                Title = BuildTitle(currentEvent),
                Message = BuildMessage(currentEvent),
                BadgeText = currentEvent.State == DriverRecommendationLifecycleState.NeedsValidation
                    ? "CREATE • WARNING"
                    : "CREATE • INFO"
            });

            return true;
        }

        /// <summary>
        /// Active and Changed never create or resolve an alert; only these three states do.
        /// </summary>
        private static bool IsAlertOwningState(DriverRecommendationLifecycleState state)
        {
            return state == DriverRecommendationLifecycleState.NeedsValidation
                || state == DriverRecommendationLifecycleState.Returned
                || state == DriverRecommendationLifecycleState.ResolutionEvidence;
        }

        private static DriverRecommendationMonitoringSeverity GetSeverity(
            DriverRecommendationLifecycleState state)
        {
            return state == DriverRecommendationLifecycleState.NeedsValidation
                ? DriverRecommendationMonitoringSeverity.Warning
                : DriverRecommendationMonitoringSeverity.Info;
        }

        private static string BuildAlertKey(
            string recommendationKey,
            DriverRecommendationLifecycleState state)
        {
            // The "lifecycle" arm is not reached from this class, because both callers pass only
            // alert-owning states.
            string stateIdentifier = state switch
            {
                DriverRecommendationLifecycleState.NeedsValidation => "needs-validation",
                DriverRecommendationLifecycleState.Returned => "returned",
                DriverRecommendationLifecycleState.ResolutionEvidence => "resolution-evidence",
                _ => "lifecycle"
            };

            // The recommendation key is trimmed, so " abc " with Returned gives
            // "driver-recommendation:abc:returned".
            return "driver-recommendation:" + recommendationKey.Trim() + ":" + stateIdentifier;
        }

        private static string BuildTitle(
            DriverRecommendationLifecycleArchiveEvent currentEvent)
        {
            return currentEvent.State switch
            {
                DriverRecommendationLifecycleState.NeedsValidation
                    => "Driver recommendation needs validation: " + currentEvent.DeviceName,

                DriverRecommendationLifecycleState.Returned
                    => "Driver recommendation returned: " + currentEvent.DeviceName,

                DriverRecommendationLifecycleState.ResolutionEvidence
                    => "Driver recommendation resolution evidence: " + currentEvent.DeviceName,

                _ => "Driver recommendation lifecycle: " + currentEvent.DeviceName
            };
        }

        private static string BuildMessage(
            DriverRecommendationLifecycleArchiveEvent currentEvent)
        {
            // Blank versions show as "unknown", and the same version line is placed inside every
            // message.
            string versionEvidence =
                $"Installed {Display(currentEvent.InstalledVersion)} • " +
                $"Offered {Display(currentEvent.OfferedVersion)}.";

            return currentEvent.State switch
            {
                DriverRecommendationLifecycleState.NeedsValidation
                    => "A previously tracked Windows Update driver offer is no longer returned, but GalnoNor does not have enough aligned evidence to call it resolved. " +
                        versionEvidence + " Review after normal Windows servicing/restart activity before changing the driver manually.",

                DriverRecommendationLifecycleState.Returned
                    => "A previously absent driver recommendation is present again. " +
                        versionEvidence + " Recurrence does not prove that an earlier update failed or rolled back.",

                DriverRecommendationLifecycleState.ResolutionEvidence
                    => "GalnoNor archived aligned post-change evidence for this driver recommendation. " +
                        versionEvidence + " This is resolution evidence only and does not prove which Windows servicing action caused the version change.",

                _ => "GalnoNor recorded a Driver Recommendation Lifecycle transition. " + versionEvidence
            };
        }

        private static void BuildSummary(
            DriverRecommendationMonitoringEvaluation evaluation)
        {
            // An empty archive batch is checked first, before HasActions, so it always gets its
            // own status.
            if (evaluation.SourceEventCount == 0)
            {
                evaluation.StatusText = "No new lifecycle events";
                evaluation.Summary =
                    "The Phase 6F12 lifecycle archive did not write a new event during this assessment, so no Driver Recommendation Monitoring action is eligible.";
                return;
            }

            // Events were archived, but none produced a candidate.
            if (!evaluation.HasActions)
            {
                evaluation.StatusText = "No alert-worthy transition";
                evaluation.Summary =
                    $"{evaluation.SourceEventCount} new lifecycle event{(evaluation.SourceEventCount == 1 ? string.Empty : "s")} were archived, but only Active/Changed history was observed. " +
                    "Active and Changed remain quiet Monitoring states.";
                return;
            }

            evaluation.StatusText = "Monitoring actions ready";
            // The plural is chosen from the create and resolve totals together. For example, 1
            // create and 0 resolves gives "action", and 1 and 1 gives "actions".
            evaluation.Summary =
                $"{evaluation.SourceEventCount} new lifecycle event{(evaluation.SourceEventCount == 1 ? string.Empty : "s")} produced {evaluation.CreateCount} create and {evaluation.ResolveCount} resolve action{(evaluation.CreateCount + evaluation.ResolveCount == 1 ? string.Empty : "s")}. " +
                "Needs Validation is Warning; Returned and Resolution Evidence are informational.";
        }

        private static string GetStateText(DriverRecommendationLifecycleState state)
        {
            // States without a spaced name fall back to their enum name, for example "Returned".
            return state switch
            {
                DriverRecommendationLifecycleState.NeedsValidation => "Needs Validation",
                DriverRecommendationLifecycleState.ResolutionEvidence => "Resolution Evidence",
                _ => state.ToString()
            };
        }

        private static string Display(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        }
    }
}
