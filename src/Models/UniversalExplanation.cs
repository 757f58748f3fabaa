/*
 * One explanation card: what was found, why it matters, the recommendation and expected result,
 * risk and undo levels turned into labels, and the evidence source, time and lines.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class UniversalExplanation
{
    public string Title { get; set; } = string.Empty;
    public string WhatWeFound { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public string ExpectedResult { get; set; } = string.Empty;
    public UniversalRiskLevel RiskLevel { get; set; }
    /// <summary>
    /// Any level without its own arm reads "No system change".
    /// </summary>
    public string RiskText => RiskLevel switch
    {
        UniversalRiskLevel.Low => "Low risk",
        UniversalRiskLevel.Moderate => "Moderate risk",
        UniversalRiskLevel.High => "High risk",
        UniversalRiskLevel.ReviewRequired => "Review required",
        _ => "No system change"
    };
    public string RiskDetail { get; set; } = string.Empty;
    public UniversalUndoState UndoState { get; set; }
    /// <summary>
    /// Any undo state without its own arm reads "Not applicable".
    /// </summary>
    public string UndoText => UndoState switch
    {
        UniversalUndoState.Reversible => "Reversible",
        UniversalUndoState.GuidedRecovery => "Recovery path available",
        UniversalUndoState.NotReversible => "Not automatically reversible",
        UniversalUndoState.DependsOnAction => "Depends on the action",
        _ => "Not applicable"
    };
    public string UndoDetail { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = string.Empty;
    public DateTimeOffset? EvidenceAt { get; set; }
    /// <summary>
    /// Converts the stored offset to local time before formatting it with "g"; null reads
    /// "Observation time unavailable".
    /// </summary>
    public string EvidenceTimeText => EvidenceAt is { } value ? $"Observed {value.ToLocalTime():g}" : "Observation time unavailable";
    public List<string> EvidenceLines { get; set; } = new();
    public string ReviewTarget { get; set; } = string.Empty;
}
