/*
 * Provides a base class that raises PropertyChanged for view models, plus two converters for
 * navigation entries. SetProperty assigns and notifies only when the value actually changes, and
 * returns whether it did. The label converter splits a label such as "03 Samples" into "03" and
 * "Samples". The selection converter compares an entry's string key with the current view number.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace PelbeTor.App.ViewModels;

/// <summary>Minimal observable property implementation kept local to avoid a UI framework dependency.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The compiler supplies the calling property's name. If the value is equal under the default
    /// comparer, nothing is assigned and no event is raised.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Extracts leading Arabic numbers from display labels without changing the labels used by commands and persisted view state.</summary>
public sealed class NavigationLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var text = value?.ToString()?.Trim() ?? "";
        // A label counts as prefixed only when it starts with exactly two digits followed by
        // whitespace. "3 Data" and "123 Data" are not prefixed.
        var prefixed = text.Length > 2 && char.IsDigit(text[0]) && char.IsDigit(text[1]) && char.IsWhiteSpace(text[2]);
        // With the parameter "Number", a prefixed label yields its two digits and any other label
        // yields "↗". Otherwise the text after the prefix is returned. For example, "07  Results"
        // gives "07" or "Results".
        return parameter?.ToString() == "Number"
            ? prefixed ? text[..2] : "↗"
            : prefixed ? text[2..].TrimStart() : text;
    }

    /// <summary>
    /// Label edits never flow back to the source.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Highlights the entry point that actually opened the current section.</summary>
public sealed class NavigationSelectionConverter : IMultiValueConverter
{
    /// <summary>
    /// For example, key "2" with current value 2 gives true. A non-numeric key, a non-int current
    /// value or a wrong number of values gives false instead of throwing.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        values.Length == 2 && values[0] is string key && int.TryParse(key, out int viewKey) && values[1] is int current && viewKey == current;

    /// <summary>
    /// Returning UnsetValue for each target leaves every source unchanged.
    /// </summary>
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) =>
        targetTypes.Select(_ => DependencyProperty.UnsetValue).ToArray();
}
