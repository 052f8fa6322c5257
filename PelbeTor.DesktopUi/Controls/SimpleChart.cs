/*
 * A small x/y chart. Each series added with Add is drawn as dots or as connected line segments,
 * and all series share linear axes fitted to their finite points. Clear and Add each trigger a
 * redraw.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Small x/y chart for the DesktopUi windows: point series and line series on linear or log-y axes.</summary>
internal sealed class SimpleChart : FrameworkElement
{
    /// <summary>
    /// The arrays are held as passed, so OnRender reads them as they are at drawing time.
    /// </summary>
    readonly List<(double[] X, double[] Y, Brush Brush, bool Line)> _series = [];
    public string XTitle { get; set; } = "";
    public string YTitle { get; set; } = "";
    public string Empty { get; set; } = "";

    public void Clear() { _series.Clear(); InvalidateVisual(); }
    public void Add(double[] x, double[] y, Brush brush, bool line) { _series.Add((x, y, brush, line)); InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight; dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        void Text(string t, double x, double y) { if (t.Length > 0) dc.DrawText(new FormattedText(t, UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.SlateGray, dpi), new Point(x, y)); }
        // The ranges are taken over all series together, so every series shares the same axes.
        // Pairs beyond the shorter array of a series are ignored.
        var points = _series.SelectMany(s => Enumerable.Range(0, Math.Min(s.X.Length, s.Y.Length)).Select(i => (X: s.X[i], Y: s.Y[i]))).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
        // When no finite point exists, only the Empty text is drawn, and nothing at all if it is
        // empty.
        if (points.Length == 0) { Text(Empty, 8, 8); return; }
        var area = new Rect(56, 8, Math.Max(1, w - 68), Math.Max(1, h - 40));
        double x0 = points.Min(p => p.X), x1 = points.Max(p => p.X), y0 = points.Min(p => p.Y), y1 = points.Max(p => p.Y);
        // A zero span is widened by ±0.5: if every x is 2, the axis runs from 1.5 to 2.5 with the
        // points centred.
        if (x1 <= x0) { x0 -= .5; x1 += .5; }
        if (y1 <= y0) { y0 -= .5; y1 += .5; }
        double X(double v) => area.Left + (v - x0) / (x1 - x0) * area.Width;
        double Y(double v) => area.Bottom - (v - y0) / (y1 - y0) * area.Height;
        dc.DrawRectangle(null, new Pen(Brushes.SlateGray, .8), area);
        Text(x0.ToString("G3", UiText.Culture), area.Left, area.Bottom + 2); Text(x1.ToString("G3", UiText.Culture), area.Right - 36, area.Bottom + 2);
        Text(y1.ToString("G3", UiText.Culture), 2, area.Top); Text(y0.ToString("G3", UiText.Culture), 2, area.Bottom - 12);
        Text(XTitle, area.Left + area.Width / 2 - 30, area.Bottom + 16); Text(YTitle, 2, area.Top + area.Height / 2);
        foreach (var (xs, ys, brush, line) in _series)
        {
            // Non-finite points are removed before segments are joined, so a line runs straight
            // across such a gap instead of breaking.
            var pts = Enumerable.Range(0, Math.Min(xs.Length, ys.Length)).Where(i => double.IsFinite(xs[i]) && double.IsFinite(ys[i])).Select(i => new Point(X(xs[i]), Y(ys[i]))).ToArray();
            if (line) for (int i = 1; i < pts.Length; i++) dc.DrawLine(new Pen(brush, 1.5), pts[i - 1], pts[i]);
            else foreach (var p in pts) dc.DrawEllipse(brush, null, p, 3, 3);
        }
    }
}
