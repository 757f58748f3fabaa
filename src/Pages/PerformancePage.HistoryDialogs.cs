/*
 * Builds two modal dialogs on the performance page: one for saved performance samples with trend
 * and pressure summaries, and one for incident analytics and incident records. Each method
 * assembles a StackPanel of text blocks, info bars and cards in code. It wraps the panel in a
 * vertically scrolling ScrollViewer, applies the shared dialog branding, widens the dialog through
 * resource overrides, and then awaits ShowAsync. The history dialog asks the entitlement service
 * first. When the result is limited, it narrows the listed samples, changes captions and titles,
 * and adds a plan button that navigates to UpgradePage.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Services;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// Being async void, callers cannot await this method, and control returns to them at the
    /// ShowAsync await while the dialog stays open.
    /// </summary>
    private async void ShowPerformanceHistoryDialogAsync()
    {
        // Returns without showing anything while _busy is set; the incident dialog below has no
        // such check.
        if (_busy)
        {
            return;
        }

        var entitlement = _entitlementService.Evaluate(GalnoNorFeature.PerformanceHistory);
        // Take on the next line keeps the first entries in the order GetHistory returns them, so
        // that order decides which samples stay visible when limited.
        var fullHistory = _historyService.GetHistory(FullPerformanceHistorySamples);
        var visibleHistory = entitlement.IsLimited
            ? fullHistory.Take(FreePerformanceHistorySamples).ToList()
            : fullHistory;
        // The trend window is FreePerformanceHistorySamples when limited and 20 samples otherwise.
        var historyLimit = entitlement.IsLimited ? FreePerformanceHistorySamples : 20;

        // The trend summary is given fullHistory with historyLimit as its window, while the
        // pressure evaluation on the next line sees only the visible slice.
        var summary = _historyService.BuildTrendSummary(fullHistory, historyLimit, 5);
        var pressure = _pressureService.Evaluate(visibleHistory, 5);
        var panel = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 0, 22, 22)
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Performance History & Trends",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = "History is stored locally by GalnoNor. Manual refreshes are always saved; Live Monitor history is throttled so a new record is not written every few seconds.",
            FontSize = 12,
            Opacity = 0.68,
            TextWrapping = TextWrapping.Wrap
        });

        if (entitlement.IsLimited)
        {
            // visibleHistory is a Take of fullHistory, so it is never longer, and Math.Max only
            // keeps the count from going negative. For example, with 40 saved samples and a free
            // limit of 10, lockedSamples is 30 and the message mentions them; with 0 the extra
            // sentence is omitted.
            var lockedSamples = Math.Max(0, fullHistory.Count - visibleHistory.Count);
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "GalnoNor Free • Limited Performance History",
                Message = $"Free includes the {FreePerformanceHistorySamples} most recent saved performance samples. " +
                          $"GalnoNor Plus and Pro unlock up to {FullPerformanceHistorySamples} samples in this history view." +
                          (lockedSamples > 0 ? $" {lockedSamples} older saved sample{(lockedSamples == 1 ? string.Empty : "s")} are outside the Free history window." : string.Empty)
            });
        }

        // The pressure bar is added even when there are no samples, so it appears above the
        // empty-history notice as well.
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = GetPressureSeverity(pressure),
            Title = $"Pressure assessment: {pressure.OverallStatusText}",
            Message = pressure.OverallDetailText
        });

        // Emptiness is judged on the visible slice, so the metric grid, the free-space line and
        // the sample list are all skipped together.
        if (visibleHistory.Count == 0)
        {
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "No performance history yet",
                Message = "Refresh Performance or start Live Monitor to begin collecting local history."
            });
        }
        else
        {
            var metricsGrid = new Grid
            {
                ColumnSpacing = 8
            };

            // Five equal star columns, one per metric card; the first card has no Grid.SetColumn
            // call and stays in column 0 by default.
            for (var i = 0; i < 5; i++)
            {
                metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // When limited, this shows visible over saved, such as "10 / 40"; otherwise it shows
            // the summary's total and the trend-window count.
            metricsGrid.Children.Add(CreateHistoryMetricCard(
                "SAMPLES",
                entitlement.IsLimited ? $"{visibleHistory.Count} / {fullHistory.Count}" : summary.TotalSamples.ToString(),
                entitlement.IsLimited ? "Free-visible / saved" : $"{summary.WindowSamples} in trend window"));

            var avgCpu = CreateHistoryMetricCard("AVG CPU", $"{summary.AverageCpuPercent:0.0}%", summary.CpuTrendText);
            Grid.SetColumn(avgCpu, 1);
            metricsGrid.Children.Add(avgCpu);

            var peakCpu = CreateHistoryMetricCard("PEAK CPU", $"{summary.PeakCpuPercent:0.0}%", entitlement.IsLimited ? "Free history window" : "Recent trend window");
            Grid.SetColumn(peakCpu, 2);
            metricsGrid.Children.Add(peakCpu);

            var avgMemory = CreateHistoryMetricCard("AVG MEMORY", $"{summary.AverageMemoryPercent:0.0}%", summary.MemoryTrendText);
            Grid.SetColumn(avgMemory, 3);
            metricsGrid.Children.Add(avgMemory);

            var peakProcessIo = CreateHistoryMetricCard(
                "PEAK PROCESS I/O",
                PerformanceMonitorService.FormatBytesPerSecond(summary.PeakProcessIoBytesPerSecond),
                entitlement.IsLimited ? "Free history window" : "Recent trend window");
            Grid.SetColumn(peakProcessIo, 4);
            metricsGrid.Children.Add(peakProcessIo);

            panel.Children.Add(metricsGrid);

            // The pattern match skips this line when no free-space change is available. The sign
            // picks the word and Math.Abs gives the magnitude, so a change of -5 GB reads
            // "decreased by" followed by the formatted 5 GB.
            if (summary.FreeSpaceChangeBytes is long freeSpaceChange)
            {
                var direction = freeSpaceChange >= 0 ? "increased" : "decreased";
                panel.Children.Add(new TextBlock
                {
                    Text = $"System-drive free space {direction} by {PerformanceMonitorService.FormatBytes(Math.Abs(freeSpaceChange))} across the current trend window.",
                    FontSize = 12,
                    Opacity = 0.66,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = entitlement.IsLimited
                    ? $"Recent Samples • Free limit: {FreePerformanceHistorySamples}"
                    : "Recent Samples",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold
            });

            // One card per visible entry, in list order; when not limited, this is every entry
            // GetHistory returned.
            foreach (var entry in visibleHistory)
            {
                panel.Children.Add(CreateHistorySampleCard(entry));
            }
        }

        // A fixed width with horizontal scrolling disabled makes wrapped text fit the width;
        // vertical scrolling starts once the content exceeds 700.
        var scrollViewer = new ScrollViewer
        {
            Content = panel,
            Width = 1060,
            MaxHeight = 700,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // An empty PrimaryButtonText hides the primary button, so only a limited dialog can return
        // Primary.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = entitlement.IsLimited
                ? "GalnoNor Performance History • Free"
                : "GalnoNor Performance History",
            Content = scrollViewer,
            PrimaryButtonText = entitlement.IsLimited ? "View Plans" : string.Empty,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.None,
            Width = 1110,
            MinWidth = 1080,
            MaxWidth = 1140
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);
        // ContentDialog's template clamps its width to these theme resources, so Width alone would
        // be capped. Setting them after branding means these values are the ones in the dictionary
        // when the dialog is shown.
        dialog.Resources["ContentDialogMinWidth"] = 1080d;
        dialog.Resources["ContentDialogMaxWidth"] = 1140d;

        var result = await dialog.ShowAsync();
        if (entitlement.IsLimited && result == ContentDialogResult.Primary)
        {
            // The null-conditional call does nothing if the page has no Frame; "performance" is
            // passed as the navigation parameter.
            Frame?.Navigate(typeof(UpgradePage), "performance");
        }
    }


    /// <summary>
    /// Unlike the history dialog, this one has no busy check and no entitlement limit.
    /// </summary>
    private async void ShowIncidentHistoryDialogAsync()
    {
        var incidents = _incidentService.GetIncidents();
        // The analytics cover every incident returned, while the record list further down shows at
        // most 50 of them.
        var incidentInsights = _incidentAnalyticsService.Analyze(incidents);
        var panel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 16, 8)
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Incident Insights",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Summary of sustained-pressure incidents and recurring contributor patterns.",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        // A 2×2 layout: 7-day count at row 0 column 0, 30-day at row 0 column 1, top contributor
        // at row 1 column 0, CPU peak at row 1 column 1.
        var insightsGrid = new Grid
        {
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        insightsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        insightsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        insightsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        insightsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        insightsGrid.Children.Add(CreateIncidentInsightCard(
            "7-DAY INCIDENTS",
            incidentInsights.IncidentsLast7Days.ToString(),
            $"{PerformanceIncidentService.FormatDuration(incidentInsights.TotalDurationLast7Days)} total sustained pressure"));

        var insight30 = CreateIncidentInsightCard(
            "30-DAY INCIDENTS",
            incidentInsights.IncidentsLast30Days.ToString(),
            incidentInsights.IncidentsLast30Days == 0
                ? "No incidents in the last 30 days."
                : $"{PerformanceIncidentService.FormatDuration(incidentInsights.TotalDurationLast30Days)} total • avg {PerformanceIncidentService.FormatDuration(incidentInsights.AverageDurationLast30Days)}");
        Grid.SetColumn(insight30, 1);
        insightsGrid.Children.Add(insight30);

        // A blank or whitespace name shows "None". With a name, a count of 2 or more is labelled
        // recurring, and any lower count falls to the fixed "1 incident" text.
        var insightContributor = CreateIncidentInsightCard(
            "TOP CONTRIBUTOR",
            string.IsNullOrWhiteSpace(incidentInsights.MostFrequentContributorName) ? "None" : incidentInsights.MostFrequentContributorName,
            string.IsNullOrWhiteSpace(incidentInsights.MostFrequentContributorName)
                ? "No contributor history in the last 30 days."
                : incidentInsights.MostFrequentContributorCount30Days >= 2
                    ? $"{incidentInsights.MostFrequentContributorCount30Days} incidents in 30 days • recurring"
                    : "1 incident in 30 days • not recurring yet");
        Grid.SetRow(insightContributor, 1);
        insightsGrid.Children.Add(insightContributor);

        // A null peak time stands for "no peak", giving a dash and a notice. Otherwise the time
        // uses the "g" general short date and time format of the current culture.
        var insightPeak = CreateIncidentInsightCard(
            "HIGHEST CPU PEAK",
            incidentInsights.HighestCpuPeakAt is null ? "—" : $"{incidentInsights.HighestCpuPeakPercent:0.0}%",
            incidentInsights.HighestCpuPeakAt is null
                ? "No incident peak recorded."
                : $"Recorded {incidentInsights.HighestCpuPeakAt:g} • memory peak {incidentInsights.HighestMemoryPeakPercent:0.0}%");
        Grid.SetColumn(insightPeak, 1);
        Grid.SetRow(insightPeak, 1);
        insightsGrid.Children.Add(insightPeak);

        panel.Children.Add(insightsGrid);
        // Severity precedence: a recurring contributor gives Warning even when other cases would
        // apply; otherwise zero incidents in 30 days gives Informational, and any incident gives
        // Success.
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = incidentInsights.HasRecurringContributor
                ? InfoBarSeverity.Warning
                : incidentInsights.IncidentsLast30Days == 0
                    ? InfoBarSeverity.Informational
                    : InfoBarSeverity.Success,
            Title = incidentInsights.PatternTitle,
            Message = incidentInsights.PatternDetail
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Incident Records",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });

        // The emptiness test uses the full incident list, so the placeholder appears only when
        // nothing was returned at all.
        if (incidents.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No sustained performance incidents have been recorded yet.",
                FontSize = 13,
                Opacity = 0.68,
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            // Caps the rendered cards at the first 50 in the order GetIncidents returned them.
            foreach (var incident in incidents.Take(50))
            {
                panel.Children.Add(CreateIncidentHistoryCard(incident));
            }
        }

        var scrollViewer = new ScrollViewer
        {
            Content = panel,
            Width = 760,
            MaxHeight = 700,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Performance Incident History",
            Content = scrollViewer,
            CloseButtonText = "Close",
            Width = 800,
            MinWidth = 760,
            MaxWidth = 830
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);
        // These are the same width overrides as in the history dialog, sized for this narrower
        // 760-wide content.
        dialog.Resources["ContentDialogMinWidth"] = 760d;
        dialog.Resources["ContentDialogMaxWidth"] = 830d;

        // The result is ignored because Close is the only button.
        await dialog.ShowAsync();
    }
}
