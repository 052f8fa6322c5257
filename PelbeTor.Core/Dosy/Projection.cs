using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Settings of the lateral (D/M) projection decomposition.</summary>
public sealed class DosyProjectionOptions
{
    /// <summary>The decomposition protocol new fits use; models saved under another need a refit.</summary>
    public const string CurrentProtocol = "lateral-modes-v2-audited";

    public string DecompositionProtocol { get; set; } = "lateral-modes-v2-audited";
    /// <summary>Requested band count; 0 lets the fitter choose up to MaximumComponents.</summary>
    public int Components { get; set; }
    public int MaximumComponents { get; set; } = 6;
    public double TargetError { get; set; } = 0.05;
    public double MinimumProminenceFraction { get; set; } = 0.02;
    public double MinimumRelativeProminence { get; set; } = 0.1;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DecompositionProtocol)) throw new ArgumentException(UiText.L("Protocolo de descomposición vacío.", "Empty decomposition protocol."));
        if (MaximumComponents < 1 || Components < 0 || Components > MaximumComponents) throw new ArgumentException(UiText.L("Número de bandas no válido: 0 ≤ bandas ≤ máximo, máximo ≥ 1.", "Invalid band count: 0 ≤ bands ≤ maximum, maximum ≥ 1."));
        if (!(TargetError is > 0 and < 1)) throw new ArgumentException(UiText.L("El error objetivo debe estar entre 0 y 100 %.", "Target error must lie between 0 and 100 %."));
        if (!(MinimumProminenceFraction is >= 0 and < 1) || !(MinimumRelativeProminence is >= 0 and < 1)) throw new ArgumentException(UiText.L("Prominencias entre 0 y 100 %.", "Prominences must lie between 0 and 100 %."));
    }
}

/// <summary>
/// One band of the lateral projection. Kind is "gaussian", "discrete" or "continuous"; LogCenter
/// and SigmaLog are log10 of the axis; peaks are the band's cross-peaks on the map.
/// </summary>
public sealed record DosyProjectionBand(string Id, string Kind, double Center, double LogCenter, double SigmaLog, double AreaFraction,
    DosyCrossPeak[] Peaks, bool Overlap, bool Boundary, bool IsCensoredContinuous, bool IsMixture);

/// <summary>
/// A fitted decomposition of the map's lateral projection: per-band profiles on the axis, what
/// stays unassigned and the projection it was fitted to.
/// </summary>
public sealed class DosyProjectionModel
{
    public required DosyProjectionOptions Options { get; init; }
    public required string AxisMode { get; init; }
    public required double[] Axis { get; init; }
    /// <summary>Fingerprint of the map and axis it was fitted to (DosyGaussianField.Fingerprint).</summary>
    public required string InputSha256 { get; init; }
    /// <summary>"original" or "model": which representation of the map was projected.</summary>
    public string SourceRepresentation { get; init; } = "original";
    public DosyProjectionBand[] Bands { get; init; } = [];
    public double[][] Profiles { get; init; } = [];
    public double[] Observed { get; init; } = [];
    public double[] Unassigned { get; init; } = [];
    public double RelativeError { get; init; }
    /// <summary>"descriptive", "review_residuals" or "review_morphology".</summary>
    public string Status { get; init; } = "descriptive";
    public bool IsDictionaryMarginal { get; init; }
    public bool IsMixtureLobes { get; init; }
    public double Seconds { get; init; }

