/*
 * Compares the current System Health result with the newest saved snapshot taken before it. It
 * emits a Create candidate for each category that moved into Attention and a Resolve candidate for
 * each category that moved out of it. Evaluate finds that snapshot, indexes its categories by id
 * case-insensitively, then walks the current categories; a category with a blank id, or one absent
 * from the snapshot, yields nothing. When there is no earlier snapshot, the evaluation has no
 * candidates and only serves as a baseline. Both candidate kinds for a category carry the same key
 * built from its id, so a recovery can be matched to the alert created on entry.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class SystemHealthProactiveAlertService
{
    /// <summary>
    /// Create and Resolve candidates for one category share the key built from this prefix. If the
    /// prefix changes, later recoveries will no longer match alerts stored under the old keys.
    /// </summary>
    private const string AlertKeyPrefix = "systemhealth:attention:";

    public SystemHealthProactiveAlertEvaluation Evaluate(
        SystemHealthResult current,
        IEnumerable<SystemHealthHistorySnapshot> history)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(history);

        var evaluation = new SystemHealthProactiveAlertEvaluation
        {
            EvaluatedAt = DateTimeOffset.Now,
            CurrentAssessmentAt = current.EvaluatedAt
        };

        // Returns null when the history is empty or every snapshot is at or after the current
        // assessment. In that case the current state is never alerted on.
        var previousSnapshot = FindPreviousSnapshot(current, history);

        if (previousSnapshot == null)
        {
            evaluation.HasPreviousSnapshot = false;
            evaluation.Summary = "No earlier saved System Health snapshot is available. GalnoNor is establishing a proactive-alert baseline and will not alert on the current state.";
            return evaluation;
        }

        evaluation.HasPreviousSnapshot = true;
        evaluation.PreviousSnapshotAt = previousSnapshot.CapturedAt;

        // Blank ids are dropped and ids are compared ignoring case. When the snapshot holds
        // duplicates such as "Disk" and "disk", the later entry wins.
        var previousCategories = previousSnapshot.Categories
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var currentCategory in current.Categories)
        {
            if (string.IsNullOrWhiteSpace(currentCategory.Id))
            {
                continue;
            }

            // A category missing from the previous snapshot produces no transition, even if it is
            // now in Attention.
            if (!previousCategories.TryGetValue(
                currentCategory.Id,
                out var previousCategory))
            {
                continue;
            }

            AddAttentionTransitionIfNeeded(
                evaluation,
                previousCategory,
                currentCategory);
        }

        if (evaluation.Candidates.Count == 0)
        {
            evaluation.Summary =
                "No System Health category newly entered or left Attention since the previous saved snapshot. No proactive alert action is needed.";
        }
        else
        {
            // CreateCount and ResolveCount are read from the evaluation after all candidates are
            // added, and each noun drops its "s" only for a count of exactly 1.
            evaluation.Summary =
                $"{evaluation.CreateCount} new Attention transition{(evaluation.CreateCount == 1 ? string.Empty : "s")} and {evaluation.ResolveCount} recovery transition{(evaluation.ResolveCount == 1 ? string.Empty : "s")} detected since the previous saved snapshot.";
        }

        return evaluation;
    }

    private static SystemHealthHistorySnapshot? FindPreviousSnapshot(
        SystemHealthResult current,
        IEnumerable<SystemHealthHistorySnapshot> history)
    {
        // Only snapshots strictly earlier than the current assessment count, so a snapshot with
        // the same timestamp is not treated as its own predecessor. Ordering descending and taking
        // the first picks the latest of them.
        return history
            .Where(item => item.CapturedAt < current.EvaluatedAt)
            .OrderByDescending(item => item.CapturedAt)
            .FirstOrDefault();
    }

    private static void AddAttentionTransitionIfNeeded(
        SystemHealthProactiveAlertEvaluation evaluation,
        SystemHealthHistoryCategorySnapshot previous,
        SystemHealthCategoryResult current)
    {
        // Only crossing the Attention boundary matters. For example, Healthy to Observe, or
        // Attention to Attention, adds no candidate.
        var previousNeedsAttention = previous.State == SystemHealthState.Attention;
        var currentNeedsAttention = current.State == SystemHealthState.Attention;

        if (!previousNeedsAttention && currentNeedsAttention)
        {
            evaluation.Candidates.Add(CreateEnteredAttentionCandidate(previous, current));
            return;
        }

        if (previousNeedsAttention && !currentNeedsAttention)
        {
            evaluation.Candidates.Add(CreateRecoveredCandidate(previous, current));
        }
    }

    private static SystemHealthProactiveAlertCandidate CreateEnteredAttentionCandidate(
        SystemHealthHistoryCategorySnapshot previous,
        SystemHealthCategoryResult current)
    {
        // A blank title falls back to a generic label; any other title is trimmed before use in
        // the alert text.
        var title = string.IsNullOrWhiteSpace(current.Title)
            ? "System Health area"
            : current.Title.Trim();

        // Entry candidates are always Warning, and the publisher maps this to
        // ScheduledAlertSeverity.Warning. The message names the previous state from the snapshot.
        return new SystemHealthProactiveAlertCandidate
        {
            Action = SystemHealthProactiveAlertAction.Create,
            Severity = SystemHealthProactiveAlertSeverity.Warning,
            CategoryId = current.Id,
            CategoryTitle = title,
            AlertKey = BuildAlertKey(current.Id),
            Title = $"{title} needs attention",
            Message =
                $"{title} changed from {GetStateText(previous.State)} to Attention since the previous saved System Health assessment. Review the current GalnoNor evidence before taking action; this transition does not by itself prove that hardware has failed.",
            PreviousState = previous.State,
            CurrentState = current.State
        };
    }

    private static SystemHealthProactiveAlertCandidate CreateRecoveredCandidate(
        SystemHealthHistoryCategorySnapshot previous,
        SystemHealthCategoryResult current)
    {
        var title = string.IsNullOrWhiteSpace(current.Title)
            ? "System Health area"
            : current.Title.Trim();

        // Recovery candidates are always Info. Their message names the new current state, and the
        // publisher passes it along when resolving alerts by key.
        return new SystemHealthProactiveAlertCandidate
        {
            Action = SystemHealthProactiveAlertAction.Resolve,
            Severity = SystemHealthProactiveAlertSeverity.Info,
            CategoryId = current.Id,
            CategoryTitle = title,
            AlertKey = BuildAlertKey(current.Id),
            Title = $"{title} no longer needs attention",
            Message =
                $"{title} changed from Attention to {GetStateText(current.State)}. A matching proactive System Health alert can be resolved while remaining in Monitoring history.",
            PreviousState = previous.State,
            CurrentState = current.State
        };
    }

    /// <summary>
    /// For example, " Disk " becomes "systemhealth:attention:disk". A blank id gives the "unknown"
    /// suffix, though Evaluate skips blank ids before they reach this method.
    /// </summary>
    private static string BuildAlertKey(string categoryId)
    {
        var normalized = string.IsNullOrWhiteSpace(categoryId)
            ? "unknown"
            : categoryId.Trim().ToLowerInvariant();

        return $"{AlertKeyPrefix}{normalized}";
    }

    private static string GetStateText(SystemHealthState state)
    {
        // Any state value not listed here is shown as "Unknown".
        return state switch
        {
            SystemHealthState.Healthy => "Healthy",
            SystemHealthState.Observe => "Observe",
            SystemHealthState.CollectingData => "Collecting data",
            SystemHealthState.Attention => "Attention",
            _ => "Unknown"
        };
    }
}
