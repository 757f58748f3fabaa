/*
 * Keeps a local JSON archive of driver recommendation lifecycle transitions and reports on it.
 * EvaluateAndRecordAsync loads the store, drops expired events, maps each tracked change to a
 * lifecycle item and a stable key, and appends an event only when state, current-offer flag or
 * evidence signature differs from the latest event for that key. New events are capped, saved
 * through a temporary file, and then summarised with counts and display items. Loading never
 * throws: an unreadable file is copied aside and replaced by an empty store.
 */
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationLifecycleArchiveService
{
    /// <summary>
    /// Upper bound on stored events after retention trimming; once exceeded, only the newest 500 by
    /// ObservedAt are kept.
    /// </summary>
    private const int MaxEvents = 500;
    /// <summary>
    /// Events observed more than 180 days before the current time are discarded on every load and
    /// again before saving.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(180);

    private readonly string _archivePath;
    /// <summary>
    /// Each change is run through this service one at a time via a synthetic single-change tracking
    /// result, so its rules decide each event's state and confidence.
    /// </summary>
    private readonly DriverRecommendationLifecycleService _lifecycleService = new();
    /// <summary>
    /// Case-insensitive property matching lets the stored file deserialize even if property-name
    /// casing differs from the model.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public DriverRecommendationLifecycleArchiveService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        _archivePath = Path.Combine(
            folder,
            "driver-recommendation-lifecycle-archive.json");
    }

    /// <summary>
    /// Returns counts over all retained events, not only over this run. Writes to disk only when at
    /// least one new event was produced, so refreshes with nothing new leave the file untouched.
    /// </summary>
    public async Task<DriverRecommendationLifecycleArchiveResult> EvaluateAndRecordAsync(
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tracking);
        cancellationToken.ThrowIfCancellationRequested();

        var store = await LoadStoreAsync(cancellationToken);
        // Trimming before the lookup means an expired event can no longer count as the previous
        // state of a recommendation.
        TrimRetention(store);

        // Taken after trimming, so an archive whose events have all expired also counts as empty
        // and produces baseline events.
        var archiveWasEmpty = store.Events.Count == 0;

        // GroupBy keeps the descending order inside each group, so First is the newest event per
        // key. Ties on ObservedAt keep their stored order.
        var latestByKey = store.Events
            .OrderByDescending(item => item.ObservedAt)
            .GroupBy(item => item.RecommendationKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var pendingEvents = new List<DriverRecommendationLifecycleArchiveEvent>();

        foreach (var change in tracking.Changes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // When the tracking result reports no current offers at all, plain disappearance
            // changes are skipped. The combined disappearance-plus-version-change kind still goes
            // through.
            if (change.Kind == DriverRecommendationChangeKind.OfferDisappeared &&
                tracking.CurrentOfferCount == 0)
            {
                continue;
            }

            var lifecycleItem = BuildLifecycleItem(change);
            var recommendationKey = BuildRecommendationKey(change);

            latestByKey.TryGetValue(recommendationKey, out var previous);

            var signature = BuildEvidenceSignature(lifecycleItem);

            // An unchanged refresh (same state, same current-offer flag, same signature) adds
            // nothing, which is what keeps repeated assessments from duplicating events.
            if (previous is not null &&
                previous.State == lifecycleItem.State &&
                previous.IsCurrentOffer == lifecycleItem.IsCurrentOffer &&
                string.Equals(previous.EvidenceSignature, signature, StringComparison.Ordinal))
            {
                continue;
            }

            // Only a recommendation with no earlier event in an empty archive is a baseline. A
            // second change with the same key in this run finds the first as previous and is not a
            // baseline.
            var baselineEvent = archiveWasEmpty && previous is null;

            var archiveEvent = new DriverRecommendationLifecycleArchiveEvent
            {
                ObservedAt = DateTimeOffset.Now,
                RecommendationKey = recommendationKey,
                DeviceName = lifecycleItem.DeviceName,
                State = lifecycleItem.State,
                PreviousState = previous?.State,
                Confidence = lifecycleItem.Confidence,
                InstalledVersion = lifecycleItem.InstalledVersionText,
                OfferedVersion = lifecycleItem.OfferedVersionText,
                IsCurrentOffer = lifecycleItem.IsCurrentOffer,
                IsArchiveBaseline = baselineEvent,
                ReasonCode = BuildReasonCode(
                    change,
                    lifecycleItem,
                    baselineEvent,
                    previous),
                EvidenceSignature = signature
            };

            pendingEvents.Add(archiveEvent);
            // Updating the lookup makes later changes in this loop that share the key compare
            // against the event just created.
            latestByKey[recommendationKey] = archiveEvent;
        }

        if (pendingEvents.Count > 0)
        {
            store.Events.AddRange(pendingEvents);
            TrimRetention(store);

            // Events are already ascending after TrimRetention. Taking the newest 500 and
            // re-sorting ascending keeps the stored order oldest-first.
            if (store.Events.Count > MaxEvents)
            {
                store.Events = store.Events
                    .OrderByDescending(item => item.ObservedAt)
                    .Take(MaxEvents)
                    .OrderBy(item => item.ObservedAt)
                    .ToList();
            }

            await SaveStoreAsync(store, cancellationToken);
        }

        // Newest first, so the two Take(12) lists below show the most recent events.
        var recentStored = store.Events
            .OrderByDescending(item => item.ObservedAt)
            .ToList();

        var result = new DriverRecommendationLifecycleArchiveResult
        {
            EvaluatedAt = DateTimeOffset.Now,
            StoragePath = "%LocalAppData%\\GalnoNor\\Optimizer\\driver-recommendation-lifecycle-archive.json",
            ArchiveAvailable = true,
            ArchiveBaselineEstablished = archiveWasEmpty && pendingEvents.Count > 0,
            EventsAddedThisRun = pendingEvents.Count,
            EventCount = recentStored.Count,
            TrackedRecommendationCount = recentStored
                .Select(item => item.RecommendationKey)
                .Distinct(StringComparer.Ordinal)
                .Count(),
            ResolutionEvidenceCount = recentStored.Count(item =>
                item.State == DriverRecommendationLifecycleState.ResolutionEvidence),
            ReturnedCount = recentStored.Count(item =>
                item.State == DriverRecommendationLifecycleState.Returned),
            NeedsValidationCount = recentStored.Count(item =>
                item.State == DriverRecommendationLifecycleState.NeedsValidation),
            NewEvents = [.. pendingEvents],
            RecentEvents = [.. recentStored
                .Take(12)
                .Select(BuildDisplayItem)],
            ResolutionArchive = [.. recentStored
                .Where(item => item.State == DriverRecommendationLifecycleState.ResolutionEvidence)
                .Take(12)
                .Select(BuildDisplayItem)]
        };

        BuildSummary(result);

        return result;
    }

    /// <summary>
    /// When the lifecycle service yields no item, a fallback Active item is built from the change's
    /// own title, summary and versions, with current values preferred over previous ones.
    /// </summary>
    private DriverRecommendationLifecycleItem BuildLifecycleItem(
        DriverRecommendationChangeItem change)
    {
        // Disappearance kinds get an offer count of 0 and every other kind gets 1, so the
        // lifecycle service sees whether the offer is still present.
        var synthetic = new DriverRecommendationTrackingResult
        {
            HistoryAvailable = true,
            CurrentOfferCount = change.Kind == DriverRecommendationChangeKind.OfferDisappeared ||
                change.Kind == DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged
                    ? 0
                    : 1,
            Changes = [change]
        };

        var lifecycle = _lifecycleService.Build(synthetic);

        return lifecycle.Items.FirstOrDefault() ?? new DriverRecommendationLifecycleItem
        {
            State = DriverRecommendationLifecycleState.Active,
            Confidence = DriverRecommendationResolutionConfidence.Informational,
            DeviceName = CleanDeviceName(change.Title),
            Title = change.Title,
            Summary = change.Summary,
            Evidence = change.Detail,
            NextStep = "Review the current recommendation evidence.",
            BadgeText = "ACTIVE",
            InstalledVersionText = Display(FirstUseful(
                change.CurrentInstalledVersion,
                change.PreviousInstalledVersion)),
            OfferedVersionText = Display(FirstUseful(
                change.CurrentOfferedVersion,
                change.PreviousOfferedVersion)),
            IsCurrentOffer = true
        };
    }

    /// <summary>
    /// Key precedence is offer identity hash, then local device identity hash, then a hash of title
    /// and versions. For example, an offer hash of " a1 " gives "OFFER:a1". A change with neither
    /// hash and title "Display: Adapter", installed "1.0" and no offered version hashes "DISPLAY:
    /// ADAPTER|1.0|" to "FALLBACK:" plus 64 uppercase hex digits.
    /// </summary>
    private static string BuildRecommendationKey(DriverRecommendationChangeItem change)
    {
        if (!string.IsNullOrWhiteSpace(change.OfferIdentityHash))
        {
            return "OFFER:" + change.OfferIdentityHash.Trim();
        }

        if (!string.IsNullOrWhiteSpace(change.LocalDeviceIdentityHash))
        {
            return "DEVICE:" + change.LocalDeviceIdentityHash.Trim();
        }

        // Normalizing makes the fallback key ignore case and surrounding whitespace, so "adapter "
        // and "ADAPTER" map to the same recommendation.
        var fallback = string.Join(
            "|",
            Normalize(change.Title),
            Normalize(FirstUseful(
                change.CurrentInstalledVersion,
                change.PreviousInstalledVersion)),
            Normalize(FirstUseful(
                change.CurrentOfferedVersion,
                change.PreviousOfferedVersion)));

        return "FALLBACK:" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(fallback)));
    }

    /// <summary>
    /// Hashes state, normalized versions, the current-offer flag and confidence, so a change in any
    /// one of them makes the event count as new. The raw text looks like "&lt;state
    /// number&gt;|1.0|2.0|1|&lt;confidence number&gt;" before hashing.
    /// </summary>
    private static string BuildEvidenceSignature(DriverRecommendationLifecycleItem item)
    {
        var raw = string.Join(
            "|",
            (int)item.State,
            Normalize(item.InstalledVersionText),
            Normalize(item.OfferedVersionText),
            item.IsCurrentOffer ? "1" : "0",
            (int)item.Confidence);

        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Order matters: a baseline outranks everything, and a NewOffer change outranks its lifecycle
    /// state. Only an Active item whose previous event was not Active gets ACTIVE_AFTER_CHANGE. An
    /// Active item with no previous event, or with an Active previous one, falls through to ACTIVE.
    /// </summary>
    private static string BuildReasonCode(
        DriverRecommendationChangeItem change,
        DriverRecommendationLifecycleItem lifecycleItem,
        bool baselineEvent,
        DriverRecommendationLifecycleArchiveEvent? previous)
    {
        if (baselineEvent)
        {
            return "ARCHIVE_BASELINE";
        }

        if (change.Kind == DriverRecommendationChangeKind.NewOffer)
        {
            return "NEW_RECOMMENDATION";
        }

        return lifecycleItem.State switch
        {
            DriverRecommendationLifecycleState.ResolutionEvidence => "RESOLUTION_EVIDENCE",
            DriverRecommendationLifecycleState.NeedsValidation => "NEEDS_VALIDATION",
            DriverRecommendationLifecycleState.Changed => "RECOMMENDATION_CHANGED",
            DriverRecommendationLifecycleState.Returned => "RECOMMENDATION_RETURNED",
            _ when previous is not null &&
                   previous.State != DriverRecommendationLifecycleState.Active &&
                   lifecycleItem.State == DriverRecommendationLifecycleState.Active => "ACTIVE_AFTER_CHANGE",
            _ => "ACTIVE"
        };
    }

    private static DriverRecommendationLifecycleArchiveDisplayItem BuildDisplayItem(
        DriverRecommendationLifecycleArchiveEvent item)
    {
        // Baselines read "Archive baseline"; events with a previous state show "old → new", for
        // example "Needs Validation → Resolution Evidence".
        var stateText = item.IsArchiveBaseline
            ? "Archive baseline"
            : item.PreviousState is not null
                ? $"{GetStateText(item.PreviousState.Value)} → {GetStateText(item.State)}"
                : GetStateText(item.State);

        // The baseline title only applies when the state matches none of the named cases, so a
        // baseline in ResolutionEvidence state still gets the resolution title.
        var title = item.State switch
        {
            DriverRecommendationLifecycleState.ResolutionEvidence => $"Resolution evidence archived: {item.DeviceName}",
            DriverRecommendationLifecycleState.NeedsValidation => $"Needs validation: {item.DeviceName}",
            DriverRecommendationLifecycleState.Changed => $"Recommendation changed: {item.DeviceName}",
            DriverRecommendationLifecycleState.Returned => $"Recommendation returned: {item.DeviceName}",
            _ when item.IsArchiveBaseline => $"Archive baseline: {item.DeviceName}",
            _ => $"Recommendation active: {item.DeviceName}"
        };

        var summary = item.State switch
        {
            DriverRecommendationLifecycleState.ResolutionEvidence =>
                "The lifecycle archive recorded aligned resolution evidence. This preserves the observed transition but does not prove which Windows servicing action caused it.",
            DriverRecommendationLifecycleState.NeedsValidation =>
                "The previously tracked recommendation disappeared without enough aligned evidence to call it resolved.",
            DriverRecommendationLifecycleState.Changed =>
                "A tracked input changed while the recommendation lifecycle remained under review.",
            DriverRecommendationLifecycleState.Returned =>
                "A recommendation that was absent from an intermediate state is present again.",
            _ when item.IsArchiveBaseline =>
                "Phase 6F12 established the local archive baseline from the current production lifecycle state.",
            _ => "The recommendation is currently active after the preceding lifecycle state."
        };

        var detail = $"Installed: {Display(item.InstalledVersion)} • " +
                     $"Offered: {Display(item.OfferedVersion)} • " +
                     $"Current offer: {(item.IsCurrentOffer ? "Yes" : "No")} • " +
                     $"Confidence: {item.Confidence}";

        return new DriverRecommendationLifecycleArchiveDisplayItem
        {
            Title = title,
            Summary = summary,
            Detail = detail,
            Meta = $"{item.ObservedAt.ToLocalTime():g} • {stateText} • {item.ReasonCode}",
            Badge = GetBadgeText(item.State, item.IsArchiveBaseline)
        };
    }

    /// <summary>
    /// The baseline flag wins over any state, matching the baseline text used for stateText.
    /// </summary>
    private static string GetBadgeText(
        DriverRecommendationLifecycleState state,
        bool baseline)
    {
        if (baseline)
        {
            return "ARCHIVE BASELINE";
        }

        return state switch
        {
            DriverRecommendationLifecycleState.ResolutionEvidence => "RESOLUTION EVIDENCE",
            DriverRecommendationLifecycleState.NeedsValidation => "NEEDS VALIDATION",
            DriverRecommendationLifecycleState.Changed => "CHANGED",
            DriverRecommendationLifecycleState.Returned => "RETURNED",
            _ => "ACTIVE"
        };
    }

    /// <summary>
    /// Only the two multi-word states get spaced labels; every other state uses its enum name as
    /// is.
    /// </summary>
    private static string GetStateText(
        DriverRecommendationLifecycleState state)
    {
        return state switch
        {
            DriverRecommendationLifecycleState.NeedsValidation => "Needs Validation",
            DriverRecommendationLifecycleState.ResolutionEvidence => "Resolution Evidence",
            _ => state.ToString()
        };
    }

    /// <summary>
    /// Precedence is baseline, then events added, then nothing new. The plural "s" is dropped only
    /// when the count is exactly 1.
    /// </summary>
    private static void BuildSummary(
        DriverRecommendationLifecycleArchiveResult result)
    {
        if (result.ArchiveBaselineEstablished)
        {
            result.StatusText = "Lifecycle archive baseline established";
            result.Summary =
                $"{result.EventsAddedThisRun} baseline lifecycle event" +
                $"{(result.EventsAddedThisRun == 1 ? string.Empty : "s")} recorded. " +
                "Future meaningful lifecycle transitions will be added without duplicating unchanged refreshes.";
            return;
        }

        if (result.EventsAddedThisRun > 0)
        {
            result.StatusText = result.EventsAddedThisRun == 1
                ? "1 lifecycle event archived"
                : $"{result.EventsAddedThisRun} lifecycle events archived";
            result.Summary =
                "GalnoNor recorded meaningful recommendation lifecycle evidence from this assessment. Archive events are informational and do not independently change System Health.";
            return;
        }

        result.StatusText = "No new lifecycle events";
        result.Summary =
            $"{result.EventCount} retained lifecycle event" +
            $"{(result.EventCount == 1 ? string.Empty : "s")} remain available. " +
            "The current assessment did not cross a stored lifecycle/evidence boundary, so no duplicate archive event was written.";
    }

    private async Task<DriverRecommendationLifecycleArchiveStore> LoadStoreAsync(
        CancellationToken cancellationToken)
    {
        // Missing, blank or null-deserializing files all yield an empty store, which makes the
        // next run a baseline run.
        try
        {
            if (!File.Exists(_archivePath))
            {
                return new DriverRecommendationLifecycleArchiveStore();
            }

            var json = await File.ReadAllTextAsync(_archivePath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DriverRecommendationLifecycleArchiveStore();
            }

            return JsonSerializer.Deserialize<DriverRecommendationLifecycleArchiveStore>(
                json,
                _jsonOptions) ?? new DriverRecommendationLifecycleArchiveStore();
        }
        catch
        {
            try
            {
                if (File.Exists(_archivePath))
                {
                    // Copying the unreadable file aside keeps it, because the empty store returned
                    // here will overwrite the original on the next save. The seconds-resolution
                    // timestamp with overwrite disabled means a second failure within the same
                    // second fails the copy, and that failure is swallowed.
                    var backup = _archivePath + ".unreadable-" +
                                 DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");

                    File.Copy(_archivePath, backup, overwrite: false);
                }
            }
            catch
            {
                // The archive must never block the optimizer.
            }

            return new DriverRecommendationLifecycleArchiveStore();
        }
    }

    private async Task SaveStoreAsync(
        DriverRecommendationLifecycleArchiveStore store,
        CancellationToken cancellationToken)
    {
        // The folder is created on first save, since loading treats a missing file as an empty
        // archive without creating anything.
        var folder = Path.GetDirectoryName(_archivePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JsonSerializer.Serialize(store, _jsonOptions);
        var temporaryPath = _archivePath + ".tmp";

        // The full JSON is written to the temporary file first and then moved over the archive, so
        // the archive file is replaced in one step rather than rewritten in place.
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
        File.Move(temporaryPath, _archivePath, overwrite: true);
    }

    /// <summary>
    /// Also sorts the survivors oldest-first. That ordering is what the MaxEvents cap and the saved
    /// file rely on.
    /// </summary>
    private static void TrimRetention(DriverRecommendationLifecycleArchiveStore store)
    {
        var cutoff = DateTimeOffset.Now - Retention;

        store.Events = store.Events
            .Where(item => item.ObservedAt >= cutoff)
            .OrderBy(item => item.ObservedAt)
            .ToList();
    }

    /// <summary>
    /// Takes the text after the first colon as the device name, for example "Display: Adapter X"
    /// gives "Adapter X". With no colon, or a colon as the last character, the whole trimmed value
    /// is kept. Blank input gives a generic name.
    /// </summary>
    private static string CleanDeviceName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Windows device";
        }

        var separator = value.IndexOf(':');
        if (separator >= 0 && separator + 1 < value.Length)
        {
            return value[(separator + 1)..].Trim();
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is blank.
    /// Callers pass the current value first so it wins over the previous one.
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
    /// Blank values collapse to an empty string, so a missing version and a whitespace-only version
    /// hash identically in keys and signatures.
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Used for user-facing text only. Blank values show as "unknown" instead of an empty field.
    /// </summary>
    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim();
    }
}
