#if !DEBUG
using GalnoNor.Optimizer.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Infrastructure;
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class DeveloperDiagnosticsPage : Page
    {
        /// <summary>
        /// Release-build form of the page: every run button listed here is switched off and each
        /// section's status bar explains that the checks need a debug build.
        /// </summary>
        public DeveloperDiagnosticsPage()
        {
            InitializeComponent();
            // Disabling the buttons stops their Click handlers from ever firing from the UI, so
            // the empty handlers below never run.
            RunAllButton.IsEnabled = false;
            RunPreSupportButton.IsEnabled = false;
            RunTechnicianReviewButton.IsEnabled = false;
            RunRemoteSupportButton.IsEnabled = false;
            RunSoftwareUpdateButton.IsEnabled = false;
            RunInstalledAppsButton.IsEnabled = false;
            RunHardEntitlementAuditButton.IsEnabled = false;
            // RegressionStatus is already open in the XAML, so only its severity and text are set
            // here.
            RegressionStatus.Severity = InfoBarSeverity.Informational;
            RegressionStatus.Title = "Developer diagnostics unavailable";
            RegressionStatus.Message = "This page is intentionally disabled outside DEBUG builds.";
            // The other status bars start closed in the XAML, so IsOpen must be set or the notice
            // stays hidden.
            PreSupportStatus.IsOpen = true;
            PreSupportStatus.Severity = InfoBarSeverity.Informational;
            PreSupportStatus.Title = "Developer diagnostics unavailable";
            PreSupportStatus.Message = "Pre-support regression is available only in DEBUG builds.";
            TechnicianReviewStatus.IsOpen = true;
            TechnicianReviewStatus.Severity = InfoBarSeverity.Informational;
            TechnicianReviewStatus.Title = "Developer diagnostics unavailable";
            TechnicianReviewStatus.Message = "Technician Review regression is available only in DEBUG builds.";
            RemoteSupportStatus.IsOpen = true;
            RemoteSupportStatus.Severity = InfoBarSeverity.Informational;
            RemoteSupportStatus.Title = "Developer diagnostics unavailable";
            RemoteSupportStatus.Message = "Remote Support regression is available only in DEBUG builds.";
            SoftwareUpdateStatus.IsOpen = true;
            SoftwareUpdateStatus.Severity = InfoBarSeverity.Informational;
            SoftwareUpdateStatus.Title = "Developer diagnostics unavailable";
            SoftwareUpdateStatus.Message = "Software Update regression is available only in DEBUG builds.";
            InstalledAppsStatus.IsOpen = true;
            InstalledAppsStatus.Severity = InfoBarSeverity.Informational;
            InstalledAppsStatus.Title = "Developer diagnostics unavailable";
            InstalledAppsStatus.Message = "Installed Apps regression is available only in DEBUG builds.";
        }

		/// <summary>
		/// These handlers stay even though they are empty, because the Click attributes in the XAML
		/// refer to them by name and the markup will not compile without them.
		/// </summary>
		private void RunInstalledAppsButton_Click(object sender, RoutedEventArgs e)
        {
        }

		private void RunSoftwareUpdateButton_Click(object sender, RoutedEventArgs e)
        {
        }
private async void RunRemoteSupportButton_Click(object sender, RoutedEventArgs e)
        {
        }
private async void RunTechnicianReviewButton_Click(object sender, RoutedEventArgs e)
        {
        }
private async void RunPreSupportButton_Click(object sender, RoutedEventArgs e)
        {
        }
private async void RunAllButton_Click(object sender, RoutedEventArgs e)
        {
        }
private async void OpenReportsFolderButton_Click(object sender, RoutedEventArgs e)
        {
        }
private void RunBackgroundAppsButton_Click(object sender, RoutedEventArgs e)
        {
        }

		private async void RunHardEntitlementAuditButton_Click(object sender, RoutedEventArgs e)
        {
        }

		private void CopyHardEntitlementReportButton_Click(object sender, RoutedEventArgs e)
        {
        }

		private async void ExportHardEntitlementReportButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
#endif
