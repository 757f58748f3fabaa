#if DEBUG
using System.Diagnostics;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// DEBUG-build form of the page: runs the in-app regression harnesses and lists every check with
/// its outcome. The release form (DeveloperDiagnosticsPage.Release.cs) keeps the buttons switched off.
/// The harnesses only evaluate rules against fixed inputs; nothing on the PC is changed.
/// </summary>
public sealed partial class DeveloperDiagnosticsPage : Page
{
    // The folder HardEntitlementAuditHarnessService.ExportReportAsync writes to.
    private static readonly string ReportsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "Reports");

    private HardEntitlementAuditResult? _auditResult;

    public DeveloperDiagnosticsPage()
    {
        InitializeComponent();
        RegressionStatus.Severity = InfoBarSeverity.Informational;
        RegressionStatus.Title = "Developer diagnostics";
        RegressionStatus.Message = "Run one regression harness or Run all. The checks use fixed inputs and change nothing on this PC.";
        CopyHardEntitlementReportButton.IsEnabled = false;
        ExportHardEntitlementReportButton.IsEnabled = false;
        ReportLocationText.Text = ReportsFolder;
    }

    private void RunBackgroundAppsButton_Click(object sender, RoutedEventArgs e) => RunBackgroundApps();

    private void RunInstalledAppsButton_Click(object sender, RoutedEventArgs e) => RunInstalledApps();

    private void RunSoftwareUpdateButton_Click(object sender, RoutedEventArgs e) => RunSoftwareUpdate();

    private async void RunRemoteSupportButton_Click(object sender, RoutedEventArgs e) => await RunRemoteSupportAsync();

    private async void RunTechnicianReviewButton_Click(object sender, RoutedEventArgs e) => await RunTechnicianReviewAsync();

    private async void RunPreSupportButton_Click(object sender, RoutedEventArgs e) => await RunPreSupportAsync();

    private async void RunHardEntitlementAuditButton_Click(object sender, RoutedEventArgs e) => await RunHardEntitlementAuditAsync();

    private async void RunAllButton_Click(object sender, RoutedEventArgs e)
    {
        RunAllButton.IsEnabled = false;
        try
        {
            var sections = new List<(string Name, (int Passed, int Total) Count)>
            {
                ("Background Apps", RunBackgroundApps()),
                ("Installed Apps", RunInstalledApps()),
                ("Software Update", RunSoftwareUpdate()),
                ("Remote Support", await RunRemoteSupportAsync()),
                ("Technician Review", await RunTechnicianReviewAsync()),
                ("Pre-support", await RunPreSupportAsync()),
                ("Hard entitlement audit", await RunHardEntitlementAuditAsync())
            };

            // The shared subscription and explanation contracts have no section of their own; their
            // checks are listed under the overall result.
            var shared = Collect(() =>
            {
                var tiers = new SubscriptionTierSplitRegressionHarnessService().Run();
                var explanations = new UniversalExplanationRegressionHarnessService().Run();
                return tiers.Passed.Select(name => Check("Tier split: " + name, true))
                    .Concat(tiers.Failed.Select(name => Check("Tier split: " + name, false)))
                    .Concat(explanations.Passed.Select(name => Check("Explanation: " + name, true)))
                    .Concat(explanations.Failed.Select(name => Check("Explanation: " + name, false)))
                    .ToList();
            });
            sections.Add(("Shared contracts", (shared.Count(item => item.Passed), shared.Count)));

            var passed = sections.Sum(section => section.Count.Passed);
            var total = sections.Sum(section => section.Count.Total);
            var lines = sections.Select(section => $"{(section.Count.Passed == section.Count.Total ? "PASS" : "FAIL")} — {section.Name}: {section.Count.Passed}/{section.Count.Total}")
                .Concat(shared.Select(Line))
                .ToList();
            RegressionResults.ItemsSource = lines;
            SetStatus(RegressionStatus, "All regression harnesses", passed, total);
        }
        finally
        {
            RunAllButton.IsEnabled = true;
        }
    }

    private void OpenReportsFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(ReportsFolder);
            Process.Start(new ProcessStartInfo { FileName = ReportsFolder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ReportLocationText.Text = $"Could not open {ReportsFolder}: {ex.Message}";
        }
    }

    private void CopyHardEntitlementReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_auditResult is null)
        {
            return;
        }

        var package = new DataPackage();
        package.SetText(_auditResult.BuildReport());
        Clipboard.SetContent(package);
        HardEntitlementAuditStatus.Message = "Report copied to the clipboard.";
    }

    private async void ExportHardEntitlementReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_auditResult is null)
        {
            return;
        }

        try
        {
            var path = await new HardEntitlementAuditHarnessService().ExportReportAsync(_auditResult);
            ReportLocationText.Text = path;
            HardEntitlementAuditStatus.Message = "Report exported to " + path;
        }
        catch (Exception ex)
        {
            HardEntitlementAuditStatus.Severity = InfoBarSeverity.Error;
            HardEntitlementAuditStatus.Message = "Export failed: " + ex.Message;
        }
    }

    private (int, int) RunBackgroundApps() => Show(BackgroundAppsStatus, BackgroundAppsResults, "Background Apps regression",
        Collect(() => new BackgroundAppRegressionHarnessService().Run().Results.Select(item => Check(item.Title, item.Passed, item.Detail)).ToList()));

    private (int, int) RunInstalledApps() => Show(InstalledAppsStatus, InstalledAppsResults, "Installed Apps regression",
        Collect(() => new InstalledAppsRegressionHarnessService().Run().Results.Select(item => Check(item.Title, item.Passed, item.Detail)).ToList()));

    private (int, int) RunSoftwareUpdate() => Show(SoftwareUpdateStatus, SoftwareUpdateResults, "Software Update regression",
        Collect(() => new SoftwareUpdateRegressionHarnessService().Run().Results.Select(item => Check(item.Title, item.Passed, item.Detail)).ToList()));

    private async Task<(int, int)> RunTechnicianReviewAsync() => Show(TechnicianReviewStatus, TechnicianReviewResults, "Technician Review regression",
        await Task.Run(() => Collect(() => FromReport(new TechnicianReviewRegressionHarnessService().Run()))));

    private async Task<(int, int)> RunRemoteSupportAsync() => Show(RemoteSupportStatus, RemoteSupportResults, "Remote Support regression",
        await Task.Run(() => Collect(() => FromReport(new RemoteSupportRegressionHarnessService().Run()))));

    /// <summary>
    /// The phase hardening boundaries plus the page-layer policy: the checks that must hold before
    /// the support features build on the shared services.
    /// </summary>
    private async Task<(int, int)> RunPreSupportAsync() => Show(PreSupportStatus, PreSupportResults, "Pre-support regression",
        await Task.Run(() => Collect(() =>
        {
            var checks = FromReport(new PhaseHardeningService().Evaluate());
            var policy = new UiArchitecturePolicyService();
            checks.Add(Check("UI layer order", policy.IsValidLayerOrder(policy.RequiredPresentationLayers) && !policy.IsValidLayerOrder(policy.RequiredPresentationLayers.Reverse()),
                "Page → ViewModel → Presentation/Intelligence Service → Authoritative Domain Service; any other order is rejected."));
            return checks;
        })));

    private async Task<(int, int)> RunHardEntitlementAuditAsync()
    {
        RunHardEntitlementAuditButton.IsEnabled = false;
        try
        {
            _auditResult = await new HardEntitlementAuditHarnessService().RunFullAsync();
            CopyHardEntitlementReportButton.IsEnabled = true;
            ExportHardEntitlementReportButton.IsEnabled = true;
            return Show(HardEntitlementAuditStatus, HardEntitlementAuditResults, "Hard entitlement audit",
                _auditResult.Checks.Select(item => Check($"[{item.Group}] {item.Title}", item.Passed, item.Detail)).ToList());
        }
        catch (Exception ex)
        {
            return Show(HardEntitlementAuditStatus, HardEntitlementAuditResults, "Hard entitlement audit",
                [Check("Audit run", false, "The audit could not run: " + ex.Message)]);
        }
        finally
        {
            RunHardEntitlementAuditButton.IsEnabled = true;
        }
    }

    private static List<PhaseHardeningCheck> FromReport(PhaseHardeningReport report) => report.Checks;

    private static PhaseHardeningCheck Check(string title, bool passed, string detail = "")
        => new() { Title = title, Passed = passed, Detail = detail };

    /// <summary>
    /// A harness that throws is recorded as one failed check so the other sections still run.
    /// </summary>
    private static List<PhaseHardeningCheck> Collect(Func<List<PhaseHardeningCheck>> run)
    {
        try
        {
            return run();
        }
        catch (Exception ex)
        {
            return [Check("Harness run", false, "The harness could not run: " + ex.Message)];
        }
    }

    private static string Line(PhaseHardeningCheck check)
        => $"{(check.Passed ? "PASS" : "FAIL")} — {check.Title}" + (string.IsNullOrWhiteSpace(check.Detail) ? string.Empty : $": {check.Detail}");

    private static (int, int) Show(InfoBar status, ItemsControl results, string title, List<PhaseHardeningCheck> checks)
    {
        results.ItemsSource = checks.Select(Line).ToList();
        var passed = checks.Count(check => check.Passed);
        SetStatus(status, title, passed, checks.Count);
        return (passed, checks.Count);
    }

    private static void SetStatus(InfoBar status, string title, int passed, int total)
    {
        status.IsOpen = true;
        status.Severity = passed == total ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        status.Title = title;
        status.Message = $"{passed}/{total} checks passed.";
    }
}
#endif
