using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Settings of the 2D Gaussian field fit (a visual model, never a result).</summary>
public sealed class DosyFieldOptions
{
    public string Protocol { get; set; } = "dictionary-v3-separable";
    public int MaximumComponents { get; set; } = 12;
    public int MaximumPpmPoints { get; set; } = 600;
    public double TargetRelativeError { get; set; } = 0.05;
    public double MinimumPeakFraction { get; set; } = 0.02;
    public double MaximumSigmaPpm { get; set; } = 0.2;
    public double MaximumSigmaLog10 { get; set; } = 0.5;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Protocol)) throw new ArgumentException(UiText.L("Protocolo vacío.", "Empty protocol."));
        if (MaximumComponents < 1 || MaximumPpmPoints < 8) throw new ArgumentException(UiText.L("Se necesitan ≥ 1 gaussiana y ≥ 8 puntos ppm.", "At least 1 Gaussian and 8 ppm points are required."));
        if (!(TargetRelativeError is > 0 and < 1) || !(MinimumPeakFraction is >= 0 and < 1)) throw new ArgumentException(UiText.L("Error objetivo y fracción de pico entre 0 y 100 %.", "Target error and peak fraction must lie between 0 and 100 %."));
        if (!(MaximumSigmaPpm > 0) || !(MaximumSigmaLog10 > 0) || !double.IsFinite(MaximumSigmaPpm) || !double.IsFinite(MaximumSigmaLog10)) throw new ArgumentException(UiText.L("Anchuras máximas deben ser > 0.", "Maximum widths must be > 0."));
    }
}

/// <summary>One 2D Gaussian: centre (ppm, log10 Q), widths and the ppm window it is confined to.</summary>
public sealed record DosyGaussianComponent(double Amplitude, double Ppm, double SigmaPpm, double Log10Q, double SigmaLog10Q, double MinimumPpm, double MaximumPpm)
{
    public double Evaluate(double ppm, double log10Q)
    {
        if (ppm < MinimumPpm || ppm > MaximumPpm) return 0;
        double a = (ppm - Ppm) / SigmaPpm, b = (log10Q - Log10Q) / SigmaLog10Q;
        return Amplitude * Math.Exp(-.5 * (a * a + b * b));
    }
}

/// <summary>
/// A fitted Gaussian model of the map on one axis. It is bound to the map by a fingerprint of its
/// input and axis, so a field can never be drawn over a different map or attenuation selection.
/// </summary>
public sealed class DosyGaussianField
{
    public required string AxisMode { get; init; }
    public required double[] Axis { get; init; }
    public required string InputSha256 { get; init; }
    public DosyGaussianComponent[] Components { get; init; } = [];
    public double RelativeError { get; init; }
    public double ElapsedSeconds { get; init; }
    public int IndependentLayers { get; init; } = 1;
    /// <summary>Digest of the verified point geometry the layers were fitted on.</summary>
    public string GeometrySha256 { get; init; } = "";
    /// <summary>Attenuation geometry per original point (single layer): [point][b].</summary>
    public double[][] LayerGeometry { get; init; } = [];
    /// <summary>Per-layer geometry when IndependentLayers &gt; 1: [layer][point][b].</summary>
    public double[][][] LayerGeometries { get; init; } = [];
    /// <summary>The verified source this field was fitted against; not saved, so a reopened field never claims it.</summary>
    [JsonIgnore] public DosyProjectionDomain? Domain { get; init; }

    public double[][] LayerGeometryBasisValues(int layer) => LayerGeometries[layer];

    public void Validate()
    {
        if (Axis.Length < 2 || string.IsNullOrEmpty(InputSha256) || AxisMode is null) throw new InvalidDataException(UiText.L("Campo gaussiano sin eje o huella.", "Gaussian field without axis or fingerprint."));
        if (Components.Any(c => !(c.SigmaPpm > 0) || !(c.SigmaLog10Q > 0) || !double.IsFinite(c.Amplitude) || !double.IsFinite(c.Ppm) || !double.IsFinite(c.Log10Q) || c.MinimumPpm > c.MaximumPpm))
            throw new InvalidDataException(UiText.L("Componente gaussiana no válida.", "Invalid Gaussian component."));
        if (!double.IsFinite(RelativeError) || RelativeError < 0 || IndependentLayers < 1) throw new InvalidDataException(UiText.L("Campo gaussiano no válido.", "Invalid Gaussian field."));
    }

