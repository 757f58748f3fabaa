/*
 * Runs and displays a PC scan on this page. A button click runs the scan service and shows its
 * progress messages, then stores the result in the shared ScanState. The result is drawn into the
 * status, storage, memory, category, finding and process panels, after which a performance
 * baseline comparison is captured. The constructor redraws any result already kept in ScanState,
 * so a new page instance shows the last scan without rescanning. The baseline card is refreshed at
 * construction, on Loaded and after each capture. Finding rows carry buttons whose Tag holds
 * either a review target string or the finding itself, which the click handlers read back.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.System;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class SmartScanPage : Page
{
    /// <summary>
    /// Each page instance owns its own service objects; only the scan result outlives the page,
    /// through ScanState.
    /// </summary>
    private readonly SmartScanService _scanService = new();
    private readonly PerformanceBaselineService _performanceBaselineService = new();

    public SmartScanPage()
    {
        InitializeComponent();
        RefreshBaselineSummary();

        // A result from an earlier scan is redrawn here, and the status line shows its capture
        // time in short general date format.
        if (Services.ScanState.LatestResult is not null)
        {
            RenderResult(Services.ScanState.LatestResult);
            StatusText.Text = $"Last scan: {Services.ScanState.LatestResult.ScannedAt:g}";
        }
    }

    /// <summary>
    /// Loaded runs each time the page enters the visual tree, so mode-dependent wording and the
    /// baseline card are reread rather than fixed at construction.
    /// </summary>
    private void SmartScanPage_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshExperiencePresentation();
        RefreshBaselineSummary();
    }

    private void RefreshExperiencePresentation()
    {
        // Preferences are loaded before ExperienceMode is read; any mode other than Advanced gets
        // the simpler wording and hides the evidence hint.
        UserPreferenceService.Instance.EnsureLoaded();
        bool advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;

        ScanEyebrowText.Text = advanced ? "GALNONOR DIAGNOSTIC WORKSPACE" : "GALNONOR SMART SCAN";
        ScanTitleText.Text = advanced ? "Smart Scan & Evidence" : "Scan Your PC";
        ScanSubtitleText.Text = advanced
            ? "Run the shared GalnoNor assessment, review normalized findings, and inspect the technical evidence before opening any change workflow."
            : "Start with a safe, read-only assessment. GalnoNor checks the evidence first, explains what it finds, and keeps every supported change under your control.";

        ScanWorkflowTitleText.Text = advanced
            ? "Collect Evidence Before Taking Action"
            : "Understand Your PC Before You Change It";
        ScanWorkflowDetailText.Text = advanced
            ? "Collect health, storage, cleanup, startup, memory, process, and Windows evidence into one shared assessment. No fixes are applied by Smart Scan itself."
            : "GalnoNor checks health, storage, cleanup opportunity, startup load, memory, and supporting Windows evidence—without applying fixes during the scan.";

        AdvancedEvidenceHintText.Visibility = advanced
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshBaselineSummary()
    {
        // Any exception from loading or comparing is swallowed and replaced with fallback text, so
        // a failing baseline store cannot stop the page from rendering.
        try
        {
            var comparison = _performanceBaselineService.LoadLatestComparison();
            var current = comparison.Current;

            // No current capture means nothing has been measured; the card shows a dash and
            // prompts the user to run Smart Scan.
            if (current is null)
            {
                ScanBaselineScoreText.Text = "—";
                ScanBaselineRatingText.Text = "Not measured yet";
                ScanBaselineDetailText.Text = "Complete Smart Scan to establish or refresh the 0–100 performance reference for this PC.";
                return;
            }

            ScanBaselineScoreText.Text = $"{current.Score}/100";
            ScanBaselineRatingText.Text = current.Rating;
            ScanBaselineDetailText.Text = $"{comparison.ScoreDeltaText} • {current.Confidence} confidence • captured {current.CapturedText}.";
        }
        catch
        {
            ScanBaselineScoreText.Text = "—";
            ScanBaselineRatingText.Text = "Baseline unavailable";
            ScanBaselineDetailText.Text = "Open PC Performance Baseline for detailed evidence.";
        }
    }

    private void OpenBaselineEvidenceButton_Click(object sender, RoutedEventArgs e)
    {
        Frame?.Navigate(typeof(PerformanceBaselinePage));
    }

    /// <summary>
    /// Trims and shortens a message for the status line. Null or blank input becomes "unknown
    /// error". Longer text keeps its first maxLength characters plus an ellipsis, so a
    /// 120-character message with maxLength 90 becomes 91 characters.
    /// </summary>
    private static string LimitText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown error";
        }

        var trimmed = value.Trim();
        return trimmed.Length <= maxLength
            ? trimmed
            : trimmed[..maxLength] + "…";
    }

    private async void RunScanButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, so a second click cannot start an
        // overlapping scan while this one is awaited.
        RunScanButton.IsEnabled = false;
        ScanProgress.Visibility = Visibility.Visible;
        ScanProgress.IsActive = true;
        try
        {
            // Progress<T> posts its callbacks through the context captured here on the UI thread,
            // so a message can arrive after RunAsync returns. The flag drops such late messages so
            // they cannot overwrite the status set afterwards.
            bool scanFinished = false;
            var progress = new Progress<string>(message =>
            {
                if (!scanFinished)
                    StatusText.Text = message;
            });
            var result = await _scanService.RunAsync(progress);
            scanFinished = true;
            // The result is stored and rendered before the baseline step, so it is kept and
            // visible even if the baseline capture fails.
            Services.ScanState.LatestResult = result;
            RenderResult(result);

            string baselineNote = string.Empty;
            // Baseline failure is caught on its own. The scan still reports completion, and the
            // status line only gains a short reason cut to 90 characters by LimitText.
            try
            {
                StatusText.Text = "Smart Scan complete. Measuring your PC Performance Baseline…";
                var baselineProgress = new Progress<string>(message =>
                {
                    StatusText.Text = message;
                });
                await _performanceBaselineService.CaptureAndCompareAsync(
                    updateBaselineIfMissing: true,
                    progress: baselineProgress);
                // Reloads the comparison after the capture so the card shows this measurement.
                RefreshBaselineSummary();
                baselineNote = " Performance baseline updated.";
            }
            catch (Exception baselineEx)
            {
                baselineNote = " Baseline was not updated: " + LimitText(baselineEx.Message, 90);
            }

            // Example: a 12.34-second scan with a successful capture reads "Scan completed in 12.3
            // seconds. Performance baseline updated."
            StatusText.Text = $"Scan completed in {result.Duration.TotalSeconds:0.0} seconds.{baselineNote}";
        }
        catch (Exception ex)
        {
            // Only errors from the scan, storing or rendering reach here; this message is shown in
            // full, without LimitText.
            StatusText.Text = "Scan failed: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, stopping the spinner and re-enabling the button.
            ScanProgress.IsActive = false;
            ScanProgress.Visibility = Visibility.Collapsed;
            RunScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each sub-renderer clears its panel before adding rows, so drawing a second result replaces
    /// the first instead of appending to it.
    /// </summary>
    private void RenderResult(SmartScanResult result)
    {
        RenderOverallAssessment(result);
        RenderCategorySummaries(result);

        SystemValueText.Text = result.ComputerName;
        SystemDetailText.Text = result.OperatingSystem;

        string storageFree = SmartScanService.FormatBytes(result.SystemDriveFreeBytes);
        string storageTotal = SmartScanService.FormatBytes(result.SystemDriveTotalBytes);
        // The Recycle Bin note is added only when it holds bytes; zero leaves the detail line
        // without it.
        string recycleBinNote = result.RecycleBinBytes > 0
            ? " • " + SmartScanService.FormatBytes(result.RecycleBinBytes) + " Recycle Bin optional"
            : string.Empty;

        StorageValueText.Text = $"{storageFree} free";
        StorageDetailText.Text = $"{storageTotal} system drive • {result.SystemDriveFreePercent:0}% free • {SmartScanService.FormatBytes(result.CleanupRecommendedBytes)} recommended safe cleanup{recycleBinNote}";

        StartupValueText.Text = $"{result.StartupItemCount} items";
        StartupDetailText.Text = "Enabled startup entries detected across supported Windows startup locations.";

        string memoryTotal = SmartScanService.FormatBytes(result.TotalMemoryBytes);
        string memoryAvailable = SmartScanService.FormatBytes(result.AvailableMemoryBytes);
        MemoryText.Text = $"{result.MemoryUsedPercent:0}% used • {memoryAvailable} available of {memoryTotal}";

        RenderFindings(result);
        RenderProcesses(result);
    }

    private void RenderOverallAssessment(SmartScanResult result)
    {
        // Any state not listed, including values outside the enum, shows "Healthy".
        OverallStatusText.Text = result.OverallState switch
        {
            SmartScanOverallState.Attention => "Attention needed",
            SmartScanOverallState.Observe => "Review recommended",
            SmartScanOverallState.Healthy => "Healthy",
            SmartScanOverallState.Incomplete => "Assessment incomplete",
            _ => "Healthy"
        };

        OverallSummaryText.Text = result.OverallSummary;
    }

    private void RenderCategorySummaries(SmartScanResult result)
    {
        CategorySummariesPanel.Children.Clear();

        foreach (var category in result.CategorySummaries)
        {
            string state = category.State switch
            {
                SmartScanCategoryState.Attention => "Attention",
                SmartScanCategoryState.Observe => "Observe",
                SmartScanCategoryState.Information => "Information",
                SmartScanCategoryState.Healthy => "Healthy",
                _ => "Not available"
            };

            var row = new StackPanel
            {
                Spacing = 3
            };

            row.Children.Add(new TextBlock
            {
                Text = $"{category.DisplayName} — {state}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            row.Children.Add(new TextBlock
            {
                Text = category.Summary,
                Opacity = 0.72,
                TextWrapping = TextWrapping.Wrap
            });

            CategorySummariesPanel.Children.Add(row);
        }

        // The placeholder is added after the loop, which added nothing when the list is empty.
        if (result.CategorySummaries.Count == 0)
        {
            CategorySummariesPanel.Children.Add(new TextBlock
            {
                Text = "No category summaries were produced.",
                Opacity = 0.72,
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    private void RenderFindings(SmartScanResult result)
    {
        RecommendationsPanel.Children.Clear();

        foreach (var finding in result.Findings)
        {
            // Attention maps to an Error bar, Observe to Warning, and every other severity to
            // Informational.
            InfoBarSeverity severity = finding.Severity switch
            {
                SmartScanFindingSeverity.Attention => InfoBarSeverity.Error,
                SmartScanFindingSeverity.Observe => InfoBarSeverity.Warning,
                _ => InfoBarSeverity.Informational
            };

            var infoBar = new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = severity,
                Title = finding.Title,
                Message = finding.Summary
            };

            // Only actionable findings get a review button; its Tag carries the review target
            // string that ReviewFindingButton_Click reads back.
            if (finding.IsActionable)
            {
                var reviewButton = new Button
                {
                    Content = "Review " + finding.ReviewTarget,
                    Tag = finding.ReviewTarget
                };
                reviewButton.Click += ReviewFindingButton_Click;
                infoBar.ActionButton = reviewButton;
            }

            var solutionStack = new StackPanel { Spacing = 6 };
            solutionStack.Children.Add(infoBar);

            // The Tag holds the whole finding, so FindingWhyButton_Click can hand it to the
            // explanation service without a lookup.
            var whyButton = new Button
            {
                Content = "Why? + Evidence",
                Tag = finding,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            whyButton.Click += FindingWhyButton_Click;
            solutionStack.Children.Add(whyButton);

            RecommendationsPanel.Children.Add(solutionStack);
        }

        // With no findings, one InfoBar stands in. It is a warning titled as incomplete when the
        // overall state is Incomplete, and a success bar otherwise; both show the overall summary.
        if (result.Findings.Count == 0)
        {
            RecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = result.OverallState == SmartScanOverallState.Incomplete
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Success,
                Title = result.OverallState == SmartScanOverallState.Incomplete
                    ? "Assessment incomplete"
                    : "No review findings",
                Message = result.OverallSummary
            });
        }
    }

    private void ReviewFindingButton_Click(object sender, RoutedEventArgs e)
    {
        // Non-string or blank tags are ignored, and nothing happens if MainWindow.Current is null.
        if (sender is Button { Tag: string target } && !string.IsNullOrWhiteSpace(target))
        {
            MainWindow.Current?.NavigateToSmartScanReviewTarget(target);
        }
    }

    private void RenderProcesses(SmartScanResult result)
    {
        ProcessesPanel.Children.Clear();

        foreach (var process in result.TopMemoryProcesses)
        {
            ProcessesPanel.Children.Add(new TextBlock
            {
                Text = $"{process.Name} " +
                       $"(PID {process.ProcessId}) — " +
                       SmartScanService.FormatBytes(process.WorkingSetBytes),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // An empty TopMemoryProcesses adds no rows in the loop, so only this placeholder line is
        // shown.
        if (!result.TopMemoryProcesses.Any())
        {
            ProcessesPanel.Children.Add(new TextBlock
            {
                Text = "No process snapshot is available.",
                Opacity = 0.72,
                TextWrapping = TextWrapping.Wrap
            });
        }
    }


    private async void FindingWhyButton_Click(object sender, RoutedEventArgs e)
    {
        // The finding comes from the Tag set in RenderFindings; the dialog is anchored to this
        // page's XamlRoot.
        if (sender is Button { Tag: SmartScanFinding finding })
        {
            await UniversalExplanationDialogService.ShowAsync(
                XamlRoot,
                UniversalExplanationService.Instance.FromSmartScan(finding));
        }
    }
}
