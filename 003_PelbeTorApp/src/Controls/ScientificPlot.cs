/*
 * Draws an x/y chart in WPF from arrays it is handed: a primary series, an optional secondary
 * series, overlay curves, named curves with a clickable legend, an optional noise trace and a
 * threshold line. Dependency properties and SetData supply the data, and their change callback
 * drops the zoom and raises ViewChanged. Each render and PNG export goes through Draw. Draw fits
 * an x range (the zoom window or all series), fits y over the points inside it, and draws grid,
 * series, selection mark and legend. It also stores the plot rectangle and legend boxes that the
 * mouse handlers and TryGetDataX hit-test against. Zoom limits live in the space Tx maps x into,
 * which is log10 when LogXAxis is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.Controls;

/// <summary>
/// Chooses a solid or dashed stroke for a named curve in Draw.
/// </summary>
public enum ScientificCurveStyle { Line, DashedLine }

/// <summary>One named curve of <see cref="ScientificPlot.SetData"/>; hidden curves stay in the legend so they can be shown.</summary>
public sealed record ScientificPlotCurve(string Name, double[] X, double[] Y)
{
    public ScientificCurveStyle Style { get; init; }
    public Color Color { get; init; } = Color.FromRgb(31, 95, 191);
    public double StrokeThickness { get; init; } = 1.5;
    /// <summary>
    /// Settable after construction, unlike the other members, because a click on the curve's legend
    /// entry flips it and redraws.
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Chains to the primary constructor, then overwrites the init properties, so a null color
    /// falls back to the same blue as the default.
    /// </summary>
    public ScientificPlotCurve(string name, double[] x, double[] y, ScientificCurveStyle style = ScientificCurveStyle.Line,
        Color? color = null, double strokeThickness = 1.5, bool visible = true) : this(name, x, y)
    { Style = style; Color = color ?? Color.FromRgb(31, 95, 191); StrokeThickness = strokeThickness; Visible = visible; }
}

/// <summary>
/// Plain x/y chart: a primary series (line and optional points), an optional secondary series on the
/// same axes, overlay curves and named curves, with wheel zoom, a selected point and PNG export.
/// It only draws what it is given; it never changes the data.
/// </summary>
public class ScientificPlot : FrameworkElement
{
    /// <summary>
    /// Metadata for data-bearing properties: redraw on change and run DataChanged, which drops the
    /// zoom window and an out-of-range selection.
    /// </summary>
    static FrameworkPropertyMetadata Render(object value) => new(value, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((ScientificPlot)d).DataChanged());
    public static readonly DependencyProperty XValuesProperty = DependencyProperty.Register(nameof(XValues), typeof(double[]), typeof(ScientificPlot), Render(Array.Empty<double>()));
    public static readonly DependencyProperty YValuesProperty = DependencyProperty.Register(nameof(YValues), typeof(double[]), typeof(ScientificPlot), Render(Array.Empty<double>()));
    public static readonly DependencyProperty SecondaryYValuesProperty = DependencyProperty.Register(nameof(SecondaryYValues), typeof(double[]), typeof(ScientificPlot), Render(Array.Empty<double>()));
    /// <summary>
    /// Overlay curves share the data callback; null means no overlays.
    /// </summary>
    public static readonly DependencyProperty OverlaySeriesProperty = DependencyProperty.Register(nameof(OverlaySeries), typeof(IReadOnlyList<PlotCurve>), typeof(ScientificPlot), Render(null!));
    public static readonly DependencyProperty XAxisTitleProperty = DependencyProperty.Register(nameof(XAxisTitle), typeof(string), typeof(ScientificPlot), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty YAxisTitleProperty = DependencyProperty.Register(nameof(YAxisTitle), typeof(string), typeof(ScientificPlot), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty InvertXAxisProperty = DependencyProperty.Register(nameof(InvertXAxis), typeof(bool), typeof(ScientificPlot), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Log mode also uses the data callback, since the stored zoom limits are in log10 units and
    /// would mean something else on a linear axis.
    /// </summary>
    public static readonly DependencyProperty LogXAxisProperty = DependencyProperty.Register(nameof(LogXAxis), typeof(bool), typeof(ScientificPlot), Render(false));
    public static readonly DependencyProperty ShowPrimaryPointsProperty = DependencyProperty.Register(nameof(ShowPrimaryPoints), typeof(bool), typeof(ScientificPlot), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(nameof(PrimaryBrush), typeof(Brush), typeof(ScientificPlot), new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(31, 95, 191)), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Getters and setters turn null into an empty array, so the drawing code can read Length
    /// without checks.
    /// </summary>
    public double[] XValues { get => (double[])GetValue(XValuesProperty) ?? []; set => SetValue(XValuesProperty, value ?? []); }
    public double[] YValues { get => (double[])GetValue(YValuesProperty) ?? []; set => SetValue(YValuesProperty, value ?? []); }
    /// <summary>Second series on the primary x values (e.g. a prediction or magnitude), drawn in orange.</summary>
    public double[] SecondaryYValues { get => (double[])GetValue(SecondaryYValuesProperty) ?? []; set => SetValue(SecondaryYValuesProperty, value ?? []); }
    public IReadOnlyList<PlotCurve>? OverlaySeries { get => (IReadOnlyList<PlotCurve>?)GetValue(OverlaySeriesProperty); set => SetValue(OverlaySeriesProperty, value); }
    public string XAxisTitle { get => (string)GetValue(XAxisTitleProperty); set => SetValue(XAxisTitleProperty, value ?? ""); }
    public string YAxisTitle { get => (string)GetValue(YAxisTitleProperty); set => SetValue(YAxisTitleProperty, value ?? ""); }
    /// <summary>
    /// Alias of XAxisTitle; both names read and write the same dependency property, as does the
    /// YAxisLabel pair below.
    /// </summary>
    public string XAxisLabel { get => XAxisTitle; set => XAxisTitle = value; }
    public string YAxisLabel { get => YAxisTitle; set => YAxisTitle = value; }
    /// <summary>NMR convention: chemical shift grows to the left.</summary>
    public bool InvertXAxis { get => (bool)GetValue(InvertXAxisProperty); set => SetValue(InvertXAxisProperty, value); }
    /// <summary>X is drawn on log10; only positive x values are then shown.</summary>
    public bool LogXAxis { get => (bool)GetValue(LogXAxisProperty); set => SetValue(LogXAxisProperty, value); }
    public bool ShowPrimaryPoints { get => (bool)GetValue(ShowPrimaryPointsProperty); set => SetValue(ShowPrimaryPointsProperty, value); }
    /// <summary>
    /// Alias of ShowPrimaryPoints, as CurveBrush is of PrimaryBrush.
    /// </summary>
    public bool ShowPoints { get => ShowPrimaryPoints; set => ShowPrimaryPoints = value; }
    public Brush PrimaryBrush { get => (Brush)GetValue(PrimaryBrushProperty); set => SetValue(PrimaryBrushProperty, value); }
    public Brush CurveBrush { get => PrimaryBrush; set => PrimaryBrush = value; }
    /// <summary>
    /// Plain properties rather than dependency properties, so their setters call InvalidateVisual
    /// themselves; null becomes empty text.
    /// </summary>
    public string Title { get; set { field = value ?? ""; InvalidateVisual(); } } = "";
    public bool ShadeArea { get; set { field = value; InvalidateVisual(); } }
    public string EmptyMessage { get; set { field = value ?? ""; InvalidateVisual(); } } = "";
    /// <summary>In scrolling windows a plain wheel must scroll the page; zoom then needs Ctrl.</summary>
    public bool WheelZoomRequiresControl { get; set; }

    /// <summary>Raised when the visible range changes (zoom, reset, new data), so hover cards can close.</summary>
    public event EventHandler? ViewChanged;
    /// <summary>
    /// Raised only when a left click picks the nearest primary point, not by SelectIndex.
    /// </summary>
    public event EventHandler<PlotPointSelectedEventArgs>? PointSelected;

    /// <summary>
    /// Named curves from SetData, copied into an array so later changes to the caller's list do not
    /// change what is drawn.
    /// </summary>
    IReadOnlyList<ScientificPlotCurve> _curves = [];
    /// <summary>
    /// Per-x noise trace (empty for none, else one value per x) and the horizontal threshold line
    /// (null for none); both also widen the y range.
    /// </summary>
    double[] _noise = []; double? _threshold;
    /// <summary>
    /// Index into the primary arrays, or -1 for no mark.
    /// </summary>
    int _selected = -1;
    /// <summary>
    /// Zoom window in Tx space (log10 of x when LogXAxis is on); both null means fit all data.
    /// </summary>
    double? _viewMin, _viewMax;
    /// <summary>
    /// Plot rectangle from the last Draw; before the first render it has zero width, so TryGetDataX
    /// returns false.
    /// </summary>
    Rect _area;
    /// <summary>
    /// Legend boxes from the last Draw, checked first by a left click.
    /// </summary>
    readonly List<(Rect Bounds, ScientificPlotCurve Curve)> _legend = [];

    public ScientificPlot() { MinHeight = 120; ClipToBounds = true; Focusable = false; }

    /// <summary>
    /// Runs on any change of the data properties: new data is shown whole, a selection past the new
    /// primary length is cleared, and listeners learn the visible range moved.
    /// </summary>
    void DataChanged() { _viewMin = _viewMax = null; if (_selected >= XValues.Length) _selected = -1; ViewChanged?.Invoke(this, EventArgs.Empty); }

    public static Color ColorFromHex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>Named curves over one x axis, with the per-point noise and a signal threshold drawn as guides.</summary>
    public void SetData(string title, double[] x, double[] noise, double threshold, IReadOnlyList<ScientificPlotCurve> curves, bool resetView)
    {
        // Noise may be empty (no trace) or match x point for point, and each curve needs as many y
        // as x values; otherwise the call throws before any state changes.
        ArgumentNullException.ThrowIfNull(x); ArgumentNullException.ThrowIfNull(curves);
        if (noise.Length != 0 && noise.Length != x.Length) throw new ArgumentException("Noise and x lengths differ.", nameof(noise));
        if (curves.Any(c => c.X.Length != c.Y.Length)) throw new ArgumentException("A curve has different x and y lengths.", nameof(curves));
        // A NaN or infinite threshold means no threshold line.
        Title = title; _curves = curves.ToArray(); _noise = noise.ToArray(); _threshold = double.IsFinite(threshold) ? threshold : null;
        // Setting XValues runs the data callback; primary and secondary y are emptied so only the
        // named curves, noise and threshold show.
        XValues = x; YValues = []; SecondaryYValues = [];
        if (resetView) ResetView(); else InvalidateVisual();
    }

    /// <summary>
    /// Returns to the empty state and clears the zoom, so Draw finds no finite x and shows
    /// EmptyMessage or the default no-data text.
    /// </summary>
    public void Clear() { Title = ""; _curves = []; _noise = []; _threshold = null; _selected = -1; XValues = []; YValues = []; SecondaryYValues = []; OverlaySeries = null; ResetView(); }

    /// <summary>
    /// With both limits null, XRange fits all data again on the next render.
    /// </summary>
    public void ResetView() { _viewMin = _viewMax = null; InvalidateVisual(); ViewChanged?.Invoke(this, EventArgs.Empty); }

    /// <summary>Zooms x onto where the primary signal stands above 2 % of its largest magnitude, padded by 5 %; the whole range if nothing does.</summary>
    public void FocusOnSignal()
    {
        // Only indices with finite x and y count, and in log mode only positive x, matching what
        // Draw can place.
        var x = XValues; var y = YValues; int n = Math.Min(x.Length, y.Length);
        var finite = Enumerable.Range(0, n).Where(i => double.IsFinite(x[i]) && double.IsFinite(y[i]) && (!LogXAxis || x[i] > 0)).ToArray();
        if (finite.Length < 2) { ResetView(); return; }
        double max = finite.Max(i => Math.Abs(y[i]));
        // Strong points reach at least 2 % of the largest |y|, so a maximum of 50 keeps |y| ≥ 1;
        // their x is taken in Tx space because the view limits are stored there.
        var strong = finite.Where(i => Math.Abs(y[i]) >= .02 * max).Select(i => Tx(x[i])).ToArray();
        // An all-zero or empty signal leaves nothing to focus on, so the full range is shown.
        if (max <= 0 || strong.Length == 0) { ResetView(); return; }
        // Example: strong x from 2 to 4 gives pad 0.1 and a view of 1.9 to 4.1; the 1e-12 floor
        // keeps pad positive when all strong points share one x, and the next line widens that
        // zero span.
        double lo = strong.Min(), hi = strong.Max(), pad = Math.Max((hi - lo) * .05, 1e-12);
        if (hi - lo <= 0) { lo -= pad; hi += pad; }
        _viewMin = lo - pad; _viewMax = hi + pad; InvalidateVisual(); ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks one primary point; any index outside the data clears the mark.</summary>
    public void SelectIndex(int index) { _selected = index >= 0 && index < Math.Min(XValues.Length, YValues.Length) ? index : -1; InvalidateVisual(); }

    /// <summary>Data x under a pointer position, only inside the drawn plot area.</summary>
    public bool TryGetDataX(Point point, out double x)
    {
        x = double.NaN;
        // A point outside the last drawn area, or no drawn area yet, has no data x.
        if (_area.IsEmpty || _area.Width <= 0 || !_area.Contains(point)) return false;
        var (lo, hi) = XRange(); if (!(hi > lo)) return false;
        // Example: an area starting at 64 and 400 wide, with the pointer at 164, gives f 0.25; on
        // a range of 0 to 8 that is x 2, or 6 with the axis inverted.
        double f = (point.X - _area.Left) / _area.Width; if (InvertXAxis) f = 1 - f;
        // t is in Tx space, so log mode converts it back with 10^t.
        double t = lo + f * (hi - lo); x = LogXAxis ? Math.Pow(10, t) : t;
        return double.IsFinite(x);
    }

    /// <summary>
    /// The save dialog chooses the path and options; its callback then writes the file with
    /// overwrite allowed.
    /// </summary>
    public void ExportPng(Window owner) => PngExportDialog.SavePlot(owner, this, "plot.png", (path, options) => ExportPng(path, options, true));

    public void ExportPng(string path, PngExportOptions options, bool overwrite = false, CancellationToken ct = default)
    {
        // Must run on the UI thread, since Draw reads dependency properties and layout sizes.
        Dispatcher.VerifyAccess(); ArgumentNullException.ThrowIfNull(options);
        // Draw overwrites _area with the export layout; restoring it keeps mouse hit tests matched
        // to the on-screen plot, even if the export throws.
        var saved = _area;
        // Draws at ActualWidth and ActualHeight, the same layout as on screen.
        try { PngPlotExporter.Export(path, this, options, dc => Draw(dc, ActualWidth, ActualHeight), overwrite, ct); }
        finally { _area = saved; }
    }

    /// <summary>
    /// Maps x into axis space: log10 in log mode, where zero and negative x become NaN and are
    /// dropped by each later finite check.
    /// </summary>
    double Tx(double x) => LogXAxis ? (x > 0 ? Math.Log10(x) : double.NaN) : x;

    /// <summary>
    /// Every series that takes part in range fitting; the noise trace counts too, while the
    /// threshold is added only to the y range.
    /// </summary>
    IEnumerable<(double[] X, double[] Y)> AllSeries()
    {
        yield return (XValues, YValues);
        yield return (XValues, SecondaryYValues);
        foreach (var c in OverlaySeries ?? []) yield return (c.X, c.Y);
        foreach (var c in _curves.Where(c => c.Visible)) yield return (c.X, c.Y);
        if (_noise.Length > 0) yield return (XValues, _noise);
    }

    (double Lo, double Hi) XRange()
    {
        // A zoom window takes precedence over fitting.
        if (_viewMin is { } a && _viewMax is { } b) return (a, b);
        // Each series contributes only as many x values as it has y values.
        var xs = AllSeries().SelectMany(s => s.X.Take(Math.Min(s.X.Length, s.Y.Length))).Select(Tx).Where(double.IsFinite).ToArray();
        if (xs.Length == 0) return (double.NaN, double.NaN);
        // A single distinct x is widened by 0.5 on each side, so all x at 3 gives 2.5 to 3.5 and
        // divisions by hi − lo stay finite.
        double lo = xs.Min(), hi = xs.Max(); if (hi <= lo) { lo -= .5; hi += .5; }
        return (lo, hi);
    }

    (double Lo, double Hi) YRange(double xlo, double xhi)
    {
        // Only points whose x falls inside the visible x range decide the y span, so zooming in
        // rescales y to what is shown.
        var ys = new List<double>();
        foreach (var (x, y) in AllSeries())
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++) { double t = Tx(x[i]); if (double.IsFinite(t) && t >= xlo && t <= xhi && double.IsFinite(y[i])) ys.Add(y[i]); }
        if (_threshold is { } th) ys.Add(th);
        if (ys.Count == 0) return (double.NaN, double.NaN);
        // Example: y from 0 to 100 with a 6 % pad draws -6 to 106; a flat series at 20 gets ±2,
        // and a flat zero series gets ±1e-12.
        double lo = ys.Min(), hi = ys.Max(), pad = hi > lo ? (hi - lo) * .06 : Math.Max(Math.Abs(hi) * .1, 1e-12);
        return (lo - pad, hi + pad);
    }

    protected override void OnRender(DrawingContext dc) { base.OnRender(dc); Draw(dc, ActualWidth, ActualHeight); }

    void Draw(DrawingContext dc, double w, double h)
    {
        var ink = ResinTheme.Brush(this, "InkBrush", Brushes.Black); var muted = ResinTheme.Brush(this, "MutedBrush", Brushes.SlateGray);
        dc.DrawRectangle(ResinTheme.Brush(this, "PanelBrush", Brushes.White), null, new Rect(0, 0, w, h));
        // A title needs a taller top margin.
        double top = string.IsNullOrEmpty(Title) ? 10 : 30;
        // Leaves 64 px on the left for y labels, 16 px on the right and 46 px below for x tick
        // labels and the axis title; Max keeps each side at least 1 px so the scales never divide
        // by zero.
        _area = new Rect(64, top, Math.Max(1, w - 80), Math.Max(1, h - top - 46));
        if (Title.Length > 0) Text(dc, Title, 64, 6, 13, ink);
        // y is fitted only when an x range exists; a NaN in either range means there is nothing
        // finite to draw.
        var (xlo, xhi) = XRange(); var (ylo, yhi) = double.IsFinite(xlo) ? YRange(xlo, xhi) : (double.NaN, double.NaN);
        if (!double.IsFinite(xlo) || !double.IsFinite(ylo))
        {
            Text(dc, EmptyMessage.Length > 0 ? EmptyMessage : UiText.L("Sin datos", "No data"), _area.Left + 8, _area.Top + 8, 13, muted);
            return;
        }
        var area = _area;
        // These local scale functions capture this draw's ranges and area; X applies Tx itself, so
        // callers pass raw data x.
        double X(double x) { double f = (Tx(x) - xlo) / (xhi - xlo); return area.Left + (InvertXAxis ? 1 - f : f) * area.Width; }
        double Y(double y) => area.Bottom - (y - ylo) / (yhi - ylo) * area.Height;
        var grid = new Pen(ResinTheme.Brush(this, "GridBrush", Brushes.Gainsboro), .6); var axis = new Pen(muted, .8);
        // Ticks are computed in Tx space but labelled in data units, so a log axis shows 10^t
        // values.
        foreach (var t in Ticks(xlo, xhi)) { double f = (t - xlo) / (xhi - xlo), px = area.Left + (InvertXAxis ? 1 - f : f) * area.Width; dc.DrawLine(grid, new(px, area.Top), new(px, area.Bottom)); Text(dc, Label(LogXAxis ? Math.Pow(10, t) : t), px - 18, area.Bottom + 4, 11, muted); }
        foreach (var t in Ticks(ylo, yhi)) { double py = Y(t); dc.DrawLine(grid, new(area.Left, py), new(area.Right, py)); Text(dc, Label(t), 4, py - 7, 11, muted); }
        dc.DrawRectangle(null, axis, area);
        Text(dc, XAxisTitle, area.Left + area.Width / 2 - 40, area.Bottom + 22, 12, ink);
        // The y title is rotated −90° about a point on the left margin, so it reads bottom to top
        // beside the axis.
        dc.PushTransform(new RotateTransform(-90, 12, area.Top + area.Height / 2)); Text(dc, YAxisTitle, 12 - 40, area.Top + area.Height / 2 - 8, 12, ink); dc.Pop();
        // Everything until the matching Pop is clipped to the plot area, so segments outside a
        // zoom window do not spill over the labels.
        dc.PushClip(new RectangleGeometry(area));
        // Draw order sets stacking: noise and threshold guides first, then shading, primary,
        // secondary, overlays and named curves, with the selection mark on top.
        if (_noise.Length > 0) Series(dc, XValues, _noise, new Pen(Brushes.Gray, 1) { DashStyle = DashStyles.Dot }, false, null, X, Y);
        if (_threshold is { } th) dc.DrawLine(new Pen(Brushes.DarkOrange, 1.2), new(area.Left, Y(th)), new(area.Right, Y(th)));
        if (ShadeArea) Shade(dc, XValues, YValues, X, Y, area.Bottom);
        Series(dc, XValues, YValues, new Pen(PrimaryBrush, 1.5), ShowPrimaryPoints, PrimaryBrush, X, Y);
        Series(dc, XValues, SecondaryYValues, new Pen(Brushes.DarkOrange, 1.4), false, null, X, Y);
        // Overlay flags: PointsOnly drops the line, Points adds markers, Dashed changes the stroke
        // and Closed joins the last point to the first.
        foreach (var c in OverlaySeries ?? [])
            Series(dc, c.X, c.Y, c.PointsOnly ? null : new Pen(c.Brush, 1.4) { DashStyle = c.Dashed ? DashStyles.Dash : DashStyles.Solid }, c.Points || c.PointsOnly, c.Brush, X, Y, c.Closed);
        foreach (var c in _curves.Where(c => c.Visible))
        {
            var brush = new SolidColorBrush(c.Color);
            Series(dc, c.X, c.Y, new Pen(brush, c.StrokeThickness) { DashStyle = c.Style == ScientificCurveStyle.DashedLine ? DashStyles.Dash : DashStyles.Solid }, false, brush, X, Y);
        }
        // The mark is drawn only for a valid index with a finite y, as a dashed vertical line plus
        // a dot.
        if (_selected >= 0 && _selected < Math.Min(XValues.Length, YValues.Length) && double.IsFinite(YValues[_selected]))
        { double sx = X(XValues[_selected]); dc.DrawLine(new Pen(Brushes.Crimson, 1) { DashStyle = DashStyles.Dash }, new(sx, area.Top), new(sx, area.Bottom)); dc.DrawEllipse(Brushes.Crimson, null, new(sx, Y(YValues[_selected])), 4, 4); }
        dc.Pop();
        // The legend is drawn after the clip is popped and is rebuilt on every draw; each box is
        // kept for the click handler.
        _legend.Clear(); double lx = area.Left + 6;
        foreach (var c in _curves)
        {
            var ft = Format(c.Name, 11, new SolidColorBrush(c.Color)); var r = new Rect(lx, area.Top + 4, ft.Width + 18, ft.Height + 2);
            // Visible curves get a filled swatch and hidden ones only an outline.
            dc.DrawRectangle(c.Visible ? new SolidColorBrush(c.Color) : null, new Pen(new SolidColorBrush(c.Color), 1), new Rect(r.Left, r.Top + 3, 10, 10));
            // Entries run left to right with 10 px gaps.
            dc.DrawText(ft, new Point(r.Left + 14, r.Top)); _legend.Add((r, c)); lx = r.Right + 10;
        }
    }

    static void Series(DrawingContext dc, double[] x, double[] y, Pen? line, bool points, Brush? pointBrush, Func<double, double> X, Func<double, double> Y, bool closed = false)
    {
        // Non-finite screen points, such as a NaN y or a non-positive x in log mode, are dropped,
        // and the line joins the remaining neighbours across the gap.
        int n = Math.Min(x.Length, y.Length); if (n == 0) return;
        var pts = Enumerable.Range(0, n).Select(i => new Point(X(x[i]), Y(y[i]))).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
        if (line is not null && pts.Length > 1)
        {
            // One polyline geometry, open or closed; freezing it lets WPF render it without change
            // tracking.
            var g = new StreamGeometry(); using (var c = g.Open()) { c.BeginFigure(pts[0], false, closed); c.PolyLineTo(pts.Skip(1).ToArray(), true, false); }
            g.Freeze(); dc.DrawGeometry(null, line, g);
        }
        // Markers use steel blue when no brush is given.
        if (points) foreach (var p in pts) dc.DrawEllipse(pointBrush ?? Brushes.SteelBlue, null, p, 2.6, 2.6);
    }

    static void Shade(DrawingContext dc, double[] x, double[] y, Func<double, double> X, Func<double, double> Y, double bottom)
    {
        var pts = Enumerable.Range(0, Math.Min(x.Length, y.Length)).Select(i => new Point(X(x[i]), Y(y[i]))).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
        if (pts.Length < 2) return;
        // Closes the shape along the plot bottom: down from the first point, through every point,
        // then down from the last.
        var g = new StreamGeometry(); using (var c = g.Open()) { c.BeginFigure(new(pts[0].X, bottom), true, true); c.PolyLineTo([.. pts, new(pts[^1].X, bottom)], false, false); }
        g.Freeze(); dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(40, 31, 95, 191)), null, g);
    }

    /// <summary>About five ticks at a 1-2-5 step.</summary>
    static IEnumerable<double> Ticks(double lo, double hi)
    {
        // Aims at about five intervals; zero, negative or non-finite spans yield no ticks.
        double raw = (hi - lo) / 5; if (!(raw > 0) || !double.IsFinite(raw)) yield break;
        // Step is the smallest of 1, 2, 5 or 10 times the power of ten at or below raw that
        // reaches raw. Example: a span of 0 to 7 gives raw 1.4, step 2, and ticks 0, 2, 4, 6.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw))), step = new[] { 1, 2, 5, 10 }.Select(m => m * mag).First(s => s >= raw);
        // Starts at the first step multiple at or above lo; the tiny tolerance keeps a tick that
        // lands on hi despite rounding, and near-zero sums print as exactly 0.
        for (double t = Math.Ceiling(lo / step) * step; t <= hi + step * 1e-9; t += step) yield return Math.Abs(t) < step * 1e-9 ? 0 : t;
    }

    /// <summary>
    /// Scientific notation for magnitudes of 10,000 and above or positive ones below 0.001;
    /// otherwise plain with up to four decimals.
    /// </summary>
    static string Label(double v) => Math.Abs(v) is >= 1e4 or (< 1e-3 and > 0) ? v.ToString("0.##E+0", UiText.Culture) : v.ToString("0.####", UiText.Culture);

    FormattedText Format(string text, double size, Brush brush) => new(text ?? "", UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    void Text(DrawingContext dc, string text, double x, double y, double size, Brush brush) { if (!string.IsNullOrEmpty(text)) dc.DrawText(Format(text, size, brush), new Point(x, y)); }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // With WheelZoomRequiresControl set, a plain wheel is left unhandled so a parent can
        // scroll.
        if (WheelZoomRequiresControl && (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (!TryGetDataX(e.GetPosition(this), out var at)) return;
        // Wheel up zooms in by 0.8 and wheel down out by 1.25, around the pointer's x in Tx space.
        // Example: range 0 to 10 with the pointer at 5 becomes 1 to 9 on wheel up, or -1.25 to
        // 11.25 on wheel down.
        var (lo, hi) = XRange(); double c = Tx(at), f = e.Delta > 0 ? .8 : 1.25;
        // Marking the event handled stops a surrounding scroller from also scrolling.
        _viewMin = c + (lo - c) * f; _viewMax = c + (hi - c) * f; e.Handled = true;
        InvalidateVisual(); ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var p = e.GetPosition(this);
        // Legend entries toggle their curve, so hidden comparison curves can be shown on demand.
        foreach (var (bounds, curve) in _legend) if (bounds.Contains(p)) { curve.Visible = !curve.Visible; InvalidateVisual(); e.Handled = true; return; }
        // A double click resets the zoom; its first click has already run the selection below.
        if (e.ClickCount == 2) { ResetView(); e.Handled = true; return; }
        if (!TryGetDataX(p, out var x)) return;
        var xs = XValues; int n = Math.Min(xs.Length, YValues.Length); if (n == 0) return;
        // Nearest primary point by x distance in Tx space, skipping non-finite x; -1 when none is
        // left.
        int best = Enumerable.Range(0, n).Where(i => double.IsFinite(xs[i])).DefaultIfEmpty(-1).MinBy(i => i < 0 ? double.MaxValue : Math.Abs(Tx(xs[i]) - Tx(x)));
        if (best < 0) return;
        // SelectIndex redraws the mark, then listeners receive the index, x and y.
        SelectIndex(best); PointSelected?.Invoke(this, new PlotPointSelectedEventArgs(best, xs[best], YValues[best]));
    }
}
