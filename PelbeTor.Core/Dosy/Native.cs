using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>Temperatures of a native run: the sample's, the output (reporting) one and fT between them.</summary>
public sealed record NativeTemperature(double SampleK, double OutputK, double Factor);

/// <summary>
/// Everything a native (C#) run produced and saved: the job, the loaded spectra, the encoding,
/// calibration factors and per-peak results. X is b·coefficient/10⁹ (the kernel's own abscissa).
/// </summary>
public sealed class NativeRunState
{
    public AnalysisJob Job { get; init; } = new();
    public double[] X { get; init; } = [];
    public double[]? BValues { get; init; }
    public double BaseCoefficient { get; init; }
    public double[] Axis { get; init; } = [];
    public double[] Mass { get; init; } = [];
    public double[] Observed { get; init; } = [];
    public Dictionary<string, string>[] Peaks { get; init; } = [];
    public Dictionary<string, string> Calibration { get; init; } = new(StringComparer.Ordinal);
    public double ReferenceFactor { get; init; } = 1;
    /// <summary>95 % half-width of the reference factor.</summary>
    public double ReferenceCI { get; init; }
    public NativeTemperature Temperature { get; init; } = new(double.NaN, double.NaN, 1);
    public ReferenceExtractionEvidence[]? ReferenceExtractions { get; init; }
    /// <summary>The processed spectra the run read, kept only when asked to analyse signals.</summary>
    public SpectrumData[]? LoadedSpectra { get; init; }
    /// <summary>What a signal read walks: the loaded spectra together with the b values of this same run (the state itself).</summary>
    [System.Text.Json.Serialization.JsonIgnore] public NativeRunState Thread => this;
}

/// <summary>The native C# analysis of a ramp (extraction, reference, calibration and inversion).</summary>
public sealed class NativeAnalysisService
{
    /// <summary>Serializer settings of every saved native state, shared so their hashes are reproducible.</summary>
    public static JsonSerializerOptions StateOptions => JsonDefaults.Options;

    public NativeRunState Compute(AnalysisProject project, AnalysisJob job, IProgress<string>? progress = null, CancellationToken ct = default,
        bool analyzeSignals = false, ReferenceFactorTransferSource? transfer = null, bool allowMissingReference = false)
        => throw new NotImplementedException();

    /// <summary>An invariant-culture number from a result row; NaN when missing or unreadable, never zero.</summary>
    public static double Read(IReadOnlyDictionary<string, string> row, string key) =>
        row.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    public static double Read(Dictionary<string, string> row, string key) => Read((IReadOnlyDictionary<string, string>)row, key);
}

/// <summary>A mono-exponential fit I(b) = A·exp(-b·D) of one attenuation.</summary>
public sealed record NativeMonoFit(double D, double Amplitude, double StandardErrorD, double[] Prediction, double[] Residual, double? R2, string[] Warnings);

/// <summary>Small physical relations of the native analysis, delegated to DiffusionInversion.</summary>
public static class NativeScience
{
    /// <summary>
    /// The viscosity (Pa·s) the reference D of a known radius is computed with; callers store it
    /// next to the expected D so the two always travel together.
    /// </summary>
    public const double ReferenceViscosityPaS = 0.000584794653074285;

    /// <summary>Stokes-Einstein D (10⁻⁹ m²/s) of a sphere of radius r (Å) at temperature T (K).</summary>
    public static double DRadius(double radiusAngstrom, double temperatureK) =>
        DiffusionInversion.Calibration.Stokes(temperatureK, ReferenceViscosityPaS, radiusAngstrom) * 1e9;

