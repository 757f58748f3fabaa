/*
 * Turns a proactive-alert evaluation into persisted Monitoring alerts and resolutions through
 * ScheduledScanService, and returns a result object that counts what happened. ApplyAsync passes
 * three gates in order: subscription initialization, the MonitoringAlerts entitlement, then the
 * local Monitoring setting. A gate that is not passed returns early with its own state, status
 * text and summary, and no alert is touched. Any exception after the null check is caught and
 * reported as a Failed result instead of propagating. MapSeverity and BuildActiveSummary are pure
 * helpers used only on the active path.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class SystemHealthMonitoringPublisherService
{
    /// <summary>
    /// Each publisher builds its own ScheduledScanService, while subscription and entitlement state
    /// come from shared Instance objects.
    /// </summary>
    private readonly ScheduledScanService _scheduledScanService = new();
    private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;

    public async Task<SystemHealthMonitoringPublishResult> ApplyAsync(
        SystemHealthProactiveAlertEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        // The requested counts are copied up front so they are reported even when a gate or an
        // exception stops processing. CompletedAt is stamped here, before any work runs.
        var result = new SystemHealthMonitoringPublishResult
        {
            CompletedAt = DateTimeOffset.Now,
            RequestedCreateCount = evaluation.CreateCount,
            RequestedResolveCount = evaluation.ResolveCount
        };

        try
        {
            // Initialization runs before the entitlement check reads subscription state. A failure
            // here lands in the catch as a Failed result.
            await _subscriptionService.InitializeAsync();

            result.HasFullAccess =
                _entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts);

            if (!result.HasFullAccess)
            {
                result.State = SystemHealthMonitoringPublishState.UpgradeRequired;
                result.StatusText = "PLUS required";
                // The wording only depends on whether the evaluation had any actions. In both
                // branches nothing is persisted or notified.
                result.Summary = evaluation.HasActions
                    ? "GalnoNor detected a System Health transition, but persistent Monitoring alerts and supported Windows notifications require GalnoNor Plus or Pro. The current System Health result is unchanged."
                    : "Proactive transition detection is available, but persistent Monitoring alerts and supported Windows notifications require GalnoNor Plus or Pro.";
                return result;
            }

            // Settings are read only after entitlement passes, so unentitled runs never reach the
            // scan service.
            var monitoringSettings =
                await _scheduledScanService.GetAlertSettingsAsync();

            result.MonitoringEnabled = monitoringSettings.MonitoringEnabled;

            if (!monitoringSettings.MonitoringEnabled)
            {
                result.State = SystemHealthMonitoringPublishState.MonitoringPaused;
                result.StatusText = "Paused";
                result.Summary = evaluation.HasActions
                    ? "A System Health transition was detected, but local Monitoring is paused. No Monitoring alert or Windows notification was created."
                    : "Local Monitoring is paused. System Health transitions are still detected, but they are not persisted or notified while Monitoring is paused.";
                return result;
            }

            // State is set to Active before the loop. If a publish or resolve call throws partway
            // through, the catch changes State to Failed, but the counts already incremented stay
            // on the result.
            result.State = SystemHealthMonitoringPublishState.Active;
            result.StatusText = "Active";

            foreach (var candidate in evaluation.Candidates)
            {
                // A Create candidate is published with its AlertKey as the dedupe key. A false
                // return is counted as a suppressed duplicate rather than a created alert.
                if (candidate.Action == SystemHealthProactiveAlertAction.Create)
                {
                    var created = await _scheduledScanService.PublishMonitoringAlertIfNewAsync(
                        new ScheduledAlertItem
                        {
                            Severity = MapSeverity(candidate.Severity),
                            Type = ScheduledAlertType.SystemHealth,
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

                    continue;
                }

                // A candidate with any other action value is skipped and adds to no counter.
                if (candidate.Action == SystemHealthProactiveAlertAction.Resolve)
                {
                    var resolved =
                        await _scheduledScanService.ResolveMonitoringAlertsByDedupeKeyAsync(
                            candidate.AlertKey,
                            candidate.Message);

                    // The resolve call returns a count that can exceed one, so ResolvedCount can
                    // be larger than the number of Resolve candidates. For example, two candidates
                    // that resolve 2 and 0 alerts give ResolvedCount 2 and UnmatchedResolveCount
                    // 1.
                    result.ResolvedCount += resolved;

                    if (resolved == 0)
                    {
                        result.UnmatchedResolveCount++;
                    }
                }
            }

            result.Summary = BuildActiveSummary(evaluation, result);
            return result;
        }
        catch (Exception exception)
        {
            // The exception message is appended to the summary, so whatever text the failing call
            // produced is shown to the user.
            result.State = SystemHealthMonitoringPublishState.Failed;
            result.StatusText = "Unavailable";
            result.Summary =
                "Current System Health completed, but GalnoNor could not update the Monitoring alert pipeline: " +
                exception.Message;
            return result;
        }
    }

    private static ScheduledAlertSeverity MapSeverity(
        SystemHealthProactiveAlertSeverity severity)
    {
        // Any value other than Warning or Critical, including Info, maps to Info.
        return severity switch
        {
            SystemHealthProactiveAlertSeverity.Warning => ScheduledAlertSeverity.Warning,
            SystemHealthProactiveAlertSeverity.Critical => ScheduledAlertSeverity.Critical,
            _ => ScheduledAlertSeverity.Info
        };
    }

    private static string BuildActiveSummary(
        SystemHealthProactiveAlertEvaluation evaluation,
        SystemHealthMonitoringPublishResult result)
    {
        if (!evaluation.HasActions)
        {
            return "Monitoring is connected. No System Health category newly entered or left Attention, so no alert-history or notification action was needed.";
        }

        // The duplicate and unmatched clauses appear only when their counts are nonzero. For
        // example, created 1, resolved 2, suppressed 0 and unmatched 1 give "1 alert created, 2
        // resolved, 1 recovery transition had no matching unresolved alert." followed by the fixed
        // closing sentence.
        var summary =
            $"Monitoring processed the validated transitions: {result.CreatedCount} alert{(result.CreatedCount == 1 ? string.Empty : "s")} created, {result.ResolvedCount} resolved";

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

        return summary + ". New alerts use the existing Windows-notification preferences, severity routing, quiet hours, and Monitoring lifecycle.";
    }
}
