/*
 * Refits a chosen flow model on one signal's audited echoes, inverts the signal into a diffusion
 * distribution on a logarithmic grid, and exports the result as a new revision folder only when a
 * leave-one-ramp-out check passes. ExportAsync first checks the audit's readiness, its stored
 * configuration key and the unchanged source files. It then calls Invert once on all ramps and
 * once per held-out ramp, with the same flow fit and grid each time. Results go to CSV, JSON, a
 * project snapshot and a Word report. COMPLETED.json, hashing every file, is written last, so
 * VerifyRevision can reject a partial or edited folder.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Conditional inversion of one signal under a reviewed flow model, written as a separate revision folder.</summary>
public static class ConvectionInversionService
{
    /// <summary>
    /// Marker written last into a finished revision: a JSON object whose "files" maps each file of
    /// the revision (path relative to the folder) to its SHA-256.
    /// </summary>
    public const string CompletedFile = "COMPLETED.json";

    /// <summary>Inverts the signal under the model, validates it by complete-ramp removal and exports results and report.</summary>
    public static async Task<FlowInversionExport> ExportAsync(FlowAudit audit, FlowInversionRequest request, string outputRoot, string language, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(audit); ArgumentNullException.ThrowIfNull(request);
        // English is chosen only when language is exactly "en"; any other value, including null,
        // gives the Spanish text.
        string L(string es, string en) => language == "en" ? en : es;
        // A non-reference diagnosis with the requested label wins; a reference with that label is
        // used only when no other diagnosis matches, and no match at all throws.
        var diagnosis = audit.Diagnoses.FirstOrDefault(d => d.Input.Label == request.Signal && !d.Input.IsReference)
                        ?? audit.Diagnoses.FirstOrDefault(d => d.Input.Label == request.Signal)
                        ?? throw new InvalidOperationException(L("La señal no está en el diagnóstico.", "The signal is not in the diagnosis."));
        // model is null when the diagnosis has no entry for the requested model; it is passed to
        // the readiness check unchanged.
        var model = diagnosis.Models.FirstOrDefault(m => m.Model == request.Model);
        // The window checked its current selections; here the audit must still be the one its key names.
        var blocks = FlowReviewReadiness.Check(audit, diagnosis, model, request.Note, request.MinD, request.MaxD, request.Bins,
            ConvectionDataService.Key(audit.Study.Request) == audit.Study.ConfigurationKey, language);
        // Every blocking reason is joined, one per line, into a single exception, so nothing is
        // fitted or written while any remains.
        if (blocks.Length > 0) throw new InvalidOperationException(string.Join("\n", blocks));
        // Source files are rehashed before any refit, so a revision is only built from data
        // byte-identical to what was audited.
        ConvectionDataService.VerifyFiles(audit.Study.Files);
        var settings = audit.Study.Request.Settings;
        var (ramps, temperature) = ConvectionDataService.EchoPoints(audit.Study, diagnosis.Input);
        // Imaginary parts enter the fit and the inversions only when every ramp of the signal has
        // them; one ramp without them makes the whole run real-only.
        bool complex = diagnosis.Input.Ramps.All(r => r.Imaginary is not null);
        // v (and the ramp scales) of the chosen model, refitted jointly on the audited echoes.
        var points = ramps.SelectMany(r => r).ToArray();
        // The fit gives one amplitude per ramp, indexed like ramps, and one velocity; both stay
        // fixed for the full inversion and for every fold, so folds differ only in which rows
        // enter.
        var flow = FlowFitting.Fit(request.Model, points, ramps.Length, complex, settings.MinimumDiffusion, settings.MaximumDiffusion);
        // The grid runs from MinD to MaxD inclusive with equal log spacing, e.g. MinD 0.1, MaxD 10
        // and Bins 3 give 0.1, 1 and 10.
        var grid = Enumerable.Range(0, request.Bins).Select(i => Math.Exp(Math.Log(request.MinD) + (Math.Log(request.MaxD) - Math.Log(request.MinD)) * i / (request.Bins - 1))).ToArray();
        var all = Enumerable.Range(0, ramps.Length).ToArray();
        var full = Invert(request.Model, ramps, all, flow, grid, complex, diagnosis.Input, settings.TrainTerminationFactor);
        cancellationToken.ThrowIfCancellationRequested();
        // Validation by complete-ramp removal: each ramp held out must be predicted within 3σ and
        // must not move the mean D by more than 10 %.
        var failures = new List<string>();
        if (!full.Converged) failures.Add(L("La inversión completa no converge.", "The full inversion did not converge."));
        // Each fold reinverts without one ramp. The lambda appends to failures, and the ToArray
        // below forces every fold to run before failures is counted.
        var folds = all.Select(held =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fold = Invert(request.Model, ramps, all.Where(r => r != held).ToArray(), flow, grid, complex, diagnosis.Input, settings.TrainTerminationFactor);
            var ramp = diagnosis.Input.Ramps[held];
            // The held-out ramp is predicted from the fold's weights as its amplitude times the
            // weighted sum of model shapes. The RMSE is taken over its points and scores only the
            // real part, even when the data are complex.
            double heldRmse = Math.Sqrt(ramps[held].Average(p => Math.Pow(p.Re - flow.Amplitudes[held] * Enumerable.Range(0, grid.Length).Sum(j => fold.Weights[j] * FlowFitting.Shape(request.Model, p, grid[j], flow.Velocity).Real), 2)));
            // Relative shift of mean D: a fold giving 1.05 against a full 1.00 gives 0.05, inside
            // the 10 % limit.
            double moved = Math.Abs(fold.MeanD / full.MeanD - 1);
            if (!fold.Converged) failures.Add(L($"Sin la rampa {ramp.Id} la inversión no converge.", $"Without ramp {ramp.Id} the inversion did not converge."));
            // The negated comparisons make a NaN RMSE, noise or mean D (zero total weight) count
            // as a failure instead of passing silently.
            if (!(heldRmse <= 3 * ramp.Noise)) failures.Add(L($"La rampa {ramp.Id} retirada no se predice (RMSE {heldRmse:G3} > 3σ).", $"Held-out ramp {ramp.Id} is not predicted (RMSE {heldRmse:G3} > 3σ)."));
            if (!(moved <= 0.10)) failures.Add(L($"Retirar la rampa {ramp.Id} mueve D medio un {moved * 100:0.#} %.", $"Removing ramp {ramp.Id} moves mean D by {moved * 100:0.#} %."));
            return new { ramp = ramp.Id, converged = fold.Converged, heldRmse, noise = ramp.Noise, meanD = fold.MeanD, relativeChange = moved };
        }).ToArray();
        // Failures from all folds are reported together, and the refusal comes before any folder
        // is created.
        if (failures.Count > 0) throw new InvalidOperationException(L("Revisión condicional rechazada: ", "Conditional revision refused: ") + string.Join(" ", failures));

        // The output folder is created only after validation, and NewFolder never reuses an
        // existing one.
        var folder = ConvectionDataService.NewFolder(outputRoot, "flow_revision");
        var inv = CultureInfo.InvariantCulture;
        // Round-trip formatting in the invariant culture lets every written number be read back
        // exactly, whatever the machine's locale.
        string F(double v) => v.ToString("R", inv);
        const string Suffix = "Pico1"; // the suffix the revision view reads (ShowRevision)
        // peak is null when the first sample has no enabled peak with this label; SummaryRow then
        // falls back to the "unreviewed" role and inclusion in the resin summary.
        var peak = audit.Study.Request.Samples[0].Peaks.FirstOrDefault(p => p.Enabled && p.Label == request.Signal);
        // The same mapping the calculation uses, with the ramp's weighed concentration; a model
        // without sourced constants leaves the masses out, as there.
        var sample = audit.Study.Request.Samples[0];
        // Each bin's mass is NaN when no calibration is set or it resolves to no model. Otherwise
        // the grid is mapped with the solute/solvent mass ratio, which is NaN when the solvent
        // mass is not positive.
        double[] mass = string.IsNullOrWhiteSpace(settings.MolecularCalibration) || MolecularCalibration.Model(MolecularCalibration.Resolve(settings)) is null
            ? grid.Select(_ => double.NaN).ToArray()
            : NativeScience.Map(grid, settings, sample.SolventMassMg > 0 ? sample.SoluteMassMg / sample.SolventMassMg : double.NaN).Values;
        var summary = SummaryRow(request.Signal, grid, full.Weights, mass, temperature, peak);
        await WriteCsv(folder, ResultFiles.Summary, [summary], cancellationToken);
        // The calibration file is a single row describing how this revision was produced.
        await WriteCsv(folder, ResultFiles.Calibration, [new()
        {
            ["ConvectionState"] = diagnosis.DState, ["FlowModel"] = request.Model, ["FlowVelocity_m_s"] = F(flow.Velocity),
            // D is reported as measured under the flow model: no reference or temperature factor is applied.
            ["TotalCorrectionFactor"] = "1", ["TrainTerminationFactor"] = F(settings.TrainTerminationFactor),
            ["MinimumDiffusion_1e9m2s"] = F(request.MinD), ["MaximumDiffusion_1e9m2s"] = F(request.MaxD), ["Bins"] = request.Bins.ToString(inv),
            ["TemperatureK"] = F(temperature), ["ReviewNote"] = request.Note.Trim(),
        }], cancellationToken);
        // One row per echo point of every ramp, in ramp order. The real signal sits beside the
        // full inversion's prediction, and b is multiplied by 1e3 for the column's unit.
        await WriteCsv(folder, ResultFiles.Attenuations, all.SelectMany(r => ramps[r].Select(p => new Dictionary<string, string>
        {
            ["Ramp"] = diagnosis.Input.Ramps[r].Id, ["B_s_mm2"] = F(p.B * 1e3), ["Signal_" + Suffix] = F(p.Re),
            ["Fit_" + Suffix] = F(flow.Amplitudes[r] * Enumerable.Range(0, grid.Length).Sum(j => full.Weights[j] * FlowFitting.Shape(request.Model, p, grid[j], flow.Velocity).Real)),
        })).ToArray(), cancellationToken);
        // One row per grid bin, pairing D, mapped mass and weight at the same index.
        await WriteCsv(folder, ResultFiles.Distributions, grid.Select((d, j) => new Dictionary<string, string>
        {
            ["ObservedDiffusion_1e9m2s"] = F(d), ["MolecularWeightDa"] = F(mass[j]), ["Distribution_" + Suffix] = F(full.Weights[j]),
        }).ToArray(), cancellationToken);
        // The mean D comes from the full inversion, while velocity and amplitudes come from the
        // joint flow fit.
        var fitted = new { name = request.Model, d = full.MeanD, velocity = flow.Velocity, amplitudes = flow.Amplitudes, converged = full.Converged };
        // flow_review.json keeps the whole audit, the request, the fitted model and every fold's
        // figures, so the refusal rules can be rechecked from the folder alone.
        await File.WriteAllTextAsync(Path.Combine(folder, "flow_review.json"), JsonSerializer.Serialize(new { audit, request, model = fitted, folds }, NativeAnalysisService.StateOptions), cancellationToken);
        var project = new AnalysisProject
        {
            Name = L("Revisión de flujo ", "Flow revision ") + request.Signal, SampleName = Path.GetFileName(ConvectionDataService.Normalize(audit.Study.Request.DataRoot)),
            Sample = AnalysisRunner.Clone(audit.Study.Request.Samples[0]), Settings = AnalysisRunner.Clone(settings),
        };
        // The snapshot keeps only peaks carrying the revised signal's label.
        project.Sample.Peaks = project.Sample.Peaks.Where(p => p.Label == request.Signal).ToList();
        await new ProjectStore().SaveAsync(project, Path.Combine(folder, ResultFiles.ProjectSnapshot), cancellationToken);
        // Every character of the label that is not a letter or digit becomes an underscore in the
        // report name, e.g. "CH2 (a)" gives "Conditional_flow_CH2__a_.docx".
        var report = Path.Combine(folder, "Conditional_flow_" + string.Concat(request.Signal.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".docx");
        WordDocument.Write(report, L("Revisión condicional por flujo · ", "Conditional flow revision · ") + request.Signal,
        [
            L("Modelo: ", "Model: ") + FlowLabels.Model(request.Model, language) + $" · v = {(flow.Velocity * 1000).ToString("G4", inv)} mm/s · D = {full.MeanD.ToString("G5", inv)} ·10⁻⁹ m²/s",
            L("Resultado condicional al modelo de flujo, no un valor validado. Los resultados originales no cambian.", "Result conditional on the flow model, not a validated value. Original results are unchanged."),
            L("Justificación: ", "Review note: ") + request.Note.Trim(),
            new CsvTable(summary.Keys.ToArray(), [summary]),
            new CsvTable(["Ramp", "Converged", "HeldRmse", "Noise", "MeanD_1e9m2s"], folds.Select(f => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                { ["Ramp"] = f.ramp, ["Converged"] = f.converged ? "true" : "false", ["HeldRmse"] = f.heldRmse.ToString("G4", inv), ["Noise"] = f.noise.ToString("G4", inv), ["MeanD_1e9m2s"] = f.meanD.ToString("G5", inv) }).ToArray()),
        ]);
        // The completion marker lists every file with its hash and is written last.
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .ToDictionary(f => Path.GetRelativePath(folder, f).Replace('\\', '/'), ConvectionDataService.Sha256);
        // Files are enumerated before the marker exists, so it never lists itself, and its
        // presence alone marks the revision complete.
        await File.WriteAllTextAsync(Path.Combine(folder, CompletedFile), JsonSerializer.Serialize(new { files }, NativeAnalysisService.StateOptions), cancellationToken);
        return new FlowInversionExport(folder, report);
    }

    /// <summary>
    /// Weights per grid bin, their D-weighted mean and the solver's convergence flag.
    /// </summary>
    sealed record Inversion(double[] Weights, double MeanD, bool Converged);

    /// <summary>
    /// TRAIn (002 FitOperator) on K[i,j] = e^{−b_i D_j}·F_model(i; v) over the chosen ramps; the rows
    /// are the echoes divided by their ramp scale (real, then imaginary), weighted by σ/scale. The
    /// whitened problem has unit noise, so the radius termFac·σ·√n becomes termFac·√n.
    /// </summary>
    static Inversion Invert(string model, FlowPoint[][] ramps, int[] use, FlowFitResult flow, double[] grid, bool complex, FlowSignal signal, double termFac)
    {
        // Each row carries b, the echo divided by its ramp amplitude, its σ, and the kernel row
        // over the grid.
        var rows = new List<(double B, double Y, double Sigma, double[] K)>();
        foreach (var r in use)
            foreach (var p in ramps[r])
            {
                var shapes = grid.Select(d => FlowFitting.Shape(model, p, d, flow.Velocity)).ToArray();
                // σ is divided by the same absolute amplitude as the echo, e.g. noise 0.01 and
                // amplitude 0.5 give 0.02.
                double sigma = signal.Ramps[r].Noise / Math.Abs(flow.Amplitudes[r]);
                rows.Add((p.B, p.Re / flow.Amplitudes[r], sigma, shapes.Select(z => z.Real).ToArray()));
                // Complex data add a second row per point with the imaginary echo and kernel,
                // sharing the same σ.
                if (complex) rows.Add((p.B, p.Im / flow.Amplitudes[r], sigma, shapes.Select(z => z.Imaginary).ToArray()));
            }
        var y = new double[rows.Count, 1]; var k = new double[rows.Count, grid.Length];
        for (int i = 0; i < rows.Count; i++) { y[i, 0] = rows[i].Y; for (int j = 0; j < grid.Length; j++) k[i, j] = rows[i].K[j]; }
        var problem = DiffusionProblem.FromOperator(rows.Select(r => r.B).ToArray(), y, 1, rows.Select(r => r.Sigma).ToArray());
        // Grid values are scaled by 1e-9 into m²/s for the solver. The row count in the noise
        // radius includes the imaginary rows when the data are complex.
        var fit = Solvers.FitOperator(problem, grid.Select(d => d * 1e-9).ToArray(), k, new GridOptions("train", NoiseRadius: termFac * Math.Sqrt(rows.Count)));
        var weights = Enumerable.Range(0, grid.Length).Select(j => fit.Masses[j, 0]).ToArray();
        double total = weights.Sum();
        // Mean D is Σw·D/Σw, e.g. weights 1 and 3 on D 1 and 2 give 1.75; it is NaN when the total
        // weight is not positive.
        return new Inversion(weights, total > 0 ? weights.Select((w, j) => w * grid[j]).Sum() / total : double.NaN, fit.Converged);
    }

    /// <summary>The summary row of the revised signal from its whole distribution (no component is selected), with the moments the result writer uses.</summary>
    static Dictionary<string, string> SummaryRow(string label, double[] grid, double[] weights, double[] mass, double temperatureK, PeakSelection? peak)
    {
        var m = ComponentSeparation.Measure(grid, mass, weights, temperatureK, NativeScience.ReferenceViscosityPaS, NativeResultWriter.MomentRelativeThreshold, "log10");
        string F(double v) => NativeResultWriter.N(v);
        // The whole distribution is measured, so the component number is 0 and the policy is
        // "automatic".
        return new()
        {
            ["PeakLabel"] = label, ["PeakNumber"] = "1", ["SelectedComponentNumber"] = "0", ["ComponentSelectionPolicy"] = "automatic",
            ["ResinSignalRole"] = string.IsNullOrWhiteSpace(peak?.ResinRole) ? "unreviewed" : peak!.ResinRole,
            ["AverageObservedDiffusion_1e9m2s"] = F(m.AverageD), ["AverageHydrodynamicRadiusAngstrom"] = F(m.RhAngstrom),
            ["AverageMolecularWeightDa"] = F(m.NumberAverageMassDa), ["PrimaryMolecularWeightDa"] = F(m.PrimaryMassDa), ["WeightAverageMolecularWeightDa"] = F(m.WeightAverageMassDa),
            ["PDI"] = F(m.Pdi), ["SigmaLogFilteredDa"] = F(m.SigmaLogFiltered), ["SigmaLogDa"] = F(m.SigmaLog),
            ["MomentRelativeThreshold"] = F(NativeResultWriter.MomentRelativeThreshold),
            ["IncludedInResinSummary"] = peak?.IncludedInResinSummary == false ? "0" : "1",
        };
    }

    /// <summary>
    /// Columns come from the first row's keys, so every row passed in one call must share that key
    /// set.
    /// </summary>
    static Task WriteCsv(string folder, string name, Dictionary<string, string>[] rows, CancellationToken ct)
        => BatchExport.WriteCsvAsync(Path.Combine(folder, name), new CsvTable(rows[0].Keys.ToArray(), rows.Select(r => (IReadOnlyDictionary<string, string>)r).ToArray()), ct);

    /// <summary>Throws unless the folder is a completed revision whose listed files are all present and unchanged.</summary>
    public static void VerifyRevision(string folder)
    {
        var marker = Path.Combine(folder, CompletedFile);
        // Without the marker the folder is treated as unfinished, whatever else it contains.
        if (!File.Exists(marker)) throw new InvalidDataException("Incomplete conditional revision: " + folder);
        using var document = JsonDocument.Parse(File.ReadAllText(marker));
        // A missing, non-object or empty "files" entry is rejected, so an empty marker cannot pass
        // verification.
        if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object || !files.EnumerateObject().Any())
            throw new InvalidDataException("COMPLETED.json lists no files.");
        var root = Path.GetFullPath(folder);
        foreach (var file in files.EnumerateObject())
        {
            // The listed name is combined with the full root and normalised, so ".." segments are
            // resolved before the containment test below.
            var path = Path.GetFullPath(Path.Combine(root, file.Name));
            // A listed path must stay inside the revision folder.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid path in COMPLETED.json: " + file.Name);
            if (!File.Exists(path)) throw new FileNotFoundException("Revision file missing.", path);
            // Hashes compare case-insensitively; a listed value that is not a string fails to
            // match.
            if (!string.Equals(ConvectionDataService.Sha256(path), file.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Revision file changed after completion: " + file.Name);
        }
    }
}
