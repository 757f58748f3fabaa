/*
 * Turns a collected driver and Windows Update health snapshot, plus driver version-match results,
 * into a ranked list of manual guidance items and a short status line. The public Build entry
 * point runs a fixed series of Add steps that each append zero or more items to one shared result
 * object. It then sorts the items and finally writes the status text and summary from that result.
 * No step changes the input snapshot, and no step takes any action on the system; each item only
 * carries wording, a priority, a confidence level and an evidence label.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// The class holds no instance fields, so a single instance can be reused across calls; every
/// helper is static and works only on the objects passed to it.
/// </summary>
public sealed class DriverAndUpdateGuidanceService
{
    /// <summary>
    /// These labels fill each item's EvidenceSource. UpdateHistorySource is also the key
    /// AddUnavailableHistoryGuidance looks for in result.Sources, so editing its text changes which
    /// source entry counts as the history feed.
    /// </summary>
    private const string SignedDriverSource = "Win32_PnPSignedDriver";
    private const string DeviceProblemSource = "Win32_PnPEntity";
    private const string WindowsUpdateAgentSource = "Windows Update Agent";
    private const string UpdateHistorySource = "Microsoft-Windows-WindowsUpdateClient/Operational";
    private const string RestartSource = "Windows reboot-pending indicators";

    /// <summary>
    /// Backward-compatible convenience overload for callers that have not yet supplied the optional
    /// version-intelligence result.
    /// </summary>
    public DriverAndUpdateGuidanceResult Build(DriverAndUpdateHealthResult result)
    {
        // The null check comes first so a missing snapshot fails here rather than inside the
        // version service.
        ArgumentNullException.ThrowIfNull(result);

        // A fresh version-intelligence service is created per call and built from the same
        // snapshot, so both overloads end up grading driver offers against the same data.
        var versionIntelligence = new DriverVersionIntelligenceService().Build(result);
        return Build(result, versionIntelligence);
    }

    public DriverAndUpdateGuidanceResult Build(
        DriverAndUpdateHealthResult result,
        DriverVersionIntelligenceResult versionIntelligence)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Both inputs are required; an empty version-intelligence result is valid and falls
        // through to the generic driver-offer item.
        ArgumentNullException.ThrowIfNull(versionIntelligence);

        // Every Add step below appends to this one object's Items list, which is the only state
        // the steps share.
        var guidance = new DriverAndUpdateGuidanceResult();

        // The call order only matters for ties: LINQ ordering is stable, so items equal in
        // priority, confidence and title keep the order in which these steps added them.
        AddRestartGuidance(guidance, result);
        AddProblemDeviceGuidance(guidance, result);
        AddUnsignedDriverGuidance(guidance, result);
        AddUpdateFailureGuidance(guidance, result);
        AddDriverVersionGuidance(guidance, result, versionIntelligence);
        AddOtherAvailableUpdateGuidance(guidance, result);
        AddUnknownSignatureGuidance(guidance, result);
        AddUnavailableHistoryGuidance(guidance, result);

        // Priority sorts ascending by the enum's own ordering, confidence descending so stronger
        // evidence comes first within a priority, then title ignoring case. Items that never set
        // Confidence sort by its default value.
        guidance.Items = guidance.Items
            .OrderBy(item => item.Priority)
            .ThenByDescending(item => item.Confidence)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The summary is written last, after all additions and the sort, so it sees the final item
        // set.
        BuildSummary(guidance);
        return guidance;
    }

    private static void AddRestartGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // Both flags must be true: a pending flag is ignored when restart evidence is marked
        // unavailable, and nothing is added when no restart is pending.
        if (!result.RestartEvidenceAvailable || !result.RestartPending)
        {
            return;
        }

        // With no listed reasons a generic phrase is used; with reasons "A" and "B" the sentence
        // reads "through A • B".
        var reasons = result.RestartPendingReasons.Count == 0
            ? "a standard Windows restart-pending indicator"
            : string.Join(" • ", result.RestartPendingReasons);

        guidance.Items.Add(new DriverAndUpdateGuidanceItem
        {
            Id = "restart-windows",
            Title = "Restart Windows when convenient",
            Priority = DriverAndUpdateGuidancePriority.Recommended,
            WhyItMatters =
                $"Windows reports unfinished servicing context through {reasons}. A normal restart can allow Windows to " +
                "finish pending file replacement or update work. This is not proof that an update failed.",
            NextStep =
                "Save open work, perform a normal Windows restart when convenient, then reopen GalnoNor and refresh " +
                "Driver & Update Health. GalnoNor does not restart the PC automatically.",
            EvidenceSource = RestartSource
        });
    }

    private static void AddProblemDeviceGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // OrderByDescending on a bool puts Attention problems (true) ahead of the rest, then names
        // sort case-insensitively, and at most five problems become items, so Attention devices
        // are kept first when the list is cut.
        foreach (var problem in result.DriverProblems
                     .OrderByDescending(value => value.State == DriverUpdateHealthState.Attention)
                     .ThenBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
                     .Take(5))
        {
            // A blank device name is replaced so the title and Id never end in an empty name.
            var deviceName = string.IsNullOrWhiteSpace(problem.Name) ? "Windows device" : problem.Name;
            // The Id combines the ConfigManager error code and the display name; Attention maps to
            // Recommended, any other state to Review.
            guidance.Items.Add(new DriverAndUpdateGuidanceItem
            {
                Id = $"device-problem-{problem.ConfigManagerErrorCode}-{deviceName}",
                Title = $"Review device problem: {deviceName}",
                Priority = problem.State == DriverUpdateHealthState.Attention
                    ? DriverAndUpdateGuidancePriority.Recommended
                    : DriverAndUpdateGuidancePriority.Review,
                WhyItMatters =
                    $"Windows currently reports ConfigManager problem code {problem.ConfigManagerErrorCode} for this " +
                    $"present device. {problem.Detail} The Windows code identifies device state; it does not by itself " +
                    "prove physical hardware failure.",
                NextStep =
                    "Open Windows Device Manager, locate the device, and compare the reported device status with the " +
                    "exact driver/provider information before changing anything. If a driver change is considered, " +
                    "prefer Windows Update or the device/computer manufacturer's official support source.",
                EvidenceSource = DeviceProblemSource
            });
        }
    }

    private static void AddUnsignedDriverGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // Only drivers explicitly reported as unsigned qualify; drivers without a usable signature
        // state are summarized by AddUnknownSignatureGuidance instead. At most the first five, in
        // snapshot order, are listed.
        foreach (var driver in result.NormalizedDrivers.Where(value => value.IsSigned == false).Take(5))
        {
            var deviceName = string.IsNullOrWhiteSpace(driver.Name) ? "Windows driver" : driver.Name;
            // Only non-blank fields are collected, in the order manufacturer, provider, version,
            // INF.
            var details = new List<string>();

            if (!string.IsNullOrWhiteSpace(driver.Manufacturer))
            {
                details.Add(driver.Manufacturer);
            }

            if (!string.IsNullOrWhiteSpace(driver.DriverProvider))
            {
                details.Add($"provider {driver.DriverProvider}");
            }

            if (!string.IsNullOrWhiteSpace(driver.DriverVersion))
            {
                details.Add($"version {driver.DriverVersion}");
            }

            if (!string.IsNullOrWhiteSpace(driver.InfName))
            {
                details.Add($"INF {driver.InfName}");
            }

            // No details yields no parentheses; manufacturer M, provider P and version 1.2 yield "
            // (M, provider P, version 1.2)".
            var suffix = details.Count == 0 ? string.Empty : $" ({string.Join(", ", details)})";

            guidance.Items.Add(new DriverAndUpdateGuidanceItem
            {
                Id = "unsigned-driver-" + deviceName,
                Title = $"Review unsigned driver: {deviceName}",
                Priority = DriverAndUpdateGuidancePriority.Review,
                WhyItMatters =
                    $"Windows explicitly reports this present driver as unsigned{suffix}. Unsigned status is review " +
                    "context only; it does not prove malware, corruption, incompatibility, or hardware failure.",
                NextStep =
                    "If the device is working normally, do not remove or replace the driver solely because of this flag. " +
                    "Before making a manual driver change, verify the exact device, provider, version, and INF against " +
                    "Windows Update or the manufacturer's official support source.",
                EvidenceSource = SignedDriverSource
            });
        }
    }

    private static void AddUpdateFailureGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // Zero or negative counts add nothing.
        if (result.UpdateFailuresLast7Days <= 0)
        {
            return;
        }

        // Escalation depends only on the seven-day count: 3 failures gives the "repeated" title
        // and Recommended, while 1 or 2 give Review.
        var repeated = result.UpdateFailuresLast7Days >= 3;
        // The recurring-title sentence needs at least two repeats and a non-blank title; it is
        // independent of the escalation above, so 2 failures of one title still show it at Review.
        var repeatText = result.RecurringUpdateFailureCount >= 2
            && !string.IsNullOrWhiteSpace(result.RecurringUpdateFailureTitle)
            ? $" The same update title appears {result.RecurringUpdateFailureCount} times: {result.RecurringUpdateFailureTitle}."
            : string.Empty;

        guidance.Items.Add(new DriverAndUpdateGuidanceItem
        {
            Id = "windows-update-failures",
            Title = repeated ? "Review repeated Windows Update failures" : "Review recent Windows Update failure",
            Priority = repeated ? DriverAndUpdateGuidancePriority.Recommended : DriverAndUpdateGuidancePriority.Review,
            WhyItMatters =
                $"Windows recorded {result.UpdateFailuresLast7Days} update installation failure" +
                $"{(result.UpdateFailuresLast7Days == 1 ? string.Empty : "s")} in the last 7 days." +
                repeatText +
                " Windows Reliability remains the System Health owner for this evidence so it is not double-counted here.",
            NextStep =
                "Open Windows Update and review the failed update details. Retry only after confirming the failure is " +
                "still current. If the same update repeatedly fails, record its KB/title and error code before using " +
                "repair or servicing tools.",
            EvidenceSource = UpdateHistorySource
        });
    }

    private static void AddDriverVersionGuidance(
        DriverAndUpdateGuidanceResult guidance,
        DriverAndUpdateHealthResult result,
        DriverVersionIntelligenceResult versionIntelligence)
    {
        // Without a positive pending driver count no driver-offer items are produced, even when
        // version-intelligence items exist.
        if (result.PendingDriverUpdateCount <= 0)
        {
            return;
        }

        // Offers reported but no match records: one Optional item at Limited confidence stands in
        // for all of them.
        if (versionIntelligence.Items.Count == 0)
        {
            guidance.Items.Add(new DriverAndUpdateGuidanceItem
            {
                Id = "driver-offer-generic",
                Title = $"Review {result.PendingDriverUpdateCount} available driver update{(result.PendingDriverUpdateCount == 1 ? string.Empty : "s")}",
                Priority = DriverAndUpdateGuidancePriority.Optional,
                Confidence = DriverAndUpdateGuidanceConfidence.Limited,
                ConfidenceReason = "Windows Update reports driver offers, but no installed-vs-offered match record was available for this guidance pass.",
                WhyItMatters =
                    "Windows Update Agent reports available driver maintenance, but GalnoNor could not establish the " +
                    "exact local device relationship needed for stronger recommendation wording.",
                NextStep =
                    "Review the driver offers in Windows Update and compare the device/provider information manually. " +
                    "Do not replace a working driver solely because an update is offered.",
                EvidenceSource = WindowsUpdateAgentSource
            });

            return;
        }

        // Each version-intelligence item produces exactly one guidance item. The checks run in
        // order and each branch ends with continue, so the first match wins and only non-High
        // matches reach the unresolved item at the end.
        foreach (var item in versionIntelligence.Items)
        {
            // The literal last argument means friendlyName is never empty; the first non-blank
            // candidate is used, trimmed.
            var friendlyName = FirstUseful(
                item.InstalledDriverName,
                item.OfferedModel,
                item.UpdateTitle,
                "Windows device");
            // The mapped confidence is only used by the unresolved item; every High branch sets
            // High directly.
            var guidanceConfidence = MapConfidence(item.MatchConfidence);
            var confidenceReason = BuildConfidenceReason(item);
            var installedEvidence = BuildInstalledEvidence(item);
            var offeredEvidence = BuildOfferedEvidence(item);

            // Exact match with a higher parsed title version is the only case that says newer
            // evidence exists, and it stays Optional.
            if (item.MatchConfidence == DriverMatchConfidence.High
                && item.VersionComparison == DriverVersionComparison.OfferedAppearsNewer)
            {
                guidance.Items.Add(new DriverAndUpdateGuidanceItem
                {
                    Id = "driver-offer-newer-" + item.OfferedHardwareId + "-" + friendlyName,
                    Title = $"Newer driver evidence available for {friendlyName}",
                    Priority = DriverAndUpdateGuidancePriority.Optional,
                    Confidence = DriverAndUpdateGuidanceConfidence.High,
                    ConfidenceReason = confidenceReason,
                    InstalledEvidence = installedEvidence,
                    OfferedEvidence = offeredEvidence,
                    WhyItMatters =
                        $"Windows Update reports {item.UpdateTitle}, and the offer is linked to {friendlyName} by an " +
                        $"exact local PnP identifier match. The installed version is {DisplayOrUnknown(item.InstalledDriverVersion)}, " +
                        $"while the version parsed from the update title is {DisplayOrUnknown(item.OfferedTitleVersion)} and compares " +
                        "numerically higher. " +
                        "This is high-confidence device matching plus newer-version evidence, but Windows Update Agent does not expose " +
                        "a dedicated offered version string through this interface, so GalnoNor does not call the installed driver outdated or unhealthy from this evidence alone.",
                    NextStep =
                        "Review this exact offer in Windows Update. Confirm the device/provider details shown by Windows, " +
                        "then decide whether to install it. If the device is stable, the update remains optional unless you " +
                        "are addressing a specific compatibility, reliability, security, or vendor-support reason. GalnoNor does not install the driver automatically.",
                    EvidenceSource = "Windows Update Agent + exact local PnP identifier"
                });

                continue;
            }

            // Exact match with equal versions is informational only.
            if (item.MatchConfidence == DriverMatchConfidence.High
                && item.VersionComparison == DriverVersionComparison.Same)
            {
                guidance.Items.Add(new DriverAndUpdateGuidanceItem
                {
                    Id = "driver-offer-same-" + item.OfferedHardwareId + "-" + friendlyName,
                    Title = $"Matching driver offer for {friendlyName}",
                    Priority = DriverAndUpdateGuidancePriority.Information,
                    Confidence = DriverAndUpdateGuidanceConfidence.High,
                    ConfidenceReason = confidenceReason,
                    InstalledEvidence = installedEvidence,
                    OfferedEvidence = offeredEvidence,
                    WhyItMatters =
                        "GalnoNor linked the Windows Update driver offer to the installed device by exact PnP identifier, but the installed version and title-reported version compare as the same numeric version.",
                    NextStep =
                        "No driver change is recommended from version evidence alone. Review the Windows Update offer only if Windows or the hardware vendor provides another reason to install it.",
                    EvidenceSource = "Windows Update Agent + exact local PnP identifier"
                });

                continue;
            }

            // Exact match where the installed version is higher is also informational.
            if (item.MatchConfidence == DriverMatchConfidence.High
                && item.VersionComparison == DriverVersionComparison.InstalledAppearsNewer)
            {
                guidance.Items.Add(new DriverAndUpdateGuidanceItem
                {
                    Id = "driver-offer-installed-newer-" + item.OfferedHardwareId + "-" + friendlyName,
                    Title = $"Installed driver appears newer for {friendlyName}",
                    Priority = DriverAndUpdateGuidancePriority.Information,
                    Confidence = DriverAndUpdateGuidanceConfidence.High,
                    ConfidenceReason = confidenceReason,
                    InstalledEvidence = installedEvidence,
                    OfferedEvidence = offeredEvidence,
                    WhyItMatters =
                        "GalnoNor linked the offer to the exact local device, but the installed numeric version is higher than the version parsed from the update title. Windows can offer drivers for ranking, compatibility, or servicing reasons, so version number alone is not enough to decide which package is preferable.",
                    NextStep =
                        "Do not replace the installed driver merely because this Windows Update offer exists. If troubleshooting a real device issue, compare the provider, package details, and vendor guidance before changing drivers.",
                    EvidenceSource = "Windows Update Agent + exact local PnP identifier"
                });

                continue;
            }

            // Any other comparison result under an exact match, such as no usable version, still
            // gets an Optional item but makes no newer-version claim.
            if (item.MatchConfidence == DriverMatchConfidence.High)
            {
                guidance.Items.Add(new DriverAndUpdateGuidanceItem
                {
                    Id = "driver-offer-exact-" + item.OfferedHardwareId + "-" + friendlyName,
                    Title = $"Exact-matched driver offer available for {friendlyName}",
                    Priority = DriverAndUpdateGuidancePriority.Optional,
                    Confidence = DriverAndUpdateGuidanceConfidence.High,
                    ConfidenceReason = confidenceReason,
                    InstalledEvidence = installedEvidence,
                    OfferedEvidence = offeredEvidence,
                    WhyItMatters =
                        "Windows Update's driver identifier exactly matches the local device, so GalnoNor has high confidence that the offer applies to this installed device. A reliable installed-vs-offered version comparison is not available, so GalnoNor does not infer that the offer is newer.",
                    NextStep =
                        "Review the exact Windows Update offer and provider/model details before installing. Keep the decision manual unless a specific issue or vendor recommendation makes the update useful.",
                    EvidenceSource = "Windows Update Agent + exact local PnP identifier"
                });

                continue;
            }

            guidance.Items.Add(new DriverAndUpdateGuidanceItem
            {
                Id = "driver-offer-unresolved-" + item.UpdateTitle,
                Title = $"Driver offer needs device confirmation: {item.UpdateTitle}",
                Priority = DriverAndUpdateGuidancePriority.Information,
                Confidence = guidanceConfidence,
                ConfidenceReason = confidenceReason,
                InstalledEvidence = installedEvidence,
                OfferedEvidence = offeredEvidence,
                WhyItMatters = item.MatchConfidence == DriverMatchConfidence.Moderate
                    ? "GalnoNor found metadata that may relate this offer to an installed device, but no exact local PnP identifier match was established. The relationship is therefore a candidate only."
                    : "GalnoNor could not establish an exact local device relationship for this Windows Update driver offer. It remains unresolved rather than being treated as a compatible replacement.",
                NextStep =
                    "Use Windows Update or the hardware/computer manufacturer's official support information to confirm the exact device before changing a driver. GalnoNor does not perform version comparison or recommendation escalation without an exact identifier match.",
                EvidenceSource = WindowsUpdateAgentSource
            });
        }
    }

    private static DriverAndUpdateGuidanceConfidence MapConfidence(DriverMatchConfidence confidence)
    {
        // Low and any other unlisted value both map to Limited.
        return confidence switch
        {
            DriverMatchConfidence.High => DriverAndUpdateGuidanceConfidence.High,
            DriverMatchConfidence.Moderate => DriverAndUpdateGuidanceConfidence.Moderate,
            DriverMatchConfidence.Low => DriverAndUpdateGuidanceConfidence.Limited,
            _ => DriverAndUpdateGuidanceConfidence.Limited
        };
    }

    private static string BuildConfidenceReason(DriverVersionIntelligenceItem item)
    {
        // A High match names the matched identifier when one was recorded and otherwise uses a
        // generic exact-match sentence.
        if (item.MatchConfidence == DriverMatchConfidence.High)
        {
            if (!string.IsNullOrWhiteSpace(item.MatchedIdentifier))
            {
                return $"High confidence: exact PnP identifier match {item.MatchedIdentifier}.";
            }

            return "High confidence: Windows Update's driver match identifier exactly matched a locally collected PnP device/hardware/compatible identifier.";
        }

        if (item.MatchConfidence == DriverMatchConfidence.Moderate)
        {
            return "Moderate confidence: provider/manufacturer/class/model metadata suggests a candidate relationship, but no exact PnP identifier match was established.";
        }

        return "Limited confidence: GalnoNor could not establish an exact local PnP identifier relationship for this offer.";
    }

    private static string BuildInstalledEvidence(DriverVersionIntelligenceItem item)
    {
        // With no linked installed driver the whole field is a fixed placeholder, so no version,
        // provider or INF is shown.
        if (string.IsNullOrWhiteSpace(item.InstalledDriverName))
        {
            return "No exact installed driver record linked";
        }

        // Optional parts are skipped when blank, but the date segment is always appended. Example:
        // name N, version 1.0, date text D, no provider, INF x.inf gives "N • version 1.0 • date D
        // • INF x.inf".
        var values = new List<string> { item.InstalledDriverName };
        if (!string.IsNullOrWhiteSpace(item.InstalledDriverVersion)) values.Add("version " + item.InstalledDriverVersion);
        values.Add("date " + item.InstalledDriverDateText);
        if (!string.IsNullOrWhiteSpace(item.InstalledProvider)) values.Add("provider " + item.InstalledProvider);
        if (!string.IsNullOrWhiteSpace(item.InstalledInfName)) values.Add("INF " + item.InstalledInfName);
        return string.Join(" • ", values);
    }

    private static string BuildOfferedEvidence(DriverVersionIntelligenceItem item)
    {
        // The update title always leads and the WUA driver date segment is always present; title
        // version, provider and model appear only when non-blank.
        var values = new List<string> { item.UpdateTitle };
        if (!string.IsNullOrWhiteSpace(item.OfferedTitleVersion)) values.Add("title version " + item.OfferedTitleVersion);
        values.Add("WUA driver date " + item.OfferedDriverDateText);
        if (!string.IsNullOrWhiteSpace(item.OfferedProvider)) values.Add("provider " + item.OfferedProvider);
        if (!string.IsNullOrWhiteSpace(item.OfferedModel)) values.Add("model " + item.OfferedModel);
        return string.Join(" • ", values);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// whitespace.
    /// </summary>
    private static string FirstUseful(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string DisplayOrUnknown(string? value)
    {
        // Blank or null versions show as "unknown" so the sentence never has a gap.
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    }

    private static void AddOtherAvailableUpdateGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // This count covers non-driver updates; driver offers are handled in
        // AddDriverVersionGuidance.
        var count = result.PendingSoftwareUpdateCount;
        if (count <= 0)
        {
            return;
        }

        guidance.Items.Add(new DriverAndUpdateGuidanceItem
        {
            Id = "available-software-updates",
            Title = $"Review {count} available Windows update{(count == 1 ? string.Empty : "s")}",
            Priority = DriverAndUpdateGuidancePriority.Optional,
            WhyItMatters =
                $"Windows Update Agent reports {count} available non-driver update{(count == 1 ? string.Empty : "s")}. " +
                "Update availability is useful maintenance context but is not proof of poor current system health.",
            NextStep =
                "Review the offered updates in Windows Update, including category and restart requirements, and install " +
                "them according to your normal Windows maintenance schedule.",
            EvidenceSource = WindowsUpdateAgentSource
        });
    }

    private static void AddUnknownSignatureGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // Zero or negative counts add nothing; the wording switches between "1 present driver
        // record has" and "3 present driver records have".
        if (result.UnknownSignatureDriverCount <= 0)
        {
            return;
        }

        guidance.Items.Add(new DriverAndUpdateGuidanceItem
        {
            Id = "unknown-driver-signatures",
            Title = "Unknown driver signature metadata",
            Priority = DriverAndUpdateGuidancePriority.Information,
            WhyItMatters =
                $"{result.UnknownSignatureDriverCount} present driver record{(result.UnknownSignatureDriverCount == 1 ? " has" : "s have")} " +
                "no usable Windows-reported signature state. Missing signature metadata is not treated as proof that a driver is unsigned, unsafe, or defective.",
            NextStep =
                "No change is recommended from this evidence alone. If the associated device develops a real problem, use " +
                "the exact device/provider/version information from the Signature Review section as troubleshooting context.",
            EvidenceSource = SignedDriverSource
        });
    }

    private static void AddUnavailableHistoryGuidance(DriverAndUpdateGuidanceResult guidance, DriverAndUpdateHealthResult result)
    {
        // The item is skipped only when some source entry whose name matches the history label,
        // ignoring case, is marked available. An empty Sources list, or matching entries that are
        // all unavailable, adds the item.
        if (result.Sources.Any(item => item.SourceName.Equals(UpdateHistorySource, StringComparison.OrdinalIgnoreCase) && item.IsAvailable))
        {
            return;
        }

        guidance.Items.Add(new DriverAndUpdateGuidanceItem
        {
            Id = "update-history-unavailable",
            Title = "Windows Update installation history unavailable",
            Priority = DriverAndUpdateGuidancePriority.Information,
            WhyItMatters =
                "GalnoNor could not read the WindowsUpdateClient Operational install-history source during this " +
                "collection. Missing history is not interpreted as successful or failed update health.",
            NextStep =
                "No immediate action is required from this source alone. Windows Reliability remains the authoritative " +
                "System Health category for update/reliability evidence that Windows exposes elsewhere.",
            EvidenceSource = UpdateHistorySource
        });
    }

    private static void BuildSummary(DriverAndUpdateGuidanceResult guidance)
    {
        // Status wording follows a fixed precedence: recommended, then review, then optional, then
        // none. With 0 recommended, 2 review and 4 optional the status is "2 items to review".
        if (guidance.RecommendedCount > 0)
        {
            guidance.StatusText = guidance.RecommendedCount == 1
                ? "1 recommended action"
                : $"{guidance.RecommendedCount} recommended actions";
        }
        else if (guidance.ReviewCount > 0)
        {
            guidance.StatusText = guidance.ReviewCount == 1
                ? "1 item to review"
                : $"{guidance.ReviewCount} items to review";
        }
        else if (guidance.OptionalCount > 0)
        {
            guidance.StatusText = "Optional maintenance available";
        }
        else
        {
            guidance.StatusText = "No immediate action";
        }

        // The suffix is added only for a positive count and pluralizes with "es", for example " •
        // 3 high-confidence exact driver matches".
        var confidenceSummary = guidance.HighConfidenceDriverRecommendationCount <= 0
            ? string.Empty
            : $" • {guidance.HighConfidenceDriverRecommendationCount} high-confidence exact driver match{(guidance.HighConfidenceDriverRecommendationCount == 1 ? string.Empty : "es")}";

        // With 1 recommended, 0 review, 2 optional and 3 high-confidence matches the summary reads
        // "1 recommended • 0 review • 2 optional • 3 high-confidence exact driver matches."
        // followed by the manual-steps sentence.
        guidance.Summary = guidance.ActionableCount == 0
            ? "GalnoNor found no Driver & Update condition that currently calls for a recommended, review, or optional next step. Informational context may still be listed below." + confidenceSummary
            : $"{guidance.RecommendedCount} recommended • {guidance.ReviewCount} review • {guidance.OptionalCount} optional" + confidenceSummary + ". These are manual next steps only; GalnoNor does not perform driver or Windows Update changes from this page.";
    }
}
