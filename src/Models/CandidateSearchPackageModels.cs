/*
 * Describes a candidate search package and the result of exporting it. The package carries a
 * schema tag, timestamps, the hardware fingerprint and one item per requirement. The export result
 * records the paths of the JSON and text copies that were written.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Research package built only from requirements that are Ready for candidate search.
/// </summary>
public sealed class CandidateSearchPackage
{
    /// <summary>
    /// Every new package carries this schema tag unless a caller overwrites it.
    /// </summary>
    public string SchemaVersion { get; set; } = "galnonor-candidate-search-package-v1";

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset AssessmentAnalyzedAt { get; set; }

    public string HardwareFingerprint { get; set; } = string.Empty;

    public List<CandidateSearchPackageItem> Items { get; set; } = new();

    /// <summary>
    /// This is simply the length of Items, so it counts whatever items were added.
    /// </summary>
    public int ReadyItemCount => Items.Count;
}

public sealed class CandidateSearchPackageItem
{
    public string Category { get; set; } = string.Empty;

    public string UpgradeReason { get; set; } = string.Empty;

    public string CurrentHardware { get; set; } = string.Empty;

    public string TargetRequirement { get; set; } = string.Empty;

    public string VerifiedFacts { get; set; } = string.Empty;

    public string VerificationSource { get; set; } = string.Empty;

    public string VerificationSummary { get; set; } = string.Empty;

    public List<string> VerificationEvidence { get; set; } = new();

    public string VerificationNotes { get; set; } = string.Empty;

    public string SearchInstruction { get; set; } = string.Empty;
}

public sealed class CandidateSearchExportResult
{
    public string JsonPath { get; set; } = string.Empty;

    public string TextPath { get; set; } = string.Empty;

    /// <summary>
    /// This is a stored count set by the exporter, not derived from a package.
    /// </summary>
    public int ReadyItemCount { get; set; }

    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.Now;
}
