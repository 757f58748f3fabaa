/*
 * Shows a performance baseline next to the latest capture for this PC. On load it renders the
 * newest stored comparison and measures automatically only when there is no current capture.
 * Normal captures and baseline resets both go through CaptureAsync, which replaces the shared
 * _comparison and re-renders. Render fills every panel from _comparison and falls back to
 * placeholder text when either side is missing. The regression button and the per-metric explain
 * buttons only report results and never change _comparison.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// System-performance baseline page with metric-level evidence,
/// captured history, and local regression proof.
/// </summary>
public sealed partial class PerformanceBaselinePage : Page
{
    private readonly PerformanceBaselineService _service = new();
    private readonly PerformanceBaselineRegressionHarnessService _regression = new();
    /// <summary>
    /// Starts as an empty comparison so it is never null; each history load or capture replaces it
    /// as a whole rather than changing it.
    /// </summary>
    private PerformanceBaselineComparison _comparison = new();

    public PerformanceBaselinePage()
    {
        InitializeComponent();
        Loaded += PerformanceBaselinePage_Loaded;
    }

    private async void PerformanceBaselinePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Renders stored history before any measuring, so a returning visit shows data at once and
        // skips an automatic capture.
        RefreshFromHistory();
        if (_comparison.Current == null)
        {
            await CaptureAsync(reset: false);
        }
    }

    private void RefreshFromHistory()
    {
        _comparison = _service.LoadLatestComparison();
        Render();
    }

    private void Render()
    {
        var baseline = _comparison.Baseline;
        var current = _comparison.Current;

        BaselineScoreText.Text = baseline?.ScoreText ?? "—";
        BaselineRatingText.Text = baseline?.Rating ?? "Capture to establish";

        CurrentScoreText.Text = current?.ScoreText ?? "—";
        CurrentRatingText.Text = current?.Rating ?? "No capture yet";
        // The delta is only shown when a current capture exists; with only a baseline it stays a
        // dash.
        ScoreDeltaText.Text = current == null ? "—" : _comparison.ScoreDeltaText;
        CurrentConfidenceText.Text = current?.Confidence ?? "—";
        CoverageText.Text = current == null
            ? "No evidence yet"
            : $"{current.EvidenceCoveragePercent:0}% of weighted evidence available";
        // Missing captures show as 0 instead of blank, so all three counters always show a number.
        ImprovedCountText.Text = (current?.ImprovedMetricCount ?? 0).ToString("N0");
        SimilarCountText.Text = (current?.SimilarMetricCount ?? 0).ToString("N0");
        AttentionCountText.Text = (current?.NeedsAttentionMetricCount ?? 0).ToString("N0");

        // A null source clears the category and metric lists instead of leaving rows from an
        // earlier render.
        CategoryItemsControl.ItemsSource = current?.Categories;
        MetricListView.ItemsSource = current?.Metrics;

        // Entitlement is checked again on every render, so history depth follows the plan at that
        // moment: 50 entries with full access, otherwise 5.
        var entitlement = FeatureEntitlementService.Instance.Evaluate(GalnoNorFeature.PerformanceBaseline);
        int requestedHistory = entitlement.HasFullAccess ? 50 : 5;
        HistoryListView.ItemsSource = _service.GetHistory(requestedHistory);
        PlanHistoryText.Text = entitlement.HasFullAccess
            ? "Plus/Pro • extended baseline history"
            : "Free • latest 5 captures • Plus unlocks extended history";
    }

    private async void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        await CaptureAsync(reset: false);
    }

    private async void ResetBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels; the baseline is reset only after
        // an explicit Primary choice.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Reset performance baseline?",
            Content = "GalnoNor will capture a new measured reference point. Existing capture history remains available; only the baseline used for future comparisons changes.",
            PrimaryButtonText = "Capture new baseline",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await CaptureAsync(reset: true);
        }
    }

    private async System.Threading.Tasks.Task CaptureAsync(bool reset)
    {
        // Stops repeat captures from this button while one is running; the finally block turns it
        // back on even when capturing fails.
        CaptureButton.IsEnabled = false;
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = InfoBarSeverity.Informational;
        StatusInfoBar.Title = reset ? "Capturing new baseline" : "Measuring this PC";
        StatusInfoBar.Message = "Collecting three timed performance samples…";

        try
        {
            // Created on the UI thread, so Progress<T> posts each service message back to that
            // thread before it sets the info bar text.
            var progress = new Progress<string>(message => StatusInfoBar.Message = message);
            _comparison = reset
                ? await _service.ResetBaselineAsync(progress)
                : await _service.CaptureAndCompareAsync(updateBaselineIfMissing: true, progress: progress);

            // Renders first, so the summary below describes the comparison that was just stored.
            Render();
            var current = _comparison.Current;
            StatusInfoBar.Severity = InfoBarSeverity.Success;
            StatusInfoBar.Title = reset ? "New baseline established" : "Performance capture complete";
            StatusInfoBar.Message = current == null
                ? "Capture completed."
                : $"Measured {current.Score}/100 ({current.Rating}) with {current.Confidence.ToLowerInvariant()} confidence. {_comparison.ScoreDeltaText}.";
        }
        catch (Exception exception)
        {
            // The assignment above never ran, so _comparison and the panels still hold the last
            // good result and only the info bar shows the error.
            GalnoNorDiagnosticLogService.LogException("PerformanceBaseline.Capture", exception, null);
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "Performance baseline could not be captured";
            StatusInfoBar.Message = exception.Message;
        }
        finally
        {
            CaptureButton.IsEnabled = true;
        }
    }

    private void RegressionButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread and leaves _comparison as it is; failures show as a
        // warning, not an error.
        var result = _regression.Run();
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = result.AllPassed ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        StatusInfoBar.Title = result.AllPassed ? $"Regression passed {result.Summary}" : $"Regression review {result.Summary}";
        StatusInfoBar.Message = result.AllPassed
            ? string.Join(" • ", result.Passed)
            : "Failed: " + string.Join(", ", result.Failed);
    }

    private async void MetricWhyButton_Click(object sender, RoutedEventArgs e)
    {
        // Each metric row's button carries its metric in Tag; a click without one does nothing.
        if (sender is not Button { Tag: PerformanceBaselineMetric metric })
            return;

        var explanation = UniversalExplanationService.Instance.FromPerformanceMetric(metric);
        await UniversalExplanationDialogService.ShowAsync(XamlRoot, explanation);
    }
}
