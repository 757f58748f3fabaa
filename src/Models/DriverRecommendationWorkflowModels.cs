/*
 * Models the local review workflow for driver recommendations in two shapes.
 * DriverRecommendationWorkflowStore, with its entries, keeps raw flags and timestamps, including
 * the boot time and uptime recorded when a recheck was requested. DriverRecommendationWorkflowItem
 * is the display form, whose computed properties turn those flags and times into badges, button
 * labels, status lines and a timeline. Snoozing and dismissal both make an item deferred, and the
 * result splits its items into active and deferred lists on that basis.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationWorkflowResult
{
    public bool WorkflowAvailable { get; set; }

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public string StoragePath { get; set; } = string.Empty;

    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public List<DriverRecommendationWorkflowItem> Items { get; set; } = new();

    public int CurrentRecommendationCount =>
        Items.Count(item => item.IsCurrentOffer);

    public int MarkedForReviewCount =>
        Items.Count(item => item.IsMarkedForReview);

    public int AwaitingRestartCount =>
        Items.Count(item => item.RecheckState == DriverRecommendationRecheckState.AwaitingRestart);

    public int RestartObservedCount =>
        Items.Count(item => item.RecheckState == DriverRecommendationRecheckState.RestartObserved);

    public int SnoozedCount =>
        Items.Count(item => item.IsSnoozed);

    public int DismissedCount =>
        Items.Count(item => item.IsDismissed);

    public int DeferredCount =>
        Items.Count(item => item.IsDeferred);

    /// <summary>
    /// Equals ActiveItems.Count; both exclude dismissed items and items whose snooze has not yet
    /// expired.
    /// </summary>
    public int ActiveSurfaceCount =>
        Items.Count(item => !item.IsDeferred);

    /// <summary>
    /// ActiveItems and DeferredItems each build a new list on every read and together cover Items
    /// exactly once. Because the snooze test reads the clock, an item moves from DeferredItems back
    /// to ActiveItems when SnoozedUntil passes, with nothing written.
    /// </summary>
    public List<DriverRecommendationWorkflowItem> ActiveItems =>
        Items.Where(item => !item.IsDeferred).ToList();

    public List<DriverRecommendationWorkflowItem> DeferredItems =>
        Items.Where(item => item.IsDeferred).ToList();
}

public sealed class DriverRecommendationWorkflowItem
{
    public string RecommendationKey { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string OfferedVersion { get; set; } = string.Empty;

    public bool IsCurrentOffer { get; set; }

    public bool IsMarkedForReview { get; set; }

    public DateTimeOffset? ReviewMarkedAt { get; set; }

    public DriverRecommendationRecheckState RecheckState { get; set; }

    public DateTimeOffset? RecheckRequestedAt { get; set; }

    public DateTimeOffset? RestartObservedAt { get; set; }

    public DateTimeOffset? SnoozedUntil { get; set; }

    public DateTimeOffset? DismissedAt { get; set; }

    /// <summary>
    /// A snooze counts only while SnoozedUntil is strictly in the future; a past time reads as not
    /// snoozed even though the value stays set.
    /// </summary>
    public bool IsSnoozed =>
        SnoozedUntil.HasValue && SnoozedUntil.Value > DateTimeOffset.Now;

    /// <summary>
    /// Dismissal has no expiry: any DismissedAt value keeps the item dismissed until the property
    /// is set back to null.
    /// </summary>
    public bool IsDismissed =>
        DismissedAt.HasValue;

    public bool IsDeferred =>
        IsSnoozed || IsDismissed;

    public bool CanReviewAction =>
        IsCurrentOffer || IsMarkedForReview;

    /// <summary>
    /// Recheck stays actionable after the offer is gone while a recheck is waiting or was observed,
    /// so the user can still cancel or clear it.
    /// </summary>
    public bool CanRecheckAction =>
        IsCurrentOffer || RecheckState != DriverRecommendationRecheckState.None;

    public string ReviewButtonText =>
        IsMarkedForReview ? "Remove Review" : "Mark for Review";

    public string RecheckButtonText
    {
        get
        {
            // The label names what the button would do from the current state: cancel while
            // waiting, clear once the restart was seen, otherwise request a recheck.
            return RecheckState switch
            {
                DriverRecommendationRecheckState.AwaitingRestart => "Cancel Recheck",
                DriverRecommendationRecheckState.RestartObserved => "Clear Recheck",
                _ => "Recheck After Restart"
            };
        }
    }

    public string DeferredBadgeText
    {
        get
        {
            // Dismissal is checked before snooze, so an item that is both dismissed and snoozed
            // reports DISMISSED.
            if (IsDismissed)
            {
                return "DISMISSED";
            }

            if (IsSnoozed)
            {
                return "SNOOZED";
            }

            return "ACTIVE";
        }
    }

    public string DeferredStatusText
    {
        get
        {
            if (IsDismissed)
            {
                // Times are converted to local time and formatted with the current culture's g
                // pattern, which gives a short date and a short time.
                return DismissedAt.HasValue
                    ? $"Dismissed from the active review surface {DismissedAt.Value.ToLocalTime():g}"
                    : "Dismissed from the active review surface";
            }

            if (IsSnoozed)
            {
                return SnoozedUntil.HasValue
                    ? $"Snoozed until {SnoozedUntil.Value.ToLocalTime():g}"
                    : "Snoozed";
            }

            return "Active on the recommendation review surface";
        }
    }

    public string RestoreButtonText => "Restore";

    public string BadgeText
    {
        get
        {
            // Recheck state outranks the review mark, and both outrank the offer flag. For
            // example, an item that is marked for review and awaiting restart shows WAITING FOR
            // RESTART, not REVIEW MARKED.
            return RecheckState switch
            {
                DriverRecommendationRecheckState.AwaitingRestart => "WAITING FOR RESTART",
                DriverRecommendationRecheckState.RestartObserved => "RESTART OBSERVED",
                _ when IsMarkedForReview => "REVIEW MARKED",
                _ when !IsCurrentOffer => "NOT CURRENT",
                _ => "CURRENT"
            };
        }
    }

    public string StatusText
    {
        get
        {
            var statuses = new List<string>();

            // Unlike DeferredStatusText, these parts accumulate. A dismissed, marked, waiting,
            // non-current item yields four segments joined by bullets, and dismissal suppresses
            // the snooze segment.
            if (IsDismissed)
            {
                statuses.Add("Dismissed from active review");
            }
            else if (IsSnoozed)
            {
                if (SnoozedUntil.HasValue)
                {
                    statuses.Add($"Snoozed until {SnoozedUntil.Value.ToLocalTime():g}");
                }
            }

            if (IsMarkedForReview)
            {
                statuses.Add("Marked for review");
            }

            if (RecheckState == DriverRecommendationRecheckState.AwaitingRestart)
            {
                statuses.Add("Waiting for a Windows restart");
            }
            else if (RecheckState == DriverRecommendationRecheckState.RestartObserved)
            {
                statuses.Add("Restart observed; Driver & Update evidence was recollected after the reboot");
            }

            if (!IsCurrentOffer)
            {
                statuses.Add("Recommendation is not currently returned by Windows Update");
            }

            // Reached only for a current offer with no deferral, no review mark and no recheck in
            // progress or observed.
            if (statuses.Count == 0)
            {
                statuses.Add("No user workflow action is currently set");
            }

            return string.Join(" • ", statuses);
        }
    }

    public string EvidenceText
    {
        get
        {
            // Display shows blank or whitespace versions as unknown and trims the others, so empty
            // and missing strings render alike.
            return $"Installed {Display(InstalledVersion)} • " +
                   $"Offered {Display(OfferedVersion)} • " +
                   $"Current offer: {(IsCurrentOffer ? "Yes" : "No")}";
        }
    }

    public string TimelineText
    {
        get
        {
            var parts = new List<string>();

            if (ReviewMarkedAt.HasValue)
            {
                parts.Add($"Review marked {ReviewMarkedAt.Value.ToLocalTime():g}");
            }

            if (RecheckRequestedAt.HasValue)
            {
                parts.Add($"Recheck requested {RecheckRequestedAt.Value.ToLocalTime():g}");
            }

            if (RestartObservedAt.HasValue)
            {
                parts.Add($"Restart observed {RestartObservedAt.Value.ToLocalTime():g}");
            }

            // Uses the same future-time test as IsSnoozed, so an expired snooze drops out of the
            // timeline. Review, recheck, restart and dismissal times stay listed for as long as
            // they are set.
            if (SnoozedUntil.HasValue && SnoozedUntil.Value > DateTimeOffset.Now)
            {
                parts.Add($"Snoozed until {SnoozedUntil.Value.ToLocalTime():g}");
            }

            if (DismissedAt.HasValue)
            {
                parts.Add($"Dismissed {DismissedAt.Value.ToLocalTime():g}");
            }

            return parts.Count > 0
                ? string.Join(" • ", parts)
                : "Local workflow only • no Windows changes";
        }
    }

    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim();
    }
}

public sealed class DriverRecommendationWorkflowStore
{
    public int SchemaVersion { get; set; } = 1;

    public List<DriverRecommendationWorkflowEntry> Entries { get; set; } = new();
}

/// <summary>
/// Mirrors the item under store-side names: LastKnownCurrentOffer and MarkedForReview pair with
/// IsCurrentOffer and IsMarkedForReview. It has no RecheckState field; recheck progress lives only
/// in the request time, boot time, uptime and restart time.
/// </summary>
public sealed class DriverRecommendationWorkflowEntry
{
    public string RecommendationKey { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string OfferedVersion { get; set; } = string.Empty;

    public bool LastKnownCurrentOffer { get; set; }

    /// <summary>
    /// Both timestamps default to local construction time, so a freshly created entry reads as seen
    /// and updated now.
    /// </summary>
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset LastUpdatedAt { get; set; } = DateTimeOffset.Now;

    public bool MarkedForReview { get; set; }

    public DateTimeOffset? ReviewMarkedAt { get; set; }

    public DateTimeOffset? RecheckRequestedAt { get; set; }

    public DateTimeOffset? RecheckRequestedBootTimeUtc { get; set; }

    /// <summary>
    /// Nullable like the boot time beside it, so an entry can hold either value, both or neither.
    /// </summary>
    public long? RecheckRequestedUptimeMilliseconds { get; set; }

    public DateTimeOffset? RestartObservedAt { get; set; }

    public DateTimeOffset? SnoozedUntil { get; set; }

    public DateTimeOffset? DismissedAt { get; set; }
}
