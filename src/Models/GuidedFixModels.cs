/*
 * Models for Guided Fix. A plan holds the smart scan result, a list of actions and summary counts.
 * Each action is either safe cleanup, which the batch may apply, or a review handed to another
 * page, and its State records how it ended. A run produces a result with before and after text,
 * cleanup byte counts, file counts and verification text. A history entry wraps that result with
 * an id and a completion time.
 */
namespace GalnoNor.Optimizer.Models;

public enum GuidedFixActionKind
{
    SafeCleanup = 0,
    Review = 1
}

public enum GuidedFixActionState
{
    Ready = 0,
    Completed = 1,
    ReviewRequired = 2,
    Skipped = 3,
    Failed = 4
}

public sealed class GuidedFixAction
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string ReviewTarget { get; set; } = string.Empty;

    public string EvidenceSource { get; set; } = string.Empty;

    public GuidedFixActionKind Kind { get; set; }

    public GuidedFixActionState State { get; set; } = GuidedFixActionState.Ready;

    public bool IsSelected { get; set; }

    /// <summary>
    /// Only safe cleanup is ever applied by the guided batch; everything else is a review handoff.
    /// </summary>
    public bool CanApplyAutomatically => Kind == GuidedFixActionKind.SafeCleanup;

    /// <summary>
    /// Page the row's Review button opens.
    /// </summary>
    public string TargetPage => ReviewTarget;
}

public sealed class GuidedFixPlan
{
    /// <summary>
    /// Defaults to the local time at which the plan object is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public SmartScanResult ScanResult { get; set; } = new();

    public List<GuidedFixAction> Actions { get; set; } = new();

    public long RecommendedCleanupBytes { get; set; }

    /// <summary>
    /// Stored rather than computed from Actions, so whoever builds the plan must keep it in step
    /// with the actions' CanApplyAutomatically values.
    /// </summary>
    public int AutomaticallyApplicableCount { get; set; }

    public int ReviewRequiredCount { get; set; }
}

public sealed class GuidedFixRunResult
{
    public bool Success { get; set; }

    public string BeforeState { get; set; } = string.Empty;

    public string AfterState { get; set; } = string.Empty;

    public long CleanupBeforeBytes { get; set; }

    public long CleanupAfterBytes { get; set; }

    public long CleanupReclaimedBytes { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public int ReviewRequiredCount { get; set; }

    public string VerificationResult { get; set; } = string.Empty;

    public string VerificationDetail { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// One saved Guided Fix run; the run result itself carries no time.
/// </summary>
public sealed class GuidedFixHistoryEntry
{
    /// <summary>
    /// Receives a new random Guid each time an entry object is constructed.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Has no default, so it stays DateTimeOffset.MinValue unless it is set.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; }

    public GuidedFixRunResult Result { get; set; } = new();
}
