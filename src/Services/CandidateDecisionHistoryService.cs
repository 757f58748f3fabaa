/*
 * Finds exported decision packages on disk that match a hardware fingerprint and a candidate,
 * checks each against its saved SHA-256 file, and records what changed between two of them.
 * LoadHistory scans the package folder and returns matching entries oldest first; CompareLatest
 * takes the last two of that list, while CompareSelected accepts any two entries. CompareSelected
 * orders the pair by creation time, runs six area comparers that all append to one shared Changes
 * list, adds integrity warnings, and then derives the count and summary from that list. Each
 * comparison is written as a JSON file plus a plain-text report into the comparisons subfolder
 * before it is returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Formal decision package history and change comparison.
/// Reads previously exported decision packages and produces a structured,
/// local comparison between an older and a newer package for the same hardware
/// fingerprint and discovery candidate. Read/write ONLY under the app's local
/// candidate-decision-packages folder.
/// </summary>
public sealed class CandidateDecisionHistoryService
{
    /// <summary>
    /// Shared by package reading and comparison writing: output uses camelCase names and
    /// indentation, and reading ignores property-name case so packages written with either casing
    /// still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Both folders are fixed at construction; the comparison folder sits inside the package root,
    /// which is why LoadHistory skips paths under it.
    /// </summary>
    private readonly string _packageRoot;
    private readonly string _comparisonRoot;

    /// <summary>
    /// Creates both folders up front (CreateDirectory does nothing when a folder already exists),
    /// so later scans and saves can assume they exist. The root comes from the app's local data
    /// folder, so the service depends on that storage API being available.
    /// </summary>
    public CandidateDecisionHistoryService()
    {
        var localFolder = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        _packageRoot = Path.Combine(localFolder, "candidate-decision-packages");
        _comparisonRoot = Path.Combine(_packageRoot, "comparisons");
        Directory.CreateDirectory(_packageRoot);
        Directory.CreateDirectory(_comparisonRoot);
    }

    /// <summary>
    /// Throws when fewer than two matching packages load; unreadable or foreign JSON files are
    /// dropped by LoadHistory and do not count toward the two.
    /// </summary>
    public CandidateDecisionHistoryComparison CompareLatest(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        var history = LoadHistory(result, candidate);
        if (history.Count < 2)
            throw new InvalidOperationException("At least two exported decision packages are required for comparison. Export this candidate again after a later review or evidence update.");

        // History is sorted ascending by CreatedAt, so [^2] is the second newest and [^1] the
        // newest; for packages A, B, C this compares B with C. The count is passed on so
        // CompareSelected does not scan the folder again.
        return CompareSelected(result, candidate, history[^2], history[^1], history.Count);
    }

    /// <summary>
    /// The argument order does not matter because the pair is reordered by CreatedAt. Each call
    /// writes two files, so even a comparison used only for display adds to the comparisons folder.
    /// </summary>
    public CandidateDecisionHistoryComparison CompareSelected(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateDecisionHistoryEntry first,
        CandidateDecisionHistoryEntry second,
        int? packageCount = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        // The same package picked twice is refused; IDs are matched without regard to case.
        if (string.Equals(first.Package.PackageId, second.Package.PackageId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose two different decision packages to compare.");

        // On equal CreatedAt values the first argument is treated as the older one, and
        // ReferenceEquals on the next line then takes the other entry as newer, which holds even
        // if both entries have equal content.
        var older = first.Package.CreatedAt <= second.Package.CreatedAt ? first : second;
        var newer = ReferenceEquals(older, first) ? second : first;

        // When no count is given, PackageCount loads the history again, which re-reads and
        // re-hashes every matching package file.
        var comparison = new CandidateDecisionHistoryComparison
        {
            ComparisonId = Guid.NewGuid().ToString("N"),
            CreatedAt = DateTimeOffset.Now,
            HardwareFingerprint = result.VerificationProfile.HardwareFingerprint,
            DiscoveryItemId = candidate.Id,
            Manufacturer = candidate.Manufacturer,
            Model = candidate.Model,
            PackageCount = packageCount ?? LoadHistory(result, candidate).Count,
            OlderPackageId = older.Package.PackageId,
            OlderCreatedAt = older.Package.CreatedAt,
            OlderSnapshotStatus = older.Package.SnapshotStatus,
            OlderIntegrityStatus = older.IntegrityStatus,
            NewerPackageId = newer.Package.PackageId,
            NewerCreatedAt = newer.Package.CreatedAt,
            NewerSnapshotStatus = newer.Package.SnapshotStatus,
            NewerIntegrityStatus = newer.IntegrityStatus
        };

        // Changes appear in Changes, and in the text report, grouped by area in this call order.
        // Each comparer only appends, so none can remove or alter another's entries.
        CompareCandidateFields(older.Package, newer.Package, comparison);
        CompareEvidence(older.Package, newer.Package, comparison);
        CompareFacts(older.Package, newer.Package, comparison);
        CompareConfirmations(older.Package, newer.Package, comparison);
        CompareFinalReview(older.Package, newer.Package, comparison);
        CompareWarnings(older.Package, newer.Package, comparison);

        // Integrity problems go to ImportantWarnings, not Changes, so a failed or missing hash
        // alone leaves ChangeCount at zero and HasMeaningfulChanges false. The check relies on the
        // exact "Verified" text that VerifyPackageIntegrity returns, so the two must stay in step.
        if (!string.Equals(older.IntegrityStatus, "Verified", StringComparison.OrdinalIgnoreCase))
            comparison.ImportantWarnings.Add($"Older package integrity: {older.IntegrityStatus}");
        if (!string.Equals(newer.IntegrityStatus, "Verified", StringComparison.OrdinalIgnoreCase))
            comparison.ImportantWarnings.Add($"Newer package integrity: {newer.IntegrityStatus}");

        // Count and flag are derived only after all comparers ran; a change added after this point
        // would leave them stale.
        comparison.ChangeCount = comparison.Changes.Count;
        comparison.HasMeaningfulChanges = comparison.ChangeCount > 0;
        comparison.Summary = comparison.HasMeaningfulChanges
            ? $"{comparison.ChangeCount} recorded change(s) between the selected decision packages."
            : "No recorded decision/evidence changes between the selected decision packages.";

        // Saving sets JsonPath and TextPath on the comparison, so the returned object carries
        // where its files went. A failing write throws here and nothing is returned.
        SaveComparison(comparison);
        return comparison;
    }

    /// <summary>
    /// The same folder that SaveComparison writes into.
    /// </summary>
    public string ComparisonFolderPath => _comparisonRoot;

    /// <summary>
    /// Every saved package for the current hardware fingerprint, whatever its candidate.
    /// </summary>
    public IReadOnlyList<CandidateDecisionHistoryEntry> LoadHistory(HardwareUpgradeAdvisorResult result) =>
        LoadHistory(result, null);

    /// <summary>
    /// With a null candidate every package of the fingerprint is kept; with a candidate, a package
    /// is kept if either ID rule below holds. Packages are found by their exact file name anywhere
    /// below the package root.
    /// </summary>
    public IReadOnlyList<CandidateDecisionHistoryEntry> LoadHistory(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem? candidate)
    {
        // A blank fingerprint is refused here; matched as is, it would select packages that stored
        // the same blank value.
        var fingerprint = result.VerificationProfile.HardwareFingerprint;
        if (string.IsNullOrWhiteSpace(fingerprint))
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");

        var entries = new List<CandidateDecisionHistoryEntry>();
        if (!Directory.Exists(_packageRoot))
            return entries;

        // The search is recursive, so each exported package can live in its own subfolder; the
        // integrity check then looks for the hash file beside each JSON file.
        foreach (var jsonPath in Directory.EnumerateFiles(_packageRoot, "candidate-decision-package.json", SearchOption.AllDirectories))
        {
            // Only standalone decision packages are compared, not comparison JSON files.
            if (jsonPath.Contains($"{Path.DirectorySeparatorChar}comparisons{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // Any exception thrown while reading, parsing or matching a file, or building its
                // entry, lands in the empty catch below, so a bad file is left out of the history
                // rather than stopping the scan.
                var package = JsonSerializer.Deserialize<CandidateDecisionPackage>(
                    File.ReadAllText(jsonPath, Encoding.UTF8),
                    JsonOptions);
                if (package is null)
                    continue;
                // The fingerprint must match exactly, including case, unlike the candidate IDs
                // below, which match without regard to case.
                if (!string.Equals(package.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
                    continue;

                // A package belongs to this candidate if either the discovery item ID matches or
                // both sides carry the same non-blank provider product ID. The second rule keeps
                // history joined when the discovery item was re-created. Two blank provider IDs
                // never count as a match.
                // Without a candidate, every package of this fingerprint is listed.
                var sameDiscoveryItem = candidate is null || package.Candidate.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase);
                // candidate?.ProviderProductId is null when candidate is null, so this rule is
                // false then and the later candidate! is never reached without a candidate.
                var sameProviderProduct = !string.IsNullOrWhiteSpace(candidate?.ProviderProductId)
                    && !string.IsNullOrWhiteSpace(package.Candidate.ProviderProductId)
                    && package.Candidate.ProviderProductId.Equals(candidate!.ProviderProductId, StringComparison.OrdinalIgnoreCase);
                if (!sameDiscoveryItem && !sameProviderProduct)
                    continue;

                // The integrity check runs for every matching package during the scan, so loading
                // history costs a full SHA-256 pass over each matching JSON file.
                entries.Add(new CandidateDecisionHistoryEntry
                {
                    Package = package,
                    JsonPath = jsonPath,
                    FolderPath = Path.GetDirectoryName(jsonPath) ?? string.Empty,
                    IntegrityStatus = VerifyPackageIntegrity(jsonPath)
                });
            }
            catch
            {
                // Ignore corrupt or non-audit JSON files inside the storage root.
            }
        }

        // OrderBy is stable, so packages with equal CreatedAt keep the order in which the file
        // system enumerated them.
        return entries
            .OrderBy(item => item.Package.CreatedAt)
            .ToList();
    }


    /// <summary>
    /// Returns a status text rather than a bool; the text goes into the comparison and the report
    /// unchanged. Any exception becomes a status message, so this method passes no exception up to
    /// LoadHistory.
    /// </summary>
    private static string VerifyPackageIntegrity(string jsonPath)
    {
        try
        {
            var folder = Path.GetDirectoryName(jsonPath) ?? string.Empty;
            var hashPath = Path.Combine(folder, "candidate-decision-package.sha256.txt");
            if (!File.Exists(hashPath))
                return "Hash file missing";

            // Only the first line of the hash file is read; an empty file yields an empty token
            // and is reported as invalid.
            var firstLine = File.ReadLines(hashPath).FirstOrDefault() ?? string.Empty;
            // Takes the first space- or tab-separated token, so both a bare hash and a hash
            // followed by spaces and the file name are accepted.
            var saved = firstLine.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // A SHA-256 digest is 32 bytes, which is 64 hex characters; any other length is
            // rejected before hashing. The characters are not checked to be hex, so a wrong
            // 64-character token simply fails the compare.
            if (saved.Length != 64)
                return "Hash file invalid";

            // The hash covers the raw file bytes, so any byte change to the JSON, including
            // whitespace or line endings, makes the check fail even when the parsed content is the
            // same.
            var hashBytes = SHA256.HashData(File.ReadAllBytes(jsonPath));
            // Convert.ToHexString returns uppercase; lowering it plus the case-insensitive compare
            // lets hash files in either case verify.
            var actual = Convert.ToHexString(hashBytes).ToLowerInvariant();
            return actual.Equals(saved, StringComparison.OrdinalIgnoreCase)
                ? "Verified"
                : "FAILED — JSON does not match saved SHA-256";
        }
        catch (Exception ex)
        {
            return $"Integrity check unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// Each field goes through AddChangeIfDifferent, so differences only in surrounding spaces or
    /// letter case are not reported.
    /// </summary>
    private static void CompareCandidateFields(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        AddChangeIfDifferent(comparison, "Candidate", "Price", older.Candidate.PriceText, newer.Candidate.PriceText);
        AddChangeIfDifferent(comparison, "Candidate", "Retailer", older.Candidate.RetailerName, newer.Candidate.RetailerName);
        AddChangeIfDifferent(comparison, "Candidate", "Provider product ID", older.Candidate.ProviderProductId, newer.Candidate.ProviderProductId);
        AddChangeIfDifferent(comparison, "Candidate", "Form factor", older.Candidate.FormFactor, newer.Candidate.FormFactor);
        AddChangeIfDifferent(comparison, "Candidate", "Connector / interface", older.Candidate.ConnectorOrInterface, newer.Candidate.ConnectorOrInterface);
        AddChangeIfDifferent(comparison, "Package", "Snapshot status", older.SnapshotStatus, newer.SnapshotStatus);
    }

    /// <summary>
    /// Evidence is matched only by URL: a URL present in both packages produces no change even if
    /// its title or observed time differs.
    /// </summary>
    private static void CompareEvidence(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        // Items with a blank URL are dropped, and when one URL appears several times only the most
        // recently observed copy is kept, giving one item per URL regardless of case.
        var olderEvidence = older.OfficialEvidence
            .Where(item => !string.IsNullOrWhiteSpace(item.Url))
            .GroupBy(item => item.Url, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ObservedAt).First(), StringComparer.OrdinalIgnoreCase);
        var newerEvidence = newer.OfficialEvidence
            .Where(item => !string.IsNullOrWhiteSpace(item.Url))
            .GroupBy(item => item.Url, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ObservedAt).First(), StringComparer.OrdinalIgnoreCase);

        // The title reported for an added URL comes from its newest observation in the newer
        // package.
        foreach (var url in newerEvidence.Keys.Except(olderEvidence.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var item = newerEvidence[url];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Official evidence",
                ChangeType = "Added",
                Item = item.Title,
                OldValue = string.Empty,
                NewValue = item.Url
            });
        }

        foreach (var url in olderEvidence.Keys.Except(newerEvidence.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var item = olderEvidence[url];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Official evidence",
                ChangeType = "Removed",
                Item = item.Title,
                OldValue = item.Url,
                NewValue = string.Empty
            });
        }
    }

    /// <summary>
    /// Facts are keyed by claim type and value together, so a changed value shows up as one Removed
    /// and one Added entry, never as Changed. Example: type "Capacity" going from "1 TB" to "2 TB"
    /// gives keys "Capacity|1 TB" and "Capacity|2 TB", which do not overlap.
    /// </summary>
    private static void CompareFacts(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        var olderFacts = BuildFactMap(older.ExtractedFacts);
        var newerFacts = BuildFactMap(newer.ExtractedFacts);

        foreach (var key in newerFacts.Keys.Except(olderFacts.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var fact = newerFacts[key];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Structured facts",
                ChangeType = "Added",
                Item = fact.ClaimType,
                OldValue = string.Empty,
                NewValue = fact.Value
            });
        }

        foreach (var key in olderFacts.Keys.Except(newerFacts.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var fact = olderFacts[key];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Structured facts",
                ChangeType = "Removed",
                Item = fact.ClaimType,
                OldValue = fact.Value,
                NewValue = string.Empty
            });
        }

        // A fact present in both packages is reported only when its source content hash differs,
        // meaning the same claim was taken from changed source content; both hashes are shortened
        // for display.
        foreach (var key in olderFacts.Keys.Intersect(newerFacts.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var oldFact = olderFacts[key];
            var newFact = newerFacts[key];
            if (!string.Equals(oldFact.SourceContentHash, newFact.SourceContentHash, StringComparison.OrdinalIgnoreCase))
            {
                comparison.Changes.Add(new CandidateDecisionHistoryChange
                {
                    Area = "Structured facts",
                    ChangeType = "Source changed",
                    Item = $"{newFact.ClaimType}: {newFact.Value}",
                    OldValue = ShortHash(oldFact.SourceContentHash),
                    NewValue = ShortHash(newFact.SourceContentHash)
                });
            }
        }
    }

    /// <summary>
    /// Trimming and the case-insensitive comparer make " capacity|1 tb" and "Capacity|1 TB" the
    /// same key. Among duplicates the latest ObservedAt wins; on a tie, OrderByDescending is
    /// stable, so the first listed of them is kept.
    /// </summary>
    private static Dictionary<string, CandidateDecisionPackageClaim> BuildFactMap(IReadOnlyList<CandidateDecisionPackageClaim> facts)
    {
        return facts
            .GroupBy(item => $"{item.ClaimType.Trim()}|{item.Value.Trim()}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ObservedAt).First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Confirmations are keyed by gate, one per gate, keeping the most recent ConfirmedAt. A gate
    /// present in only one package gives Added or Removed, with claim type, value and status joined
    /// into one text.
    /// </summary>
    private static void CompareConfirmations(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        var olderConfirmations = older.HumanConfirmedMappings
            .GroupBy(item => item.Gate, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ConfirmedAt).First(), StringComparer.OrdinalIgnoreCase);
        var newerConfirmations = newer.HumanConfirmedMappings
            .GroupBy(item => item.Gate, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ConfirmedAt).First(), StringComparer.OrdinalIgnoreCase);

        foreach (var gate in newerConfirmations.Keys.Except(olderConfirmations.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var item = newerConfirmations[gate];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Human-confirmed mapping",
                ChangeType = "Added",
                Item = item.GateDisplay,
                OldValue = string.Empty,
                NewValue = $"{item.ClaimType}: {item.ClaimValue} • {item.Status}"
            });
        }

        foreach (var gate in olderConfirmations.Keys.Except(newerConfirmations.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var item = olderConfirmations[gate];
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Human-confirmed mapping",
                ChangeType = "Removed",
                Item = item.GateDisplay,
                OldValue = $"{item.ClaimType}: {item.ClaimValue} • {item.Status}",
                NewValue = string.Empty
            });
        }

        // For a gate present in both packages up to three changes can be recorded: the claim text,
        // the status, and the source content hash. The claim and status checks go through
        // AddChangeIfDifferent and ignore case and surrounding spaces.
        foreach (var gate in olderConfirmations.Keys.Intersect(newerConfirmations.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var oldItem = olderConfirmations[gate];
            var newItem = newerConfirmations[gate];
            AddChangeIfDifferent(comparison, "Human-confirmed mapping", $"{newItem.GateDisplay} claim", $"{oldItem.ClaimType}: {oldItem.ClaimValue}", $"{newItem.ClaimType}: {newItem.ClaimValue}");
            AddChangeIfDifferent(comparison, "Human-confirmed mapping", $"{newItem.GateDisplay} status", oldItem.Status, newItem.Status);
            if (!string.Equals(oldItem.SourceContentHash, newItem.SourceContentHash, StringComparison.OrdinalIgnoreCase))
            {
                comparison.Changes.Add(new CandidateDecisionHistoryChange
                {
                    Area = "Human-confirmed mapping",
                    ChangeType = "Source changed",
                    Item = newItem.GateDisplay,
                    OldValue = ShortHash(oldItem.SourceContentHash),
                    NewValue = ShortHash(newItem.SourceContentHash)
                });
            }
        }
    }

    /// <summary>
    /// Verdict and capacity are compared as text; the eight confirmation flags go through
    /// AddBooleanChange, which files them under the same "Candidate review" area.
    /// </summary>
    private static void CompareFinalReview(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        var olderReview = older.FinalPhase5HReview;
        var newerReview = newer.FinalPhase5HReview;

        AddChangeIfDifferent(comparison, "Candidate review", "Verdict", olderReview.Verdict, newerReview.Verdict);
        // Capacity is formatted to at most two decimals before comparing, so tiny differences
        // vanish: 1000 and 1000.001 both become "1000", while 512 and 512.5 are reported.
        // Formatting uses the current culture, so the decimal separator follows it.
        AddChangeIfDifferent(comparison, "Candidate review", "Storage capacity", olderReview.StorageCapacityGb.ToString("0.##"), newerReview.StorageCapacityGb.ToString("0.##"));
        AddBooleanChange(comparison, "Storage form factor", olderReview.StorageFormFactorConfirmed, newerReview.StorageFormFactorConfirmed);
        AddBooleanChange(comparison, "Storage connector", olderReview.StorageConnectorConfirmed, newerReview.StorageConnectorConfirmed);
        AddBooleanChange(comparison, "Storage fit", olderReview.StorageFitConfirmed, newerReview.StorageFitConfirmed);
        AddBooleanChange(comparison, "Processor support list", olderReview.ProcessorSupportListConfirmed, newerReview.ProcessorSupportListConfirmed);
        AddBooleanChange(comparison, "Processor BIOS", olderReview.ProcessorBiosConfirmed, newerReview.ProcessorBiosConfirmed);
        AddBooleanChange(comparison, "Processor socket/chipset", olderReview.ProcessorSocketChipsetConfirmed, newerReview.ProcessorSocketChipsetConfirmed);
        AddBooleanChange(comparison, "Processor cooling", olderReview.ProcessorCoolingConfirmed, newerReview.ProcessorCoolingConfirmed);
        AddBooleanChange(comparison, "Processor power", olderReview.ProcessorPowerConfirmed, newerReview.ProcessorPowerConfirmed);
    }

    /// <summary>
    /// Warnings are compared as sets of texts ignoring case; Except also removes duplicates, so a
    /// warning listed twice in the newer package yields one Added entry, and one present in both is
    /// never reported even if its count changed.
    /// </summary>
    private static void CompareWarnings(
        CandidateDecisionPackage older,
        CandidateDecisionPackage newer,
        CandidateDecisionHistoryComparison comparison)
    {
        foreach (var added in newer.Warnings.Except(older.Warnings, StringComparer.OrdinalIgnoreCase))
        {
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Package warnings",
                ChangeType = "Added",
                Item = "Audit warning",
                OldValue = string.Empty,
                NewValue = added
            });
        }

        foreach (var cleared in older.Warnings.Except(newer.Warnings, StringComparer.OrdinalIgnoreCase))
        {
            comparison.Changes.Add(new CandidateDecisionHistoryChange
            {
                Area = "Package warnings",
                ChangeType = "Cleared",
                Item = "Audit warning",
                OldValue = cleared,
                NewValue = string.Empty
            });
        }
    }

    /// <summary>
    /// Only a flipped flag is recorded, with fixed "Confirmed" and "Not confirmed" wording instead
    /// of true and false.
    /// </summary>
    private static void AddBooleanChange(
        CandidateDecisionHistoryComparison comparison,
        string item,
        bool oldValue,
        bool newValue)
    {
        if (oldValue == newValue)
            return;
        comparison.Changes.Add(new CandidateDecisionHistoryChange
        {
            Area = "Candidate review",
            ChangeType = "Changed",
            Item = item,
            OldValue = oldValue ? "Confirmed" : "Not confirmed",
            NewValue = newValue ? "Confirmed" : "Not confirmed"
        });
    }

    /// <summary>
    /// Nulls count as empty and both values are trimmed before the case-insensitive compare, so
    /// null, "" and "  " are equal, and "Sata" equals "SATA ". The trimmed texts are what the
    /// change stores.
    /// </summary>
    private static void AddChangeIfDifferent(
        CandidateDecisionHistoryComparison comparison,
        string area,
        string item,
        string? oldValue,
        string? newValue)
    {
        // An empty old text against a non-empty new one is still recorded as "Changed"; the text
        // report then prints only the Newer line because it skips blank values.
        var oldText = oldValue?.Trim() ?? string.Empty;
        var newText = newValue?.Trim() ?? string.Empty;
        if (oldText.Equals(newText, StringComparison.OrdinalIgnoreCase))
            return;
        comparison.Changes.Add(new CandidateDecisionHistoryChange
        {
            Area = area,
            ChangeType = "Changed",
            Item = item,
            OldValue = oldText,
            NewValue = newText
        });
    }

    /// <summary>
    /// File names join the timestamp, a cleaned manufacturer name and the first eight characters of
    /// the comparison ID with dashes, so two comparisons saved in the same second for the same
    /// manufacturer still get distinct names.
    /// </summary>
    private void SaveComparison(CandidateDecisionHistoryComparison comparison)
    {
        // The timestamp uses CreatedAt's own offset, which is local time because CreatedAt is set
        // from DateTimeOffset.Now.
        var timestamp = comparison.CreatedAt.ToString("yyyyMMdd-HHmmss");
        var safeName = MakeSafeFileName(comparison.Manufacturer);
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "candidate";
        // The name part is capped at 18 characters; an empty or unusable manufacturer has already
        // fallen back to "candidate" just above.
        if (safeName.Length > 18)
            safeName = safeName[..18];
        // ComparisonId is a GUID in "N" format, 32 hex digits with no dashes, so the first 8
        // characters always exist.
        var baseName = $"{timestamp}-{safeName}-{comparison.ComparisonId[..8]}";

        // Paths are set before serializing so the saved JSON records its own location and that of
        // the text report.
        comparison.JsonPath = Path.Combine(_comparisonRoot, $"{baseName}.json");
        comparison.TextPath = Path.Combine(_comparisonRoot, $"{baseName}.txt");

        var json = JsonSerializer.Serialize(comparison, JsonOptions);
        // Written as UTF-8 without a byte-order mark. The JSON is written first; if the text write
        // fails, the JSON file remains and the exception propagates.
        File.WriteAllText(comparison.JsonPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.WriteAllText(comparison.TextPath, BuildTextReport(comparison), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Lays out a header, both package blocks, the summary, any important warnings, every change
    /// and a fixed interpretation note; the text is built only from the comparison object, never
    /// from the package files.
    /// </summary>
    private static string BuildTextReport(CandidateDecisionHistoryComparison comparison)
    {
        var lines = new List<string>
        {
            "GalnoNor PC Optimizer",
            "Decision Package History / Change Comparison",
            "============================================",
            string.Empty,
            $"Comparison ID: {comparison.ComparisonId}",
            $"Created: {comparison.CreatedAt.LocalDateTime:g}",
            $"Candidate: {comparison.Manufacturer} {comparison.Model}",
            $"Hardware fingerprint: {comparison.HardwareFingerprint}",
            $"Matching package history: {comparison.PackageCount}",
            string.Empty,
            "OLDER PACKAGE",
            "-------------",
            $"Package ID: {comparison.OlderPackageId}",
            $"Created: {comparison.OlderCreatedAt.LocalDateTime:g}",
            $"Snapshot status: {comparison.OlderSnapshotStatus}",
            $"Integrity: {comparison.OlderIntegrityStatus}",
            string.Empty,
            "NEWER PACKAGE",
            "-------------",
            $"Package ID: {comparison.NewerPackageId}",
            $"Created: {comparison.NewerCreatedAt.LocalDateTime:g}",
            $"Snapshot status: {comparison.NewerSnapshotStatus}",
            $"Integrity: {comparison.NewerIntegrityStatus}",
            string.Empty,
            "COMPARISON SUMMARY",
            "------------------",
            comparison.Summary,
            string.Empty
        };

        // This section appears only when at least one package failed the "Verified" check.
        if (comparison.ImportantWarnings.Count > 0)
        {
            lines.Add("IMPORTANT WARNINGS");
            lines.Add("------------------");
            foreach (var warning in comparison.ImportantWarnings)
                lines.Add($"- {warning}");
            lines.Add(string.Empty);
        }

        lines.Add($"CHANGES ({comparison.Changes.Count})");
        lines.Add("-------");
        if (comparison.Changes.Count == 0)
        {
            lines.Add("- No changes detected.");
        }
        else
        {
            foreach (var change in comparison.Changes)
            {
                lines.Add($"- [{change.Area}] {change.ChangeType}: {change.Item}");
                // Blank old or new values are left out, so Added entries show only Newer and
                // Removed or Cleared entries show only Older.
                if (!string.IsNullOrWhiteSpace(change.OldValue))
                    lines.Add($"  Older: {change.OldValue}");
                if (!string.IsNullOrWhiteSpace(change.NewValue))
                    lines.Add($"  Newer: {change.NewValue}");
            }
        }

        lines.Add(string.Empty);
        lines.Add("INTERPRETATION");
        lines.Add("--------------");
        lines.Add("This comparison reports recorded changes between two exported audit packages. It does not independently decide hardware compatibility and does not overwrite either historical package.");
        // Lines are joined with the platform newline, and no newline follows the final line.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Texts of 16 characters or fewer are returned trimmed but whole.
    /// </summary>
    private static string ShortHash(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length <= 16)
            return text;
        // Keeps the first 12 and last 4 characters around an ellipsis; a 64-character SHA-256 hex
        // string becomes 17 characters.
        return $"{text[..12]}…{text[^4..]}";
    }

    /// <summary>
    /// Returns an empty string for null or blank input, which SaveComparison replaces with its
    /// fallback name.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();
        foreach (var ch in value.Trim())
        {
            // Each invalid file-name character or whitespace becomes its own dash, so runs are not
            // collapsed: "My Drive: X" becomes "My-Drive--X".
            if (invalid.Contains(ch) || char.IsWhiteSpace(ch))
            {
                builder.Append('-');
                continue;
            }
            builder.Append(ch);
        }
        // Dashes at either end are removed; input made only of invalid characters, such as "///",
        // ends up empty.
        return builder.ToString().Trim('-');
    }
}
