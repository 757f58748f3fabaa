/*
 * Formats driver-recommendation workflow data as plain text for the clipboard, either for one
 * recommendation or for the whole workflow with a per-item list. It also holds the settings URI
 * for the Windows Update page. Both builders append labeled lines followed by fixed notes, and
 * trim trailing whitespace so the text does not end with a newline. Null or blank text fields
 * print as "Unknown", and timestamps print in local time using the current culture's short date
 * and time format.
 */
using System;
using System.Linq;
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverRecommendationReviewActionService
{
    /// <summary>
    /// The ms-settings scheme opens the Windows Update page of the Settings app when launched. This
    /// class only exposes the URI and does not launch it.
    /// </summary>
    public Uri WindowsUpdateSettingsUri { get; } = new("ms-settings:windowsupdate");

    /// <summary>
    /// Throws ArgumentNullException for a null item. Yes/No lines are always written, while
    /// optional dates appear only when present.
    /// </summary>
    public string BuildRecommendationClipboardText(
        DriverRecommendationWorkflowItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var builder = new StringBuilder();

        builder.AppendLine("GalnoNor PC Optimizer - Driver Recommendation");
        builder.AppendLine("------------------------------------------------");
        builder.AppendLine($"Device: {Display(item.DeviceName)}");
        builder.AppendLine($"Installed version: {Display(item.InstalledVersion)}");
        builder.AppendLine($"Offered version: {Display(item.OfferedVersion)}");
        builder.AppendLine($"Current Windows Update offer: {(item.IsCurrentOffer ? "Yes" : "No")}");
        builder.AppendLine($"Workflow status: {Display(item.StatusText)}");

        // Written only when marked. Unlike Snoozed and Dismissed, there is no "No" line for this
        // flag.
        if (item.IsMarkedForReview)
        {
            builder.AppendLine("Marked for review: Yes");
        }

        builder.AppendLine($"Recheck state: {GetRecheckText(item.RecheckState)}");
        builder.AppendLine($"Snoozed: {(item.IsSnoozed ? "Yes" : "No")}");

        // The expiry appears only when it is still in the future. A past SnoozedUntil is omitted
        // even if IsSnoozed is true.
        if (item.SnoozedUntil is { } snoozedUntil &&
            snoozedUntil > DateTimeOffset.Now)
        {
            builder.AppendLine($"Snoozed until: {snoozedUntil.ToLocalTime():g}");
        }

        builder.AppendLine($"Dismissed: {(item.IsDismissed ? "Yes" : "No")}");

        // Each of these timestamps is printed only when it has a value, so unset events leave no
        // line behind.
        if (item.DismissedAt is { } dismissedAt)
        {
            builder.AppendLine($"Dismissed at: {dismissedAt.ToLocalTime():g}");
        }

        if (item.ReviewMarkedAt is { } reviewMarkedAt)
        {
            builder.AppendLine($"Review marked: {reviewMarkedAt.ToLocalTime():g}");
        }

        if (item.RecheckRequestedAt is { } recheckRequestedAt)
        {
            builder.AppendLine($"Recheck requested: {recheckRequestedAt.ToLocalTime():g}");
        }

        if (item.RestartObservedAt is { } restartObservedAt)
        {
            builder.AppendLine($"Restart observed: {restartObservedAt.ToLocalTime():g}");
        }

        builder.AppendLine();
        builder.AppendLine(
            "Evidence note: GalnoNor reports Windows-observed recommendation evidence. " +
            "A higher offered version or recommendation state does not by itself prove " +
            "that the installed driver is unhealthy or that an update is required.");

        builder.AppendLine(
            "User control: GalnoNor does not install, remove, update, or roll back a driver " +
            "from this workflow.");

        // TrimEnd removes the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    public string BuildWorkflowSummaryClipboardText(
        DriverRecommendationWorkflowResult workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        var builder = new StringBuilder();

        builder.AppendLine("GalnoNor PC Optimizer - Driver Recommendation Workflow");
        builder.AppendLine("---------------------------------------------------------");
        builder.AppendLine($"Status: {Display(workflow.StatusText)}");
        builder.AppendLine($"Current recommendations: {workflow.CurrentRecommendationCount}");
        builder.AppendLine($"Marked for review: {workflow.MarkedForReviewCount}");
        builder.AppendLine($"Waiting for restart: {workflow.AwaitingRestartCount}");
        builder.AppendLine($"Restart observed: {workflow.RestartObservedCount}");
        builder.AppendLine($"Snoozed: {workflow.SnoozedCount}");
        builder.AppendLine($"Dismissed: {workflow.DismissedCount}");
        builder.AppendLine($"Active review surface: {workflow.ActiveSurfaceCount}");
        builder.AppendLine($"Evaluated: {workflow.EvaluatedAt.ToLocalTime():g}");

        // An empty Items list skips the whole "Recommendations:" section rather than printing an
        // empty header.
        if (workflow.Items.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Recommendations:");

            // Orders items by device name, ignoring case. Each item prints only display, version
            // and workflow fields, matching the privacy note below.
            foreach (var item in workflow.Items.OrderBy(
                         item => item.DeviceName,
                         StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine($"- {Display(item.DeviceName)}");
                builder.AppendLine($"  Installed: {Display(item.InstalledVersion)}");
                builder.AppendLine($"  Offered: {Display(item.OfferedVersion)}");
                builder.AppendLine($"  Current offer: {(item.IsCurrentOffer ? "Yes" : "No")}");
                builder.AppendLine($"  Workflow: {Display(item.StatusText)}");
                builder.AppendLine($"  Snoozed: {(item.IsSnoozed ? "Yes" : "No")}");
                builder.AppendLine($"  Dismissed: {(item.IsDismissed ? "Yes" : "No")}");
            }
        }

        builder.AppendLine();
        builder.AppendLine(
            "Privacy note: This clipboard summary contains display/version/workflow information only. " +
            "GalnoNor does not include raw PnP IDs, hardware IDs, compatible IDs, device instance IDs, " +
            "matched identifiers, or serial numbers.");

        builder.AppendLine(
            "User control: Opening Windows Update from GalnoNor only opens Windows Settings. " +
            "GalnoNor does not start an installation.");

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Any recheck state other than the two listed prints as "None".
    /// </summary>
    private static string GetRecheckText(
        DriverRecommendationRecheckState state)
    {
        return state switch
        {
            DriverRecommendationRecheckState.AwaitingRestart => "Waiting for restart",
            DriverRecommendationRecheckState.RestartObserved => "Restart observed",
            _ => "None"
        };
    }

    /// <summary>
    /// Uses capitalized "Unknown" for null or blank values.
    /// </summary>
    private static string Display(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "Unknown"
            : value.Trim();
    }
}
