/*
 * Turns a set of timestamped performance samples into pressure levels for CPU, memory and process
 * file I/O. It also produces an overall level, status texts and a list of findings. Evaluate keeps
 * only the newest samples in a window and hands each resource's values to a threshold classifier.
 * It then derives the overall level from the three results and builds the overall texts and
 * findings from that level and the per-resource results. Both classifiers run the same ladder:
 * baseline under three samples, then sustained high, elevated, brief spike and normal, checked in
 * that order. No state is kept between calls.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Classifies recent Performance Monitor samples without storing process names, command lines,
/// window titles, usernames, hostnames, media titles, browsing data, or app content.
/// </summary>
public sealed class PerformancePressureService
{
    /// <summary>
    /// Number of newest samples Evaluate classifies when the caller passes no window size.
    /// </summary>
    private const int DefaultWindowSize = 5;

    /// <summary>
    /// A CPU sample counts as elevated or high when it is at or above the value, so exactly 85
    /// counts as high.
    /// </summary>
    private const double CpuElevatedThreshold = 70d;
    private const double CpuHighThreshold = 85d;

    /// <summary>
    /// Memory uses the same at-or-above comparison, with a wider normal band than CPU.
    /// </summary>
    private const double MemoryElevatedThreshold = 80d;
    private const double MemoryHighThreshold = 90d;

    // These thresholds apply only to observed process file-I/O bytes per second.
    private const double IoElevatedThreshold = 50d * 1024 * 1024;
    /// <summary>
    /// Equals 104,857,600 bytes per second, twice the elevated limit of 52,428,800.
    /// </summary>
    private const double IoHighThreshold = 100d * 1024 * 1024;

    /// <summary>
    /// Classifies the newest samples. All three selectors read the same windowed list, so each
    /// resource result carries the same sample count as the overall assessment.
    /// </summary>
    public PerformancePressureAssessment Evaluate(
        IEnumerable<PerformanceHistoryEntry> samples,
        int windowSize = DefaultWindowSize)
    {
        // Takes the newest samples by capture time, then restores oldest-first order. With eight
        // samples and the default window, the three oldest are dropped. A window of zero or less
        // is raised to one, so at least one sample is kept when any exist.
        var recentSamples = samples
            .OrderByDescending(item => item.CapturedAt)
            .Take(Math.Max(1, windowSize))
            .OrderBy(item => item.CapturedAt)
            .ToList();

        // EvaluatedAt records local time, not UTC.
        var assessment = new PerformancePressureAssessment
        {
            EvaluatedAt = DateTime.Now,
            SampleCount = recentSamples.Count,
            Cpu = EvaluatePercentResource(
                "CPU",
                recentSamples.Select(item => item.CpuUsagePercent),
                CpuElevatedThreshold,
                CpuHighThreshold),
            Memory = EvaluatePercentResource(
                "Memory",
                recentSamples.Select(item => item.MemoryUsedPercent),
                MemoryElevatedThreshold,
                MemoryHighThreshold),
            ProcessIo = EvaluateIoResource(
                recentSamples.Select(item => item.ProcessIoBytesPerSecond))
        };

        // The status text depends on the level computed just before it, so this order matters; the
        // detail and findings read only the per-resource results and the sample count.
        assessment.OverallLevel = GetOverallLevel(assessment);
        assessment.OverallStatusText = GetOverallStatusText(assessment.OverallLevel);
        assessment.OverallDetailText = BuildOverallDetail(assessment);
        assessment.Findings = BuildFindings(assessment);

        return assessment;
    }

    /// <summary>
    /// Classifies one percentage series. Values are clamped into 0–100 before averaging, so a
    /// reading of 120 counts as 100 and a negative reading counts as 0.
    /// </summary>
    private static ResourcePressureAssessment EvaluatePercentResource(
        string resourceName,
        IEnumerable<double> values,
        double elevatedThreshold,
        double highThreshold)
    {
        var samples = values
            .Select(value => Math.Clamp(value, 0d, 100d))
            .ToList();

        var assessment = new ResourcePressureAssessment
        {
            ResourceName = resourceName,
            SampleCount = samples.Count
        };

        // With no samples, the average, peak and counts keep their default values.
        if (samples.Count == 0)
        {
            assessment.Level = PerformancePressureLevel.CollectingBaseline;
            assessment.StatusText = "Collecting baseline";
            assessment.DetailText = "No samples available yet.";
            return assessment;
        }

        assessment.AverageValue = samples.Average();
        assessment.PeakValue = samples.Max();
        // Counts use >=, and because each high threshold is above its elevated one, every high
        // sample is also counted as elevated.
        assessment.ElevatedSampleCount = samples.Count(value => value >= elevatedThreshold);
        assessment.HighSampleCount = samples.Count(value => value >= highThreshold);

        // One or two samples still show their average and peak in the detail text, but they never
        // get a pressure level.
        if (samples.Count < 3)
        {
            assessment.Level = PerformancePressureLevel.CollectingBaseline;
            assessment.StatusText = "Collecting baseline";
            assessment.DetailText =
                $"{samples.Count}/3 minimum samples • " +
                $"avg {assessment.AverageValue:0.0}% • " +
                $"peak {assessment.PeakValue:0.0}%";
            return assessment;
        }

        // Sixty percent of the samples, rounded up: 3 samples need 2 elevated, 4 need 3, and 5
        // need 3.
        var elevatedMajorityThreshold = (int)Math.Ceiling(samples.Count * 0.6);

        // Sustained high needs at least five samples, so a window of three or four can reach
        // Elevated at most. Take five CPU samples of 90, 88, 86, 40 and 95: four are at or above
        // 85, so the level is sustained high even though the average is 79.8.
        if (samples.Count >= 5 &&
            (assessment.HighSampleCount >= 4 ||
             assessment.AverageValue >= highThreshold))
        {
            assessment.Level = PerformancePressureLevel.SustainedHigh;
            assessment.StatusText = "Sustained high";
            assessment.DetailText =
                $"{assessment.HighSampleCount}/{samples.Count} high samples • " +
                $"avg {assessment.AverageValue:0.0}% • " +
                $"peak {assessment.PeakValue:0.0}%";
            return assessment;
        }

        // Take three samples of 75, 72 and 10: two are at or above 70, which meets the majority of
        // 2, so the level is elevated although the average is 52.3.
        if (assessment.ElevatedSampleCount >= elevatedMajorityThreshold ||
            assessment.AverageValue >= elevatedThreshold)
        {
            assessment.Level = PerformancePressureLevel.Elevated;
            assessment.StatusText = "Elevated";
            assessment.DetailText =
                $"{assessment.ElevatedSampleCount}/{samples.Count} elevated samples • " +
                $"avg {assessment.AverageValue:0.0}% • " +
                $"peak {assessment.PeakValue:0.0}%";
            return assessment;
        }

        // This is reached only when neither the majority nor the average condition held. Take 20,
        // 30, 95, 25 and 20: there is one elevated sample and the average is 38, so the single 95
        // makes it a brief spike.
        if (assessment.PeakValue >= highThreshold)
        {
            assessment.Level = PerformancePressureLevel.BriefSpike;
            assessment.StatusText = "Brief spike";
            assessment.DetailText =
                $"Peak {assessment.PeakValue:0.0}% but pressure was not sustained • " +
                $"avg {assessment.AverageValue:0.0}%";
            return assessment;
        }

        assessment.Level = PerformancePressureLevel.Normal;
        assessment.StatusText = "Normal";
        assessment.DetailText =
            $"avg {assessment.AverageValue:0.0}% • " +
            $"peak {assessment.PeakValue:0.0}%";
        return assessment;
    }

    /// <summary>
    /// Uses the same ladder and minimum counts as the percent classifier, but with the fixed I/O
    /// byte thresholds. Negative values are raised to zero and there is no upper bound. The texts
    /// format rates through PerformanceMonitorService.FormatBytesPerSecond.
    /// </summary>
    private static ResourcePressureAssessment EvaluateIoResource(IEnumerable<double> values)
    {
        var samples = values
            .Select(value => Math.Max(0d, value))
            .ToList();

        var assessment = new ResourcePressureAssessment
        {
            ResourceName = "Process I/O",
            SampleCount = samples.Count
        };

        if (samples.Count == 0)
        {
            assessment.Level = PerformancePressureLevel.CollectingBaseline;
            assessment.StatusText = "Collecting baseline";
            assessment.DetailText = "No samples available yet.";
            return assessment;
        }

        assessment.AverageValue = samples.Average();
        assessment.PeakValue = samples.Max();
        assessment.ElevatedSampleCount = samples.Count(value => value >= IoElevatedThreshold);
        assessment.HighSampleCount = samples.Count(value => value >= IoHighThreshold);

        if (samples.Count < 3)
        {
            assessment.Level = PerformancePressureLevel.CollectingBaseline;
            assessment.StatusText = "Collecting baseline";
            assessment.DetailText =
                $"{samples.Count}/3 minimum samples • " +
                $"avg {PerformanceMonitorService.FormatBytesPerSecond(assessment.AverageValue)} • " +
                $"peak {PerformanceMonitorService.FormatBytesPerSecond(assessment.PeakValue)}";
            return assessment;
        }

        var elevatedMajorityThreshold = (int)Math.Ceiling(samples.Count * 0.6);

        // Take five samples of 60 MiB/s each: none reach 100 MiB/s and the average stays below it,
        // so this branch is skipped and the next one rates the series elevated.
        if (samples.Count >= 5 &&
            (assessment.HighSampleCount >= 4 ||
             assessment.AverageValue >= IoHighThreshold))
        {
            assessment.Level = PerformancePressureLevel.SustainedHigh;
            assessment.StatusText = "Sustained high";
            assessment.DetailText =
                $"{assessment.HighSampleCount}/{samples.Count} high samples • " +
                $"avg {PerformanceMonitorService.FormatBytesPerSecond(assessment.AverageValue)} • " +
                $"peak {PerformanceMonitorService.FormatBytesPerSecond(assessment.PeakValue)}";
            return assessment;
        }

        if (assessment.ElevatedSampleCount >= elevatedMajorityThreshold ||
            assessment.AverageValue >= IoElevatedThreshold)
        {
            assessment.Level = PerformancePressureLevel.Elevated;
            assessment.StatusText = "Elevated";
            assessment.DetailText =
                $"{assessment.ElevatedSampleCount}/{samples.Count} elevated samples • " +
                $"avg {PerformanceMonitorService.FormatBytesPerSecond(assessment.AverageValue)} • " +
                $"peak {PerformanceMonitorService.FormatBytesPerSecond(assessment.PeakValue)}";
            return assessment;
        }

        if (assessment.PeakValue >= IoHighThreshold)
        {
            assessment.Level = PerformancePressureLevel.BriefSpike;
            assessment.StatusText = "Brief spike";
            assessment.DetailText =
                "Peak " +
                PerformanceMonitorService.FormatBytesPerSecond(assessment.PeakValue) +
                " but heavy process I/O was not sustained.";
            return assessment;
        }

        assessment.Level = PerformancePressureLevel.Normal;
        assessment.StatusText = "Normal";
        assessment.DetailText =
            $"avg {PerformanceMonitorService.FormatBytesPerSecond(assessment.AverageValue)} • " +
            $"peak {PerformanceMonitorService.FormatBytesPerSecond(assessment.PeakValue)}";
        return assessment;
    }

    /// <summary>
    /// Combines the three resource levels. Any evaluation with fewer than three samples is baseline
    /// overall. With three or more, each resource has the same count and so has a real level.
    /// </summary>
    private static PerformancePressureLevel GetOverallLevel(
        PerformancePressureAssessment assessment)
    {
        if (assessment.SampleCount < 3)
        {
            return PerformancePressureLevel.CollectingBaseline;
        }

        // Casting to int and taking the maximum treats the level with the larger underlying enum
        // value as the more severe one, so the order of PerformancePressureLevel must keep that
        // meaning.
        var resourceLevel = (PerformancePressureLevel)Math.Max(
            (int)assessment.Cpu.Level,
            (int)assessment.Memory.Level);

        // Resource utilization outranks Process I/O. A sustained I/O burden is capped at Elevated
        // and never overrides an elevated or sustained CPU/Memory state.
        if (resourceLevel >= PerformancePressureLevel.Elevated)
        {
            return resourceLevel;
        }

        if (assessment.ProcessIo.Level == PerformancePressureLevel.SustainedHigh)
        {
            return PerformancePressureLevel.Elevated;
        }

        // This is reached only when CPU and memory are below elevated and I/O is not sustained
        // high, so the result is whichever of the remaining levels ranks higher.
        return (PerformancePressureLevel)Math.Max(
            (int)resourceLevel,
            (int)assessment.ProcessIo.Level);
    }

    /// <summary>
    /// Any level not listed, including CollectingBaseline, falls to the baseline text.
    /// </summary>
    private static string GetOverallStatusText(PerformancePressureLevel level)
    {
        return level switch
        {
            PerformancePressureLevel.SustainedHigh => "Sustained high pressure",
            PerformancePressureLevel.Elevated => "Elevated activity",
            PerformancePressureLevel.BriefSpike => "Brief spike observed",
            PerformancePressureLevel.Normal => "Normal",
            _ => "Collecting baseline"
        };
    }

    /// <summary>
    /// Below three samples it reports progress toward the minimum. Otherwise it joins the three
    /// per-resource status texts in lower case, such as "CPU brief spike".
    /// </summary>
    private static string BuildOverallDetail(PerformancePressureAssessment assessment)
    {
        if (assessment.SampleCount < 3)
        {
            return
                $"{assessment.SampleCount}/3 minimum samples collected. " +
                "GalnoNor waits for multiple samples before classifying sustained pressure.";
        }

        return
            $"{assessment.SampleCount} recent samples • " +
            $"CPU {assessment.Cpu.StatusText.ToLowerInvariant()} • " +
            $"Memory {assessment.Memory.StatusText.ToLowerInvariant()} • " +
            $"Process I/O {assessment.ProcessIo.StatusText.ToLowerInvariant()}";
    }

    /// <summary>
    /// Adds at most one finding per resource, in CPU, memory, I/O order. With three or more
    /// samples, a resource that gets no finding is Normal.
    /// </summary>
    private static List<string> BuildFindings(PerformancePressureAssessment assessment)
    {
        var findings = new List<string>();

        if (assessment.SampleCount < 3)
        {
            findings.Add(
                "GalnoNor is collecting a multi-sample baseline before making sustained-pressure recommendations.");
            return findings;
        }

        if (assessment.Cpu.Level == PerformancePressureLevel.SustainedHigh)
        {
            findings.Add(
                $"CPU remained high across the recent sample window " +
                $"({assessment.Cpu.HighSampleCount}/{assessment.Cpu.SampleCount} high samples, " +
                $"average {assessment.Cpu.AverageValue:0.0}%).");
        }
        else if (assessment.Cpu.Level == PerformancePressureLevel.Elevated)
        {
            findings.Add(
                $"CPU activity is elevated across multiple samples " +
                $"(average {assessment.Cpu.AverageValue:0.0}%).");
        }
        else if (assessment.Cpu.Level == PerformancePressureLevel.BriefSpike)
        {
            findings.Add(
                $"CPU briefly reached {assessment.Cpu.PeakValue:0.0}% but did not remain high.");
        }

        if (assessment.Memory.Level == PerformancePressureLevel.SustainedHigh)
        {
            findings.Add(
                $"Memory pressure remained high across the recent sample window " +
                $"({assessment.Memory.HighSampleCount}/{assessment.Memory.SampleCount} high samples, " +
                $"average {assessment.Memory.AverageValue:0.0}%).");
        }
        else if (assessment.Memory.Level == PerformancePressureLevel.Elevated)
        {
            findings.Add(
                $"Memory usage is elevated across multiple samples " +
                $"(average {assessment.Memory.AverageValue:0.0}%).");
        }
        else if (assessment.Memory.Level == PerformancePressureLevel.BriefSpike)
        {
            findings.Add(
                $"Memory briefly reached {assessment.Memory.PeakValue:0.0}% but did not remain high.");
        }

        if (assessment.ProcessIo.Level == PerformancePressureLevel.SustainedHigh)
        {
            findings.Add(
                "Observed process file I/O remained high across the sample window " +
                $"(average {PerformanceMonitorService.FormatBytesPerSecond(assessment.ProcessIo.AverageValue)}). " +
                "This is process I/O activity, not physical-disk busy percentage.");
        }
        else if (assessment.ProcessIo.Level == PerformancePressureLevel.Elevated)
        {
            findings.Add(
                "Observed process file I/O is elevated across multiple samples " +
                $"(average {PerformanceMonitorService.FormatBytesPerSecond(assessment.ProcessIo.AverageValue)}).");
        }
        else if (assessment.ProcessIo.Level == PerformancePressureLevel.BriefSpike)
        {
            findings.Add(
                "Process I/O briefly reached " +
                PerformanceMonitorService.FormatBytesPerSecond(assessment.ProcessIo.PeakValue) +
                " but did not remain high.");
        }

        // This happens only when all three resources are normal, since every other level above
        // added a finding.
        if (findings.Count == 0)
        {
            findings.Add(
                "No sustained CPU or memory pressure was detected across the recent sample window.");
        }

        return findings;
    }
}
