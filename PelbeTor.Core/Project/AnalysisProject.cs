using System.IO;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// The saved unit of work: the edited ramp (<see cref="Sample"/>) with its settings, the batch of
/// ramps, the runs and every scientific review, decision and archive attached to the project.
/// Persisted by <see cref="ProjectStore"/> as JSON (schema <see cref="CurrentSchema"/>).
/// </summary>
public sealed class AnalysisProject
{
    public const string CurrentSchema = "resinatonce.project.v7";

    public string Schema { get; set; } = CurrentSchema;
    public Guid ProjectId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string SampleName { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Where the project was last saved or loaded; null for a project never saved. Not persisted:
    /// it describes the file, not the content, so copies (clones, run snapshots) start without one.
    /// </summary>
    [JsonIgnore]
    public string? ProjectFilePath { get; set; }
    /// <summary>Identity of the editing session that prepared batch targets, so stale preparations are recognised.</summary>
    public string SessionSignature { get; set; } = Guid.NewGuid().ToString("N");

    public SampleConfiguration Sample { get; set; } = new();
    public AnalysisSettings Settings { get; set; } = new();
    public List<BatchSample> Samples { get; set; } = new();
    public List<RunRecord> Runs { get; set; } = new();
    public string? LastBatchDirectory { get; set; }

    public Guid? ActiveControlMolecularRunId { get; set; }
    public History.CalibrationMolecularOrigin? ControlMolecularOrigin { get; set; }
    public List<ControlDiffusionLink> ControlDiffusionResults { get; set; } = new();
    public List<FlowReviewRecord> ConvectionReviews { get; set; } = new();
    /// <summary>Average-report key → hash of the captured report, so frozen averages are recognised later.</summary>
    public Dictionary<string, string> CapturedAverageReports { get; set; } = new(StringComparer.Ordinal);
    public List<FamilyMapCalibrationRevision>? FamilyMapRevisions { get; set; }
    public List<ProbeLibraryRevision>? ProbeLibraryRevisions { get; set; }
    public List<ReferenceInputHash>? ReferenceSourceArchives { get; set; }
    public List<ScientificExchangeReference> ScientificExchanges { get; set; } = new();
    public List<ScientificReviewRecord> ScientificReviews { get; set; } = new();
    public List<ScientificReviewApplication> ScientificReviewApplications { get; set; } = new();
    /// <summary>Convection screening captured with a report, when it was screened.</summary>
    public FlowConclusion[]? FlowScreening { get; set; }

    /// <summary>
    /// A snapshot may feed a report only when it is of the current schema, has an identity and
    /// names readable experiments of one data folder.
    /// </summary>
    public bool ValidateScientificSnapshot()
    {
        if (Schema != CurrentSchema || ProjectId == Guid.Empty || string.IsNullOrWhiteSpace(Sample.DataRoot)) return false;
        try { return ExperimentExpression.Parse(Sample.ExperimentExpression).Length > 0; }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidDataException) { return false; }
    }

    /// <summary>Review points the user or a screen placed on the processed spectrum (attenuation previews among them).</summary>
    public List<SpectrumMarker> SpectrumMarkers { get; set; } = new();
    /// <summary>The processed spectra file the display and the reports were computed from.</summary>
    public string SpectraFilePath { get; set; } = "";
    /// <summary>The saved project file, under the name the spectrum checks use; null for a project never saved.</summary>
    [JsonIgnore]
    public string? FilePath => ProjectFilePath;
    /// <summary>The edited ramp's experiment numbers, in the order the expression lists them.</summary>
    [JsonIgnore]
    public int[] Acquisition => ExperimentExpression.Parse(Sample.ExperimentExpression);
    /// <summary>Complex processing blocks kept in memory for the open session (2D arrays do not go to JSON).</summary>
    [JsonIgnore]
    public List<ProcessingBlock> Blocks { get; set; } = new();

    /// <summary>
    /// The identity (path and SHA-256) of a spectra file as it now stands on disk; null when the file is
    /// gone, so a report whose source vanished is never taken as still matching.
    /// </summary>
    public DosySpectrumReference? DisplayIdentityOrDisk(string path) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : new(path, TraceabilityService.ComputeFileSha256(path));

    /// <summary>Access to the original measured files of the edited ramp (never persisted).</summary>
    [JsonIgnore]
    public ProjectDataBroker Broker => new(this);
}

/// <summary>Reads the original files behind a project's edited ramp, for fingerprints taken at decision time.</summary>
public sealed class ProjectDataBroker(AnalysisProject project)
{
    public Task<DatasetManifest> ManifestAsync(CancellationToken ct)
        => new TraceabilityService().CreateInputManifestAsync(project.Sample.DataRoot,
            ExperimentExpression.Parse(project.Sample.ExperimentExpression), project.Sample.ProcessNumber, ct);
}
