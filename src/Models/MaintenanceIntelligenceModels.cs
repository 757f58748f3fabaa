namespace GalnoNor.Optimizer.Models;

/// <summary>
/// The maintenance plan built from one assessment plus verification and automatic-run history.
/// </summary>
public sealed class MaintenanceIntelligenceResult
{
    public List<MaintenancePlanItem> Items { get; set; } = new();
    public int SafeAutomaticCount { get; set; }
    public int ReviewOnlyCount { get; set; }
    public int WaitingForRestartCount { get; set; }
    public int VerifiedCount { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public sealed class MaintenancePlanItem
{
    public string Id { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public MaintenancePlanDisposition Disposition { get; set; }
    public DateTimeOffset? EvidenceAt { get; set; }
}
