/*
 * Runs a hardware assessment the first time the page loads and again on each refresh, with the
 * depth of the run decided by a feature entitlement check. With full access, the advisor service
 * produces a result whose inventory and assessment are both rendered and kept in _lastResult.
 * Without full access, only a basic inventory is collected, every assessment card is hidden, and
 * _lastResult is cleared. Candidate verification buttons depend on that stored result: each one
 * edits a verification profile loaded for its inventory, saves it and starts a new run. _isRunning
 * and a per-run CancellationTokenSource keep at most one run active at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage : Page
{
    /// <summary>
    /// Does the full analysis in RunAssessmentAsync when the entitlement grants full access;
    /// otherwise _systemInformationService collects only the inventory.
    /// </summary>
    private readonly HardwareUpgradeAdvisorService _advisorService = new();
    private readonly SystemInformationService _systemInformationService = new();
    /// <summary>
    /// Taken from a shared instance, so the access decision reflects the app-wide entitlement state
    /// and not anything held by this page.
    /// </summary>
    private readonly FeatureEntitlementService _entitlementService =
        FeatureEntitlementService.Instance;
    /// <summary>
    /// Loads and saves a verification profile keyed by an inventory; VerifyCandidate_Click hands
    /// the loaded profile to the dialogs, which change it in place.
    /// </summary>
    private readonly HardwareVerificationService _verificationService = new();
    private readonly CandidateSearchPackageService _candidateSearchPackageService = new();
    private readonly CandidateMatchService _candidateMatchService = new();
    private readonly CandidateDiscoveryService _candidateDiscoveryService = new();
    private readonly LiveCandidateDiscoveryService _liveCandidateDiscoveryService =
        LiveCandidateDiscoveryService.Instance;
    private readonly CandidateEvidenceService _candidateEvidenceService = new();
    private readonly LiveCandidateEvidenceService _liveCandidateEvidenceService =
        LiveCandidateEvidenceService.Instance;
    private readonly CandidateEvidenceExtractionService _candidateEvidenceExtractionService = new();
    private readonly LiveCandidateEvidenceExtractionService
        _liveCandidateEvidenceExtractionService =
        LiveCandidateEvidenceExtractionService.Instance;
    private readonly CandidateEvidenceConfirmationService
        _candidateEvidenceConfirmationService = new();
    private readonly CandidateDecisionPackageService _candidateDecisionPackageService = new();
    private readonly CandidateDecisionHistoryService _candidateDecisionHistoryService = new();
    private readonly CandidateTechnicianSupportBundleService
        _candidateTechnicianSupportBundleService = new();

    /// <summary>
    /// Set only by a full-access run and cleared by an inventory-only run; when a run throws, the
    /// previous value is kept. While it is null, VerifyCandidate_Click does nothing.
    /// </summary>
    private HardwareUpgradeAdvisorResult? _lastResult;
    /// <summary>
    /// Created at the start of each run and disposed and reset to null in the finally block, so it
    /// is non-null only while a run is in progress.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set synchronously before the first await, so a second call made during a run returns at once
    /// instead of starting an overlapping run.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Loaded can fire more than once for the same page instance; this flag lets only the first
    /// event start an automatic run, and later runs come from the refresh button or a saved
    /// verification.
    /// </summary>
    private bool _hasLoaded;

    public HardwareUpgradeAdvisorPage()
    {
        InitializeComponent();
    }

    private async void HardwareUpgradeAdvisorPage_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        if (_hasLoaded)
        {
            return;
        }

        _hasLoaded = true;
        await RunAssessmentAsync();
    }

    private async void RefreshAdvisorButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await RunAssessmentAsync();
    }

    private void ViewProPlansButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Passes a string naming this feature as the navigation parameter, so the upgrade page
        // receives where the request came from.
        Frame?.Navigate(typeof(UpgradePage), "hardware_upgrade_advisor");
    }

    private async Task RunAssessmentAsync()
    {
        // A caller that arrives during a run gets a completed task without a new run, so a
        // recalculation requested after a saved verification is skipped if a run is already under
        // way.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        RefreshAdvisorButton.IsEnabled = false;
        // Closes any earlier status, including the "Verification saved" message, because each run
        // ends by opening its own status.
        AdvisorStatusInfoBar.IsOpen = false;
        ProgressPanel.Visibility = Visibility.Visible;
        AdvisorProgressRing.IsActive = true;
        _cancellation = new CancellationTokenSource();

        // Evaluated again on every run, so a change of plan between refreshes changes both the
        // badge and the kind of analysis performed.
        var entitlement =
            _entitlementService.Evaluate(
                GalnoNorFeature.HardwareUpgradeAdvisor);

        PlanBadgeText.Text = entitlement.HasFullAccess
            ? "PRO ACTIVE"
            : "PRO";
        ProAccessCard.Visibility = entitlement.HasFullAccess
            ? Visibility.Collapsed
            : Visibility.Visible;
        ProAccessDetailText.Text = entitlement.Detail;

        // Progress<T> captures the synchronization context it is created on, so this callback
        // updates the text on the UI thread even if the services report progress from a worker
        // thread.
        var progress =
            new Progress<string>(message =>
            {
                AdvisorProgressText.Text = message;
            });

        try
        {
            if (entitlement.HasFullAccess)
            {
                var result =
                    await _advisorService.AnalyzeAsync(
                        progress,
                        _cancellation.Token);

                // Stored before rendering so later verification clicks use the inventory from this
                // run.
                _lastResult = result;
                RenderInventory(result.Inventory);
                RenderFullAssessment(result);

                AdvisorStatusInfoBar.Severity =
                    InfoBarSeverity.Success;
                AdvisorStatusInfoBar.Title =
                    "Hardware assessment complete";
                AdvisorStatusInfoBar.Message =
                    $"Analyzed {result.AnalyzedAt.ToLocalTime():g}. " +
                    "No system settings were changed.";
                AdvisorStatusInfoBar.IsOpen = true;
            }
            else
            {
                var inventory =
                    await _systemInformationService.CollectAsync(
                        progress,
                        _cancellation.Token);

                // Clearing the result makes verification buttons inert in inventory-only mode.
                _lastResult = null;
                RenderInventory(inventory);
                // Hides every assessment card so content from an earlier full-access run is not
                // left on screen after access is lost.
                FullAdvisorPanel.Visibility = Visibility.Collapsed;
                OverallAssessmentCard.Visibility = Visibility.Collapsed;
                PerformanceEvidenceCard.Visibility = Visibility.Collapsed;
                CompatibilityReadinessCard.Visibility = Visibility.Collapsed;
                CandidateRequirementsCard.Visibility = Visibility.Collapsed;
                CandidateSearchPackageCard.Visibility = Visibility.Collapsed;
                CandidateMatchingCard.Visibility = Visibility.Collapsed;
                CandidateDiscoveryCard.Visibility = Visibility.Collapsed;
                FindingsList.ItemsSource = null;

                AdvisorStatusInfoBar.Severity =
                    InfoBarSeverity.Informational;
                AdvisorStatusInfoBar.Title =
                    "Hardware inventory ready";
                AdvisorStatusInfoBar.Message =
                    "Basic hardware inventory is available. Full upgrade " +
                    "assessment and recommendations require GalnoNor Pro.";
                AdvisorStatusInfoBar.IsOpen = true;
            }
        }
        catch (OperationCanceledException)
        {
            AdvisorStatusInfoBar.Severity =
                InfoBarSeverity.Warning;
            AdvisorStatusInfoBar.Title =
                "Hardware assessment canceled";
            AdvisorStatusInfoBar.Message =
                "No system settings were changed.";
            AdvisorStatusInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            AdvisorStatusInfoBar.Severity =
                InfoBarSeverity.Error;
            AdvisorStatusInfoBar.Title =
                "Hardware assessment could not be completed";
            // Shows the raw exception message directly as the user-facing text.
            AdvisorStatusInfoBar.Message = ex.Message;
            AdvisorStatusInfoBar.IsOpen = true;
        }
        finally
        {
            // Runs on every path (success, cancellation and error), so the progress UI is always
            // hidden and the refresh button is always re-enabled.
            _cancellation?.Dispose();
            _cancellation = null;
            _isRunning = false;
            AdvisorProgressRing.IsActive = false;
            ProgressPanel.Visibility = Visibility.Collapsed;
            RefreshAdvisorButton.IsEnabled = true;
        }
    }

    private async void VerifyCandidate_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Needs a completed full-access result and a Button whose Tag is a string; the pattern
        // binds that string to category for the switch below.
        if (_lastResult is null ||
            sender is not Button { Tag: string category })
        {
            return;
        }

        // Loaded fresh on each click and keyed by the stored inventory; the dialog edits this
        // object only when its primary button is chosen.
        var verificationProfile =
            _verificationService.LoadForInventory(_lastResult.Inventory);
        // An unrecognized category maps to false, which ends the handler without saving or
        // re-running.
        var saved = category switch
        {
            "Memory" =>
                await ShowMemoryVerificationDialogAsync(verificationProfile),
            "Storage" =>
                await ShowStorageVerificationDialogAsync(verificationProfile),
            "Processor / Platform" =>
                await ShowProcessorVerificationDialogAsync(verificationProfile),
            "Graphics" =>
                await ShowGraphicsVerificationDialogAsync(verificationProfile),
            _ => false
        };

        // A dismissed dialog leaves the saved profile untouched and starts no new run.
        if (!saved)
        {
            return;
        }

        // Saved before the run so that RunAssessmentAsync reads the updated verification when it
        // recalculates.
        _verificationService.SaveForInventory(
            _lastResult.Inventory,
            verificationProfile);

        AdvisorStatusInfoBar.Severity = InfoBarSeverity.Success;
        AdvisorStatusInfoBar.Title = "Verification saved";
        AdvisorStatusInfoBar.Message =
            "GalnoNor saved this verification locally and will recalculate " +
            "exact-part search readiness.";
        AdvisorStatusInfoBar.IsOpen = true;

        await RunAssessmentAsync();
    }

    /// <summary>
    /// Prefills each control from the current profile and copies the values back only on the
    /// primary result, so canceling leaves the profile object unchanged.
    /// </summary>
    private async Task<bool> ShowMemoryVerificationDialogAsync(
        HardwareVerificationProfile profile)
    {
        var support =
            NewVerificationCheckBox(
                "Official motherboard/OEM memory support limits verified",
                profile.Memory.OfficialSupportLimitsVerified);
        var timing =
            NewVerificationCheckBox(
                "Supported DIMM organization / timing requirements verified",
                profile.Memory.DimmOrganizationTimingVerified);
        var target =
            NewVerificationCheckBox(
                "Target module compatibility verified against manufacturer guidance",
                profile.Memory.TargetModuleCompatibilityVerified);
        var notes = NewNotesBox(profile.Memory.Notes);

        var result =
            await ShowVerificationDialogAsync(
                "Memory verification",
                "Check an item only after verifying it from official " +
                "manufacturer documentation or a reliable physical " +
                "inspection.",
                new UIElement[] { support, timing, target, notes });
        // Any result other than Primary, such as the close button or a dismissal, counts as
        // cancel.
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        // IsChecked is a nullable bool; comparing it with true turns both false and the
        // indeterminate null into false.
        profile.Memory.OfficialSupportLimitsVerified =
            support.IsChecked == true;
        profile.Memory.DimmOrganizationTimingVerified =
            timing.IsChecked == true;
        profile.Memory.TargetModuleCompatibilityVerified =
            target.IsChecked == true;
        profile.Memory.Notes = notes.Text.Trim();
        // Stamped on every confirmed save, even when no value changed, so the timestamp records
        // the last confirmation rather than the last edit.
        profile.Memory.VerifiedAt = DateTimeOffset.Now;
        return true;
    }

    /// <summary>
    /// Pairs each verification checkbox with a free-text detail field; the text is saved whether or
    /// not its checkbox is ticked.
    /// </summary>
    private async Task<bool> ShowStorageVerificationDialogAsync(
        HardwareVerificationProfile profile)
    {
        var formFactorVerified =
            NewVerificationCheckBox(
                "Physical drive form factor verified",
                profile.Storage.PhysicalFormFactorVerified);
        var formFactor =
            NewTextBox(
                "Verified form factor (example: 2.5-inch SATA or M.2 2280)",
                profile.Storage.PhysicalFormFactor);
        var connectorVerified =
            NewVerificationCheckBox(
                "Replacement connector / slot availability verified",
                profile.Storage.ReplacementConnectorSlotVerified);
        var connector =
            NewTextBox(
                "Verified connector / slot (example: SATA data + power)",
                profile.Storage.ConnectorSlotDetails);
        var fit =
            NewVerificationCheckBox(
                "Enclosure / mounting fit verified",
                profile.Storage.EnclosureFitVerified);
        var notes = NewNotesBox(profile.Storage.Notes);

        var result =
            await ShowVerificationDialogAsync(
                "Storage verification",
                "The mapped Windows disk is known, but exact SSD search " +
                "remains blocked until physical fit and replacement " +
                "connectivity are verified.",
                new UIElement[]
                {
                    formFactorVerified,
                    formFactor,
                    connectorVerified,
                    connector,
                    fit,
                    notes
                });
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        profile.Storage.PhysicalFormFactorVerified =
            formFactorVerified.IsChecked == true;
        // Trimmed so that whitespace-only input is stored as an empty string.
        profile.Storage.PhysicalFormFactor = formFactor.Text.Trim();
        profile.Storage.ReplacementConnectorSlotVerified =
            connectorVerified.IsChecked == true;
        profile.Storage.ConnectorSlotDetails = connector.Text.Trim();
        profile.Storage.EnclosureFitVerified = fit.IsChecked == true;
        profile.Storage.Notes = notes.Text.Trim();
        profile.Storage.VerifiedAt = DateTimeOffset.Now;
        return true;
    }

    /// <summary>
    /// Collects five independent platform checks plus notes; each flag is stored separately and
    /// none of them implies another.
    /// </summary>
    private async Task<bool> ShowProcessorVerificationDialogAsync(
        HardwareVerificationProfile profile)
    {
        var supportList =
            NewVerificationCheckBox(
                "Official motherboard CPU support list verified",
                profile.Processor.OfficialCpuSupportListVerified);
        var socketChipset =
            NewVerificationCheckBox(
                "Socket and chipset compatibility verified",
                profile.Processor.SocketChipsetVerified);
        var bios =
            NewVerificationCheckBox(
                "Required BIOS revision verified",
                profile.Processor.RequiredBiosVerified);
        var cooler =
            NewVerificationCheckBox(
                "Cooler / mounting compatibility verified",
                profile.Processor.CoolerFitVerified);
        var power =
            NewVerificationCheckBox(
                "VRM / platform power requirements verified",
                profile.Processor.PlatformPowerVerified);
        var notes = NewNotesBox(profile.Processor.Notes);

        // The dialog text states that these checks only permit a later candidate search and do not
        // mean a CPU has been selected or approved.
        var result =
            await ShowVerificationDialogAsync(
                "Processor / platform verification",
                "These checks authorize only a later candidate search. " +
                "They do not mean GalnoNor has selected or approved a " +
                "specific CPU.",
                new UIElement[]
                {
                    supportList,
                    socketChipset,
                    bios,
                    cooler,
                    power,
                    notes
                });
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        profile.Processor.OfficialCpuSupportListVerified =
            supportList.IsChecked == true;
        profile.Processor.SocketChipsetVerified =
            socketChipset.IsChecked == true;
        profile.Processor.RequiredBiosVerified =
            bios.IsChecked == true;
        profile.Processor.CoolerFitVerified = cooler.IsChecked == true;
        profile.Processor.PlatformPowerVerified = power.IsChecked == true;
        profile.Processor.Notes = notes.Text.Trim();
        // Set on every confirmed save, matching the memory and storage dialogs.
        profile.Processor.VerifiedAt = DateTimeOffset.Now;
        return true;
    }
}
