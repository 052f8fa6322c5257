using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The contract of a saved distribution: integrated amplitude per bin (not a density) on a
/// documented axis, with bin edges, so moments can be recomputed and the axis transformed
/// without inventing a Jacobian. Centres and edges are null where the axis is undefined.
/// </summary>
public sealed record DistributionMeasure(string Quantity, string Unit, string Weighting, string ResponseBasis, string Spacing,
    double?[] Centers, double?[] LowerEdges, double?[] UpperEdges, double[] Weights, double MomentRelativeThreshold)
{
    /// <summary>
    /// Builds the contract from bin centres and their integrated weights. Edges sit halfway
    /// between centres, in log10 or linear units as the grid was spaced; the end bins mirror
    /// their inner half-width.
    /// </summary>
    public static DistributionMeasure FromIntegrated(double[] centers, double[] weights, string quantity, string unit, string weighting,
        string responseBasis, double momentRelativeThreshold, string spacing)
    {
        if (centers.Length != weights.Length || centers.Length < 2) throw new ArgumentException(UiText.L("Centros y pesos deben tener la misma longitud (≥ 2).", "Centres and weights must have the same length (≥ 2)."));
        if (spacing is not ("log10" or "linear")) throw new ArgumentException(UiText.L("Espaciado desconocido: ", "Unknown spacing: ") + spacing);
        bool log = spacing == "log10";
        if (centers.Any(c => !double.IsFinite(c) || (log && c <= 0)) || centers.Zip(centers.Skip(1)).Any(p => p.Second <= p.First))
            throw new ArgumentException(UiText.L("Los centros deben ser finitos, crecientes y positivos en escala log.", "Centres must be finite, increasing and positive on a log scale."));
        if (!double.IsFinite(momentRelativeThreshold) || momentRelativeThreshold < 0 || momentRelativeThreshold >= 1) throw new ArgumentException(UiText.L("Umbral relativo de momentos fuera de [0, 1).", "Relative moment threshold outside [0, 1)."));
        var u = centers.Select(c => log ? Math.Log10(c) : c).ToArray();
        int n = u.Length;
        var mid = new double[n + 1];
        for (int i = 1; i < n; i++) mid[i] = (u[i - 1] + u[i]) / 2;
        mid[0] = u[0] - (mid[1] - u[0]); mid[n] = u[n - 1] + (u[n - 1] - mid[n - 1]);
        double Back(double v) => log ? Math.Pow(10, v) : v;
        return new(quantity, unit, weighting, responseBasis, spacing, centers.Select(c => (double?)c).ToArray(),
            Enumerable.Range(0, n).Select(i => (double?)Back(mid[i])).ToArray(), Enumerable.Range(0, n).Select(i => (double?)Back(mid[i + 1])).ToArray(),
            weights.ToArray(), momentRelativeThreshold);
    }

    /// <summary>Bins that enter the moments: defined centre and weight ≥ threshold × the largest weight.</summary>
    IEnumerable<(double X, double W)> MomentBins()
    {
        double max = Weights.Where(double.IsFinite).DefaultIfEmpty(0).Max();
        return Centers.Zip(Weights).Where(p => p.First is > 0 && double.IsFinite(p.Second) && p.Second > 0 && p.Second >= MomentRelativeThreshold * max)
            .Select(p => (p.First!.Value, p.Second));
    }

    /// <summary>Σw·x/Σw over the moment bins; for a mass axis with number-weighted amplitudes this is Mn.</summary>
    public double? NumberAverage { get { var b = MomentBins().ToArray(); double s = b.Sum(p => p.W); return s > 0 ? b.Sum(p => p.W * p.X) / s : null; } }

    /// <summary>Σw·x²/Σw·x over the moment bins (Mw for a mass axis).</summary>
    public double? WeightAverage { get { var b = MomentBins().ToArray(); double s = b.Sum(p => p.W * p.X); return s > 0 ? b.Sum(p => p.W * p.X * p.X) / s : null; } }

    public string Describe(string language)
    {
        bool es = language == "es";
        var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string F(double? v) => v is { } x ? x.ToString("G5", c) : "—";
        double? n = NumberAverage, w = WeightAverage;
        string dispersity = n is > 0 && w is { } wv ? (wv / n.Value).ToString("F3", c) : "—";
        return es
            ? $"{Quantity} ({Unit}): amplitud integrada por bin ({Weighting}, base {ResponseBasis}, malla {Spacing}); media numérica {F(n)} · media ponderada {F(w)} · Đ {dispersity} · umbral de momentos {MomentRelativeThreshold.ToString("P1", c)}."
            : $"{Quantity} ({Unit}): integrated amplitude per bin ({Weighting}, basis {ResponseBasis}, {Spacing} grid); number mean {F(n)} · weight mean {F(w)} · Đ {dispersity} · moment threshold {MomentRelativeThreshold.ToString("P1", c)}.";
    }
}

