/*
 * Saves rules after entitlement checks and runs one evaluation pass over the enabled rules.
 * Evidence is collected once per pass for the distinct conditions of those rules. Free space on
 * the Windows drive and the baseline drop are read directly; the rest come from one shared
 * assessment request. Each rule with evidence goes through ApplyObservation. A triggered rule
 * yields a history entry and, when allowed, a safe cleanup run. StoreEvaluation then writes the
 * updated rule state and the new triggers together.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// The entitled half of AutomationRuleService: saving a changed rule, collecting current evidence
/// from the shared GalnoNor assessment and running a triggered rule's action.
/// </summary>
public sealed partial class AutomationRuleService
{
    /// <summary>
    /// Maps each condition answered by the shared assessment to the component that supplies it. The
    /// drive and baseline conditions are absent because they are read without an assessment.
    /// </summary>
    private static readonly Dictionary<AutomationRuleCondition, GalnoNorAssessmentComponentKind> EvidenceComponents = new()
    {
        [AutomationRuleCondition.CleanupOpportunityBytes] = GalnoNorAssessmentComponentKind.Cleanup,
        [AutomationRuleCondition.MemoryUsedPercent] = GalnoNorAssessmentComponentKind.Performance,
        [AutomationRuleCondition.EnabledStartupItemCount] = GalnoNorAssessmentComponentKind.Startup,
        [AutomationRuleCondition.ReliabilityIncidentCount] = GalnoNorAssessmentComponentKind.WindowsReliability
    };

    /// <summary>
    /// Turning a rule on needs Automation Rules; changing its threshold, action, match count or
    /// cooldown needs Advanced Automation Rules. Turning a rule off is always allowed.
    /// </summary>
    public async Task SaveRuleAsync(AutomationRuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        await SubscriptionService.Instance.InitializeAsync();

        // A disabled rule skips this check, but the customization check below still applies to it.
        if (rule.IsEnabled && !FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.AutomationRules))
            throw new InvalidOperationException("Automation Rules requires GalnoNor Plus or Pro.");

        var stored = GetRules().FirstOrDefault(item => item.Id == rule.Id);
        // A rule with no stored match by Id counts as customized. Example: a stored threshold of
        // 15 and an incoming 20 is customized; changing only IsEnabled or Name is not.
        var customized = stored is null
            || stored.Threshold != rule.Threshold
            || stored.Action != rule.Action
            || stored.ConsecutiveMatchesRequired != rule.ConsecutiveMatchesRequired
            || stored.CooldownHours != rule.CooldownHours;
        if (customized && !FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.AdvancedAutomationRules))
            throw new InvalidOperationException("Customizing Automation Rules requires GalnoNor Pro.");

        StoreRule(rule);
    }

    /// <summary>
    /// Evaluates every enabled rule against current evidence. A triggered rule is recorded in the
    /// history; its safe cleanup action runs only when allowAutomaticActions is set. Without
    /// Automation Rules access nothing is evaluated.
    /// </summary>
    public async Task<AutomationRuleEvaluationResult> EvaluateAsync(
        bool allowAutomaticActions,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new AutomationRuleEvaluationResult();
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.AutomationRules))
        {
            progress?.Report("Automation Rules requires GalnoNor Plus or Pro.");
            return result;
        }

        var enabledRules = GetRules().Where(rule => rule.IsEnabled).ToList();
        if (enabledRules.Count == 0)
        {
            progress?.Report("No automation rule is enabled.");
            return result;
        }

        progress?.Report("Collecting current evidence...");
        var evidence = await CollectEvidenceAsync(enabledRules, progress, cancellationToken);
        // One timestamp covers the whole pass, so every rule's LastEvaluatedAt and every trigger's
        // TriggeredAt share it.
        var now = DateTimeOffset.Now;
        // Only rules that received evidence are collected here and saved; a skipped rule keeps its
        // stored counters.
        var evaluated = new List<AutomationRuleDefinition>();

        foreach (var rule in enabledRules)
        {
            // A cancellation throws out of the loop before StoreEvaluation, so no state or history
            // from this pass is saved.
            cancellationToken.ThrowIfCancellationRequested();
            // A rule whose evidence could not be collected is skipped, so a failed source neither
            // triggers nor breaks a run of matches.
            if (!evidence.TryGetValue(rule.Condition, out var observed))
                continue;

            // Matched counts raw matches, so it can exceed the trigger count. Example: a rule
            // needing 2 consecutive matches counts as matched on its first matching pass, but that
            // match only adds to its run.
            result.EvaluatedRuleCount++;
            if (IsMatch(rule.Condition, observed.Value, rule.Threshold))
                result.MatchedRuleCount++;
            // ApplyObservation updates the rule object in place (run length, last value and
            // times), and StoreEvaluation later writes that object.
            var triggered = ApplyObservation(rule, observed.Value, now);
            evaluated.Add(rule);
            if (!triggered)
                continue;

            // Example of Summary: an observed 12.3456 is written as 12.35.
            var entry = new AutomationRuleTriggerEntry
            {
                TriggeredAt = now,
                RuleId = rule.Id,
                RuleName = rule.Name,
                Condition = rule.Condition,
                Action = rule.Action,
                ObservedValue = observed.Value,
                Threshold = rule.Threshold,
                Summary = $"{rule.Name}: {rule.ThresholdText} (observed {observed.Value:0.##}).",
                Evidence = observed.Source
            };

            // Only the safe cleanup action runs anything, and only when the caller allows it;
            // otherwise the trigger is just recorded. AutomaticActionCount includes runs that
            // failed.
            if (rule.Action == AutomationRuleAction.RunRecommendedSafeCleanup && allowAutomaticActions)
            {
                entry.ActionExecuted = true;
                entry.ActionSucceeded = await RunRecommendedSafeCleanupAsync(entry, progress, cancellationToken);
                result.AutomaticActionCount++;
            }

            result.Triggers.Add(entry);
        }

        result.TriggeredRuleCount = result.Triggers.Count;
        // Rule state is written even when nothing triggered; the history file is touched only when
        // there are triggers.
        StoreEvaluation(evaluated, result.Triggers);
        progress?.Report(result.Summary);
        return result;
    }

    private static async Task<Dictionary<AutomationRuleCondition, (double Value, string Source)>> CollectEvidenceAsync(
        IReadOnlyList<AutomationRuleDefinition> rules,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var evidence = new Dictionary<AutomationRuleCondition, (double Value, string Source)>();
        var conditions = rules.Select(rule => rule.Condition).ToHashSet();

        if (conditions.Contains(AutomationRuleCondition.LowSystemDriveFreePercent))
        {
            // The drive is the root of the system directory, with the literal root as fallback
            // when no root is returned.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            // The guard avoids dividing by zero. Example: 50 GB free of 200 GB gives 25, which
            // matches a threshold of 30 but not one of 15.
            if (drive.IsReady && drive.TotalSize > 0)
                evidence[AutomationRuleCondition.LowSystemDriveFreePercent] = (drive.AvailableFreeSpace * 100d / drive.TotalSize, $"Drive {drive.Name}");
        }

        if (conditions.Contains(AutomationRuleCondition.PerformanceScoreDropPoints))
        {
            // A drop is the baseline score minus the current score, clamped at zero: 80 to 72
            // gives 8, and 80 to 85 gives 0 rather than -5.
            var comparison = new PerformanceBaselineService().LoadLatestComparison();
            if (comparison.Baseline is not null && comparison.Current is not null)
                evidence[AutomationRuleCondition.PerformanceScoreDropPoints] = (Math.Max(0, comparison.Baseline.Score - comparison.Current.Score), "Performance Baseline");
        }

        // When only the drive and baseline conditions are present, no assessment is requested.
        var components = conditions.Where(EvidenceComponents.ContainsKey).Select(condition => EvidenceComponents[condition]).Distinct().ToList();
        if (components.Count == 0)
            return evidence;

        // The shared assessment reuses a fresh session, so evaluating after a Smart Scan does not
        // collect the same evidence twice.
        var session = await GalnoNorAssessmentCoordinator.Instance.AssessAsync(new GalnoNorAssessmentRequest
        {
            Reason = "Automation Rules",
            ForceRefresh = false,
            RequestedAt = DateTimeOffset.Now,
            RequestedComponents = components
        }, progress, cancellationToken);

        if (session.Cleanup is not null)
        {
            // Negative byte counts are clamped to zero before summing, and the total is converted
            // to GiB. Example: 5368709120 bytes gives 5.
            var bytes = session.Cleanup.Categories.Where(item => item.IsRecommended && item.HasEligibleItems).Sum(item => Math.Max(0L, item.BytesFound));
            evidence[AutomationRuleCondition.CleanupOpportunityBytes] = (bytes / BytesPerGigabyte, "Safe cleanup scan");
        }
        // A component the session did not return leaves its condition out, so the rules on that
        // condition are skipped this pass.
        if (session.Performance is not null)
            evidence[AutomationRuleCondition.MemoryUsedPercent] = (session.Performance.MemoryUsedPercent, "Performance snapshot");
        if (session.Startup is not null)
            evidence[AutomationRuleCondition.EnabledStartupItemCount] = (session.Startup.EnabledCount, "Startup Manager");
        if (session.WindowsReliability is not null)
            evidence[AutomationRuleCondition.ReliabilityIncidentCount] = (session.WindowsReliability.HealthRelevantEventsLast7Days, "Windows Reliability");

        return evidence;
    }

    /// <summary>
    /// Cleans only the categories the Cleanup page recommends, never the Recycle Bin, the same
    /// policy Automatic Maintenance applies.
    /// </summary>
    private static async Task<bool> RunRecommendedSafeCleanupAsync(AutomationRuleTriggerEntry entry, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        try
        {
            var cleanupService = new CleanupService();
            // A fresh scan is run here instead of reusing the assessment's cleanup result.
            var scan = await cleanupService.ScanAsync(progress, cancellationToken);
            var safeCategories = scan.Categories.Where(item => item.IsRecommended && !item.IsRecycleBin && item.HasEligibleItems).ToList();
            // IsSelected is set on every category, so a category selected earlier is cleared
            // unless it is in the safe set.
            foreach (var category in scan.Categories)
                category.IsSelected = safeCategories.Contains(category);
            // Nothing to clean still counts as success.
            if (safeCategories.Count == 0)
            {
                entry.Evidence += " • No recommended safe cleanup items were found.";
                return true;
            }

            var cleanup = await cleanupService.CleanAsync(safeCategories, progress, cancellationToken);
            entry.Evidence += $" • Safe cleanup reclaimed {CleanupService.FormatBytes(cleanup.ReclaimedBytes)} ({cleanup.FilesDeleted} file(s), {cleanup.FilesSkipped} skipped).";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it ends the whole pass instead of being recorded as a
            // failed action.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and noted on the entry, and the pass goes on with the
            // next rule.
            GalnoNorDiagnosticLogService.LogException("AutomationRules.SafeCleanup", ex);
            entry.Evidence += " • Safe cleanup failed: " + ex.Message;
            return false;
        }
    }
}
