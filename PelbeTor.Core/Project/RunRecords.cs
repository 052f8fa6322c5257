namespace PelbeTor.Core;

/// <summary>One calculation of one ramp: identity, state and where its outputs and hashes live (saved as run.json).</summary>
public sealed class RunRecord
{
    public Guid RunId { get; set; }
    public string ProjectName { get; set; } = "";
    public string SampleName { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedUtc { get; set; }
    /// <summary>"Pendiente", "Completado", "Error", "Cancelado", "No ejecutado"… (Spanish codes are what saved runs hold).</summary>
    public string Status { get; set; } = "Pendiente";
    public string? Error { get; set; }
    public string OutputDirectory { get; set; } = "";
    /// <summary>Folder of the project the run belongs to (the batch folder for batch runs).</summary>
    public string ProjectDirectory { get; set; } = "";
    /// <summary>SHA-256 of the job.json written for the run; 64 hex characters once the job exists.</summary>
    public string ConfigurationSha256 { get; set; } = "";
    /// <summary>SHA-256 of the input manifest of the original files.</summary>
    public string InputManifestSha256 { get; set; } = "";
}

/// <summary>One line of an audit trail (JSON Lines): who changed what, when, for which run.</summary>
public sealed class AuditEvent
{
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    public Guid ProjectId { get; set; }
    public Guid? RunId { get; set; }
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
    public string User { get; set; } = Environment.UserName;
    public string Machine { get; set; } = Environment.MachineName;
}

/// <summary>The frozen input of one calculation (job.json): what is read and how, independent of the editor.</summary>
public sealed class AnalysisJob
{
    public Guid RunId { get; set; }
    public string ProjectName { get; set; } = "";
    public string SampleName { get; set; } = "";
    public string RawDataRoot { get; set; } = "";
    public int[] ExperimentNumbers { get; set; } = [];
    public int ProcessNumber { get; set; } = 1;
    public string OutputDirectory { get; set; } = "";
    public AnalysisSettings Settings { get; set; } = new();
    public GradientInput? GradientInput { get; set; }
    public AnalysisJobPeak[] Peaks { get; set; } = [];
    public AnalysisJobReference[] References { get; set; } = [];
    public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; set; }
    public NoInternalReferenceResult? NoInternalReferenceDecision { get; set; }
    public double SoluteMassMg { get; set; }
    public double SolventMassMg { get; set; }
}

public sealed class AnalysisJobPeak
{
    public string Label { get; set; } = "";
    public int Index { get; set; }
    public double Ppm { get; set; }
}

public sealed class AnalysisJobReference
{
    public string Label { get; set; } = "";
    public int Index { get; set; }
    public double Ppm { get; set; }
    public double RadiusAngstrom { get; set; }
    public bool IsPrimary { get; set; }
    public ReferenceReview? Review { get; set; }
    public ReferenceExtractionSpec? Extraction { get; set; }
}

/// <summary>The original files one calculation read, each with size and SHA-256 (relative to <see cref="RawDataRoot"/>).</summary>
public sealed class DatasetManifest
{
    public string RawDataRoot { get; set; } = "";
    public int[] Experiments { get; set; } = [];
    public int ProcessNumber { get; set; } = 1;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<DatasetFile> Files { get; set; } = new();
}

public sealed class DatasetFile
{
    /// <summary>Path under the data root with '/' separators, so manifests compare across machines.</summary>
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
