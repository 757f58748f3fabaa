/*
 * Runs a two-stage page flow. A scan builds a plan through the guided fix service and then
 * refreshes a performance baseline. A fix step applies the plan's selected, automatically
 * applicable actions after a confirmation dialog. The plan lives in one field shared by both
 * stages, so fixing does nothing until a scan has produced it. A busy flag, written only through
 * SetBusy, keeps scan and fix from overlapping and disables their buttons. Page text follows the
 * user's experience mode, and the remaining buttons hand off to other pages through the main
 * window.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class GuidedFixPage : Page
{
    /// <summary>
    /// Both services are created with the page and live as long as this page instance.
    /// </summary>
    private readonly GuidedFixService _service = new();
    private readonly PerformanceBaselineService _performanceBaselineService = new();
    /// <summary>
    /// Null until the first successful scan; each later scan replaces it, and the fix step works on
    /// this same object.
    /// </summary>
    private GuidedFixPlan? _plan;
    /// <summary>
    /// Checked at the start of scan and fix so a second click while work is running returns
    /// silently.
    /// </summary>
    private bool _busy;

    public GuidedFixPage()
    {
        InitializeComponent();
        // The summary is filled here so it shows at once, and again on Loaded, which also
        // reapplies the experience-mode text.
        RefreshBaselineSummary();
    }

    private void GuidedFixPage_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshExperiencePresentation();
        RefreshBaselineSummary();
    }

    private void RefreshExperiencePresentation()
    {
        // Loaded before ExperienceMode is read, so the labels below match the current mode.
        UserPreferenceService.Instance.EnsureLoaded();
        bool advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;
        ScanPageEyebrowText.Text = advanced ? "GALNONOR GUIDED DIAGNOSTICS" : "GALNONOR SMART SCAN";
        ScanPageTitleText.Text = advanced ? "Smart Scan & Guided Review" : "Scan Your PC";
        ScanPageSubtitleText.Text = advanced
            ? "Collect a shared assessment, inspect the evidence, and hand off each recommendation to the correct controlled action workflow."
            : "Start with a safe assessment. GalnoNor checks the evidence, explains what needs attention, and lets you decide what happens next.";
        ScanActionTitleText.Text = advanced ? "Collect Evidence Before Taking Action" : "Understand Your PC Before You Change It";
        ScanActionDetailText.Text = advanced
            ? "GalnoNor collects health, storage, cleanup, startup, memory, and supporting Windows evidence. Smart Scan itself remains read-only; changes happen only in explicit action workflows."
            : "GalnoNor checks health, storage, safe cleanup opportunity, startup load, memory, and supporting Windows evidence without applying fixes during the scan.";
        DetailedEvidenceButton.Content = advanced ? "Open Raw Scan Evidence" : "Detailed Scan Evidence";
        // Outside advanced mode the raw evidence button is hidden entirely, not just relabelled.
        DetailedEvidenceButton.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
    }


    private void RefreshBaselineSummary()
    {
        try
        {
            // Any exception from loading or reading the comparison lands in the catch below, which
            // shows placeholder text instead of failing the page.
            var comparison = _performanceBaselineService.LoadLatestComparison();
            var current = comparison.Current;
            if (current is null)
            {
                BaselineScoreText.Text = "—";
                BaselineRatingText.Text = "Not measured yet";
                BaselineDetailText.Text = "Run Full Scan to establish a transparent performance reference for this PC.";
                return;
            }

            BaselineScoreText.Text = current.Score.ToString();
            BaselineRatingText.Text = current.Rating;
            bool advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;
            // Advanced mode adds the confidence value; both modes show the score delta and capture
            // time.
            BaselineDetailText.Text = advanced
                ? $"{comparison.ScoreDeltaText} • {current.Confidence} confidence • captured {current.CapturedText}."
                : $"{comparison.ScoreDeltaText} • updated {current.CapturedText}.";
        }
        catch
        {
            BaselineScoreText.Text = "—";
            BaselineRatingText.Text = "Baseline unavailable";
            BaselineDetailText.Text = "Open PC Performance Baseline to review the saved evidence.";
        }
    }

    private void OpenBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToAdvancedTool("PerformanceBaseline");
    }

    /// <summary>
    /// Shortens text for display. Null or whitespace gives "unknown error". For example, "  disk
    /// error  " with maxLength 4 trims to "disk error" (10 characters), which is longer than 4, so
    /// the result is "disk…".
    /// </summary>
    private static string LimitText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown error";
        }

        string trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }


    /// <summary>
    /// The async void handler awaits BuildPlanAsync, which catches its own exceptions.
    /// </summary>
    private async void RunScanButton_Click(object sender, RoutedEventArgs e)
    {
        await BuildPlanAsync();
    }

    private async Task BuildPlanAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        // Hides the result and next-steps UI from any previous run before the new scan starts.
        ResultInfoBar.IsOpen = false;
        VerificationNextStepsCard.Visibility = Visibility.Collapsed;

        try
        {
            // The Progress<string> is created on the UI thread, so its callbacks post back to that
            // thread and may set StatusText directly.
            var progress = new Progress<string>(message => StatusText.Text = message);
            _plan = await _service.BuildPlanAsync(progress, CancellationToken.None);

            // The inner try makes a baseline failure show only a message. The plan from the
            // finished scan is still displayed below.
            try
            {
                StatusText.Text = "Scan complete. Measuring your PC Performance Baseline…";
                var baselineProgress = new Progress<string>(message => StatusText.Text = message);
                await _performanceBaselineService.CaptureAndCompareAsync(updateBaselineIfMissing: true, baselineProgress, CancellationToken.None);
                RefreshBaselineSummary();
            }
            catch (Exception baselineException)
            {
                BaselineRatingText.Text = "Baseline unavailable";
                BaselineDetailText.Text = "Scan completed, but the performance baseline could not be refreshed: " + LimitText(baselineException.Message, 120);
            }

            // _plan is assigned before the baseline step, so it is set here even if the baseline
            // refresh failed.
            ActionsList.ItemsSource = _plan.Actions;
            OverallText.Text = $"PC status: {_plan.ScanResult.OverallState} • {_plan.ScanResult.AttentionFindingCount} attention • {_plan.ScanResult.ObserveFindingCount} review";
            PlanSummaryText.Text = _plan.Actions.Count == 0
                ? "No recommended actions were found."
                : $"{_plan.AutomaticallyApplicableCount} safe action(s) available here • {_plan.ReviewRequiredCount} item(s) need individual review.";
            // Chooses singular or plural: 1 gives "1 recommendation", while 0 or 3 give "0
            // recommendations" or "3 recommendations".
            PlanCountText.Text = _plan.Actions.Count == 1 ? "1 recommendation" : $"{_plan.Actions.Count} recommendations";
            StatusText.Text = $"Scan completed at {_plan.ScanResult.ScannedAt:t}. Step 2: GalnoNor has explained the findings below. Choose only the actions you want to review or fix.";
            PlanCard.Visibility = Visibility.Visible;
            // The apply card appears only when the plan has at least one automatically applicable
            // action.
            ApplyCard.Visibility = _plan.AutomaticallyApplicableCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // If the service call itself throws, _plan keeps whatever plan an earlier scan
            // produced.
            ResultInfoBar.Severity = InfoBarSeverity.Error;
            ResultInfoBar.Title = "Guided scan failed";
            ResultInfoBar.Message = ex.Message;
            ResultInfoBar.IsOpen = true;
        }
        finally
        {
            // Runs on both success and failure, so the buttons are always re-enabled.
            SetBusy(false);
        }
    }

    private async void FixButton_Click(object sender, RoutedEventArgs e)
    {
        // Requires a finished scan; without a plan the click does nothing.
        if (_busy || _plan is null)
        {
            return;
        }

        // An action must be both automatically applicable and selected. If none are, an
        // informational message appears and no dialog opens.
        if (!_plan.Actions.Any(a => a.CanApplyAutomatically && a.IsSelected))
        {
            ResultInfoBar.Severity = InfoBarSeverity.Informational;
            ResultInfoBar.Title = "Nothing selected";
            ResultInfoBar.Message = "Select at least one safe action, or use Review for the other recommendations.";
            ResultInfoBar.IsOpen = true;
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels instead of applying.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Apply selected safe actions?",
            Content = "GalnoNor will apply only the selected safe cleanup actions. It will not empty the Recycle Bin, remove personal files, change startup apps, install drivers, uninstall programs, or run repair commands in this batch.",
            PrimaryButtonText = "Apply and Verify",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // Any result other than Primary, including Cancel, returns before busy is set or anything
        // is applied.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var progress = new Progress<string>(message => StatusText.Text = message);
            var result = await _service.ApplySelectedSafeActionsAsync(_plan, progress, CancellationToken.None);
            // Clearing ItemsSource first makes the list rebuild its items from the same
            // collection, so changes the service made to the actions become visible.
            ActionsList.ItemsSource = null;
            ActionsList.ItemsSource = _plan.Actions;

            // The banner severity comes from result.Success, and the text reports the remaining
            // cleanup size and the count of actions still needing review.
            ResultInfoBar.Severity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            ResultInfoBar.Title = result.VerificationResult;
            ResultInfoBar.Message = $"{result.VerificationDetail} Remaining recommended cleanup: {SmartScanService.FormatBytes(result.CleanupAfterBytes)}. {_plan.ReviewRequiredCount} recommendation(s) still require individual review.";
            ResultInfoBar.IsOpen = true;
            StatusText.Text = "Verification complete. Step 5: the result is recorded in History. Review remaining recommendations, open History, or return Home for the updated status.";
            // The next-steps card appears only after a completed apply; the next scan hides it
            // again.
            VerificationNextStepsCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ResultInfoBar.Severity = InfoBarSeverity.Error;
            ResultInfoBar.Title = "Guided fix failed";
            ResultInfoBar.Message = ex.Message;
            ResultInfoBar.IsOpen = true;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ReviewButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigates only when the button's Tag is a non-blank string, which is passed as the
        // review target.
        if (sender is Button button && button.Tag is string targetPage && !string.IsNullOrWhiteSpace(targetPage))
        {
            MainWindow.Current?.NavigateToSmartScanReviewTarget(targetPage);
        }
    }

    private void AdvancedScanButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToAdvancedTool("SmartScanDetails");
    }

    private void ViewHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToHistoryRecovery();
    }

    private void ReturnHomeButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToDashboard();
    }

    private void RegressionButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses reflection over the public methods of GuidedFixService, including those inherited
        // from object. It reports PASS when no method name contains "Driver", "Uninstall" or
        // "Startup", ignoring case. For example, a method named DisableStartupItem would give
        // REVIEW. Only names are checked, not method bodies.
        bool safe = typeof(GuidedFixService)
            .GetMethods()
            .All(m => !m.Name.Contains("Driver", StringComparison.OrdinalIgnoreCase)
                   && !m.Name.Contains("Uninstall", StringComparison.OrdinalIgnoreCase)
                   && !m.Name.Contains("Startup", StringComparison.OrdinalIgnoreCase));

        RegressionText.Text = safe
            ? "PASS — guided batch exposes safe cleanup only; all higher-impact work remains a review handoff."
            : "REVIEW — unexpected high-impact method detected in GuidedFixService.";
    }

    /// <summary>
    /// The single place that writes _busy. Progress here is the page's progress element, not the
    /// Progress&lt;string&gt; reporter type.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RunScanButton.IsEnabled = !busy;
        FixButton.IsEnabled = !busy;
        Progress.IsActive = busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void WhyButton_Click(object sender, RoutedEventArgs e)
    {
        // Shows an explanation only when the clicked button's Tag holds a GuidedFixAction; other
        // tags are ignored. It does not check the busy flag.
        if (sender is Button button && button.Tag is GuidedFixAction action)
        {
            await UniversalExplanationDialogService.ShowAsync(
                XamlRoot,
                UniversalExplanationService.Instance.FromGuidedFix(action));
        }
    }
}
