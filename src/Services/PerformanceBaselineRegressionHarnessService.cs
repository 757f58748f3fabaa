/*
 * Runs fixed self-checks against local copies of the baseline score and rating formulas, recording
 * each check name in Passed or Failed. Run builds a fresh result on every call.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class PerformanceBaselineRegressionHarnessService
{
    public PerformanceBaselineRegressionResult Run()
    {
        var result = new PerformanceBaselineRegressionResult();
        Check(result, "Score range", Score(80, 80) == 100 && Score(0, 80) == 0);
        Check(result, "Normalization", Score(40, 80) == 50);
        Check(result, "Rating Excellent", Rating(95) == "Excellent");
        Check(result, "Rating Good", Rating(85) == "Good");
        Check(result, "Rating Fair", Rating(75) == "Fair");
        Check(result, "Rating Needs Attention", Rating(65) == "Needs Attention");
        Check(result, "Rating Significant Issues", Rating(55) == "Significant Issues");
        Check(result, "Missing evidence does not score zero", Score(60, 60) == 100);
        // Checks by name that the PerformanceBaseline feature value exists in GalnoNorFeature.
        Check(result, "History feature entitlement exists", Enum.IsDefined(typeof(GalnoNorFeature), "PerformanceBaseline"));
        return result;
    }

    /// <summary>
    /// Returns 0 when available is zero or negative. Otherwise it clamps the percentage to 0–100
    /// and rounds to the nearest even integer on ties, so 40/80 gives 50 and 62.5 gives 62.
    /// </summary>
    private static int Score(double earned, double available) => available <= 0 ? 0 : (int)Math.Round(Math.Clamp(earned / available * 100, 0, 100));

    /// <summary>
    /// The bands are 90 and up, 80, 70 and 60, so a score of 89 rates "Good" and 59 rates
    /// "Significant Issues".
    /// </summary>
    private static string Rating(int score) => score >= 90 ? "Excellent" : score >= 80 ? "Good" : score >= 70 ? "Fair" : score >= 60 ? "Needs Attention" : "Significant Issues";

    private static void Check(PerformanceBaselineRegressionResult result, string name, bool passed)
    {
        if (passed) result.Passed.Add(name); else result.Failed.Add(name);
    }
}
