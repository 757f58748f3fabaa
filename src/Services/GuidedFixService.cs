/*
 * Builds a guided repair plan from a smart scan, then applies the selected automatic cleanup and
 * checks the outcome with a second scan. BuildPlanAsync runs the scan and publishes it to
 * ScanState.LatestResult. It adds one preselected cleanup action when recommended bytes are
 * positive, plus one unselected review action per actionable non-cleanup category.
 * ApplySelectedSafeActionsAsync expects a plan from BuildPlanAsync, because it finds the cleanup
 * action by the "safe-cleanup" id. It refreshes the cleanup categories, cleans them, rescans,
 * grades the before/after bytes and appends the result to history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;
namespace GalnoNor.Optimizer.Services;
public sealed class GuidedFixService
{
    private readonly SmartScanService _smartScanService = new();
    private readonly CleanupService _cleanupService = new();
    private readonly GuidedFixHistoryService _history = new();

    public async Task<GuidedFixPlan> BuildPlanAsync(IProgress<string>? progress=null, CancellationToken cancellationToken=default)
    {
        progress?.Report("Assessing PC health and recommendations...");
        var scan = await _smartScanService.RunAsync(progress, cancellationToken);
        ScanState.LatestResult = scan;
        var actions = new List<GuidedFixAction>();
        if (scan.CleanupRecommendedBytes > 0)
            actions.Add(new GuidedFixAction{ Id="safe-cleanup", Title="Remove recommended temporary files", Summary="Recover about "+SmartScanService.FormatBytes(scan.CleanupRecommendedBytes)+" from approved temporary/cache locations.", Detail="GalnoNor only selects categories already classified as recommended safe cleanup. Recycle Bin and personal files are not included.", ReviewTarget="Cleanup", EvidenceSource="Smart Scan + Cleanup", Kind=GuidedFixActionKind.SafeCleanup, IsSelected=true });
        // One finding is kept per category, the most severe; because OrderByDescending is a stable
        // sort, a severity tie keeps whichever finding came first in scan.Findings.
        var reviewGroups=scan.Findings.Where(f=>f.IsActionable && f.Category!=SmartScanFindingCategory.Cleanup).GroupBy(f=>f.Category).Select(g=>g.OrderByDescending(f=>f.Severity).First()).ToList();
        // When a non-capacity storage finding exists, any capacity finding matched by id or title
        // is dropped; a capacity finding that is the only storage entry is kept.
        if (reviewGroups.Any(f=>f.Category==SmartScanFindingCategory.Storage && !IsDuplicateStorageCapacityFinding(f))) reviewGroups.RemoveAll(IsDuplicateStorageCapacityFinding);
        // Grouping makes each Id unique per category, e.g. "review-Storage"; review actions start
        // unselected and ReviewRequired, so the apply step never runs them.
        foreach(var r in reviewGroups) actions.Add(new GuidedFixAction{ Id=$"review-{r.Category}", Title=r.Title, Summary=r.Summary, Detail=r.Detail, ReviewTarget=r.ReviewTarget, EvidenceSource=r.EvidenceSource, Kind=GuidedFixActionKind.Review, State=GuidedFixActionState.ReviewRequired, IsSelected=false });
        return new GuidedFixPlan { CreatedAt=DateTimeOffset.Now, ScanResult=scan, Actions=actions, RecommendedCleanupBytes=scan.CleanupRecommendedBytes, AutomaticallyApplicableCount=actions.Count(a=>a.CanApplyAutomatically), ReviewRequiredCount=actions.Count(a=>!a.CanApplyAutomatically)};
    }

    private static bool IsDuplicateStorageCapacityFinding(SmartScanFinding finding)
        => finding.Category==SmartScanFindingCategory.Storage && (finding.Id.Contains("storage-capacity",StringComparison.OrdinalIgnoreCase) || finding.Title.Contains("System Drive Capacity",StringComparison.OrdinalIgnoreCase));

    public async Task<GuidedFixRunResult> ApplySelectedSafeActionsAsync(GuidedFixPlan plan, IProgress<string>? progress=null, CancellationToken cancellationToken=default)
    {
        if(plan==null) throw new ArgumentNullException(nameof(plan));
        // Before-values come from the plan's stored scan, not a fresh one, so they describe the
        // machine as it was when the plan was built.
        var result=new GuidedFixRunResult{ BeforeState=plan.ScanResult.OverallState.ToString(), CleanupBeforeBytes=plan.ScanResult.CleanupRecommendedBytes, ReviewRequiredCount=plan.ReviewRequiredCount};
        // Cleanup runs only if that action is still selected and automatically applicable;
        // otherwise the method goes straight to the verification scan.
        var cleanupAction=plan.Actions.FirstOrDefault(a=>a.Id=="safe-cleanup" && a.IsSelected && a.CanApplyAutomatically);
        if(cleanupAction!=null)
        {
            progress?.Report("Refreshing safe cleanup evidence...");
            // The cleanup categories are rescanned here instead of reusing plan-time data, which
            // may be stale.
            var scan=await _cleanupService.ScanAsync(progress,cancellationToken);
            var selected=scan.Categories.Where(c=>c.IsRecommended && !c.IsRecycleBin && c.HasEligibleItems).ToList();
            // The filter is mirrored onto every category's IsSelected, so categories outside it
            // are cleared rather than left with an earlier selection; if none qualify, the action
            // is marked Skipped.
            foreach(var c in scan.Categories) c.IsSelected=selected.Contains(c);
            if(selected.Count>0)
            {
                progress?.Report("Applying recommended safe cleanup...");
                var cleanup=await _cleanupService.CleanAsync(selected,progress,cancellationToken);
                result.CleanupReclaimedBytes=cleanup.ReclaimedBytes; result.FilesDeleted=cleanup.FilesDeleted; result.FilesSkipped=cleanup.FilesSkipped;
                // Any reported error marks the action Failed, even when some bytes were reclaimed.
                cleanupAction.State=cleanup.Errors.Count==0?GuidedFixActionState.Completed:GuidedFixActionState.Failed;
            }
            else cleanupAction.State=GuidedFixActionState.Skipped;
        }
        progress?.Report("Verifying results...");
        var after=await _smartScanService.RunAsync(progress,cancellationToken);
        ScanState.LatestResult=after;
        result.CleanupAfterBytes=after.CleanupRecommendedBytes; result.AfterState=after.OverallState.ToString();
        // All() is true for an empty sequence, so with nothing selected Success is true; Skipped
        // also counts as success.
        result.Success=plan.Actions.Where(a=>a.CanApplyAutomatically && a.IsSelected).All(a=>a.State!=GuidedFixActionState.Failed);
        if(!result.Success)
        {
            result.VerificationResult="Could not verify";
            result.VerificationDetail="One or more selected actions did not complete successfully, so GalnoNor did not claim a fix or improvement.";
        }
        else if(result.CleanupBeforeBytes>0 && result.CleanupAfterBytes==0)
        {
            // Reaching here needs before > 0 and after == 0, e.g. 500 MB down to 0; if both are 0,
            // the later branches end at "No measurable change".
            result.VerificationResult="Fixed";
            result.VerificationDetail="The selected recommended cleanup condition is no longer present in the follow-up scan.";
        }
        else if(result.CleanupAfterBytes<result.CleanupBeforeBytes)
        {
            // Any decrease counts, e.g. 500 MB down to 200 MB; an equal or larger amount falls
            // through to the next branch.
            result.VerificationResult="Improved";
            result.VerificationDetail=$"Recommended cleanup decreased from {SmartScanService.FormatBytes(result.CleanupBeforeBytes)} to {SmartScanService.FormatBytes(result.CleanupAfterBytes)}.";
        }
        else
        {
            result.VerificationResult="No measurable change";
            result.VerificationDetail="The follow-up scan did not show a meaningful reduction in the measured recommended-cleanup amount.";
        }
        // The recovered amount is prefixed only when bytes were actually reclaimed; otherwise the
        // summary is just the verification detail.
        result.Summary=result.CleanupReclaimedBytes>0?"Recovered "+SmartScanService.FormatBytes(result.CleanupReclaimedBytes)+". "+result.VerificationDetail:result.VerificationDetail;
        // History is appended for every run that reaches this point, failed ones included.
        await _history.AddAsync(result); return result;
    }
}
