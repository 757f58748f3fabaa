/*
 * Decides how much of each feature the user may use and turns that decision into display text.
 * Evaluate reads the subscription state from SubscriptionService and reduces it to an effective
 * tier with GetEffectiveTier. It then looks up the feature's FeatureRule and combines that rule's
 * access level and detail for the tier with a badge, an access label and an upgrade message.
 * CanUse, HasFullAccess and RequiresUpgrade each run a fresh Evaluate, so their answers follow
 * state changes with no caching. The rule table is built once, when the lazily created singleton
 * is first used.
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    /// <summary>
    /// Maps each feature to its access level for the current tier and builds the labels and upgrade
    /// text for it. Every GalnoNorFeature value needs an entry in BuildRules.
    /// </summary>
    public sealed class FeatureEntitlementService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, even when several threads
        /// ask at the same time. The private constructor leaves Instance as the only way to get
        /// one.
        /// </summary>
        private static readonly Lazy<FeatureEntitlementService> LazyInstance =
            new(() => new FeatureEntitlementService());

        public static FeatureEntitlementService Instance => LazyInstance.Value;

        private readonly SubscriptionService _subscriptionService;
        private readonly IReadOnlyDictionary<GalnoNorFeature, FeatureRule> _rules;

        private FeatureEntitlementService()
        {
            // Fetching the subscription singleton here means the first use of this service also
            // creates SubscriptionService. Its state is read again on every Evaluate and is never
            // held by this object.
            _subscriptionService = SubscriptionService.Instance;
            // The rules never change after this point. The dictionary indexer throws
            // KeyNotFoundException for a feature with no entry, both in Evaluate and in
            // GetRequiredTierForFullAccess.
            _rules = BuildRules();
        }

        public FeatureEntitlement Evaluate(GalnoNorFeature feature)
        {
            // Reading CurrentState once means the effective tier and CurrentTier in one result
            // come from the same snapshot.
            var state = _subscriptionService.CurrentState;
            var effectiveTier = GetEffectiveTier(state);
            var rule = _rules[feature];
            var accessLevel = rule.GetAccess(effectiveTier);
            // Included access gets no badge; otherwise the badge names the tier that grants full
            // access. AdvancedAutomationRules on a Plus subscription is Locked with badge "PRO",
            // and BasicCleanup on Free is Limited with badge "PLUS". Any FullAccessTier other than
            // Pro yields "PLUS".
            var badgeText = accessLevel == FeatureAccessLevel.Included
                ? string.Empty
                : rule.FullAccessTier == SubscriptionTier.Pro ? "PRO" : "PLUS";
            // Any access level that is neither Included nor Limited is shown as Locked.
            var accessText = accessLevel switch
            {
                FeatureAccessLevel.Included => "Included",
                FeatureAccessLevel.Limited => "Limited",
                _ => "Locked"
            };

            // The tier enum is formatted by its member name, so a Limited Software Updates result
            // reads "Software Updates is fully available with GalnoNor Plus."
            var upgradeMessage = accessLevel == FeatureAccessLevel.Included
                ? string.Empty
                : $"{rule.Name} is fully available with GalnoNor {rule.FullAccessTier}.";

            // CurrentTier keeps the tier the state claims, while EffectiveTier is the tier access
            // was judged on. The two differ when the state is unverified, lapsed or expired, and
            // in that case EffectiveTier is Free.
            return new FeatureEntitlement
            {
                Feature = feature,
                CurrentTier = state.Tier,
                EffectiveTier = effectiveTier,
                FullAccessTier = rule.FullAccessTier,
                AccessLevel = accessLevel,
                FeatureName = rule.Name,
                BadgeText = badgeText,
                AccessText = accessText,
                Detail = rule.GetDetail(effectiveTier),
                UpgradeMessage = upgradeMessage
            };
        }

        public bool CanUse(GalnoNorFeature feature)
        {
            // Each of these three queries runs a full Evaluate against the current state and reads
            // one property of the result.
            return Evaluate(feature).CanUse;
        }

        public bool HasFullAccess(GalnoNorFeature feature)
        {
            return Evaluate(feature).HasFullAccess;
        }

        public bool RequiresUpgrade(GalnoNorFeature feature)
        {
            return Evaluate(feature).RequiresUpgrade;
        }

        public SubscriptionTier GetRequiredTierForFullAccess(GalnoNorFeature feature)
        {
            // This reads only the rule table, so the answer does not depend on the current
            // subscription. Features included on all plans report Free.
            return _rules[feature].FullAccessTier;
        }

        public SubscriptionTier GetEffectiveTier()
        {
            // Returns the same effective tier that Evaluate uses, computed from a fresh state
            // snapshot.
            return GetEffectiveTier(_subscriptionService.CurrentState);
        }

        internal static SubscriptionTier GetEffectiveTierForValidation(SubscriptionState state)
        {
            // A paid tier without server verification is treated as Free before the general rules
            // run; a Free tier goes straight to GetEffectiveTier.
            if (state.Tier != SubscriptionTier.Free && !state.IsServerVerified)
            {
                return SubscriptionTier.Free;
            }

            return GetEffectiveTier(state);
        }

        /// <summary>
        /// Passes the state through a series of gates, and any failed gate drops access to Free.
        /// The state must be server verified, name a paid tier, have a usable status, and not be
        /// past its period or trial end. Only when every gate passes is the claimed tier returned.
        /// </summary>
        private static SubscriptionTier GetEffectiveTier(SubscriptionState state)
        {
            if (!state.IsServerVerified)
            {
                return SubscriptionTier.Free;
            }

            if (state.Tier == SubscriptionTier.Free)
            {
                return SubscriptionTier.Free;
            }

            // One clock reading is used for every comparison, so all the checks agree with each
            // other.
            var now = DateTime.UtcNow;

            // A paid state counts as usable in three ways: Active or Trialing outright, Canceled
            // while the period end is still in the future, or PastDue while the offline grace end
            // is still in the future. In the last two cases a missing date means the state is not
            // usable.
            var isActive =
                state.Status == SubscriptionStatus.Active ||
                state.Status == SubscriptionStatus.Trialing;

            var isCanceledButStillCurrent =
                state.Status == SubscriptionStatus.Canceled &&
                state.CurrentPeriodEndsUtc is not null &&
                state.CurrentPeriodEndsUtc.Value > now;

            var isPastDueWithGrace =
                state.Status == SubscriptionStatus.PastDue &&
                state.OfflineGraceUntilUtc is not null &&
                state.OfflineGraceUntilUtc.Value > now;

            // Any other status ends here as Free, and so do Canceled or PastDue states whose date
            // is expired or missing.
            if (!isActive && !isCanceledButStillCurrent && !isPastDueWithGrace)
            {
                return SubscriptionTier.Free;
            }

            // Non-trial states also lose access once the period end has passed, even inside
            // PastDue grace. For example, PastDue with grace until tomorrow but a period that
            // ended yesterday returns Free. A null period end skips this check.
            if (state.CurrentPeriodEndsUtc is not null &&
                state.CurrentPeriodEndsUtc.Value <= now &&
                state.Status != SubscriptionStatus.Trialing)
            {
                return SubscriptionTier.Free;
            }

            // Trials are judged by TrialEndsUtc instead of the period end, and a trial with no
            // trial end date keeps its tier.
            if (state.Status == SubscriptionStatus.Trialing &&
                state.TrialEndsUtc is not null &&
                state.TrialEndsUtc.Value <= now)
            {
                return SubscriptionTier.Free;
            }

            // For example, a verified Plus state that is Canceled with its period ending next week
            // passes every gate and stays Plus until that moment.
            return state.Tier;
        }

        private static IReadOnlyDictionary<GalnoNorFeature, FeatureRule> BuildRules()
        {
            // Index initializers assign through the indexer, so a feature listed twice silently
            // keeps its last rule. The text passed to FreeLimitedPlusFull, PlusFeature and
            // ProFeature becomes the detail shown to tiers below full access.
            return new Dictionary<GalnoNorFeature, FeatureRule>
            {
                [GalnoNorFeature.DashboardHealthScore] = FeatureRule.AllPlans("Dashboard / Health Score"),
                [GalnoNorFeature.SmartScan] = FeatureRule.AllPlans("Smart Scan"),
                [GalnoNorFeature.PerformanceScan] = FeatureRule.AllPlans("Performance Scan"),
                [GalnoNorFeature.StartupAnalysis] = FeatureRule.AllPlans("Startup Analysis"),

                [GalnoNorFeature.BasicCleanup] = FeatureRule.FreeLimitedPlusFull(
                    "Basic Cleanup",
                    "Free includes a limited cleanup experience. Plus and Pro receive full cleanup access."),

                [GalnoNorFeature.AdvancedCleanup] = FeatureRule.PlusFeature(
                    "Advanced Cleanup",
                    "Advanced Cleanup is available with GalnoNor Plus or Pro."),

                [GalnoNorFeature.StartupOptimization] = FeatureRule.FreeLimitedPlusFull(
                    "Startup Optimization",
                    "Free includes startup analysis with limited optimization access. Plus and Pro unlock the full optimization workflow."),

                [GalnoNorFeature.PerformanceOptimization] = FeatureRule.FreeLimitedPlusFull(
                    "Performance Optimization",
                    "Free includes performance analysis with limited optimization access. Plus and Pro unlock the full optimization workflow."),

                [GalnoNorFeature.PerformanceHistory] = FeatureRule.FreeLimitedPlusFull(
                    "Performance History",
                    "Free includes limited history. Plus and Pro unlock the complete history and trend experience."),

[GalnoNorFeature.AutomaticMaintenance] = FeatureRule.PlusFeature(
                    "Automatic Maintenance",
                    "Plus and Pro unlock guarded Automatic Maintenance, optional approved safe cleanup, verification/history, and Scheduled Scans integration. High-impact changes remain user-controlled."),

                [GalnoNorFeature.ScheduledScans] = FeatureRule.PlusFeature(
                    "Scheduled Scans",
                    "Scheduled Scans are available with GalnoNor Plus or Pro."),

                [GalnoNorFeature.MonitoringAlerts] = FeatureRule.PlusFeature(
                    "Monitoring / Alerts",
                    "Monitoring and Alerts are available with GalnoNor Plus or Pro."),

                [GalnoNorFeature.TechnicianSupport] = FeatureRule.ProFeature(
                    "Technician Support",
                    "Technician Support is available with GalnoNor Pro."),

                [GalnoNorFeature.RemoteSupport] = FeatureRule.ProFeature(
                    "Remote Support",
                    "Remote Support is available with GalnoNor Pro."),

                [GalnoNorFeature.TechnicianReview] = FeatureRule.PlusFeature(
                    "Technician Review",
                    "Technician Review is available with GalnoNor Plus or Pro."),

                [GalnoNorFeature.HardwareUpgradeAdvisor] = FeatureRule.ProFeature(
                    "Hardware Upgrade Advisor",
                    "Full hardware upgrade analysis and recommendations are available with GalnoNor Pro."),

                [GalnoNorFeature.SoftwareUpdates] = FeatureRule.FreeLimitedPlusFull(
                    "Software Updates",
                    "Free can scan and review available application updates. Plus and Pro can install and verify updates."),

                [GalnoNorFeature.InstalledAppsManager] = FeatureRule.FreeLimitedPlusFull(
                    "Installed Apps",
                    "Free can inventory applications and use Analyze Before Uninstall. Plus and Pro can launch registered uninstallers and verify removal."),

                [GalnoNorFeature.BackgroundAppAdvisor] = FeatureRule.FreeLimitedPlusFull(
                    "Background App Advisor",
                    "Free can measure and review CPU, memory, startup, and GalnoNor observation evidence. Plus and Pro can optimize eligible hidden background activity for the current session and reversibly prevent matched apps from starting with Windows."),

                [GalnoNorFeature.GuidedFix] = FeatureRule.AllPlans("Guided Scan & Fix"),

                [GalnoNorFeature.BrowserPrivacyCleanup] = FeatureRule.FreeLimitedPlusFull(
                    "Browser Privacy & Cleanup",
                    "Free can scan supported browser profiles and review privacy evidence. Plus and Pro can remove approved rebuildable browser cache and verify the result."),

                [GalnoNorFeature.FileFinder] = FeatureRule.FreeLimitedPlusFull(
                    "Large / Old / Duplicate File Finder",
                    "Free can scan and review large, old, exact duplicate, and installer-candidate files. Plus and Pro can move explicitly selected reviewed files to the Recycle Bin with verification."),

                [GalnoNorFeature.RecoveryCenter] = FeatureRule.AllPlans("Undo & Recovery Center"),

                [GalnoNorFeature.PerformanceBaseline] = FeatureRule.FreeLimitedPlusFull(
                    "PC Performance Baseline",
                    "Free can establish and compare a transparent 0–100 performance baseline with the latest five captures. Plus and Pro unlock extended baseline history."),

                [GalnoNorFeature.AutomationRules] = FeatureRule.FreeLimitedPlusFull(
                    "Automation Rules",
                    "Free can inspect the recommended rule templates and evaluate current conditions manually. Plus and Pro can enable the recommended persistent rules and approved safe maintenance automation."),

                [GalnoNorFeature.AdvancedAutomationRules] = FeatureRule.ProFeature(
                    "Advanced Automation Rules",
                    "GalnoNor Plus includes the recommended automation templates. GalnoNor Pro adds custom thresholds, consecutive-match tuning, cooldown tuning, and advanced rule configuration.")
            };
        }

        /// <summary>
        /// Describes one feature: its access level and detail text for each tier, and the tier that
        /// grants full access. Every rule in this table comes from one of the four static
        /// factories, so each rule follows one of their patterns.
        /// </summary>
        private sealed class FeatureRule
        {
            public required SubscriptionTier FullAccessTier { get; init; }

            public required FeatureAccessLevel Free { get; init; }

            public required FeatureAccessLevel Plus { get; init; }

            public required FeatureAccessLevel Pro { get; init; }

            public string Name { get; init; } = string.Empty;

            public string FreeDetail { get; init; } = string.Empty;

            public string PlusDetail { get; init; } = string.Empty;

            public string ProDetail { get; init; } = string.Empty;

            public FeatureAccessLevel GetAccess(SubscriptionTier tier)
            {
                // Free, and any tier value other than Plus or Pro, falls to the Free column.
                return tier switch
                {
                    SubscriptionTier.Plus => Plus,
                    SubscriptionTier.Pro => Pro,
                    _ => Free
                };
            }

            public string GetDetail(SubscriptionTier tier)
            {
                // Uses the same column choice as GetAccess, so the detail always matches the
                // access level reported for the tier.
                return tier switch
                {
                    SubscriptionTier.Plus => PlusDetail,
                    SubscriptionTier.Pro => ProDetail,
                    _ => FreeDetail
                };
            }

            public static FeatureRule AllPlans(string name)
            {
                // Included on every tier with FullAccessTier Free, so Evaluate gives these
                // features no badge and no upgrade message.
                return new FeatureRule
                {
                    Name = name,
                    FullAccessTier = SubscriptionTier.Free,
                    Free = FeatureAccessLevel.Included,
                    Plus = FeatureAccessLevel.Included,
                    Pro = FeatureAccessLevel.Included,
                    FreeDetail = "Included with GalnoNor Free.",
                    PlusDetail = "Included with GalnoNor Plus.",
                    ProDetail = "Included with GalnoNor Pro."
                };
            }

            public static FeatureRule FreeLimitedPlusFull(string name, string freeDetail)
            {
                // Free gets Limited access and the caller's explanation, while Plus and Pro are
                // Included, so Free users see a "PLUS" badge.
                return new FeatureRule
                {
                    Name = name,
                    FullAccessTier = SubscriptionTier.Plus,
                    Free = FeatureAccessLevel.Limited,
                    Plus = FeatureAccessLevel.Included,
                    Pro = FeatureAccessLevel.Included,
                    FreeDetail = freeDetail,
                    PlusDetail = "Full access with GalnoNor Plus.",
                    ProDetail = "Full access with GalnoNor Pro."
                };
            }

            public static FeatureRule PlusFeature(string name, string freeDetail)
            {
                // Free is Locked and sees the caller's text, while Plus and Pro are Included.
                return new FeatureRule
                {
                    Name = name,
                    FullAccessTier = SubscriptionTier.Plus,
                    Free = FeatureAccessLevel.Locked,
                    Plus = FeatureAccessLevel.Included,
                    Pro = FeatureAccessLevel.Included,
                    FreeDetail = freeDetail,
                    PlusDetail = "Included with GalnoNor Plus.",
                    ProDetail = "Included with GalnoNor Pro."
                };
            }

            public static FeatureRule ProFeature(string name, string detail)
            {
                // Free and Plus are both Locked and share the caller's text, so a Plus user sees
                // the same explanation as a Free user, along with a "PRO" badge.
                return new FeatureRule
                {
                    Name = name,
                    FullAccessTier = SubscriptionTier.Pro,
                    Free = FeatureAccessLevel.Locked,
                    Plus = FeatureAccessLevel.Locked,
                    Pro = FeatureAccessLevel.Included,
                    FreeDetail = detail,
                    PlusDetail = detail,
                    ProDetail = "Included with GalnoNor Pro."
                };
            }
        }
    }
}
