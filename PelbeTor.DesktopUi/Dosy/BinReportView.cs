using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Fills the DOSY window's BIN report (attenuation plot, experiment table and filter) from one
/// <see cref="DosyBinReport"/>. The plot is taken as a FrameworkElement because the program's plot
/// control lives in the App, which this library cannot reference.
/// </summary>
public sealed class BinReportView(DosyBinReport report)
{
    readonly DosyBinReport _report = report ?? throw new ArgumentNullException(nameof(report));

    /// <summary>
    /// Shows the rows the filter (all / used / rejected) selects, D corrected by fRef·fT when asked,
    /// and draws their signed attenuation (b in 10⁹ s/m², area over the BIN's largest |area|).
    /// </summary>
    public void Refresh(FrameworkElement plot, DataGrid table, ComboBox filter, bool showAllRejected, bool corrected, string language)
    {
        ArgumentNullException.ThrowIfNull(plot); ArgumentNullException.ThrowIfNull(table); ArgumentNullException.ThrowIfNull(filter);
        if (filter.Items.Count == 0)
        {
            foreach (var item in language == "es" ? new[] { "Todos", "Usados", "Rechazados" } : ["All", "Used", "Rejected"]) filter.Items.Add(item);
            // Selecting raises SelectionChanged, whose refresh finds the items filled and simply runs first.
            filter.SelectedIndex = 0;
        }
        // "All" hides rejected experiments unless the check box asks for them; choosing
        // "Rejected" is itself that request.
        var rows = _report.Experiments.Where(e => filter.SelectedIndex switch
        {
            1 => !e.Rejected,
            2 => e.Rejected,
            _ => showAllRejected || !e.Rejected,
        }).Select(e => corrected ? e with { Diffusion = e.Diffusion * _report.CorrectionFactor } : e).ToArray();
        table.ItemsSource = rows;
        double scale = Math.Max(1e-280, _report.Experiments.Select(e => Math.Abs(e.Area)).DefaultIfEmpty(0).Max());
        // The plot control lives in the App; its XValues/YValues are set by name.
        void Set(string name, double[] values) => (plot.GetType().GetProperty(name)
            ?? throw new InvalidOperationException(UiText.L($"El gráfico no tiene {name}.", $"The plot has no {name}."))).SetValue(plot, values);
        Set("XValues", rows.Select(e => e.B * 1e-9).ToArray());
        Set("YValues", rows.Select(e => e.Area / scale).ToArray());
    }
}
