/*
 * Models for finding upgrade candidates, recording evidence about them and confirming that
 * evidence, plus text derived from that data for display. A request describes what to search for.
 * Import batches bring in discovery items, official-source evidence leads and extracted claims.
 * Records point to each other by string ids: an evidence item names its discovery item, a claim
 * names both, and a gate confirmation names both and snapshots the claim and its source. Each
 * store class groups one kind of record under a hardware fingerprint with an UpdatedAt stamp.
 */
using System.Linq;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// The search input for one category. It pairs the current hardware and the target requirement with
/// verified facts and supporting evidence lines.
/// </summary>
public sealed class CandidateDiscoveryRequest
{
    public string SchemaVersion { get; set; } = "galnonor-candidate-discovery-request-v1";

    /// <summary>
    /// Every timestamp default in this file reads the local clock when the object is constructed.
    /// It is not taken from any source.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string UpgradeReason { get; set; } = string.Empty;

    public string CurrentHardware { get; set; } = string.Empty;

    public string TargetRequirement { get; set; } = string.Empty;

    public string VerifiedFacts { get; set; } = string.Empty;

    public List<string> VerificationEvidence { get; set; } = new();

    public string SearchInstruction { get; set; } = string.Empty;
}

/// <summary>
/// One batch of discovered items. Category, SourceName and ObservedAt are set once at batch level,
/// while each item also carries its own copies.
/// </summary>
public sealed class CandidateDiscoveryImport
{
    public string SchemaVersion { get; set; } = "galnonor-candidate-discovery-results-v1";

    public string Category { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateDiscoveryItem> Items { get; set; } = new();
}

public sealed class CandidateDiscoveryItem
{
    /// <summary>
    /// The default is a fresh GUID in "N" format: 32 hex digits with no hyphens. Each new instance
    /// gets a new one unless it is overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset SourceObservedAt { get; set; } = DateTimeOffset.Now;