    [JsonIgnore] public double[] AxisValues => Axis;
    [JsonIgnore] public bool IsRecipeCompatible => Options.DecompositionProtocol == DosyProjectionOptions.CurrentProtocol;
    [JsonIgnore] public double[] Residual => Observed.Select((v, i) => v - Profiles.Sum(p => p[i]) - (Unassigned.Length == Observed.Length ? Unassigned[i] : 0)).ToArray();
    [JsonIgnore] public double[][] AssignedProfiles => Profiles;
    [JsonIgnore] public int PeakCount => Bands.Sum(b => b.Peaks.Length);
    [JsonIgnore] public bool HasAssignedSupport => Profiles.Any(p => p.Any(v => v > 0));
    /// <summary>Share of the positive projection left outside every band.</summary>
    [JsonIgnore] public double UnassignedAreaFraction
    {
        get
        {
            double total = Observed.Where(v => v > 0).Sum();
            return total > 0 && Unassigned.Length == Observed.Length ? Unassigned.Where(v => v > 0).Sum() / total : 0;
        }
    }

    /// <summary>Shape checks only; throws on a model whose arrays disagree.</summary>
    public void Validate()
    {
        int n = Axis.Length;
        if (n < 2 || Observed.Length != n || Profiles.Length != Bands.Length || Profiles.Any(p => p.Length != n) || (Unassigned.Length != 0 && Unassigned.Length != n))
            throw new InvalidDataException(UiText.L("Proyección incoherente con su eje.", "Projection inconsistent with its axis."));
        if (AxisMode is null || !double.IsFinite(RelativeError) || RelativeError < 0) throw new InvalidDataException(UiText.L("Proyección no válida.", "Invalid projection."));
        Options.Validate();
    }

    /// <summary>Checks the model belongs to this map, axis, field and representation before it is drawn.</summary>
    public void Validate(DosyMapResult map, double[] axis, string mode, DosyGaussianField? field, string representation)
    {
        Validate();
        if (AxisMode != mode || !Axis.SequenceEqual(axis) || InputSha256 != DosyGaussianField.Fingerprint(map, axis))
            throw new InvalidOperationException(UiText.L("La proyección pertenece a otro mapa o eje; recalcúlela.", "The projection belongs to another map or axis; refit it."));
        if (SourceRepresentation == "model" && field is null)
            throw new InvalidOperationException(UiText.L("La proyección del modelo necesita su campo gaussiano.", "A model projection needs its Gaussian field."));
        if (SourceRepresentation != "original" && SourceRepresentation != representation)
            throw new InvalidOperationException(UiText.L("La proyección corresponde a otra representación.", "The projection belongs to another representation."));
    }

    public string Summary(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        return language == "es"
            ? $"{Bands.Length} bandas · error {RelativeError.ToString("P1", c)} · sin asignar {UnassignedAreaFraction.ToString("P1", c)} · {Options.DecompositionProtocol}"
            : $"{Bands.Length} bands · error {RelativeError.ToString("P1", c)} · unassigned {UnassignedAreaFraction.ToString("P1", c)} · {Options.DecompositionProtocol}";
    }

    public string BandEvidenceDescription(int band, string language)
    {
        var b = Bands[band];
        bool es = language == "es";
        var parts = new List<string> { es ? $"{b.Id}: tipo {b.Kind}, {b.Peaks.Length} máximos" : $"{b.Id}: kind {b.Kind}, {b.Peaks.Length} maxima" };
        if (b.IsCensoredContinuous) parts.Add(es ? "soporte continuo censurado por el borde del eje: sin momentos" : "continuous support censored by the axis edge: no moments");
        if (b.IsMixture) parts.Add(es ? "mezcla de lóbulos" : "mixture of lobes");
        if (b.Overlap) parts.Add(es ? "solapada con otra banda" : "overlaps another band");
        if (b.Boundary) parts.Add(es ? "limitada por el borde o la resolución" : "limited by boundary or resolution");
        return string.Join(" · ", parts);
    }

    public async Task ExportAsync(DosyMapResult map, string folder, AnalysisSettings molecular, int selectedBand, DosyCrossPeak? selectedPeak, DosyGaussianField? field, bool corrected, CancellationToken ct = default)
    {
        // The name the "Projection fit" open dialogs filter on, so an exported fit can be reopened.
        await using var stream = File.Create(Path.Combine(folder, "projection_bands.json"));
        await JsonSerializer.SerializeAsync(stream, new { map.InputManifestSha256, Corrected = corrected, SelectedBand = selectedBand, SelectedPeak = selectedPeak, FieldSha256 = field?.InputSha256, Model = this }, JsonDefaults.Options, ct);
    }

