/*
 * Tracks performance incidents. Each Update call takes a snapshot plus pressure and offender
 * assessments and does one of three things: opens a new Active incident when sustained pressure
 * appears and none is active, folds new peaks into the current active incident, or marks it
 * Recovered once overall pressure is back to Normal. Incidents are kept as one JSON list under the
 * local application data folder. The list is loaded lazily into a cache shared by the readers and
 * Update, and is rewritten whole whenever Update saves. Retention keeps the incidents with the
 * latest start times, up to a fixed limit.
 */
using System.IO;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class PerformanceIncidentService
{
    /// <summary>
    /// Maximum number of incidents kept; trimming runs when an incident is created and again on
    /// every save.
    /// </summary>
    private const int RetentionLimit = 200;
    private readonly string _folderPath;
    private readonly string _filePath;
    /// <summary>
    /// Null until the first LoadIncidents call; after that the file is never reread by this
    /// instance, so outside edits to it go unseen.
    /// </summary>
    private List<PerformanceIncidentRecord>? _cache;
    /// <summary>
    /// Used both to write and to read the file.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public PerformanceIncidentService()
    {
        _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        _filePath = Path.Combine(_folderPath, "performance-incidents.json");
    }

    /// <summary>
    /// Returns a new list sorted newest start first; the cached list keeps its stored order.
    /// </summary>
    public IReadOnlyList<PerformanceIncidentRecord> GetIncidents()
    {
        return LoadIncidents()
            .OrderByDescending(incident => incident.StartedAt)
            .ToList();
    }

    /// <summary>
    /// If more than one record is Active, the one with the latest start wins, matching the choice
    /// Update makes.
    /// </summary>
    public PerformanceIncidentRecord? GetActiveIncident()
    {
        return LoadIncidents()
            .Where(incident => incident.State == PerformanceIncidentState.Active)
            .OrderByDescending(incident => incident.StartedAt)
            .FirstOrDefault();
    }

    public PerformanceIncidentRecord? GetLatestIncident()
    {
        return LoadIncidents()
            .OrderByDescending(incident => incident.StartedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Sustained pressure is checked first, then recovery; if neither applies, nothing is changed
    /// or saved and only the current state is reported.
    /// </summary>
    public PerformanceIncidentUpdateResult Update(
        PerformanceSnapshot snapshot,
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment offender)
    {
        var incidents = LoadIncidents();
        var activeIncident = incidents
            .Where(incident => incident.State == PerformanceIncidentState.Active)
            .OrderByDescending(incident => incident.StartedAt)
            .FirstOrDefault();

        var result = new PerformanceIncidentUpdateResult();

        if (pressure.HasSustainedPressure)
        {
            if (activeIncident == null)
            {
                activeIncident = CreateIncident(snapshot, pressure, offender);
                incidents.Add(activeIncident);
                // Trims before saving so a new incident past the limit cannot push the list over
                // it; SaveIncidents trims again, which is then a no-op.
                TrimRetention(incidents);
                SaveIncidents(incidents);

                result.IncidentStarted = true;
                result.ActiveIncident = activeIncident;
                result.LatestIncident = activeIncident;
                return result;
            }

            // LastUpdatedAt always moves forward in memory, but the file is written only when a
            // peak, label or contributor changed, so the stored timestamp can lag until the next
            // save.
            var changed = UpdateActiveIncident(activeIncident, snapshot, pressure, offender);
            if (changed)
            {
                SaveIncidents(incidents);
            }

            result.IncidentUpdated = changed;
            result.ActiveIncident = activeIncident;
            result.LatestIncident = activeIncident;
            return result;
        }

        // Recovery needs the overall level to be exactly Normal; at any in-between level the
        // incident stays Active, is not saved, and its LastUpdatedAt does not move.
        if (activeIncident != null && pressure.OverallLevel == PerformancePressureLevel.Normal)
        {
            activeIncident.State = PerformanceIncidentState.Recovered;
            activeIncident.RecoveredAt = snapshot.CapturedAt;
            activeIncident.LastUpdatedAt = snapshot.CapturedAt;
            // Built after RecoveredAt is set so the reported duration runs to the recovery time.
            activeIncident.RecoverySummary = BuildRecoverySummary(activeIncident);
            SaveIncidents(incidents);

            result.IncidentRecovered = true;
            result.LatestIncident = activeIncident;
            return result;
        }

        // ActiveIncident may be null here; LatestIncident falls back to the most recently started
        // record of any state.
        result.ActiveIncident = activeIncident;
        result.LatestIncident = incidents
            .OrderByDescending(incident => incident.StartedAt)
            .FirstOrDefault();
        return result;
    }

    private PerformanceIncidentRecord CreateIncident(
        PerformanceSnapshot snapshot,
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment offender)
    {
        // Contributor is the CPU offender if present, else the memory offender, else empty.
        var contributorName = DetermineContributorName(offender);
        var contributorCpu = CalculateFamilyCpuPercent(snapshot, contributorName);
        var contributorMemory = CalculateFamilyMemoryPercent(snapshot, contributorName);
        var triggerResource = BuildTriggerResource(pressure);

        // Starting peaks are clamped at zero, so later readings only need to exceed zero to raise
        // them.
        return new PerformanceIncidentRecord
        {
            StartedAt = snapshot.CapturedAt,
            LastUpdatedAt = snapshot.CapturedAt,
            TriggerResource = triggerResource,
            HighestPressureText = pressure.OverallStatusText,
            PeakSystemCpuPercent = Math.Max(0, snapshot.CpuUsagePercent),
            PeakMemoryUsedPercent = Math.Max(0, snapshot.MemoryUsedPercent),
            PeakProcessIoBytesPerSecond = Math.Max(0, snapshot.ProcessIoBytesPerSecond),
            ContributorName = contributorName,
            PeakContributorCpuPercent = contributorCpu,
            PeakContributorMemoryPercent = contributorMemory,
            TriggerSummary = BuildTriggerSummary(snapshot, pressure, contributorName, contributorCpu, contributorMemory)
        };
    }

    /// <summary>
    /// Returns true when anything worth saving changed; the LastUpdatedAt change alone does not
    /// count.
    /// </summary>
    private static bool UpdateActiveIncident(
        PerformanceIncidentRecord incident,
        PerformanceSnapshot snapshot,
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment offender)
    {
        var changed = false;
        incident.LastUpdatedAt = snapshot.CapturedAt;

        // Status text is replaced only while the overall level is SustainedHigh, so it keeps the
        // last text seen at that level rather than ranking texts by severity.
        if (!string.Equals(incident.HighestPressureText, pressure.OverallStatusText, StringComparison.Ordinal)
            && pressure.OverallLevel == PerformancePressureLevel.SustainedHigh)
        {
            incident.HighestPressureText = pressure.OverallStatusText;
            changed = true;
        }

        // System peaks only ratchet upward.
        if (snapshot.CpuUsagePercent > incident.PeakSystemCpuPercent)
        {
            incident.PeakSystemCpuPercent = snapshot.CpuUsagePercent;
            changed = true;
        }

        if (snapshot.MemoryUsedPercent > incident.PeakMemoryUsedPercent)
        {
            incident.PeakMemoryUsedPercent = snapshot.MemoryUsedPercent;
            changed = true;
        }

        if (snapshot.ProcessIoBytesPerSecond > incident.PeakProcessIoBytesPerSecond)
        {
            incident.PeakProcessIoBytesPerSecond = snapshot.ProcessIoBytesPerSecond;
            changed = true;
        }

        var contributorName = DetermineContributorName(offender);
        if (!string.IsNullOrWhiteSpace(contributorName))
        {
            var contributorCpu = CalculateFamilyCpuPercent(snapshot, contributorName);
            var contributorMemory = CalculateFamilyMemoryPercent(snapshot, contributorName);

            // A contributor is adopted when none is recorded, when its family CPU beats the
            // recorded contributor's peak CPU, or when it shows no CPU but more memory than that
            // peak. Example: "a" recorded at 30% CPU, new offender "b" at 35% switches to "b".
            if (string.IsNullOrWhiteSpace(incident.ContributorName)
                || contributorCpu > incident.PeakContributorCpuPercent
                || (contributorCpu <= 0 && contributorMemory > incident.PeakContributorMemoryPercent))
            {
                // Peaks reset to the new contributor's values only when the name really differs
                // (ignoring case), so the same process keeps its highest values.
                if (!contributorName.Equals(incident.ContributorName, StringComparison.OrdinalIgnoreCase))
                {
                    incident.PeakContributorCpuPercent = contributorCpu;
                    incident.PeakContributorMemoryPercent = contributorMemory;
                }
                incident.ContributorName = contributorName;
                changed = true;
            }

            // After any switch, peaks are raised for whichever contributor is now recorded; a
            // candidate that did not win fails this name check and leaves the stored peaks alone.
            if (incident.ContributorName.Equals(contributorName, StringComparison.OrdinalIgnoreCase))
            {
                if (contributorCpu > incident.PeakContributorCpuPercent)
                {
                    incident.PeakContributorCpuPercent = contributorCpu;
                    changed = true;
                }
                if (contributorMemory > incident.PeakContributorMemoryPercent)
                {
                    incident.PeakContributorMemoryPercent = contributorMemory;
                    changed = true;
                }
            }
        }

        var triggerResource = BuildTriggerResource(pressure);
        // The trigger can change during an incident, for example from "CPU" to "CPU + Memory" when
        // memory also becomes SustainedHigh.
        if (!string.Equals(incident.TriggerResource, triggerResource, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(triggerResource))
        {
            incident.TriggerResource = triggerResource;
            changed = true;
        }

        if (changed)
        {
            // Mixes the current snapshot's system figures with the stored contributor peaks, so
            // the summary is not a single point in time.
            incident.TriggerSummary = BuildTriggerSummary(
                snapshot,
                pressure,
                incident.ContributorName,
                incident.PeakContributorCpuPercent,
                incident.PeakContributorMemoryPercent);
        }

        return changed;
    }

    /// <summary>
    /// A null offender is handled through the null-conditional checks and yields an empty name.
    /// </summary>
    private static string DetermineContributorName(PerformanceOffenderAssessment offender)
    {
        if (offender?.CpuContributor != null)
        {
            return offender.CpuContributor.ProcessName;
        }

        if (offender?.MemoryContributor != null)
        {
            return offender.MemoryContributor.ProcessName;
        }

        return string.Empty;
    }

    /// <summary>
    /// Label comes from the individual CPU and memory levels; "Performance" is used when neither of
    /// them is SustainedHigh.
    /// </summary>
    private static string BuildTriggerResource(PerformancePressureAssessment pressure)
    {
        var cpuSustained = pressure.Cpu.Level == PerformancePressureLevel.SustainedHigh;
        var memorySustained = pressure.Memory.Level == PerformancePressureLevel.SustainedHigh;

        if (cpuSustained && memorySustained)
            return "CPU + Memory";
        if (cpuSustained)
            return "CPU";
        if (memorySustained)
            return "Memory";

        return "Performance";
    }

    private static string BuildTriggerSummary(
        PerformanceSnapshot snapshot,
        PerformancePressureAssessment pressure,
        string contributor,
        double contributorCpu,
        double contributorMemory)
    {
        // Example start: "CPU sustained pressure detected • system CPU 92.3% • memory 61.0%".
        var summary = $"{BuildTriggerResource(pressure)} sustained pressure detected • " +
                      $"system CPU {snapshot.CpuUsagePercent:0.0}% • " +
                      $"memory {snapshot.MemoryUsedPercent:0.0}%";

        if (string.IsNullOrWhiteSpace(contributor))
        {
            return summary;
        }

        var contributorText = $"{contributor} family";
        // Zero values are left out; both present gives e.g. "x family 12.5% CPU • 8.0% RAM".
        if (contributorCpu > 0)
        {
            contributorText += $" {contributorCpu:0.0}% CPU";
        }
        if (contributorMemory > 0)
        {
            contributorText += $" • {contributorMemory:0.0}% RAM";
        }

        return summary + " • likely contributor: " + contributorText;
    }

    private static string BuildRecoverySummary(PerformanceIncidentRecord incident)
    {
        var duration = GetDuration(incident);
        var contributor = string.IsNullOrWhiteSpace(incident.ContributorName)
            ? "No recurring contributor was recorded."
            : "Likely contributor: " + incident.ContributorName + ".";

        return $"Recovered after {FormatDuration(duration)}. " +
               $"Peak CPU {incident.PeakSystemCpuPercent:0.0}% • " +
               $"peak memory {incident.PeakMemoryUsedPercent:0.0}% • " +
               contributor;
    }

    public static TimeSpan GetDuration(PerformanceIncidentRecord incident)
    {
        // Active incidents measure up to their last update; a negative span from clock changes is
        // clamped to zero.
        var end = incident.RecoveredAt ?? incident.LastUpdatedAt;
        var duration = end - incident.StartedAt;
        return duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
    }

    /// <summary>
    /// Examples: 1 day 2h 5m 30s gives "1d 2h 5m"; 90 seconds gives "1m 30s"; 45.7 seconds gives
    /// "45s" because Seconds drops the fraction.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays}d {duration.Hours}h {duration.Minutes}m";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m";
        }

        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
        }

        // Max guards against a negative span passed in directly.
        return $"{Math.Max(0, duration.Seconds)}s";
    }

    /// <summary>
    /// Sums CPU over every process sharing the name (ignoring case) as one family; negative
    /// readings count as zero.
    /// </summary>
    private static double CalculateFamilyCpuPercent(PerformanceSnapshot snapshot, string processName)
    {
        if (string.IsNullOrWhiteSpace(processName) || snapshot.AllProcesses == null)
        {
            return 0;
        }

        return snapshot.AllProcesses
            .Where(process => process.Name.Equals(processName, StringComparison.OrdinalIgnoreCase))
            .Sum(process => Math.Max(0, process.CpuPercent));
    }

    private static double CalculateFamilyMemoryPercent(PerformanceSnapshot snapshot, string processName)
    {
        // A zero total memory returns 0 instead of dividing by zero.
        if (string.IsNullOrWhiteSpace(processName) || snapshot.AllProcesses == null || snapshot.TotalMemoryBytes == 0)
        {
            return 0;
        }

        // Example: working sets of 1 GiB and 0.5 GiB against 16 GiB total give 100 * 1.5 / 16 =
        // 9.375%.
        var totalBytes = snapshot.AllProcesses
            .Where(process => process.Name.Equals(processName, StringComparison.OrdinalIgnoreCase))
            .Sum(process => (double)Math.Max(0L, process.WorkingSetBytes));

        return 100.0 * totalBytes / snapshot.TotalMemoryBytes;
    }

    /// <summary>
    /// Returns the cached list itself, not a copy, so Update's additions and trims go straight into
    /// the cache.
    /// </summary>
    private List<PerformanceIncidentRecord> LoadIncidents()
    {
        if (_cache != null)
        {
            return _cache;
        }

        try
        {
            if (!File.Exists(_filePath))
            {
                _cache = new List<PerformanceIncidentRecord>();
                return _cache;
            }

            var json = File.ReadAllText(_filePath);
            _cache = JsonSerializer.Deserialize<List<PerformanceIncidentRecord>>(json, _jsonOptions)
                     ?? new List<PerformanceIncidentRecord>();
        }
        catch
        {
            // A missing, unreadable or malformed file yields an empty list that stays cached, so
            // the next save replaces the file's contents.
            _cache = new List<PerformanceIncidentRecord>();
        }

        return _cache;
    }

    private void SaveIncidents(List<PerformanceIncidentRecord> incidents)
    {
        try
        {
            Directory.CreateDirectory(_folderPath);
            // Trims in place so the written JSON, the caller's list and the cache all hold the
            // same records.
            TrimRetention(incidents);
            var json = JsonSerializer.Serialize(incidents, _jsonOptions);
            File.WriteAllText(_filePath, json);
            // On a write failure this is skipped, but the caller's list is normally the cache
            // already, so in-memory changes stay visible to later reads.
            _cache = incidents;
        }
        catch
        {
            // Non-fatal.
        }
    }

    private static void TrimRetention(List<PerformanceIncidentRecord> incidents)
    {
        if (incidents.Count <= RetentionLimit)
        {
            return;
        }

        // Keeps the newest starts, then restores ascending order; with 201 records the
        // earliest-started one is dropped.
        var trimmed = incidents
            .OrderByDescending(incident => incident.StartedAt)
            .Take(RetentionLimit)
            .OrderBy(incident => incident.StartedAt)
            .ToList();

        // Refilled in place so every holder of this list reference, including the cache, sees the
        // trimmed set.
        incidents.Clear();
        incidents.AddRange(trimmed);
    }
}
