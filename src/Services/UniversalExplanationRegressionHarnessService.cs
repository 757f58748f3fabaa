/*
 * Uses reflection to confirm that the explanation model and UniversalExplanationService keep their
 * expected shape. Run performs 17 named checks in a fixed order: the core property contract, one
 * per adapter method, a naming rule for the service's methods, and separate risk and undo types.
 * Each check records its label through Check into the passed or failed list of one result.
 */
using System.Linq;
using System.Reflection;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UniversalExplanationRegressionHarnessService
{
    public UniversalExplanationRegressionResult Run()
    {
        var result = new UniversalExplanationRegressionResult();

        Check(
            result,
            "Shared explanation contract",
            HasCoreContract());

        foreach (var adapter in RequiredAdapters)
        {
            Check(
                result,
                adapter.Label,
                HasMethod(adapter.MethodName));
        }

        Check(
            result,
            "Explanation engine is descriptive-only",
            NoMutationMethods());

        Check(
            result,
            "Risk and undo are separate",
            RiskAndUndoSeparate());

        return result;
    }

    /// <summary>
    /// nameof ties each entry to an existing member at compile time. The runtime check then
    /// confirms that the member is a public instance method.
    /// </summary>
    private static readonly (string Label, string MethodName)[] RequiredAdapters =
    [
        ("Smart Scan adapter", nameof(UniversalExplanationService.FromSmartScan)),
        ("Guided Fix adapter", nameof(UniversalExplanationService.FromGuidedFix)),
        ("Action Center adapter", nameof(UniversalExplanationService.FromUnifiedAction)),
        ("Performance Baseline adapter", nameof(UniversalExplanationService.FromPerformanceMetric)),
        ("Automation rule adapter", nameof(UniversalExplanationService.FromAutomationRule)),
        ("Automation trigger adapter", nameof(UniversalExplanationService.FromAutomationTrigger)),
        ("Background Apps adapter", nameof(UniversalExplanationService.FromBackgroundApp)),
        ("Software Update adapter", nameof(UniversalExplanationService.FromSoftwareUpdate)),
        ("File Finder adapter", nameof(UniversalExplanationService.FromFileFinder)),
        ("Cleanup adapter", nameof(UniversalExplanationService.FromCleanupCategory)),
        ("Startup adapter", nameof(UniversalExplanationService.FromStartupItem)),
        ("Installed Apps adapter", nameof(UniversalExplanationService.FromInstalledApp)),
        ("Browser Privacy adapter", nameof(UniversalExplanationService.FromBrowserProfile)),
        ("Recovery Center adapter", nameof(UniversalExplanationService.FromRecoveryItem))
    ];

    /// <summary>
    /// GetProperty with no binding flags finds public instance or static properties. All six names
    /// must resolve for this check to pass.
    /// </summary>
    private static bool HasCoreContract()
    {
        var type = typeof(UniversalExplanation);

        return new[]
        {
            nameof(UniversalExplanation.WhatWeFound),
            nameof(UniversalExplanation.WhyItMatters),
            nameof(UniversalExplanation.Recommendation),
            nameof(UniversalExplanation.RiskLevel),
            nameof(UniversalExplanation.UndoState),
            nameof(UniversalExplanation.EvidenceLines)
        }.All(name => type.GetProperty(name) is not null);
    }

    /// <summary>
    /// The lookup is by name alone, so it expects one public instance method per adapter name. With
    /// overloads, GetMethod throws AmbiguousMatchException.
    /// </summary>
    private static bool HasMethod(string name)
    {
        return typeof(UniversalExplanationService)
            .GetMethod(name, BindingFlags.Instance | BindingFlags.Public) is not null;
    }

    /// <summary>
    /// Only methods declared on the service itself are inspected, not inherited ones.
    /// </summary>
    private static bool NoMutationMethods()
    {
        var blockedPrefixes = new[]
        {
            "Delete",
            "Kill",
            "Install",
            "Uninstall",
            "Disable",
            "Enable",
            "Repair",
            "Clean",
            "Restart",
            "Set",
            "Apply",
            "Execute",
            "RunFix"
        };

        var methods = typeof(UniversalExplanationService)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

        // Any name starting with "From" passes. Other names fail if they start with a blocked
        // prefix in any letter case, so "SetRisk" and "settingsText" fail while "Describe" passes.
        return methods.All(method =>
            method.Name.StartsWith("From", StringComparison.Ordinal) ||
            blockedPrefixes.All(prefix =>
                !method.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool RiskAndUndoSeparate()
    {
        var type = typeof(UniversalExplanation);

        // If either property is missing, the null-conditional gives null, the comparison is false,
        // and the check fails. Both types must match exactly.
        return type.GetProperty(nameof(UniversalExplanation.RiskLevel))?.PropertyType == typeof(UniversalRiskLevel)
               && type.GetProperty(nameof(UniversalExplanation.UndoState))?.PropertyType == typeof(UniversalUndoState);
    }

    private static void Check(
        UniversalExplanationRegressionResult result,
        string name,
        bool passed)
    {
        if (passed)
        {
            result.Passed.Add(name);
            return;
        }

        result.Failed.Add(name);
    }
}
