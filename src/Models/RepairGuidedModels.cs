/*
 * Models for a guided Windows integrity repair: single diagnostic results, a disk space check
 * against two fixed thresholds, a preflight of connectivity, servicing services and policy, the
 * result of a sequence of baseline, repair and verification runs, and a history entry that wraps
 * one sequence result. Online repair is judged possible from connectivity and minimum free space
 * alone. Diagnostic results are init-only, so their state and text are fixed once built.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class RepairDiagnosticResult
{
    public RepairDiagnosticState State { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public string Details { get; init; } = string.Empty;

    public DateTimeOffset CompletedAt { get; init; } = DateTimeOffset.Now;
}

public sealed class RepairDiskSpaceStatus
{
    /// <summary>
    /// 10 GiB, which is 10 × 1024³ = 10,737,418,240 bytes; the L suffixes keep the product in long,
    /// where int arithmetic would overflow.
    /// </summary>
    public const long MinimumFreeBytes = 10L * 1024L * 1024L * 1024L;

    /// <summary>
    /// 20 GiB, which is 21,474,836,480 bytes.
    /// </summary>
    public const long RecommendedFreeBytes = 20L * 1024L * 1024L * 1024L;

    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.Now;

    public long FreeBytes { get; set; }

    public long TotalBytes { get; set; }

    /// <summary>
    /// Inclusive, so exactly 10 GiB free passes while one byte less fails.
    /// </summary>
    public bool HasMinimumSpace => FreeBytes >= MinimumFreeBytes;

    public bool HasRecommendedSpace => FreeBytes >= RecommendedFreeBytes;

    public string DriveName { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;
}

public sealed class RepairSourcePreflightResult
{
    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.Now;

    public bool MicrosoftConnectivityAvailable { get; set; }

    public bool WindowsUpdateServiceDetected { get; set; }

    public bool BitsServiceDetected { get; set; }

    public bool TrustedInstallerServiceDetected { get; set; }

    public bool ManagedUpdateSourceDetected { get; set; }

    public bool ServicingPolicyDetected { get; set; }

    /// <summary>
    /// The service, managed-source and policy flags play no part here; only connectivity and the
    /// minimum free space decide.
    /// </summary>
    public bool CanAttemptOnlineRepair => MicrosoftConnectivityAvailable && DiskSpace.HasMinimumSpace;

    public string WindowsUpdateServiceStatus { get; set; } = "Unknown";

    public string BitsServiceStatus { get; set; } = "Unknown";

    public string TrustedInstallerServiceStatus { get; set; } = "Unknown";

    public string PolicySummary { get; set; } = "No servicing policy details were detected.";

    public string ConnectivitySummary { get; set; } = string.Empty;

    public RepairDiskSpaceStatus DiskSpace { get; set; } = new();

    public string Details { get; set; } = string.Empty;
}

public sealed class RepairSequenceResult
{
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Left at the default DateTimeOffset unless a value is assigned, unlike StartedAt, which takes
    /// the time of creation.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; }

    public bool Completed { get; set; }

    public RepairDiagnosticResult? BaselineSfc { get; set; }

    public RepairDiagnosticResult? BaselineDism { get; set; }

    public RepairDiagnosticResult? DismRestoreHealth { get; set; }

    public RepairDiagnosticResult? SfcScanNow { get; set; }

    public RepairDiagnosticResult? VerificationDism { get; set; }

    public RepairDiagnosticResult? VerificationSfc { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Needs verification DISM Healthy, verification SFC Healthy or Warning, and Completed true; a
    /// null verification step gives false. For example, DISM Healthy, SFC Warning and Completed
    /// true gives true, but SFC Healthy with Completed false gives false.
    /// </summary>
    public bool VerificationHealthy =>
        VerificationDism?.State == RepairDiagnosticState.Healthy
        && (VerificationSfc?.State == RepairDiagnosticState.Healthy || VerificationSfc?.State == RepairDiagnosticState.Warning)
        && Completed;
}

public sealed class RepairHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset CompletedAt { get; set; }

    public bool Completed { get; set; }

    public bool VerificationHealthy { get; set; }

    public string Operation { get; set; } = "Windows Integrity Repair";

    public RepairSequenceResult Result { get; set; } = new();
}
