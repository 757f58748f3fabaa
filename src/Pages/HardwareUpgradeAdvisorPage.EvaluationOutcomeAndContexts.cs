/*
 * Reports candidate evaluation results and errors through one shared status InfoBar, fills the
 * full assessment view section by section, and defines small context classes that pair a candidate
 * with its evidence data and, for the confirmation contexts, UI controls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls.Primitives;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class HardwareUpgradeAdvisorPage : Page
    {
/// <summary>
/// Severity follows the verdict: CompatibleCandidateForReview gives Success, Rejected gives Error,
/// and any other verdict falls back to Informational; the message joins display and summary, e.g.
/// "Drive X: fits slot".
/// </summary>
private void ShowCandidateEvaluationOutcome(CandidateMatchReview review)
{
    AdvisorStatusInfoBar.Severity = review.Verdict switch
    {
        CandidateMatchVerdict.CompatibleCandidateForReview => InfoBarSeverity.Success,
        CandidateMatchVerdict.Rejected => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational
    };
    AdvisorStatusInfoBar.Title = review.VerdictText;
    AdvisorStatusInfoBar.Message = review.CandidateDisplay + ": " + review.DecisionSummary;
    AdvisorStatusInfoBar.IsOpen = true;
}

/// <summary>
/// Uses the same InfoBar as the outcome display, so it overwrites any verdict currently shown; only
/// the message varies, the title is fixed.
/// </summary>
private void ShowCandidateEvaluationError(string message)
{
    AdvisorStatusInfoBar.Severity = InfoBarSeverity.Error;
    AdvisorStatusInfoBar.Title = "Candidate not evaluated";
    AdvisorStatusInfoBar.Message = message;
    AdvisorStatusInfoBar.IsOpen = true;
}

/// <summary>
/// Each section renderer runs first, then the overall texts and findings are set, and only at the
/// end are the card and the whole panel made visible.
/// </summary>
private void RenderFullAssessment(HardwareUpgradeAdvisorResult result)
{
    RenderPerformanceEvidence(result.PerformanceEvidence);
    RenderCompatibilityReadiness(result);
    RenderCandidateRequirements(result);
    RenderCandidateSearchPackage(result);
    RenderCandidateDiscovery(result);
    RenderCandidateMatching(result);

    OverallOpportunityText.Text = result.OverallOpportunity;
    OverallSummaryText.Text = result.OverallSummary;
    OverallAssessmentCard.Visibility = Visibility.Visible;
    FindingsList.ItemsSource = result.Findings;
    FullAdvisorPanel.Visibility = Visibility.Visible;
}

/// <summary>
/// Init-only properties default to new empty instances, so a context built without setting one
/// never holds null for it.
/// </summary>
private sealed class EvidenceExtractionActionContext
{
    public CandidateDiscoveryItem Candidate { get; init; } = new CandidateDiscoveryItem();
    public CandidateEvidenceItem Evidence { get; init; } = new CandidateEvidenceItem();
    public CandidateEvidenceExtraction Extraction { get; init; } = new CandidateEvidenceExtraction();
}

private sealed class EvidenceConfirmationActionContext
{
    public CandidateDiscoveryItem Candidate { get; init; } = new CandidateDiscoveryItem();
    public CandidateEvidenceClaim Claim { get; init; } = new CandidateEvidenceClaim();
    /// <summary>
    /// Beyond data, this context holds controls; unless supplied, each is a fresh control that is
    /// not placed in any visual tree.
    /// </summary>
    public ComboBox GatePicker { get; init; } = new ComboBox();
    public CheckBox AttestationCheckBox { get; init; } = new CheckBox();
    public TextBlock StatusText { get; init; } = new TextBlock();
    public Button ConfirmButton { get; init; } = new Button();
}

private sealed class ClearEvidenceConfirmationActionContext
{
    public CandidateDiscoveryItem Candidate { get; init; } = new CandidateDiscoveryItem();
    public CandidateEvidenceGateConfirmation Confirmation { get; init; } = new CandidateEvidenceGateConfirmation();
    public TextBlock StatusText { get; init; } = new TextBlock();
    public Button ClearButton { get; init; } = new Button();
}
    }
}
