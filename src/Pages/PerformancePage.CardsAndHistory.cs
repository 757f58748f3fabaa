/*
 * Builds the code-generated cards, status text and history dialog for the performance page, and
 * assembles its diagnostic report. Most card builders stack a small accent label, a bold value and
 * a faded detail line in a StackPanel inside a rounded Border. The history button loads saved
 * history, shows four summary cards and up to six recent sample cards in a branded ContentDialog,
 * then logs the visit. BuildContributorStatus and GetCurrentPressureSeverity read the page's
 * latest offender and pressure assessments. BuildCurrentDiagnosticReport runs incidents through
 * analytics, the action center and the recommendation service before the report service combines
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Logging;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// Starts Windows Task Manager and reports the outcome in the given InfoBar. UseShellExecute
    /// lets the shell resolve the bare file name. Success only means Process.Start did not throw;
    /// it does not confirm that a window appeared.
    /// </summary>
    private static void TryOpenTaskManager(InfoBar actionStatus)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "taskmgr.exe",
                UseShellExecute = true
            });

            actionStatus.Severity = InfoBarSeverity.Success;
            actionStatus.Title = "Task Manager opened";
            actionStatus.Message = "Use Windows Task Manager if you want to inspect or manage the process further.";
            actionStatus.IsOpen = true;
        }
        catch (Exception ex)
        {
            // A launch failure is shown as Informational rather than an error, and the exception
            // text becomes the message the user reads.
            actionStatus.Severity = InfoBarSeverity.Informational;
            actionStatus.Title = "Task Manager could not open";
            actionStatus.Message = ex.Message;
            actionStatus.IsOpen = true;
        }
    }

    /// <summary>
    /// Card for combined figures over a group of processes. CPU uses the "0.0" format, so 12.345
    /// becomes "12.3% CPU"; the decimal separator follows the current culture. Memory and sample
    /// I/O byte counts go through PerformanceMonitorService.FormatBytes.
    /// </summary>
    private static Border CreateAggregateImpactCard(
        string label,
        ProcessAggregateMetrics metrics)
    {
        var content = new StackPanel
        {
            Spacing = 4
        };

        content.Children.Add(CreateProcessDetailLabel(label));

        content.Children.Add(new TextBlock
        {
            Text = $"{metrics.CombinedCpuPercent:0.0}% CPU",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = PerformanceMonitorService.FormatBytes(metrics.CombinedWorkingSetBytes) + " memory",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = PerformanceMonitorService.FormatBytes(metrics.CombinedSampleIoBytes) + " sample I/O",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        // CountText is shown as given, in the smallest and faintest line under the figures.
        content.Children.Add(new TextBlock
        {
            Text = metrics.CountText,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(11),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Same layout as CreateProcessDetailCard, with a smaller value font (16 instead of 19),
    /// slightly less padding and a marginally stronger detail opacity.
    /// </summary>
    private static Border CreateProcessIntelligenceCard(
        string label,
        string value,
        string detail)
    {
        var content = new StackPanel
        {
            Spacing = 4
        };

        content.Children.Add(CreateProcessDetailLabel(label));

        content.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(11),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Joins whichever publisher fields are present, in the order company, product, version. Null,
    /// empty and whitespace-only fields are skipped. For example, company "A", blank product and
    /// version "1.2" give "A • Version 1.2". If all three are blank, a fixed fallback sentence is
    /// returned, so the result is never empty.
    /// </summary>
    private static string BuildPublisherDetail(ProcessIntelligenceResult intelligence)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(intelligence.CompanyName))
        {
            parts.Add(intelligence.CompanyName);
        }

        if (!string.IsNullOrWhiteSpace(intelligence.ProductName))
        {
            parts.Add(intelligence.ProductName);
        }

        if (!string.IsNullOrWhiteSpace(intelligence.FileVersion))
        {
            parts.Add($"Version {intelligence.FileVersion}");
        }

        return parts.Count == 0
            ? "Publisher/product metadata unavailable."
            : string.Join(" • ", parts);
    }

    /// <summary>
    /// Describes how the named process relates to the latest offender assessment. Processes are
    /// matched by name alone, ignoring case, so every process that shares that name gets the same
    /// text.
    /// </summary>
    private string BuildContributorStatus(string processName)
    {
        // No assessment yet, so neither contributor can be checked.
        if (_latestOffenderAssessment is null)
        {
            return "Contributor analysis is not available yet.";
        }

        bool isCpuContributor =
            _latestOffenderAssessment.CpuContributor is not null &&
            string.Equals(
                _latestOffenderAssessment.CpuContributor.ProcessName,
                processName,
                StringComparison.OrdinalIgnoreCase);

        bool isMemoryContributor =
            _latestOffenderAssessment.MemoryContributor is not null &&
            string.Equals(
                _latestOffenderAssessment.MemoryContributor.ProcessName,
                processName,
                StringComparison.OrdinalIgnoreCase);

        // When the process leads both CPU and memory, the combined message leaves out the numbers.
        // The single-resource branches below include them.
        if (isCpuContributor && isMemoryContributor)
        {
            return "Likely recurring CPU and memory contributor in the current session. " +
                   "This indicates repeated correlation with pressure, not proof that the process is harmful.";
        }

        if (isCpuContributor)
        {
            // The null-forgiving operator is sound here because isCpuContributor is true only when
            // CpuContributor is non-null.
            var candidate = _latestOffenderAssessment.CpuContributor!;

            // Example: seen 8 of 12 window samples, averaging 23.46 and peaking at 71.0 reads
            // "seen in 8/12 samples • avg 23.5% CPU • peak 71.0% CPU."
            return
                $"Likely recurring CPU contributor • " +
                $"seen in {candidate.SeenSampleCount}/{candidate.WindowSampleCount} samples • " +
                $"avg {candidate.AverageCpuPercent:0.0}% CPU • " +
                $"peak {candidate.PeakCpuPercent:0.0}% CPU. " +
                "This is correlation, not proof of causation.";
        }

        if (isMemoryContributor)
        {
            var candidate = _latestOffenderAssessment.MemoryContributor!;

            return
                $"Likely recurring memory contributor • " +
                $"seen in {candidate.SeenSampleCount}/{candidate.WindowSampleCount} samples • " +
                $"avg {candidate.AverageMemoryPercent:0.0}% of RAM • " +
                $"peak {candidate.PeakMemoryPercent:0.0}% of RAM. " +
                "This is correlation, not proof of causation.";
        }

        return "Not currently identified as a recurring likely contributor.";
    }

    /// <summary>
    /// Maps the stored pressure level to an InfoBar severity in the same way as
    /// GetPressureSeverity. The difference is that a missing assessment yields Informational
    /// instead of being dereferenced.
    /// </summary>
    private InfoBarSeverity GetCurrentPressureSeverity()
    {
        if (_latestPressure is null)
        {
            return InfoBarSeverity.Informational;
        }

        // SustainedHigh and Elevated both map to Warning. Normal maps to Success. BriefSpike and
        // any unlisted level fall back to Informational.
        return _latestPressure.OverallLevel switch
        {
            PerformancePressureLevel.SustainedHigh => InfoBarSeverity.Warning,
            PerformancePressureLevel.Elevated => InfoBarSeverity.Warning,
            PerformancePressureLevel.BriefSpike => InfoBarSeverity.Informational,
            PerformancePressureLevel.Normal => InfoBarSeverity.Success,
            _ => InfoBarSeverity.Informational
        };
    }

    /// <summary>
    /// The largest of the label/value/detail cards: the value uses 19-point type and the card has
    /// 12 units of padding.
    /// </summary>
    private static Border CreateProcessDetailCard(
    string label,
    string value,
    string detail)
    {
        var content = new StackPanel
        {
            Spacing = 4
        };

        content.Children.Add(CreateProcessDetailLabel(label));

        content.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.55,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),

            Child = content
        };
    }

    /// <summary>
    /// Shared heading line for the process cards, drawn in the opaque accent color that the history
    /// cards, the dialog heading and primary buttons also use. A new brush is created on every
    /// call.
    /// </summary>
    private static TextBlock CreateProcessDetailLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(
                Windows.UI.Color.FromArgb(
                    255,
                    0,
                    210,
                    255))
        };
    }

    /// <summary>
    /// Async void click handler that shows saved performance history. The button is disabled for
    /// the whole load-and-show sequence so that repeated clicks cannot open a second load or
    /// dialog. The finally block turns it back on after success, cancellation of the dialog or any
    /// failure.
    /// </summary>
    private async void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            HistoryButton.IsEnabled = false;

            // A new history service is created on every click, so the dialog always reflects what
            // LoadAsync returns at that moment. Nothing is cached on the page.
            var historyService = new PerformanceMonitorHistoryService();

            var history = await historyService.LoadAsync();

            // Newest timestamp among the recent samples. An empty list gives a null DateTime?
            // rather than calling Max, which would throw on an empty sequence.
            var newest = history.RecentSamples.Count > 0
                ? history.RecentSamples.Max(x => x.CapturedAt)
                : new DateTime?();

            var content = new StackPanel
            {
                Spacing = 12
            };

            content.Children.Add(new TextBlock
            {
                Text = "Lightweight local Performance history. Values shown here come only from previously collected history samples and longer-interval health events.",
                TextWrapping = TextWrapping.Wrap
            });

            var summaryGrid = new Grid
            {
                ColumnSpacing = 10
            };

            // Four star-sized columns of equal width, one for each summary card placed below.
            for (int i = 0; i < 4; i++)
            {
                summaryGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }

            var recentCard = CreateHistoryMetricCard(
                "RECENT SAMPLES",
                history.RecentSamples.Count.ToString(),
                "Up to one hour of falling-window monitor history.");

            Grid.SetColumn(recentCard, 0);

            summaryGrid.Children.Add(recentCard);

            var longCard = CreateHistoryMetricCard(
                "LONG-RUN SAMPLES",
                history.LongRun.SampleCount.ToString(),
                "Compact rolling aggregates across longer-run history.");

            Grid.SetColumn(longCard, 1);

            summaryGrid.Children.Add(longCard);

            var eventsCard = CreateHistoryMetricCard(
                "EVENTS",
                history.Events.Count.ToString(),
                "Ending occurrences of elevated health states.");

            Grid.SetColumn(eventsCard, 2);

            summaryGrid.Children.Add(eventsCard);

            var latestCard = CreateHistoryMetricCard(
                "NEWEST SAMPLE",
                newest.HasValue
                    ? newest.Value.ToString("g")
                    : "Unavailable",
                "Newest saved recent-history timestamp.");

            Grid.SetColumn(latestCard, 3);

            summaryGrid.Children.Add(latestCard);

            content.Children.Add(summaryGrid);

            var samplesPanel = new StackPanel
            {
                Spacing = 10
            };

            // Only the six most recent samples become cards, newest first. With 40 saved samples,
            // only the latest six appear, while the summary card above still counts all 40.
            foreach (var sample in history.RecentSamples
                .OrderByDescending(x => x.CapturedAt)
                .Take(6))
            {
                samplesPanel.Children.Add(CreateHistorySampleCard(sample));
            }

            content.Children.Add(samplesPanel);

            // Setting XamlRoot to the page's root is what lets a WinUI ContentDialog attach to
            // this window. The ScrollViewer caps the content at 620 units tall, so long history
            // scrolls instead of growing the dialog.
            var dialog = new ContentDialog
            {
                Title = "Performance history",
                Content = new ScrollViewer
                {
                    MaxHeight = 620,
                    Content = content
                },
                PrimaryButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            // The accessible name is set only on systems that pass this OS version check. Any
            // exception it raises is discarded so that the dialog still opens.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 21390))
            {
                try
                {
                    AutomationProperties.SetName(
                        dialog,
                        "Performance history");
                }
                catch
                {
                }
            }

            // Branding runs after Title is set, because it reads the title string and replaces it
            // with a styled header.
            ApplyGalnoNorPerformanceDialogBranding(dialog);

            await dialog.ShowAsync();

            // This log entry is written only after the dialog closes, because ShowAsync is awaited
            // first.
            InAppLogService.LogAction(
                "Performance.History",
                "Viewed persisted lightweight Performance history.");
        }
        catch (Exception ex)
        {
            // Failures from loading, building or showing the dialog end here. They are logged only
            // and nothing is shown to the user.
            InAppLogService.LogError(
                "Performance.History",
                "Could not load Performance history.",
                ex);
        }
        finally
        {
            HistoryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Summary card for the history dialog. It builds its accent label inline with the same font
    /// size, weight and color as CreateProcessDetailLabel, uses 10 units of padding, and does not
    /// wrap the value.
    /// </summary>
    private static Border CreateHistoryMetricCard(
                string label,
                string value,
                string detail)
    {
        var content = new StackPanel
        {
            Spacing = 4
        };

        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(
                Windows.UI.Color.FromArgb(
                    255,
                    0,
                    210,
                    255))
        });

        content.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Card for one saved sample: a header row with the capture time, source and process count,
    /// followed by a row of five equal metric cells.
    /// </summary>
    private static Border CreateHistorySampleCard(
                PerformanceHistoryEntry entry)
    {
        var content = new StackPanel
        {
            Spacing = 7
        };

        var columns = new Grid
        {
            ColumnSpacing = 12
        };

        // The star column takes the timestamp and source text. The auto column sizes to fit the
        // process-count text on the right.
        columns.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        columns.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        columns.Children.Add(new TextBlock
        {
            Text = $"{entry.CapturedAt:g} — {entry.Source}",
            FontWeight = FontWeights.SemiBold
        });

        // Despite the variable name, this text shows the sample's process count.
        var age = new TextBlock
        {
            Text = $"{entry.ProcessCount} processes",
            FontSize = 11,
            Opacity = 0.58
        };

        Grid.SetColumn(age, 1);

        columns.Children.Add(age);

        content.Children.Add(columns);

        var grid = new Grid
        {
            ColumnSpacing = 8
        };

        for (int i = 0; i < 5; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // The CPU cell has no Grid.SetColumn call, so it stays in the default column 0. Its detail
        // reads, for example, "Top: name 41.0%", or a fallback when no top process name was saved.
        grid.Children.Add(CreateSmallMetric(
            "CPU",
            $"{entry.CpuUsagePercent:0.0}%",
            string.IsNullOrWhiteSpace(entry.TopCpuProcessName)
                ? "Top process unavailable"
                : $"Top: {entry.TopCpuProcessName} {entry.TopCpuProcessPercent:0.0}%"));

        // The memory detail names the top process without a figure. Its byte size appears in the
        // TOP MEMORY cell at column 4.
        var memory = CreateSmallMetric(
            "MEMORY",
            $"{entry.MemoryUsedPercent:0.0}%",
            string.IsNullOrWhiteSpace(entry.TopMemoryProcessName)
                ? "Top process unavailable"
                : "Top: " + entry.TopMemoryProcessName);

        Grid.SetColumn(memory, 1);

        grid.Children.Add(memory);

        // Combined process I/O rate, with read and write rates beneath it, each formatted by
        // FormatBytesPerSecond.
        var io = CreateSmallMetric(
            "PROCESS I/O",
            PerformanceMonitorService.FormatBytesPerSecond(
                entry.ProcessIoBytesPerSecond),
            $"R {PerformanceMonitorService.FormatBytesPerSecond(entry.ProcessReadBytesPerSecond)} • " +
            $"W {PerformanceMonitorService.FormatBytesPerSecond(entry.ProcessWriteBytesPerSecond)}");

        Grid.SetColumn(io, 2);

        grid.Children.Add(io);

        var disk = CreateSmallMetric(
            "DRIVE FREE",
            PerformanceMonitorService.FormatBytes(entry.SystemDriveFreeBytes),
            "System drive");

        Grid.SetColumn(disk, 3);

        grid.Children.Add(disk);

        var topMemoryBytes = CreateSmallMetric(
            "TOP MEMORY",
            PerformanceMonitorService.FormatBytes(entry.TopMemoryProcessBytes),
            string.IsNullOrWhiteSpace(entry.TopMemoryProcessName)
                ? "Unavailable"
                : entry.TopMemoryProcessName);

        Grid.SetColumn(topMemoryBytes, 4);

        grid.Children.Add(topMemoryBytes);

        content.Children.Add(grid);

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(9),
            Background = GetCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Compact metric cell used inside the history sample cards. It takes the subtler background
    /// from GetSubtleCardBrush, so it stands out against the card it sits in.
    /// </summary>
    private static Border CreateSmallMetric(
                string label,
                string value,
                string detail)
    {
        var content = new StackPanel
        {
            Spacing = 3
        };

        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Opacity = 0.60
        });

        content.Children.Add(new TextBlock
        {
            Text = value,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.50,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = GetSubtleCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Same level-to-severity mapping as GetCurrentPressureSeverity, for a caller-supplied
    /// assessment. The pressure argument must not be null.
    /// </summary>
    private static InfoBarSeverity GetPressureSeverity(PerformancePressureAssessment pressure)
    {
        return pressure.OverallLevel switch
        {
            PerformancePressureLevel.SustainedHigh => InfoBarSeverity.Warning,
            PerformancePressureLevel.Elevated => InfoBarSeverity.Warning,
            PerformancePressureLevel.BriefSpike => InfoBarSeverity.Informational,
            PerformancePressureLevel.Normal => InfoBarSeverity.Success,
            _ => InfoBarSeverity.Informational
        };
    }

    /// <summary>
    /// Builds the diagnostic report from current page state. The order matters because each step
    /// consumes the one before it: incidents feed analytics, both feed the action summary with the
    /// latest snapshot, the summary feeds the recommendation, and the report service takes all of
    /// them together.
    /// </summary>
    private GalnoNor.Optimizer.Models.PerformanceDiagnosticReport BuildCurrentDiagnosticReport()
    {
        var incidents = _incidentService.GetIncidents();

        var analytics = _incidentAnalyticsService.Analyze(incidents);

        var actionSummary = _actionCenterService.Build(
            analytics,
            incidents,
            _latestSnapshot);

        ProcessIntelligenceResult? representativeIntelligence = null;

        // Cached process intelligence is reused only if a contributor is currently observed and
        // the cached process ID and name, ignoring case, both match the representative process.
        // Otherwise null is passed, so the recommendation cannot draw on metadata about a
        // different process, for example after a process ID is reused.
        if (_actionCenterIntelligence is not null &&
            actionSummary.ContributorCurrentlyObserved &&
            actionSummary.RepresentativeProcessId == _actionCenterIntelligenceProcessId &&
            actionSummary.RepresentativeProcessName.Equals(
                _actionCenterIntelligenceProcessName,
                StringComparison.OrdinalIgnoreCase))
        {
            representativeIntelligence = _actionCenterIntelligence;
        }

        var recommendation = _actionRecommendationService.Build(
            actionSummary,
            representativeIntelligence);

        return _diagnosticReportService.Build(
            _latestSnapshot,
            _latestPressure,
            _latestOffenderAssessment,
            incidents,
            analytics,
            actionSummary,
            recommendation);
    }

/// <summary>
/// Opaque dark card fill, the same color as the branded dialog background. A fresh brush is
/// returned on each call, so no brush instance is shared between cards.
/// </summary>
static Brush GetCardBrush()
{
    return new SolidColorBrush(
        Color.FromArgb(
            255,
            13,
            26,
            39));
}

    /// <summary>
    /// Applies the page's dark dialog look. This is an instance method because it reads the page's
    /// Resources for button styles.
    /// </summary>
    void ApplyGalnoNorPerformanceDialogBranding(
    ContentDialog dialog)
    {
        dialog.Background =
            new SolidColorBrush(
                Color.FromArgb(
                    255,
                    13,
                    26,
                    39));

        dialog.Foreground =
            new SolidColorBrush(
                Color.FromArgb(
                    255,
                    246,
                    250,
                    253));

        dialog.BorderBrush =
            new SolidColorBrush(
                Color.FromArgb(
                    255,
                    27,
                    58,
                    82));

        dialog.BorderThickness =
            new Thickness(1);

        dialog.CornerRadius =
            new CornerRadius(14);

        // Each button style is assigned only when the lookup produces a Style, so the dialog keeps
        // its default buttons for any key that is absent or of another type.
        if (Resources[
            "RfDialogPrimaryButton"] is Style primaryStyle)
        {
            dialog.PrimaryButtonStyle =
                primaryStyle;
        }

        if (Resources[
            "RfDialogSecondaryButton"] is Style secondaryStyle)
        {
            dialog.SecondaryButtonStyle =
                secondaryStyle;
        }

        if (Resources[
            "RfDialogCloseButton"] is Style closeStyle)
        {
            dialog.CloseButtonStyle =
                closeStyle;
        }

        // Replaces a plain string title with a two-line header: a small spaced accent heading
        // above the title in larger type. A title that is already an element is left unchanged, so
        // applying the branding again to the same dialog does not wrap the header twice.
        if (dialog.Title is string title)
        {
            var content =
                new StackPanel
                {
                    Spacing = 3
                };

            content.Children.Add(
                new TextBlock
                {
                    Text =
                        "GALNONOR PERFORMANCE",

                    FontSize = 10,

                    FontWeight =
                        FontWeights.SemiBold,

                    CharacterSpacing = 80,

                    Foreground =
                        new SolidColorBrush(
                            Color.FromArgb(
                                255,
                                0,
                                210,
                                255))
                });

            content.Children.Add(
                new TextBlock
                {
                    Text = title,

                    FontSize = 20,

                    FontWeight =
                        FontWeights.SemiBold,

                    Foreground =
                        new SolidColorBrush(
                            Color.FromArgb(
                                255,
                                246,
                                250,
                                253)),

                    TextWrapping =
                        TextWrapping.Wrap
                });

            dialog.Title = content;
        }
    }

    /// <summary>
    /// Colors a button for the dark theme. A primary button gets the accent fill and border with
    /// dark text. Any other button gets a dark fill, light text and the same border color as the
    /// branded dialog.
    /// </summary>
    static void ApplyGalnoNorPerformanceButtonBranding(
    Button button,
    bool primary = false)
    {
        button.Background =
            new SolidColorBrush(
                primary
                    ? Color.FromArgb(
                        255,
                        0,
                        210,
                        255)
                    : Color.FromArgb(
                        255,
                        16,
                        34,
                        49));

        button.Foreground =
            new SolidColorBrush(
                primary
                    ? Color.FromArgb(
                        255,
                        7,
                        17,
                        28)
                    : Color.FromArgb(
                        255,
                        246,
                        250,
                        253));

        button.BorderBrush =
            new SolidColorBrush(
                primary
                    ? Color.FromArgb(
                        255,
                        0,
                        210,
                        255)
                    : Color.FromArgb(
                        255,
                        27,
                        58,
                        82));

        button.BorderThickness =
            new Thickness(1);

        button.CornerRadius =
            new CornerRadius(8);

        button.FontWeight =
            FontWeights.SemiBold;
    }

    /// <summary>
    /// Looks up the app's secondary card theme brush. If that key is missing or does not hold a
    /// Brush, it falls back to the page's own card fill, so small metric cells always get a
    /// background.
    /// </summary>
    static Brush GetSubtleCardBrush()
    {
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(
            "CardBackgroundFillColorSecondaryBrush",
            out var value) &&
            value is Brush brush)
        {
            return brush;
        }

        return GetCardBrush();
    }
}
