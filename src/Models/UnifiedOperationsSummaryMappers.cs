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

/// <summary>
/// Other is zero, so any unset category reads as Other.
/// </summary>
public enum WindowsUpdateCategoryKind
{
    Other,
    Driver,
    Security,
    Quality,
    Definition,
    Feature
}
