using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>One file a reference result was computed from, with the SHA-256 of its bytes (hex).</summary>
public sealed record ReferenceInputHash(string Path, string Sha256);

/// <summary>SHA-256 helpers shared by the reference records.</summary>
internal static class ReferenceHashing
{
    // The same hex spelling as the archive service (Convert.ToHexString), so hashes written by
    // either side compare equal.
    public static string File(string path) => Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(path)));

    public static string Json<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options)));
}

/// <summary>
/// The window-mean attenuation that Prime and the reference assistant share: the signed mean of the
/// original Bruker points within ±half-width of the centre, one value per acquisition, fitted to a
/// single exponential through 002's <c>Calibration.Fit</c>.
/// </summary>
public static class SharedReferenceAttenuation
{
    /// <summary>
    /// Hashes acqus and the processed spectrum (pdata/N/1r and procs) of every experiment, so a later
    /// <see cref="VerifyInputs"/> proves the evidence still describes the bytes on disk.
    /// </summary>
    public static ReferenceInputHash[] CaptureRawInputs(string dataRoot, int[] experiments, int processNumber, CancellationToken cancellationToken = default)
    {
        if (experiments.Length == 0) throw new InvalidDataException(ReferenceText.Pick("La rampa no tiene experimentos.", "The ramp has no experiments."));
        var hashes = new List<ReferenceInputHash>();
        foreach (var experiment in experiments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = System.IO.Path.Combine(dataRoot, experiment.ToString(CultureInfo.InvariantCulture));
            var pdata = System.IO.Path.Combine(folder, "pdata", processNumber.ToString(CultureInfo.InvariantCulture));
            foreach (var file in new[] { System.IO.Path.Combine(folder, "acqus"), System.IO.Path.Combine(pdata, "procs"), System.IO.Path.Combine(pdata, "1r") })
            {
                var full = System.IO.Path.GetFullPath(file);
                if (!File.Exists(full)) throw new FileNotFoundException(ReferenceText.Pick($"Falta un archivo original: {full}", $"An original file is missing: {full}"), full);
                hashes.Add(new ReferenceInputHash(full, ReferenceHashing.File(full)));
            }
        }
        return hashes.ToArray();
    }

    /// <summary>Re-hashes every recorded file; a missing or changed file, or an empty record, fails.</summary>
    public static void VerifyInputs(IEnumerable<ReferenceInputHash> inputs, CancellationToken cancellationToken = default)
    {
        var list = inputs?.ToArray() ?? throw new ArgumentNullException(nameof(inputs));
        // An empty record proves nothing, so it is refused rather than passed.
        if (list.Length == 0) throw new InvalidDataException(ReferenceText.Pick("No hay huellas de entrada registradas.", "No input fingerprints are recorded."));
        foreach (var input in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(input.Path) || !File.Exists(input.Path))
                throw new InvalidDataException(ReferenceText.Pick($"Falta un archivo de entrada: {input.Path}", $"An input file is missing: {input.Path}"));
            if (!ReferenceHashing.File(input.Path).Equals(input.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(ReferenceText.Pick($"El archivo cambió desde que se registró: {input.Path}", $"The file changed since it was recorded: {input.Path}"));
        }
    }

    /// <summary>
    /// Signed window means of every acquisition, without fitting: the documentary series the point
    /// review shows, negative values included.
    /// </summary>
    public static ReferenceAttenuationReviewData Inspect(ReferenceExtractionSpec specification, IReadOnlyList<SpectrumData> spectra, double[] bValues, ReferenceInputHash[] inputs, CancellationToken cancellationToken = default)
    {
        specification.Validate();
        if (spectra.Count == 0 || spectra.Count != bValues.Length)
            throw new InvalidDataException(ReferenceText.Pick("Cada adquisición necesita su espectro y su b.", "Each acquisition needs its spectrum and its b."));
        var signals = new double[spectra.Count];
        var points = new int[spectra.Count];
        for (int i = 0; i < spectra.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (signals[i], points[i]) = WindowMean(spectra[i], specification);
        }
        return new ReferenceAttenuationReviewData
        {
            Spec = specification,
            Experiments = spectra.Select(s => s.ExperimentNumber).ToArray(),
            BValues = bValues.ToArray(),
            Signals = signals,
            WindowPoints = points,
            Inputs = inputs.ToArray()
        };
    }

    /// <summary>
    /// Fits the declared window: all levels, the automatic admissible prefix, or the confirmed
    /// manual mask. A selection that fails its guards throws <see cref="ReferencePointSelectionException"/>
    /// carrying the full evidence; an unselected fit that fails throws InvalidOperationException.
    /// </summary>
    public static ReferenceExtractionEvidence Fit(ReferenceExtractionSpec specification, IReadOnlyList<SpectrumData> spectra, double[] bValues, ReferenceInputHash[] inputs)
    {
        var data = Inspect(specification, spectra, bValues, inputs);
        var policy = specification.ManualSelection?.Evidence.Policy ?? specification.PointSelection ?? new ReferencePointSelectionPolicy();
        bool[] used;
        if (specification.ManualSelection is { } manual)
        {
            manual.Validate();
            // A manual mask belongs to these exact observations; any other ramp or order is refused.
            if (!manual.Evidence.Experiments.SequenceEqual(data.Experiments))
                throw new InvalidOperationException(ReferenceText.Pick("La selección manual pertenece a otras adquisiciones.", "The manual selection belongs to other acquisitions."));
            used = manual.Evidence.Used.ToArray();
        }
        else if (specification.PointSelection is not null) used = ReferenceManualPointSelection.AdmissiblePrefix(data, policy);
        else used = Enumerable.Repeat(true, data.Signals.Length).ToArray();

        var full = ReferenceManualPointSelection.FitRows(data, Enumerable.Repeat(true, data.Signals.Length).ToArray());
        var selected = ReferenceManualPointSelection.FitRows(data, used);
        var guards = ReferenceManualPointSelection.Guards(data, used, selected, policy);
        var selection = specification.PointSelection is null ? null : new ReferencePointSelectionEvidence
        {
            Policy = policy,
            Experiments = data.Experiments,
            Used = used,
            Exclusions = ReferenceManualPointSelection.ExclusionReasons(data, used),
            FullFit = full,
            SelectedFit = selected,
            Accepted = guards.Length == 0,
            Findings = guards
        };
        if (guards.Length > 0)
        {
            var message = string.Join(" ", guards);
            if (selection is not null) throw new ReferencePointSelectionException(message, selection);
            throw new InvalidOperationException(message);
        }
        return new ReferenceExtractionEvidence
        {
            Spec = specification,
            Experiments = data.Experiments,
            BValues = data.BValues,
            Signals = data.Signals,
            Used = used,
            MeasuredD = selected!.DiffusionE9,
            DStandardError = selected.StandardErrorE9,
            R2 = selected.R2,
            Amplitude = selected.Amplitude,
            PointSelection = selection,
            ManualSelection = specification.ManualSelection,
            Inputs = inputs.ToArray()
        };
    }

    /// <summary>Signed mean of the stored points inside the window, in absolute intensity units.</summary>
    internal static (double Mean, int Points) WindowMean(SpectrumData spectrum, ReferenceExtractionSpec spec)
    {
        double sum = 0; int n = 0;
        for (int i = 0; i < spectrum.Ppm.Length; i++)
            if (Math.Abs(spectrum.Ppm[i] - spec.CenterPpm) <= spec.HalfWidthPpm) { sum += spectrum.Intensity[i] * spectrum.ProcessedIntensityScale; n++; }
        if (n == 0) throw new InvalidDataException(ReferenceText.Pick($"La ventana no contiene puntos del espectro {spectrum.ExperimentNumber}.", $"The window holds no points of spectrum {spectrum.ExperimentNumber}."));
        return (sum / n, n);
    }
}

/// <summary>Every acquisition of one declared window, read from the original points, before any fit.</summary>
public sealed record ReferenceAttenuationReviewData
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    /// <summary>b per acquisition in s/m².</summary>
    public double[] BValues { get; init; } = [];
    /// <summary>Signed window mean per acquisition; negative values are kept.</summary>
    public double[] Signals { get; init; } = [];
    public int[] WindowPoints { get; init; } = [];
    public ReferenceInputHash[] Inputs { get; init; } = [];
}

