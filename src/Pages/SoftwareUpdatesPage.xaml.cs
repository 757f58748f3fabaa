/*
 * Scans for application updates through SoftwareUpdateService, lists them, and installs one row or
 * the selected rows after an entitlement check and a confirmation dialog. On load it refreshes
 * plan access, then the update history, then runs a scan. Scans and installs share one
 * cancellation source and a busy flag set through SetBusy. While busy, a new scan or install
 * returns at once, and the scan button, list and update button are disabled. After an install, the
 * history and the update list are reloaded and the selection is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class SoftwareUpdatesPage : Page
    {
        private readonly SoftwareUpdateService _service = new SoftwareUpdateService();
        private readonly SoftwareUpdateHistoryService _historyService = new SoftwareUpdateHistoryService();
        /// <summary>
        /// Replaced at the start of each scan or install; the previous source is cancelled and
        /// disposed before the new one is created.
        /// </summary>
        private CancellationTokenSource? _operationCts;
        /// <summary>
        /// Cached by RefreshAccessAsync; RunUpdatesAsync refreshes it again right before deciding
        /// whether to show the entitlement prompt.
        /// </summary>
        private bool _hasFullAccess;
        /// <summary>
        /// Changed only through SetBusy; it guards ScanAsync and RunUpdatesAsync against re-entry
        /// and feeds the enabled state of the update button.
        /// </summary>
        private bool _busy;

        public SoftwareUpdatesPage()
        {
            InitializeComponent();
        }

        private async void SoftwareUpdatesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Access runs first so the plan text and button label are set before the scan starts;
            // each step waits for the previous one.
            await RefreshAccessAsync();
            await RefreshHistoryAsync();
            await ScanAsync();
        }

        private async Task RefreshAccessAsync()
        {
            await SubscriptionService.Instance.InitializeAsync();
            _hasFullAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.SoftwareUpdates);
            var tier = FeatureEntitlementService.Instance.GetEffectiveTier();
            PlanAccessText.Text = _hasFullAccess ? $"GalnoNor {tier} • Updates included" : "GalnoNor Free • Scan & review";
            UpdateSelectedButton.Content = _hasFullAccess ? "Update Selected" : "Update Selected • PLUS";
            // Same rule as SelectionChanged and SetBusy: enabled only when idle and at least one
            // row is selected.
            UpdateSelectedButton.IsEnabled = !_busy && UpdatesListView.SelectedItems.Count > 0;
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            await ScanAsync();
        }

        private async Task ScanAsync()
        {
            if (_busy) return;
            // The flag is set before any await, so a second click during the scan hits the guard
            // above.
            SetBusy(true, "Checking applications for available updates…");
            _operationCts?.Cancel();
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();

            try
            {
                var result = await _service.ScanAsync(_operationCts.Token);
                LastCheckText.Text = result.ScannedAt.ToLocalTime().ToString("g");
                // On failure the count shows a dash and the list is emptied, so rows from an
                // earlier scan cannot be updated.
                AvailableCountText.Text = result.Succeeded ? result.UpdateCount.ToString() : "—";
                UpdatesListView.ItemsSource = result.Succeeded ? result.Updates : Array.Empty<SoftwareUpdateItem>();
                // Success with zero updates gives the up-to-date text, success with updates gives
                // the selection hint, and failure shows the service message.
                NoUpdatesText.Text = result.Succeeded
                    ? result.UpdateCount == 0
                        ? "Your supported applications are up to date according to Windows Package Manager."
                        : "Select apps above to update them. GalnoNor will verify each completed update."
                    : result.Message;
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = result.Succeeded
                    ? result.UpdateCount == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Informational
                    : InfoBarSeverity.Warning;
                StatusInfoBar.Title = result.Succeeded ? "Software update scan complete" : "Software update scan unavailable";
                // The counts use N0 formatting, so 1234 is shown as 1,234.
                StatusInfoBar.Message = result.Succeeded
                    ? $"{result.Message} {result.VerifiedSourceCount:N0} update(s) use a recognized Windows Package Manager source; {result.SecurityRelevantCount:N0} update(s) have elevated security relevance for review."
                    : result.Message;
            }
            catch (OperationCanceledException)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Warning;
                StatusInfoBar.Title = "Software update scan canceled";
                StatusInfoBar.Message = "No application changes were made.";
            }
            finally
            {
                SetBusy(false);
                // Runs after SetBusy(false), so the update button's enabled state uses the idle
                // flag and the new list.
                await RefreshAccessAsync();
            }
        }

        private void UpdatesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionText.Text = UpdatesListView.SelectedItems.Count == 1
                ? "1 selected"
                : $"{UpdatesListView.SelectedItems.Count} selected";
            UpdateSelectedButton.IsEnabled = !_busy && UpdatesListView.SelectedItems.Count > 0;
        }

        private async void UpdateOneButton_Click(object sender, RoutedEventArgs e)
        {
            // Per-row buttons carry their item in Tag; a click from any other source is ignored.
            if (sender is not Button button || button.Tag is not SoftwareUpdateItem item) return;
            await RunUpdatesAsync(new[] { item });
        }

        private async void UpdateSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = UpdatesListView.SelectedItems.OfType<SoftwareUpdateItem>().ToList();
            if (selected.Count == 0) return;
            await RunUpdatesAsync(selected);
        }

        private async Task RunUpdatesAsync(IReadOnlyList<SoftwareUpdateItem> items)
        {
            if (_busy || items.Count == 0) return;

            // Re-reads access so a plan change since the page loaded is honoured; a declined
            // prompt returns before anything is installed.
            await RefreshAccessAsync();
            if (!_hasFullAccess)
            {
                var allowed = await EntitlementActionPromptService.RequireFullAccessAsync(
                    XamlRoot,
                    GalnoNorFeature.SoftwareUpdates,
                    "software_updates",
                    "Install software updates");
                if (!allowed) return;
            }

            // For one item, e.g. name X from 1.0 to 2.0, this reads "Update X from 1.0 to 2.0?".
            var description = items.Count == 1
                ? $"Update {items[0].Name} from {items[0].InstalledVersion} to {items[0].AvailableVersion}?"
                : $"Update {items.Count} selected applications one at a time? GalnoNor stops if an update fails so you can review the result before continuing.";

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = $"Install selected software update{(items.Count == 1 ? string.Empty : "s")}",
                Content = $"{description}\n\nWindows Package Manager may open the vendor installer. GalnoNor will not force a reboot.",
                PrimaryButtonText = items.Count == 1 ? "Update" : "Update Selected",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // Any result other than the primary button, including dismissing the dialog, ends here
            // before the busy state is entered.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            SetBusy(true, "Preparing software update…");
            _operationCts?.Cancel();
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();

            try
            {
                // Progress<T> captures the UI context it is created on, so these callbacks run
                // there and can set InfoBar properties.
                var progress = new Progress<string>(message =>
                {
                    StatusInfoBar.IsOpen = true;
                    StatusInfoBar.Severity = InfoBarSeverity.Informational;
                    StatusInfoBar.Title = "Software update in progress";
                    StatusInfoBar.Message = message;
                });
                var results = await _service.UpdateManyAsync(items, progress, _operationCts.Token);
                // Null when the service returned no results; the message lines below fall back for
                // that case.
                var final = results.LastOrDefault();
                var verified = results.Count(result => result.Verified);
                // Needs one result per item and all of them succeeded: with 3 items and 2
                // successful results, this is false and the bar shows Error "Software update
                // stopped".
                var succeeded = results.Count == items.Count && results.All(result => result.Succeeded);
                StatusInfoBar.IsOpen = true;
                // All succeeded and all verified gives Success; all succeeded with some unverified
                // gives Warning; anything else gives Error.
                StatusInfoBar.Severity = succeeded && verified == results.Count
                    ? InfoBarSeverity.Success
                    : succeeded ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
                StatusInfoBar.Title = succeeded && verified == results.Count
                    ? "Software update verified"
                    : succeeded ? "Software update completed — verification needs review" : "Software update stopped";
                // With several results this reads, e.g., "2 of 3 completed updates were verified."
                // followed by the last result's message.
                StatusInfoBar.Message = results.Count > 1
                    ? $"{verified} of {results.Count} completed updates were verified. {final?.Message ?? string.Empty}"
                    : final?.Message ?? "No update result was returned.";
                await RefreshHistoryAsync();
                // Still busy here because SetBusy(false) runs in finally, so ScanAsync would
                // return on its guard; this variant skips the guard and passes no token.
                await ScanAsyncAfterOperationAsync();
            }
            catch (OperationCanceledException)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Warning;
                StatusInfoBar.Title = "Software update canceled";
                StatusInfoBar.Message = "GalnoNor stopped its workflow. If a vendor installer had already started, review that installer before running another update.";
            }
            finally
            {
                SetBusy(false);
                await RefreshAccessAsync();
            }
        }

        private async Task ScanAsyncAfterOperationAsync()
        {
            var result = await _service.ScanAsync();
            LastCheckText.Text = result.ScannedAt.ToLocalTime().ToString("g");
            AvailableCountText.Text = result.Succeeded ? result.UpdateCount.ToString() : "—";
            UpdatesListView.ItemsSource = result.Succeeded ? result.Updates : Array.Empty<SoftwareUpdateItem>();
            // Cleared because installed items may be gone from the new list.
            UpdatesListView.SelectedItems.Clear();
            // Unlike ScanAsync, a successful scan with updates left shows the service message here
            // rather than the selection hint.
            NoUpdatesText.Text = result.Succeeded && result.UpdateCount == 0
                ? "Your supported applications are up to date according to Windows Package Manager."
                : result.Message;
        }

        private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshHistoryAsync();
        }

        private async Task RefreshHistoryAsync()
        {
            // Asks the history service for 30 recent entries; an empty result shows the
            // placeholder text instead.
            var entries = await _historyService.GetRecentAsync(30);
            HistoryItemsControl.ItemsSource = entries;
            NoHistoryText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Without a message the InfoBar is left untouched, so the finally blocks keep the result
        /// or cancel text that was just shown.
        /// </summary>
        private void SetBusy(bool busy, string? message = null)
        {
            _busy = busy;
            BusyRing.IsActive = busy;
            BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ScanButton.IsEnabled = !busy;
            UpdatesListView.IsEnabled = !busy;
            // Reads the current selection, so leaving the busy state re-enables the button only if
            // rows are still selected.
            UpdateSelectedButton.IsEnabled = !busy && UpdatesListView.SelectedItems.Count > 0;
            if (!string.IsNullOrWhiteSpace(message))
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Informational;
                StatusInfoBar.Title = "Software Updates";
                StatusInfoBar.Message = message;
            }
        }

        private async void WhyUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same Tag convention as the per-row update button; the explanation is built
            // from the row's item and shown in a dialog.
            if (sender is not Button button || button.Tag is not SoftwareUpdateItem item) return;
            var explanation = UniversalExplanationService.Instance.FromSoftwareUpdate(item);
            await UniversalExplanationDialogService.ShowAsync(XamlRoot, explanation);
        }
    }
}
