namespace GalnoNor.Optimizer.Models;

public enum CandidateDecisionHistoryStorageDiagnosticSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2
}

/// <summary>
/// A problem found while reading saved decision packages (unreadable folder, damaged files...).
/// </summary>
public sealed class CandidateDecisionHistoryStorageDiagnostic
{
    public CandidateDecisionHistoryStorageDiagnosticSeverity Severity { get; set; } =
        CandidateDecisionHistoryStorageDiagnosticSeverity.Warning;

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One saved decision package that is compatible with the current hardware fingerprint.
/// </summary>
public sealed class CandidateDecisionHistoryStoredPackage
{
    public string PackageJson { get; set; } = string.Empty;
}

/// <summary>
/// Saved decision packages for the current hardware fingerprint, plus any storage diagnostic.
/// </summary>
public sealed class CandidateDecisionHistoryLoadResult
{
    public List<CandidateDecisionHistoryStoredPackage> CompatiblePackages { get; set; } = new();

    public CandidateDecisionHistoryStorageDiagnostic? StorageDiagnostic { get; set; }

    /// <summary>
    /// True when stored filename metadata disagreed with the package content.
    /// </summary>
    public bool HasMetadataMismatches { get; set; }

    /// <summary>
    /// True when the same per-record candidate id appeared in different packages.
    /// </summary>
    public bool HasAmbiguousCandidateIds { get; set; }
}

/// <summary>
/// Button payload carrying the confirmed claims of one historical source for prefill.
/// </summary>
public sealed class PackageCandidateClaimClipboardData
{
    public IReadOnlyList<object> Claims { get; set; } = Array.Empty<object>();
}
