/*
 * Data models for driver inventory, device problem codes, Windows Update offers and history,
 * guidance items, local decision notes and a proposed health-category preview. Most classes are
 * plain settable records, and every summary number or label is computed on read from their lists,
 * enums or nullable values, so nothing is cached and each read re-enumerates the list. Collection
 * properties start as empty lists, so the counts work on a new object without null checks. Text
 * properties turn enums and nullable values into fixed labels, with a fallback for unset or
 * unmatched values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Other is the first member and so the zero value, which means a WindowsUpdateCandidateItem whose
/// Category is never set counts as Other.
/// </summary>
public enum WindowsUpdateCategoryKind
{
    Other,
    Driver,
    Security,
    Quality,
    Definition,
    Feature
}

/// <summary>
/// One raw present-driver record from the Windows signed-driver inventory.
/// </summary>
public sealed class DriverInventoryItem
{
    public string Name { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Multiple hardware IDs are joined with '|'.
    /// </summary>
    public string HardwareIds { get; set; } = string.Empty;

    /// <summary>
    /// Multiple compatible IDs are joined with '|'.
    /// </summary>
    public string CompatibleIds { get; set; } = string.Empty;

    public string DeviceClass { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string DriverProvider { get; set; } = string.Empty;

    public string DriverVersion { get; set; } = string.Empty;

    public DateTimeOffset? DriverDate { get; set; }

    public string InfName { get; set; } = string.Empty;

    /// <summary>
    /// Null when Windows did not report whether the driver is signed.
    /// </summary>
    public bool? IsSigned { get; set; }
}

/// <summary>
/// A present device that Windows reports with a ConfigManager problem code.
/// </summary>
public sealed class DriverProblemItem
{
    public string Name { get; set; } = string.Empty;

    public string DeviceClass { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public int ConfigManagerErrorCode { get; set; }

    public DriverUpdateHealthState State { get; set; }

    public string StatusText { get; set; } = "Unknown";

    public string Detail { get; set; } = string.Empty;
}

/// <summary>
/// Carries an InstanceCount of matching raw records, which defaults to 1.
/// DriverAndUpdateHealthResult compares the raw and normalized list sizes to report collapsed
/// duplicates.
/// </summary>
public sealed class NormalizedDriverInventoryItem
{
    public string Name { get; set; } = string.Empty;

    public string DeviceClass { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string DriverProvider { get; set; } = string.Empty;

    public string DriverVersion { get; set; } = string.Empty;

    public DateTimeOffset? DriverDate { get; set; }

    public string InfName { get; set; } = string.Empty;

    public string Signer { get; set; } = string.Empty;

    public bool? IsSigned { get; set; }

    public int InstanceCount { get; set; } = 1;

    /// <summary>
    /// Converts to the machine's local offset before formatting with "d", the current culture's
    /// short date pattern, so the shown day can differ from the stored UTC day. A null date gives
    /// "Unknown".
    /// </summary>
    public string DriverDateText => DriverDate.HasValue
        ? DriverDate.Value.ToLocalTime().ToString("d")
        : "Unknown";

    /// <summary>
    /// The null case maps to "Unknown", so all three states of the nullable flag get a distinct
    /// label.
    /// </summary>
    public string SignatureText => IsSigned switch
    {
        true => "Signed",
        false => "Unsigned",
        _ => "Unknown"
    };

    /// <summary>
    /// Example: 1 gives "1 matching record" and 4 gives "4 matching records". Zero takes the plural
    /// branch, "0 matching records".
    /// </summary>
    public string InstanceText => InstanceCount == 1
        ? "1 matching record"
        : $"{InstanceCount} matching records";
}

public sealed class WindowsUpdateCandidateItem
{
    public string Title { get; set; } = string.Empty;

    public string UpdateType { get; set; } = string.Empty;

    public int RawUpdateTypeValue { get; set; }

    public string CategoryNames { get; set; } = string.Empty;

    public WindowsUpdateCategoryKind Category { get; set; }

    public DateTimeOffset? DriverVersionDate { get; set; }

    public string DriverClass { get; set; } = string.Empty;

    public string DriverHardwareId { get; set; } = string.Empty;

    public string DriverManufacturer { get; set; } = string.Empty;

    public string DriverModel { get; set; } = string.Empty;

    public string DriverProvider { get; set; } = string.Empty;

    public string KnowledgeBaseIds { get; set; } = string.Empty;

    public string MsrcSeverity { get; set; } = string.Empty;

    public bool IsMandatory { get; set; }

    public bool AutoSelectOnWebSites { get; set; }

    public bool IsDownloaded { get; set; }

    public bool RebootRequired { get; set; }

    /// <summary>
    /// Driver status depends only on Category. DriverClass or DriverHardwareId being filled in does
    /// not make an item count as a driver update.
    /// </summary>
    public bool IsDriverUpdate => Category == WindowsUpdateCategoryKind.Driver;

    /// <summary>
    /// The discard arm covers Other and any value outside the declared members.
    /// </summary>
    public string CategoryText => Category switch
    {
        WindowsUpdateCategoryKind.Driver => "Driver",
        WindowsUpdateCategoryKind.Security => "Security",
        WindowsUpdateCategoryKind.Quality => "Quality",
        WindowsUpdateCategoryKind.Definition => "Definition",
        WindowsUpdateCategoryKind.Feature => "Feature",
        _ => "Other"
    };

    /// <summary>
    /// Same formatting as the driver date: local time, short date pattern, "Unknown" when null.
    /// </summary>
    public string DriverVersionDateText => DriverVersionDate.HasValue
        ? DriverVersionDate.Value.ToLocalTime().ToString("d")
        : "Unknown";
}

public sealed class WindowsUpdateHistoryItem
{
    public DateTimeOffset OccurredAt { get; set; }

    public string Title { get; set; } = string.Empty;

    public int EventId { get; set; }

    public bool WasSuccessful { get; set; }

    public string ErrorCode { get; set; } = string.Empty;

    /// <summary>
    /// Only two outcomes: any record with WasSuccessful false reads as "Failed", whatever its
    /// ErrorCode.
    /// </summary>
    public string StatusText => WasSuccessful ? "Installed" : "Failed";
}

public sealed class DriverAndUpdateGuidanceItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Priority starts as Information, while Confidence keeps its enum's zero value. ConfidenceText
    /// shows "Not applicable" for any value other than High, Moderate or Limited.
    /// </summary>
    public DriverAndUpdateGuidancePriority Priority { get; set; } = DriverAndUpdateGuidancePriority.Information;

    public DriverAndUpdateGuidanceConfidence Confidence { get; set; }

    public string WhyItMatters { get; set; } = string.Empty;

    public string NextStep { get; set; } = string.Empty;

    public string ConfidenceReason { get; set; } = string.Empty;

    public string InstalledEvidence { get; set; } = string.Empty;

    public string OfferedEvidence { get; set; } = string.Empty;

    public string EvidenceSource { get; set; } = string.Empty;

    /// <summary>
    /// Unmatched priorities, including Information, fall through to "Information".
    /// </summary>
    public string PriorityText => Priority switch
    {
        DriverAndUpdateGuidancePriority.Recommended => "Recommended",
        DriverAndUpdateGuidancePriority.Review => "Review",
        DriverAndUpdateGuidancePriority.Optional => "Optional",
        _ => "Information"
    };

    public string ConfidenceText => Confidence switch
    {
        DriverAndUpdateGuidanceConfidence.High => "High",
        DriverAndUpdateGuidanceConfidence.Moderate => "Moderate",
        DriverAndUpdateGuidanceConfidence.Limited => "Limited",
        _ => "Not applicable"
    };
}

public sealed class DriverAndUpdateGuidanceResult
{
    /// <summary>
    /// Each count runs a fresh pass over Items. ActionableCount adds the Recommended, Review and
    /// Optional counts and leaves out Information. Example: 2 Recommended, 1 Review, 0 Optional and
    /// 4 Information give 3.
    /// </summary>
    public int RecommendedCount => Items.Count(item => item.Priority == DriverAndUpdateGuidancePriority.Recommended);

    public int ReviewCount => Items.Count(item => item.Priority == DriverAndUpdateGuidancePriority.Review);

    public int OptionalCount => Items.Count(item => item.Priority == DriverAndUpdateGuidancePriority.Optional);

    public int InformationCount => Items.Count(item => item.Priority == DriverAndUpdateGuidancePriority.Information);

    public int ActionableCount => RecommendedCount + ReviewCount + OptionalCount;

    /// <summary>
    /// Needs both High confidence and an Id starting with "driver-offer-" in any letter case.
    /// High-confidence items with other Id prefixes are not counted.
    /// </summary>
    public int HighConfidenceDriverRecommendationCount => Items.Count(item =>
        item.Confidence == DriverAndUpdateGuidanceConfidence.High
        && item.Id.StartsWith("driver-offer-", StringComparison.OrdinalIgnoreCase));

    public List<DriverAndUpdateGuidanceItem> Items { get; set; } = [];

    public string StatusText { get; set; } = "No immediate action";

    public string Summary { get; set; } = string.Empty;
}

public sealed class DriverAndUpdateHealthResult
{
    /// <summary>
    /// Defaults to the local time at construction. The seven-day history windows below are measured
    /// from this value, not from the time of reading.
    /// </summary>
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;

    public DriverUpdateHealthState DriverState { get; set; }

    public DriverUpdateHealthState UpdateState { get; set; }

    public DriverUpdateHealthState OverallState { get; set; }

    public string DriverStatusText { get; set; } = "Unknown";

    public string DriverSummary { get; set; } = string.Empty;

    public string UpdateStatusText { get; set; } = "Unknown";

    public string UpdateSummary { get; set; } = string.Empty;

    public string OverallStatusText { get; set; } = "Unknown";

    public string OverallSummary { get; set; } = string.Empty;

    public bool RestartPending { get; set; }

    public bool RestartEvidenceAvailable { get; set; }

    public List<string> RestartPendingReasons { get; set; } = [];

    public List<DriverAndUpdateSourceStatus> Sources { get; set; } = [];

    public List<DriverInventoryItem> Drivers { get; set; } = [];

    public List<NormalizedDriverInventoryItem> NormalizedDrivers { get; set; } = [];

    /// <summary>
    /// The three signature counts split Drivers by the nullable flag, so signed plus unsigned plus
    /// unknown always equals Drivers.Count.
    /// </summary>
    public int SignedDriverCount => Drivers.Count(item => item.IsSigned == true);

    public int UnsignedDriverCount => Drivers.Count(item => item.IsSigned == false);

    public int UnknownSignatureDriverCount => Drivers.Count(item => item.IsSigned == null);

    public int NormalizedDriverCount => NormalizedDrivers.Count;

    /// <summary>
    /// Raw records minus normalized groups, clamped at zero. Example: 10 raw and 7 normalized give
    /// 3. If normalized ever outnumbers raw, the result is 0, never negative.
    /// </summary>
    public int CollapsedDuplicateDriverRecordCount => Math.Max(0, Drivers.Count - NormalizedDrivers.Count);

    /// <summary>
    /// Counts normalized groups whose flag is false or null, so unknown signatures are included
    /// with unsigned ones.
    /// </summary>
    public int SignatureReviewGroupCount => NormalizedDrivers.Count(item => item.IsSigned != true);

    /// <summary>
    /// Only Attention and Observe problems are counted. Problems in any other state appear in
    /// neither count.
    /// </summary>
    public int DriverAttentionCount => DriverProblems.Count(item => item.State == DriverUpdateHealthState.Attention);

    public int DriverObserveCount => DriverProblems.Count(item => item.State == DriverUpdateHealthState.Observe);

    public List<DriverProblemItem> DriverProblems { get; set; } = [];

    public List<WindowsUpdateCandidateItem> PendingUpdates { get; set; } = [];

    public int PendingUpdateCount => PendingUpdates.Count;

    public int PendingDriverUpdateCount => PendingUpdates.Count(item => item.IsDriverUpdate);

    /// <summary>
    /// Everything that is not a driver update, so Other-category items count as software here as
    /// well.
    /// </summary>
    public int PendingSoftwareUpdateCount => PendingUpdateCount - PendingDriverUpdateCount;

    public int PendingSecurityUpdateCount => PendingUpdates.Count(item => item.Category == WindowsUpdateCategoryKind.Security);

    public int PendingQualityUpdateCount => PendingUpdates.Count(item => item.Category == WindowsUpdateCategoryKind.Quality);

    public int PendingDefinitionUpdateCount => PendingUpdates.Count(item => item.Category == WindowsUpdateCategoryKind.Definition);

    public int PendingFeatureUpdateCount => PendingUpdates.Count(item => item.Category == WindowsUpdateCategoryKind.Feature);

    public int PendingOtherUpdateCount => PendingUpdates.Count(item => item.Category == WindowsUpdateCategoryKind.Other);

    public List<WindowsUpdateHistoryItem> UpdateHistory { get; set; } = [];

    /// <summary>
    /// The window's lower bound is inclusive and it has no upper bound. An event stamped exactly
    /// seven days before CollectedAt counts, and so does one after CollectedAt.
    /// </summary>
    public int UpdateFailuresLast7Days => UpdateHistory.Count(item => !item.WasSuccessful && item.OccurredAt >= CollectedAt.AddDays(-7));

    public int UpdateSuccessesLast7Days => UpdateHistory.Count(item => item.WasSuccessful && item.OccurredAt >= CollectedAt.AddDays(-7));

    /// <summary>
    /// Takes failures inside the seven-day window whose titles are not blank, groups them by title
    /// ignoring case, and picks the largest group. Ties go to the alphabetically first title. The
    /// key keeps the spelling of the group's first record. Example: "A" failed twice, "b" twice and
    /// "c" once gives "A". A single failure already yields a title, and no qualifying failure gives
    /// an empty string.
    /// </summary>
    public string RecurringUpdateFailureTitle => UpdateHistory
        .Where(item => !item.WasSuccessful && item.OccurredAt >= CollectedAt.AddDays(-7) && !string.IsNullOrWhiteSpace(item.Title))
        .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(group => group.Count())
        .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
        .FirstOrDefault()?.Key ?? string.Empty;

    public int RecurringUpdateFailureCount
    {
        get
        {
            // Re-evaluates the title property, and with it the full grouping query, on every read.
            var title = RecurringUpdateFailureTitle;
            // A blank title means no failure qualified, so the count is 0 rather than a count of
            // blank-titled entries.
            if (string.IsNullOrWhiteSpace(title))
            {
                return 0;
            }

            // Repeats the title property's filters with the same case-insensitive match, so the
            // result equals the size of the winning group.
            return UpdateHistory.Count(item =>
                !item.WasSuccessful
                && item.OccurredAt >= CollectedAt.AddDays(-7)
                && item.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
        }
    }
}

/// <summary>
/// Changed is the zero value. ActionText gives it, and any undeclared value, the generic "Decision
/// note changed" label.
/// </summary>
public enum DriverRecommendationDecisionAuditKind
{
    Changed,
    NoteAdded,
    NoteUpdated,
    NoteCleared
}

public sealed class DriverRecommendationDecisionAuditEntry
{
    public DriverRecommendationDecisionAuditKind Kind { get; set; }

    public DateTimeOffset Timestamp { get; set; }

    public string ActionText => Kind switch
    {
        DriverRecommendationDecisionAuditKind.NoteAdded => "Decision note added",
        DriverRecommendationDecisionAuditKind.NoteUpdated => "Decision note updated",
        DriverRecommendationDecisionAuditKind.NoteCleared => "Decision note cleared",
        _ => "Decision note changed"
    };
}

public sealed class DriverRecommendationDecisionNoteRecord
{
    public string RecommendationKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;

    public DateTimeOffset? NoteUpdatedAt { get; set; }

    public DateTimeOffset LastTouchedAt { get; set; }

    public List<DriverRecommendationDecisionAuditEntry> AuditTrail { get; set; } = [];

    /// <summary>
    /// A note that is only whitespace counts as absent, which drives the badge, the display text
    /// and ActiveNoteCount.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    public string BadgeText => HasNote
        ? "NOTE SAVED"
        : "AUDIT ONLY";

    public string NoteDisplayText => HasNote
        ? Note
        : "No active decision note. Local note-change audit history is retained.";

    /// <summary>
    /// The "g" format gives the current culture's short date and short time, after conversion to
    /// local time.
    /// </summary>
    public string UpdatedText => NoteUpdatedAt.HasValue
        ? $"Last note change {NoteUpdatedAt.Value.ToLocalTime():g}"
        : "No active note timestamp";

    /// <summary>
    /// Shows only the five newest entries, newest first, joined with a bullet separator. Older
    /// entries stay in AuditTrail and still count in AuditEventCount.
    /// </summary>
    public string AuditTrailText => AuditTrail.Count == 0
        ? "No local note-change audit events."
        : string.Join("  •  ", AuditTrail
            .OrderByDescending(item => item.Timestamp)
            .Take(5)
            .Select(item => $"{item.ActionText} {item.Timestamp.ToLocalTime():g}"));

    public int AuditEventCount => AuditTrail.Count;
}

public sealed class DriverRecommendationDecisionNotesResult
{
    public DateTimeOffset EvaluatedAt { get; set; }

    public List<DriverRecommendationDecisionNoteRecord> Records { get; set; } = [];

    public string StoragePath { get; set; } = string.Empty;

    public int ActiveNoteCount => Records.Count(item => item.HasNote);

    public int RecordCount => Records.Count;

    public int AuditEventCount => Records.Sum(item => item.AuditEventCount);

    /// <summary>
    /// Arm order matters: the guarded zero arm must come before the bare zero arm, or the "no
    /// decision notes yet" label would never be reached. Example: 0 notes and 2 audit events give
    /// "Decision note audit history available".
    /// </summary>
    public string StatusText => ActiveNoteCount switch
    {
        0 when AuditEventCount == 0 => "No decision notes yet",
        0 => "Decision note audit history available",
        1 => "1 decision note saved",
        _ => $"{ActiveNoteCount} decision notes saved"
    };

    /// <summary>
    /// Pluralizes each count on its own. Example: 1 note and 3 events give "1 active note • 3
    /// retained note-change audit events." followed by the fixed disclaimer.
    /// </summary>
    public string Summary => ActiveNoteCount == 0 && AuditEventCount == 0
        ? "Add a short local note to a driver recommendation when you want to remember why you deferred, reviewed, or left a recommendation unchanged."
        : $"{ActiveNoteCount} active note{(ActiveNoteCount == 1 ? string.Empty : "s")} • {AuditEventCount} retained note-change audit event{(AuditEventCount == 1 ? string.Empty : "s")}. Notes are local user-authored context only and never change health, lifecycle, Monitoring, or Windows Update.";
}

public sealed class DriverAndUpdateSourceStatus
{
    public string SourceName { get; set; } = string.Empty;

    public bool IsAvailable { get; set; }

    public string StatusText { get; set; } = string.Empty;
}

/// <summary>
/// One evidence signal considered for the proposed Driver & Update System Health category.
/// </summary>
public sealed class DriverAndUpdateIntegrationSignal
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public DriverUpdateHealthState State { get; set; }

    public string StatusText { get; set; } = "Unknown";

    public string Summary { get; set; } = string.Empty;

    public string EvidenceSource { get; set; } = string.Empty;

    public DriverAndUpdateIntegrationDisposition Disposition { get; set; }
}

public sealed class DriverAndUpdateSystemHealthPreview
{
    public DriverUpdateHealthState ProposedState { get; set; }

    /// <summary>
    /// The category id and title have fixed defaults that callers may overwrite.
    /// </summary>
    public string ProposedCategoryId { get; set; } = "driver-update-health";

    public string ProposedCategoryTitle { get; set; } = "Driver & Update Health";

    public string ProposedStatusText { get; set; } = "Unknown";

    public string Summary { get; set; } = string.Empty;

    public bool RequiredEvidenceComplete { get; set; }

    public bool HasIndependentAttentionRule { get; set; }

    public bool ProactiveMonitoringEligible { get; set; }

    public List<DriverAndUpdateIntegrationSignal> IncludedSignals { get; set; } = [];

    public List<DriverAndUpdateIntegrationSignal> InformationalSignals { get; set; } = [];

    public List<DriverAndUpdateIntegrationSignal> ExcludedDuplicateSignals { get; set; } = [];

    /// <summary>
    /// Only IncludedSignals feed these counts. Informational and excluded duplicate signals never
    /// affect them.
    /// </summary>
    public int IncludedObserveCount => CountByState(IncludedSignals, DriverUpdateHealthState.Observe);

    public int IncludedUnknownCount => CountByState(IncludedSignals, DriverUpdateHealthState.Unknown);

    public int IncludedAttentionCount => CountByState(IncludedSignals, DriverUpdateHealthState.Attention);

    /// <summary>
    /// Linear pass that counts items whose State equals the requested state. An empty source gives
    /// 0.
    /// </summary>
    private static int CountByState(IEnumerable<DriverAndUpdateIntegrationSignal> source, DriverUpdateHealthState state)
    {
        var count = 0;
        foreach (var item in source)
        {
            if (item.State == state)
            {
                count++;
            }
        }

        return count;
    }
}
