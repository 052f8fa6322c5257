using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>Temperatures of a native run: the sample's, the output (reporting) one and fT between them.</summary>
public sealed record NativeTemperature(double SampleK, double OutputK, double Factor);

/// <summary>
/// Everything a native (C#) run produced and saved: the job, the loaded spectra, the encoding,
/// calibration factors and per-peak results. X is b·coefficient/10⁹ (the kernel's own abscissa).
/// </summary>
public sealed class NativeRunState
{
    public AnalysisJob Job { get; init; } = new();
    public double[] X { get; init; } = [];
    public double[]? BValues { get; init; }
    public double BaseCoefficient { get; init; }
    public double[] Axis { get; init; } = [];
    public double[] Mass { get; init; } = [];
    public double[] Observed { get; init; } = [];
    public Dictionary<string, string>[] Peaks { get; init; } = [];
    public Dictionary<string, string> Calibration { get; init; } = new(StringComparer.Ordinal);
    public double ReferenceFactor { get; init; } = 1;
    /// <summary>95 % half-width of the reference factor.</summary>
    public double ReferenceCI { get; init; }
    public NativeTemperature Temperature { get; init; } = new(double.NaN, double.NaN, 1);
    public ReferenceExtractionEvidence[]? ReferenceExtractions { get; init; }
    /// <summary>The processed spectra the run read, kept only when asked to analyse signals.</summary>
    public SpectrumData[]? LoadedSpectra { get; init; }
    /// <summary>What a signal read walks: the loaded spectra together with the b values of this same run (the state itself).</summary>
    [System.Text.Json.Serialization.JsonIgnore] public NativeRunState Thread => this;

    /// <summary>The same state carrying the loaded spectra (the saved file leaves them out to stay small).</summary>
    internal NativeRunState WithSpectra(SpectrumData[] spectra) => new()
    {
        Job = Job, X = X, BValues = BValues, BaseCoefficient = BaseCoefficient, Axis = Axis, Mass = Mass, Observed = Observed, Peaks = Peaks,
        Calibration = Calibration, ReferenceFactor = ReferenceFactor, ReferenceCI = ReferenceCI, Temperature = Temperature,
        ReferenceExtractions = ReferenceExtractions, LoadedSpectra = spectra,
    };
}

/// <summary>One inverted peak of a native run, as the result writer needs it.</summary>
internal sealed record NativePeakResult(int PeakNumber, AnalysisJobPeak Peak, string Suffix, double[] Observed, double[] Prediction, double[] Weights,
    DistributionSeparation Separation, DistributionMoments Moments, bool Converged, int Iterations, double RelativeResidual, double NoiseSigma,
    string ResinRole, bool IncludedInResinSummary);

/// <summary>The native C# analysis of a ramp (extraction, reference, calibration and inversion).</summary>
public sealed class NativeAnalysisService
{
    /// <summary>Serializer settings of every saved native state, shared so their hashes are reproducible.</summary>
    public static JsonSerializerOptions StateOptions => JsonDefaults.Options;

    /// <summary>
    /// Reads the job's ramp, resolves its encoding, temperature and reference factor, inverts each enabled
    /// peak on the settings' grid and, when the job names an output folder, writes the result folder.
    /// Without peaks it runs only when <paramref name="allowMissingReference"/> asks for a reference-only run.
    /// </summary>
    public NativeRunState Compute(AnalysisProject project, AnalysisJob job, IProgress<string>? progress = null, CancellationToken ct = default,
        bool analyzeSignals = false, ReferenceFactorTransferSource? transfer = null, bool allowMissingReference = false)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(job);
        var settings = job.Settings;
        if (job.Peaks.Length == 0 && !allowMissingReference)
            throw new InvalidDataException(UiText.L("No hay ninguna señal activa que calcular.", "There is no enabled signal to calculate."));
        progress?.Report(UiText.L("Leyendo la rampa…", "Reading the ramp…"));
        // The job, not the editable project, names the ramp: it is what the run's job.json records.
        var ramp = new SampleConfiguration { DataRoot = job.RawDataRoot, ExperimentExpression = string.Join(",", job.ExperimentNumbers), ProcessNumber = job.ProcessNumber, GradientInput = job.GradientInput };
        var service = new BrukerSpectrumService();
        var inputs = SharedReferenceAttenuation.CaptureRawInputs(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct);
        var acquisitions = RampDetector.ValidateRange(ramp, service.Discover(job.RawDataRoot, job.ProcessNumber, settings.CustomCalibration is { } custom ? [custom] : null));
        MolecularDomain.Validate(acquisitions);
        var spectra = acquisitions.Select(a => { ct.ThrowIfCancellationRequested(); return service.Load(job.RawDataRoot, a.Number, job.ProcessNumber); }).ToArray();
        if (spectra.Any(s => !s.Ppm.AsSpan().SequenceEqual(spectra[0].Ppm)))
            throw new InvalidDataException(UiText.L("Los espectros de la rampa no comparten el eje de ppm.", "The ramp's spectra do not share one ppm axis."));

