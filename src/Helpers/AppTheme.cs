using Windows.UI;

namespace GalnoNor.Optimizer.Helpers;

/// <summary>
/// The dark card colours the Performance dialogs use (same values as the page's card brush and
/// dialog border).
/// </summary>
public static class AppTheme
{
    public static Color Card { get; } = Color.FromArgb(255, 13, 26, 39);
    public static Color CardBorder { get; } = Color.FromArgb(255, 27, 58, 82);
}
