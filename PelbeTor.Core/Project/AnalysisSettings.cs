namespace PelbeTor.Core;

/// <summary>
/// Every user-editable setting of one analysis (inversion, calibration, temperature, concentration).
/// A mutable class because the view model binds and edits it in place; copies go through
/// <see cref="AnalysisRunner.Clone{T}"/> (JSON round trip), so every member must be serializable.
/// </summary>
public sealed class AnalysisSettings
{
    /// <summary>Automatic-support recipe that a new DOSY window proposes; a fresh copy each time so nobody edits the shared default.</summary>
    public static AdaptiveDiffusionSupportOptions DefaultAdaptiveDiffusionSupport => new();

    // Inversion engine: "native" (002), "api" or "matlab"; method "train" by default.
    public string InversionEngine { get; set; } = "native";
    public string InversionMethod { get; set; } = "train";
    /// <summary>"diffusion" grids D directly; "kernel" grids the kernel coefficient (scaled by BSi).</summary>
    public string InversionAxisMode { get; set; } = "diffusion";
    /// <summary>"log" or "linear".</summary>
    public string GridSpacing { get; set; } = "log";
    public int GridSize { get; set; } = 128;
    public double MinimumKernelCoefficient { get; set; } = 1e-3;
    public double MaximumKernelCoefficient { get; set; } = 10;
    /// <summary>D range in ×10⁻⁹ m²/s.</summary>
    public double MinimumDiffusion { get; set; } = 0.01;
    public double MaximumDiffusion { get; set; } = 10;

    /// <summary>"manual", "lcurve" or a search mode.</summary>
    public string AlphaMode { get; set; } = "manual";
    public double RegularizationAlpha { get; set; } = 0.01;
    public double AlphaSearchMinimum { get; set; } = 1e-6;
    public double AlphaSearchMaximum { get; set; } = 10;
    public int AlphaSearchCount { get; set; } = 25;
    /// <summary>TRAIn termFac; the flow guide accepts only 1.02–1.05 and never clamps it.</summary>
    public double TrainTerminationFactor { get; set; } = 1.03;
    public int RegularizationOrder { get; set; } = 0;
    public double InversionTolerance { get; set; } = 1e-8;
    public double NoiseRadius { get; set; } = 1;
    public double SparsePenalty { get; set; } = 0;
    public double LowRankPenalty { get; set; } = 0;
    /// <summary>PALMA's entropy weight, 0 &lt; w ≤ 1 as 002 requires; 002's own default.</summary>
    public double EntropyWeight { get; set; } = 0.1;
    public int OuterIterations { get; set; } = 10;
    public double ApiSparsity { get; set; } = 0;
    public int MaxIterations { get; set; } = 5000;
    public int MaximumGaussianComponents { get; set; } = 4;
    public double MinimumReferenceRSquared { get; set; } = 0.98;
    public double PeakSearchRadiusPpm { get; set; } = 0.05;
    /// <summary>"point" reads the selected point, "max" the maximum within the half window.</summary>
    public string PeakExtractionMode { get; set; } = "point";
    public int PeakHalfWindowPoints { get; set; } = 0;
    /// <summary>"primary" uses the primary internal reference; "mean" averages the enabled ones.</summary>
    public string ReferenceCombinationMode { get; set; } = "primary";
    public string ComponentSeparationProtocol { get; set; } = "";
    public InversionSupportPolicy? SupportPolicy { get; set; }
    public AdaptiveDiffusionSupportOptions? AutomaticSupport { get; set; }
    public bool LegacyTrainL2RequiresReview { get; set; }

    // Probe / gradient calibration: a built-in probe unless an explicit custom profile replaces it.
    public string ProbeType { get; set; } = "";
    public CalibrationProfile? CustomCalibration { get; set; }
    public ReferenceFactorCorrection? ReferenceFactorCorrection { get; set; }
    public List<SchmidtDiffusionServiceResult> DiffusionEquations { get; set; } = new();
    public double SchmidtA { get; set; }
    public double SchmidtB { get; set; }
    public double SchmidtTw { get; set; }
    public string SchmidtModel { get; set; } = "";
    public string SchmidtInputMode { get; set; } = "";
    public string AdvancedReactionTrigger { get; set; } = "";
    public double AdvancedReactionTimeSeconds { get; set; }
    public double AdvancedReactionTemperatureC { get; set; }

    // Molecular (D → Mw) calibration and concentration correction.
    public string MolecularCalibration { get; set; } = "";
    public string MolecularCalibrationOrigin { get; set; } = "";
    public bool ApplyConcentrationCorrection { get; set; }
    /// <summary>"constant" or a concentration law name.</summary>
    public string ConcentrationLaw { get; set; } = "constant";
    public double ConcentrationNu { get; set; }
    public double? ConcentrationK { get; set; }
    public string ConcentrationParameterSource { get; set; } = "";

    // Temperature: the acquisition temperature (or a manual one) corrected to a reference temperature.
    public bool UseAcquisitionTemperature { get; set; } = true;
    public bool CorrectTemperature { get; set; }
    public double ReferenceTemperatureK { get; set; } = 298.15;
    public double ManualTemperatureK { get; set; } = 298.15;

    // Report presentation of averaged maps.
    public double SignalThresholdFactor { get; set; } = 1;
    public string AverageReportHash { get; set; } = "";
    public string PresentationRevision { get; set; } = "";

    public string ProjectRoot { get; set; } = "";
    public string OutputRoot { get; set; } = "";
    public string MatlabExecutable { get; set; } = "";
}

/// <summary>A recorded fRef correction bound to the internal standards it was measured on.</summary>
public sealed class ReferenceFactorCorrection
{
    public double Factor { get; set; } = 1;
    /// <summary>SHA-256 of the recorded correction rule (standards, window and fit that produced the factor).</summary>
    public string RuleSha256 { get; set; } = "";
}
