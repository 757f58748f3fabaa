/*
 * Describes how each offered driver update lines up with an installed driver: the offered
 * identity, the installed identity, a match confidence and a version comparison, plus display
 * text. The result's counts are derived from Items on each read. Only high-confidence matches feed
 * the newer and same-version counts.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class DriverVersionIntelligenceResult
{
    public List<DriverVersionIntelligenceItem> Items { get; set; } = new();

    public string StatusText { get; set; } = "No driver offers";

    public string Summary { get; set; } = string.Empty;

    public int DriverOfferCount =>
        Items.Count;

    public int HighConfidenceMatchCount =>
        Items.Count(item => item.MatchConfidence == DriverMatchConfidence.High);

    /// <summary>
    /// Newer and same-version counts require a High match, so a comparison made on a weaker match
    /// is left out of both and counted in UnresolvedCount instead. A High item whose comparison is
    /// neither newer nor same appears in neither count.
    /// </summary>
    public int NewerVersionEvidenceCount =>
        Items.Count(item =>
            item.VersionComparison == DriverVersionComparison.OfferedAppearsNewer &&
            item.MatchConfidence == DriverMatchConfidence.High);

    public int SameVersionCount =>
        Items.Count(item =>
            item.VersionComparison == DriverVersionComparison.Same &&
            item.MatchConfidence == DriverMatchConfidence.High);

    /// <summary>
    /// Every item is either High or counted here, so HighConfidenceMatchCount plus UnresolvedCount
    /// always equals DriverOfferCount.
    /// </summary>
    public int UnresolvedCount =>
        Items.Count(item => item.MatchConfidence != DriverMatchConfidence.High);
}

public sealed class DriverVersionIntelligenceItem
{
    public string UpdateTitle { get; set; } = string.Empty;

    public string OfferedHardwareId { get; set; } = string.Empty;

    public string OfferedDriverClass { get; set; } = string.Empty;

    public string OfferedManufacturer { get; set; } = string.Empty;

    public string OfferedModel { get; set; } = string.Empty;

    public string OfferedProvider { get; set; } = string.Empty;

    public string OfferedTitleVersion { get; set; } = string.Empty;

    public DateTimeOffset? OfferedDriverDate { get; set; }

    public string InstalledDriverName { get; set; } = string.Empty;

    public string InstalledDeviceId { get; set; } = string.Empty;

    public string InstalledProvider { get; set; } = string.Empty;

    public string InstalledManufacturer { get; set; } = string.Empty;

    public string InstalledDriverVersion { get; set; } = string.Empty;

    public string InstalledInfName { get; set; } = string.Empty;

    public DateTimeOffset? InstalledDriverDate { get; set; }

    public string MatchedIdentifier { get; set; } = string.Empty;

    public DriverMatchConfidence MatchConfidence { get; set; }

    public string MatchStatusText { get; set; } = "Unresolved";

    public DriverVersionComparison VersionComparison { get; set; }

    public string ComparisonStatusText { get; set; } = "Version unknown";

    public string Summary { get; set; } = string.Empty;

    public string NextStep { get; set; } = string.Empty;

    /// <summary>
    /// Shown as a local-time date in the current culture's short date pattern, or Unknown when the
    /// date is absent.
    /// </summary>
    public string OfferedDriverDateText =>
        OfferedDriverDate?.ToLocalTime().ToString("d") ?? "Unknown";

    public string InstalledDriverDateText =>
        InstalledDriverDate?.ToLocalTime().ToString("d") ?? "Unknown";
}
