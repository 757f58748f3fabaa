/*
 * Shows the Unified Action Center: summary counts, an overall status line and one card per open
 * action, all drawn from the shared UnifiedActionCenterProviderService singleton. On first load it
 * renders the provider's cached result at once and, if that result is stale or missing, fetches a
 * live one. The Refresh button forces a new fetch. RefreshLiveDataAsync is the only path to the
 * provider, and every result passes through RenderResult. Cards are built in code, and each card's
 * buttons carry their data in Tag for the click handlers to read back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class UnifiedActionCenterPage
{
    /// <summary>
    /// Shared singleton, so cached results survive navigating away from this page and back.
    /// </summary>
    private readonly UnifiedActionCenterProviderService _actionCenterProvider =
        UnifiedActionCenterProviderService.Instance;
    /// <summary>
    /// Token source for the refresh in progress; it is cleared in the finally block, so it is null
    /// whenever no refresh is running.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Blocks overlapping refreshes, since both Loaded and the Refresh button can start one.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Loaded can fire again when the page re-enters the visual tree, and this flag keeps that from
    /// re-rendering and re-fetching.
    /// </summary>
    private bool _hasLoaded;

    /// <summary>
    /// Static views of the provider's cache, readable without a page instance.
    /// </summary>
    public static UnifiedActionCenterResult? CachedResult => UnifiedActionCenterProviderService.Instance.CurrentResult;
    public static DateTimeOffset? CachedAt => UnifiedActionCenterProviderService.Instance.CachedAt;

    public UnifiedActionCenterPage()
    {
        InitializeComponent();
    }

    private async void UnifiedActionCenterPage_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        if (_hasLoaded)
            return;

        _hasLoaded = true;

        // A cached result is shown immediately, so the page is not blank while a live fetch runs.
        var cachedResult = _actionCenterProvider.CurrentResult;
        if (cachedResult is not null)
        {
            RenderResult(cachedResult);

            // A fresh cache needs no fetch at all.
            if (_actionCenterProvider.IsCurrentFresh)
                return;

            // Stale cache: the cached cards stay visible and only the timestamp line says a
            // background refresh is running.
            GeneratedAtText.Text =
                $"Showing cached results from " +
                $"{cachedResult.GeneratedAt.ToLocalTime():g}. " +
                "Refreshing in the background...";

            // preserveVisibleResult stops progress and cancel messages from overwriting the cached
            // view.
            await RefreshLiveDataAsync(preserveVisibleResult: true);
            return;
        }

        // No cache exists, so the page shows refresh status text while it waits.
        await RefreshLiveDataAsync(preserveVisibleResult: false);
    }

    private async void RefreshActionCenterButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // forceRefresh asks the provider to skip its freshness check; the other options keep their
        // default of false.
        await RefreshLiveDataAsync(forceRefresh: true);
    }

    private async Task RefreshLiveDataAsync(
        bool preserveVisibleResult = false,
        bool forceRefresh = false)
    {
        // A second call during a running refresh is ignored rather than queued, so a click during
        // the first load does nothing.
        if (_isRefreshing)
            return;

        _isRefreshing = true;
        // Disabled until the finally block re-enables it, whatever the outcome.
        RefreshActionCenterButton.IsEnabled = false;

        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();

        var cancellationToken = _cancellation.Token;

        try
        {
            if (!preserveVisibleResult)
            {
                OverallStatusText.Text = "Refreshing Action Center";
                GeneratedAtText.Text =
                    "Collecting current shared health and monitoring evidence...";
            }

            // Progress<T> raises its callback on the context captured here, the UI thread, so
            // setting the TextBlock is allowed; blank messages are skipped.
            var progress = new Progress<string>(message =>
            {
                if (!preserveVisibleResult &&
                    !string.IsNullOrWhiteSpace(message))
                {
                    GeneratedAtText.Text = message;
                }
            });
            var result =
                await _actionCenterProvider.GetCurrentAsync(
                    forceRefresh,
                    progress,
                    cancellationToken);

            RenderResult(result);
        }
        catch (OperationCanceledException)
        {
            // Cancel text appears only when it would not replace a visible cached view.
            if (!preserveVisibleResult || _actionCenterProvider.CurrentResult is null)
            {
                OverallStatusText.Text = "Action Center refresh canceled";
                GeneratedAtText.Text = "The previous Action Center refresh was canceled.";
            }
        }
        catch (Exception exception)
        {
            // A failed background refresh leaves the cached cards in place and adds the error, cut
            // to 160 characters, to the timestamp line.
            var cachedResult = _actionCenterProvider.CurrentResult;
            if (preserveVisibleResult && cachedResult is not null)
            {
                GeneratedAtText.Text =
                    $"Showing cached results from " +
                    $"{cachedResult.GeneratedAt.ToLocalTime():g}. " +
                    $"Background refresh failed: {LimitText(exception.Message, 160)}";
                return;
            }

            // With nothing cached to fall back on, the status itself shows the failure, with a
            // longer 240-character message.
            OverallStatusText.Text = "Action Center could not refresh";
            GeneratedAtText.Text = LimitText(exception.Message, 240);
        }
        finally
        {
            RefreshActionCenterButton.IsEnabled = true;
            _isRefreshing = false;

            // The source is released and nulled so the next refresh starts from a new one.
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    private static bool IsCacheFresh()
    {
        // Reports the provider's freshness flag.
        return UnifiedActionCenterProviderService.Instance.IsCurrentFresh;
    }

    public void RenderResult(UnifiedActionCenterResult result)
    {
        // A null result resets every counter and the panel to the empty-state text.
        if (result is null)
        {
            RenderEmpty();
            return;
        }

        // A result without a summary still renders, using a default summary object for the
        // counters.
        var summary = result.Summary ?? new UnifiedActionSummary();

        TotalCountText.Text = summary.TotalCount.ToString();
        CriticalCountText.Text = summary.CriticalCount.ToString();
        AttentionCountText.Text = summary.AttentionCount.ToString();
        ObserveCountText.Text = summary.ObserveCount.ToString();
        InformationCountText.Text = summary.InformationCount.ToString();

        // The badge counts OpenActions directly, not the summary totals.
        OpenCountBadgeText.Text = $"{result.OpenActions.Count} OPEN";
        OverallStatusText.Text = GetOverallStatus(result);
        GeneratedAtText.Text = $"Updated {result.GeneratedAt.ToLocalTime():g}";

        // Shows how many actions each source contributed, separated by bullets.
        SourceCoverageText.Text =
            $"Smart Scan {result.SmartScanActionCount} • " +
            $"Monitoring {result.MonitoringActionCount} • " +
            $"System Health {result.SystemHealthActionCount} • " +
            $"Driver Recommendations {result.DriverRecommendationActionCount}";

        RenderOpenActions(result);
    }

    private void RenderOpenActions(UnifiedActionCenterResult result)
    {
        // The panel is cleared first, so repeated renders replace the cards instead of adding to
        // them.
        OpenActionsPanel.Children.Clear();

        foreach (var action in result.OpenActions)
        {
            OpenActionsPanel.Children.Add(BuildActionCard(action));
        }

        // An empty list gets a green success bar instead of a blank panel.
        if (result.OpenActions.Count == 0)
        {
            OpenActionsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Success,
                Title = "No open actions",
                Message = "GalnoNor does not currently have an open Unified Action Center item to review."
            });
        }
    }

    private async void ActionWhyButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The Tag set in BuildActionCard holds the item; anything else is ignored.
        if (sender is not Button button ||
            button.Tag is not UnifiedActionItem action)
        {
            return;
        }

        await UniversalExplanationDialogService.ShowAsync(
            XamlRoot,
            UniversalExplanationService.Instance.FromUnifiedAction(action));
    }

    /// <summary>
    /// Each card has a header grid (title in the star column, severity badge in the auto column 1),
    /// optional summary and meta lines, and a right-aligned button row.
    /// </summary>
    private Border BuildActionCard(UnifiedActionItem action)
    {
        var panel = new StackPanel
        {
            Spacing = 7
        };

        var header = new Grid
        {
            ColumnSpacing = 12
        };

        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        var title = new TextBlock
        {
            Text = action.Title,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GetResourceBrush("RfText")
        };
        header.Children.Add(title);

        var severityBadge = new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            BorderBrush = GetResourceBrush("RfBorder"),
            Background = GetResourceBrush("RfCardAlt"),
            Child = new TextBlock
            {
                Text = GetSeverityText(action.Severity),
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = GetResourceBrush("RfBlue")
            }
        };
        Grid.SetColumn(severityBadge, 1);
        header.Children.Add(severityBadge);

        panel.Children.Add(header);

        // Blank summaries and meta text add no empty TextBlocks.
        if (!string.IsNullOrWhiteSpace(action.Summary))
        {
            panel.Children.Add(new TextBlock
            {
                Text = action.Summary,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetResourceBrush("RfMuted")
            });
        }

        var meta = BuildMetaText(action);
        if (!string.IsNullOrWhiteSpace(meta))
        {
            panel.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetResourceBrush("RfMuted")
            });
        }

        var actions = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        // The whole item goes in Tag so the explanation dialog can be built from it.
        var whyButton = new Button
        {
            Content = "Why? + Evidence",
            Tag = action,
            Padding = new Thickness(14, 7, 14, 7)
        };

        whyButton.Click += ActionWhyButton_Click;

        actions.Children.Add(whyButton);

        // A Review button is added only for actionable items that name a target; its Tag is the
        // trimmed target string, not the item.
        if (action.IsActionable &&
            !string.IsNullOrWhiteSpace(action.ReviewTarget))
        {
            var reviewButton = new Button
            {
                Content = string.IsNullOrWhiteSpace(action.ActionLabel)
                    ? "Review"
                    : action.ActionLabel.Trim(),
                Tag = action.ReviewTarget.Trim(),
                Padding = new Thickness(14, 7, 14, 7)
            };
            reviewButton.Click += ActionReviewButton_Click;
            actions.Children.Add(reviewButton);
        }

        panel.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            Background = GetResourceBrush("RfCardAlt"),
            BorderBrush = GetResourceBrush("RfBorder"),
            BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    private void ActionReviewButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // A blank or missing string Tag leaves navigation untouched.
        if (sender is not Button button ||
            button.Tag is not string reviewTarget ||
            string.IsNullOrWhiteSpace(reviewTarget))
        {
            return;
        }

        var destination = NormalizeReviewTarget(reviewTarget);

        // If no main window is current, nothing happens.
        MainWindow.Current?.NavigateToSmartScanReviewTarget(destination);
    }

    private static string NormalizeReviewTarget(string reviewTarget)
    {
        // Maps source-style target names to the destination names used for navigation. Example: "
        // Driver Recommendation " trims to "Driver Recommendation" and becomes "Driver & Update
        // Health". An unknown value such as "Privacy" is passed through trimmed.
        var trimmed = reviewTarget.Trim();

        return trimmed switch
        {
            "Monitoring" => "Monitoring Center",
            "Driver Updates" => "Driver & Update Health",
            "Driver Recommendation" => "Driver & Update Health",
            "SystemHealth" => "System Health",
            "ScheduledScans" => "Scheduled Scans",
            _ => trimmed
        };
    }

    private void RenderEmpty()
    {
        TotalCountText.Text = "0";
        CriticalCountText.Text = "0";
        AttentionCountText.Text = "0";
        ObserveCountText.Text = "0";
        InformationCountText.Text = "0";
        OpenCountBadgeText.Text = "0 OPEN";
        OverallStatusText.Text = "No Action Center data yet";
        GeneratedAtText.Text = "Open Action Center or click Refresh to collect current data.";
        SourceCoverageText.Text =
            "Smart Scan 0 • Monitoring 0 • System Health 0 • Driver Recommendations 0";

        // This text is shown only before data exists; an empty result instead gets the "No open
        // actions" bar.
        OpenActionsPanel.Children.Clear();
        OpenActionsPanel.Children.Add(new TextBlock
        {
            Text = "No unified actions are loaded yet.",
            FontSize = 13,
            Foreground = GetResourceBrush("RfMuted"),
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// The highest severity among open actions decides the status. Example: one Observe and two
    /// Information items give "Review recommended". Only Information items give "Information
    /// available", and an empty list gives "No open actions".
    /// </summary>
    private static string GetOverallStatus(UnifiedActionCenterResult result)
    {
        if (result.OpenActions.Any(action =>
            action.Severity == UnifiedActionSeverity.Critical))
        {
            return "Critical action needs review";
        }

        if (result.OpenActions.Any(action =>
            action.Severity == UnifiedActionSeverity.Attention))
        {
            return "Attention needed";
        }

        if (result.OpenActions.Any(action =>
            action.Severity == UnifiedActionSeverity.Observe))
        {
            return "Review recommended";
        }

        return result.OpenActions.Count == 0
            ? "No open actions"
            : "Information available";
    }

    private static string GetSeverityText(UnifiedActionSeverity severity)
    {
        // Any severity outside the three named ones, including future values, shows as INFO.
        return severity switch
        {
            UnifiedActionSeverity.Critical => "CRITICAL",
            UnifiedActionSeverity.Attention => "ATTENTION",
            UnifiedActionSeverity.Observe => "OBSERVE",
            _ => "INFO"
        };
    }

    private static string BuildMetaText(UnifiedActionItem action)
    {
        var source = action.Source.ToString();
        var state = action.State.ToString();
        // Prefers UpdatedAt, then EvidenceAt, then CreatedAt. Example: UpdatedAt null and
        // EvidenceAt set shows the evidence time, in local short format.
        var timestamp = action.UpdatedAt ?? action.EvidenceAt ?? action.CreatedAt;

        return $"{source} • {state} • {timestamp.ToLocalTime():g}";
    }

    private Brush GetResourceBrush(string key)
    {
        // A key missing from the page's resources, or not a brush, falls back to the application's
        // primary text brush.
        if (Resources.TryGetValue(key, out var value) &&
            value is Brush brush)
        {
            return brush;
        }

        return (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"];
    }

    private static string LimitText(string? value, int maxLength)
    {
        // Null or whitespace messages get a placeholder so the status line never goes blank.
        var normalized = string.IsNullOrWhiteSpace(value)
            ? "No additional error information was returned."
            : value.Trim();

        // Example: a 300-character message with maxLength 240 keeps the first 240 characters plus
        // "...", 243 in all. Text at or under the limit is returned trimmed and unchanged.
        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength] + "...";
    }
}
