/*
 * Builds two modal dialogs for the performance page and a row template for process lists. The
 * first dialog shows one process's risk score, split into CPU, memory, disk and handle/thread
 * parts, with buttons to open the file location or Task Manager. The second builds a diagnostic
 * report once, then lets the user copy or save that same text, so the clipboard and the file match
 * what is on screen. Every button writes its result into an info bar inside its own dialog.
 * Failures while building or showing the report go to both the page status and an error dialog.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Windows.ApplicationModel.DataTransfer;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// The template is parsed from a string each time this is called. The bindings are matched by
    /// property name against each item at runtime, so renaming CpuText, MemoryText, IoText, Name or
    /// ProcessId leaves that column blank instead of failing the build. The four Auto columns fit
    /// their content, and the star column gives Name whatever width is left. The default xmlns is
    /// what lets the parser resolve Grid and TextBlock.
    /// </summary>
    private static DataTemplate CreateProcessRowTemplate()
    {
        // XamlReader.Load returns object, so malformed markup throws when this method is called. A
        // root element other than DataTemplate fails the cast at the same point.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid ColumnSpacing=\"12\">" +
            "<Grid.ColumnDefinitions>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"*\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "</Grid.ColumnDefinitions>" +
            "<TextBlock Grid.Column=\"0\" Text=\"{Binding CpuText}\"/>" +
            "<TextBlock Grid.Column=\"1\" Text=\"{Binding MemoryText}\"/>" +
            "<TextBlock Grid.Column=\"2\" Text=\"{Binding IoText}\"/>" +
            "<TextBlock Grid.Column=\"3\" Text=\"{Binding Name}\"/>" +
            "<TextBlock Grid.Column=\"4\" Text=\"{Binding ProcessId}\"/>" +
            "</Grid>" +
            "</DataTemplate>");
    }

    /// <summary>
    /// Being async void, any exception from building or showing the dialog cannot be caught by the
    /// caller. The dialog reads the snapshot it is given and does not refresh it while open.
    /// </summary>
    private async void OpenRiskContribution(PerformanceProcessSnapshot process)
    {
        // One info bar is created first so both click handlers can report into it. It is added
        // last to the content, so each result appears below the buttons.
        var actionStatus = CreateInlineInfoBar("Process actions", "GalnoNor can verify the process and open its file location, or open Task Manager for deeper control.");

        var openFileLocationButton = new Button
        {
            Content = "Open File Location",
            Padding = new Thickness(12, 7, 12, 7)
        };

        openFileLocationButton.Click += (_, _) =>
        {
            // The lambda captures the snapshot, so it passes the id and name recorded when the
            // snapshot was taken. It does not look the process up again.
            TryOpenProcessFileLocation(process.ProcessId, process.Name, actionStatus);
        };

        var openTaskManagerButton = new Button
        {
            Content = "Open Task Manager",
            Padding = new Thickness(12, 7, 12, 7)
        };

        openTaskManagerButton.Click += (_, _) =>
        {
            TryOpenTaskManager(actionStatus);
        };

        ApplyGalnoNorPerformanceButtonBranding(openFileLocationButton, false);
        ApplyGalnoNorPerformanceButtonBranding(openTaskManagerButton, false);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(openFileLocationButton);
        actions.Children.Add(openTaskManagerButton);

        var content = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 16, 8),
            Children =
            {
                new TextBlock { Text = $"{process.RiskContributionScore}", FontSize = 19, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                new TextBlock { Text = ComputeRiskText(process), FontSize = 12, Opacity = 0.7 },
                MakeReasonBlock(ComputeRiskReasons(process)),
                MakeBreakdownRow("CPU cost", $"{process.CpuRiskScore}/35"),
                MakeBreakdownRow("Memory cost", $"{process.MemoryRiskScore}/35"),
                MakeBreakdownRow("Disk cost", $"{process.DiskRiskScore}/20"),
                MakeBreakdownRow("Handle and thread cost", $"{process.HandleThreadRiskScore}/10"),
                new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Title = "Point-in-time process diagnostic",
                    Message = "This ranks current system pressure using bounded process metrics. It does not diagnose historical causality or authorize remediation."
                },
                actions,
                actionStatus
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"{(string.IsNullOrWhiteSpace(process.DisplayName) ? process.Name : process.DisplayName)} · #{RiskRank(process)}",
            Content = content,
            CloseButtonText = "Close"
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);

        await dialog.ShowAsync();
    }

    /// <summary>
    /// The whole body sits inside one try block. An exception from building the report, laying out
    /// the dialog or showing it ends in the catch below and does not escape this async void
    /// handler.
    /// </summary>
    private async void DiagnosticReportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PageOperationStatus.ShowBusy(
                "Preparing Diagnostic Report",
                "Building the current read-only performance report from the latest snapshot, pressure analysis, incidents, and Action Center context.");

            // The report is built once, synchronously, after the busy status is set. Both buttons
            // and the text view read from this single result.
            var report = BuildCurrentDiagnosticReport();

            // Success is reported as soon as the report is built, before the dialog opens.
            PageOperationStatus.ShowSuccess(
                "Diagnostic report ready",
                "The current performance diagnostic report is ready to review, copy, or save.");

            var text = new TextBlock
            {
                Text = report.PlainText,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                FontSize = 12
            };

            var scroller = new ScrollViewer
            {
                Content = text,
                Height = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(12)
            };

            var textBorder = new Border
            {
                Background = GetCardBrush(),
                CornerRadius = new CornerRadius(8),
                Child = scroller
            };

            var copyButton = new Button { Content = "Copy Report", Padding = new Thickness(14, 8, 14, 8) };
            var saveButton = new Button { Content = "Save Report", Padding = new Thickness(14, 8, 14, 8) };
            PerformancePage.ApplyGalnoNorPerformanceButtonBranding(copyButton, false);
            PerformancePage.ApplyGalnoNorPerformanceButtonBranding(saveButton, true);

            // The info bar starts closed. Each handler sets its severity, title, message and
            // IsOpen, so the latest copy or save result replaces the one before it.
            var actionStatus = new InfoBar
            {
                IsOpen = false,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "Diagnostic report"
            };

            copyButton.Click += (_, _) =>
            {
                try
                {
                    var package = new DataPackage();
                    package.SetText(report.PlainText);
                    // Flush keeps the copied text on the clipboard after the app exits.
                    Clipboard.SetContent(package);
                    Clipboard.Flush();

                    actionStatus.Severity = InfoBarSeverity.Success;
                    actionStatus.Title = "Report copied";
                    actionStatus.Message = "The diagnostic report is now on the Windows clipboard.";
                    actionStatus.IsOpen = true;
                }
                catch (Exception ex)
                {
                    // A failure keeps Informational severity. Only the title and the exception
                    // message show that something went wrong.
                    actionStatus.Severity = InfoBarSeverity.Informational;
                    actionStatus.Title = "Copy failed";
                    actionStatus.Message = ex.Message;
                    actionStatus.IsOpen = true;
                }
            };

            saveButton.Click += (_, _) =>
            {
                try
                {
                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    // If the Documents path resolves to nothing, the report goes under a GalnoNor
                    // folder in local app data instead.
                    if (string.IsNullOrWhiteSpace(docs))
                    {
                        docs = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "GalnoNor");
                    }

                    var folder = System.IO.Path.Combine(docs, "GalnoNor Reports");
                    // CreateDirectory does nothing if the folder already exists, so saving more
                    // than once is fine.
                    System.IO.Directory.CreateDirectory(folder);

                    // The name uses local time down to the second. Two saves within the same
                    // second produce the same path, and WriteAllText then overwrites the earlier
                    // file.
                    var fileName = $"GalnoNor-Performance-Report-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                    var fullPath = System.IO.Path.Combine(folder, fileName);

                    System.IO.File.WriteAllText(fullPath, report.PlainText);

                    actionStatus.Severity = InfoBarSeverity.Success;
                    actionStatus.Title = "Report saved";
                    // The message shows the full saved path so the user can find the file.
                    actionStatus.Message = fullPath;
                    actionStatus.IsOpen = true;
                }
                catch (Exception ex)
                {
                    actionStatus.Severity = InfoBarSeverity.Informational;
                    // Errors from directory creation and from writing the file both end here,
                    // shown as the exception message.
                    actionStatus.Title = "Save failed";
                    actionStatus.Message = ex.Message;
                    actionStatus.IsOpen = true;
                }
            };

            var buttonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            buttonsRow.Children.Add(copyButton);
            buttonsRow.Children.Add(saveButton);

            var content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(0, 0, 16, 8),
                Children =
                {
                    new TextBlock
                    {
                        Text = report.Headline,
                        FontSize = 18,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = report.Summary,
                        FontSize = 12,
                        Opacity = 0.7,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new InfoBar
                    {
                        IsOpen = true,
                        IsClosable = false,
                        Severity = InfoBarSeverity.Informational,
                        Title = "Read-only diagnostic report",
                        Message = "This report may contain the computer name and running process names. Review the text before sharing it externally."
                    },
                    buttonsRow,
                    actionStatus,
                    textBorder
                }
            };

            // The outer ScrollViewer caps the whole dialog at 700 pixels. The inner one holds only
            // the report text at a fixed 420. Horizontal scrolling is disabled in both, so long
            // lines wrap instead.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "GalnoNor Performance Diagnostic Report",
                Content = new ScrollViewer
                {
                    Content = content,
                    MaxHeight = 700,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                },
                CloseButtonText = "Close"
            };

            ApplyGalnoNorPerformanceDialogBranding(dialog);

            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Errors are shown twice, as page status and as a dialog. The status stays visible
            // after the dialog closes.
            PageOperationStatus.ShowError("Could not build diagnostic report", ex.Message);
            await ShowErrorDialogAsync("Could not build diagnostic report", ex.Message);
        }
    }
}
