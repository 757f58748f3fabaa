/*
 * Shared dialog and utility helpers for the upgrade advisor page. Two builders put guidance text
 * above caller-supplied controls and return the ContentDialogResult, so callers decide what to do
 * on the primary button. Other helpers open stored source URLs in the browser, hash files, look up
 * a button style from page resources and report export errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage
{
    /// <summary>
    /// The caller's controls are appended in the order given, below the guidance text. The primary
    /// button is the default, so Enter chooses "Evaluate Candidate"; the caller must check for
    /// Primary before acting.
    /// </summary>
    private async Task<ContentDialogResult> ShowCandidateDiscoveryGuidanceDialogAsync(string title, string guidance, params UIElement[] controls)
    {
        var panel = new StackPanel { Spacing = 10, MaxWidth = 640 };
        panel.Children.Add(new TextBlock { Text = guidance, TextWrapping = TextWrapping.Wrap });
        foreach (var control in controls)
            panel.Children.Add(control);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = panel,
            PrimaryButtonText = "Evaluate Candidate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Same layout, but narrower at 620 and with a "Save Verification" primary button. The caller
    /// decides from the returned result whether to save.
    /// </summary>
    private async Task<ContentDialogResult> ShowGuidanceDialogAsync(string title, string guidance, CheckBox supported, CheckBox? contradicted, params UIElement[] controls)
    {
        var panel = new StackPanel { Spacing = 10, MaxWidth = 620 };
        panel.Children.Add(new TextBlock { Text = guidance, TextWrapping = TextWrapping.Wrap });
        foreach (var control in controls)
            panel.Children.Add(control);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = panel,
            PrimaryButtonText = "Save Verification",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        return await dialog.ShowAsync();
    }

    /// <summary>
    /// The style is looked up in the page's Resources by key each time it is read; it is not
    /// cached.
    /// </summary>
    private Style BadgedCompletionActionButtonStyle => (Style)Resources["BadgedCompletionActionButtonStyle"];

    /// <summary>
    /// The window that hosts the evidence review dialog: the app's main window.
    /// </summary>
    private static Window? ResolveEvidenceReviewWindow() => (Application.Current as App)?.MainWindow;

    /// <summary>
    /// Opens an official source in the browser. Only absolute http and https addresses are opened.
    /// </summary>
    private async Task LaunchUriAsync(string url)
    {
        // The URL is trimmed before parsing, so surrounding whitespace in a stored URL does not
        // fail. The scheme check turns away absolute URIs such as file: or mailto:.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowCandidateDiscoveryError("The evidence source could not be opened: only http and https web addresses are supported.");
            return;
        }

        // The launcher returns false when the address could not be opened. The message then shows
        // the normalized absolute form of the URI.
        if (!await Windows.System.Launcher.LaunchUriAsync(uri))
        {
            ShowCandidateDiscoveryError("The evidence source could not be opened: " + uri.AbsoluteUri);
        }
    }

    /// <summary>
    /// Lower-case hex SHA-256 of a file on disk.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        // `using` disposes the stream once the hash is computed. HashData reads the whole stream
        // from its current position.
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns upper-case digits, so the result is lowered, giving 64
        // lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// The call waits until the user closes the error dialog, so the caller continues only after it
    /// is dismissed.
    /// </summary>
    private async Task ShowCandidateExportErrorAsync(string title, string message)
    {
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
    }
}
