using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The attenuation screen's verdict for one spectral column. Route is "continuous", "discrete",
/// "discrete_candidate", "omitted", "masked", "reference" or "noise"; Reason is a stable code
/// such as "low_snr".
/// </summary>
public sealed record DosyAttenuationColumn(int Index, double Ppm, string Route, string Reason, double Snr, int UsefulPoints,
    int TransitionPoints, double[] DiscreteD, string Decision, string Explanation);

/// <summary>What a screened layer contributes to the inversion.</summary>
public enum DosyAttenuationLayerStatus { Candidate, Included, Omitted }

/// <summary>How the ppm axis of the source spectrum was referenced when it was projected.</summary>
public enum ProjectionMode { LeftCrop, RightCrop, TopSpin }

/// <summary>One row of the attenuation inspector, tied to an original spectral point.</summary>
public sealed record DosyAttenuationLine(int Index, double Ppm, double ReferencePpm, ProjectionMode Mode, DosyAttenuationLayerStatus Decision,
    int UsefulPoints, int TransitionPoints, double Snr, string Explanation);

/// <summary>Which rows the inspector shows.</summary>
public enum DosyAttenuationFilter { All, Omitted, Continuous, Discrete }

/// <summary>The spectrum file a report was computed from, by path and content hash.</summary>
public sealed record DosySpectrumReference(string FilePath, string Sha256);

/// <summary>A fitted attenuation trace shared by the points of one layer.</summary>
public sealed record DosyLayerGeometry(int[] PointIndices, double[] Amplitudes, double[] Diffusion)
{
    public bool SamePoints(int index) => PointIndices.Contains(index);

    /// <summary>I(b) = Σ a_k·exp(-b·D_k), b in SI and D in 10⁻⁹ m²/s.</summary>
    public double[] Evaluate(IReadOnlyList<double> b) => b.Select(v => Amplitudes.Zip(Diffusion).Sum(p => p.First * Math.Exp(-v * 1e-9 * p.Second))).ToArray();
}

/// <summary>The layered attenuation model the screen fitted.</summary>
public sealed record DosyAttenuationModel(DosyLayerGeometry[] LayerGeometries);

/// <summary>How the screened spectrum was projected onto the map's columns.</summary>
public sealed record DosyAttenuationProjection(ProjectionMode Mode, double ReferencePpm, int[] OriginalPointIndices);

/// <summary>Result of the attenuation screen: one verdict per column plus the policy and noise it used.</summary>
public sealed record DosyAttenuationReport(DosyAttenuationOptions Policy, double NoiseSigma, DosyAttenuationColumn[] Columns, DosyAttenuationLine[] Lines,
    DosyAttenuationModel Model, DosyAttenuationProjection ProjectionModel, DosySpectrumReference SpectrumReference)
{
    public string Summary(string language)
    {
        bool es = language == "es";
        int Count(params string[] routes) => Columns.Count(c => routes.Contains(c.Route));
        return es
            ? $"Detector de atenuaciones: {Count("continuous")} continuas · {Count("discrete", "discrete_candidate")} discretas/candidatas · {Count("omitted")} omitidas · {Count("masked", "noise")} ruido/enmascaradas · {Count("reference")} referencia. σ = {NoiseSigma.ToString("G3", CultureInfo.GetCultureInfo("es-ES"))}."
            : $"Attenuation screen: {Count("continuous")} continuous · {Count("discrete", "discrete_candidate")} discrete/candidates · {Count("omitted")} omitted · {Count("masked", "noise")} noise/masked · {Count("reference")} reference. σ = {NoiseSigma.ToString("G3", CultureInfo.InvariantCulture)}.";
    }

    /// <summary>Rows for the inspector; noise rows and exclusions only when asked for.</summary>
    public DosyAttenuationLine[] RenderLines(DosyAttenuationFilter filter, bool includeNoise)
    {
        bool Noise(DosyAttenuationLine l) => l.Decision == DosyAttenuationLayerStatus.Omitted && l.Snr < Policy.MinimumSnr;
        return Lines.Where(l => includeNoise || !Noise(l)).Where(l => filter switch
        {
            DosyAttenuationFilter.Omitted => l.Decision == DosyAttenuationLayerStatus.Omitted,
            DosyAttenuationFilter.Continuous => l.Decision == DosyAttenuationLayerStatus.Included,
            DosyAttenuationFilter.Discrete => l.Decision == DosyAttenuationLayerStatus.Candidate,
            _ => true
        }).ToArray();
    }
}

