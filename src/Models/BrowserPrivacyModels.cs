namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One approved cache file seen by the scan. Cleanup deletes it only if length and write time still
/// match.
/// </summary>
public sealed class BrowserCacheFileRecord
{
    public string FullPath { get; set; } = string.Empty;

    public long Length { get; set; }

    public DateTime LastWriteTimeUtc { get; set; }
}

/// <summary>
/// An approved cache folder that held files at scan time; only these roots authorize deletes.
/// </summary>
public sealed class BrowserCacheRootEvidence
{
    public string Path { get; set; } = string.Empty;

    public long Bytes { get; set; }

    public int FileCount { get; set; }
}

public sealed class BrowserProfilePrivacyItem
{
    public string Id { get; set; } = string.Empty;

    public SupportedBrowserKind BrowserKind { get; set; }

    public string BrowserName { get; set; } = string.Empty;

    public string ProfileName { get; set; } = string.Empty;

    public string ProfilePath { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    /// <summary>
    /// Browser-native cleanup address (e.g. chrome://settings/clearBrowserData) that the page copies.
    /// </summary>
    public string PrivacySettingsTarget { get; set; } = string.Empty;

    /// <summary>
    /// True when any process of this browser runs, including background-only ones.
    /// </summary>
    public bool IsBrowserRunning { get; set; }

    public bool IsBrowserWindowOpen { get; set; }

    public long SafeCacheBytes { get; set; }

    public int SafeCacheFileCount { get; set; }

    /// <summary>
    /// Two-way bound to the row checkbox.
    /// </summary>
    public bool IsSelected { get; set; }

    public List<BrowserCacheRootEvidence> CacheRoots { get; set; } = new();

    public List<BrowserCacheFileRecord> EligibleFiles { get; set; } = new();

    /// <summary>
    /// "Ready" for cleanup: approved cache exists and no process of the browser is running, since
    /// cleanup is refused while the browser runs.
    /// </summary>
    public bool HasSafeCache => SafeCacheBytes > 0 && SafeCacheFileCount > 0 && !IsBrowserRunning;

    /// <summary>
    /// Only the background-only state (running, no visible window) can be force-closed.
    /// </summary>
    public bool CanForceCloseBackgroundProcesses => IsBrowserRunning && !IsBrowserWindowOpen;

    public string StatusBadge => IsBrowserWindowOpen
        ? "OPEN"
        : IsBrowserRunning
            ? "BACKGROUND"
            : HasSafeCache
                ? "READY"
                : "CLEAN";

    public string BrowserStateText => IsBrowserWindowOpen
        ? "Browser window is open • close it before cleanup"
        : IsBrowserRunning
            ? "Running in the background with no visible window • cleanup is blocked until it fully closes"
            : "Browser is closed";

    public string SafeCacheText =>
        $"{BrowserPrivacyScanResult.FormatBytes(SafeCacheBytes)} approved cache in {SafeCacheFileCount:N0} file{(SafeCacheFileCount == 1 ? string.Empty : "s")}";

    public string CacheRootSummary => CacheRoots.Count == 0
        ? "No approved cache folders currently hold files."
        : "Approved cache folders: " + string.Join(" • ", CacheRoots.Select(root =>
            $"{System.IO.Path.GetFileName(root.Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))} ({BrowserPrivacyScanResult.FormatBytes(root.Bytes)})"));

    public string PrivacyProtectionText =>
        "Protected and never removed: cookies, history, saved logins, autofill, bookmarks, downloads, extensions, and session data.";

    public string ExecutableDisplay => string.IsNullOrWhiteSpace(ExecutablePath)
        ? "Browser executable not found"
        : "Executable: " + ExecutablePath;
}

public sealed class BrowserPrivacyScanResult
{
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;

    public List<BrowserProfilePrivacyItem> Profiles { get; set; } = new();

    public long TotalSafeCacheBytes { get; set; }

    public int TotalSafeCacheFiles { get; set; }

    /// <summary>
    /// Browsers with at least one detected profile.
    /// </summary>
    public int BrowserCount => Profiles.Select(item => item.BrowserKind).Distinct().Count();

    public int ReadyProfileCount => Profiles.Count(item => item.HasSafeCache);

    public string TotalSafeCacheText => FormatBytes(TotalSafeCacheBytes);

    public static string FormatBytes(long bytes) => StorageFormatting.FormatBytes(bytes);
}

/// <summary>
/// Outcome of a safe-cache cleanup for one profile; also the record stored in browser-privacy-history.json.
/// </summary>
public sealed class BrowserCleanupResult
{
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    public string BrowserName { get; set; } = string.Empty;

    public string ProfileName { get; set; } = string.Empty;

    public long BeforeBytes { get; set; }

    public long AfterBytes { get; set; }

    public int BeforeFiles { get; set; }

    public int AfterFiles { get; set; }

    public int FilesDeleted { get; set; }

    public int FilesSkipped { get; set; }

    public long ReclaimedBytes { get; set; }

    public bool Success { get; set; }

    public bool Verified { get; set; }

    public string Summary { get; set; } = string.Empty;
}

public sealed class BrowserForceCloseResult
{
    public bool Success { get; set; }

    public bool BrowserStillRunning { get; set; }

    public int ProcessesTargeted { get; set; }

    public int ProcessesTerminated { get; set; }

    public int ProcessesFailed { get; set; }

    public string Summary { get; set; } = string.Empty;
}

public sealed class BrowserPrivacyRegressionItem
{
    public bool Passed { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class BrowserPrivacyRegressionSummary
{
    public List<BrowserPrivacyRegressionItem> Results { get; set; } = new();

    public int PassedCount => Results.Count(item => item.Passed);

    public int TotalCount => Results.Count;

    /// <summary>
    /// An empty run never counts as passed.
    /// </summary>
    public bool AllPassed => TotalCount > 0 && PassedCount == TotalCount;
}
