/*
 * Runs a fixed list of policy checks against the maintenance service and the settings defaults,
 * and returns their pass or fail results as one summary. Run passes hand-built inputs to the
 * service's internal keyword classifier and outcome evaluator, reads the defaults of a freshly
 * constructed settings object, and checks the scheduled-mode enum member. Each check is recorded
 * through Add in the order written. Nothing is saved to disk.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

// Deterministic safety and policy checks for Automatic Maintenance reports.
// No cleanup action, network request, or Windows store operation is started.
public sealed class AutomaticMaintenanceRegressionHarnessService
{
    /// <summary>
    /// Results build up in one list in the order of the Add calls, so the summary always lists
    /// checks in this fixed sequence. An exception from any called method propagates out before a
    /// summary is built.
    /// </summary>
    public AutomaticMaintenanceRegressionSummary Run()
    {
        var results = new List<AutomaticMaintenanceRegressionItem>();

        // Each of the next four checks passes only when the classifier returns true. For example,
        // "uninstall application" contains the keyword "uninstall", so the classifier returns true
        // and the item passes.
        Add(results, "No high-impact uninstall automation",
            AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("uninstall application"),
            "The policy detector must recognize uninstall as high impact.");
        Add(results, "No high-impact driver install automation",
            AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("driver install"),
            "The policy detector must recognize driver install as high impact.");
        Add(results, "No startup disable automation",
            AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("startup disable"),
            "The policy detector must recognize startup disable as high impact.");
        Add(results, "No repair automation",
            AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("repair Windows"),
            "The policy detector must recognize repair as high impact.");
        // Both phrases must classify as not high impact. "check software updates" contains none of
        // the classifier's keywords, so its negation is true. Adding a broad keyword such as
        // "check" to the classifier would make this item fail.
        Add(results, "Read-only checks are allowed",
            !AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("check software updates")
            && !AutomaticMaintenanceService.IsHighImpactAutomaticActionForValidation("check Windows reliability"),
            "Read-only evidence collection must remain permitted.");
        // Trace: Success is true and RestartPending is left false. ReclaimedBytes is 10, which is
        // above 0, so the evaluator returns Improved before it ever looks at ScanCompleted.
        Add(results, "Verified cleanup improvement maps to Improved",
            AutomaticMaintenanceService.EvaluateVerificationOutcomeForValidation(new AutomaticMaintenanceRunResult { Success = true, ScanCompleted = true, BeforeFreeBytes = 10, AfterFreeBytes = 20, ReclaimedBytes = 10 }) == "Improved",
            "Measurable storage improvement should report Improved.");
        // Free space stays at 20 and no reclaimed bytes are set, so unless another improvement
        // condition holds, the evaluator falls through to its final No measurable change branch.
        Add(results, "Successful no-change run maps to No measurable change",
            AutomaticMaintenanceService.EvaluateVerificationOutcomeForValidation(new AutomaticMaintenanceRunResult { Success = true, ScanCompleted = true, BeforeFreeBytes = 20, AfterFreeBytes = 20 }) == "No measurable change",
            "A healthy run with no measured change must not claim Fixed.");
        // The evaluator tests RestartPending right after Success, so a pending restart takes
        // precedence over any improvement or no-change result.
        Add(results, "Restart-pending state maps to Restart required",
            AutomaticMaintenanceService.EvaluateVerificationOutcomeForValidation(new AutomaticMaintenanceRunResult { Success = true, ScanCompleted = true, RestartPending = true }) == "Restart required",
            "Pending restart must be visible in the canonical verification result.");
        // Success false makes the evaluator return Could not verify on its first test, whatever
        // the other fields hold.
        Add(results, "Failed maintenance maps to Could not verify",
            AutomaticMaintenanceService.EvaluateVerificationOutcomeForValidation(new AutomaticMaintenanceRunResult { Success = false, ScanCompleted = false }) == "Could not verify",
            "Failed maintenance must not make a positive outcome claim.");
        // One instance from the parameterless constructor supplies the defaults that the next two
        // items inspect.
        var settings = new AutomaticMaintenanceSettings();
        Add(results, "Competitive read-only checks enabled by default",
            settings.CheckStartupChanges && settings.CheckWindowsReliability && settings.CheckStoragePressure && settings.CheckSoftwareUpdates && settings.CheckDriverHealth && settings.VerifyAfterMaintenance,
            "Startup, reliability, storage, software updates, driver health, and verification should default on.");
        Add(results, "Automatic cleanup remains opt-in", !settings.AutoCleanupRecommended,
            "Unattended deletion must not be enabled until the user explicitly opts in.");
        // This compares the member's name with a literal, so it passes whenever the member exists
        // under that name.
        Add(results, "Scheduled maintenance profile exists", ScheduledScanMode.AutomaticMaintenanceProfile.ToString() == "AutomaticMaintenanceProfile",
            "Scheduled Scans must retain the guarded Automatic Maintenance profile for unattended care.");

        return new AutomaticMaintenanceRegressionSummary { Results = results };
    }

    /// <summary>
    /// The caller's detail text is stored only for a failing check; a passing item always carries
    /// Passed. instead.
    /// </summary>
    private static void Add(ICollection<AutomaticMaintenanceRegressionItem> results, string title, bool passed, string detail)
        => results.Add(new AutomaticMaintenanceRegressionItem { Title = title, Passed = passed, Detail = passed ? "Passed." : detail });
}
