/*
 * Runs the hardware advisor page's evidence workflow for upgrade candidates. It extracts
 * structured fact suggestions from an official source, lets a technician map each fact to a
 * compatibility gate with an explicit attestation, and lists confirmed and pending facts. It also
 * compares saved decision packages for the current hardware fingerprint. Every handler first
 * checks _lastResult and the sender button's Tag, which carries a context object built with the
 * button, so data flows from the row that made the button into its handler. Handlers that open a
 * dialog from inside another dialog call CloseOpenDialogAsync first. The comparison handler fills
 * _decisionHistoryCandidateData, which the later Browse buttons read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// The user first extracts structured fact suggestions from the selected official source;
    /// only a separate human confirmation can make a claim eligible.
    /// </summary>
    private async void ExtractOfficialEvidenceFacts_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently unless an advisor result exists and the click came from a Button whose
        // Tag is an EvidenceExtractionActionContext. The candidate and evidence record travel on
        // that Tag rather than being looked up again.
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not EvidenceExtractionActionContext context)
        {
            return;
        }

        // The button is disabled before the await so a second click cannot start a parallel
        // extraction. The original content is kept so the finally block can restore it if the
        // label is still the in-progress text.
        button.IsEnabled = false;
        var originalContent = button.Content;
        button.Content = "Extracting...";

        try
        {
            // The live extraction returns a success flag, an error message and raw JSON. Only a
            // successful result is imported. On failure the message goes to the status bar and
            // nothing is stored.
            var extraction = await _liveCandidateEvidenceExtractionService.ExtractAsync(
                _lastResult,
                context.Candidate,
                context.Evidence);

            if (!extraction.IsSuccess)
            {
                ShowCandidateDiscoveryError(extraction.ErrorMessage);
                // Returning inside the try still runs the finally block, which re-enables the
                // button and restores its original label.
                return;
            }

            // The raw JSON is imported against the same result, candidate and evidence triple that
            // produced it. The returned collection's Count drives both labels below: 1 gives
            // "Extracted 1 Fact" and 3 gives "Extracted 3 Facts".
            var imported = _candidateEvidenceExtractionService.ImportResultsJson(
                _lastResult,
                context.Candidate,
                context.Evidence,
                extraction.Json);

            // After this the label no longer equals the in-progress text, so the finally block
            // leaves the count visible instead of restoring the original content.
            button.Content = $"Extracted {imported.Count} Fact{(imported.Count == 1 ? string.Empty : "s")}";
            // RenderCandidateDiscovery runs after the import so the page shows the newly stored
            // suggestions.
            RenderCandidateDiscovery(_lastResult);
            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Structured evidence suggestions extracted";
            AdvisorStatusInfoBar.Message =
                $"GalnoNor extracted {imported.Count} structured fact suggestion{(imported.Count == 1 ? string.Empty : "s")} from the selected official source. Nothing was automatically confirmed for compatibility.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            // Failures from either service call land here while the label still reads
            // "Extracting...". The finally block therefore puts the original content back.
            ShowCandidateDiscoveryError(ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
            // The literal comparison tells the two outcomes apart: on success the count label
            // stays, and on error or early return the saved content returns.
            if ((button.Content?.ToString() ?? string.Empty) == "Extracting...")
            {
                button.Content = originalContent;
            }
        }
    }

    /// <summary>
    /// Builds one row per extracted claim, each with a gate picker, an attestation checkbox, a
    /// status line and a "Map to Gate…" button. That button's Tag holds these controls, so
    /// ConfirmEvidenceMapping_Click reads the picker and checkbox straight from its context without
    /// searching the visual tree.
    /// </summary>
    private async void ReviewExtractedEvidence_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not EvidenceExtractionActionContext context)
        {
            return;
        }

        // The Review button sits inside the evidence-by-requirement dialog.
        await CloseOpenDialogAsync();
        // Trim removes the separator space when the manufacturer or model is empty. For example,
        // an empty manufacturer with model "X570" gives "X570".
        var candidateSummary =
            $"{context.Candidate.Manufacturer} {context.Candidate.Model}".Trim();
        // Claims are ordered by the gate the service recommends, in enum order, then by claim type
        // ignoring case. Facts aimed at the same gate therefore sit next to each other.
        var facts = context.Extraction.Claims
            .OrderBy(fact => CandidateEvidenceConfirmationService.GetRecommendedGate(context.Candidate, fact))
            .ThenBy(fact => fact.ClaimType, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var factsList = new StackPanel { Spacing = 10, MaxWidth = 520 };
        foreach (var fact in facts)
        {
            // The left star column takes the claim text and controls, and the Auto column fits the
            // button to its content.
            var factRow = new Grid { ColumnSpacing = 8 };
            factRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            factRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The recommended gate is preselected; the technician can pick another eligible one.
            var gatePicker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Each item's Tag is the gate's enum name, which ConfirmEvidenceMapping_Click parses
            // back. If the recommended gate is not among the eligible gates, SelectedIndex stays
            // -1 and confirming shows the "Select a compatibility requirement" message.
            foreach (var gate in CandidateEvidenceConfirmationService.GetEligibleGates(context.Candidate))
            {
                gatePicker.Items.Add(new ComboBoxItem { Content = CandidateEvidenceConfirmationService.GetGateDisplay(gate), Tag = gate.ToString() });
                if (gate == CandidateEvidenceConfirmationService.GetRecommendedGate(context.Candidate, fact))
                    gatePicker.SelectedIndex = gatePicker.Items.Count - 1;
            }

            // A fresh, unchecked box is built for every row each time the dialog opens, so an
            // earlier attestation never carries over.
            var attestationCheckBox = new CheckBox
            {
                Content = "I opened the official source and verified this exact fact supports the selected compatibility requirement for this exact candidate."
            };
            // This line is the only feedback channel for the row's confirm button. Success,
            // validation messages and save errors are all written here instead of closing the
            // dialog.
            var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.78 };

            factRow.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = fact.ClaimDisplay,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = $"{fact.ExtractionMethod} • {fact.ConfirmationDisplay}",
                        Opacity = 0.78,
                        TextWrapping = TextWrapping.Wrap
                    },
                    gatePicker,
                    attestationCheckBox,
                    statusText
                }
            });

            // The Tag is assigned after construction because the context points back at this same
            // button (ConfirmButton), and an object cannot refer to itself inside its own
            // initializer.
            var reviewButton = new Button
            {
                Content = "Map to Gate…",
                Style = BadgedCompletionActionButtonStyle,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            reviewButton.Tag = new EvidenceConfirmationActionContext
            {
                Candidate = context.Candidate,
                Claim = fact,
                GatePicker = gatePicker,
                AttestationCheckBox = attestationCheckBox,
                StatusText = statusText,
                ConfirmButton = reviewButton
            };
            // Each row gets its own subscription. The shared handler tells rows apart only through
            // the context on the clicked button.
            reviewButton.Click += ConfirmEvidenceMapping_Click;
            Grid.SetColumn(reviewButton, 1);
            factRow.Children.Add(reviewButton);

            factsList.Children.Add(factRow);
        }

        // Caps the facts list at 420 pixels so a long extraction scrolls. ShowCandidateDialogAsync
        // wraps everything again in its own 470-pixel scroller.
        var scrollViewer = new ScrollViewer { MaxHeight = 420 };
        ScrollViewer.SetVerticalScrollBarVisibility(
            scrollViewer,
            ScrollBarVisibility.Auto);
        scrollViewer.Content = factsList;

        // Passing the extraction context makes each row read "confirmed" only when the
        // confirmation came from this same evidence record.
        var extractionNextStepsStack = new StackPanel { Spacing = 2, MaxWidth = 520 };
        // Next steps come from the candidate's eligible gates, not the extraction, so they are listed once
        // below the facts rather than once per fact.
        foreach (var nextStep in CandidateEvidenceConfirmationService.GetEligibleGates(context.Candidate))
        {
            extractionNextStepsStack.Children.Add(
                CreateExtractionNextStepRow(nextStep, context.Candidate, context));
        }

        // The dialog's primary/close result is not used. All saving happens through the per-row
        // mapping buttons while the dialog stays open.
        await ShowCandidateDialogAsync(
            "Review extracted candidate evidence",
            $"{context.Extraction.ProviderDisplayName} extracted {context.Extraction.Claims.Count} structured facts from {context.Evidence.TitleDisplay} for {candidateSummary}.\n\n{context.Extraction.ExtractionLimitations}\n\nMap each fact to the specific check that the official source supports. Mapping is not blanket approval: the mapped check still needs human attestation, and the decision remains human-confirmed rather than autonomous compatibility certification.",
            new UIElement[]
            {
                scrollViewer,
                extractionNextStepsStack
            });
    }

    /// <summary>
    /// Validates the chosen gate and the attestation, then asks the confirmation service to bind
    /// the claim to that gate. The dialog stays open, so several facts can be mapped in one
    /// session, each reporting through its own status line.
    /// </summary>
    private void ConfirmEvidenceMapping_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not EvidenceConfirmationActionContext context)
        {
            return;
        }

        // Three cases share one message: nothing selected, a Tag that is not a string, or a string
        // that is not a CandidateEvidenceGate name. The enum names come from gate.ToString() when
        // the picker is filled.
        if (context.GatePicker.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string tag ||
            !Enum.TryParse<CandidateEvidenceGate>(tag, out var gate))
        {
            context.StatusText.Text = "Select a compatibility requirement before confirming.";
            return;
        }

        // IsChecked is a nullable bool. Comparing with true treats both unchecked and
        // indeterminate as not attested.
        if (context.AttestationCheckBox.IsChecked != true)
        {
            context.StatusText.Text = "Human/technician attestation is required before this mapping can be saved.";
            return;
        }

        try
        {
            // Any exception from ConfirmGate is caught below and shown in the row as "Confirmation
            // not saved:" plus the message. The row's button and checkbox are then left unchanged.
            var confirmation = _candidateEvidenceConfirmationService.ConfirmGate(
                _lastResult,
                context.Candidate,
                context.Claim,
                gate);

            context.StatusText.Text =
                $"Compatibility mapping: {confirmation.GateDisplay} • {confirmation.StatusDisplay} • {confirmation.ConfirmedAtDisplay}";
            // The label change and the cleared checkbox mean that a repeat confirmation of the
            // same fact needs a fresh attestation tick.
            context.ConfirmButton.Content = "Reconfirm Compatibility Mapping";
            context.AttestationCheckBox.IsChecked = false;

            // RenderCandidateDiscovery runs so the page behind the dialog reflects the new
            // confirmation before the success bar opens.
            RenderCandidateDiscovery(_lastResult);
            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
            AdvisorStatusInfoBar.Title = "Compatibility evidence mapping confirmed";
            AdvisorStatusInfoBar.Message =
                $"{confirmation.ClaimDisplay} is now human-confirmed for '{confirmation.GateDisplay}'. GalnoNor will use it only while the exact official-source hash remains current.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            context.StatusText.Text = "Confirmation not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// The button's Tag is the candidate Id string. The handler resolves it against the current
    /// discovery list and builds two panels: a fixed summary of what the verification service
    /// reports, and a scrolling list of confirmed checks with Clear buttons followed by pending
    /// extracted facts with Review buttons.
    /// </summary>
    private async void ReviewHumanConfirmedEvidence_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not string candidateId)
        {
            return;
        }

        // The Id match ignores case, and the first match wins if two items share an Id.
        var candidate = _candidateDiscoveryService.LoadItems(_lastResult).FirstOrDefault(item =>
            item.Id.Equals(candidateId, StringComparison.OrdinalIgnoreCase));

        // This covers a candidate that was rendered with a button earlier but has since dropped
        // out of the current advisor result's discovery list.
        if (candidate is null)
        {
            ShowCandidateEvaluationError("The selected candidate is no longer part of this advisor result.");
            return;
        }

        // Evidence and confirmations are loaded once here and reused for the whole dialog. The
        // pending-claim filter below tests against this same confirmations list.
        var evidence = _candidateEvidenceService.LoadForCandidate(_lastResult, candidate);
        var confirmations = _candidateEvidenceConfirmationService
            .LoadForCandidate(_lastResult, candidate);

        var summary = new StackPanel { Spacing = 8 };
        summary.Children.Add(new TextBlock
        {
            Text = "What GalnoNor verifies on its own",
            Style = (Style)Application.Current.Resources["RapidSectionTitle"]
        });
        // Two bullet lists come from the verification service. The second is drawn dimmer and
        // smaller to set its boundary statements apart from the automation split.
        foreach (var bullet in _verificationService.GetAutomationSplitSummary())
        {
            summary.Children.Add(new TextBlock
            {
                Text = "• " + bullet,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.86
            });
        }
        foreach (var bullet in _verificationService.GetOutcomeBoundaryStatements())
        {
            summary.Children.Add(new TextBlock
            {
                Text = "• " + bullet,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.74,
                FontSize = 12
            });
        }

        var content = new StackPanel { Spacing = 10 };

        content.Children.Add(new TextBlock
        {
            Text = "Checks Confirmed for This Exact Candidate",
            Style = (Style)Application.Current.Resources["RapidSectionTitle"]
        });

        if (confirmations.Count == 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "No human/official-source mappings have been confirmed for this candidate. Automatically extracted evidence remains a suggestion until a technician maps and confirms it.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.78
            });
        }
        else
        {
            // Confirmed rows are sorted by gate (enum order), then by claim type using the default
            // string ordering.
            foreach (var confirmation in confirmations
                         .OrderBy(item => item.Gate)
                         .ThenBy(item => item.ClaimType))
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The status text is also handed to the Clear context, so
                // ClearEvidenceConfirmation_Click overwrites this same line in place.
                var statusText = new TextBlock
                {
                    Text = $"{confirmation.GateDisplay}: {confirmation.ClaimDisplay}",
                    TextWrapping = TextWrapping.Wrap
                };
                row.Children.Add(statusText);

                var clearButton = new Button
                {
                    Content = "Clear",
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // As with the mapping button, the Tag is set after construction because the
                // context holds a reference to the button itself.
                clearButton.Tag = new ClearEvidenceConfirmationActionContext
                {
                    Confirmation = confirmation,
                    StatusText = statusText,
                    ClearButton = clearButton
                };
                clearButton.Click += ClearEvidenceConfirmation_Click;
                Grid.SetColumn(clearButton, 1);
                row.Children.Add(clearButton);

                content.Children.Add(row);
            }
        }

        content.Children.Add(new TextBlock
        {
            Text = "Automatically Extracted Facts Awaiting Review",
            Style = (Style)Application.Current.Resources["RapidSectionTitle"]
        });

        // Sums pending claims across every usable official extraction. If it stays 0, the "No
        // unreviewed extracted facts" line is added after the loop.
        var reviewableCount = 0;
        // Only official manufacturer evidence records are considered; the others contribute neither rows
        // nor callouts.
        foreach (var item in evidence.Where(item => item.IsOfficialManufacturerSource))
        {
            // Only the callout text and its severity are used here. A source that fails the URL or
            // domain check gets one coloured line naming it and the reason, and none of its facts
            // are offered.
            if (!IsCurrentProvenance(
                    item,
                    out _,
                    out _,
                    out _,
                    out var callout,
                    out var calloutKind,
                    out _))
            {
                content.Children.Add(new TextBlock
                {
                    Text = item.SourceName + ": " + callout,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = SourceCalloutForeground(calloutKind),
                    FontWeight = FontWeights.SemiBold
                });
                continue;
            }

            // LoadCurrent may return nothing. The null-conditional test below treats a missing
            // extraction and an unusable one alike and skips the item.
            var extraction = _candidateEvidenceExtractionService.LoadCurrent(
                _lastResult,
                candidate,
                item);

            if (extraction?.IsUsable != true)
            {
                continue;
            }

            // A claim stays pending unless some confirmation has the same evidence record id
            // (exact, case-sensitive) and the same claim type (ignoring case). For example, a
            // confirmed "FormFactor" on record R1 hides a "formfactor" claim from R1 but not the
            // same claim from R2.
            var pendingClaims = extraction.Claims
                .Where(claim => !confirmations.Any(confirmation =>
                    confirmation.EvidenceItemId.Equals(
                        extraction.EvidenceRecordId,
                        StringComparison.Ordinal) &&
                    confirmation.ClaimType.Equals(
                        claim.ClaimType,
                        StringComparison.OrdinalIgnoreCase)))
                .OrderBy(claim => CandidateEvidenceConfirmationService.GetRecommendedGate(candidate, claim))
                .ThenBy(claim => claim.ClaimType, StringComparer.OrdinalIgnoreCase)
                .ToList();

            reviewableCount += pendingClaims.Count;

            // Eligible gates depend only on the candidate, so they are computed once per evidence
            // item and reused for every claim row.
            var nextSteps = CandidateEvidenceConfirmationService.GetEligibleGates(candidate);
            foreach (var claim in pendingClaims)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // This plain "Needs review" block is placed only when the candidate has no
                // eligible gates. Otherwise the claim text appears at the top of the next-step
                // stack instead.
                var textBlock = new TextBlock
                {
                    Text = $"Needs review: {claim.ClaimDisplay}",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources[
                        "RapidTextMutedBrush"]
                };

                // The next-step rows are built without an extraction context, so a gate shows
                // "confirmed" here when a current confirmation exists from any source.
                if (nextSteps.Count > 0)
                {
                    var nextStepStack = new StackPanel { Spacing = 2 };
                    nextStepStack.Children.Add(new TextBlock
                    {
                        Text = claim.ClaimDisplay,
                        Foreground = (Brush)Application.Current.Resources[
                            "RapidTextMutedBrush"],
                        TextWrapping = TextWrapping.Wrap
                    });
                    nextStepStack.Children.Add(new TextBlock
                    {
                        Text = "Could satisfy:",
                        FontSize = 11,
                        Foreground = (Brush)Application.Current.Resources[
                            "RapidTextMutedBrush"],
                        Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 2)
                    });
                    foreach (var nextStep in nextSteps)
                    {
                        nextStepStack.Children.Add(
                            CreateExtractionNextStepRow(nextStep, candidate));
                    }
                    row.Children.Add(nextStepStack);
                }
                else
                {
                    row.Children.Add(textBlock);
                }

                // Every pending claim row carries the whole extraction in its Tag, so Review opens
                // the full fact list for that source rather than a single claim.
                // ReviewExtractedEvidence_Click closes this dialog before opening its own.
                var reviewButton = new Button
                {
                    Content = "Review",
                    Tag = new EvidenceExtractionActionContext
                    {
                        Candidate = candidate,
                        Evidence = item,
                        Extraction = extraction
                    },
                    Style = BadgedCompletionActionButtonStyle,
                    VerticalAlignment = VerticalAlignment.Center
                };
                reviewButton.Click += ReviewExtractedEvidence_Click;
                Grid.SetColumn(reviewButton, 1);
                row.Children.Add(reviewButton);

                content.Children.Add(row);
            }
        }

        if (reviewableCount == 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "No unreviewed extracted facts are currently available for this candidate.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.78
            });
        }

        content.Children.Add(new TextBlock
        {
            Text = "CSPs, authorized dealer/provider records, and pending official-catalog access remain discovery or review-lead sources unless converted into human-confirmed, currently bound mappings. Nothing here performs autonomous compatibility decisions or upgrade actions.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.72,
            FontSize = 11
        });

        // The content scroller is capped at 460 pixels inside the 470-pixel scroller from
        // ShowCandidateDialogAsync, while the summary panel sits above it.
        await ShowCandidateDialogAsync(
            "Evidence matched to compatibility gates",
            $"Human-confirmed means technician-reviewed: GalnoNor optimizes the review workflow, but it never replaces human judgment or guarantees a hardware upgrade. Current candidate: {candidate.Manufacturer} {candidate.Model}.",
            new UIElement[]
            {
                summary,
                new ScrollViewer
                {
                    MaxHeight = 460,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = content
                }
            });
    }

    /// <summary>
    /// Removes one confirmation by its Id and updates the row in place while the dialog stays open.
    /// Disabling the button stops the same Id from being sent for removal twice.
    /// </summary>
    private void ClearEvidenceConfirmation_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not ClearEvidenceConfirmationActionContext context)
        {
            return;
        }

        _candidateEvidenceConfirmationService.RemoveConfirmation(
            _lastResult,
            context.Confirmation.Id);
        context.StatusText.Text = "CLEARED — this mapping will no longer prefill candidate evaluation.";
        context.ClearButton.IsEnabled = false;
        context.ClearButton.Content = "Confirmation Cleared";
        RenderCandidateDiscovery(_lastResult);
    }

    /// <summary>
    /// Loads saved decision packages for the current fingerprint and reports any storage diagnostic
    /// in the status bar. With no compatible packages it shows an explanatory dialog. Otherwise it
    /// compares the packages with the serialized current result, remembers every candidate version
    /// for Browse, and shows summary cards, category triage, snapshot headers and per-candidate
    /// change cards.
    /// </summary>
    private async void CompareCandidateDecisionHistory_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        CandidateDecisionHistoryLoadResult loadResult;
        // A read failure is shown in an error dialog and ends the handler. Nothing else on the
        // page changes.
        try
        {
            loadResult = _candidateDecisionPackageService.LoadHistory(_lastResult);
        }
        catch (Exception ex)
        {
            await ShowCandidateExportErrorAsync(
                "Candidate decision comparison failed",
                "An unexpected storage/read error occurred while scanning saved decision records for the current hardware fingerprint. No upgrade action was taken. " +
                ex.Message);
            return;
        }

        if (loadResult.StorageDiagnostic is not null)
        {
            // Error and Warning map to matching bar severities. Any other diagnostic severity is
            // shown as informational.
            AdvisorStatusInfoBar.Severity = loadResult.StorageDiagnostic.Severity switch
            {
                CandidateDecisionHistoryStorageDiagnosticSeverity.Error => InfoBarSeverity.Error,
                CandidateDecisionHistoryStorageDiagnosticSeverity.Warning => InfoBarSeverity.Warning,
                _ => InfoBarSeverity.Informational
            };
            AdvisorStatusInfoBar.Title = loadResult.StorageDiagnostic.Title;
            AdvisorStatusInfoBar.Message = BuildDecisionHistoryStorageDiagnosticMessage(
                loadResult.StorageDiagnostic);
            AdvisorStatusInfoBar.IsOpen = true;
        }

        var packages = loadResult.CompatiblePackages;

        if (packages.Count == 0)
        {
            // The dialog text depends on whether a diagnostic exists. With one, its message is
            // repeated with advice to resolve storage before exporting again.
            await new ContentDialog
            {
                Title = "Compare Candidate Decisions",
                Content = new ScrollViewer
                {
                    MaxHeight = 360,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = loadResult.StorageDiagnostic is null
                            ? "GalnoNor did not find a previous compatible advisor-candidate decision package for the current hardware fingerprint. Export a candidate decision package from this advisor result first, choosing a folder other than the default app-data export folder if you want easier file-to-file testing. Compatible packages saved at another app version remain readable historical records."
                            : loadResult.StorageDiagnostic.Message + "\n\nGalnoNor could continue, but only if it had found another compatible decision package. Export a candidate decision package after resolving the saved-package storage issue.",
                        TextWrapping = TextWrapping.Wrap
                    }
                },
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = (Application.Current as App)?.MainWindow?.Content?.XamlRoot
                           ?? this.XamlRoot
            }.ShowAsync();
            return;
        }

        try
        {
            // The current result is serialized and hashed so it can take part in the comparison
            // next to the saved packages. The same digest is passed as both the package hash and
            // the comparison hash.
            var currentPackageJson = _candidateDecisionPackageService.Serialize(_lastResult);
            var currentPackageHash = _candidateDecisionPackageService.GetPackageDigest(_lastResult);
            var comparison = _candidateDecisionPackageComparisonService.BuildComparison(
                CandidateDecisionPackageComparisonService.CurrentComparisonName,
                packages.Select(package => package.PackageJson).ToArray(),
                currentSerializedPackage: currentPackageJson,
                currentPackageHash: currentPackageHash,
                currentComparisonHash: currentPackageHash);
            // This must run before any change card is built, because CreateCandidateChangeCard
            // adds a Browse button only when a remembered version shares the change's identity
            // key.
            RememberDecisionHistoryCandidates(comparison);
            // The "latest" snapshot is taken to be the group with the highest PackageCount. MaxBy
            // returns the first group among ties and null when there are no groups.
            var latestSnapshot = comparison.SnapshotGroups.Values.MaxBy(group => group.PackageCount);
            // Positive values get "+", zero gets "±", and negatives get nothing because the number
            // already carries "-". So 3 shows as "+3", 0 as "±0", -2 as "-2". A null snapshot
            // falls to the discard arm.
            var latestChangeSign = latestSnapshot?.NetChange switch
            {
                > 0 => "+",
                0 => "±",
                _ => string.Empty
            };
            var loadWarningSuffix = loadResult.HasMetadataMismatches
                ? " Stored filename metadata did not match FILE package identity and was not trusted."
                : string.Empty;
            if (loadResult.HasAmbiguousCandidateIds)
            {
                loadWarningSuffix += " Duplicate per-record candidate IDs were disambiguated with package identity; use the record provenance/hash fields below to distinguish them.";
            }

            // Any of three conditions raises the bar to Warning: untrusted filename metadata, a
            // storage diagnostic, or a comparison schema other than the exact canonical one.
            var infoSeverity = loadResult.HasMetadataMismatches ||
                                  loadResult.StorageDiagnostic is not null ||
                                  comparison.SchemaCompatibility !=
                                      CandidateDecisionPackageComparisonSchemaCompatibility.ExactCanonicalSchema
                ? InfoBarSeverity.Warning
                : InfoBarSeverity.Informational;
            AdvisorStatusInfoBar.Severity = infoSeverity;
            // Title and message follow a fixed precedence: storage diagnostic first, then metadata
            // mismatch, then the normal summary. Only the last two branches append
            // loadWarningSuffix.
            if (loadResult.StorageDiagnostic is not null)
            {
                AdvisorStatusInfoBar.Title = loadResult.StorageDiagnostic.Title;
                AdvisorStatusInfoBar.Message =
                    BuildDecisionHistoryStorageDiagnosticMessage(
                        loadResult.StorageDiagnostic) +
                    $" However, {comparison.Snapshots.Count} compatible package{(comparison.Snapshots.Count == 1 ? string.Empty : "s")} still loaded and their logical comparison totals are shown correctly.";
            }
            else if (loadResult.HasMetadataMismatches)
            {
                AdvisorStatusInfoBar.Title = "Saved candidate package metadata needs attention";
                AdvisorStatusInfoBar.Message =
                    $"GalnoNor ignored untrusted filename metadata from one or more saved packages and computed totals from the FILE packages.{loadWarningSuffix}";
            }
            else
            {
                AdvisorStatusInfoBar.Title =
                    comparison.SchemaCompatibility ==
                    CandidateDecisionPackageComparisonSchemaCompatibility.ExactCanonicalSchema
                        ? "Candidate decision comparison complete"
                        : "Candidate decision comparison complete with schema warning";
                AdvisorStatusInfoBar.Message =
                    latestSnapshot is null
                        ? $"Loaded {comparison.Snapshots.Count} saved decision packages for the current hardware fingerprint."
                        : $"Loaded {comparison.Snapshots.Count} compatible saved decision package{(comparison.Snapshots.Count == 1 ? string.Empty : "s")} for the current hardware fingerprint. Latest saved snapshot: {latestChangeSign}{latestSnapshot.NetChange} net ({latestSnapshot.AddedCompatibleCandidates} added, {latestSnapshot.RemovedCompatibleCandidates} removed) in {latestSnapshot.ChangedCandidates} candidate record{(latestSnapshot.ChangedCandidates == 1 ? string.Empty : "s")}.{loadWarningSuffix}";
            }
            AdvisorStatusInfoBar.IsOpen = true;

            var stack = new StackPanel { Spacing = 10, MaxWidth = 760 };
            stack.Children.Add(new TextBlock
            {
                Text = $"{comparison.ComparisonName}. Historical hardware fingerprint: {comparison.HardwareFingerprint}. Showing a latest logical snapshot per decision so change labels are not double-counted. Identical packages from different decision records can collapse into one logical snapshot; the expand button shows the represented decision IDs.",
                TextWrapping = TextWrapping.Wrap
            });
            if (comparison.SchemaCompatibility !=
                CandidateDecisionPackageComparisonSchemaCompatibility.ExactCanonicalSchema)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"⚠ {comparison.SchemaDisplayName}: {comparison.SchemaCompatibilityNotice} If one side was modified, reconstruct it from the current-app canonical JSON before relying on its historical decision record.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources["RapidWarningBrush"]
                });
            }

            // Four equal star columns hold one stat card each. AddDecisionHistoryStat places the
            // cards by column index 0 to 3.
            var summaryPanel = new Grid { ColumnSpacing = 8 };
            summaryPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddDecisionHistoryStat(
                summaryPanel,
                0,
                GetLatestStatus(comparison.SnapshotGroups, comparison.StatusTrend, CandidateDecisionPackageComparisonMetric.CompatibleForReviewCount),
                GetLatestMetricNumbers(comparison.SnapshotGroups, CandidateDecisionPackageComparisonMetric.CompatibleForReviewCount),
                "Compatible for review");
            AddDecisionHistoryStat(
                summaryPanel,
                1,
                GetLatestStatus(comparison.SnapshotGroups, comparison.StatusTrend, CandidateDecisionPackageComparisonMetric.TotalAdvisorCandidates),
                GetLatestMetricNumbers(comparison.SnapshotGroups, CandidateDecisionPackageComparisonMetric.TotalAdvisorCandidates),
                "Decision snapshots");
            // A null interpolates as an empty string, so only positive values gain a "+". For
            // example, NetChange 2 with 3 added and 1 removed reads "+2 net • 3 added • 1
            // removed".
            AddDecisionHistoryStat(
                summaryPanel,
                2,
                $"{comparison.Totals.Direction} • {comparison.Summary.ChangedCandidates} changed candidate{(comparison.Summary.ChangedCandidates == 1 ? string.Empty : "s")}",
                $"{(comparison.Totals.NetChange > 0 ? "+" : null)}{comparison.Totals.NetChange} net • {comparison.Totals.AddedCompatibleCandidates} added • {comparison.Totals.RemovedCompatibleCandidates} removed",
                "Change roll-up");
            // A zero rejected-count change gets a phrase. Otherwise the value is signed the same
            // way as the net change.
            AddDecisionHistoryStat(
                summaryPanel,
                3,
                comparison.Totals.RejectedCountChange == 0
                    ? "No latest rejected-count change"
                    : $"{(comparison.Totals.RejectedCountChange > 0 ? "+" : null)}{comparison.Totals.RejectedCountChange}",
                $"Verified evidence: {comparison.Totals.VerifiedClaims} (now {GetLatestMetricNumbers(comparison.SnapshotGroups, CandidateDecisionPackageComparisonMetric.VerifiedEvidenceClaims)})",
                "Rejected / evidence");
            stack.Children.Add(summaryPanel);

            stack.Children.Add(new TextBlock
            {
                Text = "Comparison triage",
                FontWeight = FontWeights.SemiBold,
                FontSize = 16,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
            });
            // N0 adds group separators, so 1500 becomes "1,500" in an English culture. The
            // singular/plural branches switch "is"/"are" and "entry"/"entries" on OnlyLatest being
            // 1.
            stack.Children.Add(new TextBlock
            {
                Text =
                    $"Summarized total: {comparison.Changes.Count:N0} candidate change{(comparison.Changes.Count == 1 ? string.Empty : "s")} as {comparison.Summary.IncreasedCandidates:N0} improved, {comparison.Summary.DecreasedCandidates:N0} declined, and {comparison.Summary.UnchangedCandidates:N0} unchanged across {comparison.Summary.ChangedCandidates:N0} displayed candidate transitions." +
                    (comparison.Summary.OnlyLatest == 0
                        ? " No latest-only transitions remain."
                        : $" There {(comparison.Summary.OnlyLatest == 1 ? "is" : "are")} also {comparison.Summary.OnlyLatest:N0} transition{(comparison.Summary.OnlyLatest == 1 ? string.Empty : "s")} associated with comparison-history entr{(comparison.Summary.OnlyLatest == 1 ? "y" : "ies")}.") +
                    " Badge counts (for example +11) are the count of candidate transitions in that grouped section or row, not a net score.",
                TextWrapping = TextWrapping.Wrap
            });

            // The grouped changes feed the detailed section further down. The category and
            // snapshot loops in between read other comparison collections.
            var grouped = comparison.GetGroupedChanges();
            // The badge colour comes from the sign of NetChange. The brush is turned into an ARGB
            // hex string here and parsed back into a colour in CreateComparisonTriageRow.
            foreach (var category in comparison.CategoryTotals.Values)
            {
                stack.Children.Add(CreateComparisonTriageRow(
                    category.Category,
                    $"{category.LatestStatusCounts[CandidateReviewVerdict.CompatibleForReview]} compatible • {category.AddedCompatibleCandidates} added • {category.RemovedCompatibleCandidates} removed • {category.VerifiedClaims} verified claims",
                    category.NetChange,
                    category.NetChange > 0
                        ? ((Brush)Application.Current.Resources["RapidSuccessBrush"]).ToArgbHexString()
                        : category.NetChange < 0
                            ? ((Brush)Application.Current.Resources["RapidDangerBrush"]).ToArgbHexString()
                            : ((Brush)Application.Current.Resources["RapidTextMutedBrush"]).ToArgbHexString()));
            }

            // Snapshot headers put the net change into the title and list their counts on a second
            // line.
            foreach (var group in comparison.SnapshotGroups.Values)
            {
                var groupRow = CreateTransitionGroupHeader(
                    group.DisplayName,
                    $"{group.ChangedCandidates} changed • +{group.AddedCompatibleCandidates} added • -{group.RemovedCompatibleCandidates} removed • {group.VerifiedClaims} verified claims",
                    group.NetChange);
                stack.Children.Add(groupRow);
            }

            var changes = new StackPanel { Spacing = 8 };
            changes.Children.Add(new TextBlock
            {
                Text = "Detailed candidate changes",
                FontWeight = FontWeights.SemiBold,
                FontSize = 16,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0)
            });
            foreach (var group in grouped)
            {
                // With an empty detail and a zero net change, the header is a single title line.
                // Its panel is then detached from the Border, because an element can have only one
                // parent, and the Border itself is discarded.
                var header = CreateTransitionGroupHeader(
                    $"{group.Title} • {group.ChangeCount} change{(group.ChangeCount == 1 ? string.Empty : "s")}",
                    string.Empty,
                    0);
                var headerContent = header.Child;
                header.Child = null;
                changes.Children.Add(headerContent);

                foreach (var change in group.Changes)
                {
                    changes.Children.Add(CreateCandidateChangeCard(change));
                }
            }

            // A count of 1 means only the "Detailed candidate changes" heading was added, so no
            // group produced a header or card.
            if (changes.Children.Count == 1)
            {
                changes.Children.Add(new TextBlock
                {
                    Text = "No compatible candidates changed between the saved decision packages.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.8
                });
            }

            stack.Children.Add(new ScrollViewer
            {
                MaxHeight = 470,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = changes
            });

            // Errors raised while building or showing this dialog are caught below and reported in
            // an error dialog.
            await new ContentDialog
            {
                Title = "Compare candidate decision history",
                Content = stack,
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = (Application.Current as App)?.MainWindow?.Content?.XamlRoot
                           ?? this.XamlRoot
            }.ShowAsync();
        }
        catch (Exception ex)
        {
            await ShowCandidateExportErrorAsync(
                "Candidate decision comparison failed",
                "An unexpected error occurred while summarizing saved decision records. No upgrade action was taken. " +
                ex.Message);
        }
    }

    /// <summary>
    /// The Tag is a candidate identity key. The handler reloads history only to get the stored
    /// packages, and takes the candidate versions from _decisionHistoryCandidateData. That list is
    /// filled by the last comparison, so Browse shows that comparison's versions.
    /// </summary>
    private async void BrowseCandidateDecisionHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not string selectedHash)
        {
            return;
        }

        // The Browse button sits inside the decision history comparison dialog.
        await CloseOpenDialogAsync();

        CandidateDecisionHistoryLoadResult loadResult;
        try
        {
            loadResult = _candidateDecisionPackageService.LoadHistory(_lastResult);
        }
        catch (Exception ex)
        {
            await ShowCandidateExportErrorAsync(
                "Candidate decision comparison failed",
                "An unexpected storage/read error occurred while scanning saved decision records for the current hardware fingerprint. No upgrade action was taken. " +
                ex.Message);
            return;
        }
        var packages = loadResult.CompatiblePackages;

        // FirstOrDefault over this struct list yields a default value when nothing matches, and
        // the check on Item below detects that.
        var match = _decisionHistoryCandidateData.FirstOrDefault(data =>
            string.Equals(data.Hash, selectedHash, StringComparison.OrdinalIgnoreCase));

        if (match.Item is null)
        {
            ShowCandidateDiscoveryError("The selected historical candidate is no longer available in the loaded decision history.");
            return;
        }

        // The live discovery item with the same identity key, or null. It feeds the callout's
        // "current discovery list" sentence.
        var current = _candidateDiscoveryService.LoadItems(_lastResult).FirstOrDefault(item =>
            BuildCandidateIdentityKey(item).Equals(selectedHash, StringComparison.OrdinalIgnoreCase));
        const string currentRunDisplayName = "Current Advisor Run (not yet exported)";
        // Collects every remembered version with this key. The label is PackageLabel unless it is
        // blank or the current-run name; then SourcePackage unless it is blank or starts with the
        // current-run prefix; then DecisionId, or PackageLabel if DecisionId is null. Versions are
        // sorted by generation time, falling back to CheckedAt and then ImportedAt when unset,
        // with ties kept in list order, then numbered 1..n, as in "1. label".
        var otherVersions = _decisionHistoryCandidateData
            .Where(data => string.Equals(data.Hash, selectedHash, StringComparison.OrdinalIgnoreCase))
            .Select((data, index) => new
            {
                Data = data,
                Index = index,
                TimelineStep = index + 1,
                TimelineSource = !string.IsNullOrWhiteSpace(data.Item.PackageLabel) &&
                                 !data.Item.PackageLabel.Equals(
                                     currentRunDisplayName,
                                     StringComparison.OrdinalIgnoreCase)
                    ? data.Item.PackageLabel
                    : !string.IsNullOrWhiteSpace(data.Item.SourcePackage) &&
                      !data.Item.SourcePackage.StartsWith(
                          CurrentRunSnapshotSourcePrefix,
                          StringComparison.OrdinalIgnoreCase)
                        ? data.Item.SourcePackage
                        : data.Item.DecisionId ?? data.Item.PackageLabel
            })
            .OrderBy(item => item.Data.Item.SourcePackageGeneratedAt == default
                ? (item.Data.Item.CheckedAt == default ? item.Data.Item.ImportedAt : item.Data.Item.CheckedAt)
                : item.Data.Item.SourcePackageGeneratedAt)
            .ThenBy(item => item.Index)
            .Select((item, timelineIndex) => new
            {
                item.Data,
                TimelineStep = timelineIndex + 1,
                TimelineSource = item.TimelineSource,
                DisplayLabel = $"{timelineIndex + 1}. {item.TimelineSource}"
            })
            .ToList();

        var dialogStack = new StackPanel { Spacing = 12, MaxWidth = 560 };
        dialogStack.Children.Add(new TextBlock
        {
            Text = "Select a saved decision. This compares its package time with the current/latest serialized evidence via the official-source timestamp-invariant hash.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        // The list is never empty here, because match came from the same list under the same
        // case-insensitive key, so First() has an item. The preselected version is the one whose
        // ToString equals the match's.
        var selector = new ComboBox
        {
            Header = "Conversation timeline",
            ItemsSource = otherVersions,
            DisplayMemberPath = "DisplayLabel",
            SelectedItem = otherVersions.FirstOrDefault(item => item.Data.Item.ToString() == match.Item.ToString()) ?? otherVersions.First(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        dialogStack.Children.Add(selector);

        var content = new ScrollViewer
        {
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = dialogStack
        };

        // Its only button is a primary button labelled "Close", which also dismisses the dialog.
        var dialog = new ContentDialog
        {
            Title = "Historical candidate versions",
            Content = content,
            PrimaryButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = (Application.Current as App)?.MainWindow?.Content?.XamlRoot
                       ?? this.XamlRoot
        };

        // Rebuilds everything below the selector for the chosen version: a callout, a claim count,
        // one expandable card per evidence source, and a sentence comparing the version with the
        // live discovery list.
        void UpdateDetails()
        {
            // Index 0 is the intro text and index 1 the selector; this loop keeps both and drops
            // the details from the previous selection.
            while (dialogStack.Children.Count > 2)
            {
                dialogStack.Children.RemoveAt(2);
            }

            // Entries are anonymous objects, so reference equality finds the exact entry the
            // ComboBox selected.
            var selectedEntry = otherVersions.FirstOrDefault(entry =>
                ReferenceEquals(entry, selector.SelectedItem));
            if (selectedEntry is null)
            {
                return;
            }

            var selectedOption = selectedEntry.Data;
            var candidate = selectedOption.Item;
            // With only one version, a null option is passed, and the callout adds its "only saved
            // version" sentence.
            var callout = BuildDecisionHistoryComparisonCallout(
                candidate,
                selectedEntry.TimelineStep,
                otherVersions.Count,
                selectedEntry.TimelineSource,
                otherVersions.Count > 1 ? selectedOption : null,
                current);
            dialogStack.Children.Add(CreateEducationalCallout(
                callout.Title,
                callout.Message));

            var details = new StackPanel { Spacing = 8 };
            dialogStack.Children.Add(details);

            // Claims are grouped by EvidenceHash (exact match), groups are sorted by hash, and
            // they are numbered "Source 1..n" in that order. Within a source, claims are sorted by
            // gate and then by fact key.
            var groupedClaims = selectedOption.Claims
                .GroupBy(claim => claim.EvidenceHash, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select((group, sourceIndex) => new
                {
                    Hash = group.Key,
                    Claims = group
                        .OrderBy(claim => claim.Gate)
                        .ThenBy(claim => claim.FactKey, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    SourceNumber = sourceIndex + 1
                })
                .ToList();
            // A source counts as current when the service reports a usable current binding for its
            // first claim. GroupBy never yields an empty group, so FirstOrDefault always returns a
            // claim here.
            var currentGroupedClaims = groupedClaims
                .Where(group =>
                    _candidateEvidenceConfirmationService.HasUsableCurrentBinding(
                        _lastResult,
                        candidate,
                        group.Claims.FirstOrDefault()!))
                .Select(group => group.Hash)
                .ToHashSet(StringComparer.Ordinal);

            details.Children.Add(new TextBlock
            {
                Text = $"{groupedClaims.Count:N0} independent source {(groupedClaims.Count == 1 ? "snapshot is" : "snapshots are")} from this decision package, with {selectedOption.Claims.Count:N0} human-confirmed claim{(selectedOption.Claims.Count == 1 ? string.Empty : "s")} total. GalnoNor will prefill only claims whose bindings are current; stale ones remain source history.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.78
            });

            foreach (var sourceGroup in groupedClaims)
            {
                var claimsText = new StackPanel();
                foreach (var claim in sourceGroup.Claims)
                {
                    claimsText.Children.Add(new TextBlock
                    {
                        Text = $"{claim.GateDisplay}: {claim.FactDisplay}",
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                // The button carries this source's claims, which
                // HistoricalEvidencePrefillButton_Click copies to the clipboard.
                var useButton = new Button
                {
                    Content = "Use source for prefill",
                    Tag = new PackageCandidateClaimClipboardData { Claims = sourceGroup.Claims },
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                useButton.Click += HistoricalEvidencePrefillButton_Click;

                // The card title shows the first 12 characters of the hash, a slice that needs at
                // least that many characters. The description depends on whether the hash is in
                // the current set.
                details.Children.Add(CreateExpandableEvidenceCard(
                    $"Source {sourceGroup.SourceNumber} • {sourceGroup.Claims.Count:N0} confirmed claim{(sourceGroup.Claims.Count == 1 ? string.Empty : "s")} • {sourceGroup.Hash[..12]}",
                    currentGroupedClaims.Contains(sourceGroup.Hash)
                        ? "This exact source package is still current. Its claims can prefill the current comparison context after explicit selection."
                        : "This exact source package is no longer current for the live candidate context. It remains available as visible decision history, but its claims are stale and must be re-confirmed.",
                    claimsText,
                    useButton,
                    8));
            }

            if (packages.Any())
            {
                // The returned success flag is not used. The comparison sentence then pairs the
                // first current discovery item that the service accepts for these claims with the
                // historical candidate.
                selectedOption.TrySelectClaimsFromPackages(packages);
                details.Children.Add(new TextBlock
                {
                    Text = BuildCandidatePackageComparison(
                        _candidateDiscoveryService.LoadItems(_lastResult).FirstOrDefault(existingCandidate =>
                            _candidateEvidenceConfirmationService.IsSelectedClaimSafeForCandidate(
                                selectedOption.Claims,
                                existingCandidate)),
                        candidate),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.78
                });
            }
        }

        // The handler is wired before the first call. The explicit UpdateDetails call fills the
        // details for the preselected version before the dialog shows.
        selector.SelectionChanged += (_, _) => UpdateDetails();
        UpdateDetails();
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Dispatches on the category text, ignoring case. Only "Storage" and "Processor / Platform"
    /// have evaluation dialogs, and any other category ends in an error bar.
    /// </summary>
    private async void EvaluateDiscoveredCandidate_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null ||
            sender is not Button button ||
            button.Tag is not CandidateDiscoveryItem item)
        {
            return;
        }

        if (item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase))
        {
            await EvaluateDiscoveredStorageCandidateAsync(item);
            return;
        }

        if (item.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase))
        {
            await EvaluateDiscoveredProcessorCandidateAsync(item);
            return;
        }

        ShowCandidateDiscoveryError($"Candidate validation is not enabled for category '{item.Category}'.");
    }

    /// <summary>
    /// Opens the storage evaluation dialog prefilled from a discovered item. Each checkbox starts
    /// ticked only when its gate is currently confirmed for the item, and the notes box holds the
    /// item's provenance note.
    /// </summary>
    private async Task EvaluateDiscoveredStorageCandidateAsync(CandidateDiscoveryItem item)
    {
        if (_lastResult is null) return;

        var manufacturer = NewTextBox("Candidate manufacturer", item.Manufacturer);
        var model = NewTextBox("Candidate model / part number", item.Model);
        // The "0.#" format keeps at most one decimal: 512 gives "512" and 465.76 gives "465.8".
        // Zero or negative capacity leaves the box empty.
        var capacity = NewTextBox("Candidate capacity (GB)", item.CapacityGb > 0 ? item.CapacityGb.ToString("0.#") : string.Empty);

        var hasFormFactor = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.StorageFormFactor);
        var hasConnector = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.StorageConnector);
        var hasFit = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.StorageFit);

        var formFactor = NewVerificationCheckBox(
            "This exact candidate matches the verified physical form factor",
            hasFormFactor);
        var connector = NewVerificationCheckBox(
            "This exact candidate uses the verified replacement connector / slot",
            hasConnector);
        var fit = NewVerificationCheckBox(
            "This exact candidate fits the verified enclosure / mounting location",
            hasFit);
        var notes = NewNotesBox(BuildDiscoveryEvidenceNote(item));

        var confirmed = await ShowCandidateDialogAsync(
            "Validate discovered storage candidate",
            $"Discovery supplied: {item.SpecsDisplay}. Imported specifications are not trusted as compatibility proof. Confirm each check for this exact model before evaluating.",
            manufacturer, model, capacity, formFactor, connector, fit, notes);

        if (confirmed != ContentDialogResult.Primary) return;
        // Parsing uses the current culture. Non-numeric, zero or negative capacity stops before
        // the service is called, and nothing is saved.
        if (!double.TryParse(capacity.Text, out var capacityGb) || capacityGb <= 0)
        {
            ShowCandidateEvaluationError("Enter a valid candidate capacity in GB.");
            return;
        }

        try
        {
            var review = _candidateMatchService.EvaluateStorageCandidate(
                _lastResult,
                manufacturer.Text,
                model.Text,
                capacityGb,
                formFactor.IsChecked == true,
                connector.IsChecked == true,
                fit.IsChecked == true,
                notes.Text);

            // Provenance is copied onto the review after evaluation and before saving, so the
            // saved review records which discovery item and source it came from.
            AttachDiscoveryProvenance(review, item);
            _candidateMatchService.SaveReview(_lastResult, review);
            // Both views are rendered again because a discovery-based review shows up in the
            // discovery list as well as in the matching summary.
            RenderCandidateDiscovery(_lastResult);
            RenderCandidateMatching(_lastResult);
            ShowCandidateEvaluationOutcome(review);
        }
        catch (Exception ex)
        {
            ShowCandidateEvaluationError(ex.Message);
        }
    }

    /// <summary>
    /// The processor counterpart of the storage flow. Five gate checkboxes are prefilled from
    /// current confirmations, and there is no numeric field to validate.
    /// </summary>
    private async Task EvaluateDiscoveredProcessorCandidateAsync(CandidateDiscoveryItem item)
    {
        if (_lastResult is null) return;

        var manufacturer = NewTextBox("Candidate manufacturer", item.Manufacturer);
        var model = NewTextBox("Exact candidate processor model", item.Model);
        var hasSupportList = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.ProcessorSupportList);
        var hasBios = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.ProcessorBios);
        var hasSocketChipset = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.ProcessorSocketChipset);
        var hasCooling = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.ProcessorCooling);
        var hasPower = _candidateEvidenceConfirmationService
            .IsGateCurrentlyConfirmed(_lastResult, item, CandidateEvidenceGate.ProcessorPower);

        var supportList = NewVerificationCheckBox(
            "This exact processor model appears on the verified official motherboard CPU support list",
            hasSupportList);
        var bios = NewVerificationCheckBox(
            "The candidate-specific required BIOS revision is satisfied",
            hasBios);
        var socketChipset = NewVerificationCheckBox(
            "Socket / chipset compatibility is confirmed for this exact processor",
            hasSocketChipset);
        var cooling = NewVerificationCheckBox(
            "Cooler / mounting compatibility is confirmed for this exact processor",
            hasCooling);
        var power = NewVerificationCheckBox(
            "VRM / platform power suitability is confirmed for this exact processor",
            hasPower);
        var notes = NewNotesBox(BuildDiscoveryEvidenceNote(item));

        var confirmed = await ShowCandidateDialogAsync(
            "Validate discovered processor candidate",
            "Imported discovery data is a lead, not compatibility proof. Confirm this exact model against the official support boundary before evaluating.",
            manufacturer, model, supportList, bios, socketChipset, cooling, power, notes);

        if (confirmed != ContentDialogResult.Primary) return;

        try
        {
            var review = _candidateMatchService.EvaluateProcessorCandidate(
                _lastResult,
                manufacturer.Text,
                model.Text,
                supportList.IsChecked == true,
                bios.IsChecked == true,
                socketChipset.IsChecked == true,
                cooling.IsChecked == true,
                power.IsChecked == true,
                notes.Text);

            AttachDiscoveryProvenance(review, item);
            _candidateMatchService.SaveReview(_lastResult, review);
            RenderCandidateDiscovery(_lastResult);
            RenderCandidateMatching(_lastResult);
            ShowCandidateEvaluationOutcome(review);
        }
        catch (Exception ex)
        {
            ShowCandidateEvaluationError(ex.Message);
        }
    }

    /// <summary>
    /// Copies the discovery item's Id, source name, observation time and product URL onto the
    /// review, leaving its other fields untouched.
    /// </summary>
    private static void AttachDiscoveryProvenance(
        CandidateMatchReview review,
        CandidateDiscoveryItem item)
    {
        review.DiscoveryItemId = item.Id;
        review.DiscoverySourceName = item.SourceName;
        review.DiscoverySourceObservedAt = item.SourceObservedAt;
        review.DiscoveryProductUrl = item.ProductUrl;
    }

    /// <summary>
    /// The first four lines are always present. "Observed" falls back to ImportedAt when
    /// SourceObservedAt is unset, and the "u" format gives a sortable date and time.
    /// </summary>
    private string BuildDiscoveryEvidenceNote(CandidateDiscoveryItem item)
    {
        var lines = new List<string>
        {
            $"Discovery item ID: {item.Id}",
            $"Discovery source: {item.SourceName}",
            $"Observed: {(item.SourceObservedAt == default ? item.ImportedAt : item.SourceObservedAt):u}",
            $"Imported specs: {item.SpecsDisplay}"
        };

        // Optional lines are added only when their value is not blank, so an item without a
        // retailer or URLs gives a shorter note.
        if (!string.IsNullOrWhiteSpace(item.RetailerName))
            lines.Add($"Retailer/source: {item.RetailerName}");
        if (!string.IsNullOrWhiteSpace(item.ProviderProductId))
            lines.Add($"Provider product ID: {item.ProviderProductId}");
        if (!string.IsNullOrWhiteSpace(item.SourceUrl))
            lines.Add($"Source URL: {item.SourceUrl}");
        if (!string.IsNullOrWhiteSpace(item.ProductUrl))
            lines.Add($"Product URL: {item.ProductUrl}");
        if (!string.IsNullOrWhiteSpace(item.Notes))
            lines.Add($"Discovery notes: {item.Notes}");

        // Notes from the evidence, extraction and confirmation services are appended in that
        // order, each only when non-blank. All lines are joined with the platform newline.
        if (_lastResult is not null)
        {
            var evidenceNote = _candidateEvidenceService.BuildEvidenceNote(_lastResult, item);
            if (!string.IsNullOrWhiteSpace(evidenceNote)) lines.Add(evidenceNote);

            var extractionNote =
                _candidateEvidenceExtractionService.BuildExtractionNote(_lastResult, item);
            if (!string.IsNullOrWhiteSpace(extractionNote)) lines.Add(extractionNote);

            var confirmationNote =
                _candidateEvidenceConfirmationService.BuildConfirmationNote(_lastResult, item);
            if (!string.IsNullOrWhiteSpace(confirmationNote)) lines.Add(confirmationNote);
        }

        return string.Join(Environment.NewLine, lines);
    }

    private void ShowCandidateDiscoveryError(string message)
    {
        AdvisorStatusInfoBar.Severity = InfoBarSeverity.Error;
        AdvisorStatusInfoBar.Title = "Candidate discovery not completed";
        AdvisorStatusInfoBar.Message = message;
        AdvisorStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Counts saved reviews by verdict for the summary line. Each evaluate button is enabled only
    /// when some requirement in its category is ReadyForCandidateSearch.
    /// </summary>
    private void RenderCandidateMatching(HardwareUpgradeAdvisorResult result)
    {
        var reviews = _candidateMatchService.LoadReviews(result).ToList();
        // Only these three verdicts are counted, so reviews with any other verdict count toward
        // "no reviews" being false but appear in none of the three numbers.
        var compatible = reviews.Count(item =>
            item.Verdict == CandidateMatchVerdict.CompatibleCandidateForReview);
        var needsEvidence = reviews.Count(item =>
            item.Verdict == CandidateMatchVerdict.NeedsMoreEvidence);
        var rejected = reviews.Count(item =>
            item.Verdict == CandidateMatchVerdict.Rejected);

        CandidateMatchSummaryText.Text = reviews.Count == 0
            ? "No candidate reviews have been saved for this hardware fingerprint."
            : $"{compatible} compatible for review • {needsEvidence} need more evidence • {rejected} rejected";

        CandidateMatchReviewsList.ItemsSource = reviews;
        EvaluateStorageCandidateButton.IsEnabled = result.CandidateRequirements.Any(item =>
            item.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase) &&
            item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);
        EvaluateProcessorCandidateButton.IsEnabled = result.CandidateRequirements.Any(item =>
            item.Category.Equals("Processor / Platform", StringComparison.OrdinalIgnoreCase) &&
            item.Status == ExactPartCandidateStatus.ReadyForCandidateSearch);
        CandidateMatchingCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The manual storage flow starts with empty fields and unchecked boxes, attaches no discovery
    /// provenance, and re-renders only the matching section.
    /// </summary>
    private async void EvaluateStorageCandidateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null) return;

        var manufacturer = NewTextBox("Candidate manufacturer", string.Empty);
        var model = NewTextBox("Candidate model / part number", string.Empty);
        var capacity = NewTextBox("Candidate capacity (GB)", string.Empty);
        var formFactor = NewVerificationCheckBox("This exact candidate matches the verified physical form factor", false);
        var connector = NewVerificationCheckBox("This exact candidate uses the verified replacement connector / slot", false);
        var fit = NewVerificationCheckBox("This exact candidate fits the verified enclosure / mounting location", false);
        var notes = NewNotesBox(string.Empty);

        var confirmed = await ShowCandidateDialogAsync(
            "Evaluate storage candidate",
            "Enter one specific candidate. Check a compatibility item only after confirming it for this exact model. Candidate evaluation does not search for the product.",
            manufacturer, model, capacity, formFactor, connector, fit, notes);

        if (confirmed != ContentDialogResult.Primary) return;
        if (!double.TryParse(capacity.Text, out var capacityGb) || capacityGb <= 0)
        {
            ShowCandidateEvaluationError("Enter a valid candidate capacity in GB.");
            return;
        }

        try
        {
            var review = _candidateMatchService.EvaluateStorageCandidate(
                _lastResult,
                manufacturer.Text,
                model.Text,
                capacityGb,
                formFactor.IsChecked == true,
                connector.IsChecked == true,
                fit.IsChecked == true,
                notes.Text);

            _candidateMatchService.SaveReview(_lastResult, review);
            RenderCandidateMatching(_lastResult);
            ShowCandidateEvaluationOutcome(review);
        }
        catch (Exception ex)
        {
            ShowCandidateEvaluationError(ex.Message);
        }
    }

    /// <summary>
    /// The manual processor flow uses the same empty-field pattern as storage. A dialog result
    /// other than Primary ends it without saving.
    /// </summary>
    private async void EvaluateProcessorCandidateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null) return;

        var manufacturer = NewTextBox("Candidate manufacturer", string.Empty);
        var model = NewTextBox("Exact candidate processor model", string.Empty);
        var supportList = NewVerificationCheckBox("This exact processor model appears on the verified official motherboard CPU support list", false);
        var bios = NewVerificationCheckBox("The candidate-specific required BIOS revision is satisfied", false);
        var socketChipset = NewVerificationCheckBox("Socket / chipset compatibility is confirmed for this exact processor", false);
        var cooling = NewVerificationCheckBox("Cooler / mounting compatibility is confirmed for this exact processor", false);
        var power = NewVerificationCheckBox("VRM / platform power suitability is confirmed for this exact processor", false);
        var notes = NewNotesBox(string.Empty);

        var confirmed = await ShowCandidateDialogAsync(
            "Evaluate processor candidate",
            "Enter one specific CPU candidate. Platform verification is not enough by itself; the exact model must also be confirmed against the official support boundary.",
            manufacturer, model, supportList, bios, socketChipset, cooling, power, notes);

        if (confirmed != ContentDialogResult.Primary) return;

        try
        {
            var review = _candidateMatchService.EvaluateProcessorCandidate(
                _lastResult,
                manufacturer.Text,
                model.Text,
                supportList.IsChecked == true,
                bios.IsChecked == true,
                socketChipset.IsChecked == true,
                cooling.IsChecked == true,
                power.IsChecked == true,
                notes.Text);

            _candidateMatchService.SaveReview(_lastResult, review);
            RenderCandidateMatching(_lastResult);
            ShowCandidateEvaluationOutcome(review);
        }
        catch (Exception ex)
        {
            ShowCandidateEvaluationError(ex.Message);
        }
    }

    /// <summary>
    /// Places the guidance text above the given controls in order, wraps them in a 470-pixel
    /// scroller, and returns the dialog result. Primary means "Evaluate candidate" was pressed, and
    /// the callers treat anything else as cancel.
    /// </summary>
    private async Task<ContentDialogResult> ShowCandidateDialogAsync(
        string title,
        string guidance,
        params UIElement[] controls)
    {
        var stack = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 520
        };

        stack.Children.Add(new TextBlock
        {
            Text = guidance,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        foreach (var control in controls)
        {
            stack.Children.Add(control);
        }

        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 470,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack
        };

        var dialog = new ContentDialog
        {
            Title = title,
            Content = scrollViewer,
            PrimaryButtonText = "Evaluate candidate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = (Application.Current as App)?.MainWindow?.Content?.XamlRoot
                       ?? this.XamlRoot
        };

        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Only one ContentDialog may be open per XamlRoot, and ShowAsync throws while another is
    /// showing. A button inside a dialog that opens its own dialog closes the open one first and
    /// waits until it has closed.
    /// </summary>
    private async Task CloseOpenDialogAsync()
    {
        // The Closed handler is attached before Hide so the close cannot be missed, and the await
        // holds the caller until the dialog has fully closed.
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot))
        {
            if (popup.Child is ContentDialog openDialog)
            {
                var closed = new TaskCompletionSource();
                openDialog.Closed += (_, _) => closed.TrySetResult();
                openDialog.Hide();
                await closed.Task;
            }
        }
    }

    /// <summary>
    /// A single comparison service instance is shared across comparisons for the page's lifetime.
    /// </summary>
    private readonly CandidateDecisionPackageComparisonService _candidateDecisionPackageComparisonService = new();

    /// <summary>
    /// Every candidate version seen in the last decision-history comparison, keyed by candidate
    /// identity; the change cards' Browse buttons look versions up here.
    /// </summary>
    private readonly List<DecisionHistoryCandidateData> _decisionHistoryCandidateData = new();

    /// <summary>
    /// One saved version of a candidate and its identity key. A struct, so a lookup that finds
    /// nothing yields a default whose Item is null.
    /// </summary>
    private readonly struct DecisionHistoryCandidateData
    {
        public DecisionHistoryCandidateData(string hash, CandidateDecisionPackageComparisonCandidate item)
        {
            Hash = hash;
            Item = item;
        }

        public string Hash { get; }

        public CandidateDecisionPackageComparisonCandidate Item { get; }

        /// <summary>
        /// Exposes Item's list directly, so reading it on a default instance, whose Item is null,
        /// throws.
        /// </summary>
        public List<CandidateDecisionPackageComparisonClaim> Claims => Item.Claims;

        public bool TrySelectClaimsFromPackages(IEnumerable<CandidateDecisionHistoryStoredPackage> packages) =>
            Item.TrySelectClaimsFromPackages(packages);
    }

    /// <summary>
    /// Labels that start with this prefix are treated as current-run sources and skipped when
    /// choosing a version's timeline label.
    /// </summary>
    private const string CurrentRunSnapshotSourcePrefix = CandidateDecisionPackageComparisonService.CurrentRunSourcePrefix;

    /// <summary>
    /// Clears first so versions from an earlier comparison cannot be browsed. One entry is added
    /// per candidate per snapshot, so a candidate present in three snapshots yields three entries
    /// under the same key.
    /// </summary>
    private void RememberDecisionHistoryCandidates(CandidateDecisionPackageComparison comparison)
    {
        _decisionHistoryCandidateData.Clear();
        foreach (var snapshot in comparison.Snapshots)
        {
            foreach (var candidate in snapshot.Candidates)
            {
                _decisionHistoryCandidateData.Add(new DecisionHistoryCandidateData(candidate.IdentityKey, candidate));
            }
        }
    }

    /// <summary>
    /// Builds the key from category, source name, provider product id, manufacturer and model
    /// through the comparison service. Browse lookups and the same-candidate test compare it with
    /// historical IdentityKey values, ignoring case.
    /// </summary>
    private static string BuildCandidateIdentityKey(CandidateDiscoveryItem item) =>
        CandidateDecisionPackageComparisonService.BuildCandidateIdentityKey(
            item.Category, item.SourceName, item.ProviderProductId, item.Manufacturer, item.Model);

    /// <summary>
    /// Error diagnostics gain a sentence saying nothing could be compared. Other severities pass
    /// the message through unchanged.
    /// </summary>
    private static string BuildDecisionHistoryStorageDiagnosticMessage(CandidateDecisionHistoryStorageDiagnostic diagnostic) =>
        diagnostic.Severity == CandidateDecisionHistoryStorageDiagnosticSeverity.Error
            ? diagnostic.Message + " No saved package could be compared. Check that the app's local data folder is readable."
            : diagnostic.Message;

    /// <summary>
    /// Each card stacks a small label, a bold headline and a smaller detail line inside a bordered
    /// box, placed in the given column.
    /// </summary>
    private static void AddDecisionHistoryStat(Grid grid, int column, string headline, string detail, string label)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.7 });
        panel.Children.Add(new TextBlock { Text = headline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = detail, FontSize = 12, Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        var card = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Child = panel
        };
        Grid.SetColumn(card, column);
        grid.Children.Add(card);
    }

    /// <summary>
    /// The metric now (each candidate at its latest snapshot) and its direction over the saved
    /// snapshot series, e.g. "3 now • rising over 4 snapshots".
    /// </summary>
    private static string GetLatestStatus(
        IReadOnlyDictionary<string, CandidateDecisionPackageComparisonSnapshotGroup> groups,
        IReadOnlyDictionary<CandidateDecisionPackageComparisonMetric, List<int>> trend,
        CandidateDecisionPackageComparisonMetric metric)
    {
        // Only the first and last values of the series are compared. So [2, 3, 5] reads "rising
        // over 3 snapshots", [2, 9, 2] reads "steady", and a missing or one-value series reads
        // "single snapshot".
        var now = GetLatestMetricNumbers(groups, metric);
        if (!trend.TryGetValue(metric, out var series) || series.Count < 2)
        {
            return $"{now} now • single snapshot";
        }

        var direction = series[^1] > series[0] ? "rising" : series[^1] < series[0] ? "falling" : "steady";
        return $"{now} now • {direction} over {series.Count} snapshots";
    }

    /// <summary>
    /// Sums each group's latest value for the metric, counting a missing value as 0. For example,
    /// groups holding 3 and 1200 give "1,203", with a culture-dependent separator.
    /// </summary>
    private static string GetLatestMetricNumbers(
        IReadOnlyDictionary<string, CandidateDecisionPackageComparisonSnapshotGroup> groups,
        CandidateDecisionPackageComparisonMetric metric) =>
        groups.Values.Sum(group => group.LatestMetrics.TryGetValue(metric, out var value) ? value : 0).ToString("N0");

    /// <summary>
    /// The badge shows +n for gains, "±0" for no change, and the plain negative number for losses,
    /// coloured from the given hex string.
    /// </summary>
    private static UIElement CreateComparisonTriageRow(string title, string detail, int netChange, string hexColor)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = detail, Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(text);
        var badge = new TextBlock
        {
            Text = netChange > 0 ? $"+{netChange}" : netChange == 0 ? "±0" : netChange.ToString(),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(ParseArgbHex(hexColor))
        };
        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);
        return row;
    }

    /// <summary>
    /// Expects eight hex digits in AARRGGBB order, as ToArgbHexString produces. "#FF808080" gives
    /// A=255 and R=G=B=128. With only six digits, the alpha byte would be 0.
    /// </summary>
    private static Windows.UI.Color ParseArgbHex(string hex)
    {
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return Windows.UI.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>
    /// A nonzero net change is appended to the title in brackets with a sign, so 4 gives "Title
    /// (+4)". The detail line is added only when non-blank.
    /// </summary>
    private static Border CreateTransitionGroupHeader(string title, string detail, int netChange)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = netChange == 0 ? title : $"{title} ({(netChange > 0 ? "+" : string.Empty)}{netChange})",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(detail))
        {
            panel.Children.Add(new TextBlock { Text = detail, Opacity = 0.78, TextWrapping = TextWrapping.Wrap });
        }

        return new Border { Child = panel };
    }

    /// <summary>
    /// An entry with no older verdict is shown as appearing only in the newer snapshot. The Browse
    /// button is added only when the last comparison remembered a version under this change's
    /// identity key.
    /// </summary>
    private UIElement CreateCandidateChangeCard(CandidateDecisionPackageComparisonChange change)
    {
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = $"{change.Category} • {change.CandidateDisplay}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = change.OlderVerdict is null
                ? $"Only in {change.NewerSnapshot}: {change.NewerVerdict}"
                : $"{change.OlderVerdict} → {change.NewerVerdict} ({change.OlderSnapshot} → {change.NewerSnapshot})",
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Verified evidence claims: {change.OlderVerifiedClaims} → {change.NewerVerifiedClaims}",
            Opacity = 0.72,
            FontSize = 12
        });
        if (_decisionHistoryCandidateData.Any(data => string.Equals(data.Hash, change.IdentityKey, StringComparison.OrdinalIgnoreCase)))
        {
            var browse = new Button { Content = "Browse saved versions", Tag = change.IdentityKey, HorizontalAlignment = HorizontalAlignment.Left };
            browse.Click += BrowseCandidateDecisionHistory_Click;
            panel.Children.Add(browse);
        }

        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Child = panel
        };
    }

    /// <summary>
    /// Composes the title from the version's position and verdict, and the message from its source
    /// and review time. The message then adds the "only saved version" sentence when no option is
    /// given, and a sentence on the candidate's place in the live discovery list.
    /// </summary>
    private static (string Title, string Message) BuildDecisionHistoryComparisonCallout(
        CandidateDecisionPackageComparisonCandidate candidate,
        int timelineStep,
        int timelineCount,
        string timelineSource,
        DecisionHistoryCandidateData? selectedOption,
        CandidateDiscoveryItem? current)
    {
        var title = $"Version {timelineStep} of {timelineCount} • {candidate.VerdictText}";
        // CheckedAt is converted to local time and printed in the current culture's short date and
        // time pattern.
        var message = $"Recorded in {timelineSource}; reviewed {candidate.CheckedAt.LocalDateTime:g}.";
        if (selectedOption is null)
        {
            message += " This is the only saved version of this candidate.";
        }

        message += current is null
            ? " The candidate is not in the current discovery list."
            : current.HasValidationResult
                ? $" Current discovery list: {current.LatestValidationVerdict}."
                : " The candidate is in the current discovery list but has no current review.";
        return (title, message);
    }

    /// <summary>
    /// The bar cannot be closed, so the explanation stays visible for as long as the selected
    /// version is shown.
    /// </summary>
    private static UIElement CreateEducationalCallout(string title, string message) =>
        new InfoBar { Title = title, Message = message, Severity = InfoBarSeverity.Informational, IsOpen = true, IsClosable = false };

    /// <summary>
    /// The Expander starts collapsed, showing only the title until opened. The description, claim
    /// list and action button sit in its body.
    /// </summary>
    private static UIElement CreateExpandableEvidenceCard(string title, string description, UIElement content, Button action, double spacing)
    {
        var body = new StackPanel { Spacing = spacing };
        body.Children.Add(new TextBlock { Text = description, Opacity = 0.78, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(content);
        body.Children.Add(action);
        return new Expander
        {
            Header = title,
            Content = body,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Copies one historical source's confirmed claims to the clipboard, so they can be pasted as
    /// notes into a candidate evaluation. Nothing is confirmed by this.
    /// </summary>
    private void HistoricalEvidencePrefillButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern accepts only a Button whose Tag is claim data. Any other sender is
        // ignored.
        if (sender is not Button { Tag: PackageCandidateClaimClipboardData data })
        {
            return;
        }

        // OfType also drops null entries. Each line reads gate, fact, source URL and hash
        // separated by bars, under a heading telling the reader to re-confirm.
        var lines = data.Claims
            .OfType<CandidateDecisionPackageComparisonClaim>()
            .Select(claim => $"{claim.GateDisplay}: {claim.FactDisplay} | {claim.SourceUrl} | SHA-256 {claim.EvidenceHash}")
            .ToList();
        if (lines.Count == 0)
        {
            return;
        }

        try
        {
            // The text is copied through AdvisorActionService. Any failure is shown in the error
            // bar, and the success bar is only set after the copy returns.
            AdvisorActionService.CopyText(
                "Historical human-confirmed evidence (re-confirm before relying on it):" + Environment.NewLine + string.Join(Environment.NewLine, lines),
                "Historical evidence claims copied");
            AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
            AdvisorStatusInfoBar.Title = "Historical evidence copied";
            AdvisorStatusInfoBar.Message = $"{lines.Count} claim(s) copied for use as evaluation notes. They are history, not a current confirmation.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowCandidateDiscoveryError(ex.Message);
        }
    }

    /// <summary>
    /// A null current item yields a sentence saying no candidate can use the claims. Otherwise
    /// identity keys are compared, ignoring case, to decide between "same candidate" and "different
    /// candidate" wording.
    /// </summary>
    private static string BuildCandidatePackageComparison(
        CandidateDiscoveryItem? current,
        CandidateDecisionPackageComparisonCandidate historical)
    {
        if (current is null)
        {
            return $"No candidate in the current discovery list can safely use these {historical.Claims.Count} claim(s): none matches the requirement category of {historical.Category}.";
        }

        var sameCandidate = string.Equals(BuildCandidateIdentityKey(current), historical.IdentityKey, StringComparison.OrdinalIgnoreCase);
        return sameCandidate
            ? $"Current list: {current.CandidateDisplay} is this same candidate. Saved verdict: {historical.VerdictText}; current: {(current.HasValidationResult ? current.LatestValidationVerdict : "not reviewed")}."
            : $"Current list: {current.CandidateDisplay} shares the category but is a different candidate than {historical.CandidateDisplay}; its claims must be confirmed again for it.";
    }

    /// <summary>
    /// One compatibility requirement an extracted fact could satisfy, with whether it is already
    /// confirmed (from this source when a source context is given).
    /// </summary>
    private UIElement CreateExtractionNextStepRow(
        CandidateEvidenceGate gate,
        CandidateDiscoveryItem candidate,
        EvidenceExtractionActionContext? context = null)
    {
        // A gate reads "confirmed" only when a current confirmation exists for it. With a context,
        // that confirmation must also come from the same evidence Id, ignoring case. Without an
        // advisor result every gate reads "open".
        var confirmed = _lastResult is not null &&
            _candidateEvidenceConfirmationService.LoadForCandidate(_lastResult, candidate).Any(confirmation =>
                confirmation.Gate == gate &&
                confirmation.IsCurrent &&
                (context is null || confirmation.EvidenceItemId.Equals(context.Evidence.Id, StringComparison.OrdinalIgnoreCase)));
        return new TextBlock
        {
            Text = $"• {CandidateEvidenceConfirmationService.GetGateDisplay(gate)}: {(confirmed ? "confirmed" : "open")}",
            FontSize = 12,
            Opacity = confirmed ? 0.6 : 0.9,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// An official source is current when its address is an absolute https URL on the official
    /// domain recorded when it was found.
    /// </summary>
    private static bool IsCurrentProvenance(
        CandidateEvidenceItem evidence,
        out Uri? sourceUri,
        out string sourceDomain,
        out DateTimeOffset observedAt,
        out string callout,
        out InfoBarSeverity calloutKind,
        out bool isOfficialSource)
    {
        // These outputs are set before any check so they are assigned on every return path.
        sourceDomain = evidence.Domain;
        observedAt = evidence.ObservedAt;
        isOfficialSource = evidence.IsOfficialManufacturerSource;
        // A null or blank URL, a relative address, or any scheme other than https fails here with
        // Error severity. For example, an http address is rejected.
        if (!Uri.TryCreate(evidence.Url?.Trim(), UriKind.Absolute, out sourceUri) || sourceUri.Scheme != Uri.UriSchemeHttps)
        {
            callout = "the saved source address is not a secure web address. Find official evidence again.";
            calloutKind = InfoBarSeverity.Error;
            return false;
        }

        // A blank recorded domain skips this check. Otherwise the host must equal the domain or
        // end with "." plus the domain, so for domain D, "support.D" passes but "xD" does not.
        if (!string.IsNullOrWhiteSpace(evidence.Domain) &&
            !sourceUri.Host.Equals(evidence.Domain, StringComparison.OrdinalIgnoreCase) &&
            !sourceUri.Host.EndsWith("." + evidence.Domain, StringComparison.OrdinalIgnoreCase))
        {
            callout = $"the source address is outside the recorded official domain {evidence.Domain}. Its facts are not offered for review.";
            calloutKind = InfoBarSeverity.Warning;
            return false;
        }

        callout = string.Empty;
        calloutKind = InfoBarSeverity.Success;
        return true;
    }

    /// <summary>
    /// Error callouts use the critical brush, and every other severity uses the caution brush.
    /// </summary>
    private static Brush SourceCalloutForeground(InfoBarSeverity kind) =>
        (Brush)Application.Current.Resources[kind == InfoBarSeverity.Error
            ? "SystemFillColorCriticalBrush"
            : "SystemFillColorCautionBrush"];
}

/// <summary>
/// Turns a solid brush's colour into "#AARRGGBB" with two uppercase hex digits per channel, the
/// form ParseArgbHex reads back.
/// </summary>
internal static class HardwareAdvisorBrushExtensions
{
    /// <summary>
    /// "#AARRGGBB" of a solid brush; other brushes give mid grey.
    /// </summary>
    public static string ToArgbHexString(this Brush brush) =>
        brush is SolidColorBrush solid
            ? $"#{solid.Color.A:X2}{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}"
            : "#FF808080";
}
