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

    /// <summary>
    /// Regenerates the control-molecular figures of a result whose calibration came from a control:
    /// writes control_trend.svg and control_echoes.svg when missing. The control is verified first
    /// (ControlMolecularService.Evidence throws when its files changed), so no figure is drawn from
    /// a control that is no longer the one calculated.
    /// </summary>
    public static void EnsureControlImages(AnalysisProject project, string directory)
    {
        if (project.ControlMolecularOrigin is not { } origin) return;
        var revision = ControlMolecularService.Evidence(origin.ControlFolder);
        var language = UiText.Language;
        var trend = Path.Combine(directory, "control_trend.svg");
        if (!File.Exists(trend))
            AtomicFile.WriteAllText(trend, FlowFigures.Svg(FlowFigures.Trend(revision.Control, false, language)));
        var echoes = Path.Combine(directory, "control_echoes.svg");
        if (File.Exists(echoes)) return;
        // The echoes shown are those of the control signal the result was taken from: the diagnosis nearest its ppm.
        var diagnosis = revision.Control.Diagnoses.MinBy(d => Math.Abs(d.Input.Ppm - revision.Result.ControlPpm))
            ?? throw new InvalidDataException(UiText.L("El control guardado no tiene diagnósticos: ", "The saved control has no diagnoses: ") + origin.ControlFolder);
        AtomicFile.WriteAllText(echoes, FlowFigures.Svg(FlowFigures.Echoes(diagnosis, null, false, language)));
    }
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

    /// <summary>
    /// Writes the final batch documents, each through a temporary file so a failed write never
    /// leaves half a report: Informe_ResinDrareDex_lote.docx (the batch table, then the peak summary
    /// of each completed ramp) and Resumen_ResinDrareDex_resinas.docx (the resin summary with its
    /// grouping note), in the active language.
    /// </summary>
    public static Task WriteAsync(string directory, IReadOnlyList<BatchReportEntry> entries) => Task.Run(() =>
    {
        var language = UiText.Language;
        string L(string es, string en) => language == "es" ? es : en;
        var report = new List<object> { Summary(entries) };
        foreach (var entry in entries.Where(e => e.Results is not null && e.Run.Status == "Completado"))
        {
            report.Add(entry.Project.SampleName + " · exp. " + entry.Project.Sample.ExperimentExpression + " · " + entry.Run.OutputDirectory);
            report.Add(entry.Results!.Summary);
        }
        Write(Path.Combine(directory, "Informe_ResinDrareDex_lote.docx"), L("Informe del lote ResinDrareDex", "ResinDrareDex batch report"), report);
        Write(Path.Combine(directory, "Resumen_ResinDrareDex_resinas.docx"), L("Resumen por resina ResinDrareDex", "ResinDrareDex resin summary"),
            [ResinSummaryPresentation.Create(entries, language), ResinSummaryPresentation.GroupingNote(language)]);

        static void Write(string path, string title, IEnumerable<object> blocks)
        {
            var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                WordDocument.Write(temporary, title, blocks);
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    });
}

/// <summary>
/// Resin-level summary of a batch: signals of the same resin grouped, σ criteria kept explicit.
/// It reads these columns of resumen_picos.csv (invariant numbers, booleans 1/true or 0/false):
/// PeakLabel, ResinSignalRole, IncludedInResinSummary, QualityBlocked, AverageObservedDiffusion_1e9m2s,
/// AverageHydrodynamicRadiusAngstrom, AverageMolecularWeightDa, WeightAverageMolecularWeightDa, PDI,
/// SigmaLogFilteredDa (σ with the moment threshold), SigmaLogDa (unfiltered, historical) and
/// MomentRelativeThreshold (fraction 0–1).
/// </summary>
public static class ResinSummary
{
    const string Independent = "Señales independientes", Blocked = "Señales bloqueadas por calidad", NoResponse = "Señales sin respuesta molecular";
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The columns shown on screen, in order (label, D, Rh, Mw, …).</summary>
    public static IReadOnlyList<string> DisplayColumns { get; } =
        ["Muestra", "D (10⁻⁹ m²/s)", "Rh (Å)", "Mw (Da)", "MWav (Da)", "Đ", "σ (Da)", "Criterio σ", "Rampas", "Señales"];

