/*
 * Loads and shows three views of past activity: the per-module global journal with a rollback of
 * the newest startup change, a normalized unified timeline, and verified optimization sessions
 * with before/after evidence. RefreshHistoryAsync runs on load and on the refresh button. It loads
 * the global snapshot, renders its counters and filtered list, then loads the unified timeline and
 * then the verified sessions; each of the last two catches its own errors, so one failing source
 * leaves the others on screen. Filters, detail dialogs and the copy and save handlers all read the
 * cached snapshot fields, never the services directly. _busy stops a refresh and a rollback from
 * overlapping, and SetBusy recomputes which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HistoryPage : Page
{
    /// <summary>
    /// Each service is created per page instance with new(); the page holds them for its whole
    /// lifetime and calls them only from UI event handlers.
    /// </summary>
    private readonly GlobalHistoryService _historyService = new();
    private readonly VerifiedOptimizationHistoryService _verifiedOptimizationHistoryService = new();
    private readonly UnifiedHistoryService _unifiedHistoryService = new();
    private readonly UnifiedHistoryReportService _unifiedHistoryReportService = new();
    private readonly UnifiedHistoryQueryService _unifiedHistoryQueryService = new();
    private readonly VerifiedOptimizationReportService _verifiedOptimizationReportService = new();

    /// <summary>
    /// Starts as an empty array so that Count checks, FirstOrDefault lookups and SetBusy work
    /// before the first load. Each load replaces it, and a failed load resets it to empty, so it is
    /// never null.
    /// </summary>
    private IReadOnlyList<VerifiedOptimizationSession> _verifiedOptimizationSessions = Array.Empty<VerifiedOptimizationSession>();

    /// <summary>
    /// Display row for the verified optimization list. CreateVerifiedOptimizationRow fills every
    /// property with a ready-to-show string, and the list binds to these rows instead of the
    /// sessions. SessionIdText comes back later as the view button's Tag, which is parsed again as
    /// a Guid.
    /// </summary>
    private sealed class VerifiedOptimizationHistoryRow
    {
        public string SessionIdText { get; init; } = string.Empty;
        public string TimeText { get; init; } = string.Empty;
        public string DomainText { get; init; } = string.Empty;
        public string ActionText { get; init; } = string.Empty;
        public string OutcomeText { get; init; } = string.Empty;
        public string EvidenceText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Null until LoadUnifiedHistoryAsync succeeds, and set back to null when it fails. The copy,
    /// save, view and filter code all test for null before reading it.
    /// </summary>
    private UnifiedHistorySnapshot? _unifiedHistorySnapshot;
    /// <summary>
    /// Null until the first global load succeeds. A later failed load leaves the previous snapshot
    /// in place, because the assignment only runs after LoadAsync returns.
    /// </summary>
    private GlobalHistorySnapshot? _snapshot;
    /// <summary>
    /// Only SetBusy writes this. RefreshHistoryAsync and the rollback handler return early while it
    /// is true, and the render and load methods fold it into button enablement.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after InitializeComponent. Change events raised while the XAML tree is being built
    /// see false and return before they touch controls or snapshots that are not ready.
    /// </summary>
    private bool _pageReady;

    public HistoryPage()
    {
        InitializeComponent();
        _pageReady = true;
    }

    /// <summary>
    /// Event handlers must be async void. RefreshHistoryAsync catches its own failures, so nothing
    /// escapes to the dispatcher from here.
    /// </summary>
    private async void HistoryPage_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshHistoryAsync();
    }

    private void RecoveryCenterButton_Click(object sender, RoutedEventArgs e)
    {
        // If there is no current main window, the click does nothing. The string is a target key
        // that the main window resolves.
        MainWindow.Current?.NavigateToAdvancedTool("RecoveryCenter");
    }

    private void PerformanceBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToAdvancedTool("PerformanceBaseline");
    }

    private void AutomationRulesButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current?.NavigateToAdvancedTool("AutomationRules");
    }

    private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing true makes a successful refresh show a success banner. The Loaded path passes
        // false and only clears the busy status.
        await RefreshHistoryAsync(true);
    }

    /// <summary>
    /// Runs the whole reload in order: global journal, then unified timeline, then verified
    /// sessions. It shows a busy status until done and always leaves busy mode in the finally
    /// block.
    /// </summary>
    private async Task RefreshHistoryAsync(bool showSuccess = false)
    {
        // This is a re-entry guard. A refresh requested during another refresh or a rollback is
        // dropped, not queued.
        if (_busy)
        {
            return;
        }

        SetBusy(true);

        PageOperationStatus.ShowBusy(
            "Refreshing History",
            "Loading cleanup, startup, repair, software-update, and installed-app activity journals.");

        try
        {
            // 200 is passed unchanged to the service as its limit. If this call throws, the
            // unified and verified views are not reloaded on this pass, and the catch below
            // reports the error.
            _snapshot = await _historyService.LoadAsync(200);
            // This runs while _busy is still true, so RenderSnapshot leaves the undo, copy and
            // save buttons disabled. SetBusy(false) in the finally block enables them again from
            // the same snapshot.
            RenderSnapshot(_snapshot);
            ApplyFilter();
            // Both loaders catch their own exceptions and write a warning to HistoryStatusInfoBar.
            // A failure there does not reach the catch below, and the remaining loader still runs.
            await LoadUnifiedHistoryAsync();
            await LoadVerifiedOptimizationHistoryAsync();

            // Only the explicit refresh button asks for a visible success message. The initial
            // load just removes the busy status.
            if (showSuccess)
            {
                PageOperationStatus.ShowSuccess(
                    "History refreshed",
                    "GalnoNor reloaded the current module histories.");

                HistoryStatusInfoBar.IsOpen = true;
                HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
                HistoryStatusInfoBar.Title = "History refreshed";
                HistoryStatusInfoBar.Message = "GalnoNor reloaded the current module histories.";
            }
            else
            {
                PageOperationStatus.Clear();
            }
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError(
                "History could not be loaded",
                ex.Message);

            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Error;
            HistoryStatusInfoBar.Title = "History could not be loaded";
            HistoryStatusInfoBar.Message = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the page never stays locked in busy mode and the
            // button states are always recomputed.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Copies the snapshot's totals and undo details into the page. N0 formats counts with the
    /// current culture's group separator, so 12345 shows as "12,345" under an English culture.
    /// Every enabled state also requires _busy to be false.
    /// </summary>
    private void RenderSnapshot(GlobalHistorySnapshot snapshot)
    {
        TotalActivityText.Text = snapshot.TotalActivities.ToString("N0");
        StartupChangesText.Text = snapshot.StartupChanges.ToString("N0");
        CleanupActionsText.Text = snapshot.CleanupActions.ToString("N0");
        RepairActionsText.Text = snapshot.RepairActions.ToString("N0");

        StartupUndoTitleText.Text = snapshot.LatestStartupUndoTitle;
        StartupUndoDescriptionText.Text = snapshot.LatestStartupUndoDescription;

        UndoLatestStartupButton.Content = snapshot.UndoButtonText;
        UndoLatestStartupButton.IsEnabled = snapshot.CanUndoLatestStartup && !_busy;

        // Copy and save need at least one activity. With zero activities both stay disabled, even
        // though the snapshot exists.
        CopyHistoryReportButton.IsEnabled = snapshot.TotalActivities > 0 && !_busy;
        SaveHistoryReportButton.IsEnabled = snapshot.TotalActivities > 0 && !_busy;
    }

    /// <summary>
    /// Startup rollback flow. It checks the guard, asks for confirmation, enters busy mode, calls
    /// the service, writes the result into two info bars, reloads the global snapshot and refreshes
    /// the list. Only the newest startup change is targeted; the service decides which one that is.
    /// </summary>
    private async void UndoLatestStartupButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the conditions used to enable the button, so a stale click after the state
        // changed does nothing.
        if (_busy || _snapshot is null || !_snapshot.CanUndoLatestStartup)
        {
            return;
        }

        var body = new StackPanel { Spacing = 10 };

        body.Children.Add(new TextBlock
        {
            Text = _snapshot.LatestStartupUndoDescription,
            TextWrapping = TextWrapping.Wrap
        });

        body.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Sequential startup rollback",
            Message = "GalnoNor will undo only the newest supported Startup Manager change. Older startup changes are never skipped automatically."
        });

        // The close button is the default, so pressing Enter cancels instead of running the
        // rollback.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _snapshot.LatestStartupUndoTitle,
            Content = body,
            PrimaryButtonText = "Undo Latest Change",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Must be called after Title is set, because the branding only rebuilds the title when it
        // is still a plain string.
        ApplyGalnoNorHistoryDialogBranding(dialog);

        // Any result other than Primary, including a dismissal with no button, returns before busy
        // mode is entered. Nothing changes in that case.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true);

        PageOperationStatus.ShowBusy(
            "Undoing latest Startup change",
            "GalnoNor is restoring the newest supported Startup Manager change.");

        // Hides the last rollback's message so it is not shown next to the one that is now
        // running.
        StartupRollbackStatusInfoBar.IsOpen = false;

        try
        {
            // A returned result with Success false is shown as a Warning, while a thrown exception
            // is shown as an Error. The same title and message go to both the page-level and the
            // startup-section info bars.
            var result =
                await _historyService.UndoLatestStartupChangeAsync();

            HistoryStatusInfoBar.IsOpen = true;

            HistoryStatusInfoBar.Severity =
                result.Success
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Warning;

            HistoryStatusInfoBar.Title =
                result.Success
                    ? "Startup rollback completed"
                    : "Startup rollback was not completed";

            HistoryStatusInfoBar.Message = result.Message;

            StartupRollbackStatusInfoBar.IsOpen = true;

            StartupRollbackStatusInfoBar.Severity =
                result.Success
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Warning;

            StartupRollbackStatusInfoBar.Title =
                result.Success
                    ? "Startup rollback completed"
                    : "Startup rollback was not completed";

            StartupRollbackStatusInfoBar.Message = result.Message;

            // Reloads whether or not the undo succeeded, so the counters and the next undo target
            // match the journal now. If this reload throws, the catch below reports it under the
            // rollback-failed title. Only the global view is reloaded here, not the unified or
            // verified views.
            _snapshot = await _historyService.LoadAsync(200);
            RenderSnapshot(_snapshot);
            ApplyFilter();

            if (result.Success)
            {
                PageOperationStatus.ShowSuccess(
                    "Startup rollback completed",
                    result.Message);
            }
            else
            {
                PageOperationStatus.ShowInfo(
                    "Startup rollback was not completed",
                    result.Message);
            }
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError(
                "Startup rollback failed",
                ex.Message);

            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Error;
            HistoryStatusInfoBar.Title = "Startup rollback failed";
            HistoryStatusInfoBar.Message = ex.Message;

            StartupRollbackStatusInfoBar.IsOpen = true;
            StartupRollbackStatusInfoBar.Severity = InfoBarSeverity.Error;
            StartupRollbackStatusInfoBar.Title = "Startup rollback failed";
            StartupRollbackStatusInfoBar.Message = ex.Message;
        }
        finally
        {
            // SetBusy(false) restores button states from _snapshot. The render that follows runs
            // with _busy false, so the texts and enablement match the reloaded snapshot. It is
            // skipped if no snapshot was ever loaded.
            SetBusy(false);

            if (_snapshot is not null)
            {
                RenderSnapshot(_snapshot);
            }
        }
    }

    /// <summary>
    /// Refilters on every text change. Filtering works on the cached snapshot in memory, so no
    /// service call is made.
    /// </summary>
    private void HistorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        ApplyFilter();
    }

    private void ModuleFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady)
        {
            return;
        }

        ApplyFilter();
    }

    /// <summary>
    /// Builds the visible global list from the cached snapshot. It applies the module filter first
    /// and then the text search, and shows the empty text when nothing is left.
    /// </summary>
    private void ApplyFilter()
    {
        if (!_pageReady)
        {
            return;
        }

        // Without a snapshot, the list is cleared and the empty message is shown. This covers the
        // case where the first load failed.
        if (_snapshot is null)
        {
            GlobalHistoryList.ItemsSource = null;
            EmptyHistoryText.Visibility = Visibility.Visible;

            return;
        }

        var search = HistorySearchBox.Text?.Trim() ?? string.Empty;

        // The module comes from the selected item's Tag, not from its displayed text. No selection
        // or no Tag means "All".
        var selectedModule =
            (ModuleFilterComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()
            ?? "All";

        var entries = _snapshot.Entries.AsEnumerable();

        // A Tag other than "All" is parsed case-insensitively into GlobalHistoryModule. A Tag that
        // matches no member leaves the module filter off, so all entries stay, just as with "All".
        if (!selectedModule.Equals("All", StringComparison.OrdinalIgnoreCase)
            && Enum.TryParse<GlobalHistoryModule>(selectedModule, true, out var module))
        {
            entries = entries.Where(item => item.Module == module);
        }

        // A blank or whitespace-only search applies no text filter. Otherwise an entry stays if
        // any of its five text fields contains the trimmed search text, ignoring case; for
        // example, "fail" matches a result text of "Failed".
        if (!string.IsNullOrWhiteSpace(search))
        {
            entries = entries.Where(item =>
                Contains(item.ModuleText, search) ||
                Contains(item.Action, search) ||
                Contains(item.ResultText, search) ||
                Contains(item.RollbackText, search) ||
                Contains(item.Summary, search));
        }

        // Materialized once, so the list control and the empty-state Count use the same result
        // instead of evaluating the deferred query twice.
        var filtered = entries.ToList();

        GlobalHistoryList.ItemsSource = filtered;
        EmptyHistoryText.Visibility = filtered.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Loads the normalized timeline, applies the current filters and fills the summary counters.
    /// On any exception it shows placeholders and a warning instead of throwing, so the refresh can
    /// go on to the verified sessions.
    /// </summary>
    private async Task LoadUnifiedHistoryAsync()
    {
        try
        {
            // The arguments 250 and 90 are passed to the service as they stand.
            var snapshot = await _unifiedHistoryService.LoadAsync(250, 90);
            _unifiedHistorySnapshot = snapshot;
            // The field must be assigned before this call, because ApplyUnifiedHistoryFilter reads
            // _unifiedHistorySnapshot, not the local variable.
            ApplyUnifiedHistoryFilter();

            // These counters show the snapshot's totals. They do not change when filters narrow
            // the list; the filtered count text does.
            UnifiedHistoryTotalText.Text = _unifiedHistorySnapshot.TotalCount.ToString("N0");
            UnifiedHistoryActionsText.Text = _unifiedHistorySnapshot.ActionCount.ToString("N0");
            UnifiedHistoryVerificationText.Text = _unifiedHistorySnapshot.VerificationCount.ToString("N0");
            UnifiedHistoryDiagnosticsText.Text = _unifiedHistorySnapshot.DiagnosticCount.ToString("N0");
            // Exactly one event uses the singular wording; any other count, zero included, uses
            // the plural with N0 grouping.
            UnifiedHistoryCountText.Text =
                _unifiedHistorySnapshot.TotalCount == 1
                    ? "1 normalized timeline event"
                    : $"{_unifiedHistorySnapshot.TotalCount:N0} normalized timeline events";

            // During a refresh _busy is true, so these start disabled. SetBusy(false) enables them
            // again by the same TotalCount rule.
            CopyUnifiedHistoryReportButton.IsEnabled =
                _unifiedHistorySnapshot.TotalCount > 0 && !_busy;
            SaveUnifiedHistoryReportButton.IsEnabled =
                _unifiedHistorySnapshot.TotalCount > 0 && !_busy;
        }
        catch (Exception ex)
        {
            // Clearing the field makes the copy, save, view and filter paths treat the timeline as
            // unavailable. The dash placeholders mark the counters as unknown rather than zero.
            _unifiedHistorySnapshot = null;
            UnifiedHistoryList.ItemsSource = null;
            UnifiedHistoryEmptyText.Text = "Unified History could not be loaded.";
            UnifiedHistoryEmptyText.Visibility = Visibility.Visible;
            UnifiedHistoryTotalText.Text = "—";
            UnifiedHistoryActionsText.Text = "—";
            UnifiedHistoryVerificationText.Text = "—";
            UnifiedHistoryDiagnosticsText.Text = "—";
            UnifiedHistoryCountText.Text = "Timeline unavailable";
            CopyUnifiedHistoryReportButton.IsEnabled = false;
            SaveUnifiedHistoryReportButton.IsEnabled = false;

            // Reported as a Warning because the rest of the page may still have loaded. Any
            // earlier message in this info bar is replaced.
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Warning;
            HistoryStatusInfoBar.Title = "Unified History unavailable";
            HistoryStatusInfoBar.Message = ex.Message;
        }
    }

    /// <summary>
    /// Copies a report built from the whole unified snapshot, not from the filtered list. It does
    /// nothing when there is no snapshot or it has no events.
    /// </summary>
    private void CopyUnifiedHistoryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_unifiedHistorySnapshot is null || _unifiedHistorySnapshot.TotalCount == 0)
        {
            return;
        }

        // Uses the standard WinRT clipboard: the text goes into a DataPackage, and that package
        // becomes the clipboard content.
        var package = new DataPackage();
        package.SetText(_unifiedHistoryReportService.BuildReport(_unifiedHistorySnapshot));
        Clipboard.SetContent(package);

        PageOperationStatus.ShowSuccess(
            "Unified History report copied",
            "The normalized cross-module timeline report was copied to the clipboard.");

        HistoryStatusInfoBar.IsOpen = true;
        HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
        HistoryStatusInfoBar.Title = "Unified History report copied";
        HistoryStatusInfoBar.Message =
            "The normalized timeline report was copied to the clipboard.";
    }

    /// <summary>
    /// The service chooses where to save and returns the path, which is shown in both status areas.
    /// Errors are caught here, because an exception escaping an async void handler would go
    /// unobserved to the dispatcher.
    /// </summary>
    private async void SaveUnifiedHistoryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_unifiedHistorySnapshot is null || _unifiedHistorySnapshot.TotalCount == 0)
        {
            return;
        }

        try
        {
            var path = await _unifiedHistoryReportService.SaveReportAsync(
                _unifiedHistorySnapshot);

            PageOperationStatus.ShowSuccess("Unified History report saved", path);
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
            HistoryStatusInfoBar.Title = "Unified History report saved";
            HistoryStatusInfoBar.Message = $"Saved to: {path}";
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError("Could not save Unified History report", ex.Message);
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Error;
            HistoryStatusInfoBar.Title = "Could not save Unified History report";
            HistoryStatusInfoBar.Message = ex.Message;
        }
    }

    /// <summary>
    /// The button's Tag carries the timeline event id. A missing or blank Tag, or an unloaded
    /// timeline, makes the click do nothing.
    /// </summary>
    private async void UnifiedHistoryViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string eventId }
            || string.IsNullOrWhiteSpace(eventId)
            || _unifiedHistorySnapshot is null)
        {
            return;
        }

        // The id comparison is ordinal and case-sensitive, so the Tag must match the event's Id
        // exactly.
        var item = _unifiedHistorySnapshot.Events
            .FirstOrDefault(candidate => string.Equals(
                candidate.Id,
                eventId,
                StringComparison.Ordinal));

        // This happens when a refresh replaced the snapshot after the list was drawn and the event
        // is no longer in it.
        if (item is null)
        {
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Warning;
            HistoryStatusInfoBar.Title = "Timeline details unavailable";
            HistoryStatusInfoBar.Message =
                "The selected unified-history event is no longer available.";
            return;
        }

        // For verified optimization events, SourceRecordId holds the session Guid. If that session
        // is in the cached recent list, the richer verification dialog is shown; otherwise the
        // click falls through to the generic event dialog.
        if (item.SourceKind == UnifiedHistorySourceKind.VerifiedOptimization
            && Guid.TryParse(item.SourceRecordId, out var sessionId))
        {
            var session = _verifiedOptimizationSessions.FirstOrDefault(
                candidate => candidate.SessionId == sessionId);

            if (session is not null)
            {
                await ShowUnifiedVerificationDetailsAsync(session);
                return;
            }
        }

        await ShowUnifiedHistoryEventDetailsAsync(item);
    }

    /// <summary>
    /// Shows a read-only dialog for a timeline event: source, area, status, local time, summary, an
    /// optional source reference and related activity. It offers navigation to the source module
    /// when CanOpenUnifiedHistorySource allows it.
    /// </summary>
    private async Task ShowUnifiedHistoryEventDetailsAsync(UnifiedHistoryEvent item)
    {
        var content = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 720
        };

        content.Children.Add(NewDetailSection("SOURCE", $"{item.SourceText} • {item.EventKind}"));
        content.Children.Add(NewDetailSection("AREA", item.Area));
        content.Children.Add(NewDetailSection("STATUS", item.Status));
        // Converted to local time and formatted with the "F" full date and long time pattern of
        // the current culture.
        content.Children.Add(NewDetailSection("TIME", item.Timestamp.ToLocalTime().ToString("F")));
        content.Children.Add(NewDetailSection("SUMMARY", item.Summary));

        // The reference section appears only when the event has a non-blank source record id.
        if (!string.IsNullOrWhiteSpace(item.SourceRecordId))
        {
            content.Children.Add(NewDetailSection(
                "AUTHORITATIVE SOURCE REFERENCE",
                item.SourceRecordId!));
        }

        AddRelatedUnifiedHistorySection(content, item);

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Read-only unified view",
            Message = "This timeline entry is a normalized projection. The originating GalnoNor module remains the authoritative history source."
        });

        var scroll = new ScrollViewer
        {
            MaxHeight = 620,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };

        // Computed once and used twice: an empty PrimaryButtonText hides the primary button, and
        // the check after closing ensures navigation is only attempted when the button was
        // offered.
        var canOpenSource = CanOpenUnifiedHistorySource(item);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = string.IsNullOrWhiteSpace(item.Title)
                ? "Timeline Event Details"
                : item.Title,
            Content = scroll,
            PrimaryButtonText = canOpenSource ? "Open Source Module" : string.Empty,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorHistoryDialogBranding(dialog);

        var result = await dialog.ShowAsync();

        // Navigation happens only after the dialog has closed and the primary button was chosen.
        if (result == ContentDialogResult.Primary && canOpenSource)
        {
            OpenUnifiedHistorySource(item);
        }
    }

    /// <summary>
    /// Same dialog as the verified list's view button, reached from a unified timeline event that
    /// maps to a cached session.
    /// </summary>
    private async Task ShowUnifiedVerificationDetailsAsync(VerifiedOptimizationSession session)
    {
        var canOpenSource = CanOpenVerifiedOptimizationSource(session);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = string.IsNullOrWhiteSpace(session.ActionTitle)
                ? "Verified Optimization Details"
                : session.ActionTitle,
            Content = BuildVerifiedOptimizationDetailsContent(session),
            PrimaryButtonText = canOpenSource ? "Open Source Module" : string.Empty,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorHistoryDialogBranding(dialog);

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Primary && canOpenSource)
        {
            OpenVerifiedOptimizationSource(session);
        }
    }

    /// <summary>
    /// Decides whether an "Open Source Module" button is offered. Four source kinds always qualify.
    /// ActionJournal events qualify only for the Startup, Cleanup, Windows Repair and Network
    /// Repair areas, and every other kind returns false.
    /// </summary>
    private static bool CanOpenUnifiedHistorySource(UnifiedHistoryEvent item)
    {
        return item.SourceKind switch
        {
            UnifiedHistorySourceKind.SystemHealth => true,
            UnifiedHistorySourceKind.PerformanceIncident => true,
            UnifiedHistorySourceKind.StorageAnalysis => true,
            UnifiedHistorySourceKind.VerifiedOptimization => true,
            UnifiedHistorySourceKind.ActionJournal => item.Area is "Startup" or "Cleanup" or "Windows Repair" or "Network Repair",
            _ => false
        };
    }

    /// <summary>
    /// Maps a timeline event to a destination. Health, performance and storage use named review
    /// targets. For action-journal events the area picks the target, and both repair areas go
    /// straight to RepairPage. Cases without a branch do nothing.
    /// </summary>
    private void OpenUnifiedHistorySource(UnifiedHistoryEvent item)
    {
        switch (item.SourceKind)
        {
            case UnifiedHistorySourceKind.SystemHealth:
                NavigateToReviewTarget("System Health");
                break;

            case UnifiedHistorySourceKind.PerformanceIncident:
                NavigateToReviewTarget("Performance");
                break;

            case UnifiedHistorySourceKind.StorageAnalysis:
                NavigateToReviewTarget("Storage");
                break;

            case UnifiedHistorySourceKind.ActionJournal:
                switch (item.Area)
                {
                    case "Startup":
                        NavigateToReviewTarget("Startup");
                        break;

                    case "Cleanup":
                        NavigateToReviewTarget("Cleanup");
                        break;

                    case "Windows Repair":
                    case "Network Repair":
                        NavigateDirectly(typeof(RepairPage));
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// The seven listed domains allow opening the source module; any other domain value returns
    /// false and hides the button.
    /// </summary>
    private static bool CanOpenVerifiedOptimizationSource(VerifiedOptimizationSession session)
    {
        return session.Domain switch
        {
            VerifiedOptimizationDomain.Cleanup => true,
            VerifiedOptimizationDomain.Startup => true,
            VerifiedOptimizationDomain.Network => true,
            VerifiedOptimizationDomain.WindowsRepair => true,
            VerifiedOptimizationDomain.Performance => true,
            VerifiedOptimizationDomain.Storage => true,
            VerifiedOptimizationDomain.WindowsReliability => true,
            _ => false
        };
    }

    /// <summary>
    /// Network and Windows Repair both go to RepairPage. Windows Reliability uses the "System
    /// Health" review target, and the other domains use a target of the same name.
    /// </summary>
    private void OpenVerifiedOptimizationSource(VerifiedOptimizationSession session)
    {
        switch (session.Domain)
        {
            case VerifiedOptimizationDomain.Cleanup:
                NavigateToReviewTarget("Cleanup");
                break;

            case VerifiedOptimizationDomain.Startup:
                NavigateToReviewTarget("Startup");
                break;

            case VerifiedOptimizationDomain.Performance:
                NavigateToReviewTarget("Performance");
                break;

            case VerifiedOptimizationDomain.Storage:
                NavigateToReviewTarget("Storage");
                break;

            case VerifiedOptimizationDomain.WindowsReliability:
                NavigateToReviewTarget("System Health");
                break;

            case VerifiedOptimizationDomain.Network:
            case VerifiedOptimizationDomain.WindowsRepair:
                NavigateDirectly(typeof(RepairPage));
                break;
        }
    }

    /// <summary>
    /// Prefers the main window's review-target navigation. Without a main window, it maps the same
    /// target names to page types and navigates this page's frame; an unknown name does nothing.
    /// </summary>
    private void NavigateToReviewTarget(string target)
    {
        if (MainWindow.Current is not null)
        {
            MainWindow.Current.NavigateToSmartScanReviewTarget(target);
            return;
        }

        Type? pageType = target switch
        {
            "System Health" => typeof(SystemHealthPage),
            "Performance" => typeof(PerformancePage),
            "Storage" => typeof(StoragePage),
            "Cleanup" => typeof(CleanupPage),
            "Startup" => typeof(StartupPage),
            _ => null
        };

        if (pageType is not null)
        {
            NavigateDirectly(pageType);
        }
    }

    /// <summary>
    /// Does nothing when the frame is already showing that page type, so no duplicate entry is
    /// navigated. A null Frame also does nothing.
    /// </summary>
    private void NavigateDirectly(Type pageType)
    {
        if (Frame?.CurrentSourcePageType != pageType)
        {
            Frame?.Navigate(pageType);
        }
    }

    private void UnifiedHistorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_pageReady) return;
        ApplyUnifiedHistoryFilter();
    }

    private void UnifiedHistorySourceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady) return;
        ApplyUnifiedHistoryFilter();
    }

    private void UnifiedHistoryTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady) return;
        ApplyUnifiedHistoryFilter();
    }

    private void UnifiedHistoryDateFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageReady) return;
        ApplyUnifiedHistoryFilter();
    }

    /// <summary>
    /// Setting the text and the indexes can each raise a change event that refilters. The explicit
    /// call at the end guarantees one pass even when none of the values actually changed.
    /// </summary>
    private void ClearUnifiedHistoryFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        UnifiedHistorySearchBox.Text = string.Empty;
        UnifiedHistorySourceFilter.SelectedIndex = 0;
        UnifiedHistoryTypeFilter.SelectedIndex = 0;
        UnifiedHistoryDateFilter.SelectedIndex = 0;
        ApplyUnifiedHistoryFilter();
    }

    /// <summary>
    /// Passes the whole event list and four filter values to the query service, then updates the
    /// list, the empty text and the count. Unlike the global filter, it passes each ComboBoxItem's
    /// displayed Content, not its Tag, so the query service receives labels such as "All sources".
    /// </summary>
    private void ApplyUnifiedHistoryFilter()
    {
        // Also guards against the list control not existing yet, because change events from the
        // filter controls can arrive early.
        if (!_pageReady || UnifiedHistoryList is null) return;

        if (_unifiedHistorySnapshot is null)
        {
            UnifiedHistoryList.ItemsSource = null;
            UnifiedHistoryEmptyText.Visibility = Visibility.Visible;
            UnifiedHistoryFilteredCountText.Text = "0 shown";
            return;
        }

        // The null-conditional operators treat a missing control or selection as the matching
        // "All" default.
        var search = UnifiedHistorySearchBox?.Text?.Trim() ?? string.Empty;
        var source = (UnifiedHistorySourceFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All sources";
        var type = (UnifiedHistoryTypeFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All event types";
        var date = (UnifiedHistoryDateFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All time";

        var filtered = _unifiedHistoryQueryService.Filter(
            _unifiedHistorySnapshot.Events,
            search,
            source,
            type,
            date);

        UnifiedHistoryList.ItemsSource = filtered;
        UnifiedHistoryEmptyText.Visibility = filtered.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UnifiedHistoryEmptyText.Text = filtered.Count == 0
            ? "No timeline events match the current search and filters."
            : string.Empty;
        // When the filters remove nothing, only the count is shown, for example "250 shown";
        // otherwise both counts are shown, for example "40 of 250 shown".
        UnifiedHistoryFilteredCountText.Text =
            _unifiedHistorySnapshot.TotalCount == filtered.Count
                ? $"{filtered.Count:N0} shown"
                : $"{filtered.Count:N0} of {_unifiedHistorySnapshot.TotalCount:N0} shown";
    }

    private static bool ContainsText(string? value, string search)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the recent verified sessions, builds the list rows and the four outcome counters, and
    /// enables the report buttons. On failure it resets everything to an empty state and shows a
    /// warning instead of throwing.
    /// </summary>
    private async Task LoadVerifiedOptimizationHistoryAsync()
    {
        try
        {
            // 20 is passed to the service as its limit for recent sessions. The view buttons and
            // the unified dialog look up sessions only in this list.
            _verifiedOptimizationSessions =
                await _verifiedOptimizationHistoryService.GetRecentAsync(20);

            var rows = _verifiedOptimizationSessions
                .Select(CreateVerifiedOptimizationRow)
                .ToList();

            VerifiedOptimizationList.ItemsSource = rows;
            VerifiedOptimizationEmptyText.Visibility = rows.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            VerifiedOptimizationCountText.Text = rows.Count == 1
                ? "1 evidence-backed optimization record"
                : $"{rows.Count:N0} evidence-backed optimization records";
            // Counts come from the same sessions as the rows, so the counters and the list stay
            // consistent.
            RenderVerifiedOptimizationSummary(_verifiedOptimizationSessions);
            CopyVerifiedOptimizationReportButton.IsEnabled = rows.Count > 0 && !_busy;
            SaveVerifiedOptimizationReportButton.IsEnabled = rows.Count > 0 && !_busy;
        }
        catch (Exception ex)
        {
            // Resetting to empty makes SetBusy, the copy and save handlers and the session lookups
            // all see no sessions.
            _verifiedOptimizationSessions = Array.Empty<VerifiedOptimizationSession>();
            VerifiedOptimizationList.ItemsSource = null;
            CopyVerifiedOptimizationReportButton.IsEnabled = false;
            SaveVerifiedOptimizationReportButton.IsEnabled = false;
            VerifiedOptimizationEmptyText.Text = "Verified Optimization history could not be loaded.";
            VerifiedOptimizationEmptyText.Visibility = Visibility.Visible;
            VerifiedOptimizationCountText.Text = "Evidence history unavailable";
            // Rendering an empty list sets all four counters to "0" instead of leaving old values.
            RenderVerifiedOptimizationSummary(Array.Empty<VerifiedOptimizationSession>());

            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Warning;
            HistoryStatusInfoBar.Title = "Verified Optimization history unavailable";
            HistoryStatusInfoBar.Message = ex.Message;
        }
    }

    /// <summary>
    /// Counts sessions per outcome group. Each session has a single OverallOutcome, so it is
    /// counted in at most one of the four totals.
    /// </summary>
    private void RenderVerifiedOptimizationSummary(
        IReadOnlyList<VerifiedOptimizationSession> sessions)
    {
        var improved = sessions.Count(item =>
            item.OverallOutcome == VerificationOutcome.Improved);

        var unchanged = sessions.Count(item =>
            item.OverallOutcome == VerificationOutcome.Unchanged);

        var actionOnly = sessions.Count(item =>
            item.OverallOutcome == VerificationOutcome.VerifiedActionOnly);

        // Regressed, Failed and restart-deferred outcomes are counted together as needing
        // follow-up. Other outcomes, such as Unknown, are not counted in any of the four
        // totals.
        var followUp = sessions.Count(item =>
            item.OverallOutcome is VerificationOutcome.Regressed
                or VerificationOutcome.Failed
                or VerificationOutcome.DeferredUntilRestart);

        VerifiedImprovedCountText.Text = improved.ToString("N0");
        VerifiedUnchangedCountText.Text = unchanged.ToString("N0");
        VerifiedActionOnlyCountText.Text = actionOnly.ToString("N0");
        VerifiedFollowUpCountText.Text = followUp.ToString("N0");
    }

    /// <summary>
    /// Builds one display row per session. The time is the latest recorded stage: the verification
    /// time, otherwise the action completion time, otherwise the action start time, otherwise the
    /// creation time. It is shown in local time with the "g" short pattern.
    /// </summary>
    private static VerifiedOptimizationHistoryRow CreateVerifiedOptimizationRow(
        VerifiedOptimizationSession session)
    {
        var timestamp =
            session.VerifiedAt
            ?? session.ActionCompletedAt
            ?? session.ActionStartedAt
            ?? session.CreatedAt;

        var outcome = VerificationOutcomeText(
            session.OverallOutcome,
            session.State);

        var evidence = BuildVerifiedOptimizationEvidenceText(session);

        // The action text falls back to ActionId when the title is blank.
        return new VerifiedOptimizationHistoryRow
        {
            SessionIdText = session.SessionId.ToString(),
            TimeText = timestamp.ToLocalTime().ToString("g"),
            DomainText = VerifiedOptimizationDomainText(session.Domain),
            ActionText = string.IsNullOrWhiteSpace(session.ActionTitle)
                ? session.ActionId
                : session.ActionTitle,
            OutcomeText = outcome,
            EvidenceText = evidence
        };
    }

    /// <summary>
    /// Builds the one-line evidence text. It takes the first non-blank summary, checking the
    /// verification summary, then the result summary, then the action summary, and then adds
    /// optional facts joined with " • ". For example: "Freed space • Evidence: 3 before / 3 after •
    /// 2 metric comparisons • 1 improved".
    /// </summary>
    private static string BuildVerifiedOptimizationEvidenceText(
        VerifiedOptimizationSession session)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(session.VerificationSummary))
        {
            parts.Add(session.VerificationSummary.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(session.ActionResultSummary))
        {
            parts.Add(session.ActionResultSummary.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(session.ActionSummary))
        {
            parts.Add(session.ActionSummary.Trim());
        }

        // Either flag adds the line, and both list counts are always shown, so one side can read
        // 0, as in "Evidence: 4 before / 0 after".
        if (session.HasBeforeEvidence || session.HasAfterEvidence)
        {
            parts.Add($"Evidence: {session.BeforeMetrics.Count} before / {session.AfterMetrics.Count} after");
        }

        if (session.MetricResults.Count > 0)
        {
            // The plural "s" is left off only when there is exactly one comparison.
            parts.Add(
                $"{session.MetricResults.Count} metric comparison{(session.MetricResults.Count == 1 ? "" : "s")}");
        }

        if (session.ImprovedMetricCount > 0)
        {
            parts.Add($"{session.ImprovedMetricCount} improved");
        }

        if (session.RegressedMetricCount > 0)
        {
            parts.Add($"{session.RegressedMetricCount} regressed");
        }

        // A restart that was required but has not been observed yet means verification is not
        // final.
        if (session.RestartRequired && !session.RestartObserved)
        {
            parts.Add("Restart required before final verification");
        }

        if (!string.IsNullOrWhiteSpace(session.SourceHistoryType))
        {
            parts.Add($"Linked to {session.SourceHistoryType}");
        }

        // Returned when no summary and no fact applied, so the row never shows an empty evidence
        // cell.
        if (parts.Count == 0)
        {
            return "Verification record saved; no additional evidence summary is available.";
        }

        return string.Join(" • ", parts);
    }

    private static string VerificationOutcomeText(
        VerificationOutcome outcome,
        VerifiedOptimizationState state)
    {
        // Any recorded outcome, or a pending restart, uses the shared presentation text. Only
        // Unknown outcomes fall back to a label for the current state.
        if (outcome != VerificationOutcome.Unknown || state == VerifiedOptimizationState.RestartRequired)
        {
            return VerificationPresentationService.CustomerOutcome(
                outcome,
                state);
        }

        // Reached only with an Unknown outcome and a state other than RestartRequired. Any
        // unlisted state falls to "Could not verify". NewComparisonSection always passes the
        // Verified state, so a metric with an Unknown outcome shows "Could not verify".
        return state switch
        {
            VerifiedOptimizationState.ActionRunning => "Action running",
            VerifiedOptimizationState.BeforeCaptured => "Before state captured",
            VerifiedOptimizationState.ActionCompleted => "Action completed",
            VerifiedOptimizationState.VerificationRunning => "Verifying",
            VerifiedOptimizationState.Canceled => "Canceled",
            _ => "Could not verify"
        };
    }

    /// <summary>
    /// Only the two multi-word domains get spaced labels; every other domain shows its enum member
    /// name as it stands.
    /// </summary>
    private static string VerifiedOptimizationDomainText(
        VerifiedOptimizationDomain domain)
    {
        return domain switch
        {
            VerifiedOptimizationDomain.WindowsReliability => "Windows Reliability",
            VerifiedOptimizationDomain.WindowsRepair => "Windows Repair",
            _ => domain.ToString()
        };
    }

    /// <summary>
    /// The Tag is the row's SessionIdText. A sender that is not a Button, a non-string Tag or a Tag
    /// that does not parse as a Guid returns silently.
    /// </summary>
    private async void VerifiedOptimizationViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button
            {
                Tag: string sessionText
            }
            || !Guid.TryParse(sessionText, out var sessionId))
        {
            return;
        }

        var session = _verifiedOptimizationSessions.FirstOrDefault(
            item => item.SessionId == sessionId);

        // The record can disappear when a refresh replaced the cached sessions after the list was
        // drawn.
        if (session is null)
        {
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Warning;
            HistoryStatusInfoBar.Title = "Verification details unavailable";
            HistoryStatusInfoBar.Message = "The selected Verified Optimization record is no longer available.";
            return;
        }

        // Same content, title fallback, open-source rule and branding as
        // ShowUnifiedVerificationDetailsAsync, so the verified list and the timeline show
        // identical dialogs.
        var content = BuildVerifiedOptimizationDetailsContent(session);

        var canOpenSource = CanOpenVerifiedOptimizationSource(session);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = string.IsNullOrWhiteSpace(session.ActionTitle)
                ? "Verified Optimization Details"
                : session.ActionTitle,
            Content = content,
            PrimaryButtonText = canOpenSource ? "Open Source Module" : string.Empty,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorHistoryDialogBranding(dialog);

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Primary && canOpenSource)
        {
            OpenVerifiedOptimizationSource(session);
        }
    }

    /// <summary>
    /// Builds the verification dialog body. It shows the domain, the verification text, the raw
    /// state and whether the action succeeded, then optional result, verification and restart
    /// sections, then before and after evidence, the comparisons, related timeline activity and the
    /// source history link. The panel is wrapped in a ScrollViewer capped at 620 height, inside an
    /// outer StackPanel.
    /// </summary>
    private StackPanel BuildVerifiedOptimizationDetailsContent(
        VerifiedOptimizationSession session)
    {
        var summaryPanel = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 760
        };

        summaryPanel.Children.Add(NewDetailText(
            $"Domain: {VerifiedOptimizationDomainText(session.Domain)}"));

        summaryPanel.Children.Add(NewDetailText(
            $"Verification: {VerificationOutcomeText(session.OverallOutcome, session.State)}"));

        // This shows the raw enum name of the state, while the "Verification" line above uses the
        // friendly outcome text.
        summaryPanel.Children.Add(NewDetailText(
            $"Action state: {session.State}"));

        summaryPanel.Children.Add(NewDetailText(
            $"Action succeeded: {(session.ActionSucceeded ? "Yes" : "No")}"));

        if (!string.IsNullOrWhiteSpace(session.ActionResultSummary))
        {
            summaryPanel.Children.Add(NewDetailSection(
                "ACTION RESULT",
                session.ActionResultSummary));
        }

        if (!string.IsNullOrWhiteSpace(session.VerificationSummary))
        {
            summaryPanel.Children.Add(NewDetailSection(
                "VERIFICATION SUMMARY",
                session.VerificationSummary));
        }

        // The restart section appears only when a restart was required. It says whether the
        // restart was observed and appends the trimmed reason after a space.
        if (session.RestartRequired)
        {
            var restart = session.RestartObserved
                ? "Windows restart was observed."
                : "Windows restart is still required before final verification.";

            if (!string.IsNullOrWhiteSpace(session.RestartReason))
            {
                restart += " " + session.RestartReason.Trim();
            }

            summaryPanel.Children.Add(NewDetailSection("RESTART", restart));
        }

        // The evidence and comparison sections are always added; when their lists are empty they
        // show placeholder text instead of being left out.
        summaryPanel.Children.Add(NewEvidenceSection(
            "BEFORE EVIDENCE",
            session.BeforeMetrics));

        summaryPanel.Children.Add(NewEvidenceSection(
            "AFTER EVIDENCE",
            session.AfterMetrics));

        summaryPanel.Children.Add(NewComparisonSection(session.MetricResults));


        // Links into the unified timeline through the session id. When the timeline is not loaded
        // or has no matching event, the related section is left out.
        var relatedEvent = FindUnifiedHistoryVerificationEvent(session.SessionId);

        if (relatedEvent is not null)
        {
            AddRelatedUnifiedHistorySection(summaryPanel, relatedEvent);
        }

        if (!string.IsNullOrWhiteSpace(session.SourceHistoryType))
        {
            // The record id is appended only when a history type exists and the id is non-blank.
            var source = $"Linked to authoritative {session.SourceHistoryType} history";

            if (!string.IsNullOrWhiteSpace(session.SourceHistoryId))
            {
                source += $". Record: {session.SourceHistoryId}";
            }

            summaryPanel.Children.Add(NewDetailSection("SOURCE HISTORY", source));
        }

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 620,
            Content = summaryPanel
        };

        var panel = new StackPanel();
        panel.Children.Add(scrollViewer);

        return panel;
    }

    /// <summary>
    /// Finds the timeline event projected from a verified session. The match ignores case because
    /// Guid.ToString() produces lowercase text, while the stored SourceRecordId may use another
    /// casing.
    /// </summary>
    private UnifiedHistoryEvent? FindUnifiedHistoryVerificationEvent(Guid sessionId)
    {
        if (_unifiedHistorySnapshot is null)
        {
            return null;
        }

        var sourceId = sessionId.ToString();

        return _unifiedHistorySnapshot.Events.FirstOrDefault(item =>
            item.SourceKind == UnifiedHistorySourceKind.VerifiedOptimization
            && string.Equals(
                item.SourceRecordId,
                sourceId,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds a "RELATED ACTIVITY" section that lists related timeline events, one per line, as local
    /// short time, source, title and status, followed by a disclaimer. Nothing is added when the
    /// query finds no related events.
    /// </summary>
    private void AddRelatedUnifiedHistorySection(
        StackPanel container,
        UnifiedHistoryEvent item)
    {
        var relatedEvents = GetRelatedUnifiedHistoryEvents(item);

        if (relatedEvents.Count == 0)
        {
            return;
        }

        var lines = new List<string>();

        foreach (var related in relatedEvents)
        {
            lines.Add(
                $"{related.Timestamp.ToLocalTime():g} • {related.SourceText} • {related.Title} • {related.Status}");
        }

        // The blank line separates the event list from the relationship note when the lines are
        // joined with newlines.
        lines.Add(string.Empty);
        lines.Add("Relationship note: GalnoNor matched these records by module and timestamp proximity. This is timeline context, not proof that one event caused another.");

        container.Children.Add(NewDetailSection(
            "RELATED ACTIVITY",
            string.Join(Environment.NewLine, lines)));
    }

    /// <summary>
    /// Asks the query service for up to 10 events related to the given one, choosing from the
    /// loaded timeline. Without a timeline it returns an empty list, which suppresses the section.
    /// </summary>
    private IReadOnlyList<UnifiedHistoryEvent> GetRelatedUnifiedHistoryEvents(
        UnifiedHistoryEvent item)
    {
        if (_unifiedHistorySnapshot is null)
        {
            return Array.Empty<UnifiedHistoryEvent>();
        }

        return _unifiedHistoryQueryService.GetRelated(
            _unifiedHistorySnapshot.Events,
            item,
            10);
    }

    private static string NormalizeRelatedHistoryArea(string? area)
    {
        if (string.IsNullOrWhiteSpace(area))
        {
            return string.Empty;
        }

        var normalized = area.Trim();

        return normalized switch
        {
            "Network" => "Network",
            "Network Repair" => "Network",
            "Windows Integrity Repair" => "Windows Repair",
            "Repair" => "Windows Repair",
            _ => normalized
        };
    }

    /// <summary>
    /// Shared body text for the dialogs; WrapWholeWords wraps long values at word boundaries inside
    /// the dialog's MaxWidth.
    /// </summary>
    private static TextBlock NewDetailText(string text)
    {
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.WrapWholeWords
        };
    }

    /// <summary>
    /// A small semibold caption above wrapped body text; every titled detail row in both dialogs
    /// uses this layout.
    /// </summary>
    private static StackPanel NewDetailSection(string title, string text)
    {
        var section = new StackPanel
        {
            Spacing = 4
        };

        section.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 60
        });

        section.Children.Add(NewDetailText(text));

        return section;
    }

    /// <summary>
    /// Lists evidence metrics as "label: value", plus the source when one is known. The label falls
    /// back to Key. The value falls back to NumericValue formatted "0.###", so 12.34567 shows as
    /// "12.346" and 5 shows as "5", and then to "Recorded" when there is no number.
    /// </summary>
    private static StackPanel NewEvidenceSection(
        string title,
        IReadOnlyList<VerificationMetricSnapshot> metrics)
    {
        var section = new StackPanel
        {
            Spacing = 6
        };

        section.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 60
        });

        // An empty metric list shows a placeholder line, so the section heading never stands
        // alone.
        if (metrics.Count == 0)
        {
            section.Children.Add(NewDetailText("No evidence recorded."));
            return section;
        }

        foreach (var metric in metrics)
        {
            var label = string.IsNullOrWhiteSpace(metric.Label)
                ? metric.Key
                : metric.Label;

            var value = string.IsNullOrWhiteSpace(metric.DisplayValue)
                ? metric.NumericValue?.ToString("0.###") ?? "Recorded"
                : metric.DisplayValue;

            var source = string.IsNullOrWhiteSpace(metric.EvidenceSource)
                ? string.Empty
                : $" • Source: {metric.EvidenceSource}";

            section.Children.Add(NewDetailText($"{label}: {value}{source}"));
        }

        return section;
    }

    /// <summary>
    /// Lists each before/after comparison with its outcome text, its before and after display
    /// values and an optional summary, under a fixed caption.
    /// </summary>
    private static StackPanel NewComparisonSection(
        IReadOnlyList<VerifiedOptimizationMetricResult> results)
    {
        var section = new StackPanel
        {
            Spacing = 8
        };

        section.Children.Add(new TextBlock
        {
            Text = "MEASURED COMPARISONS",
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 60
        });

        if (results.Count == 0)
        {
            section.Children.Add(NewDetailText(
                "No measured before/after comparisons were available."));
            return section;
        }

        foreach (var result in results)
        {
            var label = string.IsNullOrWhiteSpace(result.Label)
                ? result.Key
                : result.Label;

            // A missing before or after snapshot shows "Not recorded" instead of leaving a gap.
            var before = result.Before?.DisplayValue ?? "Not recorded";
            var after = result.After?.DisplayValue ?? "Not recorded";

            var summary = string.IsNullOrWhiteSpace(result.Summary)
                ? string.Empty
                : $" • {result.Summary}";

            section.Children.Add(NewDetailText(
                $"{label}: {VerificationOutcomeText(result.Outcome, VerifiedOptimizationState.Verified)} • Before: {before} • After: {after}{summary}"));
        }

        return section;
    }

    private void OpenDeveloperDiagnosticsButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    }

    private void RunRecoveryBaselineAutomationRegressionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    }

    private void RunUnifiedHistoryRegressionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    }

    private async void RunVerifiedOptimizationRegressionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Copies a report built from all cached verified sessions, the same set the list shows. It
    /// does nothing when there are none.
    /// </summary>
    private void CopyVerifiedOptimizationReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_verifiedOptimizationSessions.Count == 0)
        {
            return;
        }

        var package = new DataPackage();
        package.SetText(_verifiedOptimizationReportService
            .BuildHistoryReport(_verifiedOptimizationSessions));
        Clipboard.SetContent(package);

        PageOperationStatus.ShowSuccess(
            "Verified Optimization report copied",
            "The current Scan → Fix → Verify evidence report was copied to the clipboard.");

        HistoryStatusInfoBar.IsOpen = true;
        HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
        HistoryStatusInfoBar.Title = "Verified Optimization report copied";
        HistoryStatusInfoBar.Message = "The current evidence-backed before/after report was copied to the clipboard.";
    }

    /// <summary>
    /// The service chooses the file location and returns it. Failures are caught and shown in both
    /// status areas, so none escape the async void handler.
    /// </summary>
    private async void SaveVerifiedOptimizationReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_verifiedOptimizationSessions.Count == 0)
        {
            return;
        }

        try
        {
            var path = await _verifiedOptimizationReportService
                .SaveHistoryReportAsync(_verifiedOptimizationSessions);

            PageOperationStatus.ShowSuccess("Verified Optimization report saved", path);
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
            HistoryStatusInfoBar.Title = "Verified Optimization report saved";
            HistoryStatusInfoBar.Message = $"Saved to: {path}";
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError("Could not save Verified Optimization report", ex.Message);
            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Error;
            HistoryStatusInfoBar.Title = "Could not save Verified Optimization report";
            HistoryStatusInfoBar.Message = ex.Message;
        }
    }

    /// <summary>
    /// Copies a report built from the whole global snapshot, not from the module or search filter
    /// currently applied to the list.
    /// </summary>
    private void CopyHistoryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is null)
        {
            return;
        }

        var package = new DataPackage();
        package.SetText(_historyService.BuildReport(_snapshot));
        Clipboard.SetContent(package);

        HistoryStatusInfoBar.IsOpen = true;
        HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
        HistoryStatusInfoBar.Title = "Global history report copied";
        HistoryStatusInfoBar.Message = "The current Optimization / Repair History report was copied to the clipboard.";
    }

    /// <summary>
    /// The returned path is shown in the info bar and the status area. Exceptions are reported
    /// there instead of escaping the async void handler.
    /// </summary>
    private async void SaveHistoryReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is null)
        {
            return;
        }

        try
        {
            var path = await _historyService.SaveReportAsync(_snapshot);

            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Success;
            HistoryStatusInfoBar.Title = "Global history report saved";
            HistoryStatusInfoBar.Message = $"Saved to: {path}";

            PageOperationStatus.ShowSuccess(
                "Global history report saved",
                path);
        }
        catch (Exception ex)
        {
            PageOperationStatus.ShowError(
                "Could not save global history report",
                ex.Message);

            HistoryStatusInfoBar.IsOpen = true;
            HistoryStatusInfoBar.Severity = InfoBarSeverity.Error;
            HistoryStatusInfoBar.Title = "Could not save global history report";
            HistoryStatusInfoBar.Message = ex.Message;
        }
    }

    /// <summary>
    /// Single place that locks and unlocks the page. The verified and unified report buttons are
    /// recomputed from the cached data every time. The global undo, copy and save buttons are
    /// forced off while busy and restored from _snapshot when idle; with no snapshot they keep
    /// whatever state they already had.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;

        RefreshHistoryButton.IsEnabled = !busy;
        ModuleFilterComboBox.IsEnabled = !busy;
        HistorySearchBox.IsEnabled = !busy;
        CopyVerifiedOptimizationReportButton.IsEnabled = !busy && _verifiedOptimizationSessions.Count > 0;
        SaveVerifiedOptimizationReportButton.IsEnabled = !busy && _verifiedOptimizationSessions.Count > 0;
        CopyUnifiedHistoryReportButton.IsEnabled = !busy && _unifiedHistorySnapshot is not null && _unifiedHistorySnapshot.TotalCount > 0;
        SaveUnifiedHistoryReportButton.IsEnabled = !busy && _unifiedHistorySnapshot is not null && _unifiedHistorySnapshot.TotalCount > 0;

        if (busy)
        {
            UndoLatestStartupButton.IsEnabled = false;
            CopyHistoryReportButton.IsEnabled = false;
            SaveHistoryReportButton.IsEnabled = false;
            return;
        }

        if (_snapshot is not null)
        {
            UndoLatestStartupButton.IsEnabled = _snapshot.CanUndoLatestStartup;
            CopyHistoryReportButton.IsEnabled = _snapshot.TotalActivities > 0;
            SaveHistoryReportButton.IsEnabled = _snapshot.TotalActivities > 0;
        }
    }

    /// <summary>
    /// Used by the global search. A null or whitespace-only field never matches, and the match
    /// ignores case anywhere in the value.
    /// </summary>
    private static bool Contains(string? value, string search)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Restyles a dialog with fixed ARGB brushes, a 1-pixel border and 14-pixel corners. It applies
    /// the primary and close button styles from page resources only when those entries are Style
    /// objects.
    /// </summary>
    private void ApplyGalnoNorHistoryDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        if (Resources["RfDialogPrimaryButton"] is Style rfPrimaryButtonStyle)
        {
            dialog.PrimaryButtonStyle = rfPrimaryButtonStyle;
        }

        if (Resources["RfDialogCloseButton"] is Style rfCloseButtonStyle)
        {
            dialog.CloseButtonStyle = rfCloseButtonStyle;
        }

        // Only a plain string title is replaced with the two-line header. A second call finds a
        // StackPanel title and leaves it alone, so branding twice does not nest headers.
        if (dialog.Title is string dialogTitle)
        {
            var titleHeader = new StackPanel { Spacing = 3 };

            titleHeader.Children.Add(new TextBlock
            {
                Text = "GALNONOR HISTORY",
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 0, 210, 255))
            });

            titleHeader.Children.Add(new TextBlock
            {
                Text = dialogTitle,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.WrapWholeWords
            });

            // From here on Title holds UI elements, not text, so code that needs the title string
            // must read it before branding.
            dialog.Title = titleHeader;
        }
    }
}
