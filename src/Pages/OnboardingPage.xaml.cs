/*
 * Loads the shared user preferences into the onboarding controls, then on any of three button
 * clicks saves the selected experience mode, analytics choice and onboarding completion before
 * navigating to the button's destination.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Windows.ApplicationModel.DataTransfer;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// First-run page where the user picks the experience mode and analytics consent.
/// </summary>
public sealed partial class OnboardingPage : Page
{
    public OnboardingPage()
    {
        InitializeComponent();

        // Load existing preferences
        UserPreferenceService.Instance.EnsureLoaded();
        AnalyticsToggle.IsOn = UserPreferenceService.Instance.AnalyticsEnabled;
        // Both radios are set explicitly, so exactly one starts checked; any mode other than
        // Advanced shows as Beginner.
        bool advanced = UserPreferenceService.Instance.ExperienceMode == ExperienceMode.Advanced;
        BeginnerModeRadio.IsChecked = !advanced;
        AdvancedModeRadio.IsChecked = advanced;
    }

    private async void FirstScanButton_Click(object sender, RoutedEventArgs e)
    {
        // The save is awaited before navigating so the next page sees the stored choices; a null
        // MainWindow.Current skips navigation.
        await SaveAsync();
        MainWindow.Current?.NavigateToSmartScan();
    }

    private async void DashboardButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveAsync();
        MainWindow.Current?.NavigateToDashboard();
    }

    private async void PlansButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveAsync();
        MainWindow.Current?.NavigateToUpgrade("onboarding_plan_education");
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // IsChecked is nullable, so only an explicit true selects Advanced; false or null falls
        // back to Beginner.
        var mode = AdvancedModeRadio.IsChecked == true
            ? ExperienceMode.Advanced
            : ExperienceMode.Beginner;
        await UserPreferenceService.Instance.SetExperienceModeAsync(mode);
        await UserPreferenceService.Instance.SetAnalyticsEnabledAsync(AnalyticsToggle.IsOn);
        // Onboarding is marked complete last, after mode and analytics are stored.
        await UserPreferenceService.Instance.CompleteOnboardingAsync("1.0.3");
    }
}
