using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// One computed (or reopened) DOSY map. Column j of the spectrum holds MeasuredD.Length weights
/// w[j·nD+i] of the attenuation model I_j(b) = Σ_i w[j·nD+i]·exp(-b·D_i) (b in 10⁹ s/m², D in
/// 10⁻⁹ m²/s). D values are MEASURED; the reference and temperature factors correct them on display.
/// </summary>
public sealed class DosyMapResult
{
    public required AnalysisProject Project { get; init; }
    public required DosyOptions Options { get; init; }
    /// <summary>Folder the map was saved to; empty for an in-memory result.</summary>
    public string Folder { get; init; } = "";
    public double[] Ppm { get; init; } = [];
    public double[] WidthPpm { get; init; } = [];
    /// <summary>Binned signed spectra, one row per acquisition, one value per column.</summary>
    public double[][] Spectra { get; init; } = [];
    public double[] BValuesSi { get; init; } = [];
    public double[] MeasuredD { get; init; } = [];
    public double[] Weights { get; init; } = [];
    public bool[] Excluded { get; init; } = [];
    public Dictionary<string, string> Calibration { get; init; } = new(StringComparer.Ordinal);
    public double ReferenceFactor { get; init; } = 1;
    public double TemperatureFactor { get; init; } = 1;
    public double OutputTemperatureK { get; init; }
    public string InputManifestSha256 { get; init; } = "";
    public int? SourceSpectralBinPoints { get; init; }
    public ForwardObservationModel? ForwardModel { get; init; }
    public DosyAttenuationReport? Attenuation { get; init; }
    public AttenuationScale AttenuationScale { get; init; } = AttenuationScale.Flat;
    public AdaptiveDiffusionSupportReview? AutomaticSupportReview { get; init; }
    public DosyGaussianField? GaussianField { get; init; }
    public int IndependentLayers { get; init; } = 1;
    /// <summary>Reference (e.g. TTMS) windows found while the map was computed.</summary>
    public DosyReferenceRegion[] ReferenceRegions { get; init; } = [];
    public string EffectiveMethod { get; init; } = "";
    public string SolverStatus { get; init; } = "";
    public string SolverDetails { get; init; } = "";
    public string Notice { get; init; } = "";
    public double RelativeResidual { get; init; }
    public double? SelectedLambdaS { get; init; }
    public int? SelectedRank { get; init; }
    public double ElapsedSeconds { get; init; }

    /// <summary>The automatic-report calibration this map was computed for, if any.</summary>
    public BatchReportAudit? AutomaticReportCalibration { get; init; }

    /// <summary>The continuous residual, or a dash when no column went through the continuous route.</summary>
    [JsonIgnore] public string ContinuousResidualText => Attenuation is null || Attenuation.Columns.Any(c => c.Route == "continuous")
        ? RelativeResidual.ToString("P2", CultureInfo.GetCultureInfo(UiText.Language == "es" ? "es-ES" : "en-GB")) : "—";

    /// <summary>Weights of one spectral column, in MeasuredD order.</summary>
    public double[] ColumnWeights(int column) => Weights.Skip(column * MeasuredD.Length).Take(MeasuredD.Length).ToArray();

    /// <summary>A column the attenuation screen sent to the discrete (few-rates) route.</summary>
    public bool IsDiscrete(int column) => Attenuation is { } a && column >= 0 && column < a.Columns.Length && a.Columns[column].Route == "discrete";

    /// <summary>Throws when the arrays of a saved or computed map disagree, so nothing is drawn from a torn file.</summary>
    public void Validate()
    {
        int n = Ppm.Length, nd = MeasuredD.Length;
        void Need(bool ok, string what) { if (!ok) throw new InvalidDataException(UiText.L("Mapa DOSY incoherente: ", "Inconsistent DOSY map: ") + what); }
        Need(n >= 2 && WidthPpm.Length == n && Excluded.Length == n, "ppm");
        Need(Ppm.All(double.IsFinite) && WidthPpm.All(w => double.IsFinite(w) && w > 0), "ppm/width");
        Need(nd >= 2 && MeasuredD.All(d => double.IsFinite(d) && d > 0) && MeasuredD.Zip(MeasuredD.Skip(1)).All(p => p.Second > p.First), "D");
        Need(Weights.Length == n * nd && Weights.All(double.IsFinite), "weights");
        Need(BValuesSi.Length >= 2 && BValuesSi.All(b => double.IsFinite(b) && b >= 0) && Spectra.Length == BValuesSi.Length, "b");
        Need(Spectra.All(r => r is not null && r.Length == n), "spectra");
        Need(double.IsFinite(ReferenceFactor) && ReferenceFactor > 0 && double.IsFinite(TemperatureFactor) && TemperatureFactor > 0, "factors");
        Need(Attenuation is null || Attenuation.Columns.Length == n, "attenuation");
        Need(IndependentLayers >= 1, "layers");
    }

