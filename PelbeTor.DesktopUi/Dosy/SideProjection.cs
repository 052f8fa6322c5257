using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>A band ID placed in the side gutter, with the curve point it names.</summary>
public sealed record SideProjectionLabel(int Band, string Id, Point Anchor, Rect Bounds);

/// <summary>
/// Geometry of the lateral projection drawn to the right of the DOSY/MwOSY map: intensity grows to
/// the right from <see cref="Origin"/>, sharing the map's vertical axis. For residuals the origin is
/// the middle of the panel so signed values stay visible on both sides.
/// </summary>
public sealed class SideProjectionVisual
{
    public Rect Bounds { get; }
    public double Origin { get; }
    public double CurveWidth { get; }
    public bool Signed { get; }

    SideProjectionVisual(Rect bounds, bool signed)
    {
        Bounds = bounds; Signed = signed;
        Origin = signed ? bounds.Left + bounds.Width / 2 : bounds.Left + 2;
        CurveWidth = Math.Max(1, signed ? bounds.Width / 2 - 4 : bounds.Width - 6);
    }

    /// <summary>Width kept right of the map for the side panel, its labels and margins.</summary>
    public static double ReservedWidth(double totalWidth) => Math.Clamp(totalWidth * .2, 120, 240);

    public static SideProjectionVisual Create(Rect mapArea, double totalWidth, bool residual)
    {
        double left = mapArea.IsEmpty ? 0 : mapArea.Right + 12, top = mapArea.IsEmpty ? 0 : mapArea.Top, height = mapArea.IsEmpty ? 0 : mapArea.Height;
        return new SideProjectionVisual(new Rect(left, top, Math.Max(20, totalWidth - left - 20), Math.Max(0, height)), residual);
    }

    /// <summary>On a dark panel, dark series colours are lightened so they stay readable; other brushes pass unchanged.</summary>
    public static Brush ReadableSeries(Brush brush, bool darkBackground)
    {
        if (!darkBackground || brush is not SolidColorBrush { Color: var c } || c.R + c.G + c.B >= 384) return brush;
        static byte Lift(byte v) => (byte)(v + (255 - v) * .45);
        var lifted = new SolidColorBrush(Color.FromArgb(c.A, Lift(c.R), Lift(c.G), Lift(c.B))); lifted.Freeze();
        return lifted;
    }

    /// <summary>Largest magnitude among the projection and, with a model, every band and their sum on the curve axis; 1 when all are zero.</summary>
    public static double Maximum(double[] projection, DosyProjectionModel? model, double[]? curveAxis)
    {
        double max = projection.Where(double.IsFinite).Select(Math.Abs).DefaultIfEmpty(0).Max();
        if (model is not null && curveAxis is not null)
            foreach (var q in curveAxis)
            {
                double sum = 0;
                for (int k = 0; k < model.Bands.Length; k++) { var d = BandDensity(model, k, q); sum += d; max = Math.Max(max, Math.Abs(d)); }
                max = Math.Max(max, Math.Abs(sum));
            }
        return max > 0 && double.IsFinite(max) ? max : 1;
    }

