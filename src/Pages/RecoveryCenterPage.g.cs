using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class RecoveryCenterPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private readonly global::GalnoNor.Optimizer.Services.RecoveryCenterService _service =
            new global::GalnoNor.Optimizer.Services.RecoveryCenterService();

        private readonly global::GalnoNor.Optimizer.Services.RecoveryCenterRegressionHarnessService _regression =
            new global::GalnoNor.Optimizer.Services.RecoveryCenterRegressionHarnessService();

        private global::GalnoNor.Optimizer.Models.RecoveryCenterSnapshot _snapshot =
            new global::GalnoNor.Optimizer.Models.RecoveryCenterSnapshot();

        public RecoveryCenterPage()
        {
            InitializeComponent();
            Loaded += RecoveryCenterPage_Loaded;
        }

        private async void RecoveryCenterPage_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async global::System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                _snapshot = await _service.LoadAsync(200);

                DirectUndoCountText.Text = _snapshot.DirectUndoCount.ToString("N0");
                GuidedCountText.Text = _snapshot.GuidedRecoveryCount.ToString("N0");
                TotalCountText.Text = _snapshot.TotalCount.ToString("N0");

                ApplyFilter();
            }
            catch (global::System.Exception exception)
            {
                global::GalnoNor.Optimizer.Services.GalnoNorDiagnosticLogService.LogException(
                    "RecoveryCenter.Refresh",
                    exception);

                ShowResult("Recovery Center could not load", exception.Message,
                    global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
            }
        }

        private void ApplyFilter()
        {
            var search = SearchTextBox.Text?.Trim() ?? string.Empty;
            IEnumerable<global::GalnoNor.Optimizer.Models.RecoveryCenterItem> items =
                _snapshot.Items;

            if (!string.IsNullOrWhiteSpace(search))
            {
                items = items.Where(item =>
                    item.SearchText.Contains(
                        search,
                        global::System.StringComparison.OrdinalIgnoreCase));
            }

            var filter = (FilterComboBox.SelectedItem as global::Microsoft.UI.Xaml.Controls.ComboBoxItem)
                ?.Content?.ToString() ?? "All activity";

            items = filter switch
            {
                "Direct undo" => items.Where(item =>
                    item.Availability == global::GalnoNor.Optimizer.Models
                        .RecoveryAvailability.DirectUndo),

                "Recovery paths" => items.Where(item =>
                    item.Availability == global::GalnoNor.Optimizer.Models
                        .RecoveryAvailability.GuidedRecovery),

                "Review only" => items.Where(item =>
                    item.Availability == global::GalnoNor.Optimizer.Models
                        .RecoveryAvailability.ReviewOnly),

                "Not reversible" => items.Where(item =>
                    item.Availability == global::GalnoNor.Optimizer.Models
                        .RecoveryAvailability.NotReversible),

                "Already undone" => items.Where(item =>
                    item.Availability == global::GalnoNor.Optimizer.Models
                        .RecoveryAvailability.AlreadyUndone),

                _ => items
            };

            var list = items.ToList();
            RecoveryListView.ItemsSource = list;
            EmptyText.Visibility = list.Count == 0
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private async void RecoveryActionButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is not global::Microsoft.UI.Xaml.Controls.Button button ||
                button.CommandParameter is not global::GalnoNor.Optimizer.Models.RecoveryCenterItem item)
            {
                return;
            }

            switch (item.ActionKind)
            {
                case global::GalnoNor.Optimizer.Models.RecoveryActionKind.UndoLatestStartup:
                    await UndoStartupAsync(item);
                    break;
                case global::GalnoNor.Optimizer.Models.RecoveryActionKind.OpenRecycleBin:
                    var opened = _service.OpenRecycleBin(out var openMessage);
                    ShowResult(
                        opened ? "Recycle Bin opened" : "Recycle Bin",
                        openMessage,
                        opened
                            ? global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success
                            : global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    break;
                case global::GalnoNor.Optimizer.Models.RecoveryActionKind.OpenModule:
                    if (!string.IsNullOrWhiteSpace(item.TargetRoute))
                    {
                        MainWindow.Current?.NavigateToAdvancedTool(item.TargetRoute);
                    }

                    break;
            }
        }

        private async global::System.Threading.Tasks.Task UndoStartupAsync(
            global::GalnoNor.Optimizer.Models.RecoveryCenterItem item)
        {
            var dialog = new global::Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Undo latest Startup change?",
                Content = item.Summary +
                    "\n\nGalnoNor will use the exact Startup Manager rollback record " +
                    "and restore the previous enabled/disabled state. Recovery is " +
                    "available on all plans.",
                PrimaryButtonText = "Undo Change",
                CloseButtonText = "Cancel",
                DefaultButton = global::Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();

            if (result != global::Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                return;
            }

            var undo = await _service.UndoLatestStartupAsync();

            ShowResult(
                undo.Success ? "Startup change undone" : "Startup undo did not complete",
                undo.Message,
                undo.Success
                    ? global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success
                    : global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);

            await RefreshAsync();
        }

        private async void RefreshButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
            => await RefreshAsync();

        private void SearchTextBox_TextChanged(
            object sender,
            global::Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
            => ApplyFilter();

        private void FilterComboBox_SelectionChanged(
            object sender,
            global::Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (RecoveryListView is not null)
            {
                ApplyFilter();
            }
        }

        private async void RegressionButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var summary = await _regression.RunAsync();

            var message = string.Join(
                Environment.NewLine,
                summary.Results.Select(result =>
                    $"{result.Badge} — {result.Title}: {result.Detail}"));

            ShowResult(
                summary.AllPassed
                    ? $"Regression passed {summary.PassedCount}/{summary.TotalCount}"
                    : $"Regression review {summary.PassedCount}/{summary.TotalCount}",
                message,
                summary.AllPassed
                    ? global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success
                    : global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
        }

        private void ShowResult(
            string title,
            string message,
            global::Microsoft.UI.Xaml.Controls.InfoBarSeverity severity)
        {
            ResultInfoBar.Title = title;
            ResultInfoBar.Message = message;
            ResultInfoBar.Severity = severity;
            ResultInfoBar.IsOpen = true;
        }

        private async void WhyRecoveryButton_Click(
            object sender,
            global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is not global::Microsoft.UI.Xaml.Controls.Button button)
            {
                return;
            }

            if (button.CommandParameter is not
                global::GalnoNor.Optimizer.Models.RecoveryCenterItem item)
            {
                return;
            }

            await global::GalnoNor.Optimizer.Services.UniversalExplanationDialogService
                .ShowAsync(
                    XamlRoot,
                    global::GalnoNor.Optimizer.Services.UniversalExplanationService.Instance
                        .FromRecoveryItem(item));
        }
    }
}
