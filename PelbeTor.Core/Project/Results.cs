using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>File names of a calculation's output folder; the writer and every reader share them.</summary>
public static class ResultFiles
{
    public const string Summary = "resumen_picos.csv";
    public const string SampleSummary = "resumen_muestra.csv";
    public const string Calibration = "calibracion_difusion.csv";
    public const string References = "referencias.csv";
    public const string Temperatures = "temperaturas.csv";
    public const string Attenuations = "atenuaciones.csv";
    public const string Distributions = "distribuciones.csv";
    public const string InversionDiagnostics = "diagnostico_inversion.csv";
    public const string AlphaSearch = "busqueda_alpha.csv";
    public const string Components = "componentes.csv";
    public const string ComponentDistributions = "distribuciones_componentes.csv";
    public const string ComponentDiagnostics = "diagnostico_componentes.csv";
    public const string TransformedData = "datos_transformados.csv";
    public const string AutomaticConvection = "automatic_convection.json";
    public const string DistributionContracts = "distribution_contracts.json";
    public const string ForwardNoiseReview = "forward_noise_review.json";
    public const string Molecular = "molecular_summary.json";
    public const string ProjectSnapshot = "project_snapshot.resinatonce.json";
    public const string Run = "run.json";
    public const string Job = "job.json";
    public const string InputManifest = "input_manifest.json";
    public const string BatchRuns = "batch_runs.json";
    /// <summary>In an original result folder: which revision under component_revisions is active.</summary>
    public const string ActiveComponentRevision = "active_component_revision.json";
}

/// <summary>
/// Content of active_component_revision.json, written by the component revision last: the name of the
/// revision folder under &lt;original&gt;/component_revisions (camelCase: {"revision":"…"}).
/// </summary>
public sealed record ActiveComponentRevision(string Revision);

/// <summary>Reads a calculation's output folder back into a <see cref="ResultBundle"/>.</summary>
public static class ResultLoader
{
    /// <summary>
    /// The result as saved, following the active component revision when the folder names one; the
    /// folder itself otherwise. The peak summary and the diffusion calibration are required; older
    /// results may lack the other tables.
    /// </summary>
    public static ResultBundle Load(string directory)
    {
        var marker = string.IsNullOrWhiteSpace(directory) ? "" : Path.Combine(directory, ResultFiles.ActiveComponentRevision);
        if (!File.Exists(marker)) return LoadExact(directory);
        var active = JsonSerializer.Deserialize<ActiveComponentRevision>(File.ReadAllText(marker), JsonDefaults.Options);
        // A marker naming no revision, or one that is gone, is an error: showing the original instead
        // would silently undo the user's component choices.
        if (string.IsNullOrWhiteSpace(active?.Revision))
            throw new InvalidDataException("The active component revision names no revision: " + marker);
        var revision = Path.Combine(directory, ComponentRevisionService.RevisionsFolder, active.Revision);
        if (!Directory.Exists(revision))
            throw new DirectoryNotFoundException("The active component revision is missing: " + revision);
        return LoadExact(revision);
    }

    /// <summary>Exactly the files of <paramref name="directory"/>, without following any later revision.</summary>
    public static ResultBundle LoadExact(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            throw new DirectoryNotFoundException("Result folder not found: " + directory);
        foreach (var required in new[] { ResultFiles.Summary, ResultFiles.Calibration })
            if (!File.Exists(Path.Combine(directory, required)))
                throw new InvalidDataException($"Not a result folder (missing {required}): {directory}");
        CsvTable Table(string name) => File.Exists(Path.Combine(directory, name)) ? Csv.Read(Path.Combine(directory, name)) : ResultTables.Empty;
        T? Json<T>(string name) where T : class
            => File.Exists(Path.Combine(directory, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(directory, name)), JsonDefaults.Options) : null;
        return new ResultBundle
        {
            OutputDirectory = Path.GetFullPath(directory),
            Summary = Table(ResultFiles.Summary),
            SampleSummary = Table(ResultFiles.SampleSummary),
            Calibration = Table(ResultFiles.Calibration),
            References = Table(ResultFiles.References),
            Temperatures = Table(ResultFiles.Temperatures),
            Attenuations = Table(ResultFiles.Attenuations),
            Distributions = Table(ResultFiles.Distributions),
            InversionDiagnostics = Table(ResultFiles.InversionDiagnostics),
            AlphaSearch = Table(ResultFiles.AlphaSearch),
            Components = Table(ResultFiles.Components),
            ComponentDistributions = Table(ResultFiles.ComponentDistributions),
            ComponentDiagnostics = Table(ResultFiles.ComponentDiagnostics),
            TransformedData = Table(ResultFiles.TransformedData),
            AutomaticConvection = Json<AutomaticConvectionRecord>(ResultFiles.AutomaticConvection),
            DistributionContracts = Json<DistributionContractSet>(ResultFiles.DistributionContracts),
            ForwardNoiseReview = Json<ForwardNoiseReview>(ResultFiles.ForwardNoiseReview),
            Molecular = Json<MolecularResultSummary>(ResultFiles.Molecular) ?? new(),
        };
    }

