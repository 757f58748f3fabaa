/*
 * A single process-wide instance caches one action-center result for five minutes and rebuilds it
 * on demand. A lock guards the cached result and its timestamp, while a one-slot semaphore lets
 * only one rebuild run at a time. A rebuild reads a shared assessment, evaluates driver
 * recommendations when driver health is present, reads monitoring alerts, then hands everything to
 * the action-center builder and stores the outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedActionCenterProviderService
{
    /// <summary>
    /// Lazy creation is thread-safe by default, so concurrent first callers get the same instance.
    /// </summary>
    private static readonly Lazy<UnifiedActionCenterProviderService> LazyInstance =
        new(() => new UnifiedActionCenterProviderService());

    private static readonly TimeSpan FreshnessWindow = TimeSpan.FromMinutes(5);

    public static UnifiedActionCenterProviderService Instance => LazyInstance.Value;

    private readonly object _stateGate = new();
    /// <summary>
    /// Limits rebuilds to one at a time; _stateGate is held only for short reads and writes, never
    /// across awaits.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private readonly ScheduledScanService _scheduledScanService =
        new();

    private readonly DriverVersionIntelligenceService _versionIntelligenceService =
        new();

    private readonly DriverRecommendationHistoryService _recommendationHistoryService =
        new();

    private readonly DriverRecommendationWorkflowService _recommendationWorkflowService =
        new();

    private readonly UnifiedActionCenterService _actionCenterService =
        new();

    private UnifiedActionCenterResult? _currentResult;
    private DateTimeOffset? _cachedAt;

    private UnifiedActionCenterProviderService()
    {
    }

    public UnifiedActionCenterResult? CurrentResult
    {
        get
        {
            lock (_stateGate)
            {
                return _currentResult;
            }
        }
    }

    public DateTimeOffset? CachedAt
    {
        get
        {
            lock (_stateGate)
            {
                return _cachedAt;
            }
        }
    }

    public bool IsCurrentFresh
    {
        get
        {
            lock (_stateGate)
            {
                // Uses the same rule as GetFreshResult: a result exactly five minutes old still
                // counts as fresh.
                return _currentResult is not null
                       && _cachedAt.HasValue
                       && DateTimeOffset.Now - _cachedAt.Value <= FreshnessWindow;
            }
        }
    }

    public async Task<UnifiedActionCenterResult> GetCurrentAsync(
        bool forceRefresh = false,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // On this fast path, a fresh cache is returned without waiting behind a rebuild that is
        // already running.
        if (!forceRefresh)
        {
            var existing = GetFreshResult();

            if (existing is not null)
            {
                progress?.Report("Using the current Action Center snapshot.");

                return existing;
            }
        }

        await _refreshGate.WaitAsync(
            cancellationToken);

        try
        {
            // Checked again after acquiring the semaphore, because a rebuild that finished while
            // this call waited may already have refreshed the cache, which avoids a second
            // rebuild.
            if (!forceRefresh)
            {
                var existing = GetFreshResult();

                if (existing is not null)
                {
                    progress?.Report("Using the current Action Center snapshot.");

                    return existing;
                }
            }

            progress?.Report("Reading shared GalnoNor assessment...");

            var assessmentRequest = new GalnoNorAssessmentRequest
            {
                Reason = "Unified Action Center shared provider",
                ForceRefresh = forceRefresh,
                RequestedAt = DateTimeOffset.Now
            };

            var assessment = await GalnoNorAssessmentCoordinator.Instance.AssessAsync(
                assessmentRequest,
                progress,
                cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var systemHealthResult = assessment.SystemHealth;
            DriverRecommendationWorkflowResult? driverWorkflowResult = null;

            // Driver evaluation runs only when the assessment carries driver-and-update health;
            // otherwise the builder receives a null workflow result.
            if (systemHealthResult?.DriverAndUpdateHealth is not null)
            {
                progress?.Report(
                    "Evaluating driver recommendations...");

                var versionIntelligenceResult =
                    _versionIntelligenceService.Build(
                        systemHealthResult.DriverAndUpdateHealth);

                var trackingResult =
                    await _recommendationHistoryService.EvaluateAndRecordAsync(
                        systemHealthResult.DriverAndUpdateHealth,
                        versionIntelligenceResult,
                        cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                driverWorkflowResult =
                    await _recommendationWorkflowService.EvaluateAsync(
                        trackingResult,
                        cancellationToken);
            }

            progress?.Report(
                "Reading monitoring alerts...");

            // This call takes no cancellation token, so the check after it is what stops the
            // rebuild before results are built or cached.
            var monitoringAlerts =
                await _scheduledScanService.GetAlertsAsync(500);

            cancellationToken.ThrowIfCancellationRequested();

            var result = _actionCenterService.BuildResult(
                ScanState.LatestResult,
                monitoringAlerts,
                systemHealthResult,
                driverWorkflowResult);

            // Result and timestamp are written together under the lock, so readers never see one
            // updated without the other.
            lock (_stateGate)
            {
                _currentResult = result;
                _cachedAt = DateTimeOffset.Now;
            }

            return result;
        }
        finally
        {
            // Released in finally so a cancelled or failed rebuild does not block later callers;
            // on failure the previous cache is left unchanged.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Clears only the timestamp: CurrentResult still returns the old result, but freshness checks
    /// fail and the next non-forced call rebuilds.
    /// </summary>
    public void Invalidate()
    {
        lock (_stateGate)
        {
            _cachedAt = null;
        }
    }

    private UnifiedActionCenterResult? GetFreshResult()
    {
        lock (_stateGate)
        {
            if (_currentResult is null || !_cachedAt.HasValue)
            {
                return null;
            }

            var age = DateTimeOffset.Now - _cachedAt.Value;

            // A result cached four minutes ago is returned; one cached six minutes ago gives null,
            // so the caller rebuilds.
            return age <= FreshnessWindow
                ? _currentResult
                : null;
        }
    }
}
