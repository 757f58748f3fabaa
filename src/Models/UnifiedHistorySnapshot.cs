/*
 * Combined history view: the event list plus per-kind counts that are set separately. TotalCount
 * reads Events.Count, and DiagnosticCount sums three of the kinds, for example 2 + 1 + 3 = 6.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class UnifiedHistorySnapshot
{
    public List<UnifiedHistoryEvent> Events { get; set; } = new();
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public int ActionCount { get; set; }
    public int VerificationCount { get; set; }
    public int HealthSnapshotCount { get; set; }
    public int PerformanceIncidentCount { get; set; }
    public int StorageAnalysisCount { get; set; }
    public int TotalCount => Events.Count;
    public int DiagnosticCount => HealthSnapshotCount + PerformanceIncidentCount + StorageAnalysisCount;
}
