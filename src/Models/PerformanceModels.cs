namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One point-in-time Performance Monitor reading of the whole PC plus its process census.
/// </summary>
public sealed class PerformanceSnapshot
{
    public DateTime CapturedAt { get; set; }
    public string ComputerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string ProcessorName { get; set; } = string.Empty;
    public int LogicalProcessorCount { get; set; }
    public TimeSpan Uptime { get; set; }

    public double CpuUsagePercent { get; set; }
    public double MemoryUsedPercent { get; set; }
    public ulong TotalMemoryBytes { get; set; }
    public ulong AvailableMemoryBytes { get; set; }

    /// <summary>
    /// Observed file I/O of accessible processes, not physical-disk busy time.
    /// </summary>
    public double ProcessReadBytesPerSecond { get; set; }
    public double ProcessWriteBytesPerSecond { get; set; }
    public double ProcessIoBytesPerSecond => ProcessReadBytesPerSecond + ProcessWriteBytesPerSecond;

    public long SystemDriveTotalBytes { get; set; }
    public long SystemDriveFreeBytes { get; set; }
    public double SystemDriveFreePercent =>
        SystemDriveTotalBytes <= 0 ? 0 : 100.0 * SystemDriveFreeBytes / SystemDriveTotalBytes;

    public int ProcessCount { get; set; }
    /// <summary>
    /// How many processes could be read for the census in AllProcesses.
    /// </summary>
    public int AccessibleProcessSampleCount { get; set; }
    public List<PerformanceProcessSnapshot> TopCpuProcesses { get; set; } = new();
    public List<PerformanceProcessSnapshot> TopMemoryProcesses { get; set; } = new();
    public List<PerformanceProcessSnapshot> AllProcesses { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
}

/// <summary>
/// One process as seen in a single performance sample. The *Text properties are the display
/// strings shown in the process lists.
/// </summary>
public sealed class PerformanceProcessSnapshot
{
    public int ProcessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public double CpuPercent { get; set; }
    public long WorkingSetBytes { get; set; }
    /// <summary>
    /// The memory figure shown for a process is its working set.
    /// </summary>
    public long MemoryBytes => WorkingSetBytes;
    public string CpuText { get; set; } = string.Empty;
    public string MemoryText { get; set; } = string.Empty;
    public string IoText { get; set; } = string.Empty;

    /// <summary>
    /// File I/O bytes (read + write) observed during the sample interval.
    /// </summary>
    public long SampleIoBytes { get; set; }
    /// <summary>
    /// Product description from the executable's version resource; empty when it cannot be read.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Detail figures; null when Windows did not let them be read for this process.
    /// </summary>
    public long? PrivateMemoryBytes { get; set; }
    public long? VirtualMemoryBytes { get; set; }
    public int? ThreadCount { get; set; }
    public int? HandleCount { get; set; }
    public double? TotalCpuSeconds { get; set; }
    public int? BasePriority { get; set; }
    public string PriorityClassLabel { get; set; } = "Not available";

