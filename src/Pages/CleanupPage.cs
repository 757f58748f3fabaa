/*
 * Runs the cleanup page: it scans temporary and cache locations through a cleanup service, shows
 * the results as selectable categories, and after a confirmation dialog cleans the chosen
 * categories and rescans. The handlers share a few pieces of state. The category list is replaced
 * on every scan and then edited in place by the selection handlers. A busy flag blocks re-entry
 * while work runs, a has-scanned flag gates the cleaning and selection buttons, and a set of
 * blocked category ids survives rescans. Entitlement checks in several places keep the Recycle Bin
 * category unselected without full Advanced Cleanup access. Each cleanup run is wrapped in a
 * verification session that is started, recorded, completed or failed around the clean and its
 * follow-up rescan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class CleanupPage : Page
{
    /// <summary>
    /// Each page gets its own cleanup service instance, while the subscription, entitlement and
    /// telemetry services are shared instances.
    /// </summary>
    private readonly CleanupService _cleanupService = new();
    private readonly SubscriptionService _subscriptionService =
        SubscriptionService.Instance;
    private readonly FeatureEntitlementService _entitlementService =
        FeatureEntitlementService.Instance;
    private readonly GalnoNorTelemetryService _telemetryService =
        GalnoNorTelemetryService.Instance;
    private readonly CleanupVerifiedOptimizationAdapterService _cleanupVerificationAdapter = new();
    private readonly VerifiedOptimizationSessionCoordinator _verificationCoordinator = new();
    private readonly VerifiedOptimizationHistoryService _verificationHistoryService = new();
    /// <summary>
    /// Holds the latest scan's categories and is replaced wholesale by each scan. Selection
    /// handlers change the items' IsSelected flags in place, and the ListView is rebound from this
    /// same list.
    /// </summary>
    private List<CleanupCategoryResult> _categories = new();
    /// <summary>
    /// Ids of categories that had skipped files in the last cleanup. It is case-insensitive to
    /// match the id lookup in the checkbox handler. It is cleared only by a manual scan and pruned
    /// when a category scans with nothing eligible.
    /// </summary>
    private readonly HashSet<string> _temporarilyBlockedCategoryIds = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures the upgrade-shown telemetry event is sent at most once per page instance, however
    /// often the entitlements are re-rendered.
    /// </summary>
    private bool _cleanupUpgradePromptTracked;
    /// <summary>
    /// Handlers that check this flag ignore events raised before InitializeComponent has returned.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// Re-entry guard set while a scan or cleanup runs. Every button handler returns early while it
    /// is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true after the first successful scan and is never reset. It gates cleaning,
    /// selection buttons and the "Not Scanned" summary text.
    /// </summary>
    private bool _hasScanned;

    public CleanupPage()
    {
        this.InitializeComponent();
        _pageReady = true;
    }

    private async void CleanupPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The subscription state is initialised before the entitlements are rendered, so the
        // labels and the prompt card reflect the current plan.
        await _subscriptionService.InitializeAsync();
        RenderCleanupEntitlements();
        UpdatePersistentSummary();

        // Loaded can run again when the page is shown again. This check means the automatic scan
        // happens only until one scan has succeeded.
        if (!_hasScanned)
            await ScanCleanupAsync();
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual scan clears the temporary blocks, so categories that had skipped files become
        // selectable again if they still hold eligible items.
        await ScanCleanupAsync(resetTemporaryBlocks: true);
    }

    /// <summary>
    /// When preserveResultInfoBar is true (the rescan after a cleanup), the cleanup result bar and
    /// page status are left untouched instead of being replaced by scan messages. The method
    /// returns immediately while busy, which is why the cleanup path clears the busy flag before
    /// rescanning.
    /// </summary>
    private async Task ScanCleanupAsync(
        bool preserveResultInfoBar = false,
        bool resetTemporaryBlocks = false)
    {
        if (_busy)
            return;

        _busy = true;
        SetBusyState(true);

        if (!preserveResultInfoBar)
        {
            PageOperationStatus.ShowBusy(
                "Scanning Cleanup",
                "Scanning approved temporary and cache locations.");
        }

        // Clearing happens before the scan so that ApplyTemporaryBlocks below sees an empty set
        // and unblocks every category.
        if (resetTemporaryBlocks)
            _temporarilyBlockedCategoryIds.Clear();

        if (!preserveResultInfoBar)
            CleanupResultInfoBar.IsOpen = false;

        try
        {
            // The Progress instance is created on the UI thread, so it posts each reported message
            // back to that thread's context and the text blocks can be updated directly.
            IProgress<string> progress = new Progress<string>(message =>
            {
                CleanupStatusText.Text = message;

                if (!preserveResultInfoBar)
                {
                    PageOperationStatus.ShowBusy(
                        "Scanning Cleanup",
                        message);
                }
            });

            CleanupScanResult scan =
                await _cleanupService.ScanAsync(progress);

            // Order matters here: blocks and subscription rules may deselect rows, so both run
            // before the list is rebound and the summary is totalled. That way the view shows the
            // final flags.
            _categories = scan.Categories;
            ApplyTemporaryBlocks();
            ApplySubscriptionCategoryPresentation();
            _hasScanned = true;
            RefreshCategoryList();
            UpdateSummary();

            // For example, a 2.345 s scan with 1 eligible file reads "Scan completed in 2.3s • … •
            // 1 file/item." With 3 files it ends in "file/items".
            ScanSummaryText.Text =
                $"Scan completed in {scan.Duration.TotalSeconds:0.0}s • " +
                $"{CleanupService.FormatBytes(scan.TotalEligibleBytes)} eligible • " +
                $"{scan.TotalEligibleFiles} file/item" +
                $"{(scan.TotalEligibleFiles == 1 ? "" : "s")}.";

            CleanupStatusText.Text =
                $"Last scanned: {scan.ScannedAt:t}";

            if (!preserveResultInfoBar)
            {
                PageOperationStatus.ShowSuccess(
                    "Cleanup scan complete",
                    $"{CleanupService.FormatBytes(scan.TotalEligibleBytes)} " +
                    $"eligible across {scan.TotalEligibleFiles} file/item" +
                    $"{(scan.TotalEligibleFiles == 1 ? "" : "s")}.");
            }
        }
        catch (Exception ex)
        {
            // On failure the previous categories and has-scanned flag are kept. A failed first
            // scan therefore leaves the cleaning and selection buttons disabled.
            PageOperationStatus.ShowError(
                "Cleanup scan failed",
                ex.Message);

            CleanupStatusText.Text =
                "Cleanup scan failed: " + ex.Message;
        }
        finally
        {
            _busy = false;
            // SetBusyState(false) calls UpdateSummary, which recomputes which selection-dependent
            // buttons may be enabled.
            SetBusyState(false);
        }
    }

    private async void CleanSelectedButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy || !_hasScanned)
            return;

        // Only selected categories that still have eligible items are cleaned. Temporarily blocked
        // categories were already deselected when the scan was applied.
        List<CleanupCategoryResult> selected = _categories
            .Where(category =>
                category.IsSelected &&
                category.HasEligibleItems)
            .ToList();

        if (selected.Count == 0)
        {
            CleanupStatusText.Text =
                "Select at least one cleanup category with eligible files.";
            return;
        }

        bool hasRecycleBinSelection = selected.Any(category =>
            category.IsRecycleBin);

        // Without Advanced Cleanup access, the whole clean is cancelled, not just the Recycle Bin
        // row. The row is deselected and the upgrade dialog shown, so the user must click again to
        // clean the remaining selection.
        if (hasRecycleBinSelection &&
            !_entitlementService.HasFullAccess(GalnoNorFeature.AdvancedCleanup))
        {
            foreach (CleanupCategoryResult recycleBin in selected.Where(category =>
                         category.IsRecycleBin))
            {
                recycleBin.IsSelected = false;
            }

            RefreshCategoryList();
            UpdateSummary();

            await ShowAdvancedCleanupUpgradeDialogAsync();
            return;
        }

        // The estimate sums scan-time sizes, with negative values clamped to zero. For example,
        // 300 MB and 120 MB selected gives 420 MB estimated.
        long distinctBytes = selected.Sum(category =>
            Math.Max(0, category.BytesFound));

        bool recycleBinPermanentWarning = selected.Any(category =>
            category.IsRecycleBin);

        StackPanel content = new()
        {
            Spacing = 8
        };

        // The plural is built from a shared stem: 1 gives "1 category", 2 gives "2 categories".
        content.Children.Add(new TextBlock
        {
            Text =
                $"{selected.Count} categor" +
                $"{(selected.Count == 1 ? "y" : "ies")} selected • " +
                $"{CleanupService.FormatBytes(distinctBytes)} estimated",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "GalnoNor will only remove the exact files found during " +
                "the scan if they are still unchanged and still inside " +
                "approved cleanup locations. Locked, active, changed, or " +
                "inaccessible files will be skipped.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap
        });

        // The Recycle Bin warning is added only when that category is in the selection, because
        // its removal is permanent.
        if (recycleBinPermanentWarning)
        {
            content.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Recycle Bin selected",
                Message =
                    "Emptying the Recycle Bin permanently removes those " +
                    "files. GalnoNor cannot restore them."
            });
        }

        // With no default button, the destructive primary action is not the accented choice.
        ContentDialog confirm = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "Clean selected items?",
            Content = content,
            PrimaryButtonText = "Clean Selected",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None
        };
        ApplyGalnoNorDialogBranding(confirm);

        // Any result other than the primary button, including Cancel or dismissal, ends the
        // handler without cleaning.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        await RunCleanupAsync(selected);
    }

    private async Task RunCleanupAsync(
        List<CleanupCategoryResult> selected)
    {
        // The busy flag is set here because the caller only checked it. The confirmation dialog
        // was awaited in between.
        _busy = true;
        SetBusyState(true);
        PageOperationStatus.ShowBusy(
            "Cleaning selected items",
            "GalnoNor is validating the selected scan snapshot before removing eligible items.");
        CleanupResultInfoBar.IsOpen = false;

        // Verification starts before cleaning so its "before" metrics describe the uncleaned
        // state. A null session means verification could not start, and cleanup proceeds without
        // it.
        VerifiedOptimizationSession? verificationSession =
            await TryStartCleanupVerificationAsync(selected);

        try
        {
            IProgress<string> progress = new Progress<string>(message =>
            {
                CleanupStatusText.Text = message;
                PageOperationStatus.ShowBusy(
                    "Cleaning selected items",
                    message);
            });

            CleanupExecutionResult result =
                await _cleanupService.CleanAsync(selected, progress);

            // Free space and total reclaimed are refreshed right after cleaning, before the
            // rescan.
            UpdatePersistentSummary();

            // The shared latest result is cleared only when bytes were reclaimed or files deleted.
            // A run that removed nothing leaves it as it was.
            if (result.ReclaimedBytes > 0 || result.FilesDeleted > 0)
            {
                ScanState.LatestResult = null;
            }

            // Every category that skipped any file is blocked. The follow-up rescan applies the
            // block through ApplyTemporaryBlocks, which deselects those rows.
            foreach (CleanupCategoryExecutionResult categoryResult in
                     result.CategoryResults)
            {
                if (categoryResult.FilesSkipped > 0)
                    _temporarilyBlockedCategoryIds.Add(categoryResult.CategoryId);
            }

            // For example, 0 bytes reclaimed, 0 deleted and 3 skipped makes both flags true, and
            // the title takes the "Nothing removed" branch. Errors with no skips set only
            // hasSkippedFiles.
            bool noSpaceRecovered =
                result.ReclaimedBytes == 0 &&
                result.FilesDeleted == 0 &&
                result.FilesSkipped > 0;

            bool hasSkippedFiles =
                result.Errors.Count > 0 ||
                result.FilesSkipped > 0;

            CleanupResultInfoBar.Severity =
                noSpaceRecovered || hasSkippedFiles
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Success;

            CleanupResultInfoBar.Title =
                noSpaceRecovered
                    ? "Nothing removed — files were skipped"
                    : hasSkippedFiles
                    ? "Cleanup completed with skipped items"
                    : "Cleanup complete";

            // Skip detail and retry guidance are added only when files were skipped. Errors alone
            // give a warning severity but no skip text.
            string skipSummary =
                result.FilesSkipped > 0
                    ? " • " + result.SkipSummary
                    : string.Empty;

            string recoveryGuidance =
                result.FilesSkipped > 0
                    ? " • Skipped categories were left unselected. " +
                      "Close related apps or restart Windows, then click " +
                      "Scan Cleanup to retry."
                    : string.Empty;

            // For example, 1 file removed and none skipped gives "<reclaimed> reclaimed • 1
            // file/item removed • 0 skipped • <free> now free." The free space is read fresh at
            // this point.
            CleanupResultInfoBar.Message =
                $"{CleanupService.FormatBytes(result.ReclaimedBytes)} reclaimed • " +
                $"{result.FilesDeleted} file/item" +
                $"{(result.FilesDeleted == 1 ? "" : "s")} removed • " +
                $"{result.FilesSkipped} skipped" +
                $"{skipSummary} • " +
                $"{CleanupService.FormatBytes(CleanupService.GetSystemDriveFreeBytes())} now free." +
                recoveryGuidance;

            CleanupResultInfoBar.IsOpen = true;

            // The page status mirrors the info bar, using the informational style for warning
            // outcomes and the success style otherwise.
            if (noSpaceRecovered || hasSkippedFiles)
            {
                PageOperationStatus.ShowInfo(
                    CleanupResultInfoBar.Title,
                    CleanupResultInfoBar.Message);
            }
            else
            {
                PageOperationStatus.ShowSuccess(
                    CleanupResultInfoBar.Title,
                    CleanupResultInfoBar.Message);
            }

            CleanupStatusText.Text =
                $"Cleanup completed in {result.Duration.TotalSeconds:0.0}s.";

            // The action result is recorded before the busy flag is cleared. The flag must be
            // cleared before the rescan, because ScanCleanupAsync returns at once while busy.
            await RecordCleanupActionResultAsync(verificationSession, result);
            _busy = false;
            SetBusyState(false);

            await ScanCleanupAsync(preserveResultInfoBar: true);
            // Completion runs after the rescan, so the after metrics use the post-cleanup
            // categories now held in the list. It also replaces the status text with duration plus
            // the verification outcome.
            await CompleteCleanupVerificationAsync(verificationSession, result);
        }
        catch (Exception ex)
        {
            // The session is marked failed before the error is shown. The exception is not
            // rethrown, so the async void caller never sees it.
            await FailCleanupVerificationAsync(verificationSession, ex);
            PageOperationStatus.ShowError(
                "Cleanup failed",
                ex.Message);

            CleanupStatusText.Text =
                "Cleanup failed: " + ex.Message;
        }
        finally
        {
            // Only the exception path reaches here with the flag still set. On success it was
            // already cleared before the rescan, and the rescan cleared its own.
            if (_busy)
            {
                _busy = false;
                SetBusyState(false);
            }
        }
    }

    /// <summary>
    /// Creates the session, captures the before metrics, marks the action started and persists it,
    /// in that order. Any failure returns null, and each later verification method then does
    /// nothing.
    /// </summary>
    private async Task<VerifiedOptimizationSession?> TryStartCleanupVerificationAsync(
        IReadOnlyList<CleanupCategoryResult> selected)
    {
        try
        {
            VerifiedOptimizationSession session =
                _cleanupVerificationAdapter.CreateSession(
                    _verificationCoordinator,
                    selected);

            _verificationCoordinator.CaptureBefore(
                session,
                _cleanupVerificationAdapter.CaptureBeforeMetrics(selected));

            _verificationCoordinator.MarkActionStarted(session);

            await _verificationHistoryService.SaveOrUpdateAsync(session);
            return session;
        }
        catch
        {
            return null;
        }
    }

    private async Task RecordCleanupActionResultAsync(
        VerifiedOptimizationSession? session,
        CleanupExecutionResult result)
    {
        if (session is null)
            return;

        try
        {
            // The cleanup's completion time, in round-trip ISO 8601 form, becomes the session's
            // source history id.
            session.SourceHistoryId = result.CompletedAt.ToString("O");

            // Whether the action counts as successful is decided by the adapter from the execution
            // result, not by the page's warning flags.
            bool successfulForVerification =
                _cleanupVerificationAdapter.WasCleanupActionSuccessful(result);

            _verificationCoordinator.RecordActionResult(
                session,
                successfulForVerification,
                _cleanupVerificationAdapter.BuildActionResultSummary(result),
                _cleanupVerificationAdapter.BuildActionResultDetail(result));

            await _verificationHistoryService.SaveOrUpdateAsync(session);
        }
        catch
        {
        }
    }

    private async Task CompleteCleanupVerificationAsync(
        VerifiedOptimizationSession? session,
        CleanupExecutionResult result)
    {
        // A session already in the Failed state is not verified or overwritten.
        if (session is null || session.State == VerifiedOptimizationState.Failed)
            return;

        try
        {
            // The after metrics combine the execution result with the rescanned category list,
            // using the adapter's comparison rules.
            IReadOnlyList<VerificationMetricSnapshot> after =
                _cleanupVerificationAdapter.CaptureAfterMetrics(
                    result,
                    _categories);

            _verificationCoordinator.CaptureAfterAndVerify(
                session,
                after,
                _cleanupVerificationAdapter.BuildComparisonRules());

            await _verificationHistoryService.SaveOrUpdateAsync(session);

            CleanupStatusText.Text =
                $"Cleanup completed in {result.Duration.TotalSeconds:0.0}s • {BuildCleanupVerificationStatusText(session)}";
        }
        catch
        {
        }
    }

    private async Task FailCleanupVerificationAsync(
        VerifiedOptimizationSession? session,
        Exception exception)
    {
        // Terminal sessions, already completed or failed, are left unchanged.
        if (session is null || session.IsTerminal)
            return;

        try
        {
            _verificationCoordinator.Fail(
                session,
                "Cleanup action or verification did not complete.",
                exception.Message);

            await _verificationHistoryService.SaveOrUpdateAsync(session);
        }
        catch
        {
        }
    }

    private static string BuildCleanupVerificationStatusText(
        VerifiedOptimizationSession session)
    {
        // Produces "<outcome> — <detail>" from the shared presentation service, shown after the
        // cleanup duration in the status line.
        return VerificationPresentationService.CustomerOutcome(
                   session.OverallOutcome,
                   session.State) +
               " — " +
               VerificationPresentationService.CustomerDetail(session);
    }

    private async void AdvancedCleanupButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
            return;

        // The flow is: check entitlement, scan if needed, find the Recycle Bin, confirm, then
        // select it. No files are removed in this handler.
        FeatureEntitlement entitlement = _entitlementService.Evaluate(
            GalnoNorFeature.AdvancedCleanup);

        if (!entitlement.HasFullAccess)
        {
            await ShowAdvancedCleanupUpgradeDialogAsync();
            return;
        }

        if (!_hasScanned)
        {
            await ScanCleanupAsync();

            // If the scan failed, the has-scanned flag is still false, so the handler stops
            // quietly. The scan has already shown its error.
            if (!_hasScanned)
                return;
        }

        CleanupCategoryResult? recycleBin = _categories.FirstOrDefault(category =>
            category.IsRecycleBin);

        // A missing Recycle Bin category, or one without eligible items, leads to an informational
        // dialog instead of the review dialog.
        if (recycleBin is null || !recycleBin.HasEligibleItems)
        {
            await ShowAdvancedCleanupNothingToReviewDialogAsync();
            return;
        }

        StackPanel content = new()
        {
            Spacing = 10
        };

        content.Children.Add(new TextBlock
        {
            Text = "Advanced Cleanup is unlocked for your plan.",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "The current Advanced Cleanup workflow adds optional cleanup " +
                "sources that GalnoNor never selects automatically. The first " +
                "advanced source is the Windows Recycle Bin.",
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = (Microsoft.UI.Xaml.Media.Brush)
                Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = "RECYCLE BIN",
                        FontSize = 11,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                            Windows.UI.Color.FromArgb(255, 0, 210, 255))
                    },
                    new TextBlock
                    {
                        Text = recycleBin.SizeText,
                        FontSize = 20,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                    },
                    new TextBlock
                    {
                        Text = $"{recycleBin.FileCountText} currently detected",
                        FontSize = 12,
                        Opacity = 0.65
                    }
                }
            }
        });

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Review before cleaning",
            Message =
                "Emptying the Recycle Bin permanently removes its contents. " +
                "GalnoNor will only add it to your current review selection. " +
                "Nothing is removed until you separately click Clean Selected " +
                "and confirm the cleanup."
        });

        ContentDialog confirm = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "Advanced Cleanup",
            Content = content,
            PrimaryButtonText = "Add to Review",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None
        };
        ApplyGalnoNorDialogBranding(confirm);

        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Only the selection changes. Deletion still requires Clean Selected and its own
        // confirmation, which repeats the permanent-removal warning.
        recycleBin.IsSelected = true;
        RefreshCategoryList();
        UpdateSummary();

        CleanupResultInfoBar.Severity = InfoBarSeverity.Informational;
        CleanupResultInfoBar.Title = "Advanced Cleanup added to review";
        CleanupResultInfoBar.Message =
            $"{recycleBin.SizeText} in the Recycle Bin was added to the " +
            "current selection. Review the Recycle Bin row, then click " +
            "Clean Selected if you want to continue.";
        CleanupResultInfoBar.IsOpen = true;
    }

    private async Task ShowAdvancedCleanupUpgradeDialogAsync()
    {
        // The entitlement is evaluated again here, so its upgrade message reflects the current
        // subscription state.
        FeatureEntitlement entitlement =
            _entitlementService.Evaluate(GalnoNorFeature.AdvancedCleanup);

        StackPanel content = new()
        {
            Spacing = 10
        };

        content.Children.Add(new TextBlock
        {
            Text = "Advanced Cleanup is available with GalnoNor Plus.",
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "GalnoNor Free keeps the core safe-cleanup workflow available. " +
                "Plus and Pro unlock Advanced Cleanup for additional optional " +
                "cleanup sources and expanded cleanup controls.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "PLUS feature",
            Message =
                "The current Advanced Cleanup workflow includes optional " +
                "Recycle Bin review. GalnoNor never empties it automatically " +
                "and still requires your confirmation before removal."
        });

        content.Children.Add(new TextBlock
        {
            Text = entitlement.UpgradeMessage,
            FontSize = 12,
            Opacity = 0.64,
            TextWrapping = TextWrapping.Wrap
        });

        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "Advanced Cleanup • PLUS",
            Content = content,
            PrimaryButtonText = "View Plans",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.None
        };
        ApplyGalnoNorDialogBranding(dialog);

        // Navigation happens only on the primary button. The null-conditional skips it when the
        // page has no hosting frame.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            Frame?.Navigate(typeof(UpgradePage));
    }

    private Task ShowAdvancedCleanupNothingToReviewDialogAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "Advanced Cleanup",
            Content = new TextBlock
            {
                Text =
                    "Advanced Cleanup is unlocked. The Recycle Bin does not " +
                    "currently contain any reviewable items, so there is nothing " +
                    "additional to add to the cleanup selection right now.",
                TextWrapping = TextWrapping.Wrap
            },
            CloseButtonText = "Close"
        };
        ApplyGalnoNorDialogBranding(dialog);

        // AsTask converts the WinRT async operation so callers can await the dialog closing like
        // any Task.
        return dialog.ShowAsync().AsTask();
    }

    private async void HistoryButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
            return;

        // History is requested with a limit of 50. The total shown below comes from a separate
        // call and is not summed from these entries.
        List<CleanupHistoryEntry> history =
            _cleanupService.GetCleanupHistory(50);

        StackPanel content = new()
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 20, 20)
        };

        content.Children.Add(new TextBlock
        {
            Text = "Cleanup History",
            FontSize = 22,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "Total reclaimed by recorded GalnoNor cleanups: " +
                CleanupService.FormatBytes(
                    _cleanupService.GetTotalReclaimedBytes()),
            FontSize = 13,
            Opacity = 0.72,
            TextWrapping = TextWrapping.Wrap
        });

        // An empty history gets a single informational bar instead of cards.
        if (history.Count == 0)
        {
            content.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "No cleanup history yet",
                Message = "Future cleanups will be recorded here."
            });
        }
        else
        {
            foreach (CleanupHistoryEntry item in history)
            {
                StackPanel row = new()
                {
                    Spacing = 5
                };

                row.Children.Add(new TextBlock
                {
                    Text =
                        $"{item.CompletedAt:g} — " +
                        $"{item.ReclaimedText} reclaimed",
                    FontWeight =
                        Microsoft.UI.Text.FontWeights.SemiBold
                });

                row.Children.Add(new TextBlock
                {
                    Text =
                        $"{item.FilesDeleted} removed • " +
                        $"{item.FilesSkipped} skipped • " +
                        $"{item.CategoriesReclaimed}/" +
                        $"{item.CategoriesAttempted} categories reclaimed space • " +
                        $"{item.FreeSpaceAfterText} free after cleanup",
                    FontSize = 12,
                    Opacity = 0.68,
                    TextWrapping = TextWrapping.Wrap
                });

                // The summary's skip line appears only when that cleanup skipped files.
                if (item.FilesSkipped > 0)
                {
                    row.Children.Add(new TextBlock
                    {
                        Text = item.SkipSummary,
                        FontSize = 11,
                        Opacity = 0.58,
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                if (item.Categories.Count > 0)
                {
                    foreach (CleanupHistoryCategoryEntry category in
                             item.Categories)
                    {
                        // Per-category lines add skipped counts and skip detail only for
                        // categories that skipped files. Others show just reclaimed and removed.
                        string line =
                            category.FilesSkipped > 0
                                ? $"{category.CategoryName}: " +
                                  $"{category.ReclaimedText} reclaimed • " +
                                  $"{category.FilesDeleted} removed • " +
                                  $"{category.FilesSkipped} skipped • " +
                                  $"{category.SkipSummary}"
                                : $"{category.CategoryName}: " +
                                  $"{category.ReclaimedText} reclaimed • " +
                                  $"{category.FilesDeleted} removed";

                        row.Children.Add(new TextBlock
                        {
                            Text = line,
                            FontSize = 11,
                            Opacity = 0.52,
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                }

                content.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = (Microsoft.UI.Xaml.Media.Brush)
                        Application.Current.Resources[
                            "CardBackgroundFillColorDefaultBrush"],
                    Child = row
                });
            }
        }

        // The scroll viewer caps the height at 600 so long histories scroll inside the dialog.
        ScrollViewer historyScrollViewer = new()
        {
            Content = content,
            Width = 760,
            MaxHeight = 600,
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto
        };

        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "GalnoNor Cleanup History",
            Content = historyScrollViewer,
            CloseButtonText = "Close",
            MinWidth = 800,
            MaxWidth = 840
        };
        ApplyGalnoNorDialogBranding(dialog);

        await dialog.ShowAsync();
    }

    private async void CategoryCheckBox_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Clicks are ignored before initialization or while busy. The list is also disabled while
        // busy.
        if (!_pageReady || _busy)
            return;

        // The checkbox Tag carries the category id string. Clicks from controls without one are
        // ignored.
        if (sender is not CheckBox checkBox ||
            checkBox.Tag is not string categoryId)
        {
            return;
        }

        CleanupCategoryResult? category = _categories.FirstOrDefault(item =>
            item.Id.Equals(categoryId, StringComparison.OrdinalIgnoreCase));

        // Non-selectable categories keep their model state, whatever the checkbox now shows.
        if (category is null || !category.IsSelectable)
            return;

        // Without Advanced Cleanup access, both the checkbox and the model are reverted before the
        // upgrade dialog is shown, so the row never stays selected.
        if (category.IsRecycleBin &&
            !_entitlementService.HasFullAccess(GalnoNorFeature.AdvancedCleanup))
        {
            checkBox.IsChecked = false;
            category.IsSelected = false;
            UpdateSummary();

            await ShowAdvancedCleanupUpgradeDialogAsync();
            return;
        }

        // The model follows the checkbox. An indeterminate (null) state counts as unselected.
        category.IsSelected = checkBox.IsChecked == true;
        UpdateSummary();
    }

    private void SelectRecommendedButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Sets the selection to exactly the recommended, selectable categories, which also
        // deselects everything else.
        foreach (CleanupCategoryResult category in _categories)
            category.IsSelected = category.IsRecommended && category.IsSelectable;

        RefreshCategoryList();
        UpdateSummary();
    }

    private void ClearSelectionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
            return;

        foreach (CleanupCategoryResult category in _categories)
            category.IsSelected = false;

        RefreshCategoryList();
        UpdateSummary();
    }

    /// <summary>
    /// Updates the Advanced Cleanup button text and tooltip for the current plan, re-applies the
    /// Recycle Bin presentation and the prompt card, and rebinds the list only once a scan exists.
    /// </summary>
    private void RenderCleanupEntitlements()
    {
        FeatureEntitlement entitlement = _entitlementService.Evaluate(
            GalnoNorFeature.AdvancedCleanup);

        AdvancedCleanupButton.Content = entitlement.HasFullAccess
            ? "Advanced Cleanup"
            : "Advanced Cleanup • PLUS";

        ToolTipService.SetToolTip(
            AdvancedCleanupButton,
            entitlement.HasFullAccess
                ? "Review optional Advanced Cleanup sources."
                : "Advanced Cleanup is available with GalnoNor Plus or Pro.");

        ApplySubscriptionCategoryPresentation();
        RenderCleanupUpgradePrompt();

        if (_hasScanned)
        {
            RefreshCategoryList();
            UpdateSummary();
        }
    }

    private void RenderCleanupUpgradePrompt()
    {
        FeatureEntitlement entitlement = _entitlementService.Evaluate(
            GalnoNorFeature.AdvancedCleanup);

        // The prompt card is shown only without full access. The shown event is tracked on the
        // first such render.
        CleanupUpgradePromptCard.Visibility =
            entitlement.HasFullAccess ? Visibility.Collapsed : Visibility.Visible;

        if (entitlement.HasFullAccess || _cleanupUpgradePromptTracked)
            return;

        TrackFeatureUpgradeEvent(
            "feature_upgrade_shown",
            "cleanup",
            "advanced_cleanup");
        _cleanupUpgradePromptTracked = true;
    }

    private void CleanupUpgradePromptButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        TrackFeatureUpgradeEvent(
            "feature_upgrade_clicked",
            "cleanup",
            "advanced_cleanup");
        Frame?.Navigate(typeof(UpgradePage), "cleanup");
    }

    private void TrackFeatureUpgradeEvent(
        string eventName,
        string surface,
        string feature)
    {
        // Tier and status are sent as lower-cased enum names, along with the surface, feature and
        // target plan properties.
        SubscriptionState subscription = _subscriptionService.CurrentState;
        _telemetryService.TrackAsync(
            eventName,
            subscription.Tier.ToString().ToLowerInvariant(),
            subscription.Status.ToString().ToLowerInvariant(),
            new Dictionary<string, object?>
            {
                ["surface"] = surface,
                ["feature"] = feature,
                ["target_plan"] = "plus"
            });
    }

    private void ApplySubscriptionCategoryPresentation()
    {
        // Before the first scan the list is empty, so there is nothing to relabel.
        if (_categories.Count == 0)
            return;

        bool advancedCleanup = _entitlementService.HasFullAccess(
            GalnoNorFeature.AdvancedCleanup);

        foreach (CleanupCategoryResult category in _categories.Where(
                     category => category.IsRecycleBin))
        {
            if (advancedCleanup)
            {
                // With access, the Recycle Bin is relabelled but its selection is left untouched,
                // so it is only selected by an explicit user action.
                category.SafetyLabel = "Review First";
                category.AccessNote =
                    "Advanced Cleanup • Not selected automatically. " +
                    "Emptying the Recycle Bin cannot be undone by GalnoNor.";
            }
            else
            {
                // Without access, the Recycle Bin is forced unselected on every scan and
                // entitlement render, while its size and count stay visible.
                category.IsSelected = false;
                category.SafetyLabel = "PLUS • Review";
                category.AccessNote =
                    "GalnoNor Plus required to empty the Recycle Bin from " +
                    "GalnoNor. Free users can still see the detected size " +
                    "and item count.";
            }
        }
    }

    private void ApplyTemporaryBlocks()
    {
        foreach (CleanupCategoryResult category in _categories)
        {
            // A category with nothing eligible is removed from the blocked set, so its block lifts
            // once it scans empty.
            if (!category.HasEligibleItems)
            {
                _temporarilyBlockedCategoryIds.Remove(category.Id);
                category.IsTemporarilyBlocked = false;
                category.TemporaryBlockReason = string.Empty;
                continue;
            }

            // For example, a category that skipped 2 files and now scans with 5 eligible files
            // stays blocked and deselected until a manual scan clears the set.
            if (_temporarilyBlockedCategoryIds.Contains(category.Id))
            {
                category.IsTemporarilyBlocked = true;
                category.IsSelected = false;
                category.TemporaryBlockReason =
                    "Files were skipped in the last cleanup attempt. " +
                    "Close related apps or restart Windows, then click " +
                    "Scan Cleanup to retry.";
            }
            else
            {
                category.IsTemporarilyBlocked = false;
                category.TemporaryBlockReason = string.Empty;
            }
        }
    }

    private void RefreshCategoryList()
    {
        // Force the ListView rows to rebind immediately after scan state changes.
        CleanupList.ItemsSource = null;
        CleanupList.ItemsSource = _categories;
    }

    private void UpdatePersistentSummary()
    {
        FreeSpaceText.Text =
            CleanupService.FormatBytes(
                CleanupService.GetSystemDriveFreeBytes());

        TotalReclaimedText.Text =
            CleanupService.FormatBytes(
                _cleanupService.GetTotalReclaimedBytes());
    }

    private void UpdateSummary()
    {
        // Eligible totals every category regardless of selection. Selected counts only selected
        // categories with eligible items. For example, A at 100 MB selected and B at 50 MB
        // unselected gives 150 MB eligible and 100 MB selected.
        long eligible = _categories.Sum(category =>
            Math.Max(0, category.BytesFound));

        long selected = _categories
            .Where(category =>
                category.IsSelected &&
                category.HasEligibleItems)
            .Sum(category =>
                Math.Max(0, category.BytesFound));

        int eligibleFiles = _categories.Sum(category =>
            Math.Max(0, category.FileCount));

        // Before any scan, eligible shows "Not Scanned" while the other totals show zero values.
        EligibleBytesText.Text = _hasScanned
            ? CleanupService.FormatBytes(eligible)
            : "Not Scanned";
        SelectedBytesText.Text =
            CleanupService.FormatBytes(selected);
        EligibleFilesText.Text =
            eligibleFiles.ToString();

        UpdatePersistentSummary();

        bool hasSelectableSelection = _categories.Any(category =>
            category.IsSelected &&
            category.IsSelectable);

        // Each selection-dependent button needs the page idle and scanned. Clean Selected
        // additionally needs at least one selected, selectable category.
        CleanSelectedButton.IsEnabled =
            !_busy &&
            _hasScanned &&
            hasSelectableSelection;

        SelectRecommendedButton.IsEnabled =
            !_busy &&
            _hasScanned &&
            _categories.Any(category =>
                category.IsRecommended &&
                category.IsSelectable);

        ClearSelectionButton.IsEnabled =
            !_busy &&
            _hasScanned &&
            _categories.Any(category =>
                category.IsSelected &&
                category.IsSelectable);
    }

    /// <summary>
    /// While busy, every action is disabled. When work ends, the selection-dependent buttons are
    /// recomputed through UpdateSummary instead of being simply re-enabled.
    /// </summary>
    private void SetBusyState(bool busy)
    {
        CleanupProgress.IsActive = busy;
        CleanupProgress.Visibility =
            busy
                ? Visibility.Visible
                : Visibility.Collapsed;

        ScanButton.IsEnabled = !busy;
        HistoryButton.IsEnabled = !busy;
        AdvancedCleanupButton.IsEnabled = !busy;
        CleanupList.IsEnabled = !busy;

        if (busy)
        {
            CleanSelectedButton.IsEnabled = false;
            SelectRecommendedButton.IsEnabled = false;
            ClearSelectionButton.IsEnabled = false;
        }
        else
        {
            UpdateSummary();
        }
    }

    private void ApplyGalnoNorDialogBranding(ContentDialog dialog)
    {
        dialog.Background =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 13, 26, 39));

        dialog.Foreground =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 246, 250, 253));

        dialog.BorderBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 27, 58, 82));

        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        // Each button style is applied only when the page resource exists and is a Style, so a
        // missing key leaves the dialog's default style.
        if (Resources["RfDialogPrimaryButton"] is Microsoft.UI.Xaml.Style primaryStyle)
            dialog.PrimaryButtonStyle = primaryStyle;

        if (Resources["RfDialogSecondaryButton"] is Microsoft.UI.Xaml.Style secondaryStyle)
            dialog.SecondaryButtonStyle = secondaryStyle;

        if (Resources["RfDialogCloseButton"] is Microsoft.UI.Xaml.Style closeStyle)
            dialog.CloseButtonStyle = closeStyle;

        // Only a string title is replaced, with a small caption above the original text. A title
        // already replaced by a header is not a string, so it is left as it is.
        if (dialog.Title is string title)
        {
            StackPanel header = new()
            {
                Spacing = 3
            };

            header.Children.Add(new TextBlock
            {
                Text = "GALNONOR CLEANUP",
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(
                        Windows.UI.Color.FromArgb(255, 0, 210, 255))
            });

            header.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(
                        Windows.UI.Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            });

            dialog.Title = header;
        }
    }

    private async void CleanupWhyButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Here the Tag carries the category object itself, unlike the checkbox, whose Tag holds
        // the id string.
        if ((sender as Button)?.Tag is not CleanupCategoryResult category)
            return;

        await UniversalExplanationDialogService.ShowAsync(
            XamlRoot,
            UniversalExplanationService.Instance.FromCleanupCategory(
                category));
    }
}
