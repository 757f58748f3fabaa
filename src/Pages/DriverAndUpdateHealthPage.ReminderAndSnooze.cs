/*
 * Three click handlers on the page: one opens the Windows Update settings page, one edits a
 * recommendation Follow-Up's Monitoring reminder, and one snoozes a recommendation for seven days.
 * Each reports its outcome through StatusBannerText and catches its own exceptions, passing the
 * message through LimitText with a limit of 180. The reminder handler fetches the stored record,
 * builds a dialog from it, saves through the follow-up service, re-renders, applies monitoring,
 * and reads the saved record back for its message. The snooze handler works from the last
 * recommendation tracking snapshot and does nothing while a refresh is running.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class DriverAndUpdateHealthPage : Page
{
    /// <summary>
    /// Exceptions are caught here because an async void handler cannot pass them back to its
    /// caller.
    /// </summary>
    private async void WindowsUpdateSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var opened = await global::Windows.System.Launcher.LaunchUriAsync(_recommendationReviewActionService.WindowsUpdateSettingsUri);
            // LaunchUriAsync returns false when Windows cannot open the URI, which is reported
            // separately from a thrown exception.
            StatusBannerText.Text = opened
                ? "Windows Update opened for manual review. GalnoNor did not start an update installation."
                : "Windows could not open the Windows Update Settings page.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = "Windows Update could not be opened: " + LimitText(ex.Message, 180);
        }
    }

    private async void ConfigureRecommendationFollowUpMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // The key comes from the button's Tag; if the sender is not a Button or the Tag is not a
        // string, it is null.
        var recommendationKey = (sender as Button)?.Tag as string;
        if (recommendationKey is null || string.IsNullOrWhiteSpace(recommendationKey))
        {
            StatusBannerText.Text = "The selected Follow-Up could not be identified for reminder settings.";
            return;
        }

        try
        {
            var current = await _recommendationFollowUpService.GetRecordAsync(recommendationKey);
            // Reminder options can only be changed on an existing Follow-Up record, so a missing
            // record ends the handler before any dialog is built.
            if (current is null)
            {
                StatusBannerText.Text = "Set a Driver Recommendation Follow-Up before changing its Monitoring reminder settings.";
                return;
            }

            var reminderToggle = new ToggleSwitch
            {
                Header = "Monitoring reminder",
                OnContent = "On",
                OffContent = "Off",
                IsOn = current.MonitoringReminderEnabled
            };
            var leadTimeCombo = new ComboBox { Header = "Reminder lead time", HorizontalAlignment = HorizontalAlignment.Stretch };
            // These lead times are fixed. If the stored MonitoringLeadDays is not among them, for
            // example 5, nothing is selected, index 0 ("On review date") is used instead, and
            // saving would store 0.
            foreach (var displayDays in new[] { 0, 1, 3, 7, 14 })
            {
                var item = new ComboBoxItem
                {
                    Content = displayDays switch
                    {
                        0 => "On review date",
                        1 => "1 day before",
                        _ => displayDays + " days before"
                    },
                    Tag = displayDays
                };
                leadTimeCombo.Items.Add(item);
                if (displayDays == current.MonitoringLeadDays)
                    leadTimeCombo.SelectedItem = item;
            }
            if (leadTimeCombo.SelectedItem is null)
                leadTimeCombo.SelectedIndex = 0;

            // The combo is enabled only while the reminder is on, both when the dialog opens and
            // after each toggle.
            leadTimeCombo.IsEnabled = reminderToggle.IsOn;
            reminderToggle.Toggled += delegate { leadTimeCombo.IsEnabled = reminderToggle.IsOn; };

            var note = new TextBlock
            {
                Text = "When enabled, GalnoNor can create one informational Monitoring reminder when the selected lead-time trigger is reached. Turning the reminder off resolves any matching active Follow-Up reminder. This never installs or changes a driver or Windows Update.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["RfMutedBrush"]
            };
            var lifecycle = new TextBlock { Text = current.MonitoringReminderText, TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["RfMutedBrush"] };
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(reminderToggle);
            content.Children.Add(leadTimeCombo);
            content.Children.Add(lifecycle);
            content.Children.Add(note);

            // In WinUI 3 a ContentDialog needs a XamlRoot, so it borrows the one from the clicked
            // element.
            var dialog = new ContentDialog
            {
                XamlRoot = ((FrameworkElement)sender).XamlRoot,
                Title = "Reminder Settings — " + current.DisplayName,
                Content = content,
                PrimaryButtonText = "Save Reminder Settings",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            // Cancel or dismissing the dialog leaves the stored settings unchanged.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            // The Tag holds a boxed int, which "as int?" unboxes; a missing item or Tag falls back
            // to 0.
            var selectedLead = (leadTimeCombo.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
            var updated = await _recommendationFollowUpService.SetMonitoringReminderOptionsAsync(recommendationKey, reminderToggle.IsOn, selectedLead);
            // The returned state is rendered before monitoring is applied to it, and both use the
            // same updated snapshot.
            RenderRecommendationFollowUps(updated);
            await ApplyRecommendationFollowUpMonitoringAsync(updated);
            // The message is built from the record as saved, matched by ordinal key. If that
            // record is absent, the user is told the settings were not retained.
            var saved = updated.Records.FirstOrDefault(item => string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            StatusBannerText.Text = saved is null
                ? "The Follow-Up reminder settings were not retained."
                : saved.MonitoringReminderEnabled
                    ? $"Monitoring reminder enabled for {saved.DisplayName}: {saved.MonitoringLeadTimeText}. No driver, health, lifecycle, Decision Notes, or Windows Update state changed."
                    : $"Monitoring reminder turned off for {saved.DisplayName}. Any exact matching active Follow-Up reminder was resolved if present. The Follow-Up date itself remains saved.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = "Follow-Up reminder settings could not be updated: " + LimitText(ex.Message, 180);
        }
    }

    private async void SnoozeRecommendation_Click(object sender, RoutedEventArgs e)
    {
        // Without a tracking snapshot there is nothing to snooze against, so the click is ignored
        // silently, as it is during a refresh.
        if (_refreshInProgress || _lastRecommendationTracking is null)
            return;
        var recommendationKey = (sender as Button)?.Tag as string;
        if (recommendationKey is null || string.IsNullOrWhiteSpace(recommendationKey))
            return;
        // The button stays disabled while the snooze is awaited so a second click cannot start
        // another one; finally turns it back on even after a failure.
        if (sender is Button button)
            button.IsEnabled = false;
        try
        {
            // The snooze length is fixed at seven days from the service's reference time.
            var result = await _recommendationWorkflowService.SnoozeAsync(recommendationKey, TimeSpan.FromDays(7), _lastRecommendationTracking);
            RenderRecommendationWorkflow(result);
            var item = result.Items.FirstOrDefault(candidate => string.Equals(candidate.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            // A missing item or a null SnoozedUntil counts as not snoozed. Otherwise the end time
            // is shown in local time using the short "g" date-time format.
            StatusBannerText.Text = item?.SnoozedUntil is null
                ? "The selected recommendation was not snoozed."
                : $"Snoozed {item.DeviceName} until {item.SnoozedUntil.Value.ToLocalTime():g}. This only changes the local review surface.";
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = "Recommendation could not be snoozed: " + LimitText(ex.Message, 180);
        }
        finally
        {
            if (sender is Button retryButton)
                retryButton.IsEnabled = true;
        }
    }
}
