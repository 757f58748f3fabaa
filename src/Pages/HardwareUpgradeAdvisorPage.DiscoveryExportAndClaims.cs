/*
 * Runs the advisor page's candidate discovery actions, and each one needs a previous advisor
 * result in _lastResult. When a button's Tag holds a category, the code either copies a generated
 * discovery prompt to the clipboard or imports pasted JSON results through the discovery service
 * and then redraws the candidate list. When a button's Tag holds a candidate, the code either
 * exports a decision package or shows that candidate's extracted evidence claims. In the claims
 * view, each claim row can map the claim to a compatibility gate, and the row's controls reach a
 * shared confirm handler through a context object. Caught failures go to
 * ShowCandidateDiscoveryError, and successes are reported in AdvisorStatusInfoBar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage : Page
{
    /// <summary>
    /// Builds a discovery prompt for the category named in the clicked button's Tag and puts it on
    /// the clipboard as text.
    /// </summary>
    private async void CopyCandidateDiscoveryPrompt_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until an advisor result exists, or when the sender is not a Button.
        if (_lastResult == null || sender is not Button button)
            return;

        // A Tag that is not a string becomes null here, and the blank check below rejects it along
        // with empty or whitespace text.
        string? category = button.Tag as string;
        if (string.IsNullOrWhiteSpace(category))
            return;

        try
        {
            string prompt = _candidateDiscoveryService.CreatePrompt(_lastResult, category);
            DataPackage package = new();
            package.SetText(prompt);
            Clipboard.SetContent(package);
            // Flush keeps the copied text on the clipboard even after the app closes.
            Clipboard.Flush();

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Discovery prompt copied";
            AdvisorStatusInfoBar.Message = "Paste it into ChatGPT, Claude, Gemini, or Microsoft Copilot. The prompt requires machine-readable JSON output with source URLs and confidence values.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            // Errors from building the prompt or from the clipboard are shown in the page's error
            // display.
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    /// <summary>
    /// Click entry point that checks the button's category Tag and hands the work to
    /// ImportCandidateDiscoveryResultsAsync.
    /// </summary>
    private async void ImportCandidateDiscoveryResults_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult == null || sender is not Button button)
            return;

        string? category = button.Tag as string;
        if (string.IsNullOrWhiteSpace(category))
            return;

        await ImportCandidateDiscoveryResultsAsync(category);
    }

    private async Task ImportCandidateDiscoveryResultsAsync(string category)
    {
        // The method checks the advisor result again so that it keeps its precondition when it is
        // called directly.
        if (_lastResult == null)
            return;

        // A multi-line, wrapping text box inside a modal dialog collects the pasted JSON.
        TextBox inputBox = new()
        {
            Header = "Paste candidate discovery JSON",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 600,
            MinHeight = 300,
        };

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Import " + category + " discovery results",
            Content = inputBox,
            PrimaryButtonText = "Import Results",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Cancel, or closing the dialog any other way, returns before anything is parsed, so
        // existing data is left untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            // The service reads the pasted text against the current result and category, and any
            // parse or validation exception jumps to the catch below, so the page is redrawn and
            // success is reported only when the import works.
            IReadOnlyList<CandidateDiscoveryItem> imported = _candidateDiscoveryService.ImportResultsJson(_lastResult, category, inputBox.Text);

            RenderCandidateDiscovery(_lastResult);

            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Discovery results imported";
            // Handles the plural: a count of 1 reads "candidate", while 0 or 3 reads "candidates",
            // as in "Imported 3 <category> candidates."
            AdvisorStatusInfoBar.Message = "Imported " + imported.Count + " " + category + " candidate" + (imported.Count == 1 ? "" : "s") + ". Each item still requires manual candidate validation.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    /// <summary>
    /// Exports a decision package for the candidate in the button's Tag, then shows a summary
    /// dialog that can open the export folder or copy the ZIP path.
    /// </summary>
    private async void ExportCandidateDecisionPackage_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult == null || sender is not Button button || button.Tag is not CandidateDiscoveryItem candidate)
            return;

        // Disables and relabels the button while the export runs so it can't be clicked again; the
        // finally block restores its label.
        button.IsEnabled = false;
        object originalContent = button.Content;
        button.Content = "Exporting...";

        try
        {
            // Export is a direct, non-awaited call, and if it throws, the summary dialog is
            // skipped and the outer catch reports the error.
            CandidateDecisionPackageExportResult exportResult = _candidateDecisionPackageService.Export(_lastResult, candidate);

            StackPanel content = new()
            {
                Spacing = 8,
            };

            content.Children.Add(new TextBlock
            {
                Text = "Snapshot status: " + exportResult.SnapshotStatus,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });

            content.Children.Add(new TextBlock
            {
                Text = "Final saved candidate review: " + exportResult.FinalReviewVerdict,
                TextWrapping = TextWrapping.Wrap,
            });

            content.Children.Add(new TextBlock
            {
                Text = "Official evidence: " + exportResult.OfficialEvidenceCount +
                       " • Extracted facts: " + exportResult.ExtractedFactCount +
                       " • Human-confirmed mappings: " + exportResult.HumanConfirmedMappingCount +
                       " • Stale mappings: " + exportResult.StaleMappingCount,
                TextWrapping = TextWrapping.Wrap,
            });

            // The warning line is added only when at least one audit warning was recorded.
            if (exportResult.WarningCount > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = exportResult.WarningCount + " audit warning(s) are recorded inside the package. Review them before treating this export as a current decision snapshot.",
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            content.Children.Add(new TextBlock
            {
                Text = "ZIP package:" + Environment.NewLine + exportResult.ZipPath,
                TextWrapping = TextWrapping.Wrap,
            });

            content.Children.Add(new TextBlock
            {
                Text = "The ZIP contains the JSON audit record, a readable text summary, and a SHA-256 integrity file for the JSON package.",
                TextWrapping = TextWrapping.Wrap,
            });

            ContentDialog dialog = new()
            {
                XamlRoot = XamlRoot,
                Title = "Candidate decision package exported",
                Content = content,
                PrimaryButtonText = "Open Export Folder",
                SecondaryButtonText = "Copy ZIP Path",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
            };

            // The button the user picks decides what happens next: Primary opens the folder,
            // Secondary copies the ZIP path, and Close does nothing more.
            ContentDialogResult result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                try
                {
                    // Checks the folder first so a missing folder gets a clear message, and the
                    // inner catch makes clear that the export itself succeeded.
                    if (!Directory.Exists(exportResult.FolderPath))
                        throw new DirectoryNotFoundException("Export folder does not exist: " + exportResult.FolderPath);

                    // With UseShellExecute, the shell opens the folder path in the default file
                    // manager.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exportResult.FolderPath,
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    ShowCandidateDiscoveryError("The package was exported, but GalnoNor could not open File Explorer: " + ex.Message);
                }
            }
            else if (result == ContentDialogResult.Secondary)
            {
                // Copies the ZIP path the same way as the prompt copy above, flushing so the path
                // stays available.
                DataPackage package = new();
                package.SetText(exportResult.ZipPath);
                Clipboard.SetContent(package);
                Clipboard.Flush();

                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
                AdvisorStatusInfoBar.Title = "Decision package path copied";
                AdvisorStatusInfoBar.Message = exportResult.ZipPath;
                AdvisorStatusInfoBar.IsOpen = true;
            }
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
        finally
        {
            button.Content = originalContent;
            // Enables the button according to HasValidationResult instead of its earlier state, so
            // a candidate without a validation result leaves the button disabled after any
            // outcome.
            button.IsEnabled = candidate.HasValidationResult;
        }
    }

    /// <summary>
    /// Lists the saved evidence claims for a candidate in a scrollable dialog, each with a source
    /// link and, when the candidate has eligible gates, a gate picker, an attestation box and a
    /// confirm button.
    /// </summary>
    private async void ShowEvidenceClaims_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult == null || sender is not Button button || button.Tag is not CandidateDiscoveryItem candidate)
            return;

        // When no claims are saved, an error is shown and no dialog opens.
        IReadOnlyList<CandidateEvidenceClaim> claims = _candidateEvidenceExtractionService.LoadForCandidate(_lastResult, candidate);
        if (claims.Count == 0)
        {
            ShowCandidateDiscoveryError("No structured evidence suggestions are saved for this candidate.");
            return;
        }

        StackPanel content = new()
        {
            Spacing = 10,
        };

        content.Children.Add(new TextBlock
        {
            Text = "An explicit human/technician confirmation is required. Open the official source, verify the exact model-specific statement, choose the compatibility requirement it supports, then check the attestation box. GalnoNor does not infer the mapping.",
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (CandidateEvidenceClaim claim in claims)
        {
            StackPanel claimPanel = new()
            {
                Spacing = 6,
            };

            claimPanel.Children.Add(new TextBlock
            {
                Text = claim.ClaimDisplay,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });

            claimPanel.Children.Add(new TextBlock
            {
                Text = claim.SourceDisplay,
                TextWrapping = TextWrapping.Wrap,
            });

            claimPanel.Children.Add(new TextBlock
            {
                Text = claim.ObservedDisplay,
                TextWrapping = TextWrapping.Wrap,
            });

            if (!string.IsNullOrWhiteSpace(claim.EvidenceSnippet))
            {
                claimPanel.Children.Add(new TextBlock
                {
                    Text = "Evidence context: " + claim.EvidenceSnippet,
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            // A confirmation already saved for this claim, if there is one, sets the status text
            // and has priority in the gate picker's initial selection.
            CandidateEvidenceGateConfirmation? confirmation =
                _candidateEvidenceConfirmationService.FindForClaim(_lastResult, candidate, claim);

            TextBlock statusText = new()
            {
                Text = confirmation == null
                    ? "Compatibility mapping: Not human-confirmed"
                    : "Compatibility mapping: " + confirmation.GateDisplay + " • " +
                      confirmation.StatusDisplay,
                TextWrapping = TextWrapping.Wrap,
            };
            claimPanel.Children.Add(statusText);

            // The source URL is stored in Tag, and OpenEvidenceSource_Click checks it before
            // launching anything.
            Button openSourceButton = new()
            {
                Content = "Open Official Source",
                Tag = claim.SourceUrl,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            openSourceButton.Click += OpenEvidenceSource_Click;
            claimPanel.Children.Add(openSourceButton);

            // Eligible gates depend only on the candidate, so every claim row gets the same gate
            // list.
            IReadOnlyList<CandidateEvidenceGate> eligibleGates =
                CandidateEvidenceConfirmationService.GetEligibleGates(candidate);

            // When there are no eligible gates, the claim is shown read-only, without a picker,
            // checkbox or confirm button.
            if (eligibleGates.Count > 0)
            {
                ComboBox gatePicker = new()
                {
                    Header = "Map reviewed fact to compatibility requirement",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };

                CandidateEvidenceGate? recommendedGate =
                    CandidateEvidenceConfirmationService.GetRecommendedGate(candidate, claim);

                // For the first selection, a confirmed gate beats the recommended one: with gates
                // [A,B,C], recommended A and confirmed C, index 0 is set at i=0 and replaced by 2
                // at i=2. If neither matches, the index stays -1 and the picker starts empty.
                int selectedGateIndex = -1;
                for (int i = 0; i < eligibleGates.Count; i++)
                {
                    CandidateEvidenceGate gate = eligibleGates[i];
                    gatePicker.Items.Add(new ComboBoxItem
                    {
                        Content = CandidateEvidenceConfirmationService.GetGateDisplay(gate),
                        Tag = gate.ToString(),
                    });

                    if (confirmation != null && confirmation.Gate == gate)
                        selectedGateIndex = i;
                    else if (selectedGateIndex < 0 && recommendedGate == gate)
                        selectedGateIndex = i;
                }

                if (selectedGateIndex >= 0)
                    gatePicker.SelectedIndex = selectedGateIndex;

                claimPanel.Children.Add(gatePicker);

                // The attestation box starts unchecked every time the dialog opens, including for
                // claims that are already confirmed.
                CheckBox attestationCheckBox = new()
                {
                    Content = "I opened the official source and verified this exact fact supports the selected compatibility requirement for this exact candidate.",
                    IsChecked = false,
                };
                claimPanel.Children.Add(attestationCheckBox);

                Button confirmButton = new()
                {
                    Content = confirmation == null
                        ? "Confirm Compatibility Mapping"
                        : "Reconfirm Compatibility Mapping",
                    HorizontalAlignment = HorizontalAlignment.Left,
                };

                // Collects this row's controls into one object so a single shared click handler
                // can read the picker and checkbox and update the status and button for this exact
                // claim.
                EvidenceConfirmationActionContext confirmationContext = new()
                {
                    Candidate = candidate,
                    Claim = claim,
                    GatePicker = gatePicker,
                    AttestationCheckBox = attestationCheckBox,
                    StatusText = statusText,
                    ConfirmButton = confirmButton,
                };

                confirmButton.Tag = confirmationContext;
                confirmButton.Click += ConfirmEvidenceMapping_Click;
                claimPanel.Children.Add(confirmButton);
            }

            // A padded Border around each claim panel sets the claims apart visually.
            content.Children.Add(new Border
            {
                Padding = new Thickness(10),
                Child = claimPanel,
            });
        }

        // Limits the content to 560 pixels tall so a long list of claims scrolls inside the dialog
        // instead of growing it.
        ScrollViewer scrollViewer = new()
        {
            Content = content,
            MaxHeight = 560,
        };

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Extracted evidence • " + candidate.CandidateDisplay,
            Content = scrollViewer,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };

        await dialog.ShowAsync();
        // After the dialog closes, the candidate list is redrawn from _lastResult, whatever was
        // done inside the dialog.
        RenderCandidateDiscovery(_lastResult);
    }

    /// <summary>
    /// Opens an evidence source in the default handler, accepting only absolute http or https
    /// addresses.
    /// </summary>
    private void OpenEvidenceSource_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string url || string.IsNullOrWhiteSpace(url))
            return;

        // Trims the text before parsing; relative or malformed text and other schemes such as ftp
        // or file are rejected with a message.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? sourceUri) ||
            (sourceUri.Scheme != Uri.UriSchemeHttp && sourceUri.Scheme != Uri.UriSchemeHttps))
        {
            ShowCandidateDiscoveryError("The evidence source could not be opened: only http and https web addresses are supported.");
            return;
        }

        try
        {
            // The shell receives the parsed absolute form of the address instead of the raw Tag
            // text.
            Process.Start(new ProcessStartInfo
            {
                FileName = sourceUri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError("The evidence source could not be opened: " + ex.Message);
        }
    }
}