    /// <summary>
    /// Axis positions for smooth band curves: the model's own positive axis values inside the visible
    /// log range, with three log-spaced points added between neighbours.
    /// </summary>
    public static double[] CurveAxis(double[] axisValues, DosyProjectionModel model, double logMin, double logMax)
    {
        var logs = model.Axis.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10).Order().ToArray();
        if (logs.Length == 0) logs = axisValues.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10).Order().ToArray();
        var result = new List<double>();
        for (int i = 0; i < logs.Length; i++)
        {
            for (int s = 0; s < 4 && (s == 0 || i + 1 < logs.Length); s++)
            {
                double l = s == 0 ? logs[i] : logs[i] + (logs[i + 1] - logs[i]) * s / 4;
                if (l >= Math.Min(logMin, logMax) && l <= Math.Max(logMin, logMax)) result.Add(Math.Pow(10, l));
            }
        }
        return result.ToArray();
    }

    /// <summary>Band profile at axis value q, interpolated linearly in log q between the model's axis bins; zero outside the axis.</summary>
    public static double BandDensity(DosyProjectionModel model, int band, double q)
    {
        if (band < 0 || band >= model.Profiles.Length || !(q > 0)) return 0;
        var profile = model.Profiles[band]; var axis = model.Axis;
        int n = Math.Min(profile.Length, axis.Length); double lq = Math.Log10(q);
        int best = -1; double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < n - 1; i++)
        {
            if (!(axis[i] > 0) || !(axis[i + 1] > 0)) continue;
            double a = Math.Log10(axis[i]), b = Math.Log10(axis[i + 1]);
            if (lq >= Math.Min(a, b) && lq <= Math.Max(a, b)) { double t = b == a ? 0 : (lq - a) / (b - a); return profile[i] * (1 - t) + profile[i + 1] * t; }
            double distance = Math.Min(Math.Abs(lq - a), Math.Abs(lq - b)); if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        // Exactly on a lone bin (or a one-bin axis) the bin value is returned; beyond the ends nothing.
        for (int i = 0; i < n; i++) if (axis[i] > 0 && Math.Abs(Math.Log10(axis[i]) - lq) < 1e-12) return profile[i];
        return 0;
    }

    /// <summary>
    /// Selection extent of a band cut by the grid edge: its fitted centre ± two log widths, as for a
    /// Gaussian band; the map clip removes what lies beyond the grid. A band without a usable width
    /// gets ± 0.1 decade.
    /// </summary>
    public static (double LogMinimum, double LogMaximum) CensoredSelectionLogBounds(DosyProjectionBand band) => Around(band, 2);

    /// <summary>Selection extent of a band made of several lobes: centre ± three log widths, so every lobe is inside.</summary>
    public static (double LogMinimum, double LogMaximum) MixtureSelectionLogBounds(DosyProjectionBand band) => Around(band, 3);

    static (double, double) Around(DosyProjectionBand band, double widths)
    {
        double center = double.IsFinite(band.LogCenter) ? band.LogCenter : band.Center > 0 ? Math.Log10(band.Center) : 0;
        double half = double.IsFinite(band.SigmaLog) && band.SigmaLog > 0 ? widths * band.SigmaLog : .1;
        return (center - half, center + half);
    }

    public Point Point(double density, double maximum, double y) => new(Origin + CurveWidth * (double.IsFinite(density) ? density : 0) / (maximum > 0 ? maximum : 1), y);

    public void DrawGrid(DrawingContext dc, Brush grid, Brush axis)
    {
        var pen = new Pen(grid, .6);
        foreach (var f in Signed ? new[] { -1, -.5, .5, 1 } : new[] { .5, 1 })
        { double x = Origin + CurveWidth * f; dc.DrawLine(pen, new System.Windows.Point(x, Bounds.Top), new System.Windows.Point(x, Bounds.Bottom)); }
        dc.DrawLine(new Pen(axis, .8), new System.Windows.Point(Origin, Bounds.Top), new System.Windows.Point(Origin, Bounds.Bottom));
        dc.DrawRectangle(null, new Pen(axis, .7), Bounds);
    }

    public void DrawCurve(DrawingContext dc, IEnumerable<Point> points, Pen pen, Brush? fill = null)
    {
        var list = points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
        if (list.Length < 2) return;
        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            if (fill is not null)
            {
                c.BeginFigure(new System.Windows.Point(Origin, list[0].Y), true, true);
                c.PolyLineTo(list.Append(new System.Windows.Point(Origin, list[^1].Y)).ToArray(), false, false);
            }
            else { c.BeginFigure(list[0], false, false); c.PolyLineTo(list.Skip(1).ToArray(), true, false); }
        }
        geometry.Freeze();
        if (fill is not null) dc.DrawGeometry(fill, null, geometry);
        var line = new StreamGeometry();
        using (var c = line.Open()) { c.BeginFigure(list[0], false, false); c.PolyLineTo(list.Skip(1).ToArray(), true, false); }
        line.Freeze(); dc.DrawGeometry(null, pen, line);
    }

    public void DrawAxis(DrawingContext dc, string language, Brush brush, double pixelsPerDip)
    {
        var text = new FormattedText(language == "es" ? (Signed ? "Residuo lateral (relativo)" : "Proyección lateral (relativa)") : (Signed ? "Lateral residual (relative)" : "Lateral projection (relative)"),
            CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, pixelsPerDip)
        { MaxTextWidth = Math.Max(20, Bounds.Width), Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        dc.DrawText(text, new System.Windows.Point(Bounds.Left, Bounds.Bottom + 6));
    }

    /// <summary>
    /// Places band IDs in the gutter, top to bottom by their anchor, without overlapping; the selected
    /// band is placed first so it is never the one dropped. Labels that no longer fit are left out
    /// (the plot reports how many).
    /// </summary>
    public SideProjectionLabel[] PlaceLabels(IEnumerable<(int Band, string Id, Point Anchor)> anchors, int selectedBand, double labelHeight)
    {
        var visible = anchors.Where(a => a.Anchor.Y >= Bounds.Top && a.Anchor.Y <= Bounds.Bottom && double.IsFinite(a.Anchor.X)).ToList();
        var placed = new List<SideProjectionLabel>();
        foreach (var a in visible.OrderBy(a => a.Band == selectedBand ? 0 : 1).ThenBy(a => a.Anchor.Y))
        {
            double width = 7 * Math.Max(1, a.Id.Length) + 4;
            double x = Math.Min(Bounds.Right - width, Math.Max(a.Anchor.X + 8, Origin + 8));
            double y = Math.Clamp(a.Anchor.Y - labelHeight / 2, Bounds.Top, Bounds.Bottom - labelHeight);
            var rect = new Rect(x, y, width, labelHeight);
            if (placed.Any(p => p.Bounds.IntersectsWith(rect)))
            {
                // One move below the nearest colliding label, if that still fits.
                double below = placed.Where(p => p.Bounds.IntersectsWith(rect)).Max(p => p.Bounds.Bottom) + 1;
                rect = new Rect(x, below, width, labelHeight);
                if (rect.Bottom > Bounds.Bottom || placed.Any(p => p.Bounds.IntersectsWith(rect))) continue;
            }
            placed.Add(new SideProjectionLabel(a.Band, a.Id, a.Anchor, rect));
        }
        return placed.OrderBy(l => l.Bounds.Top).ToArray();
    }
}