    /// <summary>Reads a saved model and checks it against the map and view it is opened on.</summary>
    public static async Task<DosyProjectionModel> LoadAsync(string path, DosyMapResult map, double[] axis, string mode, DosyGaussianField? field, string representation, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var node = doc.RootElement.TryGetProperty("model", out var inner) ? inner : doc.RootElement;
        var model = node.Deserialize<DosyProjectionModel>(JsonDefaults.Options) ?? throw new InvalidDataException(UiText.L("Proyección vacía.", "Empty projection."));
        model.Validate(map, axis, mode, field, representation);
        return model;
    }
}

/// <summary>Fits the lateral projection of a map into bands.</summary>
public static class DosyProjectionFitter
{
    /// <summary>
    /// Decomposes the lateral projection of the displayed representation into Gaussian bands in
    /// log10 q: prominent maxima seed the bands first, then the largest residual; each band's width
    /// comes from its half maximum and all amplitudes are refitted together by NNLS (002). A requested
    /// band count is honoured exactly; otherwise bands are added until the target error or the maximum.
    /// </summary>
    public static DosyProjectionModel Fit(DosyMapResult map, double[] axis, string mode, DosyProjectionOptions options, IProgress<string>? progress, CancellationToken ct, DosyGaussianField? field, string representation)
    {
        ArgumentNullException.ThrowIfNull(map); ArgumentNullException.ThrowIfNull(axis); ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var display = new DosyFieldDisplay(map, axis, field, representation);
        int nd = axis.Length, n = map.Ppm.Length;
        var bins = Enumerable.Range(0, nd).Where(i => double.IsFinite(axis[i]) && axis[i] > 0).ToArray();
        if (bins.Length < 2) throw new InvalidOperationException(UiText.L("El eje no tiene dos valores positivos.", "The axis lacks two positive values."));
        int nb = bins.Length;
        var logq = bins.Select(i => Math.Log10(axis[i])).ToArray();
        var cells = DosyGaussianField.LogWidths(axis);
        // Bands are non-negative, so they are fitted to the positive part of the projection.
        var y = bins.Select(i => Math.Max(0, display.Projection[i])).ToArray();
        double norm = Math.Sqrt(y.Sum(v => v * v));
        var peaks = ProminentPeaks(y, options);
        var bands = new List<(double Mu, double Sigma)>();
        var seeds = new HashSet<int>();
        var amplitudes = Array.Empty<double>();
        var residual = (double[])y.Clone();
        var model = new double[nb];
        double error = norm > 0 ? 1 : 0;
        int limit = options.Components > 0 ? options.Components : options.MaximumComponents, next = 0;
        while (norm > 0 && bands.Count < limit && (options.Components > 0 || error > options.TargetError))
        {
            ct.ThrowIfCancellationRequested();
            while (next < peaks.Length && !(residual[peaks[next]] > 0)) next++;
            int s = next < peaks.Length ? peaks[next++] : Array.IndexOf(residual, residual.Max());
            // Nothing positive left, or a seed on an earlier seed: another band would explain nothing.
            if (!(residual[s] > 0) || !seeds.Add(s)) break;
            double sigma = Math.Max(1e-6, DosyFieldFitter.HalfWidth(logq, residual, s, cells[bins[s]]) / Math.Sqrt(2 * Math.Log(2)));
            bands.Add((DosyFieldFitter.Vertex(logq, residual, s), sigma));
            var a = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(nb, bands.Count, (i, k) => Shape(logq[i], bands[k]));
            var x = DiffusionInversion.Solvers.Nnls(a, MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(nb, 1, y));
            amplitudes = x.Column(0).ToArray();
            model = (a * x).Column(0).ToArray();
            for (int i = 0; i < nb; i++) residual[i] = y[i] - model[i];
            error = Math.Sqrt(residual.Sum(v => v * v)) / norm;
            progress?.Report(UiText.L($"Proyección: {bands.Count} bandas · error {error:P1}", $"Projection: {bands.Count} bands · error {error:P1}"));
        }
        // Bands NNLS set to zero explain nothing; the rest are named in axis order.
        var kept = bands.Select((b, k) => (b.Mu, b.Sigma, A: amplitudes[k])).Where(b => b.A > 0).OrderBy(b => b.Mu).ToArray();
        var profiles = kept.Select(b =>
        {
            var p = new double[nd];
            for (int i = 0; i < nb; i++) p[bins[i]] = b.A * Shape(logq[i], (b.Mu, b.Sigma));
            return p;
        }).ToArray();
        double observedArea = display.Projection.Where(v => v > 0).Sum();
        int lowest = Enumerable.Range(0, map.BValuesSi.Length).MinBy(r => map.BValuesSi[r]);
        double lo = logq.Min(), hi = logq.Max();
        var result = kept.Select((b, k) =>
        {
            ct.ThrowIfCancellationRequested();
            var profile = profiles[k];
            double peak = profile.Max();
            double first = profile[bins[Array.IndexOf(logq, lo)]], last = profile[bins[Array.IndexOf(logq, hi)]];
            return new DosyProjectionBand($"B{k + 1}", DiscreteShare(map, display, bins, logq, b) > .5 ? "discrete" : "gaussian", Math.Pow(10, b.Mu), b.Mu, b.Sigma,
                observedArea > 0 ? profile.Where(v => v > 0).Sum() / observedArea : 0,
                CrossPeaks(map, display, axis, bins, logq, profiles, k, b, options, lowest),
                kept.Where((o, l) => l != k).Any(o => Math.Abs(o.Mu - b.Mu) < o.Sigma + b.Sigma),
                b.Mu - lo < 2 * b.Sigma || hi - b.Mu < 2 * b.Sigma,
                peak > 0 && Math.Max(first, last) >= .1 * peak, false);
        }).ToArray();
        var unassigned = Enumerable.Range(0, nd).Select(i => Math.Max(0, display.Projection[i] - profiles.Sum(p => p[i]))).ToArray();
        var fitted = new DosyProjectionModel
        {
            Options = new DosyProjectionOptions
            {
                DecompositionProtocol = DosyProjectionOptions.CurrentProtocol, Components = options.Components, MaximumComponents = options.MaximumComponents,
                TargetError = options.TargetError, MinimumProminenceFraction = options.MinimumProminenceFraction, MinimumRelativeProminence = options.MinimumRelativeProminence,
            },
            AxisMode = mode, Axis = axis.ToArray(), InputSha256 = DosyGaussianField.Fingerprint(map, axis), SourceRepresentation = display.Representation,
            Bands = result, Profiles = profiles, Observed = display.Projection.ToArray(), Unassigned = unassigned, RelativeError = error,
            Status = error > options.TargetError ? "review_residuals" : "descriptive", Seconds = watch.Elapsed.TotalSeconds,
        };
        fitted.Validate(map, axis, mode, field, representation);
        return fitted;
    }

