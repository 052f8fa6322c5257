using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The attenuation screen's verdict for one spectral column. Route is "continuous", "discrete",
/// "discrete_candidate", "omitted", "masked", "reference" or "noise"; Reason is a stable code
/// such as "low_snr".
/// </summary>
public sealed record DosyAttenuationColumn(int Index, double Ppm, string Route, string Reason, double Snr, int UsefulPoints,
    int TransitionPoints, double[] DiscreteD, string Decision, string Explanation);

/// <summary>What a screened layer contributes to the inversion.</summary>
public enum DosyAttenuationLayerStatus { Candidate, Included, Omitted }

/// <summary>How the ppm axis of the source spectrum was referenced when it was projected.</summary>
public enum ProjectionMode { LeftCrop, RightCrop, TopSpin }

/// <summary>One row of the attenuation inspector, tied to an original spectral point.</summary>
public sealed record DosyAttenuationLine(int Index, double Ppm, double ReferencePpm, ProjectionMode Mode, DosyAttenuationLayerStatus Decision,
    int UsefulPoints, int TransitionPoints, double Snr, string Explanation);

/// <summary>Which rows the inspector shows.</summary>
public enum DosyAttenuationFilter { All, Omitted, Continuous, Discrete }

/// <summary>The spectrum file a report was computed from, by path and content hash.</summary>
public sealed record DosySpectrumReference(string FilePath, string Sha256);

/// <summary>A fitted attenuation trace shared by the points of one layer.</summary>
public sealed record DosyLayerGeometry(int[] PointIndices, double[] Amplitudes, double[] Diffusion)
{
    public bool SamePoints(int index) => PointIndices.Contains(index);

    /// <summary>I(b) = Σ a_k·exp(-b·D_k), b in SI and D in 10⁻⁹ m²/s.</summary>
    public double[] Evaluate(IReadOnlyList<double> b) => b.Select(v => Amplitudes.Zip(Diffusion).Sum(p => p.First * Math.Exp(-v * 1e-9 * p.Second))).ToArray();
}

/// <summary>The layered attenuation model the screen fitted.</summary>
public sealed record DosyAttenuationModel(DosyLayerGeometry[] LayerGeometries);

/// <summary>How the screened spectrum was projected onto the map's columns.</summary>
public sealed record DosyAttenuationProjection(ProjectionMode Mode, double ReferencePpm, int[] OriginalPointIndices);

/// <summary>Result of the attenuation screen: one verdict per column plus the policy and noise it used.</summary>
public sealed record DosyAttenuationReport(DosyAttenuationOptions Policy, double NoiseSigma, DosyAttenuationColumn[] Columns, DosyAttenuationLine[] Lines,
    DosyAttenuationModel Model, DosyAttenuationProjection ProjectionModel, DosySpectrumReference SpectrumReference)
{
    public string Summary(string language)
    {
        bool es = language == "es";
        int Count(params string[] routes) => Columns.Count(c => routes.Contains(c.Route));
        return es
            ? $"Detector de atenuaciones: {Count("continuous")} continuas · {Count("discrete", "discrete_candidate")} discretas/candidatas · {Count("omitted")} omitidas · {Count("masked", "noise")} ruido/enmascaradas · {Count("reference")} referencia. σ = {NoiseSigma.ToString("G3", CultureInfo.GetCultureInfo("es-ES"))}."
            : $"Attenuation screen: {Count("continuous")} continuous · {Count("discrete", "discrete_candidate")} discrete/candidates · {Count("omitted")} omitted · {Count("masked", "noise")} noise/masked · {Count("reference")} reference. σ = {NoiseSigma.ToString("G3", CultureInfo.InvariantCulture)}.";
    }

    /// <summary>Rows for the inspector; noise rows and exclusions only when asked for.</summary>
    public DosyAttenuationLine[] RenderLines(DosyAttenuationFilter filter, bool includeNoise)
    {
        bool Noise(DosyAttenuationLine l) => l.Decision == DosyAttenuationLayerStatus.Omitted && l.Snr < Policy.MinimumSnr;
        return Lines.Where(l => includeNoise || !Noise(l)).Where(l => filter switch
        {
            DosyAttenuationFilter.Omitted => l.Decision == DosyAttenuationLayerStatus.Omitted,
            DosyAttenuationFilter.Continuous => l.Decision == DosyAttenuationLayerStatus.Included,
            DosyAttenuationFilter.Discrete => l.Decision == DosyAttenuationLayerStatus.Candidate,
            _ => true
        }).ToArray();
    }
}

/// <summary>Texts and choices of the attenuation inspector.</summary>
public static class DosyAttenuationUi
{
    public static string DecisionText(DosyAttenuationLayerStatus status) => status switch
    {
        DosyAttenuationLayerStatus.Included => UiText.L("Incluida en la inversión continua", "Included in the continuous inversion"),
        DosyAttenuationLayerStatus.Omitted => UiText.L("Omitida de la inversión", "Omitted from the inversion"),
        _ => UiText.L("Candidata: pendiente de revisión, no es un resultado aceptado", "Candidate: pending review, not an accepted result"),
    };

    /// <summary>Maps the filter combo's index (all, omitted, continuous, discrete) to a filter.</summary>
    public static DosyAttenuationFilter SelectedFilter(int index) => index switch
    {
        1 => DosyAttenuationFilter.Omitted,
        2 => DosyAttenuationFilter.Continuous,
        3 => DosyAttenuationFilter.Discrete,
        _ => DosyAttenuationFilter.All,
    };
}

/// <summary>Screens every column's attenuation before (or instead of) an inversion.</summary>
public static class DosyAttenuationScreen
{
    public static DosyAttenuationReport Analyze(DosyMapResult map, DosyAttenuationOptions policy, CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>The original spectral points behind a report, re-read and verified against their hashes.</summary>
public sealed class DosyProjectionDomain
{
    public required double[] B { get; init; }
    /// <summary>ppm of each original point.</summary>
    public required double[] Centers { get; init; }
    public required double[][] Signal { get; init; }
    public required double[][] Noise { get; init; }
    public IEnumerable<double> SignalAt(int point) => Signal.Select(row => row[point]);
    public IEnumerable<double> NoiseAt(int point) => Noise.Select(row => row[point]);
}

/// <summary>Recovers the verified original points of an attenuation report.</summary>
public static class ProjectionRecovery
{
    // Names of the processed blocks kept in the project for the absolute and signed parts.
    public const string BlockAbsolute = "dosy-absolute";
    public const string BlockPositive = "dosy-positive";
    public const string BlockNegative = "dosy-negative";

    public static DosyProjectionDomain Verify(DosyAttenuationProjection projection, DosyMapResult map) => throw new NotImplementedException();
}