    /// <summary>
    /// Bounded point-in-time cost of this process: CPU up to 35, memory up to 35, disk up to 20,
    /// handles and threads up to 10; RiskContributionScore is their 0–100 sum.
    /// </summary>
    public int CpuRiskScore { get; set; }
    public int MemoryRiskScore { get; set; }
    public int DiskRiskScore { get; set; }
    public int HandleThreadRiskScore { get; set; }
    public int RiskContributionScore => CpuRiskScore + MemoryRiskScore + DiskRiskScore + HandleThreadRiskScore;
}

/// <summary>
/// A compact saved or in-session performance sample used for trends, history and pressure.
/// </summary>
public sealed class PerformanceHistoryEntry
{
    public DateTime CapturedAt { get; set; }
    public string Source { get; set; } = string.Empty;
    public double CpuUsagePercent { get; set; }
    public double MemoryUsedPercent { get; set; }
    public double ProcessReadBytesPerSecond { get; set; }
    public double ProcessWriteBytesPerSecond { get; set; }
    public double ProcessIoBytesPerSecond => ProcessReadBytesPerSecond + ProcessWriteBytesPerSecond;
    public long SystemDriveFreeBytes { get; set; }
    public int ProcessCount { get; set; }
    public string TopCpuProcessName { get; set; } = string.Empty;
    public int TopCpuProcessId { get; set; }
    public double TopCpuProcessPercent { get; set; }
    public string TopMemoryProcessName { get; set; } = string.Empty;
    public int TopMemoryProcessId { get; set; }
    public long TopMemoryProcessBytes { get; set; }
}

/// <summary>
/// Multi-sample pressure verdict for CPU, memory and process I/O, plus the overall result.
/// </summary>
public sealed class PerformancePressureAssessment
{
    public DateTime EvaluatedAt { get; set; }
    public int SampleCount { get; set; }
    public ResourcePressureAssessment Cpu { get; set; } = new();
    public ResourcePressureAssessment Memory { get; set; } = new();
    public ResourcePressureAssessment ProcessIo { get; set; } = new();
    public PerformancePressureLevel OverallLevel { get; set; } = PerformancePressureLevel.CollectingBaseline;
    public string OverallStatusText { get; set; } = "Collecting baseline";
    public string OverallDetailText { get; set; } = string.Empty;
    public List<string> Findings { get; set; } = new();

    public bool HasSustainedPressure => OverallLevel == PerformancePressureLevel.SustainedHigh;
    /// <summary>
    /// Elevated only; sustained pressure is reported by HasSustainedPressure.
    /// </summary>
    public bool HasElevatedPressure => OverallLevel == PerformancePressureLevel.Elevated;
}

/// <summary>
/// Pressure verdict for one resource over the sample window. Values are percent for CPU and
/// memory, bytes per second for process I/O.
/// </summary>
public sealed class ResourcePressureAssessment
{
    public string ResourceName { get; set; } = string.Empty;
    public int SampleCount { get; set; }
    public double AverageValue { get; set; }
    public double PeakValue { get; set; }
    public int ElevatedSampleCount { get; set; }
    public int HighSampleCount { get; set; }
    public PerformancePressureLevel Level { get; set; } = PerformancePressureLevel.CollectingBaseline;
    public string StatusText { get; set; } = "Collecting baseline";
    public string DetailText { get; set; } = string.Empty;
}

/// <summary>
/// Which app family, if any, repeatedly coincided with CPU or memory pressure in the current
/// session. Correlation only.
/// </summary>
public sealed class PerformanceOffenderAssessment
{
    public DateTime EvaluatedAt { get; set; }
    public int SampleCount { get; set; }
    public string OverallStatusText { get; set; } = string.Empty;
    public string OverallDetailText { get; set; } = string.Empty;
    public string CpuStatusText { get; set; } = string.Empty;
    public string CpuDetailText { get; set; } = string.Empty;
    public string MemoryStatusText { get; set; } = string.Empty;
    public string MemoryDetailText { get; set; } = string.Empty;
    public PerformanceOffenderCandidate? CpuContributor { get; set; }
    public PerformanceOffenderCandidate? MemoryContributor { get; set; }