    static double Shape(double logq, (double Mu, double Sigma) band) => Math.Exp(-.5 * Math.Pow((logq - band.Mu) / band.Sigma, 2));

    /// <summary>
    /// Local maxima of y, strongest prominence first, kept when the prominence (height above the
    /// higher of the two lowest points before a taller neighbour) reaches both the fraction of the
    /// global maximum and the fraction of the peak's own height.
    /// </summary>
    static int[] ProminentPeaks(double[] y, DosyProjectionOptions options)
    {
        double max = y.Length == 0 ? 0 : y.Max();
        var kept = new List<(int Index, double Prominence)>();
        for (int i = 0; i < y.Length; i++)
        {
            if (!(y[i] > 0) || (i > 0 && y[i - 1] >= y[i]) || (i < y.Length - 1 && y[i + 1] > y[i])) continue;
            double Base(int dir)
            {
                double low = y[i];
                for (int j = i + dir; j >= 0 && j < y.Length && y[j] <= y[i]; j += dir) low = Math.Min(low, y[j]);
                return low;
            }
            double prominence = y[i] - Math.Max(Base(-1), Base(1));
            if (prominence >= options.MinimumProminenceFraction * max && prominence >= options.MinimumRelativeProminence * y[i]) kept.Add((i, prominence));
        }
        return kept.OrderByDescending(p => p.Prominence).Select(p => p.Index).ToArray();
    }