        // Encoding: explicit per-experiment values, else one coefficient equal across the ramp.
        double coefficient; double[] b, x;
        string coefficientSource;
        if (settings.CustomCalibration is { UsesExplicitInputs: true } explicitProfile)
        {
            b = (job.GradientInput ?? throw new InvalidDataException(UiText.L("Confirme la codificación efectiva de esta rampa.", "Confirm this ramp's effective encoding.")))
                .ValidateAndGetB(explicitProfile, ramp, acquisitions);
            coefficient = 1e9 / b.Max();
            x = b.Select(v => v * coefficient / 1e9).ToArray();
            coefficientSource = "explicit:" + explicitProfile.Id;
        }
        else
        {
            var resolved = acquisitions.Select(a => NativeCalibration.Resolve(settings, a)).ToArray();
            (coefficientSource, coefficient) = resolved[0];
            if (resolved.Any(r => Math.Abs(r.Coefficient / coefficient - 1) > 1e-12))
                throw new InvalidDataException(UiText.L("El coeficiente de codificación cambia dentro de la rampa (δ, Δ o D16 distintos): separe las rampas.",
                    "The encoding coefficient changes within the ramp (different δ, Δ or D16): keep the ramps separate."));
            x = acquisitions.Select(a => Math.Pow(a.GradientPercent!.Value / 100, 2)).ToArray();
            b = x.Select(v => v * 1e9 / coefficient).ToArray();
        }
        var plan = TemperaturePlan.Create(settings, acquisitions);

        // Reference factor: a transferred source, else the job's own references, else none (f = 1).
        progress?.Report(UiText.L("Referencia interna…", "Internal reference…"));
        transfer ??= job.ReferenceFactorTransfer?.Source;
        double factor = 1, factorCi = 0, viscosity = double.NaN;
        string factorSource = "none";
        ReferenceExtractionEvidence[]? extractions = null;
        var references = new List<(AnalysisJobReference Reference, ReferenceExtractionEvidence Evidence, double Factor, double Ci)>();
        if (transfer is not null)
        {
            if (!(double.IsFinite(transfer.ReferenceFactor) && transfer.ReferenceFactor > 0) || !(double.IsFinite(transfer.ReferenceCI95) && transfer.ReferenceCI95 >= 0))
                throw new InvalidDataException(UiText.L("El factor transferido no es finito y positivo.", "The transferred factor is not finite and positive."));
            (factor, factorCi, viscosity, factorSource) = (transfer.ReferenceFactor, transfer.ReferenceCI95, transfer.ViscosityPaS, "transferred");
        }
        else if (job.References.Length > 0)
        {
            foreach (var reference in job.References)
            {
                ct.ThrowIfCancellationRequested();
                var evidence = SharedReferenceAttenuation.Fit(reference.Extraction ?? new ReferenceExtractionSpec { CenterPpm = reference.Ppm }, spectra, b, inputs);
                // f = D expected from the known radius / D measured; its 95 % half-width propagates the relative SE.
                double f = NativeScience.DRadius(reference.RadiusAngstrom, plan.SampleK) / evidence.MeasuredD;
                double ci = 1.96 * f * evidence.DStandardError / evidence.MeasuredD;
                if (!(evidence.R2 >= settings.MinimumReferenceRSquared))
                    throw new InvalidDataException(UiText.L($"La referencia {reference.Label} no alcanza R² ≥ {settings.MinimumReferenceRSquared} (R² = {evidence.R2:0.####}).",
                        $"Reference {reference.Label} does not reach R² ≥ {settings.MinimumReferenceRSquared} (R² = {evidence.R2:0.####})."));
                if (!(f >= 0.5 && f <= 2))
                    throw new InvalidDataException(UiText.L($"El factor de la referencia {reference.Label} ({f:0.###}) está fuera de [0,5; 2].", $"Reference {reference.Label}'s factor ({f:0.###}) is outside [0.5, 2]."));
                references.Add((reference, evidence, f, ci));
            }
            extractions = references.Select(r => r.Evidence).ToArray();
            if (settings.ReferenceCombinationMode == "mean")
                // The references share the ramp's systematics, so their half-widths are averaged, not reduced by √n.
                (factor, factorCi) = (references.Average(r => r.Factor), references.Average(r => r.Ci));
            else
            {
                var primary = references.Where(r => r.Reference.IsPrimary).ToArray() is { Length: 1 } one ? one[0]
                    : references.Count == 1 ? references[0]
                    : throw new InvalidDataException(UiText.L("Marque una única referencia primaria.", "Mark exactly one primary reference."));
                (factor, factorCi) = (primary.Factor, primary.Ci);
            }
            (viscosity, factorSource) = (NativeScience.ReferenceViscosityPaS, "local");
        }
        double total = factor * plan.Factor;

