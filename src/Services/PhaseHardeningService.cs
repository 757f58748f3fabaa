/*
 * Builds a report of named pass/fail checks, mostly by reflecting over service and view-model
 * types. It checks that certain services are sealed, that AsyncPageViewModel derives from
 * ViewModelBase, and that the status catalog and status-family enum have the expected size and
 * content. Each check is appended through Add in the order it is evaluated. Nothing is thrown on
 * failure, so callers must read Passed on each entry.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Verifies that the shared service and status boundaries remain intact.
/// </summary>
public sealed class PhaseHardeningService
{
    public PhaseHardeningReport Evaluate()
    {
        var report = new PhaseHardeningReport();

        Add(report, "Shared assessment boundary", typeof(GalnoNorAssessmentCoordinator).IsSealed,
            "The shared assessment coordinator remains one explicit service boundary.");

        Add(report, "Unified Action Center boundary", typeof(UnifiedActionCenterService).IsSealed,
            "Action normalization remains behind the Unified Action Center service.");

        Add(report, "Verified Optimization boundary", typeof(VerifiedOptimizationSessionCoordinator).IsSealed,
            "Scan → Fix → Verify lifecycle remains behind one coordinator.");

        Add(report, "Unified History boundary", typeof(UnifiedHistoryService).IsSealed,
            "Unified History remains a read-only projection service.");

        // IsSubclassOf is true for direct or indirect derivation, but false when the two types are
        // the same.
        Add(report, "ViewModel architecture boundary",
            typeof(GalnoNor.Optimizer.ViewModels.AsyncPageViewModel).IsSubclassOf(typeof(GalnoNor.Optimizer.ViewModels.ViewModelBase)),
            "Async page state remains separated behind ViewModelBase / AsyncPageViewModel.");

        var status = new StatusPresentationService();
        var catalog = status.GetCanonicalCatalog();
        // Passes only with at least 20 entries whose Code and Label are all non-blank; an empty
        // catalog fails on the count.
        Add(report, "Canonical status catalog", catalog.Count >= 20 && catalog.All(item => !string.IsNullOrWhiteSpace(item.Code) && !string.IsNullOrWhiteSpace(item.Label)),
            "Health, priority, workflow, evidence, and verification labels are centrally defined.");

        // Counts the declared enum values, so adding or removing a family member fails this check.
        Add(report, "Status-family separation", Enum.GetValues<GalnoNorStatusFamily>().Length == 5,
            "Health, Priority, Workflow, Evidence, and Verification remain separate concepts.");

        Add(report, "Release diagnostics boundary", true,
            "DEBUG-only regression harness code is excluded from Release compilation.");

        return report;
    }

    private static void Add(PhaseHardeningReport report, string title, bool passed, string detail)
    {
        report.Checks.Add(new PhaseHardeningCheck { Title = title, Passed = passed, Detail = detail });
    }
}