    double Ratio(bool concentration) => concentration ? Project.Sample.SoluteMassMg / Project.Sample.SolventMassMg : 0;

    /// <summary>
    /// The vertical axis, one value per D bin: D (10⁻⁹ m²/s), corrected by fRef·fT when asked, or
    /// the apparent molecular mass of the selected calibration. Values outside the calibration's
    /// domain come back non-finite so the bin keeps its slot.
    /// </summary>
    public double[] Axis(string mode, bool concentration, bool corrected, AnalysisSettings? settings = null)
    {
        double f = corrected ? ReferenceFactor * TemperatureFactor : 1;
        var d = MeasuredD.Select(v => v * f).ToArray();
        if (mode == "DOSY") return d;
        return NativeScience.Map(d, settings ?? Project.Settings, Ratio(concentration)).Values;
    }

    /// <summary>
    /// Bin centres and edges on the chosen axis. Edges sit at the geometric midpoints of
    /// neighbouring D (the grid is logarithmic) and are mapped through the same axis transform;
    /// a non-finite value becomes null.
    /// </summary>
    public DosyDistributionDescription DescribeDistribution(string mode, bool concentration, bool corrected, AnalysisSettings? settings, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        double f = corrected ? ReferenceFactor * TemperatureFactor : 1;
        var d = MeasuredD.Select(v => v * f).ToArray();
        int n = d.Length;
        var edges = new double[n + 1];
        for (int i = 1; i < n; i++) edges[i] = Math.Sqrt(d[i - 1] * d[i]);
        edges[0] = d[0] * d[0] / edges[1]; edges[n] = d[n - 1] * d[n - 1] / edges[n - 1];
        double[] centers = d, mappedEdges = edges;
        if (mode != "DOSY")
        {
            var s = settings ?? Project.Settings;
            centers = NativeScience.Map(d, s, Ratio(concentration)).Values;
            ct.ThrowIfCancellationRequested();
            mappedEdges = NativeScience.Map(edges, s, Ratio(concentration)).Values;
        }
        static double? Finite(double v) => double.IsFinite(v) && v > 0 ? v : null;
        // D decreases as M increases, so an M bin's lower edge is the image of D's upper edge.
        bool reversed = mode != "DOSY";
        return new(mode, centers.Select(Finite).ToArray(),
            Enumerable.Range(0, n).Select(i => Finite(reversed ? mappedEdges[i + 1] : mappedEdges[i])).ToArray(),
            Enumerable.Range(0, n).Select(i => Finite(reversed ? mappedEdges[i] : mappedEdges[i + 1])).ToArray());
    }
}

/// <summary>Centres and edges of the map's bins on one axis; null where the axis is undefined.</summary>
public sealed record DosyDistributionDescription(string Mode, double?[] Centers, double?[] LowerEdges, double?[] UpperEdges);

/// <summary>Visible window of a map: ppm range and log10 range of the vertical axis.</summary>
public sealed record DosyViewport(double MinimumPpm, double MaximumPpm, double MinimumLogQ, double MaximumLogQ)
{
    /// <summary>
    /// Frames every column and bin whose displayed density reaches the threshold fraction of the
    /// maximum, padded by half a column width and one bin; with nothing above it, the full map.
    /// </summary>
    public static DosyViewport Fit(DosyMapResult map, double[] axis, double threshold, DosyGaussianField? field, string representation)
    {
        var display = new DosyFieldDisplay(map, axis, field, representation);
        int nd = axis.Length;
        double limit = display.Maximum * threshold;
        double pmin = double.PositiveInfinity, pmax = double.NegativeInfinity, qmin = double.PositiveInfinity, qmax = double.NegativeInfinity;
        for (int j = 0; j < map.Ppm.Length; j++)
            for (int i = 0; i < nd; i++)
            {
                double v = display.Density[j * nd + i];
                if (!(v > 0) || v < limit || !double.IsFinite(axis[i]) || axis[i] <= 0) continue;
                pmin = Math.Min(pmin, map.Ppm[j] - map.WidthPpm[j] / 2); pmax = Math.Max(pmax, map.Ppm[j] + map.WidthPpm[j] / 2);
                double step = LogStep(axis, i);
                qmin = Math.Min(qmin, Math.Log10(axis[i]) - step); qmax = Math.Max(qmax, Math.Log10(axis[i]) + step);
            }
        var finite = axis.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10).ToArray();
        if (finite.Length == 0) throw new InvalidOperationException(UiText.L("El eje no tiene valores positivos.", "The axis has no positive values."));
        if (!double.IsFinite(pmin)) return new(map.Ppm.Min(), map.Ppm.Max(), finite.Min(), finite.Max());
        if (pmax - pmin < 1e-9) { pmin -= .01; pmax += .01; }
        if (qmax - qmin < .01) { qmin -= .05; qmax += .05; }
        return new(Math.Max(map.Ppm.Min(), pmin), Math.Min(map.Ppm.Max(), pmax), Math.Max(finite.Min() - .25, qmin), Math.Min(finite.Max() + .25, qmax));
    }

    static double LogStep(double[] axis, int i)
    {
        double Log(int k) => k >= 0 && k < axis.Length && double.IsFinite(axis[k]) && axis[k] > 0 ? Math.Log10(axis[k]) : double.NaN;
        double a = Math.Abs(Log(i + 1) - Log(i)), b = Math.Abs(Log(i) - Log(i - 1));
        double s = double.IsFinite(a) ? double.IsFinite(b) ? Math.Max(a, b) : a : b;
        return double.IsFinite(s) ? s : .05;
    }
}

