/*
 * Shared property-change notification for view models, used by every setter that goes through
 * SetProperty.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalnoNor.Optimizer.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the event when the default equality comparer finds the value unchanged, and returns
    /// whether a new value was stored; the compiler fills in the calling property's name.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Raises the event unconditionally, without comparing or storing any value.
    /// </summary>
    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
