/*
 * Fills the page from a collected SystemInformationResult and turns that result into a report the
 * user can copy or save. Render writes each field into its text block or list, shows the "none
 * found" placeholders for empty memory, graphics and network lists, and then recomputes the report
 * buttons. Copy and save both work from _latestResult, so they do nothing until a collection has
 * succeeded. Each outcome is shown twice, in SystemInfoStatusBar and through PageOperationStatus.
 * SetBusy and UpdateReportButtons keep the report buttons disabled while _isCollecting is set or
 * no result exists.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class SystemInfoPage
{
    /// <summary>
    /// Reads the result's collections and SystemDrive without null checks, so callers must pass a
    /// result whose MemoryModules, GraphicsAdapters, NetworkAdapters and SystemDrive are non-null.
    /// </summary>
    private void Render(SystemInformationResult result)
    {
        ComputerNameText.Text = result.ComputerName;
        DeviceSummaryText.Text = result.DeviceSummary;
        WindowsProductText.Text = result.OsProductName;
        // With display version "V", build "B" and architecture "A" this gives "V • Build B • A".
        // When the display version is blank it gives "Build B • A".
        WindowsVersionText.Text = string.IsNullOrWhiteSpace(result.OsDisplayVersion)
            ? "Build " + result.OsBuild + " • " + result.OsArchitecture
            : $"{result.OsDisplayVersion} • Build {result.OsBuild} • {result.OsArchitecture}";
        ProcessorNameText.Text = result.ProcessorName;
        ProcessorSummaryText.Text = result.ProcessorSummary;
        MemoryInstalledText.Text = result.MemorySummary;
        UptimeText.Text = "Uptime " + result.UptimeText;

        ComputerNameDetailText.Text = result.ComputerName;
        ManufacturerModelText.Text = result.DeviceSummary;
        WindowsProductDetailText.Text = result.OsProductName;
        WindowsEditionText.Text = string.IsNullOrWhiteSpace(result.OsEdition) ? "Not reported" : result.OsEdition;
        WindowsBuildText.Text = string.IsNullOrWhiteSpace(result.OsDisplayVersion)
            ? result.OsBuild
            : result.OsDisplayVersion + " • " + result.OsBuild;
        ArchitectureText.Text = result.OsArchitecture;
        SystemTypeText.Text = result.SystemType;
        // The "g" format is the current culture's short date plus short time, applied after
        // converting the boot time to local time.
        BootTimeText.Text = result.ApproximateBootTime.ToLocalTime().ToString("g");

        ProcessorDetailNameText.Text = result.ProcessorName;
        // The suffix is added only for a positive clock speed. N0 inserts group separators, so
        // 3600 becomes "3,600" under an en-US culture.
        var speed = result.ProcessorMaxMhz > 0 ? $" • up to {result.ProcessorMaxMhz:N0} MHz" : string.Empty;
        ProcessorDetailText.Text = $"{result.ProcessorManufacturer} • {result.ProcessorCores} cores • " +
                                   $"{result.LogicalProcessors} logical processors{speed}";

        // Trim removes the joining space when either part is empty. If both parts are empty the
        // text is empty.
        BaseboardText.Text = (result.BaseboardManufacturer + " " + result.BaseboardProduct).Trim();
        BiosText.Text = $"{result.BiosManufacturer} • {result.BiosVersion} • {result.BiosReleaseDate}";

        MemoryModulesList.ItemsSource = result.MemoryModules;
        NoMemoryModulesText.Visibility = result.MemoryModules.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        GraphicsAdaptersList.ItemsSource = result.GraphicsAdapters;
        NoGraphicsAdaptersText.Visibility = result.GraphicsAdapters.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        SystemDriveDetailText.Text = $"{result.SystemDrive.DriveName} • {result.SystemDrive.FileSystem} • " +
                                     $"{result.SystemDrive.FreeText} free of {result.SystemDrive.TotalText} • " +
                                     result.SystemDrive.StateText;

        // Unlike the other lists, the physical drive list has no empty placeholder; the drive
        // health note is shown beneath it instead.
        PhysicalDrivesList.ItemsSource = result.PhysicalDrives;
        DriveHealthNoteText.Text = result.DriveHealthNote;

        NetworkAdaptersList.ItemsSource = result.NetworkAdapters;
        NoNetworkAdaptersText.Visibility = result.NetworkAdapters.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // When Render is called during a collection, _isCollecting is still true, so this leaves
        // the buttons disabled until the collection's finally block calls SetBusy(false).
        UpdateReportButtons();
    }

    /// <summary>
    /// Builds the report text from the last successful result and places it on the clipboard. This
    /// runs synchronously on the UI thread.
    /// </summary>
    private void CopySystemReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestResult is null)
            return;

        var package = new DataPackage();
        package.SetText(_systemInformationService.BuildReport(_latestResult));
        Clipboard.SetContent(package);
        SystemInfoStatusBar.IsOpen = true;
        SystemInfoStatusBar.Severity = InfoBarSeverity.Success;
        SystemInfoStatusBar.Title = "System report copied";
        SystemInfoStatusBar.Message = "The current system information report was copied to the clipboard.";
        PageOperationStatus.ShowSuccess(
            SystemInfoStatusBar.Title,
            SystemInfoStatusBar.Message);
    }

    /// <summary>
    /// Exceptions from SaveReportAsync are caught below, so none escape this async void handler.
    /// </summary>
    private async void SaveSystemReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestResult is null)
            return;

        PageOperationStatus.ShowBusy(
            "Saving System Report",
            "Writing the current read-only system inventory to Documents\\GalnoNor Reports.");

        try
        {
            var path = await _systemInformationService.SaveReportAsync(_latestResult);
            SystemInfoStatusBar.IsOpen = true;
            SystemInfoStatusBar.Severity = InfoBarSeverity.Success;
            SystemInfoStatusBar.Title = "System report saved";
            // The displayed path is whatever the service returns, not the folder named in the busy
            // message.
            SystemInfoStatusBar.Message = "Saved to: " + path;
            PageOperationStatus.ShowSuccess(
                SystemInfoStatusBar.Title,
                SystemInfoStatusBar.Message);
        }
        catch (Exception ex)
        {
            SystemInfoStatusBar.IsOpen = true;
            SystemInfoStatusBar.Severity = InfoBarSeverity.Error;
            SystemInfoStatusBar.Title = "Could not save system report";
            SystemInfoStatusBar.Message = ex.Message;
            PageOperationStatus.ShowError(
                SystemInfoStatusBar.Title,
                SystemInfoStatusBar.Message);
        }
    }

    /// <summary>
    /// While busy, both report buttons are forced off regardless of whether a result exists.
    /// </summary>
    private void SetBusy(bool busy)
    {
        RefreshSystemInfoButton.IsEnabled = !busy;

        if (busy)
        {
            CopySystemReportButton.IsEnabled = false;
            SaveSystemReportButton.IsEnabled = false;
            return;
        }

        // This relies on _isCollecting already being cleared, which the collection's finally block
        // does before calling SetBusy(false).
        UpdateReportButtons();
    }

    private void UpdateReportButtons()
    {
        var available = _latestResult is not null && !_isCollecting;
        CopySystemReportButton.IsEnabled = available;
        SaveSystemReportButton.IsEnabled = available;
    }
}