/// <summary>Texts and choices of the attenuation inspector.</summary>
public static class DosyAttenuationUi
{
    public static string DecisionText(DosyAttenuationLayerStatus status) => status switch
    {
        DosyAttenuationLayerStatus.Included => UiText.L("Incluida en la inversión continua", "Included in the continuous inversion"),
        DosyAttenuationLayerStatus.Omitted => UiText.L("Omitida de la inversión", "Omitted from the inversion"),
        _ => UiText.L("Candidata: pendiente de revisión, no es un resultado aceptado", "Candidate: pending review, not an accepted result"),
    };

    /// <summary>Maps the filter combo's index (all, omitted, continuous, discrete) to a filter.</summary>
    public static DosyAttenuationFilter SelectedFilter(int index) => index switch
    {
        1 => DosyAttenuationFilter.Omitted,
        2 => DosyAttenuationFilter.Continuous,
        3 => DosyAttenuationFilter.Discrete,
        _ => DosyAttenuationFilter.All,
    };
}

/// <summary>Screens every column's attenuation before (or instead of) an inversion.</summary>
public static class DosyAttenuationScreen
{
    /// <summary>
    /// Routes every column before the inversion: excluded → "masked", inside a reference window →
    /// "reference", first point below MinimumSnr·σ → "noise"; otherwise the leading points above
    /// PointSnr·σ decide between "continuous" and the limited-decay route (omitted, or a few
    /// discrete rates by 002's Components.SelectDiscrete). Reads only the map's inputs, never its
    /// weights, so the service can screen before it inverts.
    /// </summary>
    public static DosyAttenuationReport Analyze(DosyMapResult map, DosyAttenuationOptions policy, CancellationToken ct)
    {
        policy.Validate();
        int n = map.Ppm.Length;
        if (map.BValuesSi.Length < 2 || map.Spectra.Length != map.BValuesSi.Length || map.Spectra.Any(r => r.Length != n) || map.Excluded.Length != n)
            throw new InvalidDataException(UiText.L("El mapa no tiene una fila por b y un valor por columna.", "The map lacks one row per b and one value per column."));
        var order = Enumerable.Range(0, map.BValuesSi.Length).OrderBy(i => map.BValuesSi[i]).ToArray();
        var b = order.Select(i => map.BValuesSi[i]).ToArray();
        double sigma = Noise(map, policy, order[^1]);
        double threshold = policy.PointSnr * sigma;
        var inv = CultureInfo.InvariantCulture;
        // Original points come from the ramp's first spectrum, the axis the map's columns were binned from.
        var axis = new BrukerSpectrumService().Load(map.Project.Sample.DataRoot, map.Project.Acquisition[0], map.Project.Sample.ProcessNumber).Ppm;
        var columns = new DosyAttenuationColumn[n];
        var lines = new DosyAttenuationLine[n];
        var layers = new List<DosyLayerGeometry>();
        var markers = new List<SpectrumMarker>();
        string workset = BrukerProcessing.ProcessingWorksetId(Path.GetDirectoryName(map.Project.FilePath)!, map.Project.Sample.ProcessNumber);
        for (int j = 0; j < n; j++)
        {
            ct.ThrowIfCancellationRequested();
            var y = order.Select(i => map.Spectra[i][j]).ToArray();
            double i0 = y[0], snr = i0 / sigma;
            int useful = 0, transition = 0;
            string route, reason;
            double[] discrete = [], amplitudes = [];
            if (map.Excluded[j]) { route = "masked"; reason = "excluded"; snr = 0; }
            else if (map.ReferenceRegions.Any(r => r.Contains(j))) { route = "reference"; reason = "reference_region"; }
            else if (!(snr >= policy.MinimumSnr)) { route = "noise"; reason = "low_snr"; }
            else
            {
                while (useful < y.Length && y[useful] >= threshold) useful++;
                while (useful + transition < y.Length && Math.Abs(y[useful + transition]) >= sigma && Math.Abs(y[useful + transition]) < threshold) transition++;
                double decay = 1 - y[useful - 1] / i0;
                if (useful >= policy.ContinuousUsefulPoints && decay >= policy.MinimumDecay) { route = "continuous"; reason = "sufficient_decay"; }
                else
                {
                    reason = useful < policy.ContinuousUsefulPoints ? "few_useful_points" : "insufficient_decay";
                    if (policy.LimitedMethod == "omit") route = "omitted";
                    else (route, discrete, amplitudes) = Discrete(b, y, useful, sigma, map.Options);
                }
            }
            var status = route switch
            {
                "continuous" => DosyAttenuationLayerStatus.Included,
                "discrete" or "discrete_candidate" => DosyAttenuationLayerStatus.Candidate,
                _ => DosyAttenuationLayerStatus.Omitted,
            };
            string explanation = UiText.L(
                $"Columna {j} ({map.Ppm[j].ToString("F4", inv)} ppm): ruta {route} ({reason}); S/R inicial {snr.ToString("G3", inv)}, {useful} puntos útiles y {transition} de transición con σ = {sigma.ToString("G3", inv)}."
                    + (discrete.Length > 0 ? $" D discretas: {string.Join("; ", discrete.Select(d => d.ToString("G4", inv)))} ×10⁻⁹ m²/s." : ""),
                $"Column {j} ({map.Ppm[j].ToString("F4", inv)} ppm): route {route} ({reason}); initial S/N {snr.ToString("G3", inv)}, {useful} useful and {transition} transition points with σ = {sigma.ToString("G3", inv)}."
                    + (discrete.Length > 0 ? $" Discrete D: {string.Join("; ", discrete.Select(d => d.ToString("G4", inv)))} ×10⁻⁹ m²/s." : ""));
            columns[j] = new(j, map.Ppm[j], route, reason, snr, useful, transition, discrete, DosyAttenuationUi.DecisionText(status), explanation);
            int index = Enumerable.Range(0, axis.Length).MinBy(k => Math.Abs(axis[k] - map.Ppm[j]));
            lines[j] = new(index, map.Ppm[j], 0, ProjectionMode.LeftCrop, status, useful, transition, snr, explanation);
            if (route == "discrete") layers.Add(new([index], amplitudes, discrete));
            var sorted = y.Order().ToArray();
            markers.Add(new SpectrumMarker
            {
                DisplayRole = SpectrumMarkerRole.DosyAttenuationPreview,
                Status = status switch { DosyAttenuationLayerStatus.Included => SpectrumMarkerStatus.Accepted, DosyAttenuationLayerStatus.Omitted => SpectrumMarkerStatus.Deleted, _ => SpectrumMarkerStatus.Candidate },
                DisplayPpm = map.Ppm[j], ReferencePpm = 0, ReferenceModeAtCreation = ReferenceMode.Left, OriginalPointIndex = index,
                SourceId = FormattableString.Invariant($"{j:000}"), SourceProcessNumber = map.Project.Sample.ProcessNumber, ProcessingWorksetId = workset,
                ReasonCode = "dosy-attenuation-screen", AbsoluteNoise = sigma, SignalThreshold = threshold,
                P5 = Percentile(sorted, 0.05), P95 = Percentile(sorted, 0.95),
            });
        }
        // The inspector finds each row's marker by line index and shift, so the previous screen's markers go.
        map.Project.SpectrumMarkers.RemoveAll(m => m.DisplayRole == SpectrumMarkerRole.DosyAttenuationPreview);
        map.Project.SpectrumMarkers.AddRange(markers);
        string path = map.Project.SpectraFilePath;
        return new(policy, sigma, columns, lines, new([.. layers]), new(ProjectionMode.LeftCrop, 0, lines.Select(l => l.Index).ToArray()),
            new(path, map.Project.DisplayIdentityOrDisk(path)?.Sha256 ?? ""));
    }

