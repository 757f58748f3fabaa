namespace GalnoNor.Optimizer.Models;

public enum CandidateEvidenceConfirmationStatus
{
    Current = 0,
    SourceChanged = 1,
    /// <summary>
    /// Distinct from SourceChanged: the source is there but the claim is not.
    /// </summary>
    ClaimMissing = 2,
    SourceHashUnavailable = 3
}

/// <summary>
/// Values are grouped by tens per hardware area, leaving room to add gates inside each band.
/// </summary>
public enum CandidateEvidenceGate
{
    // 0-9: storage gates. Do not change these values.
    StorageCapacity = 0,
    StorageFormFactor = 1,
    StorageConnector = 2,
    StorageFit = 3,

    // 10-19: processor gates.
    ProcessorSupportList = 10,
    ProcessorBios = 11,
    ProcessorSocketChipset = 12,
    ProcessorCooling = 13,
    ProcessorPower = 14,
}

public enum CandidateMatchVerdict
{
    CompatibleCandidateForReview = 0,
    NeedsMoreEvidence = 1,
    Rejected = 2
}

public enum ExactPartCandidateStatus
{
    ReadyForCandidateSearch = 0,
    NeedsVerification = 1,
    BlockedFromExactRecommendation = 2
}

/// <summary>
/// Alternate name some callers use for the Ready state of <see cref="ExactPartCandidateStatus"/>.
/// </summary>
public static class ExactPartCandidateRequirementStatus
{
    public const ExactPartCandidateStatus ReadyForSearch = ExactPartCandidateStatus.ReadyForCandidateSearch;
}

/// <summary>
/// What an exact replacement part for one hardware area would have to satisfy, and whether the
/// verification gate allows searching for one.
/// </summary>
public sealed class ExactPartCandidateRequirement
{
    public string Category { get; set; } = string.Empty;

    public string UpgradeReason { get; set; } = string.Empty;

    public string CurrentHardware { get; set; } = string.Empty;

    public string TargetRequirement { get; set; } = string.Empty;

    public string VerifiedFacts { get; set; } = string.Empty;

    public string RequiredVerification { get; set; } = string.Empty;

    public string SearchGuard { get; set; } = string.Empty;

    public int VerificationChecksCompleted { get; set; }

    public int VerificationChecksRequired { get; set; }

    public string VerificationSource { get; set; } = string.Empty;

    public ExactPartCandidateStatus Status { get; set; } = ExactPartCandidateStatus.BlockedFromExactRecommendation;

    public string StatusText =>
        Status switch
        {
            ExactPartCandidateStatus.ReadyForCandidateSearch => "Ready for candidate search",
            ExactPartCandidateStatus.NeedsVerification => "Needs verification",
            _ => "Blocked from exact recommendation"
        };
}