    /// <summary>
    /// One row per resin sample (data folder and processing), molecular protocol and conditions.
    /// Only completed ramps add signals; a pending ramp still gives its group a row. Each signal is,
    /// in this order: independent (not included, or a role that cannot contribute), blocked by
    /// quality, without molecular response (no eligible Mw/Đ) or included. D and Rh average the
    /// included and no-response signals (their diffusion is measured); Mw, MWav, Đ and σ only the
    /// included ones. Cells: "—" without values, the value for one, "mean ± sample SD" for more.
    /// </summary>
    public static CsvTable Create(IEnumerable<BatchReportEntry> entries)
    {
        string[] columns = [.. DisplayColumns, Independent, Blocked, NoResponse, "Protocolo", "Condiciones"];
        var groups = new List<(string Key, List<BatchReportEntry> Entries)>();
        foreach (var entry in entries)
        {
            var key = CapturedAverageReportBinding.ResinSampleKey(entry.Project) + "|" + MolecularCalibration.ProtocolKey(entry.Project) + "|" + Conditions(entry.Project.Settings);
            var group = groups.FirstOrDefault(g => g.Key == key);
            if (group.Entries is null) groups.Add(group = (key, new()));
            group.Entries.Add(entry);
        }
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var (_, members) in groups)
        {
            var completed = members.Where(e => e.Results is not null && e.Run.Status == "Completado").ToArray();
            var included = new List<IReadOnlyDictionary<string, string>>();
            var noResponse = new List<IReadOnlyDictionary<string, string>>();
            int independent = 0, blocked = 0;
            foreach (var signal in completed.SelectMany(e => e.Results!.Summary.Rows))
            {
                if (!IsIncluded(signal) || !ResinScope.CanContribute(signal.GetValueOrDefault("ResinSignalRole"))) independent++;
                else if (IsTrue(signal.GetValueOrDefault("QualityBlocked"))) blocked++;
                else if (!ScientificResultPolicy.Eligible(signal)) noResponse.Add(signal);
                else included.Add(signal);
            }
            var measured = included.Concat(noResponse).ToArray();
            var criteria = included.Select(SigmaCriterion).Distinct(StringComparer.Ordinal).ToArray();
            var first = members[0].Project;
            rows.Add(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Muestra"] = Path.GetFileName(Path.TrimEndingDirectorySeparator(first.Sample.DataRoot)),
                ["D (10⁻⁹ m²/s)"] = Cell(measured.Select(r => NativeAnalysisService.Read(r, "AverageObservedDiffusion_1e9m2s"))),
                ["Rh (Å)"] = Cell(measured.Select(r => NativeAnalysisService.Read(r, "AverageHydrodynamicRadiusAngstrom"))),
                ["Mw (Da)"] = Cell(included.Select(r => NativeAnalysisService.Read(r, "WeightAverageMolecularWeightDa"))),
                ["MWav (Da)"] = Cell(included.Select(r => NativeAnalysisService.Read(r, "AverageMolecularWeightDa"))),
                ["Đ"] = Cell(included.Select(r => NativeAnalysisService.Read(r, "PDI"))),
                // σ of different methods or thresholds are different quantities: never pooled.
                ["σ (Da)"] = criteria.Length == 1 ? Cell(included.Select(r => NativeAnalysisService.Read(r, SigmaKey(r)))) : "—",
                ["Criterio σ"] = criteria.Length switch { 0 => "Sin resultados", 1 => criteria[0], _ => "Métodos distintos: " + string.Join("; ", criteria) },
                // Ramps that contributed signals; a pending ramp only gives the group its row.
                ["Rampas"] = completed.Length.ToString(Invariant),
                ["Señales"] = included.Count.ToString(Invariant),
                [Independent] = independent.ToString(Invariant),
                [Blocked] = blocked.ToString(Invariant),
                [NoResponse] = noResponse.Count.ToString(Invariant),
                ["Protocolo"] = MolecularCalibration.ProtocolKey(first),
                ["Condiciones"] = Conditions(first.Settings),
            });
        }
        return new CsvTable(columns, rows);
    }

    /// <summary>
    /// Whether a peak-summary row is part of its resin's summary (not an independent signal). A
    /// missing or empty IncludedInResinSummary cell means included: older results put every signal in.
    /// </summary>
    public static bool IsIncluded(IReadOnlyDictionary<string, string>? row)
    {
        if (row is null) return false;
        var cell = row.GetValueOrDefault("IncludedInResinSummary");
        return string.IsNullOrWhiteSpace(cell) || IsTrue(cell);
    }

    /// <summary>
    /// The σ criterion of a row, in the exact wording the result views parse: "Sin umbral (histórico)"
    /// for the unfiltered σ, "Umbral no documentado" without a threshold, else "Umbral x %" (es-ES number).
    /// </summary>
    public static string SigmaCriterion(IReadOnlyDictionary<string, string> row)
    {
        if (SigmaKey(row) == "SigmaLogDa") return "Sin umbral (histórico)";
        double threshold = NativeAnalysisService.Read(row, "MomentRelativeThreshold");
        return double.IsFinite(threshold) && threshold >= 0
            ? "Umbral " + (threshold * 100).ToString("0.####", CultureInfo.GetCultureInfo("es-ES")) + " %"
            : "Umbral no documentado";
    }

    /// <summary>
    /// The σ column of a row: the thresholded SigmaLogFilteredDa when it has a value, the historical
    /// SigmaLogDa when only that has one; otherwise SigmaLogFilteredDa, which then reads as NaN.
    /// </summary>
    public static string SigmaKey(IReadOnlyDictionary<string, string> row)
        => string.IsNullOrWhiteSpace(row.GetValueOrDefault("SigmaLogFilteredDa")) && !string.IsNullOrWhiteSpace(row.GetValueOrDefault("SigmaLogDa"))
            ? "SigmaLogDa" : "SigmaLogFilteredDa";

    static bool IsTrue(string? cell) => cell?.Trim().ToLowerInvariant() is "1" or "true";

    /// <summary>Temperature and concentration conditions that make D and M comparable between ramps.</summary>
    static string Conditions(AnalysisSettings settings)
        => (settings.CorrectTemperature ? "T→" + settings.ReferenceTemperatureK.ToString("0.##", Invariant) + " K" : "T sin corregir")
           + " · " + (settings.ApplyConcentrationCorrection ? "concentración " + settings.ConcentrationLaw : "sin corrección de concentración");

    static string Cell(IEnumerable<double> values)
    {
        var finite = values.Where(double.IsFinite).ToArray();
        if (finite.Length == 0) return "—";
        double mean = finite.Average();
        if (finite.Length == 1) return mean.ToString("G6", Invariant);
        double sd = Math.Sqrt(finite.Sum(v => (v - mean) * (v - mean)) / (finite.Length - 1));
        return mean.ToString("G6", Invariant) + " ± " + sd.ToString("G3", Invariant);
    }
}