    public bool HasLikelyContributor => CpuContributor is not null || MemoryContributor is not null;
}

/// <summary>
/// One process-name family scored across the offender window. The CPU search fills the CPU
/// figures and the memory search the memory percentages; both fill the working-set figures.
/// </summary>
public sealed class PerformanceOffenderCandidate
{
    public string ProcessName { get; set; } = string.Empty;
    public int WindowSampleCount { get; set; }
    public int SeenSampleCount { get; set; }
    public double AverageCpuPercent { get; set; }
    public double PeakCpuPercent { get; set; }
    public double AverageMemoryPercent { get; set; }
    public double PeakMemoryPercent { get; set; }
    public long AverageWorkingSetBytes { get; set; }
    public long PeakWorkingSetBytes { get; set; }
}

/// <summary>
/// A stored sustained-pressure incident. Peaks only rise while the incident is active.
/// </summary>
public sealed class PerformanceIncidentRecord
{
    public PerformanceIncidentState State { get; set; } = PerformanceIncidentState.Active;
    public DateTime StartedAt { get; set; }
    public DateTime LastUpdatedAt { get; set; }
    public DateTime? RecoveredAt { get; set; }
    /// <summary>
    /// "CPU", "Memory", "CPU + Memory" or "Performance".
    /// </summary>
    public string TriggerResource { get; set; } = string.Empty;
    public string HighestPressureText { get; set; } = string.Empty;
    public double PeakSystemCpuPercent { get; set; }
    public double PeakMemoryUsedPercent { get; set; }
    public double PeakProcessIoBytesPerSecond { get; set; }
    public string ContributorName { get; set; } = string.Empty;
    public double PeakContributorCpuPercent { get; set; }
    public double PeakContributorMemoryPercent { get; set; }
    public string TriggerSummary { get; set; } = string.Empty;
    public string RecoverySummary { get; set; } = string.Empty;
}

public sealed class PerformanceIncidentUpdateResult
{
    public bool IncidentStarted { get; set; }
    public bool IncidentUpdated { get; set; }
    public bool IncidentRecovered { get; set; }
    public PerformanceIncidentRecord? ActiveIncident { get; set; }
    public PerformanceIncidentRecord? LatestIncident { get; set; }
}

/// <summary>
/// Counts, durations, peaks and contributor pattern over the stored incidents. A null peak time
/// means no peak was recorded.
/// </summary>
public sealed class PerformanceIncidentAnalyticsSummary
{
    public DateTime GeneratedAt { get; set; }
    public int TotalIncidentCount { get; set; }
    public int ActiveIncidentCount { get; set; }
    public int RecoveredIncidentCount { get; set; }
    public int IncidentsLast7Days { get; set; }
    public int IncidentsLast30Days { get; set; }
    public int CpuIncidentsLast30Days { get; set; }
    public int MemoryIncidentsLast30Days { get; set; }
    public TimeSpan TotalDurationLast7Days { get; set; }
    public TimeSpan TotalDurationLast30Days { get; set; }
    public TimeSpan AverageDurationLast30Days { get; set; }

    public double HighestCpuPeakPercent { get; set; }
    public DateTime? HighestCpuPeakAt { get; set; }
    public double HighestMemoryPeakPercent { get; set; }
    public DateTime? HighestMemoryPeakAt { get; set; }
    public double HighestProcessIoBytesPerSecond { get; set; }
    public DateTime? HighestProcessIoAt { get; set; }

    public List<PerformanceIncidentContributorAnalytics> Contributors { get; set; } = new();
    public string MostFrequentContributorName { get; set; } = string.Empty;
    public int MostFrequentContributorCount30Days { get; set; }
    public int RecurringContributorCount30Days { get; set; }
    public bool HasRecurringContributor { get; set; }
    public string PatternTitle { get; set; } = string.Empty;
    public string PatternDetail { get; set; } = string.Empty;
}

/// <summary>
/// Incident figures for one contributor family (name compared case-insensitively).
/// </summary>
public sealed class PerformanceIncidentContributorAnalytics
{
    public string ContributorName { get; set; } = string.Empty;
    public int IncidentCount7Days { get; set; }
    public int IncidentCount30Days { get; set; }
    public int TotalIncidentCount { get; set; }
    public TimeSpan TotalDuration30Days { get; set; }
    public double HighestFamilyCpuPercent { get; set; }
    public double HighestFamilyMemoryPercent { get; set; }
    public DateTime LastSeenAt { get; set; }

