/*
 * Runs a Smart Scan by asking the shared assessment coordinator for eight components, then turns
 * the returned session into a SmartScanResult. The steps must run in order: copy the raw
 * measurements into the result, derive findings, group them into per-category summaries, then take
 * recommendations from the finding summaries. Some finding builders read the session directly, and
 * others read the result already filled in, so the copy step has to come first. Finally the result
 * is saved as a snapshot; a save failure other than cancellation is logged and the scan still
 * returns its result.
 */
using GalnoNor.Optimizer.Models;
using System.Runtime.InteropServices;

namespace GalnoNor.Optimizer.Services;

public sealed class SmartScanService
{
    /// <summary>
    /// Components requested from the coordinator on every run. Each call gets its own copy of this
    /// array through ToList. Any session section that comes back null is treated downstream as
    /// missing evidence, not as a healthy category.
    /// </summary>
    private static readonly GalnoNorAssessmentComponentKind[] SmartScanAssessmentComponents =
    [
        GalnoNorAssessmentComponentKind.SystemHealth,
        GalnoNorAssessmentComponentKind.Storage,
        GalnoNorAssessmentComponentKind.Performance,
        GalnoNorAssessmentComponentKind.WindowsReliability,
        GalnoNorAssessmentComponentKind.BatteryAndDevices,
        GalnoNorAssessmentComponentKind.DriverAndUpdateHealth,
        GalnoNorAssessmentComponentKind.Startup,
        GalnoNorAssessmentComponentKind.Cleanup
    ];

    /// <summary>
    /// The Lazy wrapper waits until the first RunAsync to read the coordinator's shared Instance.
    /// This service never creates or disposes that coordinator.
    /// </summary>
    private readonly Lazy<GalnoNorAssessmentCoordinator> _assessmentCoordinator =
        new(() => GalnoNorAssessmentCoordinator.Instance);

    /// <summary>
    /// Used only to read the running total of bytes reclaimed by earlier cleanups; the assessment
    /// itself does not supply that figure.
    /// </summary>
    private readonly CleanupService _cleanupService = new();
    private readonly SmartScanSnapshotService _snapshotService = new();

    /// <summary>
    /// Checks cancellation between stages and reports a progress line before each one; progress may
    /// be null. The returned result is complete even if the snapshot save failed for a reason other
    /// than cancellation.
    /// </summary>
    public async Task<SmartScanResult> RunAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // UTC is used so that a local clock change during the scan cannot skew the measured
        // Duration.
        DateTime started = DateTime.UtcNow;

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Building shared GalnoNor assessment...");

        // ForceRefresh is false, so whether earlier component results are reused is left to the
        // coordinator.
        GalnoNorAssessmentRequest assessmentRequest = new()
        {
            Reason = "Smart Scan 2.0",
            ForceRefresh = false,
            RequestedAt = DateTimeOffset.Now,
            RequestedComponents = SmartScanAssessmentComponents.ToList()
        };

