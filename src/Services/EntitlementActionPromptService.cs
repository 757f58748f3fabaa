/*
 * Gates a paid feature behind an upgrade prompt, or reads automation access without any prompt.
 * RequireFullAccessAsync waits for subscription setup and evaluates the feature's entitlement. It
 * returns true at once when full access is granted. Otherwise it builds a ContentDialog naming the
 * required plan, its benefit text and a reassurance line. It can hand off to the upgrade page, but
 * it then returns false whatever the user picked. Both public methods finish subscription
 * initialization before they read any entitlement.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public static class EntitlementActionPromptService
{
    public static async Task<bool> RequireFullAccessAsync(
        XamlRoot xamlRoot,
        GalnoNorFeature feature,
        string upgradeSource,
        string? actionName = null)
    {
        // This is awaited before Evaluate, so the entitlement check runs only after subscription
        // initialization completes.
        await SubscriptionService.Instance.InitializeAsync();
        var entitlement = FeatureEntitlementService.Instance.Evaluate(feature);
        if (entitlement.HasFullAccess)
        {
            return true;
        }

        var requiredPlan = entitlement.FullAccessTier == SubscriptionTier.Pro ? "GalnoNor Pro" : "GalnoNor Plus";
        var primaryText = entitlement.FullAccessTier == SubscriptionTier.Pro ? "See Pro Benefits" : "See Plus Benefits";
        // A caller-supplied action name replaces the feature name in the title, e.g. "Clean Now •
        // GALNONOR PLUS".
        var title = string.IsNullOrWhiteSpace(actionName)
            ? $"{entitlement.FeatureName} • {requiredPlan.ToUpperInvariant()}"
            : $"{actionName} • {requiredPlan.ToUpperInvariant()}";

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = requiredPlan.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 70
        });
        // The headline line uses UpgradeMessage and falls back to Detail when UpgradeMessage is
        // null, empty or whitespace.
        content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(entitlement.UpgradeMessage)
                ? entitlement.Detail
                : entitlement.UpgradeMessage,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = GetPlanBenefit(feature, entitlement.FullAccessTier),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.86
        });

        // The extra Detail line is skipped when Detail is blank or exactly equal to
        // UpgradeMessage.
        if (!string.IsNullOrWhiteSpace(entitlement.Detail) && entitlement.Detail != entitlement.UpgradeMessage)
        {
            content.Children.Add(new TextBlock
            {
                Text = entitlement.Detail,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.78
            });
        }

        content.Children.Add(new TextBlock
        {
            Text = "Nothing was changed. GalnoNor keeps diagnostic, evidence, and review features on your current plan available so you can understand the issue before deciding whether to upgrade.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.78
        });

        // ContentDialog needs the caller's XamlRoot to show. Close is the default button, so the
        // default action keeps the current plan rather than opening the upgrade page.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Keep Current Plan",
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button leads to navigation; closing or dismissing the dialog just falls
        // through to the false return.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // A blank upgradeSource is replaced with "blocked_" plus the enum name, e.g.
            // AdvancedCleanup gives "blocked_AdvancedCleanup".
            var source = string.IsNullOrWhiteSpace(upgradeSource) ? $"blocked_{feature}" : upgradeSource;
            // When MainWindow.Current is null, the null-conditional call skips navigation
            // silently.
            MainWindow.Current?.NavigateToUpgrade(source);
        }

        // The method returns false even after navigating to upgrade, so callers must not run the
        // gated action on this path.
        return false;
    }

    /// <summary>
    /// Reads, without any prompt, whether the current plan grants full access to the standard and
    /// the advanced automation rules. Both come from the same entitlement rules as the prompt.
    /// </summary>
    public static async Task<(bool StandardUnlocked, bool AdvancedUnlocked)> GetCurrentAccessAsync()
    {
        await SubscriptionService.Instance.InitializeAsync();
        var entitlements = FeatureEntitlementService.Instance;
        return (
            entitlements.HasFullAccess(GalnoNorFeature.AutomationRules),
            entitlements.HasFullAccess(GalnoNorFeature.AdvancedAutomationRules));
    }


    /// <summary>
    /// The tier picks the Pro or the Plus wording table, and the feature picks the line within it.
    /// Features without their own entry get that tier's generic summary. For example,
    /// AutomationRules with a Pro tier gets the generic Pro text, not its Plus line.
    /// </summary>
    private static string GetPlanBenefit(GalnoNorFeature feature, SubscriptionTier requiredTier)
    {
        if (requiredTier == SubscriptionTier.Pro)
        {
            return feature switch
            {
                GalnoNorFeature.RemoteSupport => "Pro adds user-approved live Remote Support when you want a GalnoNor technician to help directly.",
                GalnoNorFeature.TechnicianSupport => "Pro adds premium technician assistance for problems that need human help beyond automated maintenance.",
                GalnoNorFeature.HardwareUpgradeAdvisor => "Pro unlocks the full Hardware Upgrade Advisor so recommendations can use deeper hardware evidence.",
                GalnoNorFeature.AdvancedAutomationRules => "Pro adds custom automation thresholds, cooldowns, consecutive-match tuning, and advanced action control.",
                _ => "Pro includes everything in Plus and adds advanced automation plus technician-oriented support features."
            };
        }

        return feature switch
        {
            GalnoNorFeature.AdvancedCleanup => "Plus unlocks the full reviewed cleanup workflow while keeping protected locations and recovery boundaries in place.",
            GalnoNorFeature.StartupOptimization => "Plus unlocks reviewed startup changes with GalnoNor history and recovery support.",
            GalnoNorFeature.SoftwareUpdates => "Plus can install supported software updates and verify the result after detection remains free.",
            GalnoNorFeature.InstalledAppsManager => "Plus can launch registered uninstallers and verify removal after Free analysis.",
            GalnoNorFeature.BackgroundAppAdvisor => "Plus adds user-approved background-app sleep and reversible startup prevention after measurement remains free.",
            GalnoNorFeature.BrowserPrivacyCleanup => "Plus adds verified cleanup of approved rebuildable browser cache; private browser data stays outside the safe-cleanup scope.",
            GalnoNorFeature.FileFinder => "Plus can move explicitly selected reviewed files to the Recycle Bin after Free evidence review.",
            GalnoNorFeature.AutomationRules => "Plus enables recommended persistent automation rules and approved safe maintenance actions; rules remain opt-in.",
            GalnoNorFeature.TechnicianReview => "Plus includes Technician Review so you can approve a privacy-safe evidence package for human review.",
            _ => "Plus adds the maintenance layer: full optimization actions, monitoring, scheduled care, extended history, and Technician Review."
        };
    }
}
