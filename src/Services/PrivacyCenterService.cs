/*
 * Reads per-user Windows privacy settings from the registry and turns them into findings. It can
 * write two of those settings, clear recent-activity files and Explorer history values, and manage
 * the app's own local state files (inventory, zip export, history deletion, log deletion).
 * AssessAsync builds the findings through AssessCore. ApplyFindingAsync dispatches a chosen
 * finding by its Id, and each result from it or from ClearActivityTracesAsync passes through
 * RecordAsync into the shared _history service. The local-data methods all resolve their folders
 * through StateDirectories, so they act on the same set of roots.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using GalnoNor.Optimizer.Models;
using Windows.System;

namespace GalnoNor.Optimizer.Services
{
    /// <summary>
    /// Holds no mutable state besides _history; every other member is static and reads the registry
    /// or file system fresh on each call, so results reflect the machine at call time.
    /// </summary>
    public sealed class PrivacyCenterService
    {
        /// <summary>
        /// Registry paths here are relative and are opened under Registry.CurrentUser, so reads and
        /// writes affect only the signed-in Windows user.
        /// </summary>
        private const string AdvertisingInfoPath = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        private const string WindowsPrivacyPath = @"Software\Microsoft\Windows\CurrentVersion\Privacy";
        /// <summary>
        /// Each sensitive capability (location, webcam, microphone) is a subkey of this path, and
        /// its per-app permission records are child keys below that.
        /// </summary>
        private const string ConsentStorePath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
        /// <summary>
        /// Per-instance history sink; every action result that passes through RecordAsync is
        /// appended here before being returned to the caller.
        /// </summary>
        private readonly PrivacyCenterHistoryService _history = new();

        /// <summary>
        /// Allowlist for ClearLocalHistoryAsync: only files with exactly these names, sitting
        /// directly in a state directory root, are deleted; anything else in those folders
        /// survives.
        /// </summary>
        private static readonly string[] HistoryFileNames =
        [
            "automatic-maintenance-history.json",
            "automation-rule-history.json",
            "background-app-history.json",
            "browser-privacy-history.json",
            "cleanup-history.json",
            "driver-recommendation-history.json",
            "file-finder-history.json",
            "guided-fix-history.json",
            "installed-app-history.json",
            "network-repair-history.json",
            "performance-baseline-history.json",
            "performance-history.json",
            "performance-incidents.json",
            "privacy-center-history.json",
            "repair-history.json",
            "scheduled-alert-history.json",
            "scheduled-scan-history.json",
            "smart-scan-history.json",
            "software-update-history.json",
            "startup-history.json",
            "startup-impact-history.json",
            "startup-login-history.json",
            "storage-analysis-history.json",
            "system-health-history.json",
            "verified-optimization-history.json"
        ];

        /// <summary>
        /// The token goes to Task.Run, which skips starting the work if it is already cancelled,
        /// and to AssessCore, which checks it between permission and trace scans.
        /// </summary>
        public async Task<PrivacyAssessmentResult> AssessAsync(CancellationToken cancellationToken = default)
            => await Task.Run(() => AssessCore(cancellationToken), cancellationToken);

        public async Task<PrivacyActionResult> ApplyFindingAsync(PrivacyFinding finding, CancellationToken cancellationToken = default)
        {
            // A null finding or blank Id does not throw; it produces a failed, unverified result
            // that is still written to history.
            if (finding is null || string.IsNullOrWhiteSpace(finding.Id))
            {
                return await RecordAsync(new PrivacyActionResult
                {
                    Area = "Privacy Center",
                    Action = "Apply privacy recommendation",
                    BeforeState = "Unknown",
                    AfterState = "Unknown",
                    ActionCompleted = false,
                    Verified = false,
                    VerificationOutcome = "Could not verify",
                    Summary = "No valid privacy recommendation was supplied."
                }, cancellationToken);
            }

            // Only these two Ids change the registry, both by writing DWORD 0. Every other Id,
            // including the permission, diagnostic-data and activity-trace findings, falls to the
            // default arm. That arm reports AfterState equal to CurrentState and ActionCompleted
            // false; activity traces are cleared through ClearActivityTracesAsync instead.
            var result = finding.Id switch
            {
                "windows-advertising-id" => ApplyDwordRecommendation(
                    finding,
                    Registry.CurrentUser,
                    AdvertisingInfoPath,
                    "Enabled",
                    0),
                "windows-tailored-experiences" => ApplyDwordRecommendation(
                    finding,
                    Registry.CurrentUser,
                    WindowsPrivacyPath,
                    "TailoredExperiencesWithDiagnosticDataEnabled",
                    0),
                _ => new PrivacyActionResult
                {
                    FindingId = finding.Id,
                    Area = finding.CategoryText,
                    Action = finding.RecommendedAction,
                    BeforeState = finding.CurrentState,
                    AfterState = finding.CurrentState,
                    ActionCompleted = false,
                    Verified = false,
                    VerificationOutcome = "Could not verify",
                    RiskText = finding.RiskText,
                    Summary = "This recommendation is review-only. GalnoNor did not change the setting."
                }
            };

            // Review-only outcomes are recorded too, so history shows every attempt and not just
            // registry writes.
            return await RecordAsync(result, cancellationToken);
        }

        /// <summary>
        /// The scanning, deleting and rescanning all run synchronously on the caller's thread; only
        /// the final history write is awaited.
        /// </summary>
        public async Task<PrivacyActionResult> ClearActivityTracesAsync(CancellationToken cancellationToken = default)
        {
            // The before snapshot must be taken ahead of any deletion so the later comparison
            // measures what this call removed.
            var before = ScanActivityTraces(cancellationToken);
            var registryBefore = ScanRegistryActivityTraceValues();
            var removedFiles = 0;
            var filesFailed = 0;

            // Enumeration is top-level only, so Recent and its two subfolders are visited as
            // separate entries from ActivityTraceDirectories; each file is deleted at most once.
            foreach (var directory in ActivityTraceDirectories())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (var file in SafeEnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A locked or protected file is counted in filesFailed and the loop moves on,
                    // so one failure does not stop the rest of the cleanup.
                    try
                    {
                        File.Delete(file);
                        removedFiles++;
                    }
                    catch
                    {
                        filesFailed++;
                    }
                }
            }

            // Registry values are cleared after the files; a failure on either side does not
            // prevent the other from running.
            var removedRegistryValues = ClearRegistryActivityTraceValues();

            var after = ScanActivityTraces(cancellationToken);
            var registryAfter = ScanRegistryActivityTraceValues();

            // Files and registry values are added into one record count; only the files contribute
            // to the byte totals shown below.
            var beforeCount = before.Count + registryBefore;
            var afterCount = after.Count + registryAfter;
            // Example: 12 files + 3 values before and 2 files after gives improved true but
            // afterCount not 0, so "Improved". With 0 before, completed and improved are both true
            // and afterCount is 0, so "Fixed". If items were removed but the count did not drop,
            // the result is "No measurable change".
            var completed = removedFiles > 0 || removedRegistryValues > 0 || beforeCount == 0;
            var improved = afterCount < beforeCount || beforeCount == 0;
            var outcome = improved && afterCount == 0 ? "Fixed"
                : improved ? "Improved"
                : completed ? "No measurable change"
                : "Could not verify";

            var result = new PrivacyActionResult
            {
                FindingId = "windows-activity-traces",
                Area = "Activity Traces",
                Action = "Clear recent Windows activity traces",
                BeforeState = $"{beforeCount:N0} trace record(s), {BrowserPrivacyScanResult.FormatBytes(before.Bytes)} file data",
                AfterState = $"{afterCount:N0} trace record(s), {BrowserPrivacyScanResult.FormatBytes(after.Bytes)} file data",
                ActionCompleted = completed,
                Verified = improved,
                VerificationOutcome = outcome,
                RiskText = "Moderate risk",
                Summary = $"Deleted {removedFiles:N0} recent-item/jump-list trace file(s) and {removedRegistryValues:N0} Run/Explorer history value(s); {filesFailed:N0} file(s) could not be removed. " +
                          "GalnoNor did not remove documents or personal files."
            };

            return await RecordAsync(result, cancellationToken);
        }

        /// <summary>
        /// Returns false for a blank string, for text that is not a valid absolute URI (the Uri
        /// constructor throws inside the try) or for any launch exception; otherwise returns what
        /// the launcher reports.
        /// </summary>
        public async Task<bool> OpenSettingsAsync(string settingsUri)
        {
            if (string.IsNullOrWhiteSpace(settingsUri))
            {
                return false;
            }

            try
            {
                return await Launcher.LaunchUriAsync(new Uri(settingsUri));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports on every existing state root, deduplicated case-insensitively, with files
        /// gathered recursively and deduplicated by path. .txt files count as logs alongside .log,
        /// and unreadable file sizes contribute 0 to LocalDataBytes.
        /// </summary>
        public PrivacyDataInventory GetGalnoNorDataInventory()
        {
            var roots = StateDirectories().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var files = roots.SelectMany(root => SafeEnumerateFiles(root, recursive: true))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new PrivacyDataInventory
            {
                StateDirectory = roots.Count == 0 ? GetStateDirectory() : string.Join(" | ", roots),
                LocalJsonFiles = files.Count(item => string.Equals(Path.GetExtension(item), ".json", StringComparison.OrdinalIgnoreCase)),
                LocalLogFiles = files.Count(item => string.Equals(Path.GetExtension(item), ".log", StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(Path.GetExtension(item), ".txt", StringComparison.OrdinalIgnoreCase)),
                LocalDataBytes = files.Sum(GetLengthSafe),
                AnalyticsEnabled = UserPreferenceService.Instance.AnalyticsEnabled,
                InstallTrackingSummary =
                    "Installation lifecycle reporting sends: a locally generated random installation UUID; app version; install/upgrade/reinstall/heartbeat event hint; release/debug environment; Windows version; OS and process architecture; package kind; package installed date when available; distribution channel; and the client first-seen timestamp. The payload does not include your name, email address, Windows username, computer name, serial number, hardware ID, account identifier, or an app-collected IP address. GalnoNor does not use a hardware-derived fingerprint for installation tracking."
            };
        }

        /// <summary>
        /// Creates the default state folder first so Explorer has a real folder to open. Only the
        /// default path is opened, not the diagnostic log service's directory, and true means only
        /// that the process start did not throw.
        /// </summary>
        public bool OpenLocalDataFolder()
        {
            var directory = GetStateDirectory();
            try
            {
                Directory.CreateDirectory(directory);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Packs every existing state root into a new zip under Documents and returns its full
        /// path. The name carries the local time to the second, and FileMode.CreateNew throws an
        /// IOException if that name already exists.
        /// </summary>
        public async Task<string> ExportLocalDataAsync(CancellationToken cancellationToken = default)
        {
            // Roots are resolved on the caller's thread before the background work starts, so
            // missing folders are simply left out of the archive.
            var roots = StateDirectories().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var exportDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalnoNor Reports", "Privacy Exports");
            Directory.CreateDirectory(exportDirectory);
            var destination = Path.Combine(exportDirectory, $"GalnoNor-Local-Data-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                // Each root gets its own numbered prefix so identically named files in different
                // roots do not collide. For example, root index 0 with file Logs\app.log becomes
                // the entry "state-1/Logs/app.log".
                for (var rootIndex = 0; rootIndex < roots.Count; rootIndex++)
                {
                    var root = roots[rootIndex];
                    var prefix = $"state-{rootIndex + 1}";
                    foreach (var file in SafeEnumerateFiles(root, recursive: true))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            var relativePath = Path.GetRelativePath(root, file);
                            // Zip entry names use forward slashes, so Windows separators from
                            // GetRelativePath are replaced.
                            var entryName = Path.Combine(prefix, relativePath).Replace('\\', '/');
                            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                            // Opening with ReadWrite and Delete sharing lets the copy read files
                            // that another part of the app still holds open for writing.
                            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            using var target = entry.Open();
                            source.CopyTo(target);
                        }
                        catch
                        {
                            // Skip a locked file instead of failing the entire local-data export.
                        }
                    }
                }
            }, cancellationToken);
            return destination;
        }

        /// <summary>
        /// Returns how many allowlisted files were actually deleted across all roots; names that do
        /// not exist are skipped without being counted.
        /// </summary>
        public async Task<int> ClearLocalHistoryAsync(CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                var deleted = 0;
                // Intentionally limit this action to GalnoNor's known history/activity stores.
                // Settings, logs, and export folders are left untouched.
                foreach (var root in StateDirectories())
                foreach (var fileName in HistoryFileNames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Path.Combine with a bare file name targets only the root itself; copies of
                    // these names in subfolders are never touched.
                    var target = Path.Combine(root, fileName);
                    try
                    {
                        if (File.Exists(target))
                        {
                            File.Delete(target);
                            deleted++;
                        }
                    }
                    catch
                    {
                        // Preserve the remainder of the selected local-data cleanup.
                    }
                }
                return deleted;
            }, cancellationToken);
        }

        /// <summary>
        /// Removes every file under the Logs subfolder of each state root, recursively, and returns
        /// the number deleted. The folders themselves are kept, and roots without a Logs folder are
        /// skipped.
        /// </summary>
        public async Task<int> DeleteDiagnosticLogsAsync(CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                var deleted = 0;
                foreach (var root in StateDirectories())
                {
                    var logsDirectory = Path.Combine(root, "Logs");
                    if (!Directory.Exists(logsDirectory))
                    {
                        continue;
                    }

                    foreach (var file in SafeEnumerateFiles(logsDirectory, recursive: true))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            File.Delete(file);
                            deleted++;
                        }
                        catch
                        {
                            // Continue deleting other diagnostic files if one is locked.
                        }
                    }
                }
                return deleted;
            }, cancellationToken);
        }

        /// <summary>
        /// Lists the same two Ids that the switch in ApplyFindingAsync writes to the registry. The
        /// two lists are separate literals, so changing one does not change the other.
        /// </summary>
        internal static IReadOnlyList<string> DirectlyManagedFindingIdsForRegression =>
            ["windows-advertising-id", "windows-tailored-experiences"];

        internal static IReadOnlyList<string> ReviewOnlySensitivePermissionIdsForRegression =>
            ["permission-location", "permission-camera", "permission-microphone"];

        /// <summary>
        /// Materialised so the property returns a stable list of the three trace directories rather
        /// than a lazy sequence.
        /// </summary>
        internal static IReadOnlyList<string> ActivityTraceDirectoriesForRegression =>
            ActivityTraceDirectories().ToList();

        internal static IReadOnlyList<string> LocalHistoryAllowlistForRegression => HistoryFileNames;

        /// <summary>
        /// Builds a throwaway instance, including its own history service, only to read the fixed
        /// disclosure text from the inventory.
        /// </summary>
        internal static string InstallTrackingDisclosureForRegression =>
            new PrivacyCenterService().GetGalnoNorDataInventory().InstallTrackingSummary;

        /// <summary>
        /// Adds findings in a fixed order: advertising ID, tailored experiences, diagnostic data,
        /// one per sensitive permission, then activity traces. Along the way it fills the result's
        /// permission and trace counters.
        /// </summary>
        private static PrivacyAssessmentResult AssessCore(CancellationToken cancellationToken)
        {
            var result = new PrivacyAssessmentResult();

            // A missing key or value falls back to 0, so an unset advertising ID reports as
            // Disabled. A stored 1 yields Attention priority and makes the finding directly
            // applicable and preselected.
            var advertisingEnabled = ReadDword(Registry.CurrentUser, AdvertisingInfoPath, "Enabled", 0);
            result.Findings.Add(new PrivacyFinding
            {
                Id = "windows-advertising-id",
                Category = PrivacyFindingCategory.WindowsPrivacy,
                Priority = advertisingEnabled == 0 ? PrivacyFindingPriority.Informational : PrivacyFindingPriority.Attention,
                Risk = PrivacyFindingRisk.Low,
                Title = "Windows advertising personalization",
                WhatHappened = advertisingEnabled == 0
                    ? "Windows advertising personalization is disabled for this user."
                    : "Windows advertising personalization is enabled for this user.",
                WhyItMatters = "The Windows advertising identifier can be used by supported apps to personalize advertising experiences.",
                Evidence = $"AdvertisingInfo\\Enabled = {advertisingEnabled}",
                AdvancedEvidence = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo\Enabled",
                RecommendedAction = advertisingEnabled == 0
                    ? "No change is recommended."
                    : "Disable advertising personalization for this Windows user.",
                ExpectedResult = "Windows should report advertising personalization as disabled after the setting is written and re-read.",
                CurrentState = advertisingEnabled == 0 ? "Disabled" : "Enabled",
                DesiredState = "Disabled",
                SettingsUri = "ms-settings:privacy-general",
                CanApplyDirectly = advertisingEnabled != 0,
                IsUserSelected = advertisingEnabled != 0,
                IsReversible = true
            });

            // Same pattern as the advertising check: an absent value is treated as 0 (disabled),
            // and only a non-zero value marks the finding as applicable.
            var tailoredEnabled = ReadDword(Registry.CurrentUser, WindowsPrivacyPath, "TailoredExperiencesWithDiagnosticDataEnabled", 0);
            result.Findings.Add(new PrivacyFinding
            {
                Id = "windows-tailored-experiences",
                Category = PrivacyFindingCategory.WindowsPrivacy,
                Priority = tailoredEnabled == 0 ? PrivacyFindingPriority.Informational : PrivacyFindingPriority.Attention,
                Risk = PrivacyFindingRisk.Low,
                Title = "Tailored experiences",
                WhatHappened = tailoredEnabled == 0
                    ? "Windows tailored experiences are disabled for this user."
                    : "Windows tailored experiences are enabled for this user.",
                WhyItMatters = "When enabled, Windows can use diagnostic information to provide personalized tips, recommendations, and related experiences.",
                Evidence = $"TailoredExperiencesWithDiagnosticDataEnabled = {tailoredEnabled}",
                AdvancedEvidence = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy\TailoredExperiencesWithDiagnosticDataEnabled",
                RecommendedAction = tailoredEnabled == 0
                    ? "No change is recommended."
                    : "Disable tailored experiences for this Windows user.",
                ExpectedResult = "Windows should report tailored experiences as disabled after the setting is written and re-read.",
                CurrentState = tailoredEnabled == 0 ? "Disabled" : "Enabled",
                DesiredState = "Disabled",
                SettingsUri = "ms-settings:privacy-feedback",
                CanApplyDirectly = tailoredEnabled != 0,
                IsUserSelected = tailoredEnabled != 0,
                IsReversible = true
            });

            result.Findings.Add(BuildDiagnosticDataFinding());

            // Counters accumulate across the three capabilities. For example, 3 allowed location
            // records and 1 allowed camera record give AppsWithAllowedSensitivePermissions = 4 and
            // PermissionCategoriesReviewed = 3.
            foreach (var (capability, label, uri) in SensitivePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (value, allowedSubKeys) = ReadCapabilityState(capability);
                result.PermissionCategoriesReviewed++;
                result.AppsWithAllowedSensitivePermissions += allowedSubKeys;
                result.Findings.Add(new PrivacyFinding
                {
                    Id = "permission-" + capability,
                    Category = PrivacyFindingCategory.AppPermissions,
                    Priority = allowedSubKeys > 0 ? PrivacyFindingPriority.Recommended : PrivacyFindingPriority.Informational,
                    Risk = PrivacyFindingRisk.ReviewRequired,
                    Title = $"{label} access",
                    WhatHappened = $"Windows reports {value.ToLowerInvariant()} {label.ToLowerInvariant()} access with {allowedSubKeys:N0} detected app permission record(s) currently allowed.",
                    WhyItMatters = $"Apps with {label.ToLowerInvariant()} permission may access that capability when Windows allows it.",
                    Evidence = $"ConsentStore\\{capability}: state={value}; allowed app records={allowedSubKeys:N0}",
                    AdvancedEvidence = @"HKCU\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + capability,
                    RecommendedAction = "Review the exact Windows permission list and keep access only for apps you recognize and use.",
                    ExpectedResult = "You remain in control of per-app access. GalnoNor does not mass-disable sensitive app permissions.",
                    CurrentState = value,
                    DesiredState = "User reviewed",
                    SettingsUri = uri,
                    CanApplyDirectly = false,
                    IsUserSelected = false,
                    IsReversible = false
                });
            }

            // File and registry trace counts are stored separately on the result as well as
            // combined into the single finding below.
            var traces = ScanActivityTraces(cancellationToken);
            var registryTraceValues = ScanRegistryActivityTraceValues();
            var totalTraceRecords = traces.Count + registryTraceValues;
            result.ActivityTraceFiles = traces.Count;
            result.ActivityTraceRegistryValues = registryTraceValues;
            result.ActivityTraceBytes = traces.Bytes;
            result.Findings.Add(new PrivacyFinding
            {
                Id = "windows-activity-traces",
                Category = PrivacyFindingCategory.ActivityTraces,
                Priority = totalTraceRecords > 0 ? PrivacyFindingPriority.Optional : PrivacyFindingPriority.Informational,
                Risk = PrivacyFindingRisk.Moderate,
                Title = "Recent Windows activity traces",
                WhatHappened = totalTraceRecords > 0
                    ? $"GalnoNor found {totalTraceRecords:N0} recent-item, jump-list, Run, or Explorer path trace record(s)."
                    : "GalnoNor did not find recent-item or jump-list trace files to clear.",
                WhyItMatters = "Recent-item and jump-list records can reveal which files or applications were accessed recently on this Windows account.",
                Evidence = $"{traces.Count:N0} trace file(s) + {registryTraceValues:N0} Run/Explorer history value(s) • {BrowserPrivacyScanResult.FormatBytes(traces.Bytes)} file data",
                AdvancedEvidence = string.Join(Environment.NewLine, ActivityTraceDirectories()),
                RecommendedAction = totalTraceRecords > 0
                    ? "Clear recent Windows activity traces only if you want to remove convenience history from this account."
                    : "No cleanup is needed.",
                ExpectedResult = "Recent-item and jump-list trace counts should decrease after cleanup. Personal documents are not deleted.",
                CurrentState = $"{totalTraceRecords:N0} trace record(s)",
                DesiredState = "Cleared",
                CanApplyDirectly = totalTraceRecords > 0,
                IsUserSelected = false,
                IsReversible = false
            });
            return result;
        }

        /// <summary>
        /// Only reads the machine-wide AllowTelemetry policy and never writes it. A missing key,
        /// missing value or read error all yield null and the "not set" wording, and the priority
        /// is Attention whatever the value is.
        /// </summary>
        private static PrivacyFinding BuildDiagnosticDataFinding()
        {
            var allowTelemetry = ReadValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry");
            var description = allowTelemetry is null ? "Managed by Windows defaults or policy not set" : $"Policy value {allowTelemetry}";
            return new PrivacyFinding
            {
                Id = "windows-diagnostic-data",
                Category = PrivacyFindingCategory.WindowsPrivacy,
                Priority = PrivacyFindingPriority.Attention,
                Risk = PrivacyFindingRisk.ReviewRequired,
                Title = "Windows diagnostic data",
                WhatHappened = "GalnoNor detected the current diagnostic-data policy state as: " + description + ".",
                WhyItMatters = "Windows diagnostic-data choices affect which device and usage information Windows may send to Microsoft. Available levels depend on Windows edition, policy, and current OS version.",
                Evidence = description,
                AdvancedEvidence = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection\AllowTelemetry",
                RecommendedAction = "Review Windows diagnostic-data controls and choose the level that matches your needs. GalnoNor does not force a policy value here.",
                ExpectedResult = "Windows remains the authority for the selected diagnostic-data level.",
                CurrentState = description,
                DesiredState = "User reviewed",
                SettingsUri = "ms-settings:privacy-feedback",
                CanApplyDirectly = false,
                IsUserSelected = false,
                IsReversible = false
            };
        }

        /// <summary>
        /// Reads the current value, creates the key if absent, writes the DWORD, then re-reads
        /// through a fresh handle and compares. For example, an unset value gives BeforeState "Not
        /// configured"; writing 0 and reading back 0 gives AfterState "0" and outcome "Fixed".
        /// </summary>
        private static PrivacyActionResult ApplyDwordRecommendation(PrivacyFinding finding, RegistryKey root, string path, string valueName, int desiredValue)
        {
            var before = ValueState(ReadValue(root, path, valueName));
            try
            {
                // CreateSubKey opens an existing key or creates a missing one; a null return is
                // turned into an exception so it lands in the failure branch below.
                using var key = root.CreateSubKey(path, true)
                    ?? throw new InvalidOperationException("Windows did not open the requested privacy setting for writing.");
                key.SetValue(valueName, desiredValue, RegistryValueKind.DWord);
                var afterValue = ReadValue(root, path, valueName);
                // int.MinValue is the fallback because the desired value is 0; a fallback of 0
                // would count a missing or unreadable value as verified.
                var verified = ConvertToInt(afterValue, int.MinValue) == desiredValue;
                return new PrivacyActionResult
                {
                    FindingId = finding.Id,
                    Area = finding.CategoryText,
                    Action = finding.RecommendedAction,
                    BeforeState = before,
                    AfterState = ValueState(afterValue),
                    ActionCompleted = true,
                    Verified = verified,
                    VerificationOutcome = verified ? "Fixed" : "Could not verify",
                    RiskText = finding.RiskText,
                    Summary = verified
                        ? "GalnoNor wrote the requested user-level privacy setting and verified the resulting registry state."
                        : "The setting write completed, but GalnoNor could not verify the expected resulting value."
                };
            }
            catch (Exception error)
            {
                // On any exception, such as access denied, the after state repeats the before
                // state and the Windows error message is passed into the summary.
                return new PrivacyActionResult
                {
                    FindingId = finding.Id,
                    Area = finding.CategoryText,
                    Action = finding.RecommendedAction,
                    BeforeState = before,
                    AfterState = before,
                    ActionCompleted = false,
                    Verified = false,
                    VerificationOutcome = "Could not verify",
                    RiskText = finding.RiskText,
                    Summary = "Windows did not apply the requested setting: " + error.Message
                };
            }
        }

        /// <summary>
        /// History is written before the result is returned, and exceptions from AddAsync are not
        /// caught here, so they reach the caller.
        /// </summary>
        private async Task<PrivacyActionResult> RecordAsync(PrivacyActionResult result, CancellationToken cancellationToken)
        {
            await _history.AddAsync(result, cancellationToken);
            return result;
        }

        /// <summary>
        /// Returns "Not configured" with 0 when the capability key is missing. If the key exists
        /// but has no "Value", children are still counted under "Not configured". Any exception
        /// gives "Could not read" with 0.
        /// </summary>
        private static (string State, int AllowedSubKeys) ReadCapabilityState(string capability)
        {
            try
            {
                using var capabilityKey = Registry.CurrentUser.OpenSubKey(ConsentStorePath + "\\" + capability, false);
                if (capabilityKey is null)
                {
                    return ("Not configured", 0);
                }

                var state = capabilityKey.GetValue("Value")?.ToString() ?? "Not configured";
                var allowedChildren = CountAllowedCapabilityChildren(capabilityKey);
                return (state, allowedChildren);
            }
            catch
            {
                return ("Could not read", 0);
            }
        }

        /// <summary>
        /// Counts direct child keys whose "Value" equals "Allow", ignoring case. It recurses only
        /// into a child named NonPackaged, whose own Value counts only if it too is "Allow".
        /// Example: two allowed packaged children plus a NonPackaged key holding two allowed
        /// children of its own gives 4.
        /// </summary>
        private static int CountAllowedCapabilityChildren(RegistryKey root)
        {
            var count = 0;
            foreach (var subKeyName in root.GetSubKeyNames())
            {
                try
                {
                    using var child = root.OpenSubKey(subKeyName, false);
                    if (child is null)
                    {
                        continue;
                    }

                    if (string.Equals(child.GetValue("Value")?.ToString(), "Allow", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }

                    // NonPackaged app entries are nested below the capability root.
                    if (string.Equals(subKeyName, "NonPackaged", StringComparison.OrdinalIgnoreCase))
                    {
                        count += CountAllowedCapabilityChildren(child);
                    }
                }
                catch
                {
                    // A malformed ConsentStore child key should not hide the rest of the review.
                }
            }
            return count;
        }

        /// <summary>
        /// The first item is the ConsentStore subkey name and also forms the finding Id as
        /// "permission-" plus that name; order here sets the order of the permission findings.
        /// </summary>
        private static IEnumerable<(string Capability, string Label, string SettingsUri)> SensitivePermissions()
        {
            yield return ("location", "Location", "ms-settings:privacy-location");
            yield return ("webcam", "Camera", "ms-settings:privacy-webcam");
            yield return ("microphone", "Microphone", "ms-settings:privacy-microphone");
        }

        /// <summary>
        /// Counts named values in each location, skipping the unnamed default value and the
        /// location's excluded name. For example, RunMRU holding a, b, c and MRUList counts 3; a
        /// missing or unreadable key adds 0.
        /// </summary>
        private static int ScanRegistryActivityTraceValues()
        {
            var count = 0;
            foreach (var (path, excludedValue) in RegistryActivityTraceLocations())
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: false);
                    if (key is null)
                    {
                        continue;
                    }
                    count += key.GetValueNames().Count(name => !string.IsNullOrWhiteSpace(name)
                                                               && !string.Equals(name, excludedValue, StringComparison.OrdinalIgnoreCase));
                }
                catch
                {
                    // Privacy scans must remain useful even if Explorer trace keys are missing or locked.
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the same filter as the scan, so it deletes exactly the values the scan counted.
        /// Each DeleteValue that does not throw is counted, including one that vanished meanwhile,
        /// because missing values are not treated as errors.
        /// </summary>
        private static int ClearRegistryActivityTraceValues()
        {
            var removed = 0;
            foreach (var (path, excludedValue) in RegistryActivityTraceLocations())
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    if (key is null)
                    {
                        continue;
                    }

                    foreach (var name in key.GetValueNames())
                    {
                        if (string.IsNullOrWhiteSpace(name) || string.Equals(name, excludedValue, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        try
                        {
                            key.DeleteValue(name, throwOnMissingValue: false);
                            removed++;
                        }
                        catch
                        {
                            // A protected or already-removed value should not hide the other cleanup results.
                        }
                    }
                }
                catch
                {
                    // Keep the file-based cleanup result even if this HKCU key is inaccessible.
                }
            }
            return removed;
        }

        /// <summary>
        /// Each pair is a path under HKCU plus a value name that is left in place; for RunMRU that
        /// keeps the MRUList entry.
        /// </summary>
        private static IEnumerable<(string Path, string ExcludedValueName)> RegistryActivityTraceLocations()
        {
            const string roots = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
            yield return ($@"{roots}\RunMRU", "MRUList");
            yield return ($@"{roots}\TypedPaths", string.Empty);
        }

        /// <summary>
        /// Non-recursive per directory, so a file is counted only under the directory that directly
        /// contains it. Missing directories contribute nothing because SafeEnumerateFiles returns
        /// an empty list for them.
        /// </summary>
        private static (int Count, long Bytes) ScanActivityTraces(CancellationToken cancellationToken)
        {
            var count = 0;
            long bytes = 0;
            foreach (var directory in ActivityTraceDirectories())
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var file in SafeEnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    count++;
                    bytes += GetLengthSafe(file);
                }
            }
            return (count, bytes);
        }

        /// <summary>
        /// All three paths are under the roaming application-data folder of the current user;
        /// callers handle folders that do not exist.
        /// </summary>
        private static IEnumerable<string> ActivityTraceDirectories()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(roaming, "Microsoft", "Windows", "Recent");
            yield return Path.Combine(roaming, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            yield return Path.Combine(roaming, "Microsoft", "Windows", "Recent", "CustomDestinations");
        }

        /// <summary>
        /// ToList forces enumeration inside the try, so an access error hit partway through is
        /// caught here rather than in the caller. Any such error discards the whole listing,
        /// partial results included, and returns an empty list.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string directory, bool recursive = false)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return [];
            }

            try
            {
                return Directory.EnumerateFiles(directory, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .ToList();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// A file that disappears or cannot be read contributes 0 bytes, so totals undercount
        /// rather than the scan failing.
        /// </summary>
        private static long GetLengthSafe(string file)
        {
            try
            {
                return new FileInfo(file).Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns null for a missing key, a missing value or any read exception; otherwise returns
        /// the raw registry object, such as an int for a DWORD or a string for a string value.
        /// </summary>
        private static object? ReadValue(RegistryKey root, string path, string valueName)
        {
            try
            {
                using var key = root.OpenSubKey(path, false);
                return key?.GetValue(valueName);
            }
            catch
            {
                return null;
            }
        }

        private static int ReadDword(RegistryKey root, string path, string valueName, int fallback)
        {
            return ConvertToInt(ReadValue(root, path, valueName), fallback);
        }

        /// <summary>
        /// Convert.ToInt32 accepts numeric types and numeric strings, so a string value "1" gives
        /// 1. Non-numeric text, out-of-range numbers and other types throw and return the fallback.
        /// </summary>
        private static int ConvertToInt(object? value, int fallback)
        {
            try
            {
                return value is null ? fallback : Convert.ToInt32(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Formats registry state for results: null becomes "Not configured", and a DWORD 0 becomes
        /// "0".
        /// </summary>
        private static string ValueState(object? value) => value is null ? "Not configured" : value.ToString() ?? "Unknown";

        /// <summary>
        /// Same path as the first entry of StateDirectories; used as the folder to open and as the
        /// inventory's label when no root exists yet.
        /// </summary>
        private static string GetStateDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");

        /// <summary>
        /// The case-insensitive set keeps the default path and the diagnostic log service's
        /// directory from appearing twice when they match. A failure reading that property leaves
        /// only the default path, and blank entries are filtered out.
        /// </summary>
        private static IEnumerable<string> StateDirectories()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer")
            };

            try
            {
                roots.Add(GalnoNorDiagnosticLogService.StateDirectory);
            }
            catch
            {
                // Ignore a future path provider failure; the canonical local app data path remains available.
            }

            return roots.Where(item => !string.IsNullOrWhiteSpace(item));
        }
    }
}
