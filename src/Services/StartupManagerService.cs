/*
 * Lists the programs Windows starts at sign-in and lets each one be switched off and back on. It
 * reads the per-user and machine-wide Run and RunOnce registry keys, both 64-bit and 32-bit views
 * for the machine hive, and the two Startup folders. To disable an entry, it first saves a JSON
 * record of everything needed to restore it, then deletes the registry value or moves the file
 * into a private backup folder; enabling replays that record. Listing merges the saved records
 * with the live entries, so disabled items stay visible. Changes can be added to a capped history
 * file, and undo reverses the newest entry not yet undone, with all access to both JSON files
 * going through one static lock.
 */
using Microsoft.Win32;
using GalnoNor.Optimizer.Models;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace GalnoNor.Optimizer.Services;

public sealed class StartupManagerService
{
    private readonly StartupRecommendationService _recommendationService =
        new();

    private readonly StartupImpactMeasurementService _impactMeasurementService =
        new();

    /// <summary>
    /// Static, so every instance in the process shares it; it serializes each read-modify-write of
    /// the disabled-records file and the history file, but it has no effect across processes.
    /// </summary>
    private static readonly object StateLock = new();

    /// <summary>
    /// Points to per-user local application data, so records for machine-wide entries are stored in
    /// the profile of whoever disabled them.
    /// </summary>
    private static readonly string StateDirectory =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

    private static readonly string DisabledStatePath =
        Path.Combine(StateDirectory, "startup-disabled.json");

    private static readonly string HistoryPath =
        Path.Combine(StateDirectory, "startup-history.json");

