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

    public void Refresh(FrameworkElement plot, DataGrid table, ComboBox filter, bool showAllRejected, bool corrected, string language)
        => throw new NotImplementedException();
}
