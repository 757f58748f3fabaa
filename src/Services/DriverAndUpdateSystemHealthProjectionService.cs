/*
 * Turns one DriverAndUpdateHealthResult into a dry-run preview by sorting its evidence into three
 * lists: included, informational and excluded duplicate signals. Only the included list feeds the
 * proposed state. BuildPreview first works out whether the signed-driver and restart sources are
 * readable, then runs the four Add methods, sets the completeness flags, and derives the proposed
 * state from the included signals. It builds the summary last, because that text branches on the
 * state just set. A source counts as readable when some entry in result.Sources matches its name,
 * ignoring case, and reports IsAvailable; that check decides whether a signal is Unknown or
 * reflects the result's counts.
 */
using System;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Dry-runs how Driver & Update evidence could aggregate into a System Health category.
/// It does not change runtime scoring. Duplicate evidence owned by other categories is
/// listed separately and excluded from the proposed state.
/// </summary>
public sealed class DriverAndUpdateSystemHealthProjectionService
{
    /// <summary>
    /// These names are compared with result.Sources entries by IsSourceReadable, ignoring case, and
    /// are copied into each signal's EvidenceSource so the preview shows where evidence came from.
    /// </summary>
    private const string SignedDriverSource = "Win32_PnPSignedDriver";
    private const string DeviceProblemSource = "Win32_PnPEntity";
    private const string UpdateHistorySource = "Microsoft-Windows-WindowsUpdateClient/Operational";
    private const string RestartSource = "Windows reboot-pending indicators";

    /// <summary>
    /// Each call creates and returns a new preview, and the service keeps no state between calls. A
    /// null result throws before any work is done.
    /// </summary>
    public DriverAndUpdateSystemHealthPreview BuildPreview(DriverAndUpdateHealthResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var preview = new DriverAndUpdateSystemHealthPreview();
        var signatureReadable = IsSourceReadable(result, SignedDriverSource);
        // Restart evidence needs both the result's RestartEvidenceAvailable flag and a readable
        // source entry. If either is false, the restart signal becomes Unknown, even when
        // RestartPending is true.
        var rebootReadable = result.RestartEvidenceAvailable &&
                             IsSourceReadable(result, RestartSource);

        // Each of these two calls adds exactly one included signal, so IncludedSignals holds two
        // entries before EvaluateProposedState reads it.
        AddIndependentDriverSignatureSignals(preview, result, signatureReadable);
        AddIndependentRestartSignal(preview, result, rebootReadable);
        AddInformationalSignals(preview, result);
        AddExcludedDuplicateSignals(preview, result);

        // True only when both inputs are readable. For example, a readable signed-driver source
        // with no restart source entry gives false here and a proposed Unknown below.
        preview.RequiredEvidenceComplete = signatureReadable && rebootReadable;
        // Both flags are set to false on every path, whatever the evidence says.
        preview.HasIndependentAttentionRule = false;
        preview.ProactiveMonitoringEligible = false;
        // Must run after all signals are added and before BuildSummary, which reads ProposedState
        // and the titles of the Observe signals.
        EvaluateProposedState(preview);
        preview.Summary = BuildSummary(preview, result);

        return preview;
    }

