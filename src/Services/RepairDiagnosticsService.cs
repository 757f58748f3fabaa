/*
 * Turns the Windows integrity tools and the network checks into RepairDiagnosticResult values. The
 * run methods build RepairHelperStep lists, hand each list to a single elevated helper run, and
 * then look each step up again by its Id. The Id strings in a step list and in the matching ToSfc
 * or ToDism call must agree. ParseSfcOutput and ParseDismOutput classify cleaned tool output
 * through ordered text checks, with the exit code as a fallback. The marker lists let callers
 * later ask whether a parsed result points to a missing repair source or a full disk. Network
 * diagnostics gather adapter, gateway ping, DNS and connectivity facts and leave the verdict to
 * EvaluateNetwork.
 */
using System.Net.NetworkInformation;
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Runs the Windows integrity tools (SFC, DISM) through the elevated helper and reads their
/// output into RepairDiagnosticResult values, and runs the read-only network diagnostics.
/// </summary>
public sealed class RepairDiagnosticsService
{
    /// <summary>
    /// Display names stored in RepairDiagnosticResult.Name. The repair sequences use some of these
    /// and their own stage labels for the rest.
    /// </summary>
    public const string SfcName = "System File Checker";
    public const string DismScanName = "DISM ScanHealth";
    public const string DismRestoreName = "DISM RestoreHealth";
    public const string SfcScanNowName = "SFC /scannow";
    public const string NetworkName = "Network Diagnostics";

    /// <summary>
    /// DISM codes for a repair source that could not be found, downloaded, or was blocked by
    /// policy (CBS_E_SOURCE_MISSING, CBS_E_DOWNLOAD_FAILURE, CBS_E_SOURCE_BLOCKED).
    /// </summary>
    private static readonly string[] RepairSourceMarkers =
    {
        "0x800f081f", "0x800f0906", "0x800f0907",
        "source files could not be found", "source files could not be downloaded",
        "could not obtain the repair source files"
    };

    /// <summary>
    /// ERROR_DISK_FULL (112) and its HRESULT form.
    /// </summary>
    private static readonly string[] DiskSpaceMarkers =
    {
        "0x80070070", "Error: 112", "not enough space on the disk", "not enough free disk space"
    };

    /// <summary>
    /// Every run in this service goes through this single helper, and step Ids link each request to
    /// its output.
    /// </summary>
    private readonly RepairElevatedHelperService _helper = new();

    /// <summary>
    /// A static check passed through from the helper service; it needs no helper run.
    /// </summary>
    public bool IsAdministrator() => RepairElevatedHelperService.IsAdministrator();