/// <summary>
/// How each projection band's support is drawn: bands backed by map cross-peaks are solid, bands that
/// overlap others dashed, bands cut by the grid edge dotted, and bands seen only in the projection
/// dash-dotted; IDs carry the same mark so the difference survives in greyscale.
/// </summary>
public static class BandEvidenceVisual
{
    sealed record Maximum(int Bin, double Density);
    static readonly ConditionalWeakTable<ProjectionPresentation, Maximum[]> Maxima = new();

    static string Evidence(DosyProjectionBand band) =>
        band.Boundary || band.IsCensoredContinuous ? "boundary" : band.Overlap ? "overlap" : band.Peaks.Length > 0 ? "peaks" : "projection";

    public static ProjectionPresentation? ForMap(DosyProjectionModel? model, DosyMapResult map, double[] axisValues)
    {
        if (model is null) return null;
        ArgumentNullException.ThrowIfNull(map);
        var presentation = new ProjectionPresentation(model.Bands.ToDictionary(b => b.Id, Evidence, StringComparer.Ordinal));
        // Each band's maximum on the map axis, kept beside the presentation for DrawMaxima.
        var maxima = model.Profiles.Select(profile =>
        {
            int n = Math.Min(profile.Length, axisValues.Length), bin = -1; double best = 0;
            for (int i = 0; i < n; i++) if (double.IsFinite(axisValues[i]) && axisValues[i] > 0 && double.IsFinite(profile[i]) && profile[i] > best) { best = profile[i]; bin = i; }
            return new Maximum(bin, best);
        }).ToArray();
        Maxima.AddOrUpdate(presentation, maxima);
        return presentation;
    }

    static string? Of(ProjectionPresentation? presentation, string bandId) => presentation?.EvidenceByBand.TryGetValue(bandId, out var e) == true ? e : null;

    public static DashStyle Dash(ProjectionPresentation? presentation, string bandId) => Of(presentation, bandId) switch
    {
        "overlap" => DashStyles.Dash,
        "boundary" => DashStyles.Dot,
        "projection" => DashStyles.DashDot,
        _ => DashStyles.Solid,
    };

