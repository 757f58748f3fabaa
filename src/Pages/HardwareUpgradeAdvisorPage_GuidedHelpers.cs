using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Pages;

public sealed partial class HardwareUpgradeAdvisorPage
{
    /// <summary>
    /// Shared dialog for candidate discovery steps: guidance text followed by the caller's
    /// controls, in the order given.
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

        // Callers decide what to do from the result; Primary means "Evaluate Candidate" was
        // chosen.
        return await dialog.ShowAsync();
    }

    /// <summary>
    /// The supported and contradicted boxes are not added here; callers that want them shown pass
    /// them in controls. A null contradicted box is accepted.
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

        // Primary means "Save Verification"; Cancel or dismissal returns None.
        return await dialog.ShowAsync();
    }
}
