/*
 * Two click handlers on the hardware upgrade page build dialogs at run time that list saved
 * evidence for one discovery candidate. Each reads the candidate from the clicked Button's Tag and
 * needs `_lastResult`. It loads records through a service and shows an error, then stops, when
 * there are none. Otherwise it builds one padded row per record inside a scrolling StackPanel and
 * shows them in a ContentDialog. Per-row buttons carry their context in Tag, and shared handlers
 * read it back from the sender. Only the confirmation view redraws candidate discovery once its
 * dialog closes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage
{
    private async void ViewConfirmedCompatibilityEvidence_Click(object sender, RoutedEventArgs e)
    {
        // Both values are needed because the service call takes the last result and the candidate
        // together. A click with either one missing does nothing and shows no message.
        if (_lastResult is null || sender is not Button { Tag: CandidateDiscoveryItem candidate })
            return;

        var confirmations = _candidateEvidenceConfirmationService.LoadForCandidate(_lastResult, candidate);
        // An empty list ends here with an error message, so an empty dialog is never opened.
        if (confirmations.Count == 0)
        {
            ShowCandidateDiscoveryError("No human-confirmed compatibility evidence mappings are saved for this candidate.");
            return;
        }

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "CURRENT mappings can prefill the matching compatibility confirmation because a human explicitly reviewed and confirmed them. STALE mappings never prefill a requirement and must be reconfirmed against the current official source.",
            TextWrapping = TextWrapping.Wrap
        });

        foreach (var confirmation in confirmations)
        {
            var row = new StackPanel { Spacing = 5 };
            row.Children.Add(new TextBlock { Text = confirmation.GateDisplay, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = confirmation.ClaimDisplay, TextWrapping = TextWrapping.Wrap });
            // The status line is kept in a variable because it goes into the clear button's
            // context, which lets that handler reach this row's status text.
            var statusText = new TextBlock { Text = confirmation.StatusDisplay, TextWrapping = TextWrapping.Wrap };
            row.Children.Add(statusText);
            row.Children.Add(new TextBlock { Text = confirmation.ConfirmedAtDisplay, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = confirmation.SourceHashDisplay, TextWrapping = TextWrapping.Wrap });
            // The open button is added only when a source URL is stored. A null, empty or
            // whitespace URL leaves the row without one.
            if (!string.IsNullOrWhiteSpace(confirmation.SourceUrl))
            {
                var open = new Button { Content = "Open Confirmed Official Source", Tag = confirmation.SourceUrl, HorizontalAlignment = HorizontalAlignment.Left };
                // The lambda reads the URL back from the sender's Tag, and LaunchUriAsync then
                // refuses anything that is not an absolute http or https address.
                open.Click += async (source, _) =>
                {
                    if (source is Button { Tag: string url })
                        await LaunchUriAsync(url);
                };
                row.Children.Add(open);
            }

            var clear = new Button
            {
                Content = "Clear Confirmation",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Tag is assigned after construction because the context holds the button itself.
            // Inside its own object initializer, `clear` is not yet definitely assigned.
            clear.Tag = new ClearEvidenceConfirmationActionContext
            {
                Candidate = candidate,
                Confirmation = confirmation,
                StatusText = statusText,
                ClearButton = clear
            };
            // Every clear button shares one handler, which tells rows apart only through the
            // context in Tag.
            clear.Click += ClearEvidenceConfirmation_Click;
            row.Children.Add(clear);
            panel.Children.Add(new Border { Padding = new Microsoft.UI.Xaml.Thickness(10), Child = row });
        }

        // The content is capped at 560 pixels high, and longer lists scroll.
        var scroller = new ScrollViewer { Content = panel, MaxHeight = 560 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Confirmed compatibility evidence • {candidate.CandidateDisplay}",
            Content = scroller,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        // The dialog has only a Close button, so its result is not used.
        await dialog.ShowAsync();
        // The candidate discovery view is redrawn from the same result after the dialog closes.
        // The Clear buttons act while the dialog is still open.
        RenderCandidateDiscovery(_lastResult);
    }

    /// <summary>
    /// Same guard and empty-list handling as the confirmation view, but for official source leads,
    /// which are read from a different service.
    /// </summary>
    private async void ViewOfficialEvidence_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null || sender is not Button { Tag: CandidateDiscoveryItem candidate })
            return;

        var evidence = _candidateEvidenceService.LoadForCandidate(_lastResult, candidate);
        if (evidence.Count == 0)
        {
            ShowCandidateDiscoveryError("No official manufacturer source leads are saved for this candidate.");
            return;
        }

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "GalnoNor found these links on configured official manufacturer domains. Search snippets are not compatibility proof. Open the source and verify the exact model, interface, form factor, capacity, support list, BIOS requirement, cooling requirement, or power requirement before confirming a compatibility requirement.",
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var item in evidence)
        {
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock { Text = item.TitleDisplay, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = item.SourceDisplay, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = item.ObservedDisplay, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = item.SnippetDisplay, TextWrapping = TextWrapping.Wrap });
            // Extracted facts are loaded separately for each evidence item while its row is built.
            // Their count sets both the label and the button caption: 0 gives "Not extracted" and
            // "Extract", 1 gives "1 fact", and 3 gives "3 facts" with "Refresh".
            var extractedFacts = _candidateEvidenceExtractionService.LoadForEvidence(_lastResult, item);
            row.Children.Add(new TextBlock
            {
                Text = extractedFacts.Count > 0
                    ? $"Structured evidence suggestions: {extractedFacts.Count} fact{(extractedFacts.Count == 1 ? "" : "s")}. Human/technician confirmation still required."
                    : "Structured evidence suggestions: Not extracted",
                TextWrapping = TextWrapping.Wrap
            });
            // The context bundles the candidate with this evidence item, so the shared extraction
            // handler knows which row was clicked.
            var extract = new Button { Content = extractedFacts.Count > 0 ? "Refresh Structured Facts" : "Extract Structured Facts", Tag = new EvidenceExtractionActionContext { Candidate = candidate, Evidence = item }, HorizontalAlignment = HorizontalAlignment.Left };
            extract.Click += ExtractOfficialEvidenceFacts_Click;
            row.Children.Add(extract);
            var open = new Button { Content = "Open Official Source", Tag = item.Url, HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += async (source, _) =>
            {
                if (source is Button { Tag: string url })
                    await LaunchUriAsync(url);
            };
            row.Children.Add(open);
            panel.Children.Add(new Border { Padding = new Microsoft.UI.Xaml.Thickness(10), Child = row });
        }

        // This list is capped at 520 pixels, slightly shorter than the confirmation list.
        var scroller = new ScrollViewer { Content = panel, MaxHeight = 520 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Official evidence • {candidate.CandidateDisplay}",
            Content = scroller,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        // Unlike the confirmation view, nothing is redrawn after this dialog closes.
        await dialog.ShowAsync();
    }
}
