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
