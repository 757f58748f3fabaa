/*
 * Fills a diagnostics page with version, build, package, OS, runtime and folder-path details and a
 * preview of recent log files, all taken from GalnoNorDiagnosticLogService. The Loaded handler
 * logs the visit, then renders the environment and the log preview, and the refresh and export
 * handlers rerun the preview. The buttons open folders, copy a summary to the clipboard or export
 * a support bundle. Any exception they catch is logged and shown in the one shared InfoBar, so
 * each new message replaces the one before it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class DiagnosticsPage : Page
{
    public DiagnosticsPage()
    {
        InitializeComponent();
    }

    private void DiagnosticsPage_Loaded(object sender, RoutedEventArgs e)
    {
        GalnoNorDiagnosticLogService.LogInfo("Diagnostics", "Diagnostics & About page opened.");
        RenderEnvironment();
        RefreshLogPreview();
    }

    private void RenderEnvironment()
    {
        AppVersionText.Text = GalnoNorDiagnosticLogService.GetApplicationVersionText();
        BuildText.Text = $"{GalnoNorDiagnosticLogService.GetBuildConfigurationText()} build";
        PackageText.Text = GalnoNorDiagnosticLogService.GetPackageStatusText();
        OsText.Text = $"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}";
        RuntimeText.Text = $"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}";
        ArchitectureText.Text = $"Process: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} • OS: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";
        LogPathText.Text = $"Logs: {GalnoNorDiagnosticLogService.LogDirectory}";
        ReportsPathText.Text = $"Reports: {GalnoNorDiagnosticLogService.ReportsDirectory}";
    }

    private void RefreshLogPreview()
    {
        // The 7 is passed to the service unchanged, and the count shown below is however many
        // paths the service returns.
        var logs = GalnoNorDiagnosticLogService.GetRecentLogFiles(7);
        if (logs.Count == 0)
        {
            LogFilesSummaryText.Text = "No diagnostic log files recorded yet.";
        }
        else
        {
            // Paths whose files no longer exist are skipped, so the byte total covers only files
            // still on disk while the count still includes every returned path.
            var totalBytes = logs.Where(File.Exists).Sum(path => new FileInfo(path).Length);
            // For example, one file of 2048 bytes shows "1 recent log file • 2.0 KB"; the plural
            // "s" is added only when the count is not 1.
            LogFilesSummaryText.Text = $"{logs.Count} recent log file{(logs.Count == 1 ? string.Empty : "s")} • {FormatBytes(totalBytes)}";
        }

        LogPreviewText.Text = GalnoNorDiagnosticLogService.GetRecentLogPreview(50);
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try { GalnoNorDiagnosticLogService.OpenLogDirectory(); }
        catch (Exception ex) { ShowError("Could not open Logs", ex); }
    }

    private void OpenReportsButton_Click(object sender, RoutedEventArgs e)
    {
        try { GalnoNorDiagnosticLogService.OpenReportsDirectory(); }
        catch (Exception ex) { ShowError("Could not open Reports", ex); }
    }

    private void OpenAppDataButton_Click(object sender, RoutedEventArgs e)
    {
        try { GalnoNorDiagnosticLogService.OpenStateDirectory(); }
        catch (Exception ex) { ShowError("Could not open app data", ex); }
    }

    private void CopySummaryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(GalnoNorDiagnosticLogService.GetDiagnosticSummary());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // Flushing keeps the copied text on the clipboard after the app closes.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            ShowSuccess("Diagnostic summary copied to the clipboard.");
        }
        catch (Exception ex)
        {
            ShowError("Could not copy diagnostic summary", ex);
        }
    }

    private async void ExportSupportBundleButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the await so repeated clicks cannot start overlapping
        // exports, and the finally block re-enables it whether the export succeeds or fails.
        ExportSupportBundleButton.IsEnabled = false;
        PageOperationStatus.ShowBusy("Creating support bundle", "Collecting the diagnostic summary and recent GalnoNor log files.");
        try
        {
            var path = await GalnoNorDiagnosticLogService.ExportSupportBundleAsync();
            ShowSuccess($"Support bundle saved to {path}");
            PageOperationStatus.ShowSuccess("Support bundle created", path);
            // The preview is refreshed after the export so the file list and sizes match what is
            // on disk now.
            RefreshLogPreview();
        }
        catch (Exception ex)
        {
            // ShowError below logs the exception again under the page's source, with the title
            // attached.
            GalnoNorDiagnosticLogService.LogException("Diagnostics.ExportSupportBundle", ex);
            PageOperationStatus.ShowError("Support bundle export failed", ex.Message);
            ShowError("Could not export support bundle", ex);
        }
        finally
        {
            ExportSupportBundleButton.IsEnabled = true;
        }
    }

    private void RefreshLogsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshLogPreview();
    }

    private void BackToSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes back when there is history and otherwise navigates to SettingsPage; with no Frame,
        // nothing happens.
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
            return;
        }

        Frame?.Navigate(typeof(SettingsPage));
    }

    private void ShowSuccess(string message)
    {
        DiagnosticsInfoBar.Severity = InfoBarSeverity.Success;
        DiagnosticsInfoBar.Title = "Diagnostics";
        DiagnosticsInfoBar.Message = message;
        DiagnosticsInfoBar.IsOpen = true;
    }

    private void ShowError(string title, Exception ex)
    {
        // The failure is logged before it is displayed, with the title passed along as context.
        GalnoNorDiagnosticLogService.LogException("DiagnosticsPage", ex, title);
        DiagnosticsInfoBar.Severity = InfoBarSeverity.Error;
        DiagnosticsInfoBar.Title = title;
        DiagnosticsInfoBar.Message = ex.Message;
        DiagnosticsInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Divides by 1024 at each step and shows one decimal place, so 500 gives "500 B", 1536 gives
    /// "1.5 KB" and 3145728 gives "3.0 MB"; anything larger stays in MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kb = bytes / 1024d;
        if (kb < 1024)
        {
            return $"{kb:F1} KB";
        }

        var mb = kb / 1024d;
        return $"{mb:F1} MB";
    }
}
