/*
 * Builds a read-only performance diagnostic report from an optional current snapshot, optional
 * pressure and contributor assessments, the stored incidents, 30-day incident analytics, an
 * action-center summary and a recommendation. Build takes one local timestamp, then derives three
 * outputs: a one-line headline, a short bullet-joined summary and a long plain-text report. The
 * plain text is written into a single StringBuilder by static helpers that add sections in a fixed
 * order, mostly as "label: value" lines. A null snapshot, pressure or offender produces an
 * explanatory sentence instead of that section's data, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Holds no fields, so one instance can build any number of reports and calls do not affect each
/// other.
/// </summary>
public sealed class PerformanceDiagnosticReportService
{
    /// <summary>
    /// Only snapshot, pressure and offender are null-checked; incidents, incidentAnalytics,
    /// actionCenter and recommendation are dereferenced directly and must be non-null.
    /// </summary>
    public PerformanceDiagnosticReport Build(
        PerformanceSnapshot? snapshot,
        PerformancePressureAssessment? pressure,
        PerformanceOffenderAssessment? offender,
        IReadOnlyList<PerformanceIncidentRecord> incidents,
        PerformanceIncidentAnalyticsSummary incidentAnalytics,
        PerformanceActionCenterSummary actionCenter,
        PerformanceActionRecommendation recommendation)
    {
        // Read once so the report's GeneratedAt and the "Generated" line inside PlainText show
        // exactly the same moment, in local time rather than UTC.
        var generatedAt = DateTime.Now;

        return new PerformanceDiagnosticReport
        {
            GeneratedAt = generatedAt,
            SnapshotCapturedAt = snapshot?.CapturedAt,
            HasCurrentSnapshot = snapshot is not null,
            HasRecurringIssue = actionCenter.HasRecurringIssue,
            IncidentCount30Days = incidentAnalytics.IncidentsLast30Days,
            Headline = BuildHeadline(pressure, actionCenter),
            Summary = BuildSummary(snapshot, pressure, incidentAnalytics, actionCenter),
            PlainText = BuildPlainText(
                generatedAt,
                snapshot,
                pressure,
                offender,
                incidents,
                incidentAnalytics,
                actionCenter,
                recommendation)
        };
    }

    /// <summary>
    /// The checks run in priority order: SustainedHigh and Elevated pressure outrank a recurring
    /// issue, which outranks BriefSpike and Normal. For example, Elevated pressure together with a
    /// recurring issue yields "Elevated performance activity detected". Null pressure with no
    /// recurring issue, or any level not tested here, falls through to the baseline message.
    /// </summary>
    private static string BuildHeadline(
        PerformancePressureAssessment? pressure,
        PerformanceActionCenterSummary actionCenter)
    {
        if (pressure?.OverallLevel == PerformancePressureLevel.SustainedHigh)
            return "Sustained performance pressure detected";

        if (pressure?.OverallLevel == PerformancePressureLevel.Elevated)
            return "Elevated performance activity detected";

        if (actionCenter.HasRecurringIssue)
            return $"Recurring performance pattern: {actionCenter.ContributorName}";

        if (pressure?.OverallLevel == PerformancePressureLevel.BriefSpike)
            return "Brief performance spike observed";

        if (pressure?.OverallLevel == PerformancePressureLevel.Normal)
            return "Current performance pressure is normal";

        return "Performance baseline is still being collected";
    }

    /// <summary>
    /// Collects optional fragments in a fixed order and joins them with " • ". For example, a
    /// snapshot with CPU 42.36 and memory 61.0, no pressure and one incident gives "CPU 42.4% •
    /// memory 61.0% • process I/O … • 1 incident in 30 days". Numbers use the current culture, so
    /// the decimal separator can vary.
    /// </summary>
    private static string BuildSummary(
        PerformanceSnapshot? snapshot,
        PerformancePressureAssessment? pressure,
        PerformanceIncidentAnalyticsSummary incidentAnalytics,
        PerformanceActionCenterSummary actionCenter)
    {
        var summary = new List<string>();

        if (snapshot is not null)
        {
            summary.Add($"CPU {snapshot.CpuUsagePercent:0.0}%");
            summary.Add($"memory {snapshot.MemoryUsedPercent:0.0}%");
            summary.Add($"process I/O {PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessIoBytesPerSecond)}");
        }

        if (pressure is not null)
        {
            // Lower-cased so the status reads naturally in the middle of the joined sentence.
            summary.Add($"pressure {pressure.OverallStatusText.ToLowerInvariant()}");
        }

        if (incidentAnalytics.IncidentsLast30Days > 0)
        {
            // Pluralizes by count: 1 gives "1 incident in 30 days" and 3 gives "3 incidents in 30
            // days". A count of zero adds nothing.
            summary.Add(
                $"{incidentAnalytics.IncidentsLast30Days} incident" +
                $"{(incidentAnalytics.IncidentsLast30Days == 1 ? string.Empty : "s")} in 30 days");
        }

        if (actionCenter.HasRecurringIssue)
        {
            summary.Add($"recurring contributor {actionCenter.ContributorName}");
        }

        // The fallback appears only when every input added nothing: no snapshot, no pressure, no
        // 30-day incidents and no recurring issue.
        return summary.Count == 0
            ? "No current performance sample is available yet."
            : string.Join(" • ", summary);
    }

    /// <summary>
    /// Sections appear in this order: snapshot, pressure, contributors, incidents, action center
    /// with recommendation, then top processes (only when a snapshot exists), then the closing
    /// notes. Each section helper starts with a blank line, so sections stay separated without
    /// extra handling here.
    /// </summary>
    private static string BuildPlainText(
        DateTime generatedAt,
        PerformanceSnapshot? snapshot,
        PerformancePressureAssessment? pressure,
        PerformanceOffenderAssessment? offender,
        IReadOnlyList<PerformanceIncidentRecord> incidents,
        PerformanceIncidentAnalyticsSummary incidentAnalytics,
        PerformanceActionCenterSummary actionCenter,
        PerformanceActionRecommendation recommendation)
    {
        var sb = new StringBuilder();

        AppendHeading(sb, "GALNONOR PC OPTIMIZER - PERFORMANCE DIAGNOSTIC REPORT");
        // The "G" format follows the current culture, so the date layout depends on the machine's
        // regional settings.
        AppendLine(sb, "Generated", generatedAt.ToString("G"));
        AppendLine(sb, "Report type", "Read-only performance diagnostic summary");
        sb.AppendLine();

        sb.AppendLine("This report summarizes observations collected by GalnoNor. It does not prove that an application is defective, unsafe, or the sole cause of a performance issue.");
        sb.AppendLine("Process I/O values represent accessible-process file I/O observed by GalnoNor; they are not physical-disk busy percentage.");

        AppendSection(sb, "CURRENT SYSTEM SNAPSHOT");

        if (snapshot is null)
        {
            sb.AppendLine("No current performance snapshot is available. Refresh Performance or start Live Monitor, then generate the report again.");
        }
        else
        {
            AppendLine(sb, "Sample time", snapshot.CapturedAt.ToString("G"));
            AppendLine(sb, "Computer", EmptyFallback(snapshot.ComputerName, "Not reported"));
            AppendLine(sb, "Operating system", EmptyFallback(snapshot.OperatingSystem, "Not reported"));
            AppendLine(sb, "Processor", EmptyFallback(snapshot.ProcessorName, "Not reported"));
            AppendLine(sb, "Logical processors", snapshot.LogicalProcessorCount.ToString(CultureInfo.CurrentCulture));
            AppendLine(sb, "Active processes", snapshot.ProcessCount.ToString(CultureInfo.CurrentCulture));
            AppendLine(sb, "Accessible process census", snapshot.AccessibleProcessSampleCount.ToString(CultureInfo.CurrentCulture));
            AppendLine(sb, "CPU usage", $"{snapshot.CpuUsagePercent:0.0}%");
            AppendLine(sb, "Memory usage", $"{snapshot.MemoryUsedPercent:0.0}%");
            AppendLine(sb, "Available memory", PerformanceMonitorService.FormatBytes(snapshot.AvailableMemoryBytes));
            AppendLine(sb, "Process I/O", PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessIoBytesPerSecond));
            AppendLine(sb, "Process read I/O", PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessReadBytesPerSecond));
            AppendLine(sb, "Process write I/O", PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessWriteBytesPerSecond));
            AppendLine(
                sb,
                "System drive free",
                $"{PerformanceMonitorService.FormatBytes(snapshot.SystemDriveFreeBytes)} " +
                $"({snapshot.SystemDriveFreePercent:0.0}% free)");
            AppendLine(sb, "Uptime", PerformanceMonitorService.FormatUptime(snapshot.Uptime));

            // The comparison is strict: exactly 10.0% free gets no storage note, while 9.9% does.
            if (snapshot.SystemDriveFreePercent < 10)
            {
                sb.AppendLine("Storage note: System-drive free space is low. GalnoNor recommends reviewing safe cleanup options and large personal applications/files.");
            }
        }

        AppendSection(sb, "CURRENT PRESSURE ANALYSIS");

        if (pressure is null)
        {
            sb.AppendLine("Pressure analysis is not available yet.");
        }
        else
        {
            AppendLine(sb, "Overall", pressure.OverallStatusText);
            AppendLine(sb, "Samples", pressure.SampleCount.ToString(CultureInfo.CurrentCulture));
            // The three resources are written in a fixed order, and AppendResourcePressure picks
            // byte-rate or percentage formatting from each resource's name.
            AppendResourcePressure(sb, pressure.Cpu);
            AppendResourcePressure(sb, pressure.Memory);
            AppendResourcePressure(sb, pressure.ProcessIo);

            // The detail line is optional and is skipped when blank or whitespace-only.
            if (!string.IsNullOrWhiteSpace(pressure.OverallDetailText))
            {
                AppendLine(sb, "Assessment", pressure.OverallDetailText);
            }
        }

        AppendSection(sb, "LIKELY CONTRIBUTORS");

        if (offender is null)
        {
            sb.AppendLine("Contributor analysis is not available yet.");
        }
        else
        {
            AppendLine(sb, "Assessment", offender.OverallStatusText);
            AppendLine(sb, "Detail", offender.OverallDetailText);
            AppendContributor(sb, "CPU contributor", offender.CpuContributor);
            AppendContributor(sb, "Memory contributor", offender.MemoryContributor);
        }

        AppendSection(sb, "PERFORMANCE INCIDENTS");

        // Counts the whole list passed in, so it can exceed the 30-day figure on the next lines.
        AppendLine(sb, "Stored incidents", incidents.Count.ToString(CultureInfo.CurrentCulture));
        AppendLine(sb, "Incidents - last 7 days", incidentAnalytics.IncidentsLast7Days.ToString(CultureInfo.CurrentCulture));
        AppendLine(sb, "Incidents - last 30 days", incidentAnalytics.IncidentsLast30Days.ToString(CultureInfo.CurrentCulture));
        AppendLine(sb, "30-day pressure time", PerformanceIncidentService.FormatDuration(incidentAnalytics.TotalDurationLast30Days));
        // The peak is printed only when its timestamp is set; with a null timestamp the percentage
        // is ignored and "Not recorded" is shown. "g" is the culture's short date and time.
        AppendLine(
            sb,
            "Highest recorded CPU peak",
            incidentAnalytics.HighestCpuPeakAt is null
                ? "Not recorded"
                : $"{incidentAnalytics.HighestCpuPeakPercent:0.0}% at {incidentAnalytics.HighestCpuPeakAt:g}");
        AppendLine(
            sb,
            "Highest recorded memory peak",
            incidentAnalytics.HighestMemoryPeakAt is null
                ? "Not recorded"
                : $"{incidentAnalytics.HighestMemoryPeakPercent:0.0}% at {incidentAnalytics.HighestMemoryPeakAt:g}");
        AppendLine(sb, "Incident pattern", incidentAnalytics.PatternTitle);
        AppendLine(sb, "Pattern detail", incidentAnalytics.PatternDetail);

        // Picks the incident with the latest StartedAt. An empty list gives null, which omits the
        // whole latest-incident block. Among equal start times the sort is stable, so the earliest
        // such entry in the list wins.
        var latestIncident = incidents
            .OrderByDescending(incident => incident.StartedAt)
            .FirstOrDefault();

        if (latestIncident is not null)
        {
            sb.AppendLine();
            sb.AppendLine("Latest incident:");
            AppendLine(sb, "  State", latestIncident.State.ToString());
            AppendLine(sb, "  Trigger", EmptyFallback(latestIncident.TriggerResource, "Not recorded"));
            AppendLine(sb, "  Started", latestIncident.StartedAt.ToString("G"));
            // A null RecoveredAt is reported as "Still active" rather than as a time.
            AppendLine(sb, "  Recovered", latestIncident.RecoveredAt?.ToString("G") ?? "Still active");
            AppendLine(sb, "  Peak CPU", $"{latestIncident.PeakSystemCpuPercent:0.0}%");
            AppendLine(sb, "  Peak memory", $"{latestIncident.PeakMemoryUsedPercent:0.0}%");
            AppendLine(sb, "  Likely contributor", EmptyFallback(latestIncident.ContributorName, "Not recorded"));
        }

        AppendSection(sb, "PERFORMANCE ACTION CENTER");

        // Without a recurring issue only the status detail is shown; the family metrics below are
        // printed only in the recurring case.
        if (!actionCenter.HasRecurringIssue)
        {
            AppendLine(sb, "Recurring issue", "Not detected");
            AppendLine(sb, "Status", actionCenter.StatusDetail);
        }
        else
        {
            AppendLine(sb, "Recurring app family", actionCenter.ContributorName);
            AppendLine(sb, "30-day frequency", $"{actionCenter.IncidentCount30Days} incidents");
            AppendLine(sb, "30-day pressure time", PerformanceIncidentService.FormatDuration(actionCenter.TotalDuration30Days));
            AppendLine(sb, "Highest family CPU", $"{actionCenter.HighestFamilyCpuPercent:0.0}%");
            AppendLine(sb, "Highest family RAM", $"{actionCenter.HighestFamilyMemoryPercent:0.0}%");
            AppendLine(sb, "Currently observed", actionCenter.ContributorCurrentlyObserved
                ? $"Yes - {actionCenter.CurrentObservedInstanceCount} instance(s)"
                : "No");

            // Repeats the same condition as the "Currently observed" line, so a representative
            // process is listed only when that line says "Yes".
            if (actionCenter.ContributorCurrentlyObserved)
            {
                AppendLine(
                    sb,
                    "Representative process",
                    $"{actionCenter.RepresentativeProcessName} " +
                    $"(PID {actionCenter.RepresentativeProcessId}, " +
                    $"{actionCenter.RepresentativeCpuPercent:0.0}% CPU, " +
                    $"{PerformanceMonitorService.FormatBytes(actionCenter.RepresentativeMemoryBytes)} memory)");
            }
        }

        // These recommendation lines sit outside the if/else, so they are written under the
        // action-center section whether or not a recurring issue was found.
        AppendLine(sb, "App type", recommendation.AppTypeText);
        AppendLine(sb, "App type detail", recommendation.AppTypeDetail);
        AppendLine(sb, "Recommended review", recommendation.RecommendationTitle);
        AppendLine(sb, "Recommendation detail", recommendation.RecommendationDetail);
        AppendLine(sb, "Startup context", recommendation.StartupContextText);
        AppendLine(sb, "Startup detail", recommendation.StartupContextDetail);
        AppendLine(sb, "Safety note", recommendation.SafetyNote);

        if (snapshot is not null)
        {
            AppendSection(sb, "TOP CURRENT PROCESSES BY CPU");
            AppendProcessList(sb, snapshot.TopCpuProcesses);

            AppendSection(sb, "TOP CURRENT PROCESSES BY MEMORY");
            AppendProcessList(sb, snapshot.TopMemoryProcesses);
        }

        AppendSection(sb, "REPORT NOTES");
        sb.AppendLine("- GalnoNor performance monitoring and this report are read-only.");
        sb.AppendLine("- No process was terminated, suspended, reprioritized, or modified to create this report.");
        sb.AppendLine("- Startup recommendations remain user-confirmed and use the existing Startup Manager protections.");
        sb.AppendLine("- A likely contributor indicates repeated correlation with resource pressure, not proof of causation.");
        sb.AppendLine("- This text report may contain the computer name and running process names. Review it before sharing externally.");

        // TrimEnd strips any trailing whitespace and line breaks before exactly one newline is
        // added, so the text always ends with a single line break.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    private static void AppendResourcePressure(
        StringBuilder sb,
        ResourcePressureAssessment resource)
    {
        // The name match ignores case. "Process I/O" values are formatted as byte rates; every
        // other resource is shown as percentages, for example average 12.34 and peak 80 become
        // "avg 12.3%, peak 80.0%".
        var values = resource.ResourceName.Equals("Process I/O", StringComparison.OrdinalIgnoreCase)
            ? $"avg {PerformanceMonitorService.FormatBytesPerSecond(resource.AverageValue)}, " +
              $"peak {PerformanceMonitorService.FormatBytesPerSecond(resource.PeakValue)}"
            : $"avg {resource.AverageValue:0.0}%, peak {resource.PeakValue:0.0}%";

        AppendLine(sb, resource.ResourceName, resource.StatusText + " - " + values);
    }

    /// <summary>
    /// A null candidate is written as "Not indicated" so the label line is always present.
    /// </summary>
    private static void AppendContributor(
        StringBuilder sb,
        string label,
        PerformanceOffenderCandidate? contributor)
    {
        if (contributor is null)
        {
            AppendLine(sb, label, "Not indicated");
            return;
        }

        // Seen and window counts are shown as a ratio, for example "seen 8/10 samples".
        AppendLine(
            sb,
            label,
            $"{contributor.ProcessName} - seen {contributor.SeenSampleCount}/{contributor.WindowSampleCount} samples, " +
            $"avg CPU {contributor.AverageCpuPercent:0.0}%, peak CPU {contributor.PeakCpuPercent:0.0}%, " +
            $"peak memory {PerformanceMonitorService.FormatBytes(contributor.PeakWorkingSetBytes)}");
    }

    private static void AppendProcessList(
        StringBuilder sb,
        IEnumerable<PerformanceProcessSnapshot> processes)
    {
        // No sorting happens here: the ranking follows the order of the supplied sequence, keeping
        // at most its first five entries. Fewer entries give a shorter list.
        var topProcesses = processes.Take(5).ToList();

        // An empty sequence produces one explanatory line instead of an empty section.
        if (topProcesses.Count == 0)
        {
            sb.AppendLine("No accessible process entries were available.");
            return;
        }

        // Ranks start at 1 and rise by one for each listed process.
        var rank = 1;
        foreach (var process in topProcesses)
        {
            sb.AppendLine(
                $"{rank}. {process.Name} (PID {process.ProcessId}) - " +
                $"CPU {process.CpuPercent:0.0}% - " +
                $"Memory {PerformanceMonitorService.FormatBytes(process.WorkingSetBytes)} - " +
                $"Sample I/O {process.IoText}");

            rank++;
        }
    }

    /// <summary>
    /// The underline is built from the heading's own length, so it always matches the text width.
    /// </summary>
    private static void AppendHeading(StringBuilder sb, string text)
    {
        sb.AppendLine(text);
        sb.AppendLine(new string('=', text.Length));
    }

    /// <summary>
    /// The leading blank line separates each section from whatever came before it; the dash
    /// underline matches the title length.
    /// </summary>
    private static void AppendSection(StringBuilder sb, string text)
    {
        sb.AppendLine();
        sb.AppendLine(text);
        sb.AppendLine(new string('-', text.Length));
    }

    /// <summary>
    /// Every labelled line uses the same "label: value" shape; callers add leading spaces to the
    /// label to indent sub-items.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string label, string value)
    {
        sb.AppendLine($"{label}: {value}");
    }

    /// <summary>
    /// Whitespace-only values count as empty, so a name made only of spaces is replaced by the
    /// fallback text.
    /// </summary>
    private static string EmptyFallback(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value;
    }
}
