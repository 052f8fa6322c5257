using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Entry points shared by every calculation path: deep copies, the pre-flight check of a project,
/// the frozen job of a run and the re-check that its original files did not change.
/// </summary>
public static class AnalysisRunner
{
    /// <summary>
    /// Deep copy through JSON (JsonDefaults), by the runtime type so derived types survive. Only what
    /// is serialized is copied: that is deliberate, a copy carries exactly what a saved file would.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static T Clone<T>(T value)
    {
        if (value is null) return default!;
        var type = value.GetType();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, type, JsonDefaults.Options);
        return (T)JsonSerializer.Deserialize(bytes, type, JsonDefaults.Options)!;
    }

    /// <summary>Throws (InvalidOperationException) when the edited ramp cannot be calculated as it stands.</summary>
    public static void Validate(AnalysisProject project, bool requireDistinctPeaks = false)
    {
        var sample = project.Sample;
        var settings = project.Settings;
        if (string.IsNullOrWhiteSpace(sample.DataRoot) || !Directory.Exists(sample.DataRoot))
            throw new InvalidOperationException(UiText.L("La carpeta de datos no existe.", "The data folder does not exist."));
        try { ExperimentExpression.Parse(sample.ExperimentExpression); }
        catch (FormatException exception) { throw new InvalidOperationException(UiText.L("Revise los experimentos de la rampa: ", "Check the ramp's experiments: ") + exception.Message, exception); }
        if (sample.ProcessNumber < 1)
            throw new InvalidOperationException(UiText.L("El número de procesado debe ser positivo.", "The processing number must be positive."));
        if (!string.IsNullOrWhiteSpace(sample.SelectionMappingError))
            throw new InvalidOperationException(UiText.L("Revise la asignación de señales: ", "Review the signal assignment: ") + sample.SelectionMappingError);
        var peaks = sample.Peaks.Where(p => p.Enabled).ToArray();
        if (peaks.Length == 0)
            throw new InvalidOperationException(UiText.L("Seleccione al menos una señal.", "Select at least one signal."));
        if (requireDistinctPeaks && peaks.GroupBy(p => p.SpectrumIndex).Any(g => g.Count() > 1))
            throw new InvalidOperationException(UiText.L("Hay señales repetidas en el mismo punto del espectro.", "Several signals sit on the same spectrum point."));
        if (settings.GridSize < 2)
            throw new InvalidOperationException(UiText.L("La rejilla necesita al menos dos puntos.", "The grid needs at least two points."));
        if (settings.InversionAxisMode == "kernel"
                ? !(settings.MinimumKernelCoefficient > 0 && settings.MaximumKernelCoefficient > settings.MinimumKernelCoefficient)
                : !(settings.MinimumDiffusion > 0 && settings.MaximumDiffusion > settings.MinimumDiffusion))
            throw new InvalidOperationException(UiText.L("El intervalo de la rejilla no es válido (mínimo positivo y menor que el máximo).", "The grid range is invalid (positive minimum below the maximum)."));
    }

    /// <summary>The frozen input of <paramref name="run"/>: enabled signals and standards, settings and encoding, copied.</summary>
    public static AnalysisJob CreateJob(AnalysisProject project, RunRecord run)
    {
        var sample = project.Sample;
        return new AnalysisJob
        {
            RunId = run.RunId,
            ProjectName = project.Name,
            SampleName = project.SampleName,
            RawDataRoot = sample.DataRoot,
            ExperimentNumbers = ExperimentExpression.Parse(sample.ExperimentExpression),
            ProcessNumber = sample.ProcessNumber,
            OutputDirectory = run.OutputDirectory,
            Settings = Clone(project.Settings),
            GradientInput = Clone(sample.GradientInput),
            Peaks = sample.Peaks.Where(p => p.Enabled)
                .Select(p => new AnalysisJobPeak { Label = p.Label, Index = p.SpectrumIndex, Ppm = p.Ppm }).ToArray(),
            References = sample.References.Where(r => r.Enabled)
                .Select(r => new AnalysisJobReference
                {
                    Label = r.Label, Index = r.SpectrumIndex, Ppm = r.Ppm, RadiusAngstrom = r.KnownRadiusAngstrom,
                    IsPrimary = r.IsPrimary, Review = Clone(r.Review), Extraction = Clone(r.Extraction),
                }).ToArray(),
            ReferenceFactorTransfer = Clone(sample.ReferenceFactorTransfer),
            NoInternalReferenceDecision = Clone(sample.NoInternalReferenceDecision),
            SoluteMassMg = sample.SoluteMassMg,
            SolventMassMg = sample.SolventMassMg,
        };
    }

    /// <summary>Throws InvalidDataException when the job's original files no longer match the manifest taken for it.</summary>
    public static async Task VerifyInputUnchangedAsync(AnalysisJob job, DatasetManifest manifest, CancellationToken ct = default)
    {
        var current = await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct).ConfigureAwait(false);
        if (TraceabilityService.ContentFingerprint(current) != TraceabilityService.ContentFingerprint(manifest))
            throw new InvalidDataException("The original input files changed after the run was calculated.");
    }

    /// <summary>Scans the ramp of <paramref name="sample"/> for internal standards (the radius is applied by the propagation that reads the scan).</summary>
    public static ReferenceScan ScanReferences(SampleConfiguration sample, IEnumerable<CalibrationProfile>? profiles, double radius, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return InternalReferenceRecognition.Scan(sample, profiles, null);
    }

    /// <summary>Recomputes the DOSY/MwOSY map of a reported run with the settings the report is compatible with.</summary>
    /// <remarks>
    /// Always the native engine with TRAIn per bin on the run's own D range, grid spacing, termFac and
    /// support: only the native engine keeps accepted calibrations exact.
    /// </remarks>
    public static Task<DosyMapResult> CreateCompatibleMapAsync(AnalysisProject project, IProgress<string>? progress, CancellationToken ct)
    {
        var settings = project.Settings;
        var options = new DosyOptions
        {
            Engine = "native",
            Algorithm = "train-per-bin",
            MinimumD = settings.MinimumDiffusion,
            MaximumD = settings.MaximumDiffusion,
            TermFac = settings.TrainTerminationFactor,
            TrainGridSpacing = settings.GridSpacing,
            SupportPolicy = Clone(settings.SupportPolicy),
            AutomaticSupport = Clone(settings.AutomaticSupport),
        };
        options.Validate();
        return new DosyService().RunAsync(Clone(project), options, DosyService.LocateCore(settings.ProjectRoot), progress, ct);
    }
}

/// <summary>Round-trips a ramp configuration through its persisted form, to prove it survives a save before it is used.</summary>
public static class AnalysisSnapshotBuilder
{
    public static string Serialize(SampleConfiguration configuration) => JsonSerializer.Serialize(configuration, JsonDefaults.Options);

    public static SampleConfiguration Deserialize(string json)
        => JsonSerializer.Deserialize<SampleConfiguration>(json, JsonDefaults.Options) ?? throw new InvalidDataException("Empty configuration snapshot.");
}
