/*
 * Stores structured facts (claims) read from a candidate's official source in one JSON file under
 * the user's local application data folder. ImportResultsJson checks a JSON extraction response
 * against the selected candidate and evidence item, normalises each claim, and hands the claims to
 * SaveForEvidence, which merges them into the store. LoadForCandidate, LoadForEvidence,
 * LoadCurrent and BuildExtractionNote return claims only while the store's hardware fingerprint
 * equals the advisor result's fingerprint. A store written for other hardware therefore reads as
 * empty and is replaced on the next save. Every public method calls RequireFingerprint first and
 * throws when the result has no fingerprint.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class CandidateEvidenceExtractionService
{
    /// <summary>
    /// Shared by reads and writes: camelCase names on write, case-insensitive property matching on
    /// read, and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Full path of the claims file, fixed in the constructor and used only by LoadStore and
    /// WriteStore.
    /// </summary>
    private readonly string _filePath;

    public CandidateEvidenceExtractionService()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor East Texas",
            "GalnoNor PC Optimizer");
        // Creates the folder and any missing parents, so writes to _filePath never fail for lack
        // of a directory; it does nothing if the folder exists.
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "candidate-evidence-extractions.json");
    }

    /// <summary>
    /// Returns every claim for one discovery item across all of its evidence sources, collapsed so
    /// each claim type and value pair appears once.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceClaim> LoadForCandidate(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        string fingerprint = RequireFingerprint(result);
        CandidateEvidenceExtractionStore store = LoadStore();

        // Ordinal, case-sensitive comparison, so a fingerprint that differs only in case counts as
        // other hardware and yields no claims.
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return Array.Empty<CandidateEvidenceClaim>();
        }

        return store.Claims
            .Where(claim => claim.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            .GroupBy(claim => string.Join(
                "|",
                claim.ClaimType.Trim().ToLowerInvariant(),
                claim.Value.Trim().ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(claim => claim.ObservedAt).First())
            .OrderByDescending(claim => claim.ObservedAt)
            .ThenBy(claim => claim.ClaimType)
            .ThenBy(claim => claim.Value)
            .ToList();
    }

    /// <summary>
    /// Returns the claims saved against one evidence item, newest first, without the trim-based
    /// collapsing that LoadForCandidate applies.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceClaim> LoadForEvidence(
        HardwareUpgradeAdvisorResult result,
        CandidateEvidenceItem evidence)
    {
        string fingerprint = RequireFingerprint(result);
        CandidateEvidenceExtractionStore store = LoadStore();

        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return Array.Empty<CandidateEvidenceClaim>();
        }

        return store.Claims
            .Where(claim => claim.EvidenceItemId.Equals(evidence.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(claim => claim.ObservedAt)
            .ThenBy(claim => claim.ClaimType)
            .ThenBy(claim => claim.Value)
            .ToList();
    }

    /// <summary>
    /// The saved extraction for one official source of one candidate, or null when none is saved.
    /// </summary>
    public CandidateEvidenceExtraction? LoadCurrent(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateEvidenceItem evidence)
    {
        // Also narrows to the candidate, because LoadForEvidence filters by evidence id only.
        var claims = LoadForEvidence(result, evidence)
            .Where(claim => claim.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (claims.Count == 0)
        {
            return null;
        }

        // Compared case-insensitively, so two claims from "Direct official source text" and one
        // from another method give a two-entry, comma-joined ProviderDisplayName.
        var methods = claims.Select(claim => claim.ExtractionMethod).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new CandidateEvidenceExtraction
        {
            EvidenceRecordId = evidence.Id,
            Claims = claims,
            // Claims without a source hash cannot be confirmed (ConfirmGate refuses them).
            IsUsable = claims.Any(claim => !string.IsNullOrWhiteSpace(claim.SourceContentHash)),
            ProviderDisplayName = string.Join(", ", methods),
            ExtractionLimitations = "Extracted facts are suggestions read from the official source text; they are not compatibility confirmations."
        };
    }

    /// <summary>
    /// Validates a JSON extraction response for one candidate and one evidence item, rebuilds its
    /// claims with local ids and stamps, saves them in place of that evidence item's earlier
    /// claims, and returns them. Throws ArgumentException on blank input. Throws
    /// InvalidOperationException on a null document, a mismatched id, manufacturer or source URL,
    /// or no usable claims. Nothing is saved when it throws.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceClaim> ImportResultsJson(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateEvidenceItem evidence,
        string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("Structured evidence extraction JSON is empty.");
        }

        string fingerprint = RequireFingerprint(result);

        // Deserialize throws JsonException on malformed text; the ?? covers only a literal null
        // document.
        CandidateEvidenceExtractionImport imported = JsonSerializer.Deserialize<CandidateEvidenceExtractionImport>(
            json,
            JsonOptions)
            ?? throw new InvalidOperationException("GalnoNor could not parse the structured evidence extraction response.");

        // All three identity checks ignore case, so the manufacturer must match the candidate's
        // exactly apart from case.
        if (!string.Equals(imported.DiscoveryItemId, candidate.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Structured evidence does not match the selected discovery item.");
        }

        if (!string.Equals(imported.EvidenceItemId, evidence.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Structured evidence does not match the selected official source.");
        }

        if (!string.Equals(imported.Manufacturer, candidate.Manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Structured evidence manufacturer does not match the selected candidate.");
        }

        // A blank SourceUrl falls back to the selected evidence URL, which then passes the next
        // check through its exact-match branch.
        string returnedSourceUrl = string.IsNullOrWhiteSpace(imported.SourceUrl)
            ? evidence.Url
            : imported.SourceUrl.Trim();

        if (!IsTrustedOfficialSourceUrl(evidence.Url, returnedSourceUrl))
        {
            throw new InvalidOperationException("Structured evidence source URL is not on the same trusted official manufacturer domain as the selected evidence source.");
        }

        if (imported.Claims == null || imported.Claims.Count == 0)
        {
            throw new InvalidOperationException("No structured facts were extracted from this official source.");
        }

        var claims = new List<CandidateEvidenceClaim>();
        foreach (CandidateEvidenceClaim claim in imported.Claims)
        {
            string claimType = claim.ClaimType?.Trim() ?? string.Empty;
            string value = claim.Value?.Trim() ?? string.Empty;

            // Claims with a missing or blank type or value are dropped without error; the method
            // throws below only if every claim is dropped.
            if (string.IsNullOrWhiteSpace(claimType) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Ids, fingerprint, manufacturer and model come from the local objects, not the
            // response, so stored claims point at the selected candidate and evidence. A default
            // ObservedAt becomes the import time, and all claims in one response share it. An
            // empty SourceContentHash is stored as is.
            claims.Add(new CandidateEvidenceClaim
            {
                Id = Guid.NewGuid().ToString("N"),
                HardwareFingerprint = fingerprint,
                DiscoveryItemId = candidate.Id,
                EvidenceItemId = evidence.Id,
                ImportedAt = DateTimeOffset.Now,
                ObservedAt = imported.ObservedAt == default ? DateTimeOffset.Now : imported.ObservedAt,
                Manufacturer = candidate.Manufacturer,
                Model = candidate.Model,
                SourceUrl = returnedSourceUrl,
                SourceTitle = string.IsNullOrWhiteSpace(imported.SourceTitle) ? evidence.Title : imported.SourceTitle.Trim(),
                SourceDomain = string.IsNullOrWhiteSpace(imported.SourceDomain) ? evidence.Domain : imported.SourceDomain.Trim(),
                SourceContentType = imported.SourceContentType?.Trim() ?? string.Empty,
                SourceContentHash = imported.SourceContentHash?.Trim() ?? string.Empty,
                ClaimType = claimType,
                Value = value,
                EvidenceSnippet = claim.EvidenceSnippet?.Trim() ?? string.Empty,
                ExtractionMethod = string.IsNullOrWhiteSpace(claim.ExtractionMethod)
                    ? "Direct official source text"
                    : claim.ExtractionMethod.Trim(),
                RequiresHumanConfirmation = true
            });
        }

        if (claims.Count == 0)
        {
            throw new InvalidOperationException("The extraction response did not contain any usable structured facts.");
        }

        // Replaces all earlier claims for this evidence id, so re-importing a source drops facts
        // the new response no longer contains.
        SaveForEvidence(fingerprint, evidence.Id, claims);
        return claims;
    }

    /// <summary>
    /// Returns an empty string when the candidate has no claims for the current fingerprint.
    /// Otherwise it returns a header line plus at most eight claims in LoadForCandidate's
    /// newest-first order, one per line, with the observed time in the "u" (universal sortable)
    /// pattern.
    /// </summary>
    public string BuildExtractionNote(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        IReadOnlyList<CandidateEvidenceClaim> claims = LoadForCandidate(result, candidate);
        if (claims.Count == 0)
        {
            return string.Empty;
        }

        var lines = new List<string>
        {
            "Structured official-source evidence suggestions found by GalnoNor. These are not compatibility confirmations and require human/technician verification against the opened official source."
        };

        foreach (CandidateEvidenceClaim claim in claims.Take(8))
        {
            lines.Add($"- {claim.ClaimType}: {claim.Value} | {claim.SourceDomain} | {claim.SourceUrl} | observed {claim.ObservedAt:u}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Loads the store, starts a new one if the fingerprint changed, swaps in the imported claims
    /// for this evidence id, collapses duplicates, caps the size and rewrites the file.
    /// </summary>
    private void SaveForEvidence(
        string fingerprint,
        string evidenceItemId,
        IReadOnlyList<CandidateEvidenceClaim> imported)
    {
        CandidateEvidenceExtractionStore store = LoadStore();
        // On a fingerprint change the old store is discarded, not merged, so claims saved for
        // other hardware are lost on this write.
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            store = new CandidateEvidenceExtractionStore
            {
                HardwareFingerprint = fingerprint,
                UpdatedAt = DateTimeOffset.Now,
                Claims = new List<CandidateEvidenceClaim>()
            };
        }

        // Matches on evidence id alone, whatever discovery item the old claims belonged to.
        store.Claims.RemoveAll(claim => claim.EvidenceItemId.Equals(evidenceItemId, StringComparison.OrdinalIgnoreCase));
        foreach (CandidateEvidenceClaim claim in imported)
        {
            store.Claims.Add(claim);
        }

        // Deduplicates on evidence id, type and value, lowercased but not trimmed, keeping the
        // newest claim per key. It then keeps the 500 newest claims overall; older ones are gone
        // from the file.
        store.Claims = store.Claims
            .GroupBy(claim => string.Join(
                "|",
                claim.EvidenceItemId.ToLowerInvariant(),
                claim.ClaimType.ToLowerInvariant(),
                claim.Value.ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(claim => claim.ObservedAt).First())
            .OrderByDescending(claim => claim.ObservedAt)
            .Take(500)
            .ToList();

        store.UpdatedAt = DateTimeOffset.Now;
        WriteStore(store);
    }

    /// <summary>
    /// A missing file, a null document, or any read or parse exception all yield a fresh empty
    /// store. A damaged file is therefore overwritten at the next save rather than reported.
    /// </summary>
    private CandidateEvidenceExtractionStore LoadStore()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new CandidateEvidenceExtractionStore();
            }

            return JsonSerializer.Deserialize<CandidateEvidenceExtractionStore>(
                File.ReadAllText(_filePath, Encoding.UTF8),
                JsonOptions) ?? new CandidateEvidenceExtractionStore();
        }
        catch
        {
            return new CandidateEvidenceExtractionStore();
        }
    }

    private void WriteStore(CandidateEvidenceExtractionStore store)
    {
        string json = JsonSerializer.Serialize(store, JsonOptions);
        // Rewrites the whole file on each save.
        File.WriteAllText(_filePath, json, Encoding.UTF8);
    }

    private static bool IsTrustedOfficialSourceUrl(string selectedSourceUrl, string returnedSourceUrl)
    {
        if (string.Equals(selectedSourceUrl, returnedSourceUrl, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!Uri.TryCreate(selectedSourceUrl, UriKind.Absolute, out Uri? selectedUri) ||
            !Uri.TryCreate(returnedSourceUrl, UriKind.Absolute, out Uri? returnedUri))
        {
            return false;
        }

        if (!selectedUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !returnedUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string selectedDomain = GetRootDomain(selectedUri.Host);
        string returnedDomain = GetRootDomain(returnedUri.Host);
        return !string.IsNullOrWhiteSpace(selectedDomain) &&
               selectedDomain.Equals(returnedDomain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases the host and strips outer whitespace and dots, then keeps the last two
    /// dot-separated labels; a single-label host such as localhost is returned whole.
    /// </summary>
    private static string GetRootDomain(string host)
    {
        string clean = host.Trim().Trim('.').ToLowerInvariant();
        string[] labels = clean.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length < 2)
        {
            return clean;
        }

        return labels[^2] + "." + labels[^1];
    }

    /// <summary>
    /// Throws rather than returning empty, so readers and the importer stop before touching the
    /// store when the advisor result lacks a fingerprint.
    /// </summary>
    private static string RequireFingerprint(HardwareUpgradeAdvisorResult result)
    {
        string? fingerprint = result.VerificationProfile.HardwareFingerprint;

        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");
        }

        return fingerprint;
    }
}

/// <summary>
/// The structured facts saved for one official source.
/// </summary>
public sealed class CandidateEvidenceExtraction
{
    public string EvidenceRecordId { get; set; } = string.Empty;
    public IReadOnlyList<CandidateEvidenceClaim> Claims { get; set; } = Array.Empty<CandidateEvidenceClaim>();
    public bool IsUsable { get; set; }
    /// <summary>
    /// Comma-joined distinct extraction methods of Claims, filled by LoadCurrent.
    /// </summary>
    public string ProviderDisplayName { get; set; } = string.Empty;
    public string ExtractionLimitations { get; set; } = string.Empty;
}