    /// <summary>Share of the band-weighted positive density that sits on columns the screen routed as discrete.</summary>
    static double DiscreteShare(DosyMapResult map, DosyFieldDisplay display, int[] bins, double[] logq, (double Mu, double Sigma, double A) band)
    {
        int nd = map.MeasuredD.Length; double discrete = 0, total = 0;
        for (int j = 0; j < map.Ppm.Length; j++)
        {
            if (DosyGaussianField.Excluded(map, j)) continue;
            for (int k = 0; k < bins.Length; k++)
            {
                double v = Math.Max(0, display.Density[j * nd + bins[k]]) * Shape(logq[k], (band.Mu, band.Sigma));
                total += v; if (map.IsDiscrete(j)) discrete += v;
            }
        }
        return total > 0 ? discrete / total : 0;
    }

    /// <summary>
    /// The band's cross-peaks: for each modelled column, the densest bin within μ ± 2σ, kept where
    /// that density is a local maximum along ppm and reaches the prominence fraction of the band's
    /// densest column; at most 80, densest first.
    /// </summary>
    static DosyCrossPeak[] CrossPeaks(DosyMapResult map, DosyFieldDisplay display, double[] axis, int[] bins, double[] logq, double[][] profiles, int band,
        (double Mu, double Sigma, double A) b, DosyProjectionOptions options, int lowest)
    {
        int n = map.Ppm.Length, nd = axis.Length;
        var window = Enumerable.Range(0, bins.Length).Where(k => Math.Abs(logq[k] - b.Mu) <= 2 * b.Sigma).Select(k => bins[k]).ToArray();
        var best = new (int Bin, double Density)[n];
        for (int j = 0; j < n; j++)
        {
            best[j] = (-1, 0);
            if (DosyGaussianField.Excluded(map, j)) continue;
            foreach (int i in window) if (display.Density[j * nd + i] > best[j].Density) best[j] = (i, display.Density[j * nd + i]);
        }
        double top = best.Max(p => p.Density);
        return Enumerable.Range(0, n)
            .Where(j => best[j].Bin >= 0 && best[j].Density >= options.MinimumProminenceFraction * top
                && (j == 0 || best[j - 1].Density <= best[j].Density) && (j == n - 1 || best[j + 1].Density <= best[j].Density))
            .OrderByDescending(j => best[j].Density).Take(80)
            .Select(j =>
            {
                int i = best[j].Bin; double sum = profiles.Sum(p => p[i]);
                return new DosyCrossPeak(j, map.Ppm[j], axis[i], best[j].Density, sum > 0 ? profiles[band][i] / sum : 0, map.Spectra[lowest][j]);
            }).ToArray();
    }
}

