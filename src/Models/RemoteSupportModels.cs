/*
 * Client-side view of remote support cases: each case holds status, timestamps, technician details
 * and a session code, and derives its display text and whether cancellation or a Quick Assist
 * launch is allowed. Expiry checks compare against the current UTC time, while shown times are
 * converted to local time. Three small result types carry a success flag and a message, and either
 * one case, a case list or nothing more.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class RemoteSupportCase
{
    public Guid Id { get; set; }

    public RemoteSupportCaseStatus Status { get; set; }

    public bool CancellationRequested { get; set; }

    public DateTimeOffset SubmittedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? ScheduledFor { get; set; }

    public DateTimeOffset? SessionReadyAt { get; set; }

    public DateTimeOffset? CodeExpiresAt { get; set; }

    public DateTimeOffset? ConnectedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public string Category { get; set; } = string.Empty;

    public string RequestSummary { get; set; } = string.Empty;

    public string TechnicianDisplayName { get; set; } = string.Empty;

    public string TechnicianMessage { get; set; } = string.Empty;

    public string SessionProvider { get; set; } = string.Empty;

    public string SupportCode { get; set; } = string.Empty;

    /// <summary>
    /// Any status value not listed reads as "Unknown".
    /// </summary>
    public string StatusText => Status switch
    {
        RemoteSupportCaseStatus.Submitted => "Submitted",
        RemoteSupportCaseStatus.Scheduled => "Scheduled",
        RemoteSupportCaseStatus.Ready => "Ready",
        RemoteSupportCaseStatus.InSession => "In session",
        RemoteSupportCaseStatus.NeedsInformation => "Needs information",
        RemoteSupportCaseStatus.Completed => "Completed",
        RemoteSupportCaseStatus.Canceled => "Canceled",
        _ => "Unknown",
    };

    /// <summary>
    /// A pending cancellation replaces the badge only while the case is still open; completed and
    /// canceled cases show their upper-cased status.
    /// </summary>
    public string BadgeText => CancellationRequested && Status is not RemoteSupportCaseStatus.Completed and not RemoteSupportCaseStatus.Canceled
        ? "CANCEL REQUESTED"
        : StatusText.ToUpperInvariant();

    /// <summary>
    /// Only one request is allowed: once CancellationRequested is set, or the case is completed or
    /// canceled, this is false.
    /// </summary>
    public bool CanRequestCancellation =>
        !CancellationRequested
        && Status is not RemoteSupportCaseStatus.Completed and not RemoteSupportCaseStatus.Canceled;

    /// <summary>
    /// A code made only of whitespace counts as no code.
    /// </summary>
    public bool HasSecurityCode => !string.IsNullOrWhiteSpace(SupportCode);

    /// <summary>
    /// All four must hold: status Ready, provider "windows_quick_assist" ignoring case, a non-blank
    /// code, and no expiry or one still in the future; an expiry equal to the current instant
    /// already blocks the launch.
    /// </summary>
    public bool CanLaunchQuickAssist =>
        Status == RemoteSupportCaseStatus.Ready
        && string.Equals(SessionProvider, "windows_quick_assist", StringComparison.OrdinalIgnoreCase)
        && HasSecurityCode
        && (CodeExpiresAt is null || CodeExpiresAt.Value > DateTimeOffset.UtcNow);

    /// <summary>
    /// The default DateTimeOffset stands for an unset submission time and yields empty text.
    /// </summary>
    public string SubmittedText => SubmittedAt != default
        ? $"Submitted {SubmittedAt.ToLocalTime():g}"
        : string.Empty;

    public string ScheduledText => ScheduledFor is null
        ? "Not scheduled yet"
        : $"Scheduled {ScheduledFor.Value.ToLocalTime():g}";

    public string SessionCodeText => HasSecurityCode
        ? SupportCode
        : "Waiting for technician";

    public string SessionAvailabilityText
    {
        get
        {
            // A Ready case with an expiry takes this branch first; Ready has no arm in the switch
            // below, so a Ready case without an expiry gets the fallback message.
            if (Status == RemoteSupportCaseStatus.Ready && CodeExpiresAt is not null)
            {
                return CodeExpiresAt.Value > DateTimeOffset.UtcNow
                    ? $"Security code expires {CodeExpiresAt.Value.ToLocalTime():g}."
                    : "The current support code has expired. Refresh for a new technician code.";
            }

            // Scheduled reuses ScheduledText, which reads "Not scheduled yet" when ScheduledFor is
            // null.
            return Status switch
            {
                RemoteSupportCaseStatus.Submitted => "GalnoNor received your request. A technician has not prepared a session yet.",
                RemoteSupportCaseStatus.Scheduled => ScheduledText,
                RemoteSupportCaseStatus.InSession => "A Quick Assist session is currently marked in progress.",
                RemoteSupportCaseStatus.Completed => "This Remote Support case is complete.",
                RemoteSupportCaseStatus.Canceled => "This Remote Support case was canceled.",
                RemoteSupportCaseStatus.NeedsInformation => "The technician needs more information before a session can be prepared.",
                _ => "Remote Support session details are not available yet."
            };
        }
    }
}

public sealed class RemoteSupportSubmissionResult
{
    public bool Succeeded { get; set; }

    public string Message { get; set; } = string.Empty;

    public RemoteSupportCase? Case { get; set; }
}

public sealed class RemoteSupportListResult
{
    public bool Succeeded { get; set; }

    public string Message { get; set; } = string.Empty;

    public List<RemoteSupportCase> Cases { get; set; } = [];
}

public sealed class RemoteSupportLaunchResult
{
    public bool Succeeded { get; set; }

    public string Message { get; set; } = string.Empty;
}