    /// <summary>
    /// Mono-exponential fit through DiffusionInversion's reference fit; D comes out in the inverse
    /// units of b. Nonlinear keeps signed data (log-linear needs every point positive).
    /// </summary>
    public static NativeMonoFit Fit(double[] b, double[] y, bool nonlinear)
    {
        var request = new JsonObject
        {
            ["b"] = new JsonArray(b.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
            ["signal"] = new JsonArray(y.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
            ["method"] = nonlinear ? "signal_nonlinear" : "log_linear",
        };
        var r = DiffusionInversion.Calibration.Fit(request);
        double[] Vec(string key) => r[key]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        return new(r["diffusion_m2_s"]!.GetValue<double>(), r["amplitude"]!.GetValue<double>(), r["se_diffusion_m2_s"]!.GetValue<double>(),
            Vec("prediction"), Vec("residual"), r["r2_signal"]?.GetValue<double>(), r["warnings"]!.AsArray().Select(v => v!.GetValue<string>()).ToArray());
    }

    /// <summary>D → apparent molecular mass under a molecular calibration (and concentration ratio).</summary>
    public static (double[] Values, string Equation) Map(double[] diffusion, AnalysisSettings molecular, double concentrationRatio) => throw new NotImplementedException();
}

/// <summary>The instrument's encoding coefficient for an acquisition.</summary>
public static class NativeCalibration
{
    /// <summary>Source of the coefficient and the coefficient itself: b = (g%/100)²/coefficient·10⁹ s/m².</summary>
    public static (string Source, double Coefficient) Resolve(AnalysisSettings settings, NumericExperimentInfo acquisition) => throw new NotImplementedException();
}

/// <summary>The reference (MATLAB) analysis engine.</summary>
public sealed class MatlabAnalysisService;

/// <summary>Rules of an inversion recipe held in AnalysisSettings.</summary>
public static class InversionSettings
{
    /// <summary>The fixed-grid methods DiffusionInversion's Solvers.FitGrid accepts.</summary>
    public static readonly string[] GridMethods =
    [
        "nnls", "tikhonov", "flint", "gnat_ilt_nnls", "kaczmarz", "l1_ls_nonnegative", "flint_fista", "omp", "brd", "pdhg_l1",
        "itamed", "elastic_net", "group_sparse", "train", "curvature_reweighted", "palma", "lowrank_sparse", "reweighted_lowrank_sparse",
    ];

    public static bool UsesTrain(AnalysisSettings settings) => settings.InversionMethod == "train";

    /// <summary>Methods whose GridOptions.Regularization changes the solution.</summary>
    public static bool UsesPenalty(string method) => GridMethods.Contains(method) && method is not ("nnls" or "train" or "omp");

    /// <summary>Methods that use the difference-operator order (Tikhonov-type smoothing).</summary>
    public static bool UsesOrder(string method) => method is "tikhonov" or "gnat_ilt_nnls" or "elastic_net" or "curvature_reweighted";

    /// <summary>Methods with a separate L1 (sparsity) weight.</summary>
    public static bool UsesSparse(string method) => method is "elastic_net" or "lowrank_sparse" or "reweighted_lowrank_sparse";

    /// <summary>An L-curve search needs a single penalty to scan, on the catalogue engine.</summary>
    public static bool SupportsLcurve(AnalysisSettings settings) => settings.InversionEngine == "api" && UsesPenalty(settings.InversionMethod);

    public static string ParameterName(AnalysisSettings settings) => settings.InversionMethod switch
    {
        "train" => "termFac",
        "elastic_net" => "lambda_2",
        "itamed" or "group_sparse" => "lambda_1",
        "palma" or "omp" => "noise_radius",
        _ => "lambda",
    };

    /// <summary>
    /// The kernel grid in units of the base coefficient (D = value·coefficient). Diffusion limits
    /// are MEASURED when a support policy is set, otherwise CORRECTED and divided by the total
    /// correction (correctedCoefficient = coefficient·fRef·fT); the kernel axis mode uses its own
    /// limits. Spacing is logarithmic unless the settings ask for linear.
    /// </summary>
    public static double[] Axis(AnalysisSettings settings, double coefficient, double correctedCoefficient)
    {
        if (!(coefficient > 0) || !(correctedCoefficient > 0) || !double.IsFinite(coefficient) || !double.IsFinite(correctedCoefficient))
            throw new ArgumentException(UiText.L("Coeficiente de codificación no válido.", "Invalid encoding coefficient."));
        double lo, hi;
        if (settings.InversionAxisMode == "diffusion")
        {
            double scale = settings.SupportPolicy is null && settings.AutomaticSupport is null ? correctedCoefficient : coefficient;
            lo = settings.MinimumDiffusion / scale; hi = settings.MaximumDiffusion / scale;
        }
        else { lo = settings.MinimumKernelCoefficient; hi = settings.MaximumKernelCoefficient; }
        int n = settings.GridSize;
        if (!(lo > 0) || !(hi > lo) || n < 2) throw new ArgumentException(UiText.L("Malla de inversión no válida.", "Invalid inversion grid."));
        return settings.GridSpacing == "linear"
            ? Enumerable.Range(0, n).Select(i => lo + (hi - lo) * i / (n - 1)).ToArray()
            : Enumerable.Range(0, n).Select(i => Math.Exp(Math.Log(lo) + (Math.Log(hi) - Math.Log(lo)) * i / (n - 1))).ToArray();
    }
}

/// <summary>One entry of the map-algorithm menu: the id shown, the algorithm it runs and, for catalogue grids, the 002 method.</summary>
public sealed record DiffusionMapChoice(string Id, string MapAlgorithm, string GridMethod, string? Protocol, string NameEs, string NameEn, string DescriptionEs, string DescriptionEn)
{
    public string Name(string language) => language == "es" ? NameEs : NameEn;
    public string Description(string language) => language == "es" ? DescriptionEs : DescriptionEn;
}

/// <summary>The algorithms a DOSY map can be computed with.</summary>
public static class DiffusionAlgorithmCatalogue
{
    public static IReadOnlyList<DiffusionMapChoice> MapChoices { get; } = Build();

    static DiffusionMapChoice[] Build()
    {
        var list = new List<DiffusionMapChoice>
        {
            new("grid:train", "train-per-bin", "train", null, "TRAIn por bin · nativo", "TRAIn per bin · native",
                "Mismo TRAIn y NNLS que el análisis por señal, aplicado a cada bin.", "Same TRAIn and NNLS as single-signal analysis, applied to every bin."),
            new("mf-nnls256", "mf-nnls256", "", null, "MF-NNLS256", "MF-NNLS256",
                "Distribuciones compartidas por factorización con NNLS acelerado.", "Shared distributions by factorisation with accelerated NNLS."),
            new("train-mf-historical", "train-mf-historical", "", "legacy-v1", "TRAIn-MF histórico", "Historical TRAIn-MF",
                "Reproducción histórica: resta mínimos y recorta negativos; exploratorio.", "Historical replay: subtracts minima and clips negatives; exploratory."),
            new("train-mf-signed-v2", "train-mf-historical", "", "signed-v2", "TRAIn-MF signed-v2", "TRAIn-MF signed-v2",
                "TRAIn-MF con señal real con signo (revisión anterior).", "TRAIn-MF on the signed real signal (previous revision)."),
            new("train-mf-signed-v2.2", "train-mf-historical", "", "signed-v2.2", "TRAIn-MF signed-v2.2", "TRAIn-MF signed-v2.2",
                "Modelo nulo y rango predictivo con filas reservadas; no especies.", "Null model and predictive rank with held-out rows; not species."),
            new("silt-dosy", "silt-dosy", "", null, "SILT-DOSY", "SILT-DOSY",
                "Distribución conjunta en rejilla, low-rank + sparse.", "Joint grid distribution, low-rank + sparse."),
            new("silt-original", "silt-original", "", null, "SILT original", "Original SILT",
                "SILT original (ADSpLRU) con los valores del script.", "Original SILT (ADSpLRU) with the script's values."),
            new("rai-s", "rai-s", "", null, "RAI-S · componentes discretas", "RAI-S · discrete components",
                "Componentes discretas compartidas, orden automático 0–4.", "Shared discrete components, automatic order 0–4."),
            new("dome-s", "dome-s", "", null, "DOME-S · componentes discretas", "DOME-S · discrete components",
                "Componentes discretas compartidas, orden automático 0–4.", "Shared discrete components, automatic order 0–4."),
        };
        foreach (var method in InversionSettings.GridMethods.Where(m => m != "train"))
            list.Add(new("grid:" + method, "grid-api", method, null, "Malla · " + method, "Grid · " + method,
                $"Método de malla fija «{method}» de la biblioteca diffusion-inversion, por bin.", $"Fixed-grid method '{method}' of the diffusion-inversion library, per bin."));
        return list.ToArray();
    }

    /// <summary>The menu id that reproduces a recipe (inverse of choosing an entry).</summary>
    public static string SelectionId(DosyOptions options) => options.Algorithm switch
    {
        "train-per-bin" => "grid:train",
        "grid-api" when options.ApiGridSettings is { } s => "grid:" + s.InversionMethod,
        "train-mf-historical" when options.MfProtocol is "signed-v2" or "signed-v2.2" => "train-mf-" + options.MfProtocol,
        _ => options.Algorithm,
    };

    /// <summary>Keeps a catalogue grid's own settings on the recipe's D range, bin count and spacing.</summary>
    public static DosyOptions WithGridGeometry(DosyOptions options)
    {
        if (options.ApiGridSettings is { } s)
        {
            s.InversionAxisMode = "diffusion";
            s.MinimumDiffusion = options.MinimumD; s.MaximumDiffusion = options.MaximumD;
            s.GridSize = options.Bins; s.GridSpacing = options.TrainGridSpacing;
        }
        return options;
    }
}
