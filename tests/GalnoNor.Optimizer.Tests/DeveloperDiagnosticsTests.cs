using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class DeveloperDiagnosticsTests
{
    [Fact]
    public void BackgroundAppsHarness_PassesOnTheLiveRules()
    {
        var summary = new BackgroundAppRegressionHarnessService().Run();

        Assert.All(summary.Results, item => Assert.True(item.Passed, item.Title));
        Assert.Equal(11, summary.TotalCount);
    }

    [Fact]
    public void SoftwareUpdateHarness_PassesAndCountsItsChecks()
    {
        var summary = new SoftwareUpdateRegressionHarnessService().Run();

        Assert.All(summary.Results, item => Assert.True(item.Passed, item.Name));
        Assert.True(summary.AllPassed);
        Assert.Equal(summary.Results.Count, summary.TotalCount);
    }

    [Fact]
    public void RemoteSupportHarness_PassesOnTheLiveGates()
        => Assert.All(new RemoteSupportRegressionHarnessService().Run().Checks, check => Assert.True(check.Passed, check.Title));

    [Theory]
    [InlineData(true, "Page", "ViewModel", "Presentation/Intelligence Service", "Authoritative Domain Service")]
    [InlineData(false, "ViewModel", "Page", "Presentation/Intelligence Service", "Authoritative Domain Service")]
    [InlineData(false, "page", "ViewModel", "Presentation/Intelligence Service", "Authoritative Domain Service")]
    [InlineData(false, "Page", "ViewModel", "Authoritative Domain Service")]
    [InlineData(false, "Page", "ViewModel", "Presentation/Intelligence Service", "Authoritative Domain Service", "Page")]
    public void UiLayerPolicy_AcceptsOnlyTheExactOrder(bool valid, params string[] layers)
        => Assert.Equal(valid, new UiArchitecturePolicyService().IsValidLayerOrder(layers));

    [Fact]
    public void UiLayerPolicy_RejectsNull()
        => Assert.False(new UiArchitecturePolicyService().IsValidLayerOrder(null!));

    [Fact]
    public void AuditReport_NamesEveryGatedFeatureWithItsTierAndCountsPerGroup()
    {
        var gated = Enum.GetValues<GalnoNorFeature>()
            .Select(feature => (Feature: feature, Tier: FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(feature)))
            .Where(item => item.Tier != SubscriptionTier.Free)
            .ToList();
        var result = new HardEntitlementAuditResult();
        foreach (var (feature, tier) in gated)
        {
            // Titled as the audit's entitlement matrix titles its rows.
            result.Checks.Add(new HardEntitlementAuditCheck { Group = "Entitlement Matrix", Title = $"{feature} — full access from {tier}", Passed = true });
        }

        result.Checks.Add(new HardEntitlementAuditCheck { Group = "Service Enforcement", Title = "Unguarded", Passed = false, Detail = "review" });

        var report = result.BuildReport();

        Assert.Contains($"Result: {gated.Count}/{gated.Count + 1} PASS — 1 FAIL", report);
        Assert.Contains($"[Entitlement Matrix] {gated.Count}/{gated.Count} PASS", report);
        Assert.Contains("[Service Enforcement] 0/1 PASS", report);
        Assert.Contains("  FAIL — Unguarded", report);
        Assert.Contains($"PASS — {GalnoNorFeature.RemoteSupport} — full access from Pro", report);
        Assert.Contains($"PASS — {GalnoNorFeature.TechnicianReview} — full access from Plus", report);
        Assert.All(gated, item => Assert.Contains($"PASS — {item.Feature} — full access from {item.Tier}", report));
        Assert.False(result.AllPassed);
    }
}
