/*
 * Manages the app's per-user data folder under the local application data directory. It can open
 * the folder in the shell, check that its JSON files parse, and delete history-like JSON files.
 * The root path is computed once in the constructor. The two async methods do their file work on a
 * pool thread through Task.Run and never create the folder; only OpenDataDirectory does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class LocalDataManagementService
{
    private readonly string _root;

    public LocalDataManagementService()
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");
    }

    public string DataDirectory => _root;

    public void OpenDataDirectory()
    {
        // CreateDirectory does nothing when the folder already exists, and it guarantees the shell
        // has a folder to open. UseShellExecute hands the path to the OS file browser.
        Directory.CreateDirectory(_root);
        Process.Start(new ProcessStartInfo
        {
            FileName = _root,
            UseShellExecute = true
        });
    }

    public async Task<LocalDataHealthResult> CheckJsonHealthAsync()
    {
        return await Task.Run(() =>
        {
            var result = new LocalDataHealthResult();
            if (!Directory.Exists(_root))
            {
                result.Summary = "No GalnoNor local data folder exists yet.";
                return result;
            }

            // Only *.json files directly in the root are checked, not subfolders. Any read or
            // parse exception counts the file as invalid.
            foreach (var file in Directory.EnumerateFiles(_root, "*.json"))
            {
                result.JsonFileCount++;
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(file));
                }
                catch
                {
                    result.InvalidJsonFileCount++;
                }
            }

            // With 5 files of which 1 is bad, the summary reads "1 of 5 local JSON stores need
            // review." A folder with no JSON files reads "0 local JSON stores checked; no parse
            // errors found."
            result.Summary = result.InvalidJsonFileCount == 0
                ? $"{result.JsonFileCount} local JSON stores checked; no parse errors found."
                : $"{result.InvalidJsonFileCount} of {result.JsonFileCount} local JSON stores need review.";
            return result;
        });
    }

    public async Task<int> ClearHistoryAsync()
    {
        return await Task.Run(() =>
        {
            if (!Directory.Exists(_root))
            {
                return 0;
            }

            var deleted = 0;
            // Names are matched case-insensitively, so differently cased copies of these files are
            // kept too.
            var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "subscription-state.json",
                "subscription-state.sig",
                "user-preferences.json"
            };

            foreach (var file in Directory.EnumerateFiles(_root, "*.json"))
            {
                var fileName = Path.GetFileName(file);
                if (protectedFiles.Contains(fileName))
                {
                    continue;
                }

                // A file is deleted only if its name contains history, incident or timeline in any
                // case. For example, Incident-Log.json is deleted while settings.json stays.
                if (!fileName.Contains("history", StringComparison.OrdinalIgnoreCase)
                    && !fileName.Contains("incident", StringComparison.OrdinalIgnoreCase)
                    && !fileName.Contains("timeline", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and skipped, so the returned count holds only the
                    // files actually removed.
                    GalnoNorDiagnosticLogService.LogException("LocalData.ClearHistory", ex);
                }
            }

            return deleted;
        });
    }
}
