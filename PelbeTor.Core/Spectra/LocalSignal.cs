using System.IO;
namespace PelbeTor.Core;

/// <summary>Local (one map column) TRAIn recalculation of a DOSY signal.</summary>
public sealed class LocalSignalAnalysis
{
    /// <summary>
    /// Inverts one map column again on its own with the map's per-bin TRAIn (same helper, grid and σ), and says
    /// whether its distribution differs from the map's column by more than 0.1 decade in mean log D.
    /// </summary>
    public LocalSignalResult Calculate(DosyMapResult map, int column, CancellationToken ct)
    {
        map.Validate();
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        if (map.Excluded[column]) throw new InvalidOperationException(UiText.L("La columna está excluida del mapa.", "The column is excluded from the map."));
        ct.ThrowIfCancellationRequested();
        var observed = map.Spectra.Select(r => r[column]).ToArray();
        double scale = observed.Max(Math.Abs);
        if (!(scale > 0)) throw new InvalidDataException(UiText.L("La columna no tiene señal.", "The column has no signal."));
        // The σ the map was inverted with: the screen's, else the relative one on the map's largest intensity.
        double sigma = map.Attenuation?.NoiseSigma ?? map.Options.NoiseRelative * map.Spectra.SelectMany(r => r).Max(Math.Abs);
        var y = new double[observed.Length, 1];
        for (int i = 0; i < observed.Length; i++) y[i, 0] = observed[i] / scale;
        var dSi = map.MeasuredD.Select(d => d * 1e-9).ToArray();
        var fit = DosyService.TrainColumns(map.BValuesSi, y, dSi, sigma / scale, map.Options.TermFac, map.Options.MaxIterations);
        var weights = Enumerable.Range(0, dSi.Length).Select(i => fit.Masses[i, 0] * scale).ToArray();
        var prediction = Enumerable.Range(0, observed.Length).Select(i => fit.Prediction[i, 0] * scale).ToArray();
        // Components are runs of positive weight; a run touching either end of the grid may continue beyond it.
        double floor = weights.Max() * 1e-6;
        int inside = 0, boundary = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            if (!(weights[i] > floor) || (i > 0 && weights[i - 1] > floor)) continue;
            int end = i; while (end + 1 < weights.Length && weights[end + 1] > floor) end++;
            if (i == 0 || end == weights.Length - 1) boundary++; else inside++;
        }
        double total = weights.Where(w => w > 0).Sum();
        double? local = total > 0 ? weights.Select((w, i) => w > 0 ? w * Math.Log10(map.MeasuredD[i]) : 0).Sum() / total : null;
        var mapReview = DosyLocalReview.Calculate(map, column);
        double? shift = local is { } l && mapReview.MeanLogD is { } m ? Math.Abs(l - m) : null;
        bool review = !fit.Converged || shift is not (<= 0.1);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string detail = UiText.L(
            (fit.Converged ? "TRAIn local convergido" : "TRAIn local sin convergencia") + (shift is { } d1 ? $"; diferencia de log D medio con el mapa {d1.ToString("F3", inv)} décadas (límite 0,1)." : "; sin distribución comparable en el mapa o en local."),
            (fit.Converged ? "Local TRAIn converged" : "Local TRAIn did not converge") + (shift is { } d2 ? $"; mean log D differs from the map by {d2.ToString("F3", inv)} decades (limit 0.1)." : "; no comparable distribution in the map or locally."));
        double factor = map.ReferenceFactor * map.TemperatureFactor;
        var calibrated = map.MeasuredD.Select(d => d * factor).ToArray();
        return new LocalSignalResult
        {
            Column = column, Ppm = map.Ppm[column], BSi = map.BValuesSi.ToArray(), Observed = observed, Prediction = prediction,
            MeasuredD = map.MeasuredD.ToArray(), CalibratedD = calibrated, Weights = weights, Components = inside, BoundaryComponents = boundary,
            TermFac = map.Options.TermFac, MaximumIterations = map.Options.MaxIterations, MomentRelativeThreshold = NativeResultWriter.MomentRelativeThreshold,
            Comparison = new(review, detail),
            DistributionContract = DistributionMeasure.FromIntegrated(calibrated, weights, "D", "1e-9 m2/s", "input-response", "map-column",
                NativeResultWriter.MomentRelativeThreshold, map.Options.TrainGridSpacing == "linear" ? "linear" : "log10"),
        };
    }
}

