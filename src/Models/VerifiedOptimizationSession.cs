/*
 * A verified optimization session records an action together with metric snapshots captured before
 * and after it, per-metric comparison results and an overall outcome. Comparison rules give each
 * metric key a direction, tolerances and wording. GetEffectiveTolerance turns the tolerances into
 * a single threshold for a given before value. Computed properties report whether before evidence,
 * after evidence and measured pairs exist, count improved and regressed metrics, and treat
 * Verified, Failed and Canceled as terminal states.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class VerificationMetricComparisonRule
{
    public string Key { get; set; } = string.Empty;
    public VerificationMetricDirection Direction { get; set; }
    public double AbsoluteTolerance { get; set; }
    public double RelativeTolerancePercent { get; set; }
    /// <summary>
    /// These wordings are used unless a rule sets its own.
    /// </summary>
    public string ImprovementText { get; set; } = "Improved";
    public string RegressionText { get; set; } = "Regressed";
    public string UnchangedText { get; set; } = "No meaningful change";

    /// <summary>
    /// Takes the larger of the absolute tolerance and the percentage of |before|, treating negative
    /// settings as 0. For example, absolute 2 and relative 5% give max(2, 5) = 5 for a before value
    /// of 100 and max(2, 1) = 2 for a before value of 20. A before value of 0 leaves only the
    /// absolute tolerance.
    /// </summary>
    public double GetEffectiveTolerance(double beforeValue)
    {
        var relativeDelta = Math.Abs(beforeValue) * Math.Max(0d, RelativeTolerancePercent) / 100d;
        return Math.Max(Math.Max(0d, AbsoluteTolerance), relativeDelta);
    }
}

public sealed class VerificationMetricSnapshot
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a snapshot can carry only a DisplayValue without a number.
    /// </summary>
    public double? NumericValue { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string DisplayValue { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = string.Empty;
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class VerifiedOptimizationMetricResult
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public VerificationMetricSnapshot? Before { get; set; }
    public VerificationMetricSnapshot? After { get; set; }
    public double? Delta { get; set; }
    public double? PercentChange { get; set; }
    public VerificationOutcome Outcome { get; set; }
    public string Summary { get; set; } = string.Empty;
    public VerificationMetricDirection Direction { get; set; }

    /// <summary>
    /// True only when both snapshots exist and both carry a number; a snapshot whose NumericValue
    /// is null does not count.
    /// </summary>
    public bool HasMeasuredBeforeAfter => Before?.NumericValue is not null && After?.NumericValue is not null;
}

public sealed class VerifiedOptimizationSession
{
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public VerifiedOptimizationDomain Domain { get; set; }
    public VerifiedOptimizationState State { get; set; }
    public string ActionId { get; set; } = string.Empty;
    public string ActionTitle { get; set; } = string.Empty;
    public string ActionSummary { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? BeforeCapturedAt { get; set; }
    public DateTimeOffset? ActionStartedAt { get; set; }
    public DateTimeOffset? ActionCompletedAt { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public bool ActionSucceeded { get; set; }
    public string ActionResultSummary { get; set; } = string.Empty;
    public string ActionResultDetail { get; set; } = string.Empty;
    public bool RestartRequired { get; set; }
    public bool RestartObserved { get; set; }
    public string RestartReason { get; set; } = string.Empty;
    public List<VerificationMetricSnapshot> BeforeMetrics { get; set; } = new();
    public List<VerificationMetricSnapshot> AfterMetrics { get; set; } = new();
    public List<VerifiedOptimizationMetricResult> MetricResults { get; set; } = new();
    public VerificationOutcome OverallOutcome { get; set; }
    public string VerificationSummary { get; set; } = string.Empty;
    public string VerificationDetail { get; set; } = string.Empty;
    public string SourceHistoryId { get; set; } = string.Empty;
    public string SourceHistoryType { get; set; } = string.Empty;

    /// <summary>
    /// These read the lists directly, so an empty list means no evidence of that kind.
    /// </summary>
    public bool HasBeforeEvidence => BeforeMetrics.Count > 0;
    public bool HasAfterEvidence => AfterMetrics.Count > 0;
    /// <summary>
    /// One measured pair is enough to make this true.
    /// </summary>
    public bool HasMeasuredComparison => MetricResults.Any(item => item.HasMeasuredBeforeAfter);
    public int ImprovedMetricCount => MetricResults.Count(item => item.Outcome == VerificationOutcome.Improved);
    public int RegressedMetricCount => MetricResults.Count(item => item.Outcome == VerificationOutcome.Regressed);
    /// <summary>
    /// Any state other than these three counts as still in progress.
    /// </summary>
    public bool IsTerminal => State is VerifiedOptimizationState.Verified or VerifiedOptimizationState.Failed or VerifiedOptimizationState.Canceled;
}
