namespace DiffusionInversion;

/// <summary>Explicit SI calibration layer for gradient, b and waveform integrals. It fails before any physical conversion without locally determined calibration.</summary>
public static class EncodingPhysics
{
    /// <summary>Converts TrES-CDI gradients from declared Bruker/vendor units to SI T/m.</summary>
    public static double[] GradientToSi(double[] values, string unit, double? maximumTPerM = null)
    {
        // Percent needs a positive full-scale maximum; e.g. 40 percent of 0.5 T/m gives a factor
        // of 0.005 and 0.2 T/m.
        double factor = unit switch { "T/m" => 1, "G/cm" => .01, "G/mm" => .1, "mT/m" => 1e-3, "percent" when maximumTPerM > 0 => maximumTPerM.Value / 100, _ => throw new ArgumentException("Explicit gradient units and calibration required") };
        if (values.Any(x => !double.IsFinite(x)) || !double.IsFinite(factor))
            throw new ArgumentException("Invalid gradients");
        return values.Select(x => x * factor).ToArray();
    }
    /// <summary>Rectangular-pulse PGSE approximation. Use only when the waveform integral reproduces the measured b.</summary>
    public static double[] RectangularPgse(double[] gradientTPerM, double deltaSeconds, double bigDeltaSeconds, double gammaRadPerSecondTesla)
    {
        // Delta equal to delta is allowed; b then uses a time factor of 2*delta/3.
        if (!(deltaSeconds > 0 && bigDeltaSeconds >= deltaSeconds && gammaRadPerSecondTesla > 0)) throw new ArgumentException("Require 0<delta<=Delta and positive gamma");
        // b = (gamma g delta)^2 (Delta - delta/3), in s/m^2 for SI inputs.
        double[] b = gradientTPerM.Select(g => Math.Pow(gammaRadPerSecondTesla * g * deltaSeconds, 2) * (bigDeltaSeconds - deltaSeconds / 3)).ToArray();
        if (b.Any(x => !double.IsFinite(x))) throw new ArgumentException("Nonfinite b");
        return b;
    }
    /// <summary>b = gamma^2 integral((integral_0^t g)^2 dt). The caller must provide real segment times/gradients; delta/Delta never replace them.</summary>
    public static double Waveform(double[] durations, double[] effectiveGradient, double gamma, bool requireBalanced = true)
    {
        if (durations.Length != effectiveGradient.Length || durations.Any(x => !double.IsFinite(x) || x <= 0) || effectiveGradient.Any(x => !double.IsFinite(x)) || gamma <= 0)
            throw new ArgumentException("Invalid effective waveform");
        double headMoment = 0, variance = 0, area = 0;
        // The accumulated moment is linear within each constant segment, so its square integrates exactly.
        for (int i = 0; i < durations.Length; i++)
        {
            double duration = durations[i], g = gamma * effectiveGradient[i];
            // Integral of (m + g t)^2 over one segment: m^2 d + m g d^2 + g^2 d^3 / 3.
            variance += headMoment * headMoment * duration + headMoment * g * duration * duration +
                        g * g * duration * duration * duration / 3.0;
            headMoment += g * duration;
            area += Math.Abs(g) * duration;
        }
        // A refocused waveform must return its zeroth moment to zero, within a tolerance scaled by
        // the total absolute area.
        if (requireBalanced && Math.Abs(headMoment) > 1e-9 * Math.Max(1, area)) throw new ArgumentException("Waveform does not refocus");
        return variance;
    }
}
