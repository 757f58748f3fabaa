/*
 * Flattens upgrade-advisor, evidence, confirmation and review models into plain records for a
 * decision package, and keeps a local store of discovered upgrade candidates.
 * CandidateDiscoveryService builds a discovery request for one category, or a prompt that wraps
 * it. It then imports JSON results, normalizes and deduplicates them, and saves them. Every public
 * service entry point first needs the result's hardware fingerprint to be non-blank. The request,
 * prompt and import paths also need a candidate requirement for the category whose status is
 * ReadyForSearch. All methods share one JSON store file under local application data, which holds
 * items for a single fingerprint. Archiving copies that store into a timestamped file and then
 * empties it, and archives can be listed later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Flat copy of one ExactPartCandidateRequirement for the exported package; Status carries the
/// requirement's display text, not its status value.
/// </summary>
public sealed class CandidateDecisionPackageRequirement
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
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Copies every field one to one; only Status is taken from StatusText instead of a same-named
    /// property.
    /// </summary>
    public static CandidateDecisionPackageRequirement From(ExactPartCandidateRequirement item)
        => new()
        {
            Category = item.Category,
            UpgradeReason = item.UpgradeReason,
            CurrentHardware = item.CurrentHardware,
            TargetRequirement = item.TargetRequirement,
            VerifiedFacts = item.VerifiedFacts,
            RequiredVerification = item.RequiredVerification,
            SearchGuard = item.SearchGuard,
            VerificationChecksCompleted = item.VerificationChecksCompleted,
            VerificationChecksRequired = item.VerificationChecksRequired,
            VerificationSource = item.VerificationSource,
            Status = item.StatusText
        };
}

/// <summary>
/// Per-category snapshot of the hardware verification profile, reduced to a one-line summary and
/// the category's notes.
/// </summary>
public sealed class CandidateDecisionPackageVerificationProfile
{
    public string Category { get; set; } = string.Empty;
    public string HardwareFingerprint { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; }
    public string VerificationSummary { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Only "Storage" and "Processor / Platform" (case-insensitive) get a real summary; for
    /// example, a storage profile with 2 of 3 checks done yields "2/3 storage verification checks
    /// complete. Form factor: …". Any other category gets a fixed message and keeps the empty Notes
    /// default.
    /// </summary>
    public static CandidateDecisionPackageVerificationProfile From(HardwareVerificationProfile profile, string category)
    {
        var summary = new CandidateDecisionPackageVerificationProfile
        {
            Category = category,
            HardwareFingerprint = profile.HardwareFingerprint,
            UpdatedAt = profile.UpdatedAt
        };

        // Storage is the only branch that adds form factor and connector text to the summary line.
        if (category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            summary.VerificationSummary = $"{profile.Storage.CompletedChecks}/{profile.Storage.RequiredChecks} storage verification checks complete. Form factor: {profile.Storage.PhysicalFormFactor}. Connector/slot: {profile.Storage.ConnectorSlotDetails}.";
            summary.Notes = profile.Storage.Notes;
            return summary;
        }

        if (category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            summary.VerificationSummary = $"{profile.Processor.CompletedChecks}/{profile.Processor.RequiredChecks} processor/platform verification checks complete.";
            summary.Notes = profile.Processor.Notes;
            return summary;
        }

        // Falling through here leaves Notes as the empty default, because neither sub-profile
        // applies.
        summary.VerificationSummary = "Category-specific verification snapshot unavailable.";
        return summary;
    }
}

/// <summary>
/// Evidence record for the package; SourceType is filled from the item's EvidenceType.
/// </summary>
public sealed class CandidateDecisionPackageEvidence
{
    public string EvidenceItemId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public DateTimeOffset ObservedAt { get; set; }
    public string Snippet { get; set; } = string.Empty;

    public static CandidateDecisionPackageEvidence From(CandidateEvidenceItem item)
        => new() { EvidenceItemId = item.Id, Title = item.Title, SourceType = item.EvidenceType, Url = item.Url, Domain = item.Domain, ObservedAt = item.ObservedAt, Snippet = item.Snippet };
}

/// <summary>
/// Extracted claim with its source URL, domain, content hash and observation time, so a reader can
/// check which source version the claim came from.
/// </summary>
public sealed class CandidateDecisionPackageClaim
{
    public string ClaimId { get; set; } = string.Empty;
    public string EvidenceItemId { get; set; } = string.Empty;
    public string ClaimType { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string EvidenceSnippet { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string SourceDomain { get; set; } = string.Empty;
    public string SourceContentHash { get; set; } = string.Empty;
    public DateTimeOffset ObservedAt { get; set; }
    public bool RequiresHumanConfirmation { get; set; }

    public static CandidateDecisionPackageClaim From(CandidateEvidenceClaim item)
        => new()
        {
            ClaimId = item.Id,
            EvidenceItemId = item.EvidenceItemId,
            ClaimType = item.ClaimType,
            Value = item.Value,
            EvidenceSnippet = item.EvidenceSnippet,
            SourceUrl = item.SourceUrl,
            SourceDomain = item.SourceDomain,
            SourceContentHash = item.SourceContentHash,
            ObservedAt = item.ObservedAt,
            RequiresHumanConfirmation = item.RequiresHumanConfirmation
        };
}

/// <summary>
/// Gate is stored as the ToString text of the item's Gate, beside the separate display text; Status
/// is taken from StatusDisplay.
/// </summary>
public sealed class CandidateDecisionPackageConfirmation
{
    public string ConfirmationId { get; set; } = string.Empty;
    public string Gate { get; set; } = string.Empty;
    public string GateDisplay { get; set; } = string.Empty;
    public string ClaimType { get; set; } = string.Empty;
    public string ClaimValue { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string SourceContentHash { get; set; } = string.Empty;
    public DateTimeOffset SourceObservedAt { get; set; }
    public DateTimeOffset ConfirmedAt { get; set; }
    public string ConfirmationMethod { get; set; } = string.Empty;

    public static CandidateDecisionPackageConfirmation From(CandidateEvidenceGateConfirmation item)
        => new()
        {
            ConfirmationId = item.Id,
            Gate = item.Gate.ToString(),
            GateDisplay = item.GateDisplay,
            ClaimType = item.ClaimType,
            ClaimValue = item.ClaimValue,
            Status = item.StatusDisplay,
            SourceUrl = item.SourceUrl,
            SourceContentHash = item.SourceContentHash,
            SourceObservedAt = item.SourceObservedAt,
            ConfirmedAt = item.ConfirmedAt,
            ConfirmationMethod = item.ConfirmationMethod
        };
}

/// <summary>
/// Review outcome plus the per-check storage and processor confirmation flags; Verdict is taken
/// from VerdictText.
/// </summary>
public sealed class CandidateDecisionPackageReview
{
    public string ReviewId { get; set; } = string.Empty;
    public DateTimeOffset EvaluatedAt { get; set; }
    public string Verdict { get; set; } = string.Empty;
    public string DecisionSummary { get; set; } = string.Empty;
    public string EvidenceSummary { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public double StorageCapacityGb { get; set; }
    public bool StorageFormFactorConfirmed { get; set; }
    public bool StorageConnectorConfirmed { get; set; }
    public bool StorageFitConfirmed { get; set; }
    public bool ProcessorSupportListConfirmed { get; set; }
    public bool ProcessorBiosConfirmed { get; set; }
    public bool ProcessorSocketChipsetConfirmed { get; set; }
    public bool ProcessorCoolingConfirmed { get; set; }
    public bool ProcessorPowerConfirmed { get; set; }

    public static CandidateDecisionPackageReview From(CandidateMatchReview item)
        => new()
        {
            ReviewId = item.Id,
            EvaluatedAt = item.EvaluatedAt,
            Verdict = item.VerdictText,
            DecisionSummary = item.DecisionSummary,
            EvidenceSummary = item.EvidenceSummary,
            Notes = item.Notes,
            StorageCapacityGb = item.StorageCapacityGb,
            StorageFormFactorConfirmed = item.StorageFormFactorConfirmed,
            StorageConnectorConfirmed = item.StorageConnectorConfirmed,
            StorageFitConfirmed = item.StorageFitConfirmed,
            ProcessorSupportListConfirmed = item.ProcessorSupportListConfirmed,
            ProcessorBiosConfirmed = item.ProcessorBiosConfirmed,
            ProcessorSocketChipsetConfirmed = item.ProcessorSocketChipsetConfirmed,
            ProcessorCoolingConfirmed = item.ProcessorCoolingConfirmed,
            ProcessorPowerConfirmed = item.ProcessorPowerConfirmed
        };
}

/// <summary>
/// Paths and counts of one exported package; it has no factory method, so every property is set by
/// whoever builds it.
/// </summary>
public sealed class CandidateDecisionPackageExportResult
{
    public string PackageId { get; set; } = string.Empty;
    public DateTimeOffset ExportedAt { get; set; }
    public string SnapshotStatus { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string JsonPath { get; set; } = string.Empty;
    public string TextPath { get; set; } = string.Empty;
    public string HashPath { get; set; } = string.Empty;
    public string ZipPath { get; set; } = string.Empty;
    public string FinalReviewVerdict { get; set; } = string.Empty;
    public int OfficialEvidenceCount { get; set; }
    public int ExtractedFactCount { get; set; }
    public int HumanConfirmedMappingCount { get; set; }
    public int StaleMappingCount { get; set; }
    public int WarningCount { get; set; }
}

/// <summary>
/// Holds only two paths as state; everything else is read from or written to disk on each call.
/// </summary>
public sealed class CandidateDiscoveryService
{
    /// <summary>
    /// Writes camelCase names and reads keys case-insensitively, so imported JSON matches whether
    /// its keys are "capacityGb" or "CapacityGb". The same options serve requests, the store and
    /// archives.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;
    private readonly string _archiveFolderPath;

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so building the
    /// service repeatedly is harmless.
    /// </summary>
    public CandidateDiscoveryService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor East Texas", "GalnoNor PC Optimizer");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "candidate-discoveries.json");
        _archiveFolderPath = Path.Combine(folder, "candidate-discovery-archives");
        Directory.CreateDirectory(_archiveFolderPath);
    }

    /// <summary>
    /// Fails with InvalidOperationException when the category has no Ready requirement or the
    /// fingerprint is blank. BuildSearchInstruction also fails for any category other than Storage
    /// or Processor / Platform. The request takes the requirement's own Category spelling, not the
    /// argument's.
    /// </summary>
    public string BuildDiscoveryRequestJson(HardwareUpgradeAdvisorResult result, string category)
    {
        var requirement = RequireReadyRequirement(result, category);
        var request = new CandidateDiscoveryRequest
        {
            CreatedAt = DateTimeOffset.Now,
            HardwareFingerprint = RequireFingerprint(result),
            Category = requirement.Category,
            UpgradeReason = requirement.UpgradeReason,
            CurrentHardware = requirement.CurrentHardware,
            TargetRequirement = requirement.TargetRequirement,
            VerifiedFacts = requirement.VerifiedFacts,
            VerificationEvidence = BuildVerificationEvidence(requirement.Category, result.VerificationProfile),
            SearchInstruction = BuildSearchInstruction(requirement.Category)
        };

        return JsonSerializer.Serialize(request, JsonOptions);
    }

    public IReadOnlyList<CandidateDiscoveryItem> ImportResultsJson(HardwareUpgradeAdvisorResult result, string expectedCategory, string json)
    {
        // Rejected before any lookup, so blank input never reaches the serializer.
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Discovery JSON is empty.");

        // The Ready check runs before parsing, so a category that is not Ready fails even when the
        // JSON is valid.
        var requirement = RequireReadyRequirement(result, expectedCategory);
        // Malformed JSON throws JsonException from Deserialize; a literal null document
        // deserializes to null and becomes this InvalidOperationException.
        var import = JsonSerializer.Deserialize<CandidateDiscoveryImport>(json, JsonOptions)
            ?? throw new InvalidOperationException("GalnoNor could not parse the discovery JSON.");

        // The import must name the same category as the Ready requirement, ignoring case; for
        // example, "storage" matches "Storage".
        if (!string.Equals(import.Category, requirement.Category, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Discovery category '{import.Category}' does not match the Ready requirement '{requirement.Category}'.");
        }

        if (import.Items is null || import.Items.Count == 0)
        {
            throw new InvalidOperationException("Discovery results contain no candidate items.");
        }

        var fingerprint = RequireFingerprint(result);
        // A blank provider name becomes "Imported provider"; the name is part of the identity key
        // whenever an item has a provider product id.
        var sourceName = string.IsNullOrWhiteSpace(import.SourceName) ? "Imported provider" : import.SourceName.Trim();
        var imported = new List<CandidateDiscoveryItem>();
        // Any item that fails a check throws out of the loop before SaveImportedItems, so one bad
        // item aborts the whole import and nothing is stored.
        foreach (var item in import.Items)
        {
            RequireCandidateIdentity(item);
            // Incoming Id and Category values are ignored: each item gets a fresh GUID and the
            // requirement's category. An unset ObservedAt becomes the import time, negative
            // capacity is clamped to 0, and null optional strings become empty.
            var normalized = new CandidateDiscoveryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                HardwareFingerprint = fingerprint,
                ImportedAt = DateTimeOffset.Now,
                SourceObservedAt = import.ObservedAt == default ? DateTimeOffset.Now : import.ObservedAt,
                Category = requirement.Category,
                SourceName = sourceName,
                ProviderProductId = item.ProviderProductId?.Trim() ?? string.Empty,
                RetailerName = item.RetailerName?.Trim() ?? string.Empty,
                Manufacturer = item.Manufacturer.Trim(),
                Model = item.Model.Trim(),
                CapacityGb = Math.Max(0, item.CapacityGb),
                FormFactor = item.FormFactor?.Trim() ?? string.Empty,
                ConnectorOrInterface = item.ConnectorOrInterface?.Trim() ?? string.Empty,
                PriceText = item.PriceText?.Trim() ?? string.Empty,
                ProductUrl = item.ProductUrl?.Trim() ?? string.Empty,
                SourceUrl = item.SourceUrl?.Trim() ?? string.Empty,
                Notes = item.Notes?.Trim() ?? string.Empty
            };

            // Runs after clamping, so a storage item sent with capacity -5 ends at 0 and is
            // rejected here.
            ValidateCategoryFields(normalized);
            imported.Add(normalized);
        }

        SaveImportedItems(fingerprint, imported);
        return imported;
    }

    /// <summary>
    /// Items saved under another fingerprint are never returned. Sorting newest first before
    /// grouping keeps the newest item per identity key, and at most 100 are shown out of the 200
    /// the store may hold.
    /// </summary>
    public IReadOnlyList<CandidateDiscoveryItem> LoadItems(HardwareUpgradeAdvisorResult result)
    {
        var fingerprint = RequireFingerprint(result);
        var store = LoadStore();
        return string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal)
            ? store.Items
                .OrderByDescending(item => item.ImportedAt)
                .GroupBy(BuildCandidateIdentityKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(100)
                .ToList()
            : Array.Empty<CandidateDiscoveryItem>();
    }

    /// <summary>
    /// Throws when the store belongs to another fingerprint or has no items, so an empty archive is
    /// never written.
    /// </summary>
    public string ArchiveAndClearCurrent(HardwareUpgradeAdvisorResult result)
    {
        var fingerprint = RequireFingerprint(result);
        var store = LoadStore();
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal) || store.Items.Count == 0)
        {
            throw new InvalidOperationException("There are no current discovery results to archive.");
        }

        // Archive names have one-second resolution, for example
        // candidate-discoveries-20240101-093000.json, which matches the pattern that the archive
        // listing searches for.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var archivePath = Path.Combine(_archiveFolderPath, $"candidate-discoveries-{stamp}.json");
        var archiveJson = JsonSerializer.Serialize(store, JsonOptions);
        // The archive is written before the store is cleared; if this write throws, the current
        // items remain in place.
        File.WriteAllText(archivePath, archiveJson, Encoding.UTF8);

        var cleared = new CandidateDiscoveryStore
        {
            HardwareFingerprint = fingerprint,
            UpdatedAt = DateTimeOffset.Now,
            Items = new List<CandidateDiscoveryItem>()
        };
        // The cleared store keeps the fingerprint, so later loads match it and return an empty
        // list.
        WriteStore(cleared);
        return archivePath;
    }

    public string ArchiveFolderPath => _archiveFolderPath;

    /// <summary>
    /// Counts matching file names only, so unreadable archives are included in the count.
    /// </summary>
    public int ArchivedSnapshotCount =>
        Directory.Exists(_archiveFolderPath)
            ? Directory.EnumerateFiles(_archiveFolderPath, "candidate-discoveries-*.json").Count()
            : 0;

    /// <summary>
    /// Archived discovery lists, newest first. A damaged archive is still listed, with its summary
    /// saying it could not be read.
    /// </summary>
    public IReadOnlyList<ArchivedCandidateDiscoverySnapshot> GetArchivedSnapshots()
    {
        // No archive folder yields an empty list instead of an exception.
        if (!Directory.Exists(_archiveFolderPath))
            return Array.Empty<ArchivedCandidateDiscoverySnapshot>();

        var snapshots = new List<ArchivedCandidateDiscoverySnapshot>();
        // Read, access and JSON errors are swallowed for each file, so one damaged archive does
        // not stop the listing. Such a file falls back to its last write time, zero items, no
        // categories and IsReadable false.
        foreach (var path in Directory.EnumerateFiles(_archiveFolderPath, "candidate-discoveries-*.json"))
        {
            CandidateDiscoveryStore? store = null;
            try
            {
                store = JsonSerializer.Deserialize<CandidateDiscoveryStore>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }

            snapshots.Add(new ArchivedCandidateDiscoverySnapshot
            {
                FilePath = path,
                ArchivedAt = store?.UpdatedAt ?? new DateTimeOffset(File.GetLastWriteTime(path)),
                ItemCount = store?.Items.Count ?? 0,
                Categories = store?.Items.Select(item => item.Category).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [],
                IsReadable = store is not null
            });
        }

        // Sorted after all files are read, because enumeration order is not by date.
        return snapshots.OrderByDescending(snapshot => snapshot.ArchivedAt).ToList();
    }

    /// <summary>
    /// A prompt for a general AI assistant: the Ready-only discovery request plus the exact JSON
    /// shape ImportResultsJson accepts.
    /// </summary>
    public string CreatePrompt(HardwareUpgradeAdvisorResult result, string category)
    {
        // Building the request first makes the prompt fail for a category that is not Ready,
        // before any example is produced.
        var requestJson = BuildDiscoveryRequestJson(result, category);
        var example = JsonSerializer.Serialize(new CandidateDiscoveryImport
        {
            Category = category,
            SourceName = "<name of the assistant or site used>",
            ObservedAt = DateTimeOffset.Now,
            Items =
            {
                new CandidateDiscoveryItem
                {
                    // Left empty because ImportResultsJson assigns its own Id to every item.
                    Id = string.Empty,
                    Manufacturer = "<manufacturer>",
                    Model = "<exact model / part number>",
                    CapacityGb = category.Equals("Storage", StringComparison.OrdinalIgnoreCase) ? 1000 : 0,
                    FormFactor = "<form factor>",
                    ConnectorOrInterface = "<connector / interface>",
                    PriceText = "<current price text>",
                    ProductUrl = "<direct product detail URL>",
                    SourceUrl = "<URL the facts came from>",
                    Notes = "<confidence (high/medium/low) and why>"
                }
            }
        }, JsonOptions);

        // Joined with the platform newline, so the prompt is one text block that ends with the
        // example answer shape.
        return string.Join(Environment.NewLine, new[]
        {
            $"Find current {category} upgrade candidates for the PC described in the request below.",
            "Rules:",
            "- Stay inside the verified requirement; do not claim compatibility, GalnoNor validates every candidate separately.",
            "- Give a direct product detail URL and the source URL for every item.",
            "- State your confidence for each item in its notes.",
            "- Answer with JSON only, in exactly the shape of the example; no other text.",
            string.Empty,
            "Request:",
            requestJson,
            string.Empty,
            "Answer shape (example):",
            example
        });
    }

    /// <summary>
    /// Takes the first requirement whose category matches ignoring case. It throws separately for a
    /// missing requirement and for one whose status is not ReadyForSearch.
    /// </summary>
    private static ExactPartCandidateRequirement RequireReadyRequirement(HardwareUpgradeAdvisorResult result, string category)
    {
        var requirement = result.CandidateRequirements
            .FirstOrDefault(item => item.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

        if (requirement is null)
        {
            throw new InvalidOperationException($"{category} does not have a candidate-search requirement.");
        }

        if (requirement.Status != ExactPartCandidateRequirementStatus.ReadyForSearch)
        {
            throw new InvalidOperationException($"{category} is not Ready for candidate search. Candidate discovery is blocked until verification is complete.");
        }

        return requirement;
    }

    /// <summary>
    /// Every public entry point goes through this check, so a blank fingerprint stops work before
    /// the store is touched.
    /// </summary>
    private static string RequireFingerprint(HardwareUpgradeAdvisorResult result)
    {
        var fingerprint = result.VerificationProfile.HardwareFingerprint;
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");
        }

        return fingerprint;
    }

    /// <summary>
    /// A JSON null entry in the items array arrives as a null item and is rejected here too.
    /// </summary>
    private static void RequireCandidateIdentity(CandidateDiscoveryItem item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Manufacturer) || string.IsNullOrWhiteSpace(item.Model))
        {
            throw new InvalidOperationException("Every discovered candidate must include manufacturer and model.");
        }
    }

    /// <summary>
    /// Only storage candidates must carry a capacity; other categories pass with capacity 0.
    /// </summary>
    private static void ValidateCategoryFields(CandidateDiscoveryItem item)
    {
        if (item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase) && item.CapacityGb <= 0)
        {
            throw new InvalidOperationException($"Storage candidate '{item.CandidateDisplay}' must include capacityGb.");
        }
    }

    /// <summary>
    /// Adds a line only for checks marked verified. Form factor and connector lines also need
    /// non-blank text, and a category outside the two branches returns an empty list.
    /// </summary>
    private static List<string> BuildVerificationEvidence(string category, HardwareVerificationProfile verification)
    {
        var lines = new List<string>();
        if (category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            if (verification.Storage.PhysicalFormFactorVerified && !string.IsNullOrWhiteSpace(verification.Storage.PhysicalFormFactor)) lines.Add("Verified physical form factor: " + verification.Storage.PhysicalFormFactor);
            if (verification.Storage.ReplacementConnectorSlotVerified && !string.IsNullOrWhiteSpace(verification.Storage.ConnectorSlotDetails)) lines.Add("Verified replacement connector/slot: " + verification.Storage.ConnectorSlotDetails);
            if (verification.Storage.EnclosureFitVerified) lines.Add("Verified enclosure/mounting fit.");
            if (!string.IsNullOrWhiteSpace(verification.Storage.Notes)) lines.Add("Verification notes/source: " + verification.Storage.Notes);
            return lines;
        }

        if (category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            if (verification.Processor.OfficialCpuSupportListVerified) lines.Add("Official motherboard CPU support list verified.");
            if (verification.Processor.SocketChipsetVerified) lines.Add("Socket/chipset compatibility boundary verified.");
            if (verification.Processor.RequiredBiosVerified) lines.Add("Required BIOS compatibility boundary verified.");
            if (verification.Processor.CoolerFitVerified) lines.Add("Cooler/mounting compatibility boundary verified.");
            if (verification.Processor.PlatformPowerVerified) lines.Add("VRM/platform power boundary verified.");
            if (!string.IsNullOrWhiteSpace(verification.Processor.Notes)) lines.Add("Verification notes/source: " + verification.Processor.Notes);
        }

        return lines;
    }

    /// <summary>
    /// Unsupported categories throw here, which is how discovery stays limited to storage and
    /// processor requests.
    /// </summary>
    private static string BuildSearchInstruction(string category)
    {
        if (category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            return "Discover current storage candidates only. Prefer manufacturer or reputable retailer data with model/part number, capacity, physical form factor, connector/interface, current price text, and source URL. Do not declare compatibility; GalnoNor performs a separate manual candidate-validation step.";
        }

        if (category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            return "Discover current processor candidates only within the supplied verified platform requirement. Include exact manufacturer/model, source URL, and any support-list or BIOS evidence as notes. Do not declare compatibility; GalnoNor performs a separate manual candidate-validation step.";
        }

        throw new InvalidOperationException($"Candidate discovery is not enabled for category '{category}'.");
    }

    /// <summary>
    /// Loads with forWrite true, so a read failure throws instead of silently replacing saved
    /// items. A store for a different fingerprint is discarded in favour of an empty one.
    /// </summary>
    private void SaveImportedItems(string fingerprint, IReadOnlyList<CandidateDiscoveryItem> imported)
    {
        var store = LoadStore(forWrite: true);
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            store = new CandidateDiscoveryStore { HardwareFingerprint = fingerprint };
        }

        // Each item removes every stored entry with its key and then goes to the front, so a later
        // duplicate in the same batch replaces an earlier one. For example, two items with key
        // "storage|ab|x100" leave only the second.
        foreach (var item in imported)
        {
            var identityKey = BuildCandidateIdentityKey(item);
            store.Items.RemoveAll(existing => string.Equals(BuildCandidateIdentityKey(existing), identityKey, StringComparison.OrdinalIgnoreCase));
            store.Items.Insert(0, item);
        }

        // Dedupes again across the whole list, newest first, and caps storage at 200 items.
        store.Items = store.Items
            .OrderByDescending(item => item.ImportedAt)
            .GroupBy(BuildCandidateIdentityKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(200)
            .ToList();
        store.UpdatedAt = DateTimeOffset.Now;
        WriteStore(store);
    }

    /// <summary>
    /// With a provider product id, the key is category|source|providerId, so the same product from
    /// two sources counts twice. Without one, it is category|manufacturer|model; for example,
    /// "Storage", "Ab", " X-100 Pro" gives "storage|ab|x100pro".
    /// </summary>
    private static string BuildCandidateIdentityKey(CandidateDiscoveryItem item)
    {
        var providerId = Normalize(item.ProviderProductId);
        return string.IsNullOrWhiteSpace(providerId)
            ? string.Join("|", Normalize(item.Category), Normalize(item.Manufacturer), Normalize(item.Model))
            : string.Join("|", Normalize(item.Category), Normalize(item.SourceName), providerId);
    }

    /// <summary>
    /// Keeps only letters and digits after lower-casing, so "X-100" and "x 100" normalize to the
    /// same "x100"; a null or blank value gives an empty string.
    /// </summary>
    internal static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private CandidateDiscoveryStore LoadStore(bool forWrite = false)
    {
        try
        {
            // A missing file means an empty store. A parse failure in this block is also
            // treated as an empty store, and the next write replaces the file; so is a read
            // failure, except before a write, where it is thrown so the saved items stay.
            if (!File.Exists(_filePath)) return new CandidateDiscoveryStore();
            var json = File.ReadAllText(_filePath, Encoding.UTF8);
            // A literal null document deserializes to null and is replaced by an empty store.
            return JsonSerializer.Deserialize<CandidateDiscoveryStore>(json, JsonOptions) ?? new CandidateDiscoveryStore();
        }
        catch (Exception ex) when (!forWrite || ex is JsonException)
        {
            return new CandidateDiscoveryStore();
        }
    }

    /// <summary>
    /// Writes a .tmp file and then moves it over the store with overwrite. A failure during the
    /// write leaves the previous store file untouched instead of half-written.
    /// </summary>
    private void WriteStore(CandidateDiscoveryStore store)
    {
        var json = JsonSerializer.Serialize(store, JsonOptions);
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, _filePath, true);
    }
}

/// <summary>
/// One archived discovery list file, as listed in the page's archive panel.
/// </summary>
public sealed class ArchivedCandidateDiscoverySnapshot
{
    /// <summary>
    /// Full path of the archive file; the same value is used when the archive is opened again.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Store UpdatedAt for readable archives; the file's last write time otherwise.
    /// </summary>
    public DateTimeOffset ArchivedAt { get; set; }
    public int ItemCount { get; set; }
    public List<string> Categories { get; set; } = [];
    /// <summary>
    /// Defaults to true; the listing sets it to false when the archive could not be read or parsed.
    /// </summary>
    public bool IsReadable { get; set; } = true;

    /// <summary>
    /// The "g" format uses the current culture's short date and short time, in local time.
    /// </summary>
    public string LocalTimestampText => ArchivedAt.LocalDateTime.ToString("g");

    /// <summary>
    /// Adds the plural "s" for every count except 1, so 0 gives "0 archived discovery results" and
    /// 1 gives "1 archived discovery result".
    /// </summary>
    public string SummaryText => IsReadable
        ? $"{ItemCount} archived discovery result{(ItemCount == 1 ? string.Empty : "s")}"
        : "Archive file could not be read";

    /// <summary>
    /// Unreadable and empty archives both have no categories, so both show "No categories".
    /// </summary>
    public string ResultClassText => Categories.Count == 0 ? "No categories" : string.Join(", ", Categories);
}