    public bool Matches(DosyMapResult map, double[] axis, string mode) =>
        AxisMode == mode && Axis.SequenceEqual(axis) && IndependentLayers == map.IndependentLayers && InputSha256 == Fingerprint(map, axis);

    /// <summary>Model density at one column and bin.</summary>
    public double Evaluate(double ppm, double q) => q > 0 && double.IsFinite(q) ? Components.Sum(c => c.Evaluate(ppm, Math.Log10(q))) : 0;

    /// <summary>Columns a field never models: excluded ranges and columns the screen masked or omitted.</summary>
    public static bool Excluded(DosyMapResult map, int column) =>
        map.Excluded[column] || (map.Attenuation is { } a && a.Columns[column].Route is "masked" or "omitted" or "noise");

    /// <summary>Width of each bin in log10 units (half the distance to each neighbour), NaN where undefined.</summary>
    public static double[] LogWidths(double[] axis)
    {
        double L(int i) => i >= 0 && i < axis.Length && double.IsFinite(axis[i]) && axis[i] > 0 ? Math.Log10(axis[i]) : double.NaN;
        return Enumerable.Range(0, axis.Length).Select(i =>
        {
            double here = L(i), lo = L(i - 1), hi = L(i + 1);
            double left = double.IsFinite(lo) ? Math.Abs(here - lo) / 2 : double.NaN, right = double.IsFinite(hi) ? Math.Abs(hi - here) / 2 : double.NaN;
            if (!double.IsFinite(here)) return double.NaN;
            if (!double.IsFinite(left)) return double.IsFinite(right) ? 2 * right : double.NaN;
            return double.IsFinite(right) ? left + right : 2 * left;
        }).ToArray();
    }

    /// <summary>SHA-256 of everything a field or projection depends on: input, grid, weights, screened routes and axis.</summary>
    public static string Fingerprint(DosyMapResult map, double[] axis)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string s) => hash.AppendData(Encoding.UTF8.GetBytes(s + "\n"));
        void Numbers(IEnumerable<double> v) { foreach (var x in v) hash.AppendData(BitConverter.GetBytes(x)); Add(""); }
        Add(map.InputManifestSha256); Numbers(map.Ppm); Numbers(map.MeasuredD); Numbers(map.Weights); Numbers(axis);
        Add(string.Join(",", map.Excluded.Select(e => e ? "1" : "0")));
        Add(map.Attenuation is null ? "unscreened" : string.Join(",", map.Attenuation.Columns.Select(c => c.Route)));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    public string Summary(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        return language == "es"
            ? $"Campo gaussiano: {Components.Length} componentes · error relativo {RelativeError.ToString("P1", c)} · modelo visual, no cambia resultados."
            : $"Gaussian field: {Components.Length} components · relative error {RelativeError.ToString("P1", c)} · visual model, results unchanged.";
    }

    public async Task ExportAsync(DosyMapResult map, string folder, AnalysisSettings molecular, bool concentration, bool corrected, CancellationToken ct = default)
    {
        // The name the window's "Open model" dialogs filter on, so an exported field can be reopened.
        await using var stream = File.Create(Path.Combine(folder, "gaussian_field.json"));
        await JsonSerializer.SerializeAsync(stream, this, JsonDefaults.Options, ct);
    }
}

