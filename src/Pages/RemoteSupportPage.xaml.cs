/*
 * Lets a signed-in user whose plan grants full Remote Support access send a support request, list
 * their recent cases, copy a case's security code, open Windows Quick Assist for a case and ask
 * for a case to be cancelled. On load and on refresh, the access check runs first. It initializes
 * the auth and subscription services, sets _hasAccess and enables or disables the request inputs,
 * and only then is the case list reloaded. Submitting, launching and cancelling each call
 * RemoteSupportService and show the outcome in the request or cases InfoBar. _cases keeps the last
 * loaded list so the Quick Assist handler can find a case from the Guid in a button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class RemoteSupportPage : Page
    {
        /// <summary>
        /// One service instance shared by the submit, case-loading, launch and cancellation calls.
        /// </summary>
        private readonly RemoteSupportService _service = new();
        /// <summary>
        /// Written only by RefreshAccessAsync; passed to ValidateRequest and used to decide whether
        /// the submit button is re-enabled after a submission.
        /// </summary>
        private bool _hasAccess;
        /// <summary>
        /// Replaced as a whole on each successful load and left unchanged when a load fails, so
        /// case lookups then use the previous list.
        /// </summary>
        private List<RemoteSupportCase> _cases = new();

        public RemoteSupportPage()
        {
            this.InitializeComponent();
            this.Loaded += RemoteSupportPage_Loaded;
        }

        /// <summary>
        /// Access is checked first because it initializes the auth service, whose IsSignedIn
        /// RefreshCasesAsync then reads.
        /// </summary>
        private async void RemoteSupportPage_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshAccessAsync();
            await RefreshCasesAsync();
        }

        /// <summary>
        /// Shows a "checking" banner while the services initialize, then settles into one of three
        /// states: signed out, signed in without full access, or available. Only the last enables
        /// the request inputs.
        /// </summary>
        private async Task RefreshAccessAsync()
        {
            AccessInfoBar.IsOpen = true;
            AccessInfoBar.Severity = InfoBarSeverity.Informational;
            AccessInfoBar.Title = "Checking Remote Support access";
            AccessInfoBar.Message = "GalnoNor is checking your account and subscription.";

            // Both services are initialized before any sign-in or entitlement state is read; the
            // subscription sync runs only for a signed-in user.
            await SupabaseAuthService.Instance.InitializeAsync();
            await SubscriptionService.Instance.InitializeAsync();
            if (SupabaseAuthService.Instance.IsSignedIn)
                await SupabaseSubscriptionSyncService.Instance.RefreshAsync();

            // IsSignedIn is read again after the sync, so the branch uses the state as it is after
            // initialization.
            if (!SupabaseAuthService.Instance.IsSignedIn)
            {
                // Cleared explicitly so access granted on an earlier check does not survive a
                // sign-out.
                _hasAccess = false;
                AccessInfoBar.Severity = InfoBarSeverity.Warning;
                AccessInfoBar.Title = "Sign in required";
                AccessInfoBar.Message = "Sign in from Settings before requesting Remote Support.";
                SetRequestControls(false);
                return;
            }

            _hasAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.RemoteSupport);
            if (!_hasAccess)
            {
                AccessInfoBar.Severity = InfoBarSeverity.Warning;
                AccessInfoBar.Title = "GalnoNor Pro required";
                AccessInfoBar.Message = "Remote Support is included with GalnoNor Pro. Open Plans & Support to upgrade.";
                SetRequestControls(false);
                return;
            }

            AccessInfoBar.Severity = InfoBarSeverity.Success;
            AccessInfoBar.Title = "Remote Support available";
            // With no email on the account, a generic message is shown instead of "Signed in as".
            AccessInfoBar.Message = string.IsNullOrWhiteSpace(SupabaseAuthService.Instance.Email)
                ? "Your GalnoNor Pro account can request Remote Support."
                : $"Signed in as {SupabaseAuthService.Instance.Email}. Your Pro plan includes Remote Support.";
            SetRequestControls(true);
        }

        private void SetRequestControls(bool enabled)
        {
            CategoryComboBox.IsEnabled = enabled;
            RequestSummaryTextBox.IsEnabled = enabled;
            RequestConsentCheckBox.IsEnabled = enabled;
            SubmitRequestButton.IsEnabled = enabled;
        }

        private async void SubmitRequestButton_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to "Other" when nothing is selected or the selection is not a
            // ComboBoxItem; the item's displayed content becomes the category sent.
            var category = (CategoryComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
            // Trimmed so a whitespace-only summary reaches validation as an empty string.
            var summary = RequestSummaryTextBox.Text?.Trim() ?? string.Empty;
            var validationError = RemoteSupportService.ValidateRequest(
                SupabaseAuthService.Instance.IsSignedIn,
                _hasAccess,
                RequestConsentCheckBox.IsChecked == true,
                summary);

            // A null or blank result from ValidateRequest means the request is ready; anything
            // else is shown as the reason and nothing is sent.
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                ShowRequestStatus(InfoBarSeverity.Warning, "Remote Support request not ready", validationError);
                return;
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Request Remote Support?",
                Content = "This sends your problem description to the GalnoNor support team. It does not start a remote-control session. A technician must prepare a Windows Quick Assist session, and you will separately approve Microsoft's connection prompts.",
                PrimaryButtonText = "Submit Request",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            // Cancelling or dismissing the dialog returns without sending anything.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            // Disabled while awaiting the service, so a second click cannot submit a duplicate
            // request.
            SubmitRequestButton.IsEnabled = false;
            ShowRequestStatus(InfoBarSeverity.Informational, "Submitting Remote Support request", "Sending the support request through your signed-in GalnoNor account.");
            var result = await _service.SubmitAsync(category, summary, RequestConsentCheckBox.IsChecked == true);
            ShowRequestStatus(result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Error,
                result.Succeeded ? "Remote Support requested" : "Remote Support request failed",
                result.Message);

            // The form is cleared only on success, so a failed request keeps the user's text for a
            // retry.
            if (result.Succeeded)
            {
                RequestSummaryTextBox.Text = string.Empty;
                RequestConsentCheckBox.IsChecked = false;
                await RefreshCasesAsync();
            }

            // Re-enabled according to _hasAccess rather than simply set to true.
            SubmitRequestButton.IsEnabled = _hasAccess;
        }

        private async void RefreshCasesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAccessAsync();
            await RefreshCasesAsync();
        }

        private async Task RefreshCasesAsync()
        {
            // When signed out, the list is emptied and the service is never called.
            if (!SupabaseAuthService.Instance.IsSignedIn)
            {
                _cases = new List<RemoteSupportCase>();
                CasesItemsControl.ItemsSource = _cases;
                CasesSummaryText.Text = "Sign in to load Remote Support requests.";
                return;
            }

            // Disabled during the load; the finally block re-enables it after success, failure or
            // an exception.
            RefreshCasesButton.IsEnabled = false;
            try
            {
                var result = await _service.GetMyCasesAsync();
                // On failure, the existing list and summary text stay as they were and only the
                // error banner changes.
                if (!result.Succeeded)
                {
                    CasesInfoBar.IsOpen = true;
                    CasesInfoBar.Severity = InfoBarSeverity.Error;
                    CasesInfoBar.Title = "Remote Support requests could not be loaded";
                    CasesInfoBar.Message = result.Message;
                    return;
                }

                _cases = result.Cases;
                CasesItemsControl.ItemsSource = _cases;
                // The wording depends on the count: 1 gives the singular sentence, while 0 or 3
                // give "0 recent…" or "3 recent… requests".
                CasesSummaryText.Text = _cases.Count == 1
                    ? "1 recent Remote Support request. Refresh when a technician prepares or updates the session."
                    : $"{_cases.Count} recent Remote Support requests. Refresh when a technician prepares or updates a session.";
                // Hides any error banner left over from an earlier failed load.
                CasesInfoBar.IsOpen = false;
            }
            finally
            {
                RefreshCasesButton.IsEnabled = true;
            }
        }

        private void CopyCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // The code is taken from the button's Tag. The handler returns silently unless the Tag
            // is a string that passes IsSafeSupportCode.
            if (sender is not Button button || button.Tag is not string code || !RemoteSupportService.IsSafeSupportCode(code))
                return;

            var package = new DataPackage();
            package.SetText(code);
            Clipboard.SetContent(package);
            CasesInfoBar.IsOpen = true;
            CasesInfoBar.Severity = InfoBarSeverity.Success;
            CasesInfoBar.Title = "Security code copied";
            CasesInfoBar.Message = "Paste the code into Windows Quick Assist only after verifying the GalnoNor technician and session timing.";
        }

        private async void OpenQuickAssistButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is expected to hold a case Guid and is parsed from its string form; anything
            // unparsable is ignored.
            if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var caseId))
                return;

            // Searches only the last loaded _cases, so an id not in that list makes the handler
            // return silently.
            var item = _cases.FirstOrDefault(item => item.Id == caseId);
            if (item is null)
                return;

            // Close is the default button, so pressing Enter cancels rather than launches.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Open Windows Quick Assist?",
                Content = "Only continue if you requested this Remote Support session and the technician identity/timing match what you expect. Quick Assist will show Microsoft's own prompts. Do not share passwords or payment-card information. You can stop the session at any time.",
                PrimaryButtonText = "Open Quick Assist",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            // LaunchQuickAssistAsync is called even when the user cancels, with approved set to
            // false; its message is shown either way, as a warning when it does not succeed.
            var approved = await dialog.ShowAsync() == ContentDialogResult.Primary;
            var result = await _service.LaunchQuickAssistAsync(item, approved);
            CasesInfoBar.IsOpen = true;
            CasesInfoBar.Severity = result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            CasesInfoBar.Title = result.Succeeded ? "Windows Quick Assist opened" : "Quick Assist was not opened";
            CasesInfoBar.Message = result.Message;
        }

        private async void CancelCaseButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the launch handler, the parsed id is sent as is, without checking it against
            // _cases.
            if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var caseId))
                return;

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Request cancellation?",
                Content = "This asks GalnoNor staff to cancel the active Remote Support case. It does not directly change technician-controlled case status.",
                PrimaryButtonText = "Request Cancellation",
                CloseButtonText = "Keep Request",
                DefaultButton = ContentDialogButton.Close
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            var result = await _service.RequestCancellationAsync(caseId);
            CasesInfoBar.IsOpen = true;
            CasesInfoBar.Severity = result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            CasesInfoBar.Title = result.Succeeded ? "Cancellation requested" : "Cancellation request failed";
            CasesInfoBar.Message = result.Message;
            // The list is reloaded only after a successful request, so the updated case state can
            // be shown.
            if (result.Succeeded)
                await RefreshCasesAsync();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a back stack, the page navigates to UpgradePage instead.
            if (Frame?.CanGoBack == true)
                Frame.GoBack();
            else
                Frame?.Navigate(typeof(UpgradePage));
        }

        /// <summary>
        /// Used only for the request banner; the case handlers set CasesInfoBar directly.
        /// </summary>
        private void ShowRequestStatus(InfoBarSeverity severity, string title, string message)
        {
            RequestInfoBar.IsOpen = true;
            RequestInfoBar.Severity = severity;
            RequestInfoBar.Title = title;
            RequestInfoBar.Message = message;
        }
    }
}
