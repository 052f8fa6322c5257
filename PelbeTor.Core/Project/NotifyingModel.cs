using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Base of the editable Core models that WPF grids bind to directly (no System.Windows here).</summary>
public abstract class NotifyingModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
