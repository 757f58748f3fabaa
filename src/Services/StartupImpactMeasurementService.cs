/*
 * Samples running processes once per second to estimate how much CPU time and memory each enabled
 * startup item's processes use, and keeps the results in a local JSON history. MeasureAsync works
 * out candidate process names for each item and feeds every snapshot to a per-item state object.
 * When sampling ends, it turns those states into classified measurements and appends them to the
 * history file. ApplyLatestMeasurements later copies the newest stored record for each item back
 * onto StartupItem objects. All history reads and writes go through one static lock.
 */
using System.Diagnostics;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Measures startup program impact locally by sampling running processes.
///
/// This is intentionally advisory:
/// - It only records executable/process impact metadata locally.
/// - It does not disable, delete, or modify startup entries.
/// </summary>
public sealed class StartupImpactMeasurementService
{
    /// <summary>
    /// Default sampling length, also used when callers omit it; values below 3 are raised to 3 in
    /// MeasureAsync.
    /// </summary>
    private const int DefaultSampleSeconds = 10;
    private const int MaxHistoryRecords = 500;
    /// <summary>
    /// CPU thresholds are milliseconds of processor time accumulated during the whole sample
    /// window, not a rate.
    /// </summary>
    private const double HighCpuMilliseconds = 1500;
    private const double MediumCpuMilliseconds = 400;
    /// <summary>
    /// 768 MiB (805,306,368 bytes) and 256 MiB (268,435,456 bytes), compared against the peak
    /// combined working set of an item's matched processes.
    /// </summary>
    private const long HighMemoryBytes = 768L * 1024L * 1024L;
    private const long MediumMemoryBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// Static, so every instance of the service takes the same lock around the shared history file.
    /// </summary>
    private static readonly object HistoryLock = new();
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
    private static readonly string HistoryPath = Path.Combine(StateDirectory, "startup-impact-history.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Group 1 captures a quoted path that may contain spaces and group 2 an unquoted token; for
    /// "\"C:\\Program Files\\App\\app.exe\" --min" group 1 yields C:\Program Files\App\app.exe.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ExecutableRegex = new(
        "(?:\"([^\"]+\\.exe)\"|([^\\s\"]+\\.exe))",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    public async Task<List<StartupImpactMeasurement>> MeasureAsync(
        IEnumerable<StartupItem> startupItems,
        int sampleSeconds = DefaultSampleSeconds,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Disabled items are never sampled and get no history record from this run.
        var itemsToMeasure = startupItems
            .Where(item => item.IsEnabled)
            .ToList();

        if (sampleSeconds < 3)
        {
            sampleSeconds = 3;
        }

        if (itemsToMeasure.Count == 0)
        {
            // Returns before any history write, so an empty or all-disabled list leaves the file
            // untouched.
            return [];
        }

        var sessionId = Guid.NewGuid();
        // Keys are compared case-insensitively, so two items whose Ids differ only by case make
        // ToDictionary throw.
        var states = itemsToMeasure.ToDictionary(
            item => item.Id,
            item => new ItemMeasurementState(item, BuildProcessCandidates(item)),
            StringComparer.OrdinalIgnoreCase);

        var startedAt = DateTime.Now;

        // The bound is inclusive, so N seconds gives N+1 snapshots separated by N one-second
        // delays; the default 10 takes 11 snapshots.
        for (var second = 0; second <= sampleSeconds; second++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (second == 0)
            {
                progress?.Report($"Starting {sampleSeconds}-second startup impact measurement...");
            }
            else
            {
                progress?.Report($"Measuring startup processes... {second}/{sampleSeconds} seconds");
            }

            var processSamples = CaptureProcessSamples();

            foreach (var state in states.Values)
            {
                state.Observe(processSamples);
            }

            if (second < sampleSeconds)
            {
                // Cancellation during the delay throws, so a cancelled run returns nothing and
                // writes no history.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        var completedAt = DateTime.Now;
        // Sorted High, Medium, Low, then Not Running, with names in ascending order inside each
        // level.
        var measurements = states.Values
            .Select(state => BuildMeasurement(sessionId, completedAt, sampleSeconds, state))
            .OrderByDescending(measurement => ImpactRank(measurement.MeasuredImpactLevel))
            .ThenBy(measurement => measurement.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // History is saved before returning; an I/O exception from the write reaches the caller
        // instead of the measurements.
        AppendHistory(measurements);
        progress?.Report($"Measurement completed in {(completedAt - startedAt).TotalSeconds:0} seconds.");

        return measurements;
    }

    /// <summary>
    /// Mutates the given items in place; any item without a stored record has all its measurement
    /// fields reset to the not-measured defaults.
    /// </summary>
    public void ApplyLatestMeasurements(IEnumerable<StartupItem> startupItems)
    {
        var latest = GetLatestByStartupItemId();

        foreach (var item in startupItems)
        {
            if (!latest.TryGetValue(item.Id, out var measurement))
            {
                item.MeasuredImpactLevel = "Not Measured";
                item.MeasurementSummary = "No local measurement has been recorded yet.";
                item.LastMeasuredAt = null;
                item.MeasuredPeakWorkingSetBytes = 0;
                item.MeasuredCpuMilliseconds = 0;
                item.MeasuredSampleSeconds = 0;
                item.WasRunningDuringMeasurement = false;
                continue;
            }

            item.MeasuredImpactLevel = measurement.MeasuredImpactLevel;
            item.MeasurementSummary = measurement.Summary;
            item.LastMeasuredAt = measurement.Timestamp;
            item.MeasuredPeakWorkingSetBytes = measurement.PeakWorkingSetBytes;
            item.MeasuredCpuMilliseconds = measurement.CpuMilliseconds;
            item.MeasuredSampleSeconds = measurement.SampleSeconds;
            item.WasRunningDuringMeasurement = measurement.ProcessMatched;
        }
    }

    public List<StartupImpactMeasurement> GetRecentHistory(int maxRecords = 100)
    {
        lock (HistoryLock)
        {
            // Math.Max makes zero or a negative maxRecords still return the single newest record.
            return ReadHistory()
                .OrderByDescending(item => item.Timestamp)
                .Take(Math.Max(1, maxRecords))
                .ToList();
        }
    }

    private static Dictionary<string, StartupImpactMeasurement> GetLatestByStartupItemId()
    {
        lock (HistoryLock)
        {
            // Keeps only the newest record for each item Id, matched case-insensitively, so older
            // sessions are ignored.
            return ReadHistory()
                .GroupBy(item => item.StartupItemId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.Timestamp).First())
                .ToDictionary(item => item.StartupItemId, item => item, StringComparer.OrdinalIgnoreCase);
        }
    }

    private static StartupImpactMeasurement BuildMeasurement(Guid sessionId, DateTime timestamp, int sampleSeconds, ItemMeasurementState state)
    {
        // CPU for an item is the sum, over each process Id seen, of its last reading minus its
        // first; a process seen at 1200 ms and later at 1650 ms adds 450 ms, and one seen in a
        // single snapshot adds 0.
        var cpuMilliseconds = state.CpuByProcessId.Sum(pair =>
        {
            var range = pair.Value;
            return Math.Max(0, range.LastCpuMilliseconds - range.FirstCpuMilliseconds);
        });

        var processMatched = state.EverMatched;
        // Items whose processes never appeared are labelled Not Running instead of being
        // classified as Low.
        var impact = processMatched
            ? ClassifyImpact(cpuMilliseconds, state.PeakWorkingSetBytes)
            : "Not Running";

        var summary = processMatched
            ? $"Peak {FormatBytes(state.PeakWorkingSetBytes)} • CPU {cpuMilliseconds:0} ms / {sampleSeconds}s • {state.MaxMatchedProcessCount} process{(state.MaxMatchedProcessCount == 1 ? string.Empty : "es")}"
            : $"No matching process was observed during the {sampleSeconds}-second sample.";

        return new StartupImpactMeasurement
        {
            SessionId = sessionId,
            Timestamp = timestamp,
            StartupItemId = state.Item.Id,
            Name = state.Item.Name,
            Publisher = state.Item.Publisher,
            Category = state.Item.Category,
            SampleSeconds = sampleSeconds,
            ProcessMatched = processMatched,
            MatchedProcessCount = state.MaxMatchedProcessCount,
            MatchedProcessNames = string.Join(", ", state.MatchedProcessNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)),
            CpuMilliseconds = cpuMilliseconds,
            PeakWorkingSetBytes = state.PeakWorkingSetBytes,
            MeasuredImpactLevel = impact,
            Summary = summary
        };
    }

    /// <summary>
    /// Either signal alone is enough to raise the level; 500 ms of CPU with a 100 MB peak gives
    /// Medium, and 50 ms with an 800 MB peak gives High.
    /// </summary>
    internal static string ClassifyImpact(double cpuMilliseconds, long peakWorkingSetBytes)
    {
        if (cpuMilliseconds >= HighCpuMilliseconds || peakWorkingSetBytes >= HighMemoryBytes)
        {
            return "High";
        }

        if (cpuMilliseconds >= MediumCpuMilliseconds || peakWorkingSetBytes >= MediumMemoryBytes)
        {
            return "Medium";
        }

        return "Low";
    }

    private static int ImpactRank(string impact)
    {
        // Used only for ordering; any unrecognized label sorts below Not Running.
        return impact switch
        {
            "High" => 4,
            "Medium" => 3,
            "Low" => 2,
            "Not Running" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Candidates are bare names without extension, because process names are compared against
    /// Process.ProcessName, which carries no .exe suffix.
    /// </summary>
    internal static HashSet<string> BuildProcessCandidates(StartupItem item)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddExecutableCandidate(candidates, item.ExecutablePath);

        foreach (System.Text.RegularExpressions.Match match in ExecutableRegex.Matches(item.Command ?? string.Empty))
        {
            // Exactly one group succeeds for each match, so the quoted form is preferred and group
            // 2 covers the unquoted case.
            var candidate = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            AddExecutableCandidate(candidates, candidate);
        }

        // The display name is also tried as a process name, with any text after its last dot
        // dropped as if it were an extension.
        if (!string.IsNullOrWhiteSpace(item.Name) && item.Name.Length <= 80)
        {
            candidates.Add(Path.GetFileNameWithoutExtension(item.Name));
        }

        return candidates;
    }

    private static void AddExecutableCandidate(HashSet<string> candidates, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        try
        {
            // Environment variables are expanded and surrounding whitespace and quotes removed, so
            // "%ProgramFiles%\\App\\app.exe" becomes the candidate app.
            var expanded = Environment.ExpandEnvironmentVariables(value).Trim().Trim('"');
            var processName = Path.GetFileNameWithoutExtension(expanded);
            if (!string.IsNullOrWhiteSpace(processName))
            {
                candidates.Add(processName);
            }
        }
        catch
        {
            // Ignore malformed paths safely.
        }
    }

    /// <summary>
    /// Takes one snapshot of all processes; a process whose properties cannot be read is left out
    /// of this snapshot only.
    /// </summary>
    internal static List<ProcessSample> CaptureProcessSamples()
    {
        var samples = new List<ProcessSample>();

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                samples.Add(new ProcessSample
                {
                    ProcessId = process.Id,
                    ProcessName = process.ProcessName,
                    SessionId = process.SessionId,
                    StartTime = process.StartTime,
                    CpuMilliseconds = process.TotalProcessorTime.TotalMilliseconds,
                    WorkingSetBytes = process.WorkingSet64
                });
            }
            catch
            {
                // Processes can exit/access-deny during enumeration.
            }
            finally
            {
                // Every Process object is disposed, including those skipped by the catch.
                process.Dispose();
            }
        }

        return samples;
    }

    private static void AppendHistory(IEnumerable<StartupImpactMeasurement> measurements)
    {
        lock (HistoryLock)
        {
            var history = ReadHistory();
            history.AddRange(measurements);

            // Trimming keeps the 500 newest records by timestamp, then stores them oldest first.
            if (history.Count > MaxHistoryRecords)
            {
                history = history
                    .OrderByDescending(item => item.Timestamp)
                    .Take(MaxHistoryRecords)
                    .OrderBy(item => item.Timestamp)
                    .ToList();
            }

            WriteHistory(history);
        }
    }

    /// <summary>
    /// A missing, unreadable or non-JSON file is treated as empty history, so the next append
    /// rewrites the file with only the records kept from that point on.
    /// </summary>
    private static List<StartupImpactMeasurement> ReadHistory()
    {
        try
        {
            if (!File.Exists(HistoryPath))
            {
                return [];
            }

            var json = File.ReadAllText(HistoryPath);
            return JsonSerializer.Deserialize<List<StartupImpactMeasurement>>(json, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void WriteHistory(List<StartupImpactMeasurement> history)
    {
        Directory.CreateDirectory(StateDirectory);

        // The JSON is written to a side file first and then copied over the history file, which
        // replaces it only once serialization and the first write have succeeded.
        var tempPath = HistoryPath + ".tmp";
        var json = JsonSerializer.Serialize(history, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Copy(tempPath, HistoryPath, overwrite: true);
        File.Delete(tempPath);
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unitIndex = 0;

        // Divides by 1024 until the value is below 1024 or TB is reached; 805,306,368 gives "768
        // MB" and 1536 gives "1.5 KB".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Accumulates what one startup item's processes did across all snapshots of a run; one
    /// instance exists per item for the duration of MeasureAsync.
    /// </summary>
    private sealed class ItemMeasurementState(StartupItem item, HashSet<string> processCandidates)
    {
        public StartupItem Item { get; } = item;
        public HashSet<string> ProcessCandidates { get; } = processCandidates;
        /// <summary>
        /// Keyed by process Id so a restarted process gets its own CPU range instead of a negative
        /// difference against the old one.
        /// </summary>
        public Dictionary<int, CpuRange> CpuByProcessId { get; } = [];
        public HashSet<string> MatchedProcessNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public long PeakWorkingSetBytes { get; private set; }
        public int MaxMatchedProcessCount { get; private set; }
        public bool EverMatched { get; private set; }

        public void Observe(List<ProcessSample> processSamples)
        {
            // An item with no candidate names can never match, so it is reported as Not Running.
            if (ProcessCandidates.Count == 0)
            {
                return;
            }

            var matches = processSamples
                .Where(process => ProcessCandidates.Contains(process.ProcessName))
                .ToList();

            if (matches.Count == 0)
            {
                return;
            }

            EverMatched = true;
            // Records the highest number of matching processes seen in any single snapshot, not
            // the total of distinct processes.
            MaxMatchedProcessCount = Math.Max(MaxMatchedProcessCount, matches.Count);

            // Working sets of all matching processes in this snapshot are added together, and the
            // peak is the largest such total across snapshots.
            var sampleWorkingSet = matches.Sum(process => Math.Max(0, process.WorkingSetBytes));
            PeakWorkingSetBytes = Math.Max(PeakWorkingSetBytes, sampleWorkingSet);

            foreach (var process in matches)
            {
                MatchedProcessNames.Add(process.ProcessName);

                if (!CpuByProcessId.TryGetValue(process.ProcessId, out var range))
                {
                    // The first sighting fixes the baseline; CPU time used before that snapshot is
                    // never counted.
                    CpuByProcessId[process.ProcessId] = new CpuRange
                    {
                        FirstCpuMilliseconds = process.CpuMilliseconds,
                        LastCpuMilliseconds = process.CpuMilliseconds
                    };
                }
                else
                {
                    range.LastCpuMilliseconds = process.CpuMilliseconds;
                }
            }
        }
    }

    /// <summary>
    /// First and last cumulative processor-time readings for one process Id.
    /// </summary>
    private sealed class CpuRange
    {
        public double FirstCpuMilliseconds { get; set; }
        public double LastCpuMilliseconds { get; set; }
    }

    /// <summary>
    /// Snapshot of one process at one sampling moment, copied out so the Process object can be
    /// disposed at once.
    /// </summary>
    internal sealed class ProcessSample
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public int SessionId { get; set; }
        public DateTime StartTime { get; set; }
        public double CpuMilliseconds { get; set; }
        public long WorkingSetBytes { get; set; }
    }
}