/// <summary>Fits the Gaussian field of a map.</summary>
public static class DosyFieldFitter
{
    /// <summary>
    /// Greedy fit of separable Gaussians in (ppm, log10 q) to the positive density of the screened
    /// continuous columns: each pass seeds a component at the largest residual, takes its widths from
    /// the half-maximum there, confines it to the continuous run holding the seed, and refits every
    /// amplitude together by NNLS (002). It stops at the target error, the peak floor or the maximum count.
    /// </summary>
    public static DosyGaussianField Fit(DosyMapResult map, double[] axis, string mode, DosyFieldOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(map); ArgumentNullException.ThrowIfNull(axis); ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        int n = map.Ppm.Length, nd = map.MeasuredD.Length;
        if (axis.Length != nd) throw new ArgumentException(UiText.L("El eje no coincide con la malla D.", "The axis does not match the D grid."));
        // Only columns the screen sent to the continuous route carry a density worth modelling; a
        // discrete or noisy column would be broadened into a shape it does not have.
        bool Continuous(int j) => !map.Excluded[j] && map.Attenuation is { } a && j < a.Columns.Length && a.Columns[j].Route == "continuous";
        var continuous = Enumerable.Range(0, n).Where(Continuous).ToArray();
        if (continuous.Length == 0)
            throw new InvalidOperationException(UiText.L("No hay columnas continuas revisadas; no se ajusta un campo gaussiano.", "No screened continuous column; no Gaussian field is fitted."));
        int step = (continuous.Length + options.MaximumPpmPoints - 1) / options.MaximumPpmPoints;
        var columns = continuous.Where((_, k) => k % step == 0).ToArray();
        var widths = DosyGaussianField.LogWidths(axis);
        var bins = Enumerable.Range(0, nd).Where(i => double.IsFinite(axis[i]) && axis[i] > 0 && widths[i] > 0).ToArray();
        if (bins.Length < 2) throw new InvalidOperationException(UiText.L("El eje no tiene dos valores positivos.", "The axis lacks two positive values."));
        int nc = columns.Length, nb = bins.Length;
        var ppm = columns.Select(j => map.Ppm[j]).ToArray();
        var logq = bins.Select(i => Math.Log10(axis[i])).ToArray();
        var target = new double[nc * nb];
        for (int c = 0; c < nc; c++)
            for (int k = 0; k < nb; k++) target[c * nb + k] = Math.Max(0, map.Weights[columns[c] * nd + bins[k]] / widths[bins[k]]);
        double norm = Math.Sqrt(target.Sum(v => v * v)), initial = target.Max();
        if (!(norm > 0)) throw new InvalidOperationException(UiText.L("Las columnas continuas no tienen densidad positiva.", "The continuous columns hold no positive density."));

        var residual = (double[])target.Clone();
        var shapes = new List<DosyGaussianComponent>();
        var seeds = new HashSet<int>();
        var amplitudes = Array.Empty<double>();
        double error = 1;
        while (shapes.Count < options.MaximumComponents && error > options.TargetRelativeError)
        {
            ct.ThrowIfCancellationRequested();
            int seed = Array.IndexOf(residual, residual.Max());
            if (!(residual[seed] > 0) || residual[seed] < options.MinimumPeakFraction * initial) break;
            int sc = seed / nb, sk = seed % nb;
            // A seed on an earlier seed means the shapes cannot explain what is left; another copy
            // of the same Gaussian would add nothing.
            if (!seeds.Add(seed)) break;
            // The ppm window is the contiguous continuous run around the seed column.
            int first = columns[sc], last = columns[sc];
            while (first > 0 && Continuous(first - 1)) first--;
            while (last < n - 1 && Continuous(last + 1)) last++;
            double lo = Math.Min(map.Ppm[first], map.Ppm[last]), hi = Math.Max(map.Ppm[first], map.Ppm[last]);
            var inRun = Enumerable.Range(0, nc).Where(c => columns[c] >= first && columns[c] <= last).ToArray();
            double[] runPpm = inRun.Select(c => ppm[c]).ToArray(), across = inRun.Select(c => residual[c * nb + sk]).ToArray(), along = Enumerable.Range(0, nb).Select(k => residual[sc * nb + k]).ToArray();
            int at = Array.IndexOf(inRun, sc);
            double sigmaPpm = Math.Clamp(HalfWidth(runPpm, across, at, map.WidthPpm[columns[sc]]) / Fwhm, 1e-6, options.MaximumSigmaPpm);
            double sigmaLog = Math.Clamp(HalfWidth(logq, along, sk, widths[bins[sk]]) / Fwhm, 1e-6, options.MaximumSigmaLog10);
            shapes.Add(new DosyGaussianComponent(1, Vertex(runPpm, across, at), sigmaPpm, Vertex(logq, along, sk), sigmaLog, lo, hi));
            amplitudes = Amplitudes(shapes, ppm, logq, target, out var model);
            for (int v = 0; v < residual.Length; v++) residual[v] = target[v] - model[v];
            error = Math.Sqrt(residual.Sum(v => v * v)) / norm;
            progress?.Report(UiText.L($"Campo gaussiano: {shapes.Count} componentes · error {error:P1}", $"Gaussian field: {shapes.Count} components · error {error:P1}"));
        }
        // NNLS may set a seeded shape to zero; it explains nothing and is left out.
        var components = shapes.Select((g, k) => g with { Amplitude = amplitudes[k] }).Where(g => g.Amplitude > 0).ToArray();
        return new DosyGaussianField
        {
            AxisMode = mode, Axis = axis.ToArray(), InputSha256 = DosyGaussianField.Fingerprint(map, axis), Components = components,
            RelativeError = error, IndependentLayers = map.IndependentLayers, ElapsedSeconds = watch.Elapsed.TotalSeconds,
        };
    }

