using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Adds up a process's resource use at three scopes — the process alone, every process with the
/// same name, and the process with its descendants — from the process census of one sample.
/// </summary>
public sealed class ProcessAggregateImpactService
{
    /// <summary>
    /// Runs off the calling thread because reading the process tree walks every running process.
    /// </summary>
    public Task<ProcessAggregateImpactResult> AnalyzeAsync(
        PerformanceSnapshot? snapshot,
        PerformanceProcessSnapshot process)
    {
        return Task.Run(() => Analyze(snapshot, process, ProcessRelationshipService.ReadProcessTree()));
    }

    /// <summary>
    /// The tree supplies only parent links; every figure comes from the census, so a process in the
    /// tree but not in the sample adds nothing to the totals.
    /// </summary>
    internal static ProcessAggregateImpactResult Analyze(
        PerformanceSnapshot? snapshot,
        PerformanceProcessSnapshot process,
        IReadOnlyDictionary<int, ProcessRelationshipService.ProcessTreeEntry> tree)
    {
        var result = new ProcessAggregateImpactResult
        {
            ProcessId = process.ProcessId,
            ProcessName = process.Name,
            SelectedProcess = Sum(new[] { process })
        };

        // A null snapshot becomes an empty census and returns early, so past this point the
        // snapshot is known to be non-null.
        var census = snapshot?.AllProcesses ?? new List<PerformanceProcessSnapshot>();
        if (census.Count == 0)
        {
            result.SameNameFamily = result.SelectedProcess;
            result.ProcessTree = result.SelectedProcess;
            result.SummaryText = "No process census is available yet; refresh Performance to include related processes.";
            result.CoverageNote = "Only the selected process's own sample figures are shown.";
            return result;
        }

        var family = census
            .Where(item => string.Equals(item.Name, process.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The selected process is added when the census lacks it, so the family always holds at
        // least one entry.
        if (family.All(item => item.ProcessId != process.ProcessId))
        {
            family.Add(process);
        }

        // Repeats full passes until one adds nothing, so descendants are found whatever the
        // dictionary order. The loop always ends because a PID can be added only once.
        var descendants = new HashSet<int> { process.ProcessId };
        var added = true;
        while (added)
        {
            added = false;
            foreach (var entry in tree.Values)
            {
                if (entry.ParentProcessId != entry.ProcessId &&
                    descendants.Contains(entry.ParentProcessId) &&
                    descendants.Add(entry.ProcessId))
                {
                    added = true;
                }
            }
        }

        var treeMembers = census.Where(item => descendants.Contains(item.ProcessId)).ToList();
        // Same guarantee as for the family, so the tree count is at least 1.
        if (treeMembers.All(item => item.ProcessId != process.ProcessId))
        {
            treeMembers.Add(process);
        }

        result.SameNameFamily = Sum(family);
        result.ProcessTree = Sum(treeMembers);
        // Only more than the selected process itself makes the totals differ from its own figures.
        result.HasMeaningfulAggregate = family.Count > 1 || treeMembers.Count > 1;
        result.SummaryText = result.HasMeaningfulAggregate
            ? $"{process.Name} and its related processes together use {result.SameNameFamily.CombinedCpuPercent:0.0}% CPU and " +
              $"{PerformanceMonitorService.FormatBytes(result.SameNameFamily.CombinedWorkingSetBytes)} across {family.Count} same-name process{(family.Count == 1 ? string.Empty : "es")}; " +
              $"its process tree holds {treeMembers.Count} process{(treeMembers.Count == 1 ? string.Empty : "es")}."
            : $"{process.Name} runs as a single process with no children in the current sample.";
        // Descendants found in the tree but absent from the sample. For example, 5 descendant
        // PIDs, including the selected one, with 3 present in the census give 2.
        var unreadable = descendants.Count - treeMembers.Count;
        result.CoverageNote =
            $"Figures come from the sample taken {snapshot!.CapturedAt:T}, covering {snapshot.AccessibleProcessSampleCount} of {snapshot.ProcessCount} processes with readable CPU time." +
            (unreadable > 0 ? $" {unreadable} descendant process{(unreadable == 1 ? " was" : "es were")} not in that sample." : string.Empty);
        return result;
    }

    /// <summary>
    /// Callers always pass at least one process, so CountText is never "0 processes".
    /// </summary>
    private static ProcessAggregateMetrics Sum(IReadOnlyCollection<PerformanceProcessSnapshot> processes)
    {
        return new ProcessAggregateMetrics
        {
            CombinedCpuPercent = processes.Sum(item => item.CpuPercent),
            CombinedWorkingSetBytes = processes.Sum(item => item.WorkingSetBytes),
            CombinedSampleIoBytes = processes.Sum(item => item.SampleIoBytes),
            CountText = processes.Count == 1 ? "1 process" : $"{processes.Count} processes"
        };
    }
}
