/*
 * Client-side models for technician review cases. A case holds its status, the technician's text
 * and a list of findings, and its computed properties turn these into badge, submission and
 * response text for display. The submission and list results wrap a success flag and a message
 * around one case or a list of cases. The serialization attribute maps the recommended_action JSON
 * name onto RecommendedAction.
 */
using System.Text.Json.Serialization;

namespace GalnoNor.Optimizer.Models;

public sealed class TechnicianReviewCase
{
    public Guid Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public TechnicianReviewCaseStatus Status { get; set; }
    public string RequestSummary { get; set; } = string.Empty;
    public string TechnicianDisplayName { get; set; } = string.Empty;
    public string TechnicianSummary { get; set; } = string.Empty;
    public string TechnicianNextSteps { get; set; } = string.Empty;
    public DateTimeOffset SubmittedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public bool CancellationRequested { get; set; }
    public List<TechnicianReviewFinding> Findings { get; set; } = new();

    /// <summary>
    /// Any status value outside the five listed here shows "Unknown".
    /// </summary>
    public string StatusText => Status switch
    {
        TechnicianReviewCaseStatus.Submitted => "Submitted",
        TechnicianReviewCaseStatus.InReview => "In review",
        TechnicianReviewCaseStatus.NeedsInformation => "Needs information",
        TechnicianReviewCaseStatus.Completed => "Completed",
        TechnicianReviewCaseStatus.Canceled => "Canceled",
        _ => "Unknown"
    };

    /// <summary>
    /// A pending cancellation replaces the badge only while the case is still open; once it is
    /// Completed or Canceled, the status itself is shown.
    /// </summary>
    public string BadgeText => CancellationRequested && Status is not TechnicianReviewCaseStatus.Completed and not TechnicianReviewCaseStatus.Canceled
        ? "CANCEL REQUESTED"
        : StatusText.ToUpperInvariant();

    /// <summary>
    /// False once a request has been made or the case has finished, so a second cancellation
    /// request is not offered.
    /// </summary>
    public bool CanRequestCancellation => !CancellationRequested && Status is not TechnicianReviewCaseStatus.Completed and not TechnicianReviewCaseStatus.Canceled;

    /// <summary>
    /// An unset default timestamp gives empty text instead of a year-one date.
    /// </summary>
    public string SubmittedText => SubmittedAt == default ? string.Empty : $"Submitted {SubmittedAt.ToLocalTime():g}";

    public string TechnicianResponseText
    {
        get
        {
            // The placeholder appears only when the summary, the next steps and the findings are
            // all empty.
            if (string.IsNullOrWhiteSpace(TechnicianSummary) && string.IsNullOrWhiteSpace(TechnicianNextSteps) && Findings.Count == 0)
                return "No technician response has been posted yet.";

            var pieces = new List<string>();
            if (!string.IsNullOrWhiteSpace(TechnicianSummary)) pieces.Add(TechnicianSummary.Trim());
            foreach (var finding in Findings)
            {
                // A finding without a title shows only its detail; otherwise severity, title and
                // detail are joined.
                var line = string.IsNullOrWhiteSpace(finding.Title) ? finding.Detail : $"{finding.Severity}: {finding.Title} — {finding.Detail}";
                if (!string.IsNullOrWhiteSpace(finding.RecommendedAction)) line += " Recommended action: " + finding.RecommendedAction;
                // A finding whose title, detail and recommended action are all empty adds nothing.
                if (!string.IsNullOrWhiteSpace(line)) pieces.Add(line);
            }
            if (!string.IsNullOrWhiteSpace(TechnicianNextSteps)) pieces.Add("Next steps: " + TechnicianNextSteps.Trim());
            // Sections are separated by a blank line, in this order: summary, findings, next
            // steps.
            return string.Join(Environment.NewLine + Environment.NewLine, pieces);
        }
    }
}

/// <summary>
/// One technician finding, read from the case's technician_findings JSON array.
/// </summary>
public sealed class TechnicianReviewFinding
{
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;

    [JsonPropertyName("recommended_action")]
    public string RecommendedAction { get; set; } = string.Empty;
}

public sealed class TechnicianReviewSubmissionResult
{
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;
    public TechnicianReviewCase? Case { get; set; }
}

public sealed class TechnicianReviewListResult
{
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<TechnicianReviewCase> Cases { get; set; } = new();
}