/// <summary>Axis changes of a distribution contract.</summary>
public static class DistributionMeasureAdapters
{
    /// <summary>
    /// Maps centres and edges through a coordinate transform (e.g. D → M). Integrated amplitudes
    /// are per-bin areas, so they move with their bins unchanged. A decreasing map reverses the
    /// edges; a non-monotonic one is refused unless allowed. Non-finite images become null.
    /// </summary>
    public static DistributionMeasure TransformMapped(DistributionMeasure measure, Func<double[], double[]> transform, string quantity, string unit,
        CancellationToken ct, bool allowNonMonotonic)
    {
        ct.ThrowIfCancellationRequested();
        double[] Map(double?[] v)
        {
            var input = v.Select(x => x ?? double.NaN).ToArray();
            var output = transform(input);
            if (output.Length != input.Length) throw new InvalidDataException(UiText.L("La transformación cambió el número de bins.", "The transform changed the number of bins."));
            return output;
        }
        var centers = Map(measure.Centers); ct.ThrowIfCancellationRequested();
        var lower = Map(measure.LowerEdges); var upper = Map(measure.UpperEdges);
        var finite = centers.Where(double.IsFinite).ToArray();
        bool increasing = finite.Zip(finite.Skip(1)).All(p => p.Second > p.First), decreasing = finite.Zip(finite.Skip(1)).All(p => p.Second < p.First);
        if (!increasing && !decreasing && !allowNonMonotonic)
            throw new InvalidDataException(UiText.L("La transformación del eje no es monótona.", "The axis transform is not monotonic."));
        static double? N(double v) => double.IsFinite(v) && v > 0 ? v : null;
        return measure with
        {
            Quantity = quantity, Unit = unit,
            Centers = centers.Select(N).ToArray(),
            LowerEdges = (decreasing && !increasing ? upper : lower).Select(N).ToArray(),
            UpperEdges = (decreasing && !increasing ? lower : upper).Select(N).ToArray(),
            Spacing = "mapped",
        };
    }
}

/// <summary>The D and (optional) molecular-mass contracts of one saved signal distribution.</summary>
public sealed record DistributionRecordContract(DistributionMeasure Diffusion, DistributionMeasure? Mass);

/// <summary>One saved signal distribution of a result folder, as the distribution viewer lists it.</summary>
public sealed class DistributionRecord
{
    public required string Folder { get; init; }
    /// <summary>Column suffix of this signal in the result tables.</summary>
    public required string Suffix { get; init; }
    public required int PeakNumber { get; init; }
    public required ResultBundle Results { get; init; }
    public string Identity { get; init; } = "";
    public string Resin { get; init; } = "";
    public string Ramp { get; init; } = "";
    public string Signal { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string Calibration { get; init; } = "";
    public string RunStatus { get; init; } = "";
    public DistributionRecordContract? Contract { get; init; }
    public double[] Diffusion { get; init; } = [];
    public double[] Mass { get; init; } = [];
    /// <summary>The distribution as saved, before any component selection.</summary>
    public double[] Original { get; init; } = [];

    /// <summary>This signal's row of the saved summary; null when the summary has no such row.</summary>
    public IReadOnlyDictionary<string, string>? SourceSummaryRow() => Results.Summary.Rows.ElementAtOrDefault(PeakNumber - 1);
}

/// <summary>One saved mono-exponential fit of a report entry.</summary>
public sealed record SavedMonoexponentialEntry(string Resin, string Ramp, string Signal, double? MeasuredD, double? CorrectedD, double? CentralMassDa,
    double? R2, string Protocol, string Conditions, bool CanAggregate, bool SourceVerified);

/// <summary>The saved mono-exponential fits of some entries and their per-resin summary.</summary>
public sealed record SavedMonoexponentialView(IReadOnlyList<SavedMonoexponentialEntry> Entries, CsvTable Summary);

public static class SavedMonoexponentialResults
{
    /// <summary>Columns of the summary, in display order (3–5: measured D, corrected D, mean M).</summary>
    public static readonly string[] SummaryColumns =
        ["Resin", "Ramps", "SavedFits", "MeasuredMonoD", "CorrectedMonoD", "MeanCentralMassDa", "MinimumR2", "MaximumR2", "Unavailable", "Protocol", "Conditions"];

