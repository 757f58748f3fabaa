/*
 * Narrows a collection of unified history events by free-text search and by source, event-type and
 * date labels. It also finds events related to a chosen one. Filter applies each criterion in turn
 * to a lazy sequence and materializes it once, newest first. GetRelated pairs Action Journal and
 * Verified Optimization records that share an area and lie close in time, using NormalizeArea so
 * that differently named areas can still match. Both methods treat a null event list as empty and
 * keep no state between calls.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedHistoryQueryService
{
    /// <summary>
    /// Each filter argument is a display label. A blank or unrecognized label, including the "All
    /// …" defaults, leaves that dimension unfiltered. nowOverride fixes the clock for the date
    /// window.
    /// </summary>
    public IReadOnlyList<UnifiedHistoryEvent> Filter(
        IEnumerable<UnifiedHistoryEvent> events,
        string search,
        string sourceFilter,
        string typeFilter,
        string dateFilter,
        DateTimeOffset? nowOverride = null)
    {
        var filtered = events ?? [];
        var searchText = search?.Trim() ?? string.Empty;
        var source = string.IsNullOrWhiteSpace(sourceFilter) ? "All sources" : sourceFilter.Trim();
        var type = string.IsNullOrWhiteSpace(typeFilter) ? "All event types" : typeFilter.Trim();
        var date = string.IsNullOrWhiteSpace(dateFilter) ? "All time" : dateFilter.Trim();

        // When the trimmed search is blank, text matching is skipped. Otherwise an event passes if
        // any of its five text fields contains the search, ignoring case.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered.Where(item =>
                ContainsText(item.SourceText, searchText) ||
                ContainsText(item.Area, searchText) ||
                ContainsText(item.Title, searchText) ||
                ContainsText(item.Status, searchText) ||
                ContainsText(item.Summary, searchText));
        }

        filtered = source switch
        {
            "Action Journal" => filtered.Where(item => item.SourceKind == UnifiedHistorySourceKind.ActionJournal),
            "Verified Optimization" => filtered.Where(item => item.SourceKind == UnifiedHistorySourceKind.VerifiedOptimization),
            "System Health" => filtered.Where(item => item.SourceKind == UnifiedHistorySourceKind.SystemHealth),
            "Performance" => filtered.Where(item => item.SourceKind == UnifiedHistorySourceKind.PerformanceIncident),
            "Storage" => filtered.Where(item => item.SourceKind == UnifiedHistorySourceKind.StorageAnalysis),
            _ => filtered
        };

        filtered = type switch
        {
            "Actions" => filtered.Where(item => item.EventKind == UnifiedHistoryEventKind.Action),
            "Verifications" => filtered.Where(item => item.EventKind == UnifiedHistoryEventKind.Verification),
            "Health snapshots" => filtered.Where(item => item.EventKind == UnifiedHistoryEventKind.HealthSnapshot),
            "Performance incidents" => filtered.Where(item => item.EventKind == UnifiedHistoryEventKind.Incident),
            "Diagnostics" => filtered.Where(item => item.EventKind == UnifiedHistoryEventKind.Diagnostic),
            _ => filtered
        };

        var now = nowOverride ?? DateTimeOffset.Now;
        // "Today" starts at midnight of now's calendar date in now's own offset; for example,
        // 15:30 +02:00 gives 00:00 +02:00 that day. The other windows reach back whole days from
        // the current instant. Any other label gives null, which means no lower bound.
        DateTimeOffset? minimumTimestamp = date switch
        {
            "Today" => new DateTimeOffset(now.Date, now.Offset),
            "Last 7 days" => now.AddDays(-7),
            "Last 30 days" => now.AddDays(-30),
            "Last 90 days" => now.AddDays(-90),
            _ => null
        };

        if (minimumTimestamp.HasValue)
        {
            filtered = filtered.Where(item => item.Timestamp.ToLocalTime() >= minimumTimestamp.Value);
        }

        // The deferred Where chain runs only here, once, and the result is sorted newest first.
        return filtered.OrderByDescending(item => item.Timestamp).ToList();
    }

    public IReadOnlyList<UnifiedHistoryEvent> GetRelated(
        IEnumerable<UnifiedHistoryEvent> events,
        UnifiedHistoryEvent item,
        double maximumMinutes = 10)
    {
        ArgumentNullException.ThrowIfNull(item);

        var normalizedArea = NormalizeArea(item.Area);
        // An item with no area, or from any source other than the two journals, has no related
        // events.
        if (string.IsNullOrWhiteSpace(normalizedArea) ||
            item.SourceKind is not (UnifiedHistorySourceKind.ActionJournal or UnifiedHistorySourceKind.VerifiedOptimization))
        {
            return [];
        }

        // The item's kind is one of the two allowed kinds, and each candidate's kind must differ
        // from it, so every match comes from the other source. The closest gap sorts first; for an
        // item at 10:00, a candidate at 09:58 (120 s) precedes one at 10:03 (180 s). Equal gaps
        // put the later event first.
        return (events ?? [])
            .Where(candidate =>
                !string.Equals(candidate.Id, item.Id, StringComparison.Ordinal) &&
                candidate.SourceKind != item.SourceKind &&
                candidate.SourceKind is UnifiedHistorySourceKind.ActionJournal or UnifiedHistorySourceKind.VerifiedOptimization &&
                string.Equals(NormalizeArea(candidate.Area), normalizedArea, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs((candidate.Timestamp - item.Timestamp).TotalMinutes) <= maximumMinutes)
            .OrderBy(candidate => Math.Abs((candidate.Timestamp - item.Timestamp).TotalSeconds))
            .ThenByDescending(candidate => candidate.Timestamp)
            .Take(4)
            .ToList();
    }

    private static bool ContainsText(string value, string search)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps area aliases onto one name so that "Network Repair" and "Network" compare equal in
    /// GetRelated. The alias match is exact and case-sensitive after trimming. Other areas come
    /// back trimmed, and a blank area gives an empty string.
    /// </summary>
    private static string NormalizeArea(string area)
    {
        if (string.IsNullOrWhiteSpace(area))
        {
            return string.Empty;
        }

        var normalized = area.Trim();
        return normalized switch
        {
            "Network Repair" => "Network",
            "Windows Integrity Repair" => "Windows Repair",
            "Repair" => "Windows Repair",
            _ => normalized
        };
    }
}
