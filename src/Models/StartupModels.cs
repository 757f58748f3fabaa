/*
 * Models for the startup-apps feature: the startup entries found on the device with their registry
 * or file location, one-off resource measurements, captured login sessions with per-app launch
 * data, trends across those sessions, and the result of enabling or disabling an entry.
 * StartupItem holds both detected facts and measurement fields, and its text properties turn these
 * into list labels. Login sessions hold a list of per-app measurements, and trend summaries roll
 * sessions up into metric and per-app trends. Many string fields start with readable placeholders,
 * so an item that has not been measured or analysed still shows sensible text.
 */
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Models
{
    /// <summary>
    /// Result of sampling one startup item's processes over SampleSeconds. It repeats the item's
    /// name, publisher and category next to the numbers and is keyed back to the item by
    /// StartupItemId.
    /// </summary>
    public sealed class StartupImpactMeasurement
    {
        public string StartupItemId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Publisher { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Starts as Not Measured, the same placeholder StartupItem uses, until a measurement sets
        /// a level.
        /// </summary>
        public string MeasuredImpactLevel { get; set; } = "Not Measured";

        public string Summary { get; set; } = string.Empty;

        public string MatchedProcessNames { get; set; } = string.Empty;

        public System.Guid SessionId { get; set; }

        public System.DateTime Timestamp { get; set; }

        public int SampleSeconds { get; set; }

        public bool ProcessMatched { get; set; }

        public int MatchedProcessCount { get; set; }

        public double CpuMilliseconds { get; set; }

        public long PeakWorkingSetBytes { get; set; }
    }

    /// <summary>
    /// One startup or login-triggered app GalnoNor can currently see on this device.
    /// </summary>
    public sealed class StartupItem
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Command { get; set; } = string.Empty;

        public string Source { get; set; } = string.Empty;

        public string Scope { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// Placeholders such as Unknown and Review Carefully stand until detection or analysis
        /// supplies better values, so these fields are never empty on a fresh item.
        /// </summary>
        public string Publisher { get; set; } = "Unknown";

        public string ExecutablePath { get; set; } = string.Empty;

        public bool IsEnabled { get; set; } = true;

        public bool CanModify { get; set; }

        public bool RequiresAdministrator { get; set; }

        public string ImpactLevel { get; set; } = "Unknown";

        public string Recommendation { get; set; } = "Review Carefully";

        public string RecommendationReason { get; set; } = "GalnoNor does not have enough information to make a stronger recommendation.";

        public string Category { get; set; } = "Unknown";

        /// <summary>
        /// LastMeasuredAt stays null until a measurement is recorded, and LastMeasuredText shows
        /// that case as Never.
        /// </summary>
        public string MeasuredImpactLevel { get; set; } = "Not Measured";

        public string MeasurementSummary { get; set; } = "No local measurement has been recorded yet.";

        public System.DateTime? LastMeasuredAt { get; set; }

        public long MeasuredPeakWorkingSetBytes { get; set; }

        public double MeasuredCpuMilliseconds { get; set; }

        public int MeasuredSampleSeconds { get; set; }

        public bool WasRunningDuringMeasurement { get; set; }

        /// <summary>
        /// A registry-based entry records the location of its value as hive, view, subkey and value
        /// name strings.
        /// </summary>
        public string RegistryHiveName { get; set; } = string.Empty;

        public string RegistryViewName { get; set; } = string.Empty;

        public string RegistrySubKey { get; set; } = string.Empty;

        public string RegistryValueName { get; set; } = string.Empty;

        public int RegistryValueKind { get; set; } = -1;

        public string OriginalFilePath { get; set; } = string.Empty;

        public string BackupFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Formatted with the current culture's general short date and time pattern. No time zone
        /// conversion is applied.
        /// </summary>
        public string LastMeasuredText => LastMeasuredAt.HasValue
            ? LastMeasuredAt.Value.ToString("g")
            : "Never";

        public string StatusText => IsEnabled ? "Enabled" : "Disabled";

        /// <summary>
        /// Admin Required appears only when the item cannot be modified and also needs
        /// administrator rights. An item that cannot be modified for any other reason still offers
        /// Disable or Enable, based on IsEnabled.
        /// </summary>
        public string ActionText => !CanModify && RequiresAdministrator
            ? "Admin Required"
            : IsEnabled
                ? "Disable"
                : "Enable";
    }

    /// <summary>
    /// Per-app result within one login session: whether a matching process was found, when it first
    /// started and an offset in seconds, plus CPU time and peak memory.
    /// </summary>
    public sealed class StartupLoginAppMeasurement
    {
        public string StartupItemId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Publisher { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public bool ProcessMatched { get; set; }

        public int MatchedProcessCount { get; set; }

        public string MatchedProcessNames { get; set; } = string.Empty;

        public System.DateTime? FirstProcessStartTime { get; set; }

        /// <summary>
        /// Nullable, unlike the CPU and memory fields, which default to 0.
        /// </summary>
        public double? LaunchOffsetSeconds { get; set; }

        public double CpuMilliseconds { get; set; }

        public long PeakWorkingSetBytes { get; set; }

        /// <summary>
        /// Stays Not Observed until a level is assigned.
        /// </summary>
        public string ResourceImpactLevel { get; set; } = "Not Observed";

        public string Summary { get; set; } = string.Empty;
    }

    public sealed class StartupLoginSession
    {
        /// <summary>
        /// Stable local identifier for this captured login or test session.
        /// </summary>
        public System.Guid SessionId { get; set; } = System.Guid.Empty;

        /// <summary>
        /// Backward-compatible start timestamp retained for saved-history compatibility.
        /// The newer CaptureStartedAt and CaptureCompletedAt properties describe the active capture window.
        /// </summary>
        public System.DateTime CapturedAt { get; set; }

        /// <summary>
        /// Defaults to Windows Login. IsTestCapture marks a test capture as distinct from a real
        /// login.
        /// </summary>
        public string CaptureType { get; set; } = "Windows Login";

        public bool IsTestCapture { get; set; }

        public System.DateTime BootTime { get; set; }

        public System.DateTime? ExplorerShellStartTime { get; set; }

        public bool ExplorerShellReferenceFound { get; set; }

        public bool IsBootSession { get; set; }

        public System.DateTime CaptureStartedAt { get; set; }

        public System.DateTime CaptureCompletedAt { get; set; }

        public int CaptureSeconds { get; set; }

        /// <summary>
        /// The boot figures are nullable, so an absent boot metric stays distinct from 0 seconds.
        /// </summary>
        public bool WindowsBootMetricAvailable { get; set; }

        public double? WindowsBootDurationSeconds { get; set; }

        public double? WindowsMainPathBootSeconds { get; set; }

        public double? WindowsPostBootSeconds { get; set; }

        public double? BootToShellSeconds { get; set; }

        public double? CaptureStartOffsetSeconds { get; set; }

        public double? LastObservedStartupLaunchSeconds { get; set; }

        public int EnabledStartupItemCount { get; set; }

        public int MatchedStartupAppCount { get; set; }

        /// <summary>
        /// Per-app measurements for this session; the list starts empty rather than null.
        /// </summary>
        public List<StartupLoginAppMeasurement> Apps { get; set; } = [];
    }

    /// <summary>
    /// Roll-up across saved login sessions: session counts, latest capture times, latest, average
    /// and change figures for three metrics, and per-app trends.
    /// </summary>
    public sealed class StartupLoginTrendSummary
    {
        public int SessionCount { get; set; }

        public int TestCaptureCount { get; set; }

        public int RollingSessionCountUsed { get; set; }

        public System.DateTime? LatestCaptureAt { get; set; }

        public System.DateTime? LatestTestCaptureAt { get; set; }

        public double? LatestWindowsBootSeconds { get; set; }

        public double? AverageWindowsBootSeconds { get; set; }

        public double? WindowsBootChangeSeconds { get; set; }

        public double? LatestBootToShellSeconds { get; set; }

        public double? AverageBootToShellSeconds { get; set; }

        public double? BootToShellChangeSeconds { get; set; }

        public double? LatestLastLaunchSeconds { get; set; }

        public double? AverageLastLaunchSeconds { get; set; }

        public double? LastLaunchChangeSeconds { get; set; }

        /// <summary>
        /// Placeholder texts shown until there is enough history to describe a trend.
        /// </summary>
        public string WindowsBootTrendText { get; set; } = "Not enough boot history yet.";

        public string BootTrendText { get; set; } = "Not enough login history yet.";

        public string StartupLaunchTrendText { get; set; } = "Not enough login history yet.";

        /// <summary>
        /// Structured trends for the same three metrics as the flat fields above. Each starts as an
        /// empty trend with SampleCount 0 rather than null.
        /// </summary>
        public StartupLoginMetricTrend WindowsBoot { get; set; } = new();

        public StartupLoginMetricTrend BootToShell { get; set; } = new();

        public StartupLoginMetricTrend LastStartupLaunch { get; set; } = new();

        public List<StartupLoginAppTrend> AppTrends { get; set; } = [];
    }

    /// <summary>
    /// Statistics for one metric across sessions. Each value is nullable, so an unset figure stays
    /// distinct from 0.
    /// </summary>
    public sealed class StartupLoginMetricTrend
    {
        public int SampleCount { get; set; }

        public double? Latest { get; set; }

        public double? Previous { get; set; }

        public double? Average { get; set; }

        public double? Best { get; set; }

        public double? Worst { get; set; }

        public double? Change { get; set; }

        public string TrendText { get; set; } = "Another real login capture is needed before a trend can be calculated.";
    }

    /// <summary>
    /// Per-app statistics across sessions. Launch offsets are nullable, while the latest and
    /// average CPU and memory values are plain numbers that default to 0; only their change fields
    /// are nullable.
    /// </summary>
    public sealed class StartupLoginAppTrend
    {
        public string StartupItemId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Publisher { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public int SampleCount { get; set; }

        public System.DateTime? LatestCaptureAt { get; set; }

        public double? LatestLaunchOffsetSeconds { get; set; }

        public double? PreviousLaunchOffsetSeconds { get; set; }

        public double? AverageLaunchOffsetSeconds { get; set; }

        public double? BestLaunchOffsetSeconds { get; set; }

        public double? WorstLaunchOffsetSeconds { get; set; }

        public double? LaunchOffsetChangeSeconds { get; set; }

        public double LatestCpuMilliseconds { get; set; }

        public double AverageCpuMilliseconds { get; set; }

        public double? CpuChangeMilliseconds { get; set; }

        public long LatestPeakWorkingSetBytes { get; set; }

        public long AveragePeakWorkingSetBytes { get; set; }

        public long? PeakMemoryChangeBytes { get; set; }

        public string LatestResourceImpactLevel { get; set; } = "Not Observed";

        public string TrendText { get; set; } = string.Empty;

        public string CpuTrendText { get; set; } = string.Empty;

        public string MemoryTrendText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of a change to one startup item. Changed is kept separate from Success so that a
    /// successful call that left the item as it was can be reported.
    /// </summary>
    public sealed class StartupOperationResult
    {
        public bool Success { get; set; }

        public bool Changed { get; set; }

        public string ItemId { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// changed defaults to true; pass false for a success that altered nothing.
        /// </summary>
        public static StartupOperationResult Ok(string itemId, string message, bool changed = true)
        {
            return new StartupOperationResult
            {
                Success = true,
                Changed = changed,
                ItemId = itemId,
                Message = message
            };
        }

        /// <summary>
        /// Always sets Changed to false along with Success.
        /// </summary>
        public static StartupOperationResult Fail(string itemId, string message)
        {
            return new StartupOperationResult
            {
                Success = false,
                Changed = false,
                ItemId = itemId,
                Message = message
            };
        }
    }
}
