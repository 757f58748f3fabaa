/*
 * Windows reliability data. Each event has a log, provider, id, type, severity, text and a flag
 * for whether it counts toward current health. A result groups events with the status of each
 * source log and stored summary counts. It also derives whether both required logs were available
 * and how many health-relevant events fall in the last seven days.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class WindowsReliabilityEvent
{
    /// <summary>
    /// Defaults to DateTimeOffset.MinValue, which falls before any seven-day cutoff, so an event
    /// whose time was never set is left out of HealthRelevantEventsLast7Days.
    /// </summary>
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.MinValue;
    public string LogName { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public int EventId { get; set; }
    public WindowsReliabilityEventType Type { get; set; }
    public WindowsReliabilitySeverity Severity { get; set; }
    /// <summary>
    /// Any type without its own arm reads "Reliability event".
    /// </summary>
    public string TypeText => Type switch
    {
        WindowsReliabilityEventType.ApplicationCrash => "Application crash",
        WindowsReliabilityEventType.ApplicationHang => "Application hang",
        WindowsReliabilityEventType.WindowsErrorReporting => "Windows Error Reporting",
        WindowsReliabilityEventType.UnexpectedShutdown => "Unexpected shutdown",
        WindowsReliabilityEventType.KernelPower => "Kernel power / unexpected restart",
        WindowsReliabilityEventType.BugCheck => "Windows bugcheck",
        WindowsReliabilityEventType.WindowsUpdateFailure => "Windows Update failure",
        _ => "Reliability event"
    };
    public string Subject { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true; an event must be set to false to be left out of
    /// HealthRelevantEventsLast7Days.
    /// </summary>
    public bool CountsTowardCurrentHealth { get; set; } = true;
}

public sealed class WindowsReliabilitySourceStatus
{
    public string LogName { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public int EventCount { get; set; }
    public string Purpose { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
}

public sealed class WindowsReliabilityResult
{
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;
    public int LookbackDays { get; set; } = 30;
    public WindowsReliabilityState State { get; set; }
    /// <summary>
    /// Starts as "Unknown" until a status is set.
    /// </summary>
    public string StatusText { get; set; } = "Unknown";
    public string Summary { get; set; } = string.Empty;
    public List<WindowsReliabilityEvent> Events { get; set; } = new();
    public List<WindowsReliabilitySourceStatus> Sources { get; set; } = new();
    public int ApplicationFailuresLast7Days { get; set; }
    public int UnexpectedShutdownIncidentsLast7Days { get; set; }
    public int BugChecksLast30Days { get; set; }
    public int WindowsUpdateFailuresLast7Days { get; set; }
    public string RecurringApplicationName { get; set; } = string.Empty;
    public int RecurringApplicationFailureCountLast7Days { get; set; }
    /// <summary>
    /// Needs both an available Application log and an available System log, matched by name
    /// case-insensitively; an empty Sources list gives false.
    /// </summary>
    public bool HasRequiredSources =>
        Sources.Any(item => item.LogName.Equals("Application", StringComparison.OrdinalIgnoreCase) && item.IsAvailable) &&
        Sources.Any(item => item.LogName.Equals("System", StringComparison.OrdinalIgnoreCase) && item.IsAvailable);
    public int HealthRelevantEventsLast7Days
    {
        get
        {
            // The cutoff is measured from CollectedAt, not the current time. An event 6 days and
            // 23 hours before collection counts, one exactly 7 days before also counts, and one 7
            // days and 1 hour before does not.
            var cutoff = CollectedAt.AddDays(-7);
            return Events.Count(item => item.CountsTowardCurrentHealth && item.OccurredAt >= cutoff);
        }
    }
}