/// <summary>One mono-exponential fit of window means; D in 10⁻⁹ m²/s as the reports print it.</summary>
public sealed record ReferenceWindowFit
{
    public int Count { get; init; }
    public double DiffusionE9 { get; init; }
    public double StandardErrorE9 { get; init; }
    public double Amplitude { get; init; }
    public double R2 { get; init; }
    /// <summary>1 − exp(−range(b)·D): the decay the retained levels actually cover.</summary>
    public double AttenuationFraction { get; init; }
    public string[] Warnings { get; init; } = [];
}

/// <summary>The accepted evidence of one reference window (what a native run stores per reference).</summary>
public sealed record ReferenceExtractionEvidence
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    public double[] BValues { get; init; } = [];
    public double[] Signals { get; init; } = [];
    public bool[] Used { get; init; } = [];
    /// <summary>Measured D of the reference, 10⁻⁹ m²/s.</summary>
    public double MeasuredD { get; init; }
    public double DStandardError { get; init; }
    public double R2 { get; init; }
    public double Amplitude { get; init; }
    public ReferencePointSelectionEvidence? PointSelection { get; init; }
    public ReferenceManualSelectionDecision? ManualSelection { get; init; }
    public ReferenceInputHash[] Inputs { get; init; } = [];

    /// <summary>Structural check of stored evidence: one row per acquisition and a finite positive D.</summary>
    public void Validate()
    {
        Spec.Validate();
        int n = Experiments.Length;
        if (n == 0 || BValues.Length != n || Signals.Length != n || Used.Length != n || Experiments.Distinct().Count() != n)
            throw new InvalidDataException(ReferenceText.Pick("La evidencia de referencia está incompleta.", "The reference evidence is incomplete."));
        if (!double.IsFinite(MeasuredD) || MeasuredD <= 0 || !double.IsFinite(DStandardError) || DStandardError < 0 || !double.IsFinite(R2))
            throw new InvalidDataException(ReferenceText.Pick("La evidencia de referencia no tiene una D finita y positiva.", "The reference evidence lacks a finite positive D."));
        ManualSelection?.Validate();
    }
}

/// <summary>A point selection failed its guards; the full evidence travels with it so nothing is lost.</summary>
public sealed class ReferencePointSelectionException(string message, ReferencePointSelectionEvidence selection) : InvalidOperationException(message)
{
    public ReferencePointSelectionEvidence Selection { get; } = selection;
}
