/*
 * Keeps official manufacturer source leads (title, URL, domain, snippet) per discovery item in one
 * JSON file under local application data, scoped to the current hardware fingerprint.
 * ImportResultsJson checks a JSON response against the selected candidate and keeps only items
 * flagged as official with absolute https URLs. SaveForCandidate then replaces that candidate's
 * earlier leads with them. LoadForCandidate and BuildEvidenceNote read leads back only while the
 * stored fingerprint matches the advisor result's, and every public method calls
 * RequireFingerprint first. Each import gives leads fresh ids, so extraction claims keyed to a
 * lead's earlier id stop matching once the candidate's leads are re-imported.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class CandidateEvidenceService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Full path of the leads file; it is a separate file from the extraction claims file in the
    /// same folder.
    /// </summary>
    private readonly string _filePath;

    public CandidateEvidenceService()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor East Texas",
            "GalnoNor PC Optimizer");
        // Creates the folder and any missing parents before the first read or write; it does
        // nothing if the folder exists.
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "candidate-official-evidence.json");
    }

    /// <summary>
    /// Returns the candidate's leads newest first, with ties broken by title, or an empty list when
    /// the store was written for other hardware.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceItem> LoadForCandidate(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        string fingerprint = RequireFingerprint(result);
        CandidateEvidenceStore store = LoadStore();

        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return Array.Empty<CandidateEvidenceItem>();
        }

        return store.Items
            .Where(item => item.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.ObservedAt)
            .ThenBy(item => item.Title)
            .ToList();
    }

    /// <summary>
    /// Validates the response, rebuilds each acceptable item with local ids and stamps, and saves
    /// them over the candidate's earlier leads. Throws ArgumentException on blank input. Throws
    /// InvalidOperationException on a null document, a mismatched discovery id or manufacturer, an
    /// empty item list, or no item passing the filters. Nothing is saved when it throws.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceItem> ImportResultsJson(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("Official evidence JSON is empty.");
        }

        string fingerprint = RequireFingerprint(result);

        CandidateEvidenceImport imported = JsonSerializer.Deserialize<CandidateEvidenceImport>(json, JsonOptions)
            ?? throw new InvalidOperationException("GalnoNor could not parse the official evidence response.");

        if (!string.Equals(imported.DiscoveryItemId, candidate.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Official evidence does not match the selected discovery item.");
        }

        if (!string.Equals(imported.Manufacturer, candidate.Manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Official evidence manufacturer does not match the selected candidate.");
        }

        if (imported.Items == null || imported.Items.Count == 0)
        {
            throw new InvalidOperationException("No official manufacturer source leads were returned.");
        }

        var evidence = new List<CandidateEvidenceItem>();
        foreach (CandidateEvidenceItem item in imported.Items)
        {
            // Items the response does not flag as official are skipped, so every stored item has
            // the flag set.
            if (!item.IsOfficialManufacturerSource)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(item.Url) ||
                !Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? uri) ||
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // EvidenceType, Title, Domain and Snippet fall back only when null, so an empty string
            // from the response is kept. An empty Domain therefore stays blank rather than taking
            // the URL's host. A default ObservedAt becomes the import time.
            evidence.Add(new CandidateEvidenceItem
            {
                Id = Guid.NewGuid().ToString("N"),
                HardwareFingerprint = fingerprint,
                DiscoveryItemId = candidate.Id,
                ImportedAt = DateTimeOffset.Now,
                ObservedAt = imported.ObservedAt == default ? DateTimeOffset.Now : imported.ObservedAt,
                Manufacturer = candidate.Manufacturer,
                Model = candidate.Model,
                SourceName = string.IsNullOrWhiteSpace(imported.SourceName) ? "Official manufacturer web search" : imported.SourceName.Trim(),
                EvidenceType = item.EvidenceType?.Trim() ?? "Official manufacturer source lead",
                Title = item.Title?.Trim() ?? string.Empty,
                Url = item.Url.Trim(),
                Domain = item.Domain?.Trim() ?? uri.Host,
                Snippet = item.Snippet?.Trim() ?? string.Empty,
                IsOfficialManufacturerSource = true
            });
        }

        if (evidence.Count == 0)
        {
            throw new InvalidOperationException("The response did not contain any valid HTTPS official manufacturer sources.");
        }

        // Leads from earlier imports for this candidate are replaced, not merged.
        SaveForCandidate(fingerprint, candidate.Id, evidence);
        return evidence;
    }

    /// <summary>
    /// Returns an empty string when there are no leads. Otherwise it returns a header line plus the
    /// five newest leads, each with TitleDisplay, domain, URL and observed time in the "u" pattern.
    /// </summary>
    public string BuildEvidenceNote(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate)
    {
        IReadOnlyList<CandidateEvidenceItem> evidence = LoadForCandidate(result, candidate);
        if (evidence.Count == 0)
        {
            return string.Empty;
        }

        var lines = new List<string>
        {
            "Official manufacturer source leads found by GalnoNor. These links are evidence leads only; open and verify the exact candidate-specific facts before confirming any compatibility requirement."
        };

        foreach (CandidateEvidenceItem item in evidence.Take(5))
        {
            lines.Add($"- {item.TitleDisplay} | {item.Domain} | {item.Url} | observed {item.ObservedAt:u}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Loads the store, or starts a new one if the fingerprint changed, removes every item for this
    /// discovery id and appends the new ones. Unlike the claims store, there is no duplicate
    /// collapsing, so the same URL can appear under two candidates.
    /// </summary>
    private void SaveForCandidate(
        string fingerprint,
        string discoveryItemId,
        IReadOnlyList<CandidateEvidenceItem> imported)
    {
        CandidateEvidenceStore store = LoadStore();
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            store = new CandidateEvidenceStore
            {
                HardwareFingerprint = fingerprint,
                UpdatedAt = DateTimeOffset.Now,
                Items = new List<CandidateEvidenceItem>()
            };
        }

        store.Items.RemoveAll(item => item.DiscoveryItemId.Equals(discoveryItemId, StringComparison.OrdinalIgnoreCase));
        foreach (CandidateEvidenceItem item in imported)
        {
            store.Items.Add(item);
        }

        store.UpdatedAt = DateTimeOffset.Now;
        // The 300 cap is across all candidates, so older leads of other candidates are trimmed
        // first. Part of this import is dropped too if its ObservedAt is older than 300 other
        // items.
        store.Items = store.Items.OrderByDescending(item => item.ObservedAt).Take(300).ToList();
        WriteStore(store);
    }

    /// <summary>
    /// A missing file, a null document or any read or parse exception becomes an empty store; the
    /// error is not surfaced.
    /// </summary>
    private CandidateEvidenceStore LoadStore()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new CandidateEvidenceStore();
            }

            return JsonSerializer.Deserialize<CandidateEvidenceStore>(
                File.ReadAllText(_filePath, Encoding.UTF8),
                JsonOptions) ?? new CandidateEvidenceStore();
        }
        catch
        {
            return new CandidateEvidenceStore();
        }
    }

    private void WriteStore(CandidateEvidenceStore store)
    {
        string json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(_filePath, json, Encoding.UTF8);
    }

    /// <summary>
    /// A blank fingerprint throws here, before the store is read or written.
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
