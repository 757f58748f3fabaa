/*
 * Data shapes for a versioned archive of lifecycle observations for each recommendation key. Each
 * event records the device, the versions, the new state and optionally the prior state, a
 * confidence, a reason code and an evidence signature. The store persists the events under a
 * schema version, and the result reports counts, newly added events and display items built from
 * them.
 */
using System;
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationLifecycleArchiveEvent
{
    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;

    public string RecommendationKey { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string OfferedVersion { get; set; } = string.Empty;

    public DriverRecommendationLifecycleState State { get; set; }

    /// <summary>
    /// Nullable, so an event can be stored with no earlier state attached.
    /// </summary>
    public DriverRecommendationLifecycleState? PreviousState { get; set; }

    public DriverRecommendationResolutionConfidence Confidence { get; set; }

    public string ReasonCode { get; set; } = string.Empty;

    public string EvidenceSignature { get; set; } = string.Empty;

    public bool IsCurrentOffer { get; set; }

    /// <summary>
    /// Marks an event as part of the baseline the archive starts from, as opposed to a later
    /// observed change.
    /// </summary>
    public bool IsArchiveBaseline { get; set; }
}

public sealed class DriverRecommendationLifecycleArchiveStore
{
    /// <summary>
    /// New stores start at schema version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public List<DriverRecommendationLifecycleArchiveEvent> Events { get; set; } = new();
}

public sealed class DriverRecommendationLifecycleArchiveDisplayItem
{
    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Meta { get; set; } = string.Empty;

    public string Badge { get; set; } = string.Empty;
}

public sealed class DriverRecommendationLifecycleArchiveResult
{
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public string StoragePath { get; set; } = string.Empty;

    public bool ArchiveAvailable { get; set; }

    public bool ArchiveBaselineEstablished { get; set; }

    public int EventsAddedThisRun { get; set; }

    public int EventCount { get; set; }

    public int TrackedRecommendationCount { get; set; }

    public int ResolutionEvidenceCount { get; set; }

    public int ReturnedCount { get; set; }

    public int NeedsValidationCount { get; set; }

    public List<DriverRecommendationLifecycleArchiveEvent> NewEvents { get; set; } = new();

    public List<DriverRecommendationLifecycleArchiveDisplayItem> RecentEvents { get; set; } = new();

    public List<DriverRecommendationLifecycleArchiveDisplayItem> ResolutionArchive { get; set; } = new();
}
