/*
 * Turns driver recommendation workflow results into unified action items and counts a list of
 * actions by severity and open state. BuildActions skips null items and passes the result's
 * evaluation time down to each item, which falls back to it when it has no timestamps of its own.
 * BuildOpenActions filters that list on IsOpen, and BuildSummary tallies any list of actions. For
 * each item, the dismissed flag and the recheck state decide severity, action kind, label and
 * summary text, and its workflow timestamps set the evidence, created and updated times. The class
 * holds no state, so its methods can be called in any order.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationUnifiedActionAdapterService
{
    public IReadOnlyList<UnifiedActionItem> BuildActions(DriverRecommendationWorkflowResult result)
    {
        // A null result, null Items or an empty list all return an empty array rather than null.
        if (result?.Items == null || result.Items.Count == 0)
        {
            return Array.Empty<UnifiedActionItem>();
        }

        return result.Items
            .Where(item => item != null)
            .Select(item => BuildAction(item, result.EvaluatedAt))
            .ToList();
    }

    public IReadOnlyList<UnifiedActionItem> BuildOpenActions(DriverRecommendationWorkflowResult result)
    {
        // Filtering happens after building, so items with a blank key get different generated ids
        // here than in an earlier BuildActions call.
        return BuildActions(result)
            .Where(action => action.IsOpen)
            .ToList();
    }

    public UnifiedActionSummary BuildSummary(IReadOnlyCollection<UnifiedActionItem> actions)
    {
        // A null or empty input returns a summary with no counts set and no GeneratedAt stamp.
        if (actions == null || actions.Count == 0)
        {
            return new UnifiedActionSummary();
        }

        // Each severity count is a separate pass, so the four counts add up to TotalCount only
        // when every action has one of these four severities.
        return new UnifiedActionSummary
        {
            TotalCount = actions.Count,
            ActiveCount = actions.Count(action => action.IsOpen),
            CriticalCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Critical),
            AttentionCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Attention),
            ObserveCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Observe),
            InformationCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Information),
            GeneratedAt = DateTimeOffset.Now
        };
    }

    private static UnifiedActionItem BuildAction(
        DriverRecommendationWorkflowItem item,
        DateTimeOffset evaluatedAt)
    {
        // A blank key gets a random GUID, so that item gets a new Id and DedupeKey on every call,
        // and deduplication holds only for items that have a key.
        var sourceId = NormalizeId(item.RecommendationKey);
        // Only dismissal decides the state, so snoozed items stay Active.
        var state = item.IsDismissed ? UnifiedActionState.Dismissed : UnifiedActionState.Active;

        return new UnifiedActionItem
        {
            Id = "driver-recommendation:" + sourceId,
            Source = UnifiedActionSource.DriverRecommendation,
            SourceId = sourceId,
            DedupeKey = "driver-recommendation:" + sourceId,
            Category = "Driver Recommendation",
            Severity = GetSeverity(item),
            State = state,
            ActionKind = GetActionKind(item),
            Title = string.IsNullOrWhiteSpace(item.DeviceName)
                ? "Driver recommendation"
                : item.DeviceName.Trim(),
            Summary = BuildSummaryText(item),
            Detail = BuildDetail(item),
            ReviewTarget = state == UnifiedActionState.Dismissed
                ? string.Empty
                : "Driver & Update Health",
            ActionLabel = state == UnifiedActionState.Dismissed
                ? string.Empty
                : GetActionLabel(item),
            EvidenceSource = "Driver & Update Health",
            EvidenceAt = GetEvidenceAt(item) ?? evaluatedAt,
            CreatedAt = GetCreatedAt(item) ?? evaluatedAt,
            UpdatedAt = GetUpdatedAt(item)
        };
    }

    private static UnifiedActionSeverity GetSeverity(DriverRecommendationWorkflowItem item)
    {
        // RestartObserved and dismissal both give Information, and every other item gives Observe,
        // so this adapter never produces Critical or Attention.
        if (item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
        {
            return UnifiedActionSeverity.Information;
        }

        if (item.IsDismissed)
        {
            return UnifiedActionSeverity.Information;
        }

        return UnifiedActionSeverity.Observe;
    }

    private static UnifiedActionKind GetActionKind(DriverRecommendationWorkflowItem item)
    {
        // Dismissal is checked first here, so a dismissed item with RestartObserved becomes
        // InformationOnly, not Verify.
        if (item.IsDismissed)
        {
            return UnifiedActionKind.InformationOnly;
        }

        if (item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
        {
            return UnifiedActionKind.Verify;
        }

        return UnifiedActionKind.Review;
    }

    private static string GetActionLabel(DriverRecommendationWorkflowItem item)
    {
        // This label is used only for items that are not dismissed, because BuildAction blanks the
        // label on dismissal.
        if (item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
        {
            return "Review recheck";
        }

        if (item.RecheckState == DriverRecommendationRecheckState.AwaitingRestart)
        {
            return "Review restart recheck";
        }

        if (item.IsMarkedForReview)
        {
            return "Review recommendation";
        }

        return "Open Driver & Update Health";
    }

    private static string BuildSummaryText(DriverRecommendationWorkflowItem item)
    {
        // The order of the checks sets precedence: dismissed, then snoozed, then the two recheck
        // states, then the review mark, then the current offer. The first match wins.
        if (item.IsDismissed)
        {
            return "This recommendation is dismissed in the local user workflow.";
        }

        if (item.IsSnoozed)
        {
            return item.SnoozedUntil == null
                ? "This recommendation is currently snoozed."
                : "This recommendation is snoozed until " + item.SnoozedUntil.Value.ToLocalTime().ToString("g") + ".";
        }

        if (item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
        {
            return "A restart was observed and fresh Driver & Update evidence is ready for review.";
        }

        if (item.RecheckState == DriverRecommendationRecheckState.AwaitingRestart)
        {
            return "GalnoNor is waiting for the next Windows restart before completing the requested recheck.";
        }

        if (item.IsMarkedForReview)
        {
            return "This driver recommendation is marked for review.";
        }

        if (item.IsCurrentOffer)
        {
            return "A current Windows Update driver recommendation is available for review.";
        }

        return "A saved Driver Recommendation workflow item is available for review.";
    }

    private static string BuildDetail(DriverRecommendationWorkflowItem item)
    {
        // For example, installed " 1.0 ", offered "2.0", not a current offer and marked for review
        // gives "Installed: 1.0 • Offered: 2.0 • Current offer: No • Marked for review". The
        // current-offer part is always added, so the detail is never empty.
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.InstalledVersion))
        {
            parts.Add("Installed: " + item.InstalledVersion.Trim());
        }

        if (!string.IsNullOrWhiteSpace(item.OfferedVersion))
        {
            parts.Add("Offered: " + item.OfferedVersion.Trim());
        }

        parts.Add("Current offer: " + (item.IsCurrentOffer ? "Yes" : "No"));

        if (item.IsMarkedForReview)
        {
            parts.Add("Marked for review");
        }

        if (item.RecheckState == DriverRecommendationRecheckState.AwaitingRestart)
        {
            parts.Add("Waiting for restart");
        }
        else if (item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
        {
            parts.Add("Restart observed");
        }

        // A snooze or dismissal time appears only when both the flag and its timestamp are set.
        if (item.IsSnoozed && item.SnoozedUntil != null)
        {
            parts.Add("Snoozed until " + item.SnoozedUntil.Value.ToLocalTime().ToString("g"));
        }

        if (item.IsDismissed && item.DismissedAt != null)
        {
            parts.Add("Dismissed " + item.DismissedAt.Value.ToLocalTime().ToString("g"));
        }

        return string.Join(" • ", parts);
    }

    private static DateTimeOffset? GetCreatedAt(DriverRecommendationWorkflowItem item)
    {
        // Returns the earliest of the four times, or null when all are null. SnoozedUntil is not
        // included here, unlike in GetUpdatedAt.
        return new[]
        {
            item.ReviewMarkedAt,
            item.RecheckRequestedAt,
            item.RestartObservedAt,
            item.DismissedAt
        }
        .Where(value => value != null)
        .Select(value => value!.Value)
        .OrderBy(value => value)
        .Cast<DateTimeOffset?>()
        .FirstOrDefault();
    }

    private static DateTimeOffset? GetUpdatedAt(DriverRecommendationWorkflowItem item)
    {
        // Returns the latest of the five times. Because SnoozedUntil is included, a snooze end in
        // the future can make UpdatedAt later than now.
        return new[]
        {
            item.ReviewMarkedAt,
            item.RecheckRequestedAt,
            item.RestartObservedAt,
            item.SnoozedUntil,
            item.DismissedAt
        }
        .Where(value => value != null)
        .Select(value => value!.Value)
        .OrderByDescending(value => value)
        .Cast<DateTimeOffset?>()
        .FirstOrDefault();
    }

    private static DateTimeOffset? GetEvidenceAt(DriverRecommendationWorkflowItem item)
    {
        // Uses the restart observation first, then the recheck request, then the review mark.
        // Dismissal and snooze times are never used.
        return item.RestartObservedAt ?? item.RecheckRequestedAt ?? item.ReviewMarkedAt;
    }

    private static string NormalizeId(string? value)
    {
        // Trimming makes " abc " and "abc" map to the same id and dedupe key.
        return string.IsNullOrWhiteSpace(value)
            ? Guid.NewGuid().ToString("N")
            : value.Trim();
    }
}
