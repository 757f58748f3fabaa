/*
 * Keeps a per-user JSON file of workflow flags (review mark, restart recheck, snooze, dismissal)
 * for driver recommendations and merges it with a fresh tracking result on every call. Each public
 * method waits on the semaphore, loads the store, and runs NormalizeAndObserve to expire snoozes,
 * refresh stored details and detect a restart. It then applies its own change, saves, and builds a
 * sorted result with status text. Recommendations are matched by a key built from an offer hash, a
 * device hash or a SHA-256 of title and versions. Restart detection compares uptime and
 * approximate boot time captured at request time with current values.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationWorkflowService
{
    /// <summary>
    /// TrimRetention drops entries whose LastUpdatedAt is more than 180 days before now on every
    /// normalize pass.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(180);
    /// <summary>
    /// Boot time is derived as "now minus uptime", so it drifts slightly between calls. A
    /// difference under three minutes counts as the same boot.
    /// </summary>
    private static readonly TimeSpan BootMarkerTolerance = TimeSpan.FromMinutes(3);
    /// <summary>
    /// When the store grows past this, NormalizeAndObserve keeps the 200 most recently updated
    /// entries.
    /// </summary>
    private const int MaxStoredEntries = 200;
    private readonly string _workflowPath;
    /// <summary>
    /// Serializes every load-modify-save sequence on this instance so two calls cannot interleave
    /// reads and writes of the file. It does nothing for other instances or processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Clock and boot sources are read through these delegates rather than called directly, so
    /// every read of time or uptime goes through one place.
    /// </summary>
    private readonly Func<long> _uptimeMillisecondsProvider;
    private readonly Func<DateTimeOffset> _bootTimeUtcProvider;
    private readonly Func<DateTimeOffset> _nowProvider;

    public DriverRecommendationWorkflowService()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        _workflowPath = Path.Combine(root, "driver-recommendation-workflow.json");
        _uptimeMillisecondsProvider = GetCurrentUptimeMilliseconds;
        _bootTimeUtcProvider = GetApproximateBootTimeUtc;
        // Local time. DateTimeOffset comparisons use the instant, so mixing this with the UTC boot
        // times elsewhere does not affect ordering.
        _nowProvider = () => DateTimeOffset.Now;
    }

    public async Task<DriverRecommendationWorkflowResult> EvaluateAsync(
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tracking);

        // Waiting happens before the try, so a cancelled wait throws without reaching Release on a
        // semaphore it never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            // Only evaluation skips the save when nothing changed. LastSeenAt updates alone do not
            // set the flag, so they persist only alongside some other change.
            var changed = NormalizeAndObserve(store, tracking);
            if (changed)
            {
                await SaveStoreAsync(store, cancellationToken);
            }

            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationWorkflowResult> ToggleReviewAsync(
        string recommendationKey,
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        ArgumentNullException.ThrowIfNull(tracking);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            // The changed flag is ignored here because this method always saves.
            NormalizeAndObserve(store, tracking);
            var observed = BuildObservedRecommendations(tracking);
            // Throws InvalidOperationException when the key is neither stored nor observed. The
            // finally block still releases the gate.
            var entry = GetOrCreateEntry(store, recommendationKey, observed);
            entry.MarkedForReview = !entry.MarkedForReview;
            // Unmarking clears the timestamp so no stale review time is kept.
            entry.ReviewMarkedAt = entry.MarkedForReview ? _nowProvider() : null;
            entry.LastUpdatedAt = _nowProvider();
            // If unmarking leaves the entry with no flags, the entry is deleted before saving.
            RemoveEmptyEntries(store);
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationWorkflowResult> ToggleRecheckAfterRestartAsync(
        string recommendationKey,
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        ArgumentNullException.ThrowIfNull(tracking);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            NormalizeAndObserve(store, tracking);
            var observed = BuildObservedRecommendations(tracking);
            var entry = GetOrCreateEntry(store, recommendationKey, observed);

            // Works as a toggle. AwaitingRestart and RestartObserved both fall to the else branch,
            // so the same call also clears a completed recheck.
            if (GetRecheckState(entry) == DriverRecommendationRecheckState.None)
            {
                // Both the boot time and the uptime are captured now, because HasRestartOccurred
                // later compares against either one.
                entry.RecheckRequestedAt = _nowProvider();
                entry.RecheckRequestedBootTimeUtc = _bootTimeUtcProvider();
                entry.RecheckRequestedUptimeMilliseconds = _uptimeMillisecondsProvider();
                // Clears any earlier observation so the new request starts in AwaitingRestart.
                entry.RestartObservedAt = null;
            }
            else
            {
                entry.RecheckRequestedAt = null;
                entry.RecheckRequestedBootTimeUtc = null;
                entry.RecheckRequestedUptimeMilliseconds = null;
                entry.RestartObservedAt = null;
            }

            entry.LastUpdatedAt = _nowProvider();
            RemoveEmptyEntries(store);
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationWorkflowResult> SnoozeAsync(
        string recommendationKey,
        TimeSpan duration,
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        ArgumentNullException.ThrowIfNull(tracking);
        // Both bounds are inclusive. For example, exactly 1 hour and exactly 30 days are accepted,
        // while 59 minutes throws.
        if (duration < TimeSpan.FromHours(1) || duration > TimeSpan.FromDays(30))
        {
            throw new ArgumentOutOfRangeException(
                nameof(duration),
                "Driver Recommendation snooze duration must be between 1 hour and 30 days.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            NormalizeAndObserve(store, tracking);
            var observed = BuildObservedRecommendations(tracking);
            var entry = GetOrCreateEntry(store, recommendationKey, observed);
            // Snoozing clears any dismissal, so these writes never leave an entry both snoozed and
            // dismissed.
            entry.SnoozedUntil = _nowProvider() + duration;
            entry.DismissedAt = null;
            entry.LastUpdatedAt = _nowProvider();
            // RemoveEmptyEntries is not called because the entry now carries a snooze.
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationWorkflowResult> DismissAsync(
        string recommendationKey,
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        ArgumentNullException.ThrowIfNull(tracking);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            NormalizeAndObserve(store, tracking);
            var observed = BuildObservedRecommendations(tracking);
            var entry = GetOrCreateEntry(store, recommendationKey, observed);
            // Dismissing clears the snooze, the mirror of SnoozeAsync.
            entry.DismissedAt = _nowProvider();
            entry.SnoozedUntil = null;
            entry.LastUpdatedAt = _nowProvider();
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationWorkflowResult> RestoreAsync(
        string recommendationKey,
        DriverRecommendationTrackingResult tracking,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        ArgumentNullException.ThrowIfNull(tracking);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            NormalizeAndObserve(store, tracking);
            var observed = BuildObservedRecommendations(tracking);
            var entry = GetOrCreateEntry(store, recommendationKey, observed);
            // Clears both deferrals. The entry survives the cleanup below only if a review mark or
            // recheck remains.
            entry.SnoozedUntil = null;
            entry.DismissedAt = null;
            entry.LastUpdatedAt = _nowProvider();
            RemoveEmptyEntries(store);
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store, tracking);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool NormalizeAndObserve(
        DriverRecommendationWorkflowStore store,
        DriverRecommendationTrackingResult tracking)
    {
        // Retention runs first, so entries already too old are neither refreshed nor counted
        // toward the cap.
        var changed = TrimRetention(store);
        var observed = BuildObservedRecommendations(tracking);
        var now = _nowProvider();
        var currentBootTimeUtc = _bootTimeUtcProvider();
        var currentUptimeMilliseconds = _uptimeMillisecondsProvider();

        foreach (var entry in store.Entries)
        {
            // A snooze ending at or before now is cleared. If nothing else is set, the cleanup
            // below then removes the entry.
            if (entry.SnoozedUntil is not null && entry.SnoozedUntil <= now)
            {
                entry.SnoozedUntil = null;
                entry.LastUpdatedAt = now;
                changed = true;
            }

            if (observed.TryGetValue(entry.RecommendationKey, out var match))
            {
                // Ordinal comparisons mean only real differences bump LastUpdatedAt. That value
                // drives both retention and the cap ordering.
                if (!string.Equals(entry.DeviceName, match.DeviceName, StringComparison.Ordinal)
                    || !string.Equals(entry.InstalledVersion, match.InstalledVersion, StringComparison.Ordinal)
                    || !string.Equals(entry.OfferedVersion, match.OfferedVersion, StringComparison.Ordinal)
                    || entry.LastKnownCurrentOffer != match.IsCurrentOffer)
                {
                    entry.DeviceName = match.DeviceName;
                    entry.InstalledVersion = match.InstalledVersion;
                    entry.OfferedVersion = match.OfferedVersion;
                    entry.LastKnownCurrentOffer = match.IsCurrentOffer;
                    entry.LastUpdatedAt = now;
                    changed = true;
                }

                // Stamped on every sighting but does not mark the store as changed.
                entry.LastSeenAt = now;
            }

            // Only entries still awaiting a restart are tested. Once RestartObservedAt is set, the
            // state stays RestartObserved until the user clears it.
            if (GetRecheckState(entry) == DriverRecommendationRecheckState.AwaitingRestart
                && HasRestartOccurred(entry, currentBootTimeUtc, currentUptimeMilliseconds))
            {
                entry.RestartObservedAt = now;
                entry.LastUpdatedAt = now;
                changed = true;
            }
        }

        RemoveEmptyEntries(store);

        // Sorts by LastUpdatedAt descending and keeps the first 200. Older entries are discarded
        // even if they carry flags.
        if (store.Entries.Count > MaxStoredEntries)
        {
            store.Entries = store.Entries
                .OrderByDescending(item => item.LastUpdatedAt)
                .Take(MaxStoredEntries)
                .ToList();
            changed = true;
        }

        return changed;
    }

    private DriverRecommendationWorkflowResult BuildResult(
        DriverRecommendationWorkflowStore store,
        DriverRecommendationTrackingResult tracking)
    {
        var observed = BuildObservedRecommendations(tracking);
        var items = new List<DriverRecommendationWorkflowItem>();

        // Current offers come first, sorted by device name ignoring case. An offer with no stored
        // entry gets an item with no workflow flags.
        foreach (var current in observed.Values.Where(item => item.IsCurrentOffer).OrderBy(item => item.DeviceName, StringComparer.OrdinalIgnoreCase))
        {
            var stored = store.Entries.FirstOrDefault(item => string.Equals(item.RecommendationKey, current.RecommendationKey, StringComparison.Ordinal));
            items.Add(BuildItem(current, stored));
        }

        // Stored entries that are either absent from tracking or whose offer has disappeared.
        foreach (var stored in store.Entries
                     .Where(item => !observed.TryGetValue(item.RecommendationKey, out var match) || !match.IsCurrentOffer)
                     .OrderBy(item => item.DeviceName, StringComparer.OrdinalIgnoreCase))
        {
            // Entries with no workflow state have nothing to show once their offer is no longer
            // current.
            if (!stored.MarkedForReview
                && GetRecheckState(stored) == DriverRecommendationRecheckState.None
                && stored.SnoozedUntil is null
                && stored.DismissedAt is null)
            {
                continue;
            }

            observed.TryGetValue(stored.RecommendationKey, out var observedMatch);
            // Uses the observed (non-current) data when the key is still tracked. Otherwise it
            // rebuilds the row from stored values with IsCurrentOffer false.
            items.Add(BuildItem(observedMatch ?? new ObservedRecommendation
            {
                RecommendationKey = stored.RecommendationKey,
                DeviceName = stored.DeviceName,
                InstalledVersion = stored.InstalledVersion,
                OfferedVersion = stored.OfferedVersion,
                IsCurrentOffer = false
            }, stored));
        }

        // StoragePath is a fixed display string, not the resolved _workflowPath.
        var result = new DriverRecommendationWorkflowResult
        {
            EvaluatedAt = _nowProvider(),
            StoragePath = "%LocalAppData%\\GalnoNor\\Optimizer\\driver-recommendation-workflow.json",
            WorkflowAvailable = true,
            Items = items
                .GroupBy(item => item.RecommendationKey, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(item => item.RecheckState == DriverRecommendationRecheckState.RestartObserved)
                .ThenByDescending(item => item.RecheckState == DriverRecommendationRecheckState.AwaitingRestart)
                .ThenByDescending(item => item.IsMarkedForReview)
                .ThenBy(item => item.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };

        // Status and summary text are filled in last, from the result's count properties.
        BuildSummary(result);
        return result;
    }

    private static DriverRecommendationWorkflowItem BuildItem(
        ObservedRecommendation observed,
        DriverRecommendationWorkflowEntry? stored)
    {
        // Blank observed versions fall back to the stored ones. With no stored entry, every
        // workflow field is empty and the recheck state is None.
        return new DriverRecommendationWorkflowItem
        {
            RecommendationKey = observed.RecommendationKey,
            DeviceName = observed.DeviceName,
            InstalledVersion = FirstUseful(observed.InstalledVersion, stored?.InstalledVersion ?? string.Empty),
            OfferedVersion = FirstUseful(observed.OfferedVersion, stored?.OfferedVersion ?? string.Empty),
            IsCurrentOffer = observed.IsCurrentOffer,
            IsMarkedForReview = stored?.MarkedForReview == true,
            ReviewMarkedAt = stored?.ReviewMarkedAt,
            RecheckState = stored is null ? DriverRecommendationRecheckState.None : GetRecheckState(stored),
            RecheckRequestedAt = stored?.RecheckRequestedAt,
            RestartObservedAt = stored?.RestartObservedAt,
            SnoozedUntil = stored?.SnoozedUntil,
            DismissedAt = stored?.DismissedAt
        };
    }

    private static void BuildSummary(DriverRecommendationWorkflowResult result)
    {
        // Only the first matching branch writes text, in priority order: observed restarts,
        // waiting restarts, review marks, deferrals, current offers. For example, one observed
        // restart plus three review marks yields "Post-restart recheck complete".
        if (result.RestartObservedCount > 0)
        {
            result.StatusText = result.RestartObservedCount == 1
                ? "Post-restart recheck complete"
                : $"{result.RestartObservedCount} post-restart rechecks complete";
            result.Summary = "GalnoNor detected a new Windows boot after a saved recheck request. Driver & Update evidence was recollected during this assessment. Review the current evidence, then use Clear Recheck when finished.";
        }
        else if (result.AwaitingRestartCount > 0)
        {
            result.StatusText = result.AwaitingRestartCount == 1
                ? "Waiting for restart"
                : $"{result.AwaitingRestartCount} rechecks waiting for restart";
            result.Summary = "GalnoNor saved the recheck request locally. It will not restart Windows. After the next Windows restart, reopen or refresh Driver & Update Health to collect post-restart evidence.";
        }
        else if (result.MarkedForReviewCount > 0)
        {
            result.StatusText = result.MarkedForReviewCount == 1
                ? "1 recommendation marked for review"
                : $"{result.MarkedForReviewCount} recommendations marked for review";
            result.Summary = "Marked recommendations remain local workflow items only. Marking a recommendation does not install, remove, update, or roll back a driver.";
        }
        else if (result.DeferredCount > 0)
        {
            result.StatusText = result.DeferredCount == 1
                ? "1 recommendation deferred"
                : $"{result.DeferredCount} recommendations deferred";
            result.Summary = $"{result.SnoozedCount} snoozed • {result.DismissedCount} dismissed. Deferred recommendations remain local workflow state only and do not change Driver & Update Health, lifecycle evidence, or Windows Update.";
        }
        else if (result.CurrentRecommendationCount > 0)
        {
            result.StatusText = result.CurrentRecommendationCount == 1
                ? "1 current recommendation"
                : $"{result.CurrentRecommendationCount} current recommendations";
            result.Summary = "Use Mark for Review to keep a recommendation in your local review queue, or Recheck After Restart to remember that you want fresh evidence after the next Windows reboot.";
        }
        else
        {
            result.StatusText = "No current recommendation workflow";
            result.Summary = "No current Windows Update driver recommendation is available for a new workflow action.";
        }
    }

    private DriverRecommendationWorkflowEntry GetOrCreateEntry(
        DriverRecommendationWorkflowStore store,
        string recommendationKey,
        IReadOnlyDictionary<string, ObservedRecommendation> observed)
    {
        // An existing entry is returned even if tracking no longer reports it, so actions on saved
        // entries keep working.
        var existing = store.Entries.FirstOrDefault(item => string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
        if (existing is not null)
        {
            return existing;
        }

        // A new entry can only be created for a key present in the current tracking result.
        if (!observed.TryGetValue(recommendationKey, out var match))
        {
            throw new InvalidOperationException("The selected Driver Recommendation is no longer available in the current tracking result.");
        }

        // The new entry has no flags. Callers must set one, or RemoveEmptyEntries deletes it
        // again.
        var entry = new DriverRecommendationWorkflowEntry
        {
            RecommendationKey = recommendationKey,
            DeviceName = match.DeviceName,
            InstalledVersion = match.InstalledVersion,
            OfferedVersion = match.OfferedVersion,
            LastKnownCurrentOffer = match.IsCurrentOffer,
            LastSeenAt = _nowProvider(),
            LastUpdatedAt = _nowProvider()
        };

        store.Entries.Add(entry);
        return entry;
    }

    private async Task<DriverRecommendationWorkflowStore> LoadStoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing file means an empty store and is not an error.
            if (!File.Exists(_workflowPath))
            {
                return new DriverRecommendationWorkflowStore();
            }

            var json = await File.ReadAllTextAsync(_workflowPath, cancellationToken);
            // A file containing JSON null deserializes to null and becomes an empty store.
            return JsonSerializer.Deserialize<DriverRecommendationWorkflowStore>(json, _jsonOptions)
                ?? new DriverRecommendationWorkflowStore();
        }
        catch
        {
            return new DriverRecommendationWorkflowStore();
        }
    }

    private async Task SaveStoreAsync(
        DriverRecommendationWorkflowStore store,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_workflowPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(store, _jsonOptions);
        var temporaryPath = _workflowPath + ".tmp";
        // The JSON is written to a side file first, then moved over the real one. A failure during
        // writing leaves the previous file untouched.
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
        File.Move(temporaryPath, _workflowPath, overwrite: true);
    }

    private bool TrimRetention(DriverRecommendationWorkflowStore store)
    {
        // For example, with now at day 200 the cutoff is day 20. An entry last updated on day 19
        // is dropped, and one updated on day 20 stays.
        var cutoff = _nowProvider() - Retention;
        var originalCount = store.Entries.Count;
        store.Entries = store.Entries
            .Where(item => item.LastUpdatedAt >= cutoff)
            .ToList();

        // Reports a change only when the count differs, which is true exactly when something was
        // removed.
        return store.Entries.Count != originalCount;
    }

    private static void RemoveEmptyEntries(DriverRecommendationWorkflowStore store)
    {
        // This is the same four-part "no workflow state" test that BuildResult uses to skip rows.
        // Entries in RestartObserved are kept.
        store.Entries.RemoveAll(item =>
            !item.MarkedForReview
            && GetRecheckState(item) == DriverRecommendationRecheckState.None
            && item.SnoozedUntil is null
            && item.DismissedAt is null);
    }

    private static DriverRecommendationRecheckState GetRecheckState(DriverRecommendationWorkflowEntry entry)
    {
        // RestartObservedAt is checked first because RecheckRequestedAt is normally still set
        // alongside it.
        if (entry.RestartObservedAt is not null)
        {
            return DriverRecommendationRecheckState.RestartObserved;
        }

        if (entry.RecheckRequestedAt is not null)
        {
            return DriverRecommendationRecheckState.AwaitingRestart;
        }

        return DriverRecommendationRecheckState.None;
    }

    private static bool HasRestartOccurred(
        DriverRecommendationWorkflowEntry entry,
        DateTimeOffset currentBootTimeUtc,
        long currentUptimeMilliseconds)
    {
        // Uptime restarts from zero at boot. For example, a stored 5,000,000 ms with a current
        // 120,000 ms means a new boot.
        if (entry.RecheckRequestedUptimeMilliseconds is { } requestedUptimeMilliseconds
            && currentUptimeMilliseconds < requestedUptimeMilliseconds)
        {
            return true;
        }

        // Entries without a saved boot time, and whose uptime has not dropped, are treated as not
        // restarted.
        if (entry.RecheckRequestedBootTimeUtc is not { } requestedBootTimeUtc)
        {
            return false;
        }

        // For example, a saved boot of 08:00:00 against a current 08:00:40 gives about 0.67
        // minutes, so no restart. Against 09:10:00 it gives 70 minutes, so a restart.
        var difference = currentBootTimeUtc - requestedBootTimeUtc;
        return Math.Abs(difference.TotalMinutes) >= BootMarkerTolerance.TotalMinutes;
    }

    private static long GetCurrentUptimeMilliseconds()
    {
        // Clamps to zero so the uptime value is never negative.
        return Math.Max(0, Environment.TickCount64);
    }

    private static DateTimeOffset GetApproximateBootTimeUtc()
    {
        // Approximate because UtcNow and the tick count are read at slightly different moments.
        return DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(GetCurrentUptimeMilliseconds());
    }

    private static Dictionary<string, ObservedRecommendation> BuildObservedRecommendations(
        DriverRecommendationTrackingResult tracking)
    {
        var result = new Dictionary<string, ObservedRecommendation>(StringComparer.Ordinal);

        // Keys are compared ordinally. A later change with the same key overwrites an earlier one.
        foreach (var change in tracking.Changes)
        {
            // Unchanged rows are skipped only when there are no current offers at all.
            if (change.Kind == DriverRecommendationChangeKind.Unchanged && tracking.CurrentOfferCount == 0)
            {
                continue;
            }

            var key = BuildRecommendationKey(change);
            // Every kind except the two disappearance kinds counts as a current offer, Unchanged
            // included.
            var isCurrentOffer = change.Kind != DriverRecommendationChangeKind.OfferDisappeared
                && change.Kind != DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged;

            result[key] = new ObservedRecommendation
            {
                RecommendationKey = key,
                DeviceName = CleanDeviceName(change.Title),
                InstalledVersion = FirstUseful(change.CurrentInstalledVersion, change.PreviousInstalledVersion),
                OfferedVersion = FirstUseful(change.CurrentOfferedVersion, change.PreviousOfferedVersion),
                IsCurrentOffer = isCurrentOffer
            };
        }

        return result;
    }

    private static string BuildRecommendationKey(DriverRecommendationChangeItem change)
    {
        // Key priority is offer hash, then device hash, then a hash of title and versions. The
        // prefixes keep the three kinds from colliding.
        if (!string.IsNullOrWhiteSpace(change.OfferIdentityHash))
        {
            return "OFFER:" + change.OfferIdentityHash.Trim();
        }

        if (!string.IsNullOrWhiteSpace(change.LocalDeviceIdentityHash))
        {
            return "DEVICE:" + change.LocalDeviceIdentityHash.Trim();
        }

        // Fallback parts are trimmed, upper-cased and joined with "|". Because versions are part
        // of the key, a version change produces a different key and the old entry stops matching.
        var fallback = string.Join(
            "|",
            Normalize(change.Title),
            Normalize(FirstUseful(change.CurrentInstalledVersion, change.PreviousInstalledVersion)),
            Normalize(FirstUseful(change.CurrentOfferedVersion, change.PreviousOfferedVersion)));

        // Convert.ToHexString returns uppercase hex, giving 64 characters after the prefix.
        return "FALLBACK:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallback)));
    }

    private static string CleanDeviceName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Windows device";
        }

        // Keeps the text after the first colon, so "Vendor - Display: Example GPU" becomes
        // "Example GPU". A trailing colon, as in "Audio:", keeps the whole trimmed value.
        var separatorIndex = value.IndexOf(':');
        if (separatorIndex >= 0 && separatorIndex + 1 < value.Length)
        {
            return value[(separatorIndex + 1)..].Trim();
        }

        return value.Trim();
    }

    private static string Normalize(string? value)
    {
        // Null and whitespace both become empty, so missing parts still hold their place in the
        // join.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Returns the first non-blank argument trimmed, or empty when all are blank or null.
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
    /// Per-call view of one tracked recommendation, keyed the same way as stored entries.
    /// </summary>
    private sealed class ObservedRecommendation
    {
        public string RecommendationKey { get; set; } = string.Empty;

        public string DeviceName { get; set; } = string.Empty;

        public string InstalledVersion { get; set; } = string.Empty;

        public string OfferedVersion { get; set; } = string.Empty;

        public bool IsCurrentOffer { get; set; }
    }
}
