/*
 * Data for the hardware upgrade advisor. A result bundles the system inventory, summarised
 * performance evidence, one finding per hardware area, compatibility assessments and the
 * exact-part requirements, and it counts those requirements by status. The evidence class turns
 * its stored numbers into one-line display texts and hides averages and peaks when there is no
 * fresh pressure window. A verification profile holds four checklists. Each checklist counts its
 * completed checks and is complete once that count reaches a fixed number. Some checks count only
 * after a value has also been recorded.
 */
namespace GalnoNor.Optimizer.Models;

public enum HardwareUpgradeConfidence
{
    Low = 0,
    Moderate = 1,
    High = 2
}

public enum HardwareUpgradePriority
{
    None = 0,
    Low = 1,
    Moderate = 2,
    High = 3
}

/// <summary>
/// One full hardware upgrade assessment: inventory, measured evidence, per-area findings,
/// compatibility assessments and the gated exact-part requirements.
/// </summary>
public sealed class HardwareUpgradeAdvisorResult
{
    public DateTimeOffset AnalyzedAt { get; set; } = DateTimeOffset.Now;

    public SystemInformationResult Inventory { get; set; } = new();

    public List<HardwareUpgradeFinding> Findings { get; set; } = new();

    public HardwarePerformanceEvidence PerformanceEvidence { get; set; } = new();

    public List<HardwareCompatibilityAssessment> CompatibilityAssessments { get; set; } = new();

    public string CompatibilityReadiness { get; set; } = string.Empty;

    public string CompatibilitySummary { get; set; } = string.Empty;

    public List<ExactPartCandidateRequirement> CandidateRequirements { get; set; } = new();

    public HardwareVerificationProfile VerificationProfile { get; set; } = new();

    public string CandidateReadinessSummary { get; set; } = string.Empty;

    public string OverallOpportunity { get; set; } = string.Empty;

    public string OverallSummary { get; set; } = string.Empty;

    /// <summary>
    /// ExactPartCandidateStatus has three members, so these three counts add up to
    /// CandidateRequirements.Count unless some other number is cast into Status. Each count rescans
    /// the list on every read.
    /// </summary>
    public int ReadyCandidateSearchCount =>
        CandidateRequirements.Count(item => item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);

    public int NeedsVerificationCount =>
        CandidateRequirements.Count(item => item.Status == ExactPartCandidateStatus.NeedsVerification);

    public int BlockedCandidateCount =>
        CandidateRequirements.Count(item => item.Status == ExactPartCandidateStatus.BlockedFromExactRecommendation);
}

/// <summary>
/// Compatibility readiness for one hardware area. Confidence is "High", "Moderate" or "Low".
/// </summary>
public sealed class HardwareCompatibilityAssessment
{
    public string Category { get; set; } = string.Empty;

    public string Confidence { get; set; } = string.Empty;

    public string Readiness { get; set; } = string.Empty;

    public string KnownFacts { get; set; } = string.Empty;

    public string MissingInformation { get; set; } = string.Empty;

    public string NextCheck { get; set; } = string.Empty;
}

/// <summary>
/// Saved performance history and 30-day incidents summarised for upgrade decisions. Pressure
/// values are zero when no fresh window of three or more samples exists.
/// </summary>
public sealed class HardwarePerformanceEvidence
{
    /// <summary>
    /// Counts every saved sample. HistoryDisplay labels RecentPressureSamples as the samples from
    /// the last 15 minutes.
    /// </summary>
    public int TotalHistorySamples { get; set; }

    public int RecentPressureSamples { get; set; }

    /// <summary>
    /// When this is null, LatestSampleDisplay shows FreshnessText alone.
    /// </summary>
    public DateTime? LatestSampleAt { get; set; }

    public string FreshnessText { get; set; } = string.Empty;

    public string CpuPressureStatus { get; set; } = string.Empty;

    public string MemoryPressureStatus { get; set; } = string.Empty;

    public double CpuAveragePercent { get; set; }

    public double CpuPeakPercent { get; set; }

    public double MemoryAveragePercent { get; set; }

    public double MemoryPeakPercent { get; set; }

    public int CpuIncidents30Days { get; set; }

    public int MemoryIncidents30Days { get; set; }

    public double PeakCpuIncidentPercent { get; set; }

    public double PeakMemoryIncidentPercent { get; set; }

    public string RecurringCpuContributor { get; set; } = string.Empty;

    public int RecurringCpuContributorCount { get; set; }

    public string RecurringMemoryContributor { get; set; } = string.Empty;

    public int RecurringMemoryContributorCount { get; set; }

