/*
 * Builds the action-center summary for the single app family most associated with recent
 * sustained-pressure incidents. It picks the top recurring contributor from the analytics and
 * finds that contributor's latest incident start in the incident list. It then matches the
 * contributor by name against the processes in the current snapshot, to report whether it is
 * running now and which instance is heaviest. Without a recurring contributor it returns early
 * with only the status fields set.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class PerformanceActionCenterService
{
    public PerformanceActionCenterSummary Build(
        PerformanceIncidentAnalyticsSummary analytics,
        IEnumerable<PerformanceIncidentRecord> incidents,
        PerformanceSnapshot? snapshot)
    {
        var actionCenter = new PerformanceActionCenterSummary();

        // Ranks recurring contributors by 30-day incident count, then by total incident count,
        // then by most recent sighting. For example, two families with 4 incidents each in 30 days
        // are ordered by whichever has more incidents overall.
        var recurring = analytics.Contributors
            .Where(static contributor => contributor.IsRecurring30Days)
            .OrderByDescending(static contributor => contributor.IncidentCount30Days)
            .ThenByDescending(static contributor => contributor.TotalIncidentCount)
            .ThenByDescending(static contributor => contributor.LastSeenAt)
            .FirstOrDefault();

        if (recurring is null)
        {
            actionCenter.HasRecurringIssue = false;
            actionCenter.StatusTitle = "No recurring performance issue detected";
            // The detail separates having no incidents at all from having incidents that produced
            // no recurring contributor.
            actionCenter.StatusDetail = analytics.IncidentsLast30Days == 0
                ? "No sustained-pressure incidents were recorded in the last 30 days."
                : "Incident history exists, but no app family has appeared as the likely contributor in at least 2 incidents during the last 30 days.";
            return actionCenter;
        }

        actionCenter.HasRecurringIssue = true;
        actionCenter.ContributorName = recurring.ContributorName;
        actionCenter.IncidentCount30Days = recurring.IncidentCount30Days;
        actionCenter.TotalDuration30Days = recurring.TotalDuration30Days;
        actionCenter.HighestFamilyCpuPercent = recurring.HighestFamilyCpuPercent;
        actionCenter.HighestFamilyMemoryPercent = recurring.HighestFamilyMemoryPercent;
        // Matches the contributor name without regard to case; the value is null when no incident
        // in the list carries that name.
        actionCenter.LastIncidentAt = incidents
            .Where(incident => string.Equals(incident.ContributorName, recurring.ContributorName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static incident => incident.StartedAt)
            .Select(static incident => (DateTime?)incident.StartedAt)
            .FirstOrDefault();

        // A null snapshot or null process list gives an empty match list, so the contributor
        // counts as not currently observed.
        var currentMatches = snapshot?.AllProcesses?
            .Where(process => process.Name.Equals(recurring.ContributorName, StringComparison.OrdinalIgnoreCase))
            .ToList()
            ?? [];

        actionCenter.CurrentObservedInstanceCount = currentMatches.Count;
        actionCenter.ContributorCurrentlyObserved = currentMatches.Count > 0;

        // The representative instance is the one with the highest CPU, with working set breaking
        // ties. The representative fields stay unset when nothing matches.
        var representativeProcess = currentMatches
            .OrderByDescending(static process => process.CpuPercent)
            .ThenByDescending(static process => process.WorkingSetBytes)
            .FirstOrDefault();

        if (representativeProcess is not null)
        {
            actionCenter.RepresentativeProcessId = representativeProcess.ProcessId;
            actionCenter.RepresentativeProcessName = representativeProcess.Name;
            actionCenter.RepresentativeCpuPercent = representativeProcess.CpuPercent;
            actionCenter.RepresentativeMemoryBytes = representativeProcess.WorkingSetBytes;
        }

        if (actionCenter.ContributorCurrentlyObserved)
        {
            actionCenter.StatusTitle = "Recurring contributor currently observed";
            actionCenter.StatusDetail =
                $"{recurring.ContributorName} has been associated with {recurring.IncidentCount30Days} incidents in the last 30 days and is currently present in the latest performance census.";
        }
        else
        {
            actionCenter.StatusTitle = "Recurring contributor not currently observed";
            actionCenter.StatusDetail =
                $"{recurring.ContributorName} has been associated with {recurring.IncidentCount30Days} incidents in the last 30 days, but it is not currently represented in the latest performance census.";
        }

        return actionCenter;
    }
}
