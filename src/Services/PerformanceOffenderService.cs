/*
 * Names the app family that kept showing up during CPU or memory pressure, using process samples
 * that have already been collected. Evaluate keeps the newest samples, waits until at least three
 * exist, then runs the CPU and memory checks. Each check groups every sample's processes by name
 * and requires a name to recur across the window. It also requires an average or peak share above
 * a threshold. BuildOverallStatus runs last because it reads the contributors those checks stored
 * on the shared assessment.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Correlates already-collected process evidence with elevated device pressure.
///
/// This is intentionally not a process-ending engine.  It answers a narrower and more
/// defensible question: which accessible app/process family repeatedly coincided with
/// the current CPU or memory pressure window?
/// </summary>
public sealed class PerformanceOffenderService
{
    /// <summary>
    /// Default number of newest snapshots examined when the caller passes no window size.
    /// </summary>
    private const int DefaultWindowSize = 5;
    /// <summary>
    /// Percent thresholds for a CPU candidate; it qualifies by meeting either the average or the
    /// peak value, not both.
    /// </summary>
    private const double CpuAverageContributionThreshold = 5;
    private const double CpuPeakContributionThreshold = 12;
    /// <summary>
    /// Thresholds in percent of each sample's total RAM; as with CPU, meeting either the average or
    /// the peak qualifies.
    /// </summary>
    private const double MemoryAverageContributionThreshold = 2.5;
    private const double MemoryPeakContributionThreshold = 5;

    /// <summary>
    /// Produces status and detail text for CPU, memory and overall, plus at most one named
    /// contributor per resource. Contributors are only searched when the given pressure assessment
    /// reports that resource at Elevated or above.
    /// </summary>
    public PerformanceOffenderAssessment Evaluate(
        IEnumerable<PerformanceSnapshot> samples,
        PerformancePressureAssessment pressure,
        int windowSize = DefaultWindowSize)
    {
        // Sorts newest-first so Take keeps the latest samples, then re-sorts oldest-first for the
        // checks. A windowSize of zero or below becomes 1, which always ends in the baseline
        // branch.
        var window = samples
            .OrderByDescending(sample => sample.CapturedAt)
            .Take(Math.Max(1, windowSize))
            .OrderBy(sample => sample.CapturedAt)
            .ToList();

        var assessment = new PerformanceOffenderAssessment
        {
            EvaluatedAt = DateTime.Now,
            SampleCount = window.Count
        };

        // Fewer than three samples can never meet the recurrence minimum of three, so the method
        // returns baseline text and leaves both contributors unset.
        if (window.Count < 3)
        {
            assessment.OverallStatusText = "Collecting contributor baseline";
            assessment.OverallDetailText =
                $"{window.Count}/3 minimum current-session samples collected. " +
                "GalnoNor waits for recurring evidence before naming a likely contributor.";
            assessment.CpuStatusText = "Collecting baseline";
            assessment.CpuDetailText = $"{window.Count}/3 minimum samples.";
            assessment.MemoryStatusText = "Collecting baseline";
            assessment.MemoryDetailText = $"{window.Count}/3 minimum samples.";
            return assessment;
        }

        // Order matters: BuildOverallStatus depends on CpuContributor and MemoryContributor, which
        // only these two calls assign.
        EvaluateCpu(window, pressure, assessment);
        EvaluateMemory(window, pressure, assessment);
        BuildOverallStatus(pressure, assessment);

        return assessment;
    }

    private static void EvaluateCpu(
        IReadOnlyList<PerformanceSnapshot> window,
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment assessment)
    {
        // BriefSpike is checked before the level comparison, so a brief spike gets its own message
        // wherever it sits in the enum order.
        if (pressure.Cpu.Level == PerformancePressureLevel.BriefSpike)
        {
            assessment.CpuStatusText = "No recurring contributor assigned";
            assessment.CpuDetailText =
                "CPU showed a brief spike. GalnoNor does not assign likely blame from a single short-lived event.";
            return;
        }

        if (pressure.Cpu.Level < PerformancePressureLevel.Elevated)
        {
            assessment.CpuStatusText = "Not indicated";
            assessment.CpuDetailText = "CPU pressure is not elevated across the current sample window.";
            return;
        }

        // Null is stored too, so a caller sees no CPU contributor when nothing qualified.
        var candidate = FindCpuContributor(window);
        assessment.CpuContributor = candidate;

        if (candidate is null)
        {
            assessment.CpuStatusText = "No single recurring CPU process";
            assessment.CpuDetailText =
                "CPU pressure is elevated, but no one recurring accessible app family met GalnoNor's recurrence and contribution thresholds.";
            return;
        }

        assessment.CpuStatusText = candidate.ProcessName;
        assessment.CpuDetailText =
            $"Seen in {candidate.SeenSampleCount}/{candidate.WindowSampleCount} samples • " +
            $"avg {candidate.AverageCpuPercent:0.0}% CPU • " +
            $"peak {candidate.PeakCpuPercent:0.0}% CPU";
    }

    /// <summary>
    /// Same gatekeeping as EvaluateCpu, but for memory; the detail line also shows the average
    /// working set formatted as bytes.
    /// </summary>
    private static void EvaluateMemory(
        IReadOnlyList<PerformanceSnapshot> window,
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment assessment)
    {
        if (pressure.Memory.Level == PerformancePressureLevel.BriefSpike)
        {
            assessment.MemoryStatusText = "No recurring contributor assigned";
            assessment.MemoryDetailText =
                "Memory showed a brief spike. GalnoNor does not assign likely blame from a single short-lived event.";
            return;
        }

        if (pressure.Memory.Level < PerformancePressureLevel.Elevated)
        {
            assessment.MemoryStatusText = "Not indicated";
            assessment.MemoryDetailText = "Memory pressure is not elevated across the current sample window.";
            return;
        }

        var candidate = FindMemoryContributor(window);
        assessment.MemoryContributor = candidate;

        if (candidate is null)
        {
            assessment.MemoryStatusText = "No single recurring memory process";
            assessment.MemoryDetailText =
                "Memory pressure is elevated, but no one recurring accessible app family met GalnoNor's recurrence and size thresholds.";
            return;
        }

        assessment.MemoryStatusText = candidate.ProcessName;
        assessment.MemoryDetailText =
            $"Seen in {candidate.SeenSampleCount}/{candidate.WindowSampleCount} samples • " +
            $"avg {candidate.AverageMemoryPercent:0.0}% of RAM " +
            $"({PerformanceMonitorService.FormatBytes(candidate.AverageWorkingSetBytes)}) • " +
            $"peak {candidate.PeakMemoryPercent:0.0}%";
    }

    /// <summary>
    /// Finds the name whose summed CPU share is highest across the window and that meets both the
    /// recurrence and contribution tests. It returns null when no name does.
    /// </summary>
    private static PerformanceOffenderCandidate? FindCpuContributor(
        IReadOnlyList<PerformanceSnapshot> window)
    {
        var accumulators = new Dictionary<string, CandidateAccumulator>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var sample in window)
        {
            // Processes with the same name in one sample are summed, matching names without regard
            // to case. This makes a multi-process app count as one family and count at most once
            // per sample.
            var grouped = GetProcessCensus(sample)
                .Where(process => !string.IsNullOrWhiteSpace(process.Name))
                .GroupBy(process => process.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                // Negative readings are clamped to zero so they cannot pull a family's total down.
                var totalCpu = group.Sum(process => Math.Max(0, process.CpuPercent));
                var totalWorkingSet = group.Sum(process => Math.Max(0L, process.WorkingSetBytes));

                if (!accumulators.TryGetValue(group.Key, out var accumulator))
                {
                    accumulator = new CandidateAccumulator { ProcessName = group.Key };
                    accumulators[group.Key] = accumulator;
                }

                accumulator.SeenSamples++;
                accumulator.TotalCpuPercent += totalCpu;
                accumulator.PeakCpuPercent = Math.Max(accumulator.PeakCpuPercent, totalCpu);
                accumulator.TotalWorkingSetBytes += totalWorkingSet;
                accumulator.PeakWorkingSetBytes = Math.Max(
                    accumulator.PeakWorkingSetBytes,
                    totalWorkingSet);
            }
        }

        // A name must appear in at least 60% of samples, rounded up, and never fewer than 3. For
        // example, 3 or 5 samples need 3, and 6 samples need ceil(3.6) = 4.
        var recurrenceMinimum = Math.Max(3, (int)Math.Ceiling(window.Count * 0.6));

        return accumulators.Values
            .Select(accumulator => new PerformanceOffenderCandidate
            {
                ProcessName = accumulator.ProcessName,
                WindowSampleCount = window.Count,
                SeenSampleCount = accumulator.SeenSamples,
                AverageCpuPercent = accumulator.TotalCpuPercent / window.Count,
                PeakCpuPercent = accumulator.PeakCpuPercent,
                AverageWorkingSetBytes = ToSafeLong(
                    accumulator.TotalWorkingSetBytes / window.Count),
                PeakWorkingSetBytes = accumulator.PeakWorkingSetBytes
            })
            .Where(candidate =>
                candidate.SeenSampleCount >= recurrenceMinimum &&
                (candidate.AverageCpuPercent >= CpuAverageContributionThreshold ||
                 candidate.PeakCpuPercent >= CpuPeakContributionThreshold))
            .OrderByDescending(candidate => candidate.AverageCpuPercent)
            .ThenByDescending(candidate => candidate.PeakCpuPercent)
            .ThenByDescending(candidate => candidate.SeenSampleCount)
            .FirstOrDefault();
    }

    /// <summary>
    /// Memory counterpart of FindCpuContributor, ranking by share of total RAM instead of CPU
    /// percent.
    /// </summary>
    private static PerformanceOffenderCandidate? FindMemoryContributor(
        IReadOnlyList<PerformanceSnapshot> window)
    {
        var accumulators = new Dictionary<string, CandidateAccumulator>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var sample in window)
        {
            // Taking at least 1 avoids division by zero when a sample reports no total memory;
            // each sample is measured against its own total.
            var denominator = Math.Max(1.0, sample.TotalMemoryBytes);
            var grouped = GetProcessCensus(sample)
                .Where(process => !string.IsNullOrWhiteSpace(process.Name))
                .GroupBy(process => process.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var totalWorkingSet = group.Sum(process => Math.Max(0L, process.WorkingSetBytes));
                // For example, 400 MiB of working set in an 8192 MiB sample gives 100 × 400 / 8192
                // ≈ 4.9%, above the 2.5% average threshold if it holds across the window.
                var memoryPercent = 100.0 * totalWorkingSet / denominator;

                if (!accumulators.TryGetValue(group.Key, out var accumulator))
                {
                    accumulator = new CandidateAccumulator { ProcessName = group.Key };
                    accumulators[group.Key] = accumulator;
                }

                accumulator.SeenSamples++;
                accumulator.TotalMemoryPercent += memoryPercent;
                accumulator.PeakMemoryPercent = Math.Max(
                    accumulator.PeakMemoryPercent,
                    memoryPercent);
                accumulator.TotalWorkingSetBytes += totalWorkingSet;
                accumulator.PeakWorkingSetBytes = Math.Max(
                    accumulator.PeakWorkingSetBytes,
                    totalWorkingSet);
            }
        }

        var recurrenceMinimum = Math.Max(3, (int)Math.Ceiling(window.Count * 0.6));

        return accumulators.Values
            .Select(accumulator => new PerformanceOffenderCandidate
            {
                ProcessName = accumulator.ProcessName,
                WindowSampleCount = window.Count,
                SeenSampleCount = accumulator.SeenSamples,
                AverageMemoryPercent = accumulator.TotalMemoryPercent / window.Count,
                PeakMemoryPercent = accumulator.PeakMemoryPercent,
                AverageWorkingSetBytes = ToSafeLong(
                    accumulator.TotalWorkingSetBytes / window.Count),
                PeakWorkingSetBytes = accumulator.PeakWorkingSetBytes
            })
            .Where(candidate =>
                candidate.SeenSampleCount >= recurrenceMinimum &&
                (candidate.AverageMemoryPercent >= MemoryAverageContributionThreshold ||
                 candidate.PeakMemoryPercent >= MemoryPeakContributionThreshold))
            .OrderByDescending(candidate => candidate.AverageMemoryPercent)
            .ThenByDescending(candidate => candidate.PeakMemoryPercent)
            .ThenByDescending(candidate => candidate.SeenSampleCount)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the full process list when it is non-null and non-empty. Otherwise it falls back to
    /// the top-CPU and top-memory lists, so a family outside both lists is not counted as seen in
    /// that sample.
    /// </summary>
    private static IReadOnlyList<PerformanceProcessSnapshot> GetProcessCensus(
        PerformanceSnapshot snapshot)
    {
        if (snapshot.AllProcesses is { Count: > 0 })
        {
            return snapshot.AllProcesses;
        }

        // Fallback when no complete process census is available: merge the top lists by process id.
        return snapshot.TopCpuProcesses
            .Concat(snapshot.TopMemoryProcesses)
            .Where(process => process.ProcessId > 0)
            .GroupBy(process => process.ProcessId)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Checks run in a fixed order: a named contributor first, then elevated or sustained pressure
    /// with none found, then a brief spike, and finally normal pressure.
    /// </summary>
    private static void BuildOverallStatus(
        PerformancePressureAssessment pressure,
        PerformanceOffenderAssessment assessment)
    {
        if (assessment.HasLikelyContributor)
        {
            assessment.OverallStatusText = "Recurring contributor observed";
            var parts = new List<string>();
            if (assessment.CpuContributor is not null)
            {
                parts.Add("CPU: " + assessment.CpuContributor.ProcessName);
            }

            if (assessment.MemoryContributor is not null)
            {
                parts.Add("Memory: " + assessment.MemoryContributor.ProcessName);
            }

            // Joins whichever contributors exist, for example "CPU: name • Memory: name", and then
            // adds the correlation caveat.
            assessment.OverallDetailText =
                string.Join(" • ", parts) +
                ". This app family repeatedly coincided with elevated pressure; " +
                "this is correlation, not proof of causation.";
            return;
        }

        if (pressure.HasSustainedPressure || pressure.HasElevatedPressure)
        {
            assessment.OverallStatusText = "Pressure present — contributor inconclusive";
            assessment.OverallDetailText =
                "Elevated or sustained pressure is present, but no single accessible process/app repeatedly met GalnoNor's contributor thresholds. Load may be distributed across multiple processes or system activity.";
            return;
        }

        if (pressure.OverallLevel == PerformancePressureLevel.BriefSpike)
        {
            assessment.OverallStatusText = "Brief spike — no contributor assigned";
            assessment.OverallDetailText =
                "GalnoNor intentionally avoids assigning a likely contributor from a short-lived spike.";
            return;
        }

        assessment.OverallStatusText = "No likely contributor indicated";
        assessment.OverallDetailText =
            "CPU and memory pressure are normal. GalnoNor only identifies recurring likely contributors during elevated or sustained pressure.";
    }

    /// <summary>
    /// Converts a byte average to long without relying on casting an out-of-range double. NaN and
    /// non-positive values give 0, values at or above long.MaxValue (including infinity) give
    /// long.MaxValue, and everything else is truncated.
    /// </summary>
    private static long ToSafeLong(double value)
    {
        if (double.IsNaN(value) || value <= 0)
        {
            return 0;
        }

        if (value >= long.MaxValue)
        {
            return long.MaxValue;
        }

        return (long)value;
    }

    /// <summary>
    /// Per-name running totals shared by both finders. Each finder fills only the CPU fields or
    /// only the memory fields, plus the working-set fields used by both.
    /// </summary>
    private sealed class CandidateAccumulator
    {
        public string ProcessName { get; set; } = string.Empty;
        public int SeenSamples { get; set; }
        public double TotalCpuPercent { get; set; }
        public double PeakCpuPercent { get; set; }
        public double TotalMemoryPercent { get; set; }
        public double PeakMemoryPercent { get; set; }
        /// <summary>
        /// Kept as a double so sums across samples are not limited by long; ToSafeLong converts the
        /// averaged value back.
        /// </summary>
        public double TotalWorkingSetBytes { get; set; }
        public long PeakWorkingSetBytes { get; set; }
    }
}
