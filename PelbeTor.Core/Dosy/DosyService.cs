using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Computes, reprocesses, opens and exports DOSY/MwOSY maps.</summary>
public sealed class DosyService
{
    /// <summary>File name of a saved map inside its result folder.</summary>
    public const string MapFileName = "dosy_map.json";

    public Task<DosyMapResult> RunAsync(AnalysisProject project, DosyOptions options, string? core, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException();

    public Task<DosyMapResult> ReprocessAsync(DosyMapResult current, DosyOptions options, string? core, string outputRoot, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException();

    public Task<DosyMapResult> RunForAutomaticReportAsync(BatchReportEntry entry, DosyOptions recipe, string? core, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException();

    /// <summary>
    /// The reference (MATLAB/Python) engine's folder: "core" under the project root, else beside
    /// the program; null when neither exists, since only the reference engine needs it.
    /// </summary>
    public static string? LocateCore(string? projectRoot)
    {
        foreach (var root in new[] { projectRoot, AppContext.BaseDirectory })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var candidate = Path.Combine(root, "core");
            if (Directory.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary>Opens a saved map (its folder or its JSON file) and checks it before it is shown.</summary>
    public static async Task<DosyMapResult> LoadAsync(string path, CancellationToken ct = default)
    {
        string file = Directory.Exists(path) ? Path.Combine(path, MapFileName) : path;
        await using var stream = File.OpenRead(file);
        var map = await JsonSerializer.DeserializeAsync<DosyMapResult>(stream, JsonDefaults.Options, ct)
            ?? throw new InvalidDataException(UiText.L("Mapa DOSY vacío.", "Empty DOSY map."));
        // The folder is where the file was found, not what the file says, so a moved result still exports beside itself.
        map = Relocated(map, Path.GetDirectoryName(Path.GetFullPath(file))!);
        map.Validate();
        return map;
    }

    static DosyMapResult Relocated(DosyMapResult map, string folder)
    {
        var json = JsonSerializer.SerializeToNode(map, JsonDefaults.Options)!.AsObject();
        json["folder"] = folder;
        return json.Deserialize<DosyMapResult>(JsonDefaults.Options)!;
    }

    public static async Task<DosyGaussianField> LoadGaussianFieldAsync(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        var field = await JsonSerializer.DeserializeAsync<DosyGaussianField>(stream, JsonDefaults.Options, ct)
            ?? throw new InvalidDataException(UiText.L("Campo gaussiano vacío.", "Empty Gaussian field."));
        field.Validate();
        return field;
    }

    /// <summary>
    /// Writes every column/bin whose weight reaches threshold × the map's largest weight: ppm,
    /// axis value and weight (amplitude integrated over the bin, not a density).
    /// </summary>
    public static async Task ExportCsvAsync(DosyMapResult map, string path, string mode, bool concentration, bool corrected, CancellationToken ct, double threshold, AnalysisSettings molecular)
    {
        var axis = map.Axis(mode, concentration, corrected, molecular);
        int nd = map.MeasuredD.Length;
        double limit = (map.Weights.Length == 0 ? 0 : map.Weights.Max(Math.Abs)) * threshold;
        var inv = CultureInfo.InvariantCulture;
        var text = new StringBuilder(mode == "DOSY" ? (corrected ? "ppm,D_corrected_1e-9_m2_s,weight\n" : "ppm,D_measured_1e-9_m2_s,weight\n") : "ppm,M_apparent_Da,weight\n");
        for (int j = 0; j < map.Ppm.Length; j++)
        {
            ct.ThrowIfCancellationRequested();
            if (map.Excluded[j]) continue;
            for (int i = 0; i < nd; i++)
            {
                double w = map.Weights[j * nd + i];
                if (Math.Abs(w) < limit || w == 0 || !double.IsFinite(axis[i])) continue;
                text.Append(map.Ppm[j].ToString("R", inv)).Append(',').Append(axis[i].ToString("R", inv)).Append(',').Append(w.ToString("R", inv)).Append('\n');
            }
        }
        await File.WriteAllTextAsync(path, text.ToString(), ct);
    }
}

/// <summary>Finds a Python interpreter for the reference support methods.</summary>
public static class DosyPythonRunner
{
    /// <summary>First python3/python executable on PATH; empty when there is none.</summary>
    public static string FindPython()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "python.exe", "python3.exe", "py.exe" } : new[] { "python3", "python" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
            {
                var candidate = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
        return "";
    }
}

/// <summary>One computed ramp of a map family, with its axis and everything that makes two ramps comparable.</summary>
public sealed class RampMapSource
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required DosyMapResult Map { get; init; }
    public double[] Axis { get; init; } = [];
    public double[] AxisLowerEdges { get; init; } = [];
    public double[] AxisUpperEdges { get; init; } = [];
    public string AxisMode { get; init; } = "DOSY";
    /// <summary>"complete" for D; "declared-molecular-domain" for a calibrated mass axis.</summary>
    public string AxisSupportPolicy { get; init; } = "complete";
    public string CompatibilityKey { get; init; } = "";
    public Dictionary<string, string> AxisRecipe { get; init; } = new(StringComparer.Ordinal);
    public string SourceFingerprint { get; init; } = "";
}

/// <summary>A planned ramp calculation of a family: the default run and the variants with another algorithm or recipe.</summary>
public sealed class RampMapJob(string id, string label, bool selected, Func<CancellationToken, IProgress<string>, Task<RampMapSource>> calculate)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public bool Selected { get; set; } = selected;
    public Func<CancellationToken, IProgress<string>, Task<RampMapSource>> Calculate { get; } = calculate;
    public ProcessingAcquisitionIdentity? AcquisitionIdentity { get; set; }
    public Func<string, CancellationToken, IProgress<string>, Task<RampMapSource>>? CalculateWithAlgorithm { get; set; }
    public Func<DosyOptions, CancellationToken, IProgress<string>, Task<RampMapSource>>? CalculateWithOptions { get; set; }
}

/// <summary>Applies a map-choice id to a copy of a recipe ("current" keeps the recipe's own algorithm).</summary>
public static class RampMapAlgorithmSelection
{
    public static DosyOptions Apply(DosyOptions options, string algorithm)
    {
        var copy = AnalysisRunner.Clone(options);
        if (algorithm == "current") return copy;
        var choice = DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(c => c.Id == algorithm)
            ?? throw new ArgumentException(UiText.L("Algoritmo desconocido: ", "Unknown algorithm: ") + algorithm);
        copy.Algorithm = choice.MapAlgorithm;
        if (choice.Protocol is { } protocol) copy.MfProtocol = protocol;
        if (choice.MapAlgorithm == "grid-api")
        {
            var settings = copy.ApiGridSettings ?? new AnalysisSettings { InversionAxisMode = "diffusion" };
            settings.InversionEngine = "api"; settings.InversionMethod = choice.GridMethod;
            copy.ApiGridSettings = settings;
        }
        return DiffusionAlgorithmCatalogue.WithGridGeometry(copy);
    }
}

/// <summary>Annotations and spectral edges for generated map reports.</summary>
public static class MapIntelligence
{
    public static ReportMapAverage WithSpectralCompositeEdges(ReportMapAverage average, BrukerReaderCapabilities capabilities) => throw new NotImplementedException();

    public static ReportSpectrumAnnotations CreateReportAnnotations(DosyMapResult map, string language, string visualMode) => throw new NotImplementedException();
}

/// <summary>Describes a signed-v2.2 TRAIn-MF map for the user and the assistant.</summary>
public static class TrainMfV22Presentation
{
    /// <summary>Empty for any other protocol, so callers can append it unconditionally.</summary>
    public static string Describe(DosyMapResult map, string language)
    {
        if (!map.Options.IsSignedV22Mf) return "";
        bool es = language == "es";
        var o = map.Options;
        string rank = map.SelectedRank is { } r ? r.ToString(CultureInfo.InvariantCulture) : es ? "no seleccionado" : "not selected";
        string sigma = o.MfV22SigmaIndependentReviewed
            ? (es ? $"σ independiente revisada ({o.MfV22SigmaSource})" : $"reviewed independent σ ({o.MfV22SigmaSource})")
            : (es ? "sin σ independiente revisada: compatibilidad desconocida, requiere revisión" : "no reviewed independent σ: compatibility unknown, review required");
        return es
            ? $"TRAIn-MF signed-v2.2 · rango predictivo {rank} · {sigma} · estado {map.SolverStatus}. Modelo nulo y filas reservadas; las componentes no son especies."
            : $"TRAIn-MF signed-v2.2 · predictive rank {rank} · {sigma} · status {map.SolverStatus}. Null model and held-out rows; components are not species.";
    }
}

/// <summary>A plotted (x, y) pair.</summary>
public readonly record struct DataPoint(double X, double Y);

/// <summary>A DOSY result as the attenuation guard shows it: the map and its screening report.</summary>
public sealed record AnalysisResult(DosyMapResult DosyMap, DosyAttenuationReport? Attenuation);
