namespace PelbeTor.Core;

/// <summary>
/// Moments of one distribution (a whole signal or one of its components): mean D (10⁻⁹ m²/s, the
/// amplitude-weighted Σw·D/Σw), Rh (Å) by Stokes-Einstein at that mean, Mn/Mw/Đ from the mass axis,
/// the mass at the largest bin and σ of log₁₀ M with and without the moment threshold. NaN where the
/// mass axis gives too few finite bins.
/// </summary>
public sealed record DistributionMoments(double AverageD, double RhAngstrom, double NumberAverageMassDa, double WeightAverageMassDa,
    double PrimaryMassDa, double Pdi, double SigmaLogFiltered, double SigmaLog);

/// <summary>
/// One valley basin of a distribution: its bins, its share of the signal, its log-Gaussian fit and its
/// moments. A boundary component is an open tail at a grid end: it carries no Gaussian, and under a
/// censored protocol no moments and no eligibility.
/// </summary>
public sealed record DistributionComponent(int Number, int FirstBin, int LastBin, bool IsBoundary, bool IsPrincipal, bool Eligible,
    double[] Assigned, double[]? Gaussian, double SignalFraction, DistributionMoments Moments, double GaussianRelativeError, string Status);

/// <summary>The components of one distribution and its overall status ("resolved", "unresolved" or "no-signal").</summary>
public sealed record DistributionSeparation(DistributionComponent[] Components, string Status);

/// <summary>
/// Valley-basin separation of a saved or fresh distribution, shared by the calculation's result
/// writer and the component revision so both split a distribution the same way.
/// </summary>
public static class ComponentSeparation
{
    public const string Protocol = "valley-basin-native-v2-censored";

    /// <summary>
    /// Splits <paramref name="weights"/> (integrated amplitude per bin on the increasing corrected-D
    /// axis <paramref name="diffusion"/>) into basins: each maximum owns the bins between its
    /// neighbouring minima. <paramref name="mass"/> is the apparent mass per bin (empty or NaN where
    /// no model applies). A basin still carrying weight at a grid end (≥ threshold × the largest
    /// weight, or any weight when the threshold is 0) is an open tail.
    /// </summary>
    public static DistributionSeparation Separate(double[] diffusion, double[] mass, double[] weights, double temperatureK, double viscosityPaS,
        double momentRelativeThreshold, string spacing, bool censored = true)
    {
        int n = diffusion.Length;
        if (weights.Length != n || mass.Length is not 0 && mass.Length != n || n < 2)
            throw new ArgumentException(UiText.L("Eje, masas y pesos deben tener la misma longitud (≥ 2).", "Axis, masses and weights must have the same length (≥ 2)."));
        var w = weights.Select(v => double.IsFinite(v) && v > 0 ? v : 0).ToArray();
        double total = w.Sum(), top = w.Max();
        if (!(total > 0)) return new([], "no-signal");
        // A maximum is the last bin of a rise (plateaus count once); the valley between two maxima is
        // the lowest bin between them, and it closes the left basin.
        var maxima = Enumerable.Range(0, n).Where(i => w[i] > 0 && (i == 0 || w[i] >= w[i - 1]) && (i == n - 1 || w[i] > w[i + 1])).ToList();
        var cuts = new List<int>();
        for (int k = 0; k + 1 < maxima.Count; k++)
            cuts.Add(Enumerable.Range(maxima[k] + 1, maxima[k + 1] - maxima[k] - 1).DefaultIfEmpty(maxima[k]).MinBy(i => w[i]));
        double edge = momentRelativeThreshold > 0 ? momentRelativeThreshold * top : double.Epsilon;
        var components = new List<DistributionComponent>();
        for (int k = 0; k < maxima.Count; k++)
        {
            int first = k == 0 ? 0 : cuts[k - 1] + 1, last = k == maxima.Count - 1 ? n - 1 : cuts[k];
            var assigned = new double[n];
            for (int i = first; i <= last; i++) assigned[i] = w[i];
            double share = assigned.Sum();
            if (!(share > 0)) continue;
            bool boundary = first == 0 && w[0] >= edge || last == n - 1 && w[n - 1] >= edge;
            double[]? gaussian = boundary ? null : LogGaussian(diffusion, assigned);
            double error = gaussian is null ? double.NaN
                : Math.Sqrt(assigned.Zip(gaussian).Sum(p => (p.First - p.Second) * (p.First - p.Second)) / assigned.Sum(v => v * v));
            var moments = boundary && censored
                ? new DistributionMoments(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN)
                : Measure(diffusion, mass, assigned, temperatureK, viscosityPaS, momentRelativeThreshold, spacing);
            components.Add(new(components.Count + 1, first, last, boundary, false, !(boundary && censored), assigned, gaussian, share / total, moments, error,
                boundary ? censored ? "open-tail-censored" : "open-tail" : "interior"));
        }
        if (components.Count > 0)
        {
            var principal = components.MaxBy(c => c.SignalFraction)!;
            components[principal.Number - 1] = principal with { IsPrincipal = true };
        }
        return new([.. components], components.Any(c => !c.IsBoundary) ? "resolved" : "unresolved");
    }

