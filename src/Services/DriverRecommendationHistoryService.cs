/*
 * Keeps a rolling local history of Windows Update driver offers and turns each scan into per-offer
 * change items measured against the last saved snapshot. EvaluateAndRecordAsync drives the flow.
 * It loads the JSON store, drops snapshots past the retention window, builds a normalized and
 * hashed snapshot from the intelligence items, and classifies changes through Compare. It saves
 * only when the state signature differs or the unchanged-state throttle has elapsed. Offers and
 * local devices are keyed by SHA-256 hashes, so hardware and device identifiers themselves are
 * stored only as hashes. The health result's driver inventory is consulted only for offers that
 * have disappeared.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Records local Windows Update driver-offer snapshots and detects changes between states.
///
/// Accuracy boundary: this service compares only local Driver & Update Health identity and
/// normalized Windows Update search-result evidence. It does not search the internet and does
/// not infer an offer disappearance was caused by installation when the local installed version
/// did not also prove a change.
/// </summary>
public sealed class DriverRecommendationHistoryService
{
    /// <summary>
    /// Upper bound on stored snapshots. It is enforced only when a new snapshot is saved, and the
    /// newest 200 by capture time are kept.
    /// </summary>
    private const int MaxSnapshots = 200;
    /// <summary>
    /// Snapshots older than 90 days are dropped on every evaluation. If every stored snapshot is
    /// older than this, the next run has no previous snapshot and is reported as a baseline again.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(90);
    /// <summary>
    /// Minimum gap before an identical state signature is written again, so repeated refreshes
    /// within 30 minutes do not grow the file. BuildSummary's text quotes 30 minutes, so changing
    /// this value means changing that text too.
    /// </summary>
    private static readonly TimeSpan UnchangedSnapshotThrottle = TimeSpan.FromMinutes(30);
    private readonly string _historyPath;
    /// <summary>
    /// Used for both load and save. Case-insensitive property names let reads accept casing that
    /// differs from what this class writes.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Resolves the history file under the per-user local application data folder. Nothing is
    /// created on disk until the first save.
    /// </summary>
    public DriverRecommendationHistoryService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        // The StoragePath shown in results is a separate literal in EvaluateAndRecordAsync, so
        // moving this file means changing both.
        _historyPath = Path.Combine(folder, "driver-recommendation-history.json");
    }

    public async Task<DriverRecommendationTrackingResult> EvaluateAndRecordAsync(
        DriverAndUpdateHealthResult healthResult,
        DriverVersionIntelligenceResult intelligence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(healthResult);
        ArgumentNullException.ThrowIfNull(intelligence);
        cancellationToken.ThrowIfCancellationRequested();

        // A missing, blank or unreadable file yields an empty store here rather than an exception,
        // which makes this run a baseline.
        var store = await LoadStoreAsync(cancellationToken);
        // Trimming before choosing the previous snapshot keeps expired history out of both the
        // comparison and the returned-offer lookback.
        TrimRetention(store);

        // Picks the latest snapshot by timestamp rather than by list position, so the result does
        // not depend on the order stored in the file.
        var previousSnapshot = store.Snapshots
            .OrderByDescending(item => item.CapturedAt)
            .FirstOrDefault();

        // CapturedAt comes from the local clock when the snapshot is built, and it also becomes
        // EvaluatedAt in the result.
        var currentSnapshot = BuildSnapshot(intelligence);
        var result = new DriverRecommendationTrackingResult
        {
            EvaluatedAt = currentSnapshot.CapturedAt,
            StoragePath = "%LocalAppData%\\GalnoNor\\Optimizer\\driver-recommendation-history.json",
            HistoryAvailable = true,
            IsBaseline = previousSnapshot is null,
            CurrentOfferCount = currentSnapshot.Offers.Count
        };

        // store.Snapshots does not contain the current snapshot yet, so Compare's lookback for
        // returning offers sees only saved history.
        result.Changes = Compare(previousSnapshot, currentSnapshot, healthResult, store.Snapshots);

        // Example: with the same signature and a previous snapshot at 10:00, a run at 10:29 does
        // not save but a run at 10:30 does. The signature also covers DeviceName, the local
        // identity hash and VersionComparison, which Compare does not report on. A save can
        // therefore happen while every change item is Unchanged.
        var shouldSaveSnapshot = previousSnapshot is null
            || !string.Equals(previousSnapshot.StateSignature, currentSnapshot.StateSignature, StringComparison.Ordinal)
            || currentSnapshot.CapturedAt - previousSnapshot.CapturedAt >= UnchangedSnapshotThrottle;

        result.SnapshotSaved = shouldSaveSnapshot;
        if (shouldSaveSnapshot)
        {
            store.Snapshots.Add(currentSnapshot);
            // Re-trimming after the add also re-sorts the list oldest first, which is the order
            // written to disk.
            TrimRetention(store);

            if (store.Snapshots.Count > MaxSnapshots)
            {
                // Keeps the 200 newest by timestamp, then restores oldest-first order. Example:
                // with 201 snapshots, only the oldest is dropped.
                store.Snapshots = store.Snapshots
                    .OrderByDescending(item => item.CapturedAt)
                    .Take(MaxSnapshots)
                    .OrderBy(item => item.CapturedAt)
                    .ToList();
            }

            // Only this branch writes the file. When the throttle suppresses a save, the file
            // keeps any expired entries that were trimmed only in memory.
            await SaveStoreAsync(store, cancellationToken);
        }

        var orderedSnapshots = store.Snapshots
            .OrderBy(item => item.CapturedAt)
            .ToList();

        result.SnapshotCount = orderedSnapshots.Count;
        // A span needs two points. With zero or one snapshot, HistorySpan keeps its default value.
        if (orderedSnapshots.Count >= 2)
        {
            result.HistorySpan = orderedSnapshots[^1].CapturedAt - orderedSnapshots[0].CapturedAt;
        }

        // Shows at most the 8 newest snapshots, newest first. If nothing was saved this run, the
        // current snapshot is absent from the timeline.
        result.Timeline = orderedSnapshots
            .OrderByDescending(item => item.CapturedAt)
            .Take(8)
            .Select(BuildTimelineItem)
            .ToList();

        // Runs last because it reads IsBaseline, SnapshotSaved, CurrentOfferCount and the change
        // counts the result exposes after Changes has been set.
        BuildSummary(result);
        return result;
    }

    /// <summary>
    /// Builds the comparable state of one scan: one entry per intelligence item, sorted by offer
    /// hash, plus a signature covering all offers together. Sorting first makes the signature
    /// independent of the order in which Items arrive.
    /// </summary>
    private DriverRecommendationHistorySnapshot BuildSnapshot(DriverVersionIntelligenceResult intelligence)
    {
        var snapshot = new DriverRecommendationHistorySnapshot
        {
            CapturedAt = DateTimeOffset.Now
        };

        foreach (var item in intelligence.Items)
        {
            snapshot.Offers.Add(BuildEntry(item));
        }

        snapshot.Offers = snapshot.Offers
            .OrderBy(item => item.OfferIdentityHash, StringComparer.Ordinal)
            .ToList();

        // Each offer becomes one line of pipe-joined fields, with text trimmed and upper-cased and
        // enums cast to their numbers. The lines are then joined with newlines. Any difference in
        // these fields, or in the set of offers, changes the signature. Two scans with no offers
        // share a signature.
        var stateSeed = string.Join("\n", snapshot.Offers.Select(item =>
            string.Join("|",
                item.OfferIdentityHash,
                item.LocalDeviceIdentityHash,
                NormalizeText(item.DeviceName),
                NormalizeText(item.UpdateTitle),
                NormalizeText(item.InstalledVersion),
                NormalizeText(item.OfferedTitleVersion),
                (int)item.MatchConfidence,
                (int)item.VersionComparison)));

        snapshot.StateSignature = Hash(stateSeed);
        return snapshot;
    }

    /// <summary>
    /// Derives two identities per item. The offer identity decides whether two scans refer to the
    /// same offer. The optional local device identity is used later to find the installed driver
    /// once an offer is gone.
    /// </summary>
    private DriverRecommendationHistoryEntry BuildEntry(DriverVersionIntelligenceItem item)
    {
        // Uses hardware ID, provider and model when a hardware ID exists, otherwise the update
        // title in its place; the distinct prefixes keep the two forms from hashing alike.
        // Example: the hardware ID ' pci/ven_8086 ' normalizes to 'PCI\VEN_8086'. In the fallback
        // form, a retitled offer gets a new hash and shows up as one offer disappearing and
        // another appearing.
        var offerIdentitySeed = !string.IsNullOrWhiteSpace(item.OfferedHardwareId)
            ? "WUA-HARDWARE|" + NormalizeIdentifier(item.OfferedHardwareId) + "|" + NormalizeText(item.OfferedProvider) + "|" + NormalizeText(item.OfferedModel)
            : "WUA-FALLBACK|" + NormalizeText(item.UpdateTitle) + "|" + NormalizeText(item.OfferedProvider) + "|" + NormalizeText(item.OfferedModel);

        // Prefers MatchedIdentifier, then InstalledDeviceId. If both are blank, the identity stays
        // empty, and no installed driver can later be found for this offer if it disappears.
        var localIdentity = !string.IsNullOrWhiteSpace(item.MatchedIdentifier)
            ? NormalizeIdentifier(item.MatchedIdentifier)
            : !string.IsNullOrWhiteSpace(item.InstalledDeviceId)
                ? NormalizeIdentifier(item.InstalledDeviceId)
                : string.Empty;

        return new DriverRecommendationHistoryEntry
        {
            OfferIdentityHash = Hash(offerIdentitySeed),
            LocalDeviceIdentityHash = string.IsNullOrWhiteSpace(localIdentity) ? string.Empty : Hash(localIdentity),
            DeviceName = FirstUseful(item.InstalledDriverName, item.OfferedModel, "Windows device"),
            UpdateTitle = item.UpdateTitle,
            InstalledVersion = item.InstalledDriverVersion,
            OfferedTitleVersion = item.OfferedTitleVersion,
            MatchConfidence = item.MatchConfidence,
            VersionComparison = item.VersionComparison
        };
    }

    /// <summary>
    /// Classifies each current offer against the previous snapshot and each vanished offer against
    /// the current driver inventory. Returns one item per offer entry, sorted by ChangeSortOrder
    /// and then by title. priorSnapshots is used only to tell a returning offer from a new one.
    /// </summary>
    private List<DriverRecommendationChangeItem> Compare(
        DriverRecommendationHistorySnapshot? previous,
        DriverRecommendationHistorySnapshot current,
        DriverAndUpdateHealthResult healthResult,
        IReadOnlyList<DriverRecommendationHistorySnapshot> priorSnapshots)
    {
        var changes = new List<DriverRecommendationChangeItem>();

        // With no previous snapshot, every current offer is reported as Baseline, or a single
        // Baseline item is added when there are no offers. Nothing else is compared.
        if (previous is null)
        {
            if (current.Offers.Count == 0)
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.Baseline,
                    Title = "Baseline established with no current driver offers",
                    Summary = "GalnoNor created the local recommendation-history baseline. Windows Update currently reports no driver offers to track.",
                    Detail = "Future collections can identify new driver offers and later state changes.",
                    BadgeText = "BASELINE"
                });
                return changes;
            }

            foreach (var item in current.Offers)
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.Baseline,
                    Title = "Baseline: " + item.DeviceName,
                    Summary = "GalnoNor started tracking the current driver offer for " + item.DeviceName + ".",
                    Detail = BuildEvidenceDetail(item),
                    BadgeText = "BASELINE"
                });
            }

            return changes;
        }

        // Duplicate offer hashes in the previous snapshot collapse to their first entry. The
        // current side is not deduplicated, so duplicates there each produce an item.
        var previousByKey = previous.Offers
            .GroupBy(item => item.OfferIdentityHash, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var currentOfferKeys = new HashSet<string>(current.Offers.Select(item => item.OfferIdentityHash), StringComparer.Ordinal);

        foreach (var currentItem in current.Offers)
        {
            // An offer hash missing from the previous snapshot is classified here as returned or
            // new. Everything after this block handles offers present in both snapshots.
            if (!previousByKey.TryGetValue(currentItem.OfferIdentityHash, out var previousItem))
            {
                // An offer missing from the immediately previous saved snapshot may still
                // have been observed earlier. Emitting "New" on every state signature after
                // it returns makes the timeline misleading and false-positive prone.
                var latestPriorAppearance = priorSnapshots
                    .Where(snapshot => previous is null || snapshot.CapturedAt < previous.CapturedAt)
                    .Where(snapshot => snapshot.Offers.Any(offer =>
                        string.Equals(offer.OfferIdentityHash, currentItem.OfferIdentityHash, StringComparison.Ordinal)))
                    .OrderByDescending(snapshot => snapshot.CapturedAt)
                    .FirstOrDefault();

                // The matching older entry supplies the previous versions shown on the item.
                // Example: an offer seen at 09:00, missing from the saved 10:00 snapshot and back
                // at 11:00 gives OfferReturned with LastSeenAt 09:00.
                var previouslyTrackedOffer = latestPriorAppearance?.Offers.FirstOrDefault(offer =>
                    string.Equals(offer.OfferIdentityHash, currentItem.OfferIdentityHash, StringComparison.Ordinal));

                var returning = latestPriorAppearance is not null && previouslyTrackedOffer is not null;

                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = returning ? DriverRecommendationChangeKind.OfferReturned : DriverRecommendationChangeKind.NewOffer,
                    Title = returning ? "Driver offer returned: " + currentItem.DeviceName : "New driver offer: " + currentItem.DeviceName,
                    Summary = returning
                        ? "The driver offer for " + currentItem.DeviceName + " was absent from the previous saved snapshot but existed in older local history."
                        : "A driver offer for " + currentItem.DeviceName + " was not present in the previous saved recommendation snapshot or older retained history.",
                    Detail = returning
                        ? "Last seen " + latestPriorAppearance!.CapturedAt.ToLocalTime().ToString("g") + ". " + BuildEvidenceDetail(currentItem)
                        : BuildEvidenceDetail(currentItem),
                    BadgeText = returning ? "RETURNED" : "NEW",
                    OfferIdentityHash = currentItem.OfferIdentityHash,
                    LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                    PreviousInstalledVersion = previouslyTrackedOffer?.InstalledVersion ?? string.Empty,
                    CurrentInstalledVersion = currentItem.InstalledVersion,
                    PreviousOfferedVersion = previouslyTrackedOffer?.OfferedTitleVersion ?? string.Empty,
                    CurrentOfferedVersion = currentItem.OfferedTitleVersion,
                    LastSeenAt = latestPriorAppearance?.CapturedAt
                });
                continue;
            }

            // Checks run in a fixed priority and each ends with continue, so a matched offer
            // yields exactly one item. An installed-version change hides any offer or confidence
            // change that happened at the same time. Differences only in letter case do not count.
            if (!string.Equals(previousItem.InstalledVersion, currentItem.InstalledVersion, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.InstalledVersionChanged,
                    Title = "Installed driver version changed: " + currentItem.DeviceName,
                    Summary = $"Installed version changed from {Display(previousItem.InstalledVersion)} to {Display(currentItem.InstalledVersion)} while GalnoNor continued to identify the same normalized driver offer.",
                    Detail = "This proves the locally reported installed version changed between saved snapshots. It does not by itself prove why the change occurred.",
                    BadgeText = "VERSION CHANGED",
                    OfferIdentityHash = currentItem.OfferIdentityHash,
                    LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                    PreviousInstalledVersion = previousItem.InstalledVersion,
                    CurrentInstalledVersion = currentItem.InstalledVersion,
                    PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                    CurrentOfferedVersion = currentItem.OfferedTitleVersion
                });
                continue;
            }

            // Either the title-reported version or the whole update title triggers this. The
            // summary shows only the version pair, so a title-only change displays identical
            // versions.
            if (!string.Equals(previousItem.OfferedTitleVersion, currentItem.OfferedTitleVersion, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previousItem.UpdateTitle, currentItem.UpdateTitle, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.OfferedVersionChanged,
                    Title = "Driver offer changed: " + currentItem.DeviceName,
                    Summary = $"The normalized offer remains linked to {currentItem.DeviceName}, but Windows Update title/version evidence changed from {Display(previousItem.OfferedTitleVersion)} to {Display(currentItem.OfferedTitleVersion)}.",
                    Detail = "GalnoNor treats this as offer metadata change evidence. It does not automatically install or prefer either package.",
                    BadgeText = "OFFER CHANGED",
                    OfferIdentityHash = currentItem.OfferIdentityHash,
                    LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                    PreviousInstalledVersion = previousItem.InstalledVersion,
                    CurrentInstalledVersion = currentItem.InstalledVersion,
                    PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                    CurrentOfferedVersion = currentItem.OfferedTitleVersion
                });
                continue;
            }

            // Compares the enum's underlying values, so the declared order of the match-confidence
            // members decides what counts as improved.
            if (currentItem.MatchConfidence > previousItem.MatchConfidence)
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.MatchConfidenceImproved,
                    Title = "Driver match confidence improved: " + currentItem.DeviceName,
                    Summary = $"Match confidence improved from {previousItem.MatchConfidence} to {currentItem.MatchConfidence}.",
                    Detail = "A stronger local device relationship is now available for this Windows Update offer.",
                    BadgeText = "MATCH IMPROVED",
                    OfferIdentityHash = currentItem.OfferIdentityHash,
                    LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                    PreviousInstalledVersion = previousItem.InstalledVersion,
                    CurrentInstalledVersion = currentItem.InstalledVersion,
                    PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                    CurrentOfferedVersion = currentItem.OfferedTitleVersion
                });
                continue;
            }

            if (currentItem.MatchConfidence < previousItem.MatchConfidence)
            {
                changes.Add(new DriverRecommendationChangeItem
                {
                    Kind = DriverRecommendationChangeKind.MatchConfidenceReduced,
                    Title = "Driver match confidence reduced: " + currentItem.DeviceName,
                    Summary = $"Match confidence changed from {previousItem.MatchConfidence} to {currentItem.MatchConfidence}.",
                    Detail = "GalnoNor keeps the relationship conservative when exact matching evidence is no longer available.",
                    BadgeText = "MATCH REDUCED",
                    OfferIdentityHash = currentItem.OfferIdentityHash,
                    LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                    PreviousInstalledVersion = previousItem.InstalledVersion,
                    CurrentInstalledVersion = currentItem.InstalledVersion,
                    PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                    CurrentOfferedVersion = currentItem.OfferedTitleVersion
                });
                continue;
            }

            // Reached only when installed version, offered version, title and confidence all
            // match. A change only in VersionComparison or device name still lands here.
            changes.Add(new DriverRecommendationChangeItem
            {
                Kind = DriverRecommendationChangeKind.Unchanged,
                Title = "Unchanged: " + currentItem.DeviceName,
                Summary = "The normalized driver offer, installed version, title-reported offered version, and match confidence are unchanged since the previous saved snapshot.",
                Detail = BuildEvidenceDetail(currentItem),
                BadgeText = "UNCHANGED",
                OfferIdentityHash = currentItem.OfferIdentityHash,
                LocalDeviceIdentityHash = currentItem.LocalDeviceIdentityHash,
                PreviousInstalledVersion = previousItem.InstalledVersion,
                CurrentInstalledVersion = currentItem.InstalledVersion,
                PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                CurrentOfferedVersion = currentItem.OfferedTitleVersion
            });
        }

        // These are offers from the previous snapshot whose hash is missing now. Each is checked
        // against the live inventory, not against older history.
        foreach (var previousItem in previous.Offers.Where(item => !currentOfferKeys.Contains(item.OfferIdentityHash)))
        {
            var currentDriver = FindCurrentDriverByHashedIdentity(previousItem.LocalDeviceIdentityHash, healthResult.Drivers);
            // Requires a found driver and a non-blank earlier version; otherwise the item is
            // always plain OfferDisappeared. Example: previous '1.0' with inventory '1.1' gives
            // the combined kind, while inventory '1.0' gives OfferDisappeared.
            var installedVersionChanged = currentDriver is not null
                && !string.IsNullOrWhiteSpace(previousItem.InstalledVersion)
                && !string.Equals(previousItem.InstalledVersion, currentDriver.DriverVersion, StringComparison.OrdinalIgnoreCase);

            changes.Add(new DriverRecommendationChangeItem
            {
                Kind = installedVersionChanged
                    ? DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged
                    : DriverRecommendationChangeKind.OfferDisappeared,
                Title = installedVersionChanged ? "Offer disappeared and installed version changed: " + previousItem.DeviceName : "Driver offer disappeared: " + previousItem.DeviceName,
                Summary = installedVersionChanged
                    ? $"The previously tracked Windows Update offer is no longer present, and Windows now reports installed version {Display(currentDriver!.DriverVersion)} instead of {Display(previousItem.InstalledVersion)}."
                    : "The previously tracked Windows Update driver offer is no longer present in the current search results.",
                Detail = installedVersionChanged
                    ? "GalnoNor can confirm both observations, but does not assume the offer disappeared because the driver was installed. A restart, supersedence, Windows Update ranking, or another servicing change could also affect availability."
                    : "An offer can disappear after installation, supersedence, restart/servicing changes, or Windows Update ranking changes. GalnoNor records the disappearance without guessing the cause.",
                BadgeText = installedVersionChanged ? "CHANGED + GONE" : "DISAPPEARED",
                OfferIdentityHash = previousItem.OfferIdentityHash,
                LocalDeviceIdentityHash = previousItem.LocalDeviceIdentityHash,
                PreviousInstalledVersion = previousItem.InstalledVersion,
                CurrentInstalledVersion = currentDriver?.DriverVersion ?? previousItem.InstalledVersion,
                PreviousOfferedVersion = previousItem.OfferedTitleVersion,
                CurrentOfferedVersion = string.Empty,
                LastSeenAt = previous.CapturedAt
            });
        }

        // Sorts by the rank of the change kind, then by title ignoring case.
        return changes
            .OrderBy(item => ChangeSortOrder(item.Kind))
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Re-hashes each normalized identifier of every driver and compares the result with the stored
    /// hash, because the raw identifier was never kept. The first driver in list order with any
    /// matching identifier wins. An empty hash returns null immediately.
    /// </summary>
    private DriverInventoryItem? FindCurrentDriverByHashedIdentity(string localDeviceIdentityHash, IReadOnlyList<DriverInventoryItem> drivers)
    {
        if (string.IsNullOrWhiteSpace(localDeviceIdentityHash))
        {
            return null;
        }

        foreach (var driver in drivers)
        {
            foreach (var identifier in EnumerateIdentifiers(driver))
            {
                if (string.Equals(Hash(NormalizeIdentifier(identifier)), localDeviceIdentityHash, StringComparison.Ordinal))
                {
                    return driver;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Yields DeviceId first, then hardware IDs, then compatible IDs. A stored hash built from any
    /// of these forms can therefore be matched.
    /// </summary>
    private static IEnumerable<string> EnumerateIdentifiers(DriverInventoryItem driver)
    {
        if (!string.IsNullOrWhiteSpace(driver.DeviceId))
        {
            yield return driver.DeviceId;
        }

        foreach (var identifier in SplitIdentifiers(driver.HardwareIds))
        {
            yield return identifier;
        }

        foreach (var identifier in SplitIdentifiers(driver.CompatibleIds))
        {
            yield return identifier;
        }
    }

    /// <summary>
    /// Splits a pipe-separated list, trimming each part and dropping empty ones. A blank input
    /// yields nothing.
    /// </summary>
    private static IEnumerable<string> SplitIdentifiers(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (var part in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                yield return part;
            }
        }
    }

    private async Task<DriverRecommendationHistoryStore> LoadStoreAsync(CancellationToken cancellationToken)
    {
        // The catch below handles any exception, including a cancellation during the read, and
        // answers with an empty store.
        try
        {
            if (!File.Exists(_historyPath))
            {
                return new DriverRecommendationHistoryStore();
            }

            var json = await File.ReadAllTextAsync(_historyPath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DriverRecommendationHistoryStore();
            }

            // JSON that deserializes to null is treated like a missing file.
            return JsonSerializer.Deserialize<DriverRecommendationHistoryStore>(json, _jsonOptions)
                ?? new DriverRecommendationHistoryStore();
        }
        catch
        {
            // A corrupt local history file must not break scanning. Preserve it for
            // diagnostics, then start a fresh conservative baseline.
            try
            {
                // Keeps a timestamped copy of the unreadable file, because the original is
                // overwritten by the next save of the fresh store. A failed copy, including one
                // where a copy from the same second already exists, is ignored.
                if (File.Exists(_historyPath))
                {
                    var damagedPath = _historyPath + ".unreadable-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
                    File.Copy(_historyPath, damagedPath, overwrite: false);
                }
            }
            catch
            {
            }

            return new DriverRecommendationHistoryStore();
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the real file, so the history file is
    /// replaced in one step instead of being left half written. The folder is created first because
    /// it may not exist on the first run.
    /// </summary>
    private async Task SaveStoreAsync(DriverRecommendationHistoryStore store, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_historyPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JsonSerializer.Serialize(store, _jsonOptions);
        var temporaryPath = _historyPath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
        File.Move(temporaryPath, _historyPath, overwrite: true);
    }

    /// <summary>
    /// Drops snapshots older than 90 days and re-sorts the rest oldest first. Example: at noon on
    /// day 100, a snapshot from noon on day 10 sits exactly at the cutoff and is kept; one a second
    /// older is dropped.
    /// </summary>
    private static void TrimRetention(DriverRecommendationHistoryStore store)
    {
        var cutoff = DateTimeOffset.Now - Retention;
        store.Snapshots = store.Snapshots
            .Where(item => item.CapturedAt >= cutoff)
            .OrderBy(item => item.CapturedAt)
            .ToList();
    }

    /// <summary>
    /// Counts High-confidence offers as exact matches, and counts those that are also
    /// OfferedAppearsNewer as newer evidence. Example: 3 offers with one that is High and newer
    /// gives '3 offers • 1 exact match • 1 newer-version evidence'.
    /// </summary>
    private static DriverRecommendationTimelineItem BuildTimelineItem(DriverRecommendationHistorySnapshot snapshot)
    {
        var exactMatches = snapshot.Offers.Count(item => item.MatchConfidence == DriverMatchConfidence.High);
        var newerEvidence = snapshot.Offers.Count(item =>
            item.MatchConfidence == DriverMatchConfidence.High
            && item.VersionComparison == DriverVersionComparison.OfferedAppearsNewer);

        return new DriverRecommendationTimelineItem
        {
            CapturedAt = snapshot.CapturedAt,
            OfferCount = snapshot.Offers.Count,
            ExactMatchCount = exactMatches,
            NewerEvidenceCount = newerEvidence,
            Summary = $"{snapshot.Offers.Count} offer{(snapshot.Offers.Count == 1 ? string.Empty : "s")} • {exactMatches} exact match{(exactMatches == 1 ? string.Empty : "es")} • {newerEvidence} newer-version evidence"
        };
    }

    /// <summary>
    /// Blank versions print as 'unknown' through Display, and enums print by member name.
    /// </summary>
    private static string BuildEvidenceDetail(DriverRecommendationHistoryEntry item)
    {
        return $"Installed {Display(item.InstalledVersion)} • " +
               $"offered title version {Display(item.OfferedTitleVersion)} • " +
               $"match {item.MatchConfidence} • " +
               $"comparison {item.VersionComparison}.";
    }

    /// <summary>
    /// Chooses one of three texts: baseline, no counted changes, or counted changes.
    /// </summary>
    private static void BuildSummary(DriverRecommendationTrackingResult result)
    {
        if (result.IsBaseline)
        {
            result.StatusText = "Baseline established";
            result.Summary = $"{result.CurrentOfferCount} current driver offer{(result.CurrentOfferCount == 1 ? string.Empty : "s")} captured as the local tracking baseline. " +
                             "Future refreshes can identify new, changed, unchanged, or disappeared offers.";
            return;
        }

        // Only the new, returned, changed and disappeared counts are summed. The result type
        // decides which change kinds feed each count.
        var changeCount = result.NewOfferCount + result.ReturnedCount + result.ChangedCount + result.DisappearedCount;
        if (changeCount == 0)
        {
            result.StatusText = "No recommendation changes";
            result.Summary = $"{result.CurrentOfferCount} current driver offer{(result.CurrentOfferCount == 1 ? string.Empty : "s")} matched the previous saved state. " +
                             (result.SnapshotSaved ? "A new periodic history snapshot was saved because the 30-minute unchanged-state throttle expired." : "No duplicate snapshot was written inside the 30-minute unchanged-state throttle window.");
            return;
        }

        result.StatusText = changeCount == 1 ? "1 recommendation change" : $"{changeCount} recommendation changes";
        result.Summary = $"{result.NewOfferCount} new • {result.ReturnedCount} returned • {result.ChangedCount} changed • {result.DisappearedCount} disappeared. " +
                         "Change tracking is informational and does not alter Driver & Update Health or overall System Health.";
    }

    /// <summary>
    /// Lower numbers sort first, so combined disappear-and-version-change items lead. Unchanged has
    /// no case here and falls to 9, after Baseline.
    /// </summary>
    private static int ChangeSortOrder(DriverRecommendationChangeKind kind) => kind switch
    {
        DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged => 0,
        DriverRecommendationChangeKind.InstalledVersionChanged => 1,
        DriverRecommendationChangeKind.OfferedVersionChanged => 2,
        DriverRecommendationChangeKind.OfferReturned => 3,
        DriverRecommendationChangeKind.NewOffer => 4,
        DriverRecommendationChangeKind.MatchConfidenceImproved => 5,
        DriverRecommendationChangeKind.MatchConfidenceReduced => 6,
        DriverRecommendationChangeKind.OfferDisappeared => 7,
        DriverRecommendationChangeKind.Baseline => 8,
        _ => 9
    };

    /// <summary>
    /// Identifiers that differ only in case, slash direction or surrounding spaces produce the same
    /// normalized value and so the same hash.
    /// </summary>
    private static string NormalizeIdentifier(string value)
    {
        return NormalizeText(value)
            .Replace("/", "\\", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Null, empty and whitespace all become empty, so a missing field and a blank one produce the
    /// same seed text.
    /// </summary>
    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Returns SHA-256 over UTF-8 as 64 upper-case hex characters. The ordinal comparisons
    /// elsewhere rely on this fixed casing.
    /// </summary>
    private static string Hash(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or empty when every value is blank.
    /// </summary>
    private static string FirstUseful(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Shows blank values as 'unknown' and trims the rest.
    /// </summary>
    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    }
}
