/*
 * Drives a WinUI page that measures browser profiles for rebuildable cache and offers several
 * actions on them: cleaning the selected profiles, force-closing a browser's background-only
 * processes, copying a browser's own privacy-settings address, running a regression harness and
 * listing recent cleanup history. The latest scan result is kept in a field, and cleanup reads its
 * profile list from it. Each long action calls SetBusy before and after, reports through
 * StatusInfoBar and, if it changed anything, rescans so the list shows the current state. Cleanup
 * first passes an entitlement check and a confirmation dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class BrowserPrivacyPage : Page
    {
        /// <summary>
        /// Every scan, cleanup, force-close and browser-open request on this page goes through this
        /// one instance.
        /// </summary>
        private readonly BrowserPrivacyCleanupService _service = new();
        private readonly BrowserPrivacyHistoryService _history = new();
        private readonly BrowserPrivacyRegressionHarnessService _regression = new();
        /// <summary>
        /// Stays null until the first scan succeeds. A failed scan throws before the assignment, so
        /// the previous result and its list binding stay in place.
        /// </summary>
        private BrowserPrivacyScanResult? _scan;
        /// <summary>
        /// Loaded can be raised again when the page re-enters the visual tree; this flag limits the
        /// initial history load and scan to one run.
        /// </summary>
        private bool _loaded;

        public BrowserPrivacyPage()
        {
            InitializeComponent();
        }

        private async void BrowserPrivacyPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            // History loads before the scan, so recent entries appear even if the scan fails.
            await RefreshHistoryAsync();
            await ScanAsync();
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            await ScanAsync();
        }

        private async Task ScanAsync()
        {
            // Disables the scan and clean buttons so a second scan or cleanup cannot start while
            // this one is running.
            SetBusy(true);
            StatusInfoBar.IsOpen = true;
            StatusInfoBar.Severity = InfoBarSeverity.Informational;
            StatusInfoBar.Title = "Scanning browser profiles";
            // The bar opens before the await so the user sees progress while the service measures
            // profiles.
            StatusInfoBar.Message = "GalnoNor is measuring approved cache locations only. No browser data is being changed.";

            try
            {
                _scan = await _service.ScanAsync();
                ProfilesList.ItemsSource = _scan.Profiles;
                BrowserCountText.Text = _scan.BrowserCount.ToString("N0");
                ReadyCountText.Text = _scan.ReadyProfileCount.ToString("N0");
                SafeCacheText.Text = _scan.TotalSafeCacheText;
                StatusInfoBar.Severity = InfoBarSeverity.Success;
                StatusInfoBar.Title = "Browser scan complete";
                // Example: 5 profiles in 2 browsers with 1.2 GB gives "Found 5 profile(s) across 2
                // supported browser(s). 1.2 GB is in approved rebuildable cache locations."
                StatusInfoBar.Message = $"Found {_scan.Profiles.Count:N0} profile(s) across {_scan.BrowserCount:N0} supported browser(s). {_scan.TotalSafeCacheText} is in approved rebuildable cache locations.";
            }
            catch (Exception ex)
            {
                StatusInfoBar.Severity = InfoBarSeverity.Error;
                StatusInfoBar.Title = "Browser scan failed";
                StatusInfoBar.Message = ex.Message;
                GalnoNorDiagnosticLogService.LogException("BrowserPrivacy.Scan", ex);
            }
            finally
            {
                // Runs on success and on failure, so the buttons are always re-enabled.
                SetBusy(false);
            }
        }

        private async void CleanSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            // With no scan yet, the click only scans; the user must click again to clean.
            if (_scan is null)
            {
                await ScanAsync();
                return;
            }

            // Subscription state is initialized before the entitlement check, which reads it.
            await SubscriptionService.Instance.InitializeAsync();
            // Without full access the user is prompted. The cleanup continues only if the prompt
            // returns true.
            if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.BrowserPrivacyCleanup) &&
                !await EntitlementActionPromptService.RequireFullAccessAsync(XamlRoot, GalnoNorFeature.BrowserPrivacyCleanup, "browser_privacy_cleanup", "Clean selected safe browser cache"))
            {
                return;
            }

            // Profiles that are checked but have no cleanable cache (for example, a browser still
            // open) are dropped here.
            var selected = _scan.Profiles.Where(item => item.IsSelected && item.HasSafeCache).ToList();
            if (selected.Count == 0)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Informational;
                StatusInfoBar.Title = "Nothing selected";
                StatusInfoBar.Message = "Select at least one ready browser profile. Browsers that are open must be closed first.";
                return;
            }

            // The byte total is only an estimate taken from the scan, shown in the dialog. The
            // figure reported afterwards is summed from each clean result.
            var totalBytes = selected.Sum(item => item.SafeCacheBytes);
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Clean selected browser cache?",
                Content = $"GalnoNor will remove about {BrowserPrivacyScanResult.FormatBytes(totalBytes)} from {selected.Count:N0} selected profile(s). Only approved rebuildable " +
                          "cache is included. Cookies, passwords, autofill, bookmarks, downloads, extensions, and session data remain untouched.",
                PrimaryButtonText = "Clean Safe Cache",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            // Cancel and dismissal both return; with Close as the default button, pressing Enter
            // also cancels.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            SetBusy(true);
            try
            {
                var verifiedCount = 0;
                var successCount = 0;
                var reclaimed = 0L;
                var messages = new List<string>();
                // Profiles are cleaned one after another. An exception from any of them jumps to
                // the catch block, so the messages gathered so far are not shown.
                foreach (var profile in selected)
                {
                    var result = await _service.CleanSafeCacheAsync(profile);
                    if (result.Success)
                    {
                        successCount++;
                    }

                    if (result.Verified)
                    {
                        verifiedCount++;
                    }

                    // Bytes are added even when a result reports failure, so partial reclaims
                    // still count.
                    reclaimed += result.ReclaimedBytes;
                    messages.Add($"{profile.BrowserName} / {profile.ProfileName}: {result.Summary}");
                }

                StatusInfoBar.IsOpen = true;
                // All verified gives Success; otherwise at least one success gives Warning;
                // otherwise Error. Example: 3 selected, 3 succeeded, 2 verified gives Warning.
                StatusInfoBar.Severity = verifiedCount == selected.Count ? InfoBarSeverity.Success : successCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
                StatusInfoBar.Title = verifiedCount == selected.Count ? "Browser cleanup verified" : successCount > 0 ? "Browser cleanup completed — review verification" : "Browser cleanup not completed";
                StatusInfoBar.Message = $"Verified {verifiedCount:N0} of {selected.Count:N0} selected profile(s). " +
                                        $"Measured reclaimed data: {BrowserPrivacyScanResult.FormatBytes(reclaimed)}. " + string.Join(" ", messages);
                // ScanAsync sets busy to true and then false on its own, so the busy state is
                // already cleared when this method's finally runs.
                await RefreshHistoryAsync();
                await ScanAsync();
            }
            catch (Exception ex)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Error;
                StatusInfoBar.Title = "Browser cleanup failed";
                StatusInfoBar.Message = ex.Message;
                GalnoNorDiagnosticLogService.LogException("BrowserPrivacy.Cleanup", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Each profile row's button carries its profile item in Tag; any other sender is ignored.
        /// </summary>
        private async void ForceCloseBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            var profile = (sender as Button)?.Tag as BrowserProfilePrivacyItem;
            if (profile is null)
            {
                return;
            }

            // Checked before the dialog, so a profile that has no background-only state never
            // reaches the confirmation.
            if (!profile.CanForceCloseBackgroundProcesses)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Informational;
                StatusInfoBar.Title = "Force Close is not needed";
                StatusInfoBar.Message = $"{profile.BrowserName} is not currently in a background-only state.";
                return;
            }

            var confirmation = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = $"Force close {profile.BrowserName} background processes?",
                Content = "GalnoNor will terminate only background processes belonging to this browser. No visible browser window may be open. " +
                          "Background extensions, notifications, downloads, or browser tasks could be interrupted. GalnoNor will re-check for a visible window immediately before terminating anything.",
                PrimaryButtonText = "Force Close Background",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            SetBusy(true);
            try
            {
                var result = await _service.ForceCloseBackgroundProcessesAsync(profile);
                StatusInfoBar.IsOpen = true;
                // A failed result where the browser is still running is shown as a warning instead
                // of an error.
                StatusInfoBar.Severity = result.Success
                    ? InfoBarSeverity.Success
                    : result.BrowserStillRunning ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
                StatusInfoBar.Title = result.Success
                    ? $"{profile.BrowserName} background processes closed"
                    : $"{profile.BrowserName} was not fully closed";
                StatusInfoBar.Message = result.Summary;
                // Rescans so the profile's ready state reflects the processes that were closed.
                await ScanAsync();
            }
            catch (Exception ex)
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Error;
                StatusInfoBar.Title = "Force Close failed";
                StatusInfoBar.Message = ex.Message;
                GalnoNorDiagnosticLogService.LogException("BrowserPrivacy.ForceCloseBackground", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Shows the browser's privacy-settings address, copies it to the clipboard and can launch
        /// the browser; it does not change browser settings itself.
        /// </summary>
        private async void OpenPrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            var profile = (sender as Button)?.Tag as BrowserProfilePrivacyItem;
            if (profile is null)
            {
                return;
            }

            // A null, empty or whitespace target leads to the manual Ctrl+Shift+Delete advice
            // instead of a dialog.
            var privacyUri = profile.PrivacySettingsTarget?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(privacyUri))
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Warning;
                StatusInfoBar.Title = "Browser cleanup address unavailable";
                StatusInfoBar.Message = "Open the browser manually and use Ctrl+Shift+Delete to review its browsing-data controls.";
                return;
            }

            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = $"GalnoNor will not automate {profile.BrowserName}'s settings UI. That behavior varies across browser and Windows versions.",
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = "Recommended: copy the cleanup address, open the browser, then press Ctrl+L, Ctrl+V, Enter. You can also try Ctrl+Shift+Delete in the browser.",
                TextWrapping = TextWrapping.Wrap
            });
            // Selectable text lets the user copy the address by hand if the clipboard fails.
            content.Children.Add(new TextBlock
            {
                Text = privacyUri,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap
            });

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = $"{profile.BrowserName} cleanup controls",
                Content = content,
                PrimaryButtonText = "Copy & Open Browser",
                SecondaryButtonText = "Copy Address Only",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            var result = await dialog.ShowAsync();
            // None means Cancel or dismissal. Both Primary and Secondary go on to copy the
            // address.
            if (result == ContentDialogResult.None)
            {
                return;
            }

            try
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(privacyUri);
                // Flush keeps the copied text available on the clipboard even after the app exits.
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            }
            catch
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Warning;
                StatusInfoBar.Title = "Could not copy browser cleanup address";
                StatusInfoBar.Message = "Select the address shown in the dialog and copy it manually.";
                return;
            }

            if (result == ContentDialogResult.Primary)
            {
                // A false result still leaves the address copied, so only the instructions change.
                var opened = await _service.OpenBrowserWindowAsync(profile);
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = opened ? InfoBarSeverity.Informational : InfoBarSeverity.Warning;
                StatusInfoBar.Title = opened ? $"{profile.BrowserName} opened — cleanup address copied" : "Cleanup address copied";
                StatusInfoBar.Message = opened
                    ? "In the browser, press Ctrl+L, Ctrl+V, then Enter to open its native browsing-data controls."
                    : "Open the browser manually, then press Ctrl+L, Ctrl+V, Enter.";
            }
            else
            {
                StatusInfoBar.IsOpen = true;
                StatusInfoBar.Severity = InfoBarSeverity.Informational;
                StatusInfoBar.Title = "Browser cleanup address copied";
                StatusInfoBar.Message = "Paste it into that browser's address bar. You can also try Ctrl+Shift+Delete.";
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread and writes a PASS or FAIL line followed by each
        /// check's badge and title.
        /// </summary>
        private void RegressionButton_Click(object sender, RoutedEventArgs e)
        {
            var summary = _regression.Run();
            RegressionText.Text = $"{(summary.AllPassed ? "PASS" : "FAIL")} — {summary.PassedCount:N0}/{summary.TotalCount:N0} browser privacy safety checks passed. " +
                                  string.Join(" ", summary.Results.Select(item => $"{item.Badge}: {item.Title}."));
        }

        private async Task RefreshHistoryAsync()
        {
            // Only the 8 most recent entries are requested; this runs on load and after each
            // cleanup.
            HistoryItems.ItemsSource = await _history.GetRecentAsync(8);
        }

        /// <summary>
        /// Only the scan and clean buttons are toggled; the per-profile row buttons stay enabled
        /// while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            BusyRing.IsActive = busy;
            BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ScanButton.IsEnabled = !busy;
            CleanSelectedButton.IsEnabled = !busy;
        }

        private async void WhyBrowserButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match quietly ignores senders without a profile in Tag.
            if ((sender as Button)?.Tag is BrowserProfilePrivacyItem profile)
            {
                var explanation = UniversalExplanationService.Instance.FromBrowserProfile(profile);
                await UniversalExplanationDialogService.ShowAsync(XamlRoot, explanation);
            }
        }
    }
}