    /// <summary>
    /// Moments of a distribution through <see cref="DistributionMeasure.FromIntegrated"/> on the D axis
    /// and, for bins with a finite positive mass, on the mass axis (number-weighted amplitudes, as the
    /// contract reads them: Mn = Σw·M/Σw, Mw = Σw·M²/Σw·M).
    /// </summary>
    public static DistributionMoments Measure(double[] diffusion, double[] mass, double[] weights, double temperatureK, double viscosityPaS,
        double momentRelativeThreshold, string spacing)
    {
        var d = DistributionMeasure.FromIntegrated(diffusion, weights, "D", "1e-9 m2/s", "number", "input-response", momentRelativeThreshold, spacing);
        double averageD = d.NumberAverage ?? double.NaN;
        // D ∝ 1/r in Stokes-Einstein, so r (Å) = D(1 Å)/D.
        double rh = averageD > 0 ? DiffusionInversion.Calibration.Stokes(temperatureK, viscosityPaS, 1) * 1e9 / averageD : double.NaN;
        var bins = Enumerable.Range(0, weights.Length).Where(i => mass.Length == weights.Length && double.IsFinite(mass[i]) && mass[i] > 0)
            .OrderBy(i => mass[i]).ToArray();
        if (bins.Length < 2 || bins.Select(i => mass[i]).Distinct().Count() != bins.Length)
            return new(averageD, rh, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        var m = DistributionMeasure.FromIntegrated(bins.Select(i => mass[i]).ToArray(), bins.Select(i => weights[i]).ToArray(), "M", "Da", "number", "input-response",
            momentRelativeThreshold, "log10");
        double mn = m.NumberAverage ?? double.NaN, mw = m.WeightAverage ?? double.NaN;
        int peak = Enumerable.Range(0, weights.Length).MaxBy(i => weights[i]);
        double primary = mass.Length == weights.Length && double.IsFinite(mass[peak]) && mass[peak] > 0 ? mass[peak] : double.NaN;
        return new(averageD, rh, mn, mw, primary, mw / mn, SigmaLog(mass, weights, momentRelativeThreshold), SigmaLog(mass, weights, 0));
    }

    // Amplitude-weighted standard deviation of log₁₀ M over the bins at or above threshold × the largest weight.
    static double SigmaLog(double[] mass, double[] weights, double threshold)
    {
        double top = weights.Where(double.IsFinite).DefaultIfEmpty(0).Max();
        var bins = Enumerable.Range(0, weights.Length)
            .Where(i => double.IsFinite(mass[i]) && mass[i] > 0 && weights[i] > 0 && weights[i] >= threshold * top).ToArray();
        double s = bins.Sum(i => weights[i]);
        if (!(s > 0)) return double.NaN;
        double mean = bins.Sum(i => weights[i] * Math.Log10(mass[i])) / s;
        return Math.Sqrt(bins.Sum(i => weights[i] * Math.Pow(Math.Log10(mass[i]) - mean, 2)) / s);
    }

    // Log-Gaussian in log₁₀ D with the component's mean and spread; its height is the least-squares
    // amplitude against the component, so the fit and the assigned weights share one scale.
    static double[] LogGaussian(double[] diffusion, double[] assigned)
    {
        var u = diffusion.Select(Math.Log10).ToArray();
        double s = assigned.Sum(), mean = u.Zip(assigned).Sum(p => p.First * p.Second) / s;
        double variance = u.Zip(assigned).Sum(p => p.Second * (p.First - mean) * (p.First - mean)) / s;
        var shape = u.Select(v => variance > 0 ? Math.Exp(-(v - mean) * (v - mean) / (2 * variance)) : Math.Abs(v - mean) < 1e-12 ? 1 : 0).ToArray();
        double norm = shape.Sum(g => g * g), height = norm > 0 ? shape.Zip(assigned).Sum(p => p.First * p.Second) / norm : 0;
        return shape.Select(g => g * height).ToArray();
    }
}