    /// <summary>
    /// Gates CpuDisplay and MemoryDisplay: when false, they show only the status text and leave out
    /// the averages and peaks.
    /// </summary>
    public bool HasFreshPressureWindow { get; set; }

    /// <summary>
    /// Sustained and elevated are separate flags for each resource, so both can be true at once. No
    /// display property here reads them.
    /// </summary>
    public bool CpuSustainedNow { get; set; }

    public bool MemorySustainedNow { get; set; }

    public bool CpuElevatedNow { get; set; }

    public bool MemoryElevatedNow { get; set; }

    public string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// With 1 sample and 0 recent it reads "1 saved performance sample • 0 in the last 15 minutes".
    /// Any other total, 0 included, adds the "s".
    /// </summary>
    public string HistoryDisplay =>
        $"{TotalHistorySamples} saved performance sample{(TotalHistorySamples == 1 ? "" : "s")} • " +
        $"{RecentPressureSamples} in the last 15 minutes";

    /// <summary>
    /// The "g" format prints the short date and short time of the current culture.
    /// </summary>
    public string LatestSampleDisplay =>
        LatestSampleAt.HasValue
            ? $"Latest sample: {LatestSampleAt.Value:g} ({FreshnessText})"
            : FreshnessText;

    /// <summary>
    /// Values are printed to one decimal place. For example, with a fresh window, an average of
    /// 63.27 and a peak of 91, it reads "CPU: &lt;status&gt; • avg 63.3% • peak 91.0%".
    /// </summary>
    public string CpuDisplay =>
        HasFreshPressureWindow
            ? $"CPU: {CpuPressureStatus} • avg {CpuAveragePercent:0.0}% • peak {CpuPeakPercent:0.0}%"
            : $"CPU: {CpuPressureStatus}";

    public string MemoryDisplay =>
        HasFreshPressureWindow
            ? $"Memory: {MemoryPressureStatus} • avg {MemoryAveragePercent:0.0}% • peak {MemoryPeakPercent:0.0}%"
            : $"Memory: {MemoryPressureStatus}";

    /// <summary>
    /// Each peak is appended only when its incident count is above zero. For example, 2 CPU
    /// incidents with a 97.5 peak and 0 memory incidents give "Last 30 days: 2 CPU incident(s),
    /// peak 97.5% • 0 memory incident(s)".
    /// </summary>
    public string IncidentDisplay =>
        $"Last 30 days: {CpuIncidents30Days} CPU incident(s)" +
        (CpuIncidents30Days > 0 ? $", peak {PeakCpuIncidentPercent:0.0}%" : string.Empty) +
        $" • {MemoryIncidents30Days} memory incident(s)" +
        (MemoryIncidents30Days > 0 ? $", peak {PeakMemoryIncidentPercent:0.0}%" : string.Empty);
}

/// <summary>
/// The advisor's verdict for one hardware area. The compatibility fields are copied in from the
/// matching <see cref="HardwareCompatibilityAssessment"/> after evaluation.
/// </summary>
public sealed class HardwareUpgradeFinding
{
    public string Category { get; set; } = string.Empty;

    public string CurrentConfiguration { get; set; } = string.Empty;

    public string Assessment { get; set; } = string.Empty;

    public string Recommendation { get; set; } = string.Empty;

    public string ExpectedBenefit { get; set; } = string.Empty;

    public string Evidence { get; set; } = string.Empty;

    /// <summary>
    /// Starts at None priority and Low confidence until these are set explicitly.
    /// </summary>
    public HardwareUpgradePriority Priority { get; set; } = HardwareUpgradePriority.None;

    public HardwareUpgradeConfidence Confidence { get; set; } = HardwareUpgradeConfidence.Low;

    public bool IsUpgradeCandidate { get; set; }

    public string CompatibilityConfidence { get; set; } = string.Empty;

    public string CompatibilityGuidance { get; set; } = string.Empty;

    public string NextCheck { get; set; } = string.Empty;
}

/// <summary>
/// User / technician verification checklists, stored per hardware fingerprint.
/// </summary>
public sealed class HardwareVerificationProfile
{
    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public MemoryVerification Memory { get; set; } = new();

    public StorageVerification Storage { get; set; } = new();

    public ProcessorPlatformVerification Processor { get; set; } = new();

    public GraphicsVerification Graphics { get; set; } = new();
}

public sealed class MemoryVerification
{
    public bool OfficialSupportLimitsVerified { get; set; }

    public bool DimmOrganizationTimingVerified { get; set; }

