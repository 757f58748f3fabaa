namespace GalnoNor.Optimizer.Models;

public enum PerformanceBaselineMetricDirection
{
    LowerIsBetter = 0,
    HigherIsBetter = 1,
    /// <summary>
    /// Informational metrics are shown but never judged as better or worse.
    /// </summary>
    Informational = 2
}

public enum PerformanceBaselineChangeState
{
    Baseline = 0,
    Improved = 1,
    Similar = 2,
    NeedsAttention = 3,
    Unavailable = 4
}

public enum PerformancePressureLevel
{
    CollectingBaseline = 0,
    Normal = 1,
    BriefSpike = 2,
    Elevated = 3,
    /// <summary>
    /// Ordered by rising pressure after the collecting stage.
    /// </summary>
    SustainedHigh = 4
}

public enum PerformanceIncidentState
{
    Active = 0,
    Recovered = 1
}

/// <summary>
/// The saved baseline capture and the latest capture; either is null until one exists.
/// </summary>
public sealed class PerformanceBaselineComparison
{
    public PerformanceBaselineSnapshot? Baseline { get; set; }
    public PerformanceBaselineSnapshot? Current { get; set; }

    /// <summary>
    /// Current score against the baseline score, for example "+4 points vs baseline".
    /// </summary>
    public string ScoreDeltaText
    {
        get
        {
            if (Current is null)
            {
                return "No comparison yet";
            }

            if (Baseline is null)
            {
                return "Baseline established";
            }

            var delta = Current.Score - Baseline.Score;
            return delta switch
            {
                0 => "Same score as baseline",
                > 0 => $"+{delta} point{(delta == 1 ? string.Empty : "s")} vs baseline",
                _ => $"{delta} point{(delta == -1 ? string.Empty : "s")} vs baseline"
            };
        }
    }
}

/// <summary>
/// One measured capture: a 0–100 score with its rating, confidence, categories and metrics.
/// </summary>
public sealed class PerformanceBaselineSnapshot
{
    public DateTime CapturedAt { get; set; }
    public int Score { get; set; }
    public string Rating { get; set; } = string.Empty;
    /// <summary>
    /// A single word such as "High"; ConfidenceText adds the noun.
    /// </summary>
    public string Confidence { get; set; } = string.Empty;
    public double EvidenceCoveragePercent { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<PerformanceBaselineCategory> Categories { get; set; } = new();
    public List<PerformanceBaselineMetric> Metrics { get; set; } = new();

    public string ScoreText => $"{Score}/100";
    public string ConfidenceText => $"{Confidence} confidence";
    public string CapturedText => CapturedAt.ToString("g");
    public int ImprovedMetricCount => Metrics.Count(metric => metric.ChangeState == PerformanceBaselineChangeState.Improved);
    public int SimilarMetricCount => Metrics.Count(metric => metric.ChangeState == PerformanceBaselineChangeState.Similar);
    public int NeedsAttentionMetricCount => Metrics.Count(metric => metric.ChangeState == PerformanceBaselineChangeState.NeedsAttention);
}

public sealed class PerformanceBaselineCategory
{
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; }
    /// <summary>
    /// Points this category could earn with the evidence that was available.
    /// </summary>
    public double AvailablePoints { get; set; }

    public string ScoreText => $"{Score}/100";
}

/// <summary>
/// One measured signal with its value, the baseline value and the judged change.
/// </summary>
public sealed class PerformanceBaselineMetric
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ValueText { get; set; } = string.Empty;
    public string BaselineText { get; set; } = string.Empty;
    public string ChangeText { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public PerformanceBaselineChangeState ChangeState { get; set; } = PerformanceBaselineChangeState.Baseline;
    /// <summary>
    /// Changes smaller than this percentage count as Similar.
    /// </summary>
    public double NoiseThresholdPercent { get; set; }
    public double EarnedPoints { get; set; }
    public double MaxPoints { get; set; }
    /// <summary>
    /// The measured number behind ValueText (null when unavailable), compared with the baseline's.
    /// </summary>
    public double? Value { get; set; }
    public PerformanceBaselineMetricDirection Direction { get; set; } = PerformanceBaselineMetricDirection.LowerIsBetter;

    public string ChangeBadge => ChangeState switch
    {
        PerformanceBaselineChangeState.Improved => "Improved",
        PerformanceBaselineChangeState.Similar => "Similar",
        PerformanceBaselineChangeState.NeedsAttention => "Needs attention",
        PerformanceBaselineChangeState.Unavailable => "Unavailable",
        _ => "Baseline"
    };
}

/// <summary>
/// Names of the baseline self-checks that passed and failed. An empty run counts as passed.
/// </summary>
public sealed class PerformanceBaselineRegressionResult
{
    public List<string> Passed { get; } = new();
    public List<string> Failed { get; } = new();

    public bool AllPassed => Failed.Count == 0;
    public string Summary => $"{Passed.Count}/{Passed.Count + Failed.Count}";
}
