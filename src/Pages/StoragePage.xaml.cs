/*
 * Runs a page that measures local storage use on the system drive and shows physical-drive health.
 * A storage analyzer service takes the measurements, and a history service records results and
 * builds reports. On load the page shows the drive summary, loads the latest history entry and
 * queries drive health. The analyze button starts a cancellable scan whose progress reports fill
 * the progress panel; when it finishes, the page renders the results, records a history entry and
 * picks one recommendation. The fields _isScanning and _acceptStorageProgress control button
 * states and drop late progress updates, while _latestHistoryEntry decides whether report copy and
 * save can run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using WindowsColor = Windows.UI.Color;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class StoragePage : Page
{
    /// <summary>
    /// Both services are created per page instance; every scan, drive-health query and report goes
    /// through these two objects.
    /// </summary>
    private readonly StorageAnalyzerService _storageService = new();
    private readonly StorageAnalysisHistoryService _historyService = new();

    /// <summary>
    /// Stays null until history returns an entry or a scan is recorded; the copy and save handlers
    /// return early while it is null.
    /// </summary>
    private StorageAnalysisHistoryEntry? _latestHistoryEntry;
    /// <summary>
    /// Exists only while a scan runs: it is created per click and disposed and cleared in that
    /// scan's finally block, which is why the cancel handler uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Written only by SetScanningState, so this flag and the enabled state of the buttons stay in
    /// step.
    /// </summary>
    private bool _isScanning;
    /// <summary>
    /// Kept separate from _isScanning because Progress&lt;T&gt; posts reports asynchronously;
    /// clearing it on cancel or completion drops reports still queued, so they cannot overwrite the
    /// final or canceled display.
    /// </summary>
    private bool _acceptStorageProgress;

    /// <summary>
    /// Initializes the StoragePage and its GalnoNor UI components.
    /// </summary>
    public StoragePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The summary is drawn synchronously before any await, so the drive card fills at once;
    /// history and drive health then load in sequence.
    /// </summary>
    private async void StoragePage_Loaded(object sender, RoutedEventArgs e)
    {
        RenderDriveSummary(_storageService.GetSystemDriveSummary());
        _latestHistoryEntry = await _historyService.GetLatestAsync();
        UpdateReportButtons();
        await RefreshDriveHealthAsync();
    }

    private async void AnalyzeStorageButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a scan would replace _scanCancellation and lose the token of the
        // running scan, so it is ignored.
        if (_isScanning)
        {
            return;
        }

        // A fresh source is needed per scan because the previous one is disposed in the finally
        // block below.
        _scanCancellation = new CancellationTokenSource();
        SetScanningState(true);

        _acceptStorageProgress = true;
        PageOperationStatus.ShowBusy(
            "Analyzing storage",
            "GalnoNor is scanning the selected local storage categories. No files will be changed.");

        StorageStatusInfoBar.IsOpen = true;
        StorageStatusInfoBar.Severity = InfoBarSeverity.Informational;
        StorageStatusInfoBar.Title = "Storage analysis running";
        StorageStatusInfoBar.Message = "GalnoNor is scanning common local storage categories. No files will be changed.";

        // Progress<T> created on the UI thread posts each callback back to that thread, so the
        // handler can set control properties directly.
        var progress = new Progress<StorageScanProgress>(update =>
        {
            // Drops reports that arrive after cancel was clicked or after the result returned.
            if (!_acceptStorageProgress || !_isScanning)
            {
                return;
            }

            StorageProgressPanel.Visibility = Visibility.Visible;
            StorageProgressStageText.Text = update.Stage;
            StorageProgressDetailText.Text = update.Detail;
            StorageProgressBar.Value = update.Percent;
            StorageProgressPercentText.Text = $"{update.Percent:N0}%";

            // For example, stage "Scanning" with detail "Downloads" gives "Scanning • Downloads";
            // a blank detail leaves just "Scanning".
            var operationDetail = string.IsNullOrWhiteSpace(update.Detail)
                ? update.Stage
                : update.Stage + " • " + update.Detail;

            PageOperationStatus.ShowBusy("Analyzing storage", operationDetail);
        });

        try
        {
            var result = await _storageService.AnalyzeAsync(progress, _scanCancellation.Token);
            // Turned off right after the await, so queued reports cannot replace the "Analysis
            // complete" values set below.
            _acceptStorageProgress = false;

            RenderAnalysis(result);
            // The stored entry becomes the report source. UpdateReportButtons still sees
            // _isScanning as true here, so the report buttons turn on only when the finally block
            // calls SetScanningState(false).
            _latestHistoryEntry = await _historyService.AddAsync(result);
            UpdateReportButtons();
            RenderRecommendation(result);

            // Only the Low space state turns the result into a warning; every other state counts
            // as success.
            StorageStatusInfoBar.Severity =
                result.SystemDrive.SpaceState == StorageSpaceState.Low
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Success;

            StorageStatusInfoBar.Title =
                result.SystemDrive.SpaceState == StorageSpaceState.Low
                    ? "Storage analysis complete • low free space"
                    : "Storage analysis complete";

            StorageStatusInfoBar.Message =
                result.ScannedCategorySizeText + " was measured across the selected local categories. This is usage analysis, not automatically recoverable space.";

            StorageProgressStageText.Text = "Analysis complete";
            StorageProgressDetailText.Text = $"Completed {result.CompletedAt.ToLocalTime():g}";
            // Forces the bar to full whatever the last accepted report said.
            StorageProgressBar.Value = 100;
            StorageProgressPercentText.Text = "100%";

            PageOperationStatus.ShowSuccess("Storage analysis complete", StorageStatusInfoBar.Message);
        }
        catch (OperationCanceledException)
        {
            // Reached when the service observes the token cancelled by
            // CancelStorageScanButton_Click; the panel is hidden instead of left part-filled.
            _acceptStorageProgress = false;
            StorageStatusInfoBar.IsOpen = true;
            StorageStatusInfoBar.Severity = InfoBarSeverity.Warning;
            StorageStatusInfoBar.Title = "Storage analysis canceled";
            StorageStatusInfoBar.Message = "GalnoNor stopped the analysis. No files were changed.";
            StorageProgressStageText.Text = "Canceled";
            StorageProgressDetailText.Text = "The scan was stopped by the user.";
            StorageProgressPanel.Visibility = Visibility.Collapsed;

            PageOperationStatus.ShowInfo(
                "Storage analysis canceled",
                "GalnoNor stopped the analysis. No files were changed.");
        }
        catch (Exception exception)
        {
            _acceptStorageProgress = false;
            StorageStatusInfoBar.IsOpen = true;
            StorageStatusInfoBar.Severity = InfoBarSeverity.Error;
            StorageStatusInfoBar.Title = "Storage analysis failed";
            StorageStatusInfoBar.Message = exception.Message;
            StorageProgressPanel.Visibility = Visibility.Collapsed;

            PageOperationStatus.ShowError("Storage analysis failed", exception.Message);
        }
        finally
        {
            // Runs for success, cancel and failure alike. Clearing the source means a later cancel
            // click finds nothing to cancel, and the next scan creates its own.
            _acceptStorageProgress = false;
            SetScanningState(false);
            _scanCancellation?.Dispose();
            _scanCancellation = null;
        }
    }

    /// <summary>
    /// Turning off progress first and disabling the button stops further updates and repeated
    /// cancels; the UI only shows "canceled" once the scan's await throws.
    /// </summary>
    private void CancelStorageScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isScanning)
        {
            return;
        }

        _acceptStorageProgress = false;
        CancelStorageScanButton.IsEnabled = false;
        PageOperationStatus.ShowInfo(
            "Canceling storage analysis",
            "GalnoNor is stopping the current read-only storage scan.");
        _scanCancellation?.Cancel();
    }

    private async void RefreshDriveHealthButton_Click(object sender, RoutedEventArgs e)
    {
        // Drive health is also queried as part of a scan, so manual refresh is blocked meanwhile.
        if (_isScanning)
        {
            return;
        }

        await RefreshDriveHealthAsync();
    }

    /// <summary>
    /// The query gets no cancellation token and is not blocked by a running scan; a scan can
    /// therefore start while it is awaited.
    /// </summary>
    private async Task RefreshDriveHealthAsync()
    {
        RefreshDriveHealthButton.IsEnabled = false;
        PageOperationStatus.ShowBusy(
            "Refreshing drive health",
            "Querying Windows physical-drive health.");
        DriveHealthNoteText.Text = "Querying Windows physical-drive health...";

        try
        {
            // The service returns the drive list together with a note text shown under it.
            var (drives, note) = await _storageService.GetPhysicalDriveHealthAsync(CancellationToken.None);
            PhysicalDrivesList.ItemsSource = drives;
            DriveHealthNoteText.Text = note;
            PageOperationStatus.Clear();
        }
        catch (Exception exception)
        {
            PageOperationStatus.ShowError("Drive-health refresh failed", exception.Message);
            PhysicalDrivesList.ItemsSource = null;
            DriveHealthNoteText.Text = "Drive-health query failed: " + exception.Message;
        }
        finally
        {
            // Re-enabled only if no scan started while the query ran, matching what
            // SetScanningState(true) set.
            RefreshDriveHealthButton.IsEnabled = !_isScanning;
        }
    }

    /// <summary>
    /// Replaces all result lists, including drive health, with the values captured by this scan.
    /// </summary>
    private void RenderAnalysis(StorageAnalysisResult result)
    {
        RenderDriveSummary(result.SystemDrive);
        StorageCategoriesList.ItemsSource = result.Categories;

        LargestFilesList.ItemsSource = result.LargestFiles;
        // The empty-state text shows only when the scan found no large files.
        NoLargeFilesText.Visibility =
            result.LargestFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        PhysicalDrivesList.ItemsSource = result.PhysicalDrives;
        DriveHealthNoteText.Text = result.DriveHealthNote;
    }

    /// <summary>
    /// Used both for the quick summary at load and for the scan result's drive data.
    /// </summary>
    private void RenderDriveSummary(StorageDriveSummary drive)
    {
        SystemDriveNameText.Text = drive.DriveName;
        SystemDriveFileSystemText.Text = string.IsNullOrWhiteSpace(drive.FileSystem)
            ? "File system unavailable"
            : drive.FileSystem;
        FreeSpaceText.Text = drive.FreeText;
        // FreePercent is formatted to one decimal place, so 12.345 shows as "12.3% free".
        FreePercentText.Text = $"{drive.FreePercent:N1}% free";
        UsedSpaceText.Text = drive.UsedText;
        UsedPercentText.Text = drive.UsedPercentText;
        SpaceStatusText.Text = drive.StateText;
        TotalCapacityText.Text = drive.TotalText + " total";
    }

    private void SetScanningState(bool scanning)
    {
        // Set first because UpdateReportButtons below reads _isScanning.
        _isScanning = scanning;
        AnalyzeStorageButton.IsEnabled = !scanning;
        CancelStorageScanButton.IsEnabled = scanning;
        RefreshDriveHealthButton.IsEnabled = !scanning;
        StorageHistoryButton.IsEnabled = !scanning;
        UpdateReportButtons();

        // The progress bar is reset only when a scan starts; at the end it keeps its last values.
        if (scanning)
        {
            StorageProgressPanel.Visibility = Visibility.Visible;
            StorageProgressBar.Value = 0;
            StorageProgressPercentText.Text = "0%";
        }
    }

    private async void StorageHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Reads at most 20 recent entries each time the dialog opens.
        var entries = await _historyService.GetRecentAsync(20);
        var panel = new StackPanel { Spacing = 10 };

        if (entries.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No storage analysis history has been recorded yet.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (var entry in entries)
            {
                var result = entry.Result;
                // Picks the category with the most bytes; FirstOrDefault gives null when the entry
                // has no categories, which selects the fallback text.
                var topCategory = result.Categories
                    .OrderByDescending(item => item.SizeBytes)
                    .FirstOrDefault();
                var topCategoryText = topCategory is null
                    ? "No category data"
                    : $"Largest scanned category: {topCategory.Name} • {topCategory.SizeText}";

                panel.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(WindowsColor.FromArgb(255, 16, 34, 49)),
                    BorderBrush = new SolidColorBrush(WindowsColor.FromArgb(255, 27, 58, 82)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = $"{entry.CompletedAt.ToLocalTime():g} • " +
                               $"{result.SystemDrive.FreeText} free • {result.SystemDrive.StateText}\n" +
                               $"{result.ScannedCategorySizeText} measured • {topCategoryText}",
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }

        // The dialog needs the page's XamlRoot to know which window to show in.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "GalnoNor Storage Analysis History",
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                Content = panel
            },
            CloseButtonText = "Close"
        };
        // Branding replaces the string title with a styled panel, so it must run after Title is
        // set.
        ApplyGalnoNorStorageDialogBranding(dialog);

        await dialog.ShowAsync();
    }

    private void CopyStorageReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a history entry exists.
        if (_latestHistoryEntry is null)
        {
            return;
        }

        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(_historyService.BuildReport(_latestHistoryEntry));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

        StorageStatusInfoBar.IsOpen = true;
        StorageStatusInfoBar.Severity = InfoBarSeverity.Success;
        StorageStatusInfoBar.Title = "Storage report copied";
        StorageStatusInfoBar.Message = "The latest storage analysis report was copied to the clipboard.";
    }

    private async void SaveStorageReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestHistoryEntry is null)
        {
            return;
        }

        try
        {
            // The history service picks the location and returns the path, which is then shown in
            // the message.
            var path = await _historyService.SaveReportAsync(_latestHistoryEntry);
            StorageStatusInfoBar.IsOpen = true;
            StorageStatusInfoBar.Severity = InfoBarSeverity.Success;
            StorageStatusInfoBar.Title = "Storage report saved";
            StorageStatusInfoBar.Message = "Saved to: " + path;
        }
        catch (Exception exception)
        {
            StorageStatusInfoBar.IsOpen = true;
            StorageStatusInfoBar.Severity = InfoBarSeverity.Error;
            StorageStatusInfoBar.Title = "Could not save storage report";
            StorageStatusInfoBar.Message = exception.Message;
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The path comes from the button's Tag; buttons without a non-blank string Tag do nothing.
        if (sender is not Button button || button.Tag is not string path || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // A deleted folder becomes a readable error message instead of Explorer opening some
            // other location.
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("The folder is no longer available.");
            }

            // The path is wrapped in quotes so Explorer receives paths with spaces as one
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + path + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            ShowStorageActionError("Could not open folder", exception.Message);
        }
    }

    private void ShowFileInFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string path || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file is no longer available.", path);
            }

            // The "/select," argument makes Explorer open the parent folder with the file
            // highlighted.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            ShowStorageActionError("Could not show file in folder", exception.Message);
        }
    }

    /// <summary>
    /// Only one message is shown. Unhealthy drives come first, then Low free space, then Watch, and
    /// otherwise a healthy message; each branch returns.
    /// </summary>
    private void RenderRecommendation(StorageAnalysisResult result)
    {
        var largestCategory = result.Categories
            .OrderByDescending(item => item.SizeBytes)
            .FirstOrDefault();

        // A drive counts if HealthStatus is not "Healthy" or OperationalStatus lacks "OK" (both
        // case-insensitive). A drive with "Healthy" and "Degraded" still counts.
        var unhealthyDrives = result.PhysicalDrives.Count(
            drive => !drive.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) ||
                     !drive.OperationalStatus.Contains("OK", StringComparison.OrdinalIgnoreCase));

        StorageRecommendationInfoBar.IsOpen = true;

        if (unhealthyDrives > 0)
        {
            StorageRecommendationInfoBar.Severity = InfoBarSeverity.Warning;
            StorageRecommendationInfoBar.Title = "Drive-health review recommended";
            // The plural suffix gives "1 physical drive" but "2 physical drives".
            StorageRecommendationInfoBar.Message =
                $"Windows reports {unhealthyDrives} physical drive" + (unhealthyDrives == 1 ? "" : "s") +
                " outside the normal Healthy / OK state. Review the Physical Drive Health section before making storage changes.";
            return;
        }

        if (result.SystemDrive.SpaceState == StorageSpaceState.Low)
        {
            StorageRecommendationInfoBar.Severity = InfoBarSeverity.Warning;
            StorageRecommendationInfoBar.Title = "Low system-drive free space";
            // Empty when the scan measured no categories, so the sentence simply ends after the
            // free-space figure.
            var categoryLine = largestCategory is null
                ? string.Empty
                : $" The largest scanned category is {largestCategory.Name} at {largestCategory.SizeText}.";

            StorageRecommendationInfoBar.Message =
                $"{result.SystemDrive.DriveName} has {result.SystemDrive.FreeText} free " +
                $"({result.SystemDrive.FreePercent:N1}%)." +
                categoryLine +
                " Large personal files are not junk; review them yourself. Use GalnoNor Cleanup only for eligible temporary/cache data.";
            return;
        }

        if (result.SystemDrive.SpaceState == StorageSpaceState.Watch)
        {
            StorageRecommendationInfoBar.Severity = InfoBarSeverity.Informational;
            StorageRecommendationInfoBar.Title = "Storage headroom is getting limited";
            StorageRecommendationInfoBar.Message =
                result.SystemDrive.FreeText + " remains free on " + result.SystemDrive.DriveName + ". " +
                "Review the largest categories and keep Cleanup limited to reviewed disposable data.";
            return;
        }

        StorageRecommendationInfoBar.Severity = InfoBarSeverity.Success;
        StorageRecommendationInfoBar.Title = "Storage headroom looks healthy";
        StorageRecommendationInfoBar.Message =
            result.SystemDrive.FreeText + " is free on " + result.SystemDrive.DriveName +
            ". No low-space condition was detected.";
    }

    private void UpdateReportButtons()
    {
        // Copy and save need a recorded entry and no running scan; SetScanningState and the load
        // and scan paths call this again after either value changes.
        var hasReport = _latestHistoryEntry is not null;
        CopyStorageReportButton.IsEnabled = hasReport && !_isScanning;
        SaveStorageReportButton.IsEnabled = hasReport && !_isScanning;
    }

    /// <summary>
    /// Used by the folder and file buttons to report failures in the status bar.
    /// </summary>
    private void ShowStorageActionError(string title, string message)
    {
        StorageStatusInfoBar.IsOpen = true;
        StorageStatusInfoBar.Severity = InfoBarSeverity.Error;
        StorageStatusInfoBar.Title = title;
        StorageStatusInfoBar.Message = message;
    }

    private void OpenStorageSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution lets the ms-settings URI open the Windows Settings storage page.
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:storagesense",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            StorageStatusInfoBar.IsOpen = true;
            StorageStatusInfoBar.Severity = InfoBarSeverity.Error;
            StorageStatusInfoBar.Title = "Could not open Windows Storage Settings";
            StorageStatusInfoBar.Message = exception.Message;
        }
    }

    private void ApplyGalnoNorStorageDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new SolidColorBrush(WindowsColor.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new SolidColorBrush(WindowsColor.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new SolidColorBrush(WindowsColor.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        // The close-button style is applied only if the page resources define it; otherwise the
        // default style stays.
        if (Resources["RfDialogCloseButton"] is Style closeButtonStyle)
        {
            dialog.CloseButtonStyle = closeButtonStyle;
        }

        // Only a string title is rebuilt; after the first call Title is a StackPanel, so a repeat
        // call leaves it unchanged.
        if (dialog.Title is string titleText)
        {
            var eyebrow = new TextBlock
            {
                Text = "GALNONOR STORAGE",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new SolidColorBrush(WindowsColor.FromArgb(255, 0, 210, 255))
            };

            var title = new TextBlock
            {
                Text = titleText,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(WindowsColor.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            };

            dialog.Title = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    eyebrow,
                    title
                }
            };
        }
    }


    private void OpenFileFinderButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when MainWindow.Current is null.
        MainWindow.Current?.NavigateToAdvancedTool("FileFinder");
    }
}