    public bool TargetModuleCompatibilityVerified { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DateTimeOffset? VerifiedAt { get; set; }

    /// <summary>
    /// Fixed at 3, matching the three booleans summed in CompletedChecks.
    /// </summary>
    public int RequiredChecks => 3;

    /// <summary>
    /// Each ticked box adds 1, so the count runs from 0 to 3 and all three are needed for
    /// IsComplete.
    /// </summary>
    public int CompletedChecks =>
        (OfficialSupportLimitsVerified ? 1 : 0) +
        (DimmOrganizationTimingVerified ? 1 : 0) +
        (TargetModuleCompatibilityVerified ? 1 : 0);

    public bool IsComplete => CompletedChecks >= RequiredChecks;
}

/// <summary>
/// A form-factor or connector check counts only when its box is ticked and the verified detail
/// was recorded.
/// </summary>
public sealed class StorageVerification
{
    public bool PhysicalFormFactorVerified { get; set; }

    public string PhysicalFormFactor { get; set; } = string.Empty;

    public bool ReplacementConnectorSlotVerified { get; set; }

    public string ConnectorSlotDetails { get; set; } = string.Empty;

    public bool EnclosureFitVerified { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DateTimeOffset? VerifiedAt { get; set; }

    public int RequiredChecks => 3;

    /// <summary>
    /// A ticked form-factor box with a blank or whitespace PhysicalFormFactor scores 0. So ticking
    /// all three boxes can still leave the count at 2 and IsComplete false.
    /// </summary>
    public int CompletedChecks =>
        (PhysicalFormFactorVerified && !string.IsNullOrWhiteSpace(PhysicalFormFactor) ? 1 : 0) +
        (ReplacementConnectorSlotVerified && !string.IsNullOrWhiteSpace(ConnectorSlotDetails) ? 1 : 0) +
        (EnclosureFitVerified ? 1 : 0);

    public bool IsComplete => CompletedChecks >= RequiredChecks;
}

public sealed class ProcessorPlatformVerification
{
    public bool OfficialCpuSupportListVerified { get; set; }

    public bool SocketChipsetVerified { get; set; }

    public bool RequiredBiosVerified { get; set; }

    public bool CoolerFitVerified { get; set; }

    public bool PlatformPowerVerified { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DateTimeOffset? VerifiedAt { get; set; }

    /// <summary>
    /// Five plain boxes with no recorded value behind them; all five must be ticked for IsComplete.
    /// </summary>
    public int RequiredChecks => 5;

    public int CompletedChecks =>
        (OfficialCpuSupportListVerified ? 1 : 0) +
        (SocketChipsetVerified ? 1 : 0) +
        (RequiredBiosVerified ? 1 : 0) +
        (CoolerFitVerified ? 1 : 0) +
        (PlatformPowerVerified ? 1 : 0);

    public bool IsComplete => CompletedChecks >= RequiredChecks;
}

/// <summary>
/// PSU, connector and clearance checks count only when their box is ticked and the verified
/// value (watts, connector details, card length) was recorded.
/// </summary>
public sealed class GraphicsVerification
{
    public bool PsuCapacityVerified { get; set; }

    /// <summary>
    /// Must be above zero for the PSU check to count, so 0 or a negative value leaves that check
    /// unmet even when its box is ticked.
    /// </summary>
    public int PsuWatts { get; set; }

    public bool PciePowerConnectorsVerified { get; set; }

    public string PciePowerConnectorDetails { get; set; } = string.Empty;

    public bool CaseClearanceVerified { get; set; }

    /// <summary>
    /// Measured in millimetres. Like PsuWatts, it must be positive for the clearance check to
    /// count.
    /// </summary>
    public int MaxCardLengthMm { get; set; }

    public bool SlotLayoutVerified { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DateTimeOffset? VerifiedAt { get; set; }

    public int RequiredChecks => 4;

    /// <summary>
    /// Slot layout is the only check that needs just its box. For example, all four boxes ticked
    /// with PsuWatts 650, connector details filled and MaxCardLengthMm 0 give 3 of 4, so IsComplete
    /// is false.
    /// </summary>
    public int CompletedChecks =>
        (PsuCapacityVerified && PsuWatts > 0 ? 1 : 0) +
        (PciePowerConnectorsVerified && !string.IsNullOrWhiteSpace(PciePowerConnectorDetails) ? 1 : 0) +
        (CaseClearanceVerified && MaxCardLengthMm > 0 ? 1 : 0) +
        (SlotLayoutVerified ? 1 : 0);

    public bool IsComplete => CompletedChecks >= RequiredChecks;
}
