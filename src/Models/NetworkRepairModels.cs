/*
 * Defines the readiness check for the active adapter, the outcome of one repair action, and a
 * history entry that pairs that outcome with optional diagnostics captured before and after.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Readiness of the active routed adapter before any guided network repair action is offered.
/// </summary>
public sealed class NetworkRepairPreflightResult
{
    public bool AdapterFound { get; set; }

    public string AdapterName { get; set; } = string.Empty;

    public bool DhcpEnabled { get; set; }

    public bool InternetConfirmed { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;
}

public sealed class NetworkRepairActionResult
{
    public NetworkRepairActionKind Action { get; set; }

    public bool Success { get; set; }

    public int ExitCode { get; set; }

    public bool RequiresRestart { get; set; }

    /// <summary>
    /// Has no default, so it stays default(DateTimeOffset) until it is assigned.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;
}

public sealed class NetworkRepairHistoryEntry
{
    /// <summary>
    /// Each new history entry gets a fresh GUID when it is created.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTimeOffset CompletedAt { get; set; }

    public string AdapterName { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty result, so the entry never holds null here unless null is assigned.
    /// </summary>
    public NetworkRepairActionResult ActionResult { get; set; } = new();

    /// <summary>
    /// Nullable, so an entry can be saved without diagnostics from before or after the action.
    /// </summary>
    public RepairDiagnosticResult? BeforeDiagnostics { get; set; }

    public RepairDiagnosticResult? AfterDiagnostics { get; set; }
}
