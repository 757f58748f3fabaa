/*
 * Runs a fixed list of self-checks for the recovery features and returns them as pass/fail items,
 * in the order they were added. Two checks load the action journal (the newest 200 entries) and
 * the verification history (50 sessions). A failed load becomes a failed item that carries the
 * exception message, and the journal-based checks after it run only when the journal loaded. The
 * remaining checks build model objects in memory and test their computed properties, so they need
 * no stored data.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Local, non-destructive safety checks for Recovery Center: it reads the history journals and
/// checks the recovery rules, and never undoes, opens or changes anything.
/// </summary>
public sealed class RecoveryCenterRegressionHarnessService
{
    /// <summary>
    /// Each harness holds one instance of each history service, and the harness only reads through
    /// them.
    /// </summary>
    private readonly GlobalHistoryService _globalHistoryService = new();
    private readonly VerifiedOptimizationHistoryService _verifiedHistoryService = new();

    public async Task<RecoveryCenterRegressionSummary> RunAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<RecoveryCenterRegressionItem>();

        GlobalHistorySnapshot? snapshot = null;
        // Any exception, including a cancellation from the token, is recorded as a failed item
        // instead of ending the run.
        try
        {
            // 200 is the number of newest entries loaded, and the Startup check below compares the
            // total against the same figure.
            snapshot = await _globalHistoryService.LoadAsync(200, cancellationToken);
            Add(results, "Action journal readable", true, $"{snapshot.TotalActivities:N0} recorded actions loaded.");
        }
        catch (Exception ex)
        {
            Add(results, "Action journal readable", false, ex.Message);
        }

        try
        {
            var sessions = await _verifiedHistoryService.GetRecentAsync(50, cancellationToken);
            Add(results, "Verification history readable", true, $"{sessions.Count:N0} verification sessions loaded.");
        }
        catch (Exception ex)
        {
            Add(results, "Verification history readable", false, ex.Message);
        }

        if (snapshot is not null)
        {
            // Startup undo may only be offered for a change that is still applied; when the 200
            // loaded entries are full, the target can be older than the loaded window.
            var undoBacked = !snapshot.CanUndoLatestStartup
                || snapshot.TotalActivities >= 200
                || snapshot.Entries.Any(item => item.Module == GlobalHistoryModule.Startup && !item.WasUndone);
            // The check passes when no Startup undo is offered, when 200 or more actions are
            // recorded, or when a loaded Startup entry is still applied. Example:
            // CanUndoLatestStartup true with 45 actions, all Startup ones undone, fails.
            Add(results, "Startup undo targets a change not yet undone", undoBacked, "Sequential undo only restores the newest Startup change that is still applied.");

            var report = _globalHistoryService.BuildReport(snapshot);
            // Each non-blank action, after trimming, must appear verbatim and case-sensitively in
            // the built report. Blank actions are skipped.
            Add(results, "History report covers every entry", snapshot.Entries.All(item => string.IsNullOrWhiteSpace(item.Action) || report.Contains(item.Action.Trim(), StringComparison.Ordinal)), "The saved report lists each loaded action.");
        }

        // The code produces one badge text per enum value, and the check fails when any two values
        // share a text.
        var badges = Enum.GetValues<RecoveryAvailability>()
            .Select(value => new RecoveryCenterItem { Availability = value }.BadgeText)
            .ToList();
        // The detail lists every badge, so a duplicate can be seen in the result.
        Add(results, "Each recovery state has its own badge", badges.Distinct().Count() == badges.Count, string.Join(", ", badges));

        // Only GuidedRecovery is tested as recoverable here. ReviewOnly and NotReversible must
        // both report not recoverable.
        Add(results, "Guided recovery is recoverable, review-only is not",
            new RecoveryCenterItem { Availability = RecoveryAvailability.GuidedRecovery }.IsRecoverable
            && !new RecoveryCenterItem { Availability = RecoveryAvailability.ReviewOnly }.IsRecoverable
            && !new RecoveryCenterItem { Availability = RecoveryAvailability.NotReversible }.IsRecoverable,
            "Only direct undo and guided recovery count as recoverable.");

        // An AlreadyUndone item with ActionKind None must report CanExecute as false.
        Add(results, "No action offered without an action kind",
            !new RecoveryCenterItem { Availability = RecoveryAvailability.AlreadyUndone, ActionKind = RecoveryActionKind.None }.CanExecute,
            "Already-undone and non-reversible entries show no action button.");

        // Distinct counts make the sum unambiguous: 1 direct plus 2 guided gives 3, while also
        // adding the 3 review-only entries would give 6.
        var counts = new RecoveryCenterSnapshot { DirectUndoCount = 1, GuidedRecoveryCount = 2, ReviewOnlyCount = 3 };
        Add(results, "Recoverable count excludes review-only", counts.RecoverableCount == 3, "Recoverable = direct undo + guided recovery.");

        return new RecoveryCenterRegressionSummary { Results = results };
    }

    private static void Add(ICollection<RecoveryCenterRegressionItem> results, string title, bool passed, string detail)
        => results.Add(new RecoveryCenterRegressionItem { Title = title, Passed = passed, Detail = detail });
}
