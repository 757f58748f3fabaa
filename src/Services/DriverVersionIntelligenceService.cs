/*
 * Matches each pending Windows Update driver offer against the installed driver inventory and
 * records, per offer, a match confidence, an optional version comparison and user-facing text.
 * Build keeps only driver updates and passes each to BuildItem. BuildItem first looks for exact
 * identifier matches against each driver's device ID, hardware IDs and compatible IDs, all trimmed
 * and upper-cased, and falls back to a weighted metadata score only when none exists. Versions are
 * compared only for exact matches, using the number in parentheses at the end of the update title.
 * BuildText then fills the wording, and Build sorts the items and sets the overall status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class DriverVersionIntelligenceService
{
    private static readonly Regex TrailingVersionRegex = new Regex(@"\((?<version>\d+(?:\.\d+){1,7})\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public DriverVersionIntelligenceResult Build(DriverAndUpdateHealthResult result)
    {
        // A null result throws at once, before any item is built.
        ArgumentNullException.ThrowIfNull(result);

        var intelligence = new DriverVersionIntelligenceResult();
        foreach (var update in result.PendingUpdates.Where(item => item.IsDriverUpdate))
        {
            intelligence.Items.Add(BuildItem(update, result.Drivers));
        }

        // Sorts by the confidence enum's underlying value, highest first, then puts offers whose
        // title version looks newer first (true sorts before false when descending), then orders
        // by title ignoring case. Assigning the sorted list replaces the unsorted Items.
        intelligence.Items = intelligence.Items
            .OrderByDescending(item => item.MatchConfidence)
            .ThenByDescending(item => item.VersionComparison == DriverVersionComparison.OfferedAppearsNewer)
            .ThenBy(item => item.UpdateTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With zero offers, the status branches and the count summary below are skipped, and the
        // text explains that there is nothing to match.
        if (intelligence.DriverOfferCount == 0)
        {
            intelligence.StatusText = "No driver offers";
            intelligence.Summary = "Windows Update Agent currently reports no available driver updates, so there is nothing to match against the installed driver inventory.";
            return intelligence;
        }

        // For example, 3 offers with 3 exact matches gives "Exact device matching complete", 3
        // offers with 1 exact match gives "Partial exact matching", and 3 offers with 0 exact
        // matches gives "Exact device match unresolved".
        if (intelligence.HighConfidenceMatchCount == intelligence.DriverOfferCount)
        {
            intelligence.StatusText = "Exact device matching complete";
        }
        else if (intelligence.HighConfidenceMatchCount > 0)
        {
            intelligence.StatusText = "Partial exact matching";
        }
        else
        {
            intelligence.StatusText = "Exact device match unresolved";
        }

        // Each count chooses its own plural suffix, so 2 offers, 1 match and 0 comparisons read as
        // "2 Windows Update driver offers • 1 exact device match • 0 title-version comparisons".
        intelligence.Summary =
            $"{intelligence.DriverOfferCount} Windows Update driver offer{(intelligence.DriverOfferCount == 1 ? string.Empty : "s")} • " +
            $"{intelligence.HighConfidenceMatchCount} exact device match{(intelligence.HighConfidenceMatchCount == 1 ? string.Empty : "es")} • " +
            $"{intelligence.NewerVersionEvidenceCount} title-version comparison{(intelligence.NewerVersionEvidenceCount == 1 ? string.Empty : "s")} showing a higher offered value. " +
            "A higher title-reported version is strong review evidence only when an exact device identifier match exists; GalnoNor does not label the installed driver outdated from this evidence alone.";
        return intelligence;
    }

    private static DriverVersionIntelligenceItem BuildItem(
        WindowsUpdateCandidateItem update,
        IReadOnlyList<DriverInventoryItem> installedDrivers)
    {
        // The offered ID is normalized the same way as the local identifiers. A blank offered ID
        // yields no exact matches and sends the offer to the metadata fallback.
        var exactMatches = FindExactIdentifierMatches(NormalizeIdentifier(update.DriverHardwareId), installedDrivers);
        DriverInventoryItem? matchedDriver = null;
        var matchedIdentifier = string.Empty;
        var confidence = DriverMatchConfidence.Unresolved;

        if (exactMatches.Count > 0)
        {
            // Several inventory entries can share an identifier, such as a common compatible ID.
            // Ties are broken by metadata score, then by name. The confidence is High whatever the
            // score.
            var bestMatch = exactMatches
                .OrderByDescending(pair => MetadataScore(update, pair.Driver))
                .ThenBy(pair => pair.Driver.Name, StringComparer.OrdinalIgnoreCase)
                .First();
            matchedDriver = bestMatch.Driver;
            matchedIdentifier = bestMatch.MatchedIdentifier;
            confidence = DriverMatchConfidence.High;
        }
        else
        {
            // This is reached only with no exact match. A metadata candidate leaves
            // matchedIdentifier empty and is capped at Moderate confidence.
            var metadataCandidate = FindMetadataCandidate(update, installedDrivers);
            if (metadataCandidate is not null)
            {
                matchedDriver = metadataCandidate;
                confidence = DriverMatchConfidence.Moderate;
            }
        }

        // The title version is parsed for every item so it can be shown. However, a comparison is
        // made only for High confidence, and it stays Unknown when either version fails to parse.
        var offeredVersion = ParseTitleVersion(update.Title);
        var comparison = DriverVersionComparison.Unknown;
        if (confidence == DriverMatchConfidence.High && matchedDriver is not null && TryCompareVersions(offeredVersion, matchedDriver.DriverVersion, out var versionResult))
        {
            comparison = versionResult switch
            {
                > 0 => DriverVersionComparison.OfferedAppearsNewer,
                < 0 => DriverVersionComparison.InstalledAppearsNewer,
                _ => DriverVersionComparison.Same
            };
        }

        var item = new DriverVersionIntelligenceItem
        {
            UpdateTitle = update.Title,
            OfferedHardwareId = update.DriverHardwareId,
            OfferedDriverClass = update.DriverClass,
            OfferedManufacturer = update.DriverManufacturer,
            OfferedModel = update.DriverModel,
            OfferedProvider = update.DriverProvider,
            OfferedDriverDate = update.DriverVersionDate,
            OfferedTitleVersion = offeredVersion,
            InstalledDriverName = matchedDriver?.Name ?? string.Empty,
            InstalledDeviceId = matchedDriver?.DeviceId ?? string.Empty,
            InstalledProvider = matchedDriver?.DriverProvider ?? string.Empty,
            InstalledManufacturer = matchedDriver?.Manufacturer ?? string.Empty,
            InstalledDriverVersion = matchedDriver?.DriverVersion ?? string.Empty,
            InstalledDriverDate = matchedDriver?.DriverDate,
            InstalledInfName = matchedDriver?.InfName ?? string.Empty,
            MatchedIdentifier = matchedIdentifier,
            MatchConfidence = confidence,
            VersionComparison = comparison
        };

        // Passing the exact-match count lets the status text report an ambiguous identifier shared
        // by several drivers.
        BuildText(item, exactMatches.Count);
        return item;
    }

    /// <summary>
    /// Each inventory entry adds at most one pair: the first of its identifiers that equals the
    /// offered ID, checked in the order device ID, hardware IDs, compatible IDs.
    /// </summary>
    private static List<(DriverInventoryItem Driver, string MatchedIdentifier)> FindExactIdentifierMatches(
        string offeredHardwareId,
        IReadOnlyList<DriverInventoryItem> installedDrivers)
    {
        var exactMatches = new List<(DriverInventoryItem Driver, string MatchedIdentifier)>();
        if (string.IsNullOrWhiteSpace(offeredHardwareId))
        {
            return exactMatches;
        }

        foreach (var driver in installedDrivers)
        {
            foreach (var identifier in EnumerateDriverIdentifiers(driver))
            {
                if (!identifier.Equals(offeredHardwareId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                exactMatches.Add((driver, identifier));
                // Stops the lazy identifier enumeration for this driver once one identifier
                // matches, which avoids adding duplicate pairs.
                break;
            }
        }

        return exactMatches;
    }

    /// <summary>
    /// Yields identifiers lazily in priority order, so the device ID is reported as the matched
    /// identifier when it matches.
    /// </summary>
    private static IEnumerable<string> EnumerateDriverIdentifiers(DriverInventoryItem driver)
    {
        var deviceId = NormalizeIdentifier(driver.DeviceId);
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            yield return deviceId;
        }

        foreach (var hardwareId in SplitIdentifiers(driver.HardwareIds))
        {
            yield return hardwareId;
        }

        foreach (var compatibleId in SplitIdentifiers(driver.CompatibleIds))
        {
            yield return compatibleId;
        }
    }

    /// <summary>
    /// Splits a pipe-separated list, dropping blank entries and upper-casing each one. For example
    /// "a | | b" yields "A" and "B".
    /// </summary>
    private static IEnumerable<string> SplitIdentifiers(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (var token in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = NormalizeIdentifier(token);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                yield return normalized;
            }
        }
    }

    /// <summary>
    /// Requires a score of at least 4. The provider alone scores 3 and is not enough, while the
    /// provider plus any other field (5 or more) qualifies, and so do any two of manufacturer,
    /// class and model (4). The highest score wins, with ties going to the name that sorts first.
    /// </summary>
    private static DriverInventoryItem? FindMetadataCandidate(
        WindowsUpdateCandidateItem update,
        IReadOnlyList<DriverInventoryItem> installedDrivers)
    {
        var candidates = installedDrivers
            .Select(driver => new { Driver = driver, Score = MetadataScore(update, driver) })
            .Where(item => item.Score >= 4)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Driver.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return candidates.FirstOrDefault()?.Driver;
    }

    /// <summary>
    /// Weights are provider 3, manufacturer 2, class 2 and model 2, so the maximum score is 9.
    /// Exact matching uses this score only to rank drivers that all share the identifier.
    /// </summary>
    private static int MetadataScore(WindowsUpdateCandidateItem update, DriverInventoryItem driver)
    {
        var score = 0;
        if (TextMatches(update.DriverProvider, driver.DriverProvider))
        {
            score += 3;
        }
        if (TextMatches(update.DriverManufacturer, driver.Manufacturer))
        {
            score += 2;
        }
        if (TextMatches(update.DriverClass, driver.DeviceClass))
        {
            score += 2;
        }
        // The model check accepts a substring in either direction, ignoring case. For example,
        // model "X100" and driver name "Vendor X100 Adapter" score 2.
        if (!string.IsNullOrWhiteSpace(update.DriverModel) &&
            !string.IsNullOrWhiteSpace(driver.Name) &&
            (driver.Name.Contains(update.DriverModel, StringComparison.OrdinalIgnoreCase) ||
             update.DriverModel.Contains(driver.Name, StringComparison.OrdinalIgnoreCase)))
        {
            score += 2;
        }

        return score;
    }

    /// <summary>
    /// Both sides must be non-blank, so two empty fields never count as agreement.
    /// </summary>
    private static bool TextMatches(string left, string right)
    {
        return !string.IsNullOrWhiteSpace(left) &&
               !string.IsNullOrWhiteSpace(right) &&
               left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank or null input becomes an empty string, which every caller treats as having no
    /// identifier.
    /// </summary>
    private static string NormalizeIdentifier(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();

    private static string ParseTitleVersion(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        var match = TrailingVersionRegex.Match(title);
        return match.Success ? match.Groups["version"].Value : string.Empty;
    }

    private static bool TryCompareVersions(string offered, string installed, out int result)
    {
        result = 0;
        if (!TryParseVersionParts(offered, out var offeredParts) || !TryParseVersionParts(installed, out var installedParts))
        {
            return false;
        }

        var length = Math.Max(offeredParts.Length, installedParts.Length);
        for (var i = 0; i < length; i++)
        {
            var offeredPart = i < offeredParts.Length ? offeredParts[i] : 0;
            var installedPart = i < installedParts.Length ? installedParts[i] : 0;
            if (offeredPart != installedPart)
            {
                result = offeredPart.CompareTo(installedPart);
                return true;
            }
        }

        result = 0;
        return true;
    }

    /// <summary>
    /// Accepts only 2 to 8 dot-separated parts. Each part is parsed with NumberStyles.None, so
    /// signs, spaces inside a part and group separators all fail, and so do values above
    /// int.MaxValue. Empty segments are removed, so "1..2" parses as 1 and 2.
    /// </summary>
    private static bool TryParseVersionParts(string value, out int[] parts)
    {
        parts = Array.Empty<int>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var tokens = value.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // This matches the 2-to-8 range of the title regex, so a single bare number in the
        // installed version is rejected.
        if (tokens.Length < 2 || tokens.Length > 8)
        {
            return false;
        }

        var parsed = new List<int>(tokens.Length);
        foreach (var token in tokens)
        {
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var part) || part < 0)
            {
                return false;
            }
            parsed.Add(part);
        }

        parts = parsed.ToArray();
        return true;
    }

    /// <summary>
    /// Fills all four text fields from the confidence level, and from the version comparison when
    /// the match is exact. Each branch sets every field, so no field is left unset.
    /// </summary>
    private static void BuildText(DriverVersionIntelligenceItem item, int exactMatchCount)
    {
        if (item.MatchConfidence == DriverMatchConfidence.High)
        {
            // A count above one means the identifier was shared by several inventory entries, and
            // one was picked by metadata score.
            item.MatchStatusText = exactMatchCount == 1
                ? "Exact device match"
                : $"Exact ID match • {exactMatchCount} candidates";
            item.ComparisonStatusText = item.VersionComparison switch
            {
                DriverVersionComparison.OfferedAppearsNewer => "Title version appears newer",
                DriverVersionComparison.Same => "Title version matches",
                DriverVersionComparison.InstalledAppearsNewer => "Installed version appears newer",
                _ => "Version comparison unavailable"
            };
            item.Summary =
                $"Windows Update reports matching driver identifier {Safe(item.OfferedHardwareId, "not reported")}. " +
                $"GalnoNor linked the offer to installed device {Safe(item.InstalledDriverName, "Windows device")} using an exact local PnP identifier match. " +
                BuildVersionSummary(item);
            // Gives one recommendation for each comparison outcome. Every outcome stops short of
            // calling the installed driver outdated.
            item.NextStep = item.VersionComparison switch
            {
                DriverVersionComparison.OfferedAppearsNewer => "The offered title reports a numerically higher version for an exactly matched device. Review the Windows Update offer and device/provider details before installing. GalnoNor still does not call the installed driver outdated because WUA does not expose a dedicated offered version string through IWindowsDriverUpdate.",
                DriverVersionComparison.Same => "The title-reported version matches the installed version. Treat the offer as Windows servicing context and review it in Windows Update rather than assuming a version upgrade is required.",
                DriverVersionComparison.InstalledAppearsNewer => "The installed version is numerically higher than the version parsed from the update title. Do not treat the offered item as an upgrade without additional vendor/package evidence.",
                _ => "The device match is strong, but a reliable numeric version comparison is not available. Review the offered provider/model/date alongside the installed driver before deciding whether to install."
            };
            return;
        }

        // Metadata-only matches never receive a version comparison, so these texts make no version
        // claim.
        if (item.MatchConfidence == DriverMatchConfidence.Moderate)
        {
            item.MatchStatusText = "Metadata candidate only";
            item.ComparisonStatusText = "No exact version claim";
            item.Summary =
                "Windows Update offers this driver to the PC, and GalnoNor found a possible installed metadata candidate (" +
                Safe(item.InstalledDriverName, "Windows device") +
                "), but the WUA driver hardware/compatible identifier did not exactly match the locally collected device identifiers. Provider, manufacturer, class, or model text alone is not treated as proof of exact compatibility.";
            item.NextStep = "Review this offer in Windows Update. GalnoNor will not compare versions or call the installed driver outdated until an exact device identifier match or another authoritative device/package mapping source is available.";
            return;
        }

        // Reached when there is neither an exact nor a metadata match, so every installed field on
        // the item is empty.
        item.MatchStatusText = "Exact device match unresolved";
        item.ComparisonStatusText = "No version claim";
        item.Summary =
            "Windows Update Agent reports this as an applicable driver offer for the PC, but GalnoNor could not link the WUA driver hardware/compatible identifier to a specific installed driver record using exact local identifiers.";
        item.NextStep = "Treat the offer as optional Windows Update maintenance context. Do not infer that a specific installed driver is outdated from the title, date, or vendor name alone.";
    }

    /// <summary>
    /// Dates are converted to local time and use the current culture's short date pattern. A
    /// missing date shows "unknown", and blank versions fall back to placeholder text.
    /// </summary>
    private static string BuildVersionSummary(DriverVersionIntelligenceItem item)
    {
        var installedVersion = Safe(item.InstalledDriverVersion, "unknown");
        var offeredVersion = Safe(item.OfferedTitleVersion, "not available");
        var offeredDate = item.OfferedDriverDate?.ToLocalTime().ToString("d") ?? "unknown";
        var installedDate = item.InstalledDriverDate?.ToLocalTime().ToString("d") ?? "unknown";
        return $"Installed version {installedVersion} (date {installedDate}); " +
               $"update-title version {offeredVersion}; WUA driver version date {offeredDate}. " +
               "Driver dates are context only and are not used by themselves to label a driver outdated.";
    }

    /// <summary>
    /// Returns the fallback for null, empty or whitespace-only input. Otherwise it returns the
    /// trimmed value, so stray padding does not reach the text.
    /// </summary>
    private static string Safe(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