    public string Category { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string ProviderProductId { get; set; } = string.Empty;

    public string RetailerName { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public double CapacityGb { get; set; }

    public string FormFactor { get; set; } = string.Empty;

    public string ConnectorOrInterface { get; set; } = string.Empty;

    public string PriceText { get; set; } = string.Empty;

    public string ProductUrl { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public string LatestValidationVerdict { get; set; } = string.Empty;

    public bool HasValidationResult { get; set; }

    public DateTimeOffset? LastValidatedAt { get; set; }

    /// <summary>
    /// Trims both parts, drops null or blank ones and joins the rest with one space. A blank model
    /// yields the trimmed manufacturer alone, and both blank yields an empty string.
    /// </summary>
    public string CandidateDisplay =>
        string.Join(
            " ",
            new[]
            {
                Manufacturer?.Trim(),
                Model?.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public string SourceDisplay =>
        string.IsNullOrWhiteSpace(SourceName)
            ? "Imported discovery result"
            : $"Source: {SourceName}";

    public string ObservedAtDisplay
    {
        get
        {
            // Falls back to ImportedAt only when SourceObservedAt holds default(DateTimeOffset). A
            // newly constructed item never takes this path, because its SourceObservedAt defaults
            // to the current time.
            var observedAt = SourceObservedAt == default ? ImportedAt : SourceObservedAt;
            var age = DateTimeOffset.Now - observedAt;

            // An observation time in the future would give a negative age. Clamping it to zero
            // makes such an item count as "Current".
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }

            // Buckets are exclusive at the top. For example, 36 hours gives TotalHours 36, which
            // is not under 24, and TotalDays 1.5, which is under 7, so the result is "Recent".
            // Exactly 30 days or more is "Stale".
            var freshness = age.TotalHours < 24 ? "Current"
                : age.TotalDays < 7 ? "Recent"
                : age.TotalDays < 30 ? "Older"
                : "Stale";

            // The "g" format prints the short date and time of the current culture, after
            // converting to the machine's local zone.
            return $"Observed: {observedAt.LocalDateTime:g} • Freshness: {freshness}";
        }
    }

    /// <summary>
    /// Parts appear in a fixed order (provider, retailer, provider ID), each trimmed and joined by
    /// " • ". The fallback text shows only when all three are blank.
    /// </summary>
    public string ProvenanceDisplay
    {
        get
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(SourceName))
            {
                parts.Add("Provider: " + SourceName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(RetailerName))
            {
                parts.Add("Retailer: " + RetailerName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(ProviderProductId))
            {
                parts.Add("Provider ID: " + ProviderProductId.Trim());
            }

            return parts.Count == 0
                ? "Provenance: Imported result"
                : string.Join(" • ", parts);
        }
    }

    public string SpecsDisplay
    {
        get
        {
            var parts = new List<string>();

            // Zero and negative capacities are left out. "0.#" drops a trailing ".0" and keeps one
            // decimal, so 512 prints as "512 GB" and 476.94 as "476.9 GB".
            if (CapacityGb > 0)
            {
                parts.Add($"{CapacityGb:0.#} GB");
            }

            if (!string.IsNullOrWhiteSpace(FormFactor))
            {
                parts.Add(FormFactor.Trim());
            }

            if (!string.IsNullOrWhiteSpace(ConnectorOrInterface))
            {
                parts.Add(ConnectorOrInterface.Trim());
            }

            if (!string.IsNullOrWhiteSpace(PriceText))
            {
                parts.Add(PriceText.Trim());
            }

            // Parts join in the order capacity, form factor, connector and price text. Price is
            // shown as supplied, without parsing.
            return parts.Count == 0
                ? "No structured candidate specifications supplied."
                : string.Join(" • ", parts);
        }
    }

    /// <summary>
    /// Shows the stored verdict only when the flag is set and the verdict is non-blank. If the flag
    /// is set but the verdict is blank, the not-yet-validated text still appears.
    /// </summary>
    public string DiscoveryStateText => HasValidationResult && !string.IsNullOrWhiteSpace(LatestValidationVerdict)
        ? LatestValidationVerdict
        : "Discovered • Not yet candidate-validated";

    public string ImportedAtDisplay =>
        $"Imported: {ImportedAt.LocalDateTime:g}";

    /// <summary>
    /// Needs both the flag and a timestamp. If either one is missing, the text reads "Never".
    /// </summary>
    public string ValidationTimeDisplay =>
        HasValidationResult && LastValidatedAt is not null
            ? $"Last evaluated: {LastValidatedAt.Value.LocalDateTime:g}"
            : "Last evaluated: Never";

    public string EvaluateActionText =>
        HasValidationResult ? "Re-evaluate Candidate" : "Evaluate Candidate";

    /// <summary>
    /// This count and the other evidence counts below are plain settable values, and nothing here
    /// computes them from stored evidence.
    /// </summary>
    public int OfficialEvidenceCount { get; set; }

    public DateTimeOffset? LatestOfficialEvidenceObservedAt { get; set; }

    /// <summary>
    /// Searching is allowed only when a manufacturer is present and it is not the "Unknown
    /// Manufacturer" placeholder. The comparison ignores case but works on the untrimmed value.
    /// </summary>
    public bool CanSearchOfficialEvidence =>
        !string.IsNullOrWhiteSpace(Manufacturer) &&
        !Manufacturer.Equals("Unknown Manufacturer", StringComparison.OrdinalIgnoreCase);

    public bool CanReviewOfficialEvidence => OfficialEvidenceCount > 0;

    /// <summary>
    /// With zero or fewer leads, the text explains why (not searched, or manufacturer not
    /// configured). Otherwise it pluralises: 1 gives "1 source lead" and 3 gives "3 source leads".
    /// The latest observed time is appended only when it is set.
    /// </summary>
    public string OfficialEvidenceStatusText =>
        OfficialEvidenceCount <= 0
            ? (CanSearchOfficialEvidence
                ? "Official manufacturer evidence: Not searched"
                : "Official manufacturer evidence: Manufacturer not configured")
            : $"Official manufacturer evidence: {OfficialEvidenceCount} source lead{(OfficialEvidenceCount == 1 ? string.Empty : "s")}{(LatestOfficialEvidenceObservedAt is null ? string.Empty : $" • Latest observed: {LatestOfficialEvidenceObservedAt.Value.LocalDateTime:g}")}";

    public string FindOfficialEvidenceActionText =>
        OfficialEvidenceCount <= 0
            ? "Find Official Evidence"
            : "Refresh Official Evidence";

    public string ReviewOfficialEvidenceActionText =>
        $"Review Evidence ({OfficialEvidenceCount})";

    public int ExtractedEvidenceFactCount { get; set; }

    public DateTimeOffset? LatestExtractedEvidenceObservedAt { get; set; }

    public bool CanReviewExtractedEvidence => ExtractedEvidenceFactCount > 0;

    /// <summary>
    /// Uses the same pattern as the official-evidence text: zero or fewer reads "None extracted", 1
    /// reads "fact" and more reads "facts", with the time suffix added only when set.
    /// </summary>
    public string ExtractedEvidenceStatusText =>
        ExtractedEvidenceFactCount <= 0
            ? "Structured evidence suggestions: None extracted"
            : $"Structured evidence suggestions: {ExtractedEvidenceFactCount} fact{(ExtractedEvidenceFactCount == 1 ? string.Empty : "s")}{(LatestExtractedEvidenceObservedAt is null ? string.Empty : $" • Latest observed: {LatestExtractedEvidenceObservedAt.Value.LocalDateTime:g}")}";

    public string ReviewExtractedEvidenceActionText =>
        $"Review Extracted Facts ({ExtractedEvidenceFactCount})";

    public int HumanConfirmedEvidenceCount { get; set; }

    /// <summary>
    /// Counts stale confirmations within HumanConfirmedEvidenceCount. It is subtracted from that
    /// total, not added to it.
    /// </summary>
    public int StaleHumanConfirmedEvidenceCount { get; set; }

    public bool CanReviewHumanConfirmedEvidence => HumanConfirmedEvidenceCount > 0;

    public string HumanConfirmedEvidenceStatusText
    {
        get
        {
            if (HumanConfirmedEvidenceCount <= 0)
            {
                return "Human-confirmed compatibility evidence: None";
            }

            // Current is the total minus stale, floored at zero. Total 5 with stale 2 gives "3
            // current • 2 stale/review required". Stale 7 with total 5 gives "0 current" and the
            // stale suffix still reports 7.
            var current = Math.Max(0, HumanConfirmedEvidenceCount - StaleHumanConfirmedEvidenceCount);
            var stale = StaleHumanConfirmedEvidenceCount > 0 ? $" • {StaleHumanConfirmedEvidenceCount} stale/review required" : string.Empty;
            return $"Human-confirmed compatibility evidence: {current} current{stale}";
        }
    }

    public string ReviewHumanConfirmedEvidenceActionText =>
        $"Review Confirmed Evidence ({HumanConfirmedEvidenceCount})";

    /// <summary>
    /// Unlike most display text in this class, notes are printed untrimmed.
    /// </summary>
    public string NotesDisplay =>
        string.IsNullOrWhiteSpace(Notes)
            ? "Discovery notes: None"
            : "Discovery notes: " + Notes;
}

/// <summary>
/// One batch of evidence leads for a single discovery item, linked by DiscoveryItemId.
/// </summary>
public sealed class CandidateEvidenceImport
{
    public string SchemaVersion { get; set; } = "galnonor-candidate-evidence-results-v1";

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateEvidenceItem> Items { get; set; } = new();
}

public sealed class CandidateEvidenceItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string DiscoveryItemId { get; set; } = string.Empty;

    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string EvidenceType { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Domain { get; set; } = string.Empty;

    public string Snippet { get; set; } = string.Empty;

    public bool IsOfficialManufacturerSource { get; set; }

    /// <summary>
    /// Falls back to a generic title whenever Title is blank, without checking
    /// IsOfficialManufacturerSource.
    /// </summary>
    public string TitleDisplay =>
        string.IsNullOrWhiteSpace(Title)
            ? "Official manufacturer source"
            : Title.Trim();

    /// <summary>
    /// The evidence type, or its fallback, is always present. Domain is appended after " • " only
    /// when it is non-blank, so an item with neither gives just "Official manufacturer source
    /// lead".
    /// </summary>
    public string SourceDisplay =>
        string.Join(
            " • ",
            new[]
            {
                string.IsNullOrWhiteSpace(EvidenceType)
                    ? "Official manufacturer source lead"
                    : EvidenceType.Trim(),
                string.IsNullOrWhiteSpace(Domain)
                    ? string.Empty
                    : Domain.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public string ObservedDisplay =>
        $"Observed: {ObservedAt.LocalDateTime:g}";

    public string SnippetDisplay =>
        string.IsNullOrWhiteSpace(Snippet)
            ? "No search snippet supplied. Open the official source to review the document."
            : Snippet.Trim();
}

/// <summary>
/// Claims extracted from one evidence item. The batch records the source's URL, title, domain,
/// content type and content hash next to the claims.
/// </summary>
public sealed class CandidateEvidenceExtractionImport
{
    public string SchemaVersion { get; set; } = "galnonor-candidate-evidence-extraction-v1";

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string EvidenceItemId { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public string SourceTitle { get; set; } = string.Empty;

    public string SourceDomain { get; set; } = string.Empty;

    public string SourceContentType { get; set; } = string.Empty;

    public string SourceContentHash { get; set; } = string.Empty;

    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateEvidenceClaim> Claims { get; set; } = new();
}

public sealed class CandidateEvidenceClaim
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string EvidenceItemId { get; set; } = string.Empty;

    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public string SourceTitle { get; set; } = string.Empty;

    public string SourceDomain { get; set; } = string.Empty;

    public string SourceContentType { get; set; } = string.Empty;

    public string SourceContentHash { get; set; } = string.Empty;

    public string ClaimType { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string EvidenceSnippet { get; set; } = string.Empty;

    /// <summary>
    /// New claims default to direct source text as the method and to needing human confirmation,
    /// unless the importer overrides them.
    /// </summary>
    public string ExtractionMethod { get; set; } = "Direct official source text";

    public bool RequiresHumanConfirmation { get; set; } = true;

    /// <summary>
    /// A blank ClaimType yields the value alone. Value is never trimmed, and a null Value with a
    /// blank type returns null.
    /// </summary>
    public string ClaimDisplay =>
        string.IsNullOrWhiteSpace(ClaimType)
            ? Value
            : ClaimType + ": " + Value;

    /// <summary>
    /// Either part may drop out. When both domain and method are blank, the result is an empty
    /// string.
    /// </summary>
    public string SourceDisplay =>
        string.Join(
            " • ",
            new[]
            {
                string.IsNullOrWhiteSpace(SourceDomain) ? string.Empty : SourceDomain.Trim(),
                string.IsNullOrWhiteSpace(ExtractionMethod) ? string.Empty : ExtractionMethod.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public string ObservedDisplay =>
        $"Observed: {ObservedAt.LocalDateTime:g}";

    /// <summary>
    /// A false flag does not mean the claim is confirmed. It only shows the "unavailable" wording.
    /// </summary>
    public string ConfirmationDisplay =>
        RequiresHumanConfirmation
            ? "Human/technician confirmation required"
            : "Confirmation status unavailable";
}

/// <summary>
/// Extracted claims for one hardware fingerprint.
/// </summary>
public sealed class CandidateEvidenceExtractionStore
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateEvidenceClaim> Claims { get; set; } = new();
}

/// <summary>
/// One confirmation that one gate is satisfied for a discovery item, based on a specific evidence
/// item. It copies the claim and its source details, including the content hash, as they were when
/// confirmed.
/// </summary>
public sealed class CandidateEvidenceGateConfirmation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string EvidenceItemId { get; set; } = string.Empty;

    public CandidateEvidenceGate Gate { get; set; }

    public string Category { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string ClaimType { get; set; } = string.Empty;

    public string ClaimValue { get; set; } = string.Empty;

    public string EvidenceSnippet { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public string SourceTitle { get; set; } = string.Empty;

    public string SourceDomain { get; set; } = string.Empty;

    public string SourceContentHash { get; set; } = string.Empty;

    public DateTimeOffset SourceObservedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset ConfirmedAt { get; set; } = DateTimeOffset.Now;

    public string ConfirmationMethod { get; set; } = "Human/technician reviewed official source";

    public CandidateEvidenceConfirmationStatus Status { get; set; }

    /// <summary>
    /// True only for the Current status. Every other status counts as not current.
    /// </summary>
    public bool IsCurrent => Status == CandidateEvidenceConfirmationStatus.Current;

    /// <summary>
    /// Known gates map to fixed labels. Any other enum value falls back to its member name.
    /// </summary>
    public string GateDisplay =>
        Gate switch
        {
            CandidateEvidenceGate.StorageCapacity => "Storage capacity evidence",
            CandidateEvidenceGate.StorageFormFactor => "Storage physical form factor",
            CandidateEvidenceGate.StorageConnector => "Storage connector / slot",
            CandidateEvidenceGate.StorageFit => "Storage enclosure / mounting fit",
            CandidateEvidenceGate.ProcessorSupportList => "Processor official motherboard support list",
            CandidateEvidenceGate.ProcessorBios => "Processor required BIOS revision",
            CandidateEvidenceGate.ProcessorSocketChipset => "Processor socket / chipset compatibility",
            CandidateEvidenceGate.ProcessorCooling => "Processor cooler / mounting compatibility",
            CandidateEvidenceGate.ProcessorPower => "Processor VRM / platform power suitability",
            _ => Gate.ToString()
        };

    /// <summary>
    /// Always inserts ": ", even when ClaimType is blank.
    /// </summary>
    public string ClaimDisplay => ClaimType + ": " + ClaimValue;

    public string ConfirmedAtDisplay => $"Confirmed: {ConfirmedAt.LocalDateTime:g}";

    /// <summary>
    /// The three named stale states each explain why reconfirmation is needed. Every other status,
    /// Current included, shows the CURRENT text.
    /// </summary>
    public string StatusDisplay =>
        Status switch
        {
            CandidateEvidenceConfirmationStatus.SourceChanged => "STALE — official source content changed; reconfirm required",
            CandidateEvidenceConfirmationStatus.ClaimMissing => "STALE — confirmed fact is no longer present in current extraction",
            CandidateEvidenceConfirmationStatus.SourceHashUnavailable => "STALE — source hash unavailable; refresh evidence and reconfirm",
            _ => "CURRENT — eligible to prefill the matching compatibility confirmation"
        };

    /// <summary>
    /// An empty or whitespace hash is reported as unavailable instead of being printed blank.
    /// </summary>
    public string SourceHashDisplay =>
        string.IsNullOrWhiteSpace(SourceContentHash) ? "Source hash: unavailable" : "Source hash: " + SourceContentHash;
}

/// <summary>
/// Gate confirmations for one hardware fingerprint.
/// </summary>
public sealed class CandidateEvidenceConfirmationStore
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateEvidenceGateConfirmation> Confirmations { get; set; } = new();
}

/// <summary>
/// Evidence leads for one hardware fingerprint.
/// </summary>
public sealed class CandidateEvidenceStore
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateEvidenceItem> Items { get; set; } = new();
}

/// <summary>
/// Discovered candidate items for one hardware fingerprint.
/// </summary>
public sealed class CandidateDiscoveryStore
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public List<CandidateDiscoveryItem> Items { get; set; } = new();
}
