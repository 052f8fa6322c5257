using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Column sorting that keeps equal rows in their original order, compares numbers as numbers and text
/// with the current culture, instead of the default unstable object comparison.
/// </summary>
public static class StableGridSorting
{
    /// <param name="culture">Read at each sort, so a language change applies to the next click.</param>
    /// <param name="comparerFor">Optional comparer for a column; null uses the value comparison.</param>
    public static void Attach(DataGrid grid, Func<CultureInfo> culture, Func<DataGridColumn, IComparer?>? comparerFor)
    {
        ArgumentNullException.ThrowIfNull(grid); ArgumentNullException.ThrowIfNull(culture);
        grid.Sorting += (_, e) =>
        {
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path) || CollectionViewSource.GetDefaultView(grid.ItemsSource) is not ListCollectionView view) return;
            e.Handled = true;
            var direction = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            foreach (var column in grid.Columns) if (column != e.Column) column.SortDirection = null;
            e.Column.SortDirection = direction;
            var order = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            int i = 0; foreach (var item in view.SourceCollection) if (item is not null) order.TryAdd(item, i++);
            var comparer = comparerFor?.Invoke(e.Column);
            var compare = culture().CompareInfo;
            view.CustomSort = Comparer<object>.Create((a, b) =>
            {
                int c = comparer?.Compare(Value(a, path), Value(b, path)) ?? CompareValues(Value(a, path), Value(b, path), compare);
                if (direction == ListSortDirection.Descending) c = -c;
                return c != 0 ? c : order.GetValueOrDefault(a, int.MaxValue).CompareTo(order.GetValueOrDefault(b, int.MaxValue));
            });
        };
    }

    /// <summary>Data column names with ',', '[' or ']' cannot be a binding path; this binding reads the cell directly.</summary>
    public static Binding DataColumnBinding(string columnName) => new() { Converter = new DataColumnConverter(columnName), Mode = BindingMode.OneWay };

    static object? Value(object item, string path)
    {
        if (item is DataRowView row) return row.Row.Table.Columns.Contains(path) ? row[path] : null;
        object? current = item;
        foreach (var part in path.Split('.'))
            current = current is null ? null : TypeDescriptor.GetProperties(current)[part]?.GetValue(current);
        return current;
    }

    /// <summary>Missing values (null, DBNull, NaN) sort last; numbers before text when kinds differ.</summary>
    static int CompareValues(object? a, object? b, CompareInfo compare)
    {
        bool na = IsMissing(a), nb = IsMissing(b);
        if (na || nb) return na == nb ? 0 : na ? 1 : -1;
        if (TryNumber(a!, out var x) && TryNumber(b!, out var y)) return x.CompareTo(y);
        if (a is IComparable ca && a.GetType() == b!.GetType() && a is not string) return ca.CompareTo(b);
        return compare.Compare(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), CompareOptions.IgnoreCase);
    }

    static bool IsMissing(object? v) => v is null or DBNull || v is double d && double.IsNaN(d) || v is float f && float.IsNaN(f);
    static bool TryNumber(object v, out double value)
    {
        switch (v) { case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal: value = Convert.ToDouble(v, CultureInfo.InvariantCulture); return true; }
        value = 0; return false;
    }

    sealed class DataColumnConverter(string column) : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DataRowView row && row.Row.Table.Columns.Contains(column) ? row[column] : null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
