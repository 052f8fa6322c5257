/*
 * Provides WPF binding helpers for numeric text that accept a comma or a point as the decimal
 * separator. Each one swaps commas for points and parses with the invariant culture. The flexible
 * converter returns UnsetValue on bad input, so the binding rejects the edit. The scientific
 * converter returns sentinel values instead, and the validation rule returns a message. Both
 * converters format doubles with the round-trip "R" format.
 */
using PelbeTor.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeTor.App.Infrastructure;

/// <summary>Accepts both comma and point decimal separators.</summary>
public sealed class FlexibleNumberConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch { double d => d.ToString("R", UiText.Culture), IFormattable f => f.ToString(null, UiText.Culture), _ => value };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // For example, "1,5" becomes "1.5" and parses as 1.5. "1.000,5" becomes "1.000.5" and
        // fails to parse.
        var invariant = value?.ToString()?.Trim().Replace(',', '.');
        // Text such as "NaN" or "Infinity" parses, but the finite check rejects it.
        if (!double.TryParse(invariant, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
            return DependencyProperty.UnsetValue;
        if (targetType == typeof(int))
        {
            // An int target needs a whole number within range. "3,0" gives 3, while "3,5" or
            // "3e10" is rejected.
            if (parsed != Math.Truncate(parsed) || parsed is > int.MaxValue or < int.MinValue) return DependencyProperty.UnsetValue;
            return (int)parsed;
        }
        return parsed;
    }
}

/// <summary>Unlike the flexible converter, unparsable input yields NaN or int.MinValue instead of rejecting the edit.</summary>
public sealed class ScientificNumberConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch { double d => d.ToString("R", UiText.Culture), IFormattable f => f.ToString(null, UiText.Culture), _ => value };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool finite = double.TryParse(value?.ToString()?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed);
        // For an int target, any bad, fractional or out-of-range input becomes int.MinValue. For
        // example, "2.5" gives int.MinValue.
        if (targetType == typeof(int)) return finite && parsed == Math.Truncate(parsed) && parsed is >= int.MinValue and <= int.MaxValue ? (int)parsed : int.MinValue;
        // Any other target gets NaN for bad input.
        return finite ? parsed : double.NaN;
    }
}

/// <summary>Rejects input that is not a finite number with either decimal separator.</summary>
public sealed class FiniteNumberRule : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        // The rule uses the same parsing as the converters, so the rule and the converters agree
        // on what counts as valid.
        if (!double.TryParse(value?.ToString()?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
            return new ValidationResult(false, UiText.T("Introduzca un número finito (coma o punto decimal)."));
        return ValidationResult.ValidResult;
    }
}
