/*
 * Defines the local installation-tracking state and the payload that describes one install,
 * upgrade, reinstall or heartbeat report. The state records attempts and successes, and the
 * payload carries environment and package details.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Local state persisted in installation-tracking.json.
/// </summary>
public sealed class InstallationTrackingState
{
    /// <summary>
    /// New state objects start at schema version 1 unless another value is assigned.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// No member here generates this identifier; it must be assigned.
    /// </summary>
    public Guid InstallationId { get; set; }

    public DateTimeOffset FirstLocalSeenAtUtc { get; set; }

    /// <summary>
    /// Stays null until an attempt is recorded, which keeps "never attempted" distinct from any
    /// real time.
    /// </summary>
    public DateTimeOffset? LastAttemptAtUtc { get; set; }

    public DateTimeOffset? LastSuccessfulReportAtUtc { get; set; }

    public string LastSuccessfulVersion { get; set; } = string.Empty;

    public DateTimeOffset? LastObservedPackageInstalledAtUtc { get; set; }

    public int SuccessfulReportCount { get; set; }
}

public sealed class InstallationTrackingPayload
{
    /// <summary>
    /// Held as a string here, while the persisted state holds the same identifier as a Guid.
    /// </summary>
    public string InstallationId { get; set; } = string.Empty;

    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// "install", "upgrade", "reinstall" or "heartbeat".
    /// </summary>
    public string EventHint { get; set; } = string.Empty;

    public string Environment { get; set; } = string.Empty;

    public string OsVersion { get; set; } = string.Empty;

    public string OsArchitecture { get; set; } = string.Empty;

    public string ProcessArchitecture { get; set; } = string.Empty;

    public string PackageKind { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a report can omit the package install time.
    /// </summary>
    public DateTimeOffset? PackageInstalledAtUtc { get; set; }

    public string DistributionChannel { get; set; } = string.Empty;

    public DateTimeOffset ClientFirstSeenAtUtc { get; set; }
}
