/*
 * Runs the background-app regression harness and checks that the UI layer policy accepts Page,
 * ViewModel, presentation service and domain service only in exactly that order.
 */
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
        // The harness is expected to hold exactly 11 rules, so adding or removing a rule means
        // updating this count.
        Assert.Equal(11, summary.TotalCount);
    }

    [Theory]
    [InlineData(true, "Page", "ViewModel", "Presentation/Intelligence Service", "Authoritative Domain Service")]
    [InlineData(false, "ViewModel", "Page", "Presentation/Intelligence Service", "Authoritative Domain Service")]
    [InlineData(false, "Page", "ViewModel", "Authoritative Domain Service")]
    public void UiLayerPolicy_AcceptsOnlyTheExactOrder(bool valid, params string[] layers)
        => Assert.Equal(valid, new UiArchitecturePolicyService().IsValidLayerOrder(layers));
}
