/*
 * One available package update, with all user-facing wording built from its raw fields.
 * SourceVerified and IsInstalledVersionUnknown choose between the cautious and routine wording.
 * SecurityRelevance picks the explanation text. A blank Source is shown as Windows Package
 * Manager.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class SoftwareUpdateItem
{
    public string Name { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string AvailableVersion { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string PublisherUrl { get; set; } = string.Empty;
    public string InstallerType { get; set; } = string.Empty;
    public string ReleaseNotesUrl { get; set; } = string.Empty;
    public SoftwareUpdateSecurityRelevance SecurityRelevance { get; set; }
    public bool MetadataVerified { get; set; }
    public bool SourceVerified { get; set; }
    public bool RestartExpected { get; set; }

    /// <summary>
    /// The version counts as unknown when it is blank or the literal "Unknown" in any letter case.
    /// </summary>
    public bool IsInstalledVersionUnknown =>
        string.IsNullOrWhiteSpace(InstalledVersion) ||
        string.Equals(InstalledVersion, "Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "1.2" with "1.3" available gives "1.2 → 1.3". A blank installed version gives
    /// "Installed version unknown → 1.3 available".
    /// </summary>
    public string VersionText => IsInstalledVersionUnknown
        ? $"Installed version unknown → {AvailableVersion} available"
        : $"{InstalledVersion} → {AvailableVersion}";

    public string SourceText => string.IsNullOrWhiteSpace(Source) ? "Windows Package Manager" : Source;
    public string PublisherText => string.IsNullOrWhiteSpace(Publisher) ? "Publisher not reported" : Publisher;

    public string SourceTrustText => SourceVerified
        ? $"Verified package source • {SourceText}"
        : $"Package source needs review • {SourceText}";

    /// <summary>
    /// Values other than High, Moderate and Low read "Not established".
    /// </summary>
    public string SecurityRelevanceText => SecurityRelevance switch
    {
        SoftwareUpdateSecurityRelevance.High => "High",
        SoftwareUpdateSecurityRelevance.Moderate => "Moderate",
        SoftwareUpdateSecurityRelevance.Low => "Low",
        _ => "Not established"
    };

    public string RestartText => RestartExpected
        ? "Restart may be required"
        : "No restart requirement reported before install";

    public string WhatHappened => $"{Name} has an update available: {VersionText}.";

    /// <summary>
    /// Low shares the general fallback text. Only High and Moderate get their own explanation.
    /// </summary>
    public string WhyItMatters => SecurityRelevance switch
    {
        SoftwareUpdateSecurityRelevance.High =>
            "GalnoNor found update evidence associated with a security-sensitive application or security-related package metadata. Review promptly.",
        SoftwareUpdateSecurityRelevance.Moderate =>
            "This application is commonly exposed to internet content, remote content, or shared document formats. Keeping it current can reduce compatibility and security risk.",
        _ => "Application updates can contain reliability, compatibility, feature, and security fixes. GalnoNor does not assume every available update is urgent."
    };

    /// <summary>
    /// Only SourceVerified selects the wording. MetadataVerified is not read by any property in
    /// this class.
    /// </summary>
    public string RecommendedAction => SourceVerified
        ? "Review the package identity and update when you are ready. GalnoNor will verify the installed version afterward."
        : "Review the publisher and source before updating. GalnoNor will not auto-approve a source it cannot identify.";

    /// <summary>
    /// An unknown installed version takes precedence, so it shows "Moderate" even when the source
    /// is verified.
    /// </summary>
    public string RiskText => IsInstalledVersionUnknown
        ? "Moderate • installed version could not be confirmed before the update."
        : SourceVerified
            ? "Low to moderate • vendor updates can change compatibility or behavior."
            : "Review required • package source identity was not fully verified.";

    public string ExpectedResult =>
        $"The installed version should change to {AvailableVersion} and the update should no longer be offered by Windows Package Manager.";

    public string EvidenceText => $"Package ID: {PackageId} • {SourceTrustText} • Publisher: {PublisherText}";

    /// <summary>
    /// A blank InstallerType shows "not reported". Security relevance and restart text reuse their
    /// own properties.
    /// </summary>
    public string AdvancedEvidenceText =>
        $"Installer: {(string.IsNullOrWhiteSpace(InstallerType) ? "not reported" : InstallerType)} • " +
        $"Security relevance: {SecurityRelevanceText} • {RestartText}";
}
