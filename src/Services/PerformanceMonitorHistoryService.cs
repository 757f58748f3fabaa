using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Reads the saved monitor history for the history dialog: the last hour of samples, a rolling
/// aggregate over every saved sample, and the sustained-pressure incidents that have ended.
/// </summary>
public sealed class PerformanceMonitorHistoryService
{
    private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(1);
    private const int MaxSamplesRead = 500;

    private readonly PerformanceHistoryService _historyService;
    private readonly PerformanceIncidentService _incidentService;

    public PerformanceMonitorHistoryService()
        : this(new PerformanceHistoryService(), new PerformanceIncidentService())
    {
    }

    public PerformanceMonitorHistoryService(PerformanceHistoryService historyService, PerformanceIncidentService incidentService)
    {
        _historyService = historyService;
        _incidentService = incidentService;
    }

    public Task<PerformanceMonitorHistory> LoadAsync()
    {
        return Task.Run(() =>
        {
            var samples = _historyService.GetHistory(MaxSamplesRead);
            var recentCutoff = DateTime.Now - RecentWindow;
            var history = new PerformanceMonitorHistory
            {
                RecentSamples = samples.Where(sample => sample.CapturedAt >= recentCutoff).ToList(),
                Events = _incidentService.GetIncidents()
                    .Where(incident => incident.State == PerformanceIncidentState.Recovered)
                    .OrderByDescending(incident => incident.RecoveredAt)
                    .ToList()
            };

            if (samples.Count > 0)
            {
                history.LongRun = new PerformanceMonitorLongRunAggregate
                {
                    SampleCount = samples.Count,
                    FirstSampleAt = samples.Min(sample => sample.CapturedAt),
                    LastSampleAt = samples.Max(sample => sample.CapturedAt),
                    AverageCpuPercent = samples.Average(sample => sample.CpuUsagePercent),
                    PeakCpuPercent = samples.Max(sample => sample.CpuUsagePercent),
                    AverageMemoryPercent = samples.Average(sample => sample.MemoryUsedPercent),
                    PeakMemoryPercent = samples.Max(sample => sample.MemoryUsedPercent)
                };
            }

            return history;
        });
    }
}
