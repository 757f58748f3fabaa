/*
 * This code-behind runs a page where a signed-in user whose plan includes the feature builds a
 * diagnostic evidence preview, approves it and submits a review request, then lists and can cancel
 * their cases. On load, access is checked first and the case list is loaded after it. The access
 * result is stored in _hasAccess, which gates the request controls. A successful build stores the
 * preview in _preview, and the approval box unlocks only while it exists. Submission needs access,
 * a preview and approval together, and a successful send clears the preview, so each request needs
 * a fresh build.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class TechnicianReviewPage : Page
{
    /// <summary>
    /// Evidence from the last successful build. It is null before any build, after a failed build
    /// and after a successful submission, and its presence gates both the approval box and the
    /// submit button.
    /// </summary>
    private TechnicianReviewEvidencePreview _preview;
    /// <summary>
    /// Result of the latest access check. It stays false until RefreshAccessAsync finishes, so a
    /// build click before then opens the access dialog instead.
    /// </summary>
    private bool _hasAccess;
    private readonly TechnicianReviewService _service = new TechnicianReviewService();

    public TechnicianReviewPage()
    {
        InitializeComponent();
        Loaded += TechnicianReviewPage_Loaded;
        // Both Checked and Unchecked are wired so the submit button follows every change of the
        // approval box.
        ConsentCheckBox.Checked += ConsentCheckBox_Changed;
        ConsentCheckBox.Unchecked += ConsentCheckBox_Changed;
    }

    private async void TechnicianReviewPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Access is checked before cases because RefreshAccessAsync awaits the auth service's
        // InitializeAsync, and RefreshCasesAsync then reads IsSignedIn.
        await RefreshAccessAsync();
        await RefreshCasesAsync();
    }

    /// <summary>
    /// Leaves the access banner in one of three states: sign-in warning, plan warning or success.
    /// It also sets _hasAccess and the request controls to match.
    /// </summary>
    private async Task RefreshAccessAsync()
    {
        AccessInfoBar.IsOpen = true;
        AccessInfoBar.Severity = InfoBarSeverity.Informational;
        AccessInfoBar.Title = "Checking Technician Review access";
        AccessInfoBar.Message = "GalnoNor is checking your account and subscription.";

        await SupabaseAuthService.Instance.InitializeAsync();
        await SubscriptionService.Instance.InitializeAsync();

        // The subscription sync runs only for signed-in users and is awaited before the
        // entitlement check below reads the plan.
        if (SupabaseAuthService.Instance.IsSignedIn)
            await SupabaseSubscriptionSyncService.Instance.RefreshAsync();

        if (!SupabaseAuthService.Instance.IsSignedIn)
        {
            // This is reset explicitly because the refresh button re-runs this check, and a user
            // who had access earlier may since have signed out.
            _hasAccess = false;
            AccessInfoBar.Severity = InfoBarSeverity.Warning;
            AccessInfoBar.Title = "Sign in required";
            AccessInfoBar.Message = "Sign in from Settings before requesting a Technician Review.";
            SetRequestControls(false);
            return;
        }

        _hasAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.TechnicianReview);
        if (!_hasAccess)
        {
            AccessInfoBar.Severity = InfoBarSeverity.Warning;
            AccessInfoBar.Title = "GalnoNor Plus or Pro required";
            AccessInfoBar.Message = "Technician Review is included with GalnoNor Plus and Pro. Open Plans & Support to upgrade.";
            SetRequestControls(false);
            return;
        }

        AccessInfoBar.Severity = InfoBarSeverity.Success;
        AccessInfoBar.Title = "Technician Review available";
        // When the email is blank, a generic success message is shown instead of the signed-in
        // address.
        AccessInfoBar.Message = string.IsNullOrWhiteSpace(SupabaseAuthService.Instance.Email)
            ? "Your GalnoNor Plus or Pro account can submit a Technician Review."
            : $"Signed in as {SupabaseAuthService.Instance.Email}. Your plan includes Technician Review.";
        SetRequestControls(true);
    }

    /// <summary>
    /// Each control needs "enabled", and the later ones stack further conditions. For example, with
    /// enabled true and no preview, the approval box and submit stay off. With a preview but no
    /// tick, only submit stays off.
    /// </summary>
    private void SetRequestControls(bool enabled)
    {
        CategoryComboBox.IsEnabled = enabled;
        RequestSummaryTextBox.IsEnabled = enabled;
        IncludeLogToggle.IsEnabled = enabled;
        BuildPreviewButton.IsEnabled = enabled;
        ConsentCheckBox.IsEnabled = enabled && _preview != null;
        SubmitReviewButton.IsEnabled = enabled && _preview != null && ConsentCheckBox.IsChecked is true;
    }

    private async void BuildPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_hasAccess)
        {
            await ShowAccessDialogAsync();
            return;
        }

        // The length check runs on the trimmed text, so "   printer   " counts as 7 characters and
        // is rejected.
        var summary = RequestSummaryTextBox.Text?.Trim() ?? string.Empty;
        if (summary.Length < 10)
        {
            ShowPreviewStatus(InfoBarSeverity.Warning, "More context needed", "Describe the problem in at least 10 characters before building the evidence preview.");
            return;
        }

        BuildPreviewButton.IsEnabled = false;
        SubmitReviewButton.IsEnabled = false;
        // Approval is cleared on every rebuild, so a tick given for an older preview cannot carry
        // over to new evidence.
        ConsentCheckBox.IsChecked = false;
        ConsentCheckBox.IsEnabled = false;
        PreviewInfoBar.IsOpen = true;
        PreviewInfoBar.Severity = InfoBarSeverity.Informational;
        PreviewInfoBar.Title = "Building privacy-safe evidence";
        PreviewInfoBar.Message = "GalnoNor is reusing the shared assessment engine and excluding raw personal identifiers.";

        try
        {
            // Progress<T> is created here on the UI thread and posts each report back to it, so
            // updating the InfoBar from the service's reports stays on the right thread.
            var progress = new Progress<string>(message => PreviewInfoBar.Message = message);
            _preview = await _service.BuildEvidencePreviewAsync(IncludeLogToggle.IsOn, progress);
            EvidencePreviewTextBox.Text = _preview.PlainTextPreview;
            // Example: version 2, 4821 characters, 5 sections and no log gives "Evidence version 2
            // • 4,821 characters • 5 sections • does not include diagnostic log text".
            EvidenceMetaText.Text = $"Evidence version {_preview.EvidenceVersion} • {_preview.CharacterCount:N0} characters • {_preview.IncludedSections.Count} sections • " +
                                     (_preview.IncludesRecentDiagnosticLog ? "includes the approved sanitized log excerpt" : "does not include diagnostic log text");
            ConsentCheckBox.IsEnabled = true;
            ShowPreviewStatus(InfoBarSeverity.Success, "Evidence preview ready", "Review the evidence below. Nothing is submitted until you check the approval box and click Submit Technician Review.");
        }
        catch (Exception ex)
        {
            // The preview is dropped on failure so no earlier evidence remains available for
            // submission after a failed rebuild.
            _preview = null;
            EvidencePreviewTextBox.Text = string.Empty;
            EvidenceMetaText.Text = "Evidence preview could not be created.";
            ShowPreviewStatus(InfoBarSeverity.Error, "Evidence preview failed", ex.Message);
            GalnoNorDiagnosticLogService.LogException("TechnicianReview.BuildPreview", ex);
        }
        finally
        {
            // The build button is restored from _hasAccess rather than set to true, so it stays
            // off if access was lost.
            BuildPreviewButton.IsEnabled = _hasAccess;
        }
    }

    private void ConsentCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // This mirrors the submit rule in SetRequestControls.
        SubmitReviewButton.IsEnabled = _hasAccess && _preview != null && ConsentCheckBox.IsChecked is true;
    }

    private async void SubmitReviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_preview == null)
            return;

        // If nothing is selected or the item is not a ComboBoxItem, the category falls back to
        // "Other".
        var category = (CategoryComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
        var summary = RequestSummaryTextBox.Text?.Trim() ?? string.Empty;
        var validation = TechnicianReviewService.ValidateSubmission(
            SupabaseAuthService.Instance.IsSignedIn,
            _hasAccess,
            ConsentCheckBox.IsChecked == true,
            summary,
            _preview);

        // A non-blank validation result is treated as the reason the request cannot be sent yet.
        if (!string.IsNullOrWhiteSpace(validation))
        {
            ShowPreviewStatus(InfoBarSeverity.Warning, "Review request not ready", validation);
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Submit Technician Review?",
            Content = "GalnoNor will send the problem description and the exact diagnostic evidence shown in the preview to GalnoNor Support. No remote connection or automatic Windows changes will occur.",
            PrimaryButtonText = "Submit Review",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Any result other than Primary, such as Cancel or dismissing the dialog, ends the click
        // without sending anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Submit stays disabled during the send to block a second click. It is re-enabled only if
        // sending fails.
        SubmitReviewButton.IsEnabled = false;
        ShowPreviewStatus(InfoBarSeverity.Informational, "Submitting Technician Review", "Sending the approved review request securely through your signed-in GalnoNor account.");

        // Approval is passed as true because validation and the confirmation dialog have both just
        // required it.
        var result = await _service.SubmitAsync(category, summary, _preview, true);
        if (!result.Succeeded)
        {
            ShowPreviewStatus(InfoBarSeverity.Error, "Review could not be submitted", result.Message);
            SubmitReviewButton.IsEnabled = true;
            return;
        }

        ShowPreviewStatus(InfoBarSeverity.Success, "Technician Review submitted", result.Message);
        // After success, the preview, approval and summary are cleared, so another request starts
        // from a fresh build.
        _preview = null;
        EvidencePreviewTextBox.Text = string.Empty;
        EvidenceMetaText.Text = "Build a new evidence preview for another review request.";
        ConsentCheckBox.IsChecked = false;
        ConsentCheckBox.IsEnabled = false;
        RequestSummaryTextBox.Text = string.Empty;
        await RefreshCasesAsync();
    }

    private async void RefreshCasesButton_Click(object sender, RoutedEventArgs e)
    {
        // The manual refresh also re-runs the access check, so a sign-in or plan change made
        // elsewhere is reflected.
        await RefreshAccessAsync();
        await RefreshCasesAsync();
    }

    private async Task RefreshCasesAsync()
    {
        // The button is disabled while loading. The finally block re-enables it on every path,
        // including the early returns.
        RefreshCasesButton.IsEnabled = false;
        try
        {
            if (!SupabaseAuthService.Instance.IsSignedIn)
            {
                CasesItemsControl.ItemsSource = null;
                CasesSummaryText.Text = "Sign in to load your reviews.";
                return;
            }
            var result = await _service.GetMyCasesAsync();
            if (!result.Succeeded)
            {
                CasesItemsControl.ItemsSource = null;
                CasesSummaryText.Text = result.Message;
                return;
            }
            CasesItemsControl.ItemsSource = result.Cases;
            // Example: a count of 1 gives "1 recent review case.", and a count of 3 gives "3
            // recent review cases."
            CasesSummaryText.Text = result.Cases.Count == 0
                ? "No Technician Review cases have been submitted from this account yet."
                : $"{result.Cases.Count} recent review case{(result.Cases.Count == 1 ? string.Empty : "s")}. Completed findings appear here after a technician posts them.";
        }
        finally
        {
            RefreshCasesButton.IsEnabled = true;
        }
    }

    private async void CancelCaseButton_Click(object sender, RoutedEventArgs e)
    {
        // The case id is read from the clicked button's Tag. A sender that is not a Button, or a
        // tag that does not parse as a Guid, is ignored silently.
        if (sender is not Button button || !Guid.TryParse(button.Tag?.ToString(), out var requestId))
            return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Request cancellation?",
            Content = "GalnoNor will mark this case with a cancellation request. If a technician has already completed the review, the completed response may remain available.",
            PrimaryButtonText = "Request Cancellation",
            CloseButtonText = "Keep Review",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        var result = await _service.RequestCancellationAsync(requestId);
        // The outcome is shown in the access banner, not the preview banner. The case list is
        // reloaded either way.
        AccessInfoBar.IsOpen = true;
        AccessInfoBar.Severity = result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        AccessInfoBar.Title = result.Succeeded ? "Cancellation requested" : "Cancellation request failed";
        AccessInfoBar.Message = result.Message;
        await RefreshCasesAsync();
    }

    /// <summary>
    /// The title, text and primary button all switch on IsSignedIn. Signed-in users are sent to
    /// UpgradePage and others to SettingsPage, both with "technician_review" as the parameter.
    /// </summary>
    private async Task ShowAccessDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = SupabaseAuthService.Instance.IsSignedIn ? "GalnoNor Plus or Pro required" : "Sign in required",
            Content = SupabaseAuthService.Instance.IsSignedIn
                ? "Technician Review is included with GalnoNor Plus and Pro. Open Plans & Support to review or upgrade your plan."
                : "Sign in from Settings before requesting a Technician Review.",
            PrimaryButtonText = SupabaseAuthService.Instance.IsSignedIn ? "Plans & Support" : "Settings",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            Frame?.Navigate(SupabaseAuthService.Instance.IsSignedIn ? typeof(UpgradePage) : typeof(SettingsPage), "technician_review");
    }

    /// <summary>
    /// This is the single place that opens and fills the preview banner for status, warnings and
    /// errors.
    /// </summary>
    private void ShowPreviewStatus(InfoBarSeverity severity, string title, string message)
    {
        PreviewInfoBar.IsOpen = true;
        PreviewInfoBar.Severity = severity;
        PreviewInfoBar.Title = title;
        PreviewInfoBar.Message = message;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // With no back stack, the page navigates to UpgradePage instead of going back.
        if (Frame?.CanGoBack == true)
            Frame.GoBack();
        else
            Frame?.Navigate(typeof(UpgradePage));
    }
}