    /// <summary>Regenerates the control-molecular figures of a result whose calibration came from a control.</summary>
    public static void EnsureControlImages(AnalysisProject project, string directory) => throw new NotImplementedException();
}

/// <summary>A saved run read back: the project snapshot it ran on, its record and its tables.</summary>
public sealed record RunTraceResult(AnalysisProject Project, RunRecord Run, ResultBundle Results);

/// <summary>Opens a saved run from its output folder (project snapshot, run.json, tables).</summary>
public sealed class RunTraceService
{
    public async Task<RunTraceResult> LoadResultAsync(RunRecord run, CancellationToken ct = default)
    {
        var directory = run.OutputDirectory;
        var project = await new ProjectStore().LoadAsync(Path.Combine(directory, ResultFiles.ProjectSnapshot), ct).ConfigureAwait(false);
        // run.json is what the calculation wrote; the caller's record may be an older in-memory copy.
        var runPath = Path.Combine(directory, ResultFiles.Run);
        var saved = File.Exists(runPath)
            ? JsonSerializer.Deserialize<RunRecord>(await File.ReadAllTextAsync(runPath, ct).ConfigureAwait(false), JsonDefaults.Options)
            : null;
        if (saved is not null && saved.RunId != run.RunId)
            throw new InvalidDataException("run.json belongs to another run: " + directory);
        var results = await Task.Run(() => ResultLoader.Load(directory), ct).ConfigureAwait(false);
        return new RunTraceResult(project, saved ?? run, results);
    }
}

/// <summary>Reads a batch folder back: its run list and, for each run, the project snapshot and tables.</summary>
public sealed class BatchResultService
{
    /// <summary>
    /// Null when there is no batch folder. Completed runs come with their project snapshot and
    /// tables; with <paramref name="includeSamples"/> the ramps that did not complete (pending,
    /// cancelled, failed) are listed too, without results. A completed run that cannot be read is
    /// an error: a batch is never shown with silently missing ramps.
    /// </summary>
    public async Task<BatchResultSnapshot?> LoadAsync(string? directory, string projectName, bool includeSamples = true, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
        var runsPath = Path.Combine(directory, ResultFiles.BatchRuns);
        if (!File.Exists(runsPath))
            throw new InvalidDataException($"The batch folder of '{projectName}' has no {ResultFiles.BatchRuns}: {directory}");
        var runs = JsonSerializer.Deserialize<RunRecord[]>(await File.ReadAllTextAsync(runsPath, ct).ConfigureAwait(false), JsonDefaults.Options) ?? [];
        var store = new ProjectStore();
        var entries = new List<BatchReportEntry>();
        foreach (var run in runs)
        {
            ct.ThrowIfCancellationRequested();
            bool completed = run.Status == "Completado";
            if (!completed && !includeSamples) continue;
            var snapshot = Path.Combine(run.OutputDirectory, ResultFiles.ProjectSnapshot);
            if (!completed && !File.Exists(snapshot)) continue;
            var project = await store.LoadAsync(snapshot, ct).ConfigureAwait(false);
            project.ProjectFilePath = null;
            entries.Add(new BatchReportEntry(project, run, completed ? ResultLoader.Load(run.OutputDirectory) : null));
        }
        return new BatchResultSnapshot(entries.ToArray(), Path.GetFullPath(directory),
            Path.Combine(directory, "Informe_ResinDrareDex_lote.docx"),
            Path.Combine(directory, "Resumen_ResinDrareDex_resinas.docx"));
    }
}

