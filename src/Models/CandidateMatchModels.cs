namespace GalnoNor.Optimizer.Models;

public enum CandidateCompatibilityReviewOutcome
{
    Confirmed = 0,
    PartiallyConfirmed = 1,
    Rejected = 2,
    NoClearEvidence = 3,
    ReviewCancelled = 4
}

/// <summary>
/// Outcome of a human review of extracted compatibility evidence, with a message for the user.
/// </summary>
public sealed class CandidateCompatibilityReview
{
    public CandidateCompatibilityReviewOutcome Outcome { get; set; } = CandidateCompatibilityReviewOutcome.NoClearEvidence;

    public string Message { get; set; } = string.Empty;
}
