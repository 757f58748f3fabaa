/*
 * Summarises resolution checks over driver recommendations, each item carrying a resolution state,
 * a confidence and display text. All counts are computed from Items on each read.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationResolutionResult
{
    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public List<DriverRecommendationResolutionItem> Items { get; set; } = new();

    public int ResolutionEvidenceCount =>
        Items.Count(item => item.State == DriverRecommendationResolutionState.ResolutionEvidence);

    /// <summary>
    /// Four distinct states fold into this one count: offer disappeared, installed version changed
    /// while the offer is still present, offer changed, and match evidence changed.
    /// </summary>
    public int NeedsValidationCount =>
        Items.Count(item => item.State == DriverRecommendationResolutionState.OfferDisappeared ||
                            item.State == DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent ||
                            item.State == DriverRecommendationResolutionState.OfferChanged ||
                            item.State == DriverRecommendationResolutionState.MatchEvidenceChanged);

    public int ReturnedCount =>
        Items.Count(item => item.State == DriverRecommendationResolutionState.OfferReturned);

    public int StableCount =>
        Items.Count(item => item.State == DriverRecommendationResolutionState.Stable);
}

public sealed class DriverRecommendationResolutionItem
{
    /// <summary>
    /// A new item starts as Stable with a STABLE badge, so it counts toward StableCount until
    /// another state is assigned.
    /// </summary>
    public DriverRecommendationResolutionState State { get; set; } =
        DriverRecommendationResolutionState.Stable;

    public DriverRecommendationResolutionConfidence Confidence { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Evidence { get; set; } = string.Empty;

    public string NextStep { get; set; } = string.Empty;

    public string BadgeText { get; set; } = "STABLE";
}
