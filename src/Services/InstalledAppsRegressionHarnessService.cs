/*
 * Runs a fixed set of checks against static helpers on InstalledAppsService and
 * AppUsageObservationService, plus one model property, and records each outcome. Run evaluates
 * every expression inline and passes the resulting boolean to Add, which wraps it with a title and
 * detail text. A failing check does not stop later ones, so the returned summary always lists
 * every case. No state is kept between calls.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class InstalledAppsRegressionHarnessService
{
    public InstalledAppsRegressionSummary Run()
    {
        var results = new List<InstalledAppsRegressionResult>();

        Add(results, "Quoted uninstall command",
            InstalledAppsService.TryParseCommandLine("\"C:\\Program Files\\Vendor\\uninstall.exe\" /remove", out var quotedFile, out var quotedArgs)
            && quotedFile.EndsWith("uninstall.exe", StringComparison.OrdinalIgnoreCase)
            && quotedArgs == "/remove",
            "Quoted executable paths keep their arguments intact.");

        Add(results, "Unquoted executable command",
            InstalledAppsService.TryParseCommandLine("C:\\Tools\\uninstall.exe /S", out var unquotedFile, out var unquotedArgs)
            && unquotedFile.EndsWith("uninstall.exe", StringComparison.OrdinalIgnoreCase)
            && unquotedArgs == "/S",
            "Unquoted .exe commands are separated conservatively.");

        Add(results, "MSI change command normalized to uninstall",
            InstalledAppsService.NormalizeWindowsInstallerArguments("MsiExec.exe", "/I{12345678-1234-1234-1234-123456789012}")
                .StartsWith("/X", StringComparison.OrdinalIgnoreCase),
            "MSI /I maintenance entries are normalized to /X uninstall semantics.");

        Add(results, "Blank command rejected",
            !InstalledAppsService.TryParseCommandLine(string.Empty, out _, out _),
            "GalnoNor does not invent an uninstall command.");

        Add(results, "System component protected",
            InstalledAppsService.EvaluateRecommendation(0, null, 0, true) == InstalledAppRecommendationKind.ProtectedSystemEntry,
            "SystemComponent evidence overrides convenience recommendations.");

        // 5L keeps the arithmetic in long, so 5 × 1024³ = 5,368,709,120 bytes does not overflow
        // int. Together with the third argument of 1, this case expects ReviewStartupImpact rather
        // than the size-based kind.
        Add(results, "Startup evidence prioritized",
            InstalledAppsService.EvaluateRecommendation(5L * 1024 * 1024 * 1024, DateTime.Today.AddDays(-500), 1, false) == InstalledAppRecommendationKind.ReviewStartupImpact,
            "Related startup evidence is surfaced before size-only guidance.");

        // 2 GiB and 200 days old with a third argument of 0 should give ReviewLargeApp, so size is
        // judged only after the startup case above is ruled out.
        Add(results, "Large app review",
            InstalledAppsService.EvaluateRecommendation(2L * 1024 * 1024 * 1024, DateTime.Today.AddDays(-200), 0, false) == InstalledAppRecommendationKind.ReviewLargeApp,
            "Large size produces review guidance, not an automatic uninstall verdict.");

        // Dates are relative to DateTime.Today, so these cases give the same result on any run
        // date. Here a 100 MiB entry dated 5 days back expects RecentlyInstalled.
        Add(results, "Recent install classification",
            InstalledAppsService.EvaluateRecommendation(100L * 1024 * 1024, DateTime.Today.AddDays(-5), 0, false) == InstalledAppRecommendationKind.RecentlyInstalled,
            "Recent installs are identified without calling them unused.");

        // Same size as the previous case but 120 days old, which is expected to fall through to
        // Information.
        Add(results, "Neutral evidence stays informational",
            InstalledAppsService.EvaluateRecommendation(100L * 1024 * 1024, DateTime.Today.AddDays(-120), 0, false) == InstalledAppRecommendationKind.Information,
            "GalnoNor does not fabricate an uninstall recommendation without evidence.");

        // Passing null as the third argument must make the helper return false, even though the
        // other counts are non-zero.
        Add(results, "Rarely observed requires sufficient coverage",
            !AppUsageObservationService.IsRarelyObservedForValidation(5, 3, null, DateTimeOffset.Now),
            "A short observation window must never be called rarely used.");

        // The start timestamp is 35 days before now, alongside counts of 45 and 20; this is
        // expected to return true.
        Add(results, "Rarely observed requires 30-day evidence",
            AppUsageObservationService.IsRarelyObservedForValidation(45, 20, DateTimeOffset.Now.AddDays(-35), DateTimeOffset.Now),
            "Thirty-plus days of GalnoNor observation can support a rarely-observed review label.");

        // 600 MiB and 400 days old, with the final flag false, expects OptionalSoftwareReview.
        Add(results, "Optional software candidate is evidence-gated",
            InstalledAppsService.EvaluateRecommendationWithUsageForValidation(600L * 1024 * 1024, DateTime.Today.AddDays(-400), 0, false, true, true, false) == InstalledAppRecommendationKind.OptionalSoftwareReview,
            "Optional review requires sufficient observation, rare observation, meaningful size, and a non-Microsoft non-system entry.");

        // These inputs match the previous case except that the final flag is true, which changes
        // the expected kind to RarelyObserved.
        Add(results, "Microsoft app is not labeled optional bloatware candidate",
            InstalledAppsService.EvaluateRecommendationWithUsageForValidation(600L * 1024 * 1024, DateTime.Today.AddDays(-400), 0, false, true, true, true) == InstalledAppRecommendationKind.RarelyObserved,
            "Microsoft publisher evidence must avoid an automatic optional-software label.");

        // Both mappings must hold; the StillInstalled state is expected to read "Could not
        // verify", not a failure word.
        Add(results, "Uninstall verification vocabulary is canonical",
            new InstalledAppUninstallResult { VerificationState = InstalledAppUninstallVerificationState.VerifiedRemoved }.VerificationOutcome == "Fixed"
            && new InstalledAppUninstallResult { VerificationState = InstalledAppUninstallVerificationState.StillInstalled }.VerificationOutcome == "Could not verify",
            "Uninstall results must map to the canonical verification vocabulary.");

        return new InstalledAppsRegressionSummary { Results = results };
    }

    /// <summary>
    /// Records a result without checking for duplicate titles; results appear in the same order as
    /// the Add calls in Run.
    /// </summary>
    private static void Add(ICollection<InstalledAppsRegressionResult> results, string title, bool passed, string detail)
    {
        results.Add(new InstalledAppsRegressionResult
        {
            Title = title,
            Passed = passed,
            Detail = detail
        });
    }
}
