using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>One sample signal read for a measured-D support estimate: b (SI), signed attenuation and its ppm.</summary>
public sealed record SampleDiffusionSignal(double[] BSi, double[] SignedSignal, double? Ppm);

/// <summary>The signals a proposal was estimated from.</summary>
public sealed record SampleDiffusionSignalReview(SampleDiffusionSignal[] Signals);

/// <summary>
/// A proposed MEASURED-D range (10⁻⁹ m²/s) for one ramp, bound to the inputs it was estimated
/// from so it cannot be applied to other data.
/// </summary>
public sealed record SampleDiffusionSupportProposal(double SuggestedMinimumMeasuredD, double SuggestedMaximumMeasuredD, bool CanApply,
    string InputSha256, SampleDiffusionSignalReview Review, string[] Warnings)
{
    public string AcquisitionFingerprint { get; init; } = "";
    public string OriginalContentSha256 { get; init; } = "";

    public string Describe(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        string range = $"{SuggestedMinimumMeasuredD.ToString("G5", c)} … {SuggestedMaximumMeasuredD.ToString("G5", c)} ×10⁻⁹ m²/s";
        string head = language == "es"
            ? $"Espacio D MEDIDO propuesto: {range} · {Review.Signals.Length} señales" + (CanApply ? "" : " · NO aplicable: revise los avisos")
            : $"Proposed MEASURED-D support: {range} · {Review.Signals.Length} signals" + (CanApply ? "" : " · NOT applicable: review the warnings");
        return Warnings.Length == 0 ? head : head + "\n" + string.Join("\n", Warnings);
    }

    /// <summary>Throws unless the b values, signals and assigned shifts are the ones this proposal was estimated from.</summary>
    public void VerifyInputs(double[] bSi, double[][] signals, double[] assignedPpm)
    {
        bool same = Review.Signals.Length == signals.Length && Review.Signals.Length == assignedPpm.Length
            && Review.Signals.Zip(signals).All(p => p.First.BSi.SequenceEqual(bSi) && Same(p.First.SignedSignal, p.Second))
            && Review.Signals.Zip(assignedPpm).All(p => p.First.Ppm is { } ppm && Math.Abs(ppm - p.Second) < 1e-9);
        if (!same) throw new InvalidDataException(UiText.L("La propuesta de espacio D pertenece a otras señales o gradientes; estímela de nuevo.", "The D-support proposal belongs to other signals or gradients; estimate it again."));
    }

    // Proposals are estimated on max-abs-normalised traces; comparing shapes keeps a rescaled read equal.
    static bool Same(double[] stored, double[] raw)
    {
        if (stored.Length != raw.Length) return false;
        double scale = raw.Length == 0 ? 0 : raw.Max(Math.Abs);
        return scale > 0 && stored.Zip(raw).All(p => Math.Abs(p.First - p.Second / scale) <= 1e-9);
    }

    /// <summary>Throws when the applied range is not the proposed one.</summary>
    public void ValidateAppliedRange(double lower, double upper)
    {
        bool Near(double a, double b) => Math.Abs(a - b) <= 1e-12 * Math.Max(Math.Abs(a), Math.Abs(b));
        if (!Near(lower, SuggestedMinimumMeasuredD) || !Near(upper, SuggestedMaximumMeasuredD))
            throw new InvalidDataException(UiText.L("El intervalo D aplicado no es el de la propuesta aceptada.", "The applied D range is not the accepted proposal's."));
    }
}

/// <summary>Estimates a measured-D support from normalised sample signals.</summary>
public static class SampleDiffusionLinearDiagnostic
{
    /// <summary>
    /// Two Stejskal–Tanner slopes per max-abs-normalised signal: the fastest D from the first three
    /// points, the slowest from the last three points still above zero. The proposal spans half a
    /// decade beyond them on each side, so a distribution around either slope is not cut off.
    /// </summary>
    public static SampleDiffusionSupportProposal Suggest(double[] bSi, double[][] normalizedSignals, double minimumD, double maximumD, double[] ppm,
        string? inputSha256 = null, CancellationToken ct = default)
    {
        var (lower, upper, signals, warnings) = Estimate(bSi, normalizedSignals, ppm, ct);
        bool resolved = warnings.Count == 0;
        bool range = double.IsFinite(lower) && double.IsFinite(upper) && lower > 0 && upper > lower;
        var c = CultureInfo.InvariantCulture;
        if (range && (lower < minimumD || upper > maximumD))
            warnings.Add(UiText.L($"La propuesta {lower.ToString("G4", c)}–{upper.ToString("G4", c)} sale del intervalo declarado {minimumD.ToString("G4", c)}–{maximumD.ToString("G4", c)}.",
                $"The proposal {lower.ToString("G4", c)}–{upper.ToString("G4", c)} leaves the declared range {minimumD.ToString("G4", c)}–{maximumD.ToString("G4", c)}."));
        string hash = inputSha256 ?? ScientificReliability.Hash(new { bSi, signals = signals.Select(s => s.SignedSignal).ToArray(), ppm, minimumD, maximumD });
        return new(lower, upper, resolved && range, hash, new(signals), [.. warnings]);
    }

