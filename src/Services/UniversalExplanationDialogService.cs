/*
 * Builds and shows a modal explanation dialog for a UniversalExplanation, and defines the
 * pass/fail tally used by the explanation regression checks. ShowAsync stacks the found/why
 * sections, an evidence expander, the recommendation, a two-column risk and expected-result row,
 * and a recovery expander, then awaits a ContentDialog. The user's experience mode decides whether
 * the evidence and recovery expanders start open and whether the recovery header names the undo
 * text.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using Windows.UI;

namespace GalnoNor.Optimizer.Services;

public static class UniversalExplanationDialogService
{
    public static async Task ShowAsync(
        XamlRoot xamlRoot,
        UniversalExplanation explanation)
    {
        // Advanced mode opens the evidence and recovery expanders at once. Other modes leave them
        // collapsed behind "View details" and "Recovery options" headers.
        var isAdvanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;
        var content = new StackPanel { Spacing = 12, MaxWidth = 700 };

        AddSection(content, "What happened", explanation.WhatWeFound);
        AddSection(content, "Why it matters", explanation.WhyItMatters);

        var evidence = new Expander
        {
            Header = isAdvanced ? "Evidence" : "Evidence • View details",
            IsExpanded = isAdvanced
        };

        var evidenceStack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        evidenceStack.Children.Add(new TextBlock
        {
            Text = "Source: " + explanation.EvidenceSource,
            TextWrapping = TextWrapping.Wrap
        });
        evidenceStack.Children.Add(new TextBlock
        {
            Text = explanation.EvidenceTimeText,
            Opacity = 0.72
        });

        // Every evidence line becomes its own wrapped bullet under the source and time lines.
        foreach (var line in explanation.EvidenceLines)
        {
            evidenceStack.Children.Add(new TextBlock
            {
                Text = "• " + line,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.82
            });
        }

        // When there are no evidence lines, a placeholder sentence takes their place so the
        // expanded panel is not left with only the source and time.
        if (explanation.EvidenceLines.Count == 0)
        {
            evidenceStack.Children.Add(new TextBlock
            {
                Text = "No additional measured evidence was recorded for this item.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72
            });
        }

        evidence.Content = evidenceStack;
        content.Children.Add(evidence);

        AddSection(content, "Recommended action", explanation.Recommendation);

        // Two equal star columns split the width evenly. The risk card stays in column 0 by
        // default, and the expected-result card is moved to column 1.
        var tradeoffs = new Grid { ColumnSpacing = 18 };
        tradeoffs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tradeoffs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tradeoffs.Children.Add(BuildStatus("Risk", explanation.RiskText, explanation.RiskDetail));
        // The expected-result card always shows the same fixed status line and uses ExpectedResult
        // as its detail text.
        var expected = BuildStatus(
            "Expected result",
            "What GalnoNor will verify",
            explanation.ExpectedResult);
        Grid.SetColumn(expected, 1);
        tradeoffs.Children.Add(expected);
        content.Children.Add(tradeoffs);

        var recovery = new Expander
        {
            Header = isAdvanced ? "Recovery • " + explanation.UndoText : "Recovery options",
            IsExpanded = isAdvanced,
            Content = new TextBlock
            {
                Text = explanation.UndoDetail,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.82,
                Margin = new Thickness(0, 8, 0, 0)
            }
        };
        content.Children.Add(recovery);

        // A WinUI 3 ContentDialog needs its XamlRoot set from the caller's visual tree before it
        // can be shown. The dialog offers only a Close button, which is also the default.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = explanation.Title,
            Content = content,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();
    }

    private static void AddSection(StackPanel parent, string heading, string value)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(new TextBlock
        {
            Text = heading,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.84
        });
        parent.Children.Add(stack);
    }

    /// <summary>
    /// Returns a bordered card with a bold heading, a bold status line and a smaller wrapped detail
    /// line.
    /// </summary>
    private static Border BuildStatus(string heading, string status, string detail)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(new TextBlock
        {
            Text = heading,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = status,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = detail,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.76,
            FontSize = 12
        });

        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 38, 67, 87)),
            Child = stack
        };
    }
}

/// <summary>
/// Collects check names into a passed or a failed list. AllPassed is true whenever nothing failed,
/// including when no checks ran. Summary reads as passed over total, for example "16/17".
/// </summary>
public sealed class UniversalExplanationRegressionResult
{
    public List<string> Passed { get; } = [];
    public List<string> Failed { get; } = [];

    public bool AllPassed => Failed.Count == 0;
    public int TotalCount => Passed.Count + Failed.Count;
    public string Summary => $"{Passed.Count}/{TotalCount}";
}
