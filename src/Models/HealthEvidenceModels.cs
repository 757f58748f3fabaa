namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Freshness, comparison and persistence labels for the evidence behind a System Health result.
/// </summary>
public sealed class HealthEvidenceIntelligenceResult
{
    public List<HealthEvidenceItem> Evidence { get; set; } = new();
    public string FreshnessSummary { get; set; } = "Evidence freshness unavailable";
    public string ComparisonLabel { get; set; } = string.Empty;
    public string TrendLabel { get; set; } = string.Empty;
    public string ConfidenceLabel { get; set; } = string.Empty;
    public bool EvidenceChangedSinceLastScan { get; set; }
    public int PersistentProblemCount { get; set; }
    public string PersistentProblemSummary { get; set; } = string.Empty;
    public bool WaitingForRestart { get; set; }
}

public sealed class HealthEvidenceItem
{
    public string Area { get; set; } = string.Empty;
    public string StateText { get; set; } = string.Empty;
    public DateTimeOffset? EvidenceAt { get; set; }
    /// <summary>
    /// Null when the evidence time is unknown.
    /// </summary>
    public TimeSpan? Age { get; set; }
    public EvidenceFreshnessState Freshness { get; set; } = EvidenceFreshnessState.Unavailable;
    public string Detail { get; set; } = string.Empty;
}
