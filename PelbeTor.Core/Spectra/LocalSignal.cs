using System.IO;
namespace PelbeTor.Core;

/// <summary>Local (one map column) TRAIn recalculation of a DOSY signal.</summary>
public sealed class LocalSignalAnalysis
{
    public LocalSignalResult Calculate(DosyMapResult map, int column, CancellationToken ct) => throw new NotImplementedException();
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

    public string Describe(string language) => throw new NotImplementedException();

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
