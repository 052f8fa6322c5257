/*
 * Reads each ramp's Bruker acquisitions and turns every wanted peak or standard into a per-ramp
 * complex attenuation. Each attenuation is normalised to the echo at the ramp's smallest b, with a
 * noise level scaled the same way. Read walks the ramps in order. ReadAcquisitions discovers
 * experiments, cached per root and process number, requires a single Δ and derives b. Selection
 * finds each ramp's own position for a signal chosen from the first sample. Every file read is
 * hashed into the study, so later steps can verify the data are unchanged.
 */
using System.Numerics;
using DiffusionInversion;

namespace PelbeTor.Core;

public static partial class ConvectionDataService
{
    // The noise inspector (FlowNoiseWindow) diagnoses the last quarter of the receiver FID; the
    // read uses the same window so the two never disagree.
    const double NoiseWindowStart = 0.75;

    /// <summary>One ramp as read from disk: its acquisitions (expression order), b (10⁹ s/m²), Δ and δ (s).</summary>
    internal sealed record RampAcquisition(SampleConfiguration Sample, NumericExperimentInfo[] Acquisitions, double[] BScaled, double DeltaS, double? PulseS);

    /// <summary>Extracts the per-ramp complex attenuation of every enabled peak and standard.</summary>
    public static FlowStudy Read(FlowInput input, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Samples is not { Length: > 0 }) throw new InvalidDataException(UiText.L("No hay rampas que leer.", "There are no ramps to read."));
        // The negated test rejects NaN as well as zero and negative widths.
        if (!(input.HalfWidthPpm > 0) || !double.IsFinite(input.HalfWidthPpm)) throw new ArgumentOutOfRangeException(nameof(input), UiText.L("La semianchura de ventana debe ser positiva.", "The window half-width must be positive."));
        var first = input.Samples[0];
        // The wanted signals come from the first sample only; signal k keeps index k in ramps and
        // in the returned signals.
        var wanted = first.Peaks.Where(p => p.Enabled && !p.IsReference).Select(p => (p.Label, p.Ppm, IsReference: false))
            .Concat(first.References.Where(r => r.Enabled).Select(r => (r.Label, r.Ppm, IsReference: true))).ToArray();
        if (wanted.Length == 0) throw new InvalidDataException(UiText.L("Seleccione al menos una señal o referencia.", "Select at least one signal or standard."));
        var files = new List<FlowSourceFile>();
        var ramps = wanted.Select(_ => new List<FlowRamp>()).ToArray();
        // Shared across ramps, so a data root is discovered once per process number however many
        // ramps use it.
        var discovered = new Dictionary<string, NumericExperimentInfo[]>(StringComparer.OrdinalIgnoreCase);
        for (int r = 0; r < input.Samples.Length; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sample = input.Samples[r];
            progress?.Report(UiText.L($"Leyendo rampa {r + 1}/{input.Samples.Length} ({sample.ExperimentExpression})", $"Reading ramp {r + 1}/{input.Samples.Length} ({sample.ExperimentExpression})"));
            var ramp = ReadAcquisitions(input, sample, discovered);
            var spectra = ramp.Acquisitions.Select(a =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var raw = Bruker.ReadRaw(a.Directory);
                var processed = Processing.ProcessRaw(raw);
                // Only the first row of the processed data is used as the spectrum.
                var row = Enumerable.Range(0, processed.Ppm.Length).Select(j => processed.Data[0, j]).ToArray();
                // The noise comes from the receiver FID, not from the processed spectrum.
                var noise = FlowNoise.Estimate(FlowNoiseInspection.ReadReceiverFid(a.Directory), NoiseWindowStart);
                string pdata = Path.Combine(a.Directory, "pdata", sample.ProcessNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The raw file is "fid" when present and "ser" otherwise; only files that exist
                // are recorded, and duplicates are removed after all ramps.
                foreach (var f in new[] { Path.Combine(a.Directory, "acqus"), Path.Combine(a.Directory, File.Exists(Path.Combine(a.Directory, "fid")) ? "fid" : "ser"), Path.Combine(pdata, "procs"), Path.Combine(pdata, "1r") })
                    if (File.Exists(f)) files.Add(Source(f));
                return (Ppm: processed.Ppm, Row: row, Noise: noise);
            }).ToArray();
            // The reference echo is the first acquisition with the minimum b, when several share
            // it.
            int smallest = Array.IndexOf(ramp.BScaled, ramp.BScaled.Min());
            // The flag is true only when an encoding is given and it verifies every acquisition
            // number of the ramp.
            bool moments = ramp.Acquisitions.All(a => input.Encoding?.Verifies(a.Number) == true);
            for (int k = 0; k < wanted.Length; k++)
            {
                // The window is centred on this ramp's own selection, which may sit slightly off
                // the first sample's ppm.
                var own = Selection(sample, wanted[k].Ppm, wanted[k].IsReference, input.HalfWidthPpm);
                var windows = new double[,] { { own - input.HalfWidthPpm, own + input.HalfWidthPpm } };
                var s = new Complex[spectra.Length]; var scaled = new double[spectra.Length];
                for (int e = 0; e < spectra.Length; e++)
                {
                    var (ppm, row, noise) = spectra[e];
                    var data = new double[2, row.Length];
                    // The complex row is split into two channels so one integration yields both
                    // the real and the imaginary window sums.
                    for (int j = 0; j < row.Length; j++) { data[0, j] = row[j].Real; data[1, j] = row[j].Imaginary; }
                    var integrals = Processing.Integrate(data, ppm, windows);
                    s[e] = new Complex(integrals.Y[0, 0], integrals.Y[1, 0]);
                    // The unscaled transform adds N complex FID points, so each spectral point of
                    // one channel carries σ·√N and the weighted window sum σ·√N·√Σw². N is the
                    // transformed length (not TD, which counts both channels).
                    double sumW2 = Enumerable.Range(0, row.Length).Sum(j => integrals.Weights[0, j] * integrals.Weights[0, j]);
                    // Example: σ 2, N 16384 (√N = 128) and Σw² 4 give 2·128·2 = 512.
                    scaled[e] = noise.Sigma * Math.Sqrt(row.Length) * Math.Sqrt(sumW2);
                }
                var s0 = s[smallest];
                // A zero reference echo would make every normalised value infinite or NaN, so the
                // ramp is refused.
                if (s0.Magnitude <= 0) throw new InvalidDataException(UiText.L($"Sin señal en {own:0.####} ppm (rampa {r + 1}).", $"No signal at {own:0.####} ppm (ramp {r + 1})."));
                // Complex division makes the reference echo exactly 1+0i, so every echo's phase is
                // relative to it.
                var echo = s.Select(v => v / s0).ToArray();
                var review = spectra.Select((x, e) => $"exp {ramp.Acquisitions[e].Number}: {x.Noise.Evidence}").ToArray();
                // Ramps are named R1, R2 and so on by read order, Δ is stored in ms, and the noise
                // is the median of the scaled σ divided by |s0|. The ramp counts as passing only
                // when every acquisition's noise check passed.
                ramps[k].Add(new FlowRamp("R" + (r + 1), sample.ExperimentExpression, ramp.DeltaS * 1000, ramp.BScaled,
                    echo.Select(v => v.Real).ToArray(), echo.Select(v => v.Imaginary).ToArray(), echo.Select(v => v.Magnitude).ToArray(),
                    Median(scaled.Select(v => v / s0.Magnitude)), spectra.All(x => x.Noise.Passed), string.Join(" | ", review), moments));
            }
        }
        var signals = wanted.Select((w, k) => new FlowSignal(w.Label, w.Ppm, w.IsReference, ramps[k].ToArray())).ToArray();
        // Paths are deduplicated case-insensitively, keeping the first record of each.
        var sources = files.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        if (sources.Length == 0) throw new InvalidDataException(UiText.L("No se leyó ningún archivo.", "No file was read."));
        return new FlowStudy(input, Key(input), signals, sources);
    }

    /// <summary>The ramp's acquisitions (one Δ), b in 10⁹ s/m² and its timing.</summary>
    internal static RampAcquisition ReadAcquisitions(FlowInput input, SampleConfiguration sample, Dictionary<string, NumericExperimentInfo[]> discovered)
    {
        // A sample's own data root overrides the input's.
        var root = string.IsNullOrWhiteSpace(sample.DataRoot) ? input.DataRoot : sample.DataRoot;
        if (!discovered.TryGetValue(root + "|" + sample.ProcessNumber, out var all))
            discovered[root + "|" + sample.ProcessNumber] = all = new BrukerSpectrumService().Discover(root, sample.ProcessNumber);
        var acquisitions = RampDetector.ValidateRange(sample, all);
        var deltas = acquisitions.Select(a => a.DiffusionTimeS).Distinct().ToArray();
        // The list pattern requires exactly one distinct Δ, and the negated test also refuses
        // zero, negative or NaN values.
        if (deltas is not [{ } delta] || !(delta > 0))
            throw new InvalidDataException(UiText.L($"La rampa {sample.ExperimentExpression} no tiene un único Δ conocido.", $"Ramp {sample.ExperimentExpression} has no single known Δ."));
        var profile = input.Settings.CustomCalibration;
        // Both branches give b scaled by 1e9 and are divided back at the return. With gradient 50
        // % and coefficient 0.5, the second branch ends at 0.25/0.5 = 0.5.
        double[] b = profile?.UsesExplicitInputs == true
            ? (sample.GradientInput ?? throw new InvalidDataException(UiText.L("El perfil necesita los valores confirmados de la rampa.", "The profile needs the ramp's confirmed values."))).ValidateAndGetB(profile, sample, acquisitions)
            : acquisitions.Select(a => Math.Pow(a.GradientPercent!.Value / 100, 2) / NativeCalibration.Resolve(input.Settings, a).Coefficient * 1e9).ToArray();
        var pulses = acquisitions.Select(a => a.GradientDurationS).Distinct().ToArray();
        // δ is kept only when every acquisition shares one non-negative duration; otherwise it is
        // null.
        return new RampAcquisition(sample, acquisitions, b.Select(v => v / 1e9).ToArray(), delta, pulses is [{ } p] && p >= 0 ? p : null);
    }

    /// <summary>The ramp's own selection of the same kind nearest to ppm within the half-width (selections move per sample).</summary>
    static double Selection(SampleConfiguration sample, double ppm, bool reference, double halfWidth)
    {
        IEnumerable<PeakSelection> candidates = reference ? sample.References.Where(r => r.Enabled) : sample.Peaks.Where(p => p.Enabled && !p.IsReference);
        // Only candidates within the half-width count; the nearest wins, and the stable ordering
        // gives ties to the first in list order.
        return candidates.Where(p => Math.Abs(p.Ppm - ppm) <= halfWidth).OrderBy(p => Math.Abs(p.Ppm - ppm)).FirstOrDefault()?.Ppm
               ?? throw new InvalidDataException(UiText.L($"La rampa {sample.ExperimentExpression} no tiene selección cerca de {ppm:0.####} ppm.", $"Ramp {sample.ExperimentExpression} has no selection near {ppm:0.####} ppm."));
    }

    internal static double Median(IEnumerable<double> values)
    {
        // Non-finite values are dropped before sorting.
        var v = values.Where(double.IsFinite).Order().ToArray();
        // An odd count takes the middle value and an even count averages the two middle ones, e.g.
        // 1, 3, 5, 7 gives 4; no finite values gives NaN.
        return v.Length == 0 ? double.NaN : v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2;
    }
}
