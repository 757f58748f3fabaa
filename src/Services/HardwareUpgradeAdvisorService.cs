/*
 * Turns a hardware inventory and saved performance history into upgrade advice for memory,
 * storage, processor and graphics. It also adds per-area compatibility notes and gated exact-part
 * search requirements. AnalyzeAsync runs the stages in a fixed order: collect inventory, build one
 * performance-evidence snapshot from recent samples and 30-day incidents, evaluate the four areas
 * into findings, overlay compatibility assessments onto those findings, load saved verification
 * progress, then derive one candidate requirement per area. Each requirement's status depends on
 * both the finding's upgrade flag and the verification checks. Apart from
 * BuildPerformanceEvidence, which reads through the instance's history, pressure and incident
 * services, the helpers are static and work only on their arguments.
 */
using GalnoNor.Optimizer.Models;



namespace GalnoNor.Optimizer.Services;



/// <summary>
/// Keeps no analysis results between calls; its only fields are the service objects it delegates
/// to, so each AnalyzeAsync call rebuilds everything from a fresh inventory.
/// </summary>
public sealed class HardwareUpgradeAdvisorService

{

    /// <summary>
    /// Binary gibibyte, 1,073,741,824 bytes. It converts TotalMemoryBytes into the GiB figure that
    /// EvaluateMemory compares against its 8 and 16 thresholds.
    /// </summary>
    private const ulong OneGiB = 1024UL * 1024UL * 1024UL;
    /// <summary>
    /// The inventory and verification services are used directly by AnalyzeAsync; the history,
    /// pressure and incident services are read only inside BuildPerformanceEvidence.
    /// </summary>
    private readonly SystemInformationService _systemInformationService = new();
    private readonly PerformanceHistoryService _performanceHistoryService = new();
    private readonly PerformancePressureService _performancePressureService = new();
    private readonly PerformanceIncidentService _performanceIncidentService = new();
    private readonly HardwareVerificationService _verificationService = new();

    /// <summary>
    /// Produces the complete advisor result in one pass. A progress line is reported before each
    /// stage. Cancellation is checked after inventory collection and before each of the four
    /// evaluations; the compatibility, verification and candidate stages that follow run without
    /// further checks. Every step after the evaluations finds a finding by its Category text rather
    /// than by list position.
    /// </summary>
    public async Task<HardwareUpgradeAdvisorResult> AnalyzeAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("Collecting hardware inventory...");
        // The only awaited step; both the progress reporter and the token are forwarded to the
        // inventory collector.
        var inventory = await _systemInformationService.CollectAsync(progress, cancellationToken);

        // Stops before any evidence is read if cancellation was requested while the inventory was
        // being collected.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Reviewing saved performance evidence...");
        // One evidence snapshot is shared by the memory and processor evaluations. Storage and
        // graphics decisions use inventory alone.
        var evidence = BuildPerformanceEvidence();

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Evaluating memory...");
        // The list always grows in the order Memory, Storage, Processor, Graphics, so each
        // analysis yields exactly four findings, one per category.
        var findings = new List<HardwareUpgradeFinding>
        {
            EvaluateMemory(inventory, evidence)
        };

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Evaluating storage...");
        findings.Add(EvaluateStorage(inventory));

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Evaluating processor...");
        findings.Add(EvaluateProcessor(inventory, evidence));

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Evaluating graphics...");
        findings.Add(EvaluateGraphics(inventory));

        progress?.Report("Evaluating upgrade compatibility...");
        // Assessments come from inventory only. ApplyCompatibilityGuidance then writes their
        // confidence, readiness and next check into the findings in place, so it must run after
        // all four findings exist and before the result is assembled.
        var compatibilityAssessments = BuildCompatibilityAssessments(inventory);
        ApplyCompatibilityGuidance(findings, compatibilityAssessments);
        var (compatibilityReadiness, compatibilitySummary) =
            BuildCompatibilitySummary(compatibilityAssessments);

        progress?.Report("Loading verification workflow state...");
        // The verification profile supplies the completed and required check counts for each area.
        // It has to be loaded before the candidate requirements, because its IsComplete flags
        // decide between NeedsVerification and ReadyForCandidateSearch.
        var verificationProfile = _verificationService.LoadForInventory(inventory);
        progress?.Report("Preparing exact-part candidate requirements...");
        var candidateRequirements =
            BuildCandidateRequirements(inventory, findings, verificationProfile);
        var candidateReadinessSummary =
            BuildCandidateReadinessSummary(candidateRequirements);

        // Max ranks findings by the priority enum's underlying values. The list always holds four
        // findings, so Max always has input. Any value outside High, Moderate and Low, such as
        // None, falls to the default text.
        var highestPriority = findings.Max(item => item.Priority);
        // Counts upgrade candidates regardless of priority. In the evaluators below, a
        // Low-priority finding is never a candidate. For example, 12 GiB of RAM with no pressure
        // gives a Low, non-candidate memory finding. If the other areas have no need,
        // overallOpportunity is then "Low" while upgradeCount is 0 and the no-clear-need summary
        // is chosen.
        var upgradeCount = findings.Count(item => item.IsUpgradeCandidate);
        var overallOpportunity = highestPriority switch
        {
            HardwareUpgradePriority.High => "High",
            HardwareUpgradePriority.Moderate => "Moderate",
            HardwareUpgradePriority.Low => "Low",
            _ => "No clear upgrade need"
        };

        // For the pluralisation, one candidate reads "1 hardware area" and two read "2 hardware
        // areas".
        var overallSummary = upgradeCount == 0
            ? "GalnoNor did not find a clear hardware upgrade need from current inventory and measured performance evidence. GalnoNor can prepare discovery requests and import provider results, but it does not rank, purchase, or automatically approve products."
            : $"GalnoNor identified {upgradeCount} hardware area{(upgradeCount == 1 ? "" : "s")} worth reviewing. " +
              "Controlled discovery is available for Ready Storage and Processor requirements. Imported discoveries remain untrusted until each exact model passes manual candidate validation.";

        progress?.Report("Hardware upgrade analysis ready.");

