/*
 * Adds two click handlers for a candidate row's buttons, each reading `_lastResult` and the
 * `CandidateDiscoveryItem` stored in the clicked button's `Tag`. The history handler loads a
 * candidate's saved packages from `_candidateDecisionHistoryService` and builds a dialog in code.
 * In that dialog, two pickers choose any pair of packages to compare, open or bundle through
 * `_candidateTechnicianSupportBundleService`. The compare handler asks the same history service
 * for the latest comparison and shows it in a dialog with open-folder and copy-path actions. Both
 * handlers disable their button while working, send failures to `ShowCandidateDiscoveryError`, and
 * in `finally` re-enable the button from `item.HasValidationResult`.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage : Page
{
        /// <summary>
        /// Async void event handler that builds the whole history dialog in code; every exception
        /// the outer body raises is caught below, so none escapes the handler.
        /// </summary>
        private async void CandidateHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns without touching the button when there is no analysis result or the sender
            // is not a button tagged with a candidate item.
            if (_lastResult is null ||
                sender is not Button button ||
                button.Tag is not CandidateDiscoveryItem item)
            {
                return;
            }

            // The button stays disabled until the `finally` block, which runs only after the
            // dialog closes, so one candidate cannot open two history dialogs at once.
            button.IsEnabled = false;
            var originalContent = button.Content;

            button.Content = "Loading History...";

            try
            {
                // The history is materialized once so that `Count`, the picker `ItemsSource` and
                // the default indices all refer to the same list.
                var history = _candidateDecisionHistoryService
                    .LoadHistory(_lastResult, item)
                    .ToList();

                // With no packages, the error is shown and the method returns; the `finally` block
                // still restores the button's content and enabled state.
                if (history.Count == 0)
                {
                    ShowCandidateDiscoveryError("No exported decision packages were found for this candidate.");
                    return;
                }

                var summary = new TextBlock
                {
                    Text = $"Saved packages: {history.Count}",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };

                // Both pickers bind to the same list but keep separate selections, so the same
                // entry can be chosen in both.
                var olderPicker = new ComboBox
                {
                    Header = "Older package",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemsSource = history,
                    DisplayMemberPath = nameof(CandidateDecisionHistoryEntry.DisplayText)
                };


                var newerPicker = new ComboBox
                {
                    Header = "Newer package",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemsSource = history,
                    DisplayMemberPath = nameof(CandidateDecisionHistoryEntry.DisplayText)
                };

                // The defaults pick the last two entries, e.g. five entries select index 3 as
                // older and index 4 as newer; with one entry both pickers select index 0.
                if (history.Count >= 2)
                {
                    olderPicker.SelectedIndex = history.Count - 2;
                    newerPicker.SelectedIndex = history.Count - 1;
                }
                else
                {
                    olderPicker.SelectedIndex = 0;
                    newerPicker.SelectedIndex = 0;
                }

                var selectedStatus = new TextBlock
                {
                    Text = "Select any two different packages, then compare them.",
                    TextWrapping = TextWrapping.Wrap
                };

                var changesPanel = new StackPanel
                {
                    Spacing = 6
                };

                var openOlderButton = new Button
                {
                    Content = "Open Older Package",
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                var openNewerButton = new Button
                {
                    Content = "Open Newer Package",
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Comparing needs at least two saved packages, so the button starts disabled for a
                // single-entry history.
                var compareSelectedButton = new Button
                {
                    Content = "Compare Selected Packages",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEnabled = history.Count >= 2
                };

                var openHistoryFolderButton = new Button
                {
                    Content = "Open Comparisons Folder",
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Each open handler reads the picker selection at click time, so it follows later
                // picker changes rather than the defaults.
                openOlderButton.Click += (_, _) => AdvisorActionService.OpenPath(olderPicker.SelectedItem is CandidateDecisionHistoryEntry selected ? selected.JsonPath : string.Empty);
                openNewerButton.Click += (_, _) => AdvisorActionService.OpenPath(newerPicker.SelectedItem is CandidateDecisionHistoryEntry selected ? selected.JsonPath : string.Empty);
                openHistoryFolderButton.Click += (_, _) => AdvisorActionService.OpenPath(_candidateDecisionHistoryService.ComparisonFolderPath);

                // The pickers are checked, `CompareSelected` is called for the pair, and the
                // status text and change list are replaced with the result; any failure, including
                // an empty selection, is reported through `ShowCandidateDiscoveryError`.
                compareSelectedButton.Click += (_, _) =>
                {
                    try
                    {
                        if (olderPicker.SelectedItem is not CandidateDecisionHistoryEntry older ||
                            newerPicker.SelectedItem is not CandidateDecisionHistoryEntry newer)
                        {
                            throw new InvalidOperationException("Choose an older package and a newer package.");
                        }

                        var selectedComparison = _candidateDecisionHistoryService.CompareSelected(
                            _lastResult,
                            item,
                            older,
                            newer);

                        selectedStatus.Text = selectedComparison.Summary;

                        // Clearing first makes a repeated comparison replace the previous list
                        // instead of appending to it.
                        changesPanel.Children.Clear();

                        // At most 25 changes are shown; e.g. 32 changes give 25 rows plus a note
                        // about 7 more.
                        foreach (var change in selectedComparison.Changes.Take(25))
                        {
                            changesPanel.Children.Add(new TextBlock
                            {
                                Text = change.DisplayText,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 4, 0, 4)
                            });
                        }

                        if (selectedComparison.Changes.Count > 25)
                        {
                            changesPanel.Children.Add(new TextBlock
                            {
                                Text = $"{selectedComparison.Changes.Count - 25} additional change(s) are recorded in the saved comparison report.",
                                TextWrapping = TextWrapping.Wrap
                            });
                        }
                    }
                    catch (Exception exception)
                    {
                        ShowCandidateDiscoveryError(exception.Message);
                    }
                };

                // Layout grid with two equal star columns and four auto rows: open buttons,
                // compare and folder, the full-width export button, then the bundle follow-up
                // buttons.
                var comparisonActions = new Grid
                {
                    ColumnSpacing = 8,
                    RowSpacing = 8
                };

                comparisonActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                comparisonActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                comparisonActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                comparisonActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                comparisonActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                comparisonActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var exportTechnicianBundleButton = new Button
                {
                    Content = "Export Technician Bundle",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEnabled = history.Count >= 2
                };

                // These locals are captured by the bundle handlers below. They stay empty until an
                // export succeeds, and each later export overwrites them, so the follow-up buttons
                // act on the most recent bundle.
                var latestBundleZipPath = string.Empty;
                var latestBundleOutputFolder = string.Empty;

                // The follow-up buttons stay collapsed until an export has stored a path.
                var openSupportBundleFolderButton = new Button
                {
                    Content = "Open Support Bundle Folder",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Visibility = Visibility.Collapsed
                };

                var copySupportBundlePathButton = new Button
                {
                    Content = "Copy Bundle Path",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Visibility = Visibility.Collapsed
                };

                Grid.SetRow(openOlderButton, 0);
                Grid.SetColumn(openOlderButton, 0);

                Grid.SetRow(openNewerButton, 0);
                Grid.SetColumn(openNewerButton, 1);

                Grid.SetRow(compareSelectedButton, 1);
                Grid.SetColumn(compareSelectedButton, 0);

                Grid.SetRow(openHistoryFolderButton, 1);
                Grid.SetColumn(openHistoryFolderButton, 1);

                Grid.SetRow(exportTechnicianBundleButton, 2);
                Grid.SetColumn(exportTechnicianBundleButton, 0);
                Grid.SetColumnSpan(exportTechnicianBundleButton, 2);

                Grid.SetRow(openSupportBundleFolderButton, 3);
                Grid.SetColumn(openSupportBundleFolderButton, 0);

                Grid.SetRow(copySupportBundlePathButton, 3);
                Grid.SetColumn(copySupportBundlePathButton, 1);

                // The handler throws if no bundle folder has been recorded; otherwise it opens the
                // last exported folder.
                openSupportBundleFolderButton.Click += (_, _) =>
                {
                    if (string.IsNullOrWhiteSpace(latestBundleOutputFolder))
                    {
                        throw new InvalidOperationException("No technician support bundle folder is available.");
                    }

                    AdvisorActionService.OpenPath(latestBundleOutputFolder);
                };

                copySupportBundlePathButton.Click += (_, _) =>
                {
                    // The zip path is preferred; the output folder is the fallback when no zip
                    // path was recorded.
                    var target = !string.IsNullOrWhiteSpace(latestBundleZipPath)
                        ? latestBundleZipPath
                        : latestBundleOutputFolder;

                    if (string.IsNullOrWhiteSpace(target))
                    {
                        throw new InvalidOperationException("No technician support bundle path is available.");
                    }

                    AdvisorActionService.CopyText(target, "Technician bundle path copied");
                };

                // The export handler awaits the bundle service, then shows a summary flyout; every
                // failure is caught and reported like the compare handler's.
                exportTechnicianBundleButton.Click += async (_, _) =>
                {
                    try
                    {
                        if (olderPicker.SelectedItem is not CandidateDecisionHistoryEntry older ||
                            newerPicker.SelectedItem is not CandidateDecisionHistoryEntry newer)
                        {
                            throw new InvalidOperationException("Choose an older package and a newer package.");
                        }

                        // The technician bundle service recomputes the comparison from the current
                        // picker selection, so the bundle always matches the pickers, even if the
                        // user never pressed Compare.
                        var bundle = await _candidateTechnicianSupportBundleService.ExportAsync(
                            _lastResult,
                            item,
                            older,
                            newer);

                        // The paths are stored and the follow-up buttons revealed before hashing
                        // and the summary. If hashing fails afterwards, the bundle on disk
                        // can still be opened or copied from the history dialog.
                        latestBundleOutputFolder = bundle.OutputFolder;
                        latestBundleZipPath = bundle.ZipPath;
                        openSupportBundleFolderButton.Visibility = Visibility.Visible;
                        copySupportBundlePathButton.Visibility = Visibility.Visible;

                        // The hash is computed from the zip file only after the follow-up buttons
                        // are already visible.
                        var hash = ComputeSha256(bundle.ZipPath);
                        // Only the first 12 entry names are listed; e.g. `EntryCount` 20 adds "...
                        // and 8 more file(s)".
                        var preview = bundle.EntryNames.Take(12).ToList();

                        var message = new StringBuilder();

                        message.AppendLine("Destination folder:");
                        // The destination shown here is the zip's directory, taken from `ZipPath`,
                        // while the Open Folder actions use `OutputFolder`.
                        message.AppendLine(Path.GetDirectoryName(bundle.ZipPath));
                        message.AppendLine();

                        message.AppendLine("Size:");
                        // `N0` formats with group separators and no decimals, e.g. 1234567 becomes
                        // "1,234,567" under an English culture.
                        message.AppendLine($"{bundle.SizeBytes:N0} bytes");
                        message.AppendLine();

                        message.AppendLine("SHA256:");
                        message.AppendLine(hash);
                        message.AppendLine();

                        message.AppendLine("Bundle contains:");
                        foreach (var entry in preview)
                        {
                            message.AppendLine($"  • {entry}");
                        }

                        if (bundle.EntryCount > preview.Count)
                        {
                            message.AppendLine($"  • ... and {bundle.EntryCount - preview.Count} more file(s)");
                        }

                        // The flyout's Open Folder button hides the flyout first, then opens
                        // whatever folder `latestBundleOutputFolder` holds at click time.
                        var summaryFlyout = new Flyout();
                        var summaryOpenFolderButton = new Button
                        {
                            Content = "Open Folder"
                        };

                        summaryOpenFolderButton.Click += (_, _) =>
                        {
                            summaryFlyout.Hide();
                            AdvisorActionService.OpenPath(latestBundleOutputFolder);
                        };

                        summaryFlyout.Content = new StackPanel
                        {
                            Spacing = 8,
                            MaxWidth = 480,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "Technician Support Bundle Created",
                                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                                },
                                new TextBlock
                                {
                                    Text = message.ToString().TrimEnd(),
                                    TextWrapping = TextWrapping.Wrap
                                },
                                summaryOpenFolderButton
                            }
                        };

                        // The summary is shown as a flyout because the history dialog is still open.
                        summaryFlyout.ShowAt(exportTechnicianBundleButton);
                    }
                    catch (Exception exception)
                    {
                        ShowCandidateDiscoveryError(exception.Message);
                    }
                };

                // Each cell position was set earlier through the `Grid` attached properties, so
                // the order of these `Add` calls does not affect the layout.
                comparisonActions.Children.Add(openOlderButton);
                comparisonActions.Children.Add(openNewerButton);
                comparisonActions.Children.Add(compareSelectedButton);
                comparisonActions.Children.Add(openHistoryFolderButton);
                comparisonActions.Children.Add(exportTechnicianBundleButton);
                comparisonActions.Children.Add(openSupportBundleFolderButton);
                comparisonActions.Children.Add(copySupportBundlePathButton);

                // The dialog body stacks, top to bottom: summary, note, pickers, action grid,
                // comparison status and change list.
                var content = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        summary,
                        new TextBlock
                        {
                            Text = "Decision History reads immutable decision-package exports. Opening, comparing, or bundling history does not alter an older package or the current candidate review.",
                            TextWrapping = TextWrapping.Wrap
                        },
                        olderPicker,
                        newerPicker,
                        comparisonActions,
                        selectedStatus,
                        changesPanel
                    }
                };

                // The height cap makes long change lists scroll inside the dialog instead of
                // growing it.
                var scrollViewer = new ScrollViewer
                {
                    Content = content,
                    MaxHeight = 620
                };

                // A `ContentDialog` created in code needs the page's `XamlRoot` to know where to
                // appear.
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = $"Decision History • {item.CandidateDisplay}",
                    Content = scrollViewer,
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Close
                };

                // Awaiting here keeps the row button disabled until the user closes the dialog.
                await dialog.ShowAsync();
            }
            catch (Exception exception)
            {
                ShowCandidateDiscoveryError(exception.Message);
            }
            finally
            {
                button.Content = originalContent;
                // Re-enabling follows `HasValidationResult` rather than the button's earlier
                // state, so a candidate without a validation result ends up disabled.
                button.IsEnabled = item.HasValidationResult;
            }
        }


        /// <summary>
        /// Async void handler that shows the comparison `CompareLatest` returns, then acts on the
        /// button the user picks in the dialog.
        /// </summary>
        private async void CandidateCompareButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResult is null ||
                sender is not Button button ||
                button.Tag is not CandidateDiscoveryItem item)
            {
                return;
            }

            button.IsEnabled = false;
            var originalContent = button.Content;

            button.Content = "Comparing...";

            try
            {
                // `CompareLatest` runs synchronously on the UI thread; its result carries the
                // summary, package count, timestamps, statuses, warnings, changes, the report path
                // and the folder path used below.
                var comparison = _candidateDecisionHistoryService.CompareLatest(_lastResult, item);

                var content = new StackPanel
                {
                    Spacing = 8
                };

                content.Children.Add(new TextBlock
                {
                    Text = comparison.Summary,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });

                content.Children.Add(new TextBlock
                {
                    Text = $"History packages: {comparison.PackageCount}",
                    TextWrapping = TextWrapping.Wrap
                });

                // `LocalDateTime` converts the stored offset time to local time; `g` is the
                // culture's short date with short time.
                content.Children.Add(new TextBlock
                {
                    Text = $"Older: {comparison.OlderCreatedAt.LocalDateTime:g} • {comparison.OlderSnapshotStatus} • Integrity: {comparison.OlderIntegrityStatus}",
                    TextWrapping = TextWrapping.Wrap
                });

                content.Children.Add(new TextBlock
                {
                    Text = $"Newer: {comparison.NewerCreatedAt.LocalDateTime:g} • {comparison.NewerSnapshotStatus} • Integrity: {comparison.NewerIntegrityStatus}",
                    TextWrapping = TextWrapping.Wrap
                });

                // Warnings appear on one line joined by " | ", and only when at least one exists.
                if (comparison.ImportantWarnings.Count > 0)
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = "Important: " + string.Join(" | ", comparison.ImportantWarnings),
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                // The empty-changes case gets its own message instead of an empty list.
                if (comparison.Changes.Count == 0)
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = "No recorded changes were detected between the two newest packages.",
                        TextWrapping = TextWrapping.Wrap
                    });
                }
                else
                {
                    // The same 25-row cap as the history dialog applies, with the rest counted in
                    // a trailing note.
                    foreach (var change in comparison.Changes.Take(25))
                    {
                        content.Children.Add(new TextBlock
                        {
                            Text = change.DisplayText,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 4, 0, 4)
                        });
                    }

                    if (comparison.Changes.Count > 25)
                    {
                        content.Children.Add(new TextBlock
                        {
                            Text = $"{comparison.Changes.Count - 25} additional change(s) are recorded in the saved comparison report.",
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                }

                content.Children.Add(new TextBlock
                {
                    Text = "Saved comparison report:" + Environment.NewLine + comparison.TextPath,
                    TextWrapping = TextWrapping.Wrap
                });

                var scrollViewer = new ScrollViewer
                {
                    Content = content,
                    MaxHeight = 560
                };

                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Decision Package History Comparison",
                    Content = scrollViewer,
                    PrimaryButtonText = "Open Folder",
                    SecondaryButtonText = "Copy Path",
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Close
                };

                // Primary opens the comparison folder and Secondary copies the report path; Close
                // does nothing more.
                var result = await dialog.ShowAsync();

                if (result == ContentDialogResult.Primary)
                {
                    // The folder is checked before launching; a missing folder throws
                    // `DirectoryNotFoundException`, which the catch below shows as an error.
                    if (!Directory.Exists(comparison.HistoryFolderPath))
                    {
                        throw new DirectoryNotFoundException("Comparison folder does not exist: " + comparison.HistoryFolderPath);
                    }

                    // `UseShellExecute` lets the shell open the folder path in the file manager,
                    // instead of trying to run it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = comparison.HistoryFolderPath,
                        UseShellExecute = true
                    });
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    // The report path is put on the clipboard as plain text; `Flush` keeps it
                    // available after the app exits.
                    var package = new DataPackage();
                    package.SetText(comparison.TextPath);
                    Clipboard.SetContent(package);
                    Clipboard.Flush();

                    // The info bar confirms the copy and shows the copied path.
                    AdvisorStatusInfoBar.Severity = InfoBarSeverity.Informational;
                    AdvisorStatusInfoBar.Title = "Comparison report path copied";
                    AdvisorStatusInfoBar.Message = comparison.TextPath;
                    AdvisorStatusInfoBar.IsOpen = true;
                }
            }
            catch (Exception exception)
            {
                ShowCandidateDiscoveryError(exception.Message);
            }
            finally
            {
                button.Content = originalContent;
                // As in the history handler, the enabled state is recomputed from the item, not
                // restored from before the click.
                button.IsEnabled = item.HasValidationResult;
            }
        }
}
