/*
 * Collects recent Windows reliability evidence by running wevtutil against three event logs:
 * Application, System and the Windows Update client operational log. It turns the returned XML
 * into typed reliability events and grades the result as Unknown, Attention, Observe or Healthy.
 * CollectAsync drives the whole path: for each log a query builder produces an XPath filter,
 * QueryLogAsync runs the tool and parses its output into Event elements, and a per-log parser maps
 * each element to a WindowsReliabilityEvent through the shared XML helpers. PopulateDerivedCounts
 * must run before EvaluateState, which reads its counts. A log that cannot be queried is recorded
 * as an unavailable source rather than raised as an exception, while cancellation is rethrown.
 */
using System.Diagnostics;
using GalnoNor.Optimizer.Models;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Holds no instance state; each CollectAsync call builds its own result, so one instance can serve
/// repeated collections.
/// </summary>
public sealed class WindowsReliabilityService
{
    /// <summary>
    /// Default lookback when the caller passes none; CollectAsync clamps any value to 1–90 days.
    /// </summary>
    private const int DefaultLookbackDays = 30;
    /// <summary>
    /// Cap passed to wevtutil as /c: for each log, so one collection holds at most 750 raw events
    /// across the three logs before parsing filters them.
    /// </summary>
    private const int MaxEventsPerLog = 250;