        return new HardwareUpgradeAdvisorResult
        {
            AnalyzedAt = DateTimeOffset.Now,
            Inventory = inventory,
            Findings = findings,
            PerformanceEvidence = evidence,
            CompatibilityAssessments = compatibilityAssessments,
            CompatibilityReadiness = compatibilityReadiness,
            CompatibilitySummary = compatibilitySummary,
            CandidateRequirements = candidateRequirements,
            VerificationProfile = verificationProfile,
            CandidateReadinessSummary = candidateReadinessSummary,
            OverallOpportunity = overallOpportunity,
            OverallSummary = overallSummary
        };
    }

    /// <summary>
    /// Always returns four requirements in the order Memory, Storage, Processor / Platform,
    /// Graphics. Each is fed by the finding of the matching category and the matching section of
    /// the verification profile.
    /// </summary>
    private static List<ExactPartCandidateRequirement> BuildCandidateRequirements(
        SystemInformationResult inventory,
        IReadOnlyList<HardwareUpgradeFinding> findings,
        HardwareVerificationProfile verification)
    {
        var requirements = new List<ExactPartCandidateRequirement>();

        // Findings are matched by category name ignoring case. A category with no finding arrives
        // at its builder as null, and the builder treats null as no established upgrade need.
        var memoryFinding = findings.FirstOrDefault(item =>
            item.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase));
        var storageFinding = findings.FirstOrDefault(item =>
            item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase));
        // Findings use the plain category "Processor", even though the requirement and the
        // compatibility assessment are named "Processor / Platform".
        var processorFinding = findings.FirstOrDefault(item =>
            item.Category.Equals("Processor", StringComparison.OrdinalIgnoreCase));
        var graphicsFinding = findings.FirstOrDefault(item =>
            item.Category.Equals("Graphics", StringComparison.OrdinalIgnoreCase));

        requirements.Add(BuildMemoryCandidateRequirement(inventory, memoryFinding, verification.Memory));
        requirements.Add(BuildStorageCandidateRequirement(inventory, storageFinding, verification.Storage));
        requirements.Add(BuildProcessorCandidateRequirement(inventory, processorFinding, verification.Processor));
        requirements.Add(BuildGraphicsCandidateRequirement(inventory, graphicsFinding, verification.Graphics));

        // Runs after all four builders so it can overwrite their "do not search" guard on every
        // requirement that reached ReadyForCandidateSearch. Blocked and needs-verification
        // requirements keep the guard text their builder chose.
        foreach (var requirement in requirements)
        {
            if (requirement.Status == ExactPartCandidateStatus.ReadyForCandidateSearch)
            {
                requirement.SearchGuard =
                    "Verification gate complete. This requirement is eligible for a candidate-search package; product lookup remains a separate controlled step.";
            }
        }

        return requirements;
    }

    /// <summary>
    /// Describes the installed RAM and what an exact kit would have to satisfy. Status is Blocked
    /// when the finding is not an upgrade candidate; otherwise it is Ready once memory verification
    /// is complete, and NeedsVerification before that. Unlike storage and processor, no inventory
    /// gap can block a memory requirement on its own.
    /// </summary>
    private static ExactPartCandidateRequirement BuildMemoryCandidateRequirement(
        SystemInformationResult inventory,
        HardwareUpgradeFinding? finding,
        MemoryVerification verification)
    {
        // Uses the first module type that is not "Unknown" as the type for the whole kit, so mixed
        // types show only the first. With no modules, or only unknown ones, FirstOrDefault yields
        // null and the ?? supplies "Unknown". The form factor below follows the same rule.
        var memoryType = inventory.MemoryModules
            .Select(item => item.MemoryTypeText)
            .FirstOrDefault(value => !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            ?? "Unknown";

        var formFactor = inventory.MemoryModules
            .Select(item => item.FormFactorText)
            .FirstOrDefault(value => !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            ?? "Unknown";

        // A slot count of zero is read as unknown. Slots count as full once the module count
        // reaches the slot count. For example, 4 modules in 4 slots gives the replacement-only
        // text, while 2 modules in 4 slots reports "2 reported slot(s) appear available".
        var slotCountKnown = inventory.MemorySlotCount > 0;
        var populatedAllSlots = slotCountKnown && inventory.MemoryModules.Count >= inventory.MemorySlotCount;
        // A missing finding counts as no established memory need, which forces the Blocked status
        // and the no-target text.
        var needSupported = finding?.IsUpgradeCandidate ?? false;

        var slotRequirement = slotCountKnown
            ? populatedAllSlots
                ? "All reported slots are populated; any capacity increase would require module replacement."
                : $"{Math.Max(0, inventory.MemorySlotCount - inventory.MemoryModules.Count)} reported slot(s) appear available."
            : "Available slot count is not verified.";

        return new ExactPartCandidateRequirement
        {
            Category = "Memory",
            UpgradeReason = finding?.Assessment ?? "No current memory assessment.",
            CurrentHardware = $"{SystemInformationFormatting.FormatBytes(inventory.TotalMemoryBytes)} installed • {memoryType} • {formFactor} • {inventory.MemoryModules.Count}{(slotCountKnown ? $" of {inventory.MemorySlotCount} slots populated" : " module(s) detected")}",
            TargetRequirement = needSupported
                ? $"{memoryType} {formFactor}; target capacity must address measured memory pressure. {slotRequirement}"
                : "No target kit authorized. " + slotRequirement,
            VerifiedFacts =
                $"{memoryType}; {formFactor}; reported speed(s): " +
                string.Join(", ", inventory.MemoryModules.Select(item => item.SpeedText).Distinct()) + ".",
            RequiredVerification =
                "Official motherboard/OEM maximum capacity, supported DIMM organization/timings, and manufacturer support/QVL guidance.",
            SearchGuard = needSupported
                ? "Do not search exact modules until official motherboard/OEM limits and target-module compatibility are verified."
                : "Do not search replacement RAM because GalnoNor has not established a current RAM upgrade need.",
            VerificationChecksCompleted = verification.CompletedChecks,
            VerificationChecksRequired = verification.RequiredChecks,
            VerificationSource = verification.CompletedChecks > 0 ? "User / technician confirmed" : "Not verified",
            Status = !needSupported
                ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                : verification.IsComplete ? ExactPartCandidateStatus.ReadyForCandidateSearch : ExactPartCandidateStatus.NeedsVerification
        };
    }

    /// <summary>
    /// Storage can become Ready only when four conditions hold: the finding is a candidate, the
    /// system volume is mapped to a physical disk, that disk reports a meaningful bus type, and
    /// storage verification is complete. A missing mapping or interface gives Blocked rather than
    /// NeedsVerification, so completing verification checks cannot by itself unblock it.
    /// </summary>
    private static ExactPartCandidateRequirement BuildStorageCandidateRequirement(
        SystemInformationResult inventory,
        HardwareUpgradeFinding? finding,
        StorageVerification verification)
    {
        var needSupported = finding?.IsUpgradeCandidate ?? false;
        var hasMapping = inventory.SystemDiskMapping.IsMapped;
        // hasInterface already implies hasMapping, so the later "!hasMapping || !hasInterface"
        // test blocks exactly when the interface is unknown.
        var hasInterface = hasMapping && IsMeaningfulHardwareText(inventory.SystemDiskMapping.BusType);

        // Without a mapping, the text falls back to the volume's own name and size and states that
        // the physical disk is not mapped.
        var currentHardware = hasMapping
            ? $"Disk {inventory.SystemDiskMapping.DiskNumber} • {CleanHardwareText(inventory.SystemDiskMapping.FriendlyName)} • {CleanHardwareText(inventory.SystemDiskMapping.BusType)} • {CleanHardwareText(inventory.SystemDiskMapping.MediaType)} • {inventory.SystemDiskMapping.SizeText}"
            : inventory.SystemDrive.DriveName + " • " + inventory.SystemDrive.TotalText + " system volume; physical disk not mapped";

        return new ExactPartCandidateRequirement
        {
            Category = "Storage",
            UpgradeReason = finding?.Assessment ?? "No current storage assessment.",
            CurrentHardware = currentHardware,
            TargetRequirement = needSupported
                ? "Larger system SSD than the current " + inventory.SystemDrive.TotalText + " Windows volume; preserve boot/system role."
                : "No exact storage replacement target is authorized.",
            VerifiedFacts =
                hasMapping
                    ? $"{inventory.SystemDrive.DriveName} maps to Disk {inventory.SystemDiskMapping.DiskNumber}; " +
                      $"bus {CleanHardwareText(inventory.SystemDiskMapping.BusType)}; " +
                      $"media {CleanHardwareText(inventory.SystemDiskMapping.MediaType)}; " +
                      $"free {inventory.SystemDrive.FreeText} ({inventory.SystemDrive.FreePercent:0.#}%)."
                    : $"Free space {inventory.SystemDrive.FreeText} ({inventory.SystemDrive.FreePercent:0.#}%); physical mapping unavailable.",
            RequiredVerification =
                "Exact physical form factor, replacement connector/slot availability, motherboard port availability, and enclosure clearance.",
            SearchGuard = !needSupported
                ? "Do not search for a replacement drive because GalnoNor has not established a storage-upgrade need."
                : hasMapping && hasInterface
                    ? "Do not search exact SSD models until physical form factor, connector/slot availability, and enclosure fit are verified."
                    : "Do not search exact SSD models until physical-disk mapping and interface context are known.",
            VerificationChecksCompleted = verification.CompletedChecks,
            VerificationChecksRequired = verification.RequiredChecks,
            VerificationSource = verification.CompletedChecks > 0 ? "User / technician confirmed" : "Not verified",
            Status = !needSupported
                ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                : !hasMapping || !hasInterface
                    ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                    : verification.IsComplete ? ExactPartCandidateStatus.ReadyForCandidateSearch : ExactPartCandidateStatus.NeedsVerification
        };
    }

    /// <summary>
    /// Blocked unless the finding is a candidate and both the baseboard manufacturer and the
    /// baseboard product are meaningful text. Only then does processor verification completeness
    /// decide between Ready and NeedsVerification. The CPU name itself is not part of this gate.
    /// </summary>
    private static ExactPartCandidateRequirement BuildProcessorCandidateRequirement(
        SystemInformationResult inventory,
        HardwareUpgradeFinding? finding,
        ProcessorPlatformVerification verification)
    {
        // Both parts of the motherboard identity must pass the placeholder filter. A real
        // manufacturer paired with a placeholder product still counts as unidentified.
        var hasMotherboard =
            IsMeaningfulHardwareText(inventory.BaseboardManufacturer) &&
            IsMeaningfulHardwareText(inventory.BaseboardProduct);
        var needSupported = finding?.IsUpgradeCandidate ?? false;

        return new ExactPartCandidateRequirement
        {
            Category = "Processor / Platform",
            UpgradeReason = finding?.Assessment ?? "No current processor assessment.",
            CurrentHardware =
                $"{CleanHardwareText(inventory.ProcessorName)} • {inventory.ProcessorCores} cores / {inventory.LogicalProcessors} logical • " +
                $"{CleanHardwareText(inventory.BaseboardManufacturer)} {CleanHardwareText(inventory.BaseboardProduct)} • " +
                $"BIOS {CleanHardwareText(inventory.BiosVersion)}",
            TargetRequirement = needSupported
                ? "A CPU/platform option that addresses repeated measured CPU pressure while remaining officially supported by the motherboard/BIOS or a clearly defined replacement platform."
                : "No processor target is authorized because a current processor-upgrade need has not been established.",
            VerifiedFacts =
                "CPU identity, motherboard identity, BIOS identity, and GalnoNor measured-pressure history are available.",
            RequiredVerification =
                "Official CPU support list, socket/chipset, required BIOS revision, cooler fit, VRM/platform limits, and platform power requirements.",
            SearchGuard = !needSupported
                ? "Do not search replacement CPUs because GalnoNor has not established a current processor-upgrade need."
                : hasMotherboard
                    ? "Do not search exact CPU models until the motherboard manufacturer's supported-CPU list and required BIOS revisions are verified."
                    : "Do not search exact CPU models until the motherboard/platform is identified.",
            VerificationChecksCompleted = verification.CompletedChecks,
            VerificationChecksRequired = verification.RequiredChecks,
            VerificationSource = verification.CompletedChecks > 0 ? "User / technician confirmed" : "Not verified",
            Status = !needSupported
                ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                : !hasMotherboard
                    ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                    : verification.IsComplete ? ExactPartCandidateStatus.ReadyForCandidateSearch : ExactPartCandidateStatus.NeedsVerification
        };
    }

    /// <summary>
    /// Same gate as memory: no candidate means Blocked, otherwise verification completeness
    /// decides. With findings from EvaluateGraphics, which never sets IsUpgradeCandidate, this
    /// status comes out Blocked.
    /// </summary>
    private static ExactPartCandidateRequirement BuildGraphicsCandidateRequirement(
        SystemInformationResult inventory,
        HardwareUpgradeFinding? finding,
        GraphicsVerification verification)
    {
        var needSupported = finding?.IsUpgradeCandidate ?? false;
        // All adapters are listed, joined by " | " and cleaned individually. An empty adapter list
        // gives a fixed unknown label instead of an empty string.
        var gpu = inventory.GraphicsAdapters.Count > 0
            ? string.Join(" | ", inventory.GraphicsAdapters.Select(item => CleanHardwareText(item.Name)))
            : "Graphics adapter unknown";

        return new ExactPartCandidateRequirement
        {
            Category = "Graphics",
            UpgradeReason = finding?.Assessment ?? "No current graphics assessment.",
            CurrentHardware = gpu,
            TargetRequirement = needSupported
                ? "A GPU target matched to measured workload need and verified platform power/fit limits."
                : "No GPU target is authorized because GalnoNor does not yet have reliable GPU-bound workload evidence.",
            VerifiedFacts =
                "Graphics adapter identity and driver version are available; Windows-reported VRAM is not treated as guaranteed physical VRAM.",
            RequiredVerification =
                "Reliable GPU utilization/workload evidence, PSU wattage, PCIe power connectors, case/card clearance, slot width, and motherboard slot layout.",
            SearchGuard = needSupported
                ? "Do not search exact GPU models until workload need, PSU capacity/connectors, and physical fit are verified."
                : "Do not search replacement GPUs because GalnoNor has not established a GPU upgrade need.",
            VerificationChecksCompleted = verification.CompletedChecks,
            VerificationChecksRequired = verification.RequiredChecks,
            VerificationSource = verification.CompletedChecks > 0 ? "User / technician confirmed" : "Not verified",
            Status = !needSupported
                ? ExactPartCandidateStatus.BlockedFromExactRecommendation
                : verification.IsComplete ? ExactPartCandidateStatus.ReadyForCandidateSearch : ExactPartCandidateStatus.NeedsVerification
        };
    }

    /// <summary>
    /// Tallies the three statuses and adds a closing sentence that depends only on the ready count.
    /// For example, Blocked, NeedsVerification, Blocked, Blocked gives "0 ready • 1 need
    /// verification • 3 blocked. No exact part searches are authorized yet."
    /// </summary>
    private static string BuildCandidateReadinessSummary(IReadOnlyList<ExactPartCandidateRequirement> requirements)
    {
        var ready = requirements.Count(item => item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);
        var needsVerification = requirements.Count(item => item.Status == ExactPartCandidateStatus.NeedsVerification);
        var blocked = requirements.Count(item => item.Status == ExactPartCandidateStatus.BlockedFromExactRecommendation);

        return
            $"{ready} ready • {needsVerification} need verification • {blocked} blocked. " +
            (ready > 0
                ? $"{ready} area(s) are ready for a later candidate-search phase."
                : "No exact part searches are authorized yet.");
    }
    /// <summary>
    /// Builds five assessments in a fixed order: System Identity, Memory, Storage, Processor /
    /// Platform, Graphics. Only inventory text is used. System Identity is the only one that can
    /// reach High, Graphics is always Low, and the rest are Moderate or Low. System Identity has no
    /// matching finding, so it only feeds the compatibility summary and the result list.
    /// </summary>
    private static List<HardwareCompatibilityAssessment> BuildCompatibilityAssessments(
        SystemInformationResult inventory)
    {
        var results = new List<HardwareCompatibilityAssessment>();

        var hasManufacturer = IsMeaningfulHardwareText(inventory.Manufacturer);
        var hasSystemModel = IsMeaningfulHardwareText(inventory.Model);
        var hasBaseboardManufacturer = IsMeaningfulHardwareText(inventory.BaseboardManufacturer);
        var hasBaseboardProduct = IsMeaningfulHardwareText(inventory.BaseboardProduct);
        var hasBaseboardIdentity = hasBaseboardManufacturer && hasBaseboardProduct;
        var hasSystemIdentity = hasManufacturer && hasSystemModel;
        // High needs both the board pair and the OEM manufacturer/model pair to be meaningful, and
        // either pair alone gives Moderate. For example, a board whose product reads "To be filled
        // by O.E.M." combined with a real OEM manufacturer and model yields Moderate.
        var identityConfidence = hasBaseboardIdentity && hasSystemIdentity
            ? "High"
            : hasBaseboardIdentity || hasSystemIdentity
                ? "Moderate"
                : "Low";

        results.Add(new HardwareCompatibilityAssessment
        {
            Category = "System Identity",
            Confidence = identityConfidence,
            Readiness = identityConfidence == "High"
                ? "Good identification baseline"
                : identityConfidence == "Moderate" ? "Partial identification" : "Manual identification required",
            KnownFacts = BuildSystemIdentityKnownFacts(inventory),
            MissingInformation = "GalnoNor does not use serial numbers or service tags for identification.",
            NextCheck = hasBaseboardManufacturer && hasBaseboardProduct
                ? "Use the motherboard/system model to verify manufacturer support documents before exact part matching."
                : "Confirm the motherboard or OEM system model manually before exact compatibility work."
        });

        // Each memory flag requires at least one module, so an empty module list makes all of them
        // false even though All over an empty sequence would be true.
        var memoryModulesKnown = inventory.MemoryModules.Count > 0;
        var memoryTypesKnown = memoryModulesKnown && inventory.MemoryModules.All(module =>
            !module.MemoryTypeText.Equals("Unknown", StringComparison.OrdinalIgnoreCase));
        // A module's speed counts as known when either its configured speed or its rated speed is
        // positive.
        var memorySpeedsKnown = memoryModulesKnown && inventory.MemoryModules.All(module =>
            module.ConfiguredSpeedMhz > 0 || module.SpeedMhz > 0);
        var memoryPartNumbersKnown = memoryModulesKnown && inventory.MemoryModules.All(module =>
            IsMeaningfulHardwareText(module.PartNumber));
        // Also rejects a slot count smaller than the module count and treats that inconsistent
        // report as unknown. For example, 2 slots with 3 modules gives false, while 4 slots with 3
        // modules gives true.
        var slotCountKnown = inventory.MemorySlotCount > 0 && inventory.MemorySlotCount >= inventory.MemoryModules.Count;
        var memoryTopologyIsStrong =
            hasBaseboardManufacturer &&
            hasBaseboardProduct &&
            memoryModulesKnown &&
            memoryPartNumbersKnown &&
            memorySpeedsKnown &&
            memoryTypesKnown &&
            slotCountKnown;
        // Moderate when the full topology is strong, or at least when modules and all their types
        // are known; anything less is Low.
        var memoryConfidence = memoryTopologyIsStrong
            ? "Moderate"
            : memoryModulesKnown && memoryTypesKnown
                ? "Moderate"
                : "Low";

        results.Add(new HardwareCompatibilityAssessment
        {
            Category = "Memory",
            Confidence = memoryConfidence,
            Readiness = memoryTypesKnown && slotCountKnown
                ? "Memory topology substantially identified"
                : memoryConfidence == "Moderate" ? "Module matching can begin" : "Platform limits still need verification",
            KnownFacts = memoryModulesKnown
                ? BuildMemoryCompatibilityKnownFacts(inventory)
                : $"{SystemInformationFormatting.FormatBytes(inventory.TotalMemoryBytes)} installed; module details unavailable",
            MissingInformation = "Motherboard/OEM maximum supported capacity, memory QVL/support limits, and electrical/timing compatibility for any target module are not yet manufacturer-verified.",
            NextCheck = hasBaseboardManufacturer && hasBaseboardProduct
                ? $"Verify the official memory support limits for {CleanHardwareText(inventory.BaseboardManufacturer)} {CleanHardwareText(inventory.BaseboardProduct)} before recommending exact modules."
                : "Identify the motherboard/system model, then verify official memory support limits before exact module matching."
        });

        // This per-drive summary is shown only when the system volume is not mapped to a disk.
        var driveCount = inventory.PhysicalDrives.Count;
        var physicalDriveSummary = driveCount == 0
            ? "No Windows physical-drive record was available."
            : string.Join(" | ", inventory.PhysicalDrives.Select(drive =>
                $"{drive.FriendlyName} • {drive.MediaType} • {drive.BusType} • {drive.SizeText}"));

        var systemDiskMapped = inventory.SystemDiskMapping.IsMapped;
        var systemDiskInterfaceKnown = systemDiskMapped &&
            IsMeaningfulHardwareText(inventory.SystemDiskMapping.BusType);

        // A mapped disk with a meaningful bus type gives Moderate. Without that, exactly one
        // listed physical drive still gives Moderate, while zero or several drives give Low.
        var storageConfidence = systemDiskMapped && systemDiskInterfaceKnown
            ? "Moderate"
            : driveCount == 1 ? "Moderate" : "Low";

        results.Add(new HardwareCompatibilityAssessment
        {
            Category = "Storage",
            Confidence = storageConfidence,
            Readiness = systemDiskMapped && systemDiskInterfaceKnown
                ? "System volume mapped; interface context identified"
                : driveCount == 1 ? "Likely physical-device context available" : "System-volume mapping required",
            KnownFacts = systemDiskMapped
                ? $"System volume {inventory.SystemDrive.DriveName}: {inventory.SystemDrive.TotalText} total, {inventory.SystemDrive.FreeText} free. " +
                  $"Mapped to Disk {inventory.SystemDiskMapping.DiskNumber}: {CleanHardwareText(inventory.SystemDiskMapping.FriendlyName)} • {CleanHardwareText(inventory.SystemDiskMapping.BusType)} • {CleanHardwareText(inventory.SystemDiskMapping.MediaType)} • {inventory.SystemDiskMapping.SizeText}."
                : $"System volume {inventory.SystemDrive.DriveName}: {inventory.SystemDrive.TotalText} total, {inventory.SystemDrive.FreeText} free. {physicalDriveSummary}",
            MissingInformation = systemDiskMapped
                ? "Exact drive form factor, M.2 keying/length where applicable, available motherboard connectors, and enclosure clearance are not yet verified."
                : "The inventory still cannot prove which physical disk backs the Windows system volume, and form factor/interface-fit checks remain unverified.",
            NextCheck = systemDiskMapped
                ? "Verify the mapped drive's physical form factor and available replacement connector/slot before naming an SSD."
                : "Map the Windows system volume to its physical disk, then verify interface and physical form factor before choosing an SSD."
        });

        // Needs the board pair plus a meaningful CPU name; the BIOS fields are displayed but do
        // not affect confidence.
        var processorKnown = hasBaseboardManufacturer && hasBaseboardProduct && IsMeaningfulHardwareText(inventory.ProcessorName);
        results.Add(new HardwareCompatibilityAssessment
        {
            Category = "Processor / Platform",
            Confidence = processorKnown ? "Moderate" : "Low",
            Readiness = processorKnown ? "Platform lookup can begin" : "Motherboard identity needed",
            KnownFacts = $"CPU: {CleanHardwareText(inventory.ProcessorName)} • " +
                         $"Baseboard: {CleanHardwareText(inventory.BaseboardManufacturer)} {CleanHardwareText(inventory.BaseboardProduct)} • " +
                         $"BIOS: {CleanHardwareText(inventory.BiosManufacturer)} {CleanHardwareText(inventory.BiosVersion)}",
            MissingInformation = "CPU socket, chipset, BIOS-supported CPU list, VRM/platform limits, cooler compatibility, and power requirements are not yet manufacturer-verified.",
            NextCheck = hasBaseboardManufacturer && hasBaseboardProduct
                ? "Check the motherboard manufacturer's CPU support list and required BIOS version before naming a compatible processor."
                : "Identify the exact motherboard/system model before any CPU compatibility recommendation."
        });

        // One identifiable adapter is enough. KnownFacts then lists every adapter, and
        // unidentifiable names show as "Unknown / generic".
        var gpuKnown = inventory.GraphicsAdapters.Any(gpu => IsMeaningfulHardwareText(gpu.Name));
        results.Add(new HardwareCompatibilityAssessment
        {
            Category = "Graphics",
            Confidence = "Low",
            Readiness = gpuKnown ? "Current adapter identified; chassis/power checks still required" : "Graphics identification incomplete",
            KnownFacts = gpuKnown
                ? string.Join(" | ", inventory.GraphicsAdapters.Select(gpu =>
                    CleanHardwareText(gpu.Name) + " • driver " + CleanHardwareText(gpu.DriverVersion)))
                : "No reliable graphics-adapter identity was returned.",
            MissingInformation = "Power-supply wattage, PCIe power connectors, case/card clearance, slot width, motherboard slot layout, and workload-specific GPU utilization are not verified.",
            NextCheck = "Verify PSU capacity/connectors and physical case clearance before any exact GPU recommendation."
        });

        return results;
    }

    /// <summary>
    /// Copies each finding's matching assessment onto it in place. A finding with no matching
    /// assessment gets Low confidence and generic guidance instead of keeping empty fields. With
    /// the four categories produced here, Processor is translated by FindCompatibilityAssessment,
    /// so every finding finds a match.
    /// </summary>
    private static void ApplyCompatibilityGuidance(
        IEnumerable<HardwareUpgradeFinding> findings,
        IReadOnlyList<HardwareCompatibilityAssessment> assessments)
    {
        foreach (var finding in findings)
        {
            var assessment = FindCompatibilityAssessment(finding.Category, assessments);
            if (assessment is null)
            {
                finding.CompatibilityConfidence = "Low";
                finding.CompatibilityGuidance = "Exact part compatibility has not been established.";
                finding.NextCheck = "Verify the platform manually before selecting hardware.";
                continue;
            }

            finding.CompatibilityConfidence = assessment.Confidence;
            finding.CompatibilityGuidance = assessment.Readiness;
            finding.NextCheck = assessment.NextCheck;
        }
    }

    private static HardwareCompatibilityAssessment? FindCompatibilityAssessment(
        string findingCategory,
        IReadOnlyList<HardwareCompatibilityAssessment> assessments)
    {
        // "Processor" is the only name translated; any other mismatch between finding and
        // assessment names ends in the null fallback of ApplyCompatibilityGuidance.
        var target = findingCategory.Equals("Processor", StringComparison.OrdinalIgnoreCase)
            ? "Processor / Platform"
            : findingCategory;

        return assessments.FirstOrDefault(item =>
            item.Category.Equals(target, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts confidences case-insensitively. "Good baseline" requires no Low area and every area
    /// to be High or Moderate; failing that, any Moderate gives "Partial", else "Limited". For
    /// example, High, Moderate, Moderate, Moderate, Low counts as 1, 3 and 1, so readiness is
    /// "Partial". A confidence outside the three words is counted nowhere but still prevents the
    /// good baseline.
    /// </summary>
    private static (string Readiness, string Summary) BuildCompatibilitySummary(
        IReadOnlyList<HardwareCompatibilityAssessment> assessments)
    {
        var high = assessments.Count(item => item.Confidence.Equals("High", StringComparison.OrdinalIgnoreCase));
        var moderate = assessments.Count(item => item.Confidence.Equals("Moderate", StringComparison.OrdinalIgnoreCase));
        var low = assessments.Count(item => item.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase));

        var readiness = low == 0 && high + moderate == assessments.Count
            ? "Good baseline"
            : moderate > 0 ? "Partial" : "Limited";

        var summary =
            $"{high} high-confidence • {moderate} moderate-confidence • {low} low-confidence compatibility areas. " +
            "GalnoNor uses memory topology and Windows system-volume mapping while keeping exact part recommendations blocked until remaining manufacturer, interface, power, and physical-fit checks are verified.";

        return (readiness, summary);
    }

    /// <summary>
    /// The model is appended, trimmed, only when it is meaningful, so a placeholder model leaves
    /// just the cleaned manufacturer. The board pair is always shown, and the outer Trim removes
    /// the joining space if either side were empty.
    /// </summary>
    private static string BuildSystemIdentityKnownFacts(SystemInformationResult inventory)
    {
        var manufacturer = CleanHardwareText(inventory.Manufacturer);
        if (IsMeaningfulHardwareText(inventory.Model))
        {
            manufacturer += " " + inventory.Model.Trim();
        }

        var baseboard = (CleanHardwareText(inventory.BaseboardManufacturer) + " " +
            CleanHardwareText(inventory.BaseboardProduct)).Trim();

        return "System: " + manufacturer + " • Baseboard: " + baseboard;
    }

    private static string BuildMemoryCompatibilityKnownFacts(SystemInformationResult inventory)
    {
        // Drops blank types but keeps "Unknown", and de-duplicates ignoring case. If nothing
        // remains, the final text says "type unknown".
        var memoryTypes = string.Join(", ", inventory.MemoryModules
            .Select(module => module.MemoryTypeText)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        // Speeds are de-duplicated but not filtered, so whatever speed text each module reports
        // appears once.
        var speeds = string.Join(", ", inventory.MemoryModules
            .Select(module => module.SpeedText)
            .Distinct(StringComparer.OrdinalIgnoreCase));

        var slots = inventory.MemorySlotCount > 0
            ? $"{inventory.MemoryModules.Count} of {inventory.MemorySlotCount} slots populated"
            : $"{inventory.MemoryModules.Count} modules detected";

        // The array maximum is appended only when Windows reported a positive value, and it is
        // labelled as Windows-reported rather than as a board limit.
        var arrayMax = inventory.MemoryArrayMaxCapacityBytes > 0
            ? " • Windows-reported array max " + SystemInformationFormatting.FormatBytes(inventory.MemoryArrayMaxCapacityBytes)
            : string.Empty;

        // Locations reported as "Unknown slot" are dropped; the suffix is omitted entirely when no
        // other location remains.
        var locations = string.Join(", ", inventory.MemoryModules
            .Select(module => module.LocationText)
            .Where(value => !string.Equals(value, "Unknown slot", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        var slotLocations = string.IsNullOrWhiteSpace(locations)
            ? string.Empty
            : " • locations " + locations;

        return $"{SystemInformationFormatting.FormatBytes(inventory.TotalMemoryBytes)} installed • " +
               $"{(string.IsNullOrWhiteSpace(memoryTypes) ? "type unknown" : memoryTypes)} • {slots} • " +
               $"reported speed {speeds}{arrayMax}{slotLocations}";
    }

    /// <summary>
    /// Returns false for null, blank and a fixed set of placeholder strings, comparing after
    /// trimming and lower-casing, so " Default String " is rejected. Matching is on the whole
    /// string: text that only contains a placeholder among other words still counts as meaningful.
    /// </summary>
    private static bool IsMeaningfulHardwareText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim().ToLowerInvariant();
        var placeholders = new[]
        {
            "unknown",
            "not reported",
            "system manufacturer",
            "system product name",
            "to be filled by o.e.m.",
            "to be filled by oem",
            "default string",
            "none",
            "n/a"
        };

        return !placeholders.Contains(normalized);
    }

    /// <summary>
    /// For display only. Any blank or placeholder becomes "Unknown / generic" and real values are
    /// trimmed; every decision in this class calls IsMeaningfulHardwareText directly instead.
    /// </summary>
    private static string CleanHardwareText(string value)
    {
        return IsMeaningfulHardwareText(value) ? value.Trim() : "Unknown / generic";
    }
    /// <summary>
    /// Combines saved samples with sustained-pressure incidents from the last 30 days into one
    /// snapshot. The pressure window is fresh only with three or more samples from the last 15
    /// minutes. Below that, every average and peak is zero, the Sustained and Elevated flags are
    /// false, and the status text says whether any history exists at all.
    /// </summary>
    private HardwarePerformanceEvidence BuildPerformanceEvidence()
    {
        var now = DateTime.Now;
        // Sorted newest-first so that FirstOrDefault gives the latest sample and Take can keep the
        // most recent ones.
        var history = _performanceHistoryService.GetHistory(200)
            .OrderByDescending(item => item.CapturedAt)
            .ToList();

        var recentCutoff = now.AddMinutes(-15);
        // Keeps at most the five newest samples inside the 15-minute window, then re-sorts them
        // oldest-first for the pressure evaluation. For example, samples 2, 6, 9, 14 and 20
        // minutes old give a four-sample window, ordered 14, 9, 6, 2.
        var recentWindow = history
            .Where(item => item.CapturedAt >= recentCutoff)
            .Take(5)
            .OrderBy(item => item.CapturedAt)
            .ToList();

        var pressure = _performancePressureService.Evaluate(recentWindow, 5);

        var incidentCutoff = now.AddDays(-30);
        var incidents = _performanceIncidentService.GetIncidents()
            .Where(item => item.StartedAt >= incidentCutoff)
            .ToList();

        // Substring matching ignores case, so an incident whose trigger names both resources is
        // counted in the CPU list and in the memory list.
        var cpuIncidents = incidents
            .Where(item => ContainsResource(item.TriggerResource, "CPU"))
            .ToList();

        var memoryIncidents = incidents
            .Where(item => ContainsResource(item.TriggerResource, "Memory"))
            .ToList();

        var (cpuContributor, cpuContributorCount) = GetRecurringContributor(cpuIncidents);
        var (memoryContributor, memoryContributorCount) = GetRecurringContributor(memoryIncidents);

        // Null when there is no history at all, which is what separates "No current pressure
        // window" from "No saved performance evidence".
        var latestSampleTime = history.FirstOrDefault()?.CapturedAt;
        var enoughSamples = recentWindow.Count >= 3;

        var evidence = new HardwarePerformanceEvidence
        {
            TotalHistorySamples = history.Count,
            RecentPressureSamples = recentWindow.Count,
            LatestSampleAt = latestSampleTime,
            FreshnessText = GetFreshnessText(latestSampleTime, now),
            CpuPressureStatus = enoughSamples
                ? pressure.Cpu.StatusText
                : latestSampleTime.HasValue ? "No current pressure window" : "No saved performance evidence",
            MemoryPressureStatus = enoughSamples
                ? pressure.Memory.StatusText
                : latestSampleTime.HasValue ? "No current pressure window" : "No saved performance evidence",
            CpuAveragePercent = enoughSamples ? pressure.Cpu.AverageValue : 0,
            CpuPeakPercent = enoughSamples ? pressure.Cpu.PeakValue : 0,
            MemoryAveragePercent = enoughSamples ? pressure.Memory.AverageValue : 0,
            MemoryPeakPercent = enoughSamples ? pressure.Memory.PeakValue : 0,
            CpuIncidents30Days = cpuIncidents.Count,
            MemoryIncidents30Days = memoryIncidents.Count,
            PeakCpuIncidentPercent = cpuIncidents.Count > 0
                ? cpuIncidents.Max(item => item.PeakSystemCpuPercent)
                : 0,
            PeakMemoryIncidentPercent = memoryIncidents.Count > 0
                ? memoryIncidents.Max(item => item.PeakMemoryUsedPercent)
                : 0,
            RecurringCpuContributor = cpuContributor,
            RecurringCpuContributorCount = cpuContributorCount,
            RecurringMemoryContributor = memoryContributor,
            RecurringMemoryContributorCount = memoryContributorCount,
            HasFreshPressureWindow = enoughSamples,
            CpuSustainedNow = enoughSamples &&
                              pressure.Cpu.Level == PerformancePressureLevel.SustainedHigh,
            MemorySustainedNow = enoughSamples &&
                                 pressure.Memory.Level == PerformancePressureLevel.SustainedHigh,
            CpuElevatedNow = enoughSamples &&
                             pressure.Cpu.Level >= PerformancePressureLevel.Elevated,
            MemoryElevatedNow = enoughSamples &&
                                pressure.Memory.Level >= PerformancePressureLevel.Elevated
        };

        // The summary reads the finished evidence object, so it is set last.
        evidence.SummaryText = BuildPerformanceSummary(evidence);
        return evidence;
    }
    /// <summary>
    /// Groups incidents by contributor name ignoring case and skips blank names. It keeps the
    /// largest group and breaks ties alphabetically. A name seen only once is not recurring, so the
    /// result is an empty name and a count of zero. For example, the names alpha, ALPHA and beta
    /// give ("alpha", 2), using the spelling of the first incident in the group.
    /// </summary>
    private static (string ContributorName, int Count) GetRecurringContributor(
        IEnumerable<PerformanceIncidentRecord> incidents)
    {
        var top = incidents
            .Where(item => !string.IsNullOrWhiteSpace(item.ContributorName))
            .GroupBy(item => item.ContributorName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Name = group.First().ContributorName,
                Count = group.Count()
            })
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        return top is null || top.Count < 2
            ? (string.Empty, 0)
            : (top.Name, top.Count);
    }

    /// <summary>
    /// A null or blank trigger never matches, so such incidents fall into neither resource list.
    /// </summary>
    private static bool ContainsResource(string value, string resource)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(resource, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ages up to and including 15 minutes are Current, up to 24 hours are Recent, and up to 7 days
    /// read "Older than 24 hours"; anything older is stale. For example, a sample 3 hours old is
    /// Recent. A timestamp later than now gives a negative age and reads as Current.
    /// </summary>
    private static string GetFreshnessText(DateTime? latestSample, DateTime now)
    {
        if (!latestSample.HasValue)
        {
            return "No saved performance history";
        }

        var age = now - latestSample.Value;
        if (age <= TimeSpan.FromMinutes(15))
        {
            return "Current";
        }

        if (age <= TimeSpan.FromHours(24))
        {
            return "Recent";
        }

        return age <= TimeSpan.FromDays(7) ? "Older than 24 hours" : "Stale for current-pressure decisions";
    }

    private static string BuildPerformanceSummary(HardwarePerformanceEvidence evidence)
    {
        // The empty-evidence text appears only when there are no samples and no incidents of
        // either kind; history alone is enough to produce the numeric summary.
        if (evidence.TotalHistorySamples == 0 && evidence.CpuIncidents30Days == 0 && evidence.MemoryIncidents30Days == 0)
        {
            return "No saved GalnoNor performance evidence is available yet. Open Performance and collect normal-workload samples before relying on CPU or memory upgrade guidance.";
        }

        var pressureText = evidence.HasFreshPressureWindow
            ? $"Current pressure window: CPU {evidence.CpuPressureStatus}, Memory {evidence.MemoryPressureStatus}."
            : "No fresh 3+ sample pressure window is available from the last 15 minutes.";

        return $"{evidence.TotalHistorySamples} saved performance samples • {evidence.CpuIncidents30Days} CPU and {evidence.MemoryIncidents30Days} memory sustained-pressure incident(s) in the last 30 days. {pressureText}";
    }
    /// <summary>
    /// Decides in this order: unknown capacity, measured pressure, then capacity thresholds. Two or
    /// more memory incidents in 30 days, or a fresh SustainedHigh window, make RAM a candidate at
    /// any size, with High priority below 16 GiB and Moderate at 16 GiB or more. Without that
    /// evidence, below 8 GiB is a High candidate, 8 up to 16 GiB is a Low non-candidate, and 16 GiB
    /// or more is Low or None depending on elevated pressure.
    /// </summary>
    private static HardwareUpgradeFinding EvaluateMemory(
        SystemInformationResult inventory,
        HardwarePerformanceEvidence evidence)
    {
        // For example, 12,884,901,888 bytes divided by OneGiB is exactly 12.0, which lands in the
        // 8-to-16 branch when there is no pressure evidence.
        var totalGiB = inventory.TotalMemoryBytes / (double)OneGiB;
        var moduleText = inventory.MemoryModules.Count > 0
            ? $"{inventory.MemoryModules.Count} module{(inventory.MemoryModules.Count == 1 ? "" : "s")}"
            : "module count unavailable";

        var memoryConfiguration = $"{SystemInformationFormatting.FormatBytes(inventory.TotalMemoryBytes)} installed • {moduleText}";

        // Checked first because zero would otherwise satisfy "totalGiB < 8" and be reported as a
        // High-priority candidate; unknown capacity also overrides any pressure evidence.
        if (inventory.TotalMemoryBytes == 0)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Memory",
                CurrentConfiguration = "Installed memory could not be determined.",
                Assessment = "Insufficient inventory data",
                Recommendation = "No RAM upgrade recommendation is made until installed capacity can be confirmed.",
                ExpectedBenefit = "Unknown",
                Evidence = "Windows did not return a usable installed-memory total.",
                Priority = HardwareUpgradePriority.None,
                Confidence = HardwareUpgradeConfidence.Low,
                IsUpgradeCandidate = false
            };
        }

        // A single incident is not treated as repeated, and the fresh-window flags are only
        // trusted when the window had three or more samples.
        var hasRepeatedMemoryIncidents = evidence.MemoryIncidents30Days >= 2;
        var hasSustainedMemoryPressure = evidence.HasFreshPressureWindow && evidence.MemorySustainedNow;
        var hasElevatedMemoryPressure = evidence.HasFreshPressureWindow && evidence.MemoryElevatedNow;

        // When both conditions hold, the assessment text names repeated incidents rather than the
        // current window.
        if (hasRepeatedMemoryIncidents || hasSustainedMemoryPressure)
        {
            var contributorText = string.IsNullOrWhiteSpace(evidence.RecurringMemoryContributor)
                ? "No single recurring memory contributor was established."
                : $"Recurring contributor in sustained incidents: {evidence.RecurringMemoryContributor} " +
                  $"({evidence.RecurringMemoryContributorCount} incidents).";

            var priority = totalGiB < 16
                ? HardwareUpgradePriority.High
                : HardwareUpgradePriority.Moderate;

            return new HardwareUpgradeFinding
            {
                Category = "Memory",
                CurrentConfiguration = memoryConfiguration,
                Assessment = hasRepeatedMemoryIncidents
                    ? "Repeated sustained memory pressure recorded"
                    : "Current sustained memory pressure detected",
                Recommendation = "Review the applications and workload causing the pressure first. If the workload is expected, memory pressure repeats, and the platform supports additional capacity, a RAM upgrade is worth reviewing.",
                ExpectedBenefit = "Additional memory can reduce paging and improve responsiveness when the measured workload is genuinely exhausting physical memory.",
                Evidence =
                    $"{evidence.MemoryIncidents30Days} sustained memory-pressure incident" +
                    $"{(evidence.MemoryIncidents30Days == 1 ? "" : "s")} recorded in the last 30 days; " +
                    $"highest recorded incident memory use {evidence.PeakMemoryIncidentPercent:0.0}%. " +
                    $"Recent pressure window: {evidence.MemoryPressureStatus}, avg {evidence.MemoryAveragePercent:0.0}%, peak {evidence.MemoryPeakPercent:0.0}%. " +
                    contributorText,
                Priority = priority,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = true
            };
        }

        // Reached only without pressure evidence; capacity alone makes this a High-confidence
        // candidate.
        if (totalGiB < 8)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Memory",
                CurrentConfiguration = memoryConfiguration,
                Assessment = "Low installed memory capacity",
                Recommendation =
                    "Additional RAM is a strong upgrade candidate. Confirm motherboard and memory-slot compatibility before selecting modules.",
                ExpectedBenefit =
                    "Can reduce paging and improve responsiveness during multitasking or memory-heavy workloads.",
                Evidence = $"GalnoNor measured approximately {totalGiB:0.#} GiB of installed physical memory.",
                Priority = HardwareUpgradePriority.High,
                Confidence = HardwareUpgradeConfidence.High,
                IsUpgradeCandidate = true
            };
        }

        // From 8 up to but not including 16 GiB; an elevated window changes only the wording,
        // never the candidate flag.
        if (totalGiB < 16)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Memory",
                CurrentConfiguration = memoryConfiguration,
                Assessment = hasElevatedMemoryPressure
                    ? "Usable capacity with recent elevated memory pressure"
                    : "Usable capacity, but workload-dependent",
                Recommendation = hasElevatedMemoryPressure
                    ? "Continue Performance monitoring. Elevated memory usage by itself is not enough to justify replacement; a repeat sustained-pressure pattern should be established first."
                    : "Do not upgrade from capacity alone. Consider more RAM only if Performance monitoring shows recurring memory pressure during normal use.",
                ExpectedBenefit =
                    "Additional capacity may improve heavier multitasking if the PC is actually exhausting available memory.",
                Evidence = hasElevatedMemoryPressure
                    ? $"GalnoNor measured approximately {totalGiB:0.#} GiB installed and the recent pressure window is {evidence.MemoryPressureStatus} with {evidence.MemoryAveragePercent:0.0}% average memory use."
                    : $"GalnoNor measured approximately {totalGiB:0.#} GiB installed. No repeated sustained memory-pressure pattern is currently established.",
                Priority = HardwareUpgradePriority.Low,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = false
            };
        }

        // 16 GiB or more with no sustained evidence. An elevated fresh window raises the priority
        // from None to Low, but the finding is still not a candidate.
        return new HardwareUpgradeFinding
        {
            Category = "Memory",
            CurrentConfiguration = memoryConfiguration,
            Assessment = hasElevatedMemoryPressure
                ? "No repeated memory bottleneck established"
                : "No capacity-based RAM concern detected",
            Recommendation = hasElevatedMemoryPressure
                ? "Continue monitoring before adding RAM. A recent elevated window without repeated sustained incidents is not enough evidence for a hardware recommendation."
                : "No RAM upgrade is suggested from installed capacity and current measured history.",
            ExpectedBenefit =
                "No measurable RAM-upgrade benefit is claimed without recurring sustained memory pressure.",
            Evidence = hasElevatedMemoryPressure
                ? $"Approximately {totalGiB:0.#} GiB is installed. Recent memory pressure is {evidence.MemoryPressureStatus} (avg {evidence.MemoryAveragePercent:0.0}%, peak {evidence.MemoryPeakPercent:0.0}%), with {evidence.MemoryIncidents30Days} sustained memory incident(s) in the last 30 days."
                : $"GalnoNor measured approximately {totalGiB:0.#} GiB installed and {evidence.MemoryIncidents30Days} sustained memory-pressure incident(s) in the last 30 days.",
            Priority = hasElevatedMemoryPressure
                ? HardwareUpgradePriority.Low
                : HardwareUpgradePriority.None,
            Confidence = HardwareUpgradeConfidence.High,
            IsUpgradeCandidate = false
        };
    }

    /// <summary>
    /// The first matching rule wins: any drive needing health attention, then under 10% or under 10
    /// GiB free, then under 20% or under 20 GiB free, then a lone HDD, else no need. Health comes
    /// first, so a drive in trouble is reported even on a roomy volume.
    /// </summary>
    private static HardwareUpgradeFinding EvaluateStorage(SystemInformationResult inventory)
    {
        var drive = inventory.SystemDrive;
        var storageConfiguration = drive.TotalBytes > 0
            ? $"{drive.DriveName} • {drive.TotalText} total • {drive.FreeText} free ({drive.FreePercent:0.#}%)"
            : "System-drive capacity unavailable";

        if (inventory.DriveHealthAttentionCount > 0)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Storage",
                CurrentConfiguration = storageConfiguration,
                Assessment = "Drive-health review recommended",
                Recommendation = "Review the affected physical drive with manufacturer-specific diagnostics before deciding whether replacement is necessary.",
                ExpectedBenefit = "A confirmed failing drive should be replaced for reliability, not as a generic speed optimization.",
                Evidence =
                    $"Windows reports {inventory.DriveHealthAttentionCount} physical drive" +
                    $"{(inventory.DriveHealthAttentionCount == 1 ? "" : "s")} outside the normal Healthy / OK state. " +
                    "Windows Storage Management is a screening signal and is not a manufacturer-specific SMART diagnosis.",
                Priority = HardwareUpgradePriority.High,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = true
            };
        }

        // Both free-space rules require a known total size. Either the percentage or the absolute
        // floor can trigger. For example, a 2,000 GB volume with 150 GB free is 7.5% and trips
        // this rule by percentage. A 64 GiB volume with 9 GiB free is about 14% but trips it by
        // the 10 GiB floor.
        if (drive.TotalBytes > 0 && (drive.FreePercent < 10 || drive.FreeBytes < 10L * 1024 * 1024 * 1024))
        {
            return new HardwareUpgradeFinding
            {
                Category = "Storage",
                CurrentConfiguration = storageConfiguration,
                Assessment = "System-drive capacity pressure",
                Recommendation = "Recover safe space first. If normal use quickly returns the system drive to low free space, a larger system drive is a reasonable upgrade candidate.",
                ExpectedBenefit = "More usable capacity and more headroom for Windows updates, applications, and temporary working space.",
                Evidence =
                    $"The system drive has {drive.FreeText} free ({drive.FreePercent:0.#}%).",
                Priority = HardwareUpgradePriority.High,
                Confidence = HardwareUpgradeConfidence.High,
                IsUpgradeCandidate = true
            };
        }

        // Same shape with doubled limits, giving a Moderate candidate. For example, 15% free on a
        // large volume lands here.
        if (drive.TotalBytes > 0 && (drive.FreePercent < 20 || drive.FreeBytes < 20L * 1024 * 1024 * 1024))
        {
            return new HardwareUpgradeFinding
            {
                Category = "Storage",
                CurrentConfiguration = storageConfiguration,
                Assessment = "System-drive free space should be watched",
                Recommendation = "Use Cleanup and Storage Analyzer first. Consider larger storage only if routine cleanup does not provide enough sustainable free space.",
                ExpectedBenefit = "A larger drive can reduce recurring capacity pressure when storage demand is genuinely growing.",
                Evidence =
                    $"The system drive has {drive.FreeText} free ({drive.FreePercent:0.#}%).",
                Priority = HardwareUpgradePriority.Moderate,
                Confidence = HardwareUpgradeConfidence.High,
                IsUpgradeCandidate = true
            };
        }

        // Considered only when Windows lists exactly one physical drive and its media type equals
        // "HDD" ignoring case. With two or more drives, nothing about the media type is inferred
        // here.
        var singleHdd = inventory.PhysicalDrives.Count == 1 ? inventory.PhysicalDrives[0] : null;
        if (singleHdd is not null &&
            singleHdd.MediaType.Equals("HDD", StringComparison.OrdinalIgnoreCase))
        {
            return new HardwareUpgradeFinding
            {
                Category = "Storage",
                CurrentConfiguration = storageConfiguration + " • Windows reports one physical HDD (" + singleHdd.FriendlyName + ")",
                Assessment = "Possible SSD upgrade opportunity",
                Recommendation = "If this HDD hosts Windows, migrating the operating system to an SSD is worth reviewing. GalnoNor does not assume drive-to-volume mapping from this inventory alone.",
                ExpectedBenefit = "An SSD can materially reduce storage latency for Windows startup and application loading when replacing a system HDD.",
                Evidence = "Windows reports a single physical drive with MediaType = HDD. GalnoNor has not independently proven that this disk is the Windows system disk.",
                Priority = HardwareUpgradePriority.Moderate,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = true
            };
        }

        // Also reached when the total size is unreadable and no single HDD was found; confidence
        // then drops to Low instead of High.
        return new HardwareUpgradeFinding
        {
            Category = "Storage",
            CurrentConfiguration = storageConfiguration,
            Assessment = drive.TotalBytes > 0
                ? "No clear capacity-based storage upgrade need"
                : "Insufficient storage inventory data",
            Recommendation = drive.TotalBytes > 0
                ? "No storage-capacity upgrade is suggested from current measurements."
                : "No storage upgrade recommendation is made until system-drive capacity can be read.",
            ExpectedBenefit =
                "No hardware benefit is claimed without a measurable capacity, health, or media-type reason.",
            Evidence = drive.TotalBytes > 0
                ? $"The system drive currently has {drive.FreeText} free ({drive.FreePercent:0.#}%)."
                : "System-drive size and free-space values were unavailable.",
            Priority = HardwareUpgradePriority.None,
            Confidence = drive.TotalBytes > 0
                ? HardwareUpgradeConfidence.High
                : HardwareUpgradeConfidence.Low,
            IsUpgradeCandidate = false
        };
    }

    /// <summary>
    /// Processor findings never reach High priority: two or more CPU incidents in 30 days, or a
    /// fresh SustainedHigh window, give a Moderate candidate. One incident, or an elevated fresh
    /// window, gives a Low non-candidate. A reported core count of 1 or 2 gives only a Low review
    /// suggestion, and zero cores is treated as unknown and falls through to the no-bottleneck
    /// result.
    /// </summary>
    private static HardwareUpgradeFinding EvaluateProcessor(
        SystemInformationResult inventory,
        HardwarePerformanceEvidence evidence)
    {
        var processor =
            $"{inventory.ProcessorName} • {inventory.ProcessorCores} cores • {inventory.LogicalProcessors} logical";

        // The processor uses the same recurrence rule as memory: two incidents make a pattern, one
        // does not.
        var hasRepeatedCpuIncidents = evidence.CpuIncidents30Days >= 2;
        var hasSustainedCpuPressure = evidence.HasFreshPressureWindow && evidence.CpuSustainedNow;
        var hasElevatedCpuPressure = evidence.HasFreshPressureWindow && evidence.CpuElevatedNow;

        if (hasRepeatedCpuIncidents || hasSustainedCpuPressure)
        {
            var contributorText = string.IsNullOrWhiteSpace(evidence.RecurringCpuContributor)
                ? "No single recurring CPU contributor was established across multiple incidents."
                : $"Recurring CPU contributor: {evidence.RecurringCpuContributor} " +
                  $"({evidence.RecurringCpuContributorCount} incidents).";

            return new HardwareUpgradeFinding
            {
                Category = "Processor",
                CurrentConfiguration = processor,
                Assessment = hasRepeatedCpuIncidents
                    ? "Repeated sustained CPU pressure recorded"
                    : "Current sustained CPU pressure detected",
                Recommendation = "Review the recurring workload and software contributor first. If these are expected workloads and CPU saturation remains repeatable after software/startup issues are addressed, a CPU/platform upgrade is worth reviewing.",
                ExpectedBenefit = "A faster CPU/platform may reduce completion time or improve responsiveness for workloads that are genuinely CPU-bound. GalnoNor does not claim a benefit for workloads that are not CPU-limited.",
                Evidence =
                    $"{evidence.CpuIncidents30Days} sustained CPU-pressure incident" +
                    $"{(evidence.CpuIncidents30Days == 1 ? "" : "s")} recorded in the last 30 days; " +
                    $"highest recorded incident CPU peak {evidence.PeakCpuIncidentPercent:0.0}%. " +
                    $"Recent pressure window: {evidence.CpuPressureStatus}, avg {evidence.CpuAveragePercent:0.0}%, peak {evidence.CpuPeakPercent:0.0}%. " +
                    contributorText,
                Priority = HardwareUpgradePriority.Moderate,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = true
            };
        }

        if (evidence.CpuIncidents30Days == 1 || hasElevatedCpuPressure)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Processor",
                CurrentConfiguration = processor,
                Assessment = "Measured CPU pressure needs more recurrence evidence",
                Recommendation = "Continue Performance monitoring during the workloads that feel slow. One sustained incident or an elevated recent window is not enough for GalnoNor to recommend a processor/platform upgrade.",
                ExpectedBenefit = "No processor-upgrade benefit is claimed until the CPU-pressure pattern is repeatable.",
                Evidence =
                    $"{evidence.CpuIncidents30Days} sustained CPU-pressure incident(s) in the last 30 days. " +
                    $"Recent pressure window: {evidence.CpuPressureStatus}, avg {evidence.CpuAveragePercent:0.0}%, peak {evidence.CpuPeakPercent:0.0}%.",
                Priority = HardwareUpgradePriority.Low,
                Confidence = HardwareUpgradeConfidence.High,
                IsUpgradeCandidate = false
            };
        }

        // GalnoNor does not recommend a CPU/platform replacement from
        // core count alone. Fewer cores can be adequate for typical office,
        // browsing, and email workloads. A platform recommendation
        // requires sustained measured CPU pressure from GalnoNor's own
        // performance history.
        if (inventory.ProcessorCores > 0 && inventory.ProcessorCores <= 2)
        {
            return new HardwareUpgradeFinding
            {
                Category = "Processor",
                CurrentConfiguration = processor,
                Assessment = "Low core count warrants workload review",
                Recommendation = "Run Performance monitoring during the workloads that feel slow before considering a CPU or platform upgrade.",
                ExpectedBenefit = "A newer platform may help CPU-bound workloads, but GalnoNor will not claim a benefit without sustained CPU-pressure evidence.",
                Evidence = $"Windows reports {inventory.ProcessorCores} physical CPU cores. Inventory alone does not prove that CPU performance is the current bottleneck.",
                Priority = HardwareUpgradePriority.Low,
                Confidence = HardwareUpgradeConfidence.Moderate,
                IsUpgradeCandidate = false
            };
        }

        // The clock speed is formatted with thousands separators in the current culture, for
        // example 3600 prints as "3,600" under an English culture.
        return new HardwareUpgradeFinding
        {
            Category = "Processor",
            CurrentConfiguration = processor,
            Assessment = "No recurring CPU bottleneck detected",
            Recommendation = "No processor/platform upgrade is suggested from current inventory and measured history. Continue monitoring if a specific workload feels CPU-limited.",
            ExpectedBenefit = "No processor-upgrade benefit is claimed because GalnoNor does not currently have a repeated sustained CPU-pressure pattern.",
            Evidence =
                $"Windows reports {inventory.ProcessorCores} physical cores, {inventory.LogicalProcessors} logical processors, and a reported maximum clock of {inventory.ProcessorMaxMhz:N0} MHz. " +
                $"GalnoNor has {evidence.CpuIncidents30Days} sustained CPU-pressure incident(s) in the last 30 days; recent pressure: {evidence.CpuPressureStatus}.",
            Priority = HardwareUpgradePriority.None,
            Confidence = HardwareUpgradeConfidence.High,
            IsUpgradeCandidate = false
        };
    }

    /// <summary>
    /// Always returns a None-priority, non-candidate finding. Only the assessment text, the
    /// evidence text and the confidence change with whether any adapter was reported. Adapter names
    /// appear here as reported, while the candidate requirement passes them through
    /// CleanHardwareText.
    /// </summary>
    private static HardwareUpgradeFinding EvaluateGraphics(SystemInformationResult inventory)
    {
        var adapters = inventory.GraphicsAdapters.Count == 0
            ? "No graphics adapter data returned"
            : string.Join(" | ", inventory.GraphicsAdapters.Select(gpu =>
                gpu.Name + " • Windows-reported VRAM " + gpu.MemoryText));

        return new HardwareUpgradeFinding
        {
            Category = "Graphics",
            CurrentConfiguration = adapters,
            Assessment = inventory.GraphicsAdapters.Count > 0
                ? "Workload evidence required"
                : "Insufficient graphics inventory data",
            Recommendation = "No GPU upgrade is suggested from adapter name or Windows-reported VRAM alone. Gaming, rendering, AI, or other GPU-bound workload evidence is required.",
            ExpectedBenefit = "No graphics-performance benefit is claimed until GalnoNor can connect the recommendation to an actual GPU-bound workload.",
            Evidence = inventory.GraphicsAdapters.Count > 0
                ? "GalnoNor collected Windows-reported graphics inventory. Windows-reported VRAM can be inaccurate on some modern adapters."
                : "Windows did not return a usable graphics adapter record.",
            Priority = HardwareUpgradePriority.None,
            Confidence = inventory.GraphicsAdapters.Count > 0
                ? HardwareUpgradeConfidence.Moderate
                : HardwareUpgradeConfidence.Low,
            IsUpgradeCandidate = false
        };
    }
}
