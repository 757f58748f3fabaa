/*
 * Holds compatibility reviews of candidate hardware, grouped by hardware fingerprint. A review
 * stores a verdict, summary texts, the discovery item it came from and one boolean per storage or
 * processor check. Its display properties rewrite certain phrases in stored text through one
 * shared helper.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class CandidateMatchReview
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public string Category { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// New reviews start as NeedsMoreEvidence until a verdict is assigned.
    /// </summary>
    public CandidateMatchVerdict Verdict { get; set; } = CandidateMatchVerdict.NeedsMoreEvidence;

    public string DecisionSummary { get; set; } = string.Empty;

    public string EvidenceSummary { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string DiscoverySourceName { get; set; } = string.Empty;

    public string DiscoveryProductUrl { get; set; } = string.Empty;

    public DateTimeOffset? DiscoverySourceObservedAt { get; set; }

    /// <summary>
    /// Capacity of the storage candidate in gigabytes. The confirmed booleans below are kept
    /// separately for each storage or processor check.
    /// </summary>
    public double StorageCapacityGb { get; set; }

    public bool StorageFormFactorConfirmed { get; set; }

    public bool StorageConnectorConfirmed { get; set; }

    public bool StorageFitConfirmed { get; set; }

    public bool ProcessorSupportListConfirmed { get; set; }

    public bool ProcessorBiosConfirmed { get; set; }

    public bool ProcessorSocketChipsetConfirmed { get; set; }

    public bool ProcessorCoolingConfirmed { get; set; }

    public bool ProcessorPowerConfirmed { get; set; }

    public string CandidateDisplay =>
        string.Join(
            " ",
            new[]
            {
                Manufacturer?.Trim(),
                Model?.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Only two verdicts have their own wording. Every other value, the default NeedsMoreEvidence
    /// included, reads "Needs more evidence".
    /// </summary>
    public string VerdictText =>
        Verdict switch
        {
            CandidateMatchVerdict.CompatibleCandidateForReview => "Compatible candidate for review",
            CandidateMatchVerdict.Rejected => "Rejected",
            _ => "Needs more evidence"
        };

    public string EvaluatedAtDisplay =>
        $"Evaluated: {EvaluatedAt.LocalDateTime:g}";

    /// <summary>
    /// A null or blank summary still returns the "Assessment: " label with nothing after it.
    /// </summary>
    public string DecisionDisplay =>
        "Assessment: " + NormalizeLegacyReviewText(DecisionSummary);

    public string EvidenceDisplay =>
        "Evidence: " + NormalizeLegacyReviewText(EvidenceSummary);

    public string NotesDisplay =>
        string.IsNullOrWhiteSpace(Notes)
            ? "Notes/source: None recorded"
            : "Notes/source: " + NormalizeLegacyReviewText(Notes);

    /// <summary>
    /// Trims the text (null becomes empty) and rewrites fixed phrases, ignoring case. Order
    /// matters: the longer phrases must run before the bare "Phase 5H". Otherwise "Phase 5H storage
    /// checks" would become "candidate validation storage checks" instead of "storage checks". The
    /// same applies to the 5G and 5I phrases.
    /// </summary>
    private static string NormalizeLegacyReviewText(string value)
    {
        var normalized = value?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return normalized
            .Replace("Phase 5H processor/platform checks", "processor/platform checks", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5H storage checks", "storage checks", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5H candidate validation", "manual candidate validation", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5H validation", "manual candidate validation", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5H", "candidate validation", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5G Storage requirement", "verified Storage requirement", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5G", "verified requirement", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5I Test Provider", "Legacy Test Provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Phase 5I", "candidate discovery", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Reviews for one hardware fingerprint, with the time the list was last updated.
/// </summary>
public sealed class CandidateMatchReviewStore
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateMatchReview> Reviews { get; set; } = new();
}
