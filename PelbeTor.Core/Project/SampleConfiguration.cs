using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// One ramp of one resin: where its Bruker data live, which experiments form the ramp, the signals
/// and internal standards selected on it, its weighings and the detection-profile options copied
/// onto it. Mutable because the editor works on it in place; copies go through AnalysisRunner.Clone.
/// </summary>
public sealed class SampleConfiguration
{
    public string DataRoot { get; set; } = "";
    /// <summary>Experiment numbers in the user's syntax ("10-24", "10,12,14"), parsed by ExperimentExpression.</summary>
    public string ExperimentExpression { get; set; } = "";
    public int ProcessNumber { get; set; } = 1;
    /// <summary>False leaves the ramp in the batch but out of quality checks and runs.</summary>
    public bool Enabled { get; set; } = true;
    public int PreviewExperiment { get; set; }
    public int RampNumber { get; set; }
    public int RampCount { get; set; }
    public double? D20Milliseconds { get; set; }
    public double? MinimumGradientPercent { get; set; }
    public double? MaximumGradientPercent { get; set; }
    public GradientInput? GradientInput { get; set; }

    public List<PeakSelection> Peaks { get; set; } = new();
    public List<ReferenceSelection> References { get; set; } = new();
    public ReferenceExtractionSpec? ReferenceExtraction { get; set; }
    /// <summary>SHA-256 of the reference evidence this ramp was prepared with (same hash ⇒ same evidence).</summary>
    public string? EvidenceSha256 { get; set; }
    public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; set; }
    public NoInternalReferenceResult? NoInternalReferenceDecision { get; set; }
    /// <summary>Reference label → why that standard could not be assigned on this ramp.</summary>
    public Dictionary<string, string> ReferenceAssignmentErrors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Non-empty when copying selections from another ramp was ambiguous; blocks calculation until reviewed.</summary>
    public string SelectionMappingError { get; set; } = "";
    /// <summary>Labels of selections that arrived by transfer from another ramp rather than by direct review.</summary>
    public List<string> SelectionTransfers { get; set; } = new();

    /// <summary>True when this ramp carries anything a reference check can read: an enabled standard or a stored extraction.</summary>
    [JsonIgnore]
    public bool HasReferenceData => References.Any(r => r.Enabled) || ReferenceExtraction is not null;

    // Weighings. The total is derived so that solute + solvent = total always holds.
    public double SoluteMassMg { get; set; }
    public double SolventMassMg { get; set; }
    [JsonIgnore]
    public double TotalMassMg { get => SoluteMassMg + SolventMassMg; set => SolventMassMg = value - SoluteMassMg; }
    public string PreparationTitle { get; set; } = "";
    public string PreparationSource { get; set; } = "";
    /// <summary>"manual", "ramp-title", "suggested-title" or "confirmed".</summary>
    public string PreparationSourceKind { get; set; } = "";
    public string PreparationNote { get; set; } = "";
    public List<PreparationObservation> PreparationObservations { get; set; } = new();
    public bool PreparationRequiresReview { get; set; } = true;
    public DateTimeOffset? PreparationConfirmedUtc { get; set; }
    public Guid? PreparationConfirmationBatchId { get; set; }
    /// <summary>Acquisition titles of the ramp that name a different preparation; kept so the review shows the disagreement.</summary>
    public List<string> PreparationConflictingTitles { get; set; } = new();
    /// <summary>"Calculado" once the weighings were used in a finished calculation.</summary>
    public string PreparationState { get; set; } = "";
    /// <summary>Identity of the ramp's preparation (data root, experiments, masses), used to skip the source itself in batch checks.</summary>
    public string PreparationSignature { get; set; } = "";

    // Options copied from the applied detection profile (CalibrationProfile) so the ramp keeps them.
    public string? CalibrationProtocolSourceHash { get; set; }
    public bool ShowNegativeAreas { get; set; }
    public double MinimumProbability { get; set; }
    public string? NoiseCriterion { get; set; }
    public string? ProcessingFlow { get; set; }
    public string? OperatingMethod { get; set; }
    public bool PreciseMethod { get; set; }
    public bool UseMatchingReferenceOnly { get; set; }
    public double ReferenceMaximumResidual { get; set; }
    public int ReferenceMaximumDeviationCount { get; set; }
    public double ReferenceMinimumScale { get; set; }
    public double ReferenceMaximumScale { get; set; }
    public string? ReferenceNotFoundBehavior { get; set; }
    public bool RequireReferenceAgreement { get; set; }
    public double ReferenceMaximumInterquartileRange { get; set; }
    public string? SignalAlgorithm { get; set; }
    public double MinimumCoverage { get; set; }
    public bool UseSeriesReference { get; set; }
    public string? PhaseCorrection { get; set; }
    public int ZeroFillFTLevel { get; set; }
    public bool Excision { get; set; }
    public double ExcisionCoefficient { get; set; }
    public bool ShowMultiplicities { get; set; }
    public double MultiplicityChemShift { get; set; }
    public double MultiplicityJ { get; set; }
    public bool SEArea { get; set; }
    public bool SURE { get; set; }
    public bool OTAS { get; set; }
    public bool S_OTAS { get; set; }
    public double RangeOfAnalysisPercentage { get; set; }
    public string? ReferenceCheckMode { get; set; }
    public string? ReferenceFactorModel { get; set; }
    public string? ChemicalComposition { get; set; }
    public double MaximumSplitRelativeError { get; set; }
    public bool CalculateConfidenceIntervals { get; set; }
    public double MinimumTotalProbability { get; set; }
    public double MinimumNoiseFreeProbability { get; set; }
    public double MinimumTotalSmallSignalProbability { get; set; }
    public double MinimumNoiseFreeSmallSignalProbability { get; set; }
    public double SmallSignalRatio { get; set; }
    public int MinimumPeakPicksPerSplit { get; set; }
    public double ChemicalShiftOffsetPPM { get; set; }
    public int FilterPoints { get; set; }
    public bool EnableAssignmentMode { get; set; }
    public bool ProcessSingleConfirmedSplit { get; set; }
    public double MultipletMaximumJ { get; set; }
    public bool ExtractPeakSNRsResult { get; set; }
    public bool ExtractPeakPositionProbabilityResult { get; set; }
    public bool ExtractCompleteSplitRecallResult { get; set; }
    public bool ExtractSplitMisassignmentProbabilityResult { get; set; }
    public bool ExtractSplitRelativeErrorResult { get; set; }
    public bool ExtractPeakConfidenceIntervalsResult { get; set; }
    public bool ExtractShortListedSplitsResult { get; set; }
    public bool ExtractInvalidSplitIssuesResult { get; set; }
    public bool ExtractPreliminarySplitImpactResult { get; set; }
    public bool ExtractAssignmentGridResult { get; set; }
    public bool ExtractMinimumSNRResult { get; set; }
    public bool ExtractReferenceCenterShiftResult { get; set; }
    public bool ExtractNoiseNormalizedSplitResult { get; set; }
    public bool ExtractReferenceFactorsResult { get; set; }
    public bool ExtractFittingErrorResult { get; set; }
    public bool ExtractPeakPicksPerSplitResult { get; set; }
    public bool ExtractSmallSignalColumnsResult { get; set; }
}

/// <summary>Weighings read from one experiment's title.</summary>
public sealed record PreparationObservation(int Experiment, string Title, double SoluteMassMg, double SolventMassMg);