    public async Task<WindowsReliabilityResult> CollectAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        int lookbackDays = DefaultLookbackDays)
    {
        // Clamping keeps the query window between 1 and 90 days; for example 0 becomes 1 and 365
        // becomes 90.
        lookbackDays = Math.Clamp(lookbackDays, 1, 90);
        // The XPath timediff filter works in milliseconds; 30 days gives 30 × 86,400,000 =
        // 2,592,000,000.
        long lookbackMilliseconds = (long)TimeSpan.FromDays(lookbackDays).TotalMilliseconds;
        // CollectedAt is taken once here and later anchors every 7-day cutoff, so all derived
        // counts share the same "now".
        WindowsReliabilityResult result = new()
        {
            CollectedAt = DateTimeOffset.Now,
            LookbackDays = lookbackDays
        };

        progress?.Report("Reviewing application crash and hang events...");
        EventLogQueryResult applicationResult = await QueryLogAsync(
            "Application",
            "Application crashes, hangs, and Windows Error Reporting",
            BuildApplicationQuery(lookbackMilliseconds),
            cancellationToken);
        // The source status is added whether or not the query succeeded, so the result lists every
        // log that was attempted along with its status text.
        result.Sources.Add(applicationResult.Source);
        result.Events.AddRange(ParseApplicationEvents(applicationResult.XmlEvents));

        // Logs are queried one after another; cancellation is checked between them so a cancelled
        // run stops before starting the next wevtutil process.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Reviewing unexpected shutdown and bugcheck events...");
        EventLogQueryResult systemResult = await QueryLogAsync(
            "System",
            "Unexpected shutdowns, Kernel-Power restarts, and bugchecks",
            BuildSystemQuery(lookbackMilliseconds),
            cancellationToken);
        result.Sources.Add(systemResult.Source);
        result.Events.AddRange(ParseSystemEvents(systemResult.XmlEvents));

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Reviewing Windows Update failure events...");
        EventLogQueryResult updateResult = await QueryLogAsync(
            "Microsoft-Windows-WindowsUpdateClient/Operational",
            "Windows Update installation failures",
            BuildWindowsUpdateQuery(lookbackMilliseconds),
            cancellationToken);
        result.Sources.Add(updateResult.Source);
        result.Events.AddRange(ParseWindowsUpdateEvents(updateResult.XmlEvents));

        // Events whose timestamp could not be parsed carry DateTimeOffset.MinValue from
        // GetOccurredAt and are dropped here; the rest are ordered newest first, with ties broken
        // by the enum order of Type.
        result.Events = result.Events
            .Where(item => item.OccurredAt != DateTimeOffset.MinValue)
            .OrderByDescending(item => item.OccurredAt)
            .ThenBy(item => item.Type)
            .ToList();

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Evaluating recent reliability patterns...");
        // Derived counts must be filled before EvaluateState, which reads the recurring
        // application, shutdown and update counts set here.
        PopulateDerivedCounts(result);

        EvaluateState(result);
        progress?.Report("Windows reliability evidence ready.");
        return result;
    }

    /// <summary>
    /// Builds the XPath filter for the Application log: events inside the lookback window from
    /// three provider/ID pairs. ParseApplicationEvents checks the same pairs again, so a pair added
    /// here without a matching branch there produces no events.
    /// </summary>
    private static string BuildApplicationQuery(long lookbackMilliseconds)
    {
        return
            "*[System[" +
            $"TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}] and " +
            "((Provider[@Name='Application Error'] and EventID=1000) or " +
            "(Provider[@Name='Application Hang'] and EventID=1002) or " +
            "(Provider[@Name='Windows Error Reporting'] and EventID=1001))]]";
    }

    /// <summary>
    /// Builds the System log filter with the same shape; its three provider/ID pairs must stay in
    /// step with the branches of ParseSystemEvents.
    /// </summary>
    private static string BuildSystemQuery(long lookbackMilliseconds)
    {
        return
            "*[System[" +
            $"TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}] and " +
            "((Provider[@Name='EventLog'] and EventID=6008) or " +
            "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or " +
            "(Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001))]]";
    }

    /// <summary>
    /// Filters only by event ID 20 and time, with no provider condition; ParseWindowsUpdateEvents
    /// likewise checks only the ID.
    /// </summary>
    private static string BuildWindowsUpdateQuery(long lookbackMilliseconds)
    {
        return
            "*[System[" +
            $"TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}] and " +
            "EventID=20]]";
    }

    /// <summary>
    /// Runs wevtutil qe for one log and returns a status plus parsed Event elements. Every failure
    /// path (tool missing, start failure, nonzero exit code, any other exception) returns an
    /// unavailable status with an empty list; only cancellation escapes as an exception.
    /// </summary>
    private async Task<EventLogQueryResult> QueryLogAsync(
        string logName,
        string purpose,
        string query,
        CancellationToken cancellationToken)
    {
        // The tool is resolved as a full path in the system folder rather than looked up through
        // PATH.
        string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string wevtutil = Path.Combine(windowsDirectory, "wevtutil.exe");
        WindowsReliabilitySourceStatus source = new()
        {
            LogName = logName,
            Purpose = purpose
        };

        // Without the tool the source is reported unavailable instead of letting Process.Start
        // throw.
        if (!File.Exists(wevtutil))
        {
            source.IsAvailable = false;
            source.StatusText = "Windows Event Log query tool was not found.";
            return new EventLogQueryResult(source, []);
        }

        using Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = wevtutil,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // ArgumentList passes each argument separately, so the quotes and spaces inside the XPath
        // query need no manual escaping.
        process.StartInfo.ArgumentList.Add("qe");
        process.StartInfo.ArgumentList.Add(logName);
        process.StartInfo.ArgumentList.Add("/q:" + query);
        // /rd:true reads newest first, so when more than MaxEventsPerLog events match, the most
        // recent ones are the ones kept.
        process.StartInfo.ArgumentList.Add("/rd:true");
        process.StartInfo.ArgumentList.Add($"/c:{MaxEventsPerLog}");
        // XML output is what ParseEventXml and the XML helpers expect.
        process.StartInfo.ArgumentList.Add("/f:xml");

        try
        {
            if (!process.Start())
            {
                source.IsAvailable = false;
                source.StatusText = "Windows Event Log query could not start.";
                return new EventLogQueryResult(source, []);
            }

            // Both pipes start draining before the wait; waiting first could stall if the child
            // fills a redirected pipe buffer that nobody is reading.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
            Task<string> errorTask = process.StandardError.ReadToEndAsync();

            try
            {
                // Only the wait observes the token; on cancellation the child process tree is
                // killed so it does not keep running after the caller gives up.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                TryTerminate(process);
                throw;
            }

            string output = await outputTask;
            string error = await errorTask;

            // A nonzero exit is reported through BuildSafeQueryError with the tool's error text,
            // flattened and shortened.
            if (process.ExitCode != 0)
            {
                source.IsAvailable = false;
                source.StatusText = BuildSafeQueryError(error, process.ExitCode);
                return new EventLogQueryResult(source, []);
            }

            List<XElement> events = ParseEventXml(output);
            source.IsAvailable = true;
            source.EventCount = events.Count;
            // Example: one event gives "Available • 1 matching event returned.", three give
            // "Available • 3 matching events returned."
            source.StatusText = events.Count == 0
                ? "Available • no matching events in the selected lookback period."
                : $"Available • {events.Count} matching event{(events.Count == 1 ? string.Empty : "s")} returned.";

            return new EventLogQueryResult(source, events);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            source.IsAvailable = false;
            source.StatusText = "Query unavailable: " + LimitText(ex.Message, 180);
            return new EventLogQueryResult(source, []);
        }
    }

    /// <summary>
    /// Turns wevtutil's XML text into a list of Event elements. The output can contain several
    /// top-level Event elements, which XDocument.Parse does not accept on its own, so the text is
    /// wrapped in a single synthetic root first.
    /// </summary>
    private static List<XElement> ParseEventXml(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        // Any XML declaration is removed because a declaration inside the wrapper root would make
        // the document invalid.
        string wrappedXml = Regex.Replace(output, "<\\?xml[^>]*\\?>", string.Empty, RegexOptions.IgnoreCase);
        // A leading byte order mark is removed after trimming so the wrapped text starts with
        // markup.
        wrappedXml = wrappedXml.Trim().TrimStart('\uFEFF');
        if (string.IsNullOrWhiteSpace(wrappedXml))
        {
            return [];
        }

        try
        {
            XDocument document = XDocument.Parse("<GalnoNorEvents>" + wrappedXml + "</GalnoNorEvents>");
            // Children are matched by local name only, so Event elements in the event schema
            // namespace are found without naming that namespace.
            return document.Root?
                .Elements()
                .Where(element => element.Name.LocalName.Equals("Event", StringComparison.OrdinalIgnoreCase))
                .ToList()
                ?? [];
        }
        catch
        {
            // Malformed output yields an empty list; QueryLogAsync then reports the source as
            // available with no matching events.
            return [];
        }
    }

    /// <summary>
    /// Maps Application log elements to events lazily through yield. An element is kept only if its
    /// provider (case-insensitive) and event ID both match one of three pairs; anything else is
    /// skipped with no output.
    /// </summary>
    private static IEnumerable<WindowsReliabilityEvent> ParseApplicationEvents(IEnumerable<XElement> events)
    {
        foreach (XElement eventElement in events)
        {
            string provider = GetProvider(eventElement);
            int eventId = GetEventId(eventElement);
            DateTimeOffset occurredAt = GetOccurredAt(eventElement);

            if (provider.Equals("Application Error", StringComparison.OrdinalIgnoreCase)
                && eventId == 1000)
            {
                // Subject is the sanitized application name or empty, in which case the summary
                // falls back to generic wording.
                string application = GetApplicationSubject(eventElement);
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.ApplicationCrash,
                    Severity = WindowsReliabilitySeverity.Warning,
                    LogName = "Application",
                    Provider = provider,
                    EventId = eventId,
                    Subject = application,
                    Summary = string.IsNullOrWhiteSpace(application)
                        ? "An application crash was recorded."
                        : application + " crashed.",
                    Detail = "Windows Application Error recorded a crash. A single crash is evidence to observe, not proof of failing hardware.",
                    CountsTowardCurrentHealth = true
                };
                continue;
            }

            if (provider.Equals("Application Hang", StringComparison.OrdinalIgnoreCase)
                && eventId == 1002)
            {
                string application = GetApplicationSubject(eventElement);
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.ApplicationHang,
                    Severity = WindowsReliabilitySeverity.Warning,
                    LogName = "Application",
                    Provider = provider,
                    EventId = eventId,
                    Subject = application,
                    Summary = string.IsNullOrWhiteSpace(application)
                        ? "An application hang was recorded."
                        : application + " stopped responding.",
                    Detail = "Windows recorded an application hang. Repeated hangs from the same application are more meaningful than one isolated event.",
                    CountsTowardCurrentHealth = true
                };
                continue;
            }

            if (provider.Equals("Windows Error Reporting", StringComparison.OrdinalIgnoreCase)
                && eventId == 1001)
            {
                // Windows Error Reporting uses a stricter subject lookup than crashes and hangs,
                // accepting only executable-like names.
                string application = GetWindowsErrorReportingSubject(eventElement);
                // This is the only event type this class creates with CountsTowardCurrentHealth
                // set to false.
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.WindowsErrorReporting,
                    Severity = WindowsReliabilitySeverity.Informational,
                    LogName = "Application",
                    Provider = provider,
                    EventId = eventId,
                    Subject = application,
                    Summary = string.IsNullOrWhiteSpace(application)
                        ? "Windows Error Reporting recorded a report."
                        : "Windows Error Reporting recorded a report for " + application + ".",
                    Detail = "Windows Error Reporting can duplicate crash or hang evidence. GalnoNor keeps these records as supporting context only and does not let them independently raise current reliability health.",
                    CountsTowardCurrentHealth = false
                };
            }
        }
    }

    /// <summary>
    /// Maps System log elements with the same match-then-build pattern; every event produced here
    /// uses the subject "Windows".
    /// </summary>
    private static IEnumerable<WindowsReliabilityEvent> ParseSystemEvents(IEnumerable<XElement> events)
    {
        foreach (XElement eventElement in events)
        {
            string provider = GetProvider(eventElement);
            int eventId = GetEventId(eventElement);
            DateTimeOffset occurredAt = GetOccurredAt(eventElement);

            if (provider.Equals("Microsoft-Windows-Kernel-Power", StringComparison.OrdinalIgnoreCase)
                && eventId == 41)
            {
                // Kernel-Power reads only the BugcheckCode data field; BuildKernelPowerDetail
                // treats an empty value or "0" as no bugcheck.
                string bugcheck = GetNamedData(eventElement, "BugcheckCode");
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.KernelPower,
                    Severity = WindowsReliabilitySeverity.Critical,
                    LogName = "System",
                    Provider = provider,
                    EventId = eventId,
                    Subject = "Windows",
                    Summary = "Windows recorded an unexpected restart or power-loss condition.",
                    Detail = BuildKernelPowerDetail(bugcheck),
                    CountsTowardCurrentHealth = true
                };
                continue;
            }

            if (provider.Equals("EventLog", StringComparison.OrdinalIgnoreCase) && eventId == 6008)
            {
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.UnexpectedShutdown,
                    Severity = WindowsReliabilitySeverity.Warning,
                    LogName = "System",
                    Provider = provider,
                    EventId = eventId,
                    Subject = "Windows",
                    Summary = "Windows recorded a previous unexpected shutdown.",
                    Detail = "Event 6008 confirms Windows did not observe a normal shutdown. It does not identify the cause by itself.",
                    CountsTowardCurrentHealth = true
                };
                continue;
            }

            if (provider.Equals("Microsoft-Windows-WER-SystemErrorReporting", StringComparison.OrdinalIgnoreCase)
                && eventId == 1001)
            {
                // The stop-error event accepts either BugcheckCode or Bugcheck as the field name;
                // whichever matching Data element comes first is used.
                string bugcheck = GetNamedData(eventElement, "BugcheckCode", "Bugcheck");
                yield return new WindowsReliabilityEvent
                {
                    OccurredAt = occurredAt,
                    Type = WindowsReliabilityEventType.BugCheck,
                    Severity = WindowsReliabilitySeverity.Critical,
                    LogName = "System",
                    Provider = provider,
                    EventId = eventId,
                    Subject = "Windows",
                    Summary = "Windows recorded a bugcheck / stop-error event.",
                    Detail = string.IsNullOrWhiteSpace(bugcheck)
                        ? "A Windows bugcheck was recorded. This is stronger reliability evidence than a single application crash, but the event alone does not prove which component caused it."
                        : "Bugcheck data reported: " + LimitText(bugcheck, 80) + ". The event alone does not prove which component caused the stop error.",
                    CountsTowardCurrentHealth = true
                };
            }
        }
    }

    /// <summary>
    /// Maps Windows Update log elements; only event ID 20 is checked, and the provider is recorded
    /// as found rather than required.
    /// </summary>
    private static IEnumerable<WindowsReliabilityEvent> ParseWindowsUpdateEvents(IEnumerable<XElement> events)
    {
        foreach (XElement eventElement in events)
        {
            int eventId = GetEventId(eventElement);
            if (eventId != 20)
            {
                continue;
            }

            string provider = GetProvider(eventElement);
            // Missing fields come back empty, which selects the default subject "Windows Update"
            // and the detail text without an error code.
            string errorCode = GetNamedData(eventElement, "errorCode", "ErrorCode");
            string updateTitle = GetNamedData(eventElement, "updateTitle", "UpdateTitle");
            yield return new WindowsReliabilityEvent
            {
                OccurredAt = GetOccurredAt(eventElement),
                Type = WindowsReliabilityEventType.WindowsUpdateFailure,
                Severity = WindowsReliabilitySeverity.Warning,
                LogName = "Microsoft-Windows-WindowsUpdateClient/Operational",
                Provider = provider,
                EventId = eventId,
                Subject = string.IsNullOrWhiteSpace(updateTitle) ? "Windows Update" : LimitText(updateTitle, 120),
                Summary = "Windows Update recorded an installation failure.",
                Detail = string.IsNullOrWhiteSpace(errorCode)
                    ? "One failed update is recorded for context. Repeated recent failures are more meaningful than an isolated failure."
                    : "Reported error code: " + LimitText(errorCode, 80) + ". Repeated recent failures are more meaningful than an isolated failure.",
                CountsTowardCurrentHealth = true
            };
        }
    }

    /// <summary>
    /// Fills the summary counters from the sorted event list, using a 7-day window measured back
    /// from CollectedAt.
    /// </summary>
    private static void PopulateDerivedCounts(WindowsReliabilityResult result)
    {
        DateTimeOffset sevenDayCutoff = result.CollectedAt.AddDays(-7);
        List<WindowsReliabilityEvent> sevenDayEvents = result.Events
            .Where(item => item.OccurredAt >= sevenDayCutoff)
            .ToList();

        // Application failures count crashes and hangs only; Windows Error Reporting records are
        // left out.
        result.ApplicationFailuresLast7Days = sevenDayEvents.Count(item =>
            item.Type == WindowsReliabilityEventType.ApplicationCrash ||
            item.Type == WindowsReliabilityEventType.ApplicationHang);
        result.UnexpectedShutdownIncidentsLast7Days = CountUnexpectedShutdownIncidents(sevenDayEvents);
        // This count uses every bugcheck in the result, so its window is the full lookback period
        // rather than a separate cutoff.
        result.BugChecksLast30Days = result.Events.Count(item => item.Type == WindowsReliabilityEventType.BugCheck);
        result.WindowsUpdateFailuresLast7Days = sevenDayEvents.Count(item => item.Type == WindowsReliabilityEventType.WindowsUpdateFailure);

        // Finds the application with the most crash/hang events in the last 7 days, grouped
        // case-insensitively; ties go to the alphabetically first name. Example: tool.exe three
        // times and App.exe three times picks App.exe. Events without a subject are ignored.
        var recurringApplication = sevenDayEvents
            .Where(item =>
                (item.Type == WindowsReliabilityEventType.ApplicationCrash ||
                 item.Type == WindowsReliabilityEventType.ApplicationHang) &&
                !string.IsNullOrWhiteSpace(item.Subject))
            .GroupBy(item => item.Subject, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Name = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // With no qualifying event the name is empty and the count is 0.
        result.RecurringApplicationName = recurringApplication?.Name ?? string.Empty;
        result.RecurringApplicationFailureCountLast7Days = recurringApplication?.Count ?? 0;
    }

    /// <summary>
    /// Groups Kernel-Power and unexpected shutdown events into incidents: an event more than 10
    /// minutes after the first event of the current incident starts a new one.
    /// </summary>
    private static int CountUnexpectedShutdownIncidents(IReadOnlyList<WindowsReliabilityEvent> events)
    {
        List<DateTimeOffset> shutdownTimes = events
            .Where(item => item.Type == WindowsReliabilityEventType.KernelPower ||
                           item.Type == WindowsReliabilityEventType.UnexpectedShutdown)
            .Select(item => item.OccurredAt)
            .OrderBy(item => item)
            .ToList();

        if (shutdownTimes.Count == 0)
        {
            return 0;
        }

        // Example with events at 0, 4, 9 and 12 minutes: 4 and 9 are within 10 minutes of 0 and 12
        // is not, so the result is 2.
        int incidents = 1;
        DateTimeOffset previous = shutdownTimes[0];
        for (int index = 1; index < shutdownTimes.Count; index++)
        {
            if (shutdownTimes[index] - previous > TimeSpan.FromMinutes(10))
            {
                incidents++;
                // previous moves only when a new incident starts, so each incident is measured
                // from its first event; a chain of events 6 minutes apart still splits whenever
                // the gap from that first event passes 10 minutes.
                previous = shutdownTimes[index];
            }
        }

        return incidents;
    }

    /// <summary>
    /// Grades the result in a fixed order: Unknown when required sources are missing, then
    /// Attention, then Observe, then Healthy. The first match sets State, StatusText and Summary
    /// and returns.
    /// </summary>
    private static void EvaluateState(WindowsReliabilityResult result)
    {
        // HasRequiredSources is defined on the result; when it is false, no health state is
        // inferred from whatever events were collected.
        if (!result.HasRequiredSources)
        {
            result.State = WindowsReliabilityState.Unknown;
            result.StatusText = "Unknown";
            result.Summary = "GalnoNor could not read both required Windows Application and System reliability sources, so it will not infer a healthy or unhealthy reliability state.";
            return;
        }

        DateTimeOffset sevenDayCutoff = result.CollectedAt.AddDays(-7);
        // Bugchecks are recounted here for the 7-day window because the stored bugcheck count
        // covers the whole lookback period.
        int bugChecksLast7Days = result.Events.Count(item =>
            item.Type == WindowsReliabilityEventType.BugCheck &&
            item.OccurredAt >= sevenDayCutoff);
        // Thresholds are 3 or more failures of one application, 2 or more separate shutdown
        // incidents, or 3 or more update failures. Example: two crashes of one program and two of
        // another stay below Attention.
        bool repeatedApplicationFailure = result.RecurringApplicationFailureCountLast7Days >= 3;
        bool repeatedUnexpectedShutdown = result.UnexpectedShutdownIncidentsLast7Days >= 2;
        bool repeatedUpdateFailure = result.WindowsUpdateFailuresLast7Days >= 3;

        // A single bugcheck in 7 days is enough for Attention; every other condition needs
        // repetition.
        if (bugChecksLast7Days > 0 ||
            repeatedApplicationFailure ||
            repeatedUnexpectedShutdown ||
            repeatedUpdateFailure)
        {
            result.State = WindowsReliabilityState.Attention;
            result.StatusText = "Attention";
            result.Summary = BuildAttentionSummary(
                result,
                bugChecksLast7Days,
                repeatedApplicationFailure,
                repeatedUnexpectedShutdown,
                repeatedUpdateFailure);
            return;
        }

        // HealthRelevantEventsLast7Days is computed by the result itself; any positive value
        // without an Attention pattern gives Observe.
        if (result.HealthRelevantEventsLast7Days > 0)
        {
            result.State = WindowsReliabilityState.Observe;
            result.StatusText = "Observe";
            result.Summary = "Recent reliability evidence was found, but it does not meet the conservative repeated/critical pattern required for Attention.";
            return;
        }

        result.State = WindowsReliabilityState.Healthy;
        result.StatusText = "Healthy";
        // Healthy still distinguishes an empty result from one whose events did not count as
        // recent health evidence.
        result.Summary = result.Events.Count == 0
            ? $"No matching Windows reliability events were found in the last {result.LookbackDays} days."
            : "No health-relevant reliability event was found in the last 7 days. Older events remain available as historical context.";
    }

    /// <summary>
    /// Lists each triggered Attention condition in a fixed order (bugchecks, shutdowns, application
    /// failures, update failures), joined with semicolons.
    /// </summary>
    private static string BuildAttentionSummary(
        WindowsReliabilityResult result,
        int bugChecksLast7Days,
        bool repeatedApplicationFailure,
        bool repeatedUnexpectedShutdown,
        bool repeatedUpdateFailure)
    {
        List<string> reasons = [];
        if (bugChecksLast7Days > 0)
        {
            // Pluralization example: 1 gives "1 bugcheck", 2 gives "2 bugchecks".
            reasons.Add($"{bugChecksLast7Days} bugcheck{(bugChecksLast7Days == 1 ? string.Empty : "s")} in the last 7 days");
        }

        if (repeatedUnexpectedShutdown)
        {
            reasons.Add($"{result.UnexpectedShutdownIncidentsLast7Days} unexpected shutdown/restart incidents in the last 7 days");
        }

        if (repeatedApplicationFailure)
        {
            // Falls back to generic wording when no recurring name was found.
            string applicationName = string.IsNullOrWhiteSpace(result.RecurringApplicationName)
                ? "the same application"
                : result.RecurringApplicationName;
            reasons.Add($"{result.RecurringApplicationFailureCountLast7Days} crash/hang events for {applicationName} in the last 7 days");
        }

        if (repeatedUpdateFailure)
        {
            reasons.Add($"{result.WindowsUpdateFailuresLast7Days} Windows Update installation failures in the last 7 days");
        }

        return "Recurring or critical Windows reliability evidence needs review: " + string.Join("; ", reasons) + ". These events identify a reliability pattern, not a proven hardware cause.";
    }

    /// <summary>
    /// Reads the Name attribute of the first descendant named Provider, or empty when absent; an
    /// empty provider matches none of the parser branches.
    /// </summary>
    private static string GetProvider(XElement eventElement)
    {
        return eventElement.Descendants()
            .FirstOrDefault(element => element.Name.LocalName.Equals("Provider", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("Name")?.Value.Trim()
            ?? string.Empty;
    }

    /// <summary>
    /// Returns 0 when the EventID element is missing or not an integer; 0 matches no handled ID, so
    /// every parser skips such an event.
    /// </summary>
    private static int GetEventId(XElement eventElement)
    {
        string text = eventElement.Descendants()
            .FirstOrDefault(element => element.Name.LocalName.Equals("EventID", StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim()
            ?? string.Empty;

        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : 0;
    }

    /// <summary>
    /// Reads TimeCreated's SystemTime attribute as UTC, assuming UTC when the text carries no
    /// offset. Unparseable values return MinValue, which CollectAsync removes.
    /// </summary>
    private static DateTimeOffset GetOccurredAt(XElement eventElement)
    {
        string text = eventElement.Descendants()
            .FirstOrDefault(element => element.Name.LocalName.Equals("TimeCreated", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("SystemTime")?.Value.Trim()
            ?? string.Empty;

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Tries several known data field names for the application. If none is found, the first
    /// nonblank Data element of any name is used; the value is then reduced to a short file name.
    /// </summary>
    private static string GetApplicationSubject(XElement eventElement)
    {
        string value = GetNamedData(eventElement,
            "AppName",
            "ApplicationName",
            "FaultingApplicationName",
            "Application",
            "ProcessName");

        if (string.IsNullOrWhiteSpace(value))
        {
            value = eventElement.Descendants()
                .Where(element => element.Name.LocalName.Equals("Data", StringComparison.OrdinalIgnoreCase))
                .Select(element => element.Value?.Trim() ?? string.Empty)
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))
                ?? string.Empty;
        }

        return SanitizeApplicationName(value);
    }

    /// <summary>
    /// Unlike GetApplicationSubject it has no free fallback: a named field is used only if it looks
    /// like an executable. Otherwise parameter P1 is tried, and only for AppCrash or AppHang
    /// reports; failing that, the subject stays empty.
    /// </summary>
    private static string GetWindowsErrorReportingSubject(XElement eventElement)
    {
        string value = GetNamedData(eventElement,
            "AppName",
            "ApplicationName",
            "FaultingApplicationName",
            "Application",
            "ProcessName");

        if (LooksLikeApplicationSubject(value))
        {
            return SanitizeApplicationName(value);
        }

        string eventName = GetNamedData(eventElement, "EventName");
        if (eventName.Contains("AppCrash", StringComparison.OrdinalIgnoreCase) ||
            eventName.Contains("AppHang", StringComparison.OrdinalIgnoreCase))
        {
            string firstParameter = GetNamedData(eventElement, "P1");
            if (LooksLikeApplicationSubject(firstParameter))
            {
                return SanitizeApplicationName(firstParameter);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts text that, after trimming spaces and quotes, is 1–260 characters long, is not a
    /// plain integer and ends in .exe, .dll or .com. Example: a quoted tool.exe passes, while 1234
    /// and tool do not.
    /// </summary>
    private static bool LooksLikeApplicationSubject(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim().Trim('"');
        if (trimmed.Length == 0 || trimmed.Length > 260)
        {
            return false;
        }

        // The integer parse also rejects signed values such as -5, which the digit check alone
        // lets through.
        if (trimmed.All(char.IsDigit) ||
            long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
               trimmed.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
               trimmed.EndsWith(".com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the trimmed value of the first Data element whose Name attribute equals any of the
    /// given names, case-insensitively. The order of Data elements decides, not the order of names;
    /// returns empty when none match.
    /// </summary>
    private static string GetNamedData(XElement eventElement, params string[] names)
    {
        foreach (XElement dataElement in eventElement.Descendants().Where(element => element.Name.LocalName.Equals("Data", StringComparison.OrdinalIgnoreCase)))
        {
            string dataName = dataElement.Attribute("Name")?.Value.Trim() ?? string.Empty;
            if (names.Any(name => dataName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return dataElement.Value?.Trim() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips quotes and any directory part, then shortens to 120 characters. Example:
    /// C:\Apps\tool.exe becomes tool.exe.
    /// </summary>
    private static string SanitizeApplicationName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim().Trim('"');
        try
        {
            if (trimmed.Contains('\\') || trimmed.Contains('/'))
            {
                trimmed = Path.GetFileName(trimmed);
            }
        }
        catch
        {
            // Keep the original display value when it is not a valid path.
        }

        return LimitText(trimmed, 120);
    }

    /// <summary>
    /// A bugcheck value of "0" is handled as no bugcheck and gets the generic explanation.
    /// </summary>
    private static string BuildKernelPowerDetail(string bugcheckCode)
    {
        if (string.IsNullOrWhiteSpace(bugcheckCode) || bugcheckCode == "0")
        {
            return "Kernel-Power event 41 can follow power loss, a forced shutdown, a system hang, or a crash. It is evidence of an unclean restart, not proof of a failing power supply or other specific component.";
        }

        return "Kernel-Power event 41 reported bugcheck data " + LimitText(bugcheckCode, 80) + ". The event is still not enough by itself to identify the failing component.";
    }

    /// <summary>
    /// Line breaks are flattened so the tool's error fits in one status line of at most 180
    /// characters.
    /// </summary>
    private static string BuildSafeQueryError(string error, int exitCode)
    {
        string detail = string.IsNullOrWhiteSpace(error)
            ? "No Windows error text was returned."
            : LimitText(error.Replace("\r", " ").Replace("\n", " ").Trim(), 180);
        return $"Query unavailable (exit {exitCode}): {detail}";
    }

    /// <summary>
    /// Collapses whitespace runs to single spaces. When still too long, it keeps maximumLength − 1
    /// characters plus an ellipsis, so the result never exceeds maximumLength. Example with 5:
    /// "abcdefg" becomes "abcd…". Blank input returns empty.
    /// </summary>
    private static string LimitText(string value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string collapsed = Regex.Replace(value.Trim(), "\\s+", " ");
        if (collapsed.Length <= maximumLength)
        {
            return collapsed;
        }

        return collapsed[..Math.Max(0, maximumLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Pairs a log's status with its parsed Event elements; failure paths pass an empty list so the
    /// parsers can run unconditionally.
    /// </summary>
    private sealed class EventLogQueryResult(WindowsReliabilitySourceStatus source, List<XElement> xmlEvents)
    {
        public WindowsReliabilitySourceStatus Source { get; } = source;
        public List<XElement> XmlEvents { get; } = xmlEvents;
    }

    /// <summary>
    /// Kills the whole process tree if it is still running; exceptions are swallowed because the
    /// process may exit between the check and the kill.
    /// </summary>
    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Best effort only.
        }
    }
}