/// <summary>Batch-level tables and files.</summary>
public static class BatchExport
{
    /// <summary>One row per ramp of the batch: identity, state and where its results are.</summary>
    public static CsvTable Summary(IEnumerable<BatchReportEntry> entries)
    {
        string[] columns = ["Proyecto", "Muestra", "Carpeta de datos", "Experimentos", "Procesado", "Run ID", "Estado",
            "Inicio (UTC)", "Fin (UTC)", "Señales", "Carpeta de resultados", "Error"];
        var rows = entries.Select(e => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Proyecto"] = e.Project.Name,
            ["Muestra"] = e.Project.SampleName,
            ["Carpeta de datos"] = e.Project.Sample.DataRoot,
            ["Experimentos"] = e.Project.Sample.ExperimentExpression,
            ["Procesado"] = e.Project.Sample.ProcessNumber.ToString(CultureInfo.InvariantCulture),
            ["Run ID"] = e.Run.RunId.ToString("N"),
            ["Estado"] = e.Run.Status,
            ["Inicio (UTC)"] = e.Run.StartedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ["Fin (UTC)"] = e.Run.CompletedUtc?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) ?? "",
            ["Señales"] = e.Results is null ? "" : e.Results.Summary.Rows.Count.ToString(CultureInfo.InvariantCulture),
            ["Carpeta de resultados"] = e.Run.OutputDirectory,
            ["Error"] = e.Run.Error ?? "",
        }).ToArray();
        return new CsvTable(columns, rows);
    }

    /// <summary>Writes a table as CSV (UTF-8 with BOM so spreadsheet programs read the accents).</summary>
    public static Task WriteCsvAsync(string path, CsvTable table, CancellationToken ct = default)
        => AtomicFile.WriteAllTextAsync(path, "\uFEFF" + Csv.Format(table), ct);

    /// <summary>Writes the final batch documents (batch report and resin summary report).</summary>
    public static Task WriteAsync(string directory, IReadOnlyList<BatchReportEntry> entries) => throw new NotImplementedException();
}

/// <summary>Resin-level summary of a batch: signals of the same resin grouped, σ criteria kept explicit.</summary>
public static class ResinSummary
{
    /// <summary>The columns shown on screen, in order (label, D, Rh, Mw, …).</summary>
    public static IReadOnlyList<string> DisplayColumns => throw new NotImplementedException();
    public static CsvTable Create(IEnumerable<BatchReportEntry> entries) => throw new NotImplementedException();
    /// <summary>Whether a peak-summary row is part of its resin's summary (not an independent signal).</summary>
    public static bool IsIncluded(IReadOnlyDictionary<string, string>? row) => throw new NotImplementedException();
    public static string SigmaCriterion(IReadOnlyDictionary<string, string> row) => throw new NotImplementedException();
    public static string SigmaKey(IReadOnlyDictionary<string, string> row) => throw new NotImplementedException();
}

public static class ResinSummaryPresentation
{
    public static CsvTable Create(IEnumerable<BatchReportEntry> entries, string language) => throw new NotImplementedException();

    /// <summary>How the global table groups ramps, stated next to it so nobody reads one group as an average of all.</summary>
    public static string GroupingNote(string language) => language == "es"
        ? "Cada fila agrupa las rampas de una misma muestra medidas con el mismo protocolo y condiciones; las señales pesan por igual y los grupos no se promedian entre sí."
        : "Each row groups the ramps of one sample measured with the same protocol and conditions; signals weigh equally and groups are not averaged together.";
}