    /// <summary>The proposed range over the resolved signals, the normalised signals and one warning per unresolved signal.</summary>
    internal static (double Lower, double Upper, SampleDiffusionSignal[] Signals, List<string> Warnings) Estimate(double[] bSi, double[][] signals, double[] ppm, CancellationToken ct)
    {
        if (bSi.Length < 3 || signals.Length == 0 || ppm.Length != signals.Length || signals.Any(s => s is null || s.Length != bSi.Length))
            throw new ArgumentException(UiText.L("Se necesitan señales con un valor por b (≥ 3) y un desplazamiento por señal.", "Signals need one value per b (≥ 3) and one shift per signal."));
        var order = Enumerable.Range(0, bSi.Length).OrderBy(i => bSi[i]).ToArray();
        var warnings = new List<string>();
        var reviewed = new List<SampleDiffusionSignal>();
        double slow = double.PositiveInfinity, fast = double.NegativeInfinity;
        for (int k = 0; k < signals.Length; k++)
        {
            ct.ThrowIfCancellationRequested();
            double scale = signals[k].Max(Math.Abs);
            var y = signals[k].Select(v => scale > 0 ? v / scale : v).ToArray();
            reviewed.Add(new(bSi.ToArray(), y, ppm[k]));
            if (Slopes(bSi, y, order) is { } slopes) { fast = Math.Max(fast, slopes.Fast); slow = Math.Min(slow, slopes.Slow); }
            else warnings.Add(UiText.L($"Señal a {ppm[k].ToString("F3", CultureInfo.InvariantCulture)} ppm sin pendiente de difusión positiva.",
                $"Signal at {ppm[k].ToString("F3", CultureInfo.InvariantCulture)} ppm has no positive diffusion slope."));
        }
        double root = Math.Sqrt(10);
        return (double.IsFinite(slow) ? slow / root : double.NaN, double.IsFinite(fast) ? fast * root : double.NaN, [.. reviewed], warnings);
    }

    /// <summary>Fast and slow D (10⁻⁹ m²/s) of one signal; null when either slope is not a positive decay.</summary>
    static (double Fast, double Slow)? Slopes(double[] bSi, double[] y, int[] order)
    {
        var positive = order.TakeWhile(i => y[i] > 0).ToArray();
        if (positive.Length < 3) return null;
        try
        {
            double fast = NativeScience.Fit(positive.Take(3).Select(i => bSi[i]).ToArray(), positive.Take(3).Select(i => y[i]).ToArray(), false).D * 1e9;
            double slow = NativeScience.Fit(positive.TakeLast(3).Select(i => bSi[i]).ToArray(), positive.TakeLast(3).Select(i => y[i]).ToArray(), false).D * 1e9;
            return fast > 0 && slow > 0 && double.IsFinite(fast) && double.IsFinite(slow) ? (Math.Max(fast, slow), Math.Min(fast, slow)) : null;
        }
        catch (ArgumentException) { return null; }
    }
}

/// <summary>The first grid of an automatic per-ramp support.</summary>
public sealed record AdaptiveDiffusionStart(double InitialMinimumD, double InitialMaximumD, int InitialBins, int EligibleSampleSignals, string InputSha256);

/// <summary>Plans the automatic measured-D support of each ramp.</summary>
public static class AdaptiveDiffusionSupportPlanner
{
    /// <summary>Automatic support needs native TRAIn on a logarithmic D grid; anything else is refused, never silently changed.</summary>
    public static void RequireCompatible(AnalysisSettings settings)
    {
        if (settings.AutomaticSupport is null) return;
        if (settings.InversionEngine != "native" || settings.InversionMethod != "train" || settings.GridSpacing != "log" || settings.InversionAxisMode != "diffusion")
            throw new InvalidOperationException(UiText.L("El intervalo D automático requiere TRAIn nativo, malla logarítmica y eje D.", "Automatic D support requires native TRAIn, a log grid and the D axis."));
        if (settings.SupportPolicy?.Proposal is not null || settings.SupportPolicy?.LinearProposal is not null)
            throw new InvalidOperationException(UiText.L("Retire antes la propuesta fija de una sola rampa.", "Remove the fixed single-ramp proposal first."));
    }

