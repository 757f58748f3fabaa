/*
 * Applies an evaluation's candidates to the scheduled-scan alert store and reports what changed.
 * ApplyAsync runs every resolve candidate first. Then, only when creates are requested, it checks
 * the subscription entitlement and the Monitoring setting before publishing each create through a
 * deduplicating publish call. GetActiveRecommendationKeysAsync works the other way: it recomputes
 * alert keys to learn which recommendation keys already have an active alert. Exceptions inside
 * ApplyAsync are turned into a Failed result instead of being thrown.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Applies Driver Recommendation follow-up lifecycle decisions to the existing local Monitoring alert model.
/// This service owns no hardware operation.
/// </summary>
public sealed class DriverRecommendationFollowUpMonitoringPublisherService
{
    private readonly ScheduledScanService _scheduledScanService;
    /// <summary>
    /// The subscription and entitlement services are shared singleton instances, not per-publisher
    /// copies.
    /// </summary>
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;

    public DriverRecommendationFollowUpMonitoringPublisherService()
        : this(new ScheduledScanService())
    {
    }

    /// <summary>
    /// This constructor lets a different scan service be supplied, and it rejects null at
    /// construction so later calls never need to check.
    /// </summary>
    internal DriverRecommendationFollowUpMonitoringPublisherService(ScheduledScanService scheduledScanService)
    {
        _scheduledScanService = scheduledScanService ?? throw new ArgumentNullException(nameof(scheduledScanService));
    }

    public async Task<HashSet<string>> GetActiveRecommendationKeysAsync(IEnumerable<string> recommendationKeys)
    {
        ArgumentNullException.ThrowIfNull(recommendationKeys);

        // The map goes from computed alert key back to the original recommendation key, so
        // matching alerts can be reported by recommendation key. Blank keys are dropped and
        // duplicates are removed with ordinal comparison.
        var keyByAlertKey = recommendationKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(BuildAlertKey, key => key, StringComparer.Ordinal);

        // When no usable keys remain, the method returns an empty set without reading the alert
        // store.
        if (keyByAlertKey.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var alerts = await _scheduledScanService.GetAlertsAsync(1000);
        // An alert counts only when it is Active and has a non-blank dedupe key matching a
        // computed alert key. Each match is mapped back to its recommendation key, and the set
        // folds repeats.
        return alerts
            .Where(alert => alert.LifecycleState == ScheduledAlertLifecycleState.Active &&
                            !string.IsNullOrWhiteSpace(alert.DedupeKey) &&
                            keyByAlertKey.ContainsKey(alert.DedupeKey))
            .Select(alert => keyByAlertKey[alert.DedupeKey])
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Delegating here keeps this service's keys identical to the evaluation's keys, which resolve
    /// and dedupe matching depend on.
    /// </summary>
    private static string BuildAlertKey(string recommendationKey)
    {
        return DriverRecommendationFollowUpMonitoringEvaluationService.BuildAlertKey(recommendationKey);
    }

    public async Task<DriverRecommendationFollowUpMonitoringPublishResult> ApplyAsync(
        DriverRecommendationFollowUpMonitoringEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        // CompletedAt is stamped when processing starts, not when it ends. The requested counts
        // are copied before any store call, so they are present even on failure.
        var result = new DriverRecommendationFollowUpMonitoringPublishResult
        {
            CompletedAt = DateTimeOffset.Now,
            RequestedCreateCount = evaluation.CreateCount,
            RequestedResolveCount = evaluation.ResolveCount
        };

        try
        {
            // Resolves run before the entitlement and Monitoring checks, so cleanup still happens
            // when creating is blocked by the plan or a paused Monitoring setting.
            foreach (var resolve in evaluation.Candidates.Where(item =>
                         item.Action == DriverRecommendationFollowUpMonitoringAction.Resolve))
            {
                var changedCount = await _scheduledScanService.ResolveMonitoringAlertsByDedupeKeyAsync(
                    resolve.AlertKey,
                    resolve.Message);
                // One key can change several alerts, and a zero result counts as unmatched. For
                // example, results of 2 and 0 give ResolvedCount 2 and UnmatchedResolveCount 1.
                result.ResolvedCount += changedCount;
                if (changedCount == 0)
                {
                    result.UnmatchedResolveCount++;
                }
            }

            // With nothing to create, the result is Active and the subscription is never
            // initialized or queried.
            if (evaluation.CreateCount == 0)
            {
                result.State = DriverRecommendationFollowUpMonitoringPublishState.Active;
                result.StatusText = result.ResolvedCount > 0 ? "Monitoring updated" : "No action";
                result.Summary = result.ResolvedCount > 0
                    ? $"{result.ResolvedCount} Driver Recommendation follow-up reminder" +
                      $"{(result.ResolvedCount == 1 ? string.Empty : "s")} resolved. No new reminder is due."
                    : "No new Driver Recommendation follow-up reminder is due. Monitoring history did not need an update.";
                return result;
            }

            // The subscription service is initialized before the entitlement is read.
            await _subscriptionService.InitializeAsync();
            result.HasFullAccess = _entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts);
            // Any resolves already applied stay counted in ResolvedCount, but this summary
            // mentions only the blocked creates.
            if (!result.HasFullAccess)
            {
                result.State = DriverRecommendationFollowUpMonitoringPublishState.UpgradeRequired;
                result.StatusText = "PLUS required";
                result.Summary = $"{evaluation.CreateCount} Driver Recommendation follow-up reminder" +
                                 $"{(evaluation.CreateCount == 1 ? " is" : "s are")} due, but persistent " +
                                 "Monitoring alerts and supported Windows notifications require GalnoNor Plus or Pro. " +
                                 "The local Follow-Up remains available.";
                return result;
            }

            var alertSettings = await _scheduledScanService.GetAlertSettingsAsync();
            result.MonitoringEnabled = alertSettings.MonitoringEnabled;
            // Same as the entitlement gate: cleanup done above stands, and no create is attempted.
            if (!alertSettings.MonitoringEnabled)
            {
                result.State = DriverRecommendationFollowUpMonitoringPublishState.MonitoringPaused;
                result.StatusText = "Paused";
                result.Summary = $"{evaluation.CreateCount} Driver Recommendation follow-up reminder" +
                                 $"{(evaluation.CreateCount == 1 ? " is" : "s are")} due, but local Monitoring is paused. " +
                                 "No new Monitoring alert or Windows notification was created.";
                return result;
            }

            result.State = DriverRecommendationFollowUpMonitoringPublishState.Active;
            foreach (var create in evaluation.Candidates.Where(item =>
                         item.Action == DriverRecommendationFollowUpMonitoringAction.Create))
            {
                // Every new reminder is published at Info severity with the candidate's alert key
                // as its dedupe key.
                var created = await _scheduledScanService.PublishMonitoringAlertIfNewAsync(new ScheduledAlertItem
                {
                    Severity = ScheduledAlertSeverity.Info,
                    Type = ScheduledAlertType.DriverRecommendation,
                    Title = create.Title,
                    Message = create.Message,
                    DedupeKey = create.AlertKey
                });

                // A false return is counted as a suppressed duplicate, not as a failure.
                if (created)
                {
                    result.CreatedCount++;
                }
                else
                {
                    result.DuplicateSuppressedCount++;
                }
            }

            // State stays Active here. The status reads "Reminder already active" only when every
            // create was suppressed and nothing was resolved.
            result.StatusText = result.CreatedCount > 0 || result.ResolvedCount > 0
                ? "Monitoring updated"
                : "Reminder already active";
            result.Summary = BuildActiveSummary(evaluation, result);
            return result;
        }
        catch (Exception ex)
        {
            // Counts gathered before the exception are kept, and the exception message is appended
            // to the summary.
            result.State = DriverRecommendationFollowUpMonitoringPublishState.Failed;
            result.StatusText = "Unavailable";
            result.Summary = "Follow-Up state remains intact, but GalnoNor could not update the Follow-Up Monitoring reminder pipeline: " +
                             ex.Message;
            return result;
        }
    }

    private static string BuildActiveSummary(
        DriverRecommendationFollowUpMonitoringEvaluation evaluation,
        DriverRecommendationFollowUpMonitoringPublishResult result)
    {
        // The summary always states the processed and created counts, and adds the other parts
        // only when they are nonzero. For example, 3 creates with 2 created and 1 suppressed give
        // "Follow-Up Monitoring processed 3 due/overdue reminders: 2 created, 1 duplicate
        // suppressed."
        var summary = $"Follow-Up Monitoring processed {evaluation.CreateCount} due/overdue reminder" +
                      $"{(evaluation.CreateCount == 1 ? string.Empty : "s")}: {result.CreatedCount} created";

        if (result.DuplicateSuppressedCount > 0)
        {
            summary += $", {result.DuplicateSuppressedCount} duplicate" +
                       $"{(result.DuplicateSuppressedCount == 1 ? string.Empty : "s")} suppressed";
        }

        if (result.ResolvedCount > 0)
        {
            summary += $", {result.ResolvedCount} resolved";
        }

        if (result.UnmatchedResolveCount > 0)
        {
            summary += $", {result.UnmatchedResolveCount} cleanup request" +
                       $"{(result.UnmatchedResolveCount == 1 ? string.Empty : "s")} had no active matching alert";
        }

        return summary + ". New reminders use Info severity plus the existing Monitoring notification preferences, " +
               "quiet hours, deduplication, and retention.";
    }
}