/// <summary>Labels and number formatting of result columns for display.</summary>
public static class ResultPresentation
{
    // Columns whose stored name is a code; everything else is shown as stored (the caller translates).
    static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["AverageObservedDiffusion_1e9m2s"] = "D (10⁻⁹ m²/s)",
        ["AverageHydrodynamicRadiusAngstrom"] = "Rh (Å)",
        ["AverageMolecularWeightDa"] = "MWav (Da)",
        ["PrimaryMolecularWeightDa"] = "MWpico (Da)",
        ["WeightAverageMolecularWeightDa"] = "Mw (Da)",
        ["PDI"] = "Đ",
        ["PeakLabel"] = "Señal",
        ["PeakNumber"] = "Nº de señal",
        ["ComponentNumber"] = "Componente",
        ["SelectedComponentNumber"] = "Componente utilizada",
        ["ComponentSignalFraction"] = "Fracción de señal",
        ["Run ID"] = "Run ID",
    };

    public static string Label(string column) => Labels.TryGetValue(column, out var label) ? label : column;

    /// <summary>Numbers (stored invariant) shown in the reader's culture with six significant digits; text unchanged.</summary>
    public static string Format(string column, string value, CultureInfo culture)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("G6", culture)
            : value;
}

/// <summary>Which signals of a ramp belong to their resin's summary, carried between results of the same ramp.</summary>
public static class SummaryMembershipService
{
    /// <summary>Same data folder (as Windows resolves it), same experiments in the same order and same processing.</summary>
    public static bool SameRamp(SampleConfiguration a, SampleConfiguration b)
        => PathSemantics.PathEqual(a.DataRoot, b.DataRoot)
           && a.ProcessNumber == b.ProcessNumber
           && ExperimentExpression.Parse(a.ExperimentExpression).SequenceEqual(ExperimentExpression.Parse(b.ExperimentExpression));

    /// <summary>Copies the membership decisions of a saved result onto a matching ramp; returns how many changed.</summary>
    public static int Apply(SampleConfiguration target, SampleConfiguration source, ResultBundle results, string outputDirectory, bool overwrite)
        => throw new NotImplementedException();
}

/// <summary>Finds the ramps under a folder and copies selections between ramps.</summary>
public sealed class BatchDiscoveryService(IEnumerable<CalibrationProfile>? profiles)
{
    readonly CalibrationProfile[]? _profiles = profiles?.ToArray();