    /// <summary>
    /// The first grid of a ramp: the linear diagnostic's range over the signals whose slopes resolve, with
    /// the requested bin count; refused when no signal resolves, since there is nothing to start from.
    /// </summary>
    public static AdaptiveDiffusionStart StartSignals(double[] bSi, double[][] signals, double[] ppm, double minimumD, double maximumD, int bins,
        AdaptiveDiffusionSupportOptions? options, string inputSha256, int signalCount, CancellationToken ct, bool singleSignal)
    {
        if (signalCount != signals.Length || singleSignal != (signals.Length == 1) || bins < 2 || !(minimumD > 0 && maximumD > minimumD))
            throw new ArgumentException(UiText.L("Señales, bins o intervalo D inconsistentes.", "Inconsistent signals, bins or D range."));
        var (lower, upper, _, warnings) = SampleDiffusionLinearDiagnostic.Estimate(bSi, signals, ppm, ct);
        int eligible = signals.Length - warnings.Count;
        if (eligible == 0 || !(lower > 0 && upper > lower))
            throw new InvalidOperationException(UiText.L("Ninguna señal tiene una pendiente de difusión resoluble.", "No signal has a resolvable diffusion slope."));
        return new(lower, upper, bins, eligible, inputSha256);
    }
}

/// <summary>One grid stage of an automatic support run.</summary>
public sealed record AdaptiveDiffusionGridStage(double MinimumD, double MaximumD, int Bins, string Reason);

/// <summary>Receipt of an automatic support run: what was asked for and the grids it settled through.</summary>
public sealed record AdaptiveDiffusionSupportReview(double RequestedMinimumD, double RequestedMaximumD, int RequestedBins, AdaptiveDiffusionGridStage[] Stages)
{
    public string DescribeGridStages(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        string Range(double a, double b) => $"{a.ToString("G5", c)} … {b.ToString("G5", c)} ×10⁻⁹ m²/s";
        var lines = new List<string> { (language == "es" ? "Intervalo D solicitado: " : "Requested D range: ") + Range(RequestedMinimumD, RequestedMaximumD) + $" · {RequestedBins} bins" };
        lines.AddRange(Stages.Select((s, i) => (language == "es" ? $"Etapa {i + 1}: " : $"Stage {i + 1}: ") + Range(s.MinimumD, s.MaximumD) + $" · {s.Bins} bins · {s.Reason}"));
        return string.Join("\n", lines);
    }
}

/// <summary>Whether a saved distribution's support is closed at both ends.</summary>
public sealed record DistributionSupportReview(double MinimumMeasuredD, double MaximumMeasuredD, double LowerEdgeFraction, double UpperEdgeFraction, string[] Notes)
{
    public string Describe(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        string head = language == "es"
            ? $"Soporte D medido {MinimumMeasuredD.ToString("G4", c)} … {MaximumMeasuredD.ToString("G4", c)} ×10⁻⁹ m²/s · extremo inferior {LowerEdgeFraction.ToString("P1", c)} · extremo superior {UpperEdgeFraction.ToString("P1", c)} del área"
            : $"Measured-D support {MinimumMeasuredD.ToString("G4", c)} … {MaximumMeasuredD.ToString("G4", c)} ×10⁻⁹ m²/s · lower end {LowerEdgeFraction.ToString("P1", c)} · upper end {UpperEdgeFraction.ToString("P1", c)} of the area";
        return Notes.Length == 0 ? head : head + "\n" + string.Join("\n", Notes);
    }
}

public static class DistributionSupportReviewService
{
    /// <summary>
    /// Reads how much of the saved distribution sits in its first and last bins. A nonzero end
    /// means the support may be open there; nothing is extrapolated or added.
    /// </summary>
    public static DistributionSupportReview Evaluate(double[] measuredD, double[] distribution, double[]? molecularWeight)
    {
        if (measuredD.Length < 2 || measuredD.Length != distribution.Length || (molecularWeight is not null && molecularWeight.Length != measuredD.Length))
            throw new ArgumentException(UiText.L("El eje D y la distribución deben tener la misma longitud (≥ 2).", "The D axis and the distribution must have the same length (≥ 2)."));
        if (measuredD.Any(d => !double.IsFinite(d) || d <= 0) || distribution.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException(UiText.L("Eje D o distribución no finitos.", "Non-finite D axis or distribution."));
        double total = distribution.Sum(Math.Abs);
        if (total <= 0) throw new InvalidDataException(UiText.L("La distribución guardada está vacía.", "The saved distribution is empty."));
        var notes = new List<string>();
        string M(int i) => molecularWeight is { } m && double.IsFinite(m[i]) ? $" (M ≈ {m[i].ToString("G4", CultureInfo.InvariantCulture)} Da)" : "";
        if (distribution[0] != 0) notes.Add(UiText.L($"Extremo D mínimo no nulo{M(0)}: la distribución puede continuar por debajo del soporte.", $"Nonzero minimum-D end{M(0)}: the distribution may continue below the support."));
        if (distribution[^1] != 0) notes.Add(UiText.L($"Extremo D máximo no nulo{M(measuredD.Length - 1)}: la distribución puede continuar por encima del soporte.", $"Nonzero maximum-D end{M(measuredD.Length - 1)}: the distribution may continue above the support."));
        return new(measuredD.Min(), measuredD.Max(), Math.Abs(distribution[0]) / total, Math.Abs(distribution[^1]) / total, notes.ToArray());
    }
}

