/*
 * Holds the outcome of sorting driver recommendations into lifecycle states: one item per
 * recommendation, plus result-level status text. Every count property is recomputed from Items on
 * each read. The counts therefore always match whatever list is currently assigned, and each read
 * scans the whole list.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationLifecycleResult
{
    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public List<DriverRecommendationLifecycleItem> Items { get; set; } = new();

    /// <summary>
    /// Each state count matches one exact State value, so an item lands in at most one of the five
    /// state counts. Items holding any other state value are counted by none of them.
    /// </summary>
    public int ActiveCount => Items.Count(item => item.State == DriverRecommendationLifecycleState.Active);

    public int ChangedCount => Items.Count(item => item.State == DriverRecommendationLifecycleState.Changed);

    public int NeedsValidationCount => Items.Count(item => item.State == DriverRecommendationLifecycleState.NeedsValidation);

    public int ResolutionEvidenceCount => Items.Count(item => item.State == DriverRecommendationLifecycleState.ResolutionEvidence);

    public int ReturnedCount => Items.Count(item => item.State == DriverRecommendationLifecycleState.Returned);

    /// <summary>
    /// This count ignores State, so an item can be counted here and also in any one state count.
    /// </summary>
    public int CurrentOfferCount => Items.Count(item => item.IsCurrentOffer);
}

public sealed class DriverRecommendationLifecycleItem
{
    public DriverRecommendationLifecycleState State { get; set; }

    public DriverRecommendationResolutionConfidence Confidence { get; set; }

    public string DeviceName { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Evidence { get; set; } = string.Empty;

    public string NextStep { get; set; } = string.Empty;

    public string BadgeText { get; set; } = "ACTIVE";

    public string InstalledVersionText { get; set; } = "unknown";

    public string OfferedVersionText { get; set; } = "unknown";

    public bool IsCurrentOffer { get; set; }
}
