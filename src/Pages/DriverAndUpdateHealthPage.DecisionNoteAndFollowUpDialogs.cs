/*
 * Backs the health page's editors for a driver recommendation's local decision note and follow-up
 * date, plus the list item whose text those lists show. Each dialog reads the stored record for
 * one recommendation key, builds a ContentDialog, then saves on Primary or clears on Secondary.
 * The page is re-rendered from the result the service returns, not from the dialog's input.
 * Follow-up changes also feed that result to ApplyRecommendationFollowUpMonitoringAsync after
 * rendering. Any exception from loading, showing or saving is caught and shown, shortened, in the
 * status banner.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Plain text holder; every string starts empty, and ToString drops any part that is null or
/// whitespace, so an item with only a Title shows a single line.
/// </summary>
public sealed class DriverAndUpdateDisplayItem
{
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Meta { get; set; } = string.Empty;
    public string Badge { get; set; } = string.Empty;

    /// <summary>
    /// The page's lists use no item template, so ToString is the displayed text: title and badge,
    /// then summary, detail and meta, each on its own line when present.
    /// </summary>
    public override string ToString() => string.Join("\n", new[] { string.IsNullOrWhiteSpace(Badge) ? Title : $"{Title} • {Badge}", Summary, Detail, Meta }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
}

public sealed partial class DriverAndUpdateHealthPage : Page
{
    /// <summary>
    /// Save passes the raw box text to SaveNoteAsync, and the banner then reads the returned
    /// records rather than that text, so a save that leaves no active note gets the "No active
    /// decision note" message.
    /// </summary>
    private async Task ShowSavedDecisionNoteDialogAsync(string recommendationKey, string displayName, XamlRoot dialogXamlRoot)
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the controls
            // built below require; record is null when nothing is stored for the key.
            var record = await _recommendationDecisionNotesService.GetRecordAsync(recommendationKey).ConfigureAwait(true);
            var noteInput = new TextBox
            {
                Header = $"Local decision note ({DriverRecommendationDecisionNotesService.MaximumNoteLength} characters maximum)",
                Text = record?.Note ?? string.Empty,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 120,
                MaxLength = DriverRecommendationDecisionNotesService.MaximumNoteLength,
                PlaceholderText = "Example: Waiting for the next maintenance window."
            };
            var local = new TextBlock
            {
                Text = "This note is stored locally in GalnoNor. Existing Copy Details / Copy Workflow Summary actions do not include it. Note changes never alter driver health, lifecycle evidence, Monitoring, or Windows Update.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Resources["RfMutedBrush"]
            };
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(noteInput);
            content.Children.Add(local);
            var dialog = new ContentDialog
            {
                XamlRoot = dialogXamlRoot,
                Title = $"Decision Note — {displayName}",
                Content = content,
                PrimaryButtonText = "Save Note",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            // The Clear button exists only when a note is currently stored; with no secondary text
            // the dialog cannot return Secondary.
            if (record?.HasNote == true)
            {
                dialog.SecondaryButtonText = "Clear Note";
            }
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                var saveResult = await _recommendationDecisionNotesService
                    .SaveNoteAsync(recommendationKey, displayName, noteInput.Text)
                    .ConfigureAwait(true);
                RenderDecisionNotes(saveResult);
                // Matching uses ordinal key comparison, so keys differing only in case are treated
                // as different records.
                var saved = saveResult.Records.FirstOrDefault(item => string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
                StatusBannerText.Text = saved?.HasNote == true
                    ? $"Saved the local decision note for {displayName}. No driver, health, lifecycle, Monitoring, or Windows Update state changed."
                    : $"No active decision note is stored for {displayName}.";
            }
            else if (result == ContentDialogResult.Secondary)
            {
                var clearResult = await _recommendationDecisionNotesService.ClearNoteAsync(recommendationKey, displayName).ConfigureAwait(true);
                RenderDecisionNotes(clearResult);
                StatusBannerText.Text = $"Cleared the local decision note for {displayName}. The note-change audit timestamp remains local.";
            }
        }
        catch (Exception ex)
        {
            // The exception message is passed through LimitText with 180 so a long error still
            // fits the banner.
            StatusBannerText.Text = "Decision note could not be updated: " + LimitText(ex.Message, 180);
        }
    }
    /// <summary>
    /// Unlike the note dialog, the display name is worked out here: the last rendered workflow
    /// item's device name, then the stored record's name, then a generic label.
    /// </summary>
    private async Task ShowFollowUpDialogAsync(string recommendationKey, XamlRoot dialogXamlRoot)
    {
        try
        {
            var record = await _recommendationFollowUpService.GetRecordAsync(recommendationKey).ConfigureAwait(true);
            // workflowItem is null when no workflow has been rendered or the key is not in it;
            // version and offer values then fall back to the stored record.
            var workflowItem = _lastRecommendationWorkflow?.Items.FirstOrDefault(item => string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
            var displayName = workflowItem?.DeviceName ?? record?.DisplayName ?? "Driver recommendation";
            var now = DateTimeOffset.Now;
            // With no stored record the picker starts one week after now; an existing record keeps
            // its saved date.
            var initialDate = record?.FollowUpDate ?? now.AddDays(7);
            var datePicker = new DatePicker
            {
                Header = "Review date",
                Date = initialDate,
                MinYear = new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, now.Offset),
                MaxYear = now.AddYears(5)
            };
            var local = new TextBlock
            {
                Text = "Choose today or a future date. GalnoNor stores this locally as a reminder to revisit the recommendation; it does not schedule Windows Update, install a driver, or change health/lifecycle evidence.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Resources["RfMutedBrush"]
            };
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(datePicker);
            content.Children.Add(local);
            var dialog = new ContentDialog
            {
                XamlRoot = dialogXamlRoot,
                Title = $"Follow-Up — {displayName}",
                Content = content,
                PrimaryButtonText = record is null ? "Set Follow-Up" : "Save Date",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            if (record is not null)
            {
                dialog.SecondaryButtonText = "Clear Follow-Up";
            }
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                var selected = datePicker.Date;
                var installedVersion = workflowItem?.InstalledVersion ?? record?.InstalledVersion ?? string.Empty;
                var offeredVersion = workflowItem?.OfferedVersion ?? record?.OfferedVersion ?? string.Empty;
                // The == binds before ??, so a workflow item's flag wins; without one, this is
                // true only when a record exists and its flag is true.
                var currentOffer = workflowItem?.IsCurrentOffer ?? record?.IsCurrentOffer == true;
                var setResult = await _recommendationFollowUpService.SetFollowUpAsync(
                    recommendationKey,
                    displayName,
                    installedVersion,
                    offeredVersion,
                    currentOffer,
                    selected).ConfigureAwait(true);
                RenderRecommendationFollowUps(setResult);
                // Monitoring is evaluated after rendering, on both set and clear, using the same
                // returned result.
                await ApplyRecommendationFollowUpMonitoringAsync(setResult).ConfigureAwait(true);
                var saved = setResult.Records.FirstOrDefault(item => string.Equals(item.RecommendationKey, recommendationKey, StringComparison.Ordinal));
                // A null match means the service's result holds no record for this key; otherwise
                // the stored date is shown in local time with the long-date format.
                StatusBannerText.Text = saved is null
                    ? $"The follow-up for {displayName} was not retained."
                    : $"Saved the local follow-up for {displayName}: {saved.FollowUpDate.ToLocalTime():D}. Follow-Up Monitoring was evaluated; no driver, health, lifecycle, or Windows Update state changed.";
            }
            else if (result == ContentDialogResult.Secondary)
            {
                var clearResult = await _recommendationFollowUpService.ClearFollowUpAsync(recommendationKey).ConfigureAwait(true);
                RenderRecommendationFollowUps(clearResult);
                await ApplyRecommendationFollowUpMonitoringAsync(clearResult).ConfigureAwait(true);
                // Clearing passes only the key, so the display name here is used just for the
                // banner.
                StatusBannerText.Text = $"Cleared the local follow-up for {displayName}. Any matching Follow-Up Monitoring reminder was resolved if present.";
            }
        }
        catch (Exception ex)
        {
            StatusBannerText.Text = "Follow-up date could not be updated: " + LimitText(ex.Message, 180);
        }
    }
}
