using System.IO;
using DiffusionInversion;
using System.Globalization;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Reads Bruker experiment folders through 002 (<c>Bruker</c>, <c>Jcamp</c>, <c>AcquisitionDiscovery</c>).</summary>
public sealed class BrukerSpectrumService
{
    /// <summary>Loads pdata/<paramref name="processNumber"/>/1r of experiment <paramref name="experiment"/> under <paramref name="dataRoot"/>.</summary>
    public SpectrumData Load(string dataRoot, int experiment, int processNumber)
    {
        string folder = Path.Combine(dataRoot, experiment.ToString(CultureInfo.InvariantCulture));
        var spectrum = Bruker.ReadProcessed(folder, processNumber, "1r");
        // 002 restores NC_PROC; the stored values and their scale are kept apart so callers can
        // check the scale is finite and positive before they trust absolute amplitudes.
        double scale = Math.Pow(2, spectrum.Processing.Number("NC_PROC", 0));
        var intensity = new double[spectrum.Ppm.Length];
        for (int i = 0; i < intensity.Length; i++) intensity[i] = spectrum.Data[0, i] / scale;
        return new SpectrumData { ExperimentNumber = experiment, SourcePath = folder, Ppm = spectrum.Ppm, Intensity = intensity, ProcessedIntensityScale = scale };
    }

    /// <summary>
    /// Every numbered experiment folder under <paramref name="dataRoot"/>, ordered by number.
    /// Gradient channel and timing come from 002's pulse-program rules.
    /// </summary>
    public NumericExperimentInfo[] Discover(string dataRoot, int processNumber, IEnumerable<CalibrationProfile>? profiles = null)
    {
        if (!System.IO.Directory.Exists(dataRoot)) throw new DirectoryNotFoundException(UiText.L($"No existe la carpeta de datos: {dataRoot}", $"Data folder not found: {dataRoot}"));
        var discovery = AcquisitionDiscovery.Discover(dataRoot);
        var series = discovery.Groups.SelectMany(g => g.Paths.Select(p => (Path: p, Group: g)))
            .ToDictionary(x => x.Path, x => x.Group, StringComparer.Ordinal);
        var found = new List<NumericExperimentInfo>();
        foreach (var e in discovery.Experiments)
        {
            if (!int.TryParse(e.Expno, NumberStyles.None, CultureInfo.InvariantCulture, out int number)) continue;
            var acqus = Jcamp.Read(Path.Combine(e.Path, "acqus"), true);
            var group = series.GetValueOrDefault(e.Path);
            // 002 records the timing mapping it resolved as [delay, pulse, factor] in the signature.
            double? pulse = null;
            using (var signature = JsonDocument.Parse(e.Signature))
                if (signature.RootElement.TryGetProperty("timing", out var timing) && timing.ValueKind == JsonValueKind.Array && timing.GetArrayLength() == 3 && timing[1].ValueKind == JsonValueKind.Number)
                    pulse = Finite(acqus.AtNumber("P", timing[1].GetInt32()));
            found.Add(new NumericExperimentInfo
            {
                Number = number, Directory = e.Path, ProcessNumber = processNumber,
                HasProcessedSpectrum = File.Exists(Path.Combine(e.Path, "pdata", processNumber.ToString(CultureInfo.InvariantCulture), "1r")),
                GradientPercent = e.Gradient, GradientIndex = e.GradientIndex, PulseProgram = e.PulseProgram,
                ObservedNucleus = acqus.Text("NUC1").Trim(), Solvent = acqus.Text("SOLVENT").Trim(), Title = Title(e.Path, processNumber),
                ReceiverGain = Finite(acqus.Number("RG")), ScanCount = Finite(acqus.Number("NS")), TemperatureK = e.TemperatureK,
                DiffusionTimeS = e.DiffusionTimeS, GradientDurationS = e.GradientDurationS, PulseMicroseconds = pulse ?? double.NaN, Signature = e.Signature,
                SeriesId = group?.Id ?? "", SeriesAmbiguities = group?.Ambiguities ?? [], Warnings = e.Warnings
            });
        }
        return [.. found.OrderBy(e => e.Number)];
    }

    static double? Finite(double value) => double.IsFinite(value) ? value : null;

    // The operator's pdata/N/title, else the acqus ##TITLE line (002's reader keeps only ##$ parameters).
    static string Title(string experiment, int processNumber)
    {
        var title = Path.Combine(experiment, "pdata", processNumber.ToString(CultureInfo.InvariantCulture), "title");
        if (File.Exists(title) && File.ReadAllText(title, System.Text.Encoding.Latin1).Trim() is { Length: > 0 } text) return text;
        var acqus = File.ReadAllLines(Path.Combine(experiment, "acqus"), System.Text.Encoding.Latin1).FirstOrDefault(l => l.StartsWith("##TITLE=", StringComparison.Ordinal));
        return acqus is null ? "" : acqus["##TITLE=".Length..].Trim();
    }

    /// <summary>What this reader can supply to map intelligence (spectral composite edges).</summary>
    public BrukerReaderCapabilities Capabilities() => new();
}

/// <summary>Capabilities of the Bruker reader handed to map intelligence; its fields are defined by that consumer.</summary>
public sealed record BrukerReaderCapabilities;
