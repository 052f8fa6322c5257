/*
 * Draws the reference decay for the reference assistant as a caption, a chart and a notice
 * underneath. SetData fills all three from a snapshot, and SetPending shows a message in place of
 * points. The chart plots ln|I/I₀| against b for each acquisition, keeping the sign of each point.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Signed diagnostic chart of the reference decay; ReferenceAssistantWindow.xaml places it by this name.</summary>
public partial class ReferenceDiagnosticPanel : UserControl
{
    readonly TextBlock _caption = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
    readonly DecayChart _chart = new() { MinHeight = 220 };

    public ReferenceDiagnosticPanel()
    {
        // Caption docks top and notice bottom; the chart is added last so that, as the last child
        // of the DockPanel, it fills the space left between them.
        var root = new DockPanel();
        DockPanel.SetDock(_caption, Dock.Top); DockPanel.SetDock(_notice, Dock.Bottom);
        root.Children.Add(_caption); root.Children.Add(_notice); root.Children.Add(_chart);
        Content = root;
    }

    /// <summary>Every original acquisition is drawn with its sign (ln|I| against b, negatives marked), so nothing is hidden before a fit.</summary>
    public void SetData(ReferenceDiagnosticSnapshot snapshot, string selectedLabel, string suggestedLabel, string previousRampHint, string protocolNotice)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _caption.Text = Caption(selectedLabel, suggestedLabel) + UiText.L($" · {snapshot.Experiments.Length} adquisiciones originales", $" · {snapshot.Experiments.Length} original acquisitions");
        // Blank or whitespace-only hints are dropped, so the notice holds only the lines that
        // carry text, one per line.
        _notice.Text = string.Join("\n", new[] { previousRampHint, protocolNotice }.Where(t => !string.IsNullOrWhiteSpace(t)));
        _chart.Set(snapshot.BValues, snapshot.Signals, "");
    }

    public void SetPending(string selectedLabel, string suggestedLabel, string message, string previousRampHint)
    {
        _caption.Text = Caption(selectedLabel, suggestedLabel);
        // A null hint becomes an empty notice; the chart is emptied and shows the message instead.
        _notice.Text = previousRampHint ?? "";
        _chart.Set([], [], message);
    }

    /// <summary>
    /// An empty selection shows "—"; the suggestion is appended only when it is non-blank and
    /// differs from the selection.
    /// </summary>
    static string Caption(string selected, string suggested) =>
        UiText.L("Candidata: ", "Candidate: ") + (string.IsNullOrWhiteSpace(selected) ? "—" : selected)
        + (string.IsNullOrWhiteSpace(suggested) || suggested == selected ? "" : UiText.L(" · sugerida: ", " · suggested: ") + suggested);

    sealed class DecayChart : FrameworkElement
    {
        double[] _b = [], _s = []; string _message = "";
        /// <summary>
        /// Null arguments become empty values, and InvalidateVisual makes WPF call OnRender again
        /// with the new data.
        /// </summary>
        public void Set(double[] b, double[] s, string message) { _b = b ?? []; _s = s ?? []; _message = message ?? ""; InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill covers the whole element, so it takes mouse hits even where
            // nothing else is drawn.
            double w = ActualWidth, h = ActualHeight; dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText F(string t, double size, Brush b) => new(t, UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, b, dpi);
            int n = Math.Min(_b.Length, _s.Length);
            // Zero and non-finite signals are skipped because ln|0| is undefined; an index is used
            // only while both arrays have it.
            var pts = Enumerable.Range(0, n).Where(i => double.IsFinite(_b[i]) && double.IsFinite(_s[i]) && _s[i] != 0).ToArray();
            if (pts.Length == 0) { dc.DrawText(F(_message.Length > 0 ? _message : UiText.L("Sin observaciones que mostrar", "No observations to show"), 13, Brushes.SlateGray), new Point(8, 8)); return; }
            var area = new Rect(60, 10, Math.Max(1, w - 76), Math.Max(1, h - 50));
            // When all points share one b, the span is widened to one unit so X does not divide by
            // zero.
            double bmin = pts.Min(i => _b[i]), bmax = pts.Max(i => _b[i]); if (bmax <= bmin) bmax = bmin + 1;
            // I₀ is the magnitude at the smallest b, so that point sits at ln 1 = 0. Example: I₀ =
            // 100 and a signal of −25 give ln 0.25 ≈ −1.39, drawn as a hollow point.
            double i0 = Math.Abs(_s[pts.MinBy(i => _b[i])]);
            double Ln(int i) => Math.Log(Math.Abs(_s[i]) / i0);
            // The top of the axis is never below 0, so the I₀ level always fits. A flat set of
            // values gets one unit of span.
            double ymin = pts.Min(Ln), ymax = Math.Max(0, pts.Max(Ln)); if (ymax <= ymin) ymin = ymax - 1;
            double X(double b) => area.Left + (b - bmin) / (bmax - bmin) * area.Width;
            double Y(double y) => area.Bottom - (y - ymin) / (ymax - ymin) * area.Height;
            // Only ymin gets a value label on the y axis; the top is 0 or the largest ln value.
            dc.DrawRectangle(null, new Pen(Brushes.SlateGray, .8), area);
            dc.DrawText(F("b (s/m²)", 12, Brushes.SlateGray), new Point(area.Left + area.Width / 2 - 24, area.Bottom + 18));
            dc.DrawText(F(bmin.ToString("0.##E+0", CultureInfo.InvariantCulture), 11, Brushes.SlateGray), new Point(area.Left, area.Bottom + 2));
            dc.DrawText(F(bmax.ToString("0.##E+0", CultureInfo.InvariantCulture), 11, Brushes.SlateGray), new Point(area.Right - 40, area.Bottom + 2));
            dc.DrawText(F("ln|I/I₀|", 12, Brushes.SlateGray), new Point(2, area.Top));
            dc.DrawText(F(ymin.ToString("0.0", UiText.Culture), 11, Brushes.SlateGray), new Point(20, area.Bottom - 14));
            foreach (var i in pts)
            {
                var p = new Point(X(_b[i]), Y(Ln(i)));
                // Negative window means are not clipped away: they are shown as hollow red points.
                if (_s[i] > 0) dc.DrawEllipse(Brushes.SteelBlue, null, p, 3.5, 3.5);
                else dc.DrawEllipse(null, new Pen(Brushes.Firebrick, 1.5), p, 4, 4);
            }
            dc.DrawText(F(UiText.L("● señal positiva   ○ señal negativa (|I|)", "● positive signal   ○ negative signal (|I|)"), 11, Brushes.SlateGray), new Point(area.Left + 6, area.Top + 4));
        }
    }
}
