/*
 * Declares case statuses; Unknown is zero and so the default.
 */
#nullable enable

namespace GalnoNor.Optimizer.Models;

public enum TechnicianReviewCaseStatus
{
    Unknown,
    Submitted,
    InReview,
    NeedsInformation,
    Completed,
    Canceled
}
