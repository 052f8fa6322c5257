using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The recipe of one DOSY/MwOSY map. Mutable with a parameterless constructor because the window
/// fills it field by field and AnalysisRunner.Clone copies it through JSON.
/// </summary>
public sealed class DosyOptions
{
    public string Engine { get; set; } = "native";
    public string Algorithm { get; set; } = "train-per-bin";
    public double MinimumPpm { get; set; } = 0.5;
    public double MaximumPpm { get; set; } = 8.5;
    /// <summary>D limits in 10⁻⁹ m²/s.</summary>
    public double MinimumD { get; set; } = 0.01;
    public double MaximumD { get; set; } = 10;
    public int Bins { get; set; } = 256;
    public int SpectralBinPoints { get; set; } = 8;
    public DosyExclusion[] Exclusions { get; set; } = [];
    public InversionSupportPolicy? SupportPolicy { get; set; }
    public AdaptiveDiffusionSupportOptions? AutomaticSupport { get; set; }
    public DosyAttenuationOptions? Attenuation { get; set; }
    public AnalysisSettings? ApiGridSettings { get; set; }
    public string TrainProtocol { get; set; } = "";
    public string TrainGridSpacing { get; set; } = "log";
    public string MfProtocol { get; set; } = "signed-v2";
    public string PythonExecutable { get; set; } = "";
    public double NoiseRelative { get; set; } = 0.01;
    public double SupportAlpha { get; set; } = 0.05;
    public int SupportMaxEvaluations { get; set; } = 2000;
    public int MaxIterations { get; set; } = 700;
    public double TermFac { get; set; } = 1.03;
    public double SiltLambdaLowRank { get; set; } = 0.1;
    public double SiltLambdaSparse { get; set; } = 0.01;
    public double SiltMu { get; set; } = 1;
    public double SiltTolerance { get; set; } = 1e-5;
    public bool SiltAutoLambda { get; set; }
    public int SiltLambdaTrials { get; set; } = 8;
    public bool MfAutoRank { get; set; }
    public bool MfAutoPenalty { get; set; }
    public int Rank { get; set; } = 3;
    public int Starts { get; set; } = 1;
    public bool FastNnls { get; set; }
    public double LambdaS { get; set; } = 1e-3;
    public double LambdaA { get; set; }
    public double MfDiscrepancyFactor { get; set; } = 1;
    /// <summary>Parameters of the signed-v2.2 TRAIn-MF editor, by name; null when never edited.</summary>
    public Dictionary<string, double>? MfV22 { get; set; }
    public bool[]? MfV22SignalMask { get; set; }
    public string MfV22SigmaSource { get; set; } = "unknown";
    public bool MfV22SigmaIndependentReviewed { get; set; }
    public string MfV22NoiseModel { get; set; } = "";
    public bool SeparateReferenceRegions { get; set; }

    // The MATLAB-era MF methods share one protocol field; which family a recipe belongs to is
    // derived, never stored, so a restored recipe cannot contradict itself.
    public bool IsIndependentTrain => Algorithm == "train-per-bin";
    public bool IsSupport => Algorithm is "rai-s" or "dome-s";
    public bool IsSilt => Algorithm is "silt-dosy" or "silt-original";
    bool IsMf => Algorithm is "mf-nnls256" or "train-mf-historical";
    public bool IsRevisedMf => IsMf && MfProtocol == "signed-v2";
    public bool IsSignedV22Mf => Algorithm == "train-mf-historical" && MfProtocol == "signed-v2.2";

    /// <summary>Rejects recipes the inversion could not honour, before any work starts.</summary>
    public void Validate()
    {
        static void Need(bool ok, string es, string en) { if (!ok) throw new ArgumentException(UiText.L(es, en)); }
        Need(Engine is "native" or "reference", "Motor desconocido.", "Unknown engine.");
        Need(!string.IsNullOrWhiteSpace(Algorithm), "Seleccione un algoritmo.", "Select an algorithm.");
        Need(double.IsFinite(MinimumPpm) && double.IsFinite(MaximumPpm) && MinimumPpm < MaximumPpm, "Intervalo ppm no válido.", "Invalid ppm range.");
        Need(double.IsFinite(MinimumD) && double.IsFinite(MaximumD) && MinimumD > 0 && MinimumD < MaximumD, "Intervalo D no válido: 0 < D mín. < D máx.", "Invalid D range: 0 < min D < max D.");
        Need(Bins >= 2, "Se necesitan al menos 2 bins D.", "At least 2 D bins are required.");
        Need(SpectralBinPoints >= 1, "Puntos por bin espectral ≥ 1.", "Spectral bin points must be ≥ 1.");
        Need(MaxIterations >= 1, "Iteraciones ≥ 1.", "Iterations must be ≥ 1.");
        Need(TrainGridSpacing is "log" or "linear", "Espaciado de malla desconocido.", "Unknown grid spacing.");
        Need(Exclusions.All(e => e.MinimumPpm < e.MaximumPpm), "Exclusión no válida.", "Invalid exclusion.");
        if (IsMf)
        {
            Need(MfProtocol is "signed-v2" or "legacy-v1" or "signed-v2.2", "Protocolo MF desconocido.", "Unknown MF protocol.");
            Need(!(Algorithm == "mf-nnls256" && MfProtocol == "signed-v2.2"), "MF-NNLS256 no admite signed-v2.2.", "MF-NNLS256 does not support signed-v2.2.");
            Need(Rank >= 1 && Starts >= 1, "Rango y arranques ≥ 1.", "Rank and starts must be ≥ 1.");
            Need(LambdaS >= 0 && LambdaA >= 0, "Penalizaciones λ ≥ 0.", "λ penalties must be ≥ 0.");
        }
        if (IsIndependentTrain || Algorithm == "train-mf-historical")
            Need(TermFac > 1, "termFac debe ser > 1.", "termFac must be > 1.");
        if (IsSilt)
            Need(SiltLambdaLowRank >= 0 && SiltLambdaSparse >= 0 && SiltMu > 0 && SiltTolerance > 0 && SiltLambdaTrials >= 1, "Parámetros SILT no válidos.", "Invalid SILT parameters.");
        if (IsSupport)
            Need(SupportAlpha is > 0 and < 1 && SupportMaxEvaluations >= 1 && NoiseRelative > 0, "Parámetros de soporte no válidos.", "Invalid support parameters.");
        Attenuation?.Validate();
    }
}

