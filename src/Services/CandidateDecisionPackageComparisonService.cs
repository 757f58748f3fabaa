/*
 * Compares saved candidate decision packages and the current advisor run candidate by candidate.
 * BuildComparison hashes each package's JSON text with SHA-256, skips repeated hashes, and turns
 * each package into a snapshot of candidates through ReadCandidates. It then sorts the snapshots
 * by creation time and may append the current run last. BuildTrend then records each metric per
 * snapshot. BuildChanges groups candidates by identity key across snapshots to fill per-candidate
 * changes, snapshot groups, category totals, totals and summary counts. The model classes are
 * plain property bags that only this service fills.
 */
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// ParseVerdict builds this from the verdict text. Rank orders the values for Improved and Declined
/// differently from these numbers: Rejected is lowest and CompatibleForReview highest.
/// </summary>
public enum CandidateReviewVerdict
{
    NotReviewed = 0,
    CompatibleForReview = 1,
    NeedsMoreEvidence = 2,
    Rejected = 3
}

/// <summary>
/// Measure computes each metric; TotalAdvisorCandidates has no case of its own and falls to the
/// default branch, which counts every candidate.
/// </summary>
public enum CandidateDecisionPackageComparisonMetric
{
    CompatibleForReviewCount = 0,
    TotalAdvisorCandidates = 1,
    VerifiedEvidenceClaims = 2,
    RejectedCount = 3
}

/// <summary>
/// Exact only when every snapshot's schema string matches the canonical version by ordinal
/// comparison. The current run is always stamped as canonical.
/// </summary>
public enum CandidateDecisionPackageComparisonSchemaCompatibility
{
    ExactCanonicalSchema = 0,
    CompatibleOtherSchema = 1
}

