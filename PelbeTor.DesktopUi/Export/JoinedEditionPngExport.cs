using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelbeTor.DesktopUi;

// The joined-edition views look this up next to JoinedEditionText (PelbeTor.Core); it draws WPF, so it
// is built here, in the WPF library, under that namespace.
namespace PelbeTor.Core;

/// <summary>PNG of a plot with its own title and axis captions around it, for the joined-edition views.</summary>
public static class JoinedEditionPngExport
{
    const double TitleBand = 28, XBand = 22, YBand = 22;

    /// <summary>Writes the plot as it is laid out on screen, under the title and beside the axis captions; overwrites the file.</summary>
    public static void ExportPlot(string path, string title, string xLabel, string yLabel, FrameworkElement plot)
    {
        ArgumentNullException.ThrowIfNull(plot);
        double w = plot.ActualWidth, h = plot.ActualHeight;
        if (!(w > YBand * 2) || !(h > TitleBand + XBand * 2))
            throw new InvalidOperationException(UiText.L("El gráfico no está visible; no se puede exportar.", "The plot is not laid out; it cannot be exported."));
        double dip = VisualTreeHelper.GetDpi(plot).PixelsPerDip;
        FormattedText Text(string s, double size, FontWeight weight) =>
            new(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, dip);
        PngPlotExporter.Export(path, plot, new PngExportOptions(), dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            var t = Text(title, 14, FontWeights.SemiBold); t.MaxTextWidth = w - 8; t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(t, new Point((w - t.Width) / 2, (TitleBand - t.Height) / 2));
            // The plot is shrunk into the space the captions leave, keeping what the user saw.
            var area = new Rect(YBand, TitleBand, w - YBand, h - TitleBand - XBand);
            dc.DrawRectangle(new VisualBrush(plot) { Stretch = Stretch.Fill }, null, area);
            var x = Text(xLabel, 12, FontWeights.Normal);
            dc.DrawText(x, new Point(area.Left + (area.Width - x.Width) / 2, h - XBand + (XBand - x.Height) / 2));
            var y = Text(yLabel, 12, FontWeights.Normal);
            dc.PushTransform(new RotateTransform(-90, 0, 0));
            dc.DrawText(y, new Point(-(area.Top + (area.Height + y.Width) / 2), (YBand - y.Height) / 2));
            dc.Pop();
        }, overwrite: true);
    }
}
