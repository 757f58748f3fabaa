/*
 * Models for the Installed Apps feature. An item holds one registered program's details, its
 * combined category flags, related startup count and recommendation. It derives display texts that
 * fall back to "not reported" wording when a field is empty. Further types carry the uninstall
 * analysis, the uninstall result and its verification state, saved history entries and regression
 * self-checks. The result maps its verification state to "Fixed", "Canceled" or "Could not
 * verify", while history entries keep that outcome as plain text.
 */
namespace GalnoNor.Optimizer.Models;

public enum InstalledAppRecommendationKind
{
    Information = 0,
    ReviewLargeApp = 1,
    ReviewStartupImpact = 2,
    RecentlyInstalled = 3,
    ProtectedSystemEntry = 4,
    RarelyObserved = 5,
    OptionalSoftwareReview = 6
}

public enum InstalledAppUninstallVerificationState
{
    NotRun = 0,
    VerifiedRemoved = 1,
    StillInstalled = 2,
    Failed = 3,
    Canceled = 4
}

/// <summary>
/// Values are powers of two so several categories can be combined in one value with bitwise OR;
/// None is 0.
/// </summary>
[Flags]
public enum InstalledAppCategory
{
    None = 0,
    Installed = 1,
    RarelyUsed = 2,
    Startup = 4,
    Background = 8,
    Large = 16,
    OptionalReview = 32,
    RecentlyInstalled = 64,
    Protected = 128
}

/// <summary>
/// One registered installed program, with the evidence GalnoNor gathered about it.
/// </summary>
public sealed class InstalledAppItem
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string InstallLocation { get; set; } = string.Empty;
    public DateTime? InstallDate { get; set; }
    /// <summary>
    /// Zero when the uninstall entry reports no size.
    /// </summary>
    public long EstimatedSizeBytes { get; set; }
    public InstalledAppCategory Categories { get; set; }
    public bool IsSystemComponent { get; set; }
    public bool IsGalnoNorSelf { get; set; }
    /// <summary>
    /// Feeds StartupImpactSummary below.
    /// </summary>
    public int RelatedStartupCount { get; set; }
    public string RecommendationReason { get; set; } = string.Empty;
    public string UsageEvidenceText { get; set; } = string.Empty;
    public string ExpectedResult { get; set; } = string.Empty;
    public InstalledAppRecommendationKind Recommendation { get; set; }
    /// <summary>
    /// Where the uninstall entry lives, e.g. "HKLM|Registry64|{GUID}"; the uninstall re-reads it.
    /// </summary>
    public string RegistryEntryId { get; set; } = string.Empty;
    public string UninstallCommand { get; set; } = string.Empty;
    public bool IsWindowsInstaller { get; set; }

    /// <summary>
    /// A Version of "2.1" reads "Version 2.1"; an empty or whitespace version reads "Version not
    /// reported".
    /// </summary>
    public string VersionText => string.IsNullOrWhiteSpace(Version) ? "Version not reported" : "Version " + Version;

    public string PublisherText => string.IsNullOrWhiteSpace(Publisher) ? "Publisher not reported" : Publisher;

    /// <summary>
    /// Zero, or any value at or below zero, reads "Size not reported"; otherwise
    /// StorageFormatting.FormatBytes produces the text.
    /// </summary>
    public string SizeText => EstimatedSizeBytes > 0 ? StorageFormatting.FormatBytes(EstimatedSizeBytes) : "Size not reported";

    /// <summary>
    /// The "d" format gives the short date of the current culture.
    /// </summary>
    public string InstallDateText => InstallDate is null ? "Not reported" : InstallDate.Value.ToString("d");

    /// <summary>
    /// Flag names in declaration order, e.g. "Installed • Startup • Large"; None reads "Installed".
    /// </summary>
    public string CategoryText
    {
        get
        {
            List<string> names = [];
            if (Categories.HasFlag(InstalledAppCategory.Installed)) names.Add("Installed");
            if (Categories.HasFlag(InstalledAppCategory.RarelyUsed)) names.Add("Rarely observed");
            if (Categories.HasFlag(InstalledAppCategory.Startup)) names.Add("Startup");
            if (Categories.HasFlag(InstalledAppCategory.Background)) names.Add("Background");
            if (Categories.HasFlag(InstalledAppCategory.Large)) names.Add("Large");
            if (Categories.HasFlag(InstalledAppCategory.OptionalReview)) names.Add("Optional review");
            if (Categories.HasFlag(InstalledAppCategory.RecentlyInstalled)) names.Add("Recently installed");
            if (Categories.HasFlag(InstalledAppCategory.Protected)) names.Add("Protected");
            // An empty list happens when Categories is None or holds only bits outside the eight
            // named flags; both cases read "Installed". None gets no test of its own because
            // HasFlag(None) is always true.
            return names.Count == 0 ? "Installed" : string.Join(" • ", names);
        }
    }

    /// <summary>
    /// Negative counts are treated like zero. Larger counts use N0 grouping, so 1200 reads "1,200
    /// related startup entries" under an English culture.
    /// </summary>
    public string StartupImpactSummary => RelatedStartupCount switch
    {
        <= 0 => "No related startup entries detected",
        1 => "1 related startup entry",
        _ => $"{RelatedStartupCount:N0} related startup entries"
    };

    /// <summary>
    /// The self check comes first, so an entry that is both GalnoNor and a system component gets
    /// the GalnoNor message.
    /// </summary>
    public string RiskText => IsGalnoNorSelf
        ? "This is GalnoNor itself and is protected from removal here."
        : IsSystemComponent
            ? "Windows marks this entry as a system component; removing it could affect Windows or other apps."
            : "Uninstalling removes the app and may remove its settings or data; reinstalling needs a trusted source.";
}

