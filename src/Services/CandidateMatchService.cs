/*
 * Evaluates one storage or processor/platform candidate part against a hardware assessment and
 * returns a review with one of three verdicts. It also keeps saved reviews in a JSON file under
 * the user's local application data. Both evaluators first require a Ready requirement for their
 * category and a non-blank hardware fingerprint. They then check the inputs and name every
 * unconfirmed gate in the decision summary. Evaluate supplies gate results for a discovered item
 * from a confirmation service and stamps the item's provenance on the review. Saved reviews are
 * tied to the fingerprint: loading under a different one returns nothing, and saving under a new
 * one starts the store over.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Local, evidence-driven candidate evaluator. It marks a part as a compatible candidate for review only
/// when target-specific compatibility evidence is complete.
/// </summary>
public sealed class CandidateMatchService
{
    /// <summary>
    /// Sizes are compared in GiB against the system drive's byte count; 500 GB entered is converted
    /// to GiB and compared with TotalBytes / 1073741824, so a 500 GiB volume reads as 500.
    /// </summary>
    private const double BytesPerGiB = 1024.0 * 1024.0 * 1024.0;
    /// <summary>
    /// Full path of the review store, fixed by the constructor; LoadStore reads it, and WriteStore
    /// writes through a .tmp sibling of it.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Indented output for the stored file, with case-insensitive property matching so names that
    /// differ only in casing still bind on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public CandidateMatchService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor East Texas",
            "GalnoNor PC Optimizer");
        // CreateDirectory does nothing when the folder already exists, so every instance can call
        // it; it gives WriteStore's temp file a folder to land in.
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "candidate-match-reviews.json");
    }

    public IReadOnlyList<CandidateMatchReview> LoadReviews(HardwareUpgradeAdvisorResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Throws before the file is touched when the assessment has no fingerprint.
        var fingerprint = RequireFingerprint(result);
        // Reviews come back only when the stored fingerprint equals the current one ordinally, so
        // any difference in case or spacing counts as other hardware. Up to 100 reviews may be
        // stored, but only the 50 most recent by EvaluatedAt are returned, newest first.
        return LoadStore() switch
        {
            { HardwareFingerprint: var stored } store when string.Equals(stored, fingerprint, StringComparison.Ordinal) =>
                store.Reviews.OrderByDescending(item => item.EvaluatedAt).Take(50).ToList(),
            _ => Array.Empty<CandidateMatchReview>(),
        };
    }

    public CandidateMatchReview EvaluateStorageCandidate(
        HardwareUpgradeAdvisorResult result,
        string manufacturer,
        string model,
        double capacityGb,
        bool formFactorConfirmed,
        bool connectorConfirmed,
        bool fitConfirmed,
        string? notes)
    {
        // The order of checks decides which exception the caller sees: a missing or not-Ready
        // Storage requirement is reported before a blank name, and both before a non-positive
        // capacity.
        RequireReadyRequirement(result, "Storage");
        RequireCandidateName(manufacturer, model);
        // Zero and negative capacities throw instead of producing a Rejected review.
        if (capacityGb <= 0)
        {
            throw new ArgumentException("Candidate capacity must be greater than 0 GB.");
        }

        // The number entered as GB is converted to GiB before it is compared with this GiB figure;
        // a candidate of the same marketed GB size as the current volume is rejected as not larger.
        var currentCapacityGiB = result.Inventory.SystemDrive.TotalBytes / BytesPerGiB;
        // Confirmations are recorded as given, and only names and notes are trimmed, so the review
        // shows exactly which gates were supplied; null notes become empty.
        var review = new CandidateMatchReview
        {
            HardwareFingerprint = RequireFingerprint(result),
            Category = "Storage",
            Manufacturer = manufacturer.Trim(),
            Model = model.Trim(),
            StorageCapacityGb = capacityGb,
            StorageFormFactorConfirmed = formFactorConfirmed,
            StorageConnectorConfirmed = connectorConfirmed,
            StorageFitConfirmed = fitConfirmed,
            Notes = notes?.Trim() ?? string.Empty,
        };

        // Capacity is checked before the fit gates, so an undersized candidate is Rejected even
        // when every gate is confirmed. Example: 1000 GB becomes 1e12 / 1073741824 ≈ 931.3 GiB,
        // which exceeds a current volume of 476.9 GiB and passes on to the gates.
        if (capacityGb * 1_000_000_000.0 / BytesPerGiB <= currentCapacityGiB)
        {
            review.Verdict = CandidateMatchVerdict.Rejected;
            review.DecisionSummary = $"Candidate capacity {capacityGb:0.#} GB is not larger than the current Windows system volume ({currentCapacityGiB:0.#} GiB).";
            review.EvidenceSummary = "The verified Storage requirement calls for a larger system SSD because the current system drive is under capacity pressure.";
            return review;
        }

        // Every unconfirmed gate is collected rather than stopping at the first, so the summary
        // names all of them.
        var missing = new List<string>();
        if (!formFactorConfirmed) missing.Add("candidate physical form factor has not been confirmed against the verified requirement");
        if (!connectorConfirmed) missing.Add("candidate connector/slot compatibility has not been confirmed");
        if (!fitConfirmed) missing.Add("candidate enclosure/mounting fit has not been confirmed");

        // Example: with only the form factor confirmed, two reasons are joined by "; " under
        // NeedsMoreEvidence, and the capacity comparison goes in the evidence summary.
        if (missing.Count > 0)
        {
            review.Verdict = CandidateMatchVerdict.NeedsMoreEvidence;
            review.DecisionSummary = "Candidate is not cleared for compatibility review because " + string.Join("; ", missing) + ".";
            review.EvidenceSummary = $"Capacity is larger than the current system volume ({capacityGb:0.#} GB candidate vs {currentCapacityGiB:0.#} GiB current), but all verified fit/interface gates must also be satisfied.";
            return review;
        }

        // Reached only with a strictly larger capacity and all three confirmations true.
        review.Verdict = CandidateMatchVerdict.CompatibleCandidateForReview;
        review.DecisionSummary = "Candidate satisfies the storage checks GalnoNor can validate from the saved Ready requirement and the candidate-specific confirmations.";
        review.EvidenceSummary = $"Capacity is larger than the current system volume ({capacityGb:0.#} GB vs {currentCapacityGiB:0.#} GiB), and form factor, replacement connector/slot, and enclosure fit were confirmed against the saved verification.";
        return review;
    }

    public CandidateMatchReview EvaluateProcessorCandidate(
        HardwareUpgradeAdvisorResult result,
        string manufacturer,
        string model,
        bool supportListConfirmed,
        bool biosConfirmed,
        bool socketChipsetConfirmed,
        bool coolingConfirmed,
        bool powerConfirmed,
        string? notes)
    {
        // Uses the same gatekeeping order as the storage path, under the fixed category text
        // "Processor / Platform"; the requirement lookup ignores case.
        RequireReadyRequirement(result, "Processor / Platform");
        RequireCandidateName(manufacturer, model);
        var review = new CandidateMatchReview
        {
            HardwareFingerprint = RequireFingerprint(result),
            Category = "Processor / Platform",
            Manufacturer = manufacturer.Trim(),
            Model = model.Trim(),
            ProcessorSupportListConfirmed = supportListConfirmed,
            ProcessorBiosConfirmed = biosConfirmed,
            ProcessorSocketChipsetConfirmed = socketChipsetConfirmed,
            ProcessorCoolingConfirmed = coolingConfirmed,
            ProcessorPowerConfirmed = powerConfirmed,
            Notes = notes?.Trim() ?? string.Empty,
        };

        var missing = new List<string>();
        if (!supportListConfirmed) missing.Add("this exact processor model has not been confirmed on the verified official CPU support list");
        if (!biosConfirmed) missing.Add("the candidate-specific BIOS requirement has not been confirmed");
        if (!socketChipsetConfirmed) missing.Add("socket/chipset compatibility has not been confirmed for this candidate");
        if (!coolingConfirmed) missing.Add("cooler/mounting compatibility has not been confirmed for this candidate");
        if (!powerConfirmed) missing.Add("VRM/platform power suitability has not been confirmed for this candidate");
        // Processor candidates have no rejection path: any false flag among the five gives
        // NeedsMoreEvidence, and only all five true give CompatibleCandidateForReview.
        if (missing.Count > 0)
        {
            review.Verdict = CandidateMatchVerdict.NeedsMoreEvidence;
            review.DecisionSummary = "Candidate is not cleared for compatibility review because " + string.Join("; ", missing) + ".";
            review.EvidenceSummary = "GalnoNor has an evidence-based CPU/platform upgrade reason and a Ready verification profile, but each exact CPU candidate still requires target-specific support confirmation.";
            return review;
        }

        review.Verdict = CandidateMatchVerdict.CompatibleCandidateForReview;
        review.DecisionSummary = "Candidate satisfies the processor/platform checks recorded for this exact model.";
        review.EvidenceSummary = "The exact model was confirmed against the verified official support boundary, including BIOS, socket/chipset, cooling, and platform-power checks.";
        return review;
    }

    /// <summary>
    /// Evaluates a discovered candidate from its human-confirmed evidence alone: a gate counts as
    /// checked only while a CURRENT confirmation exists for it. The review carries the discovery
    /// provenance; it is not saved here.
    /// </summary>
    public CandidateMatchReview Evaluate(HardwareUpgradeAdvisorResult result, CandidateDiscoveryItem item)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(item);
        // A new confirmation service is created per call; the local function captures it along
        // with result and item, so each gate is queried once in the calls below.
        var confirmations = new CandidateEvidenceConfirmationService();
        bool Confirmed(CandidateEvidenceGate gate) => confirmations.IsGateCurrentlyConfirmed(result, item, gate);
        // This fixed text replaces any notes, so every review built from a discovered item carries
        // the same note.
        const string notes = "Evaluated from human-confirmed official-source evidence mappings.";

        CandidateMatchReview review;
        // Categories are compared here ignoring case; each evaluator then looks up its own Ready
        // requirement and throws if it is missing or not Ready. Any other category, such as Memory
        // or Graphics, throws InvalidOperationException.
        if (item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            review = EvaluateStorageCandidate(
                result, item.Manufacturer, item.Model, item.CapacityGb,
                Confirmed(CandidateEvidenceGate.StorageFormFactor),
                Confirmed(CandidateEvidenceGate.StorageConnector),
                Confirmed(CandidateEvidenceGate.StorageFit),
                notes);
        }
        else if (item.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            review = EvaluateProcessorCandidate(
                result, item.Manufacturer, item.Model,
                Confirmed(CandidateEvidenceGate.ProcessorSupportList),
                Confirmed(CandidateEvidenceGate.ProcessorBios),
                Confirmed(CandidateEvidenceGate.ProcessorSocketChipset),
                Confirmed(CandidateEvidenceGate.ProcessorCooling),
                Confirmed(CandidateEvidenceGate.ProcessorPower),
                notes);
        }
        else
        {
            throw new InvalidOperationException($"Candidate validation is not enabled for category '{item.Category}'.");
        }

        // Provenance is copied afterwards because the evaluators build the review from scratch and
        // never see the discovery item.
        review.DiscoveryItemId = item.Id;
        review.DiscoverySourceName = item.SourceName;
        review.DiscoverySourceObservedAt = item.SourceObservedAt;
        review.DiscoveryProductUrl = item.ProductUrl;
        return review;
    }

    public void SaveReview(HardwareUpgradeAdvisorResult result, CandidateMatchReview review)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(review);
        var fingerprint = RequireFingerprint(result);
        var store = LoadStore();
        // A fingerprint mismatch discards every earlier review and starts a new store for the
        // current hardware. Because LoadStore turns read errors into a fresh store, reviews in an
        // unreadable file are not carried over either.
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            store = new CandidateMatchReviewStore { HardwareFingerprint = fingerprint };
        }

        // The review is filed under the current fingerprint whatever value it held before.
        review.HardwareFingerprint = fingerprint;
        // Inserting at the front and then sorting by EvaluatedAt puts the newest first. The cap
        // keeps 100 and drops the oldest, so the new review is itself dropped if it is older than
        // all 100 kept.
        store.Reviews.Insert(0, review);
        store.Reviews = store.Reviews
            .OrderByDescending(item => item.EvaluatedAt)
            .Take(100)
            .ToList();
        // Local time with its offset, not UTC.
        store.UpdatedAt = DateTimeOffset.Now;
        WriteStore(store);
    }

    private static ExactPartCandidateRequirement RequireReadyRequirement(
        HardwareUpgradeAdvisorResult result,
        string category)
    {
        // The first requirement whose category matches, ignoring case, is used; any later
        // duplicate is never consulted.
        var requirement = result.CandidateRequirements.FirstOrDefault(item =>
            item.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        if (requirement is null) throw new InvalidOperationException(category + " does not have a candidate-search requirement.");
        // Any status other than ReadyForCandidateSearch blocks evaluation.
        if (requirement.Status != ExactPartCandidateStatus.ReadyForCandidateSearch)
        {
            throw new InvalidOperationException(category + " is not Ready for candidate search. Complete the verification gate first.");
        }
        return requirement;
    }

    private static string RequireFingerprint(HardwareUpgradeAdvisorResult result)
    {
        var fingerprint = result.VerificationProfile.HardwareFingerprint;
        // Null, empty and whitespace-only fingerprints throw, so every evaluated or saved review
        // carries a non-blank fingerprint.
        if (string.IsNullOrWhiteSpace(fingerprint)) throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again before evaluating candidates.");
        return fingerprint;
    }

    private static void RequireCandidateName(string manufacturer, string model)
    {
        // Each value is checked only for non-blank text; trimming happens when the review is
        // built.
        if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model)) throw new ArgumentException("Candidate manufacturer and model are required.");
    }

    private CandidateMatchReviewStore LoadStore()
    {
        // Any failure, whether I/O or malformed JSON, and a JSON null all yield an empty store, so
        // reading never throws.
        try
        {
            if (!File.Exists(_filePath)) return new CandidateMatchReviewStore();
            return JsonSerializer.Deserialize<CandidateMatchReviewStore>(File.ReadAllText(_filePath, Encoding.UTF8), JsonOptions) ?? new CandidateMatchReviewStore();
        }
        catch
        {
            return new CandidateMatchReviewStore();
        }
    }

    private void WriteStore(CandidateMatchReviewStore store)
    {
        var json = JsonSerializer.Serialize(store, JsonOptions);
        // The full content goes to a .tmp sibling first and is then moved over the target with
        // overwrite, so a failed write leaves the previous file in place.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, _filePath, true);
    }
}
