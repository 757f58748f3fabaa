/*
 * Builds a recovery view of recorded optimization actions. LoadAsync initializes the subscription
 * service, loads global history and recent verified sessions, asks Startup Manager whether a
 * change can be undone, and finds the newest Startup entry that has not been undone. BuildItem
 * then turns each history entry into an item whose availability, action and guidance texts depend
 * on its module. Verification text comes from the closest matching verified session. The other
 * public members either undo the latest Startup change through StartupManagerService or open the
 * Recycle Bin through Explorer.
 */
using System.Diagnostics;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class RecoveryCenterService
{
    /// <summary>
    /// Each of these helper services is created once per RecoveryCenterService instance, and all of
    /// its calls reuse them.
    /// </summary>
    private readonly GlobalHistoryService _globalHistoryService = new();
    private readonly StartupManagerService _startupManagerService = new();
    private readonly VerifiedOptimizationHistoryService _verifiedHistoryService = new();

    public async Task<RecoveryCenterSnapshot> LoadAsync(int maxEntries = 200, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before any work starts. The global history load below
        // receives no token, so it cannot be cancelled partway.
        cancellationToken.ThrowIfCancellationRequested();
        await SubscriptionService.Instance.InitializeAsync();
        var global = await _globalHistoryService.LoadAsync(maxEntries);
        // At least 50 verified sessions are fetched so that matching has a pool even for small
        // requests. A maxEntries of 10 still fetches 50, while 200 fetches 200.
        var verified = await _verifiedHistoryService.GetRecentAsync(Math.Max(50, maxEntries), cancellationToken);
        var startupUndoAvailable = _startupManagerService.HasUndoableChange();
        // The latest Startup entry is searched across every loaded entry, not only those kept by
        // Take below. Only this entry can be offered for direct undo, which follows the sequential
        // rollback rule used in ConfigureStartup.
        var latestStartup = global.Entries
            .Where(item => item.Module == GlobalHistoryModule.Startup && !item.WasUndone)
            .OrderByDescending(item => item.Timestamp)
            .FirstOrDefault();

        // Take runs before the descending sort, so the entries kept are the first ones in the
        // order the history service returns them. Math.Max(1, ...) still keeps one entry when
        // maxEntries is zero or negative.
        var items = global.Entries
            .Take(Math.Max(1, maxEntries))
            .Select(item => BuildItem(item, verified, startupUndoAvailable, latestStartup?.Id))
            .OrderByDescending(item => item.Timestamp)
            .ToList();

        // Each count is computed over the final item list, so it covers only the items actually
        // shown.
        return new RecoveryCenterSnapshot
        {
            GeneratedAt = DateTimeOffset.Now,
            Items = items,
            DirectUndoCount = items.Count(item => item.Availability == RecoveryAvailability.DirectUndo),
            GuidedRecoveryCount = items.Count(item => item.Availability == RecoveryAvailability.GuidedRecovery),
            ReviewOnlyCount = items.Count(item => item.Availability == RecoveryAvailability.ReviewOnly),
            NotReversibleCount = items.Count(item => item.Availability == RecoveryAvailability.NotReversible),
            AlreadyUndoneCount = items.Count(item => item.Availability == RecoveryAvailability.AlreadyUndone)
        };
    }

    /// <summary>
    /// Passes straight through to Startup Manager. The availability computed in LoadAsync is not
    /// rechecked here.
    /// </summary>
    public Task<StartupOperationResult> UndoLatestStartupAsync(CancellationToken cancellationToken = default)
        => _startupManagerService.UndoLastChangeAsync(cancellationToken);

    /// <summary>
    /// Reports success only when starting Explorer does not throw. The message is assigned on both
    /// paths, so callers can always show it.
    /// </summary>
    public bool OpenRecycleBin(out string message)
    {
        try
        {
            // The shell:RecycleBinFolder argument opens the Recycle Bin as a shell namespace
            // folder. Shell execution is enabled so that Windows resolves explorer.exe.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:RecycleBinFolder",
                UseShellExecute = true
            });
            message = "Windows Recycle Bin opened. Review the original path and restore only the file you intend to recover.";
            return true;
        }
        catch (Exception ex)
        {
            // The exception is logged under a fixed context name before the fallback message is
            // returned.
            GalnoNorDiagnosticLogService.LogException("RecoveryCenter.OpenRecycleBin", ex, null);
            message = "GalnoNor could not open the Windows Recycle Bin automatically. Open Recycle Bin from the desktop or File Explorer.";
            return false;
        }
    }

    /// <summary>
    /// Copies the display fields from the history entry, then the module switch sets Availability,
    /// ActionKind, the optional TargetRoute and the guidance texts. Startup needs extra state, so
    /// it has its own method.
    /// </summary>
    private static RecoveryCenterItem BuildItem(
        GlobalHistoryEntry entry,
        IReadOnlyList<VerifiedOptimizationSession> verified,
        bool startupUndoAvailable,
        string? latestStartupId)
    {
        var item = new RecoveryCenterItem
        {
            Id = entry.Id,
            Timestamp = entry.Timestamp,
            Module = entry.Module,
            Area = entry.ModuleText,
            Action = entry.Action,
            Summary = entry.Summary,
            ResultText = entry.ResultText,
            VerificationText = BuildVerificationText(entry, verified)
        };

        switch (entry.Module)
        {
            case GlobalHistoryModule.Startup:
                ConfigureStartup(item, entry, startupUndoAvailable, latestStartupId);
                break;

            case GlobalHistoryModule.FileFinder:
                item.Availability = RecoveryAvailability.GuidedRecovery;
                item.ActionKind = RecoveryActionKind.OpenRecycleBin;
                item.ActionButtonText = "Open Recycle Bin";
                item.RecoveryText = "Files moved by File Finder may be restored from the Windows Recycle Bin while Windows still retains them there.";
                item.RiskText = "Restoring a cloud-synced file can also sync the restored file back to the cloud.";
                break;

            case GlobalHistoryModule.BackgroundApps:
                item.Availability = RecoveryAvailability.GuidedRecovery;
                item.ActionKind = RecoveryActionKind.OpenModule;
                // A case-insensitive match on the action text decides the route. For example, an
                // action of "disableStartupItem" opens Startup, while any other action opens
                // Background Apps. The button and recovery texts below follow the chosen route.
                item.TargetRoute = entry.Action.Contains("DisableStartup", StringComparison.OrdinalIgnoreCase) ? "Startup" : "BackgroundApps";
                item.ActionButtonText = item.TargetRoute == "Startup" ? "Open Startup Manager" : "Open Background Apps";
                item.RecoveryText = item.TargetRoute == "Startup"
                    ? "Startup prevention is reversible through Startup Manager. The newest recorded Startup change can also be undone directly when its rollback record is still available."
                    : "Sleep is session-only. Reopening the application normally wakes it; use Background Apps to reassess current activity.";
                item.RiskText = "Review the current app state before changing it again.";
                break;

            case GlobalHistoryModule.InstalledApps:
                // Uninstalls are ReviewOnly with no action kind, so the item shows only guidance
                // and a non-functional button label.
                item.Availability = RecoveryAvailability.ReviewOnly;
                item.ActionKind = RecoveryActionKind.None;
                item.ActionButtonText = "Manual Reinstall Required";
                item.RecoveryText = "GalnoNor cannot safely reinstall an uninstalled application automatically. Reinstall it from its trusted vendor, Microsoft Store, or your original installer.";
                item.RiskText = "Do not download replacement installers from untrusted mirrors.";
                break;

            case GlobalHistoryModule.SoftwareUpdate:
                item.Availability = RecoveryAvailability.ReviewOnly;
                item.ActionKind = RecoveryActionKind.OpenModule;
                item.TargetRoute = "SoftwareUpdates";
                item.ActionButtonText = "Open Software Updates";
                item.RecoveryText = "Application updates are not automatically rolled back. Review the installed version and use the vendor's supported rollback/reinstall path if one exists.";
                item.RiskText = "Downgrading software can reintroduce security or compatibility issues.";
                break;

            case GlobalHistoryModule.WindowsRepair:
                item.Availability = RecoveryAvailability.ReviewOnly;
                item.ActionKind = RecoveryActionKind.OpenModule;
                item.TargetRoute = "Repair";
                item.ActionButtonText = "Open Repair Tools";
                item.RecoveryText = "Windows repair commands are evidence-backed but not automatically reversible. Review the repair result and current system health before taking another action.";
                item.RiskText = "Do not run repeated repair commands solely to chase a different result.";
                break;

            case GlobalHistoryModule.NetworkRepair:
                item.Availability = RecoveryAvailability.ReviewOnly;
                item.ActionKind = RecoveryActionKind.OpenModule;
                item.TargetRoute = "Repair";
                item.ActionButtonText = "Open Repair Tools";
                item.RecoveryText = "Windows network reset/repair commands do not have a dependable generic automatic rollback. Reassess the adapter and network state first.";
                item.RiskText = "A restart may still be required for some network changes.";
                break;

            case GlobalHistoryModule.Cleanup:
                // Cleanup, GuidedFix and BrowserPrivacy all share the non-reversible setup, each
                // with its own fixed explanation.
                ConfigureNonReversible(item, "Temporary/cache files deleted by Cleanup are not recoverable through GalnoNor.", "GalnoNor intentionally limits automatic cleanup to approved categories rather than personal documents.");
                break;

            case GlobalHistoryModule.GuidedFix:
                ConfigureNonReversible(item, "Guided Fix only performs approved safe cleanup directly; those deleted cache/temp files are not restored by GalnoNor.", "Higher-impact findings are routed to their owning module instead of being changed silently.");
                break;

            case GlobalHistoryModule.BrowserPrivacy:
                ConfigureNonReversible(item, "Rebuildable browser cache removed by GalnoNor is not restored. The browser recreates cache as needed.", "Passwords, cookies, history, autofill, bookmarks, downloads, extensions, and session data are not part of GalnoNor safe-cache cleanup.");
                break;

            default:
                // Modules without a case reuse the rollback text stored on the history entry
                // itself.
                ConfigureNonReversible(item, entry.RollbackText, "Review History & Evidence before taking another action.");
                break;
        }

        return item;
    }

    /// <summary>
    /// The rules are applied in a fixed order: an entry that was already undone wins first. Next,
    /// direct undo is offered only to the newest non-undone entry, and only while Startup Manager
    /// reports an undoable change. Every other Startup entry gets guided recovery.
    /// </summary>
    private static void ConfigureStartup(
        RecoveryCenterItem item,
        GlobalHistoryEntry entry,
        bool startupUndoAvailable,
        string? latestStartupId)
    {
        if (entry.WasUndone)
        {
            item.Availability = RecoveryAvailability.AlreadyUndone;
            item.ActionKind = RecoveryActionKind.None;
            item.ActionButtonText = "Already Undone";
            item.RecoveryText = "GalnoNor already restored the prior Startup Manager state for this change.";
            item.RiskText = "No additional recovery action is needed.";
            return;
        }

        // A null or blank latest id disables direct undo. For example, with non-undone entries A
        // at 10:00 and B at 10:05 and undo available, B gets DirectUndo and A gets GuidedRecovery.
        if (startupUndoAvailable && !string.IsNullOrWhiteSpace(latestStartupId)
            && string.Equals(entry.Id, latestStartupId, StringComparison.Ordinal))
        {
            item.Availability = RecoveryAvailability.DirectUndo;
            item.ActionKind = RecoveryActionKind.UndoLatestStartup;
            item.ActionButtonText = "Undo Startup Change";
            item.RecoveryText = "GalnoNor still has the exact Startup Manager rollback record and can restore the previous enabled/disabled state.";
            item.RiskText = "Undo is available on all plans because recovery should remain available even if a subscription changes.";
            return;
        }

        item.Availability = RecoveryAvailability.GuidedRecovery;
        item.ActionKind = RecoveryActionKind.OpenModule;
        item.TargetRoute = "Startup";
        item.ActionButtonText = "Open Startup Manager";
        item.RecoveryText = "Startup changes use sequential rollback. This older change is not the current direct-undo record; review the current startup state in Startup Manager.";
        item.RiskText = "Do not force an older state over newer startup changes without reviewing what changed afterward.";
    }

    /// <summary>
    /// Shared by several modules and the default case. It sets no TargetRoute, because no
    /// navigation is offered.
    /// </summary>
    private static void ConfigureNonReversible(RecoveryCenterItem item, string recoveryText, string riskText)
    {
        item.Availability = RecoveryAvailability.NotReversible;
        item.ActionKind = RecoveryActionKind.None;
        item.ActionButtonText = "No Automatic Undo";
        item.RecoveryText = recoveryText;
        item.RiskText = riskText;
    }

    /// <summary>
    /// Only Startup, Cleanup, GuidedFix, WindowsRepair and NetworkRepair map to a verification
    /// domain, and GuidedFix shares the Cleanup domain. Every other module falls through to the
    /// plain module result.
    /// </summary>
    private static string BuildVerificationText(GlobalHistoryEntry entry, IReadOnlyList<VerifiedOptimizationSession> verified)
    {
        var domain = entry.Module switch
        {
            GlobalHistoryModule.Startup => VerifiedOptimizationDomain.Startup,
            GlobalHistoryModule.Cleanup => VerifiedOptimizationDomain.Cleanup,
            GlobalHistoryModule.GuidedFix => VerifiedOptimizationDomain.Cleanup,
            GlobalHistoryModule.WindowsRepair => VerifiedOptimizationDomain.WindowsRepair,
            GlobalHistoryModule.NetworkRepair => VerifiedOptimizationDomain.Network,
            _ => (VerifiedOptimizationDomain?)null
        };

        if (domain.HasValue)
        {
            // Picks the session in the same domain whose timestamp is nearest to the entry, within
            // 15 minutes before or after. For an entry at 12:00, sessions at 11:50 (10 min) and
            // 12:04 (4 min) qualify and 12:04 wins. A session at 12:20 (20 min) is excluded.
            var match = verified
                .Where(session => session.Domain == domain.Value)
                .Select(session => new { Session = session, Timestamp = GetRelevantTimestamp(session), Distance = Math.Abs((GetRelevantTimestamp(session) - entry.Timestamp).TotalMinutes) })
                .Where(candidate => candidate.Distance <= 15)
                .OrderBy(candidate => candidate.Distance)
                .Select(candidate => candidate.Session)
                .FirstOrDefault();

            if (match is not null)
            {
                // The evidence text prefers the verification summary, then the action result
                // summary, and finally the session state name when both are blank.
                var evidence = string.IsNullOrWhiteSpace(match.VerificationSummary)
                    ? (string.IsNullOrWhiteSpace(match.ActionResultSummary)
                        ? match.State.ToString()
                        : match.ActionResultSummary)
                    : match.VerificationSummary;
                // The outcome picks a prefix, and outcomes that are not listed get a generic
                // verification-record prefix.
                return match.OverallOutcome switch
                {
                    VerificationOutcome.Improved => "Verified improvement • " + evidence,
                    VerificationOutcome.Unchanged => "Verified • no measured change • " + evidence,
                    VerificationOutcome.Regressed => "Verified regression • review evidence • " + evidence,
                    VerificationOutcome.DeferredUntilRestart => "Verification deferred until restart • " + evidence,
                    VerificationOutcome.Failed => "Verification failed • " + evidence,
                    _ => "Verification record • " + evidence
                };
            }
        }

        // Used when the module has no domain or no session falls within the 15-minute window.
        return "Module result: " + entry.ResultText;
    }

    /// <summary>
    /// Uses the most advanced recorded moment of the session: its verification time first, then
    /// completion, then start, and finally creation.
    /// </summary>
    private static DateTimeOffset GetRelevantTimestamp(VerifiedOptimizationSession session)
        => session.VerifiedAt ?? session.ActionCompletedAt ?? session.ActionStartedAt ?? session.CreatedAt;
}
