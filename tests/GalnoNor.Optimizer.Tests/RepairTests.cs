/*
 * Exercises the repair services through their static parsers and builders and through their
 * history stores. SFC and DISM output text plus an exit code become a diagnostic state and blocker
 * flags, and parsed verifications decide whether a repair sequence counts as healthy. Adapter
 * snapshots drive routed-adapter choice, preflight, action results and network health, while
 * disk-space and service-state parsing feed the online-repair preflight. History services write
 * JSON into a per-instance temp folder, which Dispose removes, and fresh instances reread it to
 * show the data survives on disk.
 */
using System.Net.NetworkInformation;
using System.Text;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class RepairTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own unique folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galnonor-repair-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Recursive delete; tests that never write leave no folder, hence the existence check.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each row pairs a final SFC result line with an exit code, and the text outweighs the code.
    /// An administrator message with exit code 0 still gives AdminRequired. A localized success
    /// line the parser does not recognize gives Warning, not Healthy. Empty text with exit code 5
    /// gives Error.
    /// </summary>
    [Theory]
    [InlineData("Windows Resource Protection did not find any integrity violations.", 0, RepairDiagnosticState.Healthy)]
    [InlineData("Windows Resource Protection found integrity violations. Details are included in the CBS.Log", 1, RepairDiagnosticState.NeedsAttention)]
    [InlineData("Windows Resource Protection found corrupt files but was unable to fix some of them.", 1, RepairDiagnosticState.NeedsAttention)]
    [InlineData("You must be an administrator running a console session in order to use the sfc utility.", 0, RepairDiagnosticState.AdminRequired)]
    [InlineData("Windows Resource Protection could not perform the requested operation.", 0, RepairDiagnosticState.Error)]
    [InlineData("Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", 0, RepairDiagnosticState.Warning)]
    [InlineData("", 5, RepairDiagnosticState.Error)]
    public void ParseSfcOutput_MapsResultLine(string resultLine, int exitCode, RepairDiagnosticState expected)
    {
        // Progress lines come before the result line, and the parsed details must not echo them.
        var output = "Beginning system scan.\r\nVerification 100% complete.\r\n\r\n" + resultLine;

        var result = RepairDiagnosticsService.ParseSfcOutput("SFC", exitCode, output);

        Assert.Equal(expected, result.State);
        Assert.DoesNotContain("100% complete", result.Details);
    }

    [Fact]
    public void SfcUnicodeOutput_IsDecodedBeforeParsing()
    {
        // sfc.exe writes UTF-16 without a byte-order mark when its output goes to a file.
        var bytes = Encoding.Unicode.GetBytes("Verification 42% complete.\rVerification 100% complete.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n");

        // ReadToolOutput turns the raw bytes back into text, including the lone carriage return
        // between progress lines. A Healthy result shows that the result line came through intact.
        var result = RepairDiagnosticsService.ParseSfcOutput("SFC", 0, RepairElevatedHelperService.ReadToolOutput(bytes));

        Assert.Equal(RepairDiagnosticState.Healthy, result.State);
    }

    /// <summary>
    /// The rows cover DISM outcomes. A repairable store needs attention even at exit 0, and a
    /// completed restore is Healthy. Missing source files and low disk space need attention, each
    /// with its matching blocker flag. An elevation message is AdminRequired and an unknown option
    /// is Error. No row sets both blocker flags.
    /// </summary>
    [Theory]
    [InlineData("The component store is repairable.\nThe operation completed successfully.", 0, RepairDiagnosticState.NeedsAttention, false, false)]
    [InlineData("[==========100.0%==========]\nThe restore operation completed successfully.\nThe operation completed successfully.", 0, RepairDiagnosticState.Healthy, false, false)]
    [InlineData("Error: 0x800f081f\n\nThe source files could not be found.", -2146498529, RepairDiagnosticState.NeedsAttention, true, false)]
    [InlineData("Error: 112\n\nThere is not enough space on the disk.", 112, RepairDiagnosticState.NeedsAttention, false, true)]
    [InlineData("Error: 740\n\nElevated permissions are required to run DISM.", 740, RepairDiagnosticState.AdminRequired, false, false)]
    [InlineData("Error: 87\n\nThe scanhealth option is unknown.", 87, RepairDiagnosticState.Error, false, false)]
    public void ParseDismOutput_MapsStateAndRepairBlockers(string output, int exitCode, RepairDiagnosticState expected, bool sourceRequired, bool diskSpace)
    {
        var result = RepairDiagnosticsService.ParseDismOutput("DISM", exitCode, output);

        Assert.Equal(expected, result.State);
        Assert.Equal(sourceRequired, RepairDiagnosticsService.IsRepairSourceRequired(result));
        Assert.Equal(diskSpace, RepairDiagnosticsService.IsInsufficientDiskSpace(result));
        // The progress bar text must be stripped from the details.
        Assert.DoesNotContain("100.0%", result.Details);
    }

    [Fact]
    public void ParsedVerification_DecidesSequenceHealth()
    {
        // Starts from a pair that parses healthy: DISM finds no corruption, and an SFC report of
        // files found and successfully repaired also counts as healthy.
        var sequence = new RepairSequenceResult
        {
            Completed = true,
            VerificationDism = RepairDiagnosticsService.ParseDismOutput("DISM", 0, "No component store corruption detected."),
            VerificationSfc = RepairDiagnosticsService.ParseSfcOutput("SFC", 0, "Windows Resource Protection found corrupt files and successfully repaired them.")
        };
        Assert.True(sequence.VerificationHealthy);

        // Swapping in an SFC result with unresolved violations makes the whole sequence unhealthy,
        // so both verifications must pass.
        sequence.VerificationSfc = RepairDiagnosticsService.ParseSfcOutput("SFC", 1, "Windows Resource Protection found integrity violations.");
        Assert.False(sequence.VerificationHealthy);
    }

    /// <summary>
    /// Builds an adapter with one gateway address when gateway is true and none otherwise. By
    /// default it is up with DHCP on.
    /// </summary>
    private static NetworkRepairAdapterSnapshot Adapter(string name, NetworkInterfaceType type, bool up = true, bool gateway = true, bool dhcp = true) => new()
    {
        Name = name,
        InterfaceType = type,
        IsUp = up,
        DhcpEnabled = dhcp,
        Gateways = gateway ? new[] { "192.168.1.1" } : Array.Empty<string>()
    };

    [Fact]
    public void SelectRoutedAdapter_SkipsUnroutedAndPrefersWiredOrWifi()
    {
        // Each candidate fails in a different way except the last: loopback, a point-to-point
        // link, an Ethernet that is down, an Ethernet without a gateway, and a usable Wi-Fi
        // adapter.
        var adapters = new[]
        {
            Adapter("Loopback", NetworkInterfaceType.Loopback),
            Adapter("VPN", NetworkInterfaceType.Ppp),
            Adapter("Ethernet 2", NetworkInterfaceType.Ethernet, up: false),
            Adapter("Ethernet", NetworkInterfaceType.Ethernet, gateway: false),
            Adapter("Wi-Fi", NetworkInterfaceType.Wireless80211)
        };

        Assert.Equal("Wi-Fi", NetworkRepairService.SelectRoutedAdapter(adapters)?.Name);
        // The point-to-point entry is filtered out first. That leaves loopback, the down adapter
        // and the gatewayless one, none of which may be chosen, so the result is null.
        Assert.Null(NetworkRepairService.SelectRoutedAdapter(adapters.Take(4)
            .Where(a => a.InterfaceType != NetworkInterfaceType.Ppp)));
    }

    /// <summary>
    /// Internet is confirmed only when both DNS and the probe succeed. Each failing row names the
    /// failed step in the summary.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, "internet access is confirmed")]
    [InlineData(false, true, false, "DNS name resolution failed")]
    [InlineData(true, false, false, "internet access could not be confirmed")]
    public void BuildPreflight_ConfirmsInternetOnlyWithDnsAndProbe(bool dns, bool probe, bool confirmed, string summaryPart)
    {
        // The adapter has DHCP off, which the preflight must carry through as disabled.
        var preflight = NetworkRepairService.BuildPreflight(Adapter("Wi-Fi", NetworkInterfaceType.Wireless80211, dhcp: false), dns, probe, "probe detail");

        Assert.True(preflight.AdapterFound);
        Assert.False(preflight.DhcpEnabled);
        Assert.Equal(confirmed, preflight.InternetConfirmed);
        Assert.Contains(summaryPart, preflight.Summary);
    }

    [Fact]
    public void BuildPreflight_WithoutAdapter_OffersNothing()
    {
        // Without an adapter nothing is confirmed, even though DNS and the probe are passed as
        // successful.
        var preflight = NetworkRepairService.BuildPreflight(null, true, true, "");

        Assert.False(preflight.AdapterFound);
        Assert.False(preflight.InternetConfirmed);
    }

    /// <summary>
    /// Success follows exit code 0. In these rows only the successful Winsock reset needs a
    /// restart; a failed TCP/IP reset and a successful DNS flush need none.
    /// </summary>
    [Theory]
    [InlineData(NetworkRepairActionKind.ResetWinsock, 0, true)]
    [InlineData(NetworkRepairActionKind.ResetTcpIp, 1, false)]
    [InlineData(NetworkRepairActionKind.FlushDns, 0, false)]
    public void BuildActionResult_RequiresRestartOnlyForSuccessfulResets(NetworkRepairActionKind action, int exitCode, bool restart)
    {
        var result = NetworkRepairService.BuildActionResult(action, exitCode, "output");

        Assert.Equal(exitCode == 0, result.Success);
        Assert.Equal(restart, result.RequiresRestart);
    }

    /// <summary>
    /// A null latency stands for the 40 ms passed below. A DNS or internet failure needs attention,
    /// and a reachable but 1500 ms response gives Warning.
    /// </summary>
    [Theory]
    [InlineData(null, true, true, RepairDiagnosticState.Healthy)]
    [InlineData(null, false, true, RepairDiagnosticState.NeedsAttention)]
    [InlineData(null, true, false, RepairDiagnosticState.NeedsAttention)]
    [InlineData(1500L, true, true, RepairDiagnosticState.Warning)]
    public void EvaluateNetwork_RatesConnectivity(long? internetMs, bool dns, bool internet, RepairDiagnosticState expected)
    {
        var result = RepairDiagnosticsService.EvaluateNetwork(Adapter("Wi-Fi", NetworkInterfaceType.Wireless80211), 3, dns, internet, internetMs ?? 40, "");

        Assert.Equal(expected, result.State);
    }

    /// <summary>
    /// Free GiB on a 500 GiB drive: 9.9 meets neither threshold, 15 meets the minimum but not the
    /// recommended one, and 20 meets both. Given connectivity, online repair is possible exactly
    /// when the minimum is met.
    /// </summary>
    [Theory]
    [InlineData(9.9, false, false)]
    [InlineData(15, true, false)]
    [InlineData(20, true, true)]
    public void DiskSpaceStatus_AppliesRepairThresholds(double freeGiB, bool minimum, bool recommended)
    {
        // GiB are converted to bytes, so 15 becomes 15 × 1024³ = 16,106,127,360.
        var status = RepairSourceService.BuildDiskSpaceStatus("C:\\", (long)(freeGiB * 1024 * 1024 * 1024), 500L * 1024 * 1024 * 1024);

        Assert.Equal(minimum, status.HasMinimumSpace);
        Assert.Equal(recommended, status.HasRecommendedSpace);
        Assert.Equal(minimum, new RepairSourcePreflightResult { MicrosoftConnectivityAvailable = true, DiskSpace = status }.CanAttemptOnlineRepair);
    }

    /// <summary>
    /// The number and word after STATE decide the result. A failed query with no STATE line reads
    /// as Unknown.
    /// </summary>
    [Theory]
    [InlineData("SERVICE_NAME: wuauserv\r\n        TYPE               : 20  WIN32_SHARE_PROCESS\r\n        STATE              : 4  RUNNING\r\n", "Running")]
    [InlineData("        STATE              : 1  STOPPED\r\n", "Stopped")]
    [InlineData("[SC] OpenService FAILED 1060:", "Unknown")]
    public void ParseServiceState_ReadsScQuery(string output, string expected)
    {
        Assert.Equal(expected, RepairSourceService.ParseServiceState(output));
    }

    [Fact]
    public async Task RepairHistory_KeepsNewestFirstAndReportsSteps()
    {
        var service = new RepairHistoryService(_folder);
        // A fresh folder has no history, so latest is null.
        Assert.Null(await service.GetLatestAsync());

        // The older run is added first. The second, newer entry must lead the reloaded list.
        await service.AddAsync(new RepairSequenceResult { CompletedAt = DateTimeOffset.Now.AddHours(-1) }, "Windows Integrity Repair");
        var latest = await service.AddAsync(new RepairSequenceResult
        {
            CompletedAt = DateTimeOffset.Now,
            Completed = true,
            VerificationDism = RepairDiagnosticsService.ParseDismOutput("DISM", 0, "No component store corruption detected."),
            VerificationSfc = RepairDiagnosticsService.ParseSfcOutput("SFC", 0, "Windows Resource Protection did not find any integrity violations.")
        }, "Microsoft Online Repair Retry");

        // A new instance on the same folder reads what the first wrote, including the nested SFC
        // state.
        var reloaded = await new RepairHistoryService(_folder).GetRecentAsync(20);
        Assert.Equal(2, reloaded.Count);
        Assert.Equal(latest.Id, reloaded[0].Id);
        Assert.True(reloaded[0].VerificationHealthy);
        Assert.Equal(RepairDiagnosticState.Healthy, reloaded[0].Result.VerificationSfc?.State);
        // The report names the run title and sums up the healthy SFC verification.
        var report = service.BuildReport(reloaded[0]);
        Assert.Contains("Microsoft Online Repair Retry", report);
        Assert.Contains("No integrity violations", report);
    }

    [Fact]
    public async Task RepairHistory_CorruptFileReadsAsEmpty()
    {
        Directory.CreateDirectory(_folder);
        // Invalid JSON in the history file must read as empty history rather than throw.
        await File.WriteAllTextAsync(Path.Combine(_folder, "repair-history.json"), "{ not json");

        Assert.Empty(await new RepairHistoryService(_folder).GetRecentAsync(5));
    }

    [Fact]
    public async Task NetworkRepairHistory_RoundTripsActionAndDeferredAfterState()
    {
        var service = new NetworkRepairHistoryService(_folder);
        // With no adapter and every check failed, diagnostics need attention; they are stored as
        // the before state.
        var before = RepairDiagnosticsService.EvaluateNetwork(null, null, false, false, null, "");
        // A successful Winsock reset needs a restart and the after state is null, so the report
        // must say the after check waits for the restart.
        var entry = await service.AddAsync(NetworkRepairService.BuildActionResult(NetworkRepairActionKind.ResetWinsock, 0, "Sucessfully reset the Winsock Catalog."), "Wi-Fi", before, null);

        var latest = await new NetworkRepairHistoryService(_folder).GetLatestAsync();

        Assert.Equal(entry.Id, latest?.Id);
        Assert.Equal(NetworkRepairActionKind.ResetWinsock, latest!.ActionResult.Action);
        Assert.Equal(RepairDiagnosticState.NeedsAttention, latest.BeforeDiagnostics?.State);
        Assert.Contains("Deferred until Windows restarts", service.BuildReport(latest));
    }

    // BuildPlanAsync runs the full machine assessment and publishes ScanState, so only the rule it
    // uses to drop a storage-capacity finding already covered by a storage finding is run here.
    [Theory]
    [InlineData(SmartScanFindingCategory.Storage, "storage-capacity-c", "Drive", true)]
    [InlineData(SmartScanFindingCategory.Storage, "s1", "System drive capacity is low", true)]
    [InlineData(SmartScanFindingCategory.Storage, "s1", "Large downloads folder", false)]
    [InlineData(SmartScanFindingCategory.Performance, "storage-capacity", "System Drive Capacity", false)]
    public void GuidedFixPlan_DropsOnlyStorageCapacityDuplicates(SmartScanFindingCategory category, string id, string title, bool dropped)
    {
        // Fetches the private static rule by name, so renaming it breaks this lookup at run time.
        var rule = typeof(GuidedFixService).GetMethod("IsDuplicateStorageCapacityFinding", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        // A Storage finding is dropped when its id or title marks it as storage capacity. A
        // storage finding about anything else is kept, and so is a Performance finding even with a
        // capacity id and title.
        Assert.Equal(dropped, rule.Invoke(null, [new SmartScanFinding { Category = category, Id = id, Title = title }]));
    }
}
