/*
 * Builds a point-in-time system health snapshot by running a fixed sequence of evidence collectors
 * and mapping each result into a category verdict. AnalyzeAsync gathers inventory, saved
 * performance history, pressure, incidents, reliability, battery/device and driver/update evidence
 * in turn, reporting progress and checking cancellation after each step. It stores the raw
 * evidence on a SystemHealthResult and appends ten category results through static Build helpers,
 * which read only their arguments. DetermineOverallState then folds the categories into one state
 * by fixed precedence, and the overall text and summary are derived from that state and the
 * result's counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Each instance creates and owns its own collector services, so an AnalyzeAsync run shares no
/// state with other SystemHealthService instances beyond what those services persist themselves.
/// </summary>
public sealed class SystemHealthService
{
    /// <summary>
    /// Upper bound passed to GetHistory, so at most this many saved samples feed the pressure
    /// evaluation and the monitoring-baseline count.
    /// </summary>
    private const int PerformanceHistoryReadLimit = 200;
    /// <summary>
    /// Sample window size handed to the pressure evaluator together with the newest-first history
    /// list.
    /// </summary>
    private const int PressureWindowSize = 5;

    private readonly SystemInformationService _systemInformationService = new();
    private readonly PerformanceHistoryService _performanceHistoryService = new();
    private readonly PerformancePressureService _performancePressureService = new();
    private readonly PerformanceIncidentService _performanceIncidentService = new();
    private readonly WindowsReliabilityService _windowsReliabilityService = new();
    private readonly BatteryAndDeviceHealthService _batteryAndDeviceHealthService = new();
    private readonly DriverAndUpdateHealthService _driverAndUpdateHealthService = new();
    private readonly DriverAndUpdateSystemHealthProjectionService _driverAndUpdateSystemHealthProjectionService = new();

    /// <summary>
    /// Runs every collector in order and assembles the snapshot. Progress messages and cancellation
    /// checks sit between steps. A cancelled run throws OperationCanceledException instead of
    /// returning a partial result. Categories must all be added before the overall state is
    /// computed.
    /// </summary>
    public async Task<SystemHealthResult> AnalyzeAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("Collecting current system information...");
        var inventory = await _systemInformationService.CollectAsync(progress, cancellationToken);
        // Checked again after each step, because the synchronous steps below take no token and
        // would otherwise run to the end after cancellation was requested.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Reviewing saved performance history...");
        // The history is sorted newest first, so FirstOrDefault further down yields the latest
        // sample time, or null when nothing has been saved.
        var performanceHistory = _performanceHistoryService
            .GetHistory(PerformanceHistoryReadLimit)
            .OrderByDescending(item => item.CapturedAt)
            .ToList();
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Evaluating sustained performance pressure...");
        var pressure = _performancePressureService.Evaluate(performanceHistory, PressureWindowSize);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Reviewing performance incidents...");
        var incidentRecords = _performanceIncidentService.GetIncidents();
        // The cutoff uses local DateTime.Now and only limits the 30-day count; the active and
        // latest incident lookups below search all records regardless of age.
        var incidentCutoff = DateTime.Now.AddDays(-30);
        var recentIncidents = incidentRecords
            .Where(item => item.StartedAt >= incidentCutoff)
            .OrderByDescending(item => item.StartedAt)
            .ToList();
        // If several incidents are active, the one that started most recently is chosen. An active
        // incident older than 30 days still sets the Attention state.
        var activeIncident = incidentRecords
            .Where(item => item.State == PerformanceIncidentState.Active)
            .OrderByDescending(item => item.StartedAt)
            .FirstOrDefault();
        var latestIncident = incidentRecords
            .OrderByDescending(item => item.StartedAt)
            .FirstOrDefault();
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Collecting Windows reliability evidence...");
        // The 30-day lookback matches the incident window above. The reliability detail text also
        // reports 7-day counts.
        var reliability = await _windowsReliabilityService.CollectAsync(
            progress,
            cancellationToken,
            lookbackDays: 30);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Collecting battery and device health evidence...");
        var batteryDeviceHealth = await _batteryAndDeviceHealthService.CollectAsync(
            progress,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Collecting driver and update health evidence...");
        var driverAndUpdateHealth = await _driverAndUpdateHealthService.CollectAsync(
            progress,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Applying validated Driver & Update System Health boundary...");
        // The projection decides the driver/update category's id, title, state and status text, so
        // the raw driver evidence only supplies the collection time for that category.
        var driverAndUpdateSystemHealth = _driverAndUpdateSystemHealthProjectionService
            .BuildPreview(driverAndUpdateHealth);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Building system health snapshot...");
        // Raw evidence is kept alongside the categories so callers can show the underlying data.
        // Both sample times are null-safe: with empty history MostRecentPerformanceSampleAt is
        // null.
        var result = new SystemHealthResult
        {
            EvaluatedAt = DateTimeOffset.Now,
            Inventory = inventory,
            PerformancePressure = pressure,
            WindowsReliability = reliability,
            BatteryAndDeviceHealth = batteryDeviceHealth,
            DriverAndUpdateHealth = driverAndUpdateHealth,
            DriverAndUpdateSystemHealth = driverAndUpdateSystemHealth,
            PerformanceHistorySampleCount = performanceHistory.Count,
            MostRecentPerformanceSampleAt = performanceHistory.FirstOrDefault()?.CapturedAt,
            PerformanceIncidentsLast30Days = recentIncidents.Count,
            HasActivePerformanceIncident = activeIncident != null,
            LatestPerformanceIncident = latestIncident
        };

        // The ten categories are appended in this fixed order, which is the order they appear in
        // Categories. Each helper returns exactly one entry.
        result.Categories.Add(BuildStorageCapacityHealth(inventory));
        result.Categories.Add(BuildPhysicalDriveHealth(inventory));
        result.Categories.Add(BuildCpuPressureHealth(pressure));
        result.Categories.Add(BuildMemoryPressureHealth(pressure));
        result.Categories.Add(BuildMonitoringBaselineHealth(performanceHistory));
        result.Categories.Add(BuildPerformanceIncidentHealth(activeIncident, recentIncidents, latestIncident));
        result.Categories.Add(BuildWindowsReliabilityHealth(reliability));
        result.Categories.Add(BuildBatteryAndDeviceHealth(batteryDeviceHealth));
        result.Categories.Add(BuildDriverAndUpdateHealth(driverAndUpdateHealth, driverAndUpdateSystemHealth));
        result.Categories.Add(BuildUptimeHealth(inventory));

        // Overall state must be computed after every category is added. The status text is derived
        // from that state, and the summary is built from the result's counts.
        result.OverallState = DetermineOverallState(result.Categories);
        result.OverallStatusText = GetStateText(result.OverallState);
        result.OverallSummary = BuildOverallSummary(result);

        progress?.Report("System health snapshot ready.");
        return result;
    }

    /// <summary>
    /// Returns Unknown when the total size is zero or negative rather than computing a percentage
    /// from it. Otherwise only SpaceState Healthy maps to Healthy, and every other space state maps
    /// to Attention.
    /// </summary>
    private static SystemHealthCategoryResult BuildStorageCapacityHealth(SystemInformationResult inventory)
    {
        var drive = inventory.SystemDrive;
        if (drive.TotalBytes <= 0)
        {
            return new SystemHealthCategoryResult
            {
                Id = "storage-capacity",
                Title = "System Drive Capacity",
                State = SystemHealthState.Unknown,
                StatusText = "Unknown",
                Summary = "GalnoNor could not determine the system-drive capacity.",
                Detail = "No capacity state is inferred when Windows does not provide a valid system-drive total.",
                EvidenceSource = "StorageAnalyzerService",
                EvidenceAt = inventory.CollectedAt
            };
        }

        var state = drive.SpaceState == StorageSpaceState.Healthy
            ? SystemHealthState.Healthy
            : SystemHealthState.Attention;
        // Detail wording covers Watch and Low explicitly. Any other space state falls to the
        // adequate-capacity text.
        var detail = drive.SpaceState switch
        {
            StorageSpaceState.Watch => "The system drive is in the existing GalnoNor watch state. Capacity should be monitored, but this snapshot does not claim the drive must be replaced.",
            StorageSpaceState.Low => "The system drive is in the existing GalnoNor low-space state. Freeing space or increasing capacity may be appropriate after reviewing what is consuming storage.",
            _ => "The system drive has adequate free-space capacity under the existing GalnoNor storage rules."
        };

        return new SystemHealthCategoryResult
        {
            Id = "storage-capacity",
            Title = "System Drive Capacity",
            State = state,
            StatusText = state == SystemHealthState.Healthy ? "Healthy" : "Attention",
            Summary = $"{drive.FreeText} free of {drive.TotalText} • {drive.FreePercent:N1}% free",
            Detail = detail,
            EvidenceSource = "StorageAnalyzerService",
            EvidenceAt = inventory.CollectedAt
        };
    }

    /// <summary>
    /// Three outcomes: no drive records gives Unknown, all drives passing IsDriveReportedHealthy
    /// gives Healthy, and one or more failing drives gives Attention with up to three named drives.
    /// </summary>
    private static SystemHealthCategoryResult BuildPhysicalDriveHealth(SystemInformationResult inventory)
    {
        if (inventory.PhysicalDrives.Count == 0)
        {
            return new SystemHealthCategoryResult
            {
                Id = "physical-drive-health",
                Title = "Physical Drive Health",
                State = SystemHealthState.Unknown,
                StatusText = "Unknown",
                Summary = string.IsNullOrWhiteSpace(inventory.DriveHealthNote)
                    ? "No Windows physical-drive health records were available."
                    : inventory.DriveHealthNote,
                Detail = "GalnoNor does not infer physical drive health when Windows does not return usable health records.",
                EvidenceSource = "Windows Get-PhysicalDisk via StorageAnalyzerService",
                EvidenceAt = inventory.CollectedAt
            };
        }

        var issueDrives = inventory.PhysicalDrives
            .Where(drive => !IsDriveReportedHealthy(drive))
            .ToList();
        if (issueDrives.Count == 0)
        {
            return new SystemHealthCategoryResult
            {
                Id = "physical-drive-health",
                Title = "Physical Drive Health",
                State = SystemHealthState.Healthy,
                StatusText = "Healthy",
                Summary = $"{inventory.PhysicalDrives.Count} Windows-reported physical drive{(inventory.PhysicalDrives.Count == 1 ? string.Empty : "s")} healthy.",
                Detail = "Every returned physical-drive record reports HealthStatus Healthy and an OperationalStatus containing OK. " +
                         "This is Windows-reported health, not a manufacturer diagnostic or SMART life-remaining claim.",
                EvidenceSource = "Windows Get-PhysicalDisk via StorageAnalyzerService",
                EvidenceAt = inventory.CollectedAt
            };
        }

        // Only the first three issue drives are named to keep the detail short. With five issue
        // drives, three "name: summary" pairs are joined and "; +2 more" is appended.
        var details = string.Join("; ", issueDrives.Take(3).Select(drive => drive.FriendlyName + ": " + drive.HealthSummary));
        if (issueDrives.Count > 3)
        {
            details += $"; +{issueDrives.Count - 3} more";
        }

        return new SystemHealthCategoryResult
        {
            Id = "physical-drive-health",
            Title = "Physical Drive Health",
            State = SystemHealthState.Attention,
            StatusText = "Attention",
            Summary = $"{issueDrives.Count} of {inventory.PhysicalDrives.Count} Windows-reported physical drive{(inventory.PhysicalDrives.Count == 1 ? string.Empty : "s")} need review.",
            Detail = details + ". GalnoNor should not declare a failing drive from this signal alone; confirm with the drive manufacturer's diagnostics before replacement decisions.",
            EvidenceSource = "Windows Get-PhysicalDisk via StorageAnalyzerService",
            EvidenceAt = inventory.CollectedAt
        };
    }

    /// <summary>
    /// CPU and memory share one mapping through BuildPressureCategory and differ only in id, title
    /// and which resource assessment is passed.
    /// </summary>
    private static SystemHealthCategoryResult BuildCpuPressureHealth(PerformancePressureAssessment pressure)
    {
        return BuildPressureCategory("cpu-pressure", "CPU Pressure", pressure.Cpu);
    }

    private static SystemHealthCategoryResult BuildMemoryPressureHealth(PerformancePressureAssessment pressure)
    {
        return BuildPressureCategory("memory-pressure", "Memory Pressure", pressure.Memory);
    }

    /// <summary>
    /// Maps a pressure level to a category state and status. BriefSpike stays Healthy but gets its
    /// own status text, so isolated spikes never raise the overall state. Any level not listed also
    /// maps to Healthy.
    /// </summary>
    private static SystemHealthCategoryResult BuildPressureCategory(
        string id,
        string title,
        ResourcePressureAssessment resource)
    {
        var state = resource.Level switch
        {
            PerformancePressureLevel.CollectingBaseline => SystemHealthState.CollectingData,
            PerformancePressureLevel.Elevated => SystemHealthState.Attention,
            PerformancePressureLevel.SustainedHigh => SystemHealthState.Attention,
            _ => SystemHealthState.Healthy
        };

        var status = resource.Level switch
        {
            PerformancePressureLevel.CollectingBaseline => "Collecting data",
            PerformancePressureLevel.BriefSpike => "Brief spike only",
            PerformancePressureLevel.Elevated => "Attention",
            PerformancePressureLevel.SustainedHigh => "Attention",
            _ => "Healthy"
        };

        // Average and peak are shown only when samples exist. With zero samples the summary is
        // just the assessment's status text, which avoids printing meaningless zero percentages.
        var summary = resource.SampleCount > 0
            ? $"{resource.StatusText} • avg {resource.AverageValue:N1}% • peak {resource.PeakValue:N1}%"
            : resource.StatusText;

        // No EvidenceAt is set here; the pressure assessment's timestamp is not carried into the
        // category.
        return new SystemHealthCategoryResult
        {
            Id = id,
            Title = title,
            State = state,
            StatusText = status,
            Summary = summary,
            Detail = resource.DetailText,
            EvidenceSource = "PerformancePressureService",
            SampleCount = resource.SampleCount
        };
    }

    /// <summary>
    /// Measures only how many saved samples exist. Zero or fewer than three samples give
    /// CollectingData, and three or more give Healthy with the "Available" status.
    /// </summary>
    private static SystemHealthCategoryResult BuildMonitoringBaselineHealth(
        IReadOnlyList<PerformanceHistoryEntry> performanceHistory)
    {
        if (performanceHistory.Count == 0)
        {
            return new SystemHealthCategoryResult
            {
                Id = "monitoring-baseline",
                Title = "Monitoring Baseline",
                State = SystemHealthState.CollectingData,
                StatusText = "Collecting data",
                Summary = "No saved performance samples are available yet.",
                Detail = "Use Performance or Live Monitor to collect read-only CPU, memory, process-I/O, and system-drive free-space history.",
                EvidenceSource = "PerformanceHistoryService",
                SampleCount = 0
            };
        }

        // Max is taken even though the caller sorted the list, so this helper does not depend on
        // input order.
        var latestSampleAt = performanceHistory.Max(item => item.CapturedAt);
        // The threshold of three matches the minimum the detail text gives for leaving Collecting
        // baseline. Two samples still report CollectingData, one sample more reports Available.
        var state = performanceHistory.Count >= 3
            ? SystemHealthState.Healthy
            : SystemHealthState.CollectingData;

        return new SystemHealthCategoryResult
        {
            Id = "monitoring-baseline",
            Title = "Monitoring Baseline",
            State = state,
            StatusText = state == SystemHealthState.Healthy ? "Available" : "Collecting data",
            Summary = $"{performanceHistory.Count} saved performance sample{(performanceHistory.Count == 1 ? string.Empty : "s")} available.",
            Detail = state == SystemHealthState.Healthy
                ? "Enough saved samples exist for the current multi-sample GalnoNor pressure classifier. More history improves trend context."
                : "At least three samples are required before GalnoNor classifies resource pressure instead of showing Collecting baseline.",
            EvidenceSource = "PerformanceHistoryService",
            SampleCount = performanceHistory.Count,
            EvidenceAt = new DateTimeOffset(latestSampleAt)
        };
    }

    /// <summary>
    /// Checks are ordered: any active incident gives Attention first, then the case with no
    /// incident ever recorded, then the recorded-but-inactive case. The last two both stay Healthy
    /// and differ only in wording.
    /// </summary>
    private static SystemHealthCategoryResult BuildPerformanceIncidentHealth(
        PerformanceIncidentRecord? activeIncident,
        IReadOnlyList<PerformanceIncidentRecord> recentIncidents,
        PerformanceIncidentRecord? latestIncident)
    {
        if (activeIncident != null)
        {
            return new SystemHealthCategoryResult
            {
                Id = "performance-incidents",
                Title = "Performance Incidents",
                State = SystemHealthState.Attention,
                StatusText = "Attention",
                Summary = "Active sustained-pressure incident • " + activeIncident.TriggerResource,
                Detail = string.IsNullOrWhiteSpace(activeIncident.TriggerSummary)
                    ? "GalnoNor has an active incident created from confirmed sustained CPU or memory pressure."
                    : activeIncident.TriggerSummary,
                EvidenceSource = "PerformanceIncidentService",
                SampleCount = recentIncidents.Count,
                EvidenceAt = new DateTimeOffset(activeIncident.LastUpdatedAt)
            };
        }

        if (latestIncident == null)
        {
            return new SystemHealthCategoryResult
            {
                Id = "performance-incidents",
                Title = "Performance Incidents",
                State = SystemHealthState.Healthy,
                StatusText = "No incidents",
                Summary = "No sustained CPU or memory pressure incident has been recorded.",
                Detail = "GalnoNor creates an incident only after sustained pressure is confirmed; isolated spikes do not create incidents.",
                EvidenceSource = "PerformanceIncidentService",
                SampleCount = 0
            };
        }

        // The latest incident may be older than the 30-day cutoff, in which case this reads "0
        // incidents recorded in the last 30 days; none active.".
        return new SystemHealthCategoryResult
        {
            Id = "performance-incidents",
            Title = "Performance Incidents",
            State = SystemHealthState.Healthy,
            StatusText = "No active incident",
            Summary = $"{recentIncidents.Count} incident{(recentIncidents.Count == 1 ? string.Empty : "s")} recorded in the last 30 days; none active.",
            Detail = latestIncident.State == PerformanceIncidentState.Recovered
                ? string.IsNullOrWhiteSpace(latestIncident.RecoverySummary)
                    ? "The latest recorded performance incident recovered."
                    : latestIncident.RecoverySummary
                : "No active incident was found in the current incident store.",
            EvidenceSource = "PerformanceIncidentService",
            SampleCount = recentIncidents.Count,
            EvidenceAt = new DateTimeOffset(latestIncident.RecoveredAt ?? latestIncident.LastUpdatedAt)
        };
    }

    /// <summary>
    /// Passes the reliability service's own status and summary through. Only the state is
    /// translated, and unrecognised states become Unknown.
    /// </summary>
    private static SystemHealthCategoryResult BuildWindowsReliabilityHealth(
        WindowsReliabilityResult reliability)
    {
        var state = reliability.State switch
        {
            WindowsReliabilityState.Healthy => SystemHealthState.Healthy,
            WindowsReliabilityState.Observe => SystemHealthState.Observe,
            WindowsReliabilityState.Attention => SystemHealthState.Attention,
            _ => SystemHealthState.Unknown
        };

        // Each count is pluralised separately. For example, 1 application failure, 0 restarts and
        // 2 update failures read "1 application crash/hang event, 0 grouped unclean restart
        // incidents, 2 Windows Update failures.".
        var detail =
            $"Last 7 days: {reliability.ApplicationFailuresLast7Days} application crash/hang event{(reliability.ApplicationFailuresLast7Days == 1 ? string.Empty : "s")}, " +
            $"{reliability.UnexpectedShutdownIncidentsLast7Days} grouped unclean restart incident{(reliability.UnexpectedShutdownIncidentsLast7Days == 1 ? string.Empty : "s")}, " +
            $"{reliability.WindowsUpdateFailuresLast7Days} Windows Update failure{(reliability.WindowsUpdateFailuresLast7Days == 1 ? string.Empty : "s")}. " +
            $"Bugchecks in the last 30 days: {reliability.BugChecksLast30Days}. " +
            "Observe is informational and does not by itself force overall System Health to Attention.";

        return new SystemHealthCategoryResult
        {
            Id = "windows-reliability",
            Title = "Windows Reliability",
            State = state,
            StatusText = reliability.StatusText,
            Summary = reliability.Summary,
            Detail = detail,
            EvidenceSource = "WindowsReliabilityService / Windows Event Logs",
            SampleCount = reliability.Events.Count,
            EvidenceAt = reliability.CollectedAt
        };
    }

    /// <summary>
    /// NotApplicable maps to Healthy, so a machine without a battery does not turn the overall
    /// state Unknown. States not listed map to Unknown.
    /// </summary>
    private static SystemHealthCategoryResult BuildBatteryAndDeviceHealth(
        BatteryAndDeviceHealthResult batteryDeviceHealth)
    {
        var state = batteryDeviceHealth.OverallState switch
        {
            BatteryDeviceHealthState.Healthy => SystemHealthState.Healthy,
            BatteryDeviceHealthState.NotApplicable => SystemHealthState.Healthy,
            BatteryDeviceHealthState.Observe => SystemHealthState.Observe,
            BatteryDeviceHealthState.Attention => SystemHealthState.Attention,
            _ => SystemHealthState.Unknown
        };

        var detail =
            $"Battery: {batteryDeviceHealth.BatteryStatusText} • " +
            $"Windows devices: {batteryDeviceHealth.DeviceStatusText} • " +
            $"Installed batteries: {batteryDeviceHealth.BatteryCount} • " +
            $"Device Attention: {batteryDeviceHealth.DeviceAttentionCount} • " +
            $"Device Observe: {batteryDeviceHealth.DeviceObserveCount}. " +
            "A desktop with no installed battery is treated as Not applicable, not Unknown or unhealthy. " +
            "Device problem codes identify Windows-reported device states and do not prove physical hardware failure by themselves.";

        return new SystemHealthCategoryResult
        {
            Id = "battery-device-health",
            Title = "Battery & Device Health",
            State = state,
            StatusText = batteryDeviceHealth.OverallStatusText,
            Summary = batteryDeviceHealth.OverallSummary,
            Detail = detail,
            EvidenceSource = "BatteryAndDeviceHealthService / Windows CIM-WMI",
            SampleCount = batteryDeviceHealth.BatteryCount + batteryDeviceHealth.ProblemDevices.Count,
            EvidenceAt = batteryDeviceHealth.CollectedAt
        };
    }

    /// <summary>
    /// Uses the projection's proposed state, not the raw driver evidence, to set the category
    /// state. Id, title and status text also come from the projection.
    /// </summary>
    private static SystemHealthCategoryResult BuildDriverAndUpdateHealth(
        DriverAndUpdateHealthResult driverAndUpdateHealth,
        DriverAndUpdateSystemHealthPreview projection)
    {
        var state = projection.ProposedState switch
        {
            DriverUpdateHealthState.Healthy => SystemHealthState.Healthy,
            DriverUpdateHealthState.Observe => SystemHealthState.Observe,
            DriverUpdateHealthState.Attention => SystemHealthState.Attention,
            _ => SystemHealthState.Unknown
        };

        // Only included signals not in the Healthy state are named, joined with "; ". If every
        // included signal is Healthy the string is empty.
        var reviewedSignals = string.Join("; ", projection.IncludedSignals
            .Where(item => item.State != DriverUpdateHealthState.Healthy)
            .Select(item => item.Title));
        // Observe uses the named-signal summary only when at least one non-Healthy title was
        // found. Observe with an empty list, Healthy and any other mapped state all fall to the
        // final arm.
        var summary = state switch
        {
            SystemHealthState.Observe when !string.IsNullOrWhiteSpace(reviewedSignals) =>
                "Independent Driver & Update review evidence: " + reviewedSignals + ".",
            SystemHealthState.Unknown =>
                "Independent Driver & Update evidence is incomplete, so GalnoNor will not infer this category as healthy.",
            SystemHealthState.Attention =>
                "Independent Driver & Update evidence meets a validated Attention rule.",
            _ => "Independent Driver & Update evidence is readable with no current Observe or Attention condition."
        };

        // Reports the sizes of the projection's three signal lists, each pluralised on its own
        // count. Two included, one informational and zero excluded give "2 independent signals
        // included • 1 informational signal • 0 duplicate evidence streams excluded.".
        var detail =
            $"{projection.IncludedSignals.Count} independent signal{(projection.IncludedSignals.Count == 1 ? string.Empty : "s")} included • " +
            $"{projection.InformationalSignals.Count} informational signal{(projection.InformationalSignals.Count == 1 ? string.Empty : "s")} • " +
            $"{projection.ExcludedDuplicateSignals.Count} duplicate evidence stream{(projection.ExcludedDuplicateSignals.Count == 1 ? string.Empty : "s")} excluded. " +
            "Available updates and unknown signature metadata are informational. Present Plug and Play problem codes remain owned by Battery & Device Health, and Windows Update installation failures remain owned by Windows Reliability so the same Windows condition cannot lower System Health twice. Phase 6F5 defines no independent Driver & Update Attention rule.";

        return new SystemHealthCategoryResult
        {
            Id = projection.ProposedCategoryId,
            Title = projection.ProposedCategoryTitle,
            State = state,
            StatusText = projection.ProposedStatusText,
            Summary = summary,
            Detail = detail,
            EvidenceSource = "DriverAndUpdateHealthService / DriverAndUpdateSystemHealthProjectionService",
            SampleCount = projection.IncludedSignals.Count,
            EvidenceAt = driverAndUpdateHealth.CollectedAt
        };
    }

    /// <summary>
    /// A zero or negative uptime is treated as unreadable and gives Unknown. Any positive uptime is
    /// Healthy, because uptime never counts against health here.
    /// </summary>
    private static SystemHealthCategoryResult BuildUptimeHealth(SystemInformationResult inventory)
    {
        if (inventory.Uptime <= TimeSpan.Zero)
        {
            return new SystemHealthCategoryResult
            {
                Id = "uptime",
                Title = "Windows Uptime",
                State = SystemHealthState.Unknown,
                StatusText = "Unknown",
                Summary = "GalnoNor could not determine Windows uptime.",
                Detail = "Uptime is informational in Phase 6A1. GalnoNor does not treat long uptime by itself as a health failure.",
                EvidenceSource = "SystemInformationService",
                EvidenceAt = inventory.CollectedAt
            };
        }

        return new SystemHealthCategoryResult
        {
            Id = "uptime",
            Title = "Windows Uptime",
            State = SystemHealthState.Healthy,
            StatusText = "Available",
            Summary = inventory.UptimeText,
            Detail = $"Approximate boot time: {inventory.ApproximateBootTime.ToLocalTime():g}. Uptime is informational and does not lower overall health by itself.",
            EvidenceSource = "SystemInformationService",
            EvidenceAt = inventory.CollectedAt
        };
    }

    /// <summary>
    /// Both conditions must hold. HealthStatus must equal "Healthy" ignoring case, while
    /// OperationalStatus only needs to contain "OK" anywhere, ignoring case, so multi-value status
    /// text still passes.
    /// </summary>
    private static bool IsDriveReportedHealthy(PhysicalDriveHealthResult drive)
    {
        return drive.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase)
               && drive.OperationalStatus.Contains("OK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the first state present in the order Attention, CollectingData, Unknown, Observe,
    /// Healthy. For example, {Healthy, Observe, Unknown} yields Unknown, and {Observe,
    /// CollectingData} yields CollectingData.
    /// </summary>
    private static SystemHealthState DetermineOverallState(IReadOnlyList<SystemHealthCategoryResult> categories)
    {
        if (categories.Any(item => item.State == SystemHealthState.Attention))
        {
            return SystemHealthState.Attention;
        }

        if (categories.Any(item => item.State == SystemHealthState.CollectingData))
        {
            return SystemHealthState.CollectingData;
        }

        if (categories.Any(item => item.State == SystemHealthState.Unknown))
        {
            return SystemHealthState.Unknown;
        }

        if (categories.Any(item => item.State == SystemHealthState.Observe))
        {
            return SystemHealthState.Observe;
        }

        if (categories.Any(item => item.State == SystemHealthState.Healthy))
        {
            return SystemHealthState.Healthy;
        }

        // Reached only when the list is empty or holds states outside the five checked, so an
        // empty category list reports Unknown rather than Healthy.
        return SystemHealthState.Unknown;
    }

    /// <summary>
    /// Any state value not listed, including Unknown itself, gets the "Unknown" text.
    /// </summary>
    private static string GetStateText(SystemHealthState state)
    {
        return state switch
        {
            SystemHealthState.Healthy => "Healthy",
            SystemHealthState.Observe => "Observe",
            SystemHealthState.CollectingData => "Collecting data",
            SystemHealthState.Attention => "Attention",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Checks the result's counts in the same precedence as DetermineOverallState, so the summary
    /// sentence describes the same dominant condition as the overall state.
    /// </summary>
    private static string BuildOverallSummary(SystemHealthResult result)
    {
        if (result.AttentionCount > 0)
        {
            // Pluralises the noun and verb together. 1 reads "1 health area need review.", 3 reads
            // "3 health areas need review.".
            return $"{result.AttentionCount} health area{(result.AttentionCount == 1 ? string.Empty : "s")} need review. " +
                   "GalnoNor reports measured or Windows-reported evidence only and does not treat this snapshot as proof that hardware must be replaced.";
        }

        if (result.CollectingDataCount > 0)
        {
            return $"No current attention condition was found, but {result.CollectingDataCount} area{(result.CollectingDataCount == 1 ? " is" : "s are")} still collecting enough data for a complete baseline.";
        }

        if (result.UnknownCount > 0)
        {
            return $"No current attention condition was found. {result.UnknownCount} area{(result.UnknownCount == 1 ? " has" : "s have")} unknown evidence and should not be inferred as healthy or unhealthy.";
        }

        if (result.ObserveCount > 0)
        {
            return $"No current attention condition was found. {result.ObserveCount} area{(result.ObserveCount == 1 ? " has" : "s have")} recent evidence to observe, but the validated thresholds for Attention are not met.";
        }

        // Reached only when all four counts are zero. It reports the snapshot as a point-in-time
        // summary rather than a guarantee.
        return "No current attention condition was found in the read-only System Health snapshot. This is a point-in-time summary, not a guarantee that the PC has no hardware or Windows reliability problem.";
    }
}