/// <summary>
/// One human-confirmed mapping recorded in a decision package.
/// </summary>
public sealed class CandidateDecisionPackageComparisonClaim
{
    /// <summary>
    /// Copied from the mapping's SourceContentHash.
    /// </summary>
    public string EvidenceHash { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to the enum's default value when the stored gate text does not parse.
    /// </summary>
    public CandidateEvidenceGate Gate { get; set; }
    public string GateDisplay { get; set; } = string.Empty;
    /// <summary>
    /// FactKey is the mapping's claim type; FactDisplay pairs it with the claim value.
    /// </summary>
    public string FactKey { get; set; } = string.Empty;
    public string FactDisplay { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    /// <summary>
    /// True only when the stored status text begins with "CURRENT", ignoring case.
    /// </summary>
    public bool IsCurrent { get; set; }
}

/// <summary>
/// One candidate as one decision snapshot (a saved package or the current advisor run) recorded it.
/// </summary>
public sealed class CandidateDecisionPackageComparisonCandidate
{
    /// <summary>
    /// Built by BuildCandidateIdentityKey; BuildChanges groups timelines on it ignoring case.
    /// </summary>
    public string IdentityKey { get; set; } = string.Empty;
    public string DiscoveryItemId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public CandidateReviewVerdict Verdict { get; set; }
    public string VerdictText { get; set; } = string.Empty;
    /// <summary>
    /// Holds the package's PackageId, which TrySelectClaimsFromPackages uses together with
    /// IdentityKey to find this record again.
    /// </summary>
    public string? DecisionId { get; set; }
    public string PackageLabel { get; set; } = string.Empty;
    /// <summary>
    /// The SHA-256 hex of the saved package text, "current-run:" plus the current package hash for
    /// the live run, or empty when re-read for claim selection.
    /// </summary>
    public string SourcePackage { get; set; } = string.Empty;
    public DateTimeOffset SourcePackageGeneratedAt { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public DateTimeOffset ImportedAt { get; set; }
    public List<CandidateDecisionPackageComparisonClaim> Claims { get; set; } = new();

    /// <summary>
    /// Trim removes the separating space when Manufacturer or Model is blank.
    /// </summary>
    public string CandidateDisplay => $"{Manufacturer} {Model}".Trim();

    /// <summary>
    /// Counts only claims marked current; this feeds the VerifiedEvidenceClaims metric.
    /// </summary>
    public int VerifiedClaims => Claims.Count(claim => claim.IsCurrent);

    /// <summary>
    /// Re-reads the claims from the stored package file this record came from, so the package on
    /// disk (not a cached copy) decides what is shown. Returns false when that package is not among
    /// the given ones.
    /// </summary>
    public bool TrySelectClaimsFromPackages(IEnumerable<CandidateDecisionHistoryStoredPackage> packages)
    {
        // Each stored package is re-parsed on every call, and the first candidate matching both
        // DecisionId and IdentityKey, ignoring case, wins. Invalid JSON in a stored package throws
        // out of this method.
        foreach (var stored in packages)
        {
            foreach (var candidate in CandidateDecisionPackageComparisonService.ReadCandidates(stored.PackageJson, string.Empty))
            {
                if (string.Equals(candidate.DecisionId, DecisionId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(candidate.IdentityKey, IdentityKey, StringComparison.OrdinalIgnoreCase))
                {
                    // The re-read claims replace the existing list outright, so claims held only
                    // in memory are dropped.
                    Claims = candidate.Claims;
                    return true;
                }
            }
        }

        return false;
    }

    public override string ToString() => $"{PackageLabel} • {CandidateDisplay} • {VerdictText}";
}

/// <summary>
/// One decision snapshot: a saved package, or the current advisor run.
/// </summary>
public sealed class CandidateDecisionPackageComparisonSnapshot
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The content hash for a saved package; for the current run it is the caller's
    /// currentPackageHash, or empty.
    /// </summary>
    public string PackageHash { get; set; } = string.Empty;
    /// <summary>
    /// The sort key for snapshot order; the current run uses the time BuildComparison ran.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; }
    public bool IsCurrentRun { get; set; }
    public string SchemaVersion { get; set; } = string.Empty;
    public List<CandidateDecisionPackageComparisonCandidate> Candidates { get; set; } = new();
}

/// <summary>
/// The timeline of one candidate across snapshots (keyed by candidate identity).
/// </summary>
public sealed class CandidateDecisionPackageComparisonSnapshotGroup
{
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// The number of snapshots that contain this candidate.
    /// </summary>
    public int PackageCount { get; set; }
    /// <summary>
    /// NetChange is added minus removed for one candidate, so it is always -1, 0 or 1.
    /// </summary>
    public int NetChange { get; set; }
    public int AddedCompatibleCandidates { get; set; }
    public int RemovedCompatibleCandidates { get; set; }
    /// <summary>
    /// ChangedCandidates is 1 only when the earliest and latest verdicts differ.
    /// </summary>
    public int ChangedCandidates { get; set; }
    public int VerifiedClaims { get; set; }
    /// <summary>
    /// Measured over the latest record alone, so TotalAdvisorCandidates is always 1 here.
    /// </summary>
    public Dictionary<CandidateDecisionPackageComparisonMetric, int> LatestMetrics { get; set; } = new();
}

public sealed class CandidateDecisionPackageComparisonTotals
{
    /// <summary>
    /// Set from the sign of NetChange: positive is Improved, negative Declined, zero Unchanged.
    /// </summary>
    public string Direction { get; set; } = "Unchanged";
    public int NetChange { get; set; }
    public int AddedCompatibleCandidates { get; set; }
    public int RemovedCompatibleCandidates { get; set; }
    /// <summary>
    /// The rejected count over all latest records minus the rejected count over earliest records,
    /// where earliest records come only from timelines with two or more entries.
    /// </summary>
    public int RejectedCountChange { get; set; }
    public int VerifiedClaims { get; set; }
}

public sealed class CandidateDecisionPackageComparisonSummary
{
    /// <summary>
    /// ChangedCandidates is the sum of increased and decreased candidates.
    /// </summary>
    public int ChangedCandidates { get; set; }
    public int IncreasedCandidates { get; set; }
    public int DecreasedCandidates { get; set; }
    public int UnchangedCandidates { get; set; }
    public int OnlyLatest { get; set; }
}

public sealed class CandidateDecisionPackageComparisonCategoryTotal
{
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Every verdict is seeded with zero so the increment in BuildChanges never meets a missing
    /// key.
    /// </summary>
    public Dictionary<CandidateReviewVerdict, int> LatestStatusCounts { get; set; } =
        Enum.GetValues<CandidateReviewVerdict>().ToDictionary(verdict => verdict, _ => 0);
    public int AddedCompatibleCandidates { get; set; }
    public int RemovedCompatibleCandidates { get; set; }
    public int VerifiedClaims { get; set; }
    public int NetChange { get; set; }
}

/// <summary>
/// How one candidate moved between its earliest and latest snapshot. Direction is "Improved",
/// "Declined", "Unchanged" or "Only latest".
/// </summary>
public sealed class CandidateDecisionPackageComparisonChange
{
    public string IdentityKey { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string CandidateDisplay { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    /// <summary>
    /// Null when the candidate appears in only one snapshot.
    /// </summary>
    public CandidateReviewVerdict? OlderVerdict { get; set; }
    public CandidateReviewVerdict NewerVerdict { get; set; }
    public int OlderVerifiedClaims { get; set; }
    public int NewerVerifiedClaims { get; set; }
    public string OlderSnapshot { get; set; } = string.Empty;
    public string NewerSnapshot { get; set; } = string.Empty;
}

public sealed class CandidateDecisionPackageComparisonChangeGroup
{
    public string Title { get; set; } = string.Empty;
    public List<CandidateDecisionPackageComparisonChange> Changes { get; set; } = new();
    public int ChangeCount => Changes.Count;
}

public sealed class CandidateDecisionPackageComparison
{
    public string ComparisonName { get; set; } = string.Empty;
    public string HardwareFingerprint { get; set; } = string.Empty;
    public CandidateDecisionPackageComparisonSchemaCompatibility SchemaCompatibility { get; set; }
    public string SchemaDisplayName { get; set; } = string.Empty;
    public string SchemaCompatibilityNotice { get; set; } = string.Empty;
    public List<CandidateDecisionPackageComparisonSnapshot> Snapshots { get; set; } = new();
    /// <summary>
    /// Keyed by candidate identity key, ignoring case, with one group per timeline.
    /// </summary>
    public Dictionary<string, CandidateDecisionPackageComparisonSnapshotGroup> SnapshotGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per metric, its value in each snapshot in chronological order (current run last).
    /// </summary>
    public Dictionary<CandidateDecisionPackageComparisonMetric, List<int>> StatusTrend { get; set; } = new();
    public CandidateDecisionPackageComparisonTotals Totals { get; set; } = new();
    public CandidateDecisionPackageComparisonSummary Summary { get; set; } = new();
    /// <summary>
    /// Keyed by each candidate's latest category, ignoring case.
    /// </summary>
    public Dictionary<string, CandidateDecisionPackageComparisonCategoryTotal> CategoryTotals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CandidateDecisionPackageComparisonChange> Changes { get; set; } = new();

    /// <summary>
    /// Changes grouped by direction, declines first so regressions are read before improvements.
    /// Empty groups are left out.
    /// </summary>
    public IReadOnlyList<CandidateDecisionPackageComparisonChangeGroup> GetGroupedChanges() =>
        new[] { "Declined", "Improved", "Only latest", "Unchanged" }
            .Select(direction => new CandidateDecisionPackageComparisonChangeGroup
            {
                Title = direction,
                Changes = Changes.Where(change => change.Direction == direction).ToList()
            })
            .Where(group => group.ChangeCount > 0)
            .ToList();
}

/// <summary>
/// Compares saved candidate decision packages (the JSON CandidateDecisionPackageService writes)
/// with each other and with the current advisor run. Each candidate is followed from its earliest
/// to its latest snapshot; identical packages (same content hash) count once.
/// </summary>
public sealed class CandidateDecisionPackageComparisonService
{
    public const string CurrentComparisonName = "Saved decision packages compared with the current advisor run";
    /// <summary>
    /// Compared by ordinal match against each snapshot's SchemaVersion.
    /// </summary>
    public const string CanonicalSchemaVersion = "galnonor-candidate-decision-package-v1";
    public const string CurrentRunSourcePrefix = "current-run:";

    /// <summary>
    /// Property names match case-insensitively when packages are deserialised.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// packageJsons are raw saved packages. currentSerializedPackage may be a single package or an
    /// array of packages. currentComparisonHash is checked against the saved hashes to drop a
    /// current run that duplicates a saved package.
    /// </summary>
    public CandidateDecisionPackageComparison BuildComparison(
        string comparisonName,
        IReadOnlyList<string> packageJsons,
        string? currentSerializedPackage = null,
        string? currentPackageHash = null,
        string? currentComparisonHash = null)
    {
        var comparison = new CandidateDecisionPackageComparison { ComparisonName = comparisonName };
        var seenHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var json in packageJsons)
        {
            // The hash covers the exact text, so two packages that differ only in whitespace count
            // as separate snapshots.
            var hash = ComputeHash(json);
            // Byte-identical packages from different folders collapse into one logical snapshot.
            if (!seenHashes.Add(hash))
                continue;

            // A JSON literal null throws here; malformed JSON throws from the deserialiser itself.
            var package = JsonSerializer.Deserialize<CandidateDecisionPackage>(json, JsonOptions)
                ?? throw new InvalidOperationException("A saved decision package could not be read.");
            comparison.Snapshots.Add(new CandidateDecisionPackageComparisonSnapshot
            {
                Name = $"Package {ShortId(package.PackageId)} ({package.CreatedAt.LocalDateTime:g})",
                PackageHash = hash,
                GeneratedAt = package.CreatedAt,
                SchemaVersion = package.SchemaVersion,
                Candidates = ReadCandidates(json, hash).ToList()
            });
            // The fingerprint comes from the first package in input order, before sorting, that
            // has a non-blank one; later packages' fingerprints are not read.
            if (string.IsNullOrWhiteSpace(comparison.HardwareFingerprint))
                comparison.HardwareFingerprint = package.HardwareFingerprint;
        }

        // The sort is stable, so packages with the same CreatedAt keep their input order. It runs
        // before the current run is appended, which keeps the current run last.
        comparison.Snapshots = comparison.Snapshots.OrderBy(snapshot => snapshot.GeneratedAt).ToList();

        // The current run is added last, unless its content equals a saved package already.
        if (!string.IsNullOrWhiteSpace(currentSerializedPackage) &&
            (string.IsNullOrWhiteSpace(currentComparisonHash) || seenHashes.Add(currentComparisonHash)))
        {
            // A blank currentComparisonHash always admits the current run. A non-blank one is also
            // added to seenHashes, matched case-insensitively against the lowercase saved hashes.
            var sourceTag = CurrentRunSourcePrefix + (currentPackageHash ?? string.Empty);
            // The candidates are materialised so their labels can be overwritten before they are
            // stored.
            var candidates = ReadCandidates(currentSerializedPackage, sourceTag).ToList();
            foreach (var candidate in candidates)
                candidate.PackageLabel = "Current Advisor Run (not yet exported)";
            comparison.Snapshots.Add(new CandidateDecisionPackageComparisonSnapshot
            {
                Name = "Current Advisor Run (not yet exported)",
                PackageHash = currentPackageHash ?? string.Empty,
                GeneratedAt = DateTimeOffset.Now,
                IsCurrentRun = true,
                SchemaVersion = CanonicalSchemaVersion,
                Candidates = candidates
            });
        }

        // The current run counts as canonical, so only saved packages can make the schema "other".
        // A blank version is shown as "(none)".
        var otherSchemas = comparison.Snapshots
            .Select(snapshot => snapshot.SchemaVersion)
            .Where(version => !string.Equals(version, CanonicalSchemaVersion, StringComparison.Ordinal))
            .Distinct()
            .ToList();
        comparison.SchemaCompatibility = otherSchemas.Count == 0
            ? CandidateDecisionPackageComparisonSchemaCompatibility.ExactCanonicalSchema
            : CandidateDecisionPackageComparisonSchemaCompatibility.CompatibleOtherSchema;
        comparison.SchemaDisplayName = otherSchemas.Count == 0
            ? CanonicalSchemaVersion
            : "Schema " + string.Join(", ", otherSchemas.Select(version => string.IsNullOrWhiteSpace(version) ? "(none)" : version));
        comparison.SchemaCompatibilityNotice = otherSchemas.Count == 0
            ? "Every package uses the current canonical schema."
            : "One or more packages were not written with the current canonical schema; fields this app does not know were ignored.";

        // Both steps rely on the final snapshot order, with saved packages chronological and the
        // current run last.
        BuildTrend(comparison);
        BuildChanges(comparison);
        return comparison;
    }

    /// <summary>
    /// Reads the candidates of one serialized snapshot: a single package object, or an array of
    /// packages (the current run serializes one package per reviewed candidate).
    /// </summary>
    internal static IEnumerable<CandidateDecisionPackageComparisonCandidate> ReadCandidates(string json, string sourcePackage)
    {
        // Only the first non-whitespace character decides between array and object parsing. A null
        // result becomes an empty list, or one default-constructed package.
        var trimmed = json.TrimStart();
        var packages = trimmed.StartsWith('[')
            ? JsonSerializer.Deserialize<List<CandidateDecisionPackage>>(json, JsonOptions) ?? new()
            : new List<CandidateDecisionPackage> { JsonSerializer.Deserialize<CandidateDecisionPackage>(json, JsonOptions) ?? new() };

        // This is a lazy iterator, so deserialisation and its exceptions happen on first
        // enumeration rather than at the call.
        foreach (var package in packages)
        {
            yield return new CandidateDecisionPackageComparisonCandidate
            {
                IdentityKey = BuildCandidateIdentityKey(package.Candidate.Category, package.Candidate.SourceName, package.Candidate.ProviderProductId, package.Candidate.Manufacturer, package.Candidate.Model),
                DiscoveryItemId = package.Candidate.DiscoveryItemId,
                Category = package.Candidate.Category,
                Manufacturer = package.Candidate.Manufacturer,
                Model = package.Candidate.Model,
                Verdict = ParseVerdict(package.FinalPhase5HReview.Verdict),
                VerdictText = string.IsNullOrWhiteSpace(package.FinalPhase5HReview.Verdict) ? "Not reviewed" : package.FinalPhase5HReview.Verdict,
                DecisionId = package.PackageId,
                PackageLabel = $"Package {ShortId(package.PackageId)} ({package.CreatedAt.LocalDateTime:g})",
                SourcePackage = sourcePackage,
                SourcePackageGeneratedAt = package.CreatedAt,
                CheckedAt = package.FinalPhase5HReview.EvaluatedAt,
                ImportedAt = package.Candidate.ImportedAt,
                Claims = package.HumanConfirmedMappings.Select(mapping => new CandidateDecisionPackageComparisonClaim
                {
                    EvidenceHash = mapping.SourceContentHash,
                    Gate = Enum.TryParse<CandidateEvidenceGate>(mapping.Gate, out var gate) ? gate : default,
                    GateDisplay = mapping.GateDisplay,
                    FactKey = mapping.ClaimType,
                    FactDisplay = $"{mapping.ClaimType}: {mapping.ClaimValue}",
                    SourceUrl = mapping.SourceUrl,
                    // The package stores the status text; only CURRENT mappings count as verified.
                    IsCurrent = mapping.Status.StartsWith("CURRENT", StringComparison.OrdinalIgnoreCase)
                }).ToList()
            };
        }
    }

    /// <summary>
    /// Same identity rule as discovery: category + source + provider product id when a provider id
    /// exists, otherwise category + manufacturer + model, letters and digits only, lower case.
    /// </summary>
    public static string BuildCandidateIdentityKey(string category, string sourceName, string providerProductId, string manufacturer, string model)
    {
        // With a provider product id the key is category|source|id; without one it is
        // category|manufacturer|model, each part normalised by
        // CandidateDiscoveryService.Normalize.
        var providerId = CandidateDiscoveryService.Normalize(providerProductId);
        return string.IsNullOrWhiteSpace(providerId)
            ? string.Join("|", CandidateDiscoveryService.Normalize(category), CandidateDiscoveryService.Normalize(manufacturer), CandidateDiscoveryService.Normalize(model))
            : string.Join("|", CandidateDiscoveryService.Normalize(category), CandidateDiscoveryService.Normalize(sourceName), providerId);
    }

    /// <summary>
    /// Prefix checks run in order, ignoring case. "Compatible for review" gives CompatibleForReview
    /// and "Rejected by reviewer" gives Rejected. Any other non-blank text, such as "Pending",
    /// gives NeedsMoreEvidence.
    /// </summary>
    public static CandidateReviewVerdict ParseVerdict(string verdictText)
    {
        if (string.IsNullOrWhiteSpace(verdictText)) return CandidateReviewVerdict.NotReviewed;
        if (verdictText.StartsWith("Compatible", StringComparison.OrdinalIgnoreCase)) return CandidateReviewVerdict.CompatibleForReview;
        if (verdictText.StartsWith("Rejected", StringComparison.OrdinalIgnoreCase)) return CandidateReviewVerdict.Rejected;
        return CandidateReviewVerdict.NeedsMoreEvidence;
    }

    private static void BuildTrend(CandidateDecisionPackageComparison comparison)
    {
        // Each metric gets one value per snapshot, so every list's length equals the snapshot
        // count.
        foreach (var metric in Enum.GetValues<CandidateDecisionPackageComparisonMetric>())
            comparison.StatusTrend[metric] = comparison.Snapshots.Select(snapshot => Measure(snapshot.Candidates, metric)).ToList();
    }

    /// <summary>
    /// Example: candidates verdicted Compatible, Rejected and Compatible, with 2, 0 and 1 current
    /// claims, give 2 compatible, 1 rejected, 3 verified claims and 3 in total.
    /// </summary>
    internal static int Measure(IEnumerable<CandidateDecisionPackageComparisonCandidate> candidates, CandidateDecisionPackageComparisonMetric metric) => metric switch
    {
        CandidateDecisionPackageComparisonMetric.CompatibleForReviewCount => candidates.Count(item => item.Verdict == CandidateReviewVerdict.CompatibleForReview),
        CandidateDecisionPackageComparisonMetric.RejectedCount => candidates.Count(item => item.Verdict == CandidateReviewVerdict.Rejected),
        CandidateDecisionPackageComparisonMetric.VerifiedEvidenceClaims => candidates.Sum(item => item.VerifiedClaims),
        _ => candidates.Count()
    };

    private static void BuildChanges(CandidateDecisionPackageComparison comparison)
    {
        // Each candidate's timeline, in snapshot order. The saved packages hold one candidate each,
        // so a timeline is usually that candidate's exports followed by the current run.
        var timelines = comparison.Snapshots
            .SelectMany(snapshot => snapshot.Candidates.Select(candidate => (snapshot, candidate)))
            .GroupBy(entry => entry.candidate.IdentityKey, StringComparer.OrdinalIgnoreCase);

        var firstStates = new List<CandidateDecisionPackageComparisonCandidate>();
        var latestStates = new List<CandidateDecisionPackageComparisonCandidate>();

        foreach (var timeline in timelines)
        {
            var entries = timeline.ToList();
            var first = entries[0].candidate;
            var latest = entries[^1].candidate;
            latestStates.Add(latest);

            // A single-entry timeline never counts as previously compatible. So a candidate seen
            // once and Compatible adds 1, while Compatible followed by Rejected removes 1.
            var wasCompatible = entries.Count > 1 && first.Verdict == CandidateReviewVerdict.CompatibleForReview;
            var isCompatible = latest.Verdict == CandidateReviewVerdict.CompatibleForReview;
            var added = isCompatible && !wasCompatible ? 1 : 0;
            var removed = wasCompatible && !isCompatible ? 1 : 0;
            // Only timelines with history contribute an earliest record, so RejectedCountChange
            // ignores the before-state of candidates seen once.
            if (entries.Count > 1)
                firstStates.Add(first);

            // Example: NeedsMoreEvidence to Compatible ranks 2 to 3 and is Improved. Rejected to
            // NotReviewed ranks 0 to 1 and is also Improved. NotReviewed to Rejected is Declined.
            var direction = entries.Count == 1
                ? "Only latest"
                : Rank(latest.Verdict) > Rank(first.Verdict) ? "Improved"
                : Rank(latest.Verdict) < Rank(first.Verdict) ? "Declined"
                : "Unchanged";

            comparison.Changes.Add(new CandidateDecisionPackageComparisonChange
            {
                IdentityKey = timeline.Key,
                Category = latest.Category,
                CandidateDisplay = latest.CandidateDisplay,
                Direction = direction,
                OlderVerdict = entries.Count == 1 ? null : first.Verdict,
                NewerVerdict = latest.Verdict,
                OlderVerifiedClaims = entries.Count == 1 ? 0 : first.VerifiedClaims,
                NewerVerifiedClaims = latest.VerifiedClaims,
                OlderSnapshot = entries[0].snapshot.Name,
                NewerSnapshot = entries[^1].snapshot.Name
            });

            // With one entry, first and latest are the same record, so ChangedCandidates is 0.
            comparison.SnapshotGroups[timeline.Key] = new CandidateDecisionPackageComparisonSnapshotGroup
            {
                DisplayName = $"{latest.Category} • {latest.CandidateDisplay}",
                PackageCount = entries.Count,
                NetChange = added - removed,
                AddedCompatibleCandidates = added,
                RemovedCompatibleCandidates = removed,
                ChangedCandidates = first.Verdict != latest.Verdict ? 1 : 0,
                VerifiedClaims = latest.VerifiedClaims,
                LatestMetrics = Enum.GetValues<CandidateDecisionPackageComparisonMetric>()
                    .ToDictionary(metric => metric, metric => Measure(new[] { latest }, metric))
            };

            // Totals are filed under the latest record's category, so a candidate whose category
            // changed counts only under the new one.
            if (!comparison.CategoryTotals.TryGetValue(latest.Category, out var category))
            {
                category = new CandidateDecisionPackageComparisonCategoryTotal { Category = latest.Category };
                comparison.CategoryTotals[latest.Category] = category;
            }

            category.LatestStatusCounts[latest.Verdict]++;
            category.AddedCompatibleCandidates += added;
            category.RemovedCompatibleCandidates += removed;
            category.VerifiedClaims += latest.VerifiedClaims;
            category.NetChange += added - removed;
        }

        var totals = comparison.Totals;
        // SnapshotGroups holds one entry per identity key, so these sums count each candidate at
        // most once.
        totals.AddedCompatibleCandidates = comparison.SnapshotGroups.Values.Sum(group => group.AddedCompatibleCandidates);
        totals.RemovedCompatibleCandidates = comparison.SnapshotGroups.Values.Sum(group => group.RemovedCompatibleCandidates);
        totals.NetChange = totals.AddedCompatibleCandidates - totals.RemovedCompatibleCandidates;
        // Example: one candidate goes from Rejected to Compatible, and another seen only in the
        // current run is Rejected. The latest count is 1 and the earliest count is 1, so the
        // change is 0.
        totals.RejectedCountChange = Measure(latestStates, CandidateDecisionPackageComparisonMetric.RejectedCount)
            - Measure(firstStates, CandidateDecisionPackageComparisonMetric.RejectedCount);
        totals.VerifiedClaims = Measure(latestStates, CandidateDecisionPackageComparisonMetric.VerifiedEvidenceClaims);
        totals.Direction = totals.NetChange > 0 ? "Improved" : totals.NetChange < 0 ? "Declined" : "Unchanged";

        var summary = comparison.Summary;
        // The summary counts come from the change directions, not from the verdict comparison in
        // SnapshotGroups.
        summary.IncreasedCandidates = comparison.Changes.Count(change => change.Direction == "Improved");
        summary.DecreasedCandidates = comparison.Changes.Count(change => change.Direction == "Declined");
        summary.UnchangedCandidates = comparison.Changes.Count(change => change.Direction == "Unchanged");
        summary.OnlyLatest = comparison.Changes.Count(change => change.Direction == "Only latest");
        summary.ChangedCandidates = summary.IncreasedCandidates + summary.DecreasedCandidates;
    }

    // Rejected < not reviewed < needs more evidence < compatible for review.
    private static int Rank(CandidateReviewVerdict verdict) => verdict switch
    {
        CandidateReviewVerdict.Rejected => 0,
        CandidateReviewVerdict.NotReviewed => 1,
        CandidateReviewVerdict.NeedsMoreEvidence => 2,
        _ => 3
    };

    /// <summary>
    /// Example: an id "abcdef123456" becomes "abcdef12"; a blank id becomes "unknown".
    /// </summary>
    private static string ShortId(string id) =>
        string.IsNullOrWhiteSpace(id) ? "unknown" : id.Length > 8 ? id[..8] : id;

    /// <summary>
    /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes. These serve as
    /// duplicate keys and as saved candidates' SourcePackage.
    /// </summary>
    internal static string ComputeHash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
