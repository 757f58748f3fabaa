/*
 * Data types for background app review: an item aggregates the processes of one app with memory,
 * CPU, startup links and sampling history, a scan result groups items with totals, an action
 * result records before and after measurements of one change, and regression types collect pass or
 * fail checks. Recommendation and verification wording are computed from stored fields on each
 * read, so changing a field immediately changes the badge or outcome text. Memory is stored in
 * bytes and converted with 1024-based units for display.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class BackgroundAppItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string Publisher { get; set; } = "Unknown";
    public List<int> ProcessIds { get; set; } = [];
    /// <summary>
    /// Derived from the process id list, so it cannot drift from ProcessIds.
    /// </summary>
    public int ProcessCount => ProcessIds.Count;
    public long WorkingSetBytes { get; set; }
    public double CpuPercent { get; set; }
    public bool HasVisibleWindow { get; set; }
    public bool IsProtected { get; set; }
    public bool IsIgnored { get; set; }
    public bool HasEnabledStartupItem { get; set; }
    public int RelatedStartupCount { get; set; }
    public int ObservationCoverageDays { get; set; }
    public int ObservationSampleCount { get; set; }
    public int ObservedRunningSampleCount { get; set; }
    public DateTimeOffset? LastObservedRunningAt { get; set; }
    /// <summary>
    /// Share of samples in which the app was seen running, e.g. 7 of 20 samples gives 35; capped at
    /// 100, and 0 when there are no samples, which also avoids dividing by zero.
    /// </summary>
    public double ObservedActivityPercent => ObservationSampleCount > 0
        ? Math.Min(100.0d, ObservedRunningSampleCount * 100.0d / ObservationSampleCount)
        : 0d;
    public BackgroundAppRecommendationKind Recommendation { get; set; }
    public string RecommendationText { get; set; } = string.Empty;
    public string EvidenceText { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public string RiskText { get; set; } = string.Empty;
    public string ExpectedResult { get; set; } = string.Empty;

    /// <summary>
    /// Switches to gigabytes at 1 GiB: 1,610,612,736 bytes shows "1.5 GB", while 524,288,000 bytes
    /// shows "500 MB".
    /// </summary>
    public string MemoryText => WorkingSetBytes >= (1024L * 1024L * 1024L)
        ? $"{WorkingSetBytes / 1024.0d / 1024.0d / 1024.0d:N1} GB"
        : $"{WorkingSetBytes / 1024.0d / 1024.0d:N0} MB";
    public string CpuText => $"{CpuPercent:N1}% CPU";
    public string StartupText => HasEnabledStartupItem ? $"Starts with Windows ({RelatedStartupCount})" : "No enabled startup match";
    /// <summary>
    /// Below ten samples the percentage is withheld and only the sample count is shown.
    /// </summary>
    public string ObservationText => ObservationSampleCount < 10
        ? $"Observation history building • {ObservationSampleCount:N0} sample(s)"
        : $"Observed running in {ObservedRunningSampleCount:N0} of {ObservationSampleCount:N0} GalnoNor samples ({ObservedActivityPercent:N0}%)";
    /// <summary>
    /// Kinds without their own case read as INFORMATION.
    /// </summary>
    public string RecommendationBadge => Recommendation switch
    {
        BackgroundAppRecommendationKind.ReviewPersistentActivity => "PERSISTENT ACTIVITY",
        BackgroundAppRecommendationKind.ReviewCpu => "REVIEW CPU",
        BackgroundAppRecommendationKind.ReviewMemory => "REVIEW MEMORY",
        BackgroundAppRecommendationKind.ReviewStartup => "REVIEW STARTUP",
        BackgroundAppRecommendationKind.Protected => "PROTECTED",
        BackgroundAppRecommendationKind.Ignored => "IGNORED",
        _ => "INFORMATION"
    };
}

public sealed class BackgroundAppScanResult
{
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;
    public int SampleMilliseconds { get; set; }
    public List<BackgroundAppItem> Apps { get; set; } = [];
    public long TotalWorkingSetBytes { get; set; }
    public int RecommendedCount { get; set; }
    /// <summary>
    /// Recounted from Apps on each read, unlike RecommendedCount, which is stored and must be set
    /// by whoever builds the result.
    /// </summary>
    public int PersistentActivityCount => Apps.FindAll(x => x.Recommendation == BackgroundAppRecommendationKind.ReviewPersistentActivity).Count;
    public string TotalMemoryText => TotalWorkingSetBytes >= (1024L * 1024L * 1024L)
        ? $"{TotalWorkingSetBytes / 1024.0d / 1024.0d / 1024.0d:N1} GB"
        : $"{TotalWorkingSetBytes / 1024.0d / 1024.0d:N0} MB";
}

public sealed class BackgroundAppActionResult
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;
    public string AppName { get; set; } = string.Empty;
    public BackgroundAppActionKind Action { get; set; }
    public bool Success { get; set; }
    public bool Verified { get; set; }
    public bool RequiresRestart { get; set; }
    public long BeforeMemoryBytes { get; set; }
    public long AfterMemoryBytes { get; set; }
    public double BeforeCpuPercent { get; set; }
    public double AfterCpuPercent { get; set; }
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Checked in order: a successful unverified change that needs a restart reads "Restart
    /// required"; other unverified results read "No measurable change" on success or "Could not
    /// verify" otherwise; a verified result reads "Improved" when memory or CPU went down, e.g. 800
    /// MB to 600 MB, and "Fixed" otherwise.
    /// </summary>
    public string VerificationOutcome => RequiresRestart && Success && !Verified
        ? "Restart required"
        : !Verified
            ? (Success ? "No measurable change" : "Could not verify")
            : AfterMemoryBytes < BeforeMemoryBytes || AfterCpuPercent < BeforeCpuPercent
                ? "Improved"
                : "Fixed";
    public string ResultText => VerificationOutcome;
    /// <summary>
    /// Both sides are shown in whole megabytes, so 1,572,864,000 bytes reads "1,500 MB".
    /// </summary>
    public string BeforeAfterText => $"Memory {BeforeMemoryBytes / 1024.0d / 1024.0d:N0} MB → {AfterMemoryBytes / 1024.0d / 1024.0d:N0} MB • "
        + $"CPU {BeforeCpuPercent:N1}% → {AfterCpuPercent:N1}%";
}

public sealed class BackgroundAppRegressionItem
{
    public bool Passed { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class BackgroundAppRegressionSummary
{
    public List<BackgroundAppRegressionItem> Results { get; set; } = [];
    public int PassedCount => Results.FindAll(x => x.Passed).Count;
    public int TotalCount => Results.Count;
    /// <summary>
    /// An empty list counts as all passed here, since zero equals zero.
    /// </summary>
    public bool AllPassed => PassedCount == TotalCount;
}