    // FWHM = 2·sqrt(2 ln 2)·σ, so HWHM/σ = sqrt(2 ln 2).
    static readonly double Fwhm = Math.Sqrt(2 * Math.Log(2));

    /// <summary>
    /// Half width at half maximum around index s of y(x): the half crossing on each side, interpolated
    /// in ln y (exact for a Gaussian flank); a side that reaches the end of the data without crossing
    /// is censored and left out. With no crossing at all, the farthest end plus half a cell.
    /// </summary>
    internal static double HalfWidth(double[] x, double[] y, int s, double cell)
    {
        double half = y[s] / 2;
        var sides = new List<double>();
        foreach (int dir in new[] { -1, 1 })
        {
            int i = s;
            while (i + dir >= 0 && i + dir < x.Length && y[i + dir] > half) i += dir;
            if (i + dir < 0 || i + dir >= x.Length) continue;
            double y0 = y[i], y1 = y[i + dir];
            double t = y1 > 0 ? (Math.Log(y0) - Math.Log(half)) / (Math.Log(y0) - Math.Log(y1)) : (y0 - half) / (y0 - y1);
            sides.Add(Math.Abs(x[i] + t * (x[i + dir] - x[i]) - x[s]));
        }
        if (sides.Count > 0) return Math.Max(sides.Average(), Math.Abs(cell) / 4);
        return Math.Max(Math.Abs(x[0] - x[s]), Math.Abs(x[^1] - x[s])) + Math.Abs(cell) / 2;
    }

    /// <summary>
    /// The centre between grid points: the vertex of the parabola through ln y at s and its two
    /// neighbours (exact for a Gaussian), kept within half a cell of s; x[s] at an edge or a non-positive neighbour.
    /// </summary>
    internal static double Vertex(double[] x, double[] y, int s)
    {
        if (s <= 0 || s >= x.Length - 1 || !(y[s - 1] > 0) || !(y[s] > 0) || !(y[s + 1] > 0)) return x[s];
        double l0 = Math.Log(y[s - 1]), l1 = Math.Log(y[s]), l2 = Math.Log(y[s + 1]), curvature = l0 - 2 * l1 + l2;
        if (!(curvature < 0)) return x[s];
        double t = Math.Clamp(.5 * (l0 - l2) / curvature, -.5, .5);
        return x[s] + t * (t > 0 ? x[s + 1] - x[s] : x[s] - x[s - 1]);
    }

