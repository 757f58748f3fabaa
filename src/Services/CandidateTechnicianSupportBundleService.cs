/*
 * Builds a technician support zip from two decision-history entries the user picked, plus a
 * comparison of them, redacted diagnostics and generated text summaries. ExportAsync sorts the two
 * entries by creation time and asks the history service to compare them. It then stages every file
 * in a per-case temp folder and writes the summaries and a manifest with per-file SHA-256 values.
 * It zips the folder into the support-bundle root, writes a sidecar hash file and deletes the temp
 * folder. The only state shared across calls is the output root, which the constructor creates.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GalnoNor.Optimizer.Models;
using Windows.Storage;

namespace GalnoNor.Optimizer.Services;

public sealed class CandidateTechnicianSupportBundleService
{
    /// <summary>
    /// Used only to write the manifest, as indented camelCase JSON that a technician can read in a
    /// text editor.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Final zip and .sha256.txt files land here. Staging happens in the temp directory, so nothing
    /// partial is left in this folder when an export fails before zipping.
    /// </summary>
    private readonly string _supportBundleRoot;
    /// <summary>
    /// Used only to produce the comparison files and change count for the two selected entries.
    /// </summary>
    private readonly CandidateDecisionHistoryService _historyService = new();

    public CandidateTechnicianSupportBundleService()
    {
        string appData = ApplicationData.Current.LocalFolder.Path;
        _supportBundleRoot = Path.Combine(appData, "candidate-decision-packages", "support-bundles");
        // CreateDirectory does nothing when the folder already exists, so building the service
        // repeatedly is harmless.
        Directory.CreateDirectory(_supportBundleRoot);
    }

    public string SupportBundleFolderPath => _supportBundleRoot;

    /// <summary>
    /// Opens the finished zip read-only and returns each entry's stored path, which uses forward
    /// slashes. The using disposes the archive, which closes the file handle before the result is
    /// returned.
    /// </summary>
    private static List<string> ReadZipEntryNames(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        return archive.Entries.Select(entry => entry.FullName).ToList();
    }

    public async Task<CandidateTechnicianSupportBundleResult> ExportAsync(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateDecisionHistoryEntry first,
        CandidateDecisionHistoryEntry second)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        // The same package ID on both sides is rejected before any file work. The comparison is
        // case-insensitive, so "PKG-1" and "pkg-1" count as the same package.
        if (string.Equals(first.Package.PackageId, second.Package.PackageId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose two different decision packages before creating a technician support bundle.");
        }

        // When CreatedAt ties, first becomes the older entry, so equal timestamps still give a
        // definite order.
        CandidateDecisionHistoryEntry older = first.Package.CreatedAt <= second.Package.CreatedAt ? first : second;
        // ReferenceEquals picks whichever entry was not chosen as older, even if the two entry
        // objects would compare equal by value.
        CandidateDecisionHistoryEntry newer = ReferenceEquals(older, first) ? second : first;
        CandidateDecisionHistoryComparison comparison = _historyService.CompareSelected(result, candidate, older, newer);

        DateTimeOffset createdAt = DateTimeOffset.Now;
        // The manufacturer becomes part of the zip name. For example, "Western Digital Corp."
        // sanitizes to "Western-Digital-Corp.", which is 21 characters, and is then cut to the
        // first 18, "Western-Digital-Co". A blank result falls back to "candidate".
        string safeCandidateName = MakeSafeFileName(candidate.Manufacturer);
        if (string.IsNullOrWhiteSpace(safeCandidateName))
        {
            safeCandidateName = "candidate";
        }
        if (safeCandidateName.Length > 18)
        {
            safeCandidateName = safeCandidateName[..18];
        }

        // The "N" format gives 32 hex digits with no dashes. The full value names the staging
        // folder, so concurrent exports never share it, and its first 8 digits keep the zip name
        // unique within the same second.
        string caseId = Guid.NewGuid().ToString("N");
        // The timestamp uses local time in yyyyMMdd-HHmmss form, so names sort chronologically in
        // the output folder.
        string baseName = $"{createdAt:yyyyMMdd-HHmmss}-{safeCandidateName}-{caseId[..8]}";
        string workingDirectory = Path.Combine(Path.GetTempPath(), "GalnoNorTechnicianCases", caseId);
        string caseRoot = Path.Combine(workingDirectory, "GalnoNor-Technician-Case");
        // The zip and its hash file share baseName, so each .sha256.txt sits next to the zip it
        // describes.
        string zipPath = Path.Combine(_supportBundleRoot, baseName + ".zip");
        string hashPath = Path.Combine(_supportBundleRoot, baseName + ".sha256.txt");

        try
        {
            // Everything below caseRoot becomes the zip content. workingDirectory is only the
            // per-case parent that the finally block removes.
            Directory.CreateDirectory(caseRoot);

            string packagesRoot = Path.Combine(caseRoot, "DecisionPackages");
            string olderTarget = Path.Combine(packagesRoot, "Older");
            string newerTarget = Path.Combine(packagesRoot, "Newer");
            // CopyPackageFolder throws when a package folder is missing. The catch below logs
            // this, and the finally block still clears staging.
            CopyPackageFolder(older.FolderPath, olderTarget);
            CopyPackageFolder(newer.FolderPath, newerTarget);

            string comparisonTarget = Path.Combine(caseRoot, "Comparison");
            Directory.CreateDirectory(comparisonTarget);
            // Comparison files are optional here. A missing path is skipped silently instead of
            // failing the bundle.
            CopyIfExists(comparison.JsonPath, Path.Combine(comparisonTarget, "comparison.json"));
            CopyIfExists(comparison.TextPath, Path.Combine(comparisonTarget, "comparison.txt"));

            string diagnosticsRoot = Path.Combine(caseRoot, "Diagnostics");
            string logsRoot = Path.Combine(diagnosticsRoot, "Logs");
            Directory.CreateDirectory(logsRoot);

            // UTF8Encoding(false) writes UTF-8 without a byte-order mark. Every text file in the
            // bundle uses the same encoding.
            string diagnosticSummary = SanitizeText(GalnoNorDiagnosticLogService.GetDiagnosticSummary());
            await File.WriteAllTextAsync(
                Path.Combine(diagnosticsRoot, "GalnoNor-Diagnostic-Summary.txt"),
                diagnosticSummary,
                new UTF8Encoding(false));

            int includedLogCount = 0;
            // Each log is read, redacted and written on its own, and includedLogCount counts only
            // the ones actually written. That count feeds the privacy statement, case summary,
            // manifest and result.
            foreach (string logPath in GalnoNorDiagnosticLogService.GetRecentLogFiles(7))
            {
                try
                {
                    if (!File.Exists(logPath))
                    {
                        continue;
                    }

                    string text = await File.ReadAllTextAsync(logPath);
                    string sanitized = SanitizeText(text);
                    string targetPath = Path.Combine(logsRoot, Path.GetFileName(logPath));
                    await File.WriteAllTextAsync(targetPath, sanitized, new UTF8Encoding(false));
                    includedLogCount++;
                }
                catch
                {
                    // Skip an unreadable rotating log rather than aborting the technician bundle.
                }
            }

            // The summaries are written before BuildManifest runs because the manifest hashes
            // whatever is in caseRoot at that moment. Writing any file after that call would leave
            // it out of Files.
            await File.WriteAllTextAsync(
                Path.Combine(caseRoot, "Hardware-Advisor-Summary.txt"),
                BuildHardwareAdvisorSummary(result, candidate, older, newer, comparison),
                new UTF8Encoding(false));

            await File.WriteAllTextAsync(
                Path.Combine(caseRoot, "PRIVACY-AND-EXCLUSIONS.txt"),
                BuildPrivacyStatement(includedLogCount),
                new UTF8Encoding(false));

            await File.WriteAllTextAsync(
                Path.Combine(caseRoot, "CASE-SUMMARY.txt"),
                BuildCaseSummary(caseId, createdAt, result, candidate, older, newer, comparison, includedLogCount),
                new UTF8Encoding(false));

            CandidateTechnicianSupportManifest manifest = BuildManifest(
                caseId,
                createdAt,
                result,
                candidate,
                older,
                newer,
                comparison,
                caseRoot,
                includedLogCount);

            // The manifest file is written after it was built, so it is zipped but never lists
            // itself.
            await File.WriteAllTextAsync(
                Path.Combine(caseRoot, "support-bundle-manifest.json"),
                JsonSerializer.Serialize(manifest, JsonOptions),
                new UTF8Encoding(false));

            // ZipFile.CreateFromDirectory throws if the destination file already exists, so a
            // leftover file with the same name is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            ZipFile.CreateFromDirectory(
                caseRoot,
                zipPath,
                CompressionLevel.Optimal,
                includeBaseDirectory: false);

            byte[] zipBytes = File.ReadAllBytes(zipPath);
            string zipHash = ComputeSha256(zipBytes);
            // The line is the hex digest, two spaces and the zip's file name, the layout that
            // sha256sum-style checkers read.
            await File.WriteAllTextAsync(hashPath, zipHash + "  " + Path.GetFileName(zipPath) + Environment.NewLine, new UTF8Encoding(false));

            GalnoNorDiagnosticLogService.LogInfo(
                "HardwareAdvisor.SupportBundle",
                $"Technician support bundle exported. Case={caseId}; Candidate={candidate.Manufacturer} {candidate.Model}; Path={zipPath}");

            // EntryNames comes from the finished zip and includes the manifest, which
            // manifest.Files cannot list. EntryCount is therefore at least FileCount + 1, and more
            // if the zip also holds entries for empty folders.
            return new CandidateTechnicianSupportBundleResult
            {
                CaseId = caseId,
                CreatedAt = createdAt,
                ZipPath = zipPath,
                HashPath = hashPath,
                OutputFolder = _supportBundleRoot,
                ZipSha256 = zipHash,
                OlderPackageId = older.Package.PackageId,
                NewerPackageId = newer.Package.PackageId,
                OlderIntegrityStatus = older.IntegrityStatus,
                NewerIntegrityStatus = newer.IntegrityStatus,
                ComparisonChangeCount = comparison.ChangeCount,
                DiagnosticLogCount = includedLogCount,
                FileCount = manifest.Files.Count,
                EntryNames = ReadZipEntryNames(zipPath),
                SizeBytes = new FileInfo(zipPath).Length
            };
        }
        catch (Exception ex)
        {
            // Logs the failure and rethrows with the original stack. The caller still sees the
            // exception, and the finally block still runs.
            GalnoNorDiagnosticLogService.LogException("HardwareAdvisor.SupportBundle", ex, "Technician support bundle export failed.");
            throw;
        }
        finally
        {
            // Cleanup runs on both success and failure. The zip and hash files live outside
            // workingDirectory, so deleting it never touches them.
            try
            {
                if (Directory.Exists(workingDirectory))
                {
                    Directory.Delete(workingDirectory, recursive: true);
                }
            }
            catch
            {
                // Temporary staging cleanup is best-effort; the final support bundle remains independent.
            }
        }
    }

    /// <summary>
    /// Copies only files at the top level of the package folder; subfolders are not copied. A null,
    /// blank or missing source throws DirectoryNotFoundException, which aborts the whole export.
    /// </summary>
    private static void CopyPackageFolder(string sourceFolder, string destinationFolder)
    {
        if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
        {
            throw new DirectoryNotFoundException("Decision package folder could not be found: " + sourceFolder);
        }

        Directory.CreateDirectory(destinationFolder);
        foreach (string sourcePath in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.TopDirectoryOnly))
        {
            string fileName = Path.GetFileName(sourcePath);
            string destinationPath = Path.Combine(destinationFolder, fileName);
            // overwrite: true matters only if the staging folder already holds a file of that
            // name. Each case uses a fresh GUID folder, so normally nothing is overwritten.
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Unlike CopyPackageFolder, a blank or missing source is not an error. The file is simply
    /// absent from the bundle.
    /// </summary>
    private static void CopyIfExists(string sourcePath, string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? string.Empty);
        File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Combines fixed case metadata with one record per staged file. It must be called after all
    /// other files in caseRoot are written.
    /// </summary>
    private static CandidateTechnicianSupportManifest BuildManifest(
        string caseId,
        DateTimeOffset createdAt,
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateDecisionHistoryEntry older,
        CandidateDecisionHistoryEntry newer,
        CandidateDecisionHistoryComparison comparison,
        string caseRoot,
        int diagnosticLogCount)
    {
        var manifest = new CandidateTechnicianSupportManifest
        {
            SchemaVersion = "galnonor-technician-support-bundle-v1",
            CaseId = caseId,
            CreatedAt = createdAt,
            ApplicationVersion = GalnoNorDiagnosticLogService.GetApplicationVersionText(),
            BuildConfiguration = GalnoNorDiagnosticLogService.GetBuildConfigurationText(),
            PackageStatus = GalnoNorDiagnosticLogService.GetPackageStatusText(),
            HardwareFingerprint = result.VerificationProfile.HardwareFingerprint,
            DiscoveryItemId = candidate.Id,
            Manufacturer = candidate.Manufacturer,
            Model = candidate.Model,
            OlderPackageId = older.Package.PackageId,
            OlderPackageIntegrity = older.IntegrityStatus,
            NewerPackageId = newer.Package.PackageId,
            NewerPackageIntegrity = newer.IntegrityStatus,
            ComparisonId = comparison.ComparisonId,
            ComparisonChangeCount = comparison.ChangeCount,
            IncludedDiagnosticLogCount = diagnosticLogCount,
            PrivacyPolicy = "Known decision-package files, generated summaries, selected comparison files, and redacted GalnoNor diagnostic logs only. Authentication credentials/tokens and subscription credential stores are not read or included."
        };

        // Files are sorted case-insensitively by full path so the list order is the same for the
        // same content. Each file is read fully into memory to hash it.
        foreach (string path in Directory.EnumerateFiles(caseRoot, "*", SearchOption.AllDirectories).OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
        {
            // Windows separators become forward slashes. For example, "Diagnostics\Logs\app.log"
            // is recorded as "Diagnostics/Logs/app.log", which matches the zip entry name.
            string relativePath = Path.GetRelativePath(caseRoot, path).Replace('\\', '/');
            var info = new FileInfo(path);
            manifest.Files.Add(new CandidateTechnicianSupportManifestFile
            {
                RelativePath = relativePath,
                SizeBytes = info.Length,
                Sha256 = ComputeSha256(File.ReadAllBytes(path))
            });
        }

        return manifest;
    }

    /// <summary>
    /// Builds the CASE-SUMMARY.txt text as fixed lines joined with Environment.NewLine. Times use
    /// the "g" short pattern in local time and the current culture. comparison.Summary is inserted
    /// unchanged.
    /// </summary>
    private static string BuildCaseSummary(
        string caseId,
        DateTimeOffset createdAt,
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateDecisionHistoryEntry older,
        CandidateDecisionHistoryEntry newer,
        CandidateDecisionHistoryComparison comparison,
        int diagnosticLogCount)
    {
        var lines = new List<string>
        {
            "GalnoNor PC Optimizer",
            "Technician Support Case Bundle",
            "==============================",
            string.Empty,
            "Case ID: " + caseId,
            $"Created: {createdAt.LocalDateTime:g}",
            "Application version: " + GalnoNorDiagnosticLogService.GetApplicationVersionText(),
            "Build: " + GalnoNorDiagnosticLogService.GetBuildConfigurationText(),
            "Package status: " + GalnoNorDiagnosticLogService.GetPackageStatusText(),
            string.Empty,
            "CANDIDATE",
            "---------",
            "Category: " + candidate.Category,
            "Manufacturer: " + candidate.Manufacturer,
            "Model: " + candidate.Model,
            "Provider product ID: " + candidate.ProviderProductId,
            "Hardware fingerprint: " + result.VerificationProfile.HardwareFingerprint,
            string.Empty,
            "SELECTED DECISION PACKAGES",
            "--------------------------",
            "Older package: " + older.Package.PackageId,
            $"Older created: {older.Package.CreatedAt.LocalDateTime:g}",
            "Older snapshot: " + older.Package.SnapshotStatus,
            "Older integrity: " + older.IntegrityStatus,
            string.Empty,
            "Newer package: " + newer.Package.PackageId,
            $"Newer created: {newer.Package.CreatedAt.LocalDateTime:g}",
            "Newer snapshot: " + newer.Package.SnapshotStatus,
            "Newer integrity: " + newer.IntegrityStatus,
            string.Empty,
            "COMPARISON",
            "----------",
            "Comparison ID: " + comparison.ComparisonId,
            $"Recorded changes: {comparison.ChangeCount}",
            comparison.Summary,
            string.Empty,
            "DIAGNOSTICS",
            "-----------",
            $"Redacted GalnoNor diagnostic logs included: {diagnosticLogCount}",
            "The diagnostic summary and logs are copied from GalnoNor's own local diagnostic facility.",
            string.Empty,
            "PRIVACY",
            "-------",
            "This bundle intentionally does not read or include Windows Credential Locker data, Supabase refresh/access tokens, passwords, API secrets, subscription credential stores, browser data, or arbitrary user-document folders.",
            "Diagnostic text is redacted for common email addresses, bearer/JWT tokens, token/secret/password key-value patterns, Supabase-style publishable keys, and the current Windows user-profile path.",
            string.Empty,
            "This is a technician support/audit bundle. It does not independently establish hardware compatibility."
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the hardware advisor snapshot text from the current advisor result, the candidate and
    /// the two selected entries.
    /// </summary>
    private static string BuildHardwareAdvisorSummary(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateDecisionHistoryEntry older,
        CandidateDecisionHistoryEntry newer,
        CandidateDecisionHistoryComparison comparison)
    {
        // Takes the first requirement whose category matches the candidate's, case-insensitively.
        // When none matches, the requirement section below is left out entirely.
        ExactPartCandidateRequirement? requirement = result.CandidateRequirements.FirstOrDefault(item =>
            item.Category.Equals(candidate.Category, StringComparison.OrdinalIgnoreCase));

        var lines = new List<string>
        {
            "GalnoNor Hardware Upgrade Advisor - Current Support Snapshot",
            "==========================================================",
            string.Empty,
            $"Analyzed: {result.AnalyzedAt.LocalDateTime:g}",
            "Hardware fingerprint: " + result.VerificationProfile.HardwareFingerprint,
            "Overall upgrade opportunity: " + result.OverallOpportunity,
            "Overall summary: " + result.OverallSummary,
            "Compatibility readiness: " + result.CompatibilityReadiness,
            "Compatibility summary: " + result.CompatibilitySummary,
            "Performance evidence: " + result.PerformanceEvidence.SummaryText,
            $"Ready candidate searches: {result.ReadyCandidateSearchCount}",
            $"Needs verification: {result.NeedsVerificationCount}",
            $"Blocked exact recommendations: {result.BlockedCandidateCount}",
            string.Empty,
            "CURRENT CANDIDATE",
            "-----------------",
            $"{candidate.Category} • {candidate.Manufacturer} {candidate.Model}",
            $"Capacity: {candidate.CapacityGb:0.#} GB",
            "Form factor: " + candidate.FormFactor,
            "Connector/interface: " + candidate.ConnectorOrInterface,
            "Retailer: " + candidate.RetailerName,
            "Provider: " + candidate.SourceName,
            "Provider product ID: " + candidate.ProviderProductId,
            string.Empty
        };

        if (requirement is not null)
        {
            lines.Add("VERIFIED CANDIDATE REQUIREMENT");
            lines.Add("------------------------------");
            lines.Add("Current hardware: " + requirement.CurrentHardware);
            lines.Add("Target requirement: " + requirement.TargetRequirement);
            lines.Add("Verified facts: " + requirement.VerifiedFacts);
            lines.Add("Required verification: " + requirement.RequiredVerification);
            // Shown as completed over required checks, for example "2/3".
            lines.Add($"Verification progress: {requirement.VerificationChecksCompleted}/{requirement.VerificationChecksRequired}");
            lines.Add("Verification source: " + requirement.VerificationSource);
            lines.Add("Status: " + requirement.StatusText);
            lines.Add(string.Empty);
        }

        lines.Add("SELECTED HISTORY");
        lines.Add("----------------");
        lines.Add($"Older package: {older.Package.CreatedAt.LocalDateTime:g} • {older.Package.SnapshotStatus} • {older.IntegrityStatus}");
        lines.Add($"Newer package: {newer.Package.CreatedAt.LocalDateTime:g} • {newer.Package.SnapshotStatus} • {newer.IntegrityStatus}");
        lines.Add($"Comparison changes: {comparison.ChangeCount}");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Fixed text in which only the log count varies. The "up to 7" must match the
    /// GetRecentLogFiles(7) limit in ExportAsync, or the statement will describe the bundle
    /// wrongly.
    /// </summary>
    private static string BuildPrivacyStatement(int diagnosticLogCount)
    {
        var lines = new[]
        {
            "GalnoNor Technician Support Bundle - Privacy & Exclusions",
            "========================================================",
            string.Empty,
            "INCLUDED",
            "--------",
            "- the two decision-package folders explicitly selected in Hardware Upgrade Advisor",
            "- a generated comparison of those selected packages",
            "- a current Hardware Upgrade Advisor support summary",
            "- GalnoNor diagnostic environment summary",
            $"- up to 7 recent GalnoNor diagnostic log files ({diagnosticLogCount} included in this bundle)",
            "- per-file SHA-256 values in support-bundle-manifest.json",
            string.Empty,
            "EXPLICITLY NOT READ / NOT INCLUDED",
            "----------------------------------",
            "- Windows Credential Locker contents",
            "- Supabase access tokens",
            "- Supabase refresh tokens",
            "- saved passwords",
            "- API secrets",
            "- Stripe secrets",
            "- subscription authentication stores",
            "- browser cookies/history",
            "- email mailbox data",
            "- arbitrary Documents/Desktop/Downloads content",
            "- personal files unrelated to the selected GalnoNor case",
            string.Empty,
            "DIAGNOSTIC REDACTION",
            "--------------------",
            "GalnoNor sanitizes copied diagnostic text for common email addresses, bearer/JWT token patterns, access/refresh token key-value patterns, password/secret/API-key key-value patterns, Supabase-style publishable keys, and the current Windows user-profile path.",
            string.Empty,
            "Decision-package audit records are copied without rewriting them so their existing SHA-256 integrity records remain meaningful."
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A null input becomes an empty string. The user-profile path is replaced first, and the regex
    /// passes follow in order. Bearer values are replaced before the JWT pass, so a JWT after
    /// "Bearer " is already gone and the JWT pattern only catches bare tokens.
    /// </summary>
    private static string SanitizeText(string value)
    {
        string result = value ?? string.Empty;
        try
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                // The replacement ignores case. For example, "C:\Users\someone\AppData\x.log"
                // becomes "%USERPROFILE%\AppData\x.log" when the profile folder is
                // "C:\Users\someone".
                result = result.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // Path sanitization remains best-effort on restricted systems.
        }

        result = Regex.Replace(
            result,
            @"\b[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\b",
            "<redacted-email>",
            RegexOptions.IgnoreCase);
        // The "Bearer " prefix is kept through $1 and only the token value is replaced. For
        // example, "Bearer abc.def==" becomes "Bearer <redacted-token>".
        result = Regex.Replace(
            result,
            @"(?i)(Bearer\s+)[A-Za-z0-9\-\._~\+/]+=*",
            "$1<redacted-token>");
        // Requires three dot-separated base64url parts starting with "eyJ", with minimum lengths
        // of 10, 10 and 5, so short strings starting with "eyJ" are left alone.
        result = Regex.Replace(
            result,
            @"\beyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{5,}\b",
            "<redacted-jwt>",
            RegexOptions.IgnoreCase);
        // The key name is kept as matched and the value becomes "<redacted>". For example,
        // "password: abc123" becomes "password=<redacted>". The value stops at whitespace, a comma
        // or a semicolon.
        result = Regex.Replace(
            result,
            @"(?i)\b(access[_\- ]?token|refresh[_\- ]?token|password|secret|api[_\- ]?key|apikey|authorization)\b\s*[:=]\s*[^\s,;]+",
            "$1=<redacted>");
        // Replaces keys beginning with "sb_publishable_" or "sb_secret_" with a fixed marker.
        result = Regex.Replace(
            result,
            @"\bsb_(?:publishable|secret)_[A-Za-z0-9_\-]+\b",
            "<redacted-supabase-key>",
            RegexOptions.IgnoreCase);

        return result;
    }

    /// <summary>
    /// Returns 64 lower-case hex characters. The manifest entries, the returned ZipSha256 and the
    /// hash file all use this same form.
    /// </summary>
    private static string ComputeSha256(byte[] bytes)
    {
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Turns each invalid file-name character and each whitespace character into '-', then trims
    /// dashes only from the ends. For example, "  Red Box/2 " becomes "Red-Box-2" on Windows. Runs
    /// of dashes inside the name are not collapsed, and blank input returns an empty string for the
    /// caller to replace.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();
        string trimmed = value.Trim();
        for (int index = 0; index < trimmed.Length; index++)
        {
            char character = trimmed[index];
            if (invalid.Contains(character))
            {
                builder.Append('-');
            }
            else if (char.IsWhiteSpace(character))
            {
                builder.Append('-');
            }
            else
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Trim('-');
    }
}

/// <summary>
/// Serialized as support-bundle-manifest.json. Files lists every staged file except the manifest
/// itself.
/// </summary>
public sealed class CandidateTechnicianSupportManifest
{
    public string SchemaVersion { get; set; } = string.Empty;
    public string CaseId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public string ApplicationVersion { get; set; } = string.Empty;
    public string BuildConfiguration { get; set; } = string.Empty;
    public string PackageStatus { get; set; } = string.Empty;
    public string HardwareFingerprint { get; set; } = string.Empty;
    public string DiscoveryItemId { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string OlderPackageId { get; set; } = string.Empty;
    public string OlderPackageIntegrity { get; set; } = string.Empty;
    public string NewerPackageId { get; set; } = string.Empty;
    public string NewerPackageIntegrity { get; set; } = string.Empty;
    public string ComparisonId { get; set; } = string.Empty;
    public int ComparisonChangeCount { get; set; }
    public int IncludedDiagnosticLogCount { get; set; }
    public string PrivacyPolicy { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty and is filled by BuildManifest in case-insensitive path order.
    /// </summary>
    public List<CandidateTechnicianSupportManifestFile> Files { get; set; } = new();
}

/// <summary>
/// One staged file: its path relative to the bundle root with forward slashes, its size, and the
/// lower-case hex SHA-256 of its contents when it was staged.
/// </summary>
public sealed class CandidateTechnicianSupportManifestFile
{
    public string RelativePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Returned by ExportAsync after the zip and hash file are written.
/// </summary>
public sealed class CandidateTechnicianSupportBundleResult
{
    public string CaseId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// ZipPath and HashPath are full paths under OutputFolder.
    /// </summary>
    public string ZipPath { get; set; } = string.Empty;
    public string HashPath { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public string ZipSha256 { get; set; } = string.Empty;
    public string OlderPackageId { get; set; } = string.Empty;
    public string NewerPackageId { get; set; } = string.Empty;
    public string OlderIntegrityStatus { get; set; } = string.Empty;
    public string NewerIntegrityStatus { get; set; } = string.Empty;
    public int ComparisonChangeCount { get; set; }
    public int DiagnosticLogCount { get; set; }
    /// <summary>
    /// FileCount comes from the manifest's file list. EntryCount below is read from the zip itself,
    /// so the two differ.
    /// </summary>
    public int FileCount { get; set; }
    public List<string> EntryNames { get; set; } = new();
    public int EntryCount => EntryNames.Count;
    /// <summary>
    /// SizeBytes is the zip's length on disk, read after the hash file was written.
    /// </summary>
    public long SizeBytes { get; set; }
}