        // The same progress sink and token are passed through so the coordinator can report its
        // own steps and stop early.
        GalnoNorAssessmentSession assessment = await _assessmentCoordinator.Value.AssessAsync(
            assessmentRequest,
            progress,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Preparing Smart Scan results...");
        // Must run before BuildFindings, because the storage, startup, cleanup and performance
        // findings read the fields this step fills in.
        SmartScanResult result = BuildResultFromAssessment(assessment);
        result.CleanupTotalReclaimedBytes = _cleanupService.GetTotalReclaimedBytes();

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Building Smart Scan findings...");
        // Returns findings already sorted, so the recommendations below follow the same order.
        result.Findings = BuildFindings(result, assessment);
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Summarizing Smart Scan categories...");
        // Needs the finished findings list. It also needs the session to decide, per category,
        // whether evidence was collected at all.
        result.CategorySummaries = BuildCategorySummaries(result.Findings, assessment);
        // One recommendation per finding that has a non-blank summary, in the sorted order of
        // findings: highest severity first.
        result.Recommendations = result.Findings
            .Select(item => item.Summary)
            .Where(summary => !string.IsNullOrWhiteSpace(summary))
            .ToList();

        // Makes sure the recommendations list is never empty, even when there are no findings or
        // all their summaries are blank.
        if (result.Recommendations.Count == 0)
        {
            result.Recommendations.Add("No obvious high-priority issue was detected by this read-only Smart Scan.");
        }

        // Duration is taken before the snapshot write, so save time is not counted in it.
        result.Duration = DateTime.UtcNow - started;

        try
        {
            // Cancellation during the save is rethrown, so the caller sees a cancelled run even
            // though the result was already built.
            await _snapshotService.SaveAsync(result, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other save error is only logged under this key. The scan result is still
            // returned without the snapshot.
            GalnoNorDiagnosticLogService.LogException("SmartScanSnapshot.Save", ex);
        }

        return result;
    }

    /// <summary>
    /// Each section of the session may be null. ScannedAt falls back to the current local time, and
    /// the computer name and OS fall back to runtime values when the performance snapshot lacks
    /// them. Storage is applied after performance, so when both are present the storage analysis
    /// overwrites the system-drive totals copied from the performance snapshot.
    /// </summary>
    private static SmartScanResult BuildResultFromAssessment(GalnoNorAssessmentSession assessment)
    {
        PerformanceSnapshot? performance = assessment.Performance;
        StorageAnalysisResult? storage = assessment.Storage;
        GalnoNorStartupAssessmentResult? startup = assessment.Startup;
        CleanupScanResult? cleanupScan = assessment.Cleanup;

        SmartScanResult result = new()
        {
            ScannedAt = assessment.AssessedAt?.LocalDateTime ?? DateTime.Now,
            ComputerName = !string.IsNullOrWhiteSpace(performance?.ComputerName)
                ? performance.ComputerName
                : Environment.MachineName,
            OperatingSystem = !string.IsNullOrWhiteSpace(performance?.OperatingSystem)
                ? performance.OperatingSystem
                : RuntimeInformation.OSDescription
        };

        PopulatePerformanceResult(result, performance);
        PopulateStorageResult(result, storage);
        PopulateStartupResult(result, startup);
        PopulateCleanupResult(result, cleanupScan);

        return result;
    }

    private static void PopulatePerformanceResult(
        SmartScanResult result,
        PerformanceSnapshot? performance)
    {
        // With no performance snapshot, the memory, drive and process fields keep their defaults.
        // A zero TotalMemoryBytes then suppresses the memory finding.
        if (performance is null)
        {
            return;
        }

        result.TotalMemoryBytes = performance.TotalMemoryBytes;
        result.AvailableMemoryBytes = performance.AvailableMemoryBytes;
        result.SystemDriveTotalBytes = performance.SystemDriveTotalBytes;
        result.SystemDriveFreeBytes = performance.SystemDriveFreeBytes;

        // Keeps the first five processes in the order the snapshot lists them, and copies only the
        // name, id and working set into new objects.
        result.TopMemoryProcesses = performance.TopMemoryProcesses
            .Take(5)
            .Select(process => new ProcessSnapshot
            {
                Name = process.Name,
                ProcessId = process.ProcessId,
                WorkingSetBytes = process.WorkingSetBytes
            })
            .ToList();
    }

    private static void PopulateStorageResult(
        SmartScanResult result,
        StorageAnalysisResult? storage)
    {
        // With no storage analysis, the drive totals copied from the performance snapshot, if any,
        // remain in place.
        if (storage is null)
        {
            return;
        }

        result.SystemDriveTotalBytes = storage.SystemDrive.TotalBytes;
        result.SystemDriveFreeBytes = storage.SystemDrive.FreeBytes;
        result.SystemDriveSpaceState = storage.SystemDrive.SpaceState;
        // ToList gives the result its own list, although the drive objects inside it are shared
        // with the session.
        result.PhysicalDrives = storage.PhysicalDrives.ToList();
        result.DriveHealthNote = storage.DriveHealthNote;
    }

    private static void PopulateStartupResult(
        SmartScanResult result,
        GalnoNorStartupAssessmentResult? startup)
    {
        // With no startup assessment, StartupItems and StartupItemCount keep their defaults, so no
        // startup findings are produced.
        if (startup is null)
        {
            return;
        }

        result.StartupItems = startup.Items.ToList();
        // The count is the assessment's enabled count, not Items.Count, so it can be smaller than
        // the number of items listed.
        result.StartupItemCount = startup.EnabledCount;
    }

    private static void PopulateCleanupResult(
        SmartScanResult result,
        CleanupScanResult? cleanupScan)
    {
        if (cleanupScan is null)
        {
            return;
        }

        // The eligible totals cover every category. The recommended totals below cover only the
        // recommended subset.
        result.CleanupEligibleBytes = cleanupScan.TotalEligibleBytes;
        result.CleanupEligibleItemCount = cleanupScan.TotalEligibleFiles;

        // Only categories that are both recommended and have eligible items count toward the
        // recommended totals.
        List<CleanupCategoryResult> recommendedCategories = cleanupScan.Categories
            .Where(category => category.IsRecommended && category.HasEligibleItems)
            .ToList();

        // Negative sizes or counts are clamped to zero so they cannot reduce the sum. For example,
        // categories of 300 MB and -1 bytes give 300 MB.
        result.CleanupRecommendedBytes = recommendedCategories.Sum(category => Math.Max(0L, category.BytesFound));
        result.CleanupRecommendedItemCount = recommendedCategories.Sum(category => Math.Max(0, category.FileCount));

        // Takes the first category flagged as the recycle bin. If there is none, the recycle bin
        // fields keep their defaults and the recycle bin finding cannot fire.
        CleanupCategoryResult? recycleBinCategory = cleanupScan.Categories
            .FirstOrDefault(category => category.IsRecycleBin);

        if (recycleBinCategory is not null)
        {
            result.RecycleBinBytes = Math.Max(0L, recycleBinCategory.BytesFound);
            result.RecycleBinItemCount = Math.Max(0, recycleBinCategory.FileCount);
        }

        // TemporaryFilesBytes is set to the recommended cleanup total, not to a separate
        // temporary-file measurement.
        result.TemporaryFilesBytes = result.CleanupRecommendedBytes;
    }

    /// <summary>
    /// The first four builders read raw session sections; the last three read the result filled in
    /// earlier. Because AddFinding drops a repeated id, the finding added first wins, so the order
    /// of these calls matters. The final sort uses the numeric values of the severity enum
    /// (descending) and the category enum (ascending), then the title ignoring case.
    /// </summary>
    private static List<SmartScanFinding> BuildFindings(
        SmartScanResult result,
        GalnoNorAssessmentSession assessment)
    {
        List<SmartScanFinding> findings = [];

        AddSystemHealthFindings(findings, assessment.SystemHealth);
        AddReliabilityFindings(findings, assessment.WindowsReliability);
        AddBatteryAndDeviceFindings(findings, assessment.BatteryAndDevices);
        AddDriverAndUpdateFindings(findings, assessment.DriverAndUpdateHealth);
        AddStorageFindings(findings, result);
        AddStartupFindings(findings, result);
        AddPerformanceFindings(findings, result);

        return findings
            .OrderByDescending(item => item.Severity)
            .ThenBy(item => item.Category)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<SmartScanCategorySummary> BuildCategorySummaries(
        List<SmartScanFinding> findings,
        GalnoNorAssessmentSession assessment)
    {
        // Fixed display order. Every category here gets a summary, including those with no
        // findings or no evidence.
        SmartScanFindingCategory[] orderedCategories =
        [
            SmartScanFindingCategory.SystemHealth,
            SmartScanFindingCategory.Storage,
            SmartScanFindingCategory.Performance,
            SmartScanFindingCategory.WindowsReliability,
            SmartScanFindingCategory.BatteryAndDevices,
            SmartScanFindingCategory.DriverAndUpdateHealth,
            SmartScanFindingCategory.Startup,
            SmartScanFindingCategory.Cleanup
        ];

        List<SmartScanCategorySummary> summaries = [];

        foreach (SmartScanFindingCategory category in orderedCategories)
        {
            // Evidence means only that the matching session section is not null; its content is
            // not checked.
            bool evidenceAvailable = IsCategoryEvidenceAvailable(category, assessment);

            // Sorted the same way as the overall list minus the category key, so the first entry
            // is the most severe finding, ties broken by title.
            List<SmartScanFinding> categoryFindings = findings
                .Where(item => item.Category == category)
                .OrderByDescending(item => item.Severity)
                .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();

            int attentionCount = categoryFindings.Count(item => item.Severity == SmartScanFindingSeverity.Attention);
            int observeCount = categoryFindings.Count(item => item.Severity == SmartScanFindingSeverity.Observe);
            int informationCount = categoryFindings.Count(item => item.Severity == SmartScanFindingSeverity.Information);
            SmartScanFinding? topFinding = categoryFindings.FirstOrDefault();
            // Turns evidence and severity counts into a single state; the order of checks is
            // explained in GetCategoryState.
            SmartScanCategoryState state = GetCategoryState(evidenceAvailable, attentionCount, observeCount, informationCount);
            string displayName = GetCategoryDisplayName(category);

            summaries.Add(new SmartScanCategorySummary
            {
                Category = category,
                DisplayName = displayName,
                State = state,
                EvidenceAvailable = evidenceAvailable,
                FindingCount = categoryFindings.Count,
                AttentionCount = attentionCount,
                ObserveCount = observeCount,
                InformationCount = informationCount,
                TopFinding = topFinding,
                Summary = BuildCategorySummaryText(displayName, state, topFinding)
            });
        }

        return summaries;
    }

    /// <summary>
    /// A missing session section makes the category NotAvailable regardless of findings. A category
    /// value not listed here also counts as unavailable.
    /// </summary>
    private static bool IsCategoryEvidenceAvailable(
        SmartScanFindingCategory category,
        GalnoNorAssessmentSession assessment)
    {
        return category switch
        {
            SmartScanFindingCategory.SystemHealth => assessment.SystemHealth is not null,
            SmartScanFindingCategory.Storage => assessment.Storage is not null,
            SmartScanFindingCategory.Performance => assessment.Performance is not null,
            SmartScanFindingCategory.WindowsReliability => assessment.WindowsReliability is not null,
            SmartScanFindingCategory.BatteryAndDevices => assessment.BatteryAndDevices is not null,
            SmartScanFindingCategory.DriverAndUpdateHealth => assessment.DriverAndUpdateHealth is not null,
            SmartScanFindingCategory.Startup => assessment.Startup is not null,
            SmartScanFindingCategory.Cleanup => assessment.Cleanup is not null,
            _ => false
        };
    }

    /// <summary>
    /// Checks run in priority order: missing evidence beats any finding, then Attention, Observe
    /// and Information. Healthy needs evidence and no findings at all. For example, evidence with 0
    /// attention, 2 observe and 1 information findings gives Observe.
    /// </summary>
    private static SmartScanCategoryState GetCategoryState(
        bool evidenceAvailable,
        int attentionCount,
        int observeCount,
        int informationCount)
    {
        if (!evidenceAvailable)
        {
            return SmartScanCategoryState.NotAvailable;
        }

        if (attentionCount > 0)
        {
            return SmartScanCategoryState.Attention;
        }

        if (observeCount > 0)
        {
            return SmartScanCategoryState.Observe;
        }

        if (informationCount > 0)
        {
            return SmartScanCategoryState.Information;
        }

        return SmartScanCategoryState.Healthy;
    }

    private static string BuildCategorySummaryText(
        string displayName,
        SmartScanCategoryState state,
        SmartScanFinding? topFinding)
    {
        // A top finding with a non-blank summary always supplies the text, whatever the state.
        if (topFinding is not null && !string.IsNullOrWhiteSpace(topFinding.Summary))
        {
            return topFinding.Summary;
        }

        // Used when there is no top finding or its summary is blank. For a Startup category with
        // evidence and no findings, this gives "No attention or observe findings were detected for
        // startup." An Attention, Observe or Information state with a blank summary gets the
        // generic review line.
        return state switch
        {
            SmartScanCategoryState.NotAvailable => $"{displayName} evidence is not available in this assessment.",
            SmartScanCategoryState.Healthy => $"No attention or observe findings were detected for {displayName.ToLowerInvariant()}.",
            _ => $"Review the available {displayName.ToLowerInvariant()} assessment evidence."
        };
    }

    private static string GetCategoryDisplayName(SmartScanFindingCategory category)
    {
        // Unknown categories fall back to the enum member name.
        return category switch
        {
            SmartScanFindingCategory.SystemHealth => "System Health",
            SmartScanFindingCategory.Storage => "Storage",
            SmartScanFindingCategory.Performance => "Performance",
            SmartScanFindingCategory.WindowsReliability => "Windows Reliability",
            SmartScanFindingCategory.BatteryAndDevices => "Battery & Devices",
            SmartScanFindingCategory.DriverAndUpdateHealth => "Driver & Update Health",
            SmartScanFindingCategory.Startup => "Startup",
            SmartScanFindingCategory.Cleanup => "Cleanup",
            _ => category.ToString()
        };
    }

    /// <summary>
    /// Adds one Attention finding per category marked Attention. It adds a single overall Observe
    /// finding only when no category is in Attention and the overall state is Observe.
    /// </summary>
    private static void AddSystemHealthFindings(
        List<SmartScanFinding> findings,
        SystemHealthResult? health)
    {
        if (health is null)
        {
            return;
        }

        foreach (SystemHealthCategoryResult category in health.Categories
                     .Where(item => item.State == SystemHealthState.Attention))
        {
            // The id comes from the category Id, or from the Title when the Id is blank. A null Id
            // with the title "Disk Space" gives "system-health-disk-space". Two categories that
            // normalize to the same id produce only one finding.
            AddFinding(
                findings,
                $"system-health-{NormalizeId(category.Id, category.Title)}",
                SmartScanFindingCategory.SystemHealth,
                SmartScanFindingSeverity.Attention,
                $"{category.Title} needs attention",
                $"{category.Title} needs attention. {BuildSummaryText(category.Summary, "Open System Health to review the collected evidence.")}",
                category.Detail,
                reviewTarget: "System Health",
                evidenceSource: category.EvidenceSource,
                evidenceAt: category.EvidenceAt);
        }

        // Blocked whenever any category is in Attention, so the overall observation never appears
        // next to per-category attention findings.
        if (!health.Categories.Any(item => item.State == SystemHealthState.Attention) &&
            health.OverallState == SystemHealthState.Observe)
        {
            AddFinding(
                findings,
                "system-health-observe",
                SmartScanFindingCategory.SystemHealth,
                SmartScanFindingSeverity.Observe,
                "System Health needs observation",
                $"System Health found one or more conditions worth observing. {BuildSummaryText(health.OverallSummary, "Open System Health for the detailed category evidence.")}",
                health.OverallSummary,
                reviewTarget: "System Health",
                evidenceSource: "System Health",
                evidenceAt: health.EvaluatedAt);
        }
    }

    /// <summary>
    /// Each reliability counter is checked on its own, so one section can yield up to four findings
    /// with distinct ids.
    /// </summary>
    private static void AddReliabilityFindings(
        List<SmartScanFinding> findings,
        WindowsReliabilityResult? reliability)
    {
        if (reliability is null)
        {
            return;
        }

        // Any bugcheck in the last 30 days counts as Attention; the other counters use a 7-day
        // window.
        if (reliability.BugChecksLast30Days > 0)
        {
            AddFinding(
                findings,
                "reliability-bugchecks",
                SmartScanFindingCategory.WindowsReliability,
                SmartScanFindingSeverity.Attention,
                "Windows bugchecks detected",
                $"Windows Reliability found {reliability.BugChecksLast30Days} bugcheck" +
                $"{PluralSuffix(reliability.BugChecksLast30Days)} in the last 30 days. " +
                "Review Reliability history before changing drivers or system settings.",
                reliability.Summary,
                reviewTarget: "Windows Reliability",
                evidenceSource: "Windows Event Logs",
                evidenceAt: reliability.CollectedAt);
        }

        if (reliability.UnexpectedShutdownIncidentsLast7Days > 0)
        {
            AddFinding(
                findings,
                "reliability-unexpected-shutdown",
                SmartScanFindingCategory.WindowsReliability,
                SmartScanFindingSeverity.Attention,
                "Unexpected shutdowns detected",
                $"Windows recorded {reliability.UnexpectedShutdownIncidentsLast7Days} " +
                $"unexpected shutdown incident{PluralSuffix(reliability.UnexpectedShutdownIncidentsLast7Days)} " +
                "in the last 7 days. Open Windows Reliability to review the event timing and evidence.",
                reliability.Summary,
                reviewTarget: "Windows Reliability",
                evidenceSource: "Windows Event Logs",
                evidenceAt: reliability.CollectedAt);
        }

        if (reliability.WindowsUpdateFailuresLast7Days > 0)
        {
            // Three or more update failures give Attention; one or two give Observe. The finding
            // is filed under Windows Reliability, while AddDriverAndUpdateFindings can add a
            // separate "updates-failures" finding for its own count.
            SmartScanFindingSeverity severity = reliability.WindowsUpdateFailuresLast7Days >= 3
                ? SmartScanFindingSeverity.Attention
                : SmartScanFindingSeverity.Observe;

            AddFinding(
                findings,
                "reliability-update-failures",
                SmartScanFindingCategory.WindowsReliability,
                severity,
                "Windows Update failures detected",
                $"Windows Reliability found {reliability.WindowsUpdateFailuresLast7Days} " +
                $"Windows Update failure{PluralSuffix(reliability.WindowsUpdateFailuresLast7Days)} " +
                "in the last 7 days. Review Driver & Update Health.",
                reliability.Summary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Reliability",
                evidenceAt: reliability.CollectedAt);
        }

        // Needs at least two failures and a non-blank application name. A single failure, or a
        // count without a name, adds nothing.
        if (reliability.RecurringApplicationFailureCountLast7Days >= 2 &&
            !string.IsNullOrWhiteSpace(reliability.RecurringApplicationName))
        {
            AddFinding(
                findings,
                "reliability-recurring-application",
                SmartScanFindingCategory.WindowsReliability,
                SmartScanFindingSeverity.Observe,
                "Recurring application failures detected",
                $"{reliability.RecurringApplicationName} recorded " +
                $"{reliability.RecurringApplicationFailureCountLast7Days} " +
                $"application failure{PluralSuffix(reliability.RecurringApplicationFailureCountLast7Days)} " +
                "in the last 7 days. Review the Reliability evidence before repairing or reinstalling the application.",
                reliability.Summary,
                reviewTarget: "Windows Reliability",
                evidenceSource: "Windows Event Logs",
                evidenceAt: reliability.CollectedAt);
        }
    }

    private static void AddBatteryAndDeviceFindings(
        List<SmartScanFinding> findings,
        BatteryAndDeviceHealthResult? deviceHealth)
    {
        if (deviceHealth is null)
        {
            return;
        }

        // Device Attention and Observe are mutually exclusive: the observe count is ignored
        // whenever any attention condition exists. Battery checks below are independent of this.
        if (deviceHealth.DeviceAttentionCount > 0)
        {
            AddFinding(
                findings,
                "devices-attention",
                SmartScanFindingCategory.BatteryAndDevices,
                SmartScanFindingSeverity.Attention,
                "Device conditions need attention",
                $"Windows reports {deviceHealth.DeviceAttentionCount} " +
                $"device condition{PluralSuffix(deviceHealth.DeviceAttentionCount)} that need attention. " +
                "Open Battery & Device Health to review the Windows device codes before changing drivers.",
                deviceHealth.DeviceSummary,
                reviewTarget: "Battery & Device Health",
                evidenceSource: "Windows Plug and Play",
                evidenceAt: deviceHealth.CollectedAt);
        }
        else if (deviceHealth.DeviceObserveCount > 0)
        {
            AddFinding(
                findings,
                "devices-observe",
                SmartScanFindingCategory.BatteryAndDevices,
                SmartScanFindingSeverity.Observe,
                "Device conditions worth observing",
                $"Windows reports {deviceHealth.DeviceObserveCount} " +
                $"device condition{PluralSuffix(deviceHealth.DeviceObserveCount)} worth observing. " +
                "Review Battery & Device Health for details.",
                deviceHealth.DeviceSummary,
                reviewTarget: "Battery & Device Health",
                evidenceSource: "Windows Plug and Play",
                evidenceAt: deviceHealth.CollectedAt);
        }

        // Battery findings apply only when a battery is present and reported as applicable.
        if (deviceHealth.BatteryIsApplicable &&
            deviceHealth.BatteryState == BatteryDeviceHealthState.Attention)
        {
            AddFinding(
                findings,
                "battery-attention",
                SmartScanFindingCategory.BatteryAndDevices,
                SmartScanFindingSeverity.Attention,
                "Battery health needs attention",
                $"Battery health needs attention. {BuildSummaryText(deviceHealth.BatterySummary, "Open Battery & Device Health to review capacity and wear.")}",
                deviceHealth.BatterySummary,
                reviewTarget: "Battery & Device Health",
                evidenceSource: "Windows Battery Health",
                evidenceAt: deviceHealth.CollectedAt);
            // The early return skips the observe check below. Any check added after this point
            // would also be skipped whenever the battery needs attention.
            return;
        }

        if (deviceHealth.BatteryIsApplicable &&
            deviceHealth.BatteryState == BatteryDeviceHealthState.Observe)
        {
            AddFinding(
                findings,
                "battery-observe",
                SmartScanFindingCategory.BatteryAndDevices,
                SmartScanFindingSeverity.Observe,
                "Battery health worth observing",
                $"Battery health is worth observing. {BuildSummaryText(deviceHealth.BatterySummary, "Open Battery & Device Health for the collected evidence.")}",
                deviceHealth.BatterySummary,
                reviewTarget: "Battery & Device Health",
                evidenceSource: "Windows Battery Health",
                evidenceAt: deviceHealth.CollectedAt);
        }
    }

    private static void AddDriverAndUpdateFindings(
        List<SmartScanFinding> findings,
        DriverAndUpdateHealthResult? driverHealth)
    {
        if (driverHealth is null)
        {
            return;
        }

        // As with devices, the driver observe count is used only when there are no driver
        // attention conditions.
        if (driverHealth.DriverAttentionCount > 0)
        {
            AddFinding(
                findings,
                "drivers-attention",
                SmartScanFindingCategory.DriverAndUpdateHealth,
                SmartScanFindingSeverity.Attention,
                "Driver-related device conditions need attention",
                $"Driver & Update Health found {driverHealth.DriverAttentionCount} driver-related " +
                $"device condition{PluralSuffix(driverHealth.DriverAttentionCount)} that need review. " +
                "Open Driver & Update Health before installing or replacing any driver.",
                driverHealth.DriverSummary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Driver & Device Health",
                evidenceAt: driverHealth.CollectedAt);
        }
        else if (driverHealth.DriverObserveCount > 0)
        {
            AddFinding(
                findings,
                "drivers-observe",
                SmartScanFindingCategory.DriverAndUpdateHealth,
                SmartScanFindingSeverity.Observe,
                "Driver-related conditions worth observing",
                $"Driver & Update Health found {driverHealth.DriverObserveCount} driver-related " +
                $"condition{PluralSuffix(driverHealth.DriverObserveCount)} worth observing.",
                driverHealth.DriverSummary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Driver & Device Health",
                evidenceAt: driverHealth.CollectedAt);
        }

        if (driverHealth.UpdateFailuresLast7Days > 0)
        {
            // Same threshold as the reliability update check: three or more failures give
            // Attention; one or two give Observe.
            AddFinding(
                findings,
                "updates-failures",
                SmartScanFindingCategory.DriverAndUpdateHealth,
                driverHealth.UpdateFailuresLast7Days >= 3
                    ? SmartScanFindingSeverity.Attention
                    : SmartScanFindingSeverity.Observe,
                "Windows Update failures need review",
                $"{driverHealth.UpdateFailuresLast7Days} Windows Update " +
                $"failure{PluralSuffix(driverHealth.UpdateFailuresLast7Days)} were recorded in the last 7 days. " +
                "Review Driver & Update Health before attempting repairs.",
                driverHealth.UpdateSummary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Update",
                evidenceAt: driverHealth.CollectedAt);
        }

        // Information only. The driver update count is printed even when it is zero, for example
        // "2 pending Windows updates were detected, including 0 driver updates."
        if (driverHealth.PendingUpdateCount > 0)
        {
            AddFinding(
                findings,
                "updates-pending",
                SmartScanFindingCategory.DriverAndUpdateHealth,
                SmartScanFindingSeverity.Information,
                "Pending Windows updates detected",
                $"{driverHealth.PendingUpdateCount} pending Windows update{PluralSuffix(driverHealth.PendingUpdateCount)} " +
                $"were detected, including {driverHealth.PendingDriverUpdateCount} driver update{PluralSuffix(driverHealth.PendingDriverUpdateCount)}. " +
                "Review the pending updates before installation.",
                driverHealth.UpdateSummary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Update",
                evidenceAt: driverHealth.CollectedAt);
        }

        // Reported as Observe whatever the other driver and update counts are.
        if (driverHealth.RestartPending)
        {
            AddFinding(
                findings,
                "windows-restart-pending",
                SmartScanFindingCategory.DriverAndUpdateHealth,
                SmartScanFindingSeverity.Observe,
                "Windows restart pending",
                "Windows reports a restart-pending condition. Finish or review pending Windows maintenance before diagnosing problems that may clear after restart.",
                driverHealth.OverallSummary,
                reviewTarget: "Driver & Update Health",
                evidenceSource: "Windows Restart Indicators",
                evidenceAt: driverHealth.CollectedAt);
        }
    }

    private static void AddStorageFindings(
        List<SmartScanFinding> findings,
        SmartScanResult result)
    {
        // A zero drive total means no drive data reached the result, so no space finding is made.
        // Low takes priority over Watch, so at most one space finding is added.
        if (result.SystemDriveTotalBytes > 0 && result.SystemDriveSpaceState == StorageSpaceState.Low)
        {
            // The low-space message mentions cleanup space only when the recommended cleanup total
            // is positive.
            string cleanupContext = result.CleanupRecommendedBytes > 0
                ? $" GalnoNor currently found {FormatBytes(result.CleanupRecommendedBytes)} in recommended safe cleanup categories."
                : " GalnoNor did not find meaningful space in the recommended safe cleanup categories.";

            AddFinding(
                findings,
                "storage-low-space",
                SmartScanFindingCategory.Storage,
                SmartScanFindingSeverity.Attention,
                "System drive space is low",
                $"System drive has only {result.SystemDriveFreePercent:F0}% free " +
                $"({FormatBytes(result.SystemDriveFreeBytes)} available).{cleanupContext} " +
                $"Additional storage review may still be needed.",
                result.DriveHealthNote,
                reviewTarget: "Storage Analyzer",
                evidenceSource: "Storage Analysis");
        }
        else if (result.SystemDriveTotalBytes > 0 && result.SystemDriveSpaceState == StorageSpaceState.Watch)
        {
            AddFinding(
                findings,
                "storage-watch-space",
                SmartScanFindingCategory.Storage,
                SmartScanFindingSeverity.Observe,
                "System drive space is getting limited",
                $"System drive free space is getting limited at {result.SystemDriveFreePercent:F0}% " +
                $"({FormatBytes(result.SystemDriveFreeBytes)} available). " +
                "Open Storage Analyzer to review where local space is used.",
                result.DriveHealthNote,
                reviewTarget: "Storage Analyzer",
                evidenceSource: "Storage Analysis");
        }

        // DriveHealthAttentionCount is read from the result; any positive value adds one Attention
        // finding.
        if (result.DriveHealthAttentionCount > 0)
        {
            AddFinding(
                findings,
                "storage-drive-health",
                SmartScanFindingCategory.Storage,
                SmartScanFindingSeverity.Attention,
                "Physical drive health needs review",
                $"Windows reports {result.DriveHealthAttentionCount} " +
                $"physical drive{PluralSuffix(result.DriveHealthAttentionCount)} outside the normal Healthy / OK state. " +
                "Open Storage Analyzer & Drive Health to review the Windows-reported status.",
                result.DriveHealthNote,
                reviewTarget: "Storage Analyzer & Drive Health",
                evidenceSource: "Windows Storage Health");
        }

        // 500 MiB equals 524,288,000 bytes. This finding is created here but is filed under the
        // Cleanup category, not Storage.
        if (result.CleanupRecommendedBytes >= 500L * 1024L * 1024L)
        {
            AddFinding(
                findings,
                "cleanup-recommended",
                SmartScanFindingCategory.Cleanup,
                SmartScanFindingSeverity.Information,
                "Safe cleanup available",
                $"Safe Cleanup found {FormatBytes(result.CleanupRecommendedBytes)} " +
                $"across {result.CleanupRecommendedItemCount} recommended " +
                $"item{PluralSuffix(result.CleanupRecommendedItemCount)}. " +
                "Open Cleanup to review the exact categories before removal.",
                reviewTarget: "Cleanup",
                evidenceSource: "Cleanup Assessment");
        }

        // 250 MiB equals 262,144,000 bytes. The recycle bin total is checked separately from the
        // recommended cleanup total.
        if (result.RecycleBinBytes >= 250L * 1024L * 1024L)
        {
            AddFinding(
                findings,
                "cleanup-recycle-bin",
                SmartScanFindingCategory.Cleanup,
                SmartScanFindingSeverity.Information,
                "Recycle Bin contains reclaimable space",
                $"Recycle Bin contains {FormatBytes(result.RecycleBinBytes)} " +
                $"across {result.RecycleBinItemCount} item{PluralSuffix(result.RecycleBinItemCount)}. " +
                "It is optional and is never selected automatically; review it in Cleanup before emptying.",
                reviewTarget: "Cleanup",
                evidenceSource: "Cleanup Assessment");
        }
    }

    private static void AddStartupFindings(
        List<SmartScanFinding> findings,
        SmartScanResult result)
    {
        // Counts only enabled items whose measured impact is exactly "High", ignoring case.
        int highImpactCount = result.StartupItems.Count(item =>
            item.IsEnabled &&
            string.Equals(
                item.MeasuredImpactLevel,
                "High",
                StringComparison.OrdinalIgnoreCase));

        // Counts enabled items whose recommendation text matches "Usually Optional", ignoring
        // case.
        int optionalCount = result.StartupItems.Count(item =>
            item.IsEnabled &&
            string.Equals(item.Recommendation, "Usually Optional", StringComparison.OrdinalIgnoreCase));

        // High-impact startup apps give an Observe finding. This does not stop the Information
        // findings below.
        if (highImpactCount > 0)
        {
            AddFinding(
                findings,
                "startup-high-impact",
                SmartScanFindingCategory.Startup,
                SmartScanFindingSeverity.Observe,
                "High-impact startup apps detected",
                $"The latest local startup-impact sample measured {highImpactCount} " +
                $"enabled startup app{PluralSuffix(highImpactCount)} as high resource impact. " +
                "Open Startup Manager to review the measurement history before changing anything.",
                reviewTarget: "Startup Manager",
                evidenceSource: "Startup Impact History");
        }

        // The many-entries finding is used only when no optional items were found. It uses the
        // assessment's enabled count: 10 or more enabled entries.
        if (optionalCount > 0)
        {
            AddFinding(
                findings,
                "startup-optional",
                SmartScanFindingCategory.Startup,
                SmartScanFindingSeverity.Information,
                "Optional startup apps detected",
                $"GalnoNor estimates that {optionalCount} enabled " +
                $"startup app{PluralSuffix(optionalCount)} are usually optional based on app type. " +
                "Review them before disabling anything.",
                reviewTarget: "Startup Manager",
                evidenceSource: "Startup Assessment");
        }
        else if (result.StartupItemCount >= 10)
        {
            AddFinding(
                findings,
                "startup-count",
                SmartScanFindingCategory.Startup,
                SmartScanFindingSeverity.Information,
                "Many startup entries detected",
                $"{result.StartupItemCount} enabled startup entries were detected. " +
                "Review startup apps for items you do not need at sign-in.",
                reviewTarget: "Startup Manager",
                evidenceSource: "Startup Assessment");
        }
    }

    private static void AddPerformanceFindings(
        List<SmartScanFinding> findings,
        SmartScanResult result)
    {
        // The zero-memory guard skips the check when no performance data arrived. Usage of 85% or
        // more gives Observe.
        if (result.TotalMemoryBytes > 0 && result.MemoryUsedPercent >= 85.0)
        {
            AddFinding(
                findings,
                "performance-memory-high",
                SmartScanFindingCategory.Performance,
                SmartScanFindingSeverity.Observe,
                "Memory usage is high",
                $"Memory usage is currently about {result.MemoryUsedPercent:F0}%. " +
                "Review high-memory processes before making changes.",
                reviewTarget: "Performance",
                evidenceSource: "Performance Assessment");
        }
    }

    /// <summary>
    /// Ids are compared ignoring case. If an id already exists, the new finding is dropped and the
    /// first one stays. Only detail is null-coalesced; the other strings are stored as passed.
    /// </summary>
    private static void AddFinding(
        List<SmartScanFinding> findings,
        string id,
        SmartScanFindingCategory category,
        SmartScanFindingSeverity severity,
        string title,
        string summary,
        string detail = "",
        string reviewTarget = "",
        string evidenceSource = "",
        DateTimeOffset? evidenceAt = null)
    {
        if (findings.Any(existing => existing.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        findings.Add(new SmartScanFinding
        {
            Id = id,
            Category = category,
            Severity = severity,
            Title = title,
            Summary = summary,
            Detail = detail ?? string.Empty,
            ReviewTarget = reviewTarget,
            EvidenceSource = evidenceSource,
            EvidenceAt = evidenceAt
        });
    }

    /// <summary>
    /// Trims and lowercases the seed, replaces every character that is not a letter or digit with a
    /// dash, collapses repeated dashes and trims dashes from the ends. "  CPU / Thermal  " becomes
    /// "cpu---thermal", then "cpu-thermal". Non-ASCII letters pass through unchanged.
    /// </summary>
    private static string NormalizeId(string? primary, string fallback)
    {
        // A blank primary value falls back to the fallback argument, and a null fallback falls
        // back to "finding".
        string seed = string.IsNullOrWhiteSpace(primary) ? (fallback ?? "finding") : primary!;
        string normalized = new string(
            seed.Trim()
                .ToLowerInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : '-')
                .ToArray());

        // A single Replace pass turns "---" into "--", so the loop repeats until no double dash
        // remains.
        while (normalized.Contains("--", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("--", "-", StringComparison.Ordinal);
        }

        normalized = normalized.Trim('-');
        // A seed made only of symbols, such as "///", ends up empty and becomes "finding".
        return string.IsNullOrWhiteSpace(normalized) ? "finding" : normalized;
    }

    private static string BuildSummaryText(string? summary, string fallback)
    {
        // A non-blank summary is trimmed before it is joined into a longer sentence; a blank one
        // is replaced by the fallback.
        return string.IsNullOrWhiteSpace(summary)
            ? fallback
            : summary.Trim();
    }

    private static string PluralSuffix(int count)
    {
        // Only a count of exactly one drops the "s", so zero reads as plural, for example "0
        // driver updates".
        return count == 1 ? string.Empty : "s";
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the TB unit is reached, then shows up to
    /// two decimals. 1,572,864 becomes 1536 KB, then "1.5 MB". Values of 1024 TB or more stay in
    /// TB. The decimal separator follows the current culture.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Negative sizes display as "0 B".
        if (bytes < 0)
        {
            return "0 B";
        }

        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int suffixIndex = 0;

        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return $"{value:0.##} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Values too large for a long are forced into GB instead of using the unit loop.
    /// ulong.MaxValue shows as "17179869184 GB". Smaller values use the long overload.
    /// </summary>
    public static string FormatBytes(ulong bytes)
    {
        if (bytes > long.MaxValue)
        {
            return $"{(double)bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB";
        }

        return FormatBytes((long)bytes);
    }
}
