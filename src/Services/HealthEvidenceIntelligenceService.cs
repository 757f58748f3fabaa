/*
 * Combines an optional assessment session, a history trend summary, a snapshot comparison, the
 * saved snapshots and optional verified optimization sessions into one result of labels and
 * counts. Each assessment component, or a single fallback item when no assessment is given, is
 * aged against one reference time and classified as live, recent, aging, stale or unavailable, and
 * those counts drive the freshness summary. The confidence label comes from the snapshot count and
 * time span, the persistence summary from the three newest snapshots, and the restart flag from
 * verified sessions of the last 30 days. The optional now override lets every age be measured
 * against a fixed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class HealthEvidenceIntelligenceService
{
    public HealthEvidenceIntelligenceResult Build(
        GalnoNorAssessmentSession? assessment,
        SystemHealthHistorySummary trend,
        SystemHealthHistoryComparison comparison,
        IReadOnlyList<SystemHealthHistorySnapshot> history,
        IEnumerable<VerifiedOptimizationSession>? verifiedHistory = null,
        DateTimeOffset? fallbackEvidenceAt = null,
        DateTimeOffset? nowOverride = null)
    {
        // The reference time is taken once and passed down, so every item in one result is aged
        // against the same instant.
        var now = nowOverride ?? DateTimeOffset.Now;
        var result = new HealthEvidenceIntelligenceResult();

        if (assessment is not null)
        {
            foreach (var component in assessment.Components)
            {
                // A component without its own evidence time falls back to its completion time;
                // when both are missing, the item is classified Unavailable.
                var evidenceAt = component.EvidenceAt ?? component.CompletedAt;
                result.Evidence.Add(BuildEvidenceItem(component.Kind.ToString(), component.State.ToString(), evidenceAt, component.Detail, now));
            }
        }
        else if (fallbackEvidenceAt is not null)
        {
            // Without an assessment, the fallback time yields one synthetic item; when the
            // fallback is also null, the evidence list stays empty.
            result.Evidence.Add(BuildEvidenceItem("System Health", "Completed", fallbackEvidenceAt, "Current System Health assessment evidence.", now));
        }

        var live = result.Evidence.Count(item => item.Freshness == EvidenceFreshnessState.Live);
        var stale = result.Evidence.Count(item => item.Freshness == EvidenceFreshnessState.Stale);
        var unavailable = result.Evidence.Count(item => item.Freshness == EvidenceFreshnessState.Unavailable);
        // Example: 2 live, 1 recent and 1 aging item give "2 live • 2 recent/aging"; adding one
        // stale item switches to "2 live • 1 stale • 0 unavailable", and the recent and aging
        // counts no longer appear.
        result.FreshnessSummary = result.Evidence.Count == 0
            ? "Evidence freshness unavailable"
            : (stale > 0 || unavailable > 0
                ? $"{live} live • {stale} stale • {unavailable} unavailable"
                : $"{live} live • {result.Evidence.Count - live} recent/aging");

        result.ComparisonLabel = comparison.HasComparison
            ? "Since previous snapshot: " + comparison.DirectionText
            : "Waiting for a second saved snapshot";
        result.TrendLabel = $"{trend.WindowDays}-day evidence • {trend.OverallDirectionText}";
        // This is set only when a comparison exists and that comparison lists at least one change.
        result.EvidenceChangedSinceLastScan = comparison.HasComparison && comparison.Changes.Count > 0;
        // Three snapshots alone are not enough: they must span at least 6 hours, otherwise 3+
        // snapshots are reported as a comparison with confidence still developing.
        result.ConfidenceLabel = trend.SnapshotCount >= 3 && trend.HistorySpan >= TimeSpan.FromHours(6)
            ? $"Established evidence: {trend.SnapshotCount} snapshots"
            : trend.SnapshotCount >= 2
                ? "Comparison available; long-term confidence still developing"
                : trend.SnapshotCount == 1
                    ? "Baseline only"
                    : "No saved history";
        // A null history is treated as empty, which produces the fewer-than-three-snapshots
        // message.
        BuildPersistentProblemSummary(result, history ?? Array.Empty<SystemHealthHistorySnapshot>());

        // True when any session that needs a restart has not yet seen one and was completed, or
        // created when it has no completion time, within 30 days of the reference time; older
        // pending restarts are ignored.
        result.WaitingForRestart = (verifiedHistory ?? Array.Empty<VerifiedOptimizationSession>())
            .Any(item => item.RestartRequired
                && !item.RestartObserved
                && (item.ActionCompletedAt ?? item.CreatedAt) >= now.AddDays(-30));
        return result;
    }

    public HealthEvidenceItem BuildEvidenceItem(string area, string stateText, DateTimeOffset? evidenceAt, string detail, DateTimeOffset? nowOverride = null)
    {
        var now = nowOverride ?? DateTimeOffset.Now;
        // Age is the reference time minus the evidence time; an evidence time later than the
        // reference time gives a negative age.
        var age = evidenceAt is null ? (TimeSpan?)null : now - evidenceAt.Value;
        return new HealthEvidenceItem
        {
            Area = area,
            StateText = stateText,
            EvidenceAt = evidenceAt,
            Age = age,
            Freshness = ClassifyFreshness(age),
            Detail = detail
        };
    }

    /// <summary>
    /// Every boundary is inclusive: exactly 5 minutes is Live, exactly 1 hour is Recent, exactly 24
    /// hours is Aging, and anything longer is Stale. For example, an age of 90 minutes is over one
    /// hour but within 24 hours, so it is Aging.
    /// </summary>
    public EvidenceFreshnessState ClassifyFreshness(TimeSpan? age)
    {
        if (age is null)
        {
            return EvidenceFreshnessState.Unavailable;
        }

        // A negative age is clamped to zero, so evidence dated after the reference time counts as
        // Live.
        if (age.Value < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        if (age <= TimeSpan.FromMinutes(5))
        {
            return EvidenceFreshnessState.Live;
        }

        return age <= TimeSpan.FromHours(1)
            ? EvidenceFreshnessState.Recent
            : age <= TimeSpan.FromHours(24) ? EvidenceFreshnessState.Aging : EvidenceFreshnessState.Stale;
    }

    private static void BuildPersistentProblemSummary(HealthEvidenceIntelligenceResult result, IReadOnlyList<SystemHealthHistorySnapshot> history)
    {
        if (history.Count < 3)
        {
            result.PersistentProblemSummary = "At least three saved snapshots are required before GalnoNor labels a health area persistent.";
            return;
        }

        // Sorting by capture time makes the result independent of the list's order; latestThree[0]
        // is the newest snapshot, and only categories present in it can be reported.
        var latestThree = history.OrderByDescending(item => item.CapturedAt).Take(3).ToList();
        var persistent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in latestThree[0].Categories)
        {
            if (string.IsNullOrWhiteSpace(category.Id))
            {
                continue;
            }

            // A category counts as persistent only when each of the three snapshots contains it,
            // matched by id without regard to case, in the Attention, Observe or Unknown state; if
            // the category is missing from any snapshot or healthy in any of them, it is not
            // counted.
            var allProblematic = latestThree.All(snapshot => snapshot.Categories.Any(candidate =>
                candidate.Id.Equals(category.Id, StringComparison.OrdinalIgnoreCase)
                && (candidate.State == SystemHealthState.Attention || candidate.State == SystemHealthState.Observe || candidate.State == SystemHealthState.Unknown)));
            if (allProblematic)
            {
                // Keys ignore case, so duplicate ids in the newest snapshot count once and keep
                // the title of the last duplicate seen.
                persistent[category.Id] = category.Title;
            }
        }

        result.PersistentProblemCount = persistent.Count;
        // Example: two persistent areas give "2 health areas remained…", and one gives the
        // singular "1 health area remained…".
        result.PersistentProblemSummary = persistent.Count == 0
            ? "No health area remained Attention, Observe, or Unknown across the three newest saved snapshots."
            : $"{persistent.Count} health area{(persistent.Count == 1 ? string.Empty : "s")} remained non-healthy across the three newest saved snapshots: " +
              string.Join(", ", persistent.Values) + ". This describes persistence, not root cause.";
    }
}
