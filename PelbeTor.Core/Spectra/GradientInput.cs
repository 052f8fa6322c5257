using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>One explicitly entered encoding value: experiment number and its gradient or b value in <see cref="GradientInput.Unit"/>.</summary>
public sealed record GradientInputPoint(int ExperimentNumber, double Value);

/// <summary>Effective encoding the user entered for a ramp (gradient amplitudes or b values), with its source.</summary>
public sealed class GradientInput
{
    /// <summary>The calibration profile's absolute input mode the values were entered in ("bValues" or a gradient mode).</summary>
    public string Mode { get; set; } = "";
    public string Unit { get; set; } = "";
    public string DataRoot { get; set; } = "";
    public string Source { get; set; } = "";
    public GradientInputPoint[] Points { get; set; } = [];
    public DateTimeOffset ConfirmedUtc { get; set; }

    /// <summary>Reads "experiment;value" lines (invariant decimal point); blank lines are skipped.</summary>
    public static GradientInputPoint[] Parse(string text)
    {
        var points = new List<GradientInputPoint>();
        foreach (var (line, index) in text.Split('\n').Select((l, i) => (l.Trim(), i + 1)))
        {
            if (line.Length == 0) continue;
            var parts = line.Split(';');
            if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                throw new FormatException(UiText.L($"Línea {index}: se espera «experimento;valor».", $"Line {index}: 'experiment;value' expected."));
            points.Add(new(number, value));
        }
        if (points.Count == 0) throw new FormatException(UiText.L("No hay valores.", "No values."));
        if (points.Select(p => p.ExperimentNumber).Distinct().Count() != points.Count) throw new FormatException(UiText.L("Un experimento aparece dos veces.", "An experiment appears twice."));
        return [.. points];
    }

    /// <summary>
    /// b values (s/m²) of the given acquisitions, in their order, after checking the input was
    /// entered for this data folder, in the profile's mode, with exactly one value per acquisition
    /// of a pulse program and nucleus the profile covers.
    /// </summary>
    public double[] ValidateAndGetB(CalibrationProfile profile, SampleConfiguration sample, IReadOnlyList<NumericExperimentInfo> acquisitions)
    {
        if (!profile.UsesExplicitInputs) throw new InvalidDataException(UiText.L("El perfil no usa valores explícitos por experimento.", "The profile does not take explicit per-experiment values."));
        if (Mode != profile.AbsoluteInputMode) throw new InvalidDataException(UiText.L("Los valores se introdujeron en otro modo del perfil.", "The values were entered in another profile mode."));
        if (!string.Equals(Normal(DataRoot), Normal(sample.DataRoot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.L("Los valores pertenecen a otra carpeta de datos.", "The values belong to another data folder."));
        if (acquisitions.Count == 0) throw new InvalidDataException(UiText.L("No hay adquisiciones.", "No acquisitions."));
        foreach (var a in acquisitions) profile.ValidateAcquisition(a);
        var byNumber = Points.ToDictionary(p => p.ExperimentNumber);
        if (Points.Length != acquisitions.Count || acquisitions.Any(a => !byNumber.ContainsKey(a.Number)))
            throw new InvalidDataException(UiText.L("Debe haber exactamente un valor por experimento de la rampa.", "There must be exactly one value per experiment of the ramp."));
        var values = acquisitions.Select(a => byNumber[a.Number].Value).ToArray();
        if (values.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException(UiText.L("Los valores deben ser finitos y no negativos.", "Values must be finite and non-negative."));
        var b = Mode == "bValues"
            ? values.Select(v => v * (Unit switch
            {
                "s/m²" => 1,
                "s/mm²" => 1e6,
                _ => throw new InvalidDataException(UiText.L($"Unidad de b desconocida: {Unit}", $"Unknown b unit: {Unit}"))
            })).ToArray()
            : GradientListToB(profile, acquisitions, DiffusionInversion.EncodingPhysics.GradientToSi(values, Unit));
        if (b.Distinct().Count() < 2) throw new InvalidDataException(UiText.L("La rampa necesita al menos dos valores de b distintos.", "The ramp needs at least two distinct b values."));
        return b;
    }

    static string Normal(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>b from explicit gradient amplitudes (T/m): needs the profile's waveform and sequence timing integral.</summary>
    static double[] GradientListToB(CalibrationProfile profile, IReadOnlyList<NumericExperimentInfo> acquisitions, double[] gradientsTPerM)
    {
        if (gradientsTPerM.Length != acquisitions.Count) throw new InvalidDataException(UiText.L("Debe haber un gradiente por experimento.", "There must be one gradient per experiment."));
        double gamma = profile.GammaRadPerSecondTesla;
        // b_i = γ²·G_i²·H_i: each acquisition's own timing integral, through the one helper Resolve uses.
        return acquisitions.Select((a, i) => gamma * gamma * gradientsTPerM[i] * gradientsTPerM[i] * NativeCalibration.TimingIntegral(profile, a)).ToArray();
    }
}
