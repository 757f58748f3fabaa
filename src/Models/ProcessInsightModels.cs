/*
 * Result shapes for inspecting one process: its file metadata, classification, location, signature
 * and matching startup entry; its parent, child and same-name relationships; and combined resource
 * figures for the process alone, its same-name family and its process tree. Most text fields start
 * with wording that reads as unknown or unavailable, so a result that is only partly filled still
 * shows sensible text. The only logic is two derived flags on the relationship and aggregate
 * results.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class ProcessIntelligenceResult
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public bool ProcessAvailable { get; set; }
    public string ExecutablePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string FileDescription { get; set; } = string.Empty;
    public string FileVersion { get; set; } = string.Empty;
    public ProcessClassificationKind Classification { get; set; }
    public string ClassificationText { get; set; } = "Unknown";
    public ProcessLocationKind LocationKind { get; set; }
    public string LocationText { get; set; } = "Unknown location";
    public bool HasSignatureMetadata { get; set; }
    public string SignatureText { get; set; } = "Signature metadata unavailable";
    public string SignerSubject { get; set; } = string.Empty;
    /// <summary>
    /// StartupItemName, StartupSource, StartupScope and StartupEnabled describe the matched entry
    /// and carry their defaults when no match is found.
    /// </summary>
    public bool StartupMatchFound { get; set; }
    public string StartupItemName { get; set; } = string.Empty;
    public string StartupSource { get; set; } = string.Empty;
    public string StartupScope { get; set; } = string.Empty;
    public bool StartupEnabled { get; set; }
    public string StartupStatusText { get; set; } = "No matching startup entry found";
    public string SummaryText { get; set; } = string.Empty;
    /// <summary>
    /// Plain-language guidance: the name users see, what GalnoNor observed, and the suggested
    /// read-only next step; Limitations lists the lookups Windows did not allow.
    /// </summary>
    public string UserImpact { get; set; } = string.Empty;
    public string GalnoNorView { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty; each entry names a lookup that could not be made, as the summary above
    /// describes.
    /// </summary>
    public List<string> Limitations { get; set; } = new();
}

public sealed class ProcessRelationshipResult
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public bool ProcessAvailable { get; set; }
    public int ParentProcessId { get; set; }
    public string ParentProcessName { get; set; } = string.Empty;
    public bool ParentAvailable { get; set; }
    /// <summary>
    /// HasRelationships treats this count as related only above one, so a value of 1 stands for the
    /// selected process by itself.
    /// </summary>
    public int SameNameInstanceCount { get; set; }
    public int ChildProcessCount { get; set; }
    public int SiblingProcessCount { get; set; }
    public DateTime? StartTime { get; set; }
    /// <summary>
    /// Nullable like StartTime, so an unset value stays distinct from a zero running time.
    /// </summary>
    public TimeSpan? RunningTime { get; set; }
    public string ParentText { get; set; } = "Parent unavailable";
    public string InstanceText { get; set; } = "Instance information unavailable";
    public string ChildText { get; set; } = "Child-process information unavailable";
    public string PatternText { get; set; } = "Relationship pattern unavailable";
    public string StartText { get; set; } = "Start time unavailable";
    public string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// True when a parent is available, at least one child was counted, or two or more processes
    /// share the name; sibling count alone does not make it true.
    /// </summary>
    public bool HasRelationships => ParentAvailable || ChildProcessCount > 0 || SameNameInstanceCount > 1;
}

public sealed class ProcessAggregateImpactResult
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    /// <summary>
    /// The three scopes share one metric shape, so the selected process can be compared figure by
    /// figure with its family and its tree.
    /// </summary>
    public ProcessAggregateMetrics SelectedProcess { get; set; } = new();
    public ProcessAggregateMetrics SameNameFamily { get; set; } = new();
    public ProcessAggregateMetrics ProcessTree { get; set; } = new();
    public string SummaryText { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;

    /// <summary>
    /// True when the same-name family or the process tree holds more than the selected process.
    /// </summary>
    public bool HasMeaningfulAggregate { get; set; }
}

/// <summary>
/// Combined figures for one scope of processes; CountText says how many processes were counted.
/// </summary>
public sealed class ProcessAggregateMetrics
{
    /// <summary>
    /// Working set and sampled I/O are in bytes, summed across the scope's processes.
    /// </summary>
    public double CombinedCpuPercent { get; set; }
    public long CombinedWorkingSetBytes { get; set; }
    public long CombinedSampleIoBytes { get; set; }
    public string CountText { get; set; } = string.Empty;
}