    /// <summary>
    /// σ of one point: manual = RelativeNoise·max|I|; automatic = 1.4826·MAD of the most attenuated row over the
    /// kept columns, where the signal has decayed most. A noiseless row (MAD 0) falls back to the manual σ so
    /// every S/N stays finite.
    /// </summary>
    internal static double Noise(DosyMapResult map, DosyAttenuationOptions policy, int highestRow)
    {
        double manual = policy.RelativeNoise * map.Spectra.SelectMany(r => r).Select(Math.Abs).DefaultIfEmpty(0).Max();
        if (policy.NoiseMode == "manual") return manual > 0 ? manual : throw new InvalidDataException(UiText.L("El mapa no tiene señal.", "The map has no signal."));
        var row = map.Spectra[highestRow].Where((_, j) => !map.Excluded[j]).ToArray();
        if (row.Length == 0) throw new InvalidDataException(UiText.L("Todas las columnas están excluidas.", "Every column is excluded."));
        double median = Median(row), mad = 1.4826 * Median(row.Select(v => Math.Abs(v - median)).ToArray());
        return mad > 0 ? mad : manual > 0 ? manual : throw new InvalidDataException(UiText.L("El mapa no tiene señal.", "The map has no signal."));
    }

    static double Median(double[] values) { var s = values.Order().ToArray(); int m = s.Length / 2; return s.Length % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2; }

