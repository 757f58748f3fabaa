/*
 * Merges several action sources into one feed. Null sources and null items are dropped, items
 * sharing an identity collapse to one preferred item, and the result is sorted. The same state,
 * severity and timestamp ranks choose the preferred duplicate and order the feed, so both steps
 * agree. A separate summary method counts items by open state and severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedActionAggregationService
{
    public IReadOnlyList<UnifiedActionItem> BuildFeed(
        params IEnumerable<UnifiedActionItem>[] sources)
    {
        if (sources is null || sources.Length == 0)
        {
            return Array.Empty<UnifiedActionItem>();
        }

        var actions = sources
            .Where(source => source is not null)
            .SelectMany(source => source)
            .Where(action => action is not null)
            .ToList();

        if (actions.Count == 0)
        {
            return Array.Empty<UnifiedActionItem>();
        }

        // Grouping ignores case, so keys "ABC" and "abc" merge; identity prefers a trimmed dedupe
        // key, then a trimmed Id, then a Source|SourceId|Title composite.
        var deduplicated = actions
            .GroupBy(GetDedupeIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(SelectPreferredAction);

        // Active comes first, then Acknowledged, Resolved, Dismissed and unknown states; within a
        // state, higher severity comes first, then the newest timestamp, then the title
        // alphabetically ignoring case.
        return deduplicated
            .OrderBy(GetStateRank)
            .ThenByDescending(GetSeverityRank)
            .ThenByDescending(GetRelevantTimestamp)
            .ThenBy(action => action.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<UnifiedActionItem> BuildOpenFeed(
        params IEnumerable<UnifiedActionItem>[] sources)
    {
        // Open items keep the full feed's order because filtering runs after deduplication and
        // sorting.
        return BuildFeed(sources)
            .Where(action => action.IsOpen)
            .ToList();
    }

    public UnifiedActionSummary BuildSummary(
        IEnumerable<UnifiedActionItem> actions)
    {
        // A null input becomes an empty list, so every count is zero instead of throwing.
        var feed = actions?
            .Where(action => action is not null)
            .ToList()
            ?? new List<UnifiedActionItem>();

        return new UnifiedActionSummary
        {
            TotalCount = feed.Count,
            ActiveCount = feed.Count(action => action.IsOpen),
            CriticalCount = feed.Count(action =>
                action.Severity == UnifiedActionSeverity.Critical),
            AttentionCount = feed.Count(action =>
                action.Severity == UnifiedActionSeverity.Attention),
            ObserveCount = feed.Count(action =>
                action.Severity == UnifiedActionSeverity.Observe),
            InformationCount = feed.Count(action =>
                action.Severity == UnifiedActionSeverity.Information),
            GeneratedAt = DateTimeOffset.Now
        };
    }

    private static string GetDedupeIdentity(UnifiedActionItem action)
    {
        if (!string.IsNullOrWhiteSpace(action.DedupeKey))
        {
            return action.DedupeKey.Trim();
        }

        if (!string.IsNullOrWhiteSpace(action.Id))
        {
            return action.Id.Trim();
        }

        // A null SourceId or Title becomes empty, so two items with the same Source and no other
        // identifiers collapse together.
        return
            $"{action.Source}|{action.SourceId ?? string.Empty}|{action.Title ?? string.Empty}";
    }

    private static UnifiedActionItem SelectPreferredAction(
        IGrouping<string, UnifiedActionItem> group)
    {
        return group
            .OrderBy(GetStateRank)
            .ThenByDescending(GetSeverityRank)
            .ThenByDescending(GetRelevantTimestamp)
            .First();
    }

    private static int GetStateRank(UnifiedActionItem action)
    {
        return action.State switch
        {
            UnifiedActionState.Active => 0,
            UnifiedActionState.Acknowledged => 1,
            UnifiedActionState.Resolved => 2,
            UnifiedActionState.Dismissed => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Higher means more severe, and callers sort descending on it; unknown values get 0 and sort
    /// last.
    /// </summary>
    private static int GetSeverityRank(UnifiedActionItem action)
    {
        return action.Severity switch
        {
            UnifiedActionSeverity.Critical => 4,
            UnifiedActionSeverity.Attention => 3,
            UnifiedActionSeverity.Observe => 2,
            UnifiedActionSeverity.Information => 1,
            _ => 0
        };
    }

    private static DateTimeOffset GetRelevantTimestamp(UnifiedActionItem action)
    {
        // An item with no UpdatedAt but an EvidenceAt ranks by EvidenceAt, even if its CreatedAt
        // is later.
        return action.UpdatedAt ?? action.EvidenceAt ?? action.CreatedAt;
    }
}