    /// <summary>
    /// SFC verification then DISM ScanHealth in one elevated helper, so one approval covers both.
    /// </summary>
    public async Task<(RepairDiagnosticResult Sfc, RepairDiagnosticResult Dism)> RunWindowsIntegrityDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        // Both steps go into one helper run. "sfc" and "dism" are the keys that ToSfcResult and
        // ToDismResult look up afterwards.
        var run = await _helper.RunStepsAsync(new[] { SfcVerifyStep("sfc", SfcName), DismScanStep("dism", DismScanName) }, cancellationToken);
        // A step missing from the run, for example after declined elevation, comes back as a
        // NotRunResult rather than null.
        return (ToSfcResult(run, "sfc", SfcName), ToDismResult(run, "dism", DismScanName));
    }

    public async Task<RepairDiagnosticResult> RunSfcVerifyOnlyAsync(CancellationToken cancellationToken = default)
    {
        var run = await _helper.RunStepsAsync(new[] { SfcVerifyStep("sfc", SfcName) }, cancellationToken);
        return ToSfcResult(run, "sfc", SfcName);
    }

    public async Task<RepairDiagnosticResult> RunDismScanHealthAsync(CancellationToken cancellationToken = default)
    {
        var run = await _helper.RunStepsAsync(new[] { DismScanStep("dism", DismScanName) }, cancellationToken);
        return ToDismResult(run, "dism", DismScanName);
    }

    /// <summary>
    /// Six steps in one elevated helper: baseline SFC and DISM, RestoreHealth, SFC /scannow, then
    /// DISM and SFC again. A failed RestoreHealth stops the sequence, because SFC repairs need a
    /// healthy component store.
    /// </summary>
    public async Task<RepairSequenceResult> RunWindowsRepairSequenceAsync(CancellationToken cancellationToken = default)
    {
        // StartedAt is stamped before the helper runs, so StartedAt to CompletedAt spans the whole
        // run.
        var result = new RepairSequenceResult { StartedAt = DateTimeOffset.Now };
        // Steps run in list order. RestoreHealth carries StopSequenceOnFailure, so when it fails
        // the later steps are absent from the run and their results stay null.
        var run = await _helper.RunStepsAsync(new[]
        {
            SfcVerifyStep("baseline-sfc", "Baseline SFC"),
            DismScanStep("baseline-dism", "Baseline DISM"),
            DismRestoreStep("restore", "DISM RestoreHealth"),
            new RepairHelperStep { Id = "scannow", Stage = "SFC ScanNow", FileName = RepairElevatedHelperService.SystemToolPath("sfc.exe"), Arguments = "/scannow" },
            DismScanStep("verify-dism", "Verification DISM"),
            SfcVerifyStep("verify-sfc", "Verification SFC")
        }, cancellationToken);

        // OrNull lookups are used here, so a baseline step that did not run leaves its property
        // null instead of holding a not-run result.
        result.BaselineSfc = ToSfcResultOrNull(run, "baseline-sfc", "Baseline SFC verification");
        result.BaselineDism = ToDismResultOrNull(run, "baseline-dism", "Baseline DISM ScanHealth");
        return CompleteSequence(result, run);
    }

    /// <summary>
    /// Retries RestoreHealth with Windows' configured online source (no /Source, no /LimitAccess,
    /// no policy change), then SFC /scannow and the two verifications. Baselines are not repeated.
    /// </summary>
    public async Task<RepairSequenceResult> RunMicrosoftOnlineRepairAsync(CancellationToken cancellationToken = default)
    {
        var result = new RepairSequenceResult { StartedAt = DateTimeOffset.Now };
        // This list has no baseline steps, so this result never gets BaselineSfc or BaselineDism
        // set.
        var run = await _helper.RunStepsAsync(new[]
        {
            DismRestoreStep("restore", "Microsoft Online RestoreHealth"),
            new RepairHelperStep { Id = "scannow", Stage = "SFC ScanNow", FileName = RepairElevatedHelperService.SystemToolPath("sfc.exe"), Arguments = "/scannow" },
            DismScanStep("verify-dism", "Verification DISM"),
            SfcVerifyStep("verify-sfc", "Verification SFC")
        }, cancellationToken);

        return CompleteSequence(result, run);
    }

    public async Task<RepairDiagnosticResult> RunNetworkDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        var adapter = NetworkRepairService.SelectRoutedAdapter(NetworkRepairService.ReadAdapters());
        // Without a routed adapter the result is decided at once, and no ping, DNS lookup or probe
        // runs.
        if (adapter is null)
        {
            return EvaluateNetwork(null, null, false, false, null, string.Empty);
        }

        long? gatewayLatency = null;
        // Only the first gateway is pinged, with a 2000 ms timeout.
        var gateway = adapter.Gateways.FirstOrDefault();
        if (gateway is not null)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(gateway, 2000);
                // A timeout or any other non-success status leaves the latency null, which
                // EvaluateNetwork reports as a gateway warning.
                if (reply.Status == IPStatus.Success)
                {
                    gatewayLatency = reply.RoundtripTime;
                }
            }
            catch (PingException)
            {
                // A gateway that refuses ICMP is reported as unreachable by ping only.
            }
        }

        // The DNS lookup and the connectivity probe run one after the other, after the ping.
        var dns = await NetworkRepairService.ResolveDnsAsync(cancellationToken);
        var probe = await NetworkRepairService.ProbeMicrosoftConnectivityAsync(cancellationToken);
        // Internet latency is passed only for a successful probe. The DNS and probe details are
        // joined onto separate lines.
        return EvaluateNetwork(adapter, gatewayLatency, dns.Resolved, probe.Ok, probe.Ok ? probe.ElapsedMilliseconds : null, dns.Detail + Environment.NewLine + probe.Detail);
    }

    /// <summary>
    /// No adapter, failed DNS or no internet need attention; an unanswered gateway ping or a slow
    /// internet round trip (over 1 s) only warns.
    /// </summary>
    public static RepairDiagnosticResult EvaluateNetwork(
        NetworkRepairAdapterSnapshot? adapter,
        long? gatewayLatencyMilliseconds,
        bool dnsResolved,
        bool internetReachable,
        long? internetLatencyMilliseconds,
        string probeDetail)
    {
        if (adapter is null)
        {
            return new RepairDiagnosticResult
            {
                Name = NetworkName,
                State = RepairDiagnosticState.NeedsAttention,
                Summary = "No active routed network adapter was found.",
                Details = "No operational adapter with a default gateway was detected."
            };
        }

        // The first true condition wins, so a DNS failure hides everything after it. Example: DNS
        // and internet working, no gateway reply and 1500 ms internet latency gives only the
        // gateway warning. With a gateway reply, exactly 1000 ms or a null latency is Healthy,
        // because the test is strictly greater and a null compares false.
        var (state, summary) =
            !dnsResolved ? (RepairDiagnosticState.NeedsAttention, "DNS name resolution failed.")
            : !internetReachable ? (RepairDiagnosticState.NeedsAttention, "Internet access could not be confirmed.")
            : gatewayLatencyMilliseconds is null ? (RepairDiagnosticState.Warning, "Internet access works, but the default gateway did not answer ping.")
            : internetLatencyMilliseconds > 1000 ? (RepairDiagnosticState.Warning, "Internet access works, but responses are slow.")
            : (RepairDiagnosticState.Healthy, "The network connection is working normally.");

        var details = new StringBuilder();
        details.AppendLine($"Adapter: {adapter.Name} ({adapter.Description})");
        // Every gateway is listed, but the ping note refers only to the first one, which is the
        // one pinged.
        details.AppendLine($"Default gateway: {(adapter.Gateways.Count == 0 ? "None" : string.Join(", ", adapter.Gateways))}" +
                           (gatewayLatencyMilliseconds is null ? " • no ping reply" : $" • {gatewayLatencyMilliseconds} ms"));
        details.AppendLine($"DNS servers: {(adapter.DnsServers.Count == 0 ? "None" : string.Join(", ", adapter.DnsServers))}");
        // Blank probe text adds no line.
        if (!string.IsNullOrWhiteSpace(probeDetail))
        {
            details.AppendLine(probeDetail.Trim());
        }

        // Details are trimmed at the end, so the last AppendLine leaves no trailing newline.
        return new RepairDiagnosticResult
        {
            Name = NetworkName,
            State = state,
            Summary = summary,
            Details = details.ToString().TrimEnd()
        };
    }

    /// <summary>
    /// Both checks search the Summary and Details of an already parsed result. They therefore see
    /// the cleaned tool output that BuildDetails keeps in Details, as well as any code quoted in
    /// Summary.
    /// </summary>
    public static bool IsRepairSourceRequired(RepairDiagnosticResult? result) => ContainsAny(result, RepairSourceMarkers);

    public static bool IsInsufficientDiskSpace(RepairDiagnosticResult? result) => ContainsAny(result, DiskSpaceMarkers);

    /// <summary>
    /// Reads sfc.exe output (/verifyonly or /scannow). Known English result lines decide the
    /// state; unrecognised text falls back to the exit code, and never reads as healthy.
    /// </summary>
    public static RepairDiagnosticResult ParseSfcOutput(string name, int exitCode, string output)
    {
        // SFC progress lines are dropped first, so percentages reach neither the marker checks nor
        // Details.
        var text = CleanOutput(output, "Verification", "Beginning");
        RepairDiagnosticState state;
        string summary;
        // Checks run top to bottom and the first match decides. For example, text holding both
        // "successfully repaired" and "unable to fix" is classed as repaired, with a warning.
        if (Has(text, "must be an administrator"))
        {
            (state, summary) = (RepairDiagnosticState.AdminRequired, "System File Checker needs administrator rights.");
        }
        else if (Has(text, "system repair pending"))
        {
            (state, summary) = (RepairDiagnosticState.Warning, "A system repair is pending. Restart Windows and run System File Checker again.");
        }
        else if (Has(text, "did not find any integrity violations"))
        {
            (state, summary) = (RepairDiagnosticState.Healthy, "No integrity violations were found in protected system files.");
        }
        else if (Has(text, "successfully repaired"))
        {
            (state, summary) = (RepairDiagnosticState.Warning, "Corrupt system files were found and repaired. Verify again after a restart.");
        }
        else if (Has(text, "unable to fix"))
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, "Corrupt system files were found, and some could not be repaired.");
        }
        else if (Has(text, "found integrity violations"))
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, "Integrity violations were found in protected system files.");
        }
        else if (Has(text, "could not perform the requested operation") || Has(text, "could not start the repair service"))
        {
            (state, summary) = (RepairDiagnosticState.Error, "Windows Resource Protection could not run the requested check.");
        }
        else
        {
            (state, summary) = exitCode == 0
                ? (RepairDiagnosticState.Warning, "System File Checker finished, but its result text was not recognised. Review the output.")
                : (RepairDiagnosticState.Error, $"System File Checker ended with exit code {exitCode}.");
        }

        // Details keep the exit code and the cleaned output, which the marker searches read later.
        return new RepairDiagnosticResult
        {
            Name = name,
            State = state,
            Summary = summary,
            Details = BuildDetails(exitCode, text)
        };
    }

    /// <summary>
    /// Reads dism.exe output (ScanHealth or RestoreHealth). Specific result lines come before the
    /// generic "operation completed" line, because every successful run ends with it.
    /// </summary>
    public static RepairDiagnosticResult ParseDismOutput(string name, int exitCode, string output)
    {
        // DISM progress bars start with "[", so only those lines are dropped.
        var text = CleanOutput(output, "[");
        // Keeps the first line that begins with "Error:", ignoring case. Summaries show this line
        // when present; otherwise they show the exit code as eight lowercase hex digits, so exit
        // code 5 becomes "Error: 0x00000005".
        var errorLine = text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("Error:", StringComparison.OrdinalIgnoreCase));
        RepairDiagnosticState state;
        string summary;
        // First match decides. Privilege, source and disk-space failures come before corruption
        // findings, and the restart case precedes the success lines, so exit code 3010 gives a
        // warning even when the text reports success. "restore operation completed successfully"
        // is tested before the generic phrase it contains. Exit code 0 with only "The operation
        // completed successfully." gives "DISM completed successfully."; exit code 0 with no known
        // line gives a Warning; any other unmatched exit code gives an Error.
        if (exitCode == 740 || Has(text, "Elevated permissions are required"))
        {
            (state, summary) = (RepairDiagnosticState.AdminRequired, "DISM needs administrator rights.");
        }
        else if (Has(text, "0x800f081f") || Has(text, "0x800f0906") || Has(text, "0x800f0907") || Has(text, "source files could not be"))
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, $"DISM could not obtain the repair source files ({HexCode(exitCode, errorLine)}).");
        }
        else if (Has(text, "0x80070070") || Has(text, "not enough space on the disk") || exitCode == 112)
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, $"DISM stopped because there is not enough free disk space ({HexCode(exitCode, errorLine)}).");
        }
        else if (Has(text, "No component store corruption detected"))
        {
            (state, summary) = (RepairDiagnosticState.Healthy, "No component store corruption was detected.");
        }
        else if (Has(text, "component store is repairable"))
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, "The component store has corruption that DISM RestoreHealth can repair.");
        }
        else if (Has(text, "component store cannot be repaired"))
        {
            (state, summary) = (RepairDiagnosticState.NeedsAttention, "The component store is damaged and cannot be repaired in place.");
        }
        else if (exitCode == 3010 || Has(text, "restart Windows to complete"))
        {
            (state, summary) = (RepairDiagnosticState.Warning, "DISM completed. Restart Windows to complete the operation.");
        }
        else if (exitCode == 0 && Has(text, "restore operation completed successfully"))
        {
            (state, summary) = (RepairDiagnosticState.Healthy, "The component store was repaired successfully.");
        }
        else if (exitCode == 0 && Has(text, "operation completed successfully"))
        {
            (state, summary) = (RepairDiagnosticState.Healthy, "DISM completed successfully.");
        }
        else if (exitCode == 0)
        {
            (state, summary) = (RepairDiagnosticState.Warning, "DISM finished, but its result text was not recognised. Review the output.");
        }
        else
        {
            (state, summary) = (RepairDiagnosticState.Error, $"DISM ended with an error ({HexCode(exitCode, errorLine)}).");
        }

        return new RepairDiagnosticResult
        {
            Name = name,
            State = state,
            Summary = summary,
            Details = BuildDetails(exitCode, text)
        };
    }

    /// <summary>
    /// Fills the four steps shared by both sequences. Each lookup yields null for a step that did
    /// not run.
    /// </summary>
    private static RepairSequenceResult CompleteSequence(RepairSequenceResult result, RepairHelperRunResult run)
    {
        result.DismRestoreHealth = ToDismResultOrNull(run, "restore", DismRestoreName);
        result.SfcScanNow = ToSfcResultOrNull(run, "scannow", SfcScanNowName);
        result.VerificationDism = ToDismResultOrNull(run, "verify-dism", "Verification DISM ScanHealth");
        result.VerificationSfc = ToSfcResultOrNull(run, "verify-sfc", "Verification SFC");
        result.CompletedAt = DateTimeOffset.Now;
        // Completed needs the helper to finish and the final SFC step to have run.
        result.Completed = run.HelperCompleted && result.VerificationSfc is not null;
        if (!result.Completed)
        {
            // The first case matches a sequence cut short after RestoreHealth ran. Otherwise the
            // helper's own error text is used, or a generic message when it has none.
            result.ErrorMessage = run.HelperCompleted && result.DismRestoreHealth is not null && result.SfcScanNow is null
                ? $"DISM RestoreHealth did not complete successfully, so GalnoNor stopped before SFC /scannow. {result.DismRestoreHealth.Summary}"
                : string.IsNullOrWhiteSpace(run.ErrorMessage) ? "The Windows repair sequence did not complete." : run.ErrorMessage;
        }

        return result;
    }

    /// <summary>
    /// Tool paths come from the helper service, and /verifyonly checks without repairing.
    /// </summary>
    private static RepairHelperStep SfcVerifyStep(string id, string stage) => new()
    {
        Id = id, Stage = stage, FileName = RepairElevatedHelperService.SystemToolPath("sfc.exe"), Arguments = "/verifyonly"
    };

    /// <summary>
    /// /English asks for English output, which the English markers in ParseDismOutput match
    /// against.
    /// </summary>
    private static RepairHelperStep DismScanStep(string id, string stage) => new()
    {
        Id = id, Stage = stage, FileName = RepairElevatedHelperService.SystemToolPath("dism.exe"), Arguments = "/Online /Cleanup-Image /ScanHealth /English"
    };

    /// <summary>
    /// This is the only step built with StopSequenceOnFailure set.
    /// </summary>
    private static RepairHelperStep DismRestoreStep(string id, string stage) => new()
    {
        Id = id, Stage = stage, FileName = RepairElevatedHelperService.SystemToolPath("dism.exe"), Arguments = "/Online /Cleanup-Image /RestoreHealth /English", StopSequenceOnFailure = true
    };

    private static RepairDiagnosticResult ToSfcResult(RepairHelperRunResult run, string id, string name)
        => ToSfcResultOrNull(run, id, name) ?? NotRunResult(run, name);

    private static RepairDiagnosticResult ToDismResult(RepairHelperRunResult run, string id, string name)
        => ToDismResultOrNull(run, id, name) ?? NotRunResult(run, name);

    /// <summary>
    /// Looks the step up by Id; an absent step gives null and is not parsed.
    /// </summary>
    private static RepairDiagnosticResult? ToSfcResultOrNull(RepairHelperRunResult run, string id, string name)
        => run.Find(id) is { } step ? ParseSfcOutput(name, step.ExitCode, step.Output) : null;

    private static RepairDiagnosticResult? ToDismResultOrNull(RepairHelperRunResult run, string id, string name)
        => run.Find(id) is { } step ? ParseDismOutput(name, step.ExitCode, step.Output) : null;

    /// <summary>
    /// Declined elevation yields AdminRequired with approval instructions, and any other absence
    /// gives an Error with empty Details. The helper's error text, when present, replaces the
    /// default summary.
    /// </summary>
    private static RepairDiagnosticResult NotRunResult(RepairHelperRunResult run, string name) => new()
    {
        Name = name,
        State = run.ElevationDeclined ? RepairDiagnosticState.AdminRequired : RepairDiagnosticState.Error,
        Summary = string.IsNullOrWhiteSpace(run.ErrorMessage) ? $"{name} did not run." : run.ErrorMessage,
        Details = run.ElevationDeclined
            ? "Windows integrity checks need administrator approval. Run the check again and approve the Windows prompt."
            : string.Empty
    };

    /// <summary>
    /// A null result never matches.
    /// </summary>
    private static bool ContainsAny(RepairDiagnosticResult? result, IEnumerable<string> markers)
    {
        if (result is null)
        {
            return false;
        }

        // Summary and Details are joined so that a marker in either one counts, matched ignoring
        // case.
        var text = result.Summary + "\n" + result.Details;
        return markers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive substring test used by both parsers, so the casing in the tool output does
    /// not matter.
    /// </summary>
    private static bool Has(string text, string value) => text.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// DISM exit codes are HRESULTs; the "Error:" line wins when it names the code.
    /// </summary>
    private static string HexCode(int exitCode, string? errorLine)
        => !string.IsNullOrWhiteSpace(errorLine) ? errorLine : $"Error: 0x{exitCode:x8}";

    /// <summary>
    /// Drops blank lines and progress lines (SFC "Verification n% complete", DISM "[====]").
    /// </summary>
    private static string CleanOutput(string output, params string[] progressPrefixes)
    {
        // Null output is treated as empty. NUL characters are removed, and CRLF or a lone CR
        // becomes LF before splitting. A line is dropped when it is blank or starts with a given
        // prefix. A "Verification" line is dropped only if it holds '%', so "Verification 100%
        // complete." goes while other Verification lines stay.
        var lines = (output ?? string.Empty)
            .Replace("\0", string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !progressPrefixes.Any(prefix => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (prefix != "Verification" || line.Contains('%'))));
        // The kept lines are joined with LF, so later Split('\n') calls see one entry per line.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The first line is always "Exit code: N". The cleaned lines follow, converted to platform
    /// newlines, and empty text adds nothing after that line.
    /// </summary>
    private static string BuildDetails(int exitCode, string text)
        => $"Exit code: {exitCode}" + (text.Length == 0 ? string.Empty : Environment.NewLine + text.Replace("\n", Environment.NewLine));
}