public static class ResinSummaryPresentation
{
    static readonly Dictionary<string, string> EnglishHeaders = new(StringComparer.Ordinal)
    {
        ["Muestra"] = "Sample", ["Criterio σ"] = "σ criterion", ["Rampas"] = "Ramps", ["Señales"] = "Signals",
    };

    /// <summary>The resin summary on screen: its display columns, headers and σ criteria in <paramref name="language"/>.</summary>
    public static CsvTable Create(IEnumerable<BatchReportEntry> entries, string language)
    {
        var table = ResinSummary.Create(entries);
        bool es = language == "es";
        string Header(string column) => es ? column : EnglishHeaders.GetValueOrDefault(column, column);
        var rows = table.Rows.Select(row => (IReadOnlyDictionary<string, string>)ResinSummary.DisplayColumns.ToDictionary(Header,
            c => c == "Criterio σ" && !es ? Criterion(row[c]) : row[c], StringComparer.Ordinal)).ToArray();
        return new CsvTable(ResinSummary.DisplayColumns.Select(Header).ToArray(), rows);
    }

    static string Criterion(string criterion) => criterion switch
    {
        "Sin resultados" => "No results",
        "Sin umbral (histórico)" => "Unfiltered (historical)",
        "Umbral no documentado" => "Threshold not documented",
        _ when criterion.StartsWith("Métodos distintos: ", StringComparison.Ordinal)
            => "Different methods: " + string.Join("; ", criterion["Métodos distintos: ".Length..].Split("; ").Select(Criterion)),
        _ when criterion.StartsWith("Umbral ", StringComparison.Ordinal) => "Threshold " + criterion["Umbral ".Length..].Replace(',', '.'),
        _ => criterion,
    };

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
    /// <remarks>
    /// Peaks match summary rows by label (trimmed, case-insensitive). Without
    /// <paramref name="overwrite"/> only peaks still at the default (included) may change, so an
    /// exclusion already made on the target is never undone by an older result.
    /// </remarks>
    public static int Apply(SampleConfiguration target, SampleConfiguration source, ResultBundle results, string outputDirectory, bool overwrite)
    {
        if (!SameRamp(target, source)) return 0;
        int changed = 0;
        foreach (var row in results.Summary.Rows)
        {
            var label = row.GetValueOrDefault("PeakLabel")?.Trim();
            if (string.IsNullOrEmpty(label))
                throw new InvalidDataException(UiText.L("Una fila del resumen de señales no tiene etiqueta: ", "A peak-summary row has no label: ") + outputDirectory);
            bool included = ResinSummary.IsIncluded(row);
            foreach (var peak in target.Peaks.Where(p => p.Label.Trim().Equals(label, StringComparison.OrdinalIgnoreCase)))
            {
                if (peak.IncludedInResinSummary == included || (!overwrite && !peak.IncludedInResinSummary)) continue;
                peak.IncludedInResinSummary = included;
                changed++;
            }
        }
        return changed;
    }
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
