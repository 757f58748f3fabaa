/*
 * Shows the automation rules and their recent trigger history, and lets the user enable,
 * configure, evaluate and inspect rules. Loaded reads the two access flags, and handlers check
 * them before changing a rule. Handlers that change a rule save it through the shared
 * AutomationRuleService and then call Refresh, so both lists reread the service. Rule and trigger
 * buttons mostly carry a Guid in Tag that is parsed and looked up in the service, while the
 * explanation buttons carry the object itself. Every outcome is reported through ShowStatus on the
 * single status InfoBar.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Text;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class AutomationRulesPage : Page
{
    /// <summary>
    /// One service instance backs every handler; rules are fetched from it again on each lookup
    /// rather than kept on the page.
    /// </summary>
    private readonly AutomationRuleService _service = new();
    private readonly AutomationRulesRegressionHarnessService _regression = new();
    /// <summary>
    /// Both flags stay false until the Loaded handler's await completes, so a click before then is
    /// treated as having no access and goes through the prompt.
    /// </summary>
    private bool _standardAccess;
    private bool _advancedAccess;

    public AutomationRulesPage()
    {
        InitializeComponent();
        Loaded += AutomationRulesPage_Loaded;
    }

    private async void AutomationRulesPage_Loaded(object sender, RoutedEventArgs e)
    {
        var (standardUnlocked, advancedUnlocked) = await EntitlementActionPromptService.GetCurrentAccessAsync();
        _standardAccess = standardUnlocked;
        _advancedAccess = advancedUnlocked;
        Refresh();
    }

    private void Refresh()
    {
        // Setting ItemsSource to the same list reference would not count as a change, so clearing
        // it first makes the control rebuild and show edits made in place on rule objects.
        RulesItemsControl.ItemsSource = null;
        RulesItemsControl.ItemsSource = _service.GetRules();
        // The list asks for 50 history entries, while OpenTriggerToolButton_Click looks ids up in
        // a request for 100.
        HistoryListView.ItemsSource = _service.GetHistory(50);
    }

    /// <summary>
    /// Pairs an action with its label; ToString returns the label so the ComboBox can show it
    /// without an item template.
    /// </summary>
    private sealed class ActionChoice
    {
        public ActionChoice(AutomationRuleAction value, string text)
        {
            Value = value;
            Text = text;
        }

        public AutomationRuleAction Value { get; }
        public string Text { get; }
        public override string ToString() => Text;
    }

    private async void ToggleRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // A Tag that is missing or does not parse as a Guid makes the click do nothing.
        if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var id))
            return;
        var rule = _service.GetRules().FirstOrDefault(item => item.Id == id);
        if (rule is null) return;
        // Only turning a rule on without standard access asks for entitlement; turning it off
        // never prompts, and a declined prompt leaves the rule unchanged.
        if (!rule.IsEnabled && !_standardAccess && !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.AutomationRules, "automation_rules", "Enable Automation Rule"))
            return;
        // The flag is flipped on the object GetRules returned and then persisted, so the saved
        // rule is that same instance.
        rule.IsEnabled = !rule.IsEnabled;
        await _service.SaveRuleAsync(rule);
        Refresh();
        ShowStatus(InfoBarSeverity.Success, rule.IsEnabled ? "Rule enabled" : "Rule disabled", $"{rule.Name} is now {(rule.IsEnabled ? "active" : "off")}.");
    }

    private async void ConfigureRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var id))
            return;

        var rule = _service.GetRules().FirstOrDefault(item => item.Id == id);
        if (rule is null)
            return;

        // Configuring needs advanced access whether or not the rule is enabled.
        if (!_advancedAccess && !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.AdvancedAutomationRules, "advanced_automation_rules", "Customize Automation Rule"))
            return;

        var actionBox = new ComboBox { MinWidth = 340 };
        var allowedActions = GetAllowedActions(rule.Condition);
        foreach (var action in allowedActions)
            actionBox.Items.Add(new ActionChoice(action, FriendlyAction(action)));
        // IndexOf gives -1 when the stored action is not allowed for this condition, and Math.Max
        // turns that into 0, which is always NotifyOnly; for example, a PerformanceScoreDropPoints
        // rule holding ReviewStartup opens with "Notify only" selected.
        actionBox.SelectedIndex = Math.Max(0, Array.IndexOf(allowedActions, rule.Action));

        // The threshold header and range come from the condition, so each rule kind gets its own
        // limits.
        var thresholdBox = new NumberBox
        {
            Header = ThresholdHeader(rule.Condition),
            Value = rule.Threshold,
            Minimum = ThresholdMinimum(rule.Condition),
            Maximum = ThresholdMaximum(rule.Condition),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };

        var consecutiveBox = new NumberBox
        {
            Header = "Consecutive matches required",
            Value = rule.ConsecutiveMatchesRequired,
            Minimum = 1,
            Maximum = 5,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };

        var cooldownBox = new NumberBox
        {
            Header = "Cooldown hours after trigger",
            Value = rule.CooldownHours,
            Minimum = 1,
            Maximum = 168,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(thresholdBox);
        panel.Children.Add(consecutiveBox);
        panel.Children.Add(cooldownBox);
        panel.Children.Add(new TextBlock { Text = "Action", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(actionBox);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Configure {rule.Name}",
            Content = panel,
            PrimaryButtonText = "Save rule",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // Cancel, or no ActionChoice selected, returns before any field is written, so the rule
        // keeps every old value.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || actionBox.SelectedItem is not ActionChoice selected)
            return;

        // A cleared NumberBox reports NaN: the threshold then keeps its old value, while matches
        // fall back to 1 and cooldown to 24; other values are rounded, so 2.6 matches becomes 3.
        rule.Threshold = double.IsNaN(thresholdBox.Value) ? rule.Threshold : thresholdBox.Value;
        rule.ConsecutiveMatchesRequired = double.IsNaN(consecutiveBox.Value) ? 1 : (int)Math.Round(consecutiveBox.Value);
        rule.CooldownHours = double.IsNaN(cooldownBox.Value) ? 24 : (int)Math.Round(cooldownBox.Value);
        rule.Action = selected.Value;
        await _service.SaveRuleAsync(rule);
        Refresh();
        ShowStatus(InfoBarSeverity.Success, "Rule configuration saved", $"{rule.ThresholdText} • {rule.ActionText} • {rule.ConsecutiveMatchesRequired} match(es) • {rule.CooldownHours}h cooldown");
    }

    private async void EvaluateButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops overlapping evaluations, and the finally block turns it back
        // on even when evaluation throws.
        EvaluateButton.IsEnabled = false;
        ShowStatus(InfoBarSeverity.Informational, "Evaluating rules", "Collecting current evidence...");
        try
        {
            // Progress created here posts reports back to the UI thread, so the service's messages
            // can update the InfoBar while EvaluateAsync runs.
            var progress = new Progress<string>(message => StatusInfoBar.Message = message);
            var result = await _service.EvaluateAsync(_standardAccess, progress);
            Refresh();
            // When rules fire, at most three rule names are appended; with five triggers only the
            // first three appear after "Matched:".
            var summary = result.TriggeredRuleCount > 0
                ? $"{result.Summary} • Matched: {string.Join(", ", result.Triggers.Take(3).Select(item => item.RuleName))}"
                : result.Summary;
            ShowStatus(result.TriggeredRuleCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success, "Automation evaluation complete", summary);
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("AutomationRules.Evaluate", ex);
            ShowStatus(InfoBarSeverity.Error, "Automation evaluation failed", ex.Message);
        }
        finally
        {
            EvaluateButton.IsEnabled = true;
        }
    }

    private async void RuleWhyButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern needs the rule object itself in Tag, unlike the Guid tags used by
        // the toggle and configure buttons.
        if (sender is Button { Tag: AutomationRuleDefinition rule })
            await UniversalExplanationDialogService.ShowAsync(XamlRoot, UniversalExplanationService.Instance.FromAutomationRule(rule));
    }

    private async void TriggerWhyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AutomationRuleTriggerEntry trigger })
            await UniversalExplanationDialogService.ShowAsync(XamlRoot, UniversalExplanationService.Instance.FromAutomationTrigger(trigger));
    }

    private void OpenTriggerToolButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var id))
            return;
        // An id not found in this lookup makes the click do nothing.
        var trigger = _service.GetHistory(100).FirstOrDefault(item => item.Id == id);
        if (trigger is null)
            return;
        // Both cleanup actions open the same tool; NotifyOnly and any action not listed open
        // ActionCenter.
        var tool = trigger.Action switch
        {
            AutomationRuleAction.ReviewSafeCleanup or AutomationRuleAction.RunRecommendedSafeCleanup => "Cleanup",
            AutomationRuleAction.ReviewPerformanceBaseline => "PerformanceBaseline",
            AutomationRuleAction.ReviewStartup => "Startup",
            AutomationRuleAction.ReviewReliability => "SystemHealth",
            AutomationRuleAction.ReviewBackgroundApps => "BackgroundApps",
            _ => "ActionCenter"
        };
        // When MainWindow.Current is null the navigation is skipped without error.
        MainWindow.Current?.NavigateToAdvancedTool(tool);
    }

    private void RegressionButton_Click(object sender, RoutedEventArgs e)
    {
        // The harness runs on the UI thread; AllPassed picks the severity and whether the message
        // lists passed checks or failed ones.
        var result = _regression.Run();
        ShowStatus(result.AllPassed ? InfoBarSeverity.Success : InfoBarSeverity.Warning, result.AllPassed ? $"Regression passed {result.Summary}" : $"Regression review {result.Summary}", result.AllPassed ? string.Join(" • ", result.Passed) : $"Failed: {string.Join(", ", result.Failed)}");
    }

    /// <summary>
    /// Each list starts with NotifyOnly, which the index clamp in ConfigureRuleButton_Click relies
    /// on; a condition not listed here can only notify.
    /// </summary>
    private static AutomationRuleAction[] GetAllowedActions(AutomationRuleCondition condition) => condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent or AutomationRuleCondition.CleanupOpportunityBytes =>
            [AutomationRuleAction.NotifyOnly, AutomationRuleAction.ReviewSafeCleanup, AutomationRuleAction.RunRecommendedSafeCleanup],
        AutomationRuleCondition.PerformanceScoreDropPoints =>
            [AutomationRuleAction.NotifyOnly, AutomationRuleAction.ReviewPerformanceBaseline],
        AutomationRuleCondition.MemoryUsedPercent =>
            [AutomationRuleAction.NotifyOnly, AutomationRuleAction.ReviewBackgroundApps],
        AutomationRuleCondition.EnabledStartupItemCount =>
            [AutomationRuleAction.NotifyOnly, AutomationRuleAction.ReviewStartup],
        AutomationRuleCondition.ReliabilityIncidentCount =>
            [AutomationRuleAction.NotifyOnly, AutomationRuleAction.ReviewReliability],
        _ => [AutomationRuleAction.NotifyOnly]
    };

    /// <summary>
    /// Actions without a label fall back to the enum name.
    /// </summary>
    private static string FriendlyAction(AutomationRuleAction action) => action switch
    {
        AutomationRuleAction.NotifyOnly => "Notify only",
        AutomationRuleAction.ReviewSafeCleanup => "Review safe cleanup",
        AutomationRuleAction.RunRecommendedSafeCleanup => "Run recommended safe cleanup",
        AutomationRuleAction.ReviewPerformanceBaseline => "Review Performance Baseline",
        AutomationRuleAction.ReviewStartup => "Review Startup Manager",
        AutomationRuleAction.ReviewReliability => "Review Windows Reliability",
        AutomationRuleAction.ReviewBackgroundApps => "Review Background Apps",
        _ => action.ToString()
    };

    /// <summary>
    /// For CleanupOpportunityBytes the header speaks in GB, so the threshold is entered in
    /// gigabytes even though the condition name says bytes.
    /// </summary>
    private static string ThresholdHeader(AutomationRuleCondition condition) => condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent => "Trigger below free-space percent",
        AutomationRuleCondition.CleanupOpportunityBytes => "Trigger at safe-cleanup GB",
        AutomationRuleCondition.PerformanceScoreDropPoints => "Trigger at baseline score drop (points)",
        AutomationRuleCondition.MemoryUsedPercent => "Trigger at memory-used percent",
        AutomationRuleCondition.EnabledStartupItemCount => "Trigger at enabled startup item count",
        AutomationRuleCondition.ReliabilityIncidentCount => "Trigger at reliability incident count",
        _ => "Threshold"
    };

    /// <summary>
    /// Minimum and maximum are kept per condition in matching switches; for MemoryUsedPercent the
    /// box allows 50 to 99, and unlisted conditions get 0 to 100.
    /// </summary>
    private static double ThresholdMinimum(AutomationRuleCondition condition) => condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent => 5,
        AutomationRuleCondition.CleanupOpportunityBytes => 0.5,
        AutomationRuleCondition.PerformanceScoreDropPoints => 3,
        AutomationRuleCondition.MemoryUsedPercent => 50,
        AutomationRuleCondition.EnabledStartupItemCount => 3,
        AutomationRuleCondition.ReliabilityIncidentCount => 1,
        _ => 0
    };

    private static double ThresholdMaximum(AutomationRuleCondition condition) => condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent => 50,
        AutomationRuleCondition.CleanupOpportunityBytes => 100,
        AutomationRuleCondition.PerformanceScoreDropPoints => 50,
        AutomationRuleCondition.MemoryUsedPercent => 99,
        AutomationRuleCondition.EnabledStartupItemCount => 50,
        AutomationRuleCondition.ReliabilityIncidentCount => 20,
        _ => 100
    };

    /// <summary>
    /// All three fields are replaced and the bar reopened, so each call overwrites the previous
    /// status, including any progress message shown during evaluation.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusInfoBar.IsOpen = true;
        StatusInfoBar.Severity = severity;
        StatusInfoBar.Title = title;
        StatusInfoBar.Message = message;
    }
}
