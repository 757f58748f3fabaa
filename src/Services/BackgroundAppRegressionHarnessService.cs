/*
 * Runs fixed-input checks of the BackgroundAppAdvisorService recommendation rules and of
 * BackgroundAppActionResult.VerificationOutcome, recording each check as a titled pass/fail item
 * with the expected behavior as its detail. Run builds the items in a fixed order and wraps them
 * in a summary. A failed check never throws; it only records Passed as false. Memory inputs are
 * given in bytes, built as MiB or GiB multiples.
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Local, non-destructive regression checks for deterministic Background App Optimizer behavior.
/// It intentionally does not call third-party services or mutate processes.
/// </summary>
public sealed class BackgroundAppRegressionHarnessService
{
    public BackgroundAppRegressionSummary Run()
    {
        var results = new List<BackgroundAppRegressionItem>();

        // 8 with 50 MiB and all three flags false is expected to give ReviewCpu, so memory this
        // low must not block the CPU case.
        Add(results, "CPU recommendation", BackgroundAppAdvisorService.EvaluateRecommendation(8, 50L * 1024 * 1024, false, false, false) == BackgroundAppRecommendationKind.ReviewCpu, "Sustained CPU should be reviewable.");
        // 0.2 with 700 MiB and no flags is expected to give ReviewMemory.
        Add(results, "Memory recommendation", BackgroundAppAdvisorService.EvaluateRecommendation(0.2, 700L * 1024 * 1024, false, false, false) == BackgroundAppRecommendationKind.ReviewMemory, "High memory should be reviewable.");
        // 250 MiB alone is not checked here; it is paired with the first flag set and expected to
        // give ReviewStartup.
        Add(results, "Startup recommendation", BackgroundAppAdvisorService.EvaluateRecommendation(0.2, 250L * 1024 * 1024, true, false, false) == BackgroundAppRecommendationKind.ReviewStartup, "Meaningful memory plus startup should be reviewable.");
        // The large first two values and the first flag would qualify for review, so Protected
        // must outrank every other rule.
        Add(results, "Protected wins", BackgroundAppAdvisorService.EvaluateRecommendation(20, 2L * 1024 * 1024 * 1024, true, true, false) == BackgroundAppRecommendationKind.Protected, "Protected processes must never become optimization targets.");
        // Same inputs as the protected case but with the last flag set instead, so Ignored must
        // also outrank the review rules.
        Add(results, "Ignore wins", BackgroundAppAdvisorService.EvaluateRecommendation(20, 2L * 1024 * 1024 * 1024, true, false, true) == BackgroundAppRecommendationKind.Ignored, "Ignored apps should not be recommended.");
        // 0.2 with 100 MiB and no flags is expected to stay at Information.
        Add(results, "Information threshold", BackgroundAppAdvisorService.EvaluateRecommendation(0.2, 100L * 1024 * 1024, false, false, false) == BackgroundAppRecommendationKind.Information, "Low-impact app should remain informational.");
        Add(results, "Persistent activity requires observation history", BackgroundAppAdvisorService.EvaluateRecommendationWithObservationForValidation(1.0, 300L * 1024 * 1024, false, false, false, false, 20, 85.0) == BackgroundAppRecommendationKind.ReviewPersistentActivity, "Repeated hidden background activity should become a stronger evidence-backed review.");
        // Differs from the previous case only in the sixth boolean, which alone must rule out
        // ReviewPersistentActivity.
        Add(results, "Visible foreground app is not persistent-background candidate", BackgroundAppAdvisorService.EvaluateRecommendationWithObservationForValidation(1.0, 300L * 1024 * 1024, false, false, false, true, 20, 85.0) != BackgroundAppRecommendationKind.ReviewPersistentActivity, "Visible foreground apps must not be treated as sleep candidates.");
        // Only 3 samples must not yield ReviewPersistentActivity even at 100.0, whereas 20 samples
        // at 85.0 do.
        Add(results, "Short observation history does not overclaim", BackgroundAppAdvisorService.EvaluateRecommendationWithObservationForValidation(1.0, 300L * 1024 * 1024, false, false, false, false, 3, 100.0) != BackgroundAppRecommendationKind.ReviewPersistentActivity, "GalnoNor must not infer persistence from only a few samples.");
        // Verified, with memory falling from 500 MiB to 100 MiB, is expected to read "Improved".
        Add(results, "Verified action uses canonical outcome", new BackgroundAppActionResult{ Success = true, Verified = true, BeforeMemoryBytes = 500L * 1024 * 1024, AfterMemoryBytes = 100L * 1024 * 1024 }.VerificationOutcome == "Improved", "Measured resource reduction should report Improved.");
        Add(results, "Unverified successful action does not claim fixed", new BackgroundAppActionResult{ Success = true, Verified = false }.VerificationOutcome == "No measurable change", "A completed but unverified action must not claim Fixed.");

        return new BackgroundAppRegressionSummary { Results = results };
    }

    /// <summary>
    /// Appends one item; keeping each Run line to a single call preserves the list order.
    /// </summary>
    private static void Add(ICollection<BackgroundAppRegressionItem> results, string title, bool passed, string detail)
        => results.Add(new BackgroundAppRegressionItem { Title = title, Passed = passed, Detail = detail });
}
