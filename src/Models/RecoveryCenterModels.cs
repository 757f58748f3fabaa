/*
 * Records behind a recovery center: each item describes a past action, what it changed and how it
 * can be reversed, a snapshot groups the items with counts per availability, and a small summary
 * reports pass or fail for regression checks. Availability drives the badge text and the undo and
 * recoverable flags, while ActionKind alone decides whether the item's action can run.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class RecoveryCenterItem
{
    /// <summary>
    /// A new GUID in "N" format, 32 hex digits without hyphens, unless a stored value replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

    public string Area { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string ResultText { get; set; } = string.Empty;

    public string VerificationText { get; set; } = string.Empty;

    public string RecoveryText { get; set; } = string.Empty;

    public string RiskText { get; set; } = string.Empty;

    public GlobalHistoryModule Module { get; set; }

    public RecoveryAvailability Availability { get; set; }

    public RecoveryActionKind ActionKind { get; set; }

    public string ActionButtonText { get; set; } = string.Empty;

    public string TargetRoute { get; set; } = string.Empty;

    /// <summary>
    /// Any ActionKind other than None makes the item executable, whatever its Availability.
    /// </summary>
    public bool CanExecute => ActionKind != RecoveryActionKind.None;

    public bool IsDirectUndo => Availability == RecoveryAvailability.DirectUndo;

    /// <summary>
    /// ReviewOnly and AlreadyUndone items are not recoverable, only direct undo and guided recovery
    /// are.
    /// </summary>
    public bool IsRecoverable => Availability is RecoveryAvailability.DirectUndo or RecoveryAvailability.GuidedRecovery;

    /// <summary>
    /// Any availability not listed in the switch falls through to "NOT REVERSIBLE".
    /// </summary>
    public string BadgeText =>
        Availability switch
        {
            RecoveryAvailability.DirectUndo => "UNDO AVAILABLE",
            RecoveryAvailability.GuidedRecovery => "RECOVERY PATH",
            RecoveryAvailability.ReviewOnly => "REVIEW ONLY",
            RecoveryAvailability.AlreadyUndone => "UNDONE",
            _ => "NOT REVERSIBLE"
        };

    /// <summary>
    /// Converted to local time, then shown in the current culture's general short date and time
    /// format.
    /// </summary>
    public string TimeText => Timestamp.ToLocalTime().ToString("g");

    /// <summary>
    /// One space-joined string for text search; it includes BadgeText, so searching for a badge
    /// word such as "UNDONE" matches.
    /// </summary>
    public string SearchText =>
        $"{Area} {Action} {Summary} {ResultText} {VerificationText} {RecoveryText} {BadgeText}";
}

public sealed class RecoveryCenterSnapshot
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    public List<RecoveryCenterItem> Items { get; set; } = [];

    public int TotalCount => Items.Count;

    /// <summary>
    /// These counts are set, not derived from Items, so they match the list only if whoever builds
    /// the snapshot fills them; RecoverableCount adds two of them.
    /// </summary>
    public int DirectUndoCount { get; set; }

    public int GuidedRecoveryCount { get; set; }

    public int ReviewOnlyCount { get; set; }

    public int NotReversibleCount { get; set; }

    public int AlreadyUndoneCount { get; set; }

    public int RecoverableCount => DirectUndoCount + GuidedRecoveryCount;
}

public sealed class RecoveryCenterRegressionItem
{
    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public bool Passed { get; set; }

    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class RecoveryCenterRegressionSummary
{
    public List<RecoveryCenterRegressionItem> Results { get; set; } = [];

    public int PassedCount => Results.FindAll(item => item.Passed).Count;

    public int TotalCount => Results.Count;

    /// <summary>
    /// With no results, zero equals zero, so an empty summary reports all passed.
    /// </summary>
    public bool AllPassed => PassedCount == TotalCount;
}
