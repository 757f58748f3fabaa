/*
 * Code-behind for the hardware upgrade advisor page: it builds the graphics verification dialog,
 * fills the inventory, evidence, compatibility and candidate cards from an advisor result, and
 * drives candidate discovery, official-evidence search, evidence review and package export. Most
 * handlers work on the page's _lastResult and return at once when it is null. Every action that
 * changes stored discovery data calls a service and then redraws the discovery card through
 * RenderCandidateDiscovery, which recomputes each item's counts and re-enables the discovery
 * buttons from the result's Ready requirements. Outcomes reach the user through
 * AdvisorStatusInfoBar or ShowCandidateDiscoveryError, and each dialog is given the page's
 * XamlRoot so WinUI can place it.
 */
#nullable enable
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage : Page
{
    /// <summary>
    /// Prefills the dialog from profile.Graphics and writes the edited values back only when Save
    /// is pressed, returning true. Cancel or any other dismissal returns false and leaves the
    /// profile exactly as it was.
    /// </summary>
    private async Task<bool> ShowGraphicsVerificationDialogAsync(HardwareVerificationProfile profile)
    {
        var psuVerified = NewVerificationCheckBox(
            "PSU capacity verified",
            profile.Graphics.PsuCapacityVerified);

        // Zero or negative wattage is shown as an empty box, so an unset value reads as blank
        // rather than "0".
        var psuWatts = NewTextBox(
            "PSU wattage",
            profile.Graphics.PsuWatts > 0 ? profile.Graphics.PsuWatts.ToString() : string.Empty);

        var connectorVerified = NewVerificationCheckBox(
            "PCIe power connectors verified",
            profile.Graphics.PciePowerConnectorsVerified);

        var connectors = NewTextBox(
            "Available PCIe power connectors",
            profile.Graphics.PciePowerConnectorDetails);

        var clearanceVerified = NewVerificationCheckBox(
            "Case/card clearance verified",
            profile.Graphics.CaseClearanceVerified);

        // Same rule as the wattage box: a length of 0 or less starts empty.
        var clearance = NewTextBox(
            "Maximum verified GPU length (mm)",
            profile.Graphics.MaxCardLengthMm > 0 ? profile.Graphics.MaxCardLengthMm.ToString() : string.Empty);

        var slots = NewVerificationCheckBox(
            "Motherboard slot layout / slot width verified",
            profile.Graphics.SlotLayoutVerified);

        var notes = NewNotesBox(profile.Graphics.Notes);

        // The controls are added to the dialog panel in this argument order, below the guidance
        // text.
        var result = await ShowVerificationDialogAsync(
            "Graphics verification",
            "Graphics remains blocked unless GalnoNor first establishes a real GPU upgrade need. These fields only record compatibility evidence.",
            psuVerified,
            psuWatts,
            connectorVerified,
            connectors,
            clearanceVerified,
            clearance,
            slots,
            notes);

        // Close button, Escape and every other non-Primary result all land here, so nothing is
        // saved.
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        // IsChecked is a nullable bool; comparing with true turns an indeterminate (null) state
        // into false.
        profile.Graphics.PsuCapacityVerified = psuVerified.IsChecked == true;
        // Unparseable text becomes 0 and negatives are clamped, so "650" gives 650, "-50" gives 0
        // and "abc" gives 0, which also makes the box show empty next time.
        profile.Graphics.PsuWatts = int.TryParse(psuWatts.Text, out var parsedWatts)
            ? Math.Max(0, parsedWatts)
            : 0;

        profile.Graphics.PciePowerConnectorsVerified = connectorVerified.IsChecked == true;
        // Trimming keeps stray spaces from being stored as connector details; whitespace-only
        // input becomes an empty string.
        profile.Graphics.PciePowerConnectorDetails = connectors.Text.Trim();

        profile.Graphics.CaseClearanceVerified = clearanceVerified.IsChecked == true;
        profile.Graphics.MaxCardLengthMm = int.TryParse(clearance.Text, out var parsedLength)
            ? Math.Max(0, parsedLength)
            : 0;

        profile.Graphics.SlotLayoutVerified = slots.IsChecked == true;
        profile.Graphics.Notes = notes.Text.Trim();
        // The timestamp is refreshed on every Save, even when no field changed.
        profile.Graphics.VerifiedAt = DateTimeOffset.Now;

        return true;
    }

    /// <summary>
    /// Wraps the guidance text and the given controls in one vertical panel inside a Save/Cancel
    /// dialog, and returns the task so callers can await the button the user picked.
    /// </summary>
    private Task<ContentDialogResult> ShowVerificationDialogAsync(
        string title,
        string guidance,
        params UIElement[] controls)
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 520,
        };

        // Guidance is drawn smaller and dimmed so it reads as help text above the input controls.
        panel.Children.Add(new TextBlock
        {
            Text = guidance,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.74,
            FontSize = 12,
        });

        foreach (var control in controls)
        {
            panel.Children.Add(control);
        }

        // Primary is the default button, so pressing Enter saves.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // AsTask turns the WinRT async operation into a Task the caller can await.
        return dialog.ShowAsync().AsTask();
    }

    private static CheckBox NewVerificationCheckBox(string content, bool isChecked)
    {
        return new CheckBox
        {
            Content = content,
            IsChecked = isChecked,
        };
    }

    /// <summary>
    /// MinWidth 440 keeps every text box the same width inside the 520-wide panel.
    /// </summary>
    private static TextBox NewTextBox(string header, string text)
    {
        return new TextBox
        {
            Header = header,
            Text = text,
            MinWidth = 440d,
        };
    }

    /// <summary>
    /// AcceptsReturn with wrapping lets the notes hold several lines; MinHeight keeps about three
    /// lines visible even when empty.
    /// </summary>
    private static TextBox NewNotesBox(string text)
    {
        return new TextBox
        {
            Header = "Verification notes / source",
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72d,
            MinWidth = 440d,
        };
    }

    /// <summary>
    /// Each summary uses fixed "unavailable" text when its source value is blank or zero, so a
    /// partial inventory still fills all four cards.
    /// </summary>
    private void RenderInventory(SystemInformationResult inventory)
    {
        ProcessorSummaryText.Text = string.IsNullOrWhiteSpace(inventory.ProcessorName)
            ? "Processor unavailable"
            : $"{inventory.ProcessorName}\n{inventory.ProcessorCores} cores • {inventory.LogicalProcessors} logical";

        MemorySummaryText.Text = inventory.TotalMemoryBytes > 0
            ? SystemInformationFormatting.FormatBytes(inventory.TotalMemoryBytes) + " installed\n" + inventory.MemoryTopologySummary
            : "Installed memory unavailable";

        // FreePercent uses the "0.#" format, so 12.345 shows as "12.3" and 40.0 as "40". The
        // second line shows disk number, bus and media type when the system disk is mapped, and
        // only the volume size otherwise.
        StorageSummaryText.Text = inventory.SystemDrive.TotalBytes > 0
            ? $"{inventory.SystemDrive.FreeText} free • {inventory.SystemDrive.FreePercent:0.#}%\n" +
              (inventory.SystemDiskMapping.IsMapped
                  ? $"Disk {inventory.SystemDiskMapping.DiskNumber} • {inventory.SystemDiskMapping.BusType} • {inventory.SystemDiskMapping.MediaType}"
                  : inventory.SystemDrive.TotalText + " system volume")
            : "System-drive capacity unavailable";

        // Only the first reported adapter is summarized; an empty adapter list gives the
        // unavailable text.
        var graphics = inventory.GraphicsAdapters.FirstOrDefault();
        GraphicsSummaryText.Text = graphics == null
            ? "Graphics inventory unavailable"
            : graphics.Name + "\nWindows-reported VRAM " + graphics.MemoryText;
    }

    /// <summary>
    /// Copies the evidence's display strings as they are, then shows the card that was hidden
    /// before.
    /// </summary>
    private void RenderPerformanceEvidence(HardwarePerformanceEvidence evidence)
    {
        EvidenceHistoryText.Text = evidence.HistoryDisplay;
        EvidenceLatestText.Text = evidence.LatestSampleDisplay;
        EvidenceCpuText.Text = evidence.CpuDisplay;
        EvidenceMemoryText.Text = evidence.MemoryDisplay;
        EvidenceIncidentText.Text = evidence.IncidentDisplay;
        EvidenceSummaryText.Text = evidence.SummaryText;
        PerformanceEvidenceCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Binds the assessment list directly to the result's collection before making the card
    /// visible.
    /// </summary>
    private void RenderCompatibilityReadiness(HardwareUpgradeAdvisorResult result)
    {
        CompatibilityReadinessText.Text = result.CompatibilityReadiness;
        CompatibilitySummaryText.Text = result.CompatibilitySummary;
        CompatibilityList.ItemsSource = result.CompatibilityAssessments;
        CompatibilityReadinessCard.Visibility = Visibility.Visible;
    }

    private void RenderCandidateRequirements(HardwareUpgradeAdvisorResult result)
    {
        CandidateReadinessSummaryText.Text = result.CandidateReadinessSummary;
        CandidateRequirementsList.ItemsSource = result.CandidateRequirements;
        CandidateRequirementsCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Readiness count example: 1 gives "1 verified requirement can be exported", 3 gives "3
    /// verified requirements". With 0, both package buttons are disabled and the text points to the
    /// verification workflow.
    /// </summary>
    private void RenderCandidateSearchPackage(HardwareUpgradeAdvisorResult result)
    {
        var readyCount = result.ReadyCandidateSearchCount;

        CandidatePackageReadyCountText.Text = $"{readyCount} ready";

        CandidatePackageSummaryText.Text = readyCount > 0
            ? $"{readyCount} verified requirement{(readyCount == 1 ? "" : "s")} can be exported. " +
              "The export service filters the package again and includes only Ready for candidate search items."
            : "No requirements are Ready for candidate search. Complete the required verification workflow before exporting.";

        // Export and copy share this one gate, so neither can run on a result with no Ready items.
        ExportCandidatePackageButton.IsEnabled = readyCount > 0;
        CopyCandidatePackageButton.IsEnabled = readyCount > 0;
        CandidateSearchPackageCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes the package through the export service and reports the returned JSON and text paths
    /// plus the number of Ready items.
    /// </summary>
    private void ExportCandidatePackageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        try
        {
            var export = _candidateSearchPackageService.Export(_lastResult);

            CandidatePackageOutputText.Text =
                $"Exported {export.ReadyItemCount} ready requirement{(export.ReadyItemCount == 1 ? "" : "s")}.\n" +
                $"JSON: {export.JsonPath}\n" +
                $"Text: {export.TextPath}";
            CandidatePackageOutputText.Visibility = Visibility.Visible;

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Candidate search package exported";
            AdvisorStatusInfoBar.Message =
                $"Only {export.ReadyItemCount} Ready for candidate search requirement{(export.ReadyItemCount == 1 ? " was" : "s were")} included.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (InvalidOperationException ex)
        {
            ShowCandidatePackageError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowCandidatePackageError("GalnoNor could not export the candidate search package: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the human-readable brief rather than the exported files, using the same error split
    /// as export.
    /// </summary>
    private void CopyCandidatePackageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        try
        {
            var text = _candidateSearchPackageService.BuildHumanReadablePackage(_lastResult);

            var data = new DataPackage();
            data.SetText(text);
            Clipboard.SetContent(data);
            // Flush asks Windows to keep the clipboard text available after this app closes.
            Clipboard.Flush();

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Search brief copied";
            AdvisorStatusInfoBar.Message = "Only Ready for candidate search requirements were copied to the clipboard.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (InvalidOperationException ex)
        {
            ShowCandidatePackageError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowCandidatePackageError("GalnoNor could not copy the candidate search brief: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by export and copy so both failures show the same InfoBar title with the Error
    /// severity.
    /// </summary>
    private void ShowCandidatePackageError(string message)
    {
        AdvisorStatusInfoBar.Severity = InfoBarSeverity.Error;
        AdvisorStatusInfoBar.Title = "Candidate package not created";
        AdvisorStatusInfoBar.Message = message;
        AdvisorStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Loads the stored discovery items and validation reviews for the result, adds evidence counts
    /// and the newest matching review to each item, then rebinds the list and sets every discovery
    /// button. The other discovery handlers call this after each change.
    /// </summary>
    private void RenderCandidateDiscovery(HardwareUpgradeAdvisorResult result)
    {
        var items = _candidateDiscoveryService.LoadItems(result).ToList();
        var reviews = _candidateMatchService.LoadReviews(result).ToList();

        foreach (var item in items)
        {
            var evidence = _candidateEvidenceService.LoadForCandidate(result, item).ToList();
            item.OfficialEvidenceCount = evidence.Count;
            // Guarded because Max on an empty sequence throws; no evidence gives a null date.
            item.LatestOfficialEvidenceObservedAt = evidence.Count == 0
                ? null
                : evidence.Max(evidence => evidence.ObservedAt);

            var extractedClaims = _candidateEvidenceExtractionService.LoadForCandidate(result, item).ToList();
            item.ExtractedEvidenceFactCount = extractedClaims.Count;
            item.LatestExtractedEvidenceObservedAt = extractedClaims.Count == 0
                ? null
                : extractedClaims.Max(claim => claim.ObservedAt);

            // Stale confirmations are those with IsCurrent false; they still count in
            // HumanConfirmedEvidenceCount.
            var confirmations = _candidateEvidenceConfirmationService.LoadForCandidate(result, item).ToList();
            item.HumanConfirmedEvidenceCount = confirmations.Count;
            item.StaleHumanConfirmedEvidenceCount = confirmations.Count(confirmation => !confirmation.IsCurrent);

            // A review matches by discovery item id when it has one. A review without an id falls
            // back to the same category, manufacturer and model, ignoring case. For example, an
            // id-less review for "Storage / ACME / X1" matches an item "storage / acme / x1". The
            // newest by EvaluatedAt wins.
            var review = reviews
                .Where(review =>
                    (!string.IsNullOrWhiteSpace(review.DiscoveryItemId) &&
                     review.DiscoveryItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase)) ||
                    (string.IsNullOrWhiteSpace(review.DiscoveryItemId) &&
                     review.Category.Equals(item.Category, StringComparison.OrdinalIgnoreCase) &&
                     review.Manufacturer.Equals(item.Manufacturer, StringComparison.OrdinalIgnoreCase) &&
                     review.Model.Equals(item.Model, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(review => review.EvaluatedAt)
                .FirstOrDefault();

            // With no matching review, the verdict becomes an empty string and the validation date
            // becomes null.
            item.HasValidationResult = review is not null;
            item.LatestValidationVerdict = review?.VerdictText ?? string.Empty;
            item.LastValidatedAt = review?.EvaluatedAt;
        }

        // Example: 5 items, 2 with a review, gives "2 evaluated • 3 awaiting validation".
        var evaluatedCount = items.Count(item => item.HasValidationResult);
        var awaitingCount = items.Count - evaluatedCount;

        CandidateDiscoverySummaryText.Text = items.Count == 0
            ? "No discovery results have been imported for this hardware fingerprint."
            : $"{items.Count} discovered candidate{(items.Count == 1 ? "" : "s")} stored locally • {evaluatedCount} evaluated • {awaitingCount} awaiting validation. " +
              "Discovery results never become compatible without manual candidate evaluation.";

        CandidateDiscoveryItemsList.ItemsSource = items;

        // Live discovery, request copy and import for a category are enabled only when a
        // requirement of that exact category name has the ReadyForCandidateSearch status.
        var hasStorageRequirement = result.CandidateRequirements.Any(item =>
            item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase) &&
            item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);

        var hasProcessorRequirement = result.CandidateRequirements.Any(item =>
            item.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase) &&
            item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);

        DiscoverLiveStorageButton.IsEnabled = hasStorageRequirement;
        DiscoverLiveProcessorButton.IsEnabled = hasProcessorRequirement;
        CopyStorageDiscoveryRequestButton.IsEnabled = hasStorageRequirement;
        ImportStorageDiscoveryButton.IsEnabled = hasStorageRequirement;
        CopyProcessorDiscoveryRequestButton.IsEnabled = hasProcessorRequirement;
        ImportProcessorDiscoveryButton.IsEnabled = hasProcessorRequirement;
        // Archiving is offered only when the queue holds at least one item.
        ArchiveDiscoveryResultsButton.IsEnabled = items.Count > 0;
        CandidateDiscoveryCard.Visibility = Visibility.Visible;
    }

    private async void DiscoverLiveStorageButton_Click(object sender, RoutedEventArgs e)
    {
        await DiscoverLiveCandidatesAsync(
            "Storage",
            DiscoverLiveStorageButton,
            "Discover Live Storage Candidates");
    }

    private async void DiscoverLiveProcessorButton_Click(object sender, RoutedEventArgs e)
    {
        await DiscoverLiveCandidatesAsync(
            "Processor / Platform",
            DiscoverLiveProcessorButton,
            "Discover Live Processor Candidates");
    }

    /// <summary>
    /// Asks the live discovery service for candidates of one category, imports the returned JSON
    /// into the stored queue, and reports how many leads were imported.
    /// </summary>
    private async Task DiscoverLiveCandidatesAsync(
        string category,
        Button button,
        string normalButtonText)
    {
        if (_lastResult is null)
        {
            return;
        }

        // Disabled during the call so a second click cannot start a parallel discovery.
        button.IsEnabled = false;
        button.Content = "Discovering...";

        try
        {
            var result = await _liveCandidateDiscoveryService.DiscoverAsync(
                _lastResult,
                category);

            if (!result.IsSuccess)
            {
                ShowCandidateDiscoveryError(result.ErrorMessage);
                // Returning here still runs the finally block, so the button is restored on
                // failure as well.
                return;
            }

            // The imported items are used only for the count in the message; the list itself is
            // rebuilt from storage by RenderCandidateDiscovery.
            var items = _candidateDiscoveryService.ImportResultsJson(
                _lastResult,
                category,
                result.Json);

            RenderCandidateDiscovery(_lastResult);

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Live candidates discovered";
            AdvisorStatusInfoBar.Message =
                $"Imported {items.Count} current {category} candidate lead{(items.Count == 1 ? "" : "s")} from the GalnoNor backend. " +
                "Every item still requires manual candidate validation.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
        finally
        {
            // Only the caption is restored here. IsEnabled comes back through
            // RenderCandidateDiscovery, which sets it from the Ready requirements, so the button
            // stays disabled if the category no longer has one.
            button.Content = normalButtonText;

            if (_lastResult is not null)
            {
                RenderCandidateDiscovery(_lastResult);
            }
        }
    }

    /// <summary>
    /// Asks for confirmation, then archives and clears the active discovery queue and redraws the
    /// card.
    /// </summary>
    private async void ArchiveDiscoveryResultsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        // Close is the default button here, so pressing Enter cancels instead of archiving.
        var dialog = new ContentDialog
        {
            Title = "Archive discovery results?",
            Content = "This clears the visible discovery queue but preserves the archived JSON snapshot in candidate-discovery-history.",
            PrimaryButtonText = "Archive",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            _candidateDiscoveryService.ArchiveAndClearCurrent(_lastResult);
            RenderCandidateDiscovery(_lastResult);

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
            AdvisorStatusInfoBar.Title = "Discovery queue archived";
            AdvisorStatusInfoBar.Message = "Prior discovery results were preserved in candidate-discovery-history before clearing the active queue.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    private void CopyStorageDiscoveryRequestButton_Click(object sender, RoutedEventArgs e)
    {
        CopyDiscoveryRequest("Storage");
    }

    private void CopyProcessorDiscoveryRequestButton_Click(object sender, RoutedEventArgs e)
    {
        CopyDiscoveryRequest("Processor / Platform");
    }

    /// <summary>
    /// Builds the discovery request JSON for one category and places it on the clipboard, then
    /// confirms with an InfoBar.
    /// </summary>
    private void CopyDiscoveryRequest(string category)
    {
        if (_lastResult is null)
        {
            return;
        }

        try
        {
            var request = _candidateDiscoveryService.BuildDiscoveryRequestJson(_lastResult, category);
            var data = new DataPackage();
            data.SetText(request);
            Clipboard.SetContent(data);
            Clipboard.Flush();

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Discovery request copied";
            AdvisorStatusInfoBar.Message = category + " Ready-only discovery request copied to the clipboard.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    private async void ImportStorageDiscoveryButton_Click(object sender, RoutedEventArgs e)
    {
        await ImportDiscoveryJsonAsync("Storage");
    }

    private async void ImportProcessorDiscoveryButton_Click(object sender, RoutedEventArgs e)
    {
        await ImportDiscoveryJsonAsync("Processor / Platform");
    }

    /// <summary>
    /// Opens a dialog with a multi-line box for pasted discovery JSON and imports it for the given
    /// category when Import is pressed.
    /// </summary>
    private async Task ImportDiscoveryJsonAsync(string category)
    {
        if (_lastResult is null)
        {
            return;
        }

        var textBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 340d,
            MinWidth = 520d,
            PlaceholderText = "Paste GalnoNor optimizer candidates JSON here.",
        };

        var panel = new StackPanel
        {
            Spacing = 12,
            Width = 560,
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Paste the JSON returned by the GalnoNor optimizer. Only direct product detail URLs, requirement matches, and supply/budget metadata are accepted.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.74,
            FontSize = 12,
        });
        panel.Children.Add(textBox);

        // The panel sits in a ScrollViewer capped at 480 high, so long pasted JSON scrolls instead
        // of growing the dialog.
        var dialog = new ContentDialog
        {
            Title = "Import " + category + " discovery results",
            Content = new ScrollViewer
            {
                Content = panel,
                Width = 560,
                MaxHeight = 480d,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Cancel returns before any import, so nothing is written.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // Any import failure, such as malformed JSON, is caught below and shown through
            // ShowCandidateDiscoveryError.
            var items = _candidateDiscoveryService.ImportResultsJson(_lastResult, category, textBox.Text);
            RenderCandidateDiscovery(_lastResult);

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
            AdvisorStatusInfoBar.Title = "Discovery results imported";
            AdvisorStatusInfoBar.Message =
                $"Imported {items.Count} {category} discovery item{(items.Count == 1 ? "" : "s")}. Manual candidate validation is still required before compatibility can be claimed.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    /// <summary>
    /// The clicked list button carries its CandidateDiscoveryItem in Tag; any other sender or tag
    /// is ignored. Official sources found for that item are saved through the evidence service.
    /// </summary>
    private async void FindOfficialEvidence_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not CandidateDiscoveryItem item)
        {
            return;
        }

        button.IsEnabled = false;
        // The original content is kept so the exact caption can be put back afterwards.
        var originalContent = button.Content;
        button.Content = "Searching...";

        try
        {
            var result = await _liveCandidateEvidenceService.FindAsync(_lastResult, item);

            if (!result.IsSuccess)
            {
                ShowCandidateDiscoveryError(result.ErrorMessage);
                return;
            }

            // The saved evidence is used here only for the count in the message; the item's
            // evidence totals are recomputed on redraw.
            var evidence = _candidateEvidenceService.ImportResultsJson(
                _lastResult,
                item,
                result.Json);

            RenderCandidateDiscovery(_lastResult);

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Official manufacturer evidence found";
            AdvisorStatusInfoBar.Message =
                $"GalnoNor saved {evidence.Count} official source lead{(evidence.Count == 1 ? "" : "s")} for this exact discovery item. " +
                "Open and verify the source before confirming any compatibility requirement.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
        finally
        {
            button.Content = originalContent;

            if (_lastResult is not null)
            {
                RenderCandidateDiscovery(_lastResult);
            }
        }
    }

    /// <summary>
    /// Extracts compatibility claims from one saved source of the item, lets the user review them
    /// in the confirmation service's dialog, and on full or partial confirmation evaluates the item
    /// and saves a new validation review.
    /// </summary>
    private async void ReviewOfficialEvidence_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null || sender is not Button button || button.Tag is not CandidateDiscoveryItem item)
        {
            return;
        }

        var sources = _candidateEvidenceService.LoadForCandidate(_lastResult, item).ToList();

        // A review needs at least one saved source; with none, the user is sent back to find
        // evidence first.
        if (sources.Count == 0)
        {
            ShowCandidateDiscoveryError(
                "GalnoNor could not locate a saved official source for this item. Find official evidence again before reviewing compatibility facts.");
            return;
        }

        CandidateCompatibilityReview result;

        try
        {
            // Prefers a source flagged as official manufacturer evidence and otherwise uses the
            // first saved one.
            var source = sources.FirstOrDefault(source => source.IsOfficialManufacturerSource) ?? sources[0];
            var extraction = await _liveCandidateEvidenceExtractionService.ExtractAsync(
                _lastResult,
                item,
                source);

            if (!extraction.IsSuccess)
            {
                // A blank service message is replaced with a fixed explanation, so the user always
                // sees a reason.
                ShowCandidateDiscoveryError(string.IsNullOrWhiteSpace(extraction.ErrorMessage)
                    ? "GalnoNor could not open or parse the official source. The source remains unconfirmed and no compatibility fact was extracted."
                    : extraction.ErrorMessage);
                return;
            }

            var claims = _candidateEvidenceExtractionService.ImportResultsJson(_lastResult, item, source, extraction.Json).ToList();

            // No extracted claims ends the flow before the dialog, so an empty review is never
            // shown.
            if (claims.Count == 0)
            {
                ShowCandidateDiscoveryError(
                    "The official source was read, but it did not contain a clear compatibility statement for every remaining requirement. No compatibility fact was confirmed.");
                return;
            }

            result = await _candidateEvidenceConfirmationService.ShowReviewDialogAsync(
                ResolveEvidenceReviewWindow(),
                _lastResult,
                item,
                claims);
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
            return;
        }

        // Every outcome except NoClearEvidence redraws the list, including a cancelled review, so
        // counts follow any state the dialog saved.
        if (result.Outcome != CandidateCompatibilityReviewOutcome.NoClearEvidence)
        {
            RenderCandidateDiscovery(_lastResult);
        }

        // Cancelled returns without a message; NoClearEvidence and Rejected show their message and
        // return. Partial and full confirmation show their message and then go on to the
        // evaluation below.
        switch (result.Outcome)
        {
            case CandidateCompatibilityReviewOutcome.ReviewCancelled:
                return;

            case CandidateCompatibilityReviewOutcome.NoClearEvidence:
            case CandidateCompatibilityReviewOutcome.Rejected:
                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
                AdvisorStatusInfoBar.Title = "Compatibility evidence not confirmed";
                AdvisorStatusInfoBar.Message = result.Message;
                AdvisorStatusInfoBar.IsOpen = true;
                return;

            case CandidateCompatibilityReviewOutcome.PartiallyConfirmed:
                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
                AdvisorStatusInfoBar.Title = "Some compatibility facts confirmed";
                AdvisorStatusInfoBar.Message = result.Message;
                AdvisorStatusInfoBar.IsOpen = true;
                break;

            case CandidateCompatibilityReviewOutcome.Confirmed:
                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
                AdvisorStatusInfoBar.Title = "Compatibility evidence confirmed";
                AdvisorStatusInfoBar.Message = result.Message;
                AdvisorStatusInfoBar.IsOpen = true;
                break;
        }

        // Only Confirmed and PartiallyConfirmed go on to evaluate the candidate.
        if (result.Outcome != CandidateCompatibilityReviewOutcome.Confirmed &&
            result.Outcome != CandidateCompatibilityReviewOutcome.PartiallyConfirmed)
        {
            return;
        }

        // The evaluation is saved as a review, so the redraw that follows finds it as the item's
        // newest validation result.
        var evaluationResult = _candidateMatchService.Evaluate(_lastResult, item);
        _candidateMatchService.SaveReview(_lastResult, evaluationResult);

        RenderCandidateDiscovery(_lastResult);
        ShowCandidateDiscoveryError(
            $"{result.Message}\n\n{evaluationResult.DecisionSummary}");
    }
}
