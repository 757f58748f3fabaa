/*
 * Turns a network repair action and its diagnostics into verification data. CreateSession opens a
 * Network-domain session through the supplied coordinator. CaptureDiagnosticMetrics records a
 * diagnostic's health state, and CaptureAfterMetrics adds the action's exit code and restart flag
 * to the after state. BuildComparisonRules tells the comparison how to treat each of those
 * metrics. The three public key constants tie each captured metric to its rule. The remaining
 * builders produce user-facing summary, detail and restart text from the same action result,
 * preflight and diagnostics.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Verified Optimization adapter for network repair actions.
/// This service maps typed network evidence into
/// GalnoNor-owned Verified Optimization snapshots.
/// </summary>
public sealed class NetworkRepairVerifiedOptimizationAdapterService
{
    /// <summary>
    /// Metric keys shared by the capture methods and BuildComparisonRules; changing one on a single
    /// side means the captured key and the rule key no longer match.
    /// </summary>
    public const string NetworkHealthStateKey = "network.diagnostic-health-state";
    public const string ActionExitCodeKey = "network.action-exit-code";
    public const string RestartRequiredKey = "network.restart-required";

    /// <summary>
    /// The session id is "network." plus the action's slug, so FlushDns gives "network.flush-dns"
    /// and an unlisted kind gives "network.repair". The description falls back to "active network
    /// adapter" when the preflight has no adapter name.
    /// </summary>
    public VerifiedOptimizationSession CreateSession(
        VerifiedOptimizationSessionCoordinator coordinator,
        NetworkRepairActionKind action,
        NetworkRepairPreflightResult preflight)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(preflight);

        var adapterName = SafeText(preflight.AdapterName, "active network adapter");
        return coordinator.CreateSession(
            VerifiedOptimizationDomain.Network,
            "network." + ActionId(action),
            ActionTitle(action),
            $"{ActionTitle(action)} on {adapterName}. GalnoNor will compare network diagnostics before and after the user-confirmed action when final after-state evidence is available.",
            "NetworkRepair",
            null);
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureDiagnosticMetrics(
        RepairDiagnosticResult? diagnostic,
        string evidenceSource)
    {
        // A missing diagnostic yields an empty list rather than a placeholder metric.
        if (diagnostic is null)
        {
            return Array.Empty<VerificationMetricSnapshot>();
        }

        // An unset completion time (the default value) is replaced by the current local time, so
        // every snapshot carries a timestamp.
        var capturedAt = diagnostic.CompletedAt == default ? DateTimeOffset.Now : diagnostic.CompletedAt;
        // NotRun and Running map to a null score, so such a snapshot has display text but no
        // number to compare.
        var score = TryGetHealthScore(diagnostic.State);

        return new List<VerificationMetricSnapshot>
        {
            new()
            {
                Key = NetworkHealthStateKey,
                Label = "Network Diagnostic Health",
                Unit = "state",
                NumericValue = score,
                DisplayValue = DiagnosticStateText(diagnostic.State),
                EvidenceSource = SafeText(evidenceSource, "GalnoNor network diagnostics"),
                CapturedAt = capturedAt
            }
        };
    }

    public IReadOnlyList<VerificationMetricSnapshot> CaptureAfterMetrics(
        RepairDiagnosticResult? afterDiagnostic,
        NetworkRepairActionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The list holds the health metric first when an after diagnostic exists, then the exit
        // code and restart metrics, so it has three entries or two.
        var metrics = new List<VerificationMetricSnapshot>();
        if (afterDiagnostic is not null)
        {
            metrics.AddRange(CaptureDiagnosticMetrics(afterDiagnostic, "Post-repair network diagnostics"));
        }

        // Both action metrics share this timestamp, taken from the action result rather than from
        // the diagnostic.
        var capturedAt = result.CompletedAt == default ? DateTimeOffset.Now : result.CompletedAt;
        metrics.Add(new VerificationMetricSnapshot
        {
            Key = ActionExitCodeKey,
            Label = "Network Repair Exit Code",
            Unit = "code",
            NumericValue = result.ExitCode,
            DisplayValue = result.ExitCode.ToString(),
            EvidenceSource = "NetworkRepairActionResult",
            CapturedAt = capturedAt
        });

        metrics.Add(new VerificationMetricSnapshot
        {
            Key = RestartRequiredKey,
            Label = "Restart Required",
            Unit = "state",
            NumericValue = result.RequiresRestart ? 1: 0,
            DisplayValue = result.RequiresRestart ? "Yes": "No",
            EvidenceSource = "NetworkRepairActionResult",
            CapturedAt = capturedAt
        });

        return metrics;
    }

    public IReadOnlyList<VerificationMetricComparisonRule> BuildComparisonRules()
    {
        // Only the health metric gets a direction with improvement, regression and unchanged text;
        // the exit code and restart flag are marked Informational and have no text.
        return new List<VerificationMetricComparisonRule>
        {
            new()
            {
                // Scores step by one between states (Warning 2, Healthy 3), and both tolerances
                // are zero, so no tolerance margin surrounds even a single-step change.
                Key = NetworkHealthStateKey,
                Direction = VerificationMetricDirection.HigherIsBetter,
                AbsoluteTolerance = 0,
                RelativeTolerancePercent = 0,
                ImprovementText = "Network diagnostic health improved",
                RegressionText = "Network diagnostic health moved to a less healthy state",
                UnchangedText = "Network diagnostic health state was unchanged"
            },
            new()
            {
                Key = ActionExitCodeKey,
                Direction = VerificationMetricDirection.Informational
            },
            new()
            {
                Key = RestartRequiredKey,
                Direction = VerificationMetricDirection.Informational
            }
        };
    }

    public string BuildActionResultSummary(NetworkRepairActionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A failed action reports only the failure, without restart wording, even if
        // RequiresRestart is set.
        if (!result.Success)
        {
            return $"{ActionTitle(result.Action)} did not complete successfully.";
        }

        return result.RequiresRestart
            ? $"{ActionTitle(result.Action)} completed. Windows restart required before final verification."
            : $"{ActionTitle(result.Action)} completed.";
    }

    public string BuildActionResultDetail(
        NetworkRepairActionResult result,
        NetworkRepairPreflightResult preflight,
        RepairDiagnosticResult? beforeDiagnostic,
        RepairDiagnosticResult? afterDiagnostic)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(preflight);

        // The parts are joined with " | ", giving text such as "Action: Flush DNS Cache | Adapter:
        // Wi-Fi | Success: Yes | Exit code: 0 | Restart required: No | ...".
        var parts = new List<string>
        {
            $"Action: {ActionTitle(result.Action)}",
            $"Adapter: {SafeText(preflight.AdapterName, "Unavailable")}",
            $"Success: {(result.Success ? "Yes": "No")}",
            $"Exit code: {result.ExitCode}",
            $"Restart required: {(result.RequiresRestart ? "Yes": "No")}"
        };

        if (beforeDiagnostic is not null)
        {
            parts.Add($"Before diagnostics: {DiagnosticStateText(beforeDiagnostic.State)} — {SafeText(beforeDiagnostic.Summary, "No summary")}");
        }

        // Without an after diagnostic, a successful action that needs a restart is described as
        // deferred. Any other case, including a failed action, is reported as not available.
        if (afterDiagnostic is not null)
        {
            parts.Add($"After diagnostics: {DiagnosticStateText(afterDiagnostic.State)} — {SafeText(afterDiagnostic.Summary, "No summary")}");
        }
        else if (result.Success && result.RequiresRestart)
        {
            parts.Add("After diagnostics: deferred until Windows restarts.");
        }
        else
        {
            parts.Add("After diagnostics: not available.");
        }

        // The action's own summary is trimmed and appended last, and it is skipped when blank.
        if (!string.IsNullOrWhiteSpace(result.Summary))
        {
            parts.Add($"Action result: {result.Summary.Trim()}");
        }

        return string.Join(" | ", parts);
    }

    public string BuildRestartReason(NetworkRepairActionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Returns an empty string when no restart is needed.
        return result.RequiresRestart
            ? $"{ActionTitle(result.Action)} requires a Windows restart before GalnoNor can collect final after-state network evidence."
            : string.Empty;
    }

    /// <summary>
    /// Display titles used by the session, the summaries and the details; kinds not listed fall
    /// back to "Network Repair".
    /// </summary>
    public static string ActionTitle(NetworkRepairActionKind action)
    {
        return action switch
        {
            NetworkRepairActionKind.FlushDns => "Flush DNS Cache",
            NetworkRepairActionKind.RenewDhcp => "Renew DHCP Lease",
            NetworkRepairActionKind.ResetWinsock => "Reset Winsock",
            NetworkRepairActionKind.ResetTcpIp => "Reset TCP/IP",
            _ => "Network Repair"
        };
    }

    /// <summary>
    /// Lower-case slug appended to "network." to form the session id; kinds not listed become
    /// "repair".
    /// </summary>
    private static string ActionId(NetworkRepairActionKind action)
    {
        return action switch
        {
            NetworkRepairActionKind.FlushDns => "flush-dns",
            NetworkRepairActionKind.RenewDhcp => "renew-dhcp",
            NetworkRepairActionKind.ResetWinsock => "reset-winsock",
            NetworkRepairActionKind.ResetTcpIp => "reset-tcpip",
            _ => "repair"
        };
    }

    /// <summary>
    /// Orders states from healthiest (3) down to 0, with AdminRequired and Error tied at 0. States
    /// without a verdict return null.
    /// </summary>
    private static double? TryGetHealthScore(RepairDiagnosticState state)
    {
        return state switch
        {
            RepairDiagnosticState.Healthy => 3,
            RepairDiagnosticState.Warning => 2,
            RepairDiagnosticState.NeedsAttention => 1,
            RepairDiagnosticState.AdminRequired => 0,
            RepairDiagnosticState.Error => 0,
            _ => null
        };
    }

    /// <summary>
    /// Any value not listed is shown by its enum name.
    /// </summary>
    private static string DiagnosticStateText(RepairDiagnosticState state)
    {
        return state switch
        {
            RepairDiagnosticState.NotRun => "Not Run",
            RepairDiagnosticState.Running => "Running",
            RepairDiagnosticState.Healthy => "Healthy",
            RepairDiagnosticState.Warning => "Warning",
            RepairDiagnosticState.NeedsAttention => "Needs Attention",
            RepairDiagnosticState.AdminRequired => "Administrator Required",
            RepairDiagnosticState.Error => "Error",
            _ => state.ToString()
        };
    }

    /// <summary>
    /// Null, empty or whitespace-only input yields the fallback; anything else is trimmed, so "
    /// Wi-Fi " becomes "Wi-Fi".
    /// </summary>
    private static string SafeText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }
}