/// <summary>A local maximum of a projection band on the map: spectral column and axis coordinate Q. Trace is the
/// 1D spectrum's intensity at the column, the rank the window falls back on when no peak sits on a chosen column.</summary>
public sealed record DosyCrossPeak(int Column, double Ppm, double Q, double Amplitude, double BandShare, double Trace = double.NaN);

/// <summary>A reference-compound window (e.g. TTMS) on the map and the D measured inside it.</summary>
public sealed record DosyReferenceRegion(string Label, double Ppm, int FirstColumn, int LastColumn, int CenterColumn, double? MeasuredD, bool Reliable)
{
    public bool Contains(int column) => column >= FirstColumn && column <= LastColumn;

    public string Describe(DosyMapResult map, bool corrected, string language)
    {
        bool es = language == "es";
        var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        var text = new StringBuilder();
        text.Append(es ? $"Referencia {Label} · δ {Ppm.ToString("F4", c)} ppm · columnas {FirstColumn}–{LastColumn}"
                       : $"Reference {Label} · δ {Ppm.ToString("F4", c)} ppm · columns {FirstColumn}–{LastColumn}");
        if (MeasuredD is > 0 and var d)
        {
            double shown = d * (corrected ? map.ReferenceFactor * map.TemperatureFactor : 1);
            text.Append(es ? $"\nD {(corrected ? "calibrada" : "medida")} = {shown.ToString("G5", c)} ×10⁻⁹ m²/s" : $"\n{(corrected ? "Calibrated" : "Measured")} D = {shown.ToString("G5", c)} ×10⁻⁹ m²/s");
            if (DosyReferenceReview.Radius(map, shown, corrected) is { } r) text.Append($" · Rh {r.ToString("G4", c)} Å");
        }
        else text.Append(es ? "\nSin D medida en esta región." : "\nNo measured D in this region.");
        if (!Reliable) text.Append(es ? "\nRevisar: la región no cumple los criterios de fiabilidad." : "\nReview: the region does not meet the reliability criteria.");
        return text.ToString();
    }
}

/// <summary>Places a reference marker on the map's axis without extrapolating.</summary>
public static class DosyReferenceCoordinate
{
    /// <summary>
    /// Interpolates log-linearly between the two D bins that bracket the reference's measured D;
    /// false outside the grid or where the axis is undefined.
    /// </summary>
    public static bool TryGet(DosyMapResult map, DosyReferenceRegion reference, double[] axis, out double q)
    {
        q = double.NaN;
        if (reference.MeasuredD is not (> 0 and var d) || axis.Length != map.MeasuredD.Length) return false;
        int upper = Array.FindIndex(map.MeasuredD, v => v >= d);
        if (upper < 0 || (upper == 0 && map.MeasuredD[0] != d)) return false;
        if (upper == 0) { q = axis[0]; return double.IsFinite(q) && q > 0; }
        double lo = axis[upper - 1], hi = axis[upper];
        if (!(double.IsFinite(lo) && lo > 0 && double.IsFinite(hi) && hi > 0)) return false;
        double z = Math.Log(d / map.MeasuredD[upper - 1]) / Math.Log(map.MeasuredD[upper] / map.MeasuredD[upper - 1]);
        q = Math.Exp(Math.Log(lo) + z * (Math.Log(hi) - Math.Log(lo)));
        return double.IsFinite(q) && q > 0;
    }
}

/// <summary>Reference regions of a map and their Stokes-Einstein reading.</summary>
public static class DosyReferenceReview
{
    public static DosyReferenceRegion[] Regions(DosyMapResult map) => map.ReferenceRegions;

