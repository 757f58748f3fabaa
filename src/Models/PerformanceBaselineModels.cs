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
