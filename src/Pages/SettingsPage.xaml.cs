/*
 * Shows and edits the account state, the saved preferences, the start-with-Windows setting and the
 * local data folder. On load the page fills its controls from the stored values while _loading is
 * set, so the change handlers that save preferences skip those programmatic changes. It then
 * initializes the auth service and renders the account section. Button handlers disable their
 * button while the awaited work runs and re-enable it in finally. Results and errors go to the one
 * shared InfoBar through Show.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Account sign-in/out, the preferences the services keep (analytics, experience mode, start with
/// Windows), the local data folder, and the way to Diagnostics &amp; About.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// The auth service is a shared instance; the startup and local data services are created for
    /// each page.
    /// </summary>
    private readonly SupabaseAuthService _authService = SupabaseAuthService.Instance;
    private readonly WindowsStartupService _startupService = new();
    private readonly LocalDataManagementService _localDataService = new();

    // Set while controls are filled from saved values, so their change events do not save again.
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
    }

    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Setting the radios' IsChecked raises their Checked events and setting IsOn raises
        // Toggled. While the flag is set, those handlers return instead of writing the same values
        // back. The finally clears the flag even if a read throws.
        _loading = true;
        try
        {
            var preferences = UserPreferenceService.Instance;
            preferences.EnsureLoaded();
            AnalyticsToggle.IsOn = preferences.AnalyticsEnabled;
            var advanced = preferences.ExperienceMode == ExperienceMode.Advanced;
            BeginnerModeRadio.IsChecked = !advanced;
            AdvancedModeRadio.IsChecked = advanced;
            StartWithWindowsToggle.IsOn = _startupService.IsEnabled();
            DataFolderText.Text = $"Folder: {_localDataService.DataDirectory}";
        }
        finally
        {
            _loading = false;
        }

        // The account section is rendered only after initialization completes, so IsSignedIn and
        // Email are read from the initialized service.
        await _authService.InitializeAsync();
        RenderAccount();
    }

    private void RenderAccount()
    {
        // Example: signed in with a blank email shows "Signed in."; signed out shows the sign-in
        // panel and hides the sign-out button.
        var signedIn = _authService.IsSignedIn;
        AccountStatusText.Text = signedIn
            ? string.IsNullOrWhiteSpace(_authService.Email) ? "Signed in." : $"Signed in as {_authService.Email}."
            : "Not signed in. Sign in to use your GalnoNor plan on this PC.";
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        try
        {
            var result = await _authService.SignInAsync(EmailTextBox.Text, AccountPasswordBox.Password);
            // The password box is cleared as soon as the call returns, on success and on failure
            // alike.
            AccountPasswordBox.Password = string.Empty;
            if (!result.Succeeded)
            {
                Show(InfoBarSeverity.Error, "Sign-in failed", result.Message);
                return;
            }

            // The plan is read from the server right away so the rest of the app sees it.
            var sync = await SupabaseSubscriptionSyncService.Instance.RefreshAsync();
            // A failed plan refresh does not undo the sign-in: the message still says Signed in,
            // with Warning severity and both messages joined.
            Show(sync.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Warning, "Signed in", $"{result.Message} {sync.Message}");
        }
        finally
        {
            SignInButton.IsEnabled = true;
            // Runs on every path, including the early return after a failed sign-in, so the panels
            // match the service state afterwards.
            RenderAccount();
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        try
        {
            // Signing out comes first; if it throws, the plan is not reset and the catch reports
            // the error.
            await _authService.SignOutAsync();
            // The signed-out PC keeps no plan of the account it left.
            await SubscriptionService.Instance.ResetToFreeAsync();
            Show(InfoBarSeverity.Informational, "Signed out", "This PC now uses GalnoNor Free until you sign in again.");
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("Settings.SignOut", ex);
            Show(InfoBarSeverity.Error, "Sign-out failed", ex.Message);
        }
        finally
        {
            SignOutButton.IsEnabled = true;
            RenderAccount();
        }
    }

    private async void AnalyticsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        await UserPreferenceService.Instance.SetAnalyticsEnabledAsync(AnalyticsToggle.IsOn);
    }

    private async void ExperienceModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // The mode is read from the Advanced radio rather than the sender, so either radio raising
        // Checked saves the same result: Advanced when that radio is checked, Beginner otherwise.
        var mode = AdvancedModeRadio.IsChecked == true ? ExperienceMode.Advanced : ExperienceMode.Beginner;
        await UserPreferenceService.Instance.SetExperienceModeAsync(mode);
    }

    private void StartWithWindowsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        try
        {
            _startupService.SetEnabled(StartWithWindowsToggle.IsOn);
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("Settings.StartWithWindows", ex);
            Show(InfoBarSeverity.Error, "Start with Windows could not be changed", ex.Message);
            // The toggle is set back to the actual state under the flag, so this handler returns
            // at once instead of calling SetEnabled again with the restored value.
            _loading = true;
            StartWithWindowsToggle.IsOn = _startupService.IsEnabled();
            _loading = false;
        }
    }

    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _localDataService.OpenDataDirectory();
        }
        catch (Exception ex)
        {
            Show(InfoBarSeverity.Error, "Could not open the data folder", ex.Message);
        }
    }

    private async void CheckDataButton_Click(object sender, RoutedEventArgs e)
    {
        CheckDataButton.IsEnabled = false;
        try
        {
            var result = await _localDataService.CheckJsonHealthAsync();
            DataHealthText.Text = result.Summary;
        }
        finally
        {
            CheckDataButton.IsEnabled = true;
        }
    }

    private async void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Clear local history?",
            Content = "GalnoNor deletes its local history, incident and timeline files. Your plan, preferences and account stay.",
            PrimaryButtonText = "Clear history",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // Cancel is the default button. Any result other than Primary, such as closing the dialog,
        // leaves the history untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        ClearHistoryButton.IsEnabled = false;
        try
        {
            var deleted = await _localDataService.ClearHistoryAsync();
            // Example: a count of 1 gives "1 local history file deleted.", and 3 gives "3 local
            // history files deleted."
            Show(InfoBarSeverity.Success, "History cleared", $"{deleted} local history file{(deleted == 1 ? string.Empty : "s")} deleted.");
        }
        finally
        {
            ClearHistoryButton.IsEnabled = true;
        }
    }

    private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        // When the page is not inside a Frame, nothing happens.
        Frame?.Navigate(typeof(DiagnosticsPage));
    }

    /// <summary>
    /// Each call overwrites the InfoBar's previous severity, title and message and reopens it.
    /// </summary>
    private void Show(InfoBarSeverity severity, string title, string message)
    {
        SettingsInfoBar.Severity = severity;
        SettingsInfoBar.Title = title;
        SettingsInfoBar.Message = message;
        SettingsInfoBar.IsOpen = true;
    }
}
