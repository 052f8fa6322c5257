using System.Text.Json.Serialization;

namespace PelbeTor.Core;

// Data of the separate flow/convection workflow. Every record here is written to disk as JSON
// (convection_audit.json, control_diffusion.json, the project file), so the shapes are plain
// positional records that round-trip through System.Text.Json. Records holding fit values allow
// NaN/Infinity as named literals: a failed or undefined fit is stored as such, and default JSON
// options would refuse to write it.

/// <summary>
/// What a convection diagnosis is computed from: one acquisition root, the analysis settings and
/// every ramp (one SampleConfiguration per ramp) of the same preparation. The request key
/// (ConvectionDataService.Key) is derived from all of it, so any change makes a saved audit historical.
/// </summary>
public sealed record FlowInput(string DataRoot, AnalysisSettings Settings, SampleConfiguration[] Samples, double HalfWidthPpm, FlowEncodingReview? Encoding)
{
    /// <summary>Independent scale/covariance controls imported by the user; empty means none.</summary>
    public FlowObservationControl[] Controls { get; init; } = [];
    /// <summary>Names how the attenuations were extracted; null is the standard integrated window.</summary>
    public string? MeasuredExtractionProtocol { get; init; }
}

/// <summary>
/// Reviewed first gradient moments of the actual sequence, as filled in from the template written
/// by ConvectionWindow (reviewDisclaimer, enteredBy, confirmed, experiments).
/// </summary>
public sealed record FlowEncodingReview(string ReviewDisclaimer, string EnteredBy, bool Confirmed, FlowEncodingMoment[] Experiments)
{
    /// <summary>Who reviewed it and on what basis; shown next to the diagnosis.</summary>
    public string Source => $"{EnteredBy} · {ReviewDisclaimer}" + (Confirmed ? "" : " · NOT CONFIRMED");

    /// <summary>A moment counts only when the review is confirmed and both observed values are finite.</summary>
    public bool Verifies(int experimentNumber) => Confirmed && Experiments.Any(e => e.ExperimentNumber == experimentNumber
        && e.ObsAttenuation is { } a && double.IsFinite(a) && e.ObsDelta is { } d && double.IsFinite(d));
}

public sealed record FlowEncodingMoment(int ExperimentNumber, double? ObsAttenuation, double? ObsDelta);

/// <summary>One original file read for a study, with its SHA-256 so a saved review can prove its data are unchanged.</summary>
public sealed record FlowSourceFile(string Path, string Sha256, long Length);

/// <summary>The attenuation data read for a request (ConvectionDataService.Read).</summary>
public sealed record FlowStudy(FlowInput Request, string ConfigurationKey, FlowSignal[] Signals, FlowSourceFile[] Files);

/// <summary>One signal (sample peak or internal standard) with its attenuation per ramp.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowSignal(string Label, double Ppm, bool IsReference, FlowRamp[] Ramps);

/// <summary>
/// One ramp of one signal: the scaled b values (10⁹ s/m², so D comes out in 10⁻⁹ m²/s) and the
/// normalised complex echo. Imaginary is null when only magnitude/real data exist.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowRamp(string Id, string ExperimentExpression, double DeltaMs, double[] BScaled, double[] Real, double[]? Imaginary,
    double[] Magnitude, double Noise, bool NoiseVerified, string NoiseReview, bool MomentVerified);

/// <summary>A saved convection diagnosis of a study.</summary>
public sealed record FlowAudit(string Schema, DateTimeOffset CreatedUtc, FlowStudy Study, FlowDiagnosis[] Diagnoses, string[] Warnings, string AssistantSummary)
{
    /// <summary>The schema this version writes; older audits load as historical.</summary>
    public const string CurrentSchema = "resinatonce.flow.v6";
}

/// <summary>The diagnosis of one signal across all ramps.</summary>
public sealed record FlowDiagnosis(FlowSignal Input, string DState, string PreferredModel, string[] Reasons, FlowDetection? Detection,
    FlowRampDiagnostic[] Ramps, FlowModelFit[] Models, FlowNoFlowComparison? NoFlow, FlowComplexReview? ComplexReview);

/// <summary>
/// The detection verdict. State is one of no_detectable_convection, convection_supported or
/// inconclusive; NullModel is the no-flow explanation the verdict was tested against.
/// </summary>
public sealed record FlowDetection(string State, string NullModel, string[] Evidence)
{
    public bool NoCorrectionIndicated => State == "no_detectable_convection";
}

/// <summary>Per-ramp single-exponential checks (the rows of the ramps grid).</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowRampDiagnostic(string Ramp, double DeltaMs, double DReal, double DMagnitude, double DProcessed, double R2Real,
    int NegativeEchoes, double PhaseRangeDegrees, double MinimumReal, double Noise);

/// <summary>
/// One joint model over all ramps. Prediction[i] is the real echo predicted for Input.Ramps[i].
/// DModelSpread is the relative difference of this model's D from the diffusion-only D.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowModelFit(string Model, double D, double Rmse, double ComplexRmse, double ResidualCorrelation, bool Converged, bool AtBoundary,
    double LeaveOutSpread, double ExtractionSensitivity, double PhaseSensitivity, double CalibrationSensitivity, FlowLeaveOut[] LeaveOut,
    bool ResidualOk, bool Excluded, double DModelSpread, double[][] Prediction);

/// <summary>The fit refitted with one complete ramp held out, and its error on that ramp.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowLeaveOut(string Ramp, double D, double HeldRmse);

/// <summary>The common nonnegative distribution (no-flow null model) shared by every ramp.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowNoFlowComparison(string Protocol, FlowDistributionFit Fit, double GridRmse, FlowLambdaFold[] LeaveOut);

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowDistributionFit(double Lambda, double Rmse, double[] Diffusion, double[] Weights, double[][] Prediction);

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowLambdaFold(string Ramp, double Lambda, double HeldRmse);

/// <summary>Joint complex (real + imaginary) review of the flow models, with its D profile.</summary>
public sealed record FlowComplexReview(string PreferredModel, ComplexFlowFit[] Models, FlowProfilePoint[] Profile, string[] Limits);

/// <summary>A complex flow model; predictions are indexed like the signal's ramps.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record ComplexFlowFit(string Model, double Objective, ComplexFold[] Folds, double[][] RealPrediction, double[][] ImaginaryPrediction);

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record ComplexFold(string Ramp, double D, double ShapeRmse, double AbsoluteRmse, bool Converged);

/// <summary>The preferred model's objective with D held fixed.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowProfilePoint(double D, double Objective, bool Converged);

/// <summary>A conditional inversion of one signal under one reviewed flow model.</summary>
public sealed record FlowInversionRequest(string Signal, string Model, double MinD, double MaxD, int Bins, string Note);

/// <summary>Where a conditional revision was written.</summary>
public sealed record FlowInversionExport(string Directory, string ReportPath);

/// <summary>A measured S(b, a) grid: echoes over diffusion weighting b and first gradient moment a.</summary>
public sealed record FlowGridInput(string Signal, string Source, double[] B, double[] FirstMoment, double[][] Real, double[][]? Imaginary, double Noise, bool Reviewed);

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowGridReview(string Verdict, double D, double Velocity, double Rmse, string[] Limits);

/// <summary>A figure drawn by the window and exported as SVG.</summary>
public sealed record FlowFigure(string Title, string Note, string XTitle, string YTitle, FlowFigureSeries[] Series);

/// <summary>One series; Color is a #RRGGBB string.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowFigureSeries(string Label, double[] X, double[] Y, string Color, bool Dashed, bool Points, bool Line);
