/*
 * Turns many finding, action, measurement and inventory models into one UniversalExplanation
 * shape: what was found, why it matters, a recommendation, risk and undo levels with details,
 * evidence source and time, a review target and evidence lines. Each public From method takes
 * texts and levels from its item, either directly or from GetRoutePolicy, and hands them to Build.
 * GetRoutePolicy picks defaults from keywords in the review target and title. Build replaces blank
 * texts with fallbacks through First and derives the expected result with a second keyword scan in
 * ExpectedResultFor. It also collects trimmed evidence lines with duplicates removed. The service
 * holds no state of its own, so the From methods can be called in any order.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UniversalExplanationService
{
    /// <summary>
    /// Single shared instance. The private constructor below stops callers from creating others,
    /// and no method reads instance state, so the instance only groups the conversions.
    /// </summary>
    public static UniversalExplanationService Instance { get; } = new();

    private UniversalExplanationService()
    {
    }

    /// <summary>
    /// Route defaults come from keywords in ReviewTarget and Title. The summary falls back to the
    /// detail, and WhyFromFinding uses the detail when it has text, otherwise a sentence chosen by
    /// title keywords. The detail is also passed as an evidence line, so the same text can appear
    /// both as the reason and as evidence.
    /// </summary>
    public UniversalExplanation FromSmartScan(SmartScanFinding item)
    {
        var route = GetRoutePolicy(item.ReviewTarget, item.Title);
        return Build(
            item.Title,
            First(item.Summary, item.Detail),
            WhyFromFinding(item.Title, item.Detail),
            route.Recommendation,
            route.Risk,
            route.RiskDetail,
            route.Undo,
            route.UndoDetail,
            First(item.EvidenceSource, "Smart Scan assessment"),
            item.EvidenceAt,
            item.ReviewTarget,
            item.Detail,
            item.EvidenceSource);
    }

    /// <summary>
    /// Safe-cleanup actions get fixed texts with Low risk that cannot be undone, and every other
    /// kind uses the keyword route policy. Both branches stamp EvidenceAt with the current time of
    /// this call, because no time is read from the action model.
    /// </summary>
    public UniversalExplanation FromGuidedFix(GuidedFixAction item)
    {
        // This check runs before routing, so a safe-cleanup action never receives route texts,
        // even when its title contains another keyword such as startup.
        if (item.Kind == GuidedFixActionKind.SafeCleanup)
        {
            return Build(
                item.Title,
                item.Summary,
                First(item.Detail, "GalnoNor found rebuildable temporary data that qualifies for the approved safe-cleanup path."),
                "Apply only if you want GalnoNor to remove the selected approved temporary data, then verify the result.",
                UniversalRiskLevel.Low,
                "The guided batch excludes Recycle Bin, personal files, startup changes, drivers, apps, services, repairs, and restarts.",
                UniversalUndoState.NotReversible,
                "Deleted rebuildable temporary/cache data is not restored by GalnoNor. Applications and Windows recreate eligible cache data as needed.",
                First(item.EvidenceSource, "Guided Scan & Fix"),
                DateTimeOffset.Now,
                item.ReviewTarget,
                item.Detail,
                item.EvidenceSource);
        }

        // For example, ReviewTarget "Startup" gives a Moderate, Reversible policy, and a target
        // and title that match no keyword give ReviewRequired with DependsOnAction.
        var route = GetRoutePolicy(item.ReviewTarget, item.Title);
        return Build(
            item.Title,
            item.Summary,
            First(item.Detail, "GalnoNor found an item that should be reviewed in its dedicated tool before any change is made."),
            route.Recommendation,
            route.Risk,
            route.RiskDetail,
            route.Undo,
            route.UndoDetail,
            First(item.EvidenceSource, "Guided Scan & Fix"),
            DateTimeOffset.Now,
            item.ReviewTarget,
            item.Detail,
            item.EvidenceSource);
    }

    /// <summary>
    /// Follows the Smart Scan path and adds the item's source, severity and state as labelled
    /// evidence lines.
    /// </summary>
    public UniversalExplanation FromUnifiedAction(UnifiedActionItem item)
    {
        var route = GetRoutePolicy(item.ReviewTarget, item.Title);
        // The evidence time is the first non-null of EvidenceAt, UpdatedAt and CreatedAt. The
        // source label falls back to one naming the item's Source.
        return Build(
            item.Title,
            First(item.Summary, item.Detail),
            WhyFromFinding(item.Title, item.Detail),
            route.Recommendation,
            route.Risk,
            route.RiskDetail,
            route.Undo,
            route.UndoDetail,
            First(item.EvidenceSource, $"Action Center • {item.Source}"),
            item.EvidenceAt ?? item.UpdatedAt ?? item.CreatedAt,
            item.ReviewTarget,
            item.Detail,
            $"Source: {item.Source}",
            $"Severity: {item.Severity}",
            $"State: {item.State}");
    }

    /// <summary>
    /// Explains a baseline comparison. Viewing a metric changes nothing, so risk is None and undo
    /// is NotApplicable for every change state, and the evidence time is null.
    /// </summary>
    public UniversalExplanation FromPerformanceMetric(PerformanceBaselineMetric item)
    {
        // Any change state not named in the arms gets the last, generic sentence.
        var meaning = item.ChangeState switch
        {
            PerformanceBaselineChangeState.Improved => "This measured signal improved beyond its normal-noise threshold compared with the saved baseline.",
            PerformanceBaselineChangeState.NeedsAttention => "This measured signal moved in an unfavorable direction beyond its normal-noise threshold compared with the saved baseline.",
            PerformanceBaselineChangeState.Similar => "The change is small enough to be treated as normal variation rather than a meaningful performance shift.",
            PerformanceBaselineChangeState.Unavailable => "GalnoNor could not collect enough evidence for this metric, so it is excluded from scoring rather than counted against the PC.",
            _ => "This value is part of the measured reference used for future comparisons on this PC."
        };
        // Only NeedsAttention asks for a review. Improved, Similar, Unavailable and any other
        // state all get the no-change-required text.
        var recommendation = item.ChangeState == PerformanceBaselineChangeState.NeedsAttention
            ? "Review the related performance area and compare another capture under similar conditions before making a higher-impact change."
            : "Use this measurement as evidence. No change is required from the metric alone.";
        // Format 0.# prints at most one decimal and drops trailing zeros, so a threshold of 5.0
        // shows as 5% and 2.46 as 2.5%. Score points use 0.##, so 7.5 of 10 shows as 7.5/10.
        return Build(
            item.Name,
            $"Current: {item.ValueText} • Baseline: {item.BaselineText} • Change: {item.ChangeText}",
            meaning,
            recommendation,
            UniversalRiskLevel.None,
            "Viewing or capturing this metric does not change Windows.",
            UniversalUndoState.NotApplicable,
            "There is no action to undo. Reset Baseline changes the comparison reference but preserves capture history.",
            "PC Performance Baseline",
            null,
            "PerformanceBaseline",
            item.Evidence,
            "Category: " + item.Category,
            $"Noise threshold: {item.NoiseThresholdPercent:0.#}%",
            $"Score contribution: {item.EarnedPoints:0.##}/{item.MaxPoints:0.##}");
    }

    /// <summary>
    /// Only the RunRecommendedSafeCleanup action counts as changing Windows: it gets Low risk and
    /// NotReversible undo. Every other action is treated as review-only, with None risk and
    /// NotApplicable undo.
    /// </summary>
    public UniversalExplanation FromAutomationRule(AutomationRuleDefinition item)
    {
        var isCleanup = item.Action == AutomationRuleAction.RunRecommendedSafeCleanup;
        // ActionText is lower-cased to fit mid-sentence: an ActionText of "Notify Me" gives "When
        // the condition persists, notify me rather than ...". RouteForAutomation supplies the
        // review target, which also steers the expected-result text.
        return Build(
            item.Name,
            item.Description,
            $"GalnoNor compares measured evidence with this rule's threshold ({item.ThresholdText}) and requires {item.ConsecutiveMatchesRequired} consecutive match(es) before the rule can trigger.",
            isCleanup
                ? "When enabled on Plus/Pro, allow only GalnoNor's approved recommended safe-cleanup categories to run after the condition and cooldown requirements are satisfied."
                : "When the condition persists, " + item.ActionText.ToLowerInvariant() + " rather than silently making a higher-impact system change.",
            isCleanup ? UniversalRiskLevel.Low : UniversalRiskLevel.None,
            isCleanup
                ? "Automatic safe cleanup excludes Recycle Bin, personal files, startup changes, services, repairs, drivers, app installs/uninstalls, and restarts."
                : "This configured action is notification/review-only and does not itself change Windows.",
            isCleanup ? UniversalUndoState.NotReversible : UniversalUndoState.NotApplicable,
            isCleanup
                ? "Approved temporary/cache cleanup is not automatically reversible; rebuildable data is recreated as needed."
                : "No system-changing action is performed by this rule action.",
            "Automation Rules",
            item.LastEvaluatedAt,
            RouteForAutomation(item.Action),
            "State: " + item.StateText,
            item.LastObservedText,
            $"Cooldown: {item.CooldownHours} hour(s)",
            $"Consecutive matches: {item.ConsecutiveMatches}/{item.ConsecutiveMatchesRequired}");
    }

    /// <summary>
    /// Applies the same cleanup split as the rule explanation to one recorded trigger. TriggeredAt
    /// becomes the evidence time, and the observed value and threshold show at most two decimals,
    /// so 87.456 appears as 87.46.
    /// </summary>
    public UniversalExplanation FromAutomationTrigger(AutomationRuleTriggerEntry item)
    {
        var isCleanup = item.Action == AutomationRuleAction.RunRecommendedSafeCleanup;
        return Build(
            item.RuleName,
            item.Summary,
            $"The measured value {item.ObservedValue:0.##} met the configured threshold {item.Threshold:0.##} after the rule's persistence/cooldown safeguards were evaluated.",
            isCleanup ? "Review the recorded cleanup result and current PC evidence." : "Open the related GalnoNor tool to review the condition before deciding whether to act.",
            isCleanup ? UniversalRiskLevel.Low : UniversalRiskLevel.None,
            isCleanup ? "Only the approved safe-cleanup path could execute automatically." : "The trigger itself did not perform a higher-impact system change.",
            isCleanup ? UniversalUndoState.NotReversible : UniversalUndoState.NotApplicable,
            isCleanup ? "Rebuildable temporary/cache cleanup is not automatically restored." : "There is no trigger action to undo.",
            "Automation Rules trigger history",
            item.TriggeredAt,
            RouteForAutomation(item.Action),
            item.Evidence,
            $"Observed: {item.ObservedValue:0.##}",
            $"Threshold: {item.Threshold:0.##}",
            "Result: " + item.ResultText);
    }

    /// <summary>
    /// Risk is ReviewRequired when the process is protected or has a visible window, otherwise
    /// Moderate. An enabled startup item makes undo Reversible and the review target Startup.
    /// Without one, undo is DependsOnAction and the target is Performance, which ExpectedResultFor
    /// maps to the resource-pressure text unless the name or action text contains an earlier
    /// keyword.
    /// </summary>
    public UniversalExplanation FromBackgroundApp(BackgroundAppItem item)
    {
        // Recommendation kinds that are not listed fall to the review-only sentence.
        var action = item.Recommendation switch
        {
            BackgroundAppRecommendationKind.ReviewPersistentActivity => "Reduce background activity only if you do not need the app continuously. Session pause is explicit and temporary; startup prevention is persistent and reversible.",
            BackgroundAppRecommendationKind.ReviewStartup => "Review whether this app needs to start with Windows. Use Startup Manager for a persistent, reversible startup change.",
            BackgroundAppRecommendationKind.ReviewCpu => "Confirm the CPU use persists before pausing the background app.",
            BackgroundAppRecommendationKind.ReviewMemory => "Confirm the memory use is meaningful for your workload before pausing the background app.",
            BackgroundAppRecommendationKind.Protected => "Leave this protected process unchanged in GalnoNor.",
            _ => "Use the evidence for review; no action is required from this observation alone."
        };
        // Evidence lines keep this order, and Build drops any that are empty or repeat an earlier
        // line.
        return Build(
            item.Name,
            item.RecommendationText,
            item.WhyItMatters,
            action,
            item.IsProtected || item.HasVisibleWindow ? UniversalRiskLevel.ReviewRequired : UniversalRiskLevel.Moderate,
            item.RiskText,
            item.HasEnabledStartupItem ? UniversalUndoState.Reversible : UniversalUndoState.DependsOnAction,
            item.HasEnabledStartupItem ? "Startup Manager records reversible startup changes. A session pause is reversed by launching the app again." : "A session pause is reversed by launching the app again.",
            "Background Apps measurement",
            null,
            item.HasEnabledStartupItem ? "Startup" : "Performance",
            item.EvidenceText,
            item.ObservationText,
            "CPU: " + item.CpuText,
            "Memory: " + item.MemoryText,
            item.StartupText,
            item.ExpectedResult,
            item.ExecutablePath);
    }

    /// <summary>
    /// A verified source lowers risk to Moderate, and an unverified one needs review. Undo is
    /// always DependsOnAction with a fixed rollback note. The SoftwareUpdates target leads to the
    /// installed-version expected result, unless the name or recommended action first matches
    /// cleanup, browser, startup, performance or background.
    /// </summary>
    public UniversalExplanation FromSoftwareUpdate(SoftwareUpdateItem item)
    {
        return Build(
            item.Name,
            item.WhatHappened,
            item.WhyItMatters,
            item.RecommendedAction,
            item.SourceVerified ? UniversalRiskLevel.Moderate : UniversalRiskLevel.ReviewRequired,
            item.RiskText,
            UniversalUndoState.DependsOnAction,
            "GalnoNor does not perform generic automatic downgrades. Rollback depends on vendor-supported reinstall or rollback options.",
            item.SourceText,
            null,
            "SoftwareUpdates",
            item.EvidenceText,
            item.AdvancedEvidenceText,
            "Installed: " + item.InstalledVersion,
            "Available: " + item.AvailableVersion,
            "Security relevance: " + item.SecurityRelevanceText,
            item.ExpectedResult);
    }

    /// <summary>
    /// File Finder items are always Moderate risk with GuidedRecovery undo, and the review target
    /// is FileFinder.
    /// </summary>
    public UniversalExplanation FromFileFinder(FileFinderItem item)
    {
        // The reason follows a fixed precedence: duplicate, then large, then old, then a generic
        // line. A file that is both a duplicate and large gets only the duplicate sentence.
        var found = item.IsDuplicate ? "GalnoNor confirmed this duplicate candidate by matching file size and SHA-256 content hash, not by filename alone." : item.IsLarge ? "Large files can consume significant storage, but size alone does not mean a file is unnecessary." : item.IsOld ? "The file has not been modified recently, which can make it worth reviewing, but age alone does not mean it is safe to remove." : "GalnoNor identified this file as a review candidate; it remains user-selected and is never automatically removed.";
        // The summary joins category, size and age with bullets. The full path, hash text and
        // category become evidence lines.
        return Build(
            item.FileName,
            item.CategoryText + " • " + item.SizeText + " • " + item.AgeText,
            found,
            "Review the full path and file purpose. Select it only if you recognize it and want it moved to the Windows Recycle Bin.",
            UniversalRiskLevel.Moderate,
            "This may be personal data. GalnoNor never auto-selects these files and refuses to remove every copy of an exact-duplicate group.",
            UniversalUndoState.GuidedRecovery,
            "Selected files are moved to the Windows Recycle Bin. Restore from Recycle Bin if needed; cloud-synced restoration/deletion may sync to other devices.",
            "Large / Old / Duplicate File Finder",
            null,
            "FileFinder",
            item.FullPath,
            item.HashText,
            item.CategoryText);
    }

    /// <summary>
    /// The Recycle Bin category gets Moderate risk and its own texts, and every other category is
    /// Low. Undo is NotReversible in both cases.
    /// </summary>
    public UniversalExplanation FromCleanupCategory(CleanupCategoryResult item)
    {
        // The description is used as the reason only for categories other than the Recycle Bin,
        // with a generic fallback when it is blank.
        var why = item.IsRecycleBin
            ? "Recycle Bin content is user data that Windows has staged for deletion. GalnoNor keeps it optional and never includes it in automatic recommended cleanup."
            : First(item.Description, "GalnoNor identified files inside an approved cleanup location.");
        // The recommendation has three cases: Recycle Bin, recommended category and optional
        // category. Only the count of approved roots is shown, not their paths, and an empty set
        // still produces "Approved roots: 0".
        return Build(
            item.Name,
            item.SizeText + " • " + item.FileCountText + " • " + item.SelectionText,
            why,
            item.IsRecycleBin
                ? "Review Recycle Bin contents manually and select this category only if you are sure you no longer need those files."
                : item.IsRecommended
                    ? "This category is approved for safe cleanup. Review it, select it if desired, and let GalnoNor revalidate files before deletion."
                    : "Review this optional category before selecting it; GalnoNor will revalidate candidate files at execution time.",
            item.IsRecycleBin ? UniversalRiskLevel.Moderate : UniversalRiskLevel.Low,
            item.IsRecycleBin
                ? "Emptying Recycle Bin removes the normal Windows recovery path for those files."
                : "Approved cleanup is restricted to known cleanup roots and revalidates file state, but temporary/cache deletion is still a real deletion.",
            UniversalUndoState.NotReversible,
            item.IsRecycleBin
                ? "After Windows Recycle Bin is emptied, GalnoNor does not provide a restore operation."
                : "Deleted rebuildable temporary/cache data is not restored by GalnoNor and is recreated as needed.",
            "Cleanup scanner",
            null,
            "Cleanup",
            item.LocationText,
            item.AccessNote,
            "Safety: " + item.SafetyLabel,
            $"Approved roots: {item.ApprovedRoots.Count}");
    }

    /// <summary>
    /// Every field is prepared in locals first. CanModify decides risk, undo and their details
    /// together: an entry that cannot be changed is ReviewRequired with NotApplicable undo, and one
    /// that can is Moderate and Reversible.
    /// </summary>
    public UniversalExplanation FromStartupItem(StartupItem item)
    {
        var found = $"{item.StatusText} • Estimated impact: {item.ImpactLevel} • Measured impact: {item.MeasuredImpactLevel}";
        var why = First(item.RecommendationReason, "Startup entries can add work during sign-in and continue running in the background, but GalnoNor does not assume an entry is unnecessary.");
        // The recommendation label becomes the start of a sentence, so "Disable" turns into
        // "Disable. Review the publisher, command, ...".
        var action = item.Recommendation + ". Review the publisher, command, category, and local measurement before changing startup behavior.";
        var risk = item.CanModify ? UniversalRiskLevel.Moderate : UniversalRiskLevel.ReviewRequired;
        var riskDetail = item.CanModify
            ? "Disabling startup changes future sign-in behavior but does not uninstall the application."
            : "GalnoNor does not expose a direct change for this entry in the current context.";
        var undo = item.CanModify ? UniversalUndoState.Reversible : UniversalUndoState.NotApplicable;
        var undoDetail = item.CanModify
            ? "Supported Startup Manager changes are recorded so the latest eligible change can be undone and older changes can be recovered sequentially."
            : "No GalnoNor startup action is available to undo for this item.";
        // new DateTimeOffset(DateTime) takes its offset from the value's Kind: UTC gives a zero
        // offset, and Local or Unspecified gives the machine's local offset. A null LastMeasuredAt
        // stays null.
        return Build(
            item.Name,
            found,
            why,
            action,
            risk,
            riskDetail,
            undo,
            undoDetail,
            "Startup Manager",
            item.LastMeasuredAt is not null ? new DateTimeOffset(item.LastMeasuredAt.Value) : null,
            "Startup",
            item.MeasurementSummary,
            "Publisher: " + item.Publisher,
            "Source: " + item.Source + " • " + item.Scope,
            "Command: " + item.Command);
    }

    /// <summary>
    /// System components and GalnoNor's own entry are treated as protected and get the
    /// leave-unchanged recommendation with ReviewRequired risk. Other apps get the analyze-first
    /// uninstall path with Moderate risk. Undo is always DependsOnAction.
    /// </summary>
    public UniversalExplanation FromInstalledApp(InstalledAppItem item)
    {
        // The expected result comes from keywords. For an unprotected app, "uninstall" in the
        // recommendation selects the uninstall text. For a protected app, the context usually has
        // no keyword, so the generic text results unless the app name contains one.
        return Build(
            item.Name,
            item.VersionText + " • " + item.SizeText + " • " + item.CategoryText,
            First(item.RecommendationReason, "GalnoNor uses registered install metadata, startup relationships, current-process evidence, and its own observation journal. It does not call an app unused just because it is large or quiet."),
            item.IsSystemComponent || item.IsGalnoNorSelf ? "Leave this protected entry unchanged in GalnoNor." : "Use Analyze Before Uninstall first. If you choose removal, GalnoNor launches the registered vendor/Windows uninstaller and verifies whether the app remains registered afterward.",
            item.IsSystemComponent || item.IsGalnoNorSelf ? UniversalRiskLevel.ReviewRequired : UniversalRiskLevel.Moderate,
            item.RiskText,
            UniversalUndoState.DependsOnAction,
            "GalnoNor does not fake an automatic reinstall. Recovery after uninstall requires a trusted vendor/package source and may not restore prior settings or app data.",
            "Installed Apps inventory",
            null,
            "InstalledApps",
            "Publisher: " + item.PublisherText,
            item.StartupImpactSummary,
            item.UsageEvidenceText,
            "Install date: " + item.InstallDateText,
            "Categories: " + item.CategoryText,
            item.ExpectedResult,
            "Install location: " + item.InstallLocation);
    }

    /// <summary>
    /// The recommendation follows a precedence: an open browser window first, then force-close
    /// availability, then safe cache present, then nothing to do. Force-close availability alone
    /// raises risk from Low to Moderate. The BrowserPrivacy target contains "browser", which
    /// ExpectedResultFor tests first, so the cleanup and privacy text always results.
    /// </summary>
    public UniversalExplanation FromBrowserProfile(BrowserProfilePrivacyItem item)
    {
        return Build(
            item.BrowserName + " • " + item.ProfileName,
            item.SafeCacheText + " • " + item.BrowserStateText,
            "GalnoNor scans only approved rebuildable cache locations for direct cleanup. Browser history, cookies, logins, passwords, autofill, bookmarks, downloads, extensions, and session data are intentionally excluded.",
            item.IsBrowserWindowOpen ? "Close the visible browser window before direct safe-cache cleanup." : item.CanForceCloseBackgroundProcesses ? "If you choose Force Close Background, GalnoNor rechecks that no visible browser window appeared before terminating background-only browser processes." : item.HasSafeCache ? "Review and select this profile only if you want the approved rebuildable cache removed." : "No direct GalnoNor cache cleanup is needed for this profile.",
            item.CanForceCloseBackgroundProcesses ? UniversalRiskLevel.Moderate : UniversalRiskLevel.Low,
            item.CanForceCloseBackgroundProcesses ? "Force-closing background processes can stop browser background tasks. GalnoNor enables it only when no visible browser window is detected and rechecks immediately before acting." : "Direct cleanup is limited to approved rebuildable cache roots and is blocked while the browser is open or running in the background.",
            UniversalUndoState.NotReversible,
            "Deleted browser cache is not restored by GalnoNor; browsers recreate required cache data. Protected privacy data is not part of this cleanup path.",
            "Browser Privacy & Cleanup Center",
            null,
            "BrowserPrivacy",
            item.ProfilePath,
            item.CacheRootSummary,
            item.PrivacyProtectionText,
            item.ExecutableDisplay);
    }

    /// <summary>
    /// The recorded availability maps to an undo state: DirectUndo gives Reversible, GuidedRecovery
    /// gives GuidedRecovery, NotReversible gives NotReversible, ReviewOnly gives DependsOnAction,
    /// and anything else gives NotApplicable.
    /// </summary>
    public UniversalExplanation FromRecoveryItem(RecoveryCenterItem item)
    {
        var undo = item.Availability switch
        {
            RecoveryAvailability.DirectUndo => UniversalUndoState.Reversible,
            RecoveryAvailability.GuidedRecovery => UniversalUndoState.GuidedRecovery,
            RecoveryAvailability.NotReversible => UniversalUndoState.NotReversible,
            RecoveryAvailability.ReviewOnly => UniversalUndoState.DependsOnAction,
            _ => UniversalUndoState.NotApplicable
        };
        // RecoveryText fills both the recommendation and the undo detail, and TargetRoute becomes
        // the review target. Only DirectUndo is Low risk, and every other availability requires
        // review.
        return Build(
            item.Action,
            item.Summary,
            "Recovery availability depends on the exact action GalnoNor recorded. The Recovery Center never invents a rollback when the original module does not have dependable reversal evidence.",
            item.RecoveryText,
            item.Availability == RecoveryAvailability.DirectUndo ? UniversalRiskLevel.Low : UniversalRiskLevel.ReviewRequired,
            item.RiskText,
            undo,
            item.RecoveryText,
            "Recovery Center • " + item.Area,
            item.Timestamp,
            item.TargetRoute,
            item.VerificationText,
            item.ResultText,
            item.BadgeText);
    }

    /// <summary>
    /// Every From method ends here. Blank text fields fall back to generic sentences, while risk,
    /// undo and evidence time are copied as given. A null review target is stored as an empty
    /// string.
    /// </summary>
    private static UniversalExplanation Build(
        string title,
        string found,
        string why,
        string recommendation,
        UniversalRiskLevel risk,
        string riskDetail,
        UniversalUndoState undo,
        string undoDetail,
        string evidenceSource,
        DateTimeOffset? evidenceAt,
        string reviewTarget,
        params string[] evidence)
    {
        // ExpectedResult uses the raw title and recommendation, not the defaulted ones, so a blank
        // recommendation adds no keywords. Null pieces concatenate as empty text, so the keyword
        // scan still runs.
        var result = new UniversalExplanation
        {
            Title = First(title, "GalnoNor explanation"),
            WhatWeFound = First(found, "GalnoNor has evidence available for review."),
            WhyItMatters = First(why, "This evidence can help you decide whether any action is appropriate."),
            Recommendation = First(recommendation, "Review the evidence before making a change."),
            ExpectedResult = ExpectedResultFor(reviewTarget, title, recommendation),
            RiskLevel = risk,
            RiskDetail = First(riskDetail, "No additional risk detail is available."),
            UndoState = undo,
            UndoDetail = First(undoDetail, "No additional recovery detail is available."),
            EvidenceSource = First(evidenceSource, "GalnoNor local assessment"),
            EvidenceAt = evidenceAt,
            ReviewTarget = reviewTarget ?? string.Empty
        };
        // Each evidence line is trimmed, blank or null entries are skipped, and a line equal to
        // one already added is dropped. The first appearance keeps its place, so " a ", "a", ""
        // and "b" yield "a" and "b".
        foreach (var line in evidence)
        {
            if (!string.IsNullOrWhiteSpace(line) && !result.EvidenceLines.Contains(line.Trim()))
            {
                result.EvidenceLines.Add(line.Trim());
            }
        }

        return result;
    }

    /// <summary>
    /// Returns one fixed sentence for the first keyword found in the lower-cased review target,
    /// title and recommendation joined with spaces. Because matching is by substring and the order
    /// settles conflicts, target "Startup" with title "Browser helper" returns the cleanup text,
    /// since "browser" is tested before "startup".
    /// </summary>
    private static string ExpectedResultFor(string reviewTarget, string title, string recommendation)
    {
        var context = (reviewTarget + " " + title + " " + recommendation).ToLowerInvariant();
        if (context.Contains("cleanup") || context.Contains("browser"))
        {
            return "The selected rebuildable or privacy-cleanup data is removed, free space or privacy state is reassessed, and GalnoNor records what it can verify.";
        }

        if (context.Contains("startup"))
        {
            return "The selected startup behavior changes on the next applicable sign-in. GalnoNor preserves the change record and verifies post-login evidence when available.";
        }

        if (context.Contains("performance") || context.Contains("background"))
        {
            return "Resource pressure should decrease only if the identified workload was contributing to the measured condition. GalnoNor compares follow-up evidence before claiming improvement.";
        }

        if (context.Contains("software") || context.Contains("update"))
        {
            return "The selected application should report the newer installed version after completion. GalnoNor verifies the installed state when the package source exposes reliable evidence.";
        }

        if (context.Contains("driver"))
        {
            return "The driver state should match the reviewed recommendation after installation and any required restart. GalnoNor avoids claiming success until follow-up evidence is available.";
        }

        if (context.Contains("network"))
        {
            return "The targeted network condition should pass its follow-up diagnostic or show measurable improvement. Connectivity changes are not called fixed without verification evidence.";
        }

        if (context.Contains("repair") || context.Contains("reliability"))
        {
            return "The targeted Windows condition should pass its follow-up check or stop producing the same evidence. Some repairs require a restart or later reliability history before they can be verified.";
        }

        // File Finder's target "FileFinder" lower-cases to "filefinder" and matches here, unless
        // the text holds an earlier keyword such as "update".
        if (context.Contains("storage") || context.Contains("filefinder") || context.Contains("file finder"))
        {
            return "Storage usage should decrease only by the amount actually removed or moved. GalnoNor refreshes storage evidence instead of estimating a speed gain.";
        }

        // "installed app" with a space does not match the lower-cased InstalledApps target
        // "installedapps". Installed-app explanations reach this branch through "uninstall" in
        // their recommendation.
        if (context.Contains("uninstall") || context.Contains("installed app"))
        {
            return "The selected application should no longer appear as installed after Windows completes the uninstall. GalnoNor verifies the installed-app inventory when possible.";
        }

        // Reached when no keyword appears anywhere in the combined text, such as for the
        // AutomationRules target with neutral wording.
        return "GalnoNor will reassess the affected area after the action when reliable follow-up evidence is available and will record the result without making an unsupported performance claim.";
    }

    /// <summary>
    /// A detail with text wins and is returned trimmed. Otherwise the title is checked, ignoring
    /// case, for storage or space, then startup, then memory, then reliability or crash, with a
    /// generic sentence last. A blank detail and the title "Startup using memory" give the startup
    /// sentence.
    /// </summary>
    private static string WhyFromFinding(string title, string detail)
    {
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return detail.Trim();
        }

        if (title.Contains("storage", StringComparison.OrdinalIgnoreCase) || title.Contains("space", StringComparison.OrdinalIgnoreCase))
        {
            return "Low storage headroom can interfere with Windows updates, temporary work, application caches, and normal maintenance.";
        }

        if (title.Contains("startup", StringComparison.OrdinalIgnoreCase))
        {
            return "Startup work can extend sign-in readiness and keep unnecessary background activity running after login.";
        }

        if (title.Contains("memory", StringComparison.OrdinalIgnoreCase))
        {
            return "Sustained memory pressure can increase paging and reduce responsiveness when multiple applications are active.";
        }

        if (title.Contains("reliability", StringComparison.OrdinalIgnoreCase) || title.Contains("crash", StringComparison.OrdinalIgnoreCase))
        {
            return "Repeated reliability incidents can indicate an application, driver, or Windows component that deserves investigation.";
        }

        return "The finding is based on local GalnoNor evidence and is intended to guide review rather than make an unsupported performance claim.";
    }

    /// <summary>
    /// Chooses default recommendation, risk and undo texts from the first keyword in the
    /// lower-cased target and title. The order differs from ExpectedResultFor: here storage terms
    /// come before software and update, and background or performance come last. For example,
    /// target "Storage" with title "Update cache" gets the storage policy here but the
    /// software-update expected result.
    /// </summary>
    private static RoutePolicy GetRoutePolicy(string target, string title)
    {
        var context = (target + " " + title).ToLowerInvariant();
        if (context.Contains("cleanup") || context.Contains("browser"))
        {
            return new(
                "Review the selected cleanup evidence and apply only the categories you want.",
                UniversalRiskLevel.Low,
                "Approved cleanup focuses on rebuildable temporary/cache data; privacy/browser tools have their own protected-data exclusions.",
                UniversalUndoState.NotReversible,
                "Temporary/cache deletion is generally not restored by GalnoNor; rebuildable data is recreated as needed.");
        }

        if (context.Contains("startup"))
        {
            return new(
                "Review the startup item and disable it only if you do not need it at sign-in.",
                UniversalRiskLevel.Moderate,
                "Disabling startup changes login behavior but does not uninstall the application.",
                UniversalUndoState.Reversible,
                "Startup Manager records supported changes for direct/sequential recovery.");
        }

        if (context.Contains("filefinder") || context.Contains("file finder") || context.Contains("storage"))
        {
            return new(
                "Review the storage evidence and file purpose before removing personal data.",
                UniversalRiskLevel.Moderate,
                "Storage review may include personal files; GalnoNor does not treat size/age alone as proof a file is unnecessary.",
                UniversalUndoState.GuidedRecovery,
                "File Finder removals use Windows Recycle Bin when that workflow is selected; other storage actions may differ.");
        }

        if (context.Contains("software") || context.Contains("update"))
        {
            return new(
                "Review package identity, source, and version before installing the update.",
                UniversalRiskLevel.Moderate,
                "Updates can change compatibility or application behavior.",
                UniversalUndoState.DependsOnAction,
                "Generic automatic downgrade is not provided; vendor-supported rollback/reinstall may be available.");
        }

        // Driver, repair and network share one ReviewRequired policy. ExpectedResultFor splits
        // them into separate sentences.
        if (context.Contains("driver") || context.Contains("repair") || context.Contains("network"))
        {
            return new(
                "Open the dedicated diagnostic/review tool and inspect the evidence before applying a higher-impact change.",
                UniversalRiskLevel.ReviewRequired,
                "Repair, driver, and network changes can affect Windows behavior or connectivity and should remain evidence-driven.",
                UniversalUndoState.DependsOnAction,
                "Recovery depends on the exact operation; use History & Evidence and Recovery Center where a supported path exists.");
        }

        if (context.Contains("background") || context.Contains("performance"))
        {
            return new(
                "Confirm the measured pressure persists, then review the related process/background tool before acting.",
                UniversalRiskLevel.Moderate,
                "Resource use can be workload-dependent; one observation does not prove an application is unnecessary.",
                UniversalUndoState.DependsOnAction,
                "Session sleep is reversed by reopening an app; startup changes use Startup Manager recovery.");
        }

        // The fallback when no keyword matches, including a null or empty target with a neutral
        // title.
        return new(
            "Review the dedicated GalnoNor tool and evidence before deciding whether to act.",
            UniversalRiskLevel.ReviewRequired,
            "The exact risk depends on the action chosen in the destination module.",
            UniversalUndoState.DependsOnAction,
            "Undo/recovery depends on the destination action; GalnoNor does not claim reversal without recorded support.");
    }

    /// <summary>
    /// Maps each automation action to the review-target name used for routing and the expected
    /// result. Both cleanup actions go to Cleanup, and any other action falls back to
    /// AutomationRules, which contains no routing keyword.
    /// </summary>
    private static string RouteForAutomation(AutomationRuleAction action)
    {
        return action switch
        {
            AutomationRuleAction.ReviewSafeCleanup => "Cleanup",
            AutomationRuleAction.RunRecommendedSafeCleanup => "Cleanup",
            AutomationRuleAction.ReviewPerformanceBaseline => "PerformanceBaseline",
            AutomationRuleAction.ReviewStartup => "Startup",
            AutomationRuleAction.ReviewReliability => "Reliability",
            AutomationRuleAction.ReviewBackgroundApps => "BackgroundApps",
            _ => "AutomationRules"
        };
    }

    /// <summary>
    /// Returns the first value trimmed when it has visible text, otherwise the second trimmed, or
    /// an empty string when the second is null. The second value is not tested for blankness, so
    /// First("  ", "  ") returns an empty string, while First(" Scan ", "x") returns "Scan".
    /// </summary>
    private static string First(string? first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first.Trim();
        }

        return second?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The five values GetRoutePolicy gives Build in place of item-specific recommendation, risk
    /// and undo texts.
    /// </summary>
    private sealed record RoutePolicy(
        string Recommendation,
        UniversalRiskLevel Risk,
        string RiskDetail,
        UniversalUndoState Undo,
        string UndoDetail);
}
