using System.Diagnostics;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Small shell actions the Hardware Upgrade Advisor offers from its dialogs: open a saved package,
/// report or bundle in File Explorer, and copy a path to the clipboard. Failures are thrown to the
/// caller, which shows them on the page; every action is written to the diagnostic log.
/// </summary>
public static class AdvisorActionService
{
    private const string LogSource = "HardwareUpgradeAdvisor";

    public static void OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("No saved file or folder is selected.");
        }

        var fullPath = Path.GetFullPath(path);
        if (Directory.Exists(fullPath))
        {
            Process.Start(new ProcessStartInfo { FileName = fullPath, UseShellExecute = true });
        }
        else if (File.Exists(fullPath))
        {
            // A file is shown selected in its folder rather than opened with whatever handles its
            // extension.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{fullPath}\"",
                UseShellExecute = true
            });
        }
        else
        {
            throw new FileNotFoundException($"The saved item no longer exists: {fullPath}", fullPath);
        }

        GalnoNorDiagnosticLogService.LogInfo(LogSource, $"Opened {fullPath}");
    }

    public static void CopyText(string text, string statusMessage)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        Clipboard.Flush();
        GalnoNorDiagnosticLogService.LogInfo(LogSource, statusMessage);
    }
}