    public static string MarkedId(ProjectionPresentation? presentation, string bandId) => bandId + Of(presentation, bandId) switch
    {
        "overlap" => "*",
        "boundary" => "†",
        "projection" => "°",
        _ => "",
    };

    /// <summary>Legend of the marks; with <paramref name="onlyUsed"/> only the marks present in this projection.</summary>
    public static string Key(ProjectionPresentation presentation, string language, bool onlyUsed, bool molecular)
    {
        bool es = language == "es"; string axis = molecular ? "M" : "D";
        var entries = new (string Code, string Es, string En)[]
        {
            ("peaks", "línea continua: banda con picos cruzados en el mapa", "solid line: band with cross-peaks in the map"),
            ("overlap", "* discontinua: solapa con otra banda en " + axis, "* dashed: overlaps another band in " + axis),
            ("boundary", "† punteada: cortada por el borde de la rejilla; su extremo no está medido", "† dotted: cut by the grid edge; its end is not measured"),
            ("projection", "° trazo-punto: sólo visible en la proyección, sin picos cruzados", "° dash-dot: seen only in the projection, without cross-peaks"),
        };
        var used = presentation.EvidenceByBand.Values.ToHashSet(StringComparer.Ordinal);
        return string.Join(" · ", entries.Where(e => !onlyUsed || used.Contains(e.Code)).Select(e => es ? e.Es : e.En));
    }

    /// <summary>A ring at each band maximum on the side curve; nothing for bands without a positive maximum.</summary>
    public static void DrawMaxima(DrawingContext dc, ProjectionPresentation presentation, double[] axisValues, SideProjectionVisual side, double scale, Func<double, double> y, Brush ink, double radius)
    {
        if (!Maxima.TryGetValue(presentation, out var maxima)) return;
        var pen = new Pen(ink, 1.2);
        foreach (var m in maxima)
            if (m.Bin >= 0 && m.Bin < axisValues.Length) dc.DrawEllipse(null, pen, side.Point(m.Density, scale, y(axisValues[m.Bin])), radius, radius);
    }
}

/// <summary>Rectangles of the selected projection band on the map.</summary>
public static class ProjectionSelectionGeometry
{
    /// <summary>The band box from two corners in any order, clipped to the map area and at least <paramref name="minimumSize"/> on each side; empty when it misses the area.</summary>
    public static Rect Intersect(Rect area, double x0, double y0, double x1, double y1, double minimumSize)
    {
        if (area.IsEmpty || !(double.IsFinite(x0) && double.IsFinite(x1) && double.IsFinite(y0) && double.IsFinite(y1))) return Rect.Empty;
        var box = new Rect(new Point(Math.Min(x0, x1), Math.Min(y0, y1)), new Point(Math.Max(x0, x1), Math.Max(y0, y1)));
        if (box.Width < minimumSize) box = new Rect(box.X - (minimumSize - box.Width) / 2, box.Y, minimumSize, box.Height);
        if (box.Height < minimumSize) box = new Rect(box.X, box.Y - (minimumSize - box.Height) / 2, box.Width, minimumSize);
        box.Intersect(area);
        return box;
    }

    /// <summary>
    /// The parts of the plot outside the selection, to be faded: above and below it, and, when the
    /// selection is bounded in ppm too (a dictionary Gaussian), also left and right of it.
    /// </summary>
    public static IEnumerable<Rect> FadeRegions(Rect plot, Rect selection, bool boundedInPpm)
    {
        if (plot.IsEmpty) yield break;
        if (selection.IsEmpty) { yield return plot; yield break; }
        if (selection.Top > plot.Top) yield return new Rect(plot.Left, plot.Top, plot.Width, selection.Top - plot.Top);
        if (selection.Bottom < plot.Bottom) yield return new Rect(plot.Left, selection.Bottom, plot.Width, plot.Bottom - selection.Bottom);
        if (!boundedInPpm) yield break;
        if (selection.Left > plot.Left) yield return new Rect(plot.Left, selection.Top, selection.Left - plot.Left, selection.Height);
        if (selection.Right < plot.Right) yield return new Rect(selection.Right, selection.Top, plot.Right - selection.Right, selection.Height);
    }
}
