/*
 * Finds per-profile browser cache files under the user's local application data and reports their
 * size. It deletes a chosen profile's recorded cache files on request, can terminate browser
 * processes that have no window, and can bring a browser window forward. ScanAsync runs ScanCore
 * on a worker thread, which walks CreateDefinitions, picks profile folders and records every
 * eligible cache file with its length and last-write time. CleanSafeCacheAsync takes such a
 * profile item, checks each recorded file again before deleting it, rescans to compare totals, and
 * stores the result through the history service. Process lookups by executable name feed both the
 * cleanup guard and ForceCloseBackgroundProcessesAsync.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Keeps no per-call state besides the history writer, so concurrent calls share only the static
/// folder and name lists.
/// </summary>
public sealed class BrowserPrivacyCleanupService
{
    /// <summary>
    /// Receives each cleanup result that gets past the early exits; refused calls and the
    /// nothing-to-clean case return before anything is written here.
    /// </summary>
    private readonly BrowserPrivacyHistoryService _history = new();
    /// <summary>
    /// Folder names joined to each profile path of the three Chromium-kind definitions in
    /// ScanProfile; only these subfolders are walked and sized.
    /// </summary>
    private static readonly string[] ChromiumSafeCacheFolders =
    [
        "Cache", "Code Cache", "GPUCache", "DawnCache", "GrShaderCache", "ShaderCache"
    ];

    /// <summary>
    /// The single cache folder name used by the MozillaFirefox definition.
    /// </summary>
    private static readonly string[] FirefoxSafeCacheFolders =
    [
        "cache2"
    ];

    /// <summary>
    /// IsSensitiveBrowserDataPath compares these case-insensitively against whole path segments, so
    /// a file is excluded when any folder or file name in its path equals one of them. For example,
    /// ...\Cache\Sessions\f_0001 is excluded, but ...\Cache\sessions2 is not.
    /// </summary>
    private static readonly string[] ProtectedBrowserDataFragments =
    [
        "cookies", "history", "login data", "logins.json", "key4.db", "web data",
        "bookmarks", "places.sqlite", "formhistory.sqlite", "sessions", "sessionstore",
        "extensions", "downloads"
    ];

    public async Task<BrowserPrivacyScanResult> ScanAsync(CancellationToken cancellationToken = default)
    {
        // Moves the whole blocking directory walk onto the thread pool; ScanCore also checks the
        // token inside its loops, so a scan that has already started can still be cancelled.
        return await Task.Run(() => ScanCore(cancellationToken), cancellationToken);
    }

    public async Task<BrowserCleanupResult> CleanSafeCacheAsync(
        BrowserProfilePrivacyItem profile,
        CancellationToken cancellationToken = default)
    {
        // Subscription state is initialized before the entitlement check, so HasFullAccess is read
        // only after InitializeAsync completes. Without full access the call returns a failed
        // result and touches no files.
        await SubscriptionService.Instance.InitializeAsync();
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.BrowserPrivacyCleanup))
        {
            return Failed(profile, "Safe browser-cache cleanup is included with GalnoNor Plus and Pro. Free can scan and review browser privacy evidence.");
        }

        // The entitlement check runs before this null check, which is why Failed accepts a null
        // profile and falls back to placeholder names.
        if (profile is null || string.IsNullOrWhiteSpace(profile.ProfilePath))
        {
            return Failed(profile, "GalnoNor did not receive a valid browser profile.");
        }

        // Any process with the browser's executable name blocks deletion, including windowless
        // ones. If the process list cannot be read, GetBrowserRuntimeState reports the browser as
        // running, which also blocks.
        if (GetBrowserRuntimeState(profile.BrowserKind).AnyProcessRunning)
        {
            return Failed(profile,
                $"Close {profile.BrowserName} before GalnoNor removes cache files. GalnoNor will not force-close your browser or risk active tabs.");
        }

        // The before totals come from the scan that produced this profile item, clamped at zero,
        // not from a fresh look at the disk.
        var result = new BrowserCleanupResult
        {
            BrowserName = profile.BrowserName,
            ProfileName = profile.ProfileName,
            BeforeBytes = Math.Max(0, profile.SafeCacheBytes),
            BeforeFiles = Math.Max(0, profile.SafeCacheFileCount)
        };

        // An empty selection is reported as a verified success, and it returns before the history
        // write.
        if (!profile.HasSafeCache || profile.EligibleFiles.Count == 0)
        {
            result.Success = true;
            result.Verified = true;
            result.Summary = "No approved browser-cache files required cleanup.";
            return result;
        }

        // Roots are normalized the same way as file paths so that IsPathWithinRoot compares like
        // with like. Roots that fail normalization are dropped, and if all of them fail, every
        // file ends up counted as skipped.
        var allowedRoots = profile.CacheRoots
            .Select(item => NormalizePath(item.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var evidence in profile.EligibleFiles)
        {
            // Cancellation throws out of the loop. Files deleted so far stay deleted, and no
            // history entry is written.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each recorded path is checked again because the item comes from the caller. It
                // must normalize, contain no protected segment, and lie strictly under one of the
                // profile's recorded cache roots.
                string filePath = NormalizePath(evidence.FullPath);
                if (string.IsNullOrWhiteSpace(filePath) ||
                    IsSensitiveBrowserDataPath(filePath) ||
                    !allowedRoots.Any(root => IsPathWithinRoot(filePath, root)))
                {
                    result.FilesSkipped++;
                    continue;
                }

                var info = new FileInfo(filePath);
                // A file that has disappeared since the scan is neither deleted nor counted as
                // skipped.
                if (!info.Exists)
                {
                    continue;
                }

                // Reparse points and links are intentionally skipped rather than
                // followed or deleted. This stops cache cleanup from escaping its
                // discovered root through a junction or symbolic link.
                var hasReparsePointAttribute = (info.Attributes & FileAttributes.ReparsePoint) != 0;
                if (hasReparsePointAttribute)
                {
                    result.FilesSkipped++;
                    continue;
                }

                // Length and UTC last-write time must both match the scan record. A cache file
                // that was rewritten after scanning is left alone and counted as skipped.
                if (info.Length != evidence.Length ||
                    info.LastWriteTimeUtc != evidence.LastWriteTimeUtc)
                {
                    result.FilesSkipped++;
                    continue;
                }

                // The length is read before Delete so the reclaimed total reflects the size of the
                // file that was actually removed.
                var fileBytes = Math.Max(0, info.Length);
                info.Delete();
                result.FilesDeleted++;
                result.ReclaimedBytes += fileBytes;
            }
            catch
            {
                // An access, lock or delete failure on one file is counted as skipped, and the
                // loop moves on to the next file.
                result.FilesSkipped++;
            }
        }

        // Verification rescans every browser and matches the profile by Id, which BuildProfileId
        // derives from kind and normalized lower-cased path. If the profile folder is gone, the
        // after totals fall to zero.
        var finalScan = await ScanAsync(cancellationToken);
        var refreshed = finalScan.Profiles.FirstOrDefault(item =>
            string.Equals(item.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
        result.AfterBytes = refreshed?.SafeCacheBytes ?? 0;
        result.AfterFiles = refreshed?.SafeCacheFileCount ?? 0;
        // Success needs at least one deletion; Verified also needs both totals to drop. Example:
        // 120 files before, 3 deleted, and the browser wrote 5 new files meanwhile. AfterFiles is
        // then 122, which is not below 120, so the result is a success whose summary asks for
        // review.
        result.Success = result.FilesDeleted > 0;
        result.Verified = result.FilesDeleted > 0 &&
                          result.AfterBytes < result.BeforeBytes &&
                          result.AfterFiles < result.BeforeFiles;
        result.Summary = result.Verified
            ? $"Removed {result.FilesDeleted:N0} approved cache file(s); {result.FilesSkipped:N0} changed, locked, or safety-filtered file(s) were skipped."
            : result.Success
                ? $"Removed {result.FilesDeleted:N0} approved cache file(s), but post-cleanup verification needs review."
                : "No approved cache files were removed. Files may have changed, be locked, or have failed a safety check.";

        // History is written with CancellationToken.None so a finished cleanup is recorded even if
        // the caller's token is cancelled at this point.
        await _history.AddAsync(result, CancellationToken.None);

        return result;
    }

    /// <summary>
    /// Terminates a browser only while no process of its executable name owns a main window. That
    /// condition is checked three times: from the runtime state, per process just before any kill,
    /// and once more after a short wait.
    /// </summary>
    public async Task<BrowserForceCloseResult> ForceCloseBackgroundProcessesAsync(
        BrowserProfilePrivacyItem profile,
        CancellationToken cancellationToken = default)
    {
        var result = new BrowserForceCloseResult();
        if (profile is null)
        {
            result.Summary = "GalnoNor did not receive a valid browser profile.";
            return result;
        }

        var processName = GetBrowserProcessName(profile.BrowserKind);
        if (string.IsNullOrWhiteSpace(processName))
        {
            result.Summary = "GalnoNor could not identify this browser process.";
            return result;
        }

        // A visible window ends the call without killing anything; that window has to be closed
        // through the browser itself.
        var before = GetBrowserRuntimeState(profile.BrowserKind);
        if (before.VisibleWindowOpen)
        {
            result.Summary = $"{profile.BrowserName} has a visible window open. Close it normally first; GalnoNor only force-closes background-only browser processes.";
            return result;
        }

        // When nothing is running, the call reports success with zero targeted processes.
        if (!before.AnyProcessRunning)
        {
            result.Success = true;
            result.Summary = $"{profile.BrowserName} is already fully closed.";
            return result;
        }

        Process[] processes;
        try
        {
            // The process list is fetched again rather than reused, because GetBrowserRuntimeState
            // disposes its own Process objects before returning.
            processes = Process.GetProcessesByName(processName);
        }
        catch (Exception ex)
        {
            result.Summary = $"GalnoNor could not enumerate {profile.BrowserName} background processes: {ex.Message}";
            return result;
        }

        // This counts every enumerated process, including ones that exit before the kill loop
        // reaches them.
        result.ProcessesTargeted = processes.Length;
        try
        {
            // Re-check immediately before termination. A browser can open
            // between the initial state check and process enumeration.
            foreach (var process in processes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The check covers the whole array before any Kill call. One windowed or
                    // unreadable process stops the call with nothing terminated, rather than after
                    // some processes have already been killed.
                    if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                    {
                        result.Summary = $"{profile.BrowserName} opened a visible window before force close began. GalnoNor stopped without terminating browser processes.";
                        return result;
                    }
                }
                catch
                {
                    result.Summary = $"GalnoNor could not safely verify all {profile.BrowserName} processes were background-only. No processes were terminated.";
                    return result;
                }
            }

        // Killing with entireProcessTree also ends child processes. A process that exited after
        // the check is skipped and not counted as terminated.
        foreach (var process in processes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (process.HasExited)
                {
                    continue;
                }

                process.Kill(entireProcessTree: true);
                result.ProcessesTerminated++;
            }
            catch
            {
                // Kill failures, such as access denied or an exit race, are counted but do not
                // stop the remaining kills.
                result.ProcessesFailed++;
            }
        }
        }
        finally
        {
            // Every Process object is disposed here, including on the early returns above and on
            // cancellation inside the try.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        // The pause gives terminated processes time to leave the process list before the final
        // state is read. Cancellation here throws after the processes have already been killed.
        await Task.Delay(700, cancellationToken);
        var after = GetBrowserRuntimeState(profile.BrowserKind);
        result.BrowserStillRunning = after.AnyProcessRunning;
        // Success depends only on the final state, so a surviving or restarted process makes it
        // false even if every Kill call succeeded.
        result.Success = !after.AnyProcessRunning;
        result.Summary = result.Success
            ? $"Force closed {result.ProcessesTerminated:N0} {profile.BrowserName} background process(es). The browser is now fully closed."
            : after.VisibleWindowOpen
                ? $"{profile.BrowserName} opened a visible window during verification. GalnoNor will not continue force-closing while a browser window is open."
                : $"{profile.BrowserName} background processes are still running or restarted immediately. Startup Boost or background extensions may be enabled.";
        return result;
    }

    /// <summary>
    /// Returns true when a main window for the browser exists or appears within eight seconds,
    /// after restoring and focusing it. An existing window of any profile of that browser is reused
    /// instead of starting a new one.
    /// </summary>
    public async Task<bool> OpenBrowserWindowAsync(
        BrowserProfilePrivacyItem profile,
        CancellationToken cancellationToken = default)
    {
        if (profile is null ||
            string.IsNullOrWhiteSpace(profile.ExecutablePath) ||
            !File.Exists(profile.ExecutablePath))
        {
            return false;
        }

        try
        {
            var existingWindow = FindVisibleBrowserWindow(profile.BrowserKind);
            if (existingWindow == IntPtr.Zero)
            {
                // The launched process is not tracked. The wait polls by executable name, so a
                // window from any instance of that browser satisfies it.
                Process.Start(BuildBrowserWindowStartInfo(profile));
                existingWindow = await WaitForVisibleBrowserWindowAsync(
                    profile.BrowserKind,
                    TimeSpan.FromSeconds(8),
                    cancellationToken);
            }

            if (existingWindow == IntPtr.Zero)
            {
                return false;
            }

            // SwRestore un-minimizes the window before SetForegroundWindow is called. Both return
            // values are ignored, so true means a handle was found, not that focus actually moved.
            ShowWindowAsync(existingWindow, SwRestore);
            SetForegroundWindow(existingWindow);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and every other failure map to false, so no exception leaves this
            // method.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds start arguments that open a blank page in a new window for the scanned profile. Kinds
    /// not listed in the switch get the executable with no arguments.
    /// </summary>
    private static ProcessStartInfo BuildBrowserWindowStartInfo(BrowserProfilePrivacyItem profile)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = profile.ExecutablePath,
            UseShellExecute = false
        };

        switch (profile.BrowserKind)
        {
            case SupportedBrowserKind.MicrosoftEdge:
            case SupportedBrowserKind.GoogleChrome:
            case SupportedBrowserKind.Brave:
                startInfo.ArgumentList.Add("--new-window");
                // Chromium kinds select the profile by its folder name. For example, ...\User
                // Data\Profile 2\ gives --profile-directory=Profile 2, and ArgumentList passes the
                // value containing a space as one argument. Trailing separators are trimmed first
                // so that GetFileName does not return an empty string.
                var chromiumProfile = Path.GetFileName(profile.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(chromiumProfile))
                {
                    startInfo.ArgumentList.Add($"--profile-directory={chromiumProfile}");
                }

                startInfo.ArgumentList.Add("about:blank");
                break;

            case SupportedBrowserKind.MozillaFirefox:
                // Firefox takes the full profile path after -profile, and only if that folder
                // still exists; otherwise it starts without a profile argument.
                if (Directory.Exists(profile.ProfilePath))
                {
                    startInfo.ArgumentList.Add("-profile");
                    startInfo.ArgumentList.Add(profile.ProfilePath);
                }
                startInfo.ArgumentList.Add("about:blank");
                break;
        }

        return startInfo;
    }

    /// <summary>
    /// Polls every 200 ms until the deadline, so the eight-second timeout gives about forty checks.
    /// Cancellation throws instead of returning IntPtr.Zero, and the caller turns that into false.
    /// </summary>
    private static async Task<IntPtr> WaitForVisibleBrowserWindowAsync(
        SupportedBrowserKind browserKind,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var window = FindVisibleBrowserWindow(browserKind);
            if (window != IntPtr.Zero)
            {
                return window;
            }

            await Task.Delay(200, cancellationToken);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns the first main-window handle among processes with the browser's executable name,
    /// disposing each Process as the loop leaves it. IntPtr.Zero means no window was found or the
    /// kind is unknown.
    /// </summary>
    private static IntPtr FindVisibleBrowserWindow(SupportedBrowserKind browserKind)
    {
        var processName = GetBrowserProcessName(browserKind);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return IntPtr.Zero;
        }

        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }
            }
            catch
            {
                // Background browser processes can exit while GalnoNor scans
                // window ownership. Ignore stale handles and continue.
            }
            finally
            {
                process.Dispose();
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Names are given without the .exe extension, as Process.GetProcessesByName expects. An
    /// unrecognized kind maps to an empty string, which every caller checks before enumerating.
    /// </summary>
    private static string GetBrowserProcessName(SupportedBrowserKind browserKind)
    {
        return browserKind switch
        {
            SupportedBrowserKind.MicrosoftEdge => "msedge",
            SupportedBrowserKind.GoogleChrome => "chrome",
            SupportedBrowserKind.Brave => "brave",
            SupportedBrowserKind.MozillaFirefox => "firefox",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Browsers whose data root is missing are skipped entirely. Runtime state and executable path
    /// are looked up once per browser and copied onto every profile of that browser.
    /// </summary>
    private static BrowserPrivacyScanResult ScanCore(CancellationToken cancellationToken)
    {
        var profiles = new List<BrowserProfilePrivacyItem>();
        foreach (var browser in CreateDefinitions())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(browser.UserDataRoot))
            {
                continue;
            }

            var runtimeState = GetBrowserRuntimeState(browser.Kind);
            var running = runtimeState.AnyProcessRunning;
            var windowOpen = runtimeState.VisibleWindowOpen;
            var executable = FindBrowserExecutable(browser);
            foreach (var profilePath in EnumerateProfilePaths(browser))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var profile = ScanProfile(browser, profilePath, executable, running, windowOpen, cancellationToken);
                profiles.Add(profile);
            }
        }

        // Orders profiles case-insensitively by browser display name and then by profile name.
        profiles = profiles
            .OrderBy(item => item.BrowserName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new BrowserPrivacyScanResult
        {
            CapturedAt = DateTimeOffset.Now,
            Profiles = profiles,
            TotalSafeCacheBytes = profiles.Sum(item => item.SafeCacheBytes),
            TotalSafeCacheFiles = profiles.Sum(item => item.SafeCacheFileCount)
        };
    }

    /// <summary>
    /// Sizes each configured cache folder under one profile. File records go into one list shared
    /// across roots, so EligibleFiles holds files from all of the profile's cache folders.
    /// </summary>
    private static BrowserProfilePrivacyItem ScanProfile(
        BrowserDefinition browser,
        string profilePath,
        string executable,
        bool running,
        bool windowOpen,
        CancellationToken cancellationToken)
    {
        var profileName = Path.GetFileName(profilePath);
        var roots = new List<BrowserCacheRootEvidence>();
        var files = new List<BrowserCacheFileRecord>();
        foreach (var cacheFolder in browser.SafeCacheFolders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var root = Path.Combine(profilePath, cacheFolder);
            if (!Directory.Exists(root))
            {
                continue;
            }

            var evidence = ScanCacheRoot(root, files, cancellationToken);
            // Roots with no recorded files are dropped, so CacheRoots lists only folders that held
            // eligible files; cleanup later accepts files only under these roots.
            if (evidence.FileCount > 0)
            {
                roots.Add(evidence);
            }
        }

        var safeBytes = roots.Sum(item => item.Bytes);
        var safeFiles = roots.Sum(item => item.FileCount);
        // IsSelected starts true only when there is cache to remove and no process of the browser
        // was running at scan time.
        return new BrowserProfilePrivacyItem
        {
            Id = BuildProfileId(browser.Kind, profilePath),
            BrowserKind = browser.Kind,
            BrowserName = browser.DisplayName,
            ProfileName = FriendlyProfileName(browser.Kind, profileName),
            ProfilePath = profilePath,
            ExecutablePath = executable,
            PrivacySettingsTarget = browser.PrivacySettingsTarget,
            IsBrowserRunning = running,
            IsBrowserWindowOpen = windowOpen,
            SafeCacheBytes = safeBytes,
            SafeCacheFileCount = safeFiles,
            IsSelected = safeBytes > 0 && safeFiles > 0 && !running,
            CacheRoots = roots,
            EligibleFiles = files
        };
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion. Bytes and count
    /// cover only the files added to the list, leaving out reparse points and paths with protected
    /// names.
    /// </summary>
    private static BrowserCacheRootEvidence ScanCacheRoot(
        string root,
        List<BrowserCacheFileRecord> files,
        CancellationToken cancellationToken)
    {
        long bytes = 0;
        int count = 0;
        var directories = new Stack<string>();
        directories.Push(root);

        while (directories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = directories.Pop();
            try
            {
                var directory = new DirectoryInfo(current);
                // The popped folder itself is refused when it is a reparse point, so a cache root
                // that is itself a link contributes nothing.
                if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                foreach (var subdirectory in directory.EnumerateDirectories())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Do not enumerate through reparse points. A cache path
                        // can otherwise appear safe while redirecting the scan.
                        var isReparsePoint = (subdirectory.Attributes & FileAttributes.ReparsePoint) != 0;
                        if (!isReparsePoint)
                        {
                            directories.Push(subdirectory.FullName);
                        }
                    }
                    catch
                    {
                        // Disposable browser cache contents can disappear while an
                        // earlier scan is still walking their parent directory.
                        // A vanished subdirectory is a harmless scan race, not a
                        // serious cleanup failure, so skip it silently and keep
                        // sizing the remaining approved cache folders.
                    }
                }

                foreach (var file in directory.EnumerateFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var isReparsePoint = (file.Attributes & FileAttributes.ReparsePoint) != 0;
                        var isSensitiveData = IsSensitiveBrowserDataPath(file.FullName);
                        if (isReparsePoint || isSensitiveData)
                        {
                            continue;
                        }

                        // The length is clamped at zero, and the same value goes into the record
                        // that CleanSafeCacheAsync later compares with the file's current length.
                        var length = Math.Max(0, file.Length);
                        bytes += length;
                        count++;
                        files.Add(new BrowserCacheFileRecord
                        {
                            FullPath = file.FullName,
                            Length = length,
                            LastWriteTimeUtc = file.LastWriteTimeUtc
                        });
                    }
                    catch
                    {
                        // Files can vanish while an earlier scan is still walking
                        // their parent cache folder. Unreadable files are skipped.
                    }
                }
            }
            catch
            {
                // Missing cache folders are common and not an error.
            }
        }

        return new BrowserCacheRootEvidence { Path = root, Bytes = bytes, FileCount = count };
    }

    /// <summary>
    /// Profiles are the immediate subfolders of the user-data root. For MozillaFirefox every
    /// subfolder counts; the other kinds keep only Default, Guest Profile and names starting with
    /// "Profile ", such as "Profile 3".
    /// </summary>
    private static IEnumerable<string> EnumerateProfilePaths(BrowserDefinition browser)
    {
        IEnumerable<string> directories;
        try
        {
            directories = Directory.EnumerateDirectories(browser.UserDataRoot);
        }
        catch
        {
            return [];
        }

        if (browser.Kind == SupportedBrowserKind.MozillaFirefox)
        {
            return directories.ToList();
        }

        return directories.Where(path =>
        {
            var name = Path.GetFileName(path);
            return string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Guest Profile", StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    private static string FriendlyProfileName(SupportedBrowserKind browser, string rawName)
    {
        if (browser == SupportedBrowserKind.MozillaFirefox)
        {
            // Firefox profile folders commonly use random.profilename. Strip the
            // random prefix for display while keeping the real folder for actions.
            var dot = rawName.IndexOf('.');
            // A trailing dot leaves the name unchanged: "abc123.default-release" becomes
            // "default-release", but "abc." stays "abc.".
            if (dot >= 0 && dot < rawName.Length - 1)
            {
                return rawName[(dot + 1)..];
            }
        }

        return rawName;
    }

    /// <summary>
    /// Returns the first candidate that exists, in list order, or an empty string when none is
    /// found.
    /// </summary>
    private static string FindBrowserExecutable(BrowserDefinition browser)
    {
        foreach (var candidate in browser.ExecutableCandidates)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Permission-denied paths simply remain unknown.
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reports whether any process with the browser's executable name exists and whether any of
    /// them has a main window. The Process objects are disposed before returning, so callers that
    /// need them must enumerate again.
    /// </summary>
    private static BrowserRuntimeState GetBrowserRuntimeState(SupportedBrowserKind browser)
    {
        var processName = GetBrowserProcessName(browser);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return new BrowserRuntimeState();
        }

        try
        {
            var processes = Process.GetProcessesByName(processName);
            var hasVisibleWindow = false;
            foreach (var process in processes)
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        hasVisibleWindow = true;
                    }
                }
                catch
                {
                    // Ignore exited or inaccessible background processes.
                }
                finally
                {
                    process.Dispose();
                }
            }

            return new BrowserRuntimeState
            {
                AnyProcessRunning = processes.Length > 0,
                VisibleWindowOpen = hasVisibleWindow
            };
        }
        catch
        {
            // If enumeration fails, the browser is reported as running. CleanSafeCacheAsync then
            // refuses, and ScanProfile leaves the profile unselected.
            return new BrowserRuntimeState { AnyProcessRunning = true };
        }
    }

    private sealed class BrowserRuntimeState
    {
        public bool AnyProcessRunning { get; init; }
        public bool VisibleWindowOpen { get; init; }
    }

    /// <summary>
    /// Describes one supported browser: where its profiles live, which cache folder names to size,
    /// and where its executable may be installed.
    /// </summary>
    private sealed class BrowserDefinition
    {
        public SupportedBrowserKind Kind { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string UserDataRoot { get; init; } = string.Empty;
        public IReadOnlyList<string> SafeCacheFolders { get; init; } = [];
        public string PrivacySettingsTarget { get; init; } = string.Empty;
        public List<string> ExecutableCandidates { get; } = [];
    }

    private static List<BrowserDefinition> CreateDefinitions()
    {
        // Definitions are rebuilt on every call, so the folder lookups reflect the environment of
        // the current user at that moment.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        return
        [
            new BrowserDefinition
            {
                Kind = SupportedBrowserKind.MicrosoftEdge,
                DisplayName = "Microsoft Edge",
                UserDataRoot = Path.Combine(local, @"Microsoft\Edge\User Data"),
                SafeCacheFolders = ChromiumSafeCacheFolders,
                PrivacySettingsTarget = "edge://settings/clearBrowserData",
                ExecutableCandidates =
                {
                    Path.Combine(programFilesX86, @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(programFiles, @"Microsoft\Edge\Application\msedge.exe")
                }
            },
            new BrowserDefinition
            {
                Kind = SupportedBrowserKind.GoogleChrome,
                DisplayName = "Google Chrome",
                UserDataRoot = Path.Combine(local, @"Google\Chrome\User Data"),
                SafeCacheFolders = ChromiumSafeCacheFolders,
                PrivacySettingsTarget = "chrome://settings/clearBrowserData",
                ExecutableCandidates =
                {
                    Path.Combine(programFiles, @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(programFilesX86, @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
                }
            },
            new BrowserDefinition
            {
                Kind = SupportedBrowserKind.Brave,
                DisplayName = "Brave",
                UserDataRoot = Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"),
                SafeCacheFolders = ChromiumSafeCacheFolders,
                PrivacySettingsTarget = "brave://settings/clearBrowserData",
                ExecutableCandidates =
                {
                    Path.Combine(programFiles, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                    Path.Combine(programFilesX86, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                    Path.Combine(local, @"BraveSoftware\Brave-Browser\Application\brave.exe")
                }
            },
            new BrowserDefinition
            {
                Kind = SupportedBrowserKind.MozillaFirefox,
                DisplayName = "Mozilla Firefox",
                UserDataRoot = Path.Combine(local, @"Mozilla\Firefox\Profiles"),
                SafeCacheFolders = FirefoxSafeCacheFolders,
                PrivacySettingsTarget = "about:preferences#privacy",
                ExecutableCandidates =
                {
                    Path.Combine(programFiles, @"Mozilla Firefox\firefox.exe"),
                    Path.Combine(programFilesX86, @"Mozilla Firefox\firefox.exe")
                }
            }
        ];
    }

    /// <summary>
    /// The Id combines the enum name with the lower-cased full path, so two scans of the same
    /// folder yield the same Id regardless of path casing or a trailing separator.
    /// CleanSafeCacheAsync relies on this to find the profile in its rescan.
    /// </summary>
    private static string BuildProfileId(SupportedBrowserKind browser, string profilePath) =>
        $"{browser}:{NormalizePath(profilePath).ToLowerInvariant()}";

    /// <summary>
    /// Resolves to an absolute path without trailing separators, or to an empty string when
    /// GetFullPath throws; callers treat empty as invalid.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Splits on both separator kinds and compares whole segments, not substrings. For example,
    /// "cookies" matches a folder named Cookies but not one named cookies-old.
    /// </summary>
    private static bool IsSensitiveBrowserDataPath(string path)
    {
        var segments = path
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            foreach (var protectedName in ProtectedBrowserDataFragments)
            {
                if (string.Equals(segment, protectedName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Appending a separator to the root blocks sibling-prefix matches. With root C:\A\Cache, the
    /// file C:\A\Cache2\f is rejected while C:\A\Cache\f passes, and the root path itself is
    /// rejected as well.
    /// </summary>
    private static bool IsPathWithinRoot(string filePath, string rootPath)
    {
        var normalizedFile = NormalizePath(filePath);
        var normalizedRoot = NormalizePath(rootPath);
        if (string.IsNullOrWhiteSpace(normalizedFile) || string.IsNullOrWhiteSpace(normalizedRoot))
        {
            return false;
        }

        var rootWithSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        return normalizedFile.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failure results copy the profile's scanned totals into both the before and after fields, so
    /// a refused cleanup shows no change. A null profile yields placeholder names and zero totals.
    /// </summary>
    private static BrowserCleanupResult Failed(BrowserProfilePrivacyItem? profile, string message) => new()
    {
        BrowserName = profile?.BrowserName ?? "Browser",
        ProfileName = profile?.ProfileName ?? "Profile",
        BeforeBytes = profile?.SafeCacheBytes ?? 0,
        AfterBytes = profile?.SafeCacheBytes ?? 0,
        BeforeFiles = profile?.SafeCacheFileCount ?? 0,
        AfterFiles = profile?.SafeCacheFileCount ?? 0,
        Success = false,
        Verified = false,
        Summary = message
    };

    /// <summary>
    /// Native calls that OpenBrowserWindowAsync uses to show and focus a window handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr windowHandle, int command);

    /// <summary>
    /// Show command passed to ShowWindowAsync to restore a minimized or maximized window to its
    /// normal state.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// These internal wrappers give code in the same assembly access to the argument builder,
    /// definition count, name lists and both path checks without making the helpers public.
    /// </summary>
    internal static IReadOnlyList<string> BuildBrowserWindowArgumentsForRegression(BrowserProfilePrivacyItem profile) =>
        BuildBrowserWindowStartInfo(profile).ArgumentList.ToList();
    internal static int SupportedBrowserCountForRegression => CreateDefinitions().Count;
    internal static IReadOnlyList<string> SafeCacheNamesForRegression =>
        ChromiumSafeCacheFolders.Concat(FirefoxSafeCacheFolders).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    internal static IReadOnlyList<string> ProtectedDataNamesForRegression =>
        ProtectedBrowserDataFragments.ToList();
    internal static bool IsPathWithinRootForRegression(string filePath, string rootPath) =>
        IsPathWithinRoot(filePath, rootPath);
    internal static bool IsSensitivePathForRegression(string path) =>
        IsSensitiveBrowserDataPath(path);
}