    static double Percentile(double[] sorted, double q) { double at = q * (sorted.Length - 1); int lo = (int)Math.Floor(at), hi = (int)Math.Ceiling(at); return sorted[lo] + (sorted[hi] - sorted[lo]) * (at - lo); }

    /// <summary>A few shared rates for a decay too short for a continuous fit; a candidate with none when it cannot be fitted.</summary>
    static (string Route, double[] D, double[] Amplitudes) Discrete(double[] b, double[] y, int useful, double sigma, DosyOptions options)
    {
        if (useful < 3) return ("discrete_candidate", [], []);
        try
        {
            var data = new double[useful, 1];
            for (int i = 0; i < useful; i++) data[i, 0] = y[i];
            var fit = DiffusionInversion.Components.SelectDiscrete(new DiffusionInversion.DiffusionProblem(b.Take(useful).ToArray(), data, sigma),
                Math.Clamp((useful - 1) / 2, 1, 4), new DiffusionInversion.VpOptions(MinimumD: options.MinimumD * 1e-9, MaximumD: options.MaximumD * 1e-9));
            return ("discrete", fit.Diffusion.Select(d => d * 1e9).ToArray(), Enumerable.Range(0, fit.Diffusion.Length).Select(k => fit.Masses[k, 0]).ToArray());
        }
        catch (ArgumentException) { return ("discrete_candidate", [], []); }
    }
}

/// <summary>The original spectral points behind a report, re-read and verified against their hashes.</summary>
public sealed class DosyProjectionDomain
{
    public required double[] B { get; init; }
    /// <summary>ppm of each original point.</summary>
    public required double[] Centers { get; init; }
    public required double[][] Signal { get; init; }
    public required double[][] Noise { get; init; }
    public IEnumerable<double> SignalAt(int point) => Signal.Select(row => row[point]);
    public IEnumerable<double> NoiseAt(int point) => Noise.Select(row => row[point]);
}

/// <summary>Recovers the verified original points of an attenuation report.</summary>
public static class ProjectionRecovery
{
    // Names of the processed blocks kept in the project for the absolute and signed parts.
    public const string BlockAbsolute = "dosy-absolute";
    public const string BlockPositive = "dosy-positive";
    public const string BlockNegative = "dosy-negative";

    /// <summary>
    /// Re-reads the ramp's original spectra and returns them only when their content is still the one the map
    /// was computed from (the input_manifest.json saved beside the map, by the hash the map recorded) and every
    /// projected point lies on the original axis. b stays in SI, as the layer geometries evaluate it.
    /// </summary>
    public static DosyProjectionDomain Verify(DosyAttenuationProjection projection, DosyMapResult map)
    {
        var sample = map.Project.Sample;
        var acquisitions = map.Project.Acquisition;
        if (acquisitions.Length != map.BValuesSi.Length)
            throw new InvalidDataException(UiText.L("El mapa no tiene un valor de b por adquisición.", "The map lacks one b value per acquisition."));
        var current = new TraceabilityService().CreateInputManifestAsync(sample.DataRoot, acquisitions, sample.ProcessNumber).GetAwaiter().GetResult();
        if (!ScientificReviewProvenance.TryRunContentHash(new RunRecord { OutputDirectory = map.Folder, InputManifestSha256 = map.InputManifestSha256 }, out var recorded)
            || recorded != TraceabilityService.ContentFingerprint(current))
            throw new InvalidDataException(UiText.L("Los espectros originales ya no son los del mapa.", "The original spectra are no longer the map's."));
        var service = new BrukerSpectrumService();
        var spectra = acquisitions.Select(a => service.Load(sample.DataRoot, a, sample.ProcessNumber)).ToArray();
        var centers = spectra[0].Ppm;
        if (projection.OriginalPointIndices.Any(i => i < 0 || i >= centers.Length) || spectra.Any(s => s.Ppm.Length != centers.Length))
            throw new InvalidDataException(UiText.L("Un punto proyectado no está en el eje original.", "A projected point is not on the original axis."));
        var signal = spectra.Select(s => s.Intensity.Select(v => v * s.ProcessedIntensityScale).ToArray()).ToArray();
        // One σ per acquisition (1.4826·MAD of first differences / √2), repeated on its points.
        var noise = signal.Select(row => Enumerable.Repeat(InternalReferenceRecognition.Noise(row), row.Length).ToArray()).ToArray();
        return new() { B = map.BValuesSi.ToArray(), Centers = centers.ToArray(), Signal = signal, Noise = noise };
    }
}