    /// <summary>
    /// A family is recurring once it is the likely contributor in at least 2 incidents in 30 days.
    /// </summary>
    public bool IsRecurring30Days => IncidentCount30Days >= 2;
}

/// <summary>
/// The single most relevant recurring contributor and whether it is running now. The
/// representative fields are set only while the contributor is currently observed.
/// </summary>
public sealed class PerformanceActionCenterSummary
{
    public bool HasRecurringIssue { get; set; }
    public string StatusTitle { get; set; } = string.Empty;
    public string StatusDetail { get; set; } = string.Empty;
    public string ContributorName { get; set; } = string.Empty;
    public int IncidentCount30Days { get; set; }
    public TimeSpan TotalDuration30Days { get; set; }
    public double HighestFamilyCpuPercent { get; set; }
    public double HighestFamilyMemoryPercent { get; set; }
    public DateTime? LastIncidentAt { get; set; }
    public bool ContributorCurrentlyObserved { get; set; }
    public int CurrentObservedInstanceCount { get; set; }
    public int RepresentativeProcessId { get; set; }
    public string RepresentativeProcessName { get; set; } = string.Empty;
    public double RepresentativeCpuPercent { get; set; }
    public long RepresentativeMemoryBytes { get; set; }
}

/// <summary>
/// Review-only advice for the Action Center; the Suggest* flags say which safe actions to offer.
/// </summary>
public sealed class PerformanceActionRecommendation
{
    public PerformanceAppTypeKind AppType { get; set; } = PerformanceAppTypeKind.Unknown;
    public string AppTypeText { get; set; } = string.Empty;
    public string AppTypeDetail { get; set; } = string.Empty;
    public string RecommendationTitle { get; set; } = string.Empty;
    public string RecommendationDetail { get; set; } = string.Empty;
    public string StartupContextText { get; set; } = string.Empty;
    public string StartupContextDetail { get; set; } = string.Empty;
    public string SafetyNote { get; set; } = string.Empty;
    public bool SuggestProcessDetails { get; set; }
    public bool SuggestFileLocation { get; set; }
    public bool SuggestTaskManager { get; set; }
    public bool SuggestStartupReview { get; set; }
    public bool SuggestIncidentHistory { get; set; }
}

/// <summary>
/// Read-only diagnostic report; PlainText is the full text that is shown, copied and saved.
/// </summary>
public sealed class PerformanceDiagnosticReport
{
    public DateTime GeneratedAt { get; set; }
    public DateTime? SnapshotCapturedAt { get; set; }
    public bool HasCurrentSnapshot { get; set; }
    public bool HasRecurringIssue { get; set; }
    public int IncidentCount30Days { get; set; }
    public string Headline { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string PlainText { get; set; } = string.Empty;
}

/// <summary>
/// Averages, peaks and direction over the newest saved history samples (the trend window).
/// </summary>
public sealed class PerformanceTrendSummary
{
    public int TotalSamples { get; set; }
    public int WindowSamples { get; set; }
    public DateTime? WindowStart { get; set; }
    public DateTime? WindowEnd { get; set; }
    public double AverageCpuPercent { get; set; }
    public double PeakCpuPercent { get; set; }
    public double AverageMemoryPercent { get; set; }
    public double PeakMemoryPercent { get; set; }
    public double PeakProcessIoBytesPerSecond { get; set; }
    public string CpuTrendText { get; set; } = string.Empty;
    public string MemoryTrendText { get; set; } = string.Empty;
    /// <summary>
    /// Newest minus oldest system-drive free bytes in the window; null with fewer than two samples.
    /// </summary>
    public long? FreeSpaceChangeBytes { get; set; }
}

/// <summary>
/// Saved monitor history as shown in the Performance history dialog.
/// </summary>
public sealed class PerformanceMonitorHistory
{
    /// <summary>
    /// Saved samples from the last hour.
    /// </summary>
    public List<PerformanceHistoryEntry> RecentSamples { get; set; } = new();
    public PerformanceMonitorLongRunAggregate LongRun { get; set; } = new();
    /// <summary>
    /// Incidents of sustained pressure that have ended.
    /// </summary>
    public List<PerformanceIncidentRecord> Events { get; set; } = new();
}

public sealed class PerformanceMonitorLongRunAggregate
{
    public int SampleCount { get; set; }
    public DateTime? FirstSampleAt { get; set; }
    public DateTime? LastSampleAt { get; set; }
    public double AverageCpuPercent { get; set; }
    public double PeakCpuPercent { get; set; }
    public double AverageMemoryPercent { get; set; }
    public double PeakMemoryPercent { get; set; }
}
