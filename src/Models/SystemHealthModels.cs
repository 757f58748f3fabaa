/*
 * Plain data holders for a composite health evaluation. SystemHealthResult gathers per-area
 * sub-results and a list of category results, and its count properties tally those categories by
 * state. A separate evaluation type carries create and resolve alert candidates, and its counts
 * are found by filtering on each candidate's Action. A publish result records how many candidates
 * were requested, created, resolved or suppressed, and a history summary holds a window, snapshot
 * bounds and per-metric trends. No type checks that its fields agree with each other: callers fill
 * them, and derived properties recompute on every read.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Top-level System Health summary result. Composite read-only snapshot.
/// </summary>
public sealed class SystemHealthResult
{
    /// <summary>
    /// Set to local time when the object is constructed, so a result built first and filled later
    /// keeps its creation instant unless a caller overwrites it.
    /// </summary>
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;
    public SystemHealthState OverallState { get; set; }
    public string OverallStatusText { get; set; } = "Unknown";
    public string OverallSummary { get; set; } = string.Empty;

    public SystemInformationResult Inventory { get; set; } = new();
    public PerformancePressureAssessment PerformancePressure { get; set; } = new();
    public WindowsReliabilityResult WindowsReliability { get; set; } = new();
    public BatteryAndDeviceHealthResult BatteryAndDeviceHealth { get; set; } = new();
    public DriverAndUpdateHealthResult DriverAndUpdateHealth { get; set; } = new();
    public DriverAndUpdateSystemHealthPreview DriverAndUpdateSystemHealth { get; set; } = new();
    /// <summary>
    /// All four count properties below read from this list and recount on every access, so any
    /// change to the list shows in the next read.
    /// </summary>
    public List<SystemHealthCategoryResult> Categories { get; set; } = new();

    public int PerformanceHistorySampleCount { get; set; }
    public DateTime? MostRecentPerformanceSampleAt { get; set; }
    public int PerformanceIncidentsLast30Days { get; set; }
    public bool HasActivePerformanceIncident { get; set; }
    public PerformanceIncidentRecord? LatestPerformanceIncident { get; set; }

    /// <summary>
    /// Each of these scans Categories once for an exact state match; categories in any other state
    /// are not tallied by these four properties.
    /// </summary>
    public int AttentionCount => CountByState(SystemHealthState.Attention);
    public int ObserveCount => CountByState(SystemHealthState.Observe);
    public int CollectingDataCount => CountByState(SystemHealthState.CollectingData);
    public int UnknownCount => CountByState(SystemHealthState.Unknown);

    /// <summary>
    /// Linear scan with enum equality; an empty Categories list yields zero.
    /// </summary>
    private int CountByState(SystemHealthState state)
    {
        int count = 0;
        foreach (var category in Categories)
        {
            if (category.State == state) count++;
        }

        return count;
    }
}

/// <summary>
/// One evidence area of the System Health summary.
/// </summary>
public sealed class SystemHealthCategoryResult
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public SystemHealthState State { get; set; }
    public string StatusText { get; set; } = "Unknown";
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = string.Empty;
    /// <summary>
    /// Null when the area has no sample count to report.
    /// </summary>
    public int? SampleCount { get; set; }
    public DateTimeOffset? EvidenceAt { get; set; }
}

/// <summary>
/// Proactive monitoring decision preview: the in-memory list of create and
/// resolve candidates for one evaluation.
/// </summary>
public sealed class SystemHealthProactiveAlertEvaluation
{
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? PreviousSnapshotAt { get; set; }
    public DateTimeOffset CurrentAssessmentAt { get; set; }
    public bool HasPreviousSnapshot { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<SystemHealthProactiveAlertCandidate> Candidates { get; set; } = new();

    /// <summary>
    /// Computed with LINQ on each access; a candidate whose Action is neither Create nor Resolve
    /// falls into neither count.
    /// </summary>
    public int CreateCount => Candidates.Count(item => item.Action == SystemHealthProactiveAlertAction.Create);
    public int ResolveCount => Candidates.Count(item => item.Action == SystemHealthProactiveAlertAction.Resolve);
    /// <summary>
    /// Counts every candidate whatever its Action, unlike the two filtered counts above.
    /// </summary>
    public bool HasActions => Candidates.Count > 0;
}

/// <summary>
/// Result of an active publish cycle for proactive alert candidates.
/// </summary>
public sealed class SystemHealthMonitoringPublishResult
{
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;
    public SystemHealthMonitoringPublishState State { get; set; }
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
    /// <summary>
    /// Derived from State alone; the count fields play no part in it.
    /// </summary>
    public bool PublishingAvailable => State == SystemHealthMonitoringPublishState.Active;
}

public sealed class SystemHealthHistorySummary
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// Defaults to 30 days. It is stored only and does not filter Metrics here.
    /// </summary>
    public int WindowDays { get; set; } = 30;
    public int SnapshotCount { get; set; }
    public DateTimeOffset? OldestSnapshotAt { get; set; }
    public DateTimeOffset? LatestSnapshotAt { get; set; }
    public TimeSpan HistorySpan { get; set; }
    public SystemHealthTrendDirection OverallDirection { get; set; }
    /// <summary>
    /// These defaults describe an empty history until a builder replaces them.
    /// </summary>
    public string OverallDirectionText { get; set; } = "Insufficient history";
    public string OverallSummary { get; set; } = "More System Health history is needed before GalnoNor can describe a trend.";
    public List<SystemHealthMetricTrend> Metrics { get; set; } = new();
}

/// <summary>
/// One create or resolve decision for a category that crossed the Attention boundary.
/// </summary>
public sealed class SystemHealthProactiveAlertCandidate
{
    public SystemHealthProactiveAlertAction Action { get; set; }
    public SystemHealthProactiveAlertSeverity Severity { get; set; }
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryTitle { get; set; } = string.Empty;
    public string AlertKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Both states are kept so a consumer can see which side of the Attention boundary the category
    /// left and which it reached.
    /// </summary>
    public SystemHealthState PreviousState { get; set; }
    public SystemHealthState CurrentState { get; set; }
}
