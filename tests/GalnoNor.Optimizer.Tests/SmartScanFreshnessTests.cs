/*
 * Checks, against a fixed clock, how the smart-scan freshness service rates a scan's age and turns
 * that age into text.
 */
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class SmartScanFreshnessTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0);

    /// <summary>
    /// The bounds are inclusive: exactly 360 minutes is still Fresh and exactly 1440 is still
    /// Aging. A time 30 minutes in the future counts as Fresh, and its Age is never below zero.
    /// </summary>
    [Theory]
    [InlineData(6 * 60, SmartScanFreshnessState.Fresh)]
    [InlineData(6 * 60 + 1, SmartScanFreshnessState.Aging)]
    [InlineData(24 * 60, SmartScanFreshnessState.Aging)]
    [InlineData(24 * 60 + 1, SmartScanFreshnessState.Stale)]
    [InlineData(-30, SmartScanFreshnessState.Fresh)]
    public void Evaluate_RatesAgeWithInclusiveBounds(int ageMinutes, SmartScanFreshnessState expected)
    {
        var info = SmartScanFreshnessService.Evaluate(Now.AddMinutes(-ageMinutes), Now);

        Assert.Equal(expected, info.State);
        Assert.True(info.Age >= TimeSpan.Zero);
    }

    [Fact]
    public void FormatAge_NeverReadsZeroMinutes()
    {
        Assert.Equal("less than 1 minute old", SmartScanFreshnessService.FormatAge(TimeSpan.FromSeconds(20)));
        // 59.9 minutes reads as 59, so partial minutes are dropped rather than rounded up.
        Assert.Equal("59 minutes old", SmartScanFreshnessService.FormatAge(TimeSpan.FromMinutes(59.9)));
    }
}
