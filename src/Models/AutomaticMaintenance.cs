/*
 * Plain data holders for automatic maintenance: a settings object with per-check on/off switches,
 * a run result that records before and after disk figures, per-area counts and summaries, and a
 * regression summary that collects pass or fail items. The types hold no logic beyond read-only
 * properties that turn stored values into display text, so whatever runs maintenance must fill in
 * each field it wants shown.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class AutomaticMaintenanceSettings
{
    public bool CheckStartupChanges { get; set; } = true;
    public bool CheckWindowsReliability { get; set; } = true;
    public bool CheckStoragePressure { get; set; } = true;
    public bool CheckSoftwareUpdates { get; set; } = true;
    public bool CheckDriverHealth { get; set; } = true;
    /// <summary>
    /// The only switch that starts off; every other check and verification flag starts on.
    /// </summary>
    public bool AutoCleanupRecommended { get; set; } = false;
    public bool VerifyAfterMaintenance { get; set; } = true;
    /// <summary>
    /// Stamped with the local time when the object is constructed, not when a switch later changes.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class AutomaticMaintenanceRunResult
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// Left at its default value until the run records completion; CompletedText relies on that
    /// default to mean not completed.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; }
    public bool Success { get; set; }
    public bool ScanCompleted { get; set; }
    public bool CleanupEnabled { get; set; }
    public bool CleanupAttempted { get; set; }
    public bool CleanupPerformed { get; set; }
    public long BeforeFreeBytes { get; set; }
    public long AfterFreeBytes { get; set; }
    public long BeforeRecommendedCleanupBytes { get; set; }
    public long AfterRecommendedCleanupBytes { get; set; }
    public long ReclaimedBytes { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesSkipped { get; set; }
    public int DriveHealthAttentionCount { get; set; }
    public int StartupEnabledCount { get; set; }
    public int StartupHighImpactCount { get; set; }
    public int ReliabilityAttentionCount { get; set; }
    public int SoftwareUpdatesAvailable { get; set; }
    public int SecurityRelevantSoftwareUpdates { get; set; }
    public int DriverAttentionCount { get; set; }
    public int PendingWindowsUpdateCount { get; set; }
    public bool RestartPending { get; set; }
    public int RecommendationsFound { get; set; }
    public string StartupSummary { get; set; } = string.Empty;
    public string ReliabilityStatus { get; set; } = string.Empty;
    public string ReliabilitySummary { get; set; } = string.Empty;
    public string StoragePressureSummary { get; set; } = string.Empty;
    public string SoftwareUpdateSummary { get; set; } = string.Empty;
    public string DriverHealthSummary { get; set; } = string.Empty;
    public string VerificationOutcome { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// The "g" format gives the short date and short time in the current culture.
    /// </summary>
    public string CompletedText => CompletedAt == default ? "Not completed" : CompletedAt.ToLocalTime().ToString("g");
    /// <summary>
    /// Any unsuccessful run is labelled for review rather than as a failure.
    /// </summary>
    public string StatusText => Success ? "Completed" : "Review";
    public string CleanupModeText => CleanupEnabled ? "Assessment + approved safe cleanup + verify" : "Assessment + recommendations only";
}

public sealed class AutomaticMaintenanceRegressionItem
{
    public bool Passed { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class AutomaticMaintenanceRegressionSummary
{
    public List<AutomaticMaintenanceRegressionItem> Results { get; set; } = new();
    /// <summary>
    /// Filters the list again on every read, so the count always matches the current contents of
    /// Results.
    /// </summary>
    public int PassedCount => Results.FindAll(x => x.Passed).Count;
    public int TotalCount => Results.Count;
    /// <summary>
    /// An empty result list counts as not passed, since TotalCount must be above zero.
    /// </summary>
    public bool AllPassed => TotalCount > 0 && PassedCount == TotalCount;
}
