/*
 * Drives system information collection for the page: the first load and the Refresh button both
 * funnel into CollectSystemInformationAsync. That method rejects overlapping runs using
 * _isCollecting and creates a cancellation source for the run. It shows progress text fed by a
 * Progress<string>, awaits the service, stores and renders the result, and reports success, drive
 * warnings, cancellation or failure. Its finally block always disposes the token source, clears
 * the busy flag and re-enables controls, even when collection throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class SystemInfoPage : Page
{
    private readonly SystemInformationService _systemInformationService = new();
    /// <summary>
    /// Non-null only while a collection is in flight; the finally block disposes it and sets it
    /// back to null.
    /// </summary>
    private CancellationTokenSource? _collectionCancellation;
    /// <summary>
    /// Assigned only on a successful collection, so a failed or canceled refresh leaves the
    /// previous result displayed and still available for reports.
    /// </summary>
    private SystemInformationResult? _latestResult;
    private bool _isCollecting;

    public SystemInfoPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire again when the page is shown again. The null check stops it from
    /// re-collecting once a result exists.
    /// </summary>
    private async void SystemInfoPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_latestResult is null)
            await CollectSystemInformationAsync(showSuccess: false);
    }

    private async void RefreshSystemInfoButton_Click(object sender, RoutedEventArgs e)
    {
        await CollectSystemInformationAsync(showSuccess: true);
    }

    private async Task CollectSystemInformationAsync(bool showSuccess)
    {
        // Returns immediately if a run is already in flight. Every call starts on the UI thread,
        // so this plain flag check is enough to reject a second click.
        if (_isCollecting)
            return;

        _isCollecting = true;
        _collectionCancellation = new CancellationTokenSource();
        SetBusy(true);
        SystemInfoStatusBar.IsOpen = false;
        CollectionProgressPanel.Visibility = Visibility.Visible;
        CollectionStatusText.Text = "Collecting system information...";
        PageOperationStatus.ShowBusy(
            "Collecting System Information",
            "Reading Windows, hardware, memory, graphics, storage, drive health, and active network information.");

        // Progress<T> captures the UI thread's synchronization context when it is constructed, so
        // the callback updates CollectionStatusText on the UI thread.
        var progress = new Progress<string>(message =>
        {
            CollectionStatusText.Text = message;
        });

        try
        {
            var result = await _systemInformationService.CollectAsync(
                progress,
                _collectionCancellation.Token);
            // Stored before Render so that UpdateReportButtons and the report handlers see the new
            // result.
            _latestResult = result;
            Render(result);
            SystemInfoStatusBar.IsOpen = true;

            // A count of 1 reads "1 physical drive outside…"; a count of 3 reads "3 physical
            // drives outside…".
            if (result.DriveHealthAttentionCount > 0)
            {
                SystemInfoStatusBar.Severity = InfoBarSeverity.Warning;
                SystemInfoStatusBar.Title = "System information loaded • drive review recommended";
                SystemInfoStatusBar.Message =
                    $"Windows reports {result.DriveHealthAttentionCount} physical drive" +
                    $"{(result.DriveHealthAttentionCount == 1 ? string.Empty : "s")} outside the " +
                    "normal Healthy / OK state.";
                PageOperationStatus.ShowInfo(
                    SystemInfoStatusBar.Title,
                    SystemInfoStatusBar.Message);
            }
            else
            {
                SystemInfoStatusBar.Severity = InfoBarSeverity.Informational;
                SystemInfoStatusBar.Title = "System information loaded";
                SystemInfoStatusBar.Message = $"Collected {result.CollectedAt.ToLocalTime():g}.";

                // The automatic first load clears the page status instead of showing a success
                // message. Only an explicit refresh announces success.
                if (showSuccess)
                    PageOperationStatus.ShowSuccess(
                        "System information refreshed",
                        SystemInfoStatusBar.Message);
                else
                    PageOperationStatus.Clear();
            }
        }
        catch (OperationCanceledException)
        {
            // Reported as a warning rather than an error; the page keeps any earlier result.
            SystemInfoStatusBar.IsOpen = true;
            SystemInfoStatusBar.Severity = InfoBarSeverity.Warning;
            SystemInfoStatusBar.Title = "System information collection canceled";
            SystemInfoStatusBar.Message = "No system settings were changed.";
            PageOperationStatus.ShowInfo(
                SystemInfoStatusBar.Title,
                SystemInfoStatusBar.Message);
        }
        catch (Exception ex)
        {
            SystemInfoStatusBar.IsOpen = true;
            SystemInfoStatusBar.Severity = InfoBarSeverity.Error;
            SystemInfoStatusBar.Title = "System information could not be loaded";
            SystemInfoStatusBar.Message = ex.Message;
            PageOperationStatus.ShowError(
                SystemInfoStatusBar.Title,
                SystemInfoStatusBar.Message);
        }
        finally
        {
            _collectionCancellation?.Dispose();
            _collectionCancellation = null;
            // The flag is cleared before SetBusy(false) so that UpdateReportButtons can re-enable
            // the report buttons when a result exists.
            _isCollecting = false;
            CollectionProgressPanel.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }
}
