/*
 * Scan evidence is rolled up per category on top of the individual findings. A finding is
 * actionable only when it names a review target, and a category counts as actionable only through
 * its top finding.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class SmartScanCategorySummary
{
    public SmartScanFindingCategory Category { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public SmartScanCategoryState State { get; set; }
    public string Summary { get; set; } = string.Empty;
    public bool EvidenceAvailable { get; set; }
    public int FindingCount { get; set; }
    public int AttentionCount { get; set; }
    public int ObserveCount { get; set; }
    public int InformationCount { get; set; }
    public SmartScanFinding? TopFinding { get; set; }

    /// <summary>
    /// This is false when TopFinding is null, because a null bool? is not equal to true.
    /// </summary>
    public bool HasActionableFinding => TopFinding?.IsActionable == true;
}

public sealed class SmartScanFinding
{
    public string Id { get; set; } = string.Empty;
    public SmartScanFindingCategory Category { get; set; }
    public SmartScanFindingSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string ReviewTarget { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = string.Empty;
    public DateTimeOffset? EvidenceAt { get; set; }

    /// <summary>
    /// A review target that is whitespace only counts as absent.
    /// </summary>
    public bool IsActionable => !string.IsNullOrWhiteSpace(ReviewTarget);
}
