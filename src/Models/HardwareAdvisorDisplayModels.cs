using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One row of the Hardware Upgrade Advisor's step lists (upgrade path, verification, findings).
/// </summary>
public sealed class SystemRecommendationItem
{
    public int StepNumber { get; set; }
    public int TotalSteps { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ValueText { get; set; } = string.Empty;
    public Brush? ValueColor { get; set; }
    public string StatusBadgeText { get; set; } = string.Empty;
    public bool IsAttentionItem { get; set; }
    public bool IsSuccessItem { get; set; }
    public bool IsInformationItem { get; set; }
    public bool HasValueText => !string.IsNullOrWhiteSpace(ValueText);
}

/// <summary>
/// One hardware track (storage, memory, CPU, GPU, chassis) in the candidate comparison list.
/// </summary>
public sealed class CandidateTrackGroup
{
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string StatusBadge { get; set; } = string.Empty;
}

/// <summary>
/// x:Bind display functions of the advisor's step lists.
/// </summary>
public static class AdvisorDisplayHelper
{
    public static string GetStepNumberText(int stepNumber) => stepNumber > 0 ? stepNumber.ToString() : "–";

    public static string GetTotalStepsText(int totalSteps) => totalSteps > 0 ? totalSteps.ToString() : "–";

    public static Visibility GetValueVisibility(bool hasValueText) => hasValueText ? Visibility.Visible : Visibility.Collapsed;
}
