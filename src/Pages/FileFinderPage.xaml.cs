/*
 * Lets the user pick personal folders, scan them for large, old, duplicate and installer files,
 * filter the findings, and move chosen files to the Recycle Bin. Checkbox state becomes scan
 * options, and the result is kept in _scan. ApplyFilter and UpdateSummary draw the list and totals
 * from that result. Selection lives on the FileFinderItem objects inside _scan, so clearing and
 * recycling both read it there. A completed move refreshes the action history and then rescans,
 * which replaces _scan. SetBusy brackets both long operations.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class FileFinderPage : Page
{
    private readonly FileFinderService _service = new();
    private readonly FileFinderHistoryService _history = new();
    private readonly FileFinderRegressionHarnessService _regression = new();
    /// <summary>
    /// Null until the first successful scan, and the handlers that read it return early while it is
    /// null. A failed scan leaves the previous result in place.
    /// </summary>
    private FileFinderScanResult? _scan;
    /// <summary>
    /// Loaded can fire more than once for the same page, so this flag keeps the history load and
    /// the ready message to the first time.
    /// </summary>
    private bool _loaded;

    public FileFinderPage()
    {
        InitializeComponent();
    }

    private async void FileFinderPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await RefreshHistoryAsync();
        StatusInfoBar.Title = "Ready to scan";
        StatusInfoBar.Message = "Choose the personal folders you want to review, then select Scan Files. Nothing is preselected or changed during a scan.";
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    /// <summary>
    /// Status text is set before the await so the user sees progress. The finally re-enables the
    /// buttons even when the scan throws.
    /// </summary>
    private async Task ScanAsync()
    {
        SetBusy(true);
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = InfoBarSeverity.Informational;
        StatusInfoBar.Title = "Scanning personal folders";
        StatusInfoBar.Message = "GalnoNor is reading file metadata and hashing only same-size duplicate candidates. Nothing is being changed.";
        try
        {
            _scan = await _service.ScanAsync(BuildOptions());
            ApplyFilter();
            UpdateSummary();

            // Reaching the file limit means the results are partial, so it shows as a warning
            // rather than a success. The scan's own warning is appended after a bullet only when
            // it is not blank.
            StatusInfoBar.Severity = _scan.ReachedFileLimit ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
            StatusInfoBar.Title = "File review ready";
            StatusInfoBar.Message = _scan.SummaryText + (string.IsNullOrWhiteSpace(_scan.Warning) ? string.Empty : " • " + _scan.Warning);
        }
        catch (Exception ex)
        {
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "File scan could not finish";
            StatusInfoBar.Message = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats the indeterminate (null) state
    /// as unchecked.
    /// </summary>
    private FileFinderScanOptions BuildOptions()
    {
        return new FileFinderScanOptions
        {
            IncludeDownloads = DownloadsCheckBox.IsChecked == true,
            IncludeDesktop = DesktopCheckBox.IsChecked == true,
            IncludeDocuments = DocumentsCheckBox.IsChecked == true,
            IncludePictures = PicturesCheckBox.IsChecked == true,
            IncludeVideos = VideosCheckBox.IsChecked == true,
            IncludeMusic = MusicCheckBox.IsChecked == true
        };
    }

    private void UpdateSummary()
    {
        if (_scan == null) return;
        // The "N0" format adds group separators and no decimals, e.g. 12345 becomes "12,345" in an
        // en-US culture.
        LargeCountText.Text = _scan.LargeCount.ToString("N0");
        OldCountText.Text = _scan.OldCount.ToString("N0");
        DuplicateCountText.Text = _scan.DuplicateGroupCount.ToString("N0");
        DuplicateBytesText.Text = FileFinderScanResult.FormatBytes(_scan.DuplicateReclaimableBytes);
    }

    private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // SelectionChanged may fire while the XAML is still loading, before the list control or a
        // scan exists, so each is checked.
        if (_scan == null || FilterComboBox == null || FindingsList == null) return;
        // The selected item's Tag string picks the filter. No selection or no tag falls back to
        // "All", and any unrecognised tag reaches the default arm, which shows every item.
        var tag = (FilterComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        IEnumerable<FileFinderItem> items = _scan.Items;
        items = tag switch
        {
            "Large" => items.Where(item => item.IsLarge),
            "Old" => items.Where(item => item.IsOld),
            "Duplicates" => items.Where(item => item.IsDuplicate),
            "Installers" => items.Where(item => item.IsInstallerCandidate),
            _ => items
        };
        // A new list is built on each call, but it holds the same item objects, so their
        // IsSelected values survive filter changes.
        FindingsList.ItemsSource = items.ToList();
    }

    private void ClearSelectionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scan == null) return;
        // Clears every item, including those hidden by the current filter, then rebinds the list.
        foreach (var item in _scan.Items) item.IsSelected = false;
        ApplyFilter();
        StatusInfoBar.Severity = InfoBarSeverity.Informational;
        StatusInfoBar.Title = "Selections cleared";
        StatusInfoBar.Message = "No files are selected for Recycle Bin review.";
    }

    private async void RecycleSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scan == null) return;
        // Access is checked before anything else. If the prompt does not grant it, nothing further
        // happens.
        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.FileFinder))
        {
            var allowed = await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.FileFinder, "file_finder", "Move files to Recycle Bin");
            if (!allowed) return;
        }
        // Collected from all scanned items, not only the filtered view, so selections hidden by
        // the current filter are included.
        var selected = _scan.Items.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusInfoBar.Severity = InfoBarSeverity.Warning;
            StatusInfoBar.Title = "Nothing selected";
            StatusInfoBar.Message = "Select the exact files you want to review for removal.";
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels rather than moving files.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Move selected files to the Recycle Bin?",
            Content = $"You selected {selected.Count:N0} file(s). GalnoNor will " +
                      "revalidate each file before moving it. Changed, protected, or unsafe files will be skipped. " +
                      "Cloud-synced deletions may also sync to the cloud. GalnoNor will never permanently delete these files from this screen.",
            PrimaryButtonText = "Move to Recycle Bin",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        // ScanAsync, called later in this block, runs its own SetBusy(false). The buttons are
        // therefore re-enabled during the rescan, before this method's finally runs.
        SetBusy(true);
        try
        {
            var outcome = await _service.MoveSelectedToRecycleBinAsync(_scan, selected);
            StatusInfoBar.IsOpen = true;
            // A partial or failed outcome is shown as a warning, not an error. The size note is
            // added only when at least one byte was moved.
            StatusInfoBar.Severity = outcome.Success ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            StatusInfoBar.Title = outcome.ResultText;
            StatusInfoBar.Message = outcome.Summary + (outcome.MovedBytes > 0
                ? " Moved to Recycle Bin: " + outcome.MovedSizeText + ". Disk space is not reclaimed until the Recycle Bin is emptied."
                : string.Empty);
            // History is refreshed first so the new record is listed even if the following rescan
            // fails.
            await RefreshHistoryAsync();
            // Avoid showing files that were moved or changed after the review.
            await ScanAsync();
        }
        catch (Exception ex)
        {
            StatusInfoBar.IsOpen = true;
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "Files could not be moved to the Recycle Bin";
            StatusInfoBar.Message = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void WhyFileButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its FileFinderItem in Tag. Any other sender or tag does
        // nothing.
        if ((sender as Button)?.Tag is FileFinderItem item)
        {
            await UniversalExplanationDialogService.ShowAsync(
                XamlRoot,
                UniversalExplanationService.Instance.FromFileFinder(item));
        }
    }

    private void ShowInFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not FileFinderItem item || string.IsNullOrWhiteSpace(item.FullPath)) return;
        try
        {
            // Explorer's /select switch opens the parent folder with the file highlighted. The
            // path is quoted so spaces in it are kept.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{item.FullPath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusInfoBar.Severity = InfoBarSeverity.Warning;
            StatusInfoBar.Title = "Could not open File Explorer";
            StatusInfoBar.Message = ex.Message;
        }
    }

    private async Task RefreshHistoryAsync()
    {
        // Asks for up to five records. Each record's time is converted to local time and shown in
        // the short "g" date-time format.
        var records = await _history.GetRecentAsync(5);
        HistoryText.Text = records.Count == 0
            ? "No File Finder actions yet."
            : string.Join(Environment.NewLine, records.Select(item =>
                $"{item.CompletedAt.ToLocalTime():g} • {item.ResultText} • {item.RecycledCount:N0} file(s) • {item.MovedSizeText}"));
    }

    private void RegressionButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread and shows "passed/total" followed by one line per
        // check.
        var summary = _regression.Run();
        RegressionText.Text = $"{summary.PassedCount:N0}/{summary.TotalCount:N0} passed" +
                              Environment.NewLine + string.Join(Environment.NewLine,
                                  summary.Results.Select(item => $"{item.Badge} • {item.Title} — {item.Detail}"));
    }

    /// <summary>
    /// Only the scan and recycle buttons are disabled, so filtering and the row buttons stay usable
    /// while work is running.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyRing.IsActive = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ScanButton.IsEnabled = !busy;
        RecycleSelectedButton.IsEnabled = !busy;
    }
}