    /// <summary>
    /// Refits every saved attenuation (B_s_mm2 against each Signal_ column) with one exponential through 002,
    /// corrects it by the total factor the result carries and groups the fits by resin, protocol and
    /// conditions. A fit that fails stays in the list with empty values; only verified sources aggregate.
    /// </summary>
    public static SavedMonoexponentialView Create(IEnumerable<BatchReportEntry> entries)
    {
        var inv = CultureInfo.InvariantCulture;
        var list = new List<(SavedMonoexponentialEntry Entry, string Ramp, string Key, string Sample)>();
        foreach (var entry in entries)
        {
            var table = entry.Results?.Attenuations;
            if (table is null || !table.Columns.Contains("B_s_mm2")) continue;
            var b = table.GetNumericColumn("B_s_mm2");
            if (b.Any(v => !double.IsFinite(v) || v < 0))
                throw new InvalidDataException(UiText.L("La tabla de atenuaciones guardada tiene valores de b no válidos: ", "The saved attenuation table has invalid b values: ") + entry.Run.OutputDirectory);
            var bSi = b.Select(v => v * 1e6).ToArray();
            var results = entry.Results!;
            double factor = results.DistributionContracts?.TotalFactor is { } total && double.IsFinite(total) && total > 0 ? total
                : results.Calibration.Rows.Count > 0 ? NativeAnalysisService.Read(results.Calibration.Rows[0], "TotalCorrectionFactor") : double.NaN;
            var sample = entry.Project.Sample;
            double temperature = results.Calibration.Rows.Count > 0 ? NativeAnalysisService.Read(results.Calibration.Rows[0], "OutputTemperatureK") : double.NaN;
            string conditions = $"{sample.SoluteMassMg.ToString("R", inv)}/{sample.SolventMassMg.ToString("R", inv)} mg · {(double.IsFinite(temperature) ? temperature.ToString("0.##", inv) : "—")} K";
            string protocol = MolecularCalibration.ProtocolKey(entry.Project);
            bool verified = entry.Run.Status == "Completado" && Directory.Exists(entry.Run.OutputDirectory)
                && (results.DistributionContracts?.SourceVerificationLimitations.Count ?? 0) == 0;
            foreach (var column in table.Columns.Where(c => c.StartsWith("Signal_", StringComparison.Ordinal)))
            {
                var y = table.GetNumericColumn(column);
                double? measured = null, corrected = null, mass = null, r2 = null;
                try
                {
                    var fit = NativeScience.Fit(bSi, y, true);
                    if (double.IsFinite(fit.D) && fit.D > 0) { measured = fit.D * 1e9; r2 = fit.R2; }
                }
                catch (ArgumentException) { }
                if (measured is { } d && double.IsFinite(factor) && factor > 0)
                {
                    corrected = d * factor;
                    // A model without published constants gives no mass; it stays unavailable, not zero (as in Compute).
                    if (MolecularCalibration.Model(MolecularCalibration.Resolve(entry.Project.Settings)) is not null)
                    {
                        double ratio = entry.Project.Settings.ApplyConcentrationCorrection && sample.SolventMassMg > 0 ? sample.SoluteMassMg / sample.SolventMassMg : 0;
                        double m = NativeScience.Map([corrected.Value], entry.Project.Settings, ratio).Values[0];
                        mass = double.IsFinite(m) && m > 0 ? m : null;
                    }
                }
                list.Add((new(entry.Project.SampleName, sample.ExperimentExpression, column["Signal_".Length..], measured, corrected, mass, r2, protocol, conditions,
                    verified && measured is > 0 && r2 is not null, verified), sample.ExperimentExpression, CapturedAverageReportBinding.ResinSampleKey(entry.Project),
                    Path.GetFileName(Path.TrimEndingDirectorySeparator(sample.DataRoot))));
            }
        }
        string MeanSd(IEnumerable<double> values)
        {
            var v = values.ToArray();
            if (v.Length == 0) return "";
            double mean = v.Average(), sd = v.Length > 1 ? Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / (v.Length - 1)) : 0;
            return mean.ToString("G6", inv) + " ± " + sd.ToString("G3", inv);
        }
        // One row per resin sample (data folder and processing), as ResinSummary groups the ramps;
        // the sample name differs per ramp ("X · 1", "X · 2").
        var rows = list.GroupBy(e => (e.Key, e.Entry.Protocol, e.Entry.Conditions)).Select(g =>
        {
            var usable = g.Where(e => e.Entry.CanAggregate).Select(e => e.Entry).ToArray();
            var masses = usable.Where(e => e.CentralMassDa is not null).Select(e => e.CentralMassDa!.Value).ToArray();
            var r2 = usable.Select(e => e.R2!.Value).ToArray();
            return (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Resin"] = g.First().Sample,
                ["Ramps"] = string.Join("; ", g.Select(e => e.Ramp).Distinct(StringComparer.Ordinal)),
                ["SavedFits"] = usable.Length.ToString(inv),
                ["MeasuredMonoD"] = MeanSd(usable.Select(e => e.MeasuredD!.Value)),
                ["CorrectedMonoD"] = MeanSd(usable.Where(e => e.CorrectedD is not null).Select(e => e.CorrectedD!.Value)),
                ["MeanCentralMassDa"] = masses.Length == 0 ? "" : masses.Average().ToString("G6", inv),
                ["MinimumR2"] = r2.Length == 0 ? "" : r2.Min().ToString("F4", inv),
                ["MaximumR2"] = r2.Length == 0 ? "" : r2.Max().ToString("F4", inv),
                ["Unavailable"] = (g.Count() - usable.Length).ToString(inv),
                ["Protocol"] = g.Key.Protocol,
                ["Conditions"] = g.Key.Conditions,
            };
        }).ToArray();
        return new(list.Select(e => e.Entry).ToArray(), new CsvTable(SummaryColumns, rows));
    }
}