/// <summary>
/// Outcome of an uninstall, with the post-uninstall registration check.
/// </summary>
public sealed class InstalledAppUninstallResult
{
    public string AppName { get; set; } = string.Empty;
    public bool UninstallerStarted { get; set; }
    /// <summary>
    /// Nullable, so a missing exit code stays distinct from an exit code of 0.
    /// </summary>
    public int? ExitCode { get; set; }
    public string Summary { get; set; } = string.Empty;
    public InstalledAppUninstallVerificationState VerificationState { get; set; }

    /// <summary>
    /// Canonical verification vocabulary: only a verified removal reads "Fixed".
    /// </summary>
    public string VerificationOutcome => VerificationState switch
    {
        InstalledAppUninstallVerificationState.VerifiedRemoved => "Fixed",
        InstalledAppUninstallVerificationState.Canceled => "Canceled",
        _ => "Could not verify"
    };
}

/// <summary>
/// Saved record of one Installed Apps action (installed-app-history.json).
/// </summary>
public sealed class InstalledAppHistoryEntry
{
    /// <summary>
    /// Defaults to the local time at construction.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;
    public string AppName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Plain text here, whereas InstalledAppUninstallResult derives its outcome from the
    /// verification state.
    /// </summary>
    public string VerificationOutcome { get; set; } = string.Empty;
}

/// <summary>
/// What Analyze Before Uninstall found; nothing is changed by the analysis.
/// </summary>
public sealed class InstalledAppUninstallAnalysis
{
    public string AppName { get; set; } = string.Empty;
    public bool CanUninstall { get; set; }
    public List<string> Findings { get; set; } = new();
    /// <summary>
    /// Puts one finding per line using Environment.NewLine; an empty list gives an empty string.
    /// </summary>
    public string Summary => string.Join(Environment.NewLine, Findings);
}

public sealed class InstalledAppsRegressionResult
{
    public string Title { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Detail { get; set; } = string.Empty;
}

public sealed class InstalledAppsRegressionSummary
{
    public List<InstalledAppsRegressionResult> Results { get; set; } = new();
}
