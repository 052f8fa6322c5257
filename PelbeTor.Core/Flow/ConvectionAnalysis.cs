/*
 * Diagnoses convection in diffusion-weighted echo data. Analyze reads each sample's acquisitions
 * and a half-width re-read, then runs Diagnose on every signal, paired by index with its
 * half-width twin. Diagnose turns each ramp into fit points through Points, checks
 * single-exponential decays ramp by ramp, and fits each model of FlowFitting.Models through
 * FitModel and Predict. It then scores residuals, held-out ramps and how much D moves under phase,
 * calibration and extraction changes. With two or more ramps CommonDistribution supplies a shared
 * no-flow null, and with imaginary data ComplexReview scores the models on real and imaginary
 * residuals together; the Δ trend and these comparisons set the detection state, preferred model
 * and D estimability.
 */
using System.Globalization;
using System.Numerics;
using DiffusionInversion;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public static partial class ConvectionDataService
{
    // Perturbations of the sensitivity checks: a ±5° phase error, a 5 % error in b and half the
    // integration width.
    const double PhaseStepDegrees = 5, CalibrationStep = 1.05;
    /// <summary>
    /// Regularisation strengths tried by CommonDistribution: the eleven powers 10^-10, 10^-9 …
    /// 10^0.
    /// </summary>
    static readonly double[] Lambdas = Enumerable.Range(-10, 11).Select(k => Math.Pow(10, k)).ToArray();

    /// <summary>One ramp of one signal ready to fit: its echoes as points and its first moments.</summary>
    sealed record RampData(FlowRamp Ramp, FlowPoint[] Points);

    /// <summary>A model fitted over a set of ramps: D and v per ramp (equal when joint), and what the fit reports.</summary>
    sealed record ModelState(string Model, double D, double V, double[] RampD, double[] RampV, bool Converged, bool AtBoundary);

    /// <summary>Fits the diffusion-only, flow and common-distribution models to every signal of the study.</summary>
    public static FlowAudit Analyze(FlowStudy study, bool joint, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(study);
        var request = study.Request;
        if (study.Signals.Length == 0) throw new InvalidDataException(UiText.L("El estudio no tiene señales.", "The study has no signals."));
        var warnings = new List<string>();
        var discovered = new Dictionary<string, NumericExperimentInfo[]>(StringComparer.OrdinalIgnoreCase);
        // The discovered dictionary is shared across all samples, so experiment listings found
        // while reading one sample are reused for the next, case-insensitively by key.
        var acquisitions = request.Samples.Select(s => ReadAcquisitions(request, s, discovered)).ToArray();
        if (acquisitions.Any(a => a.PulseS is null))
            warnings.Add(UiText.L("δ desconocido en alguna rampa: los momentos se calculan con δ ≪ Δ.", "δ unknown on some ramp: moments computed with δ ≪ Δ."));
        if (request.Encoding is null)
            warnings.Add(UiText.L("Sin momentos revisados: el primer momento se deriva de b, Δ y δ.", "No reviewed moments: the first moment is derived from b, Δ and δ."));
        progress?.Report(UiText.L("Releyendo a media anchura (sensibilidad de extracción)", "Re-reading at half width (extraction sensitivity)"));
        // Signals of the half-width re-read are later matched to study.Signals purely by position,
        // so both reads must yield signals in the same order.
        var half = Read(request with { HalfWidthPpm = request.HalfWidthPpm / 2 }, null, cancellationToken);
        var diagnoses = study.Signals.Select((signal, index) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(UiText.L($"Diagnosticando {signal.Label} ({index + 1}/{study.Signals.Length})", $"Diagnosing {signal.Label} ({index + 1}/{study.Signals.Length})"));
            // Cancellation is checked once per signal here and again inside Diagnose before each
            // model fit.
            return Diagnose(study, signal, half.Signals[index], acquisitions, joint, cancellationToken);
        }).ToArray();
        var conclusions = diagnoses.Select(FlowConclusion.From).ToArray();
        // The summary is the overview line followed by one line per signal conclusion, in signal
        // order.
        var summary = FlowConclusion.Overview(conclusions, UiText.Language) + "\n" + string.Join("\n", conclusions.Select(c => c.Text(UiText.Language)));
        return new FlowAudit(FlowAudit.CurrentSchema, DateTimeOffset.UtcNow, study, diagnoses, warnings.ToArray(), summary);
    }

    /// <summary>The echoes of a diagnosed signal as fit points (group = ramp) and the mean acquisition temperature (K).</summary>
    internal static (FlowPoint[][] Ramps, double TemperatureK) EchoPoints(FlowStudy study, FlowSignal signal)
    {
        var discovered = new Dictionary<string, NumericExperimentInfo[]>(StringComparer.OrdinalIgnoreCase);
        var acquisitions = study.Request.Samples.Select(s => ReadAcquisitions(study.Request, s, discovered)).ToArray();
        // Acquisitions with no temperature become NaN and are dropped; if none remain the mean
        // temperature reported is NaN.
        var temperatures = acquisitions.SelectMany(a => a.Acquisitions).Select(a => a.TemperatureK ?? double.NaN).Where(double.IsFinite).ToArray();
        return (Points(signal, acquisitions, study.Request.Encoding).Select(r => r.Points).ToArray(), temperatures.Length > 0 ? temperatures.Average() : double.NaN);
    }

    /// <summary>Points of each ramp: the reviewed moment when confirmed, else a = √(b/(Δ−δ/3))·Δ.</summary>
    static RampData[] Points(FlowSignal signal, RampAcquisition[] acquisitions, FlowEncodingReview? encoding, double bFactor = 1, double phaseDegrees = 0)
        => signal.Ramps.Select((ramp, r) =>
        {
            var acq = acquisitions[r];
            double delta = acq.DeltaS, pulse = acq.PulseS ?? 0;
            // Each point is weighted 1/noise²; a ramp whose noise is zero, negative or non-finite
            // falls back to noise 1, i.e. weight 1. For noise 0.02 the weight is 2500.
            double w = 1 / Math.Pow(ramp.Noise > 0 && double.IsFinite(ramp.Noise) ? ramp.Noise : 1, 2);
            // A verified ramp takes its reviewed ObsDelta for the experiment with the same number;
            // if that value is null it falls through to the formula. The encoding is dereferenced
            // only on verified ramps. Scaling b by bFactor 1.05 scales the derived moment by √1.05
            // ≈ 1.025, and with an unknown pulse the δ/3 term is zero.
            var moments = acq.Acquisitions.Select((a, k) => ramp.MomentVerified && encoding!.Experiments.First(e => e.ExperimentNumber == a.Number).ObsDelta is { } m
                ? m : Math.Sqrt(ramp.BScaled[k] * bFactor * 1e9 / (delta - pulse / 3)) * delta).ToArray();
            // The moment at the smallest b is carried into every point of the ramp as its
            // reference moment; on ties the first minimum is used.
            int smallest = Array.IndexOf(ramp.BScaled, ramp.BScaled.Min());
            // A unit complex number at the given angle; multiplying each echo by it rotates its
            // phase without changing its magnitude, which is how the ±5° phase sensitivity is
            // produced.
            var rotation = Complex.FromPolarCoordinates(1, phaseDegrees * Math.PI / 180);
            return new RampData(ramp, ramp.BScaled.Select((b, k) =>
            {
                var e = new Complex(ramp.Real[k], ramp.Imaginary?[k] ?? 0) * rotation;
                // The group index is the ramp's position r; FitModel and Predict overwrite it
                // before fitting.
                return new FlowPoint(r, b * bFactor, moments[k], moments[smallest], e.Real, e.Imaginary, w);
            }).ToArray());
        }).ToArray();

    /// <summary>Fits a model on the chosen ramps: jointly (shared D, v) or ramp by ramp with the mean reported.</summary>
    static ModelState FitModel(string model, RampData[] ramps, int[] use, bool joint, bool complex, AnalysisSettings settings, double? fixedD = null)
    {
        double lo = settings.MinimumDiffusion, hi = settings.MaximumDiffusion;
        if (joint)
        {
            // Points are regrouped by position within use, so group g always refers to use[g] and
            // the group count equals use.Length.
            var points = use.SelectMany((r, g) => ramps[r].Points.Select(p => p with { Group = g })).ToArray();
            var fit = FlowFitting.Fit(model, points, use.Length, complex, lo, hi, fixedD);
            return new ModelState(model, fit.D, fit.Velocity, use.Select(_ => fit.D).ToArray(), use.Select(_ => fit.Velocity).ToArray(), fit.Converged, fit.AtBoundary);
        }
        // Per-ramp mode fits every ramp alone as a single group; the reported D and v are plain
        // means, Converged needs every fit to converge and AtBoundary is set if any fit hit a
        // bound.
        var fits = use.Select(r => FlowFitting.Fit(model, ramps[r].Points.Select(p => p with { Group = 0 }).ToArray(), 1, complex, lo, hi, fixedD)).ToArray();
        return new ModelState(model, fits.Average(f => f.D), fits.Average(f => f.Velocity), fits.Select(f => f.D).ToArray(), fits.Select(f => f.Velocity).ToArray(),
            fits.All(f => f.Converged), fits.Any(f => f.AtBoundary));
    }

    /// <summary>The predicted echoes of one ramp at (D, v), its scale refitted on that ramp.</summary>
    static Complex[] Predict(string model, RampData ramp, double d, double v, bool complex)
    {
        var points = ramp.Points.Select(p => p with { Group = 0 }).ToArray();
        // Only the amplitude is solved at the fixed D and v, so the shape comes from (D, v) while
        // the scale always matches this ramp's own echoes.
        var (amplitude, _) = FlowFitting.Solve(model, points, 1, complex, d, v);
        return points.Select(p => amplitude[0] * FlowFitting.Shape(model, p, d, v)).ToArray();
    }

    /// <summary>
    /// Root mean square of the values; an empty sequence gives NaN, which later comparisons treat
    /// as failing.
    /// </summary>
    static double Rms(IEnumerable<double> values) { var v = values.ToArray(); return v.Length == 0 ? double.NaN : Math.Sqrt(v.Sum(x => x * x) / v.Length); }

    /// <summary>
    /// Lag-one autocorrelation of residuals taken about zero rather than the mean: for [1, 1] it is
    /// 1/2. An all-zero or empty input returns 0.
    /// </summary>
    static double Lag1(double[] x)
    {
        double den = x.Sum(v => v * v), num = 0;
        for (int i = 1; i < x.Length; i++) num += x[i] * x[i - 1];
        return den > 0 ? num / den : 0;
    }

    // A ramp whose echoes cannot be fitted (no decay, too few positive points) reports NaN rather
    // than stopping the diagnosis of the other ramps.
    static NativeMonoFit? Mono(double[] b, double[] y)
    {
        // A failed fit returns null; callers turn that into NaN columns, and the Δ trend skips
        // such ramps.
        try { return NativeScience.Fit(b, y, true); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }

    static FlowDiagnosis Diagnose(FlowStudy study, FlowSignal signal, FlowSignal halfSignal, RampAcquisition[] acquisitions, bool joint, CancellationToken ct)
    {
        var request = study.Request; var settings = request.Settings;
        var ramps = Points(signal, acquisitions, request.Encoding);
        int n = ramps.Length; var all = Enumerable.Range(0, n).ToArray();
        // The complex path is taken only when every ramp has an imaginary channel; a single
        // real-only ramp disables it for the whole signal.
        bool complex = signal.Ramps.All(r => r.Imaginary is not null);
        // σ is the root mean square of the ramp noises, e.g. noises 1 and 3 give √5 ≈ 2.24; it is
        // the yardstick for the 2σ residual tests.
        double sigma = Math.Sqrt(signal.Ramps.Average(r => r.Noise * r.Noise));
        bool noiseVerified = signal.Ramps.All(r => r.NoiseVerified);

        // Single-exponential checks per ramp.
        var monos = new NativeMonoFit?[n];
        var rampRows = signal.Ramps.Select((ramp, r) =>
        {
            // The real-channel fit is kept in monos because the Δ trend test below uses its D and
            // standard error.
            var real = monos[r] = Mono(ramp.BScaled, ramp.Real);
            var magnitude = Mono(ramp.BScaled, ramp.Magnitude);
            var processed = Mono(ramp.BScaled, ProcessedEchoes(acquisitions[r], signal, request.HalfWidthPpm));
            // Phases are taken only from echoes whose magnitude exceeds five times the ramp noise;
            // with none left the phase spread reported is NaN.
            var phases = ramp.Imaginary is null ? [] : ramp.Real.Select((re, k) => (re, im: ramp.Imaginary[k])).Where(z => Math.Sqrt(z.re * z.re + z.im * z.im) > 5 * ramp.Noise)
                .Select(z => Math.Atan2(z.im, z.re) * 180 / Math.PI).ToArray();
            // The count argument is the number of real echoes below −3 times the noise.
            return new FlowRampDiagnostic(ramp.Id, ramp.DeltaMs, real?.D ?? double.NaN, magnitude?.D ?? double.NaN, processed?.D ?? double.NaN, real?.R2 ?? double.NaN,
                ramp.Real.Count(v => v < -3 * ramp.Noise), phases.Length > 0 ? phases.Max() - phases.Min() : double.NaN, ramp.Real.Min(), ramp.Noise);
        }).ToArray();

        // The three models, their held-out ramps and sensitivities.
        var halfRamps = Points(halfSignal, acquisitions, request.Encoding);
        FlowModelFit? diffusionOnly = null;
        var models = new List<FlowModelFit>();
        var states = new Dictionary<string, ModelState>();
        foreach (var model in FlowFitting.Models)
        {
            ct.ThrowIfCancellationRequested();
            // Each state is stored by model name so ComplexReview and the evidence text can reuse
            // its per-ramp D and v.
            var state = states[model] = FitModel(model, ramps, all, joint, complex, settings);
            // Predictions use each ramp's own D and v; in joint mode these are the shared values
            // repeated.
            var predictions = all.Select(r => Predict(model, ramps[r], state.RampD[r], state.RampV[r], complex)).ToArray();
            var residuals = all.Select(r => ramps[r].Points.Select((p, k) => p.Re - predictions[r][k].Real).ToArray()).ToArray();
            double rmse = Rms(residuals.SelectMany(x => x));
            double complexRmse = complex ? all.Max(r => Rms(ramps[r].Points.Select((p, k) => (new Complex(p.Re, p.Im) - predictions[r][k]).Magnitude))) : double.NaN;
            // The reported correlation is the largest absolute lag-one autocorrelation over the
            // ramps.
            double correlation = residuals.Max(x => Math.Abs(Lag1(x)));
            // The residual test needs RMSE within 2σ and every ramp's |lag-1| within 3/√N; with 16
            // points per ramp that limit is 0.75.
            bool residualOk = rmse <= 2 * sigma && residuals.All(x => Math.Abs(Lag1(x)) <= 3 / Math.Sqrt(x.Length));
            // Leave-one-ramp-out: each ramp is refitted out, then predicted from the others' D and
            // v with only its scale refitted. With fewer than two ramps no folds exist.
            var leaveOut = n < 2 ? [] : all.Select(held =>
            {
                var state1 = FitModel(model, ramps, all.Where(r => r != held).ToArray(), joint, complex, settings);
                var p = Predict(model, ramps[held], state1.D, state1.V, complex);
                return new FlowLeaveOut(signal.Ramps[held].Id, state1.D, Rms(ramps[held].Points.Select((q, k) => q.Re - p[k].Real)));
            }).ToArray();
            // Relative spread of the held-out D values, e.g. 1.0, 1.1 and 1.2 give 0.2/1.1 ≈ 0.18;
            // with no folds it is NaN, which fails the 0.10 test used for estimability.
            double spread = leaveOut.Length > 0 ? (leaveOut.Max(l => l.D) - leaveOut.Min(l => l.D)) / leaveOut.Average(l => l.D) : double.NaN;
            // Refits the same model on perturbed points and returns |D′ − D|/D, the relative
            // change of D caused by the perturbation.
            double Change(RampData[] other) => Math.Abs(FitModel(model, other, all, joint, complex, settings).D - state.D) / state.D;
            double extraction = Change(halfRamps);
            // The phase sensitivity is the worse of rotating every echo by +5° and by −5°.
            double phase = Math.Max(Change(Points(signal, acquisitions, request.Encoding, 1, PhaseStepDegrees)), Change(Points(signal, acquisitions, request.Encoding, 1, -PhaseStepDegrees)));
            double calibration = Change(Points(signal, acquisitions, request.Encoding, CalibrationStep));
            // The relative change against the first fitted model is 0 for that model itself, since
            // diffusionOnly is still null at that point.
            var fit = new FlowModelFit(model, state.D, rmse, complexRmse, correlation, state.Converged, state.AtBoundary, spread, extraction, phase, calibration, leaveOut,
                residualOk, model != "diffusion_only" && !complex, diffusionOnly is null ? 0 : state.D / diffusionOnly.D - 1, predictions.Select(p => p.Select(z => z.Real).ToArray()).ToArray());
            // Holds the fit of the first model in FlowFitting.Models; later models compare their D
            // against it and it serves as the null when no common distribution exists.
            diffusionOnly ??= fit;
            models.Add(fit);
        }

        // The common-distribution null needs at least two ramps.
        var noFlow = n >= 2 ? CommonDistribution(ramps, settings) : null;
        var complexReview = complex ? ComplexReview(signal, ramps, request, states, ct) : null;

        // Detection: the trend of D with Δ, then the flow models against the no-flow null.
        var evidence = new List<string>();
        var inv = CultureInfo.InvariantCulture;
        // Ramps are ordered by Δ, keeping only those whose single-exponential fit succeeded with a
        // finite D.
        var ordered = all.Where(r => monos[r] is not null && double.IsFinite(monos[r]!.D)).OrderBy(r => signal.Ramps[r].DeltaMs).ToArray();
        bool distinctDelta = signal.Ramps.Select(r => r.DeltaMs).Distinct().Count() >= 2;
        bool rising = false, trend = false;
        // The trend needs two usable ramps whose shortest and longest Δ differ; otherwise rising
        // and trend stay false.
        if (ordered.Length >= 2 && signal.Ramps[ordered[^1]].DeltaMs > signal.Ramps[ordered[0]].DeltaMs)
        {
            var (s, l) = (monos[ordered[0]]!, monos[ordered[^1]]!);
            // Twice the combined standard error of the two D values: SEs of 0.1 and 0.2 give
            // 2·√0.05 ≈ 0.45.
            double limit = 2 * Math.Sqrt(s.StandardErrorD * s.StandardErrorD + l.StandardErrorD * l.StandardErrorD);
            // Rising counts only an increase of D with Δ; trend counts a change either way, and
            // even a fall prevents a no-convection verdict.
            rising = l.D - s.D > limit; trend = Math.Abs(l.D - s.D) > limit;
            evidence.Add($"D(Δ={signal.Ramps[ordered[0]].DeltaMs.ToString("0.##", inv)} ms) = {s.D.ToString("G4", inv)}; D(Δ={signal.Ramps[ordered[^1]].DeltaMs.ToString("0.##", inv)} ms) = {l.D.ToString("G4", inv)}; 2·SE = {limit.ToString("G3", inv)}");
        }
        string nullModel = noFlow is not null ? "common_distribution" : "diffusion_only";
        double nullRmse = noFlow?.Fit.Rmse ?? diffusionOnly!.Rmse;
        // For the common distribution the null must meet the same tests as the models: RMSE within
        // 2σ and each ramp's lag-1 within 3/√N.
        bool nullOk = noFlow is not null
            ? nullRmse <= 2 * sigma && all.All(r => { var x = ramps[r].Points.Select((p, k) => p.Re - noFlow.Fit.Prediction[r][k]).ToArray(); return Math.Abs(Lag1(x)) <= 3 / Math.Sqrt(x.Length); })
            : diffusionOnly!.ResidualOk;
        evidence.Add(UiText.L("RMSE del modelo nulo ", "Null-model RMSE ") + nullRmse.ToString("G3", inv) + " (σ = " + sigma.ToString("G3", inv) + ")");
        // Candidate flow models must converge and not be excluded; sorting by RMSE makes the first
        // the best-fitting.
        var flows = models.Where(m => m.Model != "diffusion_only" && m.Converged && !m.Excluded).OrderBy(m => m.Rmse).ToArray();
        foreach (var m in flows)
            evidence.Add($"{FlowLabels.Model(m.Model, UiText.Language)}: D = {m.D.ToString("G4", inv)}, v = {(states[m.Model].V * 1000).ToString("G4", inv)} mm/s, RMSE = {m.Rmse.ToString("G3", inv)}");
        // "Clearly beats": the flow model explains the echoes within noise while halving the
        // error of a null that does not.
        bool flowBeats = !nullOk && flows.Any(m => m.ResidualOk && m.Rmse <= nullRmse / 2);
        // Convection is supported by a rising D(Δ) or a clear flow win; no detectable convection
        // needs distinct Δ values, no trend, an adequate null and verified noise; anything else is
        // inconclusive.
        string state0 = rising || flowBeats ? "convection_supported"
            : distinctDelta && !trend && nullOk && noiseVerified ? "no_detectable_convection" : "inconclusive";
        var detection = new FlowDetection(state0, nullModel, evidence.ToArray());

        // A non-diffusion choice of the complex review takes precedence over the lowest-RMSE flow
        // model; with neither, diffusion-only is kept.
        string preferred = state0 == "no_detectable_convection" ? "diffusion_only"
            : complexReview?.PreferredModel is { } cp && cp != "diffusion_only" ? cp
            : flows.FirstOrDefault()?.Model ?? "diffusion_only";
        // The preferred name always comes from FlowFitting.Models or is diffusion_only, so First
        // is expected to find a fit.
        var best = models.First(m => m.Model == preferred);
        // A flow-based D is conditionally estimable only if its fit converged off the bounds,
        // passed the residual test and its held-out D spread is at most 10 %; a NaN spread fails.
        string dState = state0 == "no_detectable_convection" ? "estimable"
            : best.Model != "diffusion_only" && best.Converged && !best.Excluded && !best.AtBoundary && best.ResidualOk && best.LeaveOutSpread <= 0.10 ? "conditionally_estimable"
            : "not_estimable";
        var reasons = new List<string>();
        if (!noiseVerified) reasons.Add("random_noise_not_verified");
        if (complexReview is null) reasons.Add("complex_joint_review_pending");
        // These reasons apply only when convection was not ruled out; Distinct below removes the
        // residual reason if it is added twice.
        if (state0 != "no_detectable_convection")
        {
            if (!best.ResidualOk) reasons.Add("structured_or_large_residuals");
            if (complexReview?.Limits.Contains("complex_residual_not_explained_by_symmetric_flow") == true) reasons.Add("complex_residual_not_explained_by_symmetric_flow");
            if (Math.Abs(best.DModelSpread) > 0.10) reasons.Add("model_dependent_D");
            if (state0 == "inconclusive" || flows.Count(m => m.ResidualOk) > 1) reasons.Add("competing_explanations_or_structured_residuals");
        }
        return new FlowDiagnosis(signal, dState, preferred, reasons.Distinct().ToArray(), detection, rampRows, models.ToArray(), noFlow, complexReview);
    }

    /// <summary>Echoes of the processed spectra (pdata 1r) over the same window, normalised at the smallest b.</summary>
    static double[] ProcessedEchoes(RampAcquisition ramp, FlowSignal signal, double halfWidth)
    {
        // Integration is centred on the signal position chosen for this sample, over the same
        // half-width as the main read.
        var own = Selection(ramp.Sample, signal.Ppm, signal.IsReference, halfWidth);
        var service = new BrukerSpectrumService();
        var values = ramp.Acquisitions.Select(a =>
        {
            // Processed data are read from the parent folder of each acquisition's directory,
            // using the sample's processing number.
            var spectrum = service.Load(Path.GetDirectoryName(a.Directory)!, a.Number, ramp.Sample.ProcessNumber);
            var data = new double[1, spectrum.Intensity.Length];
            for (int j = 0; j < spectrum.Intensity.Length; j++) data[0, j] = spectrum.Intensity[j] * spectrum.ProcessedIntensityScale;
            return Processing.Integrate(data, spectrum.Ppm, new double[,] { { own - halfWidth, own + halfWidth } }).Y[0, 0];
        }).ToArray();
        // Every value is divided by the integral at the smallest b, so that echo becomes 1.
        double first = values[Array.IndexOf(ramp.BScaled, ramp.BScaled.Min())];
        return values.Select(v => v / first).ToArray();
    }

    /// <summary>
    /// The no-flow null: one nonnegative D distribution shared by every ramp (002 Tikhonov grid on
    /// the stacked real echoes). λ is chosen by leave-one-ramp-out; each outer fold chooses its
    /// own λ without its ramp, so the held error is honest.
    /// </summary>
    static FlowNoFlowComparison CommonDistribution(RampData[] ramps, AnalysisSettings settings)
    {
        int n = ramps.Length;
        // Log-spaced diffusion grid with both bounds included: bin 0 is MinimumDiffusion and bin
        // bins−1 is MaximumDiffusion.
        double[] Grid(int bins) => Enumerable.Range(0, bins).Select(i => Math.Exp(Math.Log(settings.MinimumDiffusion) + (Math.Log(settings.MaximumDiffusion) - Math.Log(settings.MinimumDiffusion)) * i / (bins - 1))).ToArray();
        // Rows are weighted by σ relative to the mean σ: the weighting of the ramps is kept while
        // the system stays of order one, where 002's active-set NNLS is well conditioned. A λ
        // whose NNLS does not finish is not chosen.
        double mean = ramps.SelectMany(r => r.Points).Average(p => 1 / Math.Sqrt(p.Weight));
        // Fits the grid to the stacked real echoes of the given ramps; unlike the λ search, a
        // failure here is not caught.
        FitResult Fit(int[] use, double lambda, int bins = 64)
        {
            var points = use.SelectMany(r => ramps[r].Points).ToArray();
            var y = new double[points.Length, 1];
            for (int i = 0; i < points.Length; i++) y[i, 0] = points[i].Re;
            return Solvers.FitGrid(new DiffusionProblem(points.Select(p => p.B).ToArray(), y, 1, points.Select(p => 1 / Math.Sqrt(p.Weight) / mean).ToArray()),
                Grid(bins), new GridOptions("tikhonov", lambda));
        }
        // Predicted echo is the sum over the grid of mass_j·exp(−b·D_j).
        double[] Predict(FitResult fit, FlowPoint[] points)
            => points.Select(p => fit.Diffusion.Select((d, j) => fit.Masses[j, 0] * Math.Exp(-p.B * d)).Sum()).ToArray();
        double HeldError(FitResult fit, FlowPoint[] held) => Rms(Predict(fit, held).Select((v, k) => held[k].Re - v));
        // Folds are whole ramps; with a single ramp left, its points are the folds.
        double Choose(int[] use)
        {
            // With two or more ramps each ramp is held out whole; with one ramp each point is held
            // out in turn.
            var folds = use.Length >= 2 ? use.Select(r => (Train: use.Where(x => x != r).SelectMany(x => ramps[x].Points).ToArray(), Held: ramps[r].Points)).ToArray()
                : ramps[use[0]].Points.Select((p, k) => (Train: ramps[use[0]].Points.Where((_, j) => j != k).ToArray(), Held: new[] { p })).ToArray();
            // Each λ scores the summed squared held-out error over its folds; one failed fold
            // makes its score infinite. MinBy keeps the first λ of lowest score.
            return Lambdas.MinBy(lambda => folds.Sum(f =>
            {
                try {
                var y = new double[f.Train.Length, 1];
                for (int i = 0; i < f.Train.Length; i++) y[i, 0] = f.Train[i].Re;
                var fit = Solvers.FitGrid(new DiffusionProblem(f.Train.Select(p => p.B).ToArray(), y, 1, f.Train.Select(p => 1 / Math.Sqrt(p.Weight) / mean).ToArray()), Grid(64), new GridOptions("tikhonov", lambda));
                return Math.Pow(HeldError(fit, f.Held), 2) * f.Held.Length;
                } catch (InvalidOperationException) { return double.PositiveInfinity; }
            }));
        }
        var all = Enumerable.Range(0, n).ToArray();
        // Outer folds: the λ for each held ramp is chosen only on the remaining ramps, so the held
        // error never sees that ramp. With two ramps the inner search falls back to point folds.
        var folds = all.Select(r =>
        {
            var rest = all.Where(x => x != r).ToArray();
            double lambda = Choose(rest);
            return new FlowLambdaFold(ramps[r].Ramp.Id, lambda, HeldError(Fit(rest, lambda), ramps[r].Points));
        }).ToArray();
        // The reported distribution uses λ chosen on all ramps, separate from the per-fold λ
        // values.
        double chosen = Choose(all);
        var full = Fit(all, chosen);
        var prediction = all.Select(r => Predict(full, ramps[r].Points)).ToArray();
        double rmse = Rms(all.SelectMany(r => ramps[r].Points.Select((p, k) => p.Re - prediction[r][k])));
        // Refitting on 128 bins at the same λ gives the RMSE at a finer grid, a check of grid
        // sensitivity.
        var fine = Fit(all, chosen, 128);
        double gridRmse = Rms(all.SelectMany(r => { var p = Predict(fine, ramps[r].Points); return ramps[r].Points.Select((q, k) => q.Re - p[k]); }));
        return new FlowNoFlowComparison("common-distribution-tikhonov-64-loro-v1",
            new FlowDistributionFit(chosen, rmse, full.Diffusion, Enumerable.Range(0, full.Diffusion.Length).Select(j => full.Masses[j, 0]).ToArray(), prediction), gridRmse, folds);
    }

    /// <summary>
    /// Joint real + imaginary review: χ²/N of each model (residuals over noise; a reviewed
    /// covariance control whitens its ramp), held-out ramps with the scale refitted (shape) and
    /// with a reviewed absolute scale, and the preferred model's objective profile over D.
    /// </summary>
    static FlowComplexReview ComplexReview(FlowSignal signal, RampData[] ramps, FlowInput request, Dictionary<string, ModelState> states, CancellationToken ct)
    {
        var settings = request.Settings; int n = ramps.Length; var all = Enumerable.Range(0, n).ToArray();
        // A control applies when both the signal label and the ramp id match; the first match
        // wins.
        FlowObservationControl? Control(int r) => request.Controls.FirstOrDefault(c => c.Signal == signal.Label && c.Ramp == signal.Ramps[r].Id);
        // Returns χ²/N over real and imaginary residuals of every ramp: N counts both parts, so
        // residuals equal to the noise on every point give 1.
        double Objective(string model, double[] d, double[] v)
        {
            double chi = 0; int count = 0;
            foreach (var r in all)
            {
                var p = Predict(model, ramps[r], d[r], v[r], true);
                var re = ramps[r].Points.Select((q, k) => q.Re - p[k].Real).ToArray();
                var im = ramps[r].Points.Select((q, k) => q.Im - p[k].Imaginary).ToArray();
                // A reviewed covariance Σ is whitened by its Cholesky factor L: solving L·w = x
                // gives w·w = xᵀΣ⁻¹x. Otherwise squared residuals are weighted by the ramp's
                // 1/noise² taken from its first point.
                if (Control(r)?.Covariance is { Reviewed: true } cov)
                {
                    var factor = Matrix<double>.Build.DenseOfRowArrays(cov.Matrix).Cholesky().Factor;
                    double Whitened(double[] x) { var w = factor.Solve(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(x)); return w.DotProduct(w); }
                    chi += Whitened(re) + Whitened(im);
                }
                else chi += (re.Sum(x => x * x) + im.Sum(x => x * x)) * ramps[r].Points[0].Weight;
                // Each echo contributes two observations, real and imaginary.
                count += 2 * re.Length;
            }
            return chi / count;
        }
        var fits = FlowFitting.Models.Select(model =>
        {
            ct.ThrowIfCancellationRequested();
            var state = states[model];
            // Held-out folds here are always joint complex fits, whatever joint mode the caller
            // used; with fewer than two ramps none are made.
            var folds = n < 2 ? [] : all.Select(held =>
            {
                var s = FitModel(model, ramps, all.Where(r => r != held).ToArray(), true, true, settings);
                var shape = Predict(model, ramps[held], s.D, s.V, true);
                var points = ramps[held].Points;
                // The absolute error uses the reviewed scale with no refit, so it tests the scale
                // as well as the shape; without a reviewed scale it is NaN.
                double absolute = Control(held)?.Scale is { Reviewed: true } scale
                    ? Rms(points.Select(q => (new Complex(q.Re, q.Im) - scale.Scale * FlowFitting.Shape(model, q, s.D, s.V)).Magnitude)) : double.NaN;
                return new ComplexFold(signal.Ramps[held].Id, s.D, Rms(points.Select((q, k) => (new Complex(q.Re, q.Im) - shape[k]).Magnitude)), absolute, s.Converged);
            }).ToArray();
            var predictions = all.Select(r => Predict(model, ramps[r], state.RampD[r], state.RampV[r], true)).ToArray();
            return new ComplexFlowFit(model, Objective(model, state.RampD, state.RampV), folds,
                predictions.Select(p => p.Select(z => z.Real).ToArray()).ToArray(), predictions.Select(p => p.Select(z => z.Imaginary).ToArray()).ToArray());
        }).ToArray();
        // The model with the lowest χ²/N is preferred; its name feeds Diagnose's preferred-model
        // choice.
        var preferred = fits.MinBy(f => f.Objective)!;
        var best = states[preferred.Model];
        // 25 D values spaced geometrically from D/3 to 3D: i = 0 gives D/3, i = 12 gives D and i =
        // 24 gives 3D, each fitted with D held fixed.
        var profile = Enumerable.Range(0, 25).Select(i => best.D / 3 * Math.Pow(9, i / 24.0)).Select(d =>
        {
            var s = FitModel(preferred.Model, ramps, all, true, true, settings, d);
            return new FlowProfilePoint(d, Objective(preferred.Model, s.RampD, s.RampV), s.Converged);
        }).ToArray();
        // χ²/N near 1 means the residual is noise; above 2 the model leaves structure unexplained.
        var limits = new List<string>();
        // Symmetric flow failing χ²/N ≤ 2 is flagged unless uniform flow is the preferred model.
        if (fits.First(f => f.Model == "symmetric_flow").Objective > 2 && preferred.Model != "uniform_flow") limits.Add("complex_residual_not_explained_by_symmetric_flow");
        if (preferred.Objective > 2) limits.Add("structured_or_large_residuals");
        if (signal.Ramps.Any(r => !r.NoiseVerified)) limits.Add("random_noise_not_verified");
        return new FlowComplexReview(preferred.Model, fits, profile, limits.ToArray());
    }
}