    /// <summary>
    /// Non-negative amplitudes of unit-height shapes by 002's NNLS. The cell count can reach
    /// 600 × 256, so the tall design matrix is first reduced by a thin QR (‖Ax − y‖ = ‖Rx − Qᵀy‖ up
    /// to a constant); NNLS then solves the small square system.
    /// </summary>
    static double[] Amplitudes(List<DosyGaussianComponent> shapes, double[] ppm, double[] logq, double[] target, out double[] model)
    {
        int nb = logq.Length;
        var a = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(target.Length, shapes.Count, (cell, k) => shapes[k].Evaluate(ppm[cell / nb], logq[cell % nb]));
        var y = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(target.Length, 1, target);
        var qr = a.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
        var x = DiffusionInversion.Solvers.Nnls(qr.R, qr.Q.TransposeThisAndMultiply(y));
        model = (a * x).Column(0).ToArray();
        return x.Column(0).ToArray();
    }
}

/// <summary>Digests that tie a saved field to the point geometry it was fitted on.</summary>
public static class DosyGaussianEvidence
{
    public static string FieldGeometryDigest(IEnumerable<double> centers)
    {
        var bytes = centers.SelectMany(BitConverter.GetBytes).ToArray();
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}

/// <summary>
/// What the plot draws for one representation: original weights per log-width (a density), the
/// field model with the unmodelled signal kept, or the signed residual. Layout [column·nAxis+bin].
/// </summary>
public sealed class DosyFieldDisplay
{
    public double[] Density { get; }
    /// <summary>Lateral projection: the density summed over the columns a field may model (not excluded), per bin.</summary>
    public double[] Projection { get; }
    public double Maximum { get; }
    /// <summary>Share of the original positive area the model itself reproduces.</summary>
    public double PreservedAreaFraction { get; }
    /// <summary>Area the model view adds where the original has less, relative to the original.</summary>
    public double AddedAreaFraction { get; }
    public string Representation { get; }

    public DosyFieldDisplay(DosyMapResult map, double[] axis, DosyGaussianField? field, string representation)
    {
        int n = map.Ppm.Length, nd = axis.Length;
        if (nd != map.MeasuredD.Length) throw new ArgumentException(UiText.L("El eje no coincide con la malla D.", "The axis does not match the D grid."));
        Representation = field is null ? "original" : representation;
        var widths = DosyGaussianField.LogWidths(axis);
        Density = new double[n * nd]; Projection = new double[nd];
        double original = 0, preserved = 0, added = 0;
        for (int j = 0; j < n; j++)
        {
            bool excluded = DosyGaussianField.Excluded(map, j);
            for (int i = 0; i < nd; i++)
            {
                double w = widths[i];
                double o = double.IsFinite(w) && w > 0 ? map.Weights[j * nd + i] / w : 0;
                double v = o;
                if (field is not null && Representation != "original" && !excluded)
                {
                    double model = field.Evaluate(map.Ppm[j], axis[i]);
                    // The model view keeps signal the field did not explain, so nothing measured disappears from sight.
                    v = Representation == "model" ? Math.Max(model, o) : o - model;
                    double positive = Math.Max(o, 0);
                    original += positive; preserved += Math.Min(positive, model); added += Math.Max(0, model - positive);
                }
                Density[j * nd + i] = v;
                if (!excluded) Projection[i] += v;
            }
        }
        Maximum = Density.Length == 0 ? 0 : Density.Max(Math.Abs);
        PreservedAreaFraction = original > 0 ? preserved / original : 1;
        AddedAreaFraction = original > 0 ? added / original : 0;
    }

    public string Summary(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        return Representation switch
        {
            "model" => language == "es" ? $"Vista modelo: conserva {PreservedAreaFraction.ToString("P1", c)} del área original; añade {AddedAreaFraction.ToString("P1", c)} (visual, no cuantitativo)."
                                        : $"Model view: keeps {PreservedAreaFraction.ToString("P1", c)} of the original area; adds {AddedAreaFraction.ToString("P1", c)} (visual, not quantitative).",
            "residual" => language == "es" ? "Vista de residuos con signo: original − modelo." : "Signed residual view: original − model.",
            _ => language == "es" ? "Vista original del mapa." : "Original map view.",
        };
    }
}
