/*
 * Runs a fixed set of self-checks on File Finder safety rules and collects each as a titled
 * pass/fail result with an explanation. Most checks call FileFinderService's regression hooks with
 * paths built only through Path.Combine under the temp folder and local application data. The last
 * two build FileFinderItem objects and inspect their CategoryText and default selection. Results
 * appear in the summary in the order the checks run.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class FileFinderRegressionHarnessService
{
    public FileFinderRegressionSummary Run()
    {
        var summary = new FileFinderRegressionSummary();
        // Both .msi and .exe must be listed; the comparison ignores case.
        Add(summary, "Installer candidates are explicit extensions", FileFinderService.InstallerExtensionsForRegression.Contains(".msi", StringComparer.OrdinalIgnoreCase) && FileFinderService.InstallerExtensionsForRegression.Contains(".exe", StringComparer.OrdinalIgnoreCase), "GalnoNor labels candidates; it does not guess that an installer is unused.");
        var root = Path.Combine(Path.GetTempPath(), "GalnoNorFileFinderRoot");
        var insidePath = Path.Combine(root, "Folder", "file.bin");
        // The outside path sits beside the root under the temp folder rather than beneath it, so
        // the containment check must reject it.
        var outsidePath = Path.Combine(Path.GetTempPath(), "Elsewhere", "file.bin");
        Add(summary, "Approved-root containment accepts descendants", FileFinderService.IsPathWithinRootForRegression(insidePath, root), "A scanned file beneath an approved review root passes containment.");
        Add(summary, "Approved-root containment rejects outside paths", FileFinderService.IsPathWithinRootForRegression(outsidePath, root) == false, "Files outside the scan roots cannot enter the recycle action.");
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This check passes automatically when LocalApplicationData resolves to a blank path,
        // because there is then nothing to test.
        Add(summary, "Application data is protected", string.IsNullOrWhiteSpace(appData) || FileFinderService.IsProtectedPathForRegression(Path.Combine(appData, "GalnoNor", "test.bin")), "GalnoNor does not scan/recycle application data through File Finder.");
        // The hook must return true for the arguments (3, 3) and false for (3, 2); either mismatch
        // fails the check.
        Add(summary, "Duplicate group keeps one copy", FileFinderService.WouldRecycleEveryDuplicateForRegression(3, 3) && !FileFinderService.WouldRecycleEveryDuplicateForRegression(3, 2), "The service rejects a selection that would remove every exact duplicate copy.");
        // One item carries all four evidence flags at once, so CategoryText must mention each
        // reason.
        var item = new FileFinderItem { IsLarge = true, IsOld = true, IsInstallerCandidate = true, DuplicateGroupId = "ABC", DuplicateCopyCount = 2, Sha256 = new string('A', 64) };
        Add(summary, "Multi-reason findings remain explainable", item.CategoryText.Contains("Large file", StringComparison.OrdinalIgnoreCase) && item.CategoryText.Contains("Old file", StringComparison.OrdinalIgnoreCase) && item.CategoryText.Contains("Installer", StringComparison.OrdinalIgnoreCase) && item.CategoryText.Contains("duplicate", StringComparison.OrdinalIgnoreCase), "A file can show every evidence reason without being auto-selected.");
        // A freshly constructed FileFinderItem must report IsSelected as false.
        Add(summary, "Findings are never preselected", new FileFinderItem().IsSelected == false, "Users must explicitly select every file they want moved to the Recycle Bin.");
        return summary;
    }

    /// <summary>
    /// Add appends one result per check in call order and does not evaluate anything itself.
    /// </summary>
    private static void Add(FileFinderRegressionSummary summary, string title, bool passed, string detail)
        => summary.Results.Add(new FileFinderRegressionItem { Title = title, Passed = passed, Detail = detail });
}
