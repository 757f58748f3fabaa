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

    /// <summary>
    /// No item template is used for the plan list, so ToString is the displayed text: area, title
    /// and disposition, then the detail, then source and evidence time when known.
    /// </summary>
    public override string ToString()
    {
        var disposition = Disposition switch
        {
            MaintenancePlanDisposition.SafeAutomatic => "Safe automatic",
            MaintenancePlanDisposition.ReviewOnly => "Review only",
            MaintenancePlanDisposition.WaitingForRestart => "Waiting for restart",
            MaintenancePlanDisposition.Verified => "Verified",
            _ => "Informational"
        };
        var evidence = EvidenceAt is { } at ? $" • {at.ToLocalTime():g}" : string.Empty;
        return $"{Area} • {Title} • {disposition}\n{Detail}\n{Source}{evidence}";
    }
}