    /// <summary>
    /// Hydrodynamic radius (Å) from a calibrated D (10⁻⁹ m²/s) with the viscosity saved in the
    /// map; null for a measured D or without a saved viscosity, since a radius from an
    /// uncalibrated D would look more certain than it is.
    /// </summary>
    public static double? Radius(DosyMapResult map, double d, bool corrected)
    {
        if (!corrected || !(d > 0) || !double.IsFinite(d)) return null;
        if (!Read(map, "ViscosityPaS", out double eta) || !(eta > 0)) return null;
        double t = Read(map, "ViscosityTemperatureK", out double tk) && tk > 0 ? tk : map.OutputTemperatureK;
        if (!(t > 0)) return null;
        // Stokes-Einstein is D ∝ 1/r, so the D of a 1 Å sphere divided by D gives r in Å.
        return DiffusionInversion.Calibration.Stokes(t, eta, 1) / (d * 1e-9);
    }

    static bool Read(DosyMapResult map, string key, out double value)
    {
        value = double.NaN;
        return map.Calibration.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>Writes the reference regions beside an export, one row per region.</summary>
    public static async Task ExportAsync(DosyMapResult map, string folder, CancellationToken ct = default)
    {
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string> { "Label,Ppm,FirstColumn,LastColumn,CenterColumn,MeasuredD_1e-9_m2_s,CorrectedD_1e-9_m2_s,RadiusAngstrom,Reliable" };
        foreach (var r in map.ReferenceRegions)
        {
            double? corrected = r.MeasuredD * map.ReferenceFactor * map.TemperatureFactor;
            double? radius = corrected is { } c ? Radius(map, c, true) : null;
            lines.Add(string.Join(",", Csv(r.Label), r.Ppm.ToString("R", inv), r.FirstColumn, r.LastColumn, r.CenterColumn,
                r.MeasuredD?.ToString("R", inv) ?? "", corrected?.ToString("R", inv) ?? "", radius?.ToString("R", inv) ?? "", r.Reliable ? "true" : "false"));
        }
        await File.WriteAllLinesAsync(Path.Combine(folder, "DOSY_references.csv"), lines, ct);
    }

    internal static string Csv(string value) => value.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}

/// <summary>The D distribution of one spectral column, as read from the map's weights.</summary>
public sealed record DosyLocalReview(int Column, double Ppm, double Total, double? MeanLogD, double? ModeD, double? SpreadDecades, bool Discrete, bool Excluded)
{
    public static DosyLocalReview Calculate(DosyMapResult map, int column)
    {
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        var w = map.ColumnWeights(column);
        double total = w.Where(v => v > 0).Sum();
        double? mean = null, mode = null, spread = null;
        if (total > 0)
        {
            var logs = map.MeasuredD.Select(Math.Log10).ToArray();
            double m = 0; for (int i = 0; i < w.Length; i++) if (w[i] > 0) m += w[i] * logs[i];
            m /= total;
            double v = 0; for (int i = 0; i < w.Length; i++) if (w[i] > 0) v += w[i] * (logs[i] - m) * (logs[i] - m);
            mean = m; spread = Math.Sqrt(v / total); mode = map.MeasuredD[Array.IndexOf(w, w.Max())];
        }
        return new(column, map.Ppm[column], total, mean, mode, spread, map.IsDiscrete(column), map.Excluded[column]);
    }

    public string Describe(DosyMapResult map, bool corrected, string language)
    {
        bool es = language == "es";
        var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        double f = corrected ? map.ReferenceFactor * map.TemperatureFactor : 1;
        string head = es ? $"Columna {Column} · δ {Ppm.ToString("F4", c)} ppm" : $"Column {Column} · δ {Ppm.ToString("F4", c)} ppm";
        if (Excluded) return head + (es ? " · excluida del mapa." : " · excluded from the map.");
        if (MeanLogD is not { } mean) return head + (es ? " · sin amplitud positiva." : " · no positive amplitude.");
        string unit = "×10⁻⁹ m²/s";
        return head + (Discrete ? es ? " · ruta discreta" : " · discrete route" : "") + "\n"
            + (es ? $"D media geométrica = {(Math.Pow(10, mean) * f).ToString("G4", c)} {unit} · máximo en {(ModeD!.Value * f).ToString("G4", c)} {unit} · anchura {SpreadDecades!.Value.ToString("F2", c)} décadas"
                  : $"Geometric-mean D = {(Math.Pow(10, mean) * f).ToString("G4", c)} {unit} · maximum at {(ModeD!.Value * f).ToString("G4", c)} {unit} · width {SpreadDecades!.Value.ToString("F2", c)} decades");
    }
}
