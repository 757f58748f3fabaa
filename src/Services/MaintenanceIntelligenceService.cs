/*
 * Turns a shared assessment snapshot, recent optimization verification records and automatic
 * maintenance run history into one flat list of plan items, each tagged with a disposition. Build
 * runs the four assessment-based adders only when an assessment exists, then the two history
 * adders whether or not it does. All six append to the same result.Items list in that order, so
 * item order follows the call order. When nothing was appended, a single informational placeholder
 * is added. The per-disposition counts and the summary text are computed last from the final list.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class MaintenanceIntelligenceService
{
    /// <summary>
    /// Every input may be null: a null assessment skips the cleanup, startup, monitoring and
    /// warning items, and a null history is treated as an empty one by its adder.
    /// </summary>
    public MaintenanceIntelligenceResult Build(
        GalnoNorAssessmentSession? assessment,
        IEnumerable<VerifiedOptimizationSession>? verifiedHistory,
        IEnumerable<AutomaticMaintenanceRunResult>? maintenanceHistory)
    {
        var result = new MaintenanceIntelligenceResult();

        if (assessment is not null)
        {
            AddCleanupPlan(result, assessment);
            AddStartupPlan(result, assessment);
            AddMonitoringPlan(result, assessment);
            AddComponentWarnings(result, assessment);
        }

        AddVerificationContext(result, verifiedHistory);
        AddMaintenanceHistoryContext(result, maintenanceHistory);

        // The placeholder appears only when none of the adders produced an item. Its Informational
        // disposition falls into none of the four counts below, so a result holding only the
        // placeholder reports zero in every count.
        if (result.Items.Count == 0)
        {
            result.Items.Add(new MaintenancePlanItem
            {
                Id = "maintenance.current",
                Area = "Maintenance",
                Title = "No maintenance action is currently established",
                Detail = "GalnoNor does not manufacture work when the current assessment does not support it.",
                Source = "Shared assessment",
                Disposition = MaintenancePlanDisposition.Informational,
                EvidenceAt = assessment?.AssessedAt
            });
        }

        // Counted after every item, including the placeholder, is in place. Example: one cleanup
        // item, one component warning and one verification still awaiting restart give 1 safe
        // automatic, 1 review only, 1 waiting for restart and 0 verified.
        result.SafeAutomaticCount = result.Items.Count(item => item.Disposition == MaintenancePlanDisposition.SafeAutomatic);
        result.ReviewOnlyCount = result.Items.Count(item => item.Disposition == MaintenancePlanDisposition.ReviewOnly);
        result.WaitingForRestartCount = result.Items.Count(item => item.Disposition == MaintenancePlanDisposition.WaitingForRestart);
        result.VerifiedCount = result.Items.Count(item => item.Disposition == MaintenancePlanDisposition.Verified);
        result.Summary =
            $"Assessment-backed plan: {result.SafeAutomaticCount} safe automatic, {result.ReviewOnlyCount} review only, " +
            $"{result.WaitingForRestartCount} waiting for restart, {result.VerifiedCount} verified. " +
            "Only already-approved safe cleanup can be automatic; Startup, repair, driver, update, network, and other risky changes remain user-controlled.";

        return result;
    }

    private static void AddCleanupPlan(
        MaintenanceIntelligenceResult result,
        GalnoNorAssessmentSession assessment)
    {
        var cleanup = assessment.Cleanup;
        // The overall eligible total only gates entry; the size that is reported is recomputed
        // below from the recommended categories alone.
        if (cleanup is null || cleanup.TotalEligibleBytes <= 0)
        {
            return;
        }

        // Sums only categories that are recommended, have eligible items and are not the Recycle
        // Bin. Negative values are clamped to zero so they cannot shrink the total. Example:
        // qualifying categories of 300 MB with 12 files and -5 MB with 0 files give 300 MB across
        // 12 files.
        var recommendedBytes = cleanup.Categories
            .Where(category => category.IsRecommended && !category.IsRecycleBin && category.HasEligibleItems)
            .Sum(category => Math.Max(0, category.BytesFound));
        // Uses the same filter as the byte total, so both figures describe the same set of
        // categories.
        var fileCount = cleanup.Categories
            .Where(category => category.IsRecommended && !category.IsRecycleBin && category.HasEligibleItems)
            .Sum(category => Math.Max(0, category.FileCount));

        // Eligible bytes can still yield no item when the qualifying subset is empty, for example
        // when every eligible byte sits in the Recycle Bin.
        if (recommendedBytes <= 0 || fileCount <= 0)
        {
            return;
        }

        result.Items.Add(new MaintenancePlanItem
        {
            Id = "cleanup.recommended-safe",
            Area = "Cleanup",
            Title = "Recommended safe cleanup is available",
            Detail =
                $"{SmartScanService.FormatBytes(recommendedBytes)} across {fileCount:N0} file{(fileCount == 1 ? string.Empty : "s")}. " +
                "Automatic Maintenance may run only this already-validated safe subset when the user has explicitly enabled automatic cleanup. " +
                "Recycle Bin, optional categories, personal files, and browser profiles remain excluded.",
            Source = "Shared Cleanup assessment",
            EvidenceAt = assessment.GetComponent(GalnoNorAssessmentComponentKind.Cleanup)?.EvidenceAt,
            Disposition = MaintenancePlanDisposition.SafeAutomatic
        });
    }

    private static void AddStartupPlan(
        MaintenanceIntelligenceResult result,
        GalnoNorAssessmentSession assessment)
    {
        var startup = assessment.Startup;
        // Only a positive count of high-impact items produces an item, and that item is always
        // ReviewOnly.
        if (startup is null || startup.HighMeasuredImpactCount <= 0)
        {
            return;
        }

        result.Items.Add(new MaintenancePlanItem
        {
            Id = "startup.high-impact",
            Area = "Startup",
            Title = "Review high-impact startup items",
            Detail =
                $"{startup.HighMeasuredImpactCount} enabled startup item{(startup.HighMeasuredImpactCount == 1 ? string.Empty : "s")} " +
                "currently show high measured impact. GalnoNor will not disable startup software automatically; review remains user-controlled.",
            Source = "Shared Startup assessment",
            EvidenceAt = assessment.GetComponent(GalnoNorAssessmentComponentKind.Startup)?.EvidenceAt,
            Disposition = MaintenancePlanDisposition.ReviewOnly
        });
    }

    private static void AddMonitoringPlan(
        MaintenanceIntelligenceResult result,
        GalnoNorAssessmentSession assessment)
    {
        var monitoring = assessment.Monitoring;
        // Same gate as Startup, but the evidence time is taken from the monitoring snapshot's
        // CollectedAt rather than from a component entry.
        if (monitoring is null || monitoring.ActiveAlertCount <= 0)
        {
            return;
        }

        result.Items.Add(new MaintenancePlanItem
        {
            Id = "monitoring.active-alerts",
            Area = "Monitoring",
            Title = "Review active monitoring alerts",
            Detail =
                $"{monitoring.ActiveAlertCount} active monitoring alert{(monitoring.ActiveAlertCount == 1 ? string.Empty : "s")} need review. " +
                "Maintenance 2.0 surfaces the evidence but does not acknowledge, resolve, or auto-repair monitoring conditions.",
            Source = "Shared Monitoring assessment",
            EvidenceAt = monitoring.CollectedAt,
            Disposition = MaintenancePlanDisposition.ReviewOnly
        });
    }

    private static void AddComponentWarnings(
        MaintenanceIntelligenceResult result,
        GalnoNorAssessmentSession assessment)
    {
        // Adds one ReviewOnly item per component flagged with a warning. Its Id, Area and Title
        // are all derived from the component kind.
        foreach (var component in assessment.Components.Where(item => item.HasWarning))
        {
            result.Items.Add(new MaintenancePlanItem
            {
                Id = $"assessment.warning:{component.Kind}",
                Area = component.Kind.ToString(),
                Title = $"{component.Kind} evidence needs review",
                Detail = string.IsNullOrWhiteSpace(component.ErrorMessage)
                    ? component.Detail
                    : component.ErrorMessage,
                Source = "Shared assessment component",
                EvidenceAt = component.EvidenceAt ?? component.CompletedAt,
                Disposition = MaintenancePlanDisposition.ReviewOnly
            });
        }
    }

    private static void AddVerificationContext(
        MaintenanceIntelligenceResult result,
        IEnumerable<VerifiedOptimizationSession>? history)
    {
        // Orders newest first by the most specific timestamp present (verified, then action
        // completed, then created) and takes six before the age check. That check can then leave
        // fewer than six items.
        foreach (var verification in (history ?? Array.Empty<VerifiedOptimizationSession>())
                     .OrderByDescending(item => item.VerifiedAt
                                                ?? item.ActionCompletedAt
                                                ?? item.CreatedAt)
                     .Take(6))
        {
            var evidenceAt = verification.VerifiedAt
                             ?? verification.ActionCompletedAt
                             ?? verification.CreatedAt;
            // Records older than 30 days by the local clock are skipped, not replaced by older
            // ones. Example: if two of the six newest are 40 days old, four items are added.
            if (DateTimeOffset.Now - evidenceAt > TimeSpan.FromDays(30))
            {
                continue;
            }

            // A restart counts as outstanding only when one was required and has not been
            // observed. Such records become WaitingForRestart, and every other record becomes
            // Verified.
            var waitingForRestart = verification.RestartRequired && !verification.RestartObserved;
            result.Items.Add(new MaintenancePlanItem
            {
                Id = $"verification:{verification.SessionId:N}",
                Area = verification.Domain.ToString(),
                Title = string.IsNullOrWhiteSpace(verification.ActionTitle)
                    ? "Verified Optimization record"
                    : verification.ActionTitle,
                Detail = string.IsNullOrWhiteSpace(verification.VerificationSummary)
                    ? "Verified Optimization evidence is available in History."
                    : verification.VerificationSummary,
                Source = "Verified Optimization",
                EvidenceAt = evidenceAt,
                Disposition = waitingForRestart
                    ? MaintenancePlanDisposition.WaitingForRestart
                    : MaintenancePlanDisposition.Verified
            });
        }
    }

    private static void AddMaintenanceHistoryContext(
        MaintenanceIntelligenceResult result,
        IEnumerable<AutomaticMaintenanceRunResult>? history)
    {
        // Only the single run with the latest CompletedAt becomes an item.
        var latest = (history ?? Array.Empty<AutomaticMaintenanceRunResult>())
            .OrderByDescending(item => item.CompletedAt)
            .FirstOrDefault();

        // A default CompletedAt means no completion time was recorded. Because the list is sorted
        // descending, a default on the newest run means every run has the default value.
        if (latest is null || latest.CompletedAt == default)
        {
            return;
        }

        result.Items.Add(new MaintenancePlanItem
        {
            Id = $"maintenance.history:{latest.Id:N}",
            Area = "Maintenance",
            Title = latest.Success
                ? "Latest Automatic Maintenance completed"
                : "Latest Automatic Maintenance needs review",
            Detail = latest.Summary,
            Source = "Automatic Maintenance history",
            EvidenceAt = latest.CompletedAt,
            Disposition = latest.Success
                ? MaintenancePlanDisposition.Verified
                : MaintenancePlanDisposition.ReviewOnly
        });
    }
}
