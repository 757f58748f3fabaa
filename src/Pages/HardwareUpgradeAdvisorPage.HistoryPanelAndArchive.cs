/*
 * Drives two collapsible panels of the hardware upgrade advisor page. The first compares saved
 * decision packages for the assessed PC and exports a technician bundle; the second archives and
 * lists discovery results. Opening the history panel loads the package history for _lastResult and
 * fills both pickers. It then builds a HistoryPanelActions instance that holds the panel's
 * controls, the loaded history and the latest bundle paths; the page's click handlers forward to
 * it and do nothing while it is null. Compare and export first go through
 * HistoryPanelActionsForSelection, which files the work under the candidate of the newer selected
 * package, while the archive handlers call the discovery service directly and report through the
 * page's status InfoBar.
 */
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class HardwareUpgradeAdvisorPage : Page
    {
        /// <summary>
        /// Bound to the page's "Previous Difference Runs" panel by LoadDecisionHistoryPanel. The
        /// fields are the panel's controls and the history that filled its pickers.
        /// </summary>
        private sealed partial class HistoryPanelActions
        {
            /// <summary>
            /// Owner page; the actions reach its _lastResult and its history, comparison and bundle
            /// services through this reference.
            /// </summary>
            internal HardwareUpgradeAdvisorPage page = null!;
            internal ComboBox olderPicker = null!;
            internal ComboBox newerPicker = null!;
            internal TextBlock selectedStatus = null!;
            internal StackPanel changesPanel = null!;
            internal Button exportTechnicianBundleButton = null!;
            internal Button openSupportBundleFolderButton = null!;
            internal Button copySupportBundlePathButton = null!;
            /// <summary>
            /// Candidate the comparison or bundle is filed under. HistoryPanelActionsForSelection
            /// replaces it from the newer selected package before each compare or export; until
            /// then it is an empty default item.
            /// </summary>
            internal CandidateDiscoveryItem item = new();
            /// <summary>
            /// History captured when the panel was loaded. Its Count decides whether export is
            /// enabled and is also passed to CompareSelected.
            /// </summary>
            internal IReadOnlyList<CandidateDecisionHistoryEntry> history = Array.Empty<CandidateDecisionHistoryEntry>();
            /// <summary>
            /// Empty until an export succeeds. Every reload of the panel creates a new instance, so
            /// these paths start empty again and the open and copy actions report that no bundle is
            /// available.
            /// </summary>
            internal string latestBundleZipPath = string.Empty;
            internal string latestBundleOutputFolder = string.Empty;
        }

        /// <summary>
        /// Null until the panel loads history for an assessed PC, and reset to null at the start of
        /// each load; while null, every history-panel button handler is a no-op.
        /// </summary>
        private HistoryPanelActions? _historyPanelActions;

        /// <summary>
        /// Reloads history on every opening, not only the first, so packages exported since the
        /// last look appear; closing only hides the panel and keeps the loaded state.
        /// </summary>
        private void ToggleHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            bool isOpening = HistoryContentPanel.Visibility != Visibility.Visible;
            if (isOpening)
            {
                LoadDecisionHistoryPanel();
            }

            HistoryContentPanel.Visibility = isOpening ? Visibility.Visible : Visibility.Collapsed;
            HistoryToggleTextBlock.Text = isOpening ? "▴" : "▾";
        }

        /// <summary>
        /// Lists every saved decision package for this PC and preselects the two newest for
        /// comparison, as the per-candidate history dialog does.
        /// </summary>
        private void LoadDecisionHistoryPanel()
        {
            // Cleared first so that if either early return below is taken, the button handlers
            // stop acting on controls and history from an earlier load.
            _historyPanelActions = null;
            if (_lastResult is null)
            {
                HistorySummaryTextBlock.Text = "Run the hardware assessment first; saved decision packages are listed per hardware fingerprint.";
                HistoryListView.ItemsSource = null;
                return;
            }

            IReadOnlyList<CandidateDecisionHistoryEntry> history;
            try
            {
                // Read failures are shown in the summary line instead of escaping the click
                // handler.
                history = _candidateDecisionHistoryService.LoadHistory(_lastResult);
            }
            catch (Exception exception)
            {
                HistorySummaryTextBlock.Text = "Saved decision packages could not be read: " + exception.Message;
                HistoryListView.ItemsSource = null;
                return;
            }

            HistorySummaryTextBlock.Text = history.Count == 0
                ? "No decision packages have been exported for this PC yet."
                : $"{history.Count} saved decision package(s) for this PC, oldest first.";
            HistoryListView.ItemsSource = history;
            foreach (ComboBox picker in new[] { OlderPackageComboBox, NewerPackageComboBox })
            {
                picker.ItemsSource = history;
                picker.DisplayMemberPath = nameof(CandidateDecisionHistoryEntry.DisplayText);
            }

            // With the history read as oldest first, the last two entries are the newest pair.
            // With 5 entries the pickers select indices 3 and 4; with 1 entry both select index 0,
            // which compare and export then reject as the same package; with 0 entries both get -1
            // and show no selection.
            OlderPackageComboBox.SelectedIndex = history.Count >= 2 ? history.Count - 2 : history.Count - 1;
            NewerPackageComboBox.SelectedIndex = history.Count - 1;
            ExportTechnicianBundleButton.Visibility = Visibility.Visible;
            // A comparison needs two packages, so export is enabled only from two entries up;
            // ExportTechnicianBundle reapplies the same rule after each export.
            ExportTechnicianBundleButton.IsEnabled = history.Count >= 2;

            // Wires the live page controls into a fresh actions object; item keeps its empty
            // default until a compare or export picks the candidate.
            _historyPanelActions = new HistoryPanelActions
            {
                page = this,
                olderPicker = OlderPackageComboBox,
                newerPicker = NewerPackageComboBox,
                selectedStatus = ComparisonSelectedStatusTextBlock,
                changesPanel = ComparisonChangesPanel,
                exportTechnicianBundleButton = ExportTechnicianBundleButton,
                openSupportBundleFolderButton = OpenTechnicianBundleFolderButton,
                copySupportBundlePathButton = CopyTechnicianBundleButton,
                history = history,
            };
        }

        /// <summary>
        /// The panel lists packages of every candidate, so the candidate a comparison or bundle is
        /// filed under is the one recorded in the newer selected package.
        /// </summary>
        private HistoryPanelActions? HistoryPanelActionsForSelection()
        {
            // Without a newer selection the previous item is kept, and the actions object is still
            // returned so the action itself can report the missing selection.
            if (_historyPanelActions is not null &&
                NewerPackageComboBox.SelectedItem is CandidateDecisionHistoryEntry newer)
            {
                var candidate = newer.Package.Candidate;
                // Copies only the identifying fields of the recorded candidate into a new
                // discovery item; its other properties keep their defaults.
                _historyPanelActions.item = new CandidateDiscoveryItem
                {
                    Id = candidate.DiscoveryItemId,
                    Category = candidate.Category,
                    Manufacturer = candidate.Manufacturer,
                    Model = candidate.Model,
                    SourceName = candidate.SourceName,
                    ProviderProductId = candidate.ProviderProductId,
                };
            }

            return _historyPanelActions;
        }

        /// <summary>
        /// The folder and clipboard handlers skip HistoryPanelActionsForSelection because they
        /// never use item.
        /// </summary>
        private void OpenOlderPackageFolderButton_Click(object sender, RoutedEventArgs e) =>
            _historyPanelActions?.OpenOlderPackageFolder(sender, e);

        private void OpenNewerPackageFolderButton_Click(object sender, RoutedEventArgs e) =>
            _historyPanelActions?.OpenNewerPackageFolder(sender, e);

        private void OpenComparisonFolderButton_Click(object sender, RoutedEventArgs e) =>
            _historyPanelActions?.OpenComparisonsFolder(sender, e);

        private void CompareSelectedPackagesButton_Click(object sender, RoutedEventArgs e) =>
            HistoryPanelActionsForSelection()?.CompareSelectedPackages(sender, e);

        private void ExportTechnicianBundleButton_Click(object sender, RoutedEventArgs e) =>
            HistoryPanelActionsForSelection()?.ExportTechnicianBundle(sender, e);

        private void OpenTechnicianBundleFolderButton_Click(object sender, RoutedEventArgs e) =>
            _historyPanelActions?.OpenSupportBundleFolder(sender, e);

        private void CopyTechnicianBundleButton_Click(object sender, RoutedEventArgs e) =>
            _historyPanelActions?.CopySupportBundlePath(sender, e);

        private sealed partial class HistoryPanelActions
        {
            internal void OpenOlderPackageFolder(
                object sender,
                RoutedEventArgs e)
            {
                // Without a selection the status line asks for one instead of launching anything.
                if (olderPicker.SelectedItem is not CandidateDecisionHistoryEntry olderEntry)
                {
                    selectedStatus.Text = "Choose an older package first.";
                    return;
                }

                try
                {
                    // Checking first turns a moved or deleted package into a clear status message
                    // that names the missing path, instead of a shell error.
                    if (!Directory.Exists(olderEntry.FolderPath))
                    {
                        throw new DirectoryNotFoundException(
                            $"Package folder does not exist: {olderEntry.FolderPath}");
                    }

                    // A folder path cannot be started as a program, so UseShellExecute hands it to
                    // the shell, which opens it with its default handler such as File Explorer on
                    // Windows; .NET defaults this flag to false.
                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = olderEntry.FolderPath,
                            UseShellExecute = true,
                        });
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Could not open package folder: {exception.Message}";
                }
            }

            internal void OpenNewerPackageFolder(
                object sender,
                RoutedEventArgs e)
            {
                // Same steps as OpenOlderPackageFolder, applied to the newer picker.
                if (newerPicker.SelectedItem is not CandidateDecisionHistoryEntry newerEntry)
                {
                    selectedStatus.Text = "Choose a newer package first.";
                    return;
                }

                try
                {
                    if (!Directory.Exists(newerEntry.FolderPath))
                    {
                        throw new DirectoryNotFoundException(
                            $"Package folder does not exist: {newerEntry.FolderPath}");
                    }

                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = newerEntry.FolderPath,
                            UseShellExecute = true,
                        });
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Could not open package folder: {exception.Message}";
                }
            }

            internal void OpenComparisonsFolder(
                object sender,
                RoutedEventArgs e)
            {
                try
                {
                    string comparisonFolderPath =
                        page._candidateDecisionHistoryService.ComparisonFolderPath;

                    // Created on demand so the button works before any comparison has been saved.
                    if (!Directory.Exists(comparisonFolderPath))
                    {
                        Directory.CreateDirectory(comparisonFolderPath);
                    }

                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = comparisonFolderPath,
                            UseShellExecute = true,
                        });
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Could not open comparisons folder: {exception.Message}";
                }
            }

            internal void CompareSelectedPackages(
                object sender,
                RoutedEventArgs e)
            {
                // Returns silently without an assessment, because CompareSelected needs the
                // assessed result.
                if (page._lastResult is null)
                {
                    return;
                }

                if (olderPicker.SelectedItem is not CandidateDecisionHistoryEntry olderEntry
                    || newerPicker.SelectedItem is not CandidateDecisionHistoryEntry newerEntry)
                {
                    selectedStatus.Text = "Choose two packages before comparing.";
                    return;
                }

                // Package IDs are compared ordinally ignoring case, so two IDs that differ only in
                // letter case count as the same package.
                if (string.Equals(
                        olderEntry.Package.PackageId,
                        newerEntry.Package.PackageId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    selectedStatus.Text = "Choose two different packages.";
                    return;
                }

                try
                {
                    // Besides the summary, integrity states, warnings and change list shown below,
                    // the result carries the path of the report the service saved.
                    CandidateDecisionHistoryComparison comparison =
                        page._candidateDecisionHistoryService.CompareSelected(
                            page._lastResult,
                            item,
                            olderEntry,
                            newerEntry,
                            history.Count);

                    selectedStatus.Text =
                        $"{comparison.Summary} Older integrity: {comparison.OlderIntegrityStatus}. Newer integrity: {comparison.NewerIntegrityStatus}.";

                    // Cleared only after a successful comparison; on failure the earlier changes
                    // stay visible under the error message.
                    changesPanel.Children.Clear();

                    // Warnings are joined into one line above the change list so they are read
                    // first.
                    if (comparison.ImportantWarnings.Count > 0)
                    {
                        changesPanel.Children.Add(
                            new TextBlock
                            {
                                Text = "Important: " + string.Join(" | ", comparison.ImportantWarnings),
                                TextWrapping = TextWrapping.Wrap,
                            });
                    }

                    if (comparison.Changes.Count == 0)
                    {
                        changesPanel.Children.Add(
                            new TextBlock
                            {
                                Text = "No recorded changes were detected.",
                                TextWrapping = TextWrapping.Wrap,
                            });
                    }
                    else
                    {
                        // At most 20 changes are listed. With 27 changes, the first 20 appear and
                        // a closing line says 7 more are in the saved report.
                        foreach (CandidateDecisionHistoryChange change in comparison.Changes.Take(20))
                        {
                            changesPanel.Children.Add(
                                new TextBlock
                                {
                                    Text = change.DisplayText,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 3, 0, 3),
                                });
                        }

                        if (comparison.Changes.Count > 20)
                        {
                            changesPanel.Children.Add(
                                new TextBlock
                                {
                                    Text = $"{comparison.Changes.Count - 20} additional change(s) are saved in the comparison report.",
                                    TextWrapping = TextWrapping.Wrap,
                                });
                        }
                    }

                    // The report path is added last in every successful case, including when no
                    // changes were found.
                    changesPanel.Children.Add(
                        new TextBlock
                        {
                            Text = $"Saved report: {comparison.TextPath}",
                            TextWrapping = TextWrapping.Wrap,
                        });
                }
                catch (Exception exception)
                {
                    selectedStatus.Text = $"Comparison failed: {exception.Message}";
                }
            }

            internal void OpenSupportBundleFolder(
                object sender,
                RoutedEventArgs e)
            {
                try
                {
                    // Both checks are needed: the field is empty until an export succeeds, and the
                    // folder may have been removed since.
                    if (string.IsNullOrWhiteSpace(latestBundleOutputFolder)
                        || !Directory.Exists(latestBundleOutputFolder))
                    {
                        selectedStatus.Text =
                            "No exported technician bundle folder is available yet.";
                        return;
                    }

                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = latestBundleOutputFolder,
                            UseShellExecute = true,
                        });
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Could not open support bundle folder: {exception.Message}";
                }
            }

            internal void CopySupportBundlePath(
                object sender,
                RoutedEventArgs e)
            {
                try
                {
                    // Only emptiness is checked; the ZIP is not checked for existence before its
                    // path is copied.
                    if (string.IsNullOrWhiteSpace(latestBundleZipPath))
                    {
                        selectedStatus.Text =
                            "No exported technician bundle path is available yet.";
                        return;
                    }

                    // The clipboard takes a DataPackage, so the path is wrapped as its text
                    // content.
                    DataPackage dataPackage = new();
                    dataPackage.SetText(latestBundleZipPath);
                    Clipboard.SetContent(dataPackage);
                    // Flush keeps the copied text on the clipboard after the app closes.
                    Clipboard.Flush();

                    selectedStatus.Text =
                        $"Technician bundle path copied: {latestBundleZipPath}";
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Could not copy technician bundle path: {exception.Message}";
                }
            }

            /// <summary>
            /// Runs as async void from a click handler, so every failure has to be caught here; the
            /// try block covers the awaited export.
            /// </summary>
            internal async void ExportTechnicianBundle(
                object sender,
                RoutedEventArgs e)
            {
                if (page._lastResult is null)
                {
                    return;
                }

                // Same selection and same-package checks as CompareSelectedPackages, with
                // export-specific messages.
                if (olderPicker.SelectedItem is not CandidateDecisionHistoryEntry olderEntry
                    || newerPicker.SelectedItem is not CandidateDecisionHistoryEntry newerEntry)
                {
                    selectedStatus.Text =
                        "Choose two packages before exporting a technician bundle.";
                    return;
                }

                if (string.Equals(
                        olderEntry.Package.PackageId,
                        newerEntry.Package.PackageId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    selectedStatus.Text =
                        "Choose two different packages before exporting a technician bundle.";
                    return;
                }

                // Disabling the button while the export is awaited stops repeated clicks from
                // starting overlapping exports; its original content is kept so it can be
                // restored.
                exportTechnicianBundleButton.IsEnabled = false;
                object originalBundleButtonContent = exportTechnicianBundleButton.Content;
                exportTechnicianBundleButton.Content = "Creating Bundle...";

                try
                {
                    CandidateTechnicianSupportBundleResult bundleResult =
                        await page._candidateTechnicianSupportBundleService.ExportAsync(
                            page._lastResult,
                            item,
                            olderEntry,
                            newerEntry);

                    // Stored so the open-folder and copy-path buttons, made visible here, act on
                    // this latest export.
                    latestBundleZipPath = bundleResult.ZipPath;
                    latestBundleOutputFolder = bundleResult.OutputFolder;
                    openSupportBundleFolderButton.Visibility = Visibility.Visible;
                    copySupportBundlePathButton.Visibility = Visibility.Visible;

                    // The status lists the case ID, integrity states, counts, ZIP hash and saved
                    // path on separate lines.
                    selectedStatus.Text =
                        $"Technician bundle created successfully.{Environment.NewLine}"
                        + $"Case ID: {bundleResult.CaseId}{Environment.NewLine}"
                        + $"Older integrity: {bundleResult.OlderIntegrityStatus} • Newer integrity: {bundleResult.NewerIntegrityStatus}{Environment.NewLine}"
                        + $"Files: {bundleResult.FileCount} • Redacted logs: {bundleResult.DiagnosticLogCount} • Comparison changes: {bundleResult.ComparisonChangeCount}{Environment.NewLine}"
                        + $"ZIP SHA-256: {bundleResult.ZipSha256}{Environment.NewLine}"
                        + $"Saved ZIP: {bundleResult.ZipPath}{Environment.NewLine}"
                        + "Credentials, authentication tokens, passwords, API secrets, browser data, and unrelated personal files were not read for this bundle.";
                }
                catch (Exception exception)
                {
                    selectedStatus.Text =
                        $"Technician bundle export failed: {exception.Message}";
                }
                finally
                {
                    // Restores the button whether the export succeeded or failed, reapplying the
                    // two-package rule instead of simply re-enabling it.
                    exportTechnicianBundleButton.Content = originalBundleButtonContent;
                    exportTechnicianBundleButton.IsEnabled = history.Count >= 2;
                }
            }
        }

        private async void ArchiveDiscoveryListButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Archiving needs a current assessment result; without one the click does nothing.
            if (_lastResult is null)
            {
                return;
            }

            // A WinUI ContentDialog needs the page's XamlRoot to be shown; making Close the
            // default button means Enter cancels instead of archiving.
            ContentDialog confirmationDialog = new()
            {
                XamlRoot = XamlRoot,
                Title = "Archive current discovery results?",
                Content = "GalnoNor will save the current discovery list to a local JSON archive and clear it from this page. Controlled Candidate Matching review history is not deleted.",
                PrimaryButtonText = "Archive & Clear",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };

            ContentDialogResult dialogResult = await confirmationDialog.ShowAsync();
            // Anything but the primary button, including dismissing the dialog, leaves the list
            // untouched.
            if (dialogResult != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // The service writes the archive and returns its path, which the success message
                // shows.
                string archivePath =
                    _candidateDiscoveryService.ArchiveAndClearCurrent(_lastResult);

                // Redraws the discovery list from _lastResult after the service call so the page
                // matches the archived and cleared state.
                RenderCandidateDiscovery(_lastResult);
                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
                AdvisorStatusInfoBar.Title = "Discovery results archived";
                AdvisorStatusInfoBar.Message =
                    $"Current discovery results were archived locally and cleared from the list. Candidate-review history was retained. Archive: {archivePath}";
                AdvisorStatusInfoBar.IsOpen = true;
            }
            catch (Exception exception)
            {
                // Failures go through the page's shared discovery error display.
                ShowCandidateDiscoveryError(exception.Message);
            }
        }

        private void OpenArchiveFolderButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                string archiveFolderPath =
                    _candidateDiscoveryService.ArchiveFolderPath;

                // Created on demand so the folder can be opened before any archive exists.
                if (!Directory.Exists(archiveFolderPath))
                {
                    Directory.CreateDirectory(archiveFolderPath);
                }

                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = archiveFolderPath,
                        UseShellExecute = true,
                    });
            }
            catch (Exception exception)
            {
                // Errors are shown in the page's status InfoBar, since this handler has no
                // history-panel status line.
                AdvisorStatusInfoBar.Severity = InfoBarSeverity.Error;
                AdvisorStatusInfoBar.Title = "Could not open archive folder";
                AdvisorStatusInfoBar.Message = exception.Message;
                AdvisorStatusInfoBar.IsOpen = true;
            }
        }

        private void ToggleArchiveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            bool isOpening = ArchiveContentPanel.Visibility
                != Visibility.Visible;

            if (isOpening)
            {
                // The summary and list are rebuilt on every opening, so archives made since the
                // last opening appear.
                ArchiveSummaryTextBlock.Text = BuildArchiveSummary();
                ArchiveListView.ItemsSource =
                    _candidateDiscoveryService.GetArchivedSnapshots();
            }

            ArchiveContentPanel.Visibility = isOpening
                ? Visibility.Visible
                : Visibility.Collapsed;
            ArchiveToggleTextBlock.Text = isOpening ? "▴" : "▾";
        }

        private string BuildArchiveSummary()
        {
            int archiveCount =
                _candidateDiscoveryService.ArchivedSnapshotCount;

            string folderPath =
                _candidateDiscoveryService.ArchiveFolderPath;

            // The wording switches when no archives exist; both messages include the folder path
            // so the user knows where files are saved.
            return archiveCount == 0
                ? $"No discovery lists have been archived yet. Archive files are saved locally in {folderPath}."
                : $"GalnoNor has archived {archiveCount} discovery result(s). Each archive is a local JSON snapshot saved in {folderPath}.";
        }
    }
}
