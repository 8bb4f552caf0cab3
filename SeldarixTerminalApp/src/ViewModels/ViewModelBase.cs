using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Plain INotifyPropertyChanged base with hand-rolled plumbing.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Sets a backing field and raises PropertyChanged once when the value actually changes.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no notification and return false, so callers can skip follow-up work
        // when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The field is assigned before notifying so handlers read the new value.
        OnPropertyChanged(name);
        return true;
    }
}
