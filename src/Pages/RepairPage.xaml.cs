/*
 * Page code-behind for checking and repairing Windows system files (SFC and DISM) and for running
 * guided network repairs, with confirmation dialogs, history records and copyable or saveable
 * reports. Each long-running handler checks `_isBusy` first and then brackets its work with
 * `SetBusy(true)` / `SetBusy(false)`. `SetBusy` re-enables buttons from the latest preflight
 * results, so those results decide which repairs can be started. While a diagnostic or Windows
 * repair runs, a one-second heartbeat polls sfc, dism and PowerShell processes for CPU activity
 * and shows elapsed time and health hints. Each Windows or network repair also opens a
 * verification session, which is filled in after the action, linked to the new history entry and
 * saved. Status goes through `ShowStatus`, which updates the page InfoBar and, unless told not to,
 * the shared `PageOperationStatus` control.
 */
using System.Diagnostics;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class RepairPage : Page
{
    /// <summary>
    /// Every service is created per page instance by field initializers; the page shares no service
    /// objects with other pages.
    /// </summary>
    private readonly RepairDiagnosticsService _repairService = new();
    private readonly RepairHistoryService _repairHistoryService = new();
    private readonly RepairSourceService _repairSourceService = new();
    private readonly NetworkRepairService _networkRepairService = new();
    private readonly NetworkRepairHistoryService _networkRepairHistoryService = new();
    /// <summary>
    /// The two adapters turn network and Windows repair results into verification sessions, metric
    /// snapshots, summaries and comparison rules for `_verificationCoordinator`.
    /// </summary>
    private readonly NetworkRepairVerifiedOptimizationAdapterService _networkVerificationAdapter = new();
    private readonly WindowsRepairVerifiedOptimizationAdapterService _windowsRepairVerificationAdapter = new();
    /// <summary>
    /// The coordinator moves a session through `CaptureBefore`, `MarkActionStarted` and
    /// `RecordActionResult`, then either `CaptureAfterAndVerify` or `Fail`; the handlers below call
    /// it in that order.
    /// </summary>
    private readonly VerifiedOptimizationSessionCoordinator _verificationCoordinator = new();
    private readonly VerifiedOptimizationHistoryService _verificationHistoryService = new();
    /// <summary>
    /// A `DispatcherTimer` ticks on the UI thread, so `RefreshDiagnosticHeartbeat` can write to
    /// controls directly; it runs only between `StartDiagnosticHeartbeat` and
    /// `StopDiagnosticHeartbeat`.
    /// </summary>
    private readonly DispatcherTimer _diagnosticHeartbeatTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// The current heartbeat stage name; `RefreshDiagnosticHeartbeat` and `IsTakingLongerThanUsual`
    /// match substrings of it, so stage names decide the detail text and the time limits.
    /// </summary>
    private string _heartbeatStage = "Idle";
    /// <summary>
    /// Last sampled total CPU time per process id; a sample counts as activity only when it is
    /// higher than the stored one, so the first sample after a clear never counts.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> _lastObservedCpuByProcess = new();
    /// <summary>
    /// Set only through `SetBusy`; every long-running handler returns early while it is true, so
    /// two diagnostics or repairs never overlap.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Becomes true when `ShowStatus` mirrors a result to the common status; `SetBusy(false)`
    /// clears the common status only if it stayed false, which keeps a finished operation's message
    /// visible.
    /// </summary>
    private bool _operationHasFinalStatus;
    /// <summary>
    /// Latest records and preflight results; they enable the copy/save report buttons, the online
    /// retry button and the network action buttons.
    /// </summary>
    private RepairHistoryEntry? _latestRepairHistoryEntry;
    private NetworkRepairPreflightResult? _latestNetworkRepairPreflight;
    private NetworkRepairHistoryEntry? _latestNetworkRepairHistoryEntry;
    private RepairSourcePreflightResult? _latestRepairSourcePreflight;
    /// <summary>
    /// While `_diagnosticStartedAt` is null the heartbeat was never started, and both refresh and
    /// stop return early; it is not reset after a stop.
    /// </summary>
    private DateTimeOffset? _diagnosticStartedAt;
    private DateTimeOffset? _stageStartedAt;
    private DateTimeOffset? _lastObservedActivityAt;

    public RepairPage()
    {
        InitializeComponent();
        // Subscribed once here; starting and stopping the timer later never adds handlers.
        _diagnosticHeartbeatTimer.Tick += DiagnosticHeartbeatTimer_Tick;
    }

    /// <summary>
    /// Shows whether the process is elevated and loads the latest repair and network history
    /// records. Exceptions from the history loads are not caught in this `async void` handler.
    /// </summary>
    private async void RepairPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Only reports the current elevation; elevation itself is requested later by the
        // diagnostic services.
        AdminStatusText.Text = _repairService.IsAdministrator()
            ? "Administrator"
            : "Standard user";

        // Each render follows its own load, so an empty history shows placeholder text and leaves
        // the matching copy/save buttons disabled.
        _latestRepairHistoryEntry = await _repairHistoryService.GetLatestAsync();
        RenderLatestRepairHistory();
        _latestNetworkRepairHistoryEntry = await _networkRepairHistoryService.GetLatestAsync();
        RenderLatestNetworkRepairHistory();
        // Clears any shared status left from another page so the page opens without a stale
        // message.
        PageOperationStatus.Clear();
    }

    /// <summary>
    /// Runs SFC and DISM through one service call, then network diagnostics, and finally shows a
    /// combined status built from the SFC and DISM results.
    /// </summary>
    private async void RunAllDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns without doing anything while another operation holds the busy flag.
        if (_isBusy)
        {
            return;
        }

        SetBusy(true, "Running Windows integrity and network diagnostics...");
        StartDiagnosticHeartbeat("Preparing Windows integrity checks", "Waiting for the elevated Windows diagnostic host to start.");

        try
        {
            SystemIntegrityStatusText.Text = "Checking...";
            DismStatusText.Text = "Waiting...";
            SfcDetailsText.Text =
                "GalnoNor is requesting one administrator approval for the Windows integrity diagnostic sequence.";
            DismDetailsText.Text =
                "DISM ScanHealth will run after SFC verification completes.";

            // One call returns both results as a tuple, so SFC and DISM run back to back under the
            // same elevated sequence.
            var (sfc, dism) = await _repairService.RunWindowsIntegrityDiagnosticsAsync();
            ApplySfcResult(sfc);
            ApplyDismResult(dism);
            // Switching the stage resets the stage timer, so the two-minute network limit in
            // `IsTakingLongerThanUsual` counts from here and not from the start of the SFC run.
            UpdateHeartbeatStage("Network Diagnostics", "Windows integrity checks completed. GalnoNor is now checking network health.");
            // `RunNetworkCheckAsync` shows its own network status; the overall status below then
            // replaces it.
            await RunNetworkCheckAsync();

            // Only the SFC and DISM states feed the overall severity; the network result does not.
            // Example: SFC Healthy and DISM Warning give Warning; SFC Error gives Error whatever
            // DISM reports.
            var overall = OverallSeverity(sfc, dism);
            ShowStatus(
                overall,
                "Diagnostics complete",
                "GalnoNor completed the requested diagnostic sequence. Review each result before choosing any repair action.");
        }
        finally
        {
            // The heartbeat stops before the busy flag clears; its final refresh therefore still
            // polls processes before writing the finished texts. If the sequence throws, no final
            // status was shown, so `SetBusy(false)` clears the common status and the exception
            // then leaves the handler.
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    private async void RunSfcButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(
            true,
            "Running System File Checker verification...");
        // The stage name contains "System File", which gives the ten-minute limit in
        // `IsTakingLongerThanUsual`.
        StartDiagnosticHeartbeat("System File Checker", "Waiting for sfc.exe to start. Windows may request administrator approval.");

        try
        {
            await RunSfcCheckAsync();
        }
        finally
        {
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    private async void RunDismButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(
            true,
            "Running DISM ScanHealth...");
        // "DISM ScanHealth" contains "DISM" but not "RestoreHealth", so it gets the twenty-minute
        // limit.
        StartDiagnosticHeartbeat("DISM ScanHealth", "Waiting for dism.exe to start. Windows may request administrator approval.");

        try
        {
            await RunDismCheckAsync();
        }
        finally
        {
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    private async void RunNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(
            true,
            "Running network diagnostics...");
        // This stage name matches the exact ordinal check in `RefreshDiagnosticHeartbeat`, so each
        // tick reports network checks as current activity.
        StartDiagnosticHeartbeat("Network Diagnostics", "GalnoNor is checking the active adapter, DNS, gateway, connectivity, and latency.");

        try
        {
            await RunNetworkCheckAsync();
        }
        finally
        {
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Single-check SFC path; unlike the combined run, it shows the result as the page status at
    /// once.
    /// </summary>
    private async Task RunSfcCheckAsync()
    {
        SystemIntegrityStatusText.Text = "Checking...";
        SfcDetailsText.Text =
            "Windows may request administrator approval. GalnoNor is running sfc /verifyonly.";

        // Runs `sfc /verifyonly` through the diagnostics service; the service decides how
        // elevation is requested.
        var result = await _repairService.RunSfcVerifyOnlyAsync();
        ApplySfcResult(result);
        ShowResultStatus(result);
    }

    private async Task RunDismCheckAsync()
    {
        DismStatusText.Text = "Checking...";
        DismDetailsText.Text =
            "Windows may request administrator approval. GalnoNor is running DISM ScanHealth.";

        var result = await _repairService.RunDismScanHealthAsync();
        ApplyDismResult(result);
        ShowResultStatus(result);
    }

    /// <summary>
    /// Shared by the single checks, the combined run and the post-repair verification, so every
    /// path writes to the same SFC card.
    /// </summary>
    private void ApplySfcResult(RepairDiagnosticResult result)
    {
        SystemIntegrityStatusText.Text = StateText(result.State);
        SfcDetailsText.Text = FormatResult(result);
    }

    private void ApplyDismResult(RepairDiagnosticResult result)
    {
        DismStatusText.Text = StateText(result.State);
        DismDetailsText.Text = FormatResult(result);
    }

    /// <summary>
    /// Writes the network card directly and then shows the result as page status, since network
    /// results have no Apply helper.
    /// </summary>
    private async Task RunNetworkCheckAsync()
    {
        NetworkStatusText.Text = "Checking...";
        NetworkDetailsText.Text =
            "Reviewing the active adapter, gateway, DNS, connectivity, and latency...";

        var result = await _repairService.RunNetworkDiagnosticsAsync();
        NetworkStatusText.Text = StateText(result.State);
        NetworkDetailsText.Text = FormatResult(result);
        ShowResultStatus(result);
    }

    /// <summary>
    /// Checks disk space, shows a confirmation listing the six-step sequence, then runs the repair,
    /// stores a history entry, completes the verification session and shows a status chosen from
    /// the result.
    /// </summary>
    private async void RepairWindowsIntegrityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Disk space is checked without waiting, before any dialog; below the minimum, the user
        // gets an information dialog and the method returns without setting the busy flag.
        var preflightSpace = _repairSourceService.CheckRepairDiskSpace();
        RepairDiskSpaceStatusText.Text = preflightSpace.Summary;
        if (!preflightSpace.HasMinimumSpace)
        {
            var spaceDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Free disk space required",
                Content = preflightSpace.Summary + Environment.NewLine + Environment.NewLine +
                          "GalnoNor will not start DISM RestoreHealth until the minimum working-space threshold is available.",
                CloseButtonText = "Close"
            };
            // Applied before `ShowAsync`, because branding replaces a string title with a styled
            // panel.
            ApplyGalnoNorRepairDialogBranding(spaceDialog);
            await spaceDialog.ShowAsync();
            return;
        }

        var content = new StackPanel
        {
            Spacing = 10
        };

        content.Children.Add(new TextBlock
        {
            Text = "GalnoNor will run a complete Windows integrity repair sequence:",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "1. Baseline SFC verification\n" +
                "2. Baseline DISM ScanHealth\n" +
                "3. DISM RestoreHealth\n" +
                "4. SFC /scannow\n" +
                "5. DISM ScanHealth verification\n" +
                "6. SFC verification",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.82
        });

        // Space between the minimum and the recommended threshold still lets the repair run; the
        // dialog only adds a warning.
        if (!preflightSpace.HasRecommendedSpace)
        {
            content.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Limited servicing headroom",
                Message = preflightSpace.Summary
            });
        }

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Windows files may be changed",
            Message =
                "DISM and SFC are supported Windows repair tools, but their changes are not reversible through GalnoNor. Do not shut down or restart Windows while the sequence is running."
        });

        content.Children.Add(new TextBlock
        {
            Text =
                "The sequence may take 20–60+ minutes and may use Windows Update as a repair source.",
            FontSize = 12,
            Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap
        });

        // The default button is Close, so pressing Enter cancels rather than starts the repair.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Repair Windows Integrity?",
            Content = content,
            PrimaryButtonText = "Run Repair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorRepairDialogBranding(dialog);

        // Any result other than Primary, including a dismissal, returns before the busy state is
        // set.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true, "Running the Windows integrity repair sequence...");
        StartDiagnosticHeartbeat("Windows Integrity Repair", "GalnoNor is preparing the baseline checks before Windows repair begins.");
        LastRepairStatusText.Text = "Repair sequence running...";
        // Placeholder text shown until `RenderLatestRepairHistory` replaces it with the new
        // record.
        RepairSequenceDetailsText.Text = "Waiting for the elevated GalnoNor repair helper...";

        // Called before the try block; it catches its own failures and returns null, and every
        // later step accepts a null session.
        var verificationSession = await TryStartWindowsRepairVerificationAsync("Windows Integrity Repair");

        try
        {
            var result = await _repairService.RunWindowsRepairSequenceAsync();

            // The verification results are null when the sequence stopped early; the cards then
            // keep their earlier values instead of being blanked.
            if (result.VerificationSfc != null)
            {
                ApplySfcResult(result.VerificationSfc);
            }

            if (result.VerificationDism != null)
            {
                ApplyDismResult(result.VerificationDism);
            }

            // Every returned result is recorded, complete or not, before the outcome is judged; an
            // incomplete run therefore still appears in history and enables the report buttons.
            _latestRepairHistoryEntry = await _repairHistoryService.AddAsync(
                result,
                "Windows Integrity Repair");
            RenderLatestRepairHistory();

            // Runs after the history write, so the session can be linked to the new history
            // entry's id.
            await CompleteWindowsRepairVerificationAsync(
                verificationSession,
                result,
                _latestRepairHistoryEntry,
                "Windows Integrity Repair");

            // Incomplete runs are reported as errors before `VerificationHealthy` is looked at.
            if (!result.Completed)
            {
                ShowStatus(
                    InfoBarSeverity.Error,
                    "Repair sequence incomplete",
                    string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? "The Windows repair sequence did not complete."
                        : result.ErrorMessage);
                return;
            }

            if (result.VerificationHealthy)
            {
                ShowStatus(
                    InfoBarSeverity.Success,
                    "Windows repair complete",
                    "The repair sequence completed and the after-repair verification is in an acceptable state.");
            }
            else
            {
                ShowStatus(
                    InfoBarSeverity.Warning,
                    "Windows repair complete • review required",
                    "The repair sequence completed, but at least one after-repair verification result still needs review.");
            }
        }
        finally
        {
            // Runs on every exit path, including the early return for an incomplete sequence.
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows up to twenty recent repair records in a scrollable dialog; it does not check the busy
    /// flag, so it can open during a repair.
    /// </summary>
    private async void ViewRepairHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var history = await _repairHistoryService.GetRecentAsync(20);
        var content = new StackPanel { Spacing = 10 };

        if (history.Count == 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "No Windows integrity repair history has been recorded yet.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (var item in history)
            {
                // `VerificationHealthy` takes precedence over `Completed`. Example: Completed true
                // and VerificationHealthy false give "Review"; Completed false and
                // VerificationHealthy false give "Incomplete".
                var outcome = item.VerificationHealthy
                    ? "Verified"
                    : item.Completed ? "Review" : "Incomplete";

                // Each record is a bordered card drawn in fixed dark colors that match the dialog
                // branding.
                content.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 34, 49)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 58, 82)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text =
                            $"{item.CompletedAt.ToLocalTime():g} • {outcome}\n" +
                            BuildRepairHistorySummary(item.Result, item.Operation),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }

        // A 520-pixel maximum height makes twenty cards scroll inside the dialog instead of
        // growing it.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "GalnoNor Repair History",
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                Content = content
            },
            CloseButtonText = "Close"
        };
        ApplyGalnoNorRepairDialogBranding(dialog);

        await dialog.ShowAsync();
    }

    private void CopyRepairReportButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while no record exists, and this guard covers the same case.
        if (_latestRepairHistoryEntry == null)
        {
            return;
        }

        // Builds the report text for the latest record only, then puts it on the clipboard as
        // plain text through a `DataPackage`.
        var report = _repairHistoryService.BuildReport(_latestRepairHistoryEntry);
        var package = new DataPackage();
        package.SetText(report);
        Clipboard.SetContent(package);

        ShowStatus(
            InfoBarSeverity.Success,
            "Repair report copied",
            "The latest Windows integrity repair report was copied to the clipboard.");
    }

    /// <summary>
    /// Saves the latest record's report and shows the returned path; save failures are caught and
    /// shown as an error status.
    /// </summary>
    private async void SaveRepairReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestRepairHistoryEntry == null)
        {
            return;
        }

        try
        {
            var filePath = await _repairHistoryService.SaveReportAsync(_latestRepairHistoryEntry);

            ShowStatus(
                InfoBarSeverity.Success,
                "Repair report saved",
                $"Saved to: {filePath}");
        }
        catch (Exception ex)
        {
            ShowStatus(
                InfoBarSeverity.Error,
                "Could not save repair report",
                ex.Message);
        }
    }

    /// <summary>
    /// Writes the latest repair record into the status and details text, enables or disables the
    /// report buttons and opens the repair-source bar when the last RestoreHealth step reported a
    /// missing source or too little space.
    /// </summary>
    private void RenderLatestRepairHistory()
    {
        var entry = _latestRepairHistoryEntry;

        if (entry == null)
        {
            LastRepairStatusText.Text = "No repair has been run.";
            RepairSequenceDetailsText.Text =
                "Repair sequence results will appear here.";

            CopyRepairReportButton.IsEnabled = false;
            SaveRepairReportButton.IsEnabled = false;
            return;
        }

        // Same precedence as the history dialog, with longer wording: healthy verification gives
        // "Verified", otherwise Completed gives "Review required", otherwise "Incomplete".
        var outcome = entry.VerificationHealthy
            ? "Verified"
            : entry.Completed
                ? "Review required"
                : "Incomplete";

        LastRepairStatusText.Text =
            $"{entry.CompletedAt.ToLocalTime():g} • {outcome}";

        // The operation name is passed on so online retries without baseline checks are summarized
        // differently.
        RepairSequenceDetailsText.Text = BuildRepairHistorySummary(entry.Result, entry.Operation);

        CopyRepairReportButton.IsEnabled = true;
        SaveRepairReportButton.IsEnabled = true;

        // Both checks read the RestoreHealth step, which may be null; the message below uses `?.`
        // with a fallback for that case.
        var requiresRepairSource = RepairDiagnosticsService.IsRepairSourceRequired(entry.Result.DismRestoreHealth);
        var requiresDiskSpace = RepairDiagnosticsService.IsInsufficientDiskSpace(entry.Result.DismRestoreHealth);
        // The bar opens if either condition holds. When both hold, the disk-space branch runs,
        // because it is tested first.
        RepairSourceInfoBar.IsOpen = requiresRepairSource || requiresDiskSpace;
        if (requiresDiskSpace)
        {
            RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
            RepairSourceInfoBar.Title = "Free disk space required";
            RepairSourceInfoBar.Message = entry.Result.DismRestoreHealth?.Summary
                ?? "Additional free space is required before Windows repair.";
            OnlineRepairSourceStatusText.Text = "The last repair attempt was stopped by insufficient Windows servicing space.";
        }
        else if (requiresRepairSource)
        {
            OnlineRepairSourceStatusText.Text =
                "The last repair attempt needs a usable Windows repair source. Check the configured online source before retrying.";
        }
    }

    /// <summary>
    /// Builds a multi-line summary in three groups (before, repair, after), separated by blank
    /// lines, using `FormatCompactResult` for each step.
    /// </summary>
    private static string BuildRepairHistorySummary(RepairSequenceResult result, string operation)
    {
        // Example: operation "Microsoft Online Repair Retry" with both baselines null gives the
        // single line "Baseline checks: Not repeated..."; "Windows Integrity Repair" with null
        // baselines instead prints "Before SFC: Not recorded" and "Before DISM: Not recorded".
        var runState = operation.Contains("Online", StringComparison.OrdinalIgnoreCase)
            && result.BaselineSfc == null
            && result.BaselineDism == null
                ? $"Baseline checks: Not repeated for this online repair retry.{Environment.NewLine}"
                : $"Before SFC: {FormatCompactResult(result.BaselineSfc)}{Environment.NewLine}" +
                  $"Before DISM: {FormatCompactResult(result.BaselineDism)}{Environment.NewLine}";

        return
            runState +
            $"{Environment.NewLine}" +
            $"DISM RestoreHealth: {FormatCompactResult(result.DismRestoreHealth)}{Environment.NewLine}" +
            $"SFC /scannow: {FormatCompactResult(result.SfcScanNow)}{Environment.NewLine}" +
            $"{Environment.NewLine}" +
            $"After DISM: {FormatCompactResult(result.VerificationDism)}{Environment.NewLine}" +
            $"After SFC: {FormatCompactResult(result.VerificationSfc)}";
    }

    /// <summary>
    /// Runs the online repair-source preflight and shows one of five outcomes: low space, no
    /// connectivity, managed update source, limited space or ready. It does not set the busy flag,
    /// so only its own button and the retry button are disabled while it runs.
    /// </summary>
    private async void CheckOnlineRepairSourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        CheckOnlineRepairSourceButton.IsEnabled = false;
        // The retry button stays disabled unless the gates below pass; the finally block
        // re-enables only the check button.
        RetryMicrosoftOnlineRepairButton.IsEnabled = false;
        PageOperationStatus.ShowBusy(
            "Checking Online Repair Source",
            "Checking Microsoft connectivity, Windows servicing services, repair-source policy, and repair working space.");
        OnlineRepairSourceStatusText.Text =
            "Checking Microsoft connectivity, Windows servicing services, and repair-source policy...";
        OnlineRepairSourceDetailsText.Text = "Checking...";

        try
        {
            // Stored before it is evaluated, so the retry handler and `SetBusy` later read the
            // same result through `CanAttemptOnlineRepair`.
            _latestRepairSourcePreflight = await _repairSourceService.CheckMicrosoftOnlineRepairSourceAsync();
            var preflight = _latestRepairSourcePreflight;

            OnlineRepairSourceDetailsText.Text = preflight.Details;
            RepairDiskSpaceStatusText.Text = preflight.DiskSpace.Summary;

            // Gates are checked in order: minimum disk space, then connectivity, then a managed
            // update source, then recommended space; the first failing gate returns.
            if (!preflight.DiskSpace.HasMinimumSpace)
            {
                OnlineRepairSourceStatusText.Text =
                    "Additional free space is required before GalnoNor can safely retry DISM RestoreHealth.";
                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Free disk space required";
                RepairSourceInfoBar.Message = preflight.DiskSpace.Summary;
                PageOperationStatus.ShowInfo(
                    RepairSourceInfoBar.Title,
                    RepairSourceInfoBar.Message);
                return;
            }

            if (!preflight.MicrosoftConnectivityAvailable)
            {
                OnlineRepairSourceStatusText.Text =
                    "Microsoft connectivity could not be confirmed. Fix internet/update connectivity before retrying online repair.";
                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Online repair source unavailable";
                RepairSourceInfoBar.Message =
                    "GalnoNor could not confirm a usable Microsoft internet connection. The Retry button remains disabled.";
                PageOperationStatus.ShowInfo(
                    RepairSourceInfoBar.Title,
                    RepairSourceInfoBar.Message);
                return;
            }

            // Reaching this line means minimum space and connectivity both passed; retry stays
            // allowed even when a managed update source is reported next.
            RetryMicrosoftOnlineRepairButton.IsEnabled = true;

            // A managed source produces a warning only; the code changes no policy here.
            if (preflight.ManagedUpdateSourceDetected)
            {
                OnlineRepairSourceStatusText.Text =
                    "Microsoft connectivity is available, but a managed Windows Update source was detected.";

                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Managed update source detected";
                RepairSourceInfoBar.Message =
                    "DISM may follow organizational Windows Update/WSUS policy instead of contacting the public Microsoft repair source directly. GalnoNor will not change that policy automatically.";
                PageOperationStatus.ShowInfo(
                    RepairSourceInfoBar.Title,
                    RepairSourceInfoBar.Message);
                return;
            }

            OnlineRepairSourceStatusText.Text =
                "Microsoft connectivity is available. Windows can attempt its configured online repair-source workflow.";

            RepairSourceInfoBar.IsOpen = true;
            // Example: connectivity confirmed with space above the minimum but below the
            // recommended level gives a Warning bar that shows the disk-space summary instead of
            // the Success message.
            if (!preflight.DiskSpace.HasRecommendedSpace)
            {
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Online repair can be attempted • limited free space";
                RepairSourceInfoBar.Message =
                    preflight.DiskSpace.Summary;
                PageOperationStatus.ShowInfo(
                    RepairSourceInfoBar.Title,
                    RepairSourceInfoBar.Message);
            }
            else
            {
                RepairSourceInfoBar.Severity = InfoBarSeverity.Success;
                RepairSourceInfoBar.Title = "Online repair can be attempted";
                RepairSourceInfoBar.Message =
                    "GalnoNor can retry DISM RestoreHealth using Windows' normal online source behavior. No update-source policy will be changed.";
                PageOperationStatus.ShowSuccess(
                    RepairSourceInfoBar.Title,
                    RepairSourceInfoBar.Message);
            }
        }
        catch (Exception ex)
        {
            // If the service throws, `_latestRepairSourcePreflight` keeps its earlier value and
            // the retry button stays disabled from the start of this handler; `ex.ToString()` puts
            // the full exception, with its stack trace, in the details text.
            OnlineRepairSourceStatusText.Text =
                "The online repair-source check could not be completed.";
            OnlineRepairSourceDetailsText.Text = ex.ToString();

            RepairSourceInfoBar.IsOpen = true;
            RepairSourceInfoBar.Severity = InfoBarSeverity.Error;
            RepairSourceInfoBar.Title = "Preflight failed";
            RepairSourceInfoBar.Message = ex.Message;
            PageOperationStatus.ShowError(
                RepairSourceInfoBar.Title,
                RepairSourceInfoBar.Message);
        }
        finally
        {
            CheckOnlineRepairSourceButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Retries DISM RestoreHealth using the online source after a fresh disk-space check and a
    /// successful preflight, then records history, completes verification and classifies the
    /// result.
    /// </summary>
    private async void RetryMicrosoftOnlineRepairButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        var preflight = _latestRepairSourcePreflight;
        // Disk space is measured again at click time rather than taken from the preflight, so
        // space used since the check is taken into account.
        var diskSpace = _repairSourceService.CheckRepairDiskSpace();
        RepairDiskSpaceStatusText.Text = diskSpace.Summary;
        if (!diskSpace.HasMinimumSpace)
        {
            ShowStatus(
                InfoBarSeverity.Warning,
                "Free disk space required",
                diskSpace.Summary);
            // Disables retry only until the next `SetBusy` call, which recomputes it from the
            // stored preflight.
            RetryMicrosoftOnlineRepairButton.IsEnabled = false;
            return;
        }

        // The disk check runs first, so low space is reported even when no preflight exists yet.
        if (preflight == null || !preflight.CanAttemptOnlineRepair)
        {
            ShowStatus(
                InfoBarSeverity.Warning,
                "Check the online repair source first",
                "Run Check Online Source before starting the Microsoft online repair retry.");
            return;
        }
        var content = new StackPanel
        {
            Spacing = 10
        };

        content.Children.Add(new TextBlock
        {
            Text = "GalnoNor will retry DISM RestoreHealth using Windows' normal configured online repair-source behavior.",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new TextBlock
        {
            Text = "If DISM can obtain the required repair content, GalnoNor will then run SFC /scannow and verify the component store and protected system files.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        if (!diskSpace.HasRecommendedSpace)
        {
            content.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Limited servicing headroom",
                Message = diskSpace.Summary
            });
        }

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "No policy changes",
            Message = "GalnoNor will not modify Windows Update, WSUS, Group Policy, or repair-source policy. If policy blocks the required content, the retry may fail again and matching Windows installation media will be the next fallback."
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Retry Microsoft Online Repair?",
            Content = content,
            PrimaryButtonText = "Retry Repair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorRepairDialogBranding(dialog);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetBusy(true, "Retrying Windows repair using the configured online repair source...");
        StartDiagnosticHeartbeat("Microsoft Online RestoreHealth", "DISM is attempting to obtain and use the repair content required by Windows.");
        LastRepairStatusText.Text = "Microsoft online repair retry running...";
        RepairSequenceDetailsText.Text = "Waiting for the elevated GalnoNor repair helper...";
        // The operation name matches the history label below, and
        // `TryStartWindowsRepairVerificationAsync` never throws.
        var verificationSession = await TryStartWindowsRepairVerificationAsync("Microsoft Online Repair Retry");

        try
        {
            var result = await _repairService.RunMicrosoftOnlineRepairAsync();

            if (result.VerificationSfc != null)
            {
                ApplySfcResult(result.VerificationSfc);
            }

            if (result.VerificationDism != null)
            {
                ApplyDismResult(result.VerificationDism);
            }

            // The label contains "Online", so `BuildRepairHistorySummary` prints the short
            // baseline line when the helper skipped the baseline checks.
            _latestRepairHistoryEntry = await _repairHistoryService.AddAsync(
                result,
                "Microsoft Online Repair Retry");
            RenderLatestRepairHistory();

            await CompleteWindowsRepairVerificationAsync(
                verificationSession,
                result,
                _latestRepairHistoryEntry,
                "Microsoft Online Repair Retry");

            // Checked before `result.Completed`, so a run stopped for lack of space or for a
            // missing source is shown as a Warning with guidance rather than as a generic Error.
            if (RepairDiagnosticsService.IsInsufficientDiskSpace(result.DismRestoreHealth))
            {
                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Free disk space required";
                RepairSourceInfoBar.Message = result.DismRestoreHealth?.Summary
                    ?? "DISM RestoreHealth needs additional working space.";

                ShowStatus(
                    InfoBarSeverity.Warning,
                    "Online repair stopped",
                    result.DismRestoreHealth?.Summary
                        ?? "DISM RestoreHealth needs additional working space.");
                return;
            }

            // The source check comes after the space check; when both apply, only the disk-space
            // guidance is shown.
            if (RepairDiagnosticsService.IsRepairSourceRequired(result.DismRestoreHealth))
            {
                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Warning;
                RepairSourceInfoBar.Title = "Online repair source still unavailable";
                RepairSourceInfoBar.Message =
                    "Windows still could not obtain or use the required repair content. The next guided fallback should use matching official Windows installation media.";

                ShowStatus(
                    InfoBarSeverity.Warning,
                    "Online repair needs another source",
                    result.DismRestoreHealth?.Summary
                        ?? "DISM still requires a repair source.");
                return;
            }

            if (!result.Completed)
            {
                ShowStatus(
                    InfoBarSeverity.Error,
                    "Online repair incomplete",
                    string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? "The online repair sequence did not complete."
                        : result.ErrorMessage);
                return;
            }

            if (result.VerificationHealthy)
            {
                // Only a verified online repair changes the repair-source bar to Success; the
                // review-required path leaves the bar as it was.
                RepairSourceInfoBar.IsOpen = true;
                RepairSourceInfoBar.Severity = InfoBarSeverity.Success;
                RepairSourceInfoBar.Title = "Online repair verified";
                RepairSourceInfoBar.Message =
                    "DISM completed and the after-repair verification is in an acceptable state.";

                ShowStatus(
                    InfoBarSeverity.Success,
                    "Microsoft online repair complete",
                    "The repair completed and the after-repair verification is in an acceptable state.");
            }
            else
            {
                ShowStatus(
                    InfoBarSeverity.Warning,
                    "Online repair complete • review required",
                    "The repair sequence completed, but at least one verification result still requires review.");
            }
        }
        finally
        {
            StopDiagnosticHeartbeat();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Starts a verification session for a Windows repair with an empty before-snapshot, marks the
    /// action started and saves it. Any failure returns null so the repair itself always goes
    /// ahead.
    /// </summary>
    private async Task<VerifiedOptimizationSession?> TryStartWindowsRepairVerificationAsync(string operation)
    {
        try
        {
            var session = _windowsRepairVerificationAdapter.CreateSession(_verificationCoordinator, operation);
            // Empty because the before-state comes from the repair result's baseline steps, which
            // exist only after the sequence has run.
            _verificationCoordinator.CaptureBefore(
                session,
                Array.Empty<VerificationMetricSnapshot>());
            _verificationCoordinator.MarkActionStarted(session);
            await _verificationHistoryService.SaveOrUpdateAsync(session);
            return session;
        }
        catch
        {
            // Verification history must never replace or block the repair result.
            return null;
        }
    }

    /// <summary>
    /// Finishes a Windows repair session: it replaces the before-metrics with ones taken from the
    /// result, links the history entry, records the action result and verifies only when the action
    /// succeeded. It returns at once for a null session and ignores every exception.
    /// </summary>
    private async Task CompleteWindowsRepairVerificationAsync(
        VerifiedOptimizationSession? session,
        RepairSequenceResult result,
        RepairHistoryEntry? historyEntry,
        string operation)
    {
        if (session == null)
        {
            return;
        }

        try
        {
            // Replaces the empty list captured when the session started, using baseline data that
            // the finished sequence now provides.
            session.BeforeMetrics = new List<VerificationMetricSnapshot>(
                _windowsRepairVerificationAdapter.CaptureBeforeMetrics(result));

            if (historyEntry != null)
            {
                session.SourceHistoryType = "WindowsRepair";
                // Stored in "N" format, the same form the network path uses for its history link.
                session.SourceHistoryId = historyEntry.Id.ToString("N");
            }

            // The adapter decides success from the result, and that single value drives both
            // `RecordActionResult` and whether after-metrics are captured.
            var actionSucceeded = _windowsRepairVerificationAdapter.ActionSucceeded(result);

            _verificationCoordinator.RecordActionResult(
                session,
                actionSucceeded,
                _windowsRepairVerificationAdapter.BuildActionResultSummary(result, operation),
                _windowsRepairVerificationAdapter.BuildActionResultDetail(result, operation));

            // A failed action is recorded without after-metrics, so no comparison rules run for
            // it.
            if (actionSucceeded)
            {
                _verificationCoordinator.CaptureAfterAndVerify(
                    session,
                    _windowsRepairVerificationAdapter.CaptureAfterMetrics(result),
                    _windowsRepairVerificationAdapter.BuildComparisonRules());
            }

            await _verificationHistoryService.SaveOrUpdateAsync(session);
        }
        catch
        {
            // The Repair History remains authoritative even if post-repair verification capture fails.
        }
    }

    /// <summary>
    /// Runs the same guided flush as the guided-panel button, including the readiness gate and the
    /// confirmation dialog.
    /// </summary>
    private async void FlushDnsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind.FlushDns);
    }

    /// <summary>
    /// Finds the active routed adapter and reports gateway, DNS, DHCP and internet state; the
    /// result decides which network actions are enabled. It does not set the busy flag.
    /// </summary>
    private async void CheckNetworkRepairReadinessButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Passing false disables only the action buttons; the readiness and history buttons follow
        // the busy flag, which this handler leaves unset.
        SetNetworkRepairControlsEnabled(false);
        PageOperationStatus.ShowBusy(
            "Checking Network Repair Readiness",
            "Identifying the active routed adapter and checking gateway, DNS, DHCP, and internet connectivity.");
        NetworkRepairReadinessText.Text = "Checking the active routed adapter...";
        NetworkRepairReadinessDetailsText.Text =
            "Checking adapter, gateway, DNS, DHCP, and internet connectivity...";

        try
        {
            // Stored first so the `finally` call to `SetNetworkRepairControlsEnabled` and every
            // later action read this result.
            _latestNetworkRepairPreflight = await _networkRepairService.CheckReadinessAsync();
            var preflight = _latestNetworkRepairPreflight;

            NetworkRepairReadinessText.Text = preflight.Summary;
            NetworkRepairReadinessDetailsText.Text = preflight.Details;

            // Without an adapter the action buttons stay disabled, because the enable rule
            // requires `AdapterFound`.
            if (!preflight.AdapterFound)
            {
                NetworkRepairInfoBar.IsOpen = true;
                NetworkRepairInfoBar.Severity = InfoBarSeverity.Warning;
                NetworkRepairInfoBar.Title = "No routed adapter detected";
                NetworkRepairInfoBar.Message =
                    "GalnoNor will not run network repair actions until an active routed adapter is available.";
                PageOperationStatus.ShowInfo(
                    NetworkRepairInfoBar.Title,
                    NetworkRepairInfoBar.Message);
                return;
            }

            NetworkRepairInfoBar.IsOpen = true;
            // Severity and title follow `InternetConfirmed`, while the message follows
            // `DhcpEnabled`. Example: adapter found, internet not confirmed, DHCP off gives a
            // Warning titled "Adapter found • internet not confirmed" with the message that DHCP
            // renew is disabled.
            NetworkRepairInfoBar.Severity = preflight.InternetConfirmed
                ? InfoBarSeverity.Success
                : InfoBarSeverity.Warning;
            NetworkRepairInfoBar.Title = preflight.InternetConfirmed
                ? "Network repair readiness complete"
                : "Adapter found • internet not confirmed";
            NetworkRepairInfoBar.Message = preflight.DhcpEnabled
                ? "Flush DNS, DHCP renew, Winsock reset, and TCP/IP reset are available. Every action still requires user confirmation."
                : "Flush DNS, Winsock reset, and TCP/IP reset are available. DHCP renew is disabled because DHCP was not detected on the active adapter.";
            if (preflight.InternetConfirmed)
            {
                PageOperationStatus.ShowSuccess(
                    "Network repair readiness complete",
                    NetworkRepairInfoBar.Message);
            }
            else
            {
                PageOperationStatus.ShowInfo(
                    NetworkRepairInfoBar.Title,
                    NetworkRepairInfoBar.Message);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous preflight stays stored, so the buttons keep the state from
            // the last successful check.
            NetworkRepairInfoBar.IsOpen = true;
            NetworkRepairInfoBar.Severity = InfoBarSeverity.Error;
            NetworkRepairInfoBar.Title = "Readiness check failed";
            NetworkRepairInfoBar.Message = ex.Message;
            PageOperationStatus.ShowError(
                NetworkRepairInfoBar.Title,
                NetworkRepairInfoBar.Message);
            NetworkRepairReadinessDetailsText.Text = ex.ToString();
        }
        finally
        {
            // Recomputes the buttons from whichever preflight is now stored.
            SetNetworkRepairControlsEnabled(true);
        }
    }

    private async void GuidedFlushDnsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind.FlushDns);
    }

    private async void RenewDhcpButton_Click(object sender, RoutedEventArgs e)
    {
        await RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind.RenewDhcp);
    }

    private async void ResetWinsockButton_Click(object sender, RoutedEventArgs e)
    {
        await RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind.ResetWinsock);
    }

    private async void ResetTcpIpButton_Click(object sender, RoutedEventArgs e)
    {
        await RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind.ResetTcpIp);
    }

    /// <summary>
    /// Runs one guided network action: gate checks, confirmation, pre-diagnostics, a verification
    /// session, the action, optional post-diagnostics, history and verification records, status,
    /// and a readiness refresh. Every button handler for network actions ends up here.
    /// </summary>
    private async Task RunGuidedNetworkRepairActionAsync(NetworkRepairActionKind action)
    {
        if (_isBusy)
        {
            return;
        }

        var preflight = _latestNetworkRepairPreflight;

        // A readiness check must have found an adapter; the buttons follow the same rule, and this
        // guard also covers the plain Flush DNS button.
        if (preflight == null || !preflight.AdapterFound)
        {
            ShowStatus(
                InfoBarSeverity.Warning,
                "Check network repair readiness first",
                "GalnoNor needs to identify the active routed adapter before running a network repair.");
            return;
        }

        // Mirrors the renew button's DHCP rule, so a renew request on a static adapter never
        // reaches the service.
        if (action == NetworkRepairActionKind.RenewDhcp && !preflight.DhcpEnabled)
        {
            ShowStatus(
                InfoBarSeverity.Warning,
                "DHCP renew unavailable",
                $"DHCP was not detected on {preflight.AdapterName}. GalnoNor will not run ipconfig /renew on this adapter.");
            return;
        }

        var confirmation = CreateNetworkRepairConfirmation(action, preflight);

        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Network actions set busy without starting the heartbeat, since they run no sfc or dism
        // process.
        SetBusy(true, $"Running {NetworkActionDisplayName(action)}...");
        // Closes any restart notice left by an earlier action; `RenderLatestNetworkRepairHistory`
        // reopens it if the new result needs a restart.
        NetworkRestartRequiredInfoBar.IsOpen = false;
        NetworkRepairResultText.Text = $"Preparing {NetworkActionDisplayName(action)}...";
        // Declared before the try block so the catch block can fail the session and so the history
        // call can take a null post-diagnostic.
        RepairDiagnosticResult? preNetworkDiagnostics = null;
        RepairDiagnosticResult? postNetworkDiagnostics = null;
        VerifiedOptimizationSession? networkVerificationSession = null;

        try
        {
            // If this pre-check throws, the session is still null and the catch block only shows
            // the error status.
            preNetworkDiagnostics = await _repairService.RunNetworkDiagnosticsAsync();
            networkVerificationSession = _networkVerificationAdapter.CreateSession(
                _verificationCoordinator,
                action,
                preflight);

            _verificationCoordinator.CaptureBefore(
                networkVerificationSession,
                _networkVerificationAdapter.CaptureDiagnosticMetrics(
                    preNetworkDiagnostics,
                    "Pre-repair network diagnostics"));
            _verificationCoordinator.MarkActionStarted(networkVerificationSession);
            await _verificationHistoryService.SaveOrUpdateAsync(networkVerificationSession);

            // The default arm throws for unknown values; the exception reaches the catch block
            // after the session has started, so the session is marked failed.
            var result = action switch
            {
                NetworkRepairActionKind.FlushDns => await _networkRepairService.FlushDnsAsync(),
                NetworkRepairActionKind.RenewDhcp => await _networkRepairService.RenewDhcpAsync(),
                NetworkRepairActionKind.ResetWinsock => await _networkRepairService.ResetWinsockAsync(),
                NetworkRepairActionKind.ResetTcpIp => await _networkRepairService.ResetTcpIpAsync(),
                _ => throw new InvalidOperationException("Unknown network repair action.")
            };

            // Post-diagnostics run only after a success that needs no restart, with a 1200 ms
            // pause first. Restart-bound or failed actions leave them null, and the rendered
            // history then reads "deferred" or "not recorded".
            if (result.Success && !result.RequiresRestart)
            {
                await Task.Delay(1200);
                postNetworkDiagnostics = await _repairService.RunNetworkDiagnosticsAsync();
                NetworkStatusText.Text = StateText(postNetworkDiagnostics.State);
                NetworkDetailsText.Text = FormatResult(postNetworkDiagnostics);
            }

            // Every completed action is recorded, including failures, with whatever diagnostics
            // exist.
            _latestNetworkRepairHistoryEntry = await _networkRepairHistoryService.AddAsync(
                result,
                preflight.AdapterName,
                preNetworkDiagnostics,
                postNetworkDiagnostics);
            networkVerificationSession.SourceHistoryType = "NetworkRepair";
            networkVerificationSession.SourceHistoryId = _latestNetworkRepairHistoryEntry.Id.ToString("N");
            // The restart flag and reason are passed on so the session can show a pending restart
            // instead of a verification.
            _verificationCoordinator.RecordActionResult(
                networkVerificationSession,
                result.Success,
                _networkVerificationAdapter.BuildActionResultSummary(result),
                _networkVerificationAdapter.BuildActionResultDetail(
                    result,
                    preflight,
                    preNetworkDiagnostics,
                    postNetworkDiagnostics),
                result.RequiresRestart,
                _networkVerificationAdapter.BuildRestartReason(result));

            // Same condition as the post-diagnostic block above, so `postNetworkDiagnostics` is
            // non-null whenever after-metrics are captured.
            if (result.Success && !result.RequiresRestart)
            {
                _verificationCoordinator.CaptureAfterAndVerify(
                    networkVerificationSession,
                    _networkVerificationAdapter.CaptureAfterMetrics(postNetworkDiagnostics, result),
                    _networkVerificationAdapter.BuildComparisonRules());
            }

            await _verificationHistoryService.SaveOrUpdateAsync(networkVerificationSession);
            RenderLatestNetworkRepairHistory();

            if (result.RequiresRestart)
            {
                NetworkRestartRequiredInfoBar.IsOpen = true;
            }

            // A success that needs a restart is shown as a Warning, so it is not mistaken for a
            // finished repair.
            if (result.Success)
            {
                ShowStatus(
                    result.RequiresRestart ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
                    NetworkActionDisplayName(action),
                    result.Summary);
            }
            else
            {
                ShowStatus(
                    InfoBarSeverity.Error,
                    $"{NetworkActionDisplayName(action)} failed",
                    result.Summary);
            }

            // Readiness is refreshed only when no restart is pending, so the adapter and DHCP
            // details show the state after the action; otherwise the earlier preflight stays.
            if (!result.RequiresRestart)
            {
                _latestNetworkRepairPreflight = await _networkRepairService.CheckReadinessAsync();
                NetworkRepairReadinessText.Text = _latestNetworkRepairPreflight.Summary;
                NetworkRepairReadinessDetailsText.Text = _latestNetworkRepairPreflight.Details;
            }
        }
        catch (Exception ex)
        {
            // A session already terminal is left alone; otherwise it is marked failed with the
            // exception message.
            if (networkVerificationSession != null && !networkVerificationSession.IsTerminal)
            {
                _verificationCoordinator.Fail(
                    networkVerificationSession,
                    "The network Scan -> Fix -> Verify workflow did not complete.",
                    ex.Message);

                // A save failure here is ignored so the error status below still appears.
                try
                {
                    await _verificationHistoryService.SaveOrUpdateAsync(networkVerificationSession);
                }
                catch
                {
                }
            }

            ShowStatus(
                InfoBarSeverity.Error,
                $"{NetworkActionDisplayName(action)} failed",
                ex.Message);
        }
        finally
        {
            // `SetBusy(false)` already recomputes the network buttons from the possibly refreshed
            // preflight, and the next line applies the same rule again.
            SetBusy(false);
            SetNetworkRepairControlsEnabled(true);
        }
    }

    /// <summary>
    /// Builds the confirmation dialog for a network action from a per-action tuple of title,
    /// message, button text and severity.
    /// </summary>
    private ContentDialog CreateNetworkRepairConfirmation(
        NetworkRepairActionKind action,
        NetworkRepairPreflightResult preflight)
    {
        // The default arm serves `ResetTcpIp` and any other value; only `RenewDhcp` uses the
        // adapter name from the preflight.
        var (title, message, confirmText, severity) = action switch
        {
            NetworkRepairActionKind.FlushDns => (
                "Flush DNS Cache?",
                "GalnoNor will clear the Windows DNS resolver cache. Configured DNS servers will not be changed.",
                "Flush DNS",
                InfoBarSeverity.Informational),

            NetworkRepairActionKind.RenewDhcp => (
                "Renew DHCP Lease?",
                $"GalnoNor will request a new DHCP lease for {preflight.AdapterName}. Network connectivity may briefly drop while Windows renews the address.",
                "Renew DHCP",
                InfoBarSeverity.Warning),

            NetworkRepairActionKind.ResetWinsock => (
                "Reset Winsock?",
                "GalnoNor will reset the Windows Winsock catalog. This can repair socket/provider problems, but VPN, security, or network software may need to re-register providers. A Windows restart is required.",
                "Reset Winsock",
                InfoBarSeverity.Warning),

            _ => (
                "Reset TCP/IP?",
                "GalnoNor will run the Windows TCP/IP stack reset. This is a broad repair that can affect network-interface configuration. If this PC uses static IP settings, VPN software, or custom networking, review those settings first. A Windows restart is required.",
                "Reset TCP/IP",
                InfoBarSeverity.Warning)
        };

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });
        // Winsock and TCP/IP resets get a "Restart required" notice, while flush and renew
        // describe a user-confirmed change with before/after diagnostics.
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = severity,
            Title = action is NetworkRepairActionKind.ResetWinsock or NetworkRepairActionKind.ResetTcpIp
                ? "Restart required"
                : "User-confirmed network change",
            Message = action is NetworkRepairActionKind.ResetWinsock or NetworkRepairActionKind.ResetTcpIp
                ? "GalnoNor will not restart Windows automatically. Save your work before continuing."
                : "GalnoNor will run only the selected action and will record before/after diagnostics."
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = confirmText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        ApplyGalnoNorRepairDialogBranding(dialog);
        return dialog;
    }

    /// <summary>
    /// Lists up to twenty recent network repair records in a scrollable dialog, each showing time,
    /// action, outcome, adapter and summary.
    /// </summary>
    private async void NetworkRepairHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var history = await _networkRepairHistoryService.GetRecentAsync(20);
        var content = new StackPanel { Spacing = 10 };

        if (history.Count == 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "No guided network repair history has been recorded yet.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (var item in history)
            {
                // Example: Success true with RequiresRestart true gives "Completed • restart
                // required"; Success false gives "Failed" whatever the restart flag says.
                var outcome = item.ActionResult.Success
                    ? item.ActionResult.RequiresRestart ? "Completed • restart required" : "Completed"
                    : "Failed";

                content.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 34, 49)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 58, 82)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text =
                            $"{item.CompletedAt.ToLocalTime():g} • {item.ActionResult.Action} • {outcome}\n" +
                            item.AdapterName + "\n" +
                            item.ActionResult.Summary,
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "GalnoNor Network Repair History",
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                Content = content
            },
            CloseButtonText = "Close"
        };
        ApplyGalnoNorRepairDialogBranding(dialog);

        await dialog.ShowAsync();
    }

    private void CopyNetworkRepairReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestNetworkRepairHistoryEntry == null)
        {
            return;
        }

        // Copies the latest network record's report text; the button is disabled while no record
        // exists.
        var package = new DataPackage();
        package.SetText(_networkRepairHistoryService.BuildReport(_latestNetworkRepairHistoryEntry));
        Clipboard.SetContent(package);

        ShowStatus(
            InfoBarSeverity.Success,
            "Network repair report copied",
            "The latest network repair report was copied to the clipboard.");
    }

    private async void SaveNetworkRepairReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestNetworkRepairHistoryEntry == null)
        {
            return;
        }

        try
        {
            var filePath = await _networkRepairHistoryService.SaveReportAsync(_latestNetworkRepairHistoryEntry);
            ShowStatus(
                InfoBarSeverity.Success,
                "Network repair report saved",
                $"Saved to: {filePath}");
        }
        catch (Exception ex)
        {
            ShowStatus(
                InfoBarSeverity.Error,
                "Could not save network repair report",
                ex.Message);
        }
    }

    /// <summary>
    /// Writes the latest network record to the status and result text, enables or disables the
    /// report buttons and decides whether the restart notice is open.
    /// </summary>
    private void RenderLatestNetworkRepairHistory()
    {
        var entry = _latestNetworkRepairHistoryEntry;

        if (entry == null)
        {
            LastNetworkRepairStatusText.Text = "No network repair has been run.";
            NetworkRepairResultText.Text = "Network repair results will appear here.";
            CopyNetworkRepairReportButton.IsEnabled = false;
            SaveNetworkRepairReportButton.IsEnabled = false;
            NetworkRestartRequiredInfoBar.IsOpen = false;
            return;
        }

        var outcome = entry.ActionResult.Success
            ? (entry.ActionResult.RequiresRestart ? "Completed • restart required" : "Completed")
            : "Failed";

        LastNetworkRepairStatusText.Text =
            $"{entry.CompletedAt.ToLocalTime():g} • {entry.ActionResult.Action} • {outcome}";

        // Null diagnostics with a pending restart read "deferred until Windows restarts"; null
        // without one, such as after a failure, read "not recorded"; otherwise the state and
        // summary are shown.
        var afterState = entry.AfterDiagnostics == null
            ? entry.ActionResult.RequiresRestart
                ? "After diagnostics: deferred until Windows restarts."
                : "After diagnostics: not recorded."
            : $"After diagnostics: {entry.AfterDiagnostics.State} — {entry.AfterDiagnostics.Summary}";

        NetworkRepairResultText.Text =
            entry.ActionResult.Summary + Environment.NewLine +
            $"Exit code: {entry.ActionResult.ExitCode}" + Environment.NewLine + Environment.NewLine +
            afterState + Environment.NewLine + Environment.NewLine +
            entry.ActionResult.Details;

        CopyNetworkRepairReportButton.IsEnabled = true;
        SaveNetworkRepairReportButton.IsEnabled = true;
        // The notice opens only for a successful action that needs a restart, so failed resets do
        // not prompt a restart.
        NetworkRestartRequiredInfoBar.IsOpen = entry.ActionResult.Success && entry.ActionResult.RequiresRestart;
    }

    /// <summary>
    /// Computes which network buttons are enabled. Example: allowActions true, not busy, adapter
    /// found and DHCP off enables flush, Winsock and TCP/IP but not renew; a null preflight
    /// disables all four actions.
    /// </summary>
    private void SetNetworkRepairControlsEnabled(bool allowActions)
    {
        var shouldEnableActions =
            allowActions &&
            !_isBusy &&
            _latestNetworkRepairPreflight?.AdapterFound == true;

        // These two buttons depend only on the busy flag, not on `allowActions`.
        CheckNetworkRepairReadinessButton.IsEnabled = !_isBusy;
        NetworkRepairHistoryButton.IsEnabled = !_isBusy;
        GuidedFlushDnsButton.IsEnabled = shouldEnableActions;
        RenewDhcpButton.IsEnabled = shouldEnableActions && _latestNetworkRepairPreflight?.DhcpEnabled == true;
        ResetWinsockButton.IsEnabled = shouldEnableActions;
        ResetTcpIpButton.IsEnabled = shouldEnableActions;
    }

    /// <summary>
    /// Display name used in busy messages and status titles; unknown values fall back to "Network
    /// Repair".
    /// </summary>
    private static string NetworkActionDisplayName(NetworkRepairActionKind action)
    {
        return action switch
        {
            NetworkRepairActionKind.FlushDns => "Flush DNS Cache",
            NetworkRepairActionKind.RenewDhcp => "Renew DHCP Lease",
            NetworkRepairActionKind.ResetWinsock => "Reset Winsock",
            NetworkRepairActionKind.ResetTcpIp => "Reset TCP/IP",
            _ => "Network Repair"
        };
    }

    private void OpenTaskManagerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // `UseShellExecute` makes the shell locate `taskmgr.exe` on the system path; start
            // failures are shown as an error status.
            Process.Start(new ProcessStartInfo
            {
                FileName = "taskmgr.exe",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowStatus(
                InfoBarSeverity.Error,
                "Could not open Task Manager",
                ex.Message);
        }
    }

    /// <summary>
    /// Resets every timestamp and the CPU map, shows the panel with starting texts, starts the
    /// timer and refreshes once at once so the first values do not wait a full tick.
    /// </summary>
    private void StartDiagnosticHeartbeat(string stage, string detail)
    {
        _diagnosticStartedAt = DateTimeOffset.Now;
        _stageStartedAt = _diagnosticStartedAt;
        _lastObservedActivityAt = _diagnosticStartedAt;
        _heartbeatStage = stage;
        // Clearing the map means processes from an earlier run cannot count as activity in this
        // one.
        _lastObservedCpuByProcess.Clear();

        DiagnosticHeartbeatPanel.Visibility = Visibility.Visible;
        HeartbeatStageText.Text = stage;
        HeartbeatDetailText.Text = detail;
        HeartbeatElapsedText.Text = "00:00";
        HeartbeatProcessText.Text = "Starting...";
        HeartbeatLastActivityText.Text = "Now";
        HeartbeatHealthText.Text = "Working";

        _diagnosticHeartbeatTimer.Start();
        RefreshDiagnosticHeartbeat();
    }

    /// <summary>
    /// Stopping the timer first prevents a later tick from overwriting the finished texts written
    /// here.
    /// </summary>
    private void StopDiagnosticHeartbeat()
    {
        _diagnosticHeartbeatTimer.Stop();

        if (_diagnosticStartedAt is null)
        {
            return;
        }

        // The final refresh updates the elapsed time before the panel switches to its finished
        // state.
        RefreshDiagnosticHeartbeat();
        HeartbeatProcessText.Text = "Completed";
        HeartbeatHealthText.Text = "Finished";
        HeartbeatLastActivityText.Text = "Just now";
        HeartbeatDetailText.Text = "The active diagnostic sequence has finished. Review the result cards below.";
    }

    /// <summary>
    /// Updates the stage texts on every call but resets the stage timer, activity time and CPU map
    /// only when the name actually changes; the heartbeat repeats the same stage each tick, so
    /// repeated calls must not restart the time limits.
    /// </summary>
    private void UpdateHeartbeatStage(string stage, string detail)
    {
        if (!string.Equals(_heartbeatStage, stage, StringComparison.Ordinal))
        {
            _heartbeatStage = stage;
            _stageStartedAt = DateTimeOffset.Now;
            _lastObservedActivityAt = DateTimeOffset.Now;
            _lastObservedCpuByProcess.Clear();
        }

        HeartbeatStageText.Text = stage;
        HeartbeatDetailText.Text = detail;
    }

    private void DiagnosticHeartbeatTimer_Tick(object? sender, object e)
    {
        RefreshDiagnosticHeartbeat();
    }

    /// <summary>
    /// Runs each tick. It always updates the elapsed time, but polls processes and recalculates
    /// health only while the page is busy.
    /// </summary>
    private void RefreshDiagnosticHeartbeat()
    {
        if (_diagnosticStartedAt is null)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var elapsed = now - _diagnosticStartedAt.Value;
        HeartbeatElapsedText.Text = FormatElapsed(elapsed);

        if (!_isBusy)
        {
            return;
        }

        // The stage reported by the elevated helper wins; the process-based guesses below apply
        // only when it is blank.
        var currentProgressStage = RepairElevatedHelperService.GetCurrentProgressStage();
        if (!string.IsNullOrWhiteSpace(currentProgressStage))
        {
            UpdateHeartbeatStage(
                currentProgressStage,
                HeartbeatDetailForStage(currentProgressStage));
        }

        // Four lookups by process name each tick; each also updates the CPU map used to detect
        // activity.
        var sfc = GetProcessSnapshot("sfc");
        var dism = GetProcessSnapshot("dism");
        var powershellHost = GetProcessSnapshot("powershell");
        var powershellCoreHost = GetProcessSnapshot("pwsh");

        // Priority is dism, then sfc, then Windows PowerShell, then pwsh; when none is running,
        // the not-running pwsh snapshot is picked.
        var activeProcess = dism.IsRunning
            ? dism
            : sfc.IsRunning
                ? sfc
                : powershellHost.IsRunning
                    ? powershellHost
                    : powershellCoreHost;

        if (string.IsNullOrWhiteSpace(currentProgressStage) && dism.IsRunning)
        {
            UpdateHeartbeatStage(
                "DISM ScanHealth",
                "Windows is scanning the component store for corruption. GalnoNor is waiting for DISM to finish.");
        }
        else if (string.IsNullOrWhiteSpace(currentProgressStage) && sfc.IsRunning)
        {
            UpdateHeartbeatStage(
                "System File Checker",
                "Windows is verifying protected system files. GalnoNor is waiting for SFC to finish.");
        }
        else if (_heartbeatStage.Contains("System File", StringComparison.OrdinalIgnoreCase)
                 || _heartbeatStage.Contains("DISM", StringComparison.OrdinalIgnoreCase)
                 || _heartbeatStage.Contains("Preparing Windows", StringComparison.OrdinalIgnoreCase))
        {
            if (powershellHost.IsRunning || powershellCoreHost.IsRunning)
            {
                HeartbeatDetailText.Text =
                    "The elevated diagnostic host is active. Windows may be transitioning between SFC and DISM.";
            }
        }

        // A running process refreshes the last-activity time only when its CPU time has grown
        // since the last sample.
        if (activeProcess.IsRunning)
        {
            HeartbeatProcessText.Text = $"{activeProcess.ProcessName} running";
            if (activeProcess.ActivityObserved)
            {
                _lastObservedActivityAt = now;
            }
        }
        else if (_heartbeatStage.Equals("Network Diagnostics", StringComparison.Ordinal))
        {
            HeartbeatProcessText.Text = "GalnoNor network checks";
            _lastObservedActivityAt = now;
        }
        else
        {
            HeartbeatProcessText.Text = "Waiting for Windows process";
        }

        // Falls back to the start time when no activity time exists, so the age is never left
        // undefined.
        var activityAge = now - (_lastObservedActivityAt ?? _diagnosticStartedAt.Value);
        HeartbeatLastActivityText.Text = FormatActivityAge(activityAge);

        var stageElapsed = now - (_stageStartedAt ?? _diagnosticStartedAt.Value);
        // Example: stage "System File Checker" at 11 minutes with no activity for 3 minutes gives
        // "Taking longer"; the same stage with recent CPU use gives "Long-running"; 1 minute into
        // a stage with a running process but no activity for over 2 minutes gives "Low activity".
        var isTakingLongerThanUsual = IsTakingLongerThanUsual(_heartbeatStage, stageElapsed);
        // True when more than two minutes have passed since the last observed activity, despite
        // the name.
        var sawLowActivityRecently = activityAge > TimeSpan.FromMinutes(2);

        if (isTakingLongerThanUsual && sawLowActivityRecently)
        {
            HeartbeatHealthText.Text = "Taking longer";
            HeartbeatDetailText.Text =
                "Windows is still being monitored, but this stage is taking longer than usual and no CPU activity has been observed recently. GalnoNor will not terminate the Windows diagnostic automatically.";
        }
        else if (isTakingLongerThanUsual)
        {
            HeartbeatHealthText.Text = "Long-running";
        }
        else if (sawLowActivityRecently && activeProcess.IsRunning)
        {
            HeartbeatHealthText.Text = "Low activity";
        }
        else
        {
            HeartbeatHealthText.Text = "Working";
        }
    }

    /// <summary>
    /// Finds every process with the given name and reports it as running, with activity if any
    /// instance's CPU time grew since the last sample. Example: id 4100 stored at 2.0 s and now at
    /// 2.3 s marks activity; a newly seen id is only stored.
    /// </summary>
    private ProcessSnapshot GetProcessSnapshot(string processName)
    {
        try
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length == 0)
            {
                return ProcessSnapshot.NotRunning(processName);
            }

            var activityObserved = false;

            foreach (var process in processes)
            {
                try
                {
                    var currentCpu = process.TotalProcessorTime;
                    // Map entries for processes that have exited stay until the next clear in
                    // `StartDiagnosticHeartbeat` or `UpdateHeartbeatStage`.
                    if (_lastObservedCpuByProcess.TryGetValue(process.Id, out var previousCpu) &&
                        currentCpu > previousCpu)
                    {
                        activityObserved = true;
                    }

                    _lastObservedCpuByProcess[process.Id] = currentCpu;
                }
                catch
                {
                    // The process may exit between the snapshot and CPU inspection.
                }
                finally
                {
                    // Each `Process` object from the lookup is disposed, whether or not its CPU
                    // time could be read.
                    process.Dispose();
                }
            }

            // Reported as running even when every CPU read failed, because the lookup itself found
            // matching processes.
            return new ProcessSnapshot
            {
                ProcessName = $"{processName}.exe",
                IsRunning = true,
                ActivityObserved = activityObserved
            };
        }
        catch
        {
            // Any failure in the lookup is treated as not running instead of stopping the
            // heartbeat.
            return ProcessSnapshot.NotRunning(processName);
        }
    }

    /// <summary>
    /// Maps a helper stage name to detail text by substring tests, checked in order. "Microsoft
    /// Online RestoreHealth" must come before "RestoreHealth", because the shorter test would also
    /// match it; unknown stages get a generic message.
    /// </summary>
    private static string HeartbeatDetailForStage(string stage)
    {
        if (stage.Contains("Baseline SFC", StringComparison.OrdinalIgnoreCase))
        {
            return "GalnoNor is recording the before-repair protected system-file state.";
        }

        if (stage.Contains("Baseline DISM", StringComparison.OrdinalIgnoreCase))
        {
            return "GalnoNor is recording the before-repair Windows component-store state.";
        }

        if (stage.Contains("Microsoft Online RestoreHealth", StringComparison.OrdinalIgnoreCase))
        {
            return "DISM is retrying component-store repair using Windows' configured online repair-source behavior.";
        }

        if (stage.Contains("RestoreHealth", StringComparison.OrdinalIgnoreCase))
        {
            return "DISM is repairing the Windows component store. Windows Update or the configured update source may be used as a repair source.";
        }

        if (stage.Contains("ScanNow", StringComparison.OrdinalIgnoreCase))
        {
            return "SFC /scannow is checking and repairing protected Windows system files.";
        }

        if (stage.Contains("Verification DISM", StringComparison.OrdinalIgnoreCase))
        {
            return "GalnoNor is verifying the component store after the repair operations.";
        }

        if (stage.Contains("Verification SFC", StringComparison.OrdinalIgnoreCase))
        {
            return "GalnoNor is verifying protected system files after the repair operations.";
        }

        if (stage.Equals("Complete", StringComparison.OrdinalIgnoreCase))
        {
            return "The elevated Windows repair helper completed its sequence.";
        }

        return "GalnoNor is monitoring the current Windows diagnostic or repair stage.";
    }

    /// <summary>
    /// Per-stage time limits found by substring, in order. "RestoreHealth" is tested before "DISM"
    /// so a name containing both gets 45 minutes rather than 20. Example: "Baseline DISM" gives 20
    /// minutes, "Network Diagnostics" 2 minutes, and "Baseline SFC" (no "System File") the default
    /// 5 minutes.
    /// </summary>
    private static bool IsTakingLongerThanUsual(string stage, TimeSpan elapsed)
    {
        if (stage.Contains("System File", StringComparison.OrdinalIgnoreCase))
        {
            return elapsed > TimeSpan.FromMinutes(10);
        }

        if (stage.Contains("RestoreHealth", StringComparison.OrdinalIgnoreCase))
        {
            return elapsed > TimeSpan.FromMinutes(45);
        }

        if (stage.Contains("DISM", StringComparison.OrdinalIgnoreCase))
        {
            return elapsed > TimeSpan.FromMinutes(20);
        }

        if (stage.Contains("Network", StringComparison.OrdinalIgnoreCase))
        {
            return elapsed > TimeSpan.FromMinutes(2);
        }

        return elapsed > TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Example: 1 h 5 min 3 s gives "01:05:03" and 45 s gives "00:45"; hours come from
    /// `TotalHours`, so 26 hours prints as "26:…".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }

        return $"{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Example: 1.5 s gives "Now", 30.7 s gives "30 sec ago", and 3.9 minutes gives "3 min ago";
    /// values are truncated, not rounded.
    /// </summary>
    private static string FormatActivityAge(TimeSpan age)
    {
        if (age < TimeSpan.FromSeconds(2))
        {
            return "Now";
        }

        if (age < TimeSpan.FromMinutes(1))
        {
            return $"{Math.Max(1, (int)age.TotalSeconds)} sec ago";
        }

        return $"{Math.Max(1, (int)age.TotalMinutes)} min ago";
    }

    /// <summary>
    /// Immutable result of one process lookup; the name always carries an ".exe" suffix for
    /// display.
    /// </summary>
    private sealed class ProcessSnapshot
    {
        public string ProcessName { get; init; } = string.Empty;

        public bool IsRunning { get; init; }

        public bool ActivityObserved { get; init; }

        /// <summary>
        /// Builds the not-running snapshot used both for an empty lookup and for a failed one.
        /// </summary>
        public static ProcessSnapshot NotRunning(string processName)
        {
            return new ProcessSnapshot
            {
                ProcessName = $"{processName}.exe",
                IsRunning = false,
                ActivityObserved = false
            };
        }
    }

    private void OpenWindowsUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // `ms-settings:` URIs are resolved by the shell because `OpenShellTarget` starts them with
        // `UseShellExecute`.
        OpenShellTarget("ms-settings:windowsupdate", "Windows Update");
    }

    private void OpenNetworkSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenShellTarget("ms-settings:network-status", "Network Settings");
    }

    private void OpenDeviceManagerButton_Click(object sender, RoutedEventArgs e)
    {
        OpenShellTarget("devmgmt.msc", "Device Manager");
    }

    private void OpenSystemRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        OpenShellTarget("SystemPropertiesProtection.exe", "System Protection");
    }

    private void OpenReliabilityMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Starts perfmon with `/rel`, which opens Reliability Monitor; errors are shown the
            // same way as in `OpenShellTarget`.
            Process.Start(new ProcessStartInfo
            {
                FileName = "perfmon.exe",
                Arguments = "/rel",
                UseShellExecute = true
            });

            ShowStatus(
                InfoBarSeverity.Informational,
                "Reliability Monitor",
                "Opened Windows Reliability Monitor.");
        }
        catch (Exception ex)
        {
            ShowStatus(
                InfoBarSeverity.Error,
                "Could not open Reliability Monitor",
                ex.Message);
        }
    }

    private void OpenWindowsSecurityButton_Click(object sender, RoutedEventArgs e)
    {
        OpenShellTarget("windowsdefender:", "Windows Security");
    }

    /// <summary>
    /// Opens an executable, console or URI through the shell and reports success or the failure
    /// message through `ShowStatus`.
    /// </summary>
    private void OpenShellTarget(string target, string displayName)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });

            ShowStatus(
                InfoBarSeverity.Informational,
                displayName,
                $"Opened {displayName}.");
        }
        catch (Exception ex)
        {
            ShowStatus(
                InfoBarSeverity.Error,
                $"Could not open {displayName}",
                ex.Message);
        }
    }

    /// <summary>
    /// Sets the flag first, because `SetNetworkRepairControlsEnabled` reads `_isBusy` when
    /// computing the buttons.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _isBusy = busy;

        RepairProgressRing.IsActive = busy;
        RunAllDiagnosticsButton.IsEnabled = !busy;
        RunSfcButton.IsEnabled = !busy;
        RunDismButton.IsEnabled = !busy;
        RunNetworkButton.IsEnabled = !busy;
        RepairWindowsIntegrityButton.IsEnabled = !busy;
        CheckOnlineRepairSourceButton.IsEnabled = !busy;
        // Retry is enabled only when not busy and the stored source preflight allows an online
        // repair.
        RetryMicrosoftOnlineRepairButton.IsEnabled = !busy && _latestRepairSourcePreflight?.CanAttemptOnlineRepair == true;
        SetNetworkRepairControlsEnabled(!busy);

        if (busy)
        {
            // Each new operation starts with no final status, so one that ends without calling
            // `ShowStatus` clears the busy message on exit.
            _operationHasFinalStatus = false;
            if (!string.IsNullOrWhiteSpace(message))
            {
                PageOperationStatus.ShowBusy(
                    "Repair Tools working",
                    message);
                // Not mirrored, so this progress message neither sets the final-status flag nor
                // replaces the shared busy indicator.
                ShowStatus(
                    InfoBarSeverity.Informational,
                    "Diagnostic running",
                    message,
                    mirrorToCommonStatus: false);
            }
        }
        else if (!_operationHasFinalStatus)
        {
            // A final status shown during the operation stays visible; otherwise the busy
            // indicator is removed.
            PageOperationStatus.Clear();
        }
    }

    /// <summary>
    /// Turns a diagnostic result into a page status, using its state for severity and its name and
    /// summary as title and message.
    /// </summary>
    private void ShowResultStatus(RepairDiagnosticResult result)
    {
        ShowStatus(
            SeverityForState(result.State),
            result.Name,
            result.Summary);
    }

    /// <summary>
    /// Always updates the page InfoBar; unless told not to, it also marks a final status and
    /// mirrors the message to the shared status control.
    /// </summary>
    private void ShowStatus(
        InfoBarSeverity severity,
        string title,
        string message,
        bool mirrorToCommonStatus = true)
    {
        RepairStatusInfoBar.Severity = severity;
        RepairStatusInfoBar.Title = title;
        RepairStatusInfoBar.Message = message;
        RepairStatusInfoBar.IsOpen = true;

        if (!mirrorToCommonStatus)
        {
            return;
        }

        _operationHasFinalStatus = true;

        // The shared control has no warning method, so Warning and Informational both go to
        // `ShowInfo`.
        switch (severity)
        {
            case InfoBarSeverity.Success:
                PageOperationStatus.ShowSuccess(title, message);
                break;

            case InfoBarSeverity.Error:
                PageOperationStatus.ShowError(title, message);
                break;

            default:
                PageOperationStatus.ShowInfo(title, message);
                break;
        }
    }

    /// <summary>
    /// Error wins over everything else; then any NeedsAttention, AdminRequired or Warning gives
    /// Warning; all other states, including Running or not checked, give Success. Example: SFC
    /// Healthy with DISM AdminRequired gives Warning.
    /// </summary>
    private static InfoBarSeverity OverallSeverity(
        RepairDiagnosticResult sfc,
        RepairDiagnosticResult dism)
    {
        if (sfc.State == RepairDiagnosticState.Error ||
            dism.State == RepairDiagnosticState.Error)
        {
            return InfoBarSeverity.Error;
        }

        if (sfc.State is RepairDiagnosticState.NeedsAttention or RepairDiagnosticState.AdminRequired or RepairDiagnosticState.Warning ||
            dism.State is RepairDiagnosticState.NeedsAttention or RepairDiagnosticState.AdminRequired or RepairDiagnosticState.Warning)
        {
            return InfoBarSeverity.Warning;
        }

        return InfoBarSeverity.Success;
    }

    /// <summary>
    /// Running and any unlisted state map to Informational.
    /// </summary>
    private static InfoBarSeverity SeverityForState(RepairDiagnosticState state)
    {
        return state switch
        {
            RepairDiagnosticState.Healthy => InfoBarSeverity.Success,
            RepairDiagnosticState.Warning => InfoBarSeverity.Warning,
            RepairDiagnosticState.NeedsAttention => InfoBarSeverity.Warning,
            RepairDiagnosticState.AdminRequired => InfoBarSeverity.Warning,
            RepairDiagnosticState.Error => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational
        };
    }

    /// <summary>
    /// Warning is shown to the user as "Review", and unlisted states as "Not checked".
    /// </summary>
    private static string StateText(RepairDiagnosticState state)
    {
        return state switch
        {
            RepairDiagnosticState.Healthy => "Healthy",
            RepairDiagnosticState.Warning => "Review",
            RepairDiagnosticState.NeedsAttention => "Attention",
            RepairDiagnosticState.AdminRequired => "Admin required",
            RepairDiagnosticState.Error => "Error",
            RepairDiagnosticState.Running => "Checking...",
            _ => "Not checked"
        };
    }

    /// <summary>
    /// Summary, then local completion time in short date-time format, a blank line and the details.
    /// </summary>
    private static string FormatResult(RepairDiagnosticResult result)
    {
        return
            result.Summary + Environment.NewLine +
            "Completed: " + result.CompletedAt.ToLocalTime().ToString("g") +
            Environment.NewLine + Environment.NewLine +
            result.Details;
    }

    private static string FormatCompactResult(RepairDiagnosticResult? result)
    {
        // Uses the enum name as written, for example "NeedsAttention — summary text"; a null step
        // prints "Not recorded".
        return result == null
            ? "Not recorded"
            : $"{result.State} — {result.Summary}";
    }

    /// <summary>
    /// Gives a dialog fixed dark colors and a 14-pixel corner radius, applies the page's dialog
    /// button styles when those resources are Styles, and replaces a string title with a two-line
    /// title panel.
    /// </summary>
    private void ApplyGalnoNorRepairDialogBranding(ContentDialog dialog)
    {
        dialog.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 13, 26, 39));
        dialog.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 250, 253));
        dialog.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 58, 82));
        dialog.BorderThickness = new Thickness(1);
        dialog.CornerRadius = new CornerRadius(14);

        if (Resources["RfDialogPrimaryButton"] is Style primaryStyle)
        {
            dialog.PrimaryButtonStyle = primaryStyle;
        }

        if (Resources["RfDialogCloseButton"] is Style closeStyle)
        {
            dialog.CloseButtonStyle = closeStyle;
        }

        // Only string titles are replaced, so calling this twice on one dialog does not nest the
        // panel.
        if (dialog.Title is string dialogTitle)
        {
            var titlePanel = new StackPanel { Spacing = 3 };

            titlePanel.Children.Add(new TextBlock
            {
                Text = "GALNONOR REPAIR",
                FontSize = 10,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 210, 255))
            });

            titlePanel.Children.Add(new TextBlock
            {
                Text = dialogTitle,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 250, 253)),
                TextWrapping = TextWrapping.Wrap
            });

            dialog.Title = titlePanel;
        }
    }
}
