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
