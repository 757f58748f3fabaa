/*
 * Models for one assessment run: a request naming which components to check, a status record for
 * each component, and a session that holds the status list plus one result object per component
 * area. A request with an empty component list asks for every component. Only a Completed
 * component counts as usable evidence, while Unavailable and Failed count as warnings. The session
 * derives its duration, completeness and freshness from its timestamps and overall state, and
 * finds a component by kind through GetComponent, which HasCompletedComponent builds on.
 */
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Models;

public sealed class GalnoNorAssessmentRequest
{
    public string Reason { get; set; } = "General assessment";
    public bool ForceRefresh { get; set; }
    public DateTimeOffset RequestedAt { get; set; } = DateTimeOffset.Now;
    public List<GalnoNorAssessmentComponentKind> RequestedComponents { get; set; } = new();
    /// <summary>
    /// An empty list means all components, not none; adding a single kind narrows the request to
    /// just the listed kinds.
    /// </summary>
    public bool RequestsAllComponents => RequestedComponents.Count == 0;
}

public sealed class GalnoNorAssessmentComponentStatus
{
    public GalnoNorAssessmentComponentKind Kind { get; set; }
    public GalnoNorAssessmentComponentState State { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? EvidenceAt { get; set; }
    public string StatusText { get; set; } = "Not started";
    public string Detail { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Zero until both timestamps are set; for example, started at 10:00:00 and completed at
    /// 10:00:05 gives five seconds.
    /// </summary>
    public TimeSpan Duration => StartedAt.HasValue && CompletedAt.HasValue ? CompletedAt.Value - StartedAt.Value : TimeSpan.Zero;
    /// <summary>
    /// Canceled is terminal but is neither usable evidence nor a warning, so it is counted by none
    /// of the session's three component counts.
    /// </summary>
    public bool IsTerminal => State is GalnoNorAssessmentComponentState.Completed or GalnoNorAssessmentComponentState.Unavailable or GalnoNorAssessmentComponentState.Canceled or GalnoNorAssessmentComponentState.Failed;
    public bool HasUsableEvidence => State == GalnoNorAssessmentComponentState.Completed;
    public bool HasWarning => State is GalnoNorAssessmentComponentState.Unavailable or GalnoNorAssessmentComponentState.Failed;
}

public sealed class GalnoNorStartupAssessmentResult
{
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;
    public List<StartupItem> Items { get; set; } = new();
    public int EnabledCount => Items.Count(item => item.IsEnabled);
    /// <summary>
    /// Derived as the remainder, so every item that is not enabled counts as disabled.
    /// </summary>
    public int DisabledCount => Items.Count - EnabledCount;
    /// <summary>
    /// Only enabled items whose measured level equals "High", ignoring case, are counted, so a
    /// disabled high-impact item is left out.
    /// </summary>
    public int HighMeasuredImpactCount => Items.Count(item => item.IsEnabled && item.MeasuredImpactLevel.Equals("High", StringComparison.OrdinalIgnoreCase));
}

public sealed class GalnoNorMonitoringAssessmentResult
{
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.Now;
    public bool MonitoringAvailable { get; set; } = true;
    public bool ScheduledScansConfigured { get; set; }
    public bool ScheduledAlertsConfigured { get; set; }
    public DateTimeOffset? LastScheduledScanAt { get; set; }
    public DateTimeOffset? NextScheduledScanAt { get; set; }
    public int ActiveAlertCount { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public sealed class GalnoNorAssessmentSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public GalnoNorAssessmentRequest Request { get; set; } = new();
    public GalnoNorAssessmentState State { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? AssessedAt { get; set; }
    public DateTimeOffset? FreshUntil { get; set; }
    public string StatusText { get; set; } = "Not started";
    public string Detail { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public List<GalnoNorAssessmentComponentStatus> Components { get; set; } = new();
    public SystemHealthResult? SystemHealth { get; set; }
    public StorageAnalysisResult? Storage { get; set; }
    public PerformanceSnapshot? Performance { get; set; }
    public PerformancePressureAssessment? PerformancePressure { get; set; }
    public WindowsReliabilityResult? WindowsReliability { get; set; }
    public BatteryAndDeviceHealthResult? BatteryAndDevices { get; set; }
    public DriverAndUpdateHealthResult? DriverAndUpdateHealth { get; set; }
    public GalnoNorStartupAssessmentResult? Startup { get; set; }
    public CleanupScanResult? Cleanup { get; set; }
    public GalnoNorMonitoringAssessmentResult? Monitoring { get; set; }
    /// <summary>
    /// Same rule as the component duration: zero unless both StartedAt and CompletedAt have values.
    /// </summary>
    public TimeSpan Duration => StartedAt.HasValue && CompletedAt.HasValue ? CompletedAt.Value - StartedAt.Value : TimeSpan.Zero;
    public bool IsComplete => State is GalnoNorAssessmentState.Completed or GalnoNorAssessmentState.CompletedWithWarnings;
    /// <summary>
    /// A completed session with no FreshUntil is never fresh, and the check compares against the
    /// current local time, inclusive of the FreshUntil instant itself.
    /// </summary>
    public bool IsFresh => IsComplete && FreshUntil.HasValue && DateTimeOffset.Now <= FreshUntil.Value;
    public int CompletedComponentCount => Components.Count(item => item.State == GalnoNorAssessmentComponentState.Completed);
    /// <summary>
    /// Failed components are also warnings, so one failed component raises both this count and
    /// FailedComponentCount.
    /// </summary>
    public int WarningComponentCount => Components.Count(item => item.HasWarning);
    public int FailedComponentCount => Components.Count(item => item.State == GalnoNorAssessmentComponentState.Failed);

    public GalnoNorAssessmentComponentStatus? GetComponent(GalnoNorAssessmentComponentKind kind)
    {
        // Returns the first entry of that kind, so any later duplicate is ignored; returns null
        // when no entry has the kind.
        return Components.FirstOrDefault(item => item.Kind == kind);
    }

    public bool HasCompletedComponent(GalnoNorAssessmentComponentKind kind)
    {
        var component = GetComponent(kind);
        // A missing component and any state other than Completed both give false.
        return component is not null && component.State == GalnoNorAssessmentComponentState.Completed;
    }
}
