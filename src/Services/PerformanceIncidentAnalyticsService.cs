/*
 * Summarises a set of performance incidents: counts by state and by 7- and 30-day windows, CPU and
 * memory trigger counts, total and average durations, peak values, per-contributor figures and a
 * short pattern verdict. Analyze sorts incidents newest first and cuts both windows from one
 * reference time. It then fills the summary in a fixed order: peaks, contributors, pattern text.
 * The pattern step reads the contributor list and most-frequent fields, so it must run after
 * contributor analytics. Open incidents are measured up to the reference time, so the same input
 * yields different durations for different now values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class PerformanceIncidentAnalyticsService
{
    public PerformanceIncidentAnalyticsSummary Analyze(
        IEnumerable<PerformanceIncidentRecord> incidents,
        DateTime? now = null)
    {
        // Passing now pins every window and open-incident duration to one instant; otherwise the
        // local clock is used. Window starts are inclusive: with now at day 30 noon, an incident
        // starting exactly at day 23 noon counts in both windows.
        var current = now ?? DateTime.Now;
        var all = incidents
            .OrderByDescending(incident => incident.StartedAt)
            .ToList();
        var sevenDayStart = current.AddDays(-7);
        var thirtyDayStart = current.AddDays(-30);
        var last7 = all.Where(incident => incident.StartedAt >= sevenDayStart).ToList();
        var last30 = all.Where(incident => incident.StartedAt >= thirtyDayStart).ToList();
        var summary = new PerformanceIncidentAnalyticsSummary
        {
            GeneratedAt = current,
            TotalIncidentCount = all.Count,
            ActiveIncidentCount = all.Count(incident => incident.State == PerformanceIncidentState.Active),
            RecoveredIncidentCount = all.Count(incident => incident.State == PerformanceIncidentState.Recovered),
            IncidentsLast7Days = last7.Count,
            IncidentsLast30Days = last30.Count,
            CpuIncidentsLast30Days = last30.Count(incident => IncludesResource(incident.TriggerResource, "CPU")),
            MemoryIncidentsLast30Days = last30.Count(incident => IncludesResource(incident.TriggerResource, "Memory")),
            TotalDurationLast7Days = SumDurations(last7, current),
            TotalDurationLast30Days = SumDurations(last30, current)
        };
        if (last30.Count > 0)
        {
            // Skipped when the window is empty to avoid dividing by zero, leaving the summary's
            // default average. Tick division truncates: 10 ticks over 3 incidents gives 3 ticks.
            summary.AverageDurationLast30Days = TimeSpan.FromTicks(summary.TotalDurationLast30Days.Ticks / last30.Count);
        }
        PopulatePeaks(all, summary);
        PopulateContributorAnalytics(all, last7, last30, current, summary);
        BuildPatternSummary(last30, summary);
        return summary;
    }

    private static void PopulatePeaks(
        IReadOnlyList<PerformanceIncidentRecord> all,
        PerformanceIncidentAnalyticsSummary summary)
    {
        // OrderByDescending is a stable sort, so ties keep the newest-first order from Analyze and
        // the newest incident with the top value supplies the timestamp. An empty list gives null
        // and leaves the default peak fields.
        var highestCpu = all.OrderByDescending(incident => incident.PeakSystemCpuPercent).FirstOrDefault();
        if (highestCpu is not null)
        {
            summary.HighestCpuPeakPercent = highestCpu.PeakSystemCpuPercent;
            summary.HighestCpuPeakAt = highestCpu.StartedAt;
        }

        var highestMemory = all.OrderByDescending(incident => incident.PeakMemoryUsedPercent).FirstOrDefault();
        if (highestMemory is not null)
        {
            summary.HighestMemoryPeakPercent = highestMemory.PeakMemoryUsedPercent;
            summary.HighestMemoryPeakAt = highestMemory.StartedAt;
        }

        var highestIo = all.OrderByDescending(incident => incident.PeakProcessIoBytesPerSecond).FirstOrDefault();
        if (highestIo is not null)
        {
            summary.HighestProcessIoBytesPerSecond = highestIo.PeakProcessIoBytesPerSecond;
            summary.HighestProcessIoAt = highestIo.StartedAt;
        }
    }

    private static void PopulateContributorAnalytics(
        IReadOnlyList<PerformanceIncidentRecord> all,
        IReadOnlyList<PerformanceIncidentRecord> last7,
        IReadOnlyList<PerformanceIncidentRecord> last30,
        DateTime current,
        PerformanceIncidentAnalyticsSummary summary)
    {
        // Blank names are dropped. Names are grouped without regard to case, and Distinct keeps
        // the first spelling met, which is the one on the newest incident.
        foreach (var contributorName in all
                     .Where(incident => !string.IsNullOrWhiteSpace(incident.ContributorName))
                     .Select(incident => incident.ContributorName)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            var allForContributor = all.Where(incident => string.Equals(incident.ContributorName, contributorName, StringComparison.OrdinalIgnoreCase)).ToList();
            var last7ForContributor = last7.Where(incident => string.Equals(incident.ContributorName, contributorName, StringComparison.OrdinalIgnoreCase)).ToList();
            var last30ForContributor = last30.Where(incident => string.Equals(incident.ContributorName, contributorName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Each contributor's windowed counts come from the already-filtered window lists, so
            // they agree with the summary-wide window counts.
            summary.Contributors.Add(new PerformanceIncidentContributorAnalytics
            {
                ContributorName = contributorName,
                IncidentCount7Days = last7ForContributor.Count,
                IncidentCount30Days = last30ForContributor.Count,
                TotalIncidentCount = allForContributor.Count,
                TotalDuration30Days = SumDurations(last30ForContributor, current),
                HighestFamilyCpuPercent = allForContributor.Count == 0 ? 0 : allForContributor.Max(incident => incident.PeakContributorCpuPercent),
                HighestFamilyMemoryPercent = allForContributor.Count == 0 ? 0 : allForContributor.Max(incident => incident.PeakContributorMemoryPercent),
                LastSeenAt = allForContributor.Count == 0 ? DateTime.MinValue : allForContributor.Max(incident => incident.StartedAt)
            });
        }

        // Ranks by 30-day count, then all-time count, then most recent sighting.
        // BuildPatternSummary depends on this order when it picks the first recurring contributor.
        summary.Contributors = summary.Contributors
            .OrderByDescending(contributor => contributor.IncidentCount30Days)
            .ThenByDescending(contributor => contributor.TotalIncidentCount)
            .ThenByDescending(contributor => contributor.LastSeenAt)
            .ToList();
        // Requires at least one incident in the 30-day window. If there is none, the most-frequent
        // name and count keep their defaults, which the single-incident branch of the pattern text
        // checks.
        var topRecurring = summary.Contributors.FirstOrDefault(contributor => contributor.IncidentCount30Days > 0);
        if (topRecurring is not null)
        {
            summary.MostFrequentContributorName = topRecurring.ContributorName;
            summary.MostFrequentContributorCount30Days = topRecurring.IncidentCount30Days;
        }
        summary.RecurringContributorCount30Days = summary.Contributors.Count(contributor => contributor.IsRecurring30Days);
        summary.HasRecurringContributor = summary.RecurringContributorCount30Days > 0;
    }

    private static void BuildPatternSummary(
        IReadOnlyList<PerformanceIncidentRecord> last30,
        PerformanceIncidentAnalyticsSummary summary)
    {
        // Checks run in priority order: empty window, a recurring contributor, three or more mixed
        // incidents, a lone contributor with one incident, then the generic fallback. For example,
        // two incidents from two different non-recurring contributors give a top count of 1 and
        // reach the lone-contributor branch.
        if (last30.Count == 0)
        {
            summary.PatternTitle = "No incident pattern yet";
            summary.PatternDetail = "No sustained-pressure incidents were recorded in the last 30 days.";
            return;
        }

        // The highest-ranked recurring contributor is reported, so it has the largest 30-day count
        // among recurring ones.
        var recurring = summary.Contributors.FirstOrDefault(contributor => contributor.IsRecurring30Days);
        if (recurring is not null)
        {
            summary.PatternTitle = "Recurring app-family pattern detected";
            summary.PatternDetail = $"{recurring.ContributorName} appeared as the likely contributor in {recurring.IncidentCount30Days} incidents during the last 30 days " +
                                    $"({PerformanceIncidentService.FormatDuration(recurring.TotalDuration30Days)} total recorded pressure time).";
            return;
        }

        if (last30.Count >= 3)
        {
            summary.PatternTitle = "Multiple incidents — contributor pattern is mixed";
            summary.PatternDetail =
                $"{last30.Count} incidents were recorded in the last 30 days, " +
                "but no single app family has appeared as the likely contributor at least twice.";
            return;
        }

        // Reached only when the window holds one or two incidents and no contributor counts as
        // recurring.
        if (summary.MostFrequentContributorCount30Days == 1 && !string.IsNullOrWhiteSpace(summary.MostFrequentContributorName))
        {
            summary.PatternTitle = "No recurring contributor yet";
            summary.PatternDetail =
                $"{summary.MostFrequentContributorName} has been associated with 1 incident in the last 30 days. GalnoNor requires at least 2 incidents before calling an app-family pattern recurring.";
            return;
        }

        // Reached when the window holds one or two incidents but none names a contributor. The
        // verb is matched to the count, so one incident reads "1 sustained-pressure incident was".
        summary.PatternTitle = "No recurring problem detected yet";
        summary.PatternDetail =
            $"{last30.Count} sustained-pressure incident{(last30.Count == 1 ? " was" : "s were")} recorded in the last 30 days, " +
            "without enough repeated contributor evidence to identify a recurring app-family pattern.";
    }

    private static bool IncludesResource(string triggerResource, string resource)
    {
        // A case-insensitive substring test, so a trigger naming both resources is counted in both
        // the CPU and Memory tallies.
        return !string.IsNullOrWhiteSpace(triggerResource)
            && triggerResource.Contains(resource, StringComparison.OrdinalIgnoreCase);
    }

    private static TimeSpan SumDurations(
        IEnumerable<PerformanceIncidentRecord> incidents,
        DateTime current)
    {
        // Zero-length durations add nothing and are skipped.
        long totalTicks = 0;
        foreach (var incident in incidents)
        {
            var duration = GetDuration(incident, current);
            if (duration <= TimeSpan.Zero)
            {
                continue;
            }

            // Checked before adding so the long sum cannot wrap. The total saturates at
            // TimeSpan.MaxValue and later incidents are ignored.
            if (long.MaxValue - totalTicks < duration.Ticks)
            {
                return TimeSpan.MaxValue;
            }
            totalTicks += duration.Ticks;
        }
        return TimeSpan.FromTicks(totalTicks);
    }

    private static TimeSpan GetDuration(
        PerformanceIncidentRecord incident,
        DateTime current)
    {
        // The end time is the recovery time when set. Otherwise it is the reference time for an
        // active incident and the last update for any other state. Example: an active incident
        // starting at 10:00 with now at 10:45 lasts 45 minutes.
        var end = incident.RecoveredAt ?? (incident.State == PerformanceIncidentState.Active ? current : incident.LastUpdatedAt);
        var duration = end - incident.StartedAt;
        // An end before the start, for example a reference time earlier than StartedAt, is clamped
        // to zero rather than allowed to reduce sums.
        return duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
    }
}
