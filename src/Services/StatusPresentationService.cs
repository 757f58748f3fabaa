/*
 * Maps loosely written status strings, and evidence ages, to fixed descriptors with a family,
 * code, label, tone and meaning. Each text mapper first normalizes its input, then matches known
 * spellings and aliases; unrecognized input falls through to a default descriptor for that family.
 * GetCanonicalCatalog builds the full list by calling the same mappers, so catalog entries always
 * match what single lookups return.
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StatusPresentationService
{
    /// <summary>
    /// "Current" is an alias for Healthy. "Collecting data" matches after normalization because
    /// inner spaces are kept, while "collecting-data" becomes "collectingdata". Null, blank or
    /// unknown text gives Unknown.
    /// </summary>
    public GalnoNorStatusDescriptor HealthFromText(string? value)
    {
        var text = Normalize(value);
        return text switch
        {
            "healthy" or "current" => D(GalnoNorStatusFamily.Health, "healthy", "Healthy", GalnoNorStatusTone.Success,
                "Current evidence does not show an attention condition."),
            "observe" => D(GalnoNorStatusFamily.Health, "observe", "Observe", GalnoNorStatusTone.Information,
                "Evidence is worth watching but is not an Attention condition."),
            "attention" => D(GalnoNorStatusFamily.Health, "attention", "Attention", GalnoNorStatusTone.Warning,
                "Current evidence crossed a validated attention boundary."),
            "critical" => D(GalnoNorStatusFamily.Health, "critical", "Critical", GalnoNorStatusTone.Critical,
                "Current evidence represents a critical condition."),
            "collectingdata" or "collecting data" => D(GalnoNorStatusFamily.Health, "collecting", "Collecting data", GalnoNorStatusTone.Information,
                "GalnoNor is collecting evidence before classifying health."),
            _ => D(GalnoNorStatusFamily.Health, "unknown", "Unknown", GalnoNorStatusTone.Neutral,
                "Required evidence is unavailable or not yet established.")
        };
    }

    /// <summary>
    /// The default arm is the Information descriptor, so "Information" and any unrecognized or null
    /// value resolve to the same result.
    /// </summary>
    public GalnoNorStatusDescriptor Priority(string? value)
    {
        var text = Normalize(value);
        return text switch
        {
            "recommended" => D(GalnoNorStatusFamily.Priority, "recommended", "Recommended", GalnoNorStatusTone.Warning,
                "A supported next step is recommended for review."),
            "review" => D(GalnoNorStatusFamily.Priority, "review", "Review", GalnoNorStatusTone.Information,
                "User review is appropriate before any action."),
            "optional" => D(GalnoNorStatusFamily.Priority, "optional", "Optional", GalnoNorStatusTone.Neutral,
                "This is optional and not required for PC health."),
            _ => D(GalnoNorStatusFamily.Priority, "information", "Information", GalnoNorStatusTone.Information,
                "Informational evidence with no implied required action.")
        };
    }

    /// <summary>
    /// Several spellings share one descriptor: "restart-required" normalizes to "restartrequired"
    /// and becomes waiting-restart, and "complete" or "completed" become resolved.
    /// </summary>
    public GalnoNorStatusDescriptor Workflow(string? value)
    {
        var text = Normalize(value);
        return text switch
        {
            "new" => D(GalnoNorStatusFamily.Workflow, "new", "New", GalnoNorStatusTone.Information, "New workflow item."),
            "active" => D(GalnoNorStatusFamily.Workflow, "active", "Active", GalnoNorStatusTone.Information, "Workflow item is active."),
            "waitingforrestart" or "waiting for restart" or "restartrequired" => D(GalnoNorStatusFamily.Workflow, "waiting-restart", "Waiting for restart", GalnoNorStatusTone.Warning,
                "The workflow cannot be finalized until a later Windows restart."),
            "resolved" or "complete" or "completed" => D(GalnoNorStatusFamily.Workflow, "resolved", "Resolved", GalnoNorStatusTone.Success, "Workflow item is resolved."),
            "snoozed" => D(GalnoNorStatusFamily.Workflow, "snoozed", "Snoozed", GalnoNorStatusTone.Neutral, "Review is intentionally deferred."),
            "dismissed" => D(GalnoNorStatusFamily.Workflow, "dismissed", "Dismissed", GalnoNorStatusTone.Neutral, "Hidden from the active review surface."),
            _ => D(GalnoNorStatusFamily.Workflow, "unknown", "Unknown", GalnoNorStatusTone.Neutral, "Workflow state is not established.")
        };
    }

    /// <summary>
    /// Bands are inclusive at their upper edge: exactly 5 minutes is Live, exactly 1 hour is
    /// Recent, exactly 24 hours is Aging, and anything longer is Stale.
    /// </summary>
    public GalnoNorStatusDescriptor EvidenceFromAge(TimeSpan age)
    {
        // A negative age, such as one caused by clock skew, is treated as zero and so reads as
        // Live.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age <= TimeSpan.FromMinutes(5))
            return D(GalnoNorStatusFamily.Evidence, "live", "Live", GalnoNorStatusTone.Success,
                "Evidence was collected within the live assessment window.");
        if (age <= TimeSpan.FromHours(1))
            return D(GalnoNorStatusFamily.Evidence, "recent", "Recent", GalnoNorStatusTone.Information,
                "Evidence is recent and generally suitable for current context.");
        if (age <= TimeSpan.FromHours(24))
            return D(GalnoNorStatusFamily.Evidence, "aging", "Aging", GalnoNorStatusTone.Warning,
                "Evidence is aging; refresh before making a time-sensitive conclusion.");
        return D(GalnoNorStatusFamily.Evidence, "stale", "Stale", GalnoNorStatusTone.Warning,
            "Evidence is stale and should be refreshed before relying on it.");
    }

    /// <summary>
    /// Aliases map onto canonical codes, for example "deferred_until_restart" normalizes to
    /// "deferreduntilrestart" and becomes follow-up. Anything unmatched reports Unknown.
    /// </summary>
    public GalnoNorStatusDescriptor Verification(string? value)
    {
        var text = Normalize(value);
        return text switch
        {
            "improved" => D(GalnoNorStatusFamily.Verification, "improved", "Improved", GalnoNorStatusTone.Success,
                "Measured before/after evidence crossed an improvement boundary."),
            "unchanged" => D(GalnoNorStatusFamily.Verification, "unchanged", "Unchanged", GalnoNorStatusTone.Information,
                "Measured evidence did not cross a meaningful change boundary."),
            "regressed" => D(GalnoNorStatusFamily.Verification, "regressed", "Regressed", GalnoNorStatusTone.Warning,
                "One or more measured values moved unfavorably."),
            "actionverified" or "action verified" or "verifiedactiononly" => D(GalnoNorStatusFamily.Verification, "action-verified", "Action verified", GalnoNorStatusTone.Information,
                "The action was verified, but measurable improvement was not established."),
            "followup" or "follow-up" or "deferreduntilrestart" => D(GalnoNorStatusFamily.Verification, "follow-up", "Follow-up", GalnoNorStatusTone.Warning,
                "Verification requires later evidence before a final outcome can be stated."),
            _ => D(GalnoNorStatusFamily.Verification, "unknown", "Unknown", GalnoNorStatusTone.Neutral,
                "A verified before/after outcome is not available.")
        };
    }

    /// <summary>
    /// Produces 26 entries, ordered by family. The four ages are chosen to fall in the live,
    /// recent, aging and stale bands in turn, and the text inputs are canonical labels fed back
    /// through the mappers.
    /// </summary>
    public IReadOnlyList<GalnoNorStatusDescriptor> GetCanonicalCatalog() =>
    [
        HealthFromText("Healthy"), HealthFromText("Observe"), HealthFromText("Attention"), HealthFromText("Critical"), HealthFromText("Collecting data"), HealthFromText("Unknown"),
        Priority("Recommended"), Priority("Review"), Priority("Optional"), Priority("Information"),
        Workflow("New"), Workflow("Active"), Workflow("Waiting for restart"), Workflow("Resolved"), Workflow("Snoozed"), Workflow("Dismissed"),
        EvidenceFromAge(TimeSpan.Zero), EvidenceFromAge(TimeSpan.FromMinutes(30)), EvidenceFromAge(TimeSpan.FromHours(8)), EvidenceFromAge(TimeSpan.FromDays(2)),
        Verification("Improved"), Verification("Unchanged"), Verification("Regressed"), Verification("Action verified"), Verification("Follow-up"), Verification("Unknown")
    ];

    /// <summary>
    /// Short factory shared by every mapper, so each descriptor is built with all five properties
    /// set.
    /// </summary>
    private static GalnoNorStatusDescriptor D(GalnoNorStatusFamily family, string code, string label, GalnoNorStatusTone tone, string meaning) => new()
    { Family = family, Code = code, Label = label, Tone = tone, Meaning = meaning };

    /// <summary>
    /// Null becomes empty, then the text is trimmed, hyphens and underscores are removed and it is
    /// lowercased. Inner spaces stay, so "Waiting_For-Restart" becomes "waitingforrestart" but
    /// "Waiting for restart" keeps its spaces.
    /// </summary>
    private static string Normalize(string? value) => (value ?? string.Empty)
        .Trim().Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
}