        var calibration = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BaseDiffusionCoefficient"] = R(coefficient), ["CoefficientSource"] = coefficientSource,
            ["ReferenceFactor"] = R(factor), ["ReferenceFactorCI95"] = R(factorCi), ["ReferenceFactorSource"] = factorSource,
            ["TemperatureFactor"] = R(plan.Factor), ["TotalCorrectionFactor"] = R(total),
            ["TemperatureK"] = R(plan.SampleK), ["ReferenceTemperatureK"] = R(settings.ReferenceTemperatureK), ["OutputTemperatureK"] = R(plan.OutputK),
            ["TemperatureSource"] = plan.Source,
            ["PulseProgram"] = acquisitions[0].PulseProgram, ["ObservedNucleus"] = acquisitions[0].ObservedNucleus, ["Solvent"] = acquisitions[0].Solvent,
            ["InversionEngine"] = settings.InversionEngine, ["InversionMethod"] = settings.InversionMethod, ["MolecularCalibration"] = settings.MolecularCalibration,
        };
        // The viscosity travels with the temperature it applies at; readers use it only within 0.5 K of that.
        if (double.IsFinite(viscosity) && viscosity > 0) { calibration["ViscosityPaS"] = R(viscosity); calibration["ViscosityTemperatureK"] = R(plan.OutputK); }

        var temperature = new NativeTemperature(plan.SampleK, plan.OutputK, plan.Factor);
        var peaks = new List<NativePeakResult>();
        double[] grid = [], axis = [], mass = [];
        if (job.Peaks.Length > 0)
        {
            grid = InversionSettings.Axis(settings, coefficient, coefficient * total);
            axis = grid.Select(v => v * coefficient * total).ToArray();
            // A model without sourced constants leaves the masses out and says so; D and Rh still stand.
            if (!string.IsNullOrWhiteSpace(settings.MolecularCalibration))
            {
                if (MolecularCalibration.Model(MolecularCalibration.Resolve(settings)) is null)
                    calibration["MolecularModelStatus"] = MolecularCalibration.Equation(settings);
                else mass = NativeScience.Map(axis, settings, job.SolventMassMg > 0 ? job.SoluteMassMg / job.SolventMassMg : double.NaN).Values;
            }
            string spacing = settings.GridSpacing == "linear" ? "linear" : "log10";
            for (int k = 0; k < job.Peaks.Length; k++)
            {
                ct.ThrowIfCancellationRequested();
                var peak = job.Peaks[k];
                progress?.Report(UiText.L($"Inversión de {peak.Label}…", $"Inverting {peak.Label}…"));
                var (observed, sigma) = Extract(spectra, peak, settings);
                var fit = Invert(settings, x, observed, sigma, grid, acquisitions);
                var weights = Enumerable.Range(0, grid.Length).Select(i => fit.Masses[i, 0]).ToArray();
                var prediction = Enumerable.Range(0, x.Length).Select(i => fit.Prediction[i, 0]).ToArray();
                var separation = ComponentSeparation.Separate(axis, mass, weights, plan.OutputK, NativeScience.ReferenceViscosityPaS, NativeResultWriter.MomentRelativeThreshold, spacing);
                var moments = ComponentSeparation.Measure(axis, mass, weights, plan.OutputK, NativeScience.ReferenceViscosityPaS, NativeResultWriter.MomentRelativeThreshold, spacing);
                double residual = Math.Sqrt(observed.Zip(prediction).Sum(p => (p.First - p.Second) * (p.First - p.Second)) / observed.Sum(v => v * v));
                var selection = project.Sample.Peaks.FirstOrDefault(p => p.Label == peak.Label && p.SpectrumIndex == peak.Index);
                peaks.Add(new NativePeakResult(k + 1, peak, NativeResultWriter.Suffix(k + 1), observed, prediction, weights, separation, moments,
                    fit.Converged, fit.Iterations, residual, Math.Sqrt(sigma.Average(v => v * v)), selection?.ResinRole ?? "", selection?.IncludedInResinSummary ?? true));
            }
        }

        var state = new NativeRunState
        {
            Job = job, X = x, BValues = b, BaseCoefficient = coefficient, Axis = axis, Mass = mass,
            Observed = peaks.SelectMany(p => p.Observed).ToArray(),
            Peaks = peaks.Select(p => NativeResultWriter.SummaryRow(p)).ToArray(),
            Calibration = calibration, ReferenceFactor = factor, ReferenceCI = factorCi, Temperature = temperature, ReferenceExtractions = extractions,
        };
        if (!string.IsNullOrWhiteSpace(job.OutputDirectory))
        {
            progress?.Report(UiText.L("Guardando resultados…", "Saving results…"));
            NativeResultWriter.Write(job.OutputDirectory, state, peaks, acquisitions, references.Select(r => (r.Reference.Label, r.Factor, r.Evidence,
                NativeScience.DRadius(r.Reference.RadiusAngstrom, plan.SampleK))).ToArray());
        }
        return analyzeSignals ? state.WithSpectra(spectra) : state;
    }

    static string R(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// One peak's attenuation: the point (or window maximum) × each spectrum's scale, over max|y|, and
    /// each acquisition's robust noise on the same scale.
    /// </summary>
    static (double[] Observed, double[] Sigma) Extract(SpectrumData[] spectra, AnalysisJobPeak peak, AnalysisSettings settings)
    {
        int length = spectra[0].Ppm.Length, index = peak.Index - 1;
        if (index < 0 || index >= length)
            throw new InvalidDataException(UiText.L($"La señal {peak.Label} está fuera del espectro.", $"Signal {peak.Label} lies outside the spectrum."));
        if (settings.PeakExtractionMode is not ("point" or "max") || settings.PeakHalfWindowPoints < 0)
            throw new InvalidDataException(UiText.L("Revise la política de extracción de señales.", "Review the peak extraction policy."));
        int half = settings.PeakExtractionMode == "point" ? 0 : Math.Min(settings.PeakHalfWindowPoints, length - 1);
        int lo = Math.Max(0, index - half), hi = Math.Min(length - 1, index + half);
        var raw = spectra.Select(s => s.Intensity.Skip(lo).Take(hi - lo + 1).Max() * s.ProcessedIntensityScale).ToArray();
        double scale = raw.Max(Math.Abs);
        if (!(scale > 0)) throw new InvalidDataException(UiText.L($"La señal {peak.Label} no tiene intensidad.", $"Signal {peak.Label} has no intensity."));
        var sigma = spectra.Select(s => InternalReferenceRecognition.Noise(s.Intensity) * s.ProcessedIntensityScale / scale).ToArray();
        if (sigma.Any(v => !(double.IsFinite(v) && v > 0)))
            throw new InvalidDataException(UiText.L("No se puede medir el ruido de algún espectro de la rampa.", "The noise of a spectrum of the ramp cannot be measured."));
        return (raw.Select(v => v / scale).ToArray(), sigma);
    }

    /// <summary>One 002 fixed-grid fit, or the MATLAB engine when the settings ask for it.</summary>
    static DiffusionInversion.FitResult Invert(AnalysisSettings settings, double[] x, double[] y, double[] sigma, double[] grid, NumericExperimentInfo[] acquisitions)
    {
        if (settings.InversionEngine == "matlab") return new MatlabAnalysisService().Fit(settings, x, y, sigma, grid);
        if (!InversionSettings.GridMethods.Contains(settings.InversionMethod))
            throw new InvalidDataException(UiText.L($"Método de inversión desconocido: {settings.InversionMethod}", $"Unknown inversion method: {settings.InversionMethod}"));
        var data = new double[y.Length, 1];
        for (int i = 0; i < y.Length; i++) data[i, 0] = y[i];
        var options = new DiffusionInversion.GridOptions(settings.InversionMethod, settings.RegularizationAlpha, settings.RegularizationOrder, settings.SparsePenalty,
            settings.MaxIterations, settings.InversionTolerance,
            InversionSettings.UsesTrain(settings) ? settings.TrainTerminationFactor * Math.Sqrt(y.Length) : settings.NoiseRadius,
            settings.EntropyWeight, settings.OuterIterations, settings.LowRankPenalty);
        return DiffusionInversion.Solvers.FitGrid(new DiffusionInversion.DiffusionProblem(x, data, sigmaByAcquisition: sigma), grid, options);
    }

    /// <summary>An invariant-culture number from a result row; NaN when missing or unreadable, never zero.</summary>
    public static double Read(IReadOnlyDictionary<string, string> row, string key) =>
        row.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    public static double Read(Dictionary<string, string> row, string key) => Read((IReadOnlyDictionary<string, string>)row, key);
}

