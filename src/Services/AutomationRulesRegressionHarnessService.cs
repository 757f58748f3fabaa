/*
 * Runs a fixed set of checks on enum members and on the defaults of a new rule definition,
 * recording each check's name in the result's Passed or Failed list in the order the checks are
 * made.
 */
using System;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class AutomationRulesRegressionHarnessService
    {
        public AutomationRulesRegressionResult Run()
        {
            var result = new AutomationRulesRegressionResult();
            // Enum.IsDefined with a string matches member names exactly and case-sensitively, so
            // renaming a member makes its check fail.
            Check(result, "Standard feature enum registered", Enum.IsDefined(typeof(GalnoNorFeature), "AutomationRules"));
            Check(result, "Advanced feature enum registered", Enum.IsDefined(typeof(GalnoNorFeature), "AdvancedAutomationRules"));
            Check(result, "Safe cleanup action is explicit", Enum.IsDefined(typeof(AutomationRuleAction), "RunRecommendedSafeCleanup"));
            // This passes only when neither name exists in the action enum.
            Check(result, "No service/driver/repair automatic actions", !Enum.IsDefined(typeof(AutomationRuleAction), "DisableService") && !Enum.IsDefined(typeof(AutomationRuleAction), "InstallDriver"));
            // Each check builds a fresh default instance, so these lines test default values only;
            // a CooldownHours default of 0 would fail.
            Check(result, "Rules start opt-in", !new AutomationRuleDefinition().IsEnabled);
            Check(result, "Consecutive-match model present", new AutomationRuleDefinition().ConsecutiveMatchesRequired == 1);
            Check(result, "Cooldown model present", new AutomationRuleDefinition().CooldownHours >= 1);
            return result;
        }
        private static void Check(AutomationRulesRegressionResult result, string name, bool passed)
        {
            if (passed) result.Passed.Add(name); else result.Failed.Add(name);
        }
    }
}
