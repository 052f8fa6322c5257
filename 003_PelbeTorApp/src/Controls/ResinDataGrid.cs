using System.ComponentModel;
using System.Data;
using System.Windows.Controls;

namespace PelbeTor.App.Controls;

/// <summary>
/// Results grid with row and column virtualization disabled and stable,
/// culture-aware sorting attached.
/// </summary>
public class ResinDataGrid : DataGrid
{
    /// <summary>
    /// Virtualization is turned off at both the grid properties and the attached panel properties,
    /// so every row and column container is created and kept.
    /// </summary>
    public ResinDataGrid()
    {
        EnableRowVirtualization = false;
        EnableColumnVirtualization = false;

        VirtualizingPanel.SetIsVirtualizing(this, false);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Standard);

        PelbeTor.DesktopUi.StableGridSorting.Attach(this, () => PelbeTor.Core.UiText.Culture, null);
    }

    protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
    {
        base.OnAutoGeneratingColumn(e);
        // A column cancelled by a handler or the base call gets no sort path or binding.
        if (e.Cancel) {
            return;
        }

        // DataView / DataRowView rows
        if (ItemsSource is DataView
            || (e.PropertyDescriptor as PropertyDescriptor)?.ComponentType == typeof(DataRowView))
        {
            // Sorting uses the raw column name, even where the display binding is rebuilt below.
            e.Column.SortMemberPath = e.PropertyName;
            ApplyDataViewColumnBinding(e.Column, e.PropertyName);
            return;
        }
    }

    private static void ApplyDataViewColumnBinding(DataGridColumn column, string propertyName)
    {
        // Columns that are not bound columns keep the binding they were generated with.
        switch (column)
        {
            // Column names with characters that break a plain binding path
            // get a binding built for the data column instead.
            case DataGridBoundColumn bound when propertyName.IndexOfAny([',', '[', ']', '.', '/', '(', ')']) >= 0:
                bound.Binding = PelbeTor.DesktopUi.StableGridSorting.DataColumnBinding(propertyName);
                break;
        }
    }
}
