/*
 * Records which extracted official-source facts a technician has tied to each compatibility gate
 * of a discovery candidate. These confirmations live in one JSON file under local application data
 * that holds entries for a single hardware fingerprint. Reads go through LoadForCandidate, which
 * recomputes each saved confirmation's status by matching it against the claims the extraction
 * service currently returns and comparing source hashes. ConfirmGate checks a claim against that
 * same current list before SaveConfirmation rewrites the file, and the review dialog calls
 * ConfirmGate once per ticked row. A store saved under another fingerprint reads as empty and is
 * replaced on the next save.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Persists human-confirmed mappings between an already verified evidence item and
/// an explicit compatibility requirement on a discovery candidate.
///
/// A confirmation never changes Catalog Match Confirmed on its own. It only
/// identifies a specific official-source fact and the compatibility gate that the
/// technician has decided can be supported by that fact. A changed source hash
/// makes the confirmation stale until it is reviewed again.
/// </summary>
public sealed class CandidateEvidenceConfirmationService
{
    /// <summary>
    /// Properties are written indented and in camelCase, and reading ignores property-name case, so
    /// a file with either casing deserializes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _filePath;
    /// <summary>
    /// Supplies the claims currently extracted for a candidate. Every status check and every new
    /// confirmation is compared against what this returns at that moment.
    /// </summary>
    private readonly CandidateEvidenceExtractionService _extractionService = new();

    public CandidateEvidenceConfirmationService()
    {
        // The folder is created here so later reads and writes can assume it exists; the file
        // itself only appears on the first write.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor Service Co", "GalnoNor PC Optimizer");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "candidate-evidence-confirmations.json");
    }

    /// <summary>
    /// Returns the candidate's confirmations newest first, or an empty list when the stored
    /// fingerprint differs from the result's under an ordinal, case-sensitive comparison. Each
    /// Status is recomputed here instead of being taken from the file, so a confirmation saved as
    /// Current comes back SourceChanged if the same fact now carries a different hash.
    /// </summary>
    public IReadOnlyList<CandidateEvidenceGateConfirmation> LoadForCandidate(HardwareUpgradeAdvisorResult result, CandidateDiscoveryItem candidate)
    {
        var fingerprint = RequireFingerprint(result);
        var store = LoadStore();
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal)) return Array.Empty<CandidateEvidenceGateConfirmation>();

        var currentClaims = _extractionService.LoadForCandidate(result, candidate);
        // Candidate ids match ignoring case, the same rule SaveConfirmation uses when replacing an
        // earlier confirmation for a gate.
        var confirmations = store.Confirmations
            .Where(confirmation => confirmation.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(confirmation => confirmation.ConfirmedAt)
            .ToList();

        foreach (var confirmation in confirmations)
            confirmation.Status = DetermineStatus(confirmation, currentClaims);

        return confirmations;
    }

    /// <summary>
    /// Returns the newest confirmation whose evidence item, claim type, value and source URL all
    /// equal the claim's, ignoring case, or null when none does. The hash is not part of the match,
    /// so a stale confirmation can be returned and its Status shows whether it still holds.
    /// </summary>
    public CandidateEvidenceGateConfirmation? FindForClaim(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateEvidenceClaim claim)
    {
        return LoadForCandidate(result, candidate)
            .Where(confirmation =>
                confirmation.EvidenceItemId.Equals(claim.EvidenceItemId, StringComparison.OrdinalIgnoreCase) &&
                confirmation.ClaimType.Equals(claim.ClaimType, StringComparison.OrdinalIgnoreCase) &&
                confirmation.ClaimValue.Equals(claim.Value, StringComparison.OrdinalIgnoreCase) &&
                confirmation.SourceUrl.Equals(claim.SourceUrl, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(confirmation => confirmation.ConfirmedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Rereads the store and the current claims on every call, and the review dialog calls it once
    /// per gate.
    /// </summary>
    public bool IsGateCurrentlyConfirmed(HardwareUpgradeAdvisorResult result, CandidateDiscoveryItem candidate, CandidateEvidenceGate gate)
    {
        return LoadForCandidate(result, candidate).Any(confirmation => confirmation.Gate == gate && confirmation.IsCurrent);
    }

    /// <summary>
    /// Stores an explicit human confirmation for one compatibility requirement.
    /// The requirement must belong to the candidate's category. The selected claim
    /// must currently exist and its source hash must match the current official
    /// source snapshot.
    /// </summary>
    public CandidateEvidenceGateConfirmation ConfirmGate(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateEvidenceClaim claim,
        CandidateEvidenceGate gate)
    {
        // Each check throws InvalidOperationException, which the review dialog catches per row.
        // Nothing is written unless every check passes.
        var fingerprint = RequireFingerprint(result);
        ValidateGateForCategory(candidate, gate);

        if (!claim.DiscoveryItemId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The selected fact does not belong to this discovery candidate.");

        if (string.IsNullOrWhiteSpace(claim.SourceContentHash))
            throw new InvalidOperationException("The official source hash is unavailable. Refresh structured facts before confirming this evidence.");

        // Only absolute https URLs pass; http, relative and unparseable URLs are refused.
        if (!Uri.TryCreate(claim.SourceUrl, UriKind.Absolute, out var sourceUri) || !sourceUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A valid HTTPS official source is required before confirming compatibility evidence.");

        // Looks the fact up again among the currently extracted claims with the same four-part key
        // DetermineStatus uses. A confirmation is therefore only created for a fact that would
        // read back as Current straight away.
        var currentClaim = _extractionService.LoadForCandidate(result, candidate)
            .FirstOrDefault(item =>
                item.EvidenceItemId.Equals(claim.EvidenceItemId, StringComparison.OrdinalIgnoreCase) &&
                item.ClaimType.Equals(claim.ClaimType, StringComparison.OrdinalIgnoreCase) &&
                item.Value.Equals(claim.Value, StringComparison.OrdinalIgnoreCase) &&
                item.SourceUrl.Equals(claim.SourceUrl, StringComparison.OrdinalIgnoreCase));

        if (currentClaim == null)
            throw new InvalidOperationException("This extracted fact is no longer current. Refresh the evidence review before confirming it.");

        // Compares the hash shown to the technician with the one extracted now. A source that
        // changed between display and confirmation is refused rather than bound to content nobody
        // reviewed.
        if (!string.Equals(currentClaim.SourceContentHash, claim.SourceContentHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The official source changed after this fact was displayed. Refresh structured facts and review the source again.");

        // Values are copied from the freshly loaded claim rather than the displayed one. The id is
        // a 32-character hex GUID without hyphens, and ConfirmedAt is local time with its offset,
        // which the newest-first ordering and the 500-entry cap sort on.
        var confirmation = new CandidateEvidenceGateConfirmation
        {
            Id = Guid.NewGuid().ToString("N"),
            HardwareFingerprint = fingerprint,
            DiscoveryItemId = candidate.Id,
            EvidenceItemId = currentClaim.EvidenceItemId,
            Category = candidate.Category,
            Manufacturer = candidate.Manufacturer,
            Model = candidate.Model,
            Gate = gate,
            ClaimType = currentClaim.ClaimType,
            ClaimValue = currentClaim.Value,
            EvidenceSnippet = currentClaim.EvidenceSnippet,
            SourceUrl = currentClaim.SourceUrl,
            SourceTitle = currentClaim.SourceTitle,
            SourceDomain = currentClaim.SourceDomain,
            SourceContentHash = currentClaim.SourceContentHash,
            SourceObservedAt = currentClaim.ObservedAt,
            ConfirmedAt = DateTimeOffset.Now,
            ConfirmationMethod = "Human/technician reviewed official source",
            Status = CandidateEvidenceConfirmationStatus.Current
        };

        // Any earlier confirmation for the same candidate and gate is replaced, so reconfirming a
        // gate with a different fact drops the old mapping.
        SaveConfirmation(fingerprint, confirmation);
        return confirmation;
    }

    /// <summary>
    /// Does nothing when the stored fingerprint differs. Otherwise it removes every entry with that
    /// id, ignoring case, and rewrites the file with a new UpdatedAt even when nothing matched.
    /// </summary>
    public void RemoveConfirmation(HardwareUpgradeAdvisorResult result, string confirmationId)
    {
        var fingerprint = RequireFingerprint(result);
        var store = LoadStore();
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
            return;

        store.Confirmations.RemoveAll(confirmation => confirmation.Id.Equals(confirmationId, StringComparison.OrdinalIgnoreCase));
        store.UpdatedAt = DateTimeOffset.Now;
        WriteStore(store);
    }

    /// <summary>
    /// Returns an empty string when there are no confirmations. Otherwise it returns a header line
    /// plus one line per confirmation, newest first, joined with the platform newline; the u format
    /// writes ConfirmedAt converted to UTC, ending in Z.
    /// </summary>
    public string BuildConfirmationNote(HardwareUpgradeAdvisorResult result, CandidateDiscoveryItem candidate)
    {
        var confirmations = LoadForCandidate(result, candidate);
        if (confirmations.Count == 0)
            return string.Empty;

        var lines = new List<string>
        {
            "Human-confirmed official-source mappings. CURRENT mappings may prefill the matching compatibility checkbox. STALE mappings must be reviewed and reconfirmed."
        };

        foreach (var confirmation in confirmations)
        {
            lines.Add($"- {confirmation.GateDisplay}: {confirmation.ClaimDisplay} | {confirmation.StatusDisplay} | confirmed {confirmation.ConfirmedAt:u} | {confirmation.SourceUrl} | SHA-256 {confirmation.SourceContentHash}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// True when a claim recorded in a saved decision package is still backed by a CURRENT
    /// confirmation for the same discovery item, gate, fact and official-source hash.
    /// </summary>
    public bool HasUsableCurrentBinding(
        HardwareUpgradeAdvisorResult result,
        CandidateDecisionPackageComparisonCandidate candidate,
        CandidateDecisionPackageComparisonClaim claim)
    {
        // A null claim or a blank discovery item id answers false without reading the store.
        if (claim is null || string.IsNullOrWhiteSpace(candidate.DiscoveryItemId))
            return false;

        // Builds a minimal discovery item carrying only the id and category. The match uses the
        // gate, the claim type against FactKey ignoring case, and the source hash compared
        // ordinally; the claim value and source URL are not compared.
        return LoadForCandidate(result, new CandidateDiscoveryItem { Id = candidate.DiscoveryItemId, Category = candidate.Category })
            .Any(confirmation =>
                confirmation.IsCurrent &&
                confirmation.Gate == claim.Gate &&
                confirmation.ClaimType.Equals(claim.FactKey, StringComparison.OrdinalIgnoreCase) &&
                confirmation.SourceContentHash.Equals(claim.EvidenceHash, StringComparison.Ordinal));
    }

    /// <summary>
    /// Historical claims may prefill a candidate only when there is at least one and every claim's
    /// gate belongs to that candidate's category.
    /// </summary>
    public bool IsSelectedClaimSafeForCandidate(
        IEnumerable<CandidateDecisionPackageComparisonClaim> claims,
        CandidateDiscoveryItem candidate)
    {
        // Example: a Storage candidate whose claims name StorageCapacity and StorageFit passes.
        // Adding one ProcessorPower claim, or passing no claims, fails, and categories with no
        // eligible gates always fail.
        var list = claims.ToList();
        var eligible = GetEligibleGates(candidate);
        return list.Count > 0 && list.All(claim => eligible.Contains(claim.Gate));
    }

    /// <summary>
    /// Shows the extracted claims of one official source for human review. Each ticked claim is
    /// confirmed for the gate chosen beside it through ConfirmGate; nothing is confirmed without a
    /// tick. The outcome is Confirmed when every gate of the category is then currently confirmed.
    /// </summary>
    public async Task<CandidateCompatibilityReview> ShowReviewDialogAsync(
        Microsoft.UI.Xaml.Window? window,
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        IReadOnlyList<CandidateEvidenceClaim> claims)
    {
        // An empty claim list, or a category with no eligible gates, returns NoClearEvidence
        // before any dialog is shown.
        var gates = GetEligibleGates(candidate);
        if (gates.Count == 0 || claims.Count == 0)
        {
            return new CandidateCompatibilityReview
            {
                Outcome = CandidateCompatibilityReviewOutcome.NoClearEvidence,
                Message = "No compatibility requirement of this candidate's category can be mapped to the extracted facts."
            };
        }

        var rows = new List<(CandidateEvidenceClaim Claim, Microsoft.UI.Xaml.Controls.ComboBox Picker, Microsoft.UI.Xaml.Controls.CheckBox Confirm)>();
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, MaxWidth = 560 };
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Tick a fact only after opening the official source and checking it for this exact candidate, then choose the requirement it supports.",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
        });
        foreach (var claim in claims)
        {
            // The picker lists gate names in the same order as gates, so SelectedIndex serves as
            // an index into gates here and again after the dialog closes.
            var picker = new Microsoft.UI.Xaml.Controls.ComboBox { Header = claim.ClaimDisplay, ItemsSource = gates.Select(GetGateDisplay).ToList() };
            var recommended = GetRecommendedGate(candidate, claim);
            // An index of -1 leaves the picker empty when no gate is recommended, forcing an
            // explicit choice. A ticked row with no choice is reported as a failure.
            picker.SelectedIndex = recommended is null ? -1 : gates.ToList().IndexOf(recommended.Value);
            var confirm = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Verified on the official source: " + claim.SourceDisplay };
            panel.Children.Add(picker);
            panel.Children.Add(confirm);
            rows.Add((claim, picker, confirm));
        }

        // Close is the default button, so pressing Enter cancels rather than confirms. XamlRoot is
        // null when no window is passed.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Review compatibility evidence • " + candidate.CandidateDisplay,
            Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = panel, MaxHeight = 520 },
            PrimaryButtonText = "Confirm ticked facts",
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            XamlRoot = window?.Content?.XamlRoot
        };

        // Any result other than the primary button, including dismissal, returns ReviewCancelled
        // with nothing written.
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            return new CandidateCompatibilityReview
            {
                Outcome = CandidateCompatibilityReviewOutcome.ReviewCancelled,
                Message = "Review cancelled. Nothing was confirmed."
            };
        }

        var confirmed = new List<string>();
        var failures = new List<string>();
        // Only ticked rows are processed, each through ConfirmGate, which rereads claims and
        // rewrites the file per row. Only InvalidOperationException becomes a row failure; any
        // other exception leaves the loop, and rows already confirmed stay saved.
        foreach (var row in rows.Where(row => row.Confirm.IsChecked == true))
        {
            if (row.Picker.SelectedIndex < 0)
            {
                failures.Add(row.Claim.ClaimDisplay + ": no requirement chosen");
                continue;
            }

            try
            {
                var confirmation = ConfirmGate(result, candidate, row.Claim, gates[row.Picker.SelectedIndex]);
                confirmed.Add($"{confirmation.GateDisplay}: {confirmation.ClaimDisplay}");
            }
            catch (InvalidOperationException ex)
            {
                failures.Add(row.Claim.ClaimDisplay + ": " + ex.Message);
            }
        }

        var failureText = failures.Count == 0 ? string.Empty : "\nNot confirmed: " + string.Join("; ", failures);
        // Rejected is returned whenever this review confirmed nothing, even if some gates were
        // confirmed in earlier reviews.
        if (confirmed.Count == 0)
        {
            return new CandidateCompatibilityReview
            {
                Outcome = CandidateCompatibilityReviewOutcome.Rejected,
                Message = "No extracted fact was confirmed for a compatibility requirement." + failureText
            };
        }

        // Checks the saved state, so gates confirmed in earlier reviews count too. Example: for
        // Storage, Capacity and Connector confirmed now plus Form factor from before, with no Fit,
        // gives PartiallyConfirmed and "Confirmed 2 facts" with the extra note.
        var allGatesConfirmed = gates.All(gate => IsGateCurrentlyConfirmed(result, candidate, gate));
        return new CandidateCompatibilityReview
        {
            Outcome = allGatesConfirmed
                ? CandidateCompatibilityReviewOutcome.Confirmed
                : CandidateCompatibilityReviewOutcome.PartiallyConfirmed,
            Message = $"Confirmed {confirmed.Count} fact{(confirmed.Count == 1 ? string.Empty : "s")}: {string.Join("; ", confirmed)}."
                + (allGatesConfirmed ? string.Empty : " Other compatibility requirements still need confirmation.")
                + failureText
        };
    }

    /// <summary>
    /// Category names match ignoring case. Any other category gets no gates, which makes
    /// ConfirmGate refuse every gate for it.
    /// </summary>
    public static IReadOnlyList<CandidateEvidenceGate> GetEligibleGates(CandidateDiscoveryItem candidate)
    {
        if (candidate.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
            return new[] { CandidateEvidenceGate.StorageCapacity, CandidateEvidenceGate.StorageFormFactor, CandidateEvidenceGate.StorageConnector, CandidateEvidenceGate.StorageFit };

        if (candidate.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
            return new[] { CandidateEvidenceGate.ProcessorSupportList, CandidateEvidenceGate.ProcessorBios, CandidateEvidenceGate.ProcessorSocketChipset, CandidateEvidenceGate.ProcessorCooling, CandidateEvidenceGate.ProcessorPower };

        return Array.Empty<CandidateEvidenceGate>();
    }

    public static CandidateEvidenceGate? GetRecommendedGate(CandidateDiscoveryItem candidate, CandidateEvidenceClaim claim)
    {
        // Trims the claim type, then matches Storage types exactly and processor types partly by
        // substring, ignoring case throughout. Example: "Package Power" on a processor maps to
        // ProcessorPower, and " interface " on Storage trims and maps to StorageConnector.
        // StorageFit, ProcessorSupportList, ProcessorBios and ProcessorCooling are never
        // recommended.
        var claimType = claim.ClaimType.Trim();

        if (candidate.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            if (claimType.Equals("Capacity", StringComparison.OrdinalIgnoreCase)) return CandidateEvidenceGate.StorageCapacity;
            if (claimType.Equals("Form factor", StringComparison.OrdinalIgnoreCase)) return CandidateEvidenceGate.StorageFormFactor;
            if (claimType.Equals("Interface", StringComparison.OrdinalIgnoreCase)) return CandidateEvidenceGate.StorageConnector;
            return null;
        }

        if (candidate.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            if (claimType.Equals("Socket", StringComparison.OrdinalIgnoreCase)) return CandidateEvidenceGate.ProcessorSocketChipset;
            if (claimType.Contains("power", StringComparison.OrdinalIgnoreCase) || claimType.Contains("TDP", StringComparison.OrdinalIgnoreCase)) return CandidateEvidenceGate.ProcessorPower;
            return null;
        }

        return null;
    }

    public static string GetGateDisplay(CandidateEvidenceGate gate)
    {
        // Uses a throwaway confirmation's GateDisplay, so gate names in the picker match those in
        // confirmation notes.
        return new CandidateEvidenceGateConfirmation { Gate = gate }.GateDisplay;
    }

    /// <summary>
    /// Decides status in a fixed order. No current claim with the same evidence item, type, value
    /// and URL gives ClaimMissing, and a blank hash on either side gives SourceHashUnavailable.
    /// Hashes that differ when case is ignored give SourceChanged; otherwise the status is Current.
    /// </summary>
    private static CandidateEvidenceConfirmationStatus DetermineStatus(
        CandidateEvidenceGateConfirmation confirmation,
        IReadOnlyList<CandidateEvidenceClaim> currentClaims)
    {
        var matchingClaim = currentClaims.FirstOrDefault(claim =>
            claim.EvidenceItemId.Equals(confirmation.EvidenceItemId, StringComparison.OrdinalIgnoreCase) &&
            claim.ClaimType.Equals(confirmation.ClaimType, StringComparison.OrdinalIgnoreCase) &&
            claim.Value.Equals(confirmation.ClaimValue, StringComparison.OrdinalIgnoreCase) &&
            claim.SourceUrl.Equals(confirmation.SourceUrl, StringComparison.OrdinalIgnoreCase));

        if (matchingClaim == null)
            return CandidateEvidenceConfirmationStatus.ClaimMissing;

        if (string.IsNullOrWhiteSpace(confirmation.SourceContentHash) || string.IsNullOrWhiteSpace(matchingClaim.SourceContentHash))
            return CandidateEvidenceConfirmationStatus.SourceHashUnavailable;

        if (!string.Equals(confirmation.SourceContentHash, matchingClaim.SourceContentHash, StringComparison.OrdinalIgnoreCase))
            return CandidateEvidenceConfirmationStatus.SourceChanged;

        return CandidateEvidenceConfirmationStatus.Current;
    }

    private static void ValidateGateForCategory(CandidateDiscoveryItem candidate, CandidateEvidenceGate gate)
    {
        var allowed = GetEligibleGates(candidate).Contains(gate);
        if (!allowed)
            throw new InvalidOperationException($"The selected compatibility requirement does not belong to candidate category '{candidate.Category}'.");
    }

    /// <summary>
    /// Loads with forWrite so a read failure other than bad JSON throws instead of being replaced
    /// by an empty store. A store for a different fingerprint is discarded whole, with all its
    /// confirmations.
    /// </summary>
    private void SaveConfirmation(string fingerprint, CandidateEvidenceGateConfirmation confirmation)
    {
        var store = LoadStore(forWrite: true);
        if (!string.Equals(store.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
            store = new CandidateEvidenceConfirmationStore { HardwareFingerprint = fingerprint, UpdatedAt = DateTimeOffset.Now, Confirmations = new List<CandidateEvidenceGateConfirmation>() };

        // At most one confirmation per candidate and gate survives a save, because the earlier one
        // is removed before the new one is added.
        store.Confirmations.RemoveAll(existing =>
            existing.DiscoveryItemId.Equals(confirmation.DiscoveryItemId, StringComparison.OrdinalIgnoreCase) &&
            existing.Gate == confirmation.Gate);
        store.Confirmations.Add(confirmation);

        // Keep the most recent 500 confirmations per fingerprint to prevent unbounded growth.
        store.Confirmations = store.Confirmations.OrderByDescending(item => item.ConfirmedAt).Take(500).ToList();
        store.UpdatedAt = DateTimeOffset.Now;
        WriteStore(store);
    }

    private CandidateEvidenceConfirmationStore LoadStore(bool forWrite = false)
    {
        try
        {
            // A missing file, an unreadable file or JSON that fails to parse all load as an empty
            // store, except that an unreadable file is thrown before a write so the saved
            // confirmations are not overwritten.
            if (!File.Exists(_filePath)) return new CandidateEvidenceConfirmationStore();
            var json = File.ReadAllText(_filePath, Encoding.UTF8);
            // A file holding the JSON literal null deserializes to null and is replaced by an
            // empty store.
            return JsonSerializer.Deserialize<CandidateEvidenceConfirmationStore>(json, JsonOptions) ?? new CandidateEvidenceConfirmationStore();
        }
        catch (Exception ex) when (!forWrite || ex is JsonException)
        {
            return new CandidateEvidenceConfirmationStore();
        }
    }

    private void WriteStore(CandidateEvidenceConfirmationStore store)
    {
        var json = JsonSerializer.Serialize(store, JsonOptions);
        // Overwrites the whole file in one call, so entries the caller removed from the store are
        // gone from disk.
        File.WriteAllText(_filePath, json, Encoding.UTF8);
    }

    /// <summary>
    /// Entry points call this first, so a blank fingerprint fails before any file is read or
    /// written.
    /// </summary>
    private static string RequireFingerprint(HardwareUpgradeAdvisorResult result)
    {
        var fingerprint = result.VerificationProfile.HardwareFingerprint;
        if (string.IsNullOrWhiteSpace(fingerprint))
            throw new InvalidOperationException("Hardware fingerprint is unavailable. Run the Hardware Upgrade Advisor again.");

        return fingerprint;
    }
}
