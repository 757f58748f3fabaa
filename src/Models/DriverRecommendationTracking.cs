/*
 * Models for tracking how Windows Update driver offers change over time. Each snapshot holds a
 * capture time, a state signature and a list of offer entries keyed by hashed offer and device
 * identities, and the store keeps these snapshots under a schema version. A change item describes
 * one offer's previous and current versions with a change kind and a badge, and timeline items
 * summarise individual snapshots. The tracking result derives its per-kind counts from Changes and
 * formats the span of the history for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoNor.Optimizer.Models;

public sealed class DriverRecommendationHistoryEntry
{
    public string OfferIdentityHash { get; set; } = string.Empty;

    public string LocalDeviceIdentityHash { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string UpdateTitle { get; set; } = string.Empty;

    public DriverMatchConfidence MatchConfidence { get; set; }

    public DriverVersionComparison VersionComparison { get; set; }

    public string InstalledVersion { get; set; } = string.Empty;

    public string OfferedTitleVersion { get; set; } = string.Empty;
}

public sealed class DriverRecommendationHistorySnapshot
{
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;

    public string StateSignature { get; set; } = string.Empty;

    public List<DriverRecommendationHistoryEntry> Offers { get; set; } = new();
}

public sealed class DriverRecommendationHistoryStore
{
    public int SchemaVersion { get; set; } = 1;

    public List<DriverRecommendationHistorySnapshot> Snapshots { get; set; } = new();
}

public sealed class DriverRecommendationChangeItem
{
    /// <summary>
    /// The default kind and the default badge both describe an unchanged offer, so a newly built
    /// item is consistent before it is filled in.
    /// </summary>
    public DriverRecommendationChangeKind Kind { get; set; } = DriverRecommendationChangeKind.Unchanged;

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string BadgeText { get; set; } = "UNCHANGED";

    public string OfferIdentityHash { get; set; } = string.Empty;

    public string LocalDeviceIdentityHash { get; set; } = string.Empty;

    public string PreviousInstalledVersion { get; set; } = string.Empty;

    public string CurrentInstalledVersion { get; set; } = string.Empty;

    public string PreviousOfferedVersion { get; set; } = string.Empty;

    public string CurrentOfferedVersion { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an item can have no recorded last-seen time.
    /// </summary>
    public DateTimeOffset? LastSeenAt { get; set; }
}

public sealed class DriverRecommendationTimelineItem
{
    public DateTimeOffset CapturedAt { get; set; }

    public int OfferCount { get; set; }

    public int ExactMatchCount { get; set; }

    public int NewerEvidenceCount { get; set; }

    public string Summary { get; set; } = string.Empty;
}

public sealed class DriverRecommendationTrackingResult
{
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;

    public string StatusText { get; set; } = "Not evaluated";

    public string Summary { get; set; } = string.Empty;

    public string StoragePath { get; set; } = string.Empty;

    public bool HistoryAvailable { get; set; }

    public bool IsBaseline { get; set; }

    public bool SnapshotSaved { get; set; }

    public int SnapshotCount { get; set; }

    public TimeSpan HistorySpan { get; set; }

    public int CurrentOfferCount { get; set; }

    public int NewOfferCount => Changes.Count(item => item.Kind == DriverRecommendationChangeKind.NewOffer);

    public int ReturnedCount => Changes.Count(item => item.Kind == DriverRecommendationChangeKind.OfferReturned);

    /// <summary>
    /// OfferDisappearedAndInstalledVersionChanged is counted here and also in DisappearedCount, so
    /// the per-kind counts can add up to more than Changes.Count.
    /// </summary>
    public int ChangedCount => Changes.Count(item => item.Kind is DriverRecommendationChangeKind.InstalledVersionChanged or DriverRecommendationChangeKind.OfferedVersionChanged or DriverRecommendationChangeKind.MatchConfidenceImproved or DriverRecommendationChangeKind.MatchConfidenceReduced or DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged);

    public int DisappearedCount => Changes.Count(item => item.Kind is DriverRecommendationChangeKind.OfferDisappeared or DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged);

    public int UnchangedCount => Changes.Count(item => item.Kind == DriverRecommendationChangeKind.Unchanged);

    public List<DriverRecommendationChangeItem> Changes { get; set; } = new();

    public List<DriverRecommendationTimelineItem> Timeline { get; set; } = new();

    /// <summary>
    /// With at most one snapshot this reads "Just started". Otherwise it picks the largest unit
    /// that reaches 1 and shows at most one decimal place. For example, 36 hours gives "1.5 days",
    /// 90 minutes gives "1.5 hours", and a negative span gives "0 minutes".
    /// </summary>
    public string HistorySpanText => SnapshotCount <= 1
        ? "Just started"
        : HistorySpan.TotalDays >= 1
            ? $"{HistorySpan.TotalDays:0.#} days"
            : HistorySpan.TotalHours >= 1
                ? $"{HistorySpan.TotalHours:0.#} hours"
                : $"{Math.Max(0, HistorySpan.TotalMinutes):0.#} minutes";
}
