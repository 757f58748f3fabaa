/*
 * Shows a privacy assessment of Windows settings and activity traces, and manages the app's own
 * local data by exporting it, clearing its history or deleting its logs. AssessAsync rebuilds the
 * findings as rows of text blocks and buttons, and each row's buttons carry their PrivacyFinding
 * in Tag. Every long action runs through RunAsync, which turns on the busy state, turns a thrown
 * exception into an error status and logs it under a named area. After an action that changes
 * something, the history is refreshed and the assessment re-run, and only then is the action's own
 * result shown, so the last status describes the action. Clearing traces, clearing history and
 * deleting logs first ask for confirmation.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class PrivacyCenterPage : Page
    {
        /// <summary>
        /// Id of the one finding whose button clears activity traces instead of calling
        /// ApplyFindingAsync. It has to match the Id the service gives that finding, or the finding
        /// falls through to the normal apply path.
        /// </summary>
        private const string ActivityTracesFindingId = "windows-activity-traces";
        private readonly PrivacyCenterService _service = new();
        private readonly PrivacyCenterHistoryService _history = new();
        /// <summary>
        /// Set on the first Loaded event so returning to the page does not repeat the history read,
        /// inventory read and assessment.
        /// </summary>
        private bool _loaded;

        public PrivacyCenterPage()
        {
            InitializeComponent();
        }

        private async void PrivacyCenterPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            await RefreshHistoryAsync();
            // The inventory read is synchronous and catches its own errors, so a failed read shows
            // only in the data counts text and the assessment still runs.
            RefreshInventory();
            await AssessAsync();
        }

        private async void AssessButton_Click(object sender, RoutedEventArgs e)
        {
            await AssessAsync();
        }

        private async Task AssessAsync()
        {
            // Runs under the "PrivacyCenter.Assess" log area; when the read fails, the counts and
            // the finding rows keep what the previous assessment showed.
            await RunAsync("Privacy assessment failed", "PrivacyCenter.Assess", async () =>
            {
                ShowStatus(InfoBarSeverity.Informational, "Assessing privacy settings", "GalnoNor is reading Windows privacy settings and activity traces. Nothing is being changed.");
                var result = await _service.AssessAsync();
                PermissionCategoriesText.Text = result.PermissionCategoriesReviewed.ToString("N0");
                SensitivePermissionsText.Text = result.AppsWithAllowedSensitivePermissions.ToString("N0");
                // Trace files and registry values are added into one count, with the formatted
                // byte size in brackets; for example, 40 files and 12 values show as 52 followed
                // by the size.
                TraceRecordsText.Text = $"{result.ActivityTraceFiles + result.ActivityTraceRegistryValues:N0} ({BrowserPrivacyScanResult.FormatBytes(result.ActivityTraceBytes)})";
                // Old rows are cleared first, so a re-assessment replaces the findings instead of
                // appending to them.
                FindingsPanel.Children.Clear();
                foreach (var finding in result.Findings)
                {
                    FindingsPanel.Children.Add(BuildFindingRow(finding));
                }

                ShowStatus(InfoBarSeverity.Success, "Privacy assessment complete", $"Reviewed {result.Findings.Count:N0} privacy finding(s).");
            });
        }

        /// <summary>
        /// Builds one finding as a vertical stack of text lines, then a horizontal row holding its
        /// action controls.
        /// </summary>
        private UIElement BuildFindingRow(PrivacyFinding finding)
        {
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock { Text = finding.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = $"{finding.CategoryText} • {finding.RiskText} • Current: {finding.CurrentState}", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = finding.WhatHappened, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = finding.WhyItMatters, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
            row.Children.Add(new TextBlock { Text = "Evidence: " + finding.Evidence, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
            row.Children.Add(new TextBlock { Text = "Recommended: " + finding.RecommendedAction, TextWrapping = TextWrapping.Wrap });

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A finding that cannot be applied gets a text instead of a button: a review-only note
            // when its risk is ReviewRequired, otherwise "No change needed."
            if (finding.CanApplyDirectly)
            {
                // The activity-trace finding is cleared through its own action; the service's
                // apply step changes only the two Windows settings it manages.
                var apply = new Button { Content = finding.Id == ActivityTracesFindingId ? "Clear Activity Traces" : "Apply", Tag = finding };
                apply.Click += ApplyFindingButton_Click;
                actions.Children.Add(apply);
            }
            else
            {
                actions.Children.Add(new TextBlock
                {
                    Text = finding.Risk == PrivacyFindingRisk.ReviewRequired
                        ? "Review only: GalnoNor does not change this setting."
                        : "No change needed.",
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // The Settings button depends only on a non-blank SettingsUri, so a finding can have
            // it with or without an Apply button.
            if (!string.IsNullOrWhiteSpace(finding.SettingsUri))
            {
                var open = new Button { Content = "Open Windows Settings", Tag = finding };
                open.Click += OpenSettingsButton_Click;
                actions.Children.Add(open);
            }

            row.Children.Add(actions);
            return row;
        }

        private async void ApplyFindingButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not PrivacyFinding finding)
            {
                return;
            }

            // The trace finding goes through ClearTracesAsync and its confirmation dialog; the
            // other findings are applied without asking.
            if (finding.Id == ActivityTracesFindingId)
            {
                await ClearTracesAsync();
                return;
            }

            await RunAsync("Privacy setting not applied", "PrivacyCenter.Apply", async () =>
            {
                var result = await _service.ApplyFindingAsync(finding);
                // The re-assessment handles its own failures through a nested RunAsync, so a
                // failed assessment does not stop the result from being shown afterwards.
                await RefreshHistoryAsync();
                await AssessAsync();
                // Shown after the re-assessment, which replaces the status with its own.
                ShowResult(result);
            });
        }

        private async void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is checked before the call; a false return shows a warning, and a sender
            // without a finding does nothing.
            if ((sender as Button)?.Tag is PrivacyFinding finding && !await _service.OpenSettingsAsync(finding.SettingsUri))
            {
                ShowStatus(InfoBarSeverity.Warning, "Windows Settings did not open", "Open Settings > Privacy & security manually to review " + finding.Title + ".");
            }
        }

        private async void ClearTracesButton_Click(object sender, RoutedEventArgs e)
        {
            await ClearTracesAsync();
        }

        private async Task ClearTracesAsync()
        {
            // Shared by the toolbar button and the trace finding's button, so both paths show the
            // same confirmation and a cancel leaves everything unchanged.
            if (!await ConfirmAsync(
                    "Clear recent Windows activity traces?",
                    "GalnoNor will delete recent-item and jump-list shortcut files and the Run and Explorer address-bar history for this Windows account. " +
                    "Documents and personal files are not removed. This cannot be undone.",
                    "Clear Traces"))
            {
                return;
            }

            await RunAsync("Activity trace cleanup failed", "PrivacyCenter.ClearActivityTraces", async () =>
            {
                // The history is refreshed and the assessment re-run before the result is shown,
                // so the trace count reflects the cleanup.
                var result = await _service.ClearActivityTracesAsync();
                await RefreshHistoryAsync();
                await AssessAsync();
                // Shown after the re-assessment, which replaces the status with its own.
                ShowResult(result);
            });
        }

        private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a false return leads to the warning; the folder path itself is the one
            // RefreshInventory put on screen.
            if (!_service.OpenLocalDataFolder())
            {
                ShowStatus(InfoBarSeverity.Warning, "Folder did not open", "Open the folder shown above manually.");
            }
        }

        private async void ExportDataButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync("Local data export failed", "PrivacyCenter.Export", async () =>
            {
                // The returned path is shown in the status so the user can find the export.
                var path = await _service.ExportLocalDataAsync();
                ShowStatus(InfoBarSeverity.Success, "Local data exported", "GalnoNor saved a copy of its local data to " + path);
            });
        }

        private async void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await ConfirmAsync(
                    "Clear GalnoNor's local history?",
                    "GalnoNor will delete its own history and activity records on this PC, including Startup undo history. Settings, diagnostic logs and exports are kept. This cannot be undone.",
                    "Clear History"))
            {
                return;
            }

            await RunAsync("Local history was not cleared", "PrivacyCenter.ClearHistory", async () =>
            {
                // The count of deleted files is shown first; the inventory and the history list
                // are then re-read so both reflect the deletion.
                var deleted = await _service.ClearLocalHistoryAsync();
                ShowStatus(InfoBarSeverity.Success, "Local history cleared", $"Deleted {deleted:N0} GalnoNor history file(s).");
                RefreshInventory();
                await RefreshHistoryAsync();
            });
        }

        private async void DeleteLogsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await ConfirmAsync(
                    "Delete GalnoNor diagnostic logs?",
                    "GalnoNor will delete the files in its Logs folder. History, settings and exports are kept. This cannot be undone.",
                    "Delete Logs"))
            {
                return;
            }

            await RunAsync("Diagnostic logs were not deleted", "PrivacyCenter.DeleteLogs", async () =>
            {
                // Only the inventory is re-read here, because deleting logs does not touch the
                // history list.
                var deleted = await _service.DeleteDiagnosticLogsAsync();
                ShowStatus(InfoBarSeverity.Success, "Diagnostic logs deleted", $"Deleted {deleted:N0} diagnostic log file(s).");
                RefreshInventory();
            });
        }

        private void RefreshInventory()
        {
            try
            {
                // Read synchronously. When it throws, only the counts line shows the error, and
                // the folder, analytics and tracking lines keep their previous text.
                var inventory = _service.GetGalnoNorDataInventory();
                DataFolderText.Text = "Stored in: " + inventory.StateDirectory;
                // For example, 12 data files and 3 log files show as "12 data file(s), 3 log
                // file(s), " followed by the formatted total size.
                DataCountsText.Text = $"{inventory.LocalJsonFiles:N0} data file(s), {inventory.LocalLogFiles:N0} log file(s), {BrowserPrivacyScanResult.FormatBytes(inventory.LocalDataBytes)} in total.";
                AnalyticsText.Text = inventory.AnalyticsEnabled ? "Usage analytics: on" : "Usage analytics: off";
                InstallTrackingText.Text = inventory.InstallTrackingSummary;
            }
            catch (Exception ex)
            {
                DataCountsText.Text = "GalnoNor could not read its local data folder: " + ex.Message;
                GalnoNorDiagnosticLogService.LogException("PrivacyCenter.Inventory", ex);
            }
        }

        private async Task RefreshHistoryAsync()
        {
            // Fills the history list with up to 8 recent entries.
            HistoryItems.ItemsSource = await _history.GetRecentAsync(8);
        }

        /// <summary>
        /// Runs one action with the busy state on and turns it off in finally even when the action
        /// throws. An exception becomes an error status titled failedTitle with the exception
        /// message, and is logged under logArea. Nested calls are possible: the inner call's
        /// finally turns busy off before the outer action ends.
        /// </summary>
        private async Task RunAsync(string failedTitle, string logArea, Func<Task> work)
        {
            SetBusy(true);
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                ShowStatus(InfoBarSeverity.Error, failedTitle, ex.Message);
                GalnoNorDiagnosticLogService.LogException(logArea, ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns true only for the primary button; Cancel is the default, and closing the dialog
        /// any other way counts as a refusal.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string content, string primaryText)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = title,
                Content = content,
                PrimaryButtonText = primaryText,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Success when the result is verified, Warning when the action completed but was not
        /// verified, and Error when it did not complete; for example, Verified false with
        /// ActionCompleted true gives Warning.
        /// </summary>
        private void ShowResult(PrivacyActionResult result)
        {
            ShowStatus(
                result.Verified ? InfoBarSeverity.Success : result.ActionCompleted ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
                $"{result.Action}: {result.VerificationOutcome}",
                $"{result.Summary} Before: {result.BeforeState}. After: {result.AfterState}.");
        }

        private void ShowStatus(InfoBarSeverity severity, string title, string message)
        {
            // IsOpen is set on every call because the bar may have been closed since it was last
            // shown.
            StatusInfoBar.IsOpen = true;
            StatusInfoBar.Severity = severity;
            StatusInfoBar.Title = title;
            StatusInfoBar.Message = message;
        }

        /// <summary>
        /// Only the five toolbar buttons are disabled; the Open data folder button and the buttons
        /// inside finding rows stay usable while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            BusyRing.IsActive = busy;
            BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            AssessButton.IsEnabled = !busy;
            ClearTracesButton.IsEnabled = !busy;
            ExportDataButton.IsEnabled = !busy;
            ClearHistoryButton.IsEnabled = !busy;
            DeleteLogsButton.IsEnabled = !busy;
        }
    }
}
