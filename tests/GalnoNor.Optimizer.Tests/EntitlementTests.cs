using System.Collections;
using System.Reflection;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class EntitlementTests
{
    private const FeatureAccessLevel Locked = FeatureAccessLevel.Locked;
    private const FeatureAccessLevel Limited = FeatureAccessLevel.Limited;
    private const FeatureAccessLevel Included = FeatureAccessLevel.Included;

    // The rule table and the tier resolution are private; they are read here as the service holds them.
    private static FeatureAccessLevel Access(GalnoNorFeature feature, SubscriptionTier tier)
    {
        var rules = (IDictionary)typeof(FeatureEntitlementService)
            .GetField("_rules", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(FeatureEntitlementService.Instance)!;
        var rule = rules[feature]!;
        return (FeatureAccessLevel)rule.GetType().GetMethod("GetAccess")!.Invoke(rule, [tier])!;
    }

    private static SubscriptionTier EffectiveTier(SubscriptionState state) =>
        (SubscriptionTier)typeof(FeatureEntitlementService)
            .GetMethod("GetEffectiveTier", BindingFlags.NonPublic | BindingFlags.Static, [typeof(SubscriptionState)])!
            .Invoke(null, [state])!;

    [Theory]
    [InlineData(GalnoNorFeature.SmartScan, Included, Included, Included)]
    [InlineData(GalnoNorFeature.BasicCleanup, Limited, Included, Included)]
    [InlineData(GalnoNorFeature.AdvancedCleanup, Locked, Included, Included)]
    [InlineData(GalnoNorFeature.RemoteSupport, Locked, Locked, Included)]
    public void Rules_GiveEachTierItsAccess(GalnoNorFeature feature, FeatureAccessLevel free, FeatureAccessLevel plus, FeatureAccessLevel pro)
    {
        Assert.Equal(free, Access(feature, SubscriptionTier.Free));
        Assert.Equal(plus, Access(feature, SubscriptionTier.Plus));
        Assert.Equal(pro, Access(feature, SubscriptionTier.Pro));
    }

    [Fact]
    public void Rules_EveryFeatureRisesWithTierAndIsFirstIncludedAtItsFullAccessTier()
    {
        var service = FeatureEntitlementService.Instance;
        foreach (var feature in Enum.GetValues<GalnoNorFeature>())
        {
            var full = service.GetRequiredTierForFullAccess(feature);
            var levels = Enum.GetValues<SubscriptionTier>().Select(tier => Access(feature, tier)).ToList();
            Assert.True(levels.SequenceEqual(levels.Order()), $"{feature} loses access on a higher tier");
            foreach (var tier in Enum.GetValues<SubscriptionTier>())
            {
                Assert.Equal(tier >= full, Access(feature, tier) == Included);
            }
        }
    }

    [Fact]
    public void Evaluate_FreeStateNeverReportsPaidAccess()
    {
        foreach (var feature in Enum.GetValues<GalnoNorFeature>())
        {
            var entitlement = FeatureEntitlementService.Instance.Evaluate(feature);

            Assert.Equal(SubscriptionTier.Free, entitlement.EffectiveTier);
            var paid = entitlement.FullAccessTier != SubscriptionTier.Free;
            Assert.Equal(!paid, entitlement.HasFullAccess);
            Assert.Equal(paid, entitlement.RequiresUpgrade);
            Assert.Equal(paid ? entitlement.FullAccessTier.ToString().ToUpperInvariant() : string.Empty, entitlement.BadgeText);
            Assert.Equal(paid, entitlement.UpgradeMessage.Contains($"GalnoNor {entitlement.FullAccessTier}"));
        }
    }

    [Theory]
    // verified, status, period end / grace / trial end in days from now (null = none) -> effective tier
    [InlineData(false, SubscriptionStatus.Active, null, null, null, SubscriptionTier.Free)]
    [InlineData(true, SubscriptionStatus.Active, 10, null, null, SubscriptionTier.Pro)]
    [InlineData(true, SubscriptionStatus.Canceled, 3, null, null, SubscriptionTier.Pro)]
    [InlineData(true, SubscriptionStatus.Canceled, null, null, null, SubscriptionTier.Free)]
    [InlineData(true, SubscriptionStatus.PastDue, null, 2, null, SubscriptionTier.Pro)]
    [InlineData(true, SubscriptionStatus.PastDue, -1, 2, null, SubscriptionTier.Free)]
    [InlineData(true, SubscriptionStatus.PastDue, null, -1, null, SubscriptionTier.Free)]
    [InlineData(true, SubscriptionStatus.Trialing, -1, null, 2, SubscriptionTier.Pro)]
    [InlineData(true, SubscriptionStatus.Trialing, null, null, -1, SubscriptionTier.Free)]
    [InlineData(true, SubscriptionStatus.Expired, 10, 10, null, SubscriptionTier.Free)]
    public void EffectiveTier_PaidTierCountsOnlyWhileVerifiedAndCurrent(
        bool verified, SubscriptionStatus status, int? periodEndDays, int? graceDays, int? trialEndDays, SubscriptionTier expected)
    {
        DateTime? Days(int? days) => days is null ? null : DateTime.UtcNow.AddDays(days.Value);
        var state = new SubscriptionState
        {
            Tier = SubscriptionTier.Pro,
            Status = status,
            IsServerVerified = verified,
            CurrentPeriodEndsUtc = Days(periodEndDays),
            OfflineGraceUntilUtc = Days(graceDays),
            TrialEndsUtc = Days(trialEndDays)
        };

        Assert.Equal(expected, EffectiveTier(state));
    }

    [Fact]
    public void TierSplitHarness_PassesOnTheLiveRules()
    {
        var result = new SubscriptionTierSplitRegressionHarnessService().Run();

        Assert.True(result.AllPassed, string.Join(", ", result.Failed));
        Assert.Equal("7/7", result.Summary);
    }

    [Theory]
    [InlineData(" Collecting-Data ", "collecting")]
    [InlineData(null, "unknown")]
    public void StatusPresentation_NormalizesFreeText(string? text, string code)
    {
        Assert.Equal(code, new StatusPresentationService().HealthFromText(text).Code);
    }

    [Theory]
    [InlineData(5, "live")]
    [InlineData(60, "recent")]
    [InlineData(24 * 60, "aging")]
    [InlineData(24 * 60 + 1, "stale")]
    public void StatusPresentation_EvidenceAgeBoundsAreInclusive(int minutes, string code)
    {
        Assert.Equal(code, new StatusPresentationService().EvidenceFromAge(TimeSpan.FromMinutes(minutes)).Code);
    }

    [Theory]
    [InlineData(VerificationOutcome.Improved, VerifiedOptimizationState.RestartRequired, "Restart required")]
    [InlineData(VerificationOutcome.DeferredUntilRestart, VerifiedOptimizationState.Verified, "Restart required")]
    [InlineData(VerificationOutcome.Regressed, VerifiedOptimizationState.Verified, "Could not verify")]
    [InlineData(VerificationOutcome.VerifiedActionOnly, VerifiedOptimizationState.Verified, "Fixed")]
    public void VerificationPresentation_NeverClaimsMoreThanTheEvidence(VerificationOutcome outcome, VerifiedOptimizationState state, string expected)
    {
        Assert.Equal(expected, VerificationPresentationService.CustomerOutcome(outcome, state));
    }

    [Fact]
    public void VerificationPresentation_RegressionGetsItsOwnDetail()
    {
        var detail = VerificationPresentationService.CustomerDetail(new VerifiedOptimizationSession { OverallOutcome = VerificationOutcome.Regressed });

        Assert.Contains("unfavorable direction", detail);
    }

    [Fact]
    public void Explanation_FromSmartScanTakesPolicyFromTargetAndReasonFromTitle()
    {
        var finding = new SmartScanFinding { Title = "Low storage", Summary = " C: has 4 GB free ", Detail = "  ", ReviewTarget = "Cleanup", EvidenceSource = " Storage Analyzer " };

        var blank = UniversalExplanationService.Instance.FromSmartScan(finding);
        finding.Detail = "Storage Analyzer ";
        var detailed = UniversalExplanationService.Instance.FromSmartScan(finding);

        Assert.Equal(UniversalRiskLevel.Low, blank.RiskLevel);
        Assert.Equal(UniversalUndoState.NotReversible, blank.UndoState);
        Assert.Equal("C: has 4 GB free", blank.WhatWeFound);
        Assert.StartsWith("Low storage headroom", blank.WhyItMatters);
        Assert.StartsWith("The selected rebuildable or privacy-cleanup data", blank.ExpectedResult);
        Assert.Equal(["Storage Analyzer"], blank.EvidenceLines);
        Assert.Equal("Storage Analyzer", detailed.WhyItMatters);
        Assert.Equal(["Storage Analyzer"], detailed.EvidenceLines);
    }
}
