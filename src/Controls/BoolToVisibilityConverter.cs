using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GalnoNor.Optimizer.Controls;

/// <summary>
/// The app-wide BoolToVisibilityConverter resource (App.xaml) that x:Bind converters name: true is
/// Visible, anything else Collapsed.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility.Visible;
}
