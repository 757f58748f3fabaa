/*
 * Gathers device, driver, restart and Windows Update evidence into one result object and then
 * grades it. CollectAsync runs the steps in a fixed order: present Plug and Play devices first,
 * then the signed-driver inventory, which is filtered against those devices and takes their
 * identifiers, then the registry restart checks, the event-log install history, and last the agent
 * search for available updates. Each step writes its records and one source status entry into the
 * shared result and catches its own failures, so one unreadable source does not stop the others.
 * Evaluate runs last because it grades each area by which sources were marked readable.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GalnoNor.Optimizer.Models;
using Microsoft.Win32;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Read-only collection of driver and Windows Update evidence: the present signed-driver inventory
/// (WMI Win32_PnPSignedDriver), present devices with a ConfigManager problem code (Win32_PnPEntity),
/// available non-hidden updates (Windows Update Agent COM API), recent install history
/// (WindowsUpdateClient Operational log) and the standard restart-pending registry indicators.
/// Nothing here installs, enables, disables or changes drivers, devices or update settings.
/// </summary>
public sealed class DriverAndUpdateHealthService
{
    // Source names are matched by the projection and guidance services; keep them identical.
    private const string SignedDriverSource = "Win32_PnPSignedDriver";
    private const string DeviceProblemSource = "Win32_PnPEntity";
    /// <summary>
    /// Label for the COM search step. Evaluate treats updates as readable when this source or the
    /// history source was marked available.
    /// </summary>
    private const string WindowsUpdateAgentSource = "Windows Update Agent";
    private const string UpdateHistorySource = "Microsoft-Windows-WindowsUpdateClient/Operational";
    private const string RestartSource = "Windows reboot-pending indicators";

    /// <summary>
    /// The event-log query reaches back this many days. Evaluate's failure and success figures
    /// cover 7 days, a sub-window of this one.
    /// </summary>
    private const int HistoryLookbackDays = 30;
    /// <summary>
    /// Caps the number of events wevtutil returns. With newest-first reading, a busy log drops its
    /// oldest events, not its newest.
    /// </summary>
    private const int MaxHistoryEvents = 200;
    /// <summary>
    /// Failure count in the 7-day figure at which update health becomes Attention: 2 failures give
    /// Observe, 3 give Attention.
    /// </summary>
    private const int RecurringFailureAttentionThreshold = 3;

    public async Task<DriverAndUpdateHealthResult> CollectAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The timestamp uses local time with its offset. The result object gathers every source's
        // records and status.
        var result = new DriverAndUpdateHealthResult { CollectedAt = DateTimeOffset.Now };

        progress?.Report("Reading present Plug and Play devices...");
        // Devices are read first because CollectSignedDrivers needs this dictionary to skip absent
        // devices and to reuse device hardware IDs.
        var entities = await Task.Run(() => CollectEntities(result), cancellationToken);
        // Checks for cancellation between steps. If it is requested, the partly filled result is
        // dropped and OperationCanceledException reaches the caller.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Reading the signed-driver inventory...");
        var signers = await Task.Run(() => CollectSignedDrivers(result, entities), cancellationToken);
        // Grouping runs right after the inventory step, using the signer map that the step
        // returned. If that step failed, both inputs may be empty and the grouped list is empty
        // too.
        result.NormalizedDrivers = NormalizeDrivers(result.Drivers, signers);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Checking restart-pending indicators...");
        // This step reads only the registry, so it runs on the calling thread and not through
        // Task.Run.
        CollectRestartIndicators(result);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Reading Windows Update installation history...");
        await CollectUpdateHistoryAsync(result, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Searching Windows Update for available updates (read-only)...");
        await CollectPendingUpdatesAsync(result, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Must follow every collection step. Evaluate grades from the Sources entries and counts
        // those steps filled in.
        Evaluate(result);
        progress?.Report("Driver & Update Health evidence ready.");
        return result;
    }

    /// <summary>
    /// Holds the identifiers of one present device, keyed by DeviceId in CollectEntities, so the
    /// signed-driver step can reuse them.
    /// </summary>
    private sealed record PnPEntity(string DeviceId, string HardwareIds, string CompatibleIds);

    private static Dictionary<string, PnPEntity> CollectEntities(DriverAndUpdateHealthResult result)
    {
        // Device IDs are compared case-insensitively, so the signed-driver lookup matches IDs that
        // differ only in letter case.
        var entities = new Dictionary<string, PnPEntity>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode, HardwareID, CompatibleID, Present FROM Win32_PnPEntity");
            foreach (var instance in searcher.Get().OfType<ManagementObject>())
            {
                using (instance)
                {
                    // Only an explicit false skips the device. A missing or non-bool Present value
                    // keeps it.
                    if (instance["Present"] is bool present && !present)
                    {
                        continue;
                    }

                    var deviceId = AsString(instance["DeviceID"]);
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        // A repeated DeviceID overwrites the earlier entry. Devices with a blank
                        // ID are left out of the dictionary but can still be reported as problems
                        // below.
                        entities[deviceId] = new PnPEntity(
                            deviceId,
                            JoinIdentifiers(instance["HardwareID"]),
                            JoinIdentifiers(instance["CompatibleID"]));
                    }

                    // A null error code counts as 0 (working), so ClassifyProblem gives null and
                    // the device adds no problem item.
                    var code = instance["ConfigManagerErrorCode"] is null ? 0 : Convert.ToInt32(instance["ConfigManagerErrorCode"], CultureInfo.InvariantCulture);
                    var problem = ClassifyProblem(code);
                    if (problem is null)
                    {
                        continue;
                    }

                    result.DriverProblems.Add(new DriverProblemItem
                    {
                        Name = AsString(instance["Name"]),
                        DeviceClass = AsString(instance["PNPClass"]),
                        Manufacturer = AsString(instance["Manufacturer"]),
                        ConfigManagerErrorCode = code,
                        State = problem.Value.State,
                        StatusText = StateText(problem.Value.State),
                        Detail = problem.Value.Detail
                    });
                }
            }

            result.Sources.Add(new DriverAndUpdateSourceStatus
            {
                SourceName = DeviceProblemSource,
                IsAvailable = true,
                StatusText = $"Readable • {entities.Count} present device{(entities.Count == 1 ? string.Empty : "s")} • {result.DriverProblems.Count} with a problem code"
            });
        }
        catch (Exception ex)
        {
            // Devices and problems added before the exception stay in the result, and the partly
            // filled dictionary is still returned to the caller.
            result.Sources.Add(Unavailable(DeviceProblemSource, ex));
        }

        return entities;
    }

    private static Dictionary<string, string> CollectSignedDrivers(
        DriverAndUpdateHealthResult result,
        IReadOnlyDictionary<string, PnPEntity> entities)
    {
        // Maps DeviceID to signer name. NormalizeDrivers uses it because Signer is not stored on
        // DriverInventoryItem.
        var signers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceName, DeviceID, HardWareID, CompatID, DeviceClass, Manufacturer, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned, Signer FROM Win32_PnPSignedDriver");
            foreach (var instance in searcher.Get().OfType<ManagementObject>())
            {
                using (instance)
                {
                    var deviceId = AsString(instance["DeviceID"]);
                    // Signed-driver rows for devices that are not present are left out, so the
                    // inventory describes the hardware currently attached.
                    if (entities.Count > 0 && !string.IsNullOrWhiteSpace(deviceId) && !entities.ContainsKey(deviceId))
                    {
                        continue;
                    }

                    // An empty DeviceID simply fails the lookup, which leaves entity null so the
                    // row's own identifier columns are used.
                    entities.TryGetValue(deviceId, out var entity);
                    result.Drivers.Add(new DriverInventoryItem
                    {
                        Name = AsString(instance["DeviceName"]),
                        DeviceId = deviceId,
                        HardwareIds = string.IsNullOrWhiteSpace(entity?.HardwareIds) ? JoinIdentifiers(instance["HardWareID"]) : entity.HardwareIds,
                        CompatibleIds = string.IsNullOrWhiteSpace(entity?.CompatibleIds) ? JoinIdentifiers(instance["CompatID"]) : entity.CompatibleIds,
                        DeviceClass = AsString(instance["DeviceClass"]),
                        Manufacturer = AsString(instance["Manufacturer"]),
                        DriverProvider = AsString(instance["DriverProviderName"]),
                        DriverVersion = AsString(instance["DriverVersion"]),
                        DriverDate = ParseCimDate(AsString(instance["DriverDate"])),
                        InfName = AsString(instance["InfName"]),
                        IsSigned = instance["IsSigned"] as bool?
                    });

                    var signer = AsString(instance["Signer"]);
                    if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(signer))
                    {
                        // When several rows share a DeviceID, the last non-blank signer wins.
                        signers[deviceId] = signer;
                    }
                }
            }

            result.Sources.Add(new DriverAndUpdateSourceStatus
            {
                SourceName = SignedDriverSource,
                IsAvailable = true,
                StatusText = $"Readable • {result.Drivers.Count} present driver record{(result.Drivers.Count == 1 ? string.Empty : "s")}"
            });
        }
        catch (Exception ex)
        {
            result.Sources.Add(Unavailable(SignedDriverSource, ex));
        }

        return signers;
    }

    /// <summary>
    /// Collapses raw records that describe the same driver package on identical devices (same name,
    /// class, manufacturer, provider, version, date, INF and signature state) into one group with
    /// an instance count. Groups are ordered by name, then version.
    /// </summary>
    public static List<NormalizedDriverInventoryItem> NormalizeDrivers(
        IEnumerable<DriverInventoryItem> drivers,
        IReadOnlyDictionary<string, string> signersByDeviceId)
    {
        return drivers
            .GroupBy(item => string.Join("\u001f",
                Clean(item.Name), Clean(item.DeviceClass), Clean(item.Manufacturer), Clean(item.DriverProvider),
                Clean(item.DriverVersion), item.DriverDate?.UtcDateTime.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                Clean(item.InfName), item.IsSigned?.ToString() ?? "?"),
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Display values come from the first record in the group, trimmed. Because the key
                // ignores case, letter case in the output follows that first record.
                var first = group.First();
                // The group's signer is the first non-blank signer found among its members' device
                // IDs, or empty when none has one.
                var signer = group
                    .Select(item => signersByDeviceId.TryGetValue(item.DeviceId, out var value) ? value : string.Empty)
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
                return new NormalizedDriverInventoryItem
                {
                    Name = first.Name.Trim(),
                    DeviceClass = first.DeviceClass.Trim(),
                    Manufacturer = first.Manufacturer.Trim(),
                    DriverProvider = first.DriverProvider.Trim(),
                    DriverVersion = first.DriverVersion.Trim(),
                    DriverDate = first.DriverDate,
                    InfName = first.InfName.Trim(),
                    Signer = signer,
                    IsSigned = first.IsSigned,
                    InstanceCount = group.Count()
                };
            })
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DriverVersion, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Treats a null field as empty, so records with missing values group together rather than
        // throwing.
        static string Clean(string value) => value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Maps a ConfigManager error code to a state and explanation; null for 0 (working) and 45
    /// (device not currently connected, which is not a present-device problem).
    /// </summary>
    public static (DriverUpdateHealthState State, string Detail)? ClassifyProblem(int code)
    {
        // Codes not listed fall to the default arm and count as Attention. For example, 99 gives
        // Attention with the generic message. Codes 14, 21 and 22 are only Observe.
        return code switch
        {
            0 or 45 => null,
            22 => (DriverUpdateHealthState.Observe, "The device is disabled (code 22)."),
            14 => (DriverUpdateHealthState.Observe, "The device needs a restart to finish configuration (code 14)."),
            21 => (DriverUpdateHealthState.Observe, "Windows is removing the device (code 21)."),
            1 => (DriverUpdateHealthState.Attention, "The device is not configured correctly (code 1)."),
            3 => (DriverUpdateHealthState.Attention, "The driver may be corrupted or the system is low on resources (code 3)."),
            10 => (DriverUpdateHealthState.Attention, "The device cannot start (code 10)."),
            12 => (DriverUpdateHealthState.Attention, "The device cannot find enough free resources (code 12)."),
            18 => (DriverUpdateHealthState.Attention, "The device drivers need to be reinstalled (code 18)."),
            19 => (DriverUpdateHealthState.Attention, "Windows cannot start the device because its configuration information is incomplete or damaged (code 19)."),
            24 => (DriverUpdateHealthState.Attention, "The device is not present, not working properly, or does not have all its drivers installed (code 24)."),
            28 => (DriverUpdateHealthState.Attention, "The drivers for this device are not installed (code 28)."),
            31 => (DriverUpdateHealthState.Attention, "Windows cannot load the drivers required for this device (code 31)."),
            32 => (DriverUpdateHealthState.Attention, "A driver service for this device has been disabled (code 32)."),
            37 => (DriverUpdateHealthState.Attention, "Windows cannot initialize the device driver (code 37)."),
            38 => (DriverUpdateHealthState.Attention, "A previous instance of the device driver is still in memory (code 38)."),
            39 => (DriverUpdateHealthState.Attention, "The driver may be corrupted or missing (code 39)."),
            43 => (DriverUpdateHealthState.Attention, "Windows stopped the device because it reported problems (code 43)."),
            48 => (DriverUpdateHealthState.Attention, "The driver was blocked because it has known issues with Windows (code 48)."),
            52 => (DriverUpdateHealthState.Attention, "Windows cannot verify the digital signature for the drivers of this device (code 52)."),
            _ => (DriverUpdateHealthState.Attention, $"Windows reports ConfigManager problem code {code} for this device.")
        };
    }

    private static void CollectRestartIndicators(DriverAndUpdateHealthResult result)
    {
        try
        {
            // Each check below treats the presence of a key or value as the signal, and it reads
            // no data from inside it.
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            // The RebootPending key existing is enough to count as pending. A missing key returns
            // null rather than throwing.
            using (var cbs = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            {
                if (cbs is not null) result.RestartPendingReasons.Add("Component Based Servicing");
            }

            using (var wu = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                if (wu is not null) result.RestartPendingReasons.Add("Windows Update");
            }

            using (var sessionManager = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                // Counts only a multi-string value with at least one entry. An empty array or a
                // value of another type does not count.
                if (sessionManager?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 })
                {
                    result.RestartPendingReasons.Add("Pending file rename operations");
                }
            }

            // Several indicators can be active at once. One is enough to set RestartPending.
            result.RestartPending = result.RestartPendingReasons.Count > 0;
            result.RestartEvidenceAvailable = true;
            result.Sources.Add(new DriverAndUpdateSourceStatus
            {
                SourceName = RestartSource,
                IsAvailable = true,
                StatusText = result.RestartPending ? "Readable • restart pending" : "Readable • no indicator active"
            });
        }
        catch (Exception ex)
        {
            // Clears any reasons added before the failure, so an unreadable registry reports no
            // restart instead of a partial list.
            result.RestartPending = false;
            result.RestartEvidenceAvailable = false;
            result.RestartPendingReasons.Clear();
            result.Sources.Add(Unavailable(RestartSource, ex));
        }
    }

    private static async Task CollectUpdateHistoryAsync(DriverAndUpdateHealthResult result, CancellationToken cancellationToken)
    {
        var wevtutil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wevtutil.exe");
        // Without the tool, the history source gets a status entry but IsAvailable is never set on
        // it.
        if (!File.Exists(wevtutil))
        {
            result.Sources.Add(new DriverAndUpdateSourceStatus { SourceName = UpdateHistorySource, StatusText = "Windows Event Log query tool was not found." });
            return;
        }

        // wevtutil's timediff works in milliseconds. For example, 30 days gives 2,592,000,000.
        var lookbackMilliseconds = (long)TimeSpan.FromDays(HistoryLookbackDays).TotalMilliseconds;
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = wevtutil,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        process.StartInfo.ArgumentList.Add("qe");
        process.StartInfo.ArgumentList.Add(UpdateHistorySource);
        // The XPath keeps only events 19 and 20 inside the lookback window. /rd:true reads newest
        // first, /c caps the count and /f:xml produces the per-event XML that
        // ParseUpdateHistoryXml expects.
        process.StartInfo.ArgumentList.Add($"/q:*[System[TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}] and (EventID=19 or EventID=20)]]");
        process.StartInfo.ArgumentList.Add("/rd:true");
        process.StartInfo.ArgumentList.Add($"/c:{MaxHistoryEvents}");
        process.StartInfo.ArgumentList.Add("/f:xml");

        try
        {
            process.Start();
            // Both pipes are drained before waiting. Otherwise a full output buffer could block
            // the child process so that it never exits.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Kill errors are ignored, for example when the process has already exited, and
                // the original cancellation is then rethrown.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            var output = await outputTask;
            var error = await errorTask;
            if (process.ExitCode != 0)
            {
                // A non-zero exit records the trimmed stderr text, cut to 160 characters, and
                // leaves UpdateHistory untouched.
                result.Sources.Add(new DriverAndUpdateSourceStatus
                {
                    SourceName = UpdateHistorySource,
                    StatusText = $"Query unavailable (exit code {process.ExitCode}): {Limit(error.Trim(), 160)}"
                });
                return;
            }

            // Unparsable output yields an empty list here, so the source is still reported as
            // readable, with 0 events.
            result.UpdateHistory = ParseUpdateHistoryXml(output);
            result.Sources.Add(new DriverAndUpdateSourceStatus
            {
                SourceName = UpdateHistorySource,
                IsAvailable = true,
                StatusText = $"Readable • {result.UpdateHistory.Count} install event{(result.UpdateHistory.Count == 1 ? string.Empty : "s")} in {HistoryLookbackDays} days"
            });
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches CollectAsync and is not turned into an
            // Unavailable status by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            result.Sources.Add(Unavailable(UpdateHistorySource, ex));
        }
    }

    /// <summary>
    /// Parses wevtutil /f:xml output (Event elements without a common root). Event 19 is a
    /// successful installation, event 20 a failed one; other IDs and undated events are skipped.
    /// </summary>
    public static List<WindowsUpdateHistoryItem> ParseUpdateHistoryXml(string output)
    {
        var items = new List<WindowsUpdateHistoryItem>();
        if (string.IsNullOrWhiteSpace(output))
        {
            return items;
        }

        // Each event comes with its own XML declaration, so all declarations are removed, along
        // with a leading byte-order mark, before the events are wrapped in one synthetic root
        // element.
        var body = Regex.Replace(output, "<\\?xml[^>]*\\?>", string.Empty, RegexOptions.IgnoreCase).Trim().TrimStart('\uFEFF');
        XDocument document;
        try
        {
            // Parse errors give an empty list rather than an exception.
            document = XDocument.Parse("<Events>" + body + "</Events>");
        }
        catch
        {
            return items;
        }

        // Matching uses local names only, so the event schema namespace on every element needs no
        // XNamespace handling.
        foreach (var eventElement in document.Root!.Elements().Where(element => element.Name.LocalName == "Event"))
        {
            var system = eventElement.Elements().FirstOrDefault(element => element.Name.LocalName == "System");
            var idText = system?.Elements().FirstOrDefault(element => element.Name.LocalName == "EventID")?.Value;
            var timeText = system?.Elements().FirstOrDefault(element => element.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value;
            if (!int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var eventId)
                || eventId is not (19 or 20)
                || !DateTimeOffset.TryParse(timeText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var occurredAt))
            {
                continue;
            }

            // Data fields are keyed by their Name attribute, ignoring case. A repeated name keeps
            // its first value, and unnamed fields share the empty key.
            var data = eventElement.Descendants()
                .Where(element => element.Name.LocalName == "Data")
                .GroupBy(element => (string?)element.Attribute("Name") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);

            items.Add(new WindowsUpdateHistoryItem
            {
                OccurredAt = occurredAt,
                EventId = eventId,
                WasSuccessful = eventId == 19,
                Title = data.TryGetValue("updateTitle", out var title) ? title : string.Empty,
                ErrorCode = eventId == 20 && data.TryGetValue("errorCode", out var errorCode) ? errorCode : string.Empty
            });
        }

        // Sorted newest first, whatever order the tool returned.
        return items.OrderByDescending(item => item.OccurredAt).ToList();
    }

    private static async Task CollectPendingUpdatesAsync(DriverAndUpdateHealthResult result, CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync lets this await end as soon as cancellation is requested, but the COM
            // search already running is not interrupted by it.
            var updates = await Task.Run(SearchAvailableUpdates, cancellationToken).WaitAsync(cancellationToken);
            result.PendingUpdates = updates;
            result.Sources.Add(new DriverAndUpdateSourceStatus
            {
                SourceName = WindowsUpdateAgentSource,
                IsAvailable = true,
                StatusText = $"Readable • {updates.Count} available non-hidden update{(updates.Count == 1 ? string.Empty : "s")}"
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through. Any other failure, such as a missing COM registration
            // or a search error, becomes an Unavailable status and PendingUpdates is not set.
            throw;
        }
        catch (Exception ex)
        {
            result.Sources.Add(Unavailable(WindowsUpdateAgentSource, ex));
        }
    }

    /// <summary>
    /// Search only: the Windows Update Agent is asked for available, non-hidden updates. No
    /// download or installation is requested.
    /// </summary>
    private static List<WindowsUpdateCandidateItem> SearchAvailableUpdates()
    {
        // The ProgID lookup returns null when the agent's COM class is not registered, which is
        // turned into an exception here.
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("The Windows Update Agent COM API is not registered.");
        dynamic session = Activator.CreateInstance(sessionType)
            ?? throw new InvalidOperationException("The Windows Update Agent session could not be created.");
        // Sets the caller name the agent records for this session.
        session.ClientApplicationID = "GalnoNor Optimizer";
        dynamic searcher = session.CreateUpdateSearcher();
        // The criteria restrict the search to updates that are not installed and not hidden. The
        // call blocks until the agent finishes searching.
        dynamic searchResult = searcher.Search("IsInstalled=0 and IsHidden=0");

        var items = new List<WindowsUpdateCandidateItem>();
        // COM collections are read through Count and zero-based Item calls, because dynamic COM
        // objects are not enumerated here.
        int count = searchResult.Updates.Count;
        for (var index = 0; index < count; index++)
        {
            dynamic update = searchResult.Updates.Item(index);
            var categoryNames = new List<string>();
            int categoryCount = update.Categories.Count;
            for (var categoryIndex = 0; categoryIndex < categoryCount; categoryIndex++)
            {
                categoryNames.Add((string)update.Categories.Item(categoryIndex).Name);
            }

            var kbIds = new List<string>();
            int kbCount = update.KBArticleIDs.Count;
            for (var kbIndex = 0; kbIndex < kbCount; kbIndex++)
            {
                // The agent returns bare numbers, so the prefix is added. For example, an ID of
                // 123 becomes "KB123".
                kbIds.Add("KB" + (string)update.KBArticleIDs.Item(kbIndex));
            }

            // Update type 2 is treated as a driver update, both for UpdateType and for reading the
            // driver-specific fields below.
            int rawType = update.Type;
            var item = new WindowsUpdateCandidateItem
            {
                Title = (string)update.Title ?? string.Empty,
                RawUpdateTypeValue = rawType,
                UpdateType = rawType == 2 ? "Driver" : "Software",
                CategoryNames = string.Join(", ", categoryNames),
                Category = ClassifyUpdate(rawType, categoryNames),
                KnowledgeBaseIds = string.Join(", ", kbIds),
                MsrcSeverity = (string?)update.MsrcSeverity ?? string.Empty,
                IsMandatory = update.IsMandatory,
                AutoSelectOnWebSites = update.AutoSelectOnWebSites,
                IsDownloaded = update.IsDownloaded,
                RebootRequired = update.RebootRequired
            };

            if (rawType == 2)
            {
                item.DriverClass = (string?)update.DriverClass ?? string.Empty;
                item.DriverHardwareId = (string?)update.DriverHardwareID ?? string.Empty;
                item.DriverManufacturer = (string?)update.DriverManufacturer ?? string.Empty;
                item.DriverModel = (string?)update.DriverModel ?? string.Empty;
                item.DriverProvider = (string?)update.DriverProvider ?? string.Empty;
                // Read as object first, so a missing or non-date value leaves DriverVersionDate
                // unset instead of failing the cast.
                object driverDate = update.DriverVerDate;
                if (driverDate is DateTime date)
                {
                    // The returned DateTime is treated as UTC, whatever Kind it arrived with.
                    item.DriverVersionDate = new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc));
                }
            }

            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Windows Update Agent type 2 (or a "Drivers" category) is a driver; otherwise the update
    /// classification category decides: Security Updates, Definition Updates, Upgrades / Feature
    /// Packs, then Critical Updates / Updates / Update Rollups / Service Packs as quality.
    /// </summary>
    public static WindowsUpdateCategoryKind ClassifyUpdate(int rawUpdateType, IReadOnlyCollection<string> categoryNames)
    {
        // Category names must match exactly, ignoring case. A partial name such as "Security" does
        // not match "Security Updates".
        bool Has(params string[] names) => categoryNames.Any(category => names.Any(name => category.Equals(name, StringComparison.OrdinalIgnoreCase)));

        // The checks run in priority order, and the first match wins. For example, the categories
        // ["Updates", "Security Updates"] give Security, because Security is tested before
        // Quality.
        if (rawUpdateType == 2 || Has("Drivers"))
            return WindowsUpdateCategoryKind.Driver;
        if (Has("Security Updates"))
            return WindowsUpdateCategoryKind.Security;
        if (Has("Definition Updates"))
            return WindowsUpdateCategoryKind.Definition;
        if (Has("Upgrades", "Feature Packs"))
            return WindowsUpdateCategoryKind.Feature;
        if (Has("Critical Updates", "Updates", "Update Rollups", "Service Packs"))
            return WindowsUpdateCategoryKind.Quality;
        return WindowsUpdateCategoryKind.Other;
    }

    /// <summary>
    /// Drivers: Unknown when neither device source was readable; Attention for any Attention
    /// problem; Observe for Observe problems or explicitly unsigned drivers. Updates: Unknown when
    /// neither the agent nor the history was readable; Attention for 3+ failures in 7 days; Observe
    /// for any failure or a pending restart. Available updates alone never lower the state. Overall
    /// takes Attention, then Observe, then Unknown, then Healthy.
    /// </summary>
    public static void Evaluate(DriverAndUpdateHealthResult result)
    {
        // A source counts as readable when any status entry with that name is marked available.
        bool Readable(string name) => result.Sources.Any(item => item.IsAvailable && item.SourceName.Equals(name, StringComparison.OrdinalIgnoreCase));

        // Drivers are Unknown only when both device sources failed. One readable source is enough
        // to grade them.
        result.DriverState = !Readable(SignedDriverSource) && !Readable(DeviceProblemSource)
            ? DriverUpdateHealthState.Unknown
            : result.DriverAttentionCount > 0
                ? DriverUpdateHealthState.Attention
                : result.DriverObserveCount > 0 || result.UnsignedDriverCount > 0
                    ? DriverUpdateHealthState.Observe
                    : DriverUpdateHealthState.Healthy;
        result.DriverStatusText = StateText(result.DriverState);
        result.DriverSummary = result.DriverState == DriverUpdateHealthState.Unknown
            ? "Windows driver and device sources could not be read."
            : $"{result.Drivers.Count} present driver records ({result.NormalizedDriverCount} distinct) • {result.DriverAttentionCount} device{(result.DriverAttentionCount == 1 ? string.Empty : "s")} needing attention • {result.DriverObserveCount} to observe • {result.UnsignedDriverCount} unsigned.";

        var failures = result.UpdateFailuresLast7Days;
        // Available updates play no part here. For example, a readable agent with 10 available
        // updates and no failures or restart still grades Healthy.
        result.UpdateState = !Readable(WindowsUpdateAgentSource) && !Readable(UpdateHistorySource)
            ? DriverUpdateHealthState.Unknown
            : failures >= RecurringFailureAttentionThreshold
                ? DriverUpdateHealthState.Attention
                : failures > 0 || result.RestartPending
                    ? DriverUpdateHealthState.Observe
                    : DriverUpdateHealthState.Healthy;
        result.UpdateStatusText = StateText(result.UpdateState);
        result.UpdateSummary = result.UpdateState == DriverUpdateHealthState.Unknown
            ? "Windows Update availability and installation history could not be read."
            : $"{result.PendingUpdateCount} available update{(result.PendingUpdateCount == 1 ? string.Empty : "s")} • {failures} installation failure{(failures == 1 ? string.Empty : "s")} and {result.UpdateSuccessesLast7Days} success{(result.UpdateSuccessesLast7Days == 1 ? string.Empty : "es")} in 7 days" +
              (result.RestartPending ? " • restart pending." : ".");

        // Attention outranks Observe, and Observe outranks Unknown. So Healthy plus Unknown gives
        // Unknown, while Observe plus Unknown gives Observe.
        var states = new[] { result.DriverState, result.UpdateState };
        result.OverallState = states.Contains(DriverUpdateHealthState.Attention)
            ? DriverUpdateHealthState.Attention
            : states.Contains(DriverUpdateHealthState.Observe)
                ? DriverUpdateHealthState.Observe
                : states.Contains(DriverUpdateHealthState.Unknown)
                    ? DriverUpdateHealthState.Unknown
                    : DriverUpdateHealthState.Healthy;
        result.OverallStatusText = StateText(result.OverallState);
        result.OverallSummary = result.OverallState switch
        {
            DriverUpdateHealthState.Attention => "At least one device problem or repeated update failure needs review. Nothing was changed.",
            DriverUpdateHealthState.Observe => "Some driver or update evidence is worth watching; no urgent problem was found.",
            DriverUpdateHealthState.Unknown => "Part of the driver or update evidence could not be read, so no health verdict is given for it.",
            _ => "No device problem, unsigned driver, recent update failure or pending restart was found."
        };
    }

    /// <summary>
    /// Any value other than the three named states, including Unknown itself, maps to "Unknown".
    /// </summary>
    public static string StateText(DriverUpdateHealthState state) => state switch
    {
        DriverUpdateHealthState.Healthy => "Healthy",
        DriverUpdateHealthState.Observe => "Observe",
        DriverUpdateHealthState.Attention => "Attention",
        _ => "Unknown"
    };

    /// <summary>
    /// The exception message is capped at 160 characters so that status lines stay short.
    /// </summary>
    private static DriverAndUpdateSourceStatus Unavailable(string sourceName, Exception ex) => new()
    {
        SourceName = sourceName,
        IsAvailable = false,
        StatusText = "Unavailable: " + Limit(ex.Message, 160)
    };

    /// <summary>
    /// Null values and values that convert to null both give an empty string. Other values are
    /// trimmed.
    /// </summary>
    private static string AsString(object? value) => value?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// WMI identifier arrays are joined with "|", dropping blank entries. For example, ["A ", "",
    /// "B"] gives "A|B". A single string is trimmed, and any other type gives an empty string.
    /// </summary>
    private static string JoinIdentifiers(object? value) => value switch
    {
        string[] values => string.Join("|", values.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim())),
        string text => text.Trim(),
        _ => string.Empty
    };

    /// <summary>
    /// Parses a WMI CIM datetime string. The converted DateTime is wrapped as it comes back, and a
    /// blank or malformed value gives null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseCimDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(value));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Longer text is cut to the limit, trailing whitespace is trimmed, and an ellipsis is added.
    /// For example, 200 characters with a limit of 160 gives at most 161.
    /// </summary>
    private static string Limit(string value, int maximumLength) =>
        value.Length <= maximumLength ? value : value[..maximumLength].TrimEnd() + "…";
}