    /// <summary>
    /// Startup-folder files are moved here while disabled, each named by its item id plus its
    /// original extension.
    /// </summary>
    private static readonly string DisabledFilesDirectory =
        Path.Combine(StateDirectory, "DisabledStartupFiles");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Runs the whole synchronous scan on a pool thread; the token is checked at every source and
    /// every entry, so cancellation surfaces as an OperationCanceledException.
    /// </summary>
    public Task<List<StartupItem>> GetStartupItemsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () => GetStartupItems(cancellationToken),
            cancellationToken);
    }

    public List<StartupItem> GetStartupItems(
        CancellationToken cancellationToken = default)
    {
        // The sources are read in a fixed order, and that order matters because the de-duplication
        // below keeps the first item seen for each id.
        var items = new List<StartupItem>();

        ReadRegistryStartupItems(
            RegistryHive.CurrentUser,
            RegistryView.Default,
            "Current User",
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            "Registry Run",
            items,
            cancellationToken);

        ReadRegistryStartupItems(
            RegistryHive.CurrentUser,
            RegistryView.Default,
            "Current User",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            "Registry RunOnce",
            items,
            cancellationToken);

        // Both machine-hive views are read explicitly; the view name is part of each id, so the
        // same value name under the two views yields two separate items.
        ReadRegistryStartupItems(
            RegistryHive.LocalMachine,
            RegistryView.Registry64,
            "All Users",
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            "Registry Run",
            items,
            cancellationToken);

        ReadRegistryStartupItems(
            RegistryHive.LocalMachine,
            RegistryView.Registry64,
            "All Users",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            "Registry RunOnce",
            items,
            cancellationToken);

        ReadRegistryStartupItems(
            RegistryHive.LocalMachine,
            RegistryView.Registry32,
            "All Users",
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            "Registry Run (32-bit)",
            items,
            cancellationToken);

        ReadRegistryStartupItems(
            RegistryHive.LocalMachine,
            RegistryView.Registry32,
            "All Users",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            "Registry RunOnce (32-bit)",
            items,
            cancellationToken);

        // Each Startup folder adds one item per file, with the file path as its command.
        ReadStartupFolder(
            Environment.SpecialFolder.Startup,
            "Current User",
            "Startup Folder",
            items,
            cancellationToken);

        ReadStartupFolder(
            Environment.SpecialFolder.CommonStartup,
            "All Users",
            "Startup Folder",
            items,
            cancellationToken);

        // Ids are compared case-insensitively, so this keeps the first item of any id read more
        // than once and drops the rest.
        items = items
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // A saved disabled record whose id matches a live item is skipped below, so the live item
        // wins and the record is left on disk, not deleted.
        var activeIds = items
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var disabledRecord in LoadDisabledRecords())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (activeIds.Contains(disabledRecord.Id))
            {
                continue;
            }

            items.Add(CreateDisabledStartupItem(disabledRecord));
        }

        // False sorts before true, so the descending order puts enabled items first; within each
        // group, names sort case-insensitively.
        var orderedItems = items
            .OrderByDescending(item => item.IsEnabled)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Both helper services receive the merged and ordered list, so disabled entries get
        // recommendations and measurements too.
        _recommendationService.ApplyRecommendations(orderedItems);
        _impactMeasurementService.ApplyLatestMeasurements(orderedItems);

        return orderedItems;
    }

    public async Task<StartupOperationResult> SetEnabledAsync(
        string itemId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // Subscription state is loaded before the entitlement check; without full access to
        // startup optimization, the method returns a failure without touching the registry or the
        // file system.
        await SubscriptionService.Instance.InitializeAsync();

        if (!FeatureEntitlementService.Instance.HasFullAccess(
                GalnoNorFeature.StartupOptimization))
        {
            return StartupOperationResult.Fail(
                itemId,
                "Changing startup behavior is included with GalnoNor Plus and Pro. " +
                "Free can analyze startup impact. Nothing was changed.");
        }

        // Passes true for history, so a user-initiated change becomes a candidate for undo.
        return await Task.Run(
            () => SetEnabledCore(itemId, enabled, true, cancellationToken),
            cancellationToken);
    }

    public Task<StartupOperationResult> UndoLastChangeAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Picks the newest history entry not yet marked undone, so repeated undo calls walk
            // back through earlier changes one at a time.
            var lastChange = GetLastUndoableChange();

            if (lastChange is null)
            {
                return StartupOperationResult.Fail(
                    string.Empty,
                    "There is no startup change available to undo.");
            }

            // Sets the item back to the state it had before the recorded change, with history off
            // so the reversal itself never becomes an undo target.
            var result = SetEnabledCore(
                lastChange.ItemId,
                lastChange.PreviousEnabled,
                false,
                cancellationToken);

            if (!result.Success)
            {
                return result;
            }

            // Runs only after a successful result, so a failed undo leaves the entry available for
            // another attempt. An item already in its target state also counts as success and is
            // marked undone.
            MarkHistoryRecordUndone(lastChange.OperationId);

            return StartupOperationResult.Ok(
                lastChange.ItemId,
                $"Undid the last startup change for {lastChange.Name}.",
                true);
        },
        cancellationToken);
    }

    /// <summary>
    /// Reads the history file on each call and does not check that the item still exists, so a
    /// later undo can still fail as not found.
    /// </summary>
    public bool HasUndoableChange()
    {
        return GetLastUndoableChange() is not null;
    }

    /// <summary>
    /// Works from a fresh scan rather than the caller's copy, so the decision uses the current
    /// registry and folder state; the id lookup is case-insensitive, like the ids themselves.
    /// </summary>
    private StartupOperationResult SetEnabledCore(
        string itemId,
        bool enabled,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var item = GetStartupItems(cancellationToken)
            .FirstOrDefault(candidate =>
                candidate.Id.Equals(
                    itemId,
                    StringComparison.OrdinalIgnoreCase));

        if (item is null)
        {
            return StartupOperationResult.Fail(
                itemId,
                "The startup item could not be found. Refresh the list and try again.");
        }

        // A request for the state the item already has is reported as success with the last flag
        // false, while the real change paths set it true; nothing is written.
        if (item.IsEnabled == enabled)
        {
            return StartupOperationResult.Ok(
                item.Id,
                enabled
                    ? $"{item.Name} is already enabled."
                    : $"{item.Name} is already disabled.",
                false);
        }

        // Machine-wide items need an elevated process; this check stops the change before any
        // backup record is written.
        if (item.RequiresAdministrator && !IsRunningAsAdministrator())
        {
            return StartupOperationResult.Fail(
                item.Id,
                "Administrator privileges are required to change this all-users startup item. " +
                "Run GalnoNor as administrator and try again.");
        }

        return enabled
            ? EnableItem(item, recordHistory, cancellationToken)
            : DisableItem(item, recordHistory, cancellationToken);
    }

    /// <summary>
    /// Chooses the disable path by source label. Any label starting with "Registry" covers Run,
    /// RunOnce and their 32-bit variants; only the exact "Startup Folder" label takes the file
    /// path.
    /// </summary>
    private StartupOperationResult DisableItem(
        StartupItem item,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!item.IsEnabled)
        {
            return StartupOperationResult.Ok(
                item.Id,
                $"{item.Name} is already disabled.",
                false);
        }

        if (IsRegistryItem(item))
        {
            return DisableRegistryItem(item, recordHistory, cancellationToken);
        }

        if (IsStartupFolderItem(item))
        {
            return DisableStartupFolderItem(item, recordHistory, cancellationToken);
        }

        return StartupOperationResult.Fail(
            item.Id,
            "GalnoNor does not yet support changing this startup source.");
    }

    /// <summary>
    /// Restoring works from the saved record rather than the item, because the record holds the
    /// command, value kind and backup path that the live system no longer has.
    /// </summary>
    private StartupOperationResult EnableItem(
        StartupItem item,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (item.IsEnabled)
        {
            return StartupOperationResult.Ok(
                item.Id,
                $"{item.Name} is already enabled.",
                false);
        }

        var disabledRecord = LoadDisabledRecords()
            .FirstOrDefault(candidate =>
                candidate.Id.Equals(
                    item.Id,
                    StringComparison.OrdinalIgnoreCase));

        if (disabledRecord is null)
        {
            return StartupOperationResult.Fail(
                item.Id,
                "GalnoNor could not find the backup required to restore this startup item.");
        }

        // Uses the admin flag stored in the record, which was copied from the item when it was
        // disabled.
        if (disabledRecord.RequiresAdministrator && !IsRunningAsAdministrator())
        {
            return StartupOperationResult.Fail(
                item.Id,
                "Administrator privileges are required to restore this all-users startup item.");
        }

        // Same source dispatch as disabling, driven by the record's source label.
        if (disabledRecord.Source.StartsWith("Registry", StringComparison.OrdinalIgnoreCase))
        {
            return EnableRegistryItem(
                disabledRecord,
                recordHistory,
                cancellationToken);
        }

        if (disabledRecord.Source.Equals(
                "Startup Folder",
                StringComparison.OrdinalIgnoreCase))
        {
            return EnableStartupFolderItem(
                disabledRecord,
                recordHistory,
                cancellationToken);
        }

        return StartupOperationResult.Fail(
            item.Id,
            "GalnoNor does not yet support restoring this startup source.");
    }

    /// <summary>
    /// Deletes one Run or RunOnce value after saving a record of it. The record is written first so
    /// the command can still be found once the value is gone; each failure path reached before the
    /// deletion removes the record again.
    /// </summary>
    private StartupOperationResult DisableRegistryItem(
        StartupItem item,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only plain and expandable strings are handled; a kind that could not be read during the
        // scan was stored as Unknown and is refused here too, leaving the value untouched.
        if (item.RegistryValueKind != (int)RegistryValueKind.String &&
            item.RegistryValueKind != (int)RegistryValueKind.ExpandString)
        {
            return StartupOperationResult.Fail(
                item.Id,
                "This registry startup value uses an unsupported data type, so GalnoNor left it unchanged.");
        }

        // The stored command is the unexpanded text read during the scan, so a value such as
        // %ProgramFiles%\App\app.exe is written back exactly as it was.
        UpsertDisabledRecord(CreateDisabledRecord(item));

        try
        {
            var hive = ParseRegistryHive(item.RegistryHiveName);
            var view = ParseRegistryView(item.RegistryViewName);

            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(item.RegistrySubKey, writable: true);

            if (key is null)
            {
                RemoveDisabledRecord(item.Id);

                return StartupOperationResult.Fail(
                    item.Id,
                    "The startup registry location could not be opened for writing.");
            }

            // Re-reads the value just before deleting it, so a value removed since the scan gives
            // a clear failure message instead of an exception.
            var currentValue = key.GetValue(
                item.RegistryValueName,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);

            if (currentValue is null)
            {
                RemoveDisabledRecord(item.Id);

                return StartupOperationResult.Fail(
                    item.Id,
                    "The startup registry value no longer exists. Refresh the list and try again.");
            }

            // With throwOnMissingValue, a value that disappears at this moment throws into the
            // generic catch, which removes the record.
            key.DeleteValue(item.RegistryValueName, throwOnMissingValue: true);

            if (recordHistory)
            {
                // The value is already gone here, so a history write that fails must not remove
                // the saved record; the entry stays restorable from the disabled list.
                try
                {
                    AppendHistory(item, true, false);
                }
                catch
                {
                }
            }

            return StartupOperationResult.Ok(
                item.Id,
                $"{item.Name} was safely disabled. GalnoNor saved the original registry value for restore/undo.",
                true);
        }
        catch (UnauthorizedAccessException)
        {
            RemoveDisabledRecord(item.Id);

            return StartupOperationResult.Fail(
                item.Id,
                "Windows denied access. Administrator privileges may be required.");
        }
        catch (Exception ex)
        {
            RemoveDisabledRecord(item.Id);

            return StartupOperationResult.Fail(
                item.Id,
                $"GalnoNor could not disable {item.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the saved command back under its original hive, view, subkey, name and value kind,
    /// then drops the record; if the write throws, the record stays so the restore can be retried.
    /// </summary>
    private StartupOperationResult EnableRegistryItem(
        DisabledStartupRecord record,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // An unrecognised hive name throws and is reported through the generic catch; an
            // unrecognised view falls back to the default view.
            var hive = ParseRegistryHive(record.RegistryHiveName);
            var view = ParseRegistryView(record.RegistryViewName);
            // The kind was saved as an integer; casting it back keeps an ExpandString value
            // expandable after restore.
            var valueKind = (RegistryValueKind)record.RegistryValueKind;

            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(record.RegistrySubKey, writable: true);

            // If the key itself no longer exists, nothing is created and the record is kept.
            if (key is null)
            {
                return StartupOperationResult.Fail(
                    record.Id,
                    "The original startup registry location could not be opened for writing.");
            }

            key.SetValue(
                record.RegistryValueName,
                record.Command,
                valueKind);

            RemoveDisabledRecord(record.Id);

            if (recordHistory)
            {
                AppendHistory(
                    CreateDisabledStartupItem(record),
                    false,
                    true);
            }

            return StartupOperationResult.Ok(
                record.Id,
                $"{record.Name} was restored to its original startup registry location.",
                true);
        }
        catch (UnauthorizedAccessException)
        {
            return StartupOperationResult.Fail(
                record.Id,
                "Windows denied access. Administrator privileges may be required.");
        }
        catch (Exception ex)
        {
            return StartupOperationResult.Fail(
                record.Id,
                $"GalnoNor could not restore {record.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves the file out of its Startup folder into the backup folder. The record, including the
    /// backup path, is written before the move so the file can be found again once it has left the
    /// folder.
    /// </summary>
    private StartupOperationResult DisableStartupFolderItem(
        StartupItem item,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The path comes from the scan, so a file deleted since then fails here before any record
        // is written.
        if (string.IsNullOrWhiteSpace(item.OriginalFilePath) ||
            !File.Exists(item.OriginalFilePath))
        {
            return StartupOperationResult.Fail(
                item.Id,
                "The startup file no longer exists. Refresh the list and try again.");
        }

        Directory.CreateDirectory(DisabledFilesDirectory);

        var extension = Path.GetExtension(item.OriginalFilePath);

        // The id is derived from the full original path, so a given file always maps to the same
        // backup name; for example, App.lnk becomes its 24-character id followed by .lnk.
        var backupPath = Path.Combine(
            DisabledFilesDirectory,
            item.Id + extension);

        var record = CreateDisabledRecord(item);
        record.BackupFilePath = backupPath;

        UpsertDisabledRecord(record);

        try
        {
            // A file already at the backup name is deleted first, because File.Move without
            // overwrite throws when the target exists.
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            // If the move throws, the catch removes the record, since the file never left the
            // Startup folder.
            File.Move(item.OriginalFilePath, backupPath);

            if (recordHistory)
            {
                // The file is already in the backup folder here, so a history write that fails
                // must not remove the saved record; the entry stays restorable.
                try
                {
                    AppendHistory(item, true, false);
                }
                catch
                {
                }
            }

            return StartupOperationResult.Ok(
                item.Id,
                $"{item.Name} was moved out of the Windows Startup folder and backed up by GalnoNor.",
                true);
        }
        catch (UnauthorizedAccessException)
        {
            RemoveDisabledRecord(item.Id);

            return StartupOperationResult.Fail(
                item.Id,
                "Windows denied access. Administrator privileges may be required.");
        }
        catch (Exception ex)
        {
            RemoveDisabledRecord(item.Id);

            return StartupOperationResult.Fail(
                item.Id,
                $"GalnoNor could not disable {item.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves the backup file back to the path recorded at disable time and refuses to overwrite
    /// anything now at that path. The record is dropped only after the move succeeds.
    /// </summary>
    private StartupOperationResult EnableStartupFolderItem(
        DisabledStartupRecord record,
        bool recordHistory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(record.BackupFilePath) ||
            !File.Exists(record.BackupFilePath))
        {
            return StartupOperationResult.Fail(
                record.Id,
                "The GalnoNor backup file required to restore this startup item is missing.");
        }

        if (string.IsNullOrWhiteSpace(record.OriginalFilePath))
        {
            return StartupOperationResult.Fail(
                record.Id,
                "The original Startup-folder path is missing from the GalnoNor backup.");
        }

        try
        {
            // Recreates the Startup folder if it has been removed, so the move has a destination.
            var parentDirectory = Path.GetDirectoryName(record.OriginalFilePath);

            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
            }

            // A failure at this check leaves both the backup file and the record intact.
            if (File.Exists(record.OriginalFilePath))
            {
                return StartupOperationResult.Fail(
                    record.Id,
                    "A file already exists at the original Startup-folder location. GalnoNor did not overwrite it.");
            }

            File.Move(record.BackupFilePath, record.OriginalFilePath);

            RemoveDisabledRecord(record.Id);

            if (recordHistory)
            {
                AppendHistory(
                    CreateDisabledStartupItem(record),
                    false,
                    true);
            }

            return StartupOperationResult.Ok(
                record.Id,
                $"{record.Name} was restored to the Windows Startup folder.",
                true);
        }
        catch (UnauthorizedAccessException)
        {
            return StartupOperationResult.Fail(
                record.Id,
                "Windows denied access. Administrator privileges may be required.");
        }
        catch (Exception ex)
        {
            return StartupOperationResult.Fail(
                record.Id,
                $"GalnoNor could not restore {record.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one enabled item per value of a single Run or RunOnce key. A missing key adds nothing,
    /// and any exception ends the scan of that key while keeping the items already added.
    /// </summary>
    private static void ReadRegistryStartupItems(
        RegistryHive hive,
        RegistryView view,
        string scope,
        string subKeyPath,
        string source,
        List<StartupItem> items,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKeyPath, writable: false);

            if (key is null)
            {
                return;
            }

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                // One fixed value name is skipped, so that entry never appears in the list and
                // cannot be changed through it.
                if (valueName.Equals(
                        "GalnoNorLoginMonitor",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Environment variables are left unexpanded so the command can be restored
                // verbatim; expansion happens only when looking for the executable.
                var rawValue = key.GetValue(
                    valueName,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);

                // A null result becomes an empty command; other data types are converted to text
                // for display.
                var command = Convert.ToString(rawValue) ?? string.Empty;

                RegistryValueKind kind;

                try
                {
                    // If the kind cannot be read, it is recorded as Unknown, which later makes the
                    // item refuse to be disabled.
                    kind = key.GetValueKind(valueName);
                }
                catch
                {
                    kind = RegistryValueKind.Unknown;
                }

                var executablePath = ExtractExecutablePath(command);
                // The id hashes hive, view, subkey and value name, so the same name in Run and in
                // RunOnce, or in the two machine views, gives distinct ids.
                var itemId = CreateRegistryItemId(hive, view, subKeyPath, valueName);
                var isMachineWide =
                    hive == RegistryHive.LocalMachine;

                // An empty value name is the key's default value. It gets a placeholder display
                // name, while the empty name is kept for later reads and deletes. Current-user
                // entries are always modifiable; machine-wide ones only when the process is
                // elevated.
                items.Add(new StartupItem
                {
                    Id = itemId,
                    Name = string.IsNullOrWhiteSpace(valueName)
                        ? "(Unnamed startup entry)"
                        : valueName,
                    Command = command,
                    Source = source,
                    Scope = scope,
                    Location = $"{hive}\\{subKeyPath}",
                    ExecutablePath = executablePath,
                    Publisher = GetPublisher(executablePath),
                    IsEnabled = true,
                    RequiresAdministrator = isMachineWide,
                    CanModify = !isMachineWide || IsRunningAsAdministrator(),
                    RegistryHiveName = hive.ToString(),
                    RegistryViewName = view.ToString(),
                    RegistrySubKey = subKeyPath,
                    RegistryValueName = valueName,
                    RegistryValueKind = (int)kind
                });
            }
        }
        catch
        {
            // A damaged or protected registry branch should never prevent
            // GalnoNor from showing the rest of the startup list.
        }
    }

    /// <summary>
    /// Adds one enabled item per file directly inside the given Startup folder; subfolders are not
    /// searched, and a missing folder adds nothing.
    /// </summary>
    private static void ReadStartupFolder(
        Environment.SpecialFolder folder,
        string scope,
        string source,
        List<StartupItem> items,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var folderPath = Environment.GetFolderPath(folder);

            if (string.IsNullOrWhiteSpace(folderPath) ||
                !Directory.Exists(folderPath))
            {
                return;
            }

            var isMachineWide =
                folder == Environment.SpecialFolder.CommonStartup;

            foreach (var filePath in Directory.EnumerateFiles(folderPath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(filePath);

                // desktop.ini holds folder display settings, not a program to start.
                if (fileName.Equals(
                        "desktop.ini",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The file itself becomes the executable path when it exists; shortcuts are not
                // resolved to their targets, so the publisher lookup uses the file in the folder.
                var executablePath = ExtractExecutablePath(filePath);
                // Because the id hashes the full path, renaming or moving the file produces a new
                // id.
                var itemId = CreateFileItemId(filePath);

                items.Add(new StartupItem
                {
                    Id = itemId,
                    Name = Path.GetFileNameWithoutExtension(filePath),
                    Command = filePath,
                    Source = source,
                    Scope = scope,
                    Location = folderPath,
                    ExecutablePath = executablePath,
                    Publisher = GetPublisher(executablePath),
                    IsEnabled = true,
                    RequiresAdministrator = isMachineWide,
                    CanModify = !isMachineWide || IsRunningAsAdministrator(),
                    OriginalFilePath = filePath
                });
            }
        }
        catch
        {
            // A missing or protected Startup folder is acceptable.
        }
    }

    /// <summary>
    /// Rebuilds a displayable item from a saved record, always marked disabled; CanModify is
    /// recomputed from the current process's elevation rather than read from the record.
    /// </summary>
    private static StartupItem CreateDisabledStartupItem(
        DisabledStartupRecord record)
    {
        var isMachineWide = record.RequiresAdministrator;
        var canModify = !isMachineWide || IsRunningAsAdministrator();

        return new StartupItem
        {
            Id = record.Id,
            Name = record.Name,
            Command = record.Command,
            Source = record.Source,
            Scope = record.Scope,
            Location = record.Location,
            Publisher = record.Publisher,
            ExecutablePath = record.ExecutablePath,
            IsEnabled = false,
            RequiresAdministrator = record.RequiresAdministrator,
            CanModify = canModify,
            RegistryHiveName = record.RegistryHiveName,
            RegistryViewName = record.RegistryViewName,
            RegistrySubKey = record.RegistrySubKey,
            RegistryValueName = record.RegistryValueName,
            RegistryValueKind = record.RegistryValueKind,
            OriginalFilePath = record.OriginalFilePath,
            BackupFilePath = record.BackupFilePath
        };
    }

    /// <summary>
    /// Snapshots every field needed to restore the item later; DisabledAt uses local time.
    /// </summary>
    private static DisabledStartupRecord CreateDisabledRecord(StartupItem item)
    {
        return new DisabledStartupRecord
        {
            Id = item.Id,
            Name = item.Name,
            Command = item.Command,
            Source = item.Source,
            Scope = item.Scope,
            Location = item.Location,
            Publisher = item.Publisher,
            ExecutablePath = item.ExecutablePath,
            RequiresAdministrator = item.RequiresAdministrator,
            RegistryHiveName = item.RegistryHiveName,
            RegistryViewName = item.RegistryViewName,
            RegistrySubKey = item.RegistrySubKey,
            RegistryValueName = item.RegistryValueName,
            RegistryValueKind = item.RegistryValueKind,
            OriginalFilePath = item.OriginalFilePath,
            BackupFilePath = item.BackupFilePath,
            DisabledAt = DateTime.Now
        };
    }

    private static bool IsRegistryItem(StartupItem item)
    {
        return item.Source.StartsWith(
            "Registry",
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStartupFolderItem(StartupItem item)
    {
        return item.Source.Equals(
            "Startup Folder",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "REG|CurrentUser|Default|Software\Microsoft\Windows\CurrentVersion\Run|Updater" is
    /// passed to CreateStableId; the hive and view enum names keep current-user entries and the two
    /// machine views apart.
    /// </summary>
    private static string CreateRegistryItemId(
        RegistryHive hive,
        RegistryView view,
        string subKey,
        string valueName)
    {
        return CreateStableId(
            $"REG|{hive}|{view}|{subKey}|{valueName}");
    }

    private static string CreateFileItemId(string originalPath)
    {
        // GetFullPath normalizes the path, so different spellings of the same file's location hash
        // alike.
        return CreateStableId(
            "FILE|" + Path.GetFullPath(originalPath));
    }

    /// <summary>
    /// Uppercases the input so ids ignore case, hashes it with SHA-256 (32 bytes, 64 hex
    /// characters) and keeps the first 24 hex characters, which are the first 12 bytes. The same
    /// input always gives the same id across runs.
    /// </summary>
    private static string CreateStableId(string value)
    {
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes(value.ToUpperInvariant()));

        return Convert.ToHexString(bytes)[..24];
    }

    /// <summary>
    /// Tries three ways to find an existing file in a command and returns the first that exists:
    /// the whole command with outer quotes trimmed, the text inside a leading quoted part, and
    /// everything up to the first ".exe". Otherwise it returns an empty string.
    /// </summary>
    private static string ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return string.Empty;
        }

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(
                command.Trim());

            var withoutQuotes = expanded.Trim('"');

            if (File.Exists(withoutQuotes))
            {
                return withoutQuotes;
            }

            // Example: "C:\Program Files\App\app.exe" followed by --minimized fails the first test
            // because the argument remains; the closing quote is found after app.exe, and the text
            // between the quotes is tested.
            if (expanded.StartsWith("\"", StringComparison.Ordinal))
            {
                var closingQuote = expanded.IndexOf(
                    '"',
                    startIndex: 1);

                // Requiring an index above 1 rejects an empty pair of quotes at the start.
                if (closingQuote > 1)
                {
                    var quoted = expanded.Substring(
                        1,
                        closingQuote - 1);

                    if (File.Exists(quoted))
                    {
                        return quoted;
                    }
                }
            }

            // Example: C:\Tools\app.exe /silent is cut four characters past the match, giving
            // C:\Tools\app.exe; only the first occurrence is tried.
            var exeIndex = expanded.IndexOf(
                ".exe",
                StringComparison.OrdinalIgnoreCase);

            if (exeIndex >= 0)
            {
                var candidate = expanded[..(exeIndex + 4)]
                    .Trim()
                    .Trim('"');

                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch
        {
        }

        // Reached when no test finds a file or when expansion or a file check throws.
        return string.Empty;
    }

    /// <summary>
    /// Prefers the common name of the file's signing certificate, then the company name in its
    /// version resource. It returns "Unknown" when neither is available or the path is not an
    /// existing file.
    /// </summary>
    private static string GetPublisher(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !File.Exists(executablePath))
        {
            return "Unknown";
        }

        try
        {
            using var certificate = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(executablePath));

            var subject = certificate.Subject;
            var commonName = GetCommonName(subject);

            if (!string.IsNullOrWhiteSpace(commonName))
            {
                return commonName;
            }
        }
        catch
        {
        }

        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(
                executablePath);

            return string.IsNullOrWhiteSpace(versionInfo.CompanyName)
                ? "Unknown"
                : versionInfo.CompanyName;
        }
        catch
        {
            return "Unknown";
        }
    }

    private static string? GetCommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return null;
        }

        // Example: the subject "CN=Sample Signer, O=Sample Org, C=US" yields "Sample Signer"; the
        // first component starting with CN= wins, and surrounding quotes are removed.
        var components = subject.Split(',');

        foreach (var component in components)
        {
            var trimmed = component.Trim();

            if (!trimmed.StartsWith(
                    "CN=",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return trimmed[3..].Trim().Trim('"');
        }

        return null;
    }

    /// <summary>
    /// Returns false if the identity cannot be obtained, which keeps machine-wide items marked as
    /// not modifiable.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(
                WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws for an unrecognised name; the enable and disable paths catch the exception and report
    /// its message as a failure.
    /// </summary>
    private static RegistryHive ParseRegistryHive(string value)
    {
        if (!Enum.TryParse<RegistryHive>(
                value,
                ignoreCase: true,
                out var hive))
        {
            throw new InvalidOperationException(
                $"Unknown registry hive: {value}");
        }

        return hive;
    }

    /// <summary>
    /// A blank or unrecognised view name falls back to the default view instead of failing.
    /// </summary>
    private static RegistryView ParseRegistryView(string value)
    {
        return Enum.TryParse<RegistryView>(
            value,
            ignoreCase: true,
            out var view)
            ? view
            : RegistryView.Default;
    }

    private static List<DisabledStartupRecord> LoadDisabledRecords()
    {
        lock (StateLock)
        {
            return ReadJsonList<DisabledStartupRecord>(
                DisabledStatePath);
        }
    }

    /// <summary>
    /// Removes any record with the same id (case-insensitive) before appending, so the file never
    /// holds two records for one item.
    /// </summary>
    private static void UpsertDisabledRecord(DisabledStartupRecord record)
    {
        lock (StateLock)
        {
            var records = ReadJsonList<DisabledStartupRecord>(
                DisabledStatePath);

            records.RemoveAll(item =>
                item.Id.Equals(record.Id, StringComparison.OrdinalIgnoreCase));

            records.Add(record);

            WriteJsonAtomic(
                DisabledStatePath,
                records);
        }
    }

    /// <summary>
    /// Removing an id that is not present still rewrites the file with the same contents.
    /// </summary>
    private static void RemoveDisabledRecord(string itemId)
    {
        lock (StateLock)
        {
            var records = ReadJsonList<DisabledStartupRecord>(
                DisabledStatePath);

            records.RemoveAll(item =>
                item.Id.Equals(
                    itemId,
                    StringComparison.OrdinalIgnoreCase));

            WriteJsonAtomic(
                DisabledStatePath,
                records);
        }
    }

    /// <summary>
    /// Each entry gets a new GUID and a local timestamp; undo later marks it by that GUID.
    /// </summary>
    private static void AppendHistory(
        StartupItem item,
        bool previousEnabled,
        bool newEnabled)
    {
        lock (StateLock)
        {
            var history = ReadJsonList<StartupChangeRecord>(
                HistoryPath);

            history.Add(new StartupChangeRecord
            {
                OperationId = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ItemId = item.Id,
                Name = item.Name,
                PreviousEnabled = previousEnabled,
                NewEnabled = newEnabled,
                Undone = false
            });

            // Example: with 201 entries after the add, the newest 200 by timestamp are kept and
            // put back in ascending order, so the oldest entry is dropped.
            if (history.Count > 200)
            {
                history = history
                    .OrderByDescending(record => record.Timestamp)
                    .Take(200)
                    .OrderBy(record => record.Timestamp)
                    .ToList();
            }

            WriteJsonAtomic(HistoryPath, history);
        }
    }

    /// <summary>
    /// Undo uses only ItemId and PreviousEnabled from this entry; NewEnabled is stored but not
    /// consulted.
    /// </summary>
    private static StartupChangeRecord? GetLastUndoableChange()
    {
        lock (StateLock)
        {
            return ReadJsonList<StartupChangeRecord>(HistoryPath)
                .Where(item => !item.Undone)
                .OrderByDescending(item => item.Timestamp)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// If no entry has that GUID, for example because trimming removed it, the file is left
    /// unchanged.
    /// </summary>
    private static void MarkHistoryRecordUndone(Guid operationId)
    {
        lock (StateLock)
        {
            var records = ReadJsonList<StartupChangeRecord>(HistoryPath);

            var match = records.FirstOrDefault(item =>
                item.OperationId == operationId);

            if (match is not null)
            {
                match.Undone = true;

                WriteJsonAtomic(
                    HistoryPath,
                    records);
            }
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON that is null, all read as an empty list.
    /// </summary>
    private static List<T> ReadJsonList<T>(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }

            var json = File.ReadAllText(path);

            return JsonSerializer.Deserialize<List<T>>(
                       json,
                       JsonOptions) ??
                   [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The JSON is written in full to a sibling ".tmp" file and then copied over the target, so an
    /// exception while writing the temporary file leaves the existing file as it was; the temporary
    /// file is deleted only after the copy succeeds.
    /// </summary>
    private static void WriteJsonAtomic<T>(
        string path,
        T value)
    {
        // Creating the directory on every write lets the first save work on a profile where it
        // does not exist yet.
        Directory.CreateDirectory(StateDirectory);

        var temporaryPath = path + ".tmp";

        var json = JsonSerializer.Serialize(
            value,
            JsonOptions);

        File.WriteAllText(
            temporaryPath,
            json);

        File.Copy(
            temporaryPath,
            path,
            overwrite: true);

        File.Delete(temporaryPath);
    }

    /// <summary>
    /// Persisted form of a disabled item in startup-disabled.json; it carries both the registry and
    /// the file fields so one list can hold either kind, and Source decides which set the enable
    /// path uses.
    /// </summary>
    private sealed class DisabledStartupRecord
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Publisher { get; set; } = "Unknown";
        public string ExecutablePath { get; set; } = string.Empty;
        public bool RequiresAdministrator { get; set; }

        public string RegistryHiveName { get; set; } = string.Empty;
        public string RegistryViewName { get; set; } = string.Empty;
        public string RegistrySubKey { get; set; } = string.Empty;
        public string RegistryValueName { get; set; } = string.Empty;
        public int RegistryValueKind { get; set; } = -1;

        public string OriginalFilePath { get; set; } = string.Empty;
        public string BackupFilePath { get; set; } = string.Empty;

        public DateTime DisabledAt { get; set; }
    }

    /// <summary>
    /// One entry in startup-history.json; PreviousEnabled is the state undo restores, and Undone
    /// hides the entry from any later undo.
    /// </summary>
    private sealed class StartupChangeRecord
    {
        public Guid OperationId { get; set; }
        public DateTime Timestamp { get; set; }
        public string ItemId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool PreviousEnabled { get; set; }
        public bool NewEnabled { get; set; }
        public bool Undone { get; set; }
    }
}
