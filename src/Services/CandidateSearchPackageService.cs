/*
 * Builds a candidate-search package from the assessment's requirements whose status is Ready, and
 * renders it both as indented camelCase JSON and as a plain-text report. BuildPackage filters the
 * Ready requirements. BuildPackageItem copies each requirement's text and adds category-specific
 * evidence lines, notes and a search instruction from the verification profile. Export builds the
 * package once and writes both renderings under a shared timestamped name in a folder under local
 * application data, each through a temporary sibling that is then moved into place.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class CandidateSearchPackageService
{
    /// <summary>
    /// Created in the constructor, so Export can write without checking for the folder.
    /// </summary>
    private readonly string _exportFolder;
    /// <summary>
    /// CamelCase names apply to the exported JSON only; the text report is assembled by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public CandidateSearchPackageService()
    {
        _exportFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor East Texas",
            "GalnoNor PC Optimizer",
            "candidate-search-packages");
        Directory.CreateDirectory(_exportFolder);
    }

    public CandidateSearchPackage BuildPackage(HardwareUpgradeAdvisorResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Filtering keeps the order of the assessment's requirement list and leaves out every
        // other status.
        var readyRequirements = result.CandidateRequirements
            .Where(item => item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch)
            .ToList();
        // An assessment with no Ready category throws instead of producing an empty package.
        if (readyRequirements.Count == 0)
        {
            throw new InvalidOperationException("No hardware categories are currently Ready for candidate search.");
        }

        // The fingerprint is copied as is, without the blank check the match service applies.
        var package = new CandidateSearchPackage
        {
            CreatedAt = DateTimeOffset.Now,
            AssessmentAnalyzedAt = result.AnalyzedAt,
            HardwareFingerprint = result.VerificationProfile.HardwareFingerprint,
        };

        // A Ready requirement whose category BuildPackageItem does not handle throws and aborts
        // the whole package.
        foreach (var requirement in readyRequirements)
        {
            package.Items.Add(BuildPackageItem(requirement, result.VerificationProfile));
        }

        return package;
    }

    public CandidateSearchExportResult Export(HardwareUpgradeAdvisorResult result)
    {
        var package = BuildPackage(result);
        // Names have one-second resolution: two exports in the same second get the same names, and
        // the overwriting move makes the later replace the earlier.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var baseName = "galnonor-candidate-search-" + timestamp;
        var jsonPath = Path.Combine(_exportFolder, baseName + ".json");
        var textPath = Path.Combine(_exportFolder, baseName + ".txt");

        var json = JsonSerializer.Serialize(package, JsonOptions);
        var text = BuildHumanReadablePackage(package);
        // The JSON is written before the text, so if the second write fails, the JSON file already
        // exists on its own.
        WriteAtomically(jsonPath, json);
        WriteAtomically(textPath, text);

        // ExportedAt is read after both writes, so it is later than the package's CreatedAt.
        return new CandidateSearchExportResult
        {
            JsonPath = jsonPath,
            TextPath = textPath,
            ReadyItemCount = package.ReadyItemCount,
            ExportedAt = DateTimeOffset.Now,
        };
    }

    /// <summary>
    /// Builds a fresh package on every call, so it throws under the same conditions as
    /// BuildPackage.
    /// </summary>
    public string BuildHumanReadablePackage(HardwareUpgradeAdvisorResult result)
        => BuildHumanReadablePackage(BuildPackage(result));

    public string BuildHumanReadablePackage(CandidateSearchPackage package)
    {
        var builder = new StringBuilder();
        builder.AppendLine("GALNONOR PC OPTIMIZER - CANDIDATE SEARCH PACKAGE");
        builder.AppendLine("================================================");
        builder.AppendLine();
        builder.AppendLine($"Schema: {package.SchemaVersion}");
        // Both times are converted to local time and shown in the current culture's short date and
        // time pattern.
        builder.AppendLine($"Created: {package.CreatedAt.LocalDateTime:g}");
        builder.AppendLine($"Assessment analyzed: {package.AssessmentAnalyzedAt.LocalDateTime:g}");
        builder.AppendLine($"Ready requirements: {package.ReadyItemCount}");
        builder.AppendLine();
        builder.AppendLine("SAFETY GATE");
        builder.AppendLine("Only requirements whose status was Ready for candidate search are included.");
        builder.AppendLine("Blocked and Needs verification categories are excluded from this package.");
        builder.AppendLine("This package authorizes candidate research only; it does not authorize purchase, installation, BIOS changes, driver changes, or hardware modification.");
        builder.AppendLine();

        foreach (var item in package.Items)
        {
            builder.AppendLine(item.Category.ToUpperInvariant());
            // The underline is at least 8 dashes: "Memory" (6 letters) gets 8, and "Processor /
            // Platform" (20) gets 20.
            builder.AppendLine(new string('-', Math.Max(8, item.Category.Length)));
            builder.AppendLine($"Upgrade reason: {item.UpgradeReason}");
            builder.AppendLine($"Current hardware: {item.CurrentHardware}");
            builder.AppendLine($"Target requirement: {item.TargetRequirement}");
            builder.AppendLine($"Verified facts: {item.VerifiedFacts}");
            builder.AppendLine($"Verification: {item.VerificationSummary}");
            // The evidence heading and its list are left out when there are no evidence lines, and
            // notes are left out when blank.
            if (item.VerificationEvidence.Count > 0)
            {
                builder.AppendLine("Verification evidence:");
                foreach (var evidence in item.VerificationEvidence)
                {
                    builder.AppendLine($"  - {evidence}");
                }
            }
            if (!string.IsNullOrWhiteSpace(item.VerificationNotes))
            {
                builder.AppendLine($"Verification notes/source: {item.VerificationNotes}");
            }
            builder.AppendLine($"Candidate-search instruction: {item.SearchInstruction}");
            builder.AppendLine();
        }

        builder.AppendLine("END OF PACKAGE");
        return builder.ToString();
    }

    /// <summary>
    /// Category strings must match these literals exactly, with case, even though readiness lookup
    /// elsewhere ignores case. Each helper sets the item's SearchInstruction.
    /// </summary>
    private static CandidateSearchPackageItem BuildPackageItem(
        ExactPartCandidateRequirement requirement,
        HardwareVerificationProfile verification)
    {
        // The summary is a count pair, such as "4/5 required checks completed"; it is copied as
        // text and not checked against the Ready status.
        var item = new CandidateSearchPackageItem
        {
            Category = requirement.Category,
            UpgradeReason = requirement.UpgradeReason,
            CurrentHardware = requirement.CurrentHardware,
            TargetRequirement = requirement.TargetRequirement,
            VerifiedFacts = requirement.VerifiedFacts,
            VerificationSource = requirement.VerificationSource,
            VerificationSummary = $"{requirement.VerificationChecksCompleted}/{requirement.VerificationChecksRequired} required checks completed",
        };

        // Each helper receives only the matching section of the verification profile and fills
        // that item's evidence, notes and instruction.
        switch (requirement.Category)
        {
            case "Memory":
                AddMemoryVerification(item, verification.Memory);
                break;
            case "Storage":
                AddStorageVerification(item, verification.Storage);
                break;
            case "Processor / Platform":
                AddProcessorVerification(item, verification.Processor);
                break;
            case "Graphics":
                AddGraphicsVerification(item, verification.Graphics);
                break;
            default:
                throw new InvalidOperationException("Unsupported candidate-search category: " + requirement.Category);
        }

        return item;
    }

    private static void AddMemoryVerification(CandidateSearchPackageItem item, MemoryVerification verification)
    {
        item.VerificationEvidence.Add("Official motherboard/OEM memory support limits verified.");
        item.VerificationEvidence.Add("Supported DIMM organization/timing requirements verified.");
        item.VerificationEvidence.Add("Target module compatibility verified against manufacturer guidance.");
        // Memory evidence is fixed text; only the notes come from the verification data.
        item.VerificationNotes = verification.Notes;
        item.SearchInstruction = "Find memory module candidates only within the verified motherboard/OEM memory support limits, DIMM organization, and timing requirements. Reject candidates that conflict with any verified capacity, organization, timing, or manufacturer compatibility requirement.";
    }

    private static void AddStorageVerification(CandidateSearchPackageItem item, StorageVerification verification)
    {
        // Storage evidence embeds the verified form-factor and connector text, so the search is
        // pinned to those stored values.
        item.VerificationEvidence.Add("Physical form factor verified: " + verification.PhysicalFormFactor);
        item.VerificationEvidence.Add("Replacement connector/slot verified: " + verification.ConnectorSlotDetails);
        item.VerificationEvidence.Add("Enclosure/mounting fit verified.");
        item.VerificationNotes = verification.Notes;
        item.SearchInstruction = "Find candidate system SSDs that match the verified physical form factor and replacement connector/slot, provide more usable capacity than the current system drive, and preserve the intended Windows boot/system role. Reject candidates that conflict with any verified fit or interface requirement.";
    }

    private static void AddProcessorVerification(CandidateSearchPackageItem item, ProcessorPlatformVerification verification)
    {
        // Processor evidence is fixed text covering the five platform checks; only the notes come
        // from the verification data.
        item.VerificationEvidence.Add("Official motherboard CPU support list verified.");
        item.VerificationEvidence.Add("Socket/chipset compatibility verified.");
        item.VerificationEvidence.Add("Required BIOS revision verified.");
        item.VerificationEvidence.Add("Cooler/mounting compatibility verified.");
        item.VerificationEvidence.Add("VRM/platform power requirements verified.");
        item.VerificationNotes = verification.Notes;
        item.SearchInstruction = "Find CPU/platform candidates only within the verified motherboard/BIOS support boundary unless the candidate is explicitly presented as a full platform replacement. Do not infer unsupported socket, chipset, BIOS, cooling, or power compatibility.";
    }

    private static void AddGraphicsVerification(CandidateSearchPackageItem item, GraphicsVerification verification)
    {
        // Wattage and length are inserted as stored, giving lines such as "PSU capacity verified:
        // 750 W" and "Maximum verified card length: 320 mm".
        item.VerificationEvidence.Add($"PSU capacity verified: {verification.PsuWatts} W");
        item.VerificationEvidence.Add("PCIe power connectors verified: " + verification.PciePowerConnectorDetails);
        item.VerificationEvidence.Add($"Maximum verified card length: {verification.MaxCardLengthMm} mm");
        item.VerificationEvidence.Add("Motherboard slot layout/slot width verified.");
        item.VerificationNotes = verification.Notes;
        item.SearchInstruction = "Find graphics card candidates that fit within the verified PSU capacity, PCIe power connectors, maximum card length, and motherboard slot layout/slot width. Reject candidates that conflict with any verified power, fit, or slot requirement.";
    }

    private static void WriteAtomically(string path, string content)
    {
        // Uses the same temp-then-move pattern as the review store: content reaches the target
        // path only after a complete write to the path plus ".tmp".
        var temp = path + ".tmp";
        File.WriteAllText(temp, content, Encoding.UTF8);
        File.Move(temp, path, true);
    }
}
