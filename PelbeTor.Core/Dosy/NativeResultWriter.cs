/*
 * Writes every file of a native run folder from the run state, the per-peak results, the
 * acquisitions and the reference evidence. Each CSV table is built as rows of ordinal-keyed string
 * dictionaries, then written atomically as UTF-8 with a BOM; the JSON files are written atomically
 * through the same state serializer. Peaks share the run's indexing: Observed and Prediction
 * follow the acquisition order, and Weights, Assigned and Gaussian follow the diffusion axis bins.
 * The per-peak tables are written only when there is at least one peak.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Writes a native run's result folder: each <see cref="ResultFiles"/> table with the columns its readers
/// read, and native_results.json. The component tables are built here too, so a component revision
/// rewrites them with the same columns.
/// </summary>
internal static class NativeResultWriter
{
    /// <summary>
    /// Bins under 1 % of the largest weight stay out of the "filtered" moments: the program's own
    /// choice, written next to the moments in every summary row so a reader knows what was filtered.
    /// </summary>
    public const double MomentRelativeThreshold = 0.01;

    /// <summary>The column suffix of signal n in every table (Signal_/Fit_/Distribution_/Assigned_/Gaussian_).</summary>
    public static string Suffix(int peakNumber) => "Pico" + peakNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The "R" round-trip format with the invariant culture writes a double that parses back to the
    /// same value, whatever the user's locale.
    /// </summary>
    public static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Flags are written as 1/0 rather than True/False.
    /// </summary>
    static string B(bool value) => value ? "1" : "0";

    /// <summary>One resumen_picos.csv row: the signal, its global-distribution moments and its inversion state.</summary>
    public static Dictionary<string, string> SummaryRow(NativePeakResult p) => new(StringComparer.Ordinal)
    {
        ["PeakLabel"] = p.Peak.Label, ["PeakNumber"] = I(p.PeakNumber), ["Index"] = I(p.Peak.Index), ["Ppm"] = N(p.Peak.Ppm),
        // A fresh run reports the whole distribution; choosing a component is a later revision.
        ["SelectedComponentNumber"] = "0", ["ComponentSelectionPolicy"] = "automatic",
        ["ResinSignalRole"] = string.IsNullOrWhiteSpace(p.ResinRole) ? "unreviewed" : p.ResinRole,
        ["AverageObservedDiffusion_1e9m2s"] = N(p.Moments.AverageD), ["MeanD"] = N(p.Moments.AverageD),
        ["AverageHydrodynamicRadiusAngstrom"] = N(p.Moments.RhAngstrom),
        // MWav is the number average Mn of the mass axis (the contract's first moment).
        ["AverageMolecularWeightDa"] = N(p.Moments.NumberAverageMassDa),
        ["PrimaryMolecularWeightDa"] = N(p.Moments.PrimaryMassDa),
        ["WeightAverageMolecularWeightDa"] = N(p.Moments.WeightAverageMassDa),
        ["PDI"] = N(p.Moments.Pdi),
        ["SigmaLogFilteredDa"] = N(p.Moments.SigmaLogFiltered), ["SigmaLogDa"] = N(p.Moments.SigmaLog),
        ["IncludedInResinSummary"] = B(p.IncludedInResinSummary), ["QualityBlocked"] = B(!p.Converged),
        ["MomentRelativeThreshold"] = N(MomentRelativeThreshold),
        ["Converged"] = B(p.Converged), ["RelativeResidual"] = N(p.RelativeResidual), ["ComponentStatus"] = p.Separation.Status,
        ["Weights"] = string.Join(';', p.Weights.Select(N)),
    };

    /// <summary>componentes.csv rows: one per signal × component.</summary>
    public static CsvTable Components(IEnumerable<(int PeakNumber, DistributionSeparation Separation)> signals)
    {
        // Fixed column list, so the header and its order stay the same even when no signal has any
        // component.
        string[] columns = ["SourcePeakNumber", "ComponentNumber", "IsPrincipalComponent", "ComponentSignalFraction", "ComponentAverageD_1e9m2s", "ComponentRhAngstrom",
            "WeightAverageMolecularWeightDa", "PrimaryMolecularWeightDa", "PDI", "SigmaLogFilteredDa", "GaussianRelativeError", "ComponentStatus",
            "IsBoundaryComponent", "ComponentEligibleForSummary"];
        // Flattens signal × component in input order. Two signals with 3 and 2 components give 5
        // rows, each tagged with its source peak number.
        var rows = signals.SelectMany(s => s.Separation.Components.Select(c => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SourcePeakNumber"] = I(s.PeakNumber), ["ComponentNumber"] = I(c.Number), ["IsPrincipalComponent"] = B(c.IsPrincipal),
            ["ComponentSignalFraction"] = N(c.SignalFraction), ["ComponentAverageD_1e9m2s"] = N(c.Moments.AverageD), ["ComponentRhAngstrom"] = N(c.Moments.RhAngstrom),
            ["WeightAverageMolecularWeightDa"] = N(c.Moments.WeightAverageMassDa), ["PrimaryMolecularWeightDa"] = N(c.Moments.PrimaryMassDa), ["PDI"] = N(c.Moments.Pdi),
            ["SigmaLogFilteredDa"] = N(c.Moments.SigmaLogFiltered), ["GaussianRelativeError"] = N(c.GaussianRelativeError), ["ComponentStatus"] = c.Status,
            ["IsBoundaryComponent"] = B(c.IsBoundary), ["ComponentEligibleForSummary"] = B(c.Eligible),
        })).ToArray();
        return new(columns, rows);
    }

    /// <summary>distribuciones_componentes.csv: the D-bin rows of distribuciones.csv with Assigned_ and (interior only) Gaussian_ columns.</summary>
    public static CsvTable ComponentDistributions(double[] diffusion, IEnumerable<(string Suffix, DistributionSeparation Separation)> signals)
    {
        // Materialised once so that the column pass and every row pass walk the signals in the
        // same order.
        var list = signals.ToArray();
        var columns = new List<string> { "ObservedDiffusion_1e9m2s" };
        foreach (var (suffix, separation) in list)
            foreach (var c in separation.Components)
            {
                // With suffix "Pico2" and component 1 this gives "Assigned_Pico2_C1".
                columns.Add($"Assigned_{suffix}_C{c.Number}");
                if (c.Gaussian is not null) columns.Add($"Gaussian_{suffix}_C{c.Number}");
            }
        // One row per axis bin i. Every component's Assigned array, and its Gaussian array when
        // present, is read at i, so each must be at least as long as the diffusion axis.
        var rows = diffusion.Select((d, i) =>
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["ObservedDiffusion_1e9m2s"] = N(d) };
            foreach (var (suffix, separation) in list)
                foreach (var c in separation.Components)
                {
                    row[$"Assigned_{suffix}_C{c.Number}"] = N(c.Assigned[i]);
                    if (c.Gaussian is not null) row[$"Gaussian_{suffix}_C{c.Number}"] = N(c.Gaussian[i]);
                }
            return (IReadOnlyDictionary<string, string>)row;
        }).ToArray();
        return new(columns, rows);
    }

    /// <summary>diagnostico_componentes.csv: one status per signal ("unresolved" raises the viewer's fit warning).</summary>
    public static CsvTable ComponentDiagnostics(IEnumerable<(int PeakNumber, DistributionSeparation Separation)> signals) =>
        new(["PeakNumber", "ComponentStatus", "Components", "BoundaryComponents"], signals.Select(s => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Components counts all of the signal's components; BoundaryComponents counts only
            // those flagged IsBoundary.
            ["PeakNumber"] = I(s.PeakNumber), ["ComponentStatus"] = s.Separation.Status,
            ["Components"] = I(s.Separation.Components.Length), ["BoundaryComponents"] = I(s.Separation.Components.Count(c => c.IsBoundary)),
        }).ToArray());

    /// <summary>Writes a table as UTF-8 CSV with BOM, atomically.</summary>
    public static void WriteTable(string directory, string name, CsvTable table) =>
        AtomicFile.WriteAllText(Path.Combine(directory, name), "\uFEFF" + Csv.Format(table));

    /// <summary>
    /// Derives the columns from the keys of all rows, in order of first appearance. Rows keyed
    /// {A,B} then {B,C} give the columns A,B,C; no rows gives no columns.
    /// </summary>
    static CsvTable Table(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var list = rows.ToArray();
        var columns = new List<string>();
        foreach (var key in list.SelectMany(r => r.Keys)) if (!columns.Contains(key)) columns.Add(key);
        return new(columns, list);
    }

    /// <summary>The whole folder of a native run.</summary>
    public static void Write(string directory, NativeRunState state, IReadOnlyList<NativePeakResult> peaks, IReadOnlyList<NumericExperimentInfo> acquisitions,
        IReadOnlyList<(string Label, double Factor, ReferenceExtractionEvidence Evidence, double ExpectedD)> references)
    {
        // Creates the folder and any missing parents; an existing folder is kept as it is.
        Directory.CreateDirectory(directory);
        // The per-bin weights already fill distribuciones.csv; the summary grid keeps to the signal's figures.
        WriteTable(directory, ResultFiles.Summary, Table(peaks.Select(p => (IReadOnlyDictionary<string, string>)SummaryRow(p).Where(c => c.Key != "Weights").ToDictionary(StringComparer.Ordinal))));
        // The calibration dictionary is written as one row, with its own keys as the columns.
        WriteTable(directory, ResultFiles.Calibration, Table([state.Calibration]));
        // The temperature table copies four calibration entries under lower-camel names. Each of
        // these keys must be present in the calibration row, or the indexer throws.
        var c = state.Calibration;
        WriteTable(directory, ResultFiles.Temperatures, Table([new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["temperatureK"] = c["TemperatureK"], ["temperatureFactor"] = c["TemperatureFactor"],
            ["referenceTemperatureK"] = c["ReferenceTemperatureK"], ["outputTemperatureK"] = c["OutputTemperatureK"],
        }]));
        // Explicit columns, so the header survives an empty reference list.
        WriteTable(directory, ResultFiles.References, new(["label", "factor", "pointsAboveFivePercent", "rSquared", "measuredD", "expectedD"],
            references.Select(r => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                // Counts the decay points at or above 5 % of the first point. Signals 100, 40, 6,
                // 3 give 3.
                ["label"] = r.Label, ["factor"] = N(r.Factor),
                ["pointsAboveFivePercent"] = I(r.Evidence.Signals.Count(s => s >= 0.05 * r.Evidence.Signals[0])),
                ["rSquared"] = N(r.Evidence.R2), ["measuredD"] = N(r.Evidence.MeasuredD), ["expectedD"] = N(r.ExpectedD),
            }).ToArray()));
        // One row per acquisition, and i also indexes BValues and each peak's Observed and
        // Prediction. B goes from s/m² to s/mm² by dividing by 1e6, and a 50 % gradient gives a
        // GradientSquared of 0.25.
        WriteTable(directory, ResultFiles.Attenuations, Table(acquisitions.Select((a, i) =>
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Experiment"] = I(a.Number), ["B_s_mm2"] = N(state.BValues![i] / 1e6), ["GradientSquared"] = N(Math.Pow(a.GradientPercent!.Value / 100, 2)),
            };
            // Each peak adds its observed intensity and its fitted intensity as columns, named
            // with its suffix.
            foreach (var p in peaks) { row["Signal_" + p.Suffix] = N(p.Observed[i]); row["Fit_" + p.Suffix] = N(p.Prediction[i]); }
            return (IReadOnlyDictionary<string, string>)row;
        })));
        // With no peaks, the distribution, component and inversion tables are not written at all.
        if (peaks.Count > 0)
        {
            // One row per axis bin. The mass column holds "NaN" in every row unless the mass array
            // has exactly one entry per bin.
            WriteTable(directory, ResultFiles.Distributions, Table(state.Axis.Select((d, i) =>
            {
                var row = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["ObservedDiffusion_1e9m2s"] = N(d), ["MolecularWeightDa"] = state.Mass.Length == state.Axis.Length ? N(state.Mass[i]) : "NaN",
                };
                // The weight of each peak at this bin, under the column Distribution_ followed by
                // the peak's suffix.
                foreach (var p in peaks) row["Distribution_" + p.Suffix] = N(p.Weights[i]);
                return (IReadOnlyDictionary<string, string>)row;
            })));
            // The component tables reuse the public builders above, so a run writes the same
            // columns as a later component revision.
            WriteTable(directory, ResultFiles.Components, Components(peaks.Select(p => (p.PeakNumber, p.Separation))));
            WriteTable(directory, ResultFiles.ComponentDistributions, ComponentDistributions(state.Axis, peaks.Select(p => (p.Suffix, p.Separation))));
            WriteTable(directory, ResultFiles.ComponentDiagnostics, ComponentDiagnostics(peaks.Select(p => (p.PeakNumber, p.Separation))));
            // The engine and method come from the job settings and are repeated on every peak's
            // row.
            WriteTable(directory, ResultFiles.InversionDiagnostics, Table(peaks.Select(p => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["PeakNumber"] = I(p.PeakNumber), ["PeakLabel"] = p.Peak.Label, ["Engine"] = state.Job.Settings.InversionEngine, ["Method"] = state.Job.Settings.InversionMethod,
                ["Converged"] = B(p.Converged), ["Iterations"] = I(p.Iterations), ["RelativeResidual"] = N(p.RelativeResidual), ["NoiseSigma"] = N(p.NoiseSigma),
            })));
        }
        // The total correction factor is read from the calibration row, and it goes into the
        // distribution contract set.
        double total = NativeAnalysisService.Read(c, "TotalCorrectionFactor");
        Json(directory, ResultFiles.DistributionContracts, new DistributionContractSet { CaptureStatus = "complete", TotalFactor = total });
        // The residual RMS is the square root of the mean squared difference between observed and
        // predicted values. Observed [1, 0.5] against [0.9, 0.6] gives 0.1. The pulse program and
        // timings come from the first acquisition only, and a missing timing is stored as NaN.
        Json(directory, ResultFiles.ForwardNoiseReview, new ForwardNoiseReview
        {
            Entries = peaks.Select(p => new ForwardNoiseReviewEntry
            {
                SourcePeakNumber = p.PeakNumber,
                ForwardDiagnostics = new ForwardDiagnosticsRecord
                {
                    ResidualRms = Math.Sqrt(p.Observed.Zip(p.Prediction).Average(v => (v.First - v.Second) * (v.First - v.Second))), NoiseSigma = p.NoiseSigma,
                },
                ForwardModel = new ForwardModelRecord
                {
                    Kind = "stejskal-tanner-grid",
                    AcquisitionAudit = new AcquisitionAuditRecord
                    {
                        PulseProgram = acquisitions[0].PulseProgram, BigDeltaSeconds = acquisitions[0].DiffusionTimeS ?? double.NaN,
                        LittleDeltaSeconds = acquisitions[0].GradientDurationS ?? double.NaN,
                    },
                },
            }).ToList(),
        });
        // Lists the labels of only the peaks whose weight-average mass is finite.
        Json(directory, ResultFiles.Molecular, new MolecularResultSummary { Signals = peaks.Where(p => double.IsFinite(p.Moments.WeightAverageMassDa)).Select(p => p.Peak.Label).ToList() });
        // The whole run state is serialized last, after every table it describes.
        Json(directory, "native_results.json", state);
    }

    /// <summary>
    /// Serializes with the state options and writes atomically; unlike the CSV tables, no BOM is
    /// added.
    /// </summary>
    static void Json<T>(string directory, string name, T value) =>
        AtomicFile.WriteAllText(Path.Combine(directory, name), JsonSerializer.Serialize(value, NativeAnalysisService.StateOptions));
}
