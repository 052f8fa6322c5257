using System.IO;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// What discovery knows about one Bruker experiment folder: its number, gradient level and the
/// acquisition parameters that must stay constant along a ramp. Built from 002's
/// <c>AcquisitionDiscovery</c>; nothing here is read from the spectrum itself.
/// </summary>
public sealed class NumericExperimentInfo
{
    public int Number { get; init; }
    /// <summary>Same as <see cref="Number"/>; spectra name it ExperimentNumber.</summary>
    [JsonIgnore] public int ExperimentNumber => Number;
    /// <summary>Full path of the experiment folder (the one holding acqus).</summary>
    public string Directory { get; init; } = "";
    public int ProcessNumber { get; init; } = 1;
    public bool HasProcessedSpectrum { get; init; }
    /// <summary>GPZ level of the gradient channel in percent, when the channel is known.</summary>
    public double? GradientPercent { get; init; }
    public int? GradientIndex { get; init; }
    public string PulseProgram { get; init; } = "";
    public string ObservedNucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    /// <summary>The acquisition title (pdata/N/title or acqus TITLE), as the operator wrote it.</summary>
    public string Title { get; init; } = "";
    public double? ReceiverGain { get; init; }
    public double? ScanCount { get; init; }
    public double? TemperatureK { get; init; }
    public double? DiffusionTimeS { get; init; }
    public double? GradientDurationS { get; init; }
    /// <summary>Length of the gradient pulse parameter itself (e.g. P30), µs, before any bipolar factor; NaN when
    /// unknown (the preflight treats non-finite as "?", and NaN still groups under Distinct).</summary>
    public double PulseMicroseconds { get; init; } = double.NaN;
    /// <summary>002's acquisition signature with the gradient level blanked: equal signatures can belong to one ramp.</summary>
    public string Signature { get; init; } = "";
    /// <summary>Id of the physical series 002 grouped this experiment into ("" when it stands alone).</summary>
    public string SeriesId { get; init; } = "";
    public string[] SeriesAmbiguities { get; init; } = [];
    public string[] Warnings { get; init; } = [];
    /// <summary>The acquisition itself; some callers read the parameters through this name.</summary>
    [JsonIgnore] public NumericExperimentInfo Info => this;
}