    /// <summary>
    /// Every complete ramp (RampDetector.IsComplete) of every Bruker data folder at or below
    /// <paramref name="folder"/>: one batch row per ramp, named after its data folder.
    /// </summary>
    public List<BatchSample> Discover(string folder, int processNumber)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);
        var service = new BrukerSpectrumService();
        var found = new List<BatchSample>();
        foreach (var dataRoot in DataRoots(folder))
        {
            var ramps = RampDetector.Split(service.Discover(dataRoot, processNumber, _profiles)).Where(RampDetector.IsComplete).ToArray();
            for (int i = 0; i < ramps.Length; i++)
            {
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dataRoot));
                found.Add(new BatchSample
                {
                    Name = ramps.Length == 1 ? name : $"{name} · {i + 1}",
                    ProjectName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.GetFullPath(dataRoot)) ?? dataRoot)),
                    Configuration = new SampleConfiguration
                    {
                        DataRoot = dataRoot,
                        ExperimentExpression = string.Join(",", ramps[i].Select(a => a.Number.ToString(CultureInfo.InvariantCulture))),
                        ProcessNumber = processNumber,
                        RampNumber = i + 1,
                        RampCount = ramps.Length,
                    },
                });
            }
        }
        return found;
    }

    /// <summary>A Bruker data folder holds numbered experiment folders with an acqus file; searched three levels deep.</summary>
    static IEnumerable<string> DataRoots(string folder, int depth = 0)
    {
        var children = Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (children.Any(c => int.TryParse(Path.GetFileName(c), NumberStyles.None, CultureInfo.InvariantCulture, out _) && File.Exists(Path.Combine(c, "acqus"))))
            yield return Path.GetFullPath(folder);
        if (depth >= 3) yield break;
        foreach (var child in children.Where(c => !int.TryParse(Path.GetFileName(c), NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            foreach (var root in DataRoots(child, depth + 1))
                yield return root;
    }

    /// <summary>
    /// Places the probe's selections on the target ramp's spectrum: each enabled selection moves to
    /// the highest point within ±<paramref name="radius"/> ppm of where it was (1-based index, exact
    /// ppm of that point). A selection with no point in reach, or two landing on one point, is not
    /// resolved silently: the target gets a SelectionMappingError that blocks its calculation.
    /// </summary>
    public static void MapSelections(SampleConfiguration probe, SampleConfiguration target, SpectrumData spectrum, double radius)
    {
        if (spectrum.Ppm.Length == 0 || spectrum.Intensity.Length != spectrum.Ppm.Length)
            throw new InvalidDataException(UiText.L("El espectro de destino está vacío o incompleto.", "The destination spectrum is empty or incomplete."));
        var problems = new List<string>();
        var peaks = probe.Peaks.Select(AnalysisRunner.Clone).ToList();
        var references = probe.References.Select(AnalysisRunner.Clone).ToList();
        foreach (var peak in peaks.Where(p => p.Enabled))
            if (Locate(spectrum, peak.Ppm, radius) is { } i) { peak.SpectrumIndex = i + 1; peak.Ppm = spectrum.Ppm[i]; }
            else problems.Add(UiText.L($"«{peak.Label}» no tiene máximo a ±{radius:0.###} ppm", $"'{peak.Label}' has no maximum within ±{radius:0.###} ppm"));
        foreach (var reference in references.Where(r => r.Enabled))
            if (Locate(spectrum, reference.Ppm, radius) is { } i) { reference.SpectrumIndex = i + 1; reference.Ppm = spectrum.Ppm[i]; }
            else problems.Add(UiText.L($"«{reference.Label}» no tiene máximo a ±{radius:0.###} ppm", $"'{reference.Label}' has no maximum within ±{radius:0.###} ppm"));
        var labelsByPoint = peaks.Where(p => p.Enabled).Select(p => (p.SpectrumIndex, p.Label))
            .Concat(references.Where(r => r.Enabled).Select(r => (r.SpectrumIndex, r.Label)))
            .GroupBy(x => x.SpectrumIndex).Where(g => g.Count() > 1);
        foreach (var shared in labelsByPoint)
            problems.Add(UiText.L("caen en el mismo punto: ", "land on the same point: ") + string.Join(", ", shared.Select(x => x.Label)));
        target.Peaks = peaks;
        target.References = references;
        target.SelectionMappingError = problems.Count == 0 ? "" : string.Join("; ", problems);
    }

    /// <summary>Maps <paramref name="mapped"/>'s selections and adds those whose label the destination lacks; existing ones are kept as they are.</summary>
    public static void MergeSelections(SampleConfiguration mapped, SampleConfiguration destination, SpectrumData spectrum, double radius)
    {
        var placed = new SampleConfiguration();
        MapSelections(mapped, placed, spectrum, radius);
        if (placed.SelectionMappingError.Length > 0) throw new InvalidOperationException(placed.SelectionMappingError);
        static bool Has(IEnumerable<string> labels, string label) => labels.Any(l => l.Trim().Equals(label.Trim(), StringComparison.OrdinalIgnoreCase));
        var peaks = destination.Peaks.ToList();
        peaks.AddRange(placed.Peaks.Where(p => !Has(destination.Peaks.Select(q => q.Label), p.Label)));
        var references = destination.References.ToList();
        references.AddRange(placed.References.Where(r => !Has(destination.References.Select(q => q.Label), r.Label)));
        destination.Peaks = peaks;
        destination.References = references;
    }

    /// <summary>Index of the highest intensity within the radius, or null when no point is that close.</summary>
    static int? Locate(SpectrumData spectrum, double ppm, double radius)
    {
        int? best = null;
        for (int i = 0; i < spectrum.Ppm.Length; i++)
            if (Math.Abs(spectrum.Ppm[i] - ppm) <= radius && (best is null || spectrum.Intensity[i] > spectrum.Intensity[best.Value]))
                best = i;
        return best;
    }
}
