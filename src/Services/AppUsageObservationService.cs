/*
 * Keeps a per-user record of which executables have been seen running, stored as indented JSON
 * under local application data, and reports how recently a given app was seen.
 * RecordCurrentSessionProcessesIfDue snapshots the process list at most once per 12 hours and
 * passes it to RecordRunningApps, which advances the global sample count and each matched item's
 * count and timestamp. GetEvidence reads the same file and builds an AppUsageEvidence from it.
 * Reads and writes of the file all happen under one static lock, and the file is reread on every
 * call rather than cached.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GalnoNor.Optimizer.Services;

public sealed class AppUsageObservationService
{
    /// <summary>
    /// Static, so this one lock serializes file access across every instance of the service.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string PathName = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "app-usage-observations.json");

    /// <summary>
    /// Serialized shape of the file; CoverageStartedAt is set on the first sample and never reset,
    /// so it anchors the coverage-day count.
    /// </summary>
    private sealed class ObservationState
    {
        public DateTimeOffset CoverageStartedAt { get; set; }
        public DateTimeOffset LastSampleAt { get; set; }
        public int SampleCount { get; set; }
        public List<ObservationItem> Items { get; set; } = [];
    }

    private sealed class ObservationItem
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTimeOffset LastObservedRunningAt { get; set; }
        /// <summary>
        /// Incremented once for each matching entry in a sample, so several processes of the same
        /// executable in one snapshot raise it by more than one.
        /// </summary>
        public int ObservedSampleCount { get; set; }
    }

    public void RecordCurrentSessionProcessesIfDue()
    {
        lock (Gate)
        {
            var state = Read();
            var now = DateTimeOffset.Now;
            // A default LastSampleAt means nothing has been recorded yet, so the first call always
            // samples; otherwise a sample within the last 12 hours ends the call without touching
            // the file.
            if (state.LastSampleAt != default && now - state.LastSampleAt < TimeSpan.FromHours(12))
                return;
        }

        // The process scan runs outside the lock; only the due check and the later record hold it.
        var apps = new List<(string Path, string Name)>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Processes whose MainModule cannot be read throw here and are left out by the
                // catch, while a null module gives an empty path, so the key falls back to the
                // process name.
                var path = process.MainModule?.FileName ?? string.Empty;
                apps.Add((path, process.ProcessName));
            }
            catch { }
            finally
            {
                // Each Process object is disposed whether or not it was recorded.
                process.Dispose();
            }
        }
        RecordRunningApps(apps);
    }

    public void RecordRunningApps(IEnumerable<(string Path, string Name)> apps)
    {
        lock (Gate)
        {
            var state = Read();
            var now = DateTimeOffset.Now;
            // The counters advance even when apps is empty, so an empty snapshot still counts
            // toward coverage.
            if (state.CoverageStartedAt == default)
                state.CoverageStartedAt = now;
            state.LastSampleAt = now;
            state.SampleCount++;
            foreach (var app in apps)
            {
                var key = NormalizeKey(app.Path, app.Name);
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                // Linear, case-insensitive lookup; a key seen for the first time creates a new
                // item.
                var item = state.Items.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    item = new ObservationItem { Key = key, Name = app.Name };
                    state.Items.Add(item);
                }
                // A blank incoming name never overwrites a name stored earlier.
                item.Name = string.IsNullOrWhiteSpace(app.Name) ? item.Name : app.Name;
                item.LastObservedRunningAt = now;
                item.ObservedSampleCount++;
            }
            Write(state);
        }
    }

    public AppUsageEvidence GetEvidence(string executablePath, string appName)
    {
        lock (Gate)
        {
            var state = Read();
            var key = NormalizeKey(executablePath, appName);
            var item = state.Items.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // When the exact key misses, names reduced to letters and digits are matched by
            // containment in either direction and the most recently seen item wins; for example,
            // "Foo App" becomes "fooapp" and matches a stored "fooapp64" or "app". An empty
            // reduced name on either side is contained in everything, so it matches any item.
            if (item == null && !string.IsNullOrWhiteSpace(appName))
            {
                var token = NormalizeName(appName);
                item = state.Items.Where(x => NormalizeName(x.Name).Contains(token, StringComparison.OrdinalIgnoreCase) ||
                                              token.Contains(NormalizeName(x.Name), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.LastObservedRunningAt)
                    .FirstOrDefault();
            }
            // Whole days since coverage began, floored and clamped at zero; for example, 30.9 days
            // gives 30, and a start time in the future gives 0.
            var coverageDays = state.CoverageStartedAt == default ? 0 : Math.Max(0, (int)Math.Floor((DateTimeOffset.Now - state.CoverageStartedAt).TotalDays));
            return new AppUsageEvidence
            {
                CoverageDays = coverageDays,
                SampleCount = state.SampleCount,
                LastObservedRunningAt = item?.LastObservedRunningAt,
                ObservedSampleCount = item?.ObservedSampleCount ?? 0
            };
        }
    }

    /// <summary>
    /// Returns false until there are at least 30 coverage days and 10 samples; after that, an app
    /// that was never seen, or was last seen 30 or more days before now, counts as rare. For
    /// example, 45 days and 12 samples with a last sighting 31 days ago gives true, and 29 days ago
    /// gives false.
    /// </summary>
    internal static bool IsRarelyObservedForValidation(int coverageDays, int sampleCount, DateTimeOffset? lastObservedRunningAt, DateTimeOffset now)
    {
        if (coverageDays < 30 || sampleCount < 10)
            return false;
        return lastObservedRunningAt == null || lastObservedRunningAt.Value <= now.AddDays(-30);
    }

    /// <summary>
    /// Prefers the full path, lowercased, so different spellings of the same path collapse to one
    /// key; if GetFullPath throws, the trimmed raw path is used instead, and a blank path falls
    /// back to the reduced name.
    /// </summary>
    private static string NormalizeKey(string path, string name)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            try { return System.IO.Path.GetFullPath(path).Trim().ToLowerInvariant(); }
            catch { return path.Trim().ToLowerInvariant(); }
        }
        return NormalizeName(name);
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits; null gives an empty string. For
    /// example, "My-App.exe" becomes "myappexe".
    /// </summary>
    private static string NormalizeName(string value)
        => new string((value ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A missing file, a read error or invalid JSON each yield a fresh empty state, and the next
    /// record writes that state back over the file.
    /// </summary>
    private static ObservationState Read()
    {
        try
        {
            if (!File.Exists(PathName)) return new ObservationState();
            return JsonSerializer.Deserialize<ObservationState>(File.ReadAllText(PathName)) ?? new ObservationState();
        }
        catch { return new ObservationState(); }
    }

    /// <summary>
    /// Creates the folder before writing; any exception is caught and ignored, so callers get no
    /// signal that a write failed.
    /// </summary>
    private static void Write(ObservationState state)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName)!);
            File.WriteAllText(PathName, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>
/// HasSufficientCoverage uses the same 30-day and 10-sample thresholds as the rarity check, and
/// IsRarelyObserved is evaluated against the current clock each time it is read.
/// </summary>
public sealed class AppUsageEvidence
{
    public int CoverageDays { get; set; }
    public int SampleCount { get; set; }
    public DateTimeOffset? LastObservedRunningAt { get; set; }
    public int ObservedSampleCount { get; set; }
    public bool HasSufficientCoverage => CoverageDays >= 30 && SampleCount >= 10;
    public bool IsRarelyObserved => AppUsageObservationService.IsRarelyObservedForValidation(CoverageDays, SampleCount, LastObservedRunningAt, DateTimeOffset.Now);
}
