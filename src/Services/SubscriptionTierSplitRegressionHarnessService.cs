/*
 * Runs a fixed list of seven checks on the feature enum and the entitlement rules, and records
 * each check by name as passed or failed. The tier checks read only rule tables, so the outcome
 * does not depend on the current subscription.
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class SubscriptionTierSplitRegressionResult
{
    public List<string> Passed { get; } = new();

    public List<string> Failed { get; } = new();

    /// <summary>
    /// AllPassed is also true when no check ran.
    /// </summary>
    public bool AllPassed => Failed.Count == 0;

    /// <summary>
    /// Shows passed checks over total checks, so five passes and two failures read "5/7".
    /// </summary>
    public string Summary => $"{Passed.Count}/{Passed.Count + Failed.Count}";
}

public sealed class SubscriptionTierSplitRegressionHarnessService
{
    public SubscriptionTierSplitRegressionResult Run()
    {
        var result = new SubscriptionTierSplitRegressionResult();
        // Feature presence is checked by member name, so renaming either enum member makes its
        // check fail.
        Check(result, "Standard automation feature exists",
            Enum.IsDefined(typeof(GalnoNorFeature), "AutomationRules"));
        Check(result, "Advanced automation feature exists",
            Enum.IsDefined(typeof(GalnoNorFeature), "AdvancedAutomationRules"));

        // Using Instance here creates the entitlement and subscription singletons if they do not
        // exist yet.
        Check(result, "Recovery Center remains all-plan safety infrastructure",
            FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.RecoveryCenter) == SubscriptionTier.Free);
        Check(result, "Technician Review belongs to Plus",
            FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.TechnicianReview) == SubscriptionTier.Plus);
        Check(result, "Remote Support belongs to Pro",
            FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.RemoteSupport) == SubscriptionTier.Pro);
        Check(result, "Standard Automation Rules belong to Plus",
            FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.AutomationRules) == SubscriptionTier.Plus);
        Check(result, "Advanced Automation Rules belong to Pro",
            FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.AdvancedAutomationRules) == SubscriptionTier.Pro);

        return result;
    }

    private static void Check(SubscriptionTierSplitRegressionResult result, string name, bool passed)
    {
        if (passed)
        {
            result.Passed.Add(name);
        }
        else
        {
            result.Failed.Add(name);
        }
    }
}
