/*
 * Holds locally stored review dates for driver recommendations and turns them into display text,
 * counts and reminder state. A record works out its due status and reminder trigger by comparing
 * local calendar dates against its own StatusEvaluationTime, so every status-based property reads
 * the same clock. The result type gathers records into counts, a headline, a summary and a
 * priority-ordered list. The candidate, evaluation and publish-result types carry create or
 * resolve actions for reminder alerts and report how a publish attempt went.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One follow-up for a single recommendation key, with the installed and offered versions seen when
/// it was saved and a user-chosen review date.
/// </summary>
public sealed class DriverRecommendationFollowUpRecord
{
    public string RecommendationKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string OfferedVersion { get; set; } = string.Empty;

    public bool IsCurrentOffer { get; set; }

    public DateTimeOffset FollowUpDate { get; set; }

    /// <summary>
    /// Optional local notification lead time, in days (clamped to 0-30).
    /// 0 = notify on Review Date.
    /// </summary>
    public int MonitoringLeadDays { get; set; }

    public bool MonitoringReminderEnabled { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>
    /// Not serialized and defaults to the moment the object is built. Status,
    /// MonitoringTriggerReached and every text built on them compare against this value, so a
    /// record kept in memory past midnight keeps its old status until this is set again.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset StatusEvaluationTime { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Not serialized, so it has to be set after loading. In both the reminder text and the badge
    /// it takes priority over trigger-reached, but not over a disabled reminder.
    /// </summary>
    [JsonIgnore]
    public bool HasActiveMonitoringReminder { get; set; }

    public DriverRecommendationFollowUpStatus Status
    {
        get
        {
            // Both instants are converted to local time and cut to the date, so only calendar days
            // are compared. For example, a FollowUpDate at 23:00 yesterday read at 08:00 today
            // gives Overdue, and any time later today gives DueToday.
            var today = StatusEvaluationTime.ToLocalTime().Date;
            var due = FollowUpDate.ToLocalTime().Date;

            if (due < today)
            {
                return DriverRecommendationFollowUpStatus.Overdue;
            }

            return due == today
                ? DriverRecommendationFollowUpStatus.DueToday
                : DriverRecommendationFollowUpStatus.Upcoming;
        }
    }

    /// <summary>
    /// The instant the Monitoring reminder should fire. Equal to
    /// 'FollowUpDate - MonitoringLeadDays' so the user keeps the same
    /// review-date target while gaining a configurable heads-up window.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset MonitoringTriggerDate =>
        FollowUpDate.AddDays(-Math.Clamp(MonitoringLeadDays, 0, 30));

    /// <summary>
    /// True when the reminder is enabled and the local date has reached
    /// (or passed) the Monitoring trigger.
    /// </summary>
    [JsonIgnore]
    public bool MonitoringTriggerReached =>
        MonitoringReminderEnabled &&
        MonitoringTriggerDate.ToLocalTime().Date <= StatusEvaluationTime.ToLocalTime().Date;

    [JsonIgnore]
    public string MonitoringLeadTimeText
    {
        get
        {
            // Uses the same 0-30 clamp as MonitoringTriggerDate, so the text always matches the
            // trigger. A value of 45 reads "30 days before review date", and -3 reads "On review
            // date".
            var clamped = Math.Clamp(MonitoringLeadDays, 0, 30);
            return clamped switch
            {
                0 => "On review date",
                1 => "1 day before review date",
                _ => $"{clamped} days before review date",
            };
        }
    }

    [JsonIgnore]
    public string MonitoringReminderText
    {
        get
        {
            // Checks run in a fixed order: Off, then Active, then Ready, then On. A disabled
            // reminder reads Off even when HasActiveMonitoringReminder is true.
            if (!MonitoringReminderEnabled)
            {
                return "Monitoring reminder: Off";
            }

            if (HasActiveMonitoringReminder)
            {
                // The D format is the current culture's long date pattern, taken from the trigger
                // converted to local time.
                return $"Monitoring reminder: Active • {MonitoringLeadTimeText} • trigger {MonitoringTriggerDate.ToLocalTime():D}";
            }

            if (MonitoringTriggerReached)
            {
                return $"Monitoring reminder: Ready • {MonitoringLeadTimeText} • trigger reached {MonitoringTriggerDate.ToLocalTime():D}";
            }

            return $"Monitoring reminder: On • {MonitoringLeadTimeText} • triggers {MonitoringTriggerDate.ToLocalTime():D}";
        }
    }

    /// <summary>
    /// Short pill label for the card header, so the user can see at a
    /// glance whether the reminder for this record is ON / OFF / READY /
    /// Monitoring active without parsing the longer Details line.
    /// </summary>
    [JsonIgnore]
    public string MonitoringReminderBadgeText
    {
        get
        {
            // Follows the same order as MonitoringReminderText, so the badge and the details line
            // always name the same state.
            if (!MonitoringReminderEnabled)
            {
                return "REMINDER OFF";
            }

            if (HasActiveMonitoringReminder)
            {
                return "MONITORING ACTIVE";
            }

            return MonitoringTriggerReached
                ? "REMINDER READY"
                : "REMINDER ON";
        }
    }

    /// <summary>
    /// Upcoming is the default arm, so it covers every status other than DueToday and Overdue.
    /// </summary>
    public string BadgeText => Status switch
    {
        DriverRecommendationFollowUpStatus.DueToday => "DUE TODAY",
        DriverRecommendationFollowUpStatus.Overdue => "OVERDUE",
        _ => "UPCOMING",
    };

    public string FollowUpText => Status switch
    {
        DriverRecommendationFollowUpStatus.DueToday => "Follow-up is due today",
        DriverRecommendationFollowUpStatus.Overdue => $"Follow-up was due {FollowUpDate.ToLocalTime():D}",
        _ => $"Follow-up scheduled for {FollowUpDate.ToLocalTime():D}",
    };

    /// <summary>
    /// A null, empty or whitespace version is shown as "Unknown" by FormatVersion.
    /// </summary>
    public string EvidenceText =>
        $"Installed {FormatVersion(InstalledVersion)} • Offered {FormatVersion(OfferedVersion)} • Current offer: {(IsCurrentOffer ? "Yes" : "No")}";

    public string TimelineText =>
        $"Created {CreatedAt.ToLocalTime():g} • Last changed {UpdatedAt.ToLocalTime():g}";

    public string OfferContextText => IsCurrentOffer
        ? "The Windows Update recommendation is currently returned."
        : "The Windows Update recommendation is not currently returned. GalnoNor keeps the local follow-up so the user's review intent is not silently lost.";

    private static string FormatVersion(string value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
}

/// <summary>
/// A set of follow-up records plus where they are stored. Every count here is computed again on
/// each read from Records and from each record's own StatusEvaluationTime.
/// </summary>
public sealed class DriverRecommendationFollowUpsResult
{
    public DateTimeOffset EvaluatedAt { get; set; }

    public string StoragePath { get; set; } = string.Empty;

    public List<DriverRecommendationFollowUpRecord> Records { get; set; } = new();

    /// <summary>
    /// Excluded from JSON, so it is empty after deserialization.
    /// </summary>
    [JsonIgnore]
    public List<string> MonitoringResolutionKeys { get; set; } = new();

    /// <summary>
    /// Counts every record whatever its status, including records whose recommendation is no longer
    /// offered.
    /// </summary>
    public int ScheduledCount => Records.Count;

    public int UpcomingCount => Records.Count(item => item.Status == DriverRecommendationFollowUpStatus.Upcoming);

    public int DueTodayCount => Records.Count(item => item.Status == DriverRecommendationFollowUpStatus.DueToday);

    public int OverdueCount => Records.Count(item => item.Status == DriverRecommendationFollowUpStatus.Overdue);

    public int MissingOfferCount => Records.Count(item => !item.IsCurrentOffer);

    public int MonitoringReminderEnabledCount => Records.Count(item => item.MonitoringReminderEnabled);

    public int MonitoringReminderDisabledCount => Records.Count(item => !item.MonitoringReminderEnabled);

    public int MonitoringReminderReadyCount => Records.Count(item => item.MonitoringTriggerReached);

    public int ActiveMonitoringReminderCount => Records.Count(item => item.HasActiveMonitoringReminder);

    /// <summary>
    /// Arms are tried from top to bottom, so overdue outranks due today, which outranks plain
    /// scheduled. For example, 3 records with none overdue and 2 due today give "2 recommendation
    /// follow-ups due today".
    /// </summary>
    public string StatusText => ScheduledCount switch
    {
        0 => "No recommendation follow-ups scheduled",
        1 when OverdueCount > 0 => "1 recommendation follow-up overdue",
        _ when OverdueCount > 0 => $"{OverdueCount} recommendation follow-ups overdue",
        1 when DueTodayCount > 0 => "1 recommendation follow-up due today",
        _ when DueTodayCount > 0 => $"{DueTodayCount} recommendation follow-ups due today",
        1 => "1 recommendation follow-up scheduled",
        _ => $"{ScheduledCount} recommendation follow-ups scheduled",
    };

    public string Summary
    {
        get
        {
            if (ScheduledCount == 0)
            {
                return "Set a local review date when you want GalnoNor to remember when to revisit a driver recommendation. Follow-ups do not install drivers, change Windows Update, or alter health/lifecycle evidence.";
            }

            // Always begins with the scheduled count and the enabled-reminder count, even when
            // that count is 0 ("0 reminders on"). Every later part is added only when its count is
            // above zero. Two records, one with its reminder enabled and one overdue, give "2
            // scheduled • 1 reminder on • 1 overdue." followed by the fixed closing sentence.
            var parts = new List<string> { $"{ScheduledCount} scheduled" };
            parts.Add($"{MonitoringReminderEnabledCount} reminder{(MonitoringReminderEnabledCount == 1 ? string.Empty : "s")} on");

            if (DueTodayCount > 0)
            {
                parts.Add($"{DueTodayCount} due today");
            }

            if (OverdueCount > 0)
            {
                parts.Add($"{OverdueCount} overdue");
            }

            if (MonitoringReminderReadyCount > 0)
            {
                parts.Add($"{MonitoringReminderReadyCount} reminder{(MonitoringReminderReadyCount == 1 ? string.Empty : "s")} ready");
            }

            if (ActiveMonitoringReminderCount > 0)
            {
                parts.Add($"{ActiveMonitoringReminderCount} Monitoring active");
            }

            if (MissingOfferCount > 0)
            {
                parts.Add($"{MissingOfferCount} retained while offer is absent");
            }

            return string.Join(" • ", parts) +
                ". Follow-up and reminder settings are local user workflow only and never change health classification or Windows Update.";
        }
    }

    /// <summary>
    /// Sorts overdue records first, then due today, then upcoming. Ties go to the earliest
    /// FollowUpDate, then to the display name compared ordinally without case. A new list is built
    /// on each read.
    /// </summary>
    public List<DriverRecommendationFollowUpRecord> OrderedRecords => Records
        .OrderBy(item => item.Status == DriverRecommendationFollowUpStatus.Overdue ? 0 : item.Status == DriverRecommendationFollowUpStatus.DueToday ? 1 : 2)
        .ThenBy(item => item.FollowUpDate)
        .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
        .ToList();
}

/// <summary>
/// One planned alert change for a recommendation: create or resolve the alert identified by
/// AlertKey, with the text to show.
/// </summary>
public sealed class DriverRecommendationFollowUpMonitoringCandidate
{
    public DriverRecommendationFollowUpMonitoringAction Action { get; set; }

    public string RecommendationKey { get; set; } = string.Empty;

    public string AlertKey { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string BadgeText { get; set; } = string.Empty;
}

/// <summary>
/// Result of deciding which reminder alerts to create or resolve. The stored counts are set by the
/// caller, while CreateCount, ResolveCount and HasActions are derived from Candidates.
/// </summary>
public sealed class DriverRecommendationFollowUpMonitoringEvaluation
{
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public int SourceFollowUpCount { get; set; }

    public int DueTodayCount { get; set; }

    public int OverdueCount { get; set; }

    public int ResolutionKeyCount { get; set; }

    public List<DriverRecommendationFollowUpMonitoringCandidate> Candidates { get; set; } = new();

    public int CreateCount => Candidates.Count(item => item.Action == DriverRecommendationFollowUpMonitoringAction.Create);

    public int ResolveCount => Candidates.Count(item => item.Action == DriverRecommendationFollowUpMonitoringAction.Resolve);

    public bool HasActions => Candidates.Count > 0;
}

/// <summary>
/// Outcome of publishing candidates. PublishedThisRun is the sum of created and resolved alerts,
/// and PublishingAvailable is true only when State is Active.
/// </summary>
public sealed class DriverRecommendationFollowUpMonitoringPublishResult
{
    public DriverRecommendationFollowUpMonitoringPublishState State { get; set; }

    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public bool HasFullAccess { get; set; }

    public bool MonitoringEnabled { get; set; }

    public int RequestedCreateCount { get; set; }

    public int RequestedResolveCount { get; set; }

    public int CreatedCount { get; set; }

    public int ResolvedCount { get; set; }

    public int DuplicateSuppressedCount { get; set; }

    public int UnmatchedResolveCount { get; set; }

    public int PublishedThisRun => CreatedCount + ResolvedCount;

    public bool PublishingAvailable => State == DriverRecommendationFollowUpMonitoringPublishState.Active;
}
