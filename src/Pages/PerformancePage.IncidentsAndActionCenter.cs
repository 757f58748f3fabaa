/*
 * Renders the Performance page's incident area and its pressure recommendations. This covers a
 * card for the active or latest sustained-pressure incident, 7- and 30-day analytics, an action
 * center for a recurring app family, and a code-built incident history dialog. Control runs from
 * RenderIncidentInsights through one analytics result into RenderActionCenter. That method first
 * shows a recommendation built without process intelligence, then starts an async analysis of the
 * representative process and re-renders when the result still matches. The fields
 * _actionCenterProcess, the cached intelligence with its PID and name, a loading flag and a
 * request counter are shared. Bumping the counter makes any in-flight result stale, and the button
 * handlers act on whatever process the last render selected.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Helpers;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Windows.UI;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// Prefers the active incident and falls back to the most recent one, so the card keeps showing
    /// a recovered incident after the pressure has ended.
    /// </summary>
    private void RenderIncidentSummary()
    {
        var incident = _incidentService.GetActiveIncident() ??
                       _incidentService.GetLatestIncident();

        // With no incident at all, every field and the info bar are overwritten with placeholder
        // text, so nothing from an earlier render stays on screen.
        if (incident is null)
        {
            IncidentStatusText.Text = "No incident recorded";
            IncidentTimeText.Text = "Sustained pressure has not been recorded yet.";
            IncidentPressureText.Text = "—";
            IncidentPeakText.Text = "No sustained event yet.";
            IncidentContributorText.Text = "Not recorded";
            IncidentContributorDetailText.Text = "Contributor data appears only when recurring evidence is available.";
            IncidentInfoBar.Severity = InfoBarSeverity.Informational;
            IncidentInfoBar.Title = "No performance incident recorded";
            IncidentInfoBar.Message = "GalnoNor creates an incident only after sustained CPU or memory pressure is confirmed.";
            return;
        }

        // One duration value feeds both time lines, so the elapsed time shown for an active
        // incident and the total shown for a recovered one come from the same GetDuration call.
        var duration = PerformanceIncidentService.GetDuration(incident);
        var active = incident.State == PerformanceIncidentState.Active;

        IncidentStatusText.Text = active ? "Active incident" : "Recovered";
        // The "g" format is the current culture's short date and time. An active incident shows
        // only its start and elapsed time, while a recovered one adds RecoveredAt as well.
        IncidentTimeText.Text = active
            ? $"Started {incident.StartedAt:g} • active {PerformanceIncidentService.FormatDuration(duration)}"
            : $"Started {incident.StartedAt:g} • recovered {incident.RecoveredAt:g} • duration {PerformanceIncidentService.FormatDuration(duration)}";
        // A blank or whitespace trigger resource falls back to a generic label rather than leaving
        // the field empty.
        IncidentPressureText.Text = string.IsNullOrWhiteSpace(incident.TriggerResource)
            ? "Performance"
            : incident.TriggerResource;
        IncidentPeakText.Text =
            $"Peak CPU {incident.PeakSystemCpuPercent:0.0}% • " +
            $"Peak memory {incident.PeakMemoryUsedPercent:0.0}% • " +
            $"Peak process I/O {PerformanceMonitorService.FormatBytesPerSecond(incident.PeakProcessIoBytesPerSecond)}";

        // Without a contributor name, the family CPU and RAM peaks are not shown, because they
        // would describe no identified family.
        if (string.IsNullOrWhiteSpace(incident.ContributorName))
        {
            IncidentContributorText.Text = "Not identified";
            IncidentContributorDetailText.Text =
                "No recurring likely app family was recorded for this incident.";
        }
        else
        {
            IncidentContributorText.Text = incident.ContributorName;
            IncidentContributorDetailText.Text =
                $"Peak family CPU {incident.PeakContributorCpuPercent:0.0}% • " +
                $"Peak family RAM {incident.PeakContributorMemoryPercent:0.0}%";
        }

        // Warning while active and Success once recovered. The message uses the recovery summary
        // only when the incident is recovered and that summary is not blank, otherwise the trigger
        // summary.
        IncidentInfoBar.Severity = active
            ? InfoBarSeverity.Warning
            : InfoBarSeverity.Success;
        IncidentInfoBar.Title = active
            ? "Sustained performance incident active"
            : "Performance incident recovered";
        IncidentInfoBar.Message = active
            ? incident.TriggerSummary
            : string.IsNullOrWhiteSpace(incident.RecoverySummary)
                ? incident.TriggerSummary
                : incident.RecoverySummary;
    }

    /// <summary>
    /// Analyzes the full incident list on every call and passes that same analytics result to
    /// RenderActionCenter, so both sections describe one consistent view of the history.
    /// </summary>
    private void RenderIncidentInsights()
    {
        var analytics = _incidentAnalyticsService.Analyze(_incidentService.GetIncidents());

        Incident7DayCountText.Text = analytics.IncidentsLast7Days.ToString();
        Incident7DayDetailText.Text =
            $"{PerformanceIncidentService.FormatDuration(analytics.TotalDurationLast7Days)} sustained pressure time";

        Incident30DayCountText.Text = analytics.IncidentsLast30Days.ToString();
        // With zero incidents in 30 days, a sentence replaces the total and average durations. For
        // example, two incidents totaling 40 minutes would show the total and a 20-minute average
        // as formatted by FormatDuration.
        Incident30DayDetailText.Text = analytics.IncidentsLast30Days == 0
            ? "No incidents in the last 30 days."
            : $"{PerformanceIncidentService.FormatDuration(analytics.TotalDurationLast30Days)} total • avg {PerformanceIncidentService.FormatDuration(analytics.AverageDurationLast30Days)}";

        if (string.IsNullOrWhiteSpace(analytics.MostFrequentContributorName))
        {
            IncidentTopContributorText.Text = "None";
            IncidentTopContributorDetailText.Text = "No contributor history in the last 30 days.";
        }
        else
        {
            IncidentTopContributorText.Text = analytics.MostFrequentContributorName;
            // Two is the recurring threshold: a count of 3 reads "3 incidents in 30 days •
            // recurring", and any count below 2 takes the "not recurring yet" text.
            IncidentTopContributorDetailText.Text = analytics.MostFrequentContributorCount30Days >= 2
                ? $"{analytics.MostFrequentContributorCount30Days} incidents in 30 days • recurring"
                : "1 incident in 30 days • not recurring yet";
        }

        // A null HighestCpuPeakAt marks that no peak exists, so neither the CPU nor the memory
        // peak percentage is shown.
        if (analytics.HighestCpuPeakAt is null)
        {
            IncidentHighestCpuText.Text = "—";
            IncidentHighestCpuDetailText.Text = "No incident peak recorded.";
        }
        else
        {
            IncidentHighestCpuText.Text = $"{analytics.HighestCpuPeakPercent:0.0}%";
            IncidentHighestCpuDetailText.Text =
                $"Recorded {analytics.HighestCpuPeakAt:g} • " +
                $"highest memory peak {analytics.HighestMemoryPeakPercent:0.0}%";
        }

        // The pattern bar is always opened. Its severity is Warning for a recurring contributor,
        // Informational when there were no incidents in 30 days, and Success when incidents
        // happened but none recur.
        IncidentPatternInfoBar.IsOpen = true;
        IncidentPatternInfoBar.Title = analytics.PatternTitle;
        IncidentPatternInfoBar.Message = analytics.PatternDetail;
        IncidentPatternInfoBar.Severity = analytics.HasRecurringContributor
            ? InfoBarSeverity.Warning
            : analytics.IncidentsLast30Days == 0
                ? InfoBarSeverity.Informational
                : InfoBarSeverity.Success;

        // Runs after the insight fields are written and reuses the analytics just computed instead
        // of analyzing again.
        RenderActionCenter(analytics);
    }

    /// <summary>
    /// Builds the action-center summary from analytics, the incident list and the latest snapshot,
    /// then fills the cards, picks a recommendation and manages the async intelligence request.
    /// </summary>
    private void RenderActionCenter(
        PerformanceIncidentAnalyticsSummary analytics)
    {
        var actionCenter = _actionCenterService.Build(
            analytics,
            _incidentService.GetIncidents(),
            _latestSnapshot);

        // Cleared before anything else so a process chosen by an earlier render cannot enable
        // buttons or match cached intelligence when this render finds none.
        _actionCenterProcess = null;

        // Without a recurring issue, the method fills placeholders, drops any intelligence state,
        // renders a recommendation built with null intelligence and returns.
        if (!actionCenter.HasRecurringIssue)
        {
            ActionCenterContributorText.Text = "None";
            ActionCenterContributorDetailText.Text =
                "No app family has met the recurring-incident threshold.";

            // Simple pluralization: 1 gives "1 incident", while 0 or 2 give "0 incidents" and "2
            // incidents".
            ActionCenterFrequencyText.Text =
                $"{analytics.IncidentsLast30Days} incident" +
                (analytics.IncidentsLast30Days == 1 ? string.Empty : "s");
            ActionCenterFrequencyDetailText.Text =
                analytics.IncidentsLast30Days == 0
                    ? "No sustained pressure time in the last 30 days."
                    : $"{PerformanceIncidentService.FormatDuration(analytics.TotalDurationLast30Days)} total incident time";

            ActionCenterImpactText.Text = "—";
            ActionCenterImpactDetailText.Text = "No recurring family impact recorded.";

            ActionCenterCurrentStateText.Text = "Not tracked";
            ActionCenterCurrentStateDetailText.Text =
                "Safe actions become available after a recurring app-family pattern is identified.";

            ActionCenterInfoBar.Severity = InfoBarSeverity.Informational;
            ActionCenterInfoBar.Title = actionCenter.StatusTitle;
            ActionCenterInfoBar.Message = actionCenter.StatusDetail;

            // Bumps the request counter so an analysis still running for an earlier representative
            // process is discarded when it completes.
            ResetActionCenterIntelligence();

            var idleRecommendation = _actionRecommendationService.Build(
                actionCenter,
                intelligence: null);

            RenderActionCenterRecommendation(
                idleRecommendation,
                actionCenter);

            return;
        }

        ActionCenterContributorText.Text = actionCenter.ContributorName;
        ActionCenterContributorDetailText.Text =
            actionCenter.LastIncidentAt.HasValue
                ? $"Last incident {actionCenter.LastIncidentAt:g}"
                : "Recurring likely contributor.";

        ActionCenterFrequencyText.Text =
            $"{actionCenter.IncidentCount30Days} incidents";
        ActionCenterFrequencyDetailText.Text =
            PerformanceIncidentService.FormatDuration(actionCenter.TotalDuration30Days) +
            " total sustained-pressure time";

        ActionCenterImpactText.Text =
            $"{actionCenter.HighestFamilyCpuPercent:0.0}% CPU";
        ActionCenterImpactDetailText.Text =
            $"Highest family CPU • peak family RAM {actionCenter.HighestFamilyMemoryPercent:0.0}%";

        // When the family is currently observed, the representative PID is looked up in the latest
        // snapshot. The result stays null if there is no snapshot or the PID is absent, which
        // disables the process buttons and skips the intelligence refresh.
        if (actionCenter.ContributorCurrentlyObserved)
        {
            ActionCenterCurrentStateText.Text =
                $"{actionCenter.CurrentObservedInstanceCount} observed";
            ActionCenterCurrentStateDetailText.Text =
                $"Representative PID {actionCenter.RepresentativeProcessId} • " +
                $"{actionCenter.RepresentativeCpuPercent:0.0}% CPU • " +
                $"{PerformanceMonitorService.FormatBytes(actionCenter.RepresentativeMemoryBytes)} memory";

            _actionCenterProcess = _latestSnapshot?.AllProcesses.FirstOrDefault(process =>
                process.ProcessId == actionCenter.RepresentativeProcessId);
        }
        else
        {
            ActionCenterCurrentStateText.Text = "Not currently observed";
            ActionCenterCurrentStateDetailText.Text =
                "Historical recurring issue remains available for review.";
        }

        ActionCenterInfoBar.Severity = InfoBarSeverity.Warning;
        ActionCenterInfoBar.Title = actionCenter.StatusTitle;
        ActionCenterInfoBar.Message = actionCenter.StatusDetail;

        // Cached intelligence is reused only when both PID and name (case-insensitive) match the
        // current process. A PID alone can be reused by a different program after the original
        // exits.
        if (_actionCenterIntelligence is not null &&
            _actionCenterProcess is not null &&
            _actionCenterIntelligenceProcessId == _actionCenterProcess.ProcessId &&
            _actionCenterIntelligenceProcessName.Equals(
                _actionCenterProcess.Name,
                StringComparison.OrdinalIgnoreCase))
        {
            // With matching cached intelligence, the full recommendation renders at once and no
            // new analysis starts.
            var recommendation = _actionRecommendationService.Build(
                actionCenter,
                _actionCenterIntelligence);

            RenderActionCenterRecommendation(
                recommendation,
                actionCenter);
            return;
        }

        // Otherwise a baseline recommendation without intelligence is shown immediately. The
        // refresh below replaces it when its analysis finishes for the same process.
        var loadingRecommendation = _actionRecommendationService.Build(
            actionCenter,
            intelligence: null);

        RenderActionCenterRecommendation(
            loadingRecommendation,
            actionCenter);

        // With no representative process, resetting invalidates any request for a previous process
        // and clears the cached identity.
        if (_actionCenterProcess is not null)
        {
            BeginActionCenterIntelligenceRefresh(
                _actionCenterProcess.ProcessId,
                _actionCenterProcess.Name);
        }
        else
        {
            ResetActionCenterIntelligence();
        }
    }

    /// <summary>
    /// Writes the recommendation text, then enables each button only when the recommendation
    /// suggests it and the needed target exists. This is called both from the synchronous render
    /// and from the async refresh.
    /// </summary>
    private void RenderActionCenterRecommendation(
        PerformanceActionRecommendation recommendation,
        PerformanceActionCenterSummary actionCenter)
    {
        ActionCenterAppTypeText.Text = recommendation.AppTypeText;
        ActionCenterAppTypeDetailText.Text = recommendation.AppTypeDetail;

        ActionCenterRecommendedActionText.Text = recommendation.RecommendationTitle;
        ActionCenterRecommendedActionDetailText.Text =
            recommendation.RecommendationDetail;

        ActionCenterStartupContextText.Text = recommendation.StartupContextText;
        ActionCenterStartupContextDetailText.Text =
            recommendation.StartupContextDetail;

        ActionCenterRecommendationInfoBar.IsOpen = true;
        // A Windows system app type always stays Informational. Other types are Warning only while
        // a recurring issue exists.
        ActionCenterRecommendationInfoBar.Severity =
            recommendation.AppType == PerformanceAppTypeKind.WindowsSystem
                ? InfoBarSeverity.Informational
                : actionCenter.HasRecurringIssue
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Informational;
        ActionCenterRecommendationInfoBar.Title = recommendation.RecommendationTitle;
        ActionCenterRecommendationInfoBar.Message = recommendation.SafetyNote;

        // Process details and file location need a live representative process. Task Manager and
        // startup review need a recurring issue, and incident history needs at least one incident
        // in 30 days.
        var hasCurrentProcess = _actionCenterProcess is not null;

        ActionCenterProcessDetailsButton.IsEnabled =
            recommendation.SuggestProcessDetails && hasCurrentProcess;

        ActionCenterFileLocationButton.IsEnabled =
            recommendation.SuggestFileLocation && hasCurrentProcess;

        ActionCenterTaskManagerButton.IsEnabled =
            recommendation.SuggestTaskManager && actionCenter.HasRecurringIssue;

        ActionCenterStartupButton.IsEnabled =
            recommendation.SuggestStartupReview && actionCenter.HasRecurringIssue;

        ActionCenterIncidentHistoryButton.IsEnabled =
            recommendation.SuggestIncidentHistory &&
            actionCenter.IncidentCount30Days > 0;
    }

    /// <summary>
    /// Starts an intelligence analysis for the given process unless one is already loading for the
    /// same PID and name. This keeps repeated renders from launching parallel analyses of the same
    /// process.
    /// </summary>
    private void BeginActionCenterIntelligenceRefresh(
        int processId,
        string processName)
    {
        if (_actionCenterIntelligenceLoading &&
            _actionCenterIntelligenceProcessId == processId &&
            _actionCenterIntelligenceProcessName.Equals(
                processName,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Clears the previous intelligence and records the new target before starting, so
        // RenderActionCenter's cache check cannot match an older result while this one is loading.
        _actionCenterIntelligenceLoading = true;
        _actionCenterIntelligence = null;
        _actionCenterIntelligenceProcessId = processId;
        _actionCenterIntelligenceProcessName = processName;

        // Each request gets a new id. Only the request holding the latest id may publish results
        // or clear the loading flag.
        var requestId = ++_actionCenterIntelligenceRequestId;

        // The task is intentionally not awaited. RefreshActionCenterIntelligenceAsync catches its
        // own exceptions, so none escape unobserved.
        _ = RefreshActionCenterIntelligenceAsync(
            processId,
            processName,
            requestId);
    }

    /// <summary>
    /// Started from UI code without ConfigureAwait(false), so the code after the await resumes on
    /// the UI context and may update controls directly.
    /// </summary>
    private async Task RefreshActionCenterIntelligenceAsync(
        int processId,
        string processName,
        int requestId)
    {
        try
        {
            var result = await _processIntelligenceService.AnalyzeAsync(
                processId,
                processName);

            // A newer Begin or a Reset has changed the counter since this request started, so this
            // result is stale and is dropped.
            if (requestId != _actionCenterIntelligenceRequestId)
            {
                return;
            }

            // The result is also dropped unless the current representative process is still the
            // one analyzed, compared by PID and case-insensitive name.
            if (_actionCenterProcess is null ||
                _actionCenterProcess.ProcessId != processId ||
                !_actionCenterProcess.Name.Equals(
                    processName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Stored so later RenderActionCenter calls can reuse it through their cache check
            // without analyzing again.
            _actionCenterIntelligence = result;

            // Analytics and the action center are rebuilt from current data, because incidents or
            // the snapshot may have changed during the await.
            var analytics = _incidentAnalyticsService.Analyze(
                _incidentService.GetIncidents());

            var actionCenter = _actionCenterService.Build(
                analytics,
                _incidentService.GetIncidents(),
                _latestSnapshot);

            var recommendation = _actionRecommendationService.Build(
                actionCenter,
                result);

            RenderActionCenterRecommendation(
                recommendation,
                actionCenter);
        }
        catch
        {
            // Recommendation enrichment is best-effort.
        }
        finally
        {
            // Only the latest request clears the flag. An older request finishing first must not
            // clear it while a newer one is in flight, or Begin would start a duplicate.
            if (requestId == _actionCenterIntelligenceRequestId)
            {
                _actionCenterIntelligenceLoading = false;
            }
        }
    }

    /// <summary>
    /// Invalidates any in-flight request and clears the cached intelligence and identity. PID 0
    /// with an empty name matches no real process, and the next Begin always starts fresh.
    /// </summary>
    private void ResetActionCenterIntelligence()
    {
        _actionCenterIntelligenceRequestId++;
        _actionCenterIntelligence = null;
        _actionCenterIntelligenceProcessId = 0;
        _actionCenterIntelligenceProcessName = string.Empty;
        _actionCenterIntelligenceLoading = false;
    }

    /// <summary>
    /// Shows an explanatory status when no representative process exists instead of opening
    /// details.
    /// </summary>
    private async void ActionCenterProcessDetailsButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_actionCenterProcess is null)
        {
            ShowActionCenterStatus(
                InfoBarSeverity.Informational,
                "Process not currently available",
                "The recurring app family is not represented in the latest process census. Start or open the application and refresh Performance before opening Process Details.");
            return;
        }

        // The second argument labels where the details were opened from, matching the list labels
        // used by ProcessList_ItemClick.
        await ShowProcessDetailsAsync(
            _actionCenterProcess,
            "Performance Action Center");
    }

    private void ActionCenterFileLocationButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_actionCenterProcess is null)
        {
            ShowActionCenterStatus(
                InfoBarSeverity.Informational,
                "File location unavailable",
                "The recurring app family is not represented in the latest process census.");
            return;
        }

        // Outcomes, including a process that has already exited, are reported through the action
        // center's status bar.
        TryOpenProcessFileLocation(
            _actionCenterProcess.ProcessId,
            _actionCenterProcess.Name,
            ActionCenterActionStatus);
    }

    private void ActionCenterTaskManagerButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        TryOpenTaskManager(ActionCenterActionStatus);
    }

    private void ActionCenterStartupButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // When MainWindow.Current is null nothing happens. Navigation exceptions are shown as
            // a status message rather than propagating out of the event handler.
            MainWindow.Current?.NavigateToStartupFromPerformance();
        }
        catch (Exception error)
        {
            ShowActionCenterStatus(
                InfoBarSeverity.Informational,
                "Startup Manager could not open",
                error.Message);
        }
    }

    /// <summary>
    /// Sets severity, title and message first, then opens the bar so it appears with its new
    /// content.
    /// </summary>
    private void ShowActionCenterStatus(
        InfoBarSeverity severity,
        string title,
        string message)
    {
        ActionCenterActionStatus.Severity = severity;
        ActionCenterActionStatus.Title = title;
        ActionCenterActionStatus.Message = message;
        ActionCenterActionStatus.IsOpen = true;
    }

    /// <summary>
    /// Builds the history dialog entirely in code. An empty list gets a short dialog and returns
    /// before any analytics are computed.
    /// </summary>
    private async void IncidentHistoryButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        var incidents = _incidentService.GetIncidents();

        if (incidents.Count == 0)
        {
            var emptyContent = new StackPanel { Spacing = 10 };
            emptyContent.Children.Add(new TextBlock
            {
                Text = "No performance incidents have been recorded yet. GalnoNor will record an incident only after sustained CPU or memory pressure is confirmed.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 210, 255))
            });

            // WinUI 3 requires a ContentDialog to have a XamlRoot, taken here from the page.
            var emptyDialog = new ContentDialog
            {
                Title = "Performance Incident History",
                Content = emptyContent,
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            await emptyDialog.ShowAsync();
            return;
        }

        // Analytics are computed over the same list that the cards below display.
        var analytics = _incidentAnalyticsService.Analyze(incidents);

        // Two equal columns and two auto-height rows hold the four insight cards.
        var summaryGrid = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 10
        };

        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
        summaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        summaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The first card keeps the default row 0 and column 0.
        summaryGrid.Children.Add(CreateIncidentInsightCard(
            "LAST 7 DAYS",
            analytics.IncidentsLast7Days.ToString(),
            $"{PerformanceIncidentService.FormatDuration(analytics.TotalDurationLast7Days)} sustained pressure"));

        summaryGrid.Children.Add(CreateIncidentInsightCard(
            "LAST 30 DAYS",
            analytics.IncidentsLast30Days.ToString(),
            analytics.IncidentsLast30Days == 0
                ? "No incidents"
                : $"{PerformanceIncidentService.FormatDuration(analytics.TotalDurationLast30Days)} total • avg {PerformanceIncidentService.FormatDuration(analytics.AverageDurationLast30Days)}"));
        // Children[^1] is the card just added. Each card is positioned after being added: column 1
        // here, then row 1, and for the last card both.
        Grid.SetColumn((FrameworkElement)summaryGrid.Children[^1], 1);

        // The detail text switches at two incidents. Below that it shows a generic pattern line
        // even when the value reads "None".
        summaryGrid.Children.Add(CreateIncidentInsightCard(
            "MOST FREQUENT CONTRIBUTOR",
            string.IsNullOrWhiteSpace(analytics.MostFrequentContributorName)
                ? "None"
                : analytics.MostFrequentContributorName,
            analytics.MostFrequentContributorCount30Days >= 2
                ? $"{analytics.MostFrequentContributorCount30Days} incidents in 30 days • recurring"
                : "Possible recurring app/family pattern"));
        Grid.SetRow((FrameworkElement)summaryGrid.Children[^1], 1);

        summaryGrid.Children.Add(CreateIncidentInsightCard(
            "HIGHEST RECORDED PEAK",
            analytics.HighestCpuPeakAt is null
                ? "—"
                : $"{analytics.HighestCpuPeakPercent:0.0}%",
            analytics.HighestCpuPeakAt is null
                ? "No incident peak recorded"
                : $"{analytics.HighestCpuPeakAt:g} • memory peak {analytics.HighestMemoryPeakPercent:0.0}%"));
        Grid.SetColumn((FrameworkElement)summaryGrid.Children[^1], 1);
        Grid.SetRow((FrameworkElement)summaryGrid.Children[^1], 1);

        // The color follows the same three-way choice as the pattern info bar's severity:
        // recurring contributor, no incidents in 30 days, otherwise.
        var patternColor = analytics.HasRecurringContributor
            ? Color.FromArgb(255, 255, 208, 102)
            : analytics.IncidentsLast30Days == 0
                ? Color.FromArgb(255, 0, 210, 255)
                : Color.FromArgb(255, 80, 215, 146);

        var summaryPanel = new StackPanel { Spacing = 8 };
        summaryPanel.Children.Add(summaryGrid);
        summaryPanel.Children.Add(new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new TextBlock
                    {
                        Text = analytics.PatternTitle,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(patternColor),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = analytics.PatternDetail,
                        Opacity = 0.62,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // Analytics start collapsed so the incident list is visible first.
        var summaryExpander = new Expander
        {
            Header = "Incident Analytics",
            Content = summaryPanel,
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // Header pluralization: one incident reads "the past performance incident", while 5 reads
        // "the past 5 performance incidents".
        var historyPanel = new StackPanel { Spacing = 10 };
        historyPanel.Children.Add(new TextBlock
        {
            Text = incidents.Count == 1
                ? "Review the past performance incident below."
                : $"Review the past {incidents.Count} performance incidents below.",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 210, 255)),
            TextWrapping = TextWrapping.Wrap
        });

        historyPanel.Children.Add(summaryExpander);

        // One card per incident, in the order GetIncidents returns them.
        foreach (var incident in incidents)
        {
            historyPanel.Children.Add(CreateIncidentHistoryCard(incident));
        }

        // Height is capped at 500 so a long history scrolls inside the dialog. The right padding
        // keeps the scrollbar off the cards.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = historyPanel,
            MaxHeight = 500,
            Padding = new Thickness(0, 0, 10, 0)
        };

        var dialog = new ContentDialog
        {
            Title = "Performance Incident History",
            Content = scrollViewer,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Static helper stacking a small label, a large value and a faint detail line in a rounded
    /// card.
    /// </summary>
    private static Border CreateIncidentInsightCard(
        string label,
        string value,
        string detail)
    {
        var panel = new StackPanel { Spacing = 4 };

        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(
                255,
                0,
                210,
                255))
        });

        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = GetCardBrush(),
            Child = panel
        };
    }

    /// <summary>
    /// Static helper showing the same fields as the summary card for any incident. The contributor
    /// line appears only when a name is recorded.
    /// </summary>
    private static Border CreateIncidentHistoryCard(
        PerformanceIncidentRecord incident)
    {
        var active = incident.State == PerformanceIncidentState.Active;
        var duration = PerformanceIncidentService.GetDuration(incident);

        var content = new StackPanel { Spacing = 5 };

        content.Children.Add(new TextBlock
        {
            Text = active ? "ACTIVE INCIDENT" : "RECOVERED INCIDENT",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(
                255,
                0,
                210,
                255))
        });

        // Unlike the summary card, the trigger resource is printed as stored, with no fallback
        // label.
        content.Children.Add(new TextBlock
        {
            Text = $"{incident.TriggerResource} • {incident.StartedAt:g}",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = active
                ? $"Active for {PerformanceIncidentService.FormatDuration(duration)}"
                : $"Recovered {incident.RecoveredAt:g} • duration {PerformanceIncidentService.FormatDuration(duration)}",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text =
                $"Peak CPU {incident.PeakSystemCpuPercent:0.0}% • " +
                $"Peak memory {incident.PeakMemoryUsedPercent:0.0}% • " +
                $"Peak process I/O {PerformanceMonitorService.FormatBytesPerSecond(incident.PeakProcessIoBytesPerSecond)}",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        if (!string.IsNullOrWhiteSpace(incident.ContributorName))
        {
            content.Children.Add(new TextBlock
            {
                Text =
                    $"Likely contributor: {incident.ContributorName} • " +
                    $"peak family CPU {incident.PeakContributorCpuPercent:0.0}% • " +
                    $"peak family RAM {incident.PeakContributorMemoryPercent:0.0}%",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Same text choice as the summary info bar: the recovery summary when recovered and not
        // blank, otherwise the trigger summary.
        content.Children.Add(new TextBlock
        {
            Text = active
                ? incident.TriggerSummary
                : string.IsNullOrWhiteSpace(incident.RecoverySummary)
                    ? incident.TriggerSummary
                    : incident.RecoverySummary,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(9),
            Background = GetCardBrush(),
            Child = content
        };
    }

    /// <summary>
    /// Clears the panel, adds exactly one pressure bar chosen by the first matching case, then
    /// appends the snapshot's own recommendations.
    /// </summary>
    private void RenderRecommendations(
        PerformanceSnapshot snapshot,
        PerformancePressureAssessment pressure)
    {
        PerformanceRecommendationsPanel.Children.Clear();

        // Fewer than three samples wins over every other case. With SampleCount 2 and sustained
        // pressure flagged, the baseline message still shows.
        if (pressure.SampleCount < 3)
        {
            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "Collecting baseline",
                Message = "GalnoNor is collecting multiple consecutive samples before making CPU or memory pressure recommendations."
            });
        }
        else if (pressure.HasSustainedPressure)
        {
            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Sustained pressure — review recommended",
                Message = string.Join(" ", pressure.Findings) +
                          " Review the top CPU and memory process lists before ending or changing any application."
            });
        }
        else if (pressure.HasElevatedPressure)
        {
            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Elevated usage across multiple samples",
                Message = string.Join(" ", pressure.Findings) +
                          " Continue monitoring before making changes."
            });
        }
        else if (pressure.OverallLevel == PerformancePressureLevel.BriefSpike)
        {
            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "Brief spike — no sustained pressure",
                Message = string.Join(" ", pressure.Findings)
            });
        }
        else
        {
            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Success,
                Title = "CPU and memory pressure look normal",
                Message = "No sustained CPU or memory pressure was detected across the recent sample window."
            });
        }

        // Each remaining snapshot recommendation gets its own warning bar after the pressure bar.
        foreach (var recommendation in snapshot.Recommendations)
        {
            // Entries starting with this prefix are skipped, with case ignored.
            if (recommendation.StartsWith("No separate storage warning", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            PerformanceRecommendationsPanel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Review recommended",
                Message = recommendation
            });
        }
    }

    /// <summary>
    /// One handler serves both process lists. Items that are not process snapshots are ignored.
    /// </summary>
    private async void ProcessList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PerformanceProcessSnapshot process)
        {
            return;
        }

        // The sender is compared by reference. Any sender other than TopMemoryList gets the CPU
        // label.
        var listContext = ReferenceEquals(sender, TopMemoryList)
            ? "Top Processes by Memory"
            : "Top Processes by CPU";

        await ShowProcessDetailsAsync(process, listContext);
    }

    /// <summary>
    /// Static, and it reports into whichever InfoBar the caller passes, so different panels can
    /// show their own outcome.
    /// </summary>
    private static void TryOpenProcessFileLocation(
        int processId,
        string processName,
        InfoBar actionStatus)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is caught
            // below. The using statement disposes the Process handle.
            using var process = Process.GetProcessById(processId);
            // Reading MainModule can throw for processes this one cannot inspect, and the general
            // catch reports that. A null module or an empty path gets its own message.
            var filePath = process.MainModule?.FileName;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                actionStatus.Severity = InfoBarSeverity.Informational;
                actionStatus.Title = "File location unavailable";
                actionStatus.Message = "Windows did not expose an executable path for this process.";
                actionStatus.IsOpen = true;
                return;
            }

            // Explorer's /select switch opens the containing folder with the file highlighted. The
            // path is quoted so spaces in it stay part of one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true
            });

            actionStatus.Severity = InfoBarSeverity.Success;
            actionStatus.Title = "File location opened";
            actionStatus.Message = $"Explorer opened the executable location for {processName}.";
            actionStatus.IsOpen = true;
        }
        catch (ArgumentException)
        {
            actionStatus.Severity = InfoBarSeverity.Informational;
            actionStatus.Title = "Process no longer running";
            actionStatus.Message = "The selected process exited before its file location could be opened.";
            actionStatus.IsOpen = true;
        }
        catch (Exception error)
        {
            actionStatus.Severity = InfoBarSeverity.Informational;
            actionStatus.Title = "File location unavailable";
            actionStatus.Message = $"Windows could not open this process location: {error.Message}";
            actionStatus.IsOpen = true;
        }
    }
}