    private static void AddIndependentDriverSignatureSignals(
        DriverAndUpdateSystemHealthPreview preview,
        DriverAndUpdateHealthResult result,
        bool evidenceReadable)
    {
        // An unreadable inventory returns early without looking at UnsignedDriverCount, so a
        // nonzero count from an unreadable source still produces Unknown rather than Observe.
        if (!evidenceReadable)
        {
            preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "driver-signature-evidence",
                Title = "Driver signature evidence",
                State = DriverUpdateHealthState.Unknown,
                StatusText = "Unknown",
                Summary =
                    "GalnoNor could not read the present signed-driver inventory. The proposed System Health " +
                    "category would keep this independent evidence Unknown rather than silently treating it as Healthy.",
                EvidenceSource = SignedDriverSource,
                Disposition = DriverAndUpdateIntegrationDisposition.Included
            });
            return;
        }

        // The order of precedence is: unreadable gives Unknown, then any unsigned driver gives
        // Observe, otherwise Healthy. Only the Observe case uses the "unsigned-driver-review" Id.
        if (result.UnsignedDriverCount > 0)
        {
            // The count picks the wording. For example, 1 yields "1 present Windows driver record
            // is", while 3 yields "3 present Windows driver records are".
            preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "unsigned-driver-review",
                Title = "Unsigned present driver review",
                State = DriverUpdateHealthState.Observe,
                StatusText = "Observe",
                Summary =
                    $"{result.UnsignedDriverCount} present Windows driver record" +
                    $"{(result.UnsignedDriverCount == 1 ? " is" : "s are")} explicitly reported unsigned. " +
                    "This is independent review evidence only; it does not prove malware, corruption, incompatibility, or hardware failure.",
                EvidenceSource = SignedDriverSource,
                Disposition = DriverAndUpdateIntegrationDisposition.Included
            });
            return;
        }

        preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
        {
            Id = "driver-signature-evidence",
            Title = "Driver signature evidence",
            State = DriverUpdateHealthState.Healthy,
            StatusText = "Healthy",
            Summary =
                "No present driver record is explicitly reported unsigned by the readable signed-driver inventory.",
            EvidenceSource = SignedDriverSource,
            Disposition = DriverAndUpdateIntegrationDisposition.Included
        });
    }

    private static void AddIndependentRestartSignal(
        DriverAndUpdateSystemHealthPreview preview,
        DriverAndUpdateHealthResult result,
        bool evidenceReadable)
    {
        // This follows the same three-way order as the signature check: unreadable first, then the
        // pending flag, then Healthy.
        if (!evidenceReadable)
        {
            preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "restart-pending-evidence",
                Title = "Restart-pending evidence",
                State = DriverUpdateHealthState.Unknown,
                StatusText = "Unknown",
                Summary =
                    "GalnoNor could not verify the standard Windows restart-pending indicators. The proposed category " +
                    "would keep this independent servicing evidence Unknown.",
                EvidenceSource = RestartSource,
                Disposition = DriverAndUpdateIntegrationDisposition.Included
            });
            return;
        }

        if (result.RestartPending)
        {
            // An empty reason list falls back to a generic phrase. Otherwise the reasons are
            // joined with a bullet separator, so two reasons A and B become "A • B".
            var reasonText = result.RestartPendingReasons.Count == 0
                ? "a standard Windows restart-pending indicator"
                : string.Join(" • ", result.RestartPendingReasons);
            preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "restart-pending",
                Title = "Windows restart pending",
                State = DriverUpdateHealthState.Observe,
                StatusText = "Observe",
                Summary =
                    $"Windows reports restart-pending context via {reasonText}. " +
                    "A pending restart can indicate unfinished servicing or update work, but it is not treated as an update failure.",
                EvidenceSource = RestartSource,
                Disposition = DriverAndUpdateIntegrationDisposition.Included
            });
            return;
        }

        preview.IncludedSignals.Add(new DriverAndUpdateIntegrationSignal
        {
            Id = "restart-pending-evidence",
            Title = "Restart-pending evidence",
            State = DriverUpdateHealthState.Healthy,
            StatusText = "Healthy",
            Summary =
                "No standard Windows restart-pending indicator is currently active.",
            EvidenceSource = RestartSource,
            Disposition = DriverAndUpdateIntegrationDisposition.Included
        });
    }

    /// <summary>
    /// Signals added here go only to InformationalSignals and carry the state Healthy.
    /// EvaluateProposedState never reads this list, so they cannot move the proposed state.
    /// </summary>
    private static void AddInformationalSignals(
        DriverAndUpdateSystemHealthPreview preview,
        DriverAndUpdateHealthResult result)
    {
        if (result.UnknownSignatureDriverCount > 0)
        {
            preview.InformationalSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "unknown-driver-signatures",
                Title = "Unknown driver signature state",
                State = DriverUpdateHealthState.Healthy,
                StatusText = "Informational",
                Summary =
                    $"{result.UnknownSignatureDriverCount} present driver record" +
                    $"{(result.UnknownSignatureDriverCount == 1 ? " has" : "s have")} no usable Windows-reported signature state. " +
                    "Unknown signature metadata is shown for review but does not lower the proposed System Health category by itself.",
                EvidenceSource = SignedDriverSource,
                Disposition = DriverAndUpdateIntegrationDisposition.Informational
            });
        }

        // A positive count takes this branch without checking whether the Windows Update Agent
        // source is readable. Readability is checked only when the count is zero, to tell "none
        // found" apart from "search unavailable".
        if (result.PendingUpdateCount > 0)
        {
            preview.InformationalSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "available-updates",
                Title = "Available Windows updates",
                State = DriverUpdateHealthState.Healthy,
                StatusText = "Informational",
                Summary =
                    $"{result.PendingUpdateCount} available non-hidden update{(result.PendingUpdateCount == 1 ? " is" : "s are")} " +
                    $"currently reported ({result.PendingDriverUpdateCount} driver, {result.PendingSoftwareUpdateCount} software). " +
                    "Update availability by itself does not lower System Health.",
                EvidenceSource = "Windows Update Agent",
                Disposition = DriverAndUpdateIntegrationDisposition.Informational
            });
        }
        else
        {
            // The source is matched by this literal name rather than a named constant, with the
            // same case-insensitive rule.
            var updateSearchReadable = IsSourceReadable(result, "Windows Update Agent");
            preview.InformationalSignals.Add(new DriverAndUpdateIntegrationSignal
            {
                Id = "available-updates",
                Title = "Available Windows updates",
                State = DriverUpdateHealthState.Healthy,
                StatusText = updateSearchReadable ? "Informational" : "Unavailable",
                Summary = updateSearchReadable
                    ? "Windows Update Agent returned no available non-hidden updates. Update availability remains informational to System Health."
                    : "Windows Update Agent search was unavailable. This does not lower the proposed System Health category because update availability is not itself a health state.",
                EvidenceSource = "Windows Update Agent",
                Disposition = DriverAndUpdateIntegrationDisposition.Informational
            });
        }
    }

    /// <summary>
    /// Both excluded signals are added on every call, readable or not, and go only to
    /// ExcludedDuplicateSignals, which the state evaluation ignores.
    /// </summary>
    private static void AddExcludedDuplicateSignals(
        DriverAndUpdateSystemHealthPreview preview,
        DriverAndUpdateHealthResult result)
    {
        var deviceProblemsReadable = IsSourceReadable(result, DeviceProblemSource);
        // There are three outcomes: an unavailable source, a readable source with zero problem
        // records, or a readable source with N records. For example, 2 records yields "2 present
        // device problem records are available."
        var deviceProblemsSummary = !deviceProblemsReadable
            ? "Present Plug and Play problem-code evidence was unavailable in this module. It is still excluded from " +
              "this proposed category because Battery & Device Health remains the authoritative System Health owner for that evidence."
            : result.DriverProblems.Count == 0
                ? "No present device problem code is currently reported. This evidence is excluded from the proposed " +
                  "Driver & Update System Health category because Battery & Device Health already owns present Plug and Play problem-code health."
                : $"{result.DriverProblems.Count} present device problem record" +
                  $"{(result.DriverProblems.Count == 1 ? " is" : "s are")} available. " +
                  "The evidence is intentionally excluded here because Battery & Device Health already owns the same Plug and Play problem-code health.";
        preview.ExcludedDuplicateSignals.Add(new DriverAndUpdateIntegrationSignal
        {
            Id = "pnp-device-problems",
            Title = "Present Plug and Play problem codes",
            State = DriverUpdateHealthState.Healthy,
            StatusText = "Excluded",
            Summary = deviceProblemsSummary,
            EvidenceSource = DeviceProblemSource,
            Disposition = DriverAndUpdateIntegrationDisposition.ExcludedDuplicate
        });

        // When the history is readable, the wording uses UpdateFailuresLast7Days as reported,
        // including zero. For example, 0 yields "0 Windows Update installation failures are
        // present".
        var updateHistoryReadable = IsSourceReadable(result, UpdateHistorySource);
        preview.ExcludedDuplicateSignals.Add(new DriverAndUpdateIntegrationSignal
        {
            Id = "windows-update-install-failures",
            Title = "Windows Update installation failures",
            State = DriverUpdateHealthState.Healthy,
            StatusText = "Excluded",
            Summary = !updateHistoryReadable
                ? "Windows Update installation-history evidence was unavailable in this module. It is still excluded from " +
                  "this proposed category because Windows Reliability remains the authoritative System Health owner for update-failure/reliability evidence."
                : $"{result.UpdateFailuresLast7Days} Windows Update installation failure" +
                  $"{(result.UpdateFailuresLast7Days == 1 ? " is" : "s are")} present in this module's 7-day view. " +
                  "This evidence is intentionally excluded from the proposed Driver & Update System Health category because Windows Reliability already owns Windows Update failure health.",
            EvidenceSource = UpdateHistorySource,
            Disposition = DriverAndUpdateIntegrationDisposition.ExcludedDuplicate
        });
    }

    /// <summary>
    /// Unknown ranks above Observe, and Observe ranks above Healthy. For example, signature Observe
    /// with restart Unknown gives Unknown; signature Observe with restart Healthy gives Observe.
    /// ProposedStatusText is kept in step with the state.
    /// </summary>
    private static void EvaluateProposedState(DriverAndUpdateSystemHealthPreview preview)
    {
        if (preview.IncludedSignals.Any(item => item.State == DriverUpdateHealthState.Unknown))
        {
            preview.ProposedState = DriverUpdateHealthState.Unknown;
            preview.ProposedStatusText = "Unknown";
            return;
        }

        if (preview.IncludedSignals.Any(item => item.State == DriverUpdateHealthState.Observe))
        {
            preview.ProposedState = DriverUpdateHealthState.Observe;
            preview.ProposedStatusText = "Observe";
            return;
        }

        preview.ProposedState = DriverUpdateHealthState.Healthy;
        preview.ProposedStatusText = "Healthy";
    }

    private static string BuildSummary(
        DriverAndUpdateSystemHealthPreview preview,
        DriverAndUpdateHealthResult result)
    {
        if (preview.ProposedState == DriverUpdateHealthState.Unknown)
        {
            return
                "Proposed System Health state: Unknown. One or more independent Driver & Update inputs required for " +
                "aggregation could not be verified. Plug and Play problem codes and Windows Update installation failures " +
                "remain excluded to avoid double-counting existing System Health categories.";
        }

        if (preview.ProposedState == DriverUpdateHealthState.Observe)
        {
            // Lists the titles of the Observe signals only, joined with "; ". If both included
            // signals are Observe, this gives "Unsigned present driver review; Windows restart
            // pending".
            var reasons = string.Join(
                "; ",
                preview.IncludedSignals
                    .Where(item => item.State == DriverUpdateHealthState.Observe)
                    .Select(item => item.Title));
            return
                "Proposed System Health state: Observe because of independent review evidence: " + reasons + ". " +
                "Present device problem codes stay owned by Battery & Device Health, and Windows Update installation failures stay owned by Windows Reliability. " +
                "Available updates and unknown signature metadata remain informational.";
        }

        // Reached for any state other than Unknown or Observe. EvaluateProposedState only sets
        // those two or Healthy, so in practice this is the Healthy text.
        return
            "Proposed System Health state: Healthy. The independent Driver & Update inputs are readable and currently have no Observe condition. " +
            "Duplicate Plug and Play problem-code and Windows Update failure evidence remains excluded from this category.";
    }

    /// <summary>
    /// Returns true if at least one matching entry is available, so a duplicate unavailable entry
    /// does not cancel an available one. With no matching entry at all, it returns false.
    /// </summary>
    private static bool IsSourceReadable(DriverAndUpdateHealthResult result, string sourceName) =>
        result.Sources.Any(item => item.SourceName.Equals(sourceName, StringComparison.OrdinalIgnoreCase) && item.IsAvailable);
}
