/*
 * Keeps per-recommendation follow-up records in a JSON file under the user's local application
 * data folder, and runs every operation on an instance one at a time through a single-permit
 * semaphore. Each public call takes the gate, loads the whole store from disk, and prunes or caps
 * the records. It then applies its change, writes the store back when something changed, and
 * returns cloned records. Keys that vanish through pruning, capping or clearing are reported as
 * monitoring resolution keys, as are keys whose monitoring reminder stops being ready, so callers
 * can drop related presentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationFollowUpService
{
    /// <summary>
    /// Stamped into every saved file and every fresh store; LoadStoreAsync does not compare it with
    /// the version it reads back.
    /// </summary>
    private const int StoreVersion = 2;
    /// <summary>
    /// Cap on stored records; when exceeded, the most recently updated records are kept.
    /// </summary>
    private const int MaximumRecords = 250;

    /// <summary>
    /// Pruning drops records whose follow-up date falls more than 180 days before today's local
    /// date.
    /// </summary>
    private static readonly TimeSpan OverdueRetention = TimeSpan.FromDays(180);
    /// <summary>
    /// 5 * 365 = 1825 days, which ignores leap days, so the upper bound can fall a day or two short
    /// of five calendar years.
    /// </summary>
    private static readonly TimeSpan MaximumFutureWindow = TimeSpan.FromDays(5 * 365);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _storagePath;
    private readonly Func<DateTimeOffset> _nowProvider;
    /// <summary>
    /// One permit, so load, modify and save never interleave on this instance; it does not
    /// coordinate separate instances or processes sharing the file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DriverRecommendationFollowUpService()
    {
        _storagePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer",
            "driver-recommendation-follow-ups.json");
        // Every time decision (pruning cutoff, validation, timestamps, reminder readiness) reads
        // this local clock.
        _nowProvider = () => DateTimeOffset.Now;
    }

    public string StoragePath => _storagePath;

    /// <summary>
    /// Syncs stored records with the latest workflow: matching records take the device name,
    /// versions and current-offer flag, and records missing from the workflow are marked as no
    /// longer offered. Records are never created here.
    /// </summary>
    public async Task<DriverRecommendationFollowUpsResult> EvaluateAsync(
        DriverRecommendationWorkflowResult workflow,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            // Pruning runs first so its removed keys reach the result and force a save even if no
            // record is touched afterwards.
            var monitoringResolutionKeys = PruneWithResolutionKeys(store);
            var changed = monitoringResolutionKeys.Count > 0;
            // Items with blank keys are ignored, and when a key repeats only the first item is
            // used.
            var workflowItems = workflow.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.RecommendationKey))
                .GroupBy(item => item.RecommendationKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            // Captured once so every record touched in this pass shares the same timestamp.
            var now = _nowProvider();

            foreach (var record in store.Records)
            {
                if (workflowItems.TryGetValue(record.RecommendationKey, out var item))
                {
                    if (ApplyWorkflowContext(record, item, now))
                    {
                        changed = true;
                    }
                }
                else if (record.IsCurrentOffer)
                {
                    record.IsCurrentOffer = false;
                    record.UpdatedAt = now;
                    changed = true;
                }
            }

            // ApplyWorkflowContext reports a change whenever an item is a current offer, so any
            // evaluation with a current offer writes the file.
            if (changed)
            {
                await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            }

            return BuildResult(store, monitoringResolutionKeys);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Read-only view of the store, except that records removed by pruning are persisted and their
    /// keys reported.
    /// </summary>
    public async Task<DriverRecommendationFollowUpsResult> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            var monitoringResolutionKeys = PruneWithResolutionKeys(store);
            if (monitoringResolutionKeys.Count > 0)
            {
                await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            }

            return BuildResult(store, monitoringResolutionKeys);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns a clone of the matching record, or null when no record has that key after pruning.
    /// </summary>
    public async Task<DriverRecommendationFollowUpRecord> GetRecordAsync(
        string recommendationKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            // The keys removed here are not returned; the boolean only decides whether to save.
            if (Prune(store))
            {
                await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            }

            var record = store.Records.FirstOrDefault(item => string.Equals(
                item.RecommendationKey,
                recommendationKey,
                StringComparison.Ordinal));
            return record is null ? null : CloneRecord(record, _nowProvider());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Creates or updates the record for a key with the given display details and follow-up date.
    /// The date is validated before the gate is taken, so an invalid date never touches the file.
    /// </summary>
    public async Task<DriverRecommendationFollowUpsResult> SetFollowUpAsync(
        string recommendationKey,
        string displayName,
        string installedVersion,
        string offeredVersion,
        bool isCurrentOffer,
        DateTimeOffset requestedDate,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        // Reduced to local noon of the chosen day, so the time of day the caller passed has no
        // effect.
        var normalizedDate = NormalizeLocalDate(requestedDate);
        ValidateFollowUpDate(normalizedDate);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            // The keys pruned here are not added to the returned resolution keys.
            Prune(store);
            var now = _nowProvider();
            var record = store.Records.FirstOrDefault(item => string.Equals(
                item.RecommendationKey,
                recommendationKey,
                StringComparison.Ordinal));
            // A brand-new record counts as not ready before the change.
            var previousMonitoringReady = record is not null && IsMonitoringReminderReady(
                record.MonitoringReminderEnabled,
                record.FollowUpDate,
                record.MonitoringLeadDays,
                now);
            // Uses the record's existing reminder settings with the new date; for a new record the
            // reminder is disabled, so this is false.
            var nextMonitoringReady = IsMonitoringReminderReady(
                record?.MonitoringReminderEnabled == true,
                normalizedDate,
                record?.MonitoringLeadDays ?? 0,
                now);
            // True when the new date pushes a ready reminder out of its window. Example: lead 7
            // days with the old date three days ahead is ready; a new date 20 days ahead gives a
            // monitoring date 13 days ahead, so the key is reported.
            var resetMonitoringPresentation = previousMonitoringReady && !nextMonitoringReady;
            if (record is null)
            {
                record = new DriverRecommendationFollowUpRecord
                {
                    RecommendationKey = recommendationKey,
                    CreatedAt = now
                };
                store.Records.Add(record);
            }

            record.DisplayName = NormalizeDisplayName(displayName);
            record.InstalledVersion = NormalizeVersion(installedVersion);
            record.OfferedVersion = NormalizeVersion(offeredVersion);
            record.IsCurrentOffer = isCurrentOffer;
            record.FollowUpDate = normalizedDate;
            record.UpdatedAt = now;
            // LastSeenAt advances only when the caller marks the recommendation as currently
            // offered.
            record.LastSeenAt = isCurrentOffer ? now : record.LastSeenAt;
            // The edited record was just stamped with the newest UpdatedAt, so the cap evicts
            // older records rather than this one; there is no date cutoff at this step.
            var monitoringResolutionKeys = LimitStoreWithResolutionKeys(store);
            if (resetMonitoringPresentation)
            {
                monitoringResolutionKeys.Add(recommendationKey);
            }
            monitoringResolutionKeys = monitoringResolutionKeys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            return BuildResult(store, monitoringResolutionKeys);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Changes reminder settings on an existing record. Lead days are clamped to 0–30, so 45
    /// becomes 30 and -3 becomes 0.
    /// </summary>
    public async Task<DriverRecommendationFollowUpsResult> SetMonitoringReminderOptionsAsync(
        string recommendationKey,
        bool enabled,
        int leadDays,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        var normalizedLeadDays = Math.Clamp(leadDays, 0, 30);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            var monitoringResolutionKeys = PruneWithResolutionKeys(store);
            var record = store.Records.FirstOrDefault(item => string.Equals(
                item.RecommendationKey,
                recommendationKey,
                StringComparison.Ordinal));
            // A reminder needs a record with a follow-up date, so this call cannot create one.
            if (record is null)
            {
                throw new InvalidOperationException(
                    "Set a Driver Recommendation Follow-Up before changing its Monitoring reminder settings.");
            }

            var now = _nowProvider();
            var previousMonitoringReady = IsMonitoringReminderReady(
                record.MonitoringReminderEnabled,
                record.FollowUpDate,
                record.MonitoringLeadDays,
                now);
            var nextMonitoringReady = IsMonitoringReminderReady(
                enabled,
                record.FollowUpDate,
                normalizedLeadDays,
                now);
            // && binds tighter than ||. Resets when an enabled reminder is turned off, or when a
            // ready reminder stops being ready. Example: a date 10 days ahead with lead 14 is
            // ready, but lead 5 gives a monitoring date 5 days ahead, which is not.
            var resetMonitoringPresentation = record.MonitoringReminderEnabled && !enabled
                || previousMonitoringReady && !nextMonitoringReady;
            record.MonitoringReminderEnabled = enabled;
            record.MonitoringLeadDays = normalizedLeadDays;
            record.UpdatedAt = now;
            if (resetMonitoringPresentation)
            {
                monitoringResolutionKeys.Add(recommendationKey);
            }
            monitoringResolutionKeys = monitoringResolutionKeys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            return BuildResult(store, monitoringResolutionKeys);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes every record with the key and always saves, even when nothing matched. The key is
    /// reported only if a record was removed. No pruning runs here.
    /// </summary>
    public async Task<DriverRecommendationFollowUpsResult> ClearFollowUpAsync(
        string recommendationKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadStoreAsync(cancellationToken).ConfigureAwait(false);
            var removed = store.Records.RemoveAll(item => string.Equals(
                item.RecommendationKey,
                recommendationKey,
                StringComparison.Ordinal));
            await SaveStoreAsync(store, cancellationToken).ConfigureAwait(false);
            return BuildResult(
                store,
                removed > 0 ? new List<string> { recommendationKey } : null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies workflow values onto a stored record, comparing ordinally after normalization, and
    /// returns whether anything was assigned.
    /// </summary>
    private bool ApplyWorkflowContext(
        DriverRecommendationFollowUpRecord record,
        DriverRecommendationWorkflowItem item,
        DateTimeOffset now)
    {
        var changed = false;
        var displayName = NormalizeDisplayName(item.DeviceName);
        var installedVersion = NormalizeVersion(item.InstalledVersion);
        var offeredVersion = NormalizeVersion(item.OfferedVersion);

        if (!string.Equals(record.DisplayName, displayName, StringComparison.Ordinal))
        {
            record.DisplayName = displayName;
            changed = true;
        }

        if (!string.Equals(record.InstalledVersion, installedVersion, StringComparison.Ordinal))
        {
            record.InstalledVersion = installedVersion;
            changed = true;
        }

        if (!string.Equals(record.OfferedVersion, offeredVersion, StringComparison.Ordinal))
        {
            record.OfferedVersion = offeredVersion;
            changed = true;
        }

        if (record.IsCurrentOffer != item.IsCurrentOffer)
        {
            record.IsCurrentOffer = item.IsCurrentOffer;
            changed = true;
        }

        // A current offer refreshes LastSeenAt on every evaluation, so this always reports a
        // change for such items.
        if (item.IsCurrentOffer)
        {
            record.LastSeenAt = now;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Ready when the reminder is enabled and today's local date has reached the follow-up date
    /// minus the lead days. Example: a follow-up 10 days ahead with lead 10 gives a monitoring date
    /// of today, so it is ready.
    /// </summary>
    private static bool IsMonitoringReminderReady(bool enabled, DateTimeOffset followUpDate, int leadDays, DateTimeOffset now)
    {
        if (!enabled)
        {
            return false;
        }

        // Lead days are clamped again, so stored values outside 0–30 act as the nearest bound.
        var monitoringDate = followUpDate.AddDays(-Math.Clamp(leadDays, 0, 30)).ToLocalTime().Date;
        var currentDate = now.ToLocalTime().Date;
        return monitoringDate <= currentDate;
    }

    /// <summary>
    /// Compares local calendar dates only, so today is accepted at any hour while yesterday is
    /// rejected.
    /// </summary>
    private void ValidateFollowUpDate(DateTimeOffset date)
    {
        var currentDate = _nowProvider().ToLocalTime().Date;
        var requestedDate = date.ToLocalTime().Date;
        if (requestedDate < currentDate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(date),
                "Choose today or a future date for a new Driver Recommendation follow-up.");
        }

        // Today plus 1825 days; a later date is rejected.
        var latestDate = currentDate.Add(MaximumFutureWindow);
        if (requestedDate > latestDate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(date),
                "Driver Recommendation follow-ups can be scheduled up to five years ahead.");
        }
    }

    private bool Prune(DriverRecommendationFollowUpStore store)
    {
        return PruneWithResolutionKeys(store).Count > 0;
    }

    /// <summary>
    /// Drops records whose follow-up date is older than the cutoff, keeps the 250 most recently
    /// updated, and leaves the list ordered newest first. It returns the distinct non-blank keys
    /// present before but gone after. Example: a date 200 days ago is removed; one exactly 180 days
    /// ago is kept because the test is &gt;=.
    /// </summary>
    private List<string> PruneWithResolutionKeys(DriverRecommendationFollowUpStore store)
    {
        // The cutoff is midnight of today's local date minus 180 days.
        var cutoff = _nowProvider().ToLocalTime().Date - OverdueRetention;
        var originalKeys = store.Records
            .Select(item => item.RecommendationKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        store.Records = store.Records
            .Where(record => record.FollowUpDate.ToLocalTime().Date >= cutoff)
            .OrderByDescending(record => record.UpdatedAt)
            .Take(MaximumRecords)
            .ToList();

        var remaining = store.Records
            .Select(item => item.RecommendationKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.Ordinal);
        return originalKeys.Where(key => !remaining.Contains(key)).ToList();
    }

    /// <summary>
    /// Same cap and key reporting as PruneWithResolutionKeys, but without the date cutoff.
    /// </summary>
    private static List<string> LimitStoreWithResolutionKeys(DriverRecommendationFollowUpStore store)
    {
        var originalKeys = store.Records
            .Select(item => item.RecommendationKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        store.Records = store.Records
            .OrderByDescending(record => record.UpdatedAt)
            .Take(MaximumRecords)
            .ToList();

        var remaining = store.Records
            .Select(item => item.RecommendationKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.Ordinal);
        return originalKeys.Where(key => !remaining.Contains(key)).ToList();
    }

    /// <summary>
    /// A missing file, blank contents or a JSON null all give an empty store. Malformed JSON throws
    /// InvalidDataException wrapping the parse error, and nothing is written.
    /// </summary>
    private async Task<DriverRecommendationFollowUpStore> LoadStoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storagePath))
        {
            return new DriverRecommendationFollowUpStore { Version = StoreVersion };
        }

        var json = await File.ReadAllTextAsync(_storagePath, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new DriverRecommendationFollowUpStore { Version = StoreVersion };
        }

        try
        {
            return JsonSerializer.Deserialize<DriverRecommendationFollowUpStore>(json, JsonOptions)
                ?? new DriverRecommendationFollowUpStore { Version = StoreVersion };
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The local Driver Recommendation follow-up file could not be read safely. GalnoNor left the file unchanged.",
                exception);
        }
    }

    /// <summary>
    /// Writes the JSON to a sibling .tmp file and then moves it over the store with overwrite, so
    /// the store file is never left half-written. The finally block removes a leftover temp file
    /// after a failed write or move.
    /// </summary>
    private async Task SaveStoreAsync(DriverRecommendationFollowUpStore store, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Every save rewrites the version, whatever was read.
        store.Version = StoreVersion;
        var content = JsonSerializer.Serialize(store, JsonOptions);
        var temporaryPath = _storagePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, _storagePath, true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // Preserve the committed follow-up store if the leftover temp file cannot be cleaned up.
            }
        }
    }

    /// <summary>
    /// Records are cloned so callers cannot change stored state. A null key list becomes an empty
    /// list. The clock is read once for EvaluatedAt and again for each record, so these timestamps
    /// can differ slightly.
    /// </summary>
    private DriverRecommendationFollowUpsResult BuildResult(
        DriverRecommendationFollowUpStore store,
        IEnumerable<string> monitoringResolutionKeys = null)
    {
        return new DriverRecommendationFollowUpsResult
        {
            EvaluatedAt = _nowProvider(),
            StoragePath = _storagePath,
            MonitoringResolutionKeys = monitoringResolutionKeys?
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)
                .ToList() ?? new List<string>(),
            Records = store.Records
                .Select(source => CloneRecord(source, _nowProvider()))
                .ToList()
        };
    }

    /// <summary>
    /// Copies every stored field, clamps lead days to 0–30, and stamps the time the status was
    /// evaluated.
    /// </summary>
    private static DriverRecommendationFollowUpRecord CloneRecord(
        DriverRecommendationFollowUpRecord source,
        DateTimeOffset statusEvaluationTime)
    {
        return new DriverRecommendationFollowUpRecord
        {
            RecommendationKey = source.RecommendationKey,
            DisplayName = source.DisplayName,
            InstalledVersion = source.InstalledVersion,
            OfferedVersion = source.OfferedVersion,
            IsCurrentOffer = source.IsCurrentOffer,
            FollowUpDate = source.FollowUpDate,
            MonitoringReminderEnabled = source.MonitoringReminderEnabled,
            MonitoringLeadDays = Math.Clamp(source.MonitoringLeadDays, 0, 30),
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            LastSeenAt = source.LastSeenAt,
            StatusEvaluationTime = statusEvaluationTime
        };
    }

    /// <summary>
    /// Keeps only the local calendar day and sets the time to noon, using the local offset for that
    /// day. Noon sits far from midnight, so ToLocalTime().Date later yields the same day.
    /// </summary>
    private static DateTimeOffset NormalizeLocalDate(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        var dateOnly = new DateTime(local.Year, local.Month, local.Day, 12, 0, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(dateOnly, TimeZoneInfo.Local.GetUtcOffset(dateOnly));
    }

    /// <summary>
    /// Blank names fall back to a fixed label; others are trimmed.
    /// </summary>
    private static string NormalizeDisplayName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Driver recommendation" : value.Trim();
    }

    /// <summary>
    /// Blank versions become empty strings, so ordinal comparisons treat null and whitespace alike.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Root object of the JSON file: a version number plus the record list, which starts empty.
    /// </summary>
    private sealed class DriverRecommendationFollowUpStore
    {
        public int Version { get; set; } = StoreVersion;

        public List<DriverRecommendationFollowUpRecord> Records { get; set; } = new();
    }
}
