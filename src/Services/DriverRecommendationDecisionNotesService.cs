/*
 * Keeps decision notes for driver recommendations in one JSON file under the user's local
 * application data folder, and records a short audit trail of when each note was added, updated or
 * cleared. Each public method first takes a single-slot semaphore. It then loads the whole file,
 * prunes old audit entries and empty records, applies its change and, when needed, writes the file
 * back through a temporary file. Callers get copies of the records, sorted by most recent touch
 * first, along with the evaluation time and the storage path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationDecisionNotesService
{
    /// <summary>
    /// Applies to the note after trimming; NormalizeNote throws when a trimmed note is longer than
    /// this.
    /// </summary>
    public const int MaximumNoteLength = 500;

    private const int StoreVersion = 1;
    /// <summary>
    /// Prune and LimitStore both enforce this cap, keeping the records with the latest
    /// LastTouchedAt and dropping the rest.
    /// </summary>
    private const int MaximumRecords = 250;
    private const int MaximumAuditEventsPerRecord = 25;
    /// <summary>
    /// Prune drops audit entries older than this. A record that then has no note and no entries
    /// left is removed from the store.
    /// </summary>
    private static readonly TimeSpan AuditRetention = TimeSpan.FromDays(180);
    /// <summary>
    /// Case-insensitive matching lets the file load even if its property names differ in case from
    /// the model.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _storagePath;
    private readonly Func<DateTimeOffset> _nowProvider;
    /// <summary>
    /// Count of one: every public method holds it across load, change and save, so two calls on the
    /// same instance cannot interleave and overwrite each other's result.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DriverRecommendationDecisionNotesService()
    {
        _storagePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer",
            "driver-recommendation-decision-notes.json");
        // Every timestamp, retention cutoff and EvaluatedAt value comes from this provider, as
        // local time with its offset.
        _nowProvider = () => DateTimeOffset.Now;
    }

    public string StoragePath => _storagePath;

    public async Task<DriverRecommendationDecisionNotesResult> EvaluateAsync(
        DriverRecommendationWorkflowResult workflow,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        // The wait comes before the try block, so a cancelled wait never reaches the finally block
        // and never releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            // Starting from Prune's result means the file is rewritten only if pruning or a
            // display-name refresh changed something; a plain read of a fresh store leaves the
            // file untouched.
            var changed = Prune(store);
            // Blank keys are skipped, and when several items share a key the first item's device
            // name wins. For example, key "A" with names "X" then "Y" maps to "X".
            var displayNamesByKey = workflow.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.RecommendationKey))
                .GroupBy(item => item.RecommendationKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().DeviceName, StringComparer.Ordinal);

            foreach (var record in store.Records)
            {
                // Only records whose key appears in the workflow are renamed; records for other
                // keys keep their stored name.
                if (displayNamesByKey.TryGetValue(record.RecommendationKey, out var displayName) &&
                    !string.IsNullOrWhiteSpace(displayName) &&
                    !string.Equals(record.DisplayName, displayName, StringComparison.Ordinal))
                {
                    record.DisplayName = displayName.Trim();
                    changed = true;
                }
            }

            if (changed)
            {
                await SaveStoreAsync(store, cancellationToken);
            }

            return BuildResult(store);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationDecisionNoteRecord?> GetRecordAsync(
        string recommendationKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            if (Prune(store))
            {
                await SaveStoreAsync(store, cancellationToken);
            }

            var record = store.Records.FirstOrDefault(item =>
                string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // Returns a copy, so a caller's edits never reach the store objects.
            return record is null ? null : CloneRecord(record);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationDecisionNotesResult> SaveNoteAsync(
        string recommendationKey,
        string displayName,
        string note,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        var normalizedDisplayName = NormalizeDisplayName(displayName);
        var normalizedNote = NormalizeNote(note);
        // A null, empty or whitespace-only note counts as a clear. The call is made before taking
        // the gate because ClearNoteAsync takes it too, and SemaphoreSlim is not reentrant.
        if (normalizedNote.Length == 0)
        {
            return await ClearNoteAsync(recommendationKey, normalizedDisplayName, cancellationToken);
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            // The return value is ignored because this path always saves below.
            Prune(store);
            var now = _nowProvider();
            var record = GetOrCreateRecord(store, recommendationKey, normalizedDisplayName, now);
            var hadNote = record.HasNote;
            // When the note text is unchanged, only the display name is refreshed: no audit event
            // is added and LastTouchedAt keeps its old value, though the store is still saved.
            var noteChanged = !string.Equals(record.Note, normalizedNote, StringComparison.Ordinal);

            record.DisplayName = normalizedDisplayName;
            if (noteChanged)
            {
                record.Note = normalizedNote;
                record.NoteUpdatedAt = now;
                record.LastTouchedAt = now;
                // Whether a note existed before the change decides the event kind, so the first
                // note on a record logs NoteAdded and later edits log NoteUpdated.
                AddAuditEvent(record, hadNote
                    ? DriverRecommendationDecisionAuditKind.NoteUpdated
                    : DriverRecommendationDecisionAuditKind.NoteAdded, now);
            }

            // A newly created record can push the count past MaximumRecords; trimming here keeps
            // the file within its caps before saving.
            LimitStore(store);
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DriverRecommendationDecisionNotesResult> ClearNoteAsync(
        string recommendationKey,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendationKey);
        var normalizedDisplayName = NormalizeDisplayName(displayName);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadStoreAsync(cancellationToken);
            Prune(store);
            var record = store.Records.FirstOrDefault(item =>
                string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));

            // An unknown key creates nothing, so the call then only prunes, saves and returns the
            // current records.
            if (record is not null)
            {
                record.DisplayName = normalizedDisplayName;
                if (record.HasNote)
                {
                    var now = _nowProvider();
                    record.Note = string.Empty;
                    record.NoteUpdatedAt = now;
                    record.LastTouchedAt = now;
                    AddAuditEvent(record, DriverRecommendationDecisionAuditKind.NoteCleared, now);
                }
            }

            // A second prune after the change removes any record left with neither a note nor
            // audit entries.
            Prune(store);
            LimitStore(store);
            await SaveStoreAsync(store, cancellationToken);
            return BuildResult(store);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DriverRecommendationDecisionNotesStore> LoadStoreAsync(CancellationToken cancellationToken)
    {
        // A missing or blank file yields an empty store at the current version. The version read
        // from an existing file is not checked.
        if (!File.Exists(_storagePath))
        {
            return new DriverRecommendationDecisionNotesStore { Version = StoreVersion };
        }

        var json = await File.ReadAllTextAsync(_storagePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new DriverRecommendationDecisionNotesStore { Version = StoreVersion };
        }

        try
        {
            return JsonSerializer.Deserialize<DriverRecommendationDecisionNotesStore>(json, JsonOptions)
                ?? new DriverRecommendationDecisionNotesStore { Version = StoreVersion };
        }
        catch (JsonException ex)
        {
            // Malformed JSON surfaces as InvalidDataException. Loading always happens before any
            // save, so the failing operation stops without overwriting the file; other I/O errors
            // propagate unchanged.
            throw new InvalidDataException("The local Driver Recommendation decision-notes file could not be read safely. GalnoNor left the file unchanged.", ex);
        }
    }

    private async Task SaveStoreAsync(DriverRecommendationDecisionNotesStore store, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Every save stamps the current version, whatever version the file was loaded with.
        store.Version = StoreVersion;
        var json = JsonSerializer.Serialize(store, JsonOptions);
        // Writing to a temporary file and then moving it over the target replaces the file in one
        // step, so a write that fails midway does not leave the main file half-written.
        var temporaryPath = _storagePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
            File.Move(temporaryPath, _storagePath, overwrite: true);
        }
        finally
        {
            // Removes a leftover temporary file after a failed write or move. Errors here are
            // swallowed so they cannot hide the original exception.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// An existing record is returned unchanged, so displayName only applies to newly created
    /// records; SaveNoteAsync overwrites the name afterwards in both cases.
    /// </summary>
    private static DriverRecommendationDecisionNoteRecord GetOrCreateRecord(
        DriverRecommendationDecisionNotesStore store,
        string recommendationKey,
        string displayName,
        DateTimeOffset now)
    {
        var existing = store.Records.FirstOrDefault(item =>
            string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
        if (existing is not null)
        {
            return existing;
        }

        var created = new DriverRecommendationDecisionNoteRecord
        {
            RecommendationKey = recommendationKey,
            DisplayName = displayName,
            LastTouchedAt = now
        };
        store.Records.Add(created);
        return created;
    }

    private static void AddAuditEvent(
        DriverRecommendationDecisionNoteRecord record,
        DriverRecommendationDecisionAuditKind kind,
        DateTimeOffset timestamp)
    {
        record.AuditTrail.Add(new DriverRecommendationDecisionAuditEntry
        {
            Kind = kind,
            Timestamp = timestamp
        });
        // Keeps the newest entries first, up to the cap. For example, 25 existing entries plus a
        // new one leaves 25, and the oldest is dropped.
        record.AuditTrail = record.AuditTrail
            .OrderByDescending(item => item.Timestamp)
            .Take(MaximumAuditEventsPerRecord)
            .ToList();
    }

    private bool Prune(DriverRecommendationDecisionNotesStore store)
    {
        var changed = false;
        // Entries timestamped exactly at the cutoff survive, because the filter uses >=.
        var cutoff = _nowProvider() - AuditRetention;
        foreach (var record in store.Records)
        {
            var originalCount = record.AuditTrail.Count;
            record.AuditTrail = record.AuditTrail
                .Where(item => item.Timestamp >= cutoff)
                .OrderByDescending(item => item.Timestamp)
                .Take(MaximumAuditEventsPerRecord)
                .ToList();
            if (record.AuditTrail.Count != originalCount)
            {
                changed = true;
            }
        }

        var originalRecordCount = store.Records.Count;
        // Records with no note and an empty audit trail are removed before the count cap is
        // applied.
        store.Records = store.Records
            .Where(record => record.HasNote || record.AuditTrail.Count > 0)
            .OrderByDescending(record => record.LastTouchedAt)
            .Take(MaximumRecords)
            .ToList();
        if (store.Records.Count != originalRecordCount)
        {
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Applies the same caps as Prune, but without the retention cutoff and without removing empty
    /// records.
    /// </summary>
    private static void LimitStore(DriverRecommendationDecisionNotesStore store)
    {
        foreach (var record in store.Records)
        {
            record.AuditTrail = record.AuditTrail
                .OrderByDescending(item => item.Timestamp)
                .Take(MaximumAuditEventsPerRecord)
                .ToList();
        }

        store.Records = store.Records
            .OrderByDescending(record => record.LastTouchedAt)
            .Take(MaximumRecords)
            .ToList();
    }

    private DriverRecommendationDecisionNotesResult BuildResult(DriverRecommendationDecisionNotesStore store)
    {
        // Sorted by most recent touch and cloned, so callers cannot alter the store objects.
        var records = store.Records
            .OrderByDescending(item => item.LastTouchedAt)
            .Select(CloneRecord)
            .ToList();

        return new DriverRecommendationDecisionNotesResult
        {
            EvaluatedAt = _nowProvider(),
            StoragePath = _storagePath,
            Records = records
        };
    }

    private static DriverRecommendationDecisionNoteRecord CloneRecord(DriverRecommendationDecisionNoteRecord source)
    {
        return new DriverRecommendationDecisionNoteRecord
        {
            RecommendationKey = source.RecommendationKey,
            DisplayName = source.DisplayName,
            Note = source.Note,
            NoteUpdatedAt = source.NoteUpdatedAt,
            LastTouchedAt = source.LastTouchedAt,
            AuditTrail = source.AuditTrail.Select(item => new DriverRecommendationDecisionAuditEntry
            {
                Kind = item.Kind,
                Timestamp = item.Timestamp
            }).ToList()
        };
    }

    private static string NormalizeDisplayName(string? value)
    {
        // Null, empty or whitespace-only names fall back to a fixed default label.
        return string.IsNullOrWhiteSpace(value) ? "Driver recommendation" : value.Trim();
    }

    private static string NormalizeNote(string? value)
    {
        // Trimming happens before the length check. For example, 498 characters wrapped in spaces
        // totalling 505 characters passes.
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length > MaximumNoteLength)
        {
            throw new ArgumentOutOfRangeException(nameof(value), $"Decision notes are limited to {MaximumNoteLength} characters.");
        }

        return normalized;
    }

    /// <summary>
    /// The root object of the JSON file: a version number and the list of records.
    /// </summary>
    private sealed class DriverRecommendationDecisionNotesStore
    {
        public int Version { get; set; } = StoreVersion;

        public List<DriverRecommendationDecisionNoteRecord> Records { get; set; } = [];
    }
}
