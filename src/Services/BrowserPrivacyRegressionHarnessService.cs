/*
 * Runs a fixed sequence of self-checks against BrowserPrivacyCleanupService's regression hooks and
 * BrowserProfilePrivacyItem's computed properties. Each check is recorded in a
 * BrowserPrivacyRegressionSummary as a titled pass/fail item. A failure does not stop the run:
 * every check is evaluated and appended in call order, and the caller reads the outcome from
 * summary.Results.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class BrowserPrivacyRegressionHarnessService
{
    public BrowserPrivacyRegressionSummary Run()
    {
        var summary = new BrowserPrivacyRegressionSummary();

        // Passes for any count of four or more, so adding browser definitions does not fail it.
        Add(summary, "Supported browser coverage", BrowserPrivacyCleanupService.SupportedBrowserCountForRegression >= 4, "Edge, Chrome, Brave, and Firefox definitions are present.");
        var safeCacheNames = BrowserPrivacyCleanupService.SafeCacheNamesForRegression;
        // All four folder names must be present; matching ignores case.
        Add(summary, "Safe cache allowlist", safeCacheNames.Contains("Cache", StringComparer.OrdinalIgnoreCase) && safeCacheNames.Contains("Code Cache", StringComparer.OrdinalIgnoreCase) && safeCacheNames.Contains("GPUCache", StringComparer.OrdinalIgnoreCase) && safeCacheNames.Contains("cache2", StringComparer.OrdinalIgnoreCase), "Only known rebuildable cache folders are included.");
        var protectedDataNames = BrowserPrivacyCleanupService.ProtectedDataNamesForRegression;
        // Each of the five names must appear; one missing name fails the whole check.
        Add(summary, "Sensitive data protection list", protectedDataNames.Contains("cookies", StringComparer.OrdinalIgnoreCase) && protectedDataNames.Contains("history", StringComparer.OrdinalIgnoreCase) && protectedDataNames.Contains("login data", StringComparer.OrdinalIgnoreCase) && protectedDataNames.Contains("bookmarks", StringComparer.OrdinalIgnoreCase) && protectedDataNames.Contains("sessions", StringComparer.OrdinalIgnoreCase), "Cookies, history, logins, bookmarks, and sessions are protected.");

        // The root and outside paths are only built as strings here and passed to the containment
        // checks. The outside file sits in a sibling temp folder, not under root.
        var root = Path.Combine(Path.GetTempPath(), "GalnoNorBrowserSafetyRoot");
        var insideCache = Path.Combine(root, "Cache", "data.bin");
        var outside = Path.Combine(Path.GetTempPath(), "GalnoNorOutside", "data.bin");
        Add(summary, "Path containment accepts approved descendants", BrowserPrivacyCleanupService.IsPathWithinRootForRegression(insideCache, Path.Combine(root, "Cache")), "A cache file under its approved cache root passes containment.");
        Add(summary, "Path containment rejects outside files", !BrowserPrivacyCleanupService.IsPathWithinRootForRegression(outside, Path.Combine(root, "Cache")), "A file outside the approved cache root is rejected.");
        // All three sample paths must be flagged sensitive: a cookies store, a session tab file
        // and a login database.
        Add(summary, "Sensitive path defense-in-depth", BrowserPrivacyCleanupService.IsSensitivePathForRegression(Path.Combine(root, "Cookies", "Cookies")) && BrowserPrivacyCleanupService.IsSensitivePathForRegression(Path.Combine(root, "Sessions", "Tabs_123")) && BrowserPrivacyCleanupService.IsSensitivePathForRegression(Path.Combine(root, "Login Data")), "Sensitive browser-data path fragments are rejected even if misrouted.");
        // Passes only when none of the three saved-login file names is in the allowlist.
        Add(summary, "Password databases are not safe cache", !safeCacheNames.Contains("Login Data", StringComparer.OrdinalIgnoreCase) && !safeCacheNames.Contains("key4.db", StringComparer.OrdinalIgnoreCase) && !safeCacheNames.Contains("logins.json", StringComparer.OrdinalIgnoreCase), "Saved-login stores are absent from the safe cache allowlist.");
        Add(summary, "History databases are not safe cache", !safeCacheNames.Contains("History", StringComparer.OrdinalIgnoreCase) && !safeCacheNames.Contains("places.sqlite", StringComparer.OrdinalIgnoreCase), "History/bookmark databases are absent from the safe cache allowlist.");

        // Synthetic Chrome profile. The folder name "Profile 2" at the end of ProfilePath is the
        // value the argument check below expects after --profile-directory=.
        var chrome = new BrowserProfilePrivacyItem { BrowserKind = SupportedBrowserKind.GoogleChrome, ProfilePath = Path.Combine("C:\\Users\\Test", "Profile 2"), ExecutablePath = "chrome.exe", PrivacySettingsTarget = "chrome://settings/clearBrowserData" };
        var arguments = BrowserPrivacyCleanupService.BuildBrowserWindowArgumentsForRegression(chrome);
        Add(summary, "Closed Chromium launch pins detected profile", arguments.Contains("--profile-directory=Profile 2", StringComparer.OrdinalIgnoreCase), "If a browser window must be created, GalnoNor requests the detected profile.");
        Add(summary, "Browser privacy action does not rely on internal startup URL", !arguments.Any(arg => arg.Contains("settings/clearBrowserData", StringComparison.OrdinalIgnoreCase)), "GalnoNor opens a real browser window first instead of depending on Chromium startup navigation.");
        Add(summary, "Browser cleanup help preserves native target", chrome.PrivacySettingsTarget == "chrome://settings/clearBrowserData", "GalnoNor can copy the browser-native cleanup address without automating browser input.");
        // Running with no window open and some safe cache present: the state that should read as
        // background rather than open.
        var backgroundOnly = new BrowserProfilePrivacyItem { IsBrowserRunning = true, IsBrowserWindowOpen = false, SafeCacheBytes = 1024, SafeCacheFileCount = 1 };
        Add(summary, "Background browser process is not labeled open", backgroundOnly.StatusBadge == "BACKGROUND" && backgroundOnly.BrowserStateText.Contains("background", StringComparison.OrdinalIgnoreCase), "Background Chromium processes block cleanup without falsely claiming a visible browser window is open.");
        // Covers three states. Background-only must allow Force Close, while running with a window
        // and fully stopped must both refuse it.
        Add(summary, "Force Close is background-only", backgroundOnly.CanForceCloseBackgroundProcesses && !new BrowserProfilePrivacyItem { IsBrowserRunning = true, IsBrowserWindowOpen = true }.CanForceCloseBackgroundProcesses && !new BrowserProfilePrivacyItem { IsBrowserRunning = false, IsBrowserWindowOpen = false }.CanForceCloseBackgroundProcesses, "Force Close is enabled only for background-only browser state, never for an open window or a fully stopped browser.");

        return summary;
    }

    /// <summary>
    /// The detail string is stored as given whether or not the check passed, so it states the
    /// expectation, not the observed result.
    /// </summary>
    private static void Add(BrowserPrivacyRegressionSummary summary, string title, bool passed, string detail) => summary.Results.Add(new BrowserPrivacyRegressionItem { Title = title, Passed = passed, Detail = detail });
}
