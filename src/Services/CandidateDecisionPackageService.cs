/*
 * Builds, writes and reloads candidate decision packages, which are audit snapshots that bundle
 * one upgrade candidate with its newest saved review, official evidence, extracted facts, human
 * confirmations and matching hardware requirement. BuildPackage gathers those inputs from the
 * loader services and marks the snapshot current or review-required. Export writes the result as
 * indented camelCase JSON, a text summary and a SHA-256 file into a per-package folder, then zips
 * all three beside that folder. LoadHistory walks the storage root for package JSON that has the
 * current hardware fingerprint, and flags renamed folders and ambiguous candidate ids. Serialize
 * and GetPackageDigest rebuild packages in memory for every reviewed candidate without writing to
 * disk.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;
using Windows.Storage;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// View wrapper around one loaded package, giving the short texts a history list shows;
/// IntegrityStatus is only held here and is filled in by whoever creates the entry.
/// </summary>
public sealed class CandidateDecisionHistoryEntry
{
    public CandidateDecisionPackage Package { get; set; } = new();

    public string JsonPath { get; set; } = string.Empty;

    public string FolderPath { get; set; } = string.Empty;

    public string IntegrityStatus { get; set; } = string.Empty;

    /// <summary>
    /// Ids longer than 8 characters are cut to their first 8, the same prefix Export puts at the
    /// end of folder names; shorter non-blank ids are shown whole, and a blank id shows "unknown".
    /// </summary>
    public string ShortPackageId =>
        !string.IsNullOrWhiteSpace(Package.PackageId) && Package.PackageId.Length > 8
            ? Package.PackageId[..8]
            : !string.IsNullOrWhiteSpace(Package.PackageId)
                ? Package.PackageId
                : "unknown";

    /// <summary>
    /// The "g" format gives a short local date and time in the current culture, so this text
    /// differs between machines and is for display only.
    /// </summary>
    public string DisplayText =>
        $"{Package.CreatedAt.LocalDateTime:g} • {Package.SnapshotStatus} • Integrity: {IntegrityStatus} • {ShortPackageId}";

    /// <summary>
    /// A blank verdict on the stored review reads as "Not reviewed" instead of an empty column.
    /// </summary>
    public string Decision => string.IsNullOrWhiteSpace(Package.FinalPhase5HReview.Verdict)
        ? "Not reviewed"
        : Package.FinalPhase5HReview.Verdict;

    public string LocalTimestampText => Package.CreatedAt.LocalDateTime.ToString("g");
}

/// <summary>
/// Result of comparing an older and a newer package for the same candidate; this class only carries
/// the values and derives nothing except the folder path.
/// </summary>
public sealed class CandidateDecisionHistoryComparison
{
    public string ComparisonId { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; }

    public string HardwareFingerprint { get; set; } = string.Empty;

    public string DiscoveryItemId { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public int PackageCount { get; set; }

    public string OlderPackageId { get; set; } = string.Empty;

    public string OlderSnapshotStatus { get; set; } = string.Empty;

    public string OlderIntegrityStatus { get; set; } = string.Empty;

    public DateTimeOffset OlderCreatedAt { get; set; }

    public string NewerPackageId { get; set; } = string.Empty;

    public string NewerSnapshotStatus { get; set; } = string.Empty;

    public string NewerIntegrityStatus { get; set; } = string.Empty;

    public DateTimeOffset NewerCreatedAt { get; set; }

    /// <summary>
    /// Kept as its own flag beside ChangeCount, so a comparison can record changes while still not
    /// counting them as meaningful.
    /// </summary>
    public bool HasMeaningfulChanges { get; set; }

    public int ChangeCount { get; set; }

    public string Summary { get; set; } = string.Empty;

    public List<string> ImportantWarnings { get; set; } = [];

    public List<CandidateDecisionHistoryChange> Changes { get; set; } = [];

    public string JsonPath { get; set; } = string.Empty;

    public string TextPath { get; set; } = string.Empty;

    /// <summary>
    /// The history folder is taken as the directory of the text report, so it stays empty until
    /// TextPath is set.
    /// </summary>
    public string HistoryFolderPath =>
        string.IsNullOrWhiteSpace(TextPath)
            ? string.Empty
            : Path.GetDirectoryName(TextPath) ?? string.Empty;
}

/// <summary>
/// One difference between two packages, with an area, a change type, the item that changed and its
/// older and newer values.
/// </summary>
public sealed class CandidateDecisionHistoryChange
{
    public string Area { get; set; } = string.Empty;

    public string ChangeType { get; set; } = string.Empty;

    public string Item { get; set; } = string.Empty;

    public string OldValue { get; set; } = string.Empty;

    public string NewValue { get; set; } = string.Empty;

    public string DisplayText
    {
        get
        {
            // Blank old or new values become empty parts that the Where below drops. For example
            // Area "Evidence", ChangeType "Added", Item "Spec sheet" and only a NewValue of "x"
            // gives two lines, "[Evidence] Added: Spec sheet" and "Newer: x".
            var parts = new[]
            {
                $"[{Area}] {ChangeType}: {Item}",
                string.IsNullOrWhiteSpace(OldValue) ? string.Empty : $"Older: {OldValue}",
                string.IsNullOrWhiteSpace(NewValue) ? string.Empty : $"Newer: {NewValue}"
            };

            return string.Join(Environment.NewLine, parts.Where(value => !string.IsNullOrWhiteSpace(value)));
        }
    }
}

/// <summary>
/// Every package it builds needs a hardware fingerprint and a saved review for the candidate, and
/// the two failure paths throw InvalidOperationException with a user-facing message.
/// </summary>
public sealed class CandidateDecisionPackageService
{
    /// <summary>
    /// Used for every write and for the digest, so saved files and digests share one layout; a
    /// change here changes all future hashes and digests.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _rootFolder;
    /// <summary>
    /// Each loader is queried on every build, so a package always reflects what the loaders return
    /// at that moment.
    /// </summary>
    private readonly CandidateMatchService _candidateMatchService = new();
    private readonly CandidateEvidenceService _candidateEvidenceService = new();
    private readonly CandidateEvidenceExtractionService _candidateEvidenceExtractionService = new();
    private readonly CandidateEvidenceConfirmationService _candidateEvidenceConfirmationService = new();
    private readonly CandidateDiscoveryService _candidateDiscoveryService = new();

    /// <summary>
    /// Case-insensitive matching lets the camelCase names written by JsonOptions bind back to the
    /// PascalCase properties on read.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public CandidateDecisionPackageService()
    {
        // Reading ApplicationData.Current throws when the process has no packaged app identity,
        // and the catch then falls back to a folder under the user's local application data.
        try
        {
            var localFolder = ApplicationData.Current.LocalFolder.Path;
            _rootFolder = Path.Combine(localFolder, "candidate-decision-packages");
        }
        catch
        {
            _rootFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalnoNor East Texas",
                "GalnoNor PC Optimizer",
                "candidate-decision-packages");
        }

        // Creating a folder that already exists does nothing, so constructing the service
        // repeatedly is harmless, and Export and LoadHistory can assume the root exists.
        Directory.CreateDirectory(_rootFolder);
    }

    public CandidateDecisionPackageExportResult Export(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(candidate);

        // The stale count comes back separately because the package stores only the confirmations
        // and warnings, not the count itself.
        var package = BuildPackage(result, candidate, out var staleConfirmationCount);
        var snapshotStatus = package.SnapshotStatus;
        var warnings = package.Warnings;

        // A manufacturer that is blank or made only of invalid characters cleans to an empty
        // string and becomes "candidate"; longer names are cut to 18 characters to keep the folder
        // name short.
        var safeManufacturer = MakeSafeFileName(candidate.Manufacturer);
        if (string.IsNullOrWhiteSpace(safeManufacturer))
        {
            safeManufacturer = "candidate";
        }

        if (safeManufacturer.Length > 18)
        {
            safeManufacturer = safeManufacturer[..18];
        }

        // The timestamp has second precision and uses the local offset of CreatedAt; the
        // 8-character id suffix keeps two exports in the same second apart. LoadHistory checks for
        // that suffix.
        var createdFolderName = package.CreatedAt.ToString("yyyyMMdd-HHmmss");
        // PackageId is always a 32-character "N" GUID from BuildPackage, so taking its first 8
        // characters cannot run out of range.
        var folderName = $"{createdFolderName}-{safeManufacturer}-{package.PackageId[..8]}";
        var folderPath = Path.Combine(_rootFolder, folderName);

        Directory.CreateDirectory(folderPath);

        var jsonPath = Path.Combine(folderPath, "candidate-decision-package.json");
        var textPath = Path.Combine(folderPath, "candidate-decision-summary.txt");
        var hashPath = Path.Combine(folderPath, "candidate-decision-package.sha256.txt");

        var packageJson = JsonSerializer.Serialize(package, JsonOptions);
        // UTF8Encoding(false) writes no byte-order mark, so the bytes on disk are exactly the
        // serialized JSON and tools that hash the file see the same content.
        File.WriteAllText(jsonPath, packageJson, new UTF8Encoding(false));
        File.WriteAllText(textPath, BuildTextSummary(package), new UTF8Encoding(false));

        // The hash is taken from the bytes read back from disk, not from the in-memory string, so
        // it matches the file a checker will open.
        var hash = ComputeSha256(File.ReadAllBytes(jsonPath));
        // Two spaces before the file name follow the layout that sha256sum reads in check mode;
        // the hash covers only the JSON, not the text summary.
        File.WriteAllText(
            hashPath,
            $"{hash}  candidate-decision-package.json{Environment.NewLine}",
            new UTF8Encoding(false));

        var zipPath = folderPath + ".zip";
        // ZipArchiveMode.Create opens the target as a new file and fails if one exists, so an
        // earlier zip at this path is removed first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // The using block disposes the archive before the result is returned, which is what
        // finishes writing the zip's central directory.
        using (var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(jsonPath, Path.GetFileName(jsonPath), System.IO.Compression.CompressionLevel.Optimal);
            archive.CreateEntryFromFile(textPath, Path.GetFileName(textPath), System.IO.Compression.CompressionLevel.Optimal);
            archive.CreateEntryFromFile(hashPath, Path.GetFileName(hashPath), System.IO.Compression.CompressionLevel.Optimal);
        }

        // Counts come from the built package except the stale count, which is only available from
        // the out value of BuildPackage.
        return new CandidateDecisionPackageExportResult
        {
            PackageId = package.PackageId,
            ExportedAt = package.CreatedAt,
            SnapshotStatus = snapshotStatus,
            FolderPath = folderPath,
            JsonPath = jsonPath,
            TextPath = textPath,
            HashPath = hashPath,
            ZipPath = zipPath,
            FinalReviewVerdict = package.FinalPhase5HReview.Verdict,
            OfficialEvidenceCount = package.OfficialEvidence.Count,
            ExtractedFactCount = package.ExtractedFacts.Count,
            HumanConfirmedMappingCount = package.HumanConfirmedMappings.Count,
            StaleMappingCount = staleConfirmationCount,
            WarningCount = warnings.Count
        };
    }

    /// <summary>
    /// Reads every saved decision package for the current hardware fingerprint. Unreadable files
    /// are skipped and reported through StorageDiagnostic; the rest still load.
    /// </summary>
    public CandidateDecisionHistoryLoadResult LoadHistory(HardwareUpgradeAdvisorResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The fingerprint is checked before any disk access, so a missing fingerprint throws
        // instead of returning an empty history.
        var fingerprint = result.VerificationProfile.HardwareFingerprint;
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");
        }

        var loadResult = new CandidateDecisionHistoryLoadResult();
        var unreadable = 0;
        // Maps each discovery item id to the first category, manufacturer and model seen for it,
        // compared case-insensitively.
        var identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> files;
        try
        {
            // The whole tree under the root is searched, so packages in any nested folder count;
            // ToList forces enumeration inside the try, so folder access errors are caught here
            // and not later in the loop.
            files = Directory.Exists(_rootFolder)
                ? Directory.EnumerateFiles(_rootFolder, "candidate-decision-package.json", SearchOption.AllDirectories).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            loadResult.StorageDiagnostic = new CandidateDecisionHistoryStorageDiagnostic
            {
                Severity = CandidateDecisionHistoryStorageDiagnosticSeverity.Error,
                Title = "Saved decision packages could not be read",
                Message = $"GalnoNor could not read the decision package folder {_rootFolder}: {ex.Message}"
            };
            // A folder-level failure returns at once with no packages and an Error diagnostic, so
            // the later Warning never replaces it.
            return loadResult;
        }

        foreach (var jsonPath in files)
        {
            CandidateDecisionPackage? package;
            string json;
            try
            {
                // Read errors and malformed JSON only skip this file; any other exception type
                // still escapes the method.
                json = File.ReadAllText(jsonPath, Encoding.UTF8);
                package = JsonSerializer.Deserialize<CandidateDecisionPackage>(json, ReadOptions);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                unreadable++;
                continue;
            }

            // A package without an id cannot be matched to its folder or shown, so it counts as
            // unreadable just like a damaged file.
            if (package is null || string.IsNullOrWhiteSpace(package.PackageId))
            {
                unreadable++;
                continue;
            }

            // Packages for other hardware are silently left out and are not counted as unreadable;
            // this match is case-sensitive, unlike the other comparisons here.
            if (!string.Equals(package.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
                continue;

            // Export names each folder "<time>-<manufacturer>-<first 8 of package id>"; a folder
            // whose name disagrees with the package inside was renamed or copied and is not trusted.
            var folderName = Path.GetFileName(Path.GetDirectoryName(jsonPath)) ?? string.Empty;
            // Ids of 8 characters or fewer are matched whole, the same rule ShortPackageId uses.
            var idPrefix = package.PackageId.Length > 8 ? package.PackageId[..8] : package.PackageId;
            // A mismatch only sets the flag; the package is still added to the results below.
            if (!folderName.EndsWith("-" + idPrefix, StringComparison.OrdinalIgnoreCase))
                loadResult.HasMetadataMismatches = true;

            // One discovery item id naming two different candidates makes the id ambiguous.
            var identity = $"{package.Candidate.Category}|{package.Candidate.Manufacturer}|{package.Candidate.Model}";
            if (identities.TryGetValue(package.Candidate.DiscoveryItemId, out var known) &&
                !string.Equals(known, identity, StringComparison.OrdinalIgnoreCase))
                loadResult.HasAmbiguousCandidateIds = true;
            // The latest identity overwrites the stored one, so with three packages A, B, A under
            // one id, both the B check and the second A check set the flag.
            identities[package.Candidate.DiscoveryItemId] = identity;

            // The raw JSON text is stored instead of the parsed object, so callers deserialize it
            // themselves and see exactly what was on disk.
            loadResult.CompatiblePackages.Add(new CandidateDecisionHistoryStoredPackage { PackageJson = json });
        }

        // Only files that failed to read or parse, or lacked an id, are counted. For example 2
        // gives "2 saved decision package files were damaged or unreadable and left out."
        if (unreadable > 0)
        {
            loadResult.StorageDiagnostic = new CandidateDecisionHistoryStorageDiagnostic
            {
                Severity = CandidateDecisionHistoryStorageDiagnosticSeverity.Warning,
                Title = "Some saved decision packages were skipped",
                Message = $"{unreadable} saved decision package file{(unreadable == 1 ? " was" : "s were")} damaged or unreadable and left out."
            };
        }

        return loadResult;
    }

    /// <summary>
    /// The current advisor run as a JSON array of decision packages, one per discovery candidate
    /// that has a saved review. Nothing is written to disk.
    /// </summary>
    public string Serialize(HardwareUpgradeAdvisorResult result) =>
        JsonSerializer.Serialize(BuildCurrentPackages(result), JsonOptions);

    /// <summary>
    /// SHA-256 of the current run's decision content with package ids and times blanked, so two
    /// runs with the same decisions and evidence give the same digest.
    /// </summary>
    public string GetPackageDigest(HardwareUpgradeAdvisorResult result)
    {
        // The packages are built fresh for this call, so blanking their fields here cannot affect
        // anything saved or returned elsewhere.
        var packages = BuildCurrentPackages(result);
        foreach (var package in packages)
        {
            package.PackageId = string.Empty;
            package.CreatedAt = default;
            package.AdvisorAnalyzedAt = default;
        }

        // Serializing with JsonOptions keeps the digest's JSON layout the same as what Serialize
        // returns.
        return ComputeSha256(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(packages, JsonOptions)));
    }

    private List<CandidateDecisionPackage> BuildCurrentPackages(HardwareUpgradeAdvisorResult result)
    {
        // Reviews with blank discovery item ids are dropped, and the set ignores case to match the
        // case-insensitive review lookup inside BuildPackage.
        var reviewed = _candidateMatchService.LoadReviews(result)
            .Select(review => review.DiscoveryItemId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only discovery items with at least one saved review are built, so BuildPackage's "no
        // review" exception is not reached through this path; output order follows LoadItems.
        return _candidateDiscoveryService.LoadItems(result)
            .Where(item => reviewed.Contains(item.Id))
            .Select(item => BuildPackage(result, item, out _))
            .ToList();
    }

    private CandidateDecisionPackage BuildPackage(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        out int staleConfirmationCount)
    {
        // This check repeats the one in LoadHistory because Export, Serialize and GetPackageDigest
        // all reach this method without any earlier check.
        var hardwareFingerprint = result.VerificationProfile.HardwareFingerprint;
        if (string.IsNullOrWhiteSpace(hardwareFingerprint))
        {
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");
        }

        // When several reviews exist for the candidate, the one with the latest EvaluatedAt
        // becomes the package's final review.
        var review = _candidateMatchService.LoadReviews(result)
            .Where(review => review.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(review => review.EvaluatedAt)
            .FirstOrDefault();

        if (review is null)
        {
            throw new InvalidOperationException(
                "Evaluate this candidate before exporting a decision package. Decision packages require a saved candidate review.");
        }

        var officialEvidence = _candidateEvidenceService.LoadForCandidate(result, candidate);
        var extractedFacts = _candidateEvidenceExtractionService.LoadForCandidate(result, candidate);
        var confirmations = _candidateEvidenceConfirmationService.LoadForCandidate(result, candidate);

        // The first requirement with the same category is used, and none found leaves
        // CandidateRequirement null in the package.
        var requirement = result.CandidateRequirements
            .FirstOrDefault(item => item.Category.Equals(candidate.Category, StringComparison.OrdinalIgnoreCase));

        var latestDecisionInputAt = GetLatestDecisionInputAt(candidate, officialEvidence, extractedFacts, confirmations);
        staleConfirmationCount = confirmations.Count(item => !item.IsCurrent);
        // A strict comparison, so a review evaluated at the same instant as the newest input still
        // counts as current; a review at 10:00 and a confirmation at 10:05 makes it predate its
        // inputs.
        var reviewPredatesInputs = review.EvaluatedAt < latestDecisionInputAt;

        var warnings = new List<string>();

        if (staleConfirmationCount > 0)
        {
            warnings.Add($"{staleConfirmationCount} human-confirmed evidence mapping(s) are stale/review-required.");
        }

        if (reviewPredatesInputs)
        {
            warnings.Add(
                "The saved candidate review predates newer discovery/evidence/confirmation input. Re-evaluate the candidate before treating the package as a current review snapshot.");
        }

        // Any warning, from stale confirmations or an out-of-date review, turns the snapshot into
        // "Review required".
        var snapshotStatus = warnings.Count == 0
            ? "Current audit snapshot"
            : "Review required";

        var package = new CandidateDecisionPackage
        {
            SchemaVersion = "galnonor-candidate-decision-package-v1",
            PackageId = Guid.NewGuid().ToString("N"),
            CreatedAt = DateTimeOffset.Now,
            SourceApplication = "GalnoNor PC Optimizer",
            HardwareFingerprint = hardwareFingerprint,
            AdvisorAnalyzedAt = result.AnalyzedAt,
            SnapshotStatus = snapshotStatus,
            LatestDecisionInputAt = latestDecisionInputAt,
            Warnings = warnings,
            Candidate = CandidateDecisionPackageCandidate.From(candidate),
            CandidateRequirement = requirement is null
                ? null
                : CandidateDecisionPackageRequirement.From(requirement),
            VerificationProfile = CandidateDecisionPackageVerificationProfile.From(
                result.VerificationProfile,
                candidate.Category),
            OfficialEvidence = officialEvidence
                .Select(CandidateDecisionPackageEvidence.From)
                .ToList(),
            ExtractedFacts = extractedFacts
                .Select(CandidateDecisionPackageClaim.From)
                .ToList(),
            HumanConfirmedMappings = confirmations
                .Select(CandidateDecisionPackageConfirmation.From)
                .ToList(),
            FinalPhase5HReview = CandidateDecisionPackageReview.From(review)
        };

        return package;
    }

    /// <summary>
    /// Returns the newest timestamp among the candidate's source data and all of its evidence,
    /// facts and confirmations; BuildPackage compares the review time against it.
    /// </summary>
    private static DateTimeOffset GetLatestDecisionInputAt(
        CandidateDiscoveryItem candidate,
        IReadOnlyList<CandidateEvidenceItem> officialEvidence,
        IReadOnlyList<CandidateEvidenceClaim> extractedFacts,
        IReadOnlyList<CandidateEvidenceGateConfirmation> confirmations)
    {
        // SourceObservedAt wins when set, and ImportedAt is used only when it is default; if every
        // input is default, the result is default too.
        var latest = candidate.SourceObservedAt != default
            ? candidate.SourceObservedAt
            : candidate.ImportedAt;

        foreach (var item in officialEvidence)
        {
            if (item.ObservedAt > latest)
            {
                latest = item.ObservedAt;
            }
        }

        foreach (var item in extractedFacts)
        {
            if (item.ObservedAt > latest)
            {
                latest = item.ObservedAt;
            }
        }

        foreach (var item in confirmations)
        {
            if (item.ConfirmedAt > latest)
            {
                latest = item.ConfirmedAt;
            }
        }

        return latest;
    }

    private static string ComputeSha256(byte[] bytes)
    {
        // Gives the 64-character lowercase hex form used both in the hash file and as the return
        // value of GetPackageDigest.
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Turns free text into a file-name fragment. For example "  Big Disk / Co " trims to "Big Disk
    /// / Co", maps to "Big-Disk---Co" and collapses to "Big-Disk-Co"; "///" ends as an empty
    /// string.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();

        foreach (var character in value.Trim())
        {
            // Whitespace is replaced as well as the platform's invalid file-name characters, so
            // the fragment never contains spaces.
            if (invalid.Contains(character) || char.IsWhiteSpace(character))
            {
                builder.Append('-');
                continue;
            }

            builder.Append(character);
        }

        var safe = builder.ToString();
        // A single Replace pass can leave doubled hyphens behind, so the loop repeats until no
        // "--" is left.
        while (safe.Contains("--", StringComparison.Ordinal))
        {
            safe = safe.Replace("--", "-", StringComparison.Ordinal);
        }

        // Leading and trailing hyphens are trimmed before the 80-character cap; Export then cuts
        // the result further, to 18 characters.
        return safe.Trim('-')[..Math.Min(80, safe.Trim('-').Length)];
    }

    /// <summary>
    /// Writes the readable report that goes beside the JSON. It is not hashed, and the candidate's
    /// price text, source URL and notes appear only in the JSON.
    /// </summary>
    private static string BuildTextSummary(CandidateDecisionPackage package)
    {
        var lines = new List<string>
        {
            "GalnoNor PC Optimizer",
            "Candidate Decision Package / Audit Trail",
            "========================================",
            string.Empty,
            $"Package ID: {package.PackageId}",
            $"Created: {package.CreatedAt.LocalDateTime:g}",
            $"Snapshot status: {package.SnapshotStatus}",
            $"Hardware fingerprint: {package.HardwareFingerprint}",
            $"Advisor analyzed: {package.AdvisorAnalyzedAt.LocalDateTime:g}",
            $"Latest decision input: {package.LatestDecisionInputAt.LocalDateTime:g}",
            string.Empty,
            "IMPORTANT",
            "---------",
            "This package records the discovery, evidence, explicit human confirmations, and saved candidate review. It is an audit record, not an automatic compatibility guarantee.",
            string.Empty,
            "CANDIDATE",
            "---------",
            $"Category: {package.Candidate.Category}",
            $"Manufacturer: {package.Candidate.Manufacturer}",
            $"Model: {package.Candidate.Model}",
            $"Capacity GB: {package.Candidate.CapacityGb:0.#}",
            $"Form factor: {package.Candidate.FormFactor}",
            $"Connector/interface: {package.Candidate.ConnectorOrInterface}",
            $"Retailer: {package.Candidate.RetailerName}",
            $"Provider: {package.Candidate.SourceName}",
            $"Provider product ID: {package.Candidate.ProviderProductId}",
            $"Product URL: {package.Candidate.ProductUrl}",
            $"Source observed: {package.Candidate.SourceObservedAt.LocalDateTime:g}",
            string.Empty
        };

        // The requirement section is left out completely when no category-matching requirement was
        // found.
        if (package.CandidateRequirement is not null)
        {
            lines.Add("VERIFIED SEARCH REQUIREMENT");
            lines.Add("---------------------------");
            lines.Add($"Current hardware: {package.CandidateRequirement.CurrentHardware}");
            lines.Add($"Target requirement: {package.CandidateRequirement.TargetRequirement}");
            lines.Add($"Verified facts: {package.CandidateRequirement.VerifiedFacts}");
            lines.Add($"Verification progress: {package.CandidateRequirement.VerificationChecksCompleted}/{package.CandidateRequirement.VerificationChecksRequired}");
            lines.Add(string.Empty);
        }

        lines.Add($"OFFICIAL EVIDENCE LEADS ({package.OfficialEvidence.Count})");
        lines.Add("-----------------------");

        foreach (var evidence in package.OfficialEvidence)
        {
            lines.Add($"- {evidence.Title} | {evidence.Domain} | observed {evidence.ObservedAt.LocalDateTime:g}");
            lines.Add($"  {evidence.Url}");
        }

        lines.Add(string.Empty);
        lines.Add($"EXTRACTED STRUCTURED FACTS ({package.ExtractedFacts.Count})");
        lines.Add("--------------------------");

        foreach (var fact in package.ExtractedFacts)
        {
            lines.Add($"- {fact.ClaimType}: {fact.Value}");
            lines.Add($"  Source: {fact.SourceUrl}");
            lines.Add($"  Source SHA-256: {fact.SourceContentHash}");
            lines.Add($"  Observed: {fact.ObservedAt.LocalDateTime:g}");

            // Facts without an evidence snippet skip the context line and do not print an empty
            // one.
            if (!string.IsNullOrWhiteSpace(fact.EvidenceSnippet))
            {
                lines.Add($"  Evidence context: {fact.EvidenceSnippet}");
            }
        }

        lines.Add(string.Empty);
        lines.Add($"HUMAN-CONFIRMED PHASE 5H MAPPINGS ({package.HumanConfirmedMappings.Count})");
        lines.Add("----------------------------------");

        foreach (var confirmation in package.HumanConfirmedMappings)
        {
            lines.Add($"- Gate: {confirmation.GateDisplay}");
            lines.Add($"  Claim: {confirmation.ClaimType}: {confirmation.ClaimValue}");
            lines.Add($"  Status: {confirmation.Status}");
            lines.Add($"  Confirmed: {confirmation.ConfirmedAt.LocalDateTime:g}");
            lines.Add($"  Official source: {confirmation.SourceUrl}");
            lines.Add($"  Source SHA-256: {confirmation.SourceContentHash}");
        }

        lines.Add(string.Empty);
        lines.Add("FINAL SAVED PHASE 5H REVIEW");
        lines.Add("---------------------------");
        lines.Add($"Verdict: {package.FinalPhase5HReview.Verdict}");
        lines.Add($"Evaluated: {package.FinalPhase5HReview.EvaluatedAt.LocalDateTime:g}");
        lines.Add($"Decision summary: {package.FinalPhase5HReview.DecisionSummary}");
        lines.Add($"Evidence summary: {package.FinalPhase5HReview.EvidenceSummary}");
        lines.Add($"Notes: {package.FinalPhase5HReview.Notes}");
        lines.Add($"Storage form factor confirmed: {package.FinalPhase5HReview.StorageFormFactorConfirmed}");
        lines.Add($"Storage connector confirmed: {package.FinalPhase5HReview.StorageConnectorConfirmed}");
        lines.Add($"Storage fit confirmed: {package.FinalPhase5HReview.StorageFitConfirmed}");
        lines.Add($"Processor support list confirmed: {package.FinalPhase5HReview.ProcessorSupportListConfirmed}");
        lines.Add($"Processor BIOS confirmed: {package.FinalPhase5HReview.ProcessorBiosConfirmed}");
        lines.Add($"Processor socket/chipset confirmed: {package.FinalPhase5HReview.ProcessorSocketChipsetConfirmed}");
        lines.Add($"Processor cooling confirmed: {package.FinalPhase5HReview.ProcessorCoolingConfirmed}");
        lines.Add($"Processor power confirmed: {package.FinalPhase5HReview.ProcessorPowerConfirmed}");
        lines.Add(string.Empty);
        lines.Add("PACKAGE WARNINGS");
        lines.Add("----------------");

        // An empty warning list still prints a "None" line, so the section always says whether the
        // snapshot needs review.
        if (package.Warnings.Count == 0)
        {
            lines.Add("- None");
        }
        else
        {
            foreach (var warning in package.Warnings)
            {
                lines.Add($"- {warning}");
            }
        }

        lines.Add(string.Empty);
        lines.Add("INTEGRITY");
        lines.Add("---------");
        // Only the JSON file is covered by the hash, so editing this summary does not break the
        // integrity check.
        lines.Add("The accompanying candidate-decision-package.sha256.txt contains the SHA-256 hash of the JSON package.");

        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Root object written to candidate-decision-package.json; its serialized form is what the SHA-256
/// file and GetPackageDigest hash.
/// </summary>
public sealed class CandidateDecisionPackage
{
    public string SchemaVersion { get; set; } = string.Empty;

    public string PackageId { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; }

    public string SourceApplication { get; set; } = string.Empty;

    public string HardwareFingerprint { get; set; } = string.Empty;

    public DateTimeOffset AdvisorAnalyzedAt { get; set; }

    public DateTimeOffset LatestDecisionInputAt { get; set; }

    public string SnapshotStatus { get; set; } = string.Empty;

    public List<string> Warnings { get; set; } = [];

    public CandidateDecisionPackageCandidate Candidate { get; set; } = new();

    public CandidateDecisionPackageRequirement? CandidateRequirement { get; set; }

    public CandidateDecisionPackageVerificationProfile VerificationProfile { get; set; } = new();

    public List<CandidateDecisionPackageEvidence> OfficialEvidence { get; set; } = [];

    public List<CandidateDecisionPackageClaim> ExtractedFacts { get; set; } = [];

    public List<CandidateDecisionPackageConfirmation> HumanConfirmedMappings { get; set; } = [];

    public CandidateDecisionPackageReview FinalPhase5HReview { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps this derived text out of the saved JSON, and so out of the file hash and
    /// the digest.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary =>
        $"{Candidate.Category} • {Candidate.Manufacturer} {Candidate.Model} • {SnapshotStatus}";
}

public sealed class CandidateDecisionPackageCandidate
{
    public string DiscoveryItemId { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public double CapacityGb { get; set; }

    public string FormFactor { get; set; } = string.Empty;

    public string ConnectorOrInterface { get; set; } = string.Empty;

    public string PriceText { get; set; } = string.Empty;

    public string RetailerName { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string ProviderProductId { get; set; } = string.Empty;

    public string ProductUrl { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public DateTimeOffset ImportedAt { get; set; }

    public DateTimeOffset SourceObservedAt { get; set; }

    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Copies every discovery field into the package. DiscoveryItemId, Category, Manufacturer and
    /// Model are what LoadHistory later uses to detect ambiguous ids.
    /// </summary>
    public static CandidateDecisionPackageCandidate From(CandidateDiscoveryItem item) => new()
    {
        DiscoveryItemId = item.Id,
        Category = item.Category,
        Manufacturer = item.Manufacturer,
        Model = item.Model,
        CapacityGb = item.CapacityGb,
        FormFactor = item.FormFactor,
        ConnectorOrInterface = item.ConnectorOrInterface,
        PriceText = item.PriceText,
        RetailerName = item.RetailerName,
        SourceName = item.SourceName,
        ProviderProductId = item.ProviderProductId,
        ProductUrl = item.ProductUrl,
        SourceUrl = item.SourceUrl,
        ImportedAt = item.ImportedAt,
        SourceObservedAt = item.SourceObservedAt,
        Notes = item.Notes
    };
}