/// <summary>A ppm interval left out of the map.</summary>
public sealed record DosyExclusion(double MinimumPpm, double MaximumPpm)
{
    public string Label => UiText.L("excluido ", "excluded ") + MinimumPpm.ToString("0.###", CultureInfo.InvariantCulture) + "–" + MaximumPpm.ToString("0.###", CultureInfo.InvariantCulture) + " ppm";

    /// <summary>Parses "a:b" (either order, comma or dot decimals) as written by the options form.</summary>
    public static DosyExclusion Parse(string text)
    {
        var parts = text.Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length != 2) throw new FormatException(UiText.L($"Exclusión '{text}': use mín:máx.", $"Exclusion '{text}': use min:max."));
        double a = double.Parse(parts[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        double b = double.Parse(parts[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        if (!double.IsFinite(a) || !double.IsFinite(b) || a == b) throw new FormatException(UiText.L($"Exclusión '{text}' no válida.", $"Invalid exclusion '{text}'."));
        return new(Math.Min(a, b), Math.Max(a, b));
    }
}

/// <summary>
/// Marks D limits as MEASURED (before reference and temperature factors) and asks the solver to
/// block usable signal outside them; it never widens the grid.
/// </summary>
public sealed class InversionSupportPolicy
{
    /// <summary>A fixed single-ramp range accepted from an earlier estimate.</summary>
    public SampleDiffusionSupportProposal? Proposal { get; set; }
    /// <summary>The linear-diagnostic range accepted for this ramp; its inputs are re-verified before use.</summary>
    public SampleDiffusionSupportProposal? LinearProposal { get; set; }
}

/// <summary>The automatic per-ramp measured-D support recipe; its presence switches the automatic range on.</summary>
public sealed class AdaptiveDiffusionSupportOptions
{
    /// <summary>Whether a new recipe starts with the automatic range switched on.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>Policy of the attenuation screen that runs before the inversion.</summary>
public sealed class DosyAttenuationOptions
{
    /// <summary>"dome-s", "rai-s" or "omit": what happens to decays too short for a continuous fit.</summary>
    public string LimitedMethod { get; set; } = "dome-s";
    public string NoiseMode { get; set; } = "automatic";
    public double RelativeNoise { get; set; } = 0.01;
    public double MinimumSnr { get; set; } = 10;
    public double PointSnr { get; set; } = 3;
    public int ContinuousUsefulPoints { get; set; } = 6;
    public double MinimumDecay { get; set; } = 0.3;

    public void Validate()
    {
        if (LimitedMethod is not ("dome-s" or "rai-s" or "omit")) throw new ArgumentException(UiText.L("Método para atenuaciones limitadas desconocido.", "Unknown limited-attenuation method."));
        if (NoiseMode is not ("automatic" or "manual")) throw new ArgumentException(UiText.L("Modo de ruido desconocido.", "Unknown noise mode."));
        if (!(RelativeNoise > 0) || !double.IsFinite(RelativeNoise)) throw new ArgumentException(UiText.L("σ relativa debe ser > 0.", "Relative σ must be > 0."));
        if (!(MinimumSnr > 0) || !(PointSnr > 0) || !double.IsFinite(MinimumSnr) || !double.IsFinite(PointSnr)) throw new ArgumentException(UiText.L("Umbrales S/R deben ser > 0.", "S/N thresholds must be > 0."));
        if (ContinuousUsefulPoints < 3) throw new ArgumentException(UiText.L("Se necesitan al menos 3 puntos útiles.", "At least 3 useful points are required."));
        if (!(MinimumDecay is > 0 and < 1)) throw new ArgumentException(UiText.L("El decaimiento mínimo debe estar entre 0 y 1.", "Minimum decay must lie between 0 and 1."));
    }
}

/// <summary>How the attenuation of the map was scaled before the inversion.</summary>
public enum AttenuationScale { Flat, Normalized }
