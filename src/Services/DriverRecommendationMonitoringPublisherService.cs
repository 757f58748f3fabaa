/*
 * Applies an evaluation's candidates to the Monitoring alert store through ScheduledScanService.
 * The run is gated first by the subscription entitlement, then by the Monitoring-enabled setting.
 * Resolve candidates close alerts by dedupe key, and Create candidates publish a new alert only if
 * the store treats it as new. The result records the requested, created, resolved, duplicate and
 * unmatched counts. Exceptions inside the run become a Failed result carrying the exception
 * message, but a null evaluation still throws before that handling starts.
 */
using System;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class DriverRecommendationMonitoringPublisherService
    {
        private readonly ScheduledScanService _scheduledScanService;
        /// <summary>
        /// The subscription and entitlement services are shared singletons, while each publisher
        /// creates its own ScheduledScanService.
        /// </summary>
        private readonly SubscriptionService _subscriptionService =
            SubscriptionService.Instance;
        private readonly FeatureEntitlementService _entitlementService =
            FeatureEntitlementService.Instance;

        public DriverRecommendationMonitoringPublisherService()
        {
            _scheduledScanService = new ScheduledScanService();
        }

        public async Task<DriverRecommendationMonitoringPublishResult> ApplyAsync(
            DriverRecommendationMonitoringEvaluation evaluation)
        {
            ArgumentNullException.ThrowIfNull(evaluation);

            // CompletedAt is stamped when the result is created, before any awaited work. The
            // requested counts are copied from the evaluation whatever the later outcome.
            DriverRecommendationMonitoringPublishResult result = new()
            {
                CompletedAt = DateTimeOffset.Now,
                RequestedCreateCount = evaluation.CreateCount,
                RequestedResolveCount = evaluation.ResolveCount
            };

            try
            {
                // Awaited before the entitlement check, which comes next.
                await _subscriptionService.InitializeAsync();
                result.HasFullAccess = _entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts);

                // Without full access, the method returns before reading settings or touching any
                // alert, and HasActions only chooses the wording.
                if (!result.HasFullAccess)
                {
                    result.State = DriverRecommendationMonitoringPublishState.UpgradeRequired;
                    result.StatusText = "PLUS required";
                    result.Summary = evaluation.HasActions
                        ? "GalnoNor detected an eligible Driver Recommendation Lifecycle transition, but persistent Monitoring alerts and supported Windows notifications require GalnoNor Plus or Pro. Driver & Update Health and lifecycle history remain unchanged."
                        : "No Driver Recommendation alert action is needed. Persistent Monitoring alerts and supported Windows notifications are available with GalnoNor Plus or Pro.";
                    return result;
                }

                ScheduledAlertSettings settings =
                    await _scheduledScanService.GetAlertSettingsAsync();

                result.MonitoringEnabled = settings.MonitoringEnabled;

                // When Monitoring is paused, the method returns without applying candidates, and
                // MonitoringEnabled records the setting.
                if (!settings.MonitoringEnabled)
                {
                    result.State = DriverRecommendationMonitoringPublishState.MonitoringPaused;
                    result.StatusText = "Paused";
                    result.Summary = evaluation.HasActions
                        ? "An eligible Driver Recommendation Lifecycle transition was detected, but local Monitoring is paused. No Monitoring alert or Windows notification was created."
                        : "Local Monitoring is paused. No Driver Recommendation alert action is needed for this assessment.";
                    return result;
                }

                result.State = DriverRecommendationMonitoringPublishState.Active;

                // Candidates are awaited one at a time in evaluation order, so within one event
                // the prior alert is resolved before the new one is published. If a call throws
                // partway through, earlier actions stay applied, the counts so far are kept, and
                // State becomes Failed.
                foreach (DriverRecommendationMonitoringCandidate candidate in evaluation.Candidates)
                {
                    if (candidate.Action == DriverRecommendationMonitoringAction.Resolve)
                    {
                        // The number of alerts closed for the key is added to the total. A zero
                        // means no alert matched and is counted as unmatched, not as an error.
                        int resolvedCount = await _scheduledScanService
                            .ResolveMonitoringAlertsByDedupeKeyAsync(
                                candidate.AlertKey,
                                candidate.Message);

                        result.ResolvedCount += resolvedCount;

                        if (resolvedCount == 0)
                        {
                            result.UnmatchedResolveCount++;
                        }

                        continue;
                    }

                    // A false return is counted as a suppressed duplicate rather than a failure.
                    bool created = await _scheduledScanService
                        .PublishMonitoringAlertIfNewAsync(
                            new ScheduledAlertItem
                            {
                                Severity = MapSeverity(candidate.Severity),
                                Type = ScheduledAlertType.DriverRecommendation,
                                Title = candidate.Title,
                                Message = candidate.Message,
                                DedupeKey = candidate.AlertKey
                            });

                    if (created)
                    {
                        result.CreatedCount++;
                    }
                    else
                    {
                        result.DuplicateSuppressedCount++;
                    }
                }

                // The status depends on HasActions, not on how many alerts actually changed.
                result.StatusText = evaluation.HasActions ? "Monitoring updated" : "No action";
                result.Summary = BuildActiveSummary(evaluation, result);

                return result;
            }
            catch (Exception ex)
            {
                // MonitoringEnabled and HasFullAccess keep whatever values were set before the
                // exception.
                result.State = DriverRecommendationMonitoringPublishState.Failed;
                result.StatusText = "Unavailable";
                result.Summary =
                    "Driver & Update Health completed, but GalnoNor could not update the Driver Recommendation Monitoring pipeline: " +
                    ex.Message;

                return result;
            }
        }

        private static ScheduledAlertSeverity MapSeverity(
            DriverRecommendationMonitoringSeverity severity)
        {
            // Every severity other than Warning is published as Info.
            return severity switch
            {
                DriverRecommendationMonitoringSeverity.Warning => ScheduledAlertSeverity.Warning,
                _ => ScheduledAlertSeverity.Info
            };
        }

        private static string BuildActiveSummary(
            DriverRecommendationMonitoringEvaluation evaluation,
            DriverRecommendationMonitoringPublishResult result)
        {
            // With no actions, the wording separates an empty archive batch from events that
            // produced no candidate.
            if (!evaluation.HasActions)
            {
                if (evaluation.SourceEventCount == 0)
                {
                    return "Monitoring is connected. No new lifecycle archive event was written, so no Driver Recommendation alert-history or notification action was needed.";
                }

                return "Monitoring is connected. The new lifecycle event was Active/Changed history only, so no Driver Recommendation alert was created.";
            }

            // Duplicate and unmatched parts are appended only when non-zero. For example, 1
            // created, 0 resolved and 2 duplicates gives "1 alert created, 0 resolved, 2
            // duplicates suppressed", followed by the closing sentence.
            string summary =
                $"Monitoring processed the validated Driver Recommendation transitions: {result.CreatedCount} alert{(result.CreatedCount == 1 ? string.Empty : "s")} created, {result.ResolvedCount} resolved";

            if (result.DuplicateSuppressedCount > 0)
            {
                summary +=
                    $", {result.DuplicateSuppressedCount} duplicate{(result.DuplicateSuppressedCount == 1 ? string.Empty : "s")} suppressed";
            }

            if (result.UnmatchedResolveCount > 0)
            {
                summary +=
                    $", {result.UnmatchedResolveCount} recovery transition{(result.UnmatchedResolveCount == 1 ? string.Empty : "s")} had no matching unresolved alert";
            }

            return summary +
                ". New alerts use the existing Windows-notification preferences, severity routing, quiet hours, and Monitoring lifecycle.";
        }
    }
}