/// <summary>A mono-exponential fit I(b) = A·exp(-b·D) of one attenuation.</summary>
public sealed record NativeMonoFit(double D, double Amplitude, double StandardErrorD, double[] Prediction, double[] Residual, double? R2, string[] Warnings);

/// <summary>Small physical relations of the native analysis, delegated to DiffusionInversion.</summary>
public static class NativeScience
{
    /// <summary>
    /// The viscosity (Pa·s) the reference D of a known radius is computed with; callers store it
    /// next to the expected D so the two always travel together.
    /// </summary>
    public const double ReferenceViscosityPaS = 0.000584794653074285;

    /// <summary>Stokes-Einstein D (10⁻⁹ m²/s) of a sphere of radius r (Å) at temperature T (K).</summary>
    public static double DRadius(double radiusAngstrom, double temperatureK) =>
        DiffusionInversion.Calibration.Stokes(temperatureK, ReferenceViscosityPaS, radiusAngstrom) * 1e9;

    /// <summary>
    /// Mono-exponential fit through DiffusionInversion's reference fit; D comes out in the inverse
    /// units of b. Nonlinear keeps signed data (log-linear needs every point positive).
    /// </summary>
    public static NativeMonoFit Fit(double[] b, double[] y, bool nonlinear)
    {
        var request = new JsonObject
        {
            ["b"] = new JsonArray(b.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
            ["signal"] = new JsonArray(y.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
            ["method"] = nonlinear ? "signal_nonlinear" : "log_linear",
        };
        var r = DiffusionInversion.Calibration.Fit(request);
        double[] Vec(string key) => r[key]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        return new(r["diffusion_m2_s"]!.GetValue<double>(), r["amplitude"]!.GetValue<double>(), r["se_diffusion_m2_s"]!.GetValue<double>(),
            Vec("prediction"), Vec("residual"), r["r2_signal"]?.GetValue<double>(), r["warnings"]!.AsArray().Select(v => v!.GetValue<string>()).ToArray());
    }

    /// <summary>D → apparent molecular mass under a molecular calibration (and concentration ratio).</summary>
    /// <remarks>
    /// D (10⁻⁹ m²/s) → M = (D·10⁻⁹/K)^(−1/α) under the model's published law; with the concentration
    /// correction D is first taken to infinite dilution, D∞ = Dc·exp(k·C^ν). Outside the law's mass domain
    /// (or for a non-positive D) the mass is NaN. A model without sourced constants is refused.
    /// </remarks>
    public static (double[] Values, string Equation) Map(double[] diffusion, AnalysisSettings molecular, double concentrationRatio)
    {
        var id = MolecularCalibration.Resolve(molecular);
        var model = MolecularCalibration.Model(id) ?? throw new InvalidDataException(UiText.L(
            $"El modelo molecular «{MolecularCalibration.Label(id)}» no está disponible: no hay constantes publicadas en Knowledge/molecular-models.json.",
            $"Molecular model '{MolecularCalibration.Label(id)}' is unavailable: no published constants in Knowledge/molecular-models.json."));
        double dilution = 1;
        if (molecular.ApplyConcentrationCorrection)
        {
            MolecularCalibration.ValidateConcentration(molecular);
            double k = molecular.ConcentrationLaw == "constant" ? molecular.ConcentrationK!.Value
                : model.FamilyConcentrationK ?? throw new InvalidDataException(UiText.L("El modelo no publica k(M) de familia: use la ley constante con su fuente.",
                    "The model publishes no family k(M): use the constant law with its source."));
            if (!(double.IsFinite(concentrationRatio) && concentrationRatio >= 0))
                throw new InvalidDataException(UiText.L("La corrección de concentración necesita las masas de soluto y disolvente.", "The concentration correction needs the solute and solvent masses."));
            dilution = Math.Exp(k * Math.Pow(concentrationRatio, molecular.ConcentrationNu));
        }
        var values = diffusion.Select(d =>
        {
            double m = Math.Pow(d * dilution * 1e-9 / model.K, -1 / model.Alpha);
            return d > 0 && double.IsFinite(m) && m >= model.MinMassDa && m <= model.MaxMassDa ? m : double.NaN;
        }).ToArray();
        return (values, MolecularCalibration.Equation(molecular));
    }
}

/// <summary>The instrument's encoding coefficient for an acquisition.</summary>
public static class NativeCalibration
{
    /// <summary>Source of the coefficient and the coefficient itself: b = (g%/100)²/coefficient·10⁹ s/m².</summary>
    public static (string Source, double Coefficient) Resolve(AnalysisSettings settings, NumericExperimentInfo acquisition)
    {
        var profile = Profile(settings);
        profile.ValidateAcquisition(acquisition);
        if (!profile.IsAbsolute)
            return double.IsFinite(profile.Coefficient) && profile.Coefficient > 0 ? ("reference:" + profile.Id, profile.Coefficient)
                : throw new InvalidDataException(UiText.L("El coeficiente del patrón debe ser finito y positivo.", "The standard's coefficient must be finite and positive."));
        if (profile.UsesExplicitInputs)
            throw new InvalidDataException(UiText.L("El perfil usa valores explícitos por experimento: confirme la entrada de gradientes de la rampa.",
                "The profile takes explicit per-experiment values: confirm the ramp's gradient input."));
        // b = (g%/100)²·γ²·G100²·H, so the coefficient of b = (g%/100)²·10⁹/C is 10⁹/(γ²·G100²·H).
        double gamma = profile.GammaRadPerSecondTesla, g100 = profile.Gradient100TPerM;
        return ("absolute:" + profile.Id, 1e9 / (gamma * gamma * g100 * g100 * TimingIntegral(profile, acquisition)));
    }

    /// <summary>The custom profile, else the built-in recipe named by ProbeType (its Id or Name).</summary>
    internal static CalibrationProfile Profile(AnalysisSettings settings) =>
        settings.CustomCalibration ?? ProbeCalibrationCatalogue.Create().FirstOrDefault(p =>
            p.Id.Equals(settings.ProbeType.Trim(), StringComparison.OrdinalIgnoreCase) || p.Name.Equals(settings.ProbeType.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException(UiText.L($"No hay calibración de gradiente para la sonda «{settings.ProbeType}»: elija una receta integrada o un perfil propio.",
            $"No gradient calibration for probe '{settings.ProbeType}': choose a built-in recipe or a user profile."));

    /// <summary>
    /// H = δ²·F (s³) of one acquisition through 002's Calibration.Timing, so b = γ²·G²·H. The one timing
    /// helper of Resolve and GradientInput: δ is 002's little delta (2·P30 for bipolar programs), Δ its D20,
    /// τ the gradient recovery D16 of bipolar families.
    /// </summary>
    internal static double TimingIntegral(CalibrationProfile profile, NumericExperimentInfo acquisition)
    {
        if (acquisition.GradientDurationS is not > 0 || acquisition.DiffusionTimeS is not > 0)
            throw new InvalidDataException(UiText.L($"El experimento {acquisition.Number} no tiene δ y Δ resueltos.", $"Experiment {acquisition.Number} has no resolved δ and Δ."));
        string family = Snake(profile.SequenceFamily);
        double tau = 0;
        if (family.EndsWith("bipolar", StringComparison.Ordinal))
        {
            tau = DiffusionInversion.Jcamp.Read(System.IO.Path.Combine(acquisition.Directory, "acqus"), true).AtNumber("D", 16);
            if (!double.IsFinite(tau) || tau < 0)
                throw new InvalidDataException(UiText.L($"El experimento {acquisition.Number} no declara D16 (retardo de recuperación).", $"Experiment {acquisition.Number} does not state D16 (gradient recovery delay)."));
        }
        // "sequence" is 002's analytic integral of the waveform; "coefficients" is the fixed-coefficient form
        // Δ − 0.32525·δ − τ/2, which 002 names legacy_smsq_032525 and allows only for bipolar SMSQ10.
        string model = profile.TimingModel switch
        {
            "sequence" => "analytic",
            "coefficients" => "legacy_smsq_032525",
            _ => throw new InvalidDataException(UiText.L("Modelo temporal desconocido.", "Unknown timing model.")),
        };
        var timing = DiffusionInversion.Calibration.Timing(new JsonObject
        {
            ["family"] = family, ["shape"] = Snake(profile.Waveform), ["delta_s"] = acquisition.GradientDurationS.Value,
            ["Delta_s"] = acquisition.DiffusionTimeS.Value, ["tau_s"] = tau, ["model"] = model,
        });
        return timing["H_s3"]!.GetValue<double>();
    }

    // The profile's names are camelCase (oneShot, sineSquared); 002's are snake_case (one_shot, sine_squared).
    static string Snake(string name) => System.Text.RegularExpressions.Regex.Replace(name.Trim(), "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}

/// <summary>
/// The reference (MATLAB) analysis engine: the program's own side of the exchange. It writes the
/// per-signal decays as a JSON request, runs <c>Settings.MatlabExecutable request.json reply.json</c>
/// (a MATLAB program compiled or wrapped to take the two paths) and reads the reply. Requests carry a
/// "kind" so one engine can answer several; this service sends "inversion".
/// </summary>
public sealed class MatlabAnalysisService
{
    /// <summary>How long one engine call may take before it is stopped.</summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Inverts one decay y(x) (x = b·C/10⁹, σ per acquisition) on <paramref name="grid"/> (units of C).
    /// Reply: {"kind":"inversion","signals":[{"weights":[grid],"prediction":[x],"converged":bool,"iterations":n,"method":"…"}]} or {"error":"…"}.
    /// </summary>
    public DiffusionInversion.FitResult Fit(AnalysisSettings settings, double[] x, double[] y, double[] sigma, double[] grid)
    {
        var request = new JsonObject
        {
            ["kind"] = "inversion", ["method"] = settings.InversionMethod, ["x"] = Array(x), ["grid"] = Array(grid),
            ["signals"] = new JsonArray(new JsonObject { ["y"] = Array(y), ["sigma"] = Array(sigma) }),
        };
        var reply = Call(settings.MatlabExecutable, request);
        var signal = reply["signals"]?.AsArray().SingleOrDefault() ?? throw new InvalidDataException(UiText.L("MATLAB no devolvió la señal.", "MATLAB returned no signal."));
        double[] Vector(string key, int length)
        {
            var v = signal[key]?.AsArray().Select(n => n!.GetValue<double>()).ToArray() ?? [];
            return v.Length == length && v.All(double.IsFinite) ? v
                : throw new InvalidDataException(UiText.L($"Respuesta de MATLAB no válida: «{key}».", $"Invalid MATLAB reply: '{key}'."));
        }
        var weights = Vector("weights", grid.Length);
        var prediction = Vector("prediction", x.Length);
        var masses = new double[grid.Length, 1];
        for (int j = 0; j < grid.Length; j++) masses[j, 0] = weights[j];
        var predicted = new double[x.Length, 1];
        var residual = new double[x.Length, 1];
        for (int i = 0; i < x.Length; i++) { predicted[i, 0] = prediction[i]; residual[i, 0] = prediction[i] - y[i]; }
        return new DiffusionInversion.FitResult("matlab:" + (signal["method"]?.GetValue<string>() ?? settings.InversionMethod), grid, masses, predicted, residual,
            Enumerable.Range(0, x.Length).Sum(i => residual[i, 0] * residual[i, 0]), signal["converged"]?.GetValue<bool>() ?? false,
            signal["iterations"]?.GetValue<int>() ?? 0, new() { ["engine"] = "matlab" });
    }

    /// <summary>Runs the engine on one request and returns its reply; an "error" in the reply or a failed exit throws.</summary>
    public static JsonObject Call(string executable, JsonObject request)
    {
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            throw new InvalidOperationException(UiText.L($"No se encuentra el ejecutable de MATLAB: «{executable}». Configúrelo en Ajustes.",
                $"MATLAB executable not found: '{executable}'. Set it in Settings."));
        var folder = Path.Combine(Path.GetTempPath(), "pelbetor-matlab-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string requestPath = Path.Combine(folder, "request.json"), replyPath = Path.Combine(folder, "reply.json");
            File.WriteAllText(requestPath, request.ToJsonString());
            var start = new System.Diagnostics.ProcessStartInfo(executable) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(requestPath);
            start.ArgumentList.Add(replyPath);
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("MATLAB did not start.");
            var error = process.StandardError.ReadToEndAsync();
            _ = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(Timeout))
            {
                process.Kill(entireProcessTree: true);
                throw new TimeoutException(UiText.L("MATLAB no respondió a tiempo.", "MATLAB did not answer in time."));
            }
            // The engine's own error message, when it wrote one, says more than its exit code.
            var reply = File.Exists(replyPath) ? JsonNode.Parse(File.ReadAllText(replyPath)) as JsonObject : null;
            if (reply?["error"] is { } message) throw new InvalidOperationException("MATLAB: " + message);
            if (process.ExitCode != 0 || reply is null)
                throw new InvalidOperationException(UiText.L($"MATLAB terminó con código {process.ExitCode}: {error.Result.Trim()}", $"MATLAB exited with code {process.ExitCode}: {error.Result.Trim()}"));
            return reply;
        }
        finally { Directory.Delete(folder, true); }
    }

    static JsonArray Array(double[] values) => new(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray());
}

/// <summary>Rules of an inversion recipe held in AnalysisSettings.</summary>
public static class InversionSettings
{
    /// <summary>The fixed-grid methods DiffusionInversion's Solvers.FitGrid accepts.</summary>
    public static readonly string[] GridMethods =
    [
        "nnls", "tikhonov", "flint", "gnat_ilt_nnls", "kaczmarz", "l1_ls_nonnegative", "flint_fista", "omp", "brd", "pdhg_l1",
        "itamed", "elastic_net", "group_sparse", "train", "curvature_reweighted", "palma", "lowrank_sparse", "reweighted_lowrank_sparse",
    ];

    public static bool UsesTrain(AnalysisSettings settings) => settings.InversionMethod == "train";

    /// <summary>Methods whose GridOptions.Regularization changes the solution.</summary>
    public static bool UsesPenalty(string method) => GridMethods.Contains(method) && method is not ("nnls" or "train" or "omp");

    /// <summary>Methods that use the difference-operator order (Tikhonov-type smoothing).</summary>
    public static bool UsesOrder(string method) => method is "tikhonov" or "gnat_ilt_nnls" or "elastic_net" or "curvature_reweighted";

    /// <summary>Methods with a separate L1 (sparsity) weight.</summary>
    public static bool UsesSparse(string method) => method is "elastic_net" or "lowrank_sparse" or "reweighted_lowrank_sparse";

    /// <summary>An L-curve search needs a single penalty to scan, on the catalogue engine.</summary>
    public static bool SupportsLcurve(AnalysisSettings settings) => settings.InversionEngine == "api" && UsesPenalty(settings.InversionMethod);

    public static string ParameterName(AnalysisSettings settings) => settings.InversionMethod switch
    {
        "train" => "termFac",
        "elastic_net" => "lambda_2",
        "itamed" or "group_sparse" => "lambda_1",
        "palma" or "omp" => "noise_radius",
        _ => "lambda",
    };

    /// <summary>
    /// The kernel grid in units of the base coefficient (D = value·coefficient). Diffusion limits
    /// are MEASURED when a support policy is set, otherwise CORRECTED and divided by the total
    /// correction (correctedCoefficient = coefficient·fRef·fT); the kernel axis mode uses its own
    /// limits. Spacing is logarithmic unless the settings ask for linear.
    /// </summary>
    public static double[] Axis(AnalysisSettings settings, double coefficient, double correctedCoefficient)
    {
        if (!(coefficient > 0) || !(correctedCoefficient > 0) || !double.IsFinite(coefficient) || !double.IsFinite(correctedCoefficient))
            throw new ArgumentException(UiText.L("Coeficiente de codificación no válido.", "Invalid encoding coefficient."));
        double lo, hi;
        if (settings.InversionAxisMode == "diffusion")
        {
            double scale = settings.SupportPolicy is null && settings.AutomaticSupport is null ? correctedCoefficient : coefficient;
            lo = settings.MinimumDiffusion / scale; hi = settings.MaximumDiffusion / scale;
        }
        else { lo = settings.MinimumKernelCoefficient; hi = settings.MaximumKernelCoefficient; }
        int n = settings.GridSize;
        if (!(lo > 0) || !(hi > lo) || n < 2) throw new ArgumentException(UiText.L("Malla de inversión no válida.", "Invalid inversion grid."));
        return settings.GridSpacing == "linear"
            ? Enumerable.Range(0, n).Select(i => lo + (hi - lo) * i / (n - 1)).ToArray()
            : Enumerable.Range(0, n).Select(i => Math.Exp(Math.Log(lo) + (Math.Log(hi) - Math.Log(lo)) * i / (n - 1))).ToArray();
    }
}

/// <summary>One entry of the map-algorithm menu: the id shown, the algorithm it runs and, for catalogue grids, the 002 method.</summary>
public sealed record DiffusionMapChoice(string Id, string MapAlgorithm, string GridMethod, string? Protocol, string NameEs, string NameEn, string DescriptionEs, string DescriptionEn)
{
    public string Name(string language) => language == "es" ? NameEs : NameEn;
    public string Description(string language) => language == "es" ? DescriptionEs : DescriptionEn;
}

/// <summary>The algorithms a DOSY map can be computed with.</summary>
public static class DiffusionAlgorithmCatalogue
{
    public static IReadOnlyList<DiffusionMapChoice> MapChoices { get; } = Build();

    static DiffusionMapChoice[] Build()
    {
        var list = new List<DiffusionMapChoice>
        {
            new("grid:train", "train-per-bin", "train", null, "TRAIn por bin · nativo", "TRAIn per bin · native",
                "Mismo TRAIn y NNLS que el análisis por señal, aplicado a cada bin.", "Same TRAIn and NNLS as single-signal analysis, applied to every bin."),
            new("mf-nnls256", "mf-nnls256", "", null, "MF-NNLS256", "MF-NNLS256",
                "Distribuciones compartidas por factorización con NNLS acelerado.", "Shared distributions by factorisation with accelerated NNLS."),
            new("train-mf-historical", "train-mf-historical", "", "legacy-v1", "TRAIn-MF histórico", "Historical TRAIn-MF",
                "Reproducción histórica: resta mínimos y recorta negativos; exploratorio.", "Historical replay: subtracts minima and clips negatives; exploratory."),
            new("train-mf-signed-v2", "train-mf-historical", "", "signed-v2", "TRAIn-MF signed-v2", "TRAIn-MF signed-v2",
                "TRAIn-MF con señal real con signo (revisión anterior).", "TRAIn-MF on the signed real signal (previous revision)."),
            new("train-mf-signed-v2.2", "train-mf-historical", "", "signed-v2.2", "TRAIn-MF signed-v2.2", "TRAIn-MF signed-v2.2",
                "Modelo nulo y rango predictivo con filas reservadas; no especies.", "Null model and predictive rank with held-out rows; not species."),
            new("silt-dosy", "silt-dosy", "", null, "SILT-DOSY", "SILT-DOSY",
                "Distribución conjunta en rejilla, low-rank + sparse.", "Joint grid distribution, low-rank + sparse."),
            new("silt-original", "silt-original", "", null, "SILT original", "Original SILT",
                "SILT original (ADSpLRU) con los valores del script.", "Original SILT (ADSpLRU) with the script's values."),
            new("rai-s", "rai-s", "", null, "RAI-S · componentes discretas", "RAI-S · discrete components",
                "Componentes discretas compartidas, orden automático 0–4.", "Shared discrete components, automatic order 0–4."),
            new("dome-s", "dome-s", "", null, "DOME-S · componentes discretas", "DOME-S · discrete components",
                "Componentes discretas compartidas, orden automático 0–4.", "Shared discrete components, automatic order 0–4."),
        };
        foreach (var method in InversionSettings.GridMethods.Where(m => m != "train"))
            list.Add(new("grid:" + method, "grid-api", method, null, "Malla · " + method, "Grid · " + method,
                $"Método de malla fija «{method}» de la biblioteca diffusion-inversion, por bin.", $"Fixed-grid method '{method}' of the diffusion-inversion library, per bin."));
        return list.ToArray();
    }

    /// <summary>The menu id that reproduces a recipe (inverse of choosing an entry).</summary>
    public static string SelectionId(DosyOptions options) => options.Algorithm switch
    {
        "train-per-bin" => "grid:train",
        "grid-api" when options.ApiGridSettings is { } s => "grid:" + s.InversionMethod,
        "train-mf-historical" when options.MfProtocol is "signed-v2" or "signed-v2.2" => "train-mf-" + options.MfProtocol,
        _ => options.Algorithm,
    };

    /// <summary>Keeps a catalogue grid's own settings on the recipe's D range, bin count and spacing.</summary>
    public static DosyOptions WithGridGeometry(DosyOptions options)
    {
        if (options.ApiGridSettings is { } s)
        {
            s.InversionAxisMode = "diffusion";
            s.MinimumDiffusion = options.MinimumD; s.MaximumDiffusion = options.MaximumD;
            s.GridSize = options.Bins; s.GridSpacing = options.TrainGridSpacing;
        }
        return options;
    }
}
