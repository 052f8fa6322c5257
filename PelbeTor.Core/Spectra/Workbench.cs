using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Local spectral coordinates linked to a workbench signal: the ppm window and every acquisition's signed values on it.</summary>
public sealed record WorkbenchSpectralRegion(double[] Ppm, double[][] Spectra, string SourceSha256, string Note)
{
    public void Validate()
    {
        if (Ppm.Length < 2 || Spectra.Length == 0 || Spectra.Any(s => s.Length != Ppm.Length)
            || Ppm.Concat(Spectra.SelectMany(s => s)).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException(UiText.L("La región espectral enlazada es incoherente.", "The linked spectral region is inconsistent."));
    }
}

/// <summary>
/// One attenuation curve handed to the workbench: b values (s/m²), signed intensities in acquisition
/// order, the reference and temperature factors applied to D, and where it came from.
/// </summary>
public sealed record WorkbenchSignal(double[] BSi, double[] Intensity, double ReferenceFactor, double TemperatureFactor,
    double? TemperatureK, double? ViscosityPaS, string Provenance, double? Ppm)
{
    public ForwardObservationModel? ObservationModel { get; init; }
    public WorkbenchSpectralRegion? SpectralRegion { get; init; }

    /// <summary>Rejects a curve that could not be fitted honestly (mismatched lengths, non-finite values, no b spread).</summary>
    public void Validate()
    {
        if (BSi.Length < 2 || BSi.Length != Intensity.Length || BSi.Concat(Intensity).Any(v => !double.IsFinite(v)) || BSi.Any(b => b < 0) || BSi.Distinct().Count() < 2)
            throw new InvalidDataException(UiText.L("La señal no tiene b e intensidades coherentes.", "The signal lacks consistent b values and intensities."));
        if (!(ReferenceFactor > 0) || !double.IsFinite(ReferenceFactor) || !(TemperatureFactor > 0) || !double.IsFinite(TemperatureFactor) || Ppm is { } ppm && !double.IsFinite(ppm))
            throw new InvalidDataException(UiText.L("Factores de referencia o temperatura no válidos.", "Invalid reference or temperature factors."));
        if (TemperatureK is { } t && !(t > 0) || ViscosityPaS is { } v && !(v > 0))
            throw new InvalidDataException(UiText.L("Temperatura o viscosidad no válidas.", "Invalid temperature or viscosity."));
        if (SpectralRegion is { } region)
        {
            region.Validate();
            if (region.Spectra.Length != BSi.Length) throw new InvalidDataException(UiText.L("La región enlazada no tiene una fila por adquisición.", "The linked region lacks one row per acquisition."));
        }
    }
}

/// <summary>Forward model of how the map's observations were produced, with the observed column it describes.</summary>
public sealed record ForwardObservationModel
{
    /// <summary>The model the map was inverted with: I(b) = Σ w_i·exp(−b·D_i), b in s/m², D in 10⁻⁹ m²/s.</summary>
    public string Kernel { get; init; } = "exp(-b*D)";
    public double[] BValuesSi { get; init; } = [];
    public double[] MeasuredD { get; init; } = [];
    /// <summary>The observed column this model describes; empty for the map-wide model.</summary>
    public double[] Observed { get; init; } = [];

    public ForwardObservationModel WithObserved(double[] observed)
    {
        if (observed.Length != BValuesSi.Length) throw new InvalidDataException(UiText.L("La columna observada no tiene un valor por b.", "The observed column lacks one value per b."));
        return this with { Observed = observed.ToArray() };
    }
}

/// <summary>The subject a review refers to (a peak or reference selection), as serialised in the review.</summary>
public sealed record SignalSelection(string Id, string Label, double Ppm, int SpectrumIndex);

public static class SignalDataExchange
{
    /// <summary>A deep, detached copy of the signal, so a later edit of the live one can be detected.</summary>
    public static WorkbenchSignal Snapshot(WorkbenchSignal signal) =>
        JsonSerializer.Deserialize<WorkbenchSignal>(JsonSerializer.Serialize(signal, WorkbenchExchange.Options), WorkbenchExchange.Options)
        ?? throw new InvalidDataException("Signal snapshot failed.");
}

public static class WorkbenchExchange
{
    internal static readonly JsonSerializerOptions Options = new() { IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>Structural equality of two exchanged values: same serialised content, member by member.</summary>
    public static bool DeepEquals<T>(T first, T second) =>
        JsonSerializer.Serialize(first, Options) == JsonSerializer.Serialize(second, Options);
}
