/*
 * Builds and shows two modal dialogs on the Performance page: an upgrade prompt for Live Monitor
 * and a read-only detail view for one process. The upgrade prompt evaluates the monitoring
 * entitlement, fills a fixed panel with text, and sends the page's Frame to UpgradePage if the
 * primary button is chosen. The detail dialog awaits three analysis services, lays out cards and a
 * two-column grid, and adds optional sections based on flags in those results. Both dialogs use
 * the page's XamlRoot and the shared branding helper. They therefore assume the page is already in
 * the visual tree when called.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Helpers;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// The dialog text is the same whatever the entitlement says. The entitlement result only adds
    /// an optional trailing message, and the method never checks whether the feature is actually
    /// unlocked.
    /// </summary>
    private async Task ShowLiveMonitoringUpgradeAsync()
    {
        // Only UpgradeMessage is read from this result, at the blank check further down.
        FeatureEntitlement entitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);

        StackPanel panel = new()
        {
            Spacing = 10
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Live Monitor is available with GalnoNor Plus.",
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = "GalnoNor Free still includes manual Performance refreshes and read-only performance analysis. Plus and Pro unlock continuous current-session monitoring so GalnoNor can keep sampling while Live Monitor is running.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "PLUS feature",
            Message = "Live Monitor remains read-only. It does not change process priority, power settings, services, registry values, or Windows configuration."
        });

        // Null, empty or whitespace messages are skipped. This avoids adding an empty TextBlock
        // that would still take up a 10-pixel spacing gap at the bottom of the panel.
        if (!string.IsNullOrWhiteSpace(entitlement.UpgradeMessage))
        {
            panel.Children.Add(new TextBlock
            {
                Text = entitlement.UpgradeMessage,
                Opacity = 0.6,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // With DefaultButton set to None, neither button gets the default accent styling.
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Monitoring / Alerts • PLUS",
            Content = panel,
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.None
        };

        // Branding is applied before ShowAsync, so the dialog first appears already styled.
        ApplyGalnoNorPerformanceDialogBranding(dialog);

        ContentDialogResult result = await dialog.ShowAsync();

        // Close and other dismissals return None. Only a click on View Plans reaches the
        // navigation.
        if (result == ContentDialogResult.Primary)
        {
            // If the page is not hosted in a Frame, the null-conditional call skips navigation
            // silently. The "performance" argument is handed to UpgradePage as its navigation
            // parameter.
            Frame?.Navigate(typeof(UpgradePage), "performance");
        }
    }

    /// <summary>
    /// listContext is shown verbatim in the "Found In" grid cell, so callers decide how the source
    /// list is labelled.
    /// </summary>
    private async Task DetailProcessAsync(PerformanceProcessSnapshot process, string listContext)
    {
        // The three analyses run one after another, not concurrently. The dialog appears only
        // after all three complete. An exception from any of them propagates, and no dialog is
        // shown.
        ProcessIntelligenceResult intelligence =
            await _processIntelligenceService.AnalyzeAsync(process.ProcessId, process.Name);

        ProcessRelationshipResult relationship =
            await _processRelationshipService.AnalyzeAsync(process.ProcessId, process.Name);

        // This reads the page field _latestSnapshot at call time. If a refresh has replaced it
        // since the process was picked, the aggregate is computed against the newer snapshot.
        ProcessAggregateImpactResult aggregateImpact =
            await _processAggregateImpactService.AnalyzeAsync(_latestSnapshot, process);

        var panel = new StackPanel
        {
            Spacing = 12
        };

        panel.Children.Add(new TextBlock
        {
            Text = process.Name,
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.WrapWholeWords
        });

        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Read-only inspection",
            Message = "These values describe the current selected process. GalnoNor reads process metadata only and does not modify CPU priority, affinity, memory, or Windows configuration."
        });

        panel.Children.Add(new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(AppTheme.Card),
            BorderBrush = new SolidColorBrush(AppTheme.CardBorder),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // Each of the three intelligence strings passes through
                        // NormalizeDisplayText before it is prefixed with its label.
                        Text = $"What users see: {NormalizeDisplayText(intelligence.UserImpact)}",
                        TextWrapping = TextWrapping.WrapWholeWords
                    },
                    new TextBlock
                    {
                        Text = $"What GalnoNor sees: {NormalizeDisplayText(intelligence.GalnoNorView)}",
                        TextWrapping = TextWrapping.WrapWholeWords,
                        Opacity = 0.82
                    },
                    new TextBlock
                    {
                        Text = $"Suggested action: {NormalizeDisplayText(intelligence.Action)}",
                        TextWrapping = TextWrapping.WrapWholeWords,
                        Opacity = 0.82
                    }
                }
            }
        });

        // This alias points to the same collection as panel.Children, so the grid and later
        // sections land after the two cards above.
        UIElementCollection detailChildren = panel.Children;
        // Cells are placed by (row, column) across two equal star columns. For example, Memory
        // sits at (1, 0) beside Private Memory at (1, 1). Found In at (5, 0) leaves column 1 of
        // row 5 empty.
        Grid detailGrid = new() { ColumnSpacing = 16, RowSpacing = 10 };

        detailGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        detailGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        // The PID is always present on the snapshot, so it is formatted directly with no fallback.
        AddDetailRow(detailGrid, 0, 0, "PID", process.ProcessId.ToString());
        AddDetailRow(detailGrid, 0, 1, "Classification", intelligence.ClassificationText);
        AddDetailRow(detailGrid, 1, 0, "Memory", FormatMemory(process.MemoryBytes));
        AddDetailRow(detailGrid, 1, 1, "Private Memory", FormatMemory(process.PrivateMemoryBytes));
        AddDetailRow(detailGrid, 2, 0, "Virtual Memory", FormatMemory(process.VirtualMemoryBytes));
        // Thread, handle and base-priority counts are nullable. A null value shows "Not available"
        // instead of an empty cell.
        AddDetailRow(detailGrid, 2, 1, "Threads", process.ThreadCount?.ToString() ?? "Not available");
        AddDetailRow(detailGrid, 3, 0, "Handles", process.HandleCount?.ToString() ?? "Not available");
        AddDetailRow(detailGrid, 3, 1, "Total CPU", FormatCpuSeconds(process.TotalCpuSeconds));
        AddDetailRow(detailGrid, 4, 0, "Priority Class", process.PriorityClassLabel);
        AddDetailRow(detailGrid, 4, 1, "Base Priority", process.BasePriority?.ToString() ?? "Not available");
        AddDetailRow(detailGrid, 5, 0, "Found In", listContext);

        // The grid is added after all eleven cells are placed, so it joins the panel fully
        // populated.
        detailChildren.Add(detailGrid);

        // If there are any limitations, they are joined with "; ". For example, the entries "A"
        // and "B" render as "Process intelligence not available: A; B". An empty list adds
        // nothing.
        if (intelligence.Limitations.Any())
        {
            detailChildren.Add(new TextBlock
            {
                Text = $"Process intelligence not available: {string.Join("; ", intelligence.Limitations)}",
                Opacity = 0.78,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }

        // The related-group card appears only when the relationship service reports relationships.
        // It shows the pattern and summary joined by a colon, for example "Pattern: Summary".
        if (relationship.HasRelationships)
        {
            detailChildren.Add(new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(AppTheme.Card),
                BorderBrush = new SolidColorBrush(AppTheme.CardBorder),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Related group",
                            FontSize = 18,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                        },
                        new TextBlock
                        {
                            Text = $"{relationship.PatternText}: {relationship.SummaryText}",
                            TextWrapping = TextWrapping.WrapWholeWords,
                            Opacity = 0.82
                        },
                        new TextBlock
                        {
                            Text = "Grouping is read-only and local. GalnoNor does not terminate, combine, or change related applications automatically.",
                            Opacity = 0.62,
                            TextWrapping = TextWrapping.WrapWholeWords,
                            FontSize = 12
                        }
                    }
                }
            });
        }

        // The combined-impact card appears only for a meaningful aggregate, that is when the
        // same-name family or the process tree holds more than the selected process.
        if (aggregateImpact.HasMeaningfulAggregate)
        {
            // This card reuses the same Card and CardBorder brushes as the other cards. Its third
            // line shows the same-name family's count text, and its last line shows the service's
            // coverage note.
            detailChildren.Add(new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(AppTheme.Card),
                BorderBrush = new SolidColorBrush(AppTheme.CardBorder),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Related app impact",
                            FontSize = 18,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                        },
                        new TextBlock
                        {
                            Text = $"{aggregateImpact.ProcessName}: {aggregateImpact.SummaryText}",
                            TextWrapping = TextWrapping.WrapWholeWords,
                            Opacity = 0.82
                        },
                        new TextBlock
                        {
                            Text = $"Matched members: {aggregateImpact.SameNameFamily.CountText}",
                            TextWrapping = TextWrapping.WrapWholeWords,
                            Opacity = 0.62,
                            FontSize = 12
                        },
                        new TextBlock
                        {
                            Text = aggregateImpact.CoverageNote,
                            TextWrapping = TextWrapping.WrapWholeWords,
                            Opacity = 0.62,
                            FontSize = 12
                        }
                    }
                }
            });
        }

        // The dialog has only a Close button, marked as the default. It has no primary action.
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Process detail",
            Content = panel,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);
        // The result is discarded because closing is the only possible outcome. Awaiting still
        // keeps the method pending until the dialog is dismissed.
        _ = await dialog.ShowAsync();
    }
}
