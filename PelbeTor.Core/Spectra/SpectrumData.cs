using System.IO;
namespace PelbeTor.Core;

/// <summary>One processed 1D spectrum (pdata/N/1r) of one experiment.</summary>
public sealed class SpectrumData
{
    public int ExperimentNumber { get; init; }
    public string SourcePath { get; init; } = "";
    public double[] Ppm { get; init; } = [];
    /// <summary>Stored integer-scaled 1r values; multiply by <see cref="ProcessedIntensityScale"/> (2^NC_PROC) for absolute intensity.</summary>
    public double[] Intensity { get; init; } = [];
    public double ProcessedIntensityScale { get; init; } = 1;
}

/// <summary>Thrown when the acquisitions of a folder form more than one candidate gradient train, so no ramp can be chosen without the user.</summary>
public sealed class AmbiguousAcquisitionTrainException(string message) : InvalidOperationException(message);

public enum SpectrumMarkerRole { Peak, Reference, DosyAttenuationPreview }

public enum SpectrumMarkerStatus { Candidate, Accepted, Deleted }

/// <summary>
/// A point marked on the processed spectrum, with enough of its origin (process number, workset,
/// reference mode, noise at creation) to tell later whether it still belongs to the same processing.
/// </summary>
public sealed record SpectrumMarker
{
    public SpectrumMarkerRole DisplayRole { get; init; }
    public SpectrumMarkerStatus Status { get; init; }
    /// <summary>Shift shown to the user (after referencing), ppm.</summary>
    public double DisplayPpm { get; init; }
    /// <summary>Reference shift in effect when the marker was created, ppm.</summary>
    public double ReferencePpm { get; init; }
    public ReferenceMode ReferenceModeAtCreation { get; init; }
    /// <summary>0-based point of the original (uncropped) spectrum.</summary>
    public int OriginalPointIndex { get; init; }
    /// <summary>Id of what created it (for attenuation previews, the report line index as three digits).</summary>
    public string SourceId { get; init; } = "";
    public int SourceProcessNumber { get; init; }
    public string ProcessingWorksetId { get; init; } = "";
    /// <summary>Why it exists, e.g. "user-created-review-point".</summary>
    public string ReasonCode { get; init; } = "";
    public double AbsoluteNoise { get; init; } = double.NaN;
    public double? SignalThreshold { get; init; }
    /// <summary>5th and 95th percentiles of the signal at the point, as recorded at creation.</summary>
    public double P5 { get; init; } = double.NaN;
    public double P95 { get; init; } = double.NaN;
}

/// <summary>A named complex processing block (rows = acquisitions, columns = spectral points).</summary>
public sealed record ProcessingBlock(string Name, System.Numerics.Complex[,]? Data);
