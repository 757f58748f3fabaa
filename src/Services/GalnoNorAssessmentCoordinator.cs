/*
 * Runs one shared, cancellable machine-health assessment at a time and caches its session for
 * reuse. AssessAsync can return a cached session that is still fresh and has every requested
 * component completed, join a run already in progress, or start RunAssessmentAsync. That method
 * builds a session, publishes it as current at once, and walks its components in order, calling
 * one collector per kind. Collectors record their own failures on the component and keep going,
 * while cancellation aborts the whole run. Shared fields are read and written under _stateGate,
 * and a generation counter lets InvalidateCurrentAssessment and Reset stop a run in progress from
 * becoming fresh.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class GalnoNorAssessmentCoordinator
{
    /// <summary>
    /// Lazy with a factory uses thread-safe, execute-once initialization by default, so concurrent
    /// first reads of Instance still build a single coordinator.
    /// </summary>
    private static readonly Lazy<GalnoNorAssessmentCoordinator> LazyInstance = new(() => new GalnoNorAssessmentCoordinator());
    /// <summary>
    /// How long a completed session stays reusable. A run completing at time T is fresh until T
    /// plus five minutes, unless its generation went stale in the meantime (see
    /// RunAssessmentAsync).
    /// </summary>
    private static readonly TimeSpan DefaultFreshnessWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the four mutable fields below. It does not guard the session objects themselves: the
    /// running assessment writes their properties without this lock, and readers see those writes
    /// on the same shared object.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// The service instances are created once with the coordinator and reused by every run, so any
    /// state they keep carries over between assessments.
    /// </summary>
    private readonly SystemHealthService _systemHealthService = new();
    private readonly StorageAnalyzerService _storageAnalyzerService = new();
    private readonly CleanupService _cleanupService = new();
    private readonly PerformanceMonitorService _performanceMonitorService = new();
    private readonly PerformanceHistoryService _performanceHistoryService = new();
    private readonly PerformancePressureService _performancePressureService = new();
    private readonly WindowsReliabilityService _windowsReliabilityService = new();
    private readonly BatteryAndDeviceHealthService _batteryAndDeviceHealthService = new();
    private readonly DriverAndUpdateHealthService _driverAndUpdateHealthService = new();
    private readonly StartupManagerService _startupManagerService = new();
    private readonly ScheduledScanService _scheduledScanService = new();

    /// <summary>
    /// The most recently started session, published as soon as a run begins. It may be in progress,
    /// finished or invalidated, and it is null after Reset.
    /// </summary>
    private GalnoNorAssessmentSession? _currentAssessment;
    /// <summary>
    /// The task of the run in progress. The run's own finally block clears it, so a completed task
    /// does not normally stay here.
    /// </summary>
    private Task<GalnoNorAssessmentSession>? _activeAssessmentTask;
    /// <summary>
    /// Owned by the run in progress: AssessAsync creates it, CancelActiveAssessment or Reset
    /// cancels it, and the run's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _activeAssessmentCts;
    /// <summary>
    /// Incremented by InvalidateCurrentAssessment and Reset. A run captures the value when it
    /// starts and only gets a freshness window if the value is unchanged when it completes.
    /// </summary>
    private long _cacheGeneration;

    /// <summary>
    /// Private so that the only instance is the one exposed through Instance.
    /// </summary>
    private GalnoNorAssessmentCoordinator()
    {
    }

    public static GalnoNorAssessmentCoordinator Instance => LazyInstance.Value;

    /// <summary>
    /// Raised without holding _stateGate, on whatever thread made the change; after awaits inside a
    /// run this can be a thread-pool thread. An exception thrown by a handler propagates into the
    /// code that raised the event.
    /// </summary>
    public event EventHandler? CurrentAssessmentChanged;

    /// <summary>
    /// Returns the shared session object itself, so its properties can keep changing while a run is
    /// in progress.
    /// </summary>
    public GalnoNorAssessmentSession? CurrentAssessment
    {
        get
        {
            lock (_stateGate)
            {
                return _currentAssessment;
            }
        }
    }

    /// <summary>
    /// True only while a stored task exists and has not completed. Because the run's finally block
    /// clears the field, this turns false as the run finishes.
    /// </summary>
    public bool IsAssessmentRunning
    {
        get
        {
            lock (_stateGate)
            {
                return _activeAssessmentTask is not null && !_activeAssessmentTask.IsCompleted;
            }
        }
    }

    /// <summary>
    /// Returns the current assessment if it is still inside the freshness window
    /// and contains every requested component in a usable state.
    /// Returns null when no fresh assessment is available — callers must then
    /// call <see cref="AssessAsync"/> rather than treating null as "empty".
    /// </summary>
    public GalnoNorAssessmentSession? GetFreshAssessment(IEnumerable<GalnoNorAssessmentComponentKind>? requiredComponents = null)
    {
        // The session reference is taken under the lock and checked outside it. The checks then
        // read the session's own state, which a running assessment may still be updating.
        GalnoNorAssessmentSession? session;

        lock (_stateGate)
        {
            session = _currentAssessment;
        }

        // Freshness is decided by the session's IsFresh. This class controls it only through
        // FreshUntil: DateTimeOffset.MinValue on invalidation, failure and cancellation, and
        // completion time plus five minutes on a success whose generation is unchanged.
        if (session is null || !session.IsFresh)
        {
            return null;
        }

        // Duplicates are removed, and a null or empty list means every component kind, so a caller
        // that passes nothing gets a session only if all kinds pass the check below.
        var required = NormalizeRequiredComponents(requiredComponents);
        // Each required kind must pass HasCompletedComponent. One kind that does not pass makes
        // the whole session unusable for this request, even if the same session would serve a
        // narrower one.
        if (!HasUsableComponents(session, required))
        {
            return null;
        }

        return session;
    }

    /// <summary>
    /// Joins or starts the shared run. The caller's cancellationToken only stops this caller's
    /// wait; to cancel the shared run, use CancelActiveAssessment. Collector messages go only to
    /// the progress of the caller that started the run, so callers that join an existing run get no
    /// reports from it.
    /// </summary>
    public async Task<GalnoNorAssessmentSession> AssessAsync(
        GalnoNorAssessmentRequest? request = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Normalizing trims the reason, fills RequestedAt and removes duplicate kinds, producing a
        // new request object so that later changes by the caller do not reach the session.
        var normalizedRequest = NormalizeRequest(request);

        // ForceRefresh skips only the cache check. It still joins a run already in progress rather
        // than starting a second one.
        if (!normalizedRequest.ForceRefresh)
        {
            var cachedAssessment = GetFreshAssessment(normalizedRequest.RequestedComponents);
            if (cachedAssessment is not null)
            {
                progress?.Report("Using the current GalnoNor assessment.");
                return cachedAssessment;
            }
        }

        // Loops because a joined run may have been started for a different set of components. Each
        // pass either returns or forces a new run that covers the missing slots.
        while (true)
        {
            Task<GalnoNorAssessmentSession> assessmentTask;

            lock (_stateGate)
            {
                // Any unfinished run is joined, whatever it was asked to collect; the slot check
                // after the await decides whether it was enough.
                if (_activeAssessmentTask is not null && !_activeAssessmentTask.IsCompleted)
                {
                    assessmentTask = _activeAssessmentTask;
                }
                else
                {
                    // Normally already null, because the previous run's finally block disposed and
                    // cleared it; this disposes any leftover source before replacing it.
                    _activeAssessmentCts?.Dispose();
                    _activeAssessmentCts = new CancellationTokenSource();
                    // Captured under the same lock that guards increments of _cacheGeneration, so
                    // an invalidation either happens before this run starts or makes this run's
                    // result non-fresh.
                    var generation = _cacheGeneration;

                    // RunAssessmentAsync runs synchronously until its first await that does not
                    // complete at once. Creating and publishing the session, the first event
                    // raises and the start of the first collector therefore all happen on this
                    // thread while _stateGate is still held; the Monitor lock is reentrant, so the
                    // run's own lock calls on this thread do not block.
                    assessmentTask = RunAssessmentAsync(normalizedRequest, progress, generation, _activeAssessmentCts.Token);
                    _activeAssessmentTask = assessmentTask;
                }
            }

            // When this caller's token fires, WaitAsync ends the wait with
            // OperationCanceledException and leaves the shared task running. If the run itself was
            // canceled or failed, its exception is rethrown here to every waiting caller.
            var assessment = await assessmentTask.WaitAsync(cancellationToken);
            // This checks only that a slot exists for each requested kind, not that it completed,
            // so a run whose Storage collector failed still satisfies a Storage request. Example:
            // a caller asking for [Storage, Cleanup] joins a run started for [Storage]; the
            // Cleanup slot is missing, so the loop starts a forced run for both.
            if (HasAllRequestedComponentSlots(assessment, normalizedRequest.RequestedComponents))
            {
                return assessment;
            }

            // The new request keeps the same components, tags the reason as supplemental, and
            // forces a refresh so the next pass skips the cache. The next pass still joins any run
            // that another caller started in the meantime.
            normalizedRequest = new GalnoNorAssessmentRequest
            {
                Reason = normalizedRequest.Reason + " (supplemental assessment)",
                ForceRefresh = true,
                RequestedAt = DateTimeOffset.Now,
                RequestedComponents = normalizedRequest.RequestedComponents.ToList()
            };
        }
    }

    /// <summary>
    /// Marks the current session stale in place and increments the generation. The increment
    /// matters even with no current session. For a run in progress, it stops RunAssessmentAsync
    /// from later writing a real freshness window over the MinValue set here.
    /// </summary>
    public void InvalidateCurrentAssessment(string reason = "Assessment invalidated")
    {
        GalnoNorAssessmentSession? invalidatedSession = null;

        lock (_stateGate)
        {
            _cacheGeneration++;

            if (_currentAssessment is not null)
            {
                _currentAssessment.FreshUntil = DateTimeOffset.MinValue;
                // A blank reason falls back to a fixed message, and any other reason is trimmed. A
                // run still in progress overwrites Detail when it finishes.
                _currentAssessment.Detail = string.IsNullOrWhiteSpace(reason) ? "Assessment invalidated." : reason.Trim();
                invalidatedSession = _currentAssessment;
            }
        }

        // The event is raised after leaving the lock, and only when a session was actually
        // changed.
        if (invalidatedSession is not null)
        {
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Requests cancellation of the shared run and returns whether the request was made. The run
    /// then ends through its OperationCanceledException path, and every waiting caller sees that
    /// exception.
    /// </summary>
    public bool CancelActiveAssessment()
    {
        CancellationTokenSource? cts;

        lock (_stateGate)
        {
            if (_activeAssessmentTask is null || _activeAssessmentTask.IsCompleted || _activeAssessmentCts is null)
            {
                return false;
            }

            // The source is copied out so that Cancel runs outside the lock; callbacks registered
            // on the token therefore do not run while _stateGate is held.
            cts = _activeAssessmentCts;
        }

        try
        {
            cts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // The run's finally block can dispose the source between the copy and the Cancel call.
            // That case is reported as false rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// Drops the current session, increments the generation and cancels any run in progress. The
    /// task field is left for the run's finally block to clear. Because the run does not publish
    /// its session again, CurrentAssessment stays null until the next run starts.
    /// </summary>
    public void Reset()
    {
        CancellationTokenSource? cts;

        lock (_stateGate)
        {
            cts = _activeAssessmentCts;
            _cacheGeneration++;
            _currentAssessment = null;
        }

        if (cts is not null)
        {
            try
            {
                // Cancellation is requested outside the lock, as in CancelActiveAssessment, and a
                // source already disposed by a finishing run is ignored.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Raised even when there was nothing to reset, so listeners always re-read the now-empty
        // state.
        RaiseCurrentAssessmentChanged();
    }

    /// <summary>
    /// Drives one run from start to end. The session is published before any work so that listeners
    /// can show progress. On success the session gets a final state and, if the generation is
    /// unchanged, a freshness window. On cancellation or failure all unfinished components are
    /// marked and the exception is rethrown to the awaiting callers. The finally block always
    /// releases the active task and the token source.
    /// </summary>
    private async Task<GalnoNorAssessmentSession> RunAssessmentAsync(
        GalnoNorAssessmentRequest request,
        IProgress<string>? progress,
        long generation,
        CancellationToken cancellationToken)
    {
        var session = CreateSession(request);
        PublishCurrentAssessment(session);

        try
        {
            // Checked before the session moves to Running, so a cancellation already requested
            // skips every collector.
            cancellationToken.ThrowIfCancellationRequested();

            session.State = GalnoNorAssessmentState.Running;
            session.StartedAt = DateTimeOffset.Now;
            session.AssessedAt = session.StartedAt;
            session.StatusText = "Assessment running";
            session.Detail = request.Reason;
            progress?.Report("Starting GalnoNor assessment...");
            RaiseCurrentAssessmentChanged();

            // Component-level failures are recorded on the components and do not throw. Only
            // cancellation, or an exception that escapes a collector's catch blocks, leaves this
            // await with an exception.
            await CollectRequestedComponentsAsync(session, progress, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            session.CompletedAt = DateTimeOffset.Now;

            // Canceled components cannot reach this point, because cancellation rethrows, so only
            // Unavailable and Failed count as warnings. Example: eight Completed components and
            // one Failed component give CompletedWithWarnings.
            var hasWarnings = session.Components.Any(item =>
                item.State == GalnoNorAssessmentComponentState.Unavailable ||
                item.State == GalnoNorAssessmentComponentState.Failed);

            session.State = hasWarnings
                ? GalnoNorAssessmentState.CompletedWithWarnings
                : GalnoNorAssessmentState.Completed;

            session.StatusText = hasWarnings
                ? "Assessment completed with warnings"
                : "Assessment completed";

            session.Detail = hasWarnings
                ? "One or more assessment components did not return usable evidence."
                : "Assessment evidence is ready for reuse.";

            // Compared under the lock so it cannot interleave with InvalidateCurrentAssessment or
            // Reset. Example: a run starts at generation 3, and an invalidation during the run
            // makes it 4, so FreshUntil becomes MinValue. With no invalidation, a run completing
            // at T stays fresh until T plus five minutes.
            lock (_stateGate)
            {
                session.FreshUntil = generation == _cacheGeneration
                    ? session.CompletedAt.Value.Add(DefaultFreshnessWindow)
                    : DateTimeOffset.MinValue;
            }

            progress?.Report(session.StatusText);
            return session;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException reaching here is treated as cancellation of the run,
            // including a TaskCanceledException, which derives from it. Components still Running
            // or NotStarted become Canceled, while completed ones keep their evidence.
            var canceledAt = DateTimeOffset.Now;
            MarkRunningComponentsCanceled(session, canceledAt);

            session.State = GalnoNorAssessmentState.Canceled;
            session.CompletedAt = canceledAt;
            session.FreshUntil = DateTimeOffset.MinValue;
            session.StatusText = "Assessment canceled";
            session.Detail = "The shared GalnoNor assessment was canceled before collection completed.";
            // Rethrowing leaves the shared task canceled, so AssessAsync callers receive the
            // exception rather than a session.
            throw;
        }
        catch (Exception ex)
        {
            // Reached only for exceptions that escape the per-component catch blocks or come from
            // the steps around them. Every unfinished component receives the same error message.
            var failedAt = DateTimeOffset.Now;
            MarkRunningComponentsFailed(session, failedAt, ex.Message);

            session.State = GalnoNorAssessmentState.Failed;
            session.CompletedAt = failedAt;
            session.FreshUntil = DateTimeOffset.MinValue;
            session.StatusText = "Assessment failed";
            session.Detail = "GalnoNor could not complete the shared assessment.";
            session.ErrorMessage = ex.Message;
            throw;
        }
        finally
        {
            // This runs before the task completes, so a caller that awaits the task and loops in
            // AssessAsync finds no active run and starts a new one. If a run ever finished with no
            // real asynchronous wait, this block would execute before AssessAsync stores the task.
            // AssessAsync would then store a task that is already complete, which
            // IsAssessmentRunning and CancelActiveAssessment both treat as finished.
            lock (_stateGate)
            {
                _activeAssessmentTask = null;
                _activeAssessmentCts?.Dispose();
                _activeAssessmentCts = null;
            }

            // Raised outside the lock after the final state is set, so listeners see the end state
            // whether the run succeeded, failed or was canceled.
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Collects components in the order the session lists them: the order of the request or, for an
    /// empty request, the enum's declared order. The order matters because System Health stores
    /// reliability, battery/device and driver/update evidence on the session, and the collectors
    /// for those kinds reuse it only if System Health ran first.
    /// </summary>
    private async Task CollectRequestedComponentsAsync(
        GalnoNorAssessmentSession session,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        foreach (var component in session.Components)
        {
            // Checked between components, so cancellation takes effect at the next component even
            // when a collector finished without observing the token.
            cancellationToken.ThrowIfCancellationRequested();

            if (component.Kind == GalnoNorAssessmentComponentKind.SystemHealth)
            {
                await CollectSystemHealthAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.Storage)
            {
                await CollectStorageAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.Cleanup)
            {
                await CollectCleanupAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.Performance)
            {
                await CollectPerformanceAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.WindowsReliability)
            {
                await CollectWindowsReliabilityAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.BatteryAndDevices)
            {
                await CollectBatteryAndDevicesAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.DriverAndUpdateHealth)
            {
                await CollectDriverAndUpdateHealthAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.Startup)
            {
                await CollectStartupAsync(session, component, progress, cancellationToken);
                continue;
            }

            if (component.Kind == GalnoNorAssessmentComponentKind.Monitoring)
            {
                await CollectMonitoringAsync(session, component, progress, cancellationToken);
                continue;
            }

            // Any kind without a collector branch is marked Unavailable instead of failing the
            // run, and later counts as a warning.
            MarkComponentUnavailable(component, progress);
        }
    }

    /// <summary>
    /// Runs the System Health analysis and copies its sub-results onto the session. Every collector
    /// follows the same pattern: mark the component Running and raise the event, wrap the caller's
    /// progress so each message also becomes the component's StatusText, store the result on the
    /// session, then set Completed, Failed or Canceled. Failures are recorded and swallowed, while
    /// cancellation is recorded and rethrown.
    /// </summary>
    private async Task CollectSystemHealthAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.Now;
        component.StartedAt = startedAt;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting System Health";
        component.Detail = "Running the existing GalnoNor System Health analysis.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            // Without a caller progress no wrapper is created, and StatusText keeps the fixed text
            // above. Progress<T> posts each report to the synchronization context captured when it
            // is constructed, or to the thread pool, so these StatusText updates can arrive after
            // the service call has moved on.
            IProgress<string>? healthProgress = progress is null
                ? null
                : new Progress<string>(message =>
                {
                    component.StatusText = message;
                    progress.Report(message);
                });

            var result = await _systemHealthService.AnalyzeAsync(healthProgress, cancellationToken);
            // Checked after the call, so a result returned after cancellation is discarded instead
            // of stored.
            cancellationToken.ThrowIfCancellationRequested();

            session.SystemHealth = result;
            // The reliability, battery/device and driver/update collectors reuse any non-null
            // value stored here instead of querying again. The Performance collector replaces
            // PerformancePressure with its own evaluation.
            session.PerformancePressure = result.PerformancePressure;
            session.WindowsReliability = result.WindowsReliability;
            session.BatteryAndDevices = result.BatteryAndDeviceHealth;
            session.DriverAndUpdateHealth = result.DriverAndUpdateHealth;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            // EvidenceAt records when the service evaluated, which can differ from CompletedAt,
            // the time this component finished.
            component.EvidenceAt = result.EvaluatedAt;
            component.StatusText = "System Health collected";
            component.Detail = BuildSystemHealthComponentDetail(result);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "System Health canceled";
            component.Detail = "System Health collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            // The exception is recorded instead of rethrown, so the remaining components still run
            // and the session completes with warnings.
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "System Health failed";
            component.Detail = "The existing GalnoNor System Health engine did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Runs the storage analyzer, flattening its structured progress to text, and otherwise follows
    /// the same collector pattern as CollectSystemHealthAsync.
    /// </summary>
    private async Task CollectStorageAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Storage evidence";
        component.Detail = "Running the existing GalnoNor storage analysis.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            IProgress<StorageScanProgress>? storageProgress = progress is null
                ? null
                : new Progress<StorageScanProgress>(update =>
                {
                    // Example: Stage "Scanning" with a blank Detail reports "Scanning"; with
                    // Detail "Downloads" it reports "Scanning: Downloads".
                    var message = string.IsNullOrWhiteSpace(update.Detail)
                        ? update.Stage
                        : $"{update.Stage}: {update.Detail}";

                    component.StatusText = message;
                    progress.Report(message);
                });

            var result = await _storageAnalyzerService.AnalyzeAsync(storageProgress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            session.Storage = result;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            // The analyzer's own completion time becomes the evidence time, separate from when
            // this component was marked complete.
            component.EvidenceAt = result.CompletedAt;
            component.StatusText = "Storage evidence collected";
            component.Detail = BuildStorageComponentDetail(result);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Storage collection canceled";
            component.Detail = "Storage collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Storage collection failed";
            component.Detail = "The existing GalnoNor storage analyzer did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Stores the result of the cleanup service's ScanAsync on the session, following the same
    /// collector pattern.
    /// </summary>
    private async Task CollectCleanupAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Cleanup evidence";
        component.Detail = "Scanning cleanup opportunities with the existing GalnoNor cleanup engine.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            IProgress<string>? cleanupProgress = progress is null
                ? null
                : new Progress<string>(message =>
                {
                    component.StatusText = message;
                    progress.Report(message);
                });

            var result = await _cleanupService.ScanAsync(cleanupProgress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            session.Cleanup = result;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            // ScannedAt is a DateTime, so the DateTimeOffset constructor gives offset zero for a
            // UTC kind and the local offset for a Local or Unspecified kind.
            component.EvidenceAt = new DateTimeOffset(result.ScannedAt);
            component.StatusText = "Cleanup evidence collected";
            component.Detail = BuildCleanupComponentDetail(result);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Cleanup collection canceled";
            component.Detail = "Cleanup scanning was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Cleanup collection failed";
            component.Detail = "The existing GalnoNor cleanup scanner did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Captures a new snapshot and evaluates pressure from saved history. The pressure stored here
    /// replaces any value System Health set on the session.
    /// </summary>
    private async Task CollectPerformanceAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Performance evidence";
        component.Detail = "Sampling current CPU, memory, process I/O, drive state, and process activity.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            var snapshot = await _performanceMonitorService.CaptureAsync(1000, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The newest saved samples come first. Performance pressure is evaluated from at most
            // 200 of them, over a window of the newest 5.
            var history = _performanceHistoryService.GetHistory(200)
                .OrderByDescending(item => item.CapturedAt)
                .ToList();

            var pressure = _performancePressureService.Evaluate(history, windowSize: 5);
            // Evaluate runs synchronously, so this second check stops a canceled run from storing
            // the snapshot and the pressure.
            cancellationToken.ThrowIfCancellationRequested();

            session.Performance = snapshot;
            session.PerformancePressure = pressure;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            // snapshot.CapturedAt is converted with the same DateTime-kind rule as the cleanup
            // ScannedAt.
            component.EvidenceAt = new DateTimeOffset(snapshot.CapturedAt);
            component.StatusText = "Performance evidence collected";
            component.Detail = BuildPerformanceComponentDetail(snapshot, pressure);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Performance collection canceled";
            component.Detail = "Performance sampling was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Performance collection failed";
            component.Detail = "The existing GalnoNor performance engine did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Reuses the Windows Reliability result that System Health stored on this session and queries
    /// the event logs only when none is present; the flag records which happened, for the status
    /// and detail text.
    /// </summary>
    private async Task CollectWindowsReliabilityAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Windows Reliability evidence";
        component.Detail = "Reviewing existing assessment evidence before querying Windows reliability logs.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = session.WindowsReliability;
            // In this class, only System Health and this method assign session.WindowsReliability,
            // so true means System Health ran earlier in this run and returned a value.
            var reusedSystemHealthEvidence = result is not null;

            if (result is null)
            {
                IProgress<string>? reliabilityProgress = progress is null
                    ? null
                    : new Progress<string>(message =>
                    {
                        component.StatusText = message;
                        progress.Report(message);
                    });

                result = await _windowsReliabilityService.CollectAsync(reliabilityProgress, cancellationToken, 30);
                cancellationToken.ThrowIfCancellationRequested();

                session.WindowsReliability = result;
            }

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            component.EvidenceAt = result.CollectedAt;
            component.StatusText = reusedSystemHealthEvidence
                ? "Windows Reliability reused"
                : "Windows Reliability collected";
            component.Detail = BuildWindowsReliabilityComponentDetail(result, reusedSystemHealthEvidence);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Windows Reliability canceled";
            component.Detail = "Windows Reliability collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Windows Reliability failed";
            component.Detail = "The existing GalnoNor Windows Reliability engine did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Uses the same reuse-then-collect approach as the reliability collector, applied to the
    /// battery and device result stored by System Health.
    /// </summary>
    private async Task CollectBatteryAndDevicesAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Battery & Device evidence";
        component.Detail = "Reviewing existing assessment evidence before querying Windows battery and Plug and Play health.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = session.BatteryAndDevices;
            // True when System Health already stored battery and device evidence in this run, in
            // which case the service below is not called.
            var reusedSystemHealthEvidence = result is not null;

            if (result is null)
            {
                IProgress<string>? deviceProgress = progress is null
                    ? null
                    : new Progress<string>(message =>
                    {
                        component.StatusText = message;
                        progress.Report(message);
                    });

                result = await _batteryAndDeviceHealthService.CollectAsync(deviceProgress, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                session.BatteryAndDevices = result;
            }

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            component.EvidenceAt = result.CollectedAt;
            component.StatusText = reusedSystemHealthEvidence
                ? "Battery & Device evidence reused"
                : "Battery & Device evidence collected";
            component.Detail = BuildBatteryAndDevicesComponentDetail(result, reusedSystemHealthEvidence);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Battery & Device collection canceled";
            component.Detail = "Battery and device-health collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Battery & Device collection failed";
            component.Detail = "The existing GalnoNor Battery & Device Health engine did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Uses the same reuse-then-collect approach for driver and Windows Update health.
    /// </summary>
    private async Task CollectDriverAndUpdateHealthAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Driver & Update Health evidence";
        component.Detail = "Reviewing existing assessment evidence before querying Windows driver and update health sources.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = session.DriverAndUpdateHealth;
            // True when System Health already stored driver and update evidence in this run, in
            // which case the service below is not called.
            var reusedSystemHealthEvidence = result is not null;

            if (result is null)
            {
                IProgress<string>? driverProgress = progress is null
                    ? null
                    : new Progress<string>(message =>
                    {
                        component.StatusText = message;
                        progress.Report(message);
                    });

                result = await _driverAndUpdateHealthService.CollectAsync(driverProgress, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                session.DriverAndUpdateHealth = result;
            }

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            component.EvidenceAt = result.CollectedAt;
            component.StatusText = reusedSystemHealthEvidence
                ? "Driver & Update Health evidence reused"
                : "Driver & Update Health evidence collected";
            component.Detail = BuildDriverAndUpdateHealthComponentDetail(result, reusedSystemHealthEvidence);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Driver & Update Health collection canceled";
            component.Detail = "Driver and Windows Update health collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Driver & Update Health collection failed";
            component.Detail = "The existing GalnoNor Driver & Update Health engine did not return usable evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Reads the startup item list and wraps it with a collection time; the counts in the detail
    /// come from properties of the wrapper.
    /// </summary>
    private async Task CollectStartupAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Startup evidence";
        component.Detail = "Reading the current startup inventory, recommendations, and latest local impact measurements without changing startup state.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var items = await _startupManagerService.GetStartupItemsAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // CollectedAt is stamped here, after the read returns, and becomes the component's
            // EvidenceAt.
            var result = new GalnoNorStartupAssessmentResult
            {
                CollectedAt = DateTimeOffset.Now,
                Items = items
            };

            session.Startup = result;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            component.EvidenceAt = result.CollectedAt;
            component.StatusText = "Startup evidence collected";
            component.Detail = BuildStartupComponentDetail(result);
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Startup collection canceled";
            component.Detail = "Startup inventory collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Startup collection failed";
            component.Detail = "The existing GalnoNor Startup Manager did not return usable startup evidence.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Gathers scheduled-scan settings, alert settings, task health, recent run history and the
    /// active alert count. Unlike the other collectors, it still stores a result on the session
    /// after a failure, one marked unavailable.
    /// </summary>
    private async Task CollectMonitoringAsync(
        GalnoNorAssessmentSession session,
        GalnoNorAssessmentComponentStatus component,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        component.StartedAt = DateTimeOffset.Now;
        component.State = GalnoNorAssessmentComponentState.Running;
        component.StatusText = "Collecting Monitoring status";
        component.Detail = "Reading scheduled-scan configuration, task health, recent run history, and active alert state without changing monitoring.";
        progress?.Report(component.StatusText);
        RaiseCurrentAssessmentChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // All five reads are started before any is awaited. Only the alert-file read receives
            // the cancellation token.
            var scheduleTask = _scheduledScanService.GetSettingsAsync();
            var alertSettingsTask = _scheduledScanService.GetAlertSettingsAsync();
            var taskHealthTask = _scheduledScanService.GetTaskHealthAsync();
            var historyTask = _scheduledScanService.GetHistoryAsync(count: 25);
            var activeAlertsTask = ReadActiveMonitoringAlertCountAsync(cancellationToken);

            // Awaiting WhenAll rethrows the first fault, which the general catch below records as
            // a failure. A cancellation from the alert-file read surfaces as
            // OperationCanceledException and cancels the run.
            await Task.WhenAll(scheduleTask, alertSettingsTask, taskHealthTask, historyTask, activeAlertsTask);
            cancellationToken.ThrowIfCancellationRequested();

            // All five tasks are complete at this point, so these awaits only unwrap results.
            var schedule = await scheduleTask;
            var alertSettings = await alertSettingsTask;
            var taskHealth = await taskHealthTask;
            var history = await historyTask;
            var activeAlertCount = await activeAlertsTask;

            // Runs with a default CompletedAt are skipped, and then the newest completion is
            // taken. Example: runs completed at 09:00, never and at 10:00 give 10:00; with no
            // completed run, LastScheduledScanAt stays null.
            var lastCompletedRun = history
                .Where(item => item.CompletedAt != default)
                .OrderByDescending(item => item.CompletedAt)
                .FirstOrDefault();

            var result = new GalnoNorMonitoringAssessmentResult
            {
                CollectedAt = DateTimeOffset.Now,
                MonitoringAvailable = true,
                ScheduledScansConfigured = schedule.Enabled,
                ScheduledAlertsConfigured = alertSettings.MonitoringEnabled,
                LastScheduledScanAt = lastCompletedRun?.CompletedAt,
                NextScheduledScanAt = taskHealth.NextRunTime,
                ActiveAlertCount = activeAlertCount
            };

            result.Summary = BuildMonitoringSummary(result, taskHealth);
            session.Monitoring = result;

            component.State = GalnoNorAssessmentComponentState.Completed;
            component.CompletedAt = DateTimeOffset.Now;
            component.EvidenceAt = result.CollectedAt;
            component.StatusText = "Monitoring status collected";
            component.Detail = result.Summary;
            component.ErrorMessage = string.Empty;

            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
        catch (OperationCanceledException)
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Monitoring collection canceled";
            component.Detail = "Monitoring status collection was canceled before completion.";
            RaiseCurrentAssessmentChanged();
            throw;
        }
        catch (Exception ex)
        {
            // A placeholder with MonitoringAvailable false replaces any earlier value, so
            // session.Monitoring is set after a failure too.
            session.Monitoring = new GalnoNorMonitoringAssessmentResult
            {
                CollectedAt = DateTimeOffset.Now,
                MonitoringAvailable = false,
                Summary = "GalnoNor monitoring status was not available for this assessment."
            };

            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = DateTimeOffset.Now;
            component.StatusText = "Monitoring collection failed";
            component.Detail = "GalnoNor could not read the current scheduled-monitoring state.";
            component.ErrorMessage = ex.Message;
            progress?.Report(component.StatusText);
            RaiseCurrentAssessmentChanged();
        }
    }

    /// <summary>
    /// Counts active entries in the scheduled-alert history file under the local application data
    /// folder. A missing or blank file counts as zero, and a JSON null literal becomes an empty
    /// list. Malformed JSON throws JsonException, which marks the Monitoring component Failed.
    /// </summary>
    private static async Task<int> ReadActiveMonitoringAlertCountAsync(CancellationToken cancellationToken)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        var path = Path.Combine(folder, "scheduled-alert-history.json");

        if (!File.Exists(path))
        {
            return 0;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);

        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        // Deserialization uses the default JsonSerializer options, so JSON property names must
        // match the members of ScheduledAlertItem including case.
        var alerts = JsonSerializer.Deserialize<List<ScheduledAlertItem>>(json) ?? [];
        return alerts.Count(item => item.IsActive);
    }

    /// <summary>
    /// Builds the one-line monitoring summary, which also becomes the component detail. Example:
    /// "scheduled scans enabled; monitoring alerts disabled; task health: &lt;HealthTitle&gt;; 2
    /// active alert(s); no next run scheduled." The next run is shown in local time with the "g"
    /// format, the current culture's short date and short time.
    /// </summary>
    private static string BuildMonitoringSummary(
        GalnoNorMonitoringAssessmentResult result,
        ScheduledTaskHealthInfo taskHealth)
    {
        var scheduleText = result.ScheduledScansConfigured ? "scheduled scans enabled" : "scheduled scans disabled";
        var alertsText = result.ScheduledAlertsConfigured ? "monitoring alerts enabled" : "monitoring alerts disabled";
        var nextRunText = result.NextScheduledScanAt is null
            ? "no next run scheduled"
            : $"next run {result.NextScheduledScanAt.Value.ToLocalTime():g}";

        return $"{scheduleText}; {alertsText}; " +
               $"task health: {taskHealth.HealthTitle}; {result.ActiveAlertCount} active alert(s); {nextRunText}.";
    }

    /// <summary>
    /// The total comes from Items.Count, while the enabled, disabled and high-impact figures come
    /// from the result's own count properties.
    /// </summary>
    private static string BuildStartupComponentDetail(GalnoNorStartupAssessmentResult result)
    {
        var enabledCount = result.EnabledCount;
        var disabledCount = result.DisabledCount;
        var highMeasuredImpactCount = result.HighMeasuredImpactCount;

        return $"Collected {result.Items.Count} startup item(s): {enabledCount} enabled, {disabledCount} disabled, " +
               $"and {highMeasuredImpactCount} enabled item(s) with High measured impact.";
    }

    /// <summary>
    /// The source prefix states whether the evidence came from the System Health pass or from a
    /// direct query.
    /// </summary>
    private static string BuildDriverAndUpdateHealthComponentDetail(
        DriverAndUpdateHealthResult result,
        bool reusedSystemHealthEvidence)
    {
        var source = reusedSystemHealthEvidence
            ? "Reused from the System Health assessment pass"
            : "Collected directly from Windows driver/update health sources";

        // Three outcomes: without restart evidence the text is "restart state unknown" whatever
        // RestartPending holds; otherwise RestartPending chooses between pending and not pending.
        var restartText = result.RestartEvidenceAvailable
            ? result.RestartPending ? "restart pending" : "no restart pending"
            : "restart state unknown";

        return $"{source}. " +
               $"Overall: {result.OverallStatusText}; " +
               $"drivers: {result.DriverStatusText} " +
               $"({result.NormalizedDriverCount} normalized, {result.DriverAttentionCount} attention, {result.DriverObserveCount} observe); " +
               $"updates: {result.UpdateStatusText} " +
               $"({result.PendingUpdateCount} pending, {result.PendingDriverUpdateCount} driver); {restartText}.";
    }

    /// <summary>
    /// The source prefix follows the same reuse flag as the driver detail; all counts are read as
    /// reported by the result.
    /// </summary>
    private static string BuildBatteryAndDevicesComponentDetail(
        BatteryAndDeviceHealthResult result,
        bool reusedSystemHealthEvidence)
    {
        var source = reusedSystemHealthEvidence
            ? "Reused from the System Health assessment pass"
            : "Collected directly from Windows battery/device health sources";

        return $"{source}. " +
               $"Overall: {result.OverallStatusText}; " +
               $"battery: {result.BatteryStatusText} ({result.BatteryCount} reported); " +
               $"devices: {result.DeviceStatusText} " +
               $"({result.DeviceAttentionCount} attention, {result.DeviceObserveCount} observe).";
    }

    /// <summary>
    /// Reports the reliability state, the lookback the result itself reports, and the number of
    /// events collected.
    /// </summary>
    private static string BuildWindowsReliabilityComponentDetail(
        WindowsReliabilityResult result,
        bool reusedSystemHealthEvidence)
    {
        var source = reusedSystemHealthEvidence
            ? "Reused from the System Health assessment pass"
            : "Collected directly from Windows reliability event logs";

        return $"{source}. " +
               $"State: {result.State}; " +
               $"lookback: {result.LookbackDays} days; " +
               $"events: {result.Events.Count}.";
    }

    /// <summary>
    /// Example: CPU 12.345 and memory 61 give "CPU 12.3%; memory 61.0%". ProcessCount uses N0, so
    /// 1234 becomes "1,234" in an English culture.
    /// </summary>
    private static string BuildPerformanceComponentDetail(PerformanceSnapshot snapshot, PerformancePressureAssessment pressure)
    {
        return $"CPU {snapshot.CpuUsagePercent:0.0}%; " +
               $"memory {snapshot.MemoryUsedPercent:0.0}%; " +
               $"processes {snapshot.ProcessCount:N0}; " +
               $"process I/O {PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessIoBytesPerSecond)}; " +
               $"pressure {pressure.OverallStatusText} ({pressure.SampleCount} saved samples).";
    }

    /// <summary>
    /// A missing SystemDrive is reported as "Unknown" instead of throwing.
    /// </summary>
    private static string BuildStorageComponentDetail(StorageAnalysisResult result)
    {
        var systemDrive = result.SystemDrive?.StateText ?? "Unknown";
        return $"System drive: {systemDrive}; " +
               $"categories: {result.Categories.Count}; " +
               $"largest files: {result.LargestFiles.Count}; " +
               $"physical drives: {result.PhysicalDrives.Count}; " +
               $"scanned category size: {result.ScannedCategorySizeText}.";
    }

    /// <summary>
    /// The byte total goes through StorageFormatting.FormatBytes, and the file count uses N0 digit
    /// grouping.
    /// </summary>
    private static string BuildCleanupComponentDetail(CleanupScanResult result)
    {
        return $"Eligible cleanup: {StorageFormatting.FormatBytes(result.TotalEligibleBytes)} " +
               $"across {result.TotalEligibleFiles:N0} files and {result.Categories.Count} categories.";
    }

    /// <summary>
    /// Uses the same instant for start and completion. It raises no event itself; the next event
    /// from the run carries the change.
    /// </summary>
    private static void MarkComponentUnavailable(GalnoNorAssessmentComponentStatus component, IProgress<string>? progress)
    {
        var at = DateTimeOffset.Now;
        component.StartedAt = at;
        component.State = GalnoNorAssessmentComponentState.Unavailable;
        component.CompletedAt = at;
        component.StatusText = $"{GetComponentDisplayName(component.Kind)} collector not connected yet";
        component.Detail = "This existing GalnoNor evidence source is scheduled for a later Phase 6G integration step.";

        progress?.Report(component.StatusText);
    }

    /// <summary>
    /// Builds the component detail from the counts the System Health result reports.
    /// </summary>
    private static string BuildSystemHealthComponentDetail(SystemHealthResult result)
    {
        return $"{result.OverallStatusText}. " +
               $"Categories: {result.Categories.Count}; " +
               $"Attention: {result.AttentionCount}; " +
               $"Observe: {result.ObserveCount}; " +
               $"Collecting data: {result.CollectingDataCount}.";
    }

    /// <summary>
    /// Creates the session with one NotStarted component slot per required kind. An empty request
    /// expands here to every enum value, so the slot list, and with it the collection order,
    /// follows either the caller's order or the enum order.
    /// </summary>
    private static GalnoNorAssessmentSession CreateSession(GalnoNorAssessmentRequest request)
    {
        var requiredComponents = NormalizeRequiredComponents(request.RequestedComponents);

        var session = new GalnoNorAssessmentSession
        {
            Request = request,
            CreatedAt = DateTimeOffset.Now,
            State = GalnoNorAssessmentState.NotStarted,
            StatusText = "Assessment created",
            Detail = request.Reason
        };

        foreach (var kind in requiredComponents)
        {
            session.Components.Add(new GalnoNorAssessmentComponentStatus
            {
                Kind = kind,
                State = GalnoNorAssessmentComponentState.NotStarted,
                StatusText = "Not started"
            });
        }

        return session;
    }

    /// <summary>
    /// Example: a null request becomes Reason "General assessment", ForceRefresh false, RequestedAt
    /// now and an empty component list, which later expands to every kind. A reason of " disk check
    /// " becomes "disk check".
    /// </summary>
    private static GalnoNorAssessmentRequest NormalizeRequest(GalnoNorAssessmentRequest? request)
    {
        var normalized = request ?? new GalnoNorAssessmentRequest();

        return new GalnoNorAssessmentRequest
        {
            Reason = string.IsNullOrWhiteSpace(normalized.Reason) ? "General assessment" : normalized.Reason.Trim(),
            ForceRefresh = normalized.ForceRefresh,
            RequestedAt = normalized.RequestedAt == default ? DateTimeOffset.Now : normalized.RequestedAt,
            RequestedComponents = normalized.RequestedComponents.Distinct().ToList()
        };
    }

    /// <summary>
    /// Distinct keeps the first occurrence of each kind in order, so [Cleanup, Storage, Cleanup]
    /// becomes [Cleanup, Storage]. Null or empty input yields every enum value in declaration
    /// order.
    /// </summary>
    private static List<GalnoNorAssessmentComponentKind> NormalizeRequiredComponents(IEnumerable<GalnoNorAssessmentComponentKind>? requiredComponents)
    {
        var normalized = requiredComponents?.Distinct().ToList() ?? [];

        if (normalized.Count > 0)
        {
            return normalized;
        }

        return Enum.GetValues<GalnoNorAssessmentComponentKind>().ToList();
    }

    /// <summary>
    /// Checks only that a slot exists for each kind, not its state. AssessAsync uses it after a
    /// joined run to decide whether a supplemental run is needed.
    /// </summary>
    private static bool HasAllRequestedComponentSlots(
        GalnoNorAssessmentSession session,
        IEnumerable<GalnoNorAssessmentComponentKind> requestedComponents)
    {
        return NormalizeRequiredComponents(requestedComponents)
            .All(kind => session.GetComponent(kind) is not null);
    }

    /// <summary>
    /// Empty input returns true, but the caller passes a normalized list, which is never empty.
    /// </summary>
    private static bool HasUsableComponents(GalnoNorAssessmentSession session, IEnumerable<GalnoNorAssessmentComponentKind> requiredComponents)
    {
        foreach (var kind in requiredComponents)
        {
            if (!session.HasCompletedComponent(kind))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only Running and NotStarted components change; Completed, Failed and Unavailable components
    /// keep their state and evidence.
    /// </summary>
    private static void MarkRunningComponentsCanceled(GalnoNorAssessmentSession session, DateTimeOffset completedAt)
    {
        foreach (var component in session.Components.Where(item =>
                     item.State == GalnoNorAssessmentComponentState.Running ||
                     item.State == GalnoNorAssessmentComponentState.NotStarted))
        {
            component.State = GalnoNorAssessmentComponentState.Canceled;
            component.CompletedAt = completedAt;
            component.StatusText = "Canceled";
        }
    }

    /// <summary>
    /// NotStarted components are included because the collection loop stopped before reaching them;
    /// each one gets the run's error message.
    /// </summary>
    private static void MarkRunningComponentsFailed(GalnoNorAssessmentSession session, DateTimeOffset completedAt, string errorMessage)
    {
        foreach (var component in session.Components.Where(item =>
                     item.State == GalnoNorAssessmentComponentState.Running ||
                     item.State == GalnoNorAssessmentComponentState.NotStarted))
        {
            component.State = GalnoNorAssessmentComponentState.Failed;
            component.CompletedAt = completedAt;
            component.StatusText = "Failed";
            component.ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Replaces the current session as soon as a run starts, so CurrentAssessment and
    /// GetFreshAssessment no longer return the previous session, even if it was still fresh.
    /// </summary>
    private void PublishCurrentAssessment(GalnoNorAssessmentSession session)
    {
        lock (_stateGate)
        {
            _currentAssessment = session;
        }

        RaiseCurrentAssessmentChanged();
    }

    /// <summary>
    /// The null-conditional invoke reads the delegate once, so a handler removed on another thread
    /// between the check and the call does not cause a null dereference.
    /// </summary>
    private void RaiseCurrentAssessmentChanged()
    {
        CurrentAssessmentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Kinds without an entry fall back to the enum member name.
    /// </summary>
    private static string GetComponentDisplayName(GalnoNorAssessmentComponentKind kind)
    {
        return kind switch
        {
            GalnoNorAssessmentComponentKind.SystemHealth => "System Health",
            GalnoNorAssessmentComponentKind.Storage => "Storage",
            GalnoNorAssessmentComponentKind.Performance => "Performance",
            GalnoNorAssessmentComponentKind.WindowsReliability => "Windows Reliability",
            GalnoNorAssessmentComponentKind.BatteryAndDevices => "Battery & Devices",
            GalnoNorAssessmentComponentKind.DriverAndUpdateHealth => "Driver & Update Health",
            GalnoNorAssessmentComponentKind.Startup => "Startup",
            GalnoNorAssessmentComponentKind.Cleanup => "Cleanup",
            GalnoNorAssessmentComponentKind.Monitoring => "Monitoring",
            _ => kind.ToString()
        };
    }
}
