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

    /// <summary>File name of the manifest of original files saved beside each map; its SHA-256 is the map's InputManifestSha256.</summary>
    public const string ManifestFileName = "input_manifest.json";

    /// <summary>
    /// Reads the ramp through the native calculation (encoding, reference and temperature factors; no
    /// peaks needed), bins the spectra into columns, inverts every column on the D grid with the
    /// chosen algorithm and saves the map with the manifest of the original files it read.
    /// </summary>
    public async Task<DosyMapResult> RunAsync(AnalysisProject project, DosyOptions options, string? core, IProgress<string>? progress, CancellationToken ct)
    {
        options.Validate();
        var inputs = await Task.Run(() => Read(project, options, progress, ct), ct).ConfigureAwait(false);
        var manifest = await new TraceabilityService().CreateInputManifestAsync(project.Sample.DataRoot, project.Acquisition, project.Sample.ProcessNumber, ct).ConfigureAwait(false);
        var solution = await Task.Run(() => Solve(inputs, options, core, progress, ct), ct).ConfigureAwait(false);
        return await SaveAsync(inputs, solution, OutputRoot(project), folder => TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, ManifestFileName), manifest, ct), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inverts the saved inputs of <paramref name="current"/> again (same columns, b, factors, calibration,
    /// reference regions and manifest) with new options, into a NEW folder; the current one is left as it is.
    /// </summary>
    public async Task<DosyMapResult> ReprocessAsync(DosyMapResult current, DosyOptions options, string? core, string outputRoot, IProgress<string>? progress, CancellationToken ct)
    {
        options.Validate();
        if (string.IsNullOrWhiteSpace(outputRoot)) throw new ArgumentException(UiText.L("Indique una carpeta de salida.", "Choose an output folder."));
        current.Validate();
        var manifest = ReadManifestBytes(current.Folder, current.InputManifestSha256);
        var inputs = new MapInputs(AnalysisRunner.Clone(current.Project), current.Ppm, current.WidthPpm, current.Spectra, current.BValuesSi, current.SourceSpectralBinPoints,
            current.ReferenceFactor, current.TemperatureFactor, current.OutputTemperatureK, new(current.Calibration, StringComparer.Ordinal), current.ReferenceRegions);
        var solution = await Task.Run(() => Solve(inputs, options, core, progress, ct), ct).ConfigureAwait(false);
        return await SaveAsync(inputs, solution, outputRoot, folder => CopyManifestAsync(folder, manifest, ct), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The map of a reported run under the calibration the report accepted: the run's reference and
    /// temperature factors, and the run's own input manifest once the original files are shown unchanged.
    /// </summary>
    public async Task<DosyMapResult> RunForAutomaticReportAsync(BatchReportEntry entry, DosyOptions recipe, string? core, IProgress<string>? progress, CancellationToken ct)
    {
        recipe.Validate();
        var results = entry.Results ?? throw new InvalidDataException(UiText.L("La rampa no tiene resultados guardados.", "The ramp has no saved results."));
        var row = results.Calibration.Rows.Count > 0 ? results.Calibration.Rows[0] : throw new InvalidDataException(UiText.L("El resultado no tiene calibración guardada.", "The result has no saved calibration."));
        double fRef = NativeAnalysisService.Read(row, "ReferenceFactor"), fT = NativeAnalysisService.Read(row, "TemperatureFactor");
        if (!(double.IsFinite(fRef) && fRef > 0 && double.IsFinite(fT) && fT > 0))
            throw new InvalidDataException(UiText.L("La calibración guardada no tiene fRef y fT válidos.", "The saved calibration lacks valid fRef and fT."));
        var project = AnalysisRunner.Clone(entry.Project);
        var bytes = ReadManifestBytes(entry.Run.OutputDirectory, entry.Run.InputManifestSha256);
        var manifest = JsonSerializer.Deserialize<DatasetManifest>(bytes, JsonDefaults.Options) ?? throw new InvalidDataException(UiText.L("Manifiesto vacío.", "Empty manifest."));
        await AnalysisRunner.VerifyInputUnchangedAsync(AnalysisRunner.CreateJob(project, entry.Run), manifest, ct).ConfigureAwait(false);
        var read = await Task.Run(() => Read(project, recipe, progress, ct), ct).ConfigureAwait(false);
        var inputs = read with { ReferenceFactor = fRef, TemperatureFactor = fT };
        var solution = await Task.Run(() => Solve(inputs, recipe, core, progress, ct), ct).ConfigureAwait(false);
        return await SaveAsync(inputs, solution, OutputRoot(project), folder => CopyManifestAsync(folder, bytes, ct), entry.ReportCalibration, ct).ConfigureAwait(false);
    }

    /// <summary>What a map is computed from: binned columns, b (s/m²), factors and reference windows.</summary>
    internal sealed record MapInputs(AnalysisProject Project, double[] Ppm, double[] WidthPpm, double[][] Spectra, double[] B, int? SourceBinPoints,
        double ReferenceFactor, double TemperatureFactor, double OutputK, Dictionary<string, string> Calibration, DosyReferenceRegion[] Regions);

    /// <summary>What one inversion produced, before it is saved.</summary>
    internal sealed record MapSolution(DosyOptions Options, double[] MeasuredD, double[] Weights, bool[] Excluded, DosyAttenuationReport? Attenuation,
        AdaptiveDiffusionSupportReview? Review, string Method, string Status, string Details, double RelativeResidual, int? Rank, double? Lambda, double Seconds);

    static string OutputRoot(AnalysisProject project) => string.IsNullOrWhiteSpace(project.Settings.OutputRoot)
        ? throw new InvalidOperationException(UiText.L("Indique la carpeta de resultados en los ajustes.", "Set the results folder in the settings."))
        : project.Settings.OutputRoot;

    /// <summary>The manifest bytes saved in a result folder, refused unless they hash to what was recorded.</summary>
    static byte[] ReadManifestBytes(string folder, string recorded)
    {
        string path = Path.Combine(folder ?? "", ManifestFileName);
        if (string.IsNullOrWhiteSpace(folder) || !File.Exists(path))
            throw new InvalidDataException(UiText.L("No se encuentra el manifiesto de entradas: ", "The input manifest is missing: ") + path);
        var bytes = File.ReadAllBytes(path);
        if (!string.Equals(TraceabilityService.Sha256(bytes), recorded, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.L("El manifiesto de entradas no coincide con su SHA-256 registrado.", "The input manifest does not match its recorded SHA-256."));
        return bytes;
    }

    static async Task<string> CopyManifestAsync(string folder, byte[] bytes, CancellationToken ct)
    {
        await File.WriteAllBytesAsync(Path.Combine(folder, ManifestFileName), bytes, ct).ConfigureAwait(false);
        return TraceabilityService.Sha256(bytes);
    }

    /// <summary>Compute without peaks, then columns of SpectralBinPoints points over the ppm window and the reference windows.</summary>
    static MapInputs Read(AnalysisProject project, DosyOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        var job = AnalysisRunner.CreateJob(project, new RunRecord { RunId = Guid.NewGuid() });
        job.Peaks = [];
        var state = new NativeAnalysisService().Compute(project, job, progress, ct, analyzeSignals: true, allowMissingReference: true);
        var spectra = state.LoadedSpectra ?? throw new InvalidDataException(UiText.L("El cálculo no devolvió los espectros.", "The calculation returned no spectra."));
        var b = state.BValues ?? state.X.Select(x => x * 1e9 / state.BaseCoefficient).ToArray();
        var axis = spectra[0].Ppm;
        var points = Enumerable.Range(0, axis.Length).Where(i => axis[i] >= options.MinimumPpm && axis[i] <= options.MaximumPpm).ToArray();
        var chunks = points.Chunk(options.SpectralBinPoints).ToArray();
        if (chunks.Length < 2) throw new InvalidDataException(UiText.L("El intervalo ppm da menos de dos columnas.", "The ppm range gives fewer than two columns."));
        double step = Math.Abs(axis[1] - axis[0]);
        var ppm = chunks.Select(c => c.Average(i => axis[i])).ToArray();
        var width = chunks.Select(c => step * c.Length).ToArray();
        var rows = spectra.Select(s => chunks.Select(c => c.Average(i => s.Intensity[i] * s.ProcessedIntensityScale)).ToArray()).ToArray();
        var regions = new List<DosyReferenceRegion>();
        var references = project.Sample.References.Where(r => r.Enabled).ToArray();
        for (int k = 0; k < references.Length; k++)
        {
            var r = references[k];
            double half = Math.Min(r.Extraction?.HalfWidthPpm ?? new ReferenceExtractionSpec().HalfWidthPpm, 0.08);
            int center = Enumerable.Range(0, ppm.Length).MinBy(j => Math.Abs(ppm[j] - r.Ppm));
            var inside = Enumerable.Range(0, ppm.Length).Where(j => Math.Abs(ppm[j] - r.Ppm) <= half).DefaultIfEmpty(center).ToArray();
            var evidence = state.ReferenceExtractions is { } e && k < e.Length ? e[k] : null;
            regions.Add(new(r.Label, r.Ppm, inside.Min(), inside.Max(), center, evidence?.MeasuredD,
                evidence is not null && evidence.R2 >= project.Settings.MinimumReferenceRSquared));
        }
        return new(project, ppm, width, rows, b, options.SpectralBinPoints, state.ReferenceFactor, state.Temperature.Factor, state.Temperature.OutputK,
            new(state.Calibration, StringComparer.Ordinal), [.. regions]);
    }

    static double[] Grid(double lo, double hi, int n, string spacing) => spacing == "linear"
        ? Enumerable.Range(0, n).Select(i => lo + (hi - lo) * i / (n - 1)).ToArray()
        : Enumerable.Range(0, n).Select(i => Math.Exp(Math.Log(lo) + (Math.Log(hi) - Math.Log(lo)) * i / (n - 1))).ToArray();

    /// <summary>Grid, screen and inversion of the inputs; weights are returned on the unscaled intensities.</summary>
    internal static MapSolution Solve(MapInputs inputs, DosyOptions requested, string? core, IProgress<string>? progress, CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var options = AnalysisRunner.Clone(requested);
        int n = inputs.Ppm.Length, rowsCount = inputs.B.Length;
        var excluded = inputs.Ppm.Select(p => options.Exclusions.Any(e => p >= e.MinimumPpm && p <= e.MaximumPpm)).ToArray();
        // A fixed proposal is applied only as the range it was accepted for.
        foreach (var proposal in new[] { options.SupportPolicy?.Proposal, options.SupportPolicy?.LinearProposal })
        {
            if (proposal is null) continue;
            if (!proposal.CanApply) throw new InvalidDataException(UiText.L("La propuesta de espacio D no es aplicable.", "The D-support proposal is not applicable."));
            proposal.ValidateAppliedRange(options.MinimumD, options.MaximumD);
        }
        AdaptiveDiffusionSupportReview? review = null;
        if (options.AutomaticSupport is { } automatic)
        {
            progress?.Report(UiText.L("Intervalo D automático…", "Automatic D support…"));
            // The strongest local maxima of the first row stand for the sample's signals.
            var first = inputs.Spectra[Array.IndexOf(inputs.B, inputs.B.Min())];
            var chosen = Enumerable.Range(0, n).Where(j => !excluded[j] && !inputs.Regions.Any(r => r.Contains(j)) && first[j] > 0
                    && (j == 0 || first[j] >= first[j - 1]) && (j == n - 1 || first[j] >= first[j + 1]))
                .OrderByDescending(j => first[j]).Take(8).ToArray();
            if (chosen.Length == 0) throw new InvalidOperationException(UiText.L("No hay señales para el intervalo D automático.", "There are no signals for the automatic D support."));
            var signals = chosen.Select(j => inputs.Spectra.Select(r => r[j]).ToArray()).ToArray();
            var ppmChosen = chosen.Select(j => inputs.Ppm[j]).ToArray();
            var start = AdaptiveDiffusionSupportPlanner.StartSignals(inputs.B, signals, ppmChosen, options.MinimumD, options.MaximumD, options.Bins, automatic,
                ScientificReliability.Hash(new { inputs.B, signals, ppmChosen }), signals.Length, ct, signals.Length == 1);
            review = new(options.MinimumD, options.MaximumD, options.Bins, [new(start.InitialMinimumD, start.InitialMaximumD, start.InitialBins, "linear-diagnostic")]);
            (options.MinimumD, options.MaximumD, options.Bins) = (start.InitialMinimumD, start.InitialMaximumD, start.InitialBins);
            DiffusionAlgorithmCatalogue.WithGridGeometry(options);
        }
        var grid = Grid(options.MinimumD, options.MaximumD, options.Bins, options.TrainGridSpacing);
        int nd = grid.Length;
        DosyAttenuationReport? report = null;
        if (options.Attenuation is { } policy)
        {
            progress?.Report(UiText.L("Revisando atenuaciones…", "Screening attenuations…"));
            report = DosyAttenuationScreen.Analyze(Assemble(inputs, options, grid, new double[n * nd], excluded, null, null, "", "", "", 0, null, null, 0, "", "", null), policy, ct);
        }
        // 002's PALMA scales each column by its first observation and refuses one that is not
        // positive (a noise column): such columns are left out and keep no weight, as screened ones.
        bool palma = options.Engine == "native" && options.Algorithm == "grid-api" && options.ApiGridSettings?.InversionMethod == "palma";
        var columns = Enumerable.Range(0, n).Where(j => !excluded[j] && (report is null || report.Columns[j].Route == "continuous") && (!palma || inputs.Spectra[0][j] > 0)).ToArray();
        double scale = Enumerable.Range(0, n).Where(j => !excluded[j]).SelectMany(j => inputs.Spectra.Select(r => Math.Abs(r[j]))).DefaultIfEmpty(0).Max();
        if (!(scale > 0)) throw new InvalidDataException(UiText.L("Las columnas del mapa no tienen señal.", "The map's columns have no signal."));
        // Inverting Y/s keeps every solver on the same numbers whatever the spectrometer scale; the weights are multiplied back by s.
        double sigma = (report?.NoiseSigma ?? options.NoiseRelative * scale) / scale;
        var dSi = grid.Select(d => d * 1e-9).ToArray();
        var weights = new double[n * nd];
        var statuses = new List<string>(); var details = new List<string>();
        int? rank = null; double? lambda = null; string method = "";
        var groups = options.SeparateReferenceRegions
            ? new[] { columns.Where(j => !inputs.Regions.Any(r => r.Contains(j))).ToArray(), columns.Where(j => inputs.Regions.Any(r => r.Contains(j))).ToArray() }
            : [columns];
        foreach (var group in groups.Where(g => g.Length > 0))
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(UiText.L($"Invirtiendo {group.Length} columnas…", $"Inverting {group.Length} columns…"));
            var y = new double[rowsCount, group.Length];
            for (int i = 0; i < rowsCount; i++) for (int c = 0; c < group.Length; c++) y[i, c] = inputs.Spectra[i][group[c]] / scale;
            var fit = options.Engine == "reference" ? Reference(core, options, inputs, group, y, grid, sigma, ct) : Native(options, inputs.B, y, dSi, sigma, ct);
            for (int c = 0; c < group.Length; c++) for (int i = 0; i < nd; i++) weights[group[c] * nd + i] = fit.W[i, c] * scale;
            statuses.Add(fit.Status); details.Add(fit.Details); method = fit.Method; rank ??= fit.Rank; lambda ??= fit.Lambda;
        }
        // Discrete columns keep their few rates: amplitudes by NNLS on all rows, each placed in its nearest bin.
        if (report is not null)
            foreach (var column in report.Columns.Where(c => c.Route == "discrete" && c.DiscreteD.Length > 0))
            {
                var y = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(rowsCount, 1, (i, _) => inputs.Spectra[i][column.Index]);
                var amplitudes = DiffusionInversion.Solvers.Nnls(DiffusionInversion.Solvers.Kernel(inputs.B, column.DiscreteD.Select(d => d * 1e-9).ToArray()), y);
                for (int k = 0; k < column.DiscreteD.Length; k++) weights[column.Index * nd + Nearest(grid, column.DiscreteD[k])] += amplitudes[k, 0];
            }
        var inverted = columns.Concat(report?.Columns.Where(c => c.Route == "discrete").Select(c => c.Index) ?? []).ToArray();
        double residual = 0, norm = 0;
        foreach (int j in inverted)
            for (int i = 0; i < rowsCount; i++)
            {
                double model = 0;
                for (int k = 0; k < nd; k++) model += weights[j * nd + k] * Math.Exp(-inputs.B[i] * dSi[k]);
                residual += (model - inputs.Spectra[i][j]) * (model - inputs.Spectra[i][j]); norm += inputs.Spectra[i][j] * inputs.Spectra[i][j];
            }
        // One group that stopped short makes the whole map's status that group's.
        string status = statuses.Count == 0 ? "no_columns" : statuses.FirstOrDefault(s => s != "converged") ?? "converged";
        return new(options, grid, weights, excluded, report, review, method, status, string.Join(" | ", details.Where(d => d.Length > 0)),
            norm > 0 ? Math.Sqrt(residual / norm) : 0, rank, lambda, watch.Elapsed.TotalSeconds);
    }

    static int Nearest(double[] grid, double d) => Enumerable.Range(0, grid.Length).MinBy(i => Math.Abs(Math.Log(grid[i] / d)));

    /// <summary>One inversion's weights (bins × columns, scaled units) and how it ended.</summary>
    internal sealed record ColumnFit(double[,] W, string Method, string Status, string Details, int? Rank = null, double? Lambda = null);

    /// <summary>
    /// TRAIn per bin (column) through 002's FitGrid: each column stops at the noise radius termFac·√n on the
    /// σ-whitened residual. The one helper both the map and the local signal review use.
    /// </summary>
    internal static DiffusionInversion.FitResult TrainColumns(double[] b, double[,] y, double[] dSi, double sigma, double termFac, int maxIterations) =>
        DiffusionInversion.Solvers.FitGrid(new DiffusionInversion.DiffusionProblem(b, y, sigma), dSi,
            new DiffusionInversion.GridOptions("train", MaxIterations: maxIterations, NoiseRadius: termFac * Math.Sqrt(b.Length)));

    /// <summary>The native algorithms, each through the 002 routine that implements it.</summary>
    static ColumnFit Native(DosyOptions o, double[] b, double[,] y, double[] dSi, double sigma, CancellationToken ct)
    {
        var kernel = DiffusionInversion.Solvers.Kernel(b, dSi).ToArray();
        switch (o.Algorithm)
        {
            case "train-per-bin":
            {
                var fit = TrainColumns(b, y, dSi, sigma, o.TermFac, o.MaxIterations);
                return new(fit.Masses, "train-per-bin", fit.Converged ? "converged" : "iteration_limit", $"TRAIn termFac={o.TermFac.ToString("G4", CultureInfo.InvariantCulture)} · {fit.Iterations} it.");
            }
            case "grid-api":
            {
                var s = o.ApiGridSettings ?? throw new ArgumentException(UiText.L("Falta la configuración de la malla.", "The grid settings are missing."));
                if (!InversionSettings.GridMethods.Contains(s.InversionMethod)) throw new ArgumentException(UiText.L("Método de malla desconocido: ", "Unknown grid method: ") + s.InversionMethod);
                var options = new DiffusionInversion.GridOptions(s.InversionMethod, s.RegularizationAlpha, s.RegularizationOrder, s.SparsePenalty, s.MaxIterations, s.InversionTolerance,
                    InversionSettings.UsesTrain(s) ? s.TrainTerminationFactor * Math.Sqrt(b.Length) : s.NoiseRadius, s.EntropyWeight, s.OuterIterations, s.LowRankPenalty);
                var fit = DiffusionInversion.Solvers.FitGrid(new DiffusionInversion.DiffusionProblem(b, y, sigma), dSi, options);
                return new(fit.Masses, "grid-api:" + s.InversionMethod, fit.Converged ? "converged" : "iteration_limit", $"{s.InversionMethod} · {fit.Iterations} it.");
            }
            case "silt-original":
            {
                var fit = DiffusionInversion.Structured.Fit(kernel, y);
                return new(fit.Coefficients, "silt-original", fit.Converged ? "converged" : "silt_original_stop_reached", $"{fit.Status} · {fit.Iterations} it.");
            }
            case "silt-dosy": return Silt(o, kernel, y, ct);
            case "rai-s" or "dome-s":
            {
                // Both offer shared discrete rates with an automatic order up to four; 002 has one routine for that.
                var fit = DiffusionInversion.Components.SelectDiscrete(new DiffusionInversion.DiffusionProblem(b, y, sigma), 4,
                    new DiffusionInversion.VpOptions(MinimumD: o.MinimumD * 1e-9, MaximumD: o.MaximumD * 1e-9, MaxEvaluations: o.SupportMaxEvaluations), "bic");
                var grid = dSi.Select(d => d * 1e9).ToArray();
                var w = new double[dSi.Length, y.GetLength(1)];
                for (int k = 0; k < fit.Diffusion.Length; k++)
                    for (int c = 0; c < y.GetLength(1); c++) w[Nearest(grid, fit.Diffusion[k] * 1e9), c] += fit.Masses[k, c];
                return new(w, o.Algorithm, "support_requires_review",
                    $"{fit.Diffusion.Length} D: {string.Join("; ", fit.Diffusion.Select(d => (d * 1e9).ToString("G4", CultureInfo.InvariantCulture)))} ×10⁻⁹ m²/s", fit.Diffusion.Length);
            }
            case "mf-nnls256" or "train-mf-historical": return Mf(o, b, y, dSi, sigma, ct);
            default: throw new ArgumentException(UiText.L("Algoritmo de mapa desconocido: ", "Unknown map algorithm: ") + o.Algorithm);
        }
    }

    /// <summary>SILT-DOSY (ADSpLRU); with SiltAutoLambda both λ are scanned and the L-curve corner kept.</summary>
    static ColumnFit Silt(DosyOptions o, double[,] kernel, double[,] y, CancellationToken ct)
    {
        DiffusionInversion.StructuredResult Run(double f) => DiffusionInversion.Structured.Fit(kernel, y,
            new DiffusionInversion.StructuredOptions("adsplru", o.SiltLambdaLowRank * f, o.SiltLambdaSparse * f, o.SiltMu, o.MaxIterations, o.SiltTolerance));
        if (!o.SiltAutoLambda)
        {
            var fit = Run(1);
            return new(fit.Coefficients, "silt-dosy", fit.Converged ? "converged" : "silt_iteration_limit", $"{fit.Status} · {fit.Iterations} it.", Lambda: o.SiltLambdaSparse);
        }
        // Factors from 0.1× to 10× the recipe's λ; the corner is the trial nearest the origin of the
        // normalised (log residual, log solution norm) curve, the plainest corner rule.
        int trials = o.SiltLambdaTrials;
        var runs = Enumerable.Range(0, trials).Select(t =>
        {
            ct.ThrowIfCancellationRequested();
            double f = trials == 1 ? 1 : Math.Pow(10, -1 + 2.0 * t / (trials - 1));
            var fit = Run(f);
            double res = Math.Log(Math.Max(1e-300, Math.Sqrt(fit.Residual.Cast<double>().Sum(v => v * v))));
            double sol = Math.Log(Math.Max(1e-300, fit.Coefficients.Cast<double>().Sum(Math.Abs)));
            return (F: f, Fit: fit, Res: res, Sol: sol);
        }).ToArray();
        double Span(Func<(double F, DiffusionInversion.StructuredResult Fit, double Res, double Sol), double> v) => Math.Max(1e-12, runs.Max(v) - runs.Min(v));
        double rs = Span(r => r.Res), ss = Span(r => r.Sol), r0 = runs.Min(r => r.Res), s0 = runs.Min(r => r.Sol);
        var best = runs.MinBy(r => Math.Pow((r.Res - r0) / rs, 2) + Math.Pow((r.Sol - s0) / ss, 2));
        return new(best.Fit.Coefficients, "silt-dosy", best.Fit.Converged ? "converged" : "silt_lcurve_requires_review",
            $"L-curve {trials} λ · λS={(o.SiltLambdaSparse * best.F).ToString("G4", CultureInfo.InvariantCulture)}", Lambda: o.SiltLambdaSparse * best.F);
    }

    /// <summary>
    /// MF family: 002's MCR factorisation into decays and spectra, each decay inverted on the grid (NNLS, or
    /// TRAIn for TRAIn-MF), weights = distributions · spectra. The legacy protocol subtracts each column's minimum
    /// and keeps spectra positive; the signed protocols keep the signed data. signed-v2.2 (or automatic rank)
    /// chooses the rank that best predicts the held-out (odd) rows. The decays are kept exponential (002's
    /// forceExponential): free ALS decays rotate into non-monotone curves that no sum of exp(−bD) can follow.
    /// </summary>
    static ColumnFit Mf(DosyOptions o, double[] b, double[,] y, double[] dSi, double sigma, CancellationToken ct)
    {
        bool legacy = o.MfProtocol == "legacy-v1", train = o.Algorithm == "train-mf-historical";
        int rows = y.GetLength(0), cols = y.GetLength(1);
        var data = (double[,])y.Clone();
        if (legacy)
            for (int c = 0; c < cols; c++)
            {
                double min = Enumerable.Range(0, rows).Min(i => y[i, c]);
                for (int i = 0; i < rows; i++) data[i, c] = y[i, c] - min;
            }
        double[,] Factor(int[] use, int r, out double[,] spectra)
        {
            var sub = new double[use.Length, cols];
            for (int i = 0; i < use.Length; i++) for (int c = 0; c < cols; c++) sub[i, c] = data[use[i], c];
            var bs = use.Select(i => b[i]).ToArray();
            var mcr = DiffusionInversion.Components.Mcr(new DiffusionInversion.DiffusionProblem(bs, sub, sigma), r, o.MaxIterations, positiveSpectra: legacy, forceExponential: true,
                minimumD: dSi[0], maximumD: dSi[^1]);
            spectra = mcr.Spectra;
            var dist = new double[dSi.Length, r];
            for (int k = 0; k < r; k++)
            {
                ct.ThrowIfCancellationRequested();
                var decay = new double[use.Length, 1];
                for (int i = 0; i < use.Length; i++) decay[i, 0] = mcr.Decays[i, k];
                // The decays are unit vectors; their noise is σ over the norm of the spectrum they carry.
                double norm = Math.Sqrt(Enumerable.Range(0, cols).Sum(c => mcr.Spectra[k, c] * mcr.Spectra[k, c]));
                double s = norm > 0 ? sigma / norm : sigma;
                var fit = train ? TrainColumns(bs, decay, dSi, s, o.TermFac, o.MaxIterations)
                    : DiffusionInversion.Solvers.FitGrid(new DiffusionInversion.DiffusionProblem(bs, decay, s), dSi, new DiffusionInversion.GridOptions("nnls"));
                for (int i = 0; i < dSi.Length; i++) dist[i, k] = fit.Masses[i, 0];
            }
            var w = new double[dSi.Length, cols];
            for (int i = 0; i < dSi.Length; i++) for (int c = 0; c < cols; c++) for (int k = 0; k < r; k++) w[i, c] += dist[i, k] * spectra[k, c];
            return w;
        }
        double Error(double[,] w, int[] rowsUsed)
        {
            double e = 0;
            foreach (int i in rowsUsed)
                for (int c = 0; c < cols; c++)
                {
                    double m = 0;
                    for (int k = 0; k < dSi.Length; k++) m += w[k, c] * Math.Exp(-b[i] * dSi[k]);
                    e += (m - data[i, c]) * (m - data[i, c]);
                }
            return e;
        }
        var all = Enumerable.Range(0, rows).ToArray();
        int rank = Math.Min(o.Rank, Math.Min(rows, cols));
        string selection = "";
        if (o.IsSignedV22Mf || o.MfAutoRank)
        {
            var held = all.Where(i => i % 2 == 1).ToArray();
            var kept = all.Where(i => i % 2 == 0).ToArray();
            int maxRank = Math.Min(rank, Math.Min(kept.Length, cols));
            var errors = Enumerable.Range(1, maxRank).Select(r => Error(Factor(kept, r, out _), held)).ToArray();
            rank = Array.IndexOf(errors, errors.Min()) + 1;
            selection = " · " + UiText.L("rango elegido en filas reservadas", "rank chosen on held-out rows");
        }
        var weights = Factor(all, rank, out _);
        double rss = Error(weights, all);
        bool reached = Math.Sqrt(rss) <= o.MfDiscrepancyFactor * sigma * Math.Sqrt(rows * cols);
        string status = reached ? (train ? "train_mf_discrepancy_reached" : "mf_discrepancy_reached") : (train ? "train_mf_requires_review" : "mf_regularization_requires_review");
        return new(weights, o.Algorithm + ":" + o.MfProtocol, status, $"MCR r={rank}{selection}", rank);
    }

    /// <summary>
    /// The reference engine: the scientific core's dosy_map.py reads a JSON request (b, ppm, the columns'
    /// decays, the D grid, σ) and writes a JSON reply with one weight vector per column.
    /// </summary>
    static ColumnFit Reference(string? core, DosyOptions o, MapInputs inputs, int[] group, double[,] y, double[] grid, double sigma, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(core))
            throw new InvalidOperationException(UiText.L("El motor de referencia necesita la carpeta «core» del núcleo científico junto al proyecto o al programa.",
                "The reference engine needs the scientific core's 'core' folder beside the project or the program."));
        string script = Path.Combine(core, "dosy_map.py");
        if (!File.Exists(script)) throw new FileNotFoundException(UiText.L("No se encuentra dosy_map.py en el núcleo: ", "dosy_map.py not found in the core: ") + core, script);
        string python = string.IsNullOrWhiteSpace(o.PythonExecutable) ? DosyPythonRunner.FindPython() : o.PythonExecutable;
        if (string.IsNullOrWhiteSpace(python)) throw new InvalidOperationException(UiText.L("No se encuentra Python.", "Python was not found."));
        string work = Path.Combine(Path.GetTempPath(), "pelbetor-dosy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string request = Path.Combine(work, "request.json"), reply = Path.Combine(work, "reply.json");
            int rows = y.GetLength(0);
            File.WriteAllText(request, JsonSerializer.Serialize(new
            {
                algorithm = o.Algorithm, b_s_m2 = inputs.B, ppm = group.Select(j => inputs.Ppm[j]).ToArray(), d_1e9_m2_s = grid, sigma,
                columns = Enumerable.Range(0, group.Length).Select(c => Enumerable.Range(0, rows).Select(i => y[i, c]).ToArray()).ToArray(),
            }));
            var start = new System.Diagnostics.ProcessStartInfo(python) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { script, request, reply }) start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException(UiText.L("No se pudo iniciar Python.", "Python could not be started."));
            var error = process.StandardError.ReadToEndAsync(ct);
            _ = process.StandardOutput.ReadToEndAsync(ct);
            try { process.WaitForExitAsync(ct).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { process.Kill(true); throw; }
            if (process.ExitCode != 0 || !File.Exists(reply))
                throw new InvalidOperationException(UiText.L("El núcleo de referencia falló: ", "The reference core failed: ") + error.GetAwaiter().GetResult().Trim());
            using var document = JsonDocument.Parse(File.ReadAllText(reply));
            var root = document.RootElement;
            var columns = root.GetProperty("weights").EnumerateArray().Select(c => c.EnumerateArray().Select(v => v.GetDouble()).ToArray()).ToArray();
            if (columns.Length != group.Length || columns.Any(c => c.Length != grid.Length || c.Any(v => !double.IsFinite(v))))
                throw new InvalidDataException(UiText.L("La respuesta del núcleo no tiene un peso finito por bin y columna.", "The core's reply lacks one finite weight per bin and column."));
            var w = new double[grid.Length, group.Length];
            for (int c = 0; c < group.Length; c++) for (int i = 0; i < grid.Length; i++) w[i, c] = columns[c][i];
            string method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
            string status = root.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            return new(w, "reference:" + (method.Length > 0 ? method : o.Algorithm), status, Path.GetFileName(script));
        }
        finally { Directory.Delete(work, true); }
    }

    static DosyMapResult Assemble(MapInputs inputs, DosyOptions options, double[] grid, double[] weights, bool[] excluded, DosyAttenuationReport? report,
        AdaptiveDiffusionSupportReview? review, string folder, string method, string status, double residual, int? rank, double? lambda, double seconds,
        string manifestSha, string details, BatchReportAudit? audit) => new()
    {
        Project = inputs.Project, Options = options, Folder = folder, Ppm = inputs.Ppm, WidthPpm = inputs.WidthPpm, Spectra = inputs.Spectra, BValuesSi = inputs.B,
        MeasuredD = grid, Weights = weights, Excluded = excluded, Calibration = inputs.Calibration, ReferenceFactor = inputs.ReferenceFactor,
        TemperatureFactor = inputs.TemperatureFactor, OutputTemperatureK = inputs.OutputK, InputManifestSha256 = manifestSha, SourceSpectralBinPoints = inputs.SourceBinPoints,
        ForwardModel = new ForwardObservationModel { BValuesSi = inputs.B, MeasuredD = grid }, Attenuation = report, AutomaticSupportReview = review,
        ReferenceRegions = inputs.Regions, EffectiveMethod = method, SolverStatus = status, SolverDetails = details, RelativeResidual = residual,
        SelectedRank = rank, SelectedLambdaS = lambda, ElapsedSeconds = seconds, AutomaticReportCalibration = audit,
        Notice = UiText.L($"Mapa {options.Engine} · {method} · {inputs.Ppm.Length} columnas × {grid.Length} bins D medidos · fRef={inputs.ReferenceFactor:G6} · fT={inputs.TemperatureFactor:G6}.",
            $"{options.Engine} map · {method} · {inputs.Ppm.Length} columns × {grid.Length} measured-D bins · fRef={inputs.ReferenceFactor:G6} · fT={inputs.TemperatureFactor:G6}."),
    };

    /// <summary>Writes the manifest and then the checked map into a new {root}/DOSY/{sample}-{utc}-{8 hex} folder.</summary>
    static async Task<DosyMapResult> SaveAsync(MapInputs inputs, MapSolution s, string root, Func<string, Task<string>> writeManifest, BatchReportAudit? audit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A map folder's parent is already the DOSY folder; a reprocess into it must not nest another.
        string parent = string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))), "DOSY", StringComparison.OrdinalIgnoreCase) ? root : Path.Combine(root, "DOSY");
        string name = string.Concat((string.IsNullOrWhiteSpace(inputs.Project.SampleName) ? "sample" : inputs.Project.SampleName).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string folder = Path.GetFullPath(Path.Combine(parent, $"{name}-{DateTime.UtcNow:yyyyMMddTHHmmssZ}-{Guid.NewGuid().ToString("N")[..8]}"));
        Directory.CreateDirectory(folder);
        string hash = await writeManifest(folder).ConfigureAwait(false);
        var map = Assemble(inputs, s.Options, s.MeasuredD, s.Weights, s.Excluded, s.Attenuation, s.Review, folder, s.Method, s.Status, s.RelativeResidual, s.Rank, s.Lambda, s.Seconds, hash, s.Details, audit);
        map.Validate();
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, MapFileName), map, ct).ConfigureAwait(false);
        return map;
    }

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
    /// <summary>
    /// A composite needs one spectral axis: every source must share the first one's columns and widths.
    /// The edges records carry no fields yet, so the checked average is returned as it is.
    /// </summary>
    public static ReportMapAverage WithSpectralCompositeEdges(ReportMapAverage average, BrukerReaderCapabilities capabilities)
    {
        var first = average.SourceSnapshots.FirstOrDefault()?.Map;
        if (first is not null && average.SourceSnapshots.Any(s => !s.Map.Ppm.SequenceEqual(first.Ppm) || !s.Map.WidthPpm.SequenceEqual(first.WidthPpm)))
            throw new InvalidDataException(UiText.L("Las rampas del promedio no comparten columnas espectrales.", "The average's ramps do not share spectral columns."));
        return average;
    }

    /// <summary>Annotations exist only for a checked map shown on the ppm axis; the record has no fields yet.</summary>
    public static ReportSpectrumAnnotations CreateReportAnnotations(DosyMapResult map, string language, string visualMode)
    {
        map.Validate();
        if (visualMode != "ppm") throw new InvalidDataException(UiText.L("Las anotaciones sólo se dan sobre el eje ppm.", "Annotations are given on the ppm axis only."));
        return new();
    }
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