/// <summary>Moments of one band on the axis, weighted by its profile.</summary>
public sealed record DosyProjectionStatistics(string BandId, double Area, double? Mean, double? Mode, double? Dispersity, double? LogSpread)
{
    /// <summary>
    /// Number mean Σw·q/Σw, weight-average Σw·q²/Σw·q and their ratio (Đ = Mw/Mn for a mass
    /// axis); log spread is the standard deviation of log10 q. Only finite positive bins count.
    /// </summary>
    public static DosyProjectionStatistics Calculate(DosyProjectionModel model, int band, DosyMapResult map, bool corrected)
    {
        var profile = model.Profiles[band];
        double s0 = 0, s1 = 0, s2 = 0, sl = 0, sll = 0, best = 0; double? mode = null;
        for (int i = 0; i < profile.Length; i++)
        {
            double q = model.Axis[i], w = profile[i];
            if (!(w > 0) || !double.IsFinite(q) || q <= 0) continue;
            s0 += w; s1 += w * q; s2 += w * q * q; sl += w * Math.Log10(q); sll += w * Math.Log10(q) * Math.Log10(q);
            if (w > best) { best = w; mode = q; }
        }
        if (s0 <= 0) return new(model.Bands[band].Id, 0, null, null, null, null);
        double mean = s1 / s0, ml = sl / s0;
        return new(model.Bands[band].Id, s0, mean, mode, s2 / s1 / mean, Math.Sqrt(Math.Max(0, sll / s0 - ml * ml)));
    }

    public string Describe(string mode, string language)
    {
        bool es = language == "es", dosy = mode == "DOSY";
        var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        if (Mean is not { } mean) return es ? $"{BandId}: sin área positiva." : $"{BandId}: no positive area.";
        string unit = dosy ? "×10⁻⁹ m²/s" : "Da";
        string disp = dosy ? "" : es ? $" · Đ = {Dispersity!.Value.ToString("F2", c)}" : $" · Đ = {Dispersity!.Value.ToString("F2", c)}";
        return es
            ? $"{BandId}: media {mean.ToString("G4", c)} {unit} · máximo {Mode!.Value.ToString("G4", c)} {unit} · anchura {LogSpread!.Value.ToString("F2", c)} décadas{disp} (momentos descriptivos de la banda)"
            : $"{BandId}: mean {mean.ToString("G4", c)} {unit} · maximum {Mode!.Value.ToString("G4", c)} {unit} · width {LogSpread!.Value.ToString("F2", c)} decades{disp} (descriptive band moments)";
    }
}

/// <summary>One component of a projection, as handed to the component inspector.</summary>
public sealed record DosyProjectionComponent(string EntityId, string BandId, double[] Profile, double AreaFraction);

/// <summary>The components of one displayed projection, tied to the exact map, model and field.</summary>
public sealed class DosyProjectionComponents
{
    public required string AnalysisRevision { get; init; }
    public DosyProjectionComponent[] Components { get; init; } = [];

    /// <summary>SHA-256 of the map input, the model and the field, so a stale inspector can tell it no longer matches.</summary>
    public static string AnalysisRevisionId(DosyProjectionModel projection, DosyMapResult map, DosyGaussianField? field)
    {
        var text = JsonSerializer.Serialize(new { map.InputManifestSha256, projection.InputSha256, Model = projection, Field = field?.InputSha256, FieldComponents = field?.Components }, JsonDefaults.Options);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static DosyProjectionComponents Create(DosyProjectionModel projection, DosyMapResult map, string revision, DosyGaussianField? field)
    {
        if (AnalysisRevisionId(projection, map, field) != revision) throw new InvalidOperationException(UiText.L("La proyección cambió; vuelva a abrir los componentes.", "The projection changed; reopen the components."));
        double total = projection.Observed.Where(v => v > 0).Sum();
        return new()
        {
            AnalysisRevision = revision,
            Components = projection.Bands.Select((b, k) => new DosyProjectionComponent($"{revision[..12]}:{b.Id}", b.Id, projection.Profiles[k].ToArray(), total > 0 ? projection.Profiles[k].Where(v => v > 0).Sum() / total : 0)).ToArray()
        };
    }
}

/// <summary>A band as presented to the user in the band list.</summary>
public sealed record DosyPresentedBand(string Id, string Label, int Index);

/// <summary>Which evidence each band has, for the plot's dash styles.</summary>
public sealed record ProjectionPresentation(IReadOnlyDictionary<string, string> EvidenceByBand);

/// <summary>A documentary assignment hypothesis for a band (not an identification).</summary>
public sealed record DosyBandHypothesis(string Id, string Title, string Category, int MatchedWindows, int DocumentedWindows,
    string PolymerInterpretation, string Evidence, string Conditions, string Source, string Url);

/// <summary>Reviewed assignment evidence that applies to one band or cross-peak.</summary>
public sealed record DosyEvidenceSelection(string Context, AssignmentEvidenceCard[] Cards, string Notice);

/// <summary>Links saved scientific reviews to the bands of a map.</summary>
public static class DosyAssignmentEvidence
{
    /// <summary>The resin context a review must share with the map to apply to it.</summary>
    public static string? Context(DosyMapResult map) => ScientificReviewReporting.ResinContext(map.Project);

