/*
 * Turns a follow-up inspection result into a plan of reminder create and resolve candidates plus
 * status text, with no side effects. Build walks the records and adds a create candidate for each
 * record whose reminder is enabled and whose trigger is reached. It then adds a resolve candidate
 * for each distinct non-blank resolution key. Both kinds of candidate get their alert key from
 * BuildAlertKey, so a recommendation key always maps to the same alert key. The publisher service
 * relies on that mapping for deduplication, cleanup and lookup of active reminders.
 */
using GalnoNor.Optimizer.Models;
using System.Security.Cryptography;
using System.Text;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Converts the Driver follow-up inspection result into a deterministic local Alert/reminder plan.
/// It intentionally does not talk to Windows Update, touch Monitoring, create notifications, or change hardware.
/// </summary>
public sealed class DriverRecommendationFollowUpMonitoringEvaluationService
{
    /// <summary>
    /// Create candidates are added before resolve candidates, and the status branch reads
    /// HasActions, CreateCount and ResolveCount from the finished evaluation.
    /// </summary>
    public DriverRecommendationFollowUpMonitoringEvaluation Build(DriverRecommendationFollowUpsResult followUps)
    {
        ArgumentNullException.ThrowIfNull(followUps);

        var candidates = new List<DriverRecommendationFollowUpMonitoringCandidate>();

        foreach (var record in followUps.Records)
        {
            // Both flags must be set, so an overdue record whose reminder is turned off yields no
            // candidate.
            if (record.MonitoringReminderEnabled && record.MonitoringTriggerReached)
            {
                candidates.Add(BuildCreateCandidate(record));
            }
        }

        // Blank keys are dropped and duplicates are collapsed with ordinal, case-sensitive
        // comparison, so "abc" and "ABC" give two resolve candidates. The query is deferred: the
        // foreach enumerates it once, and Count() enumerates it again when the evaluation is
        // built.
        var resolutionKeys = followUps.MonitoringResolutionKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal);
        foreach (var key in resolutionKeys)
        {
            candidates.Add(BuildResolveCandidate(key));
        }

        var evaluation = new DriverRecommendationFollowUpMonitoringEvaluation
        {
            EvaluatedAt = followUps.EvaluatedAt,
            SourceFollowUpCount = followUps.ScheduledCount,
            DueTodayCount = followUps.DueTodayCount,
            OverdueCount = followUps.OverdueCount,
            ResolutionKeyCount = resolutionKeys.Count(),
            Candidates = candidates
        };

        if (!evaluation.HasActions)
        {
            evaluation.StatusText = "No action";
            // The no-action summary is chosen in order: zero scheduled follow-ups; otherwise zero
            // enabled reminders; otherwise reminders are enabled but none has reached its trigger.
            evaluation.Summary = followUps.ScheduledCount == 0
                ? "No Driver Recommendation follow-up is awaiting a Monitoring reminder or cleanup."
                : followUps.MonitoringReminderEnabledCount == 0
                    ? "All scheduled Follow-Up Monitoring reminders are turned off."
                    : "Follow-Up Monitoring is connected. No enabled reminder trigger has been reached yet.";
        }
        else
        {
            evaluation.StatusText = "Reminder action ready";
            // The plural "s" is added unless the count is exactly 1. For example, 1 create and 2
            // resolves give "1 reminder create request • 2 reminder resolve requests."
            evaluation.Summary = $"{evaluation.CreateCount} reminder create request" +
                                 $"{(evaluation.CreateCount == 1 ? string.Empty : "s")} • " +
                                 $"{evaluation.ResolveCount} reminder resolve request" +
                                 $"{(evaluation.ResolveCount == 1 ? string.Empty : "s")}.";
        }

        return evaluation;
    }

    private static DriverRecommendationFollowUpMonitoringCandidate BuildCreateCandidate(
        DriverRecommendationFollowUpRecord record)
    {
        // Dates are shown in local time with the long date format "D". Any status other than
        // DueToday or Overdue is worded as a reached lead time, and a lead of exactly 1 uses the
        // singular "1-day" phrasing.
        var timing = record.Status switch
        {
            DriverRecommendationFollowUpStatus.DueToday =>
                $"The saved review date ({record.FollowUpDate.ToLocalTime():D}) is today.",
            DriverRecommendationFollowUpStatus.Overdue =>
                $"The saved review date ({record.FollowUpDate.ToLocalTime():D}) has passed.",
            _ => record.MonitoringLeadDays == 1
                ? $"The saved review date is {record.FollowUpDate.ToLocalTime():D}. Your 1-day reminder lead time has been reached."
                : $"The saved review date is {record.FollowUpDate.ToLocalTime():D}. Your {record.MonitoringLeadDays}-day reminder lead time has been reached."
        };

        var offerState = record.IsCurrentOffer
            ? "Windows Update is still returning this recommendation."
            : "Windows Update is not currently returning this recommendation, but your saved review intent is still active.";

        // The badge is chosen with Overdue first, then DueToday, and every other status gets
        // "REMINDER READY". Blank versions print as "Unknown".
        return new DriverRecommendationFollowUpMonitoringCandidate
        {
            Action = DriverRecommendationFollowUpMonitoringAction.Create,
            RecommendationKey = record.RecommendationKey,
            AlertKey = BuildAlertKey(record.RecommendationKey),
            Title = "Driver recommendation follow-up ready: " + record.DisplayName,
            Message = $"{timing} {offerState} " +
                      $"Installed {FormatVersion(record.InstalledVersion)} • Offered {FormatVersion(record.OfferedVersion)}. " +
                      "Open Driver & Update Health to review it. GalnoNor does not install, update, remove, or roll back a driver from this reminder.",
            BadgeText = record.Status == DriverRecommendationFollowUpStatus.Overdue
                ? "OVERDUE"
                : record.Status == DriverRecommendationFollowUpStatus.DueToday
                    ? "DUE TODAY"
                    : "REMINDER READY"
        };
    }

    /// <summary>
    /// Only the key is known here, so the message lists all the reasons a cleanup can happen rather
    /// than the actual one.
    /// </summary>
    private static DriverRecommendationFollowUpMonitoringCandidate BuildResolveCandidate(string recommendationKey)
    {
        return new DriverRecommendationFollowUpMonitoringCandidate
        {
            Action = DriverRecommendationFollowUpMonitoringAction.Resolve,
            RecommendationKey = recommendationKey,
            AlertKey = BuildAlertKey(recommendationKey),
            Title = "Driver recommendation follow-up reminder cleared",
            Message = "The saved Driver Recommendation Follow-Up no longer needs this Monitoring reminder because the Follow-Up was cleared, the reminder was turned off, " +
                      "its trigger was moved back into the future, or the local record was pruned/bounded.",
            BadgeText = "RESOLVE"
        };
    }

    /// <summary>
    /// The key is hashed as UTF-8 with SHA-256, converted to hex and lowercased, and only its first
    /// 24 hex characters (96 bits) are kept after the prefix. Blank keys all share the single
    /// "unknown" key, so they collapse into one alert identity. Because the result is
    /// deterministic, it can be recomputed later to find existing alerts.
    /// </summary>
    public static string BuildAlertKey(string recommendationKey)
    {
        if (string.IsNullOrWhiteSpace(recommendationKey))
        {
            return "driver-followup:unknown";
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recommendationKey)))
            .ToLowerInvariant()[..24];
        return "driver-followup:" + hash;
    }

    private static string FormatVersion(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
    }
}
