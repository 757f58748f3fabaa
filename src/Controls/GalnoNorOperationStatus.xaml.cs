/*
 * Shows one status panel in either a busy form with a spinning progress ring or a finished form
 * with a glyph icon. ShowInfo, ShowSuccess and ShowError differ only in the glyph they pass to
 * ShowStatus. Each Show call overwrites the title and message, and Clear hides the whole panel and
 * blanks its text.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalnoNor.Optimizer.Controls;

public sealed partial class GalnoNorOperationStatus : UserControl
{
    public GalnoNorOperationStatus()
    {
        InitializeComponent();
    }

    public void ShowBusy(string title, string message)
    {
        StatusBorder.Visibility = Visibility.Visible;
        BusyProgressRing.Visibility = Visibility.Visible;
        BusyProgressRing.IsActive = true;
        // The icon is hidden while busy so that a glyph left over from an earlier status does not
        // appear beside the ring.
        StatusIcon.Visibility = Visibility.Collapsed;
        StatusTitleText.Text = title;
        StatusMessageText.Text = message;
    }

    public void ShowInfo(string title, string message)
    {
        ShowStatus(title, message, "\uE946");
    }

    public void ShowSuccess(string title, string message)
    {
        ShowStatus(title, message, "\uE73E");
    }

    public void ShowError(string title, string message)
    {
        ShowStatus(title, message, "\uE783");
    }

    public void Clear()
    {
        // The ring is stopped as well as collapsed, which matches the state ShowStatus leaves it
        // in.
        BusyProgressRing.IsActive = false;
        BusyProgressRing.Visibility = Visibility.Collapsed;
        StatusIcon.Visibility = Visibility.Collapsed;
        StatusBorder.Visibility = Visibility.Collapsed;
        StatusTitleText.Text = string.Empty;
        StatusMessageText.Text = string.Empty;
    }

    private void ShowStatus(string title, string message, string glyph)
    {
        StatusBorder.Visibility = Visibility.Visible;
        BusyProgressRing.IsActive = false;
        BusyProgressRing.Visibility = Visibility.Collapsed;
        StatusIcon.Glyph = glyph;
        StatusIcon.Visibility = Visibility.Visible;
        StatusTitleText.Text = title;
        StatusMessageText.Text = message;
    }
}