    /// <summary>
    /// Reviewed cards at the chosen cross-peak, or at every maximum of the band, leaving out
    /// reference columns. Reviews saved for another resin context never apply.
    /// </summary>
    public static DosyEvidenceSelection Select(DosyMapResult map, DosyProjectionBand band, DosyCrossPeak? peak, ScientificReviewRecord[]? reviews, string? context, IEnumerable<int> referenceColumns, string language)
    {
        bool es = language == "es";
        if (reviews is null || reviews.Length == 0 || context is null) return new(context ?? "", [], "");
        if (context != Context(map))
            return new(context, [], es ? "Las revisiones guardadas pertenecen a otro contexto de resina; no se aplican a este mapa." : "The saved reviews belong to another resin context; they do not apply to this map.");
        var references = referenceColumns.ToHashSet();
        var points = (peak is not null ? [peak] : band.Peaks).Where(p => !references.Contains(p.Column)).Select(p => p.Ppm).Distinct().ToArray();
        var cards = points.SelectMany(ppm => ScientificEvidenceIntegration.Select(reviews, context, ppm)).DistinctBy(c => c.Id).ToArray();
        return new(context, cards, cards.Length == 0 ? "" : es ? $"Evidencia revisada para {band.Id}:" : $"Reviewed evidence for {band.Id}:");
    }

    /// <summary>Empty when nothing reviewed applies, so the caller can leave the section out.</summary>
    public static string Describe(DosyEvidenceSelection selection, string language) =>
        selection.Cards.Length == 0 ? "" : (selection.Notice.Length > 0 ? selection.Notice + "\n" : "") + ScientificEvidenceIntegration.Describe(selection.Cards, language);
}

/// <summary>Scope and category texts of the polymer/resin band hypotheses.</summary>
public static class DosyPolymerContext
{
    public const string Kind = "dosy_polymer_context";
    static readonly GuidanceEntry[] Entries =
    [
        new("DOSY_polymer_scope", "Beatrix DOSY guide", "Alcance de las hipótesis de banda",
            "Las hipótesis de banda comparan desplazamientos químicos con ventanas documentadas de polímeros y resinas. Indican prioridad contextual, no identificación: una coincidencia no prueba la presencia y su ausencia no prueba la falta. Compruebe las señales acompañantes, el disolvente y la referencia antes de asignar.",
            "Scope of the band hypotheses",
            "Band hypotheses compare chemical shifts with documented polymer and resin windows. They give contextual priority, not identification: a match does not prove presence and its absence does not prove absence. Check companion signals, solvent and reference before assigning.",
            ["hipótesis", "hypothes", "asignación", "assignment", "polímero", "polymer", "resina", "resin"]),
    ];

    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);

    public static string Scope(string language) => Entries[0].Document(language, Kind).Text;

    public static string CategoryLabel(string? category, string language) =>
        string.IsNullOrWhiteSpace(category) ? (language == "es" ? "Sin categoría" : "Uncategorised") : (language == "es" ? "Categoría: " : "Category: ") + category;
}
