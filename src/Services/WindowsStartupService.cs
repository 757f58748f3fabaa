/*
 * Reads and writes the current user's Run registry value that launches the app at sign-in. It also
 * builds the command stored there: a quoted executable path followed by a marker argument that
 * IsBackgroundStartupLaunch later looks for in the process's own command line.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

public sealed class WindowsStartupService
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "GalnoNor PC Optimizer";
    private const string ExecutionAliasName = "galnonoroptimizer.exe";
    public const string BackgroundStartupArgument = "--galnonor-startup";

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunPath, writable: false);
            var value = key?.GetValue(RunValueName) as string;
            // Any non-blank value counts as enabled. The stored command is not compared with what
            // BuildStartupCommand would produce now.
            return !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception ex)
        {
            // Read failures are logged and reported as disabled rather than thrown.
            GalnoNorDiagnosticLogService.LogException("StartupPreference.Read", ex);
            return false;
        }
    }

    public void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key or creates it if missing. Unlike in IsEnabled, failures here
        // reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(RunPath, writable: true)
            ?? throw new InvalidOperationException("Windows did not open the current-user startup settings.");

        if (enabled)
        {
            key.SetValue(RunValueName, BuildStartupCommand(), RegistryValueKind.String);
            GalnoNorDiagnosticLogService.LogInfo("StartupPreference", "Start with Windows enabled.");
        }
        else
        {
            // Because throwOnMissingValue is false, disabling when already disabled does nothing
            // instead of throwing.
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
            GalnoNorDiagnosticLogService.LogInfo("StartupPreference", "Start with Windows disabled.");
        }
    }

    public static bool IsBackgroundStartupLaunch()
    {
        var arguments = Environment.GetCommandLineArgs();
        // GetCommandLineArgs includes the program path as its first element. The marker matches at
        // any position, ignoring case.
        foreach (var argument in arguments)
        {
            if (string.Equals(
                    argument,
                    BackgroundStartupArgument,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string BuildStartupCommand(string argument = BackgroundStartupArgument)
    {
        var executionAliasPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WindowsApps",
            ExecutionAliasName);
        // The execution alias is used when it exists. Otherwise the running process path is used,
        // and if that is null the alias path is used anyway.
        var executablePath = File.Exists(executionAliasPath)
            ? executionAliasPath
            : Environment.ProcessPath ?? executionAliasPath;

        // The path is quoted so that spaces in it survive. Example:
        // "C:\Users\x\AppData\Local\Microsoft\WindowsApps\galnonoroptimizer.exe"
        // --galnonor-startup.
        return $"\"{executablePath}\" {argument}";
    }
}