/// <summary>Whether the local distribution disagrees with the map enough to need review.</summary>
public sealed record LocalSignalComparison(bool RequiresReview, string Detail);

public sealed class LocalSignalResult
{
    public int Column { get; init; }
    public double Ppm { get; init; }
    public double[] BSi { get; init; } = [];
    public double[] Observed { get; init; } = [];
    public double[] Prediction { get; init; } = [];
    public double[] MeasuredD { get; init; } = [];
    /// <summary>Diffusion grid after the reference/temperature correction, 10⁻⁹ m²/s.</summary>
    public double[] CalibratedD { get; init; } = [];
    public double[] Weights { get; init; } = [];
    public int Components { get; init; }
    public int BoundaryComponents { get; init; }
    public double TermFac { get; init; }
    public int MaximumIterations { get; init; }
    public double MomentRelativeThreshold { get; init; }
    public LocalSignalComparison Comparison { get; init; } = new(true, "");
    public DistributionMeasure? DistributionContract { get; set; }
    public DistributionMeasure? MolecularDistributionContract { get; set; }

    public string Describe(string language)
    {
        bool es = language == "es";
        var c = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        double total = Weights.Where(w => w > 0).Sum();
        string head = es ? $"Señal local · columna {Column} · δ {Ppm.ToString("F4", c)} ppm" : $"Local signal · column {Column} · δ {Ppm.ToString("F4", c)} ppm";
        if (!(total > 0)) return head + (es ? " · sin amplitud positiva.\n" : " · no positive amplitude.\n") + Comparison.Detail;
        double mean = Math.Pow(10, Weights.Select((w, i) => w > 0 ? w * Math.Log10(CalibratedD[i]) : 0).Sum() / total);
        double mode = CalibratedD[Array.IndexOf(Weights, Weights.Max())];
        return head + "\n" + (es
            ? $"D calibrada media geométrica = {mean.ToString("G4", c)} ×10⁻⁹ m²/s · máximo en {mode.ToString("G4", c)} · {Components} componentes internas, {BoundaryComponents} en los extremos"
            : $"Calibrated geometric-mean D = {mean.ToString("G4", c)} ×10⁻⁹ m²/s · maximum at {mode.ToString("G4", c)} · {Components} inner components, {BoundaryComponents} at the ends")
            + (Comparison.RequiresReview ? (es ? " · REQUIERE REVISIÓN" : " · REVIEW REQUIRED") : "") + "\n" + Comparison.Detail;
    }

    /// <summary>
    /// Weight-averaged hydrodynamic radius, Å: mean of Rh(D) over the distribution (not Rh of the
    /// mean D), by Stokes-Einstein through 002; null without a valid temperature and viscosity.
    /// </summary>
    public double? MeanRhAngstrom(double? temperatureK, double? viscosityPaS)
    {
        if (temperatureK is not > 0 || viscosityPaS is not > 0 || !double.IsFinite(temperatureK.Value) || !double.IsFinite(viscosityPaS.Value)) return null;
        // D ∝ 1/r, so the D of a 1 Å sphere divided by D gives r in Å.
        double unit = DiffusionInversion.Calibration.Stokes(temperatureK.Value, viscosityPaS.Value, 1);
        double total = 0, sum = 0;
        for (int i = 0; i < Math.Min(CalibratedD.Length, Weights.Length); i++)
        {
            if (!(CalibratedD[i] > 0) || !(Weights[i] > 0)) continue;
            total += Weights[i]; sum += Weights[i] * unit / (CalibratedD[i] * 1e-9);
        }
        return total > 0 ? sum / total : null;
    }
}
