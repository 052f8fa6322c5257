namespace PelbeTor.Core;

/// <summary>
/// The tables and reviews of one finished calculation as read back from its output folder
/// (see <see cref="ResultLoader"/>). Tables missing from an older result are empty, never null.
/// </summary>
public sealed class ResultBundle
{
    public string OutputDirectory { get; set; } = "";
    public CsvTable Summary { get; set; } = ResultTables.Empty;
    public CsvTable SampleSummary { get; set; } = ResultTables.Empty;
    public CsvTable Calibration { get; set; } = ResultTables.Empty;
    public CsvTable References { get; set; } = ResultTables.Empty;
    public CsvTable Temperatures { get; set; } = ResultTables.Empty;
    public CsvTable Attenuations { get; set; } = ResultTables.Empty;
    public CsvTable Distributions { get; set; } = ResultTables.Empty;
    public CsvTable InversionDiagnostics { get; set; } = ResultTables.Empty;
    public CsvTable AlphaSearch { get; set; } = ResultTables.Empty;
    public CsvTable Components { get; set; } = ResultTables.Empty;
    public CsvTable ComponentDistributions { get; set; } = ResultTables.Empty;
    public CsvTable ComponentDiagnostics { get; set; } = ResultTables.Empty;
    public CsvTable TransformedData { get; set; } = ResultTables.Empty;
    public MolecularResultSummary Molecular { get; set; } = new();
    public AutomaticConvectionRecord? AutomaticConvection { get; set; }
    public DistributionContractSet? DistributionContracts { get; set; }
    public ForwardNoiseReview? ForwardNoiseReview { get; set; }
}

/// <summary>Signals of a result that carry a molecular (Mw) estimate.</summary>
public sealed class MolecularResultSummary
{
    public List<string> Signals { get; set; } = new();
}

/// <summary>The automatic convection assessment saved beside a result.</summary>
public sealed record AutomaticConvectionRecord(AutomaticConvectionAssessment Assessment);

/// <summary>How the saved distributions were binned and weighted, and what of their source could not be verified.</summary>
public sealed class DistributionContractSet
{
    /// <summary>"complete" or "partial" (older results whose metadata were only partly captured).</summary>
    public string CaptureStatus { get; set; } = "complete";
    /// <summary>Product of the D-axis factors (reference × temperature × concentration) the distributions carry.</summary>
    public double TotalFactor { get; set; } = double.NaN;
    public List<string> MetadataLimitations { get; set; } = new();
    public List<string> SourceVerificationLimitations { get; set; } = new();

    public string DescribeSourceVerificationLimitations(string language)
        => SourceVerificationLimitations.Count == 0
            ? (language == "es" ? "Fuentes verificadas." : "Sources verified.")
            : (language == "es" ? "Fuentes no verificadas: " : "Unverified sources: ") + string.Join(" ", SourceVerificationLimitations);
}

/// <summary>Per-signal record of the forward model and noise used by the inversion.</summary>
public sealed class ForwardNoiseReview
{
    public List<ForwardNoiseReviewEntry> Entries { get; set; } = new();
}

public sealed class ForwardNoiseReviewEntry
{
    public int SourcePeakNumber { get; set; }
    public ForwardDiagnosticsRecord ForwardDiagnostics { get; set; } = new();
    public ForwardModelRecord ForwardModel { get; set; } = new();
}

public sealed class ForwardDiagnosticsRecord
{
    public double ResidualRms { get; set; } = double.NaN;
    public double NoiseSigma { get; set; } = double.NaN;

    public string Describe(string language) => language == "es"
        ? FormattableString.Invariant($"Residuo RMS {ResidualRms:G4} · ruido σ {NoiseSigma:G4}")
        : FormattableString.Invariant($"RMS residual {ResidualRms:G4} · noise σ {NoiseSigma:G4}");
}

public sealed class ForwardModelRecord
{
    public string Kind { get; set; } = "";
    public AcquisitionAuditRecord? AcquisitionAudit { get; set; }
}

public sealed class AcquisitionAuditRecord
{
    public string PulseProgram { get; set; } = "";
    public double BigDeltaSeconds { get; set; }
    public double LittleDeltaSeconds { get; set; }

    public string Describe(string language) => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"{PulseProgram} · Δ={BigDeltaSeconds * 1e3:0.###} ms · δ={LittleDeltaSeconds * 1e3:0.###} ms");
}

internal static class ResultTables
{
    public static CsvTable Empty => new([], []);
}
