using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Review record of a probe-library entry: who checked its conditions and what they saw.</summary>
public sealed class ProbeLibraryConditions
{
    public string ReviewEvidence { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public DateTimeOffset ReviewedUtc { get; set; }
    public string ProfileSha256 { get; set; } = "";

    public string Describe() => $"{Reviewer} · {ReviewedUtc:yyyy-MM-dd} · {ReviewEvidence} · SHA256 {ProfileSha256}";
}

/// <summary>
/// A user calibration of the gradient encoding for one probe, pulse program, waveform and nucleus
/// ("reference": diffusion standard; "absolute": calibrated gradient), plus the detection options a
/// ramp copies when the profile is applied. It mirrors the profile 002's <c>Calibration.Encoding</c> checks.
/// </summary>
public sealed class CalibrationProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public bool Reviewed { get; set; }
    public bool ComparisonOnly { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public string ProbeName { get; set; } = "";
    public string PulseProgram { get; set; } = "";
    public string GradientShape { get; set; } = "";
    public string Nucleus { get; set; } = "1H";
    /// <summary>"reference" (diffusion standard) or "absolute" (calibrated gradient).</summary>
    public string Method { get; set; } = "reference";
    /// <summary>Absolute input: "percentage" (GPZ % × G at 100 %), "gradientList" or "bValues" per experiment.</summary>
    public string AbsoluteInputMode { get; set; } = "percentage";
    /// <summary>Native coefficient: b = (g%/100)² / Coefficient · 10⁹ s/m².</summary>
    public double Coefficient { get; set; }
    public double Gradient100TPerM { get; set; }
    public double GammaRadPerSecondTesla { get; set; } = 2.6752218708e8;
    public string TimingModel { get; set; } = "coefficients";
    public string SequenceFamily { get; set; } = "bipolar";
    public string Waveform { get; set; } = "smsq10";
    public ProbeLibraryConditions? ProbeLibrary { get; set; }
    public string? ExperimentExpression { get; set; }

    // Detection options copied onto the ramp (SampleConfiguration) when the profile is applied.
    public bool ShowNegativeAreas { get; set; }
    public double MinimumProbability { get; set; }
    public string? NoiseCriterion { get; set; }
    public string? ProcessingFlow { get; set; }
    public string? OperatingMethod { get; set; }
    public bool PreciseMethod { get; set; }
    public bool UseMatchingReferenceOnly { get; set; }
    public double ReferenceMaximumResidual { get; set; }
    public double ReferenceMaximumDeviationCount { get; set; }
    public double ReferenceMinimumScale { get; set; }
    public double ReferenceMaximumScale { get; set; }
    public string? ReferenceNotFoundBehavior { get; set; }
    public bool RequireReferenceAgreement { get; set; }
    public double ReferenceMaximumInterquartileRange { get; set; }
    public string? SignalAlgorithm { get; set; }
    public double MinimumCoverage { get; set; }
    public bool UseSeriesReference { get; set; }
    public string? PhaseCorrection { get; set; }
    public int ZeroFillFTLevel { get; set; }
    public bool Excision { get; set; }
    public double ExcisionCoefficient { get; set; }
    public bool ShowMultiplicities { get; set; }
    public double MultiplicityChemShift { get; set; }
    public double MultiplicityJ { get; set; }
    public bool SEArea { get; set; }
    public bool SURE { get; set; }
    public bool OTAS { get; set; }
    public bool S_OTAS { get; set; }
    public double RangeOfAnalysisPercentage { get; set; }
    public string? ReferenceCheckMode { get; set; }
    public string? ReferenceFactorModel { get; set; }
    public string? ChemicalComposition { get; set; }
    public double MaximumSplitRelativeError { get; set; }
    public bool CalculateConfidenceIntervals { get; set; }
    public double MinimumTotalProbability { get; set; }
    public double MinimumNoiseFreeProbability { get; set; }
    public double MinimumTotalSmallSignalProbability { get; set; }
    public double MinimumNoiseFreeSmallSignalProbability { get; set; }
    public double SmallSignalRatio { get; set; }
    public int MinimumPeakPicksPerSplit { get; set; }
    public double ChemicalShiftOffsetPPM { get; set; }
    public int FilterPoints { get; set; }
    public bool EnableAssignmentMode { get; set; }
    public bool ProcessSingleConfirmedSplit { get; set; }
    public double MultipletMaximumJ { get; set; }
    public bool ExtractPeakSNRsResult { get; set; }
    public bool ExtractPeakPositionProbabilityResult { get; set; }
    public bool ExtractCompleteSplitRecallResult { get; set; }
    public bool ExtractSplitMisassignmentProbabilityResult { get; set; }
    public bool ExtractSplitRelativeErrorResult { get; set; }
    public bool ExtractPeakConfidenceIntervalsResult { get; set; }
    public bool ExtractShortListedSplitsResult { get; set; }
    public bool ExtractInvalidSplitIssuesResult { get; set; }
    public bool ExtractPreliminarySplitImpactResult { get; set; }
    public bool ExtractAssignmentGridResult { get; set; }
    public bool ExtractMinimumSNRResult { get; set; }
    public bool ExtractReferenceCenterShiftResult { get; set; }
    public bool ExtractNoiseNormalizedSplitResult { get; set; }
    public bool ExtractReferenceFactorsResult { get; set; }
    public bool ExtractFittingErrorResult { get; set; }
    public bool ExtractPeakPicksPerSplitResult { get; set; }
    public bool ExtractSmallSignalColumnsResult { get; set; }

    [JsonIgnore] public bool IsAbsolute => Method == "absolute";
    /// <summary>Absolute profiles with a value per experiment need the ramp's confirmed GradientInput.</summary>
    [JsonIgnore] public bool UsesExplicitInputs => IsAbsolute && AbsoluteInputMode is "gradientList" or "bValues";
    /// <summary>SHA-256 of the whole profile, stored with a ramp so its options can be traced to the profile.</summary>
    [JsonIgnore] public string SourceHash => ReferenceHashing.Json(this);

    /// <summary>The same identity rules 002 applies before it computes b: a named, sourced profile of one probe, program, waveform and nucleus.</summary>
    public void Validate()
    {
        var missing = new List<string>();
        foreach (var (name, value) in new[] { ("Id", Id), ("Name", Name), ("Source", Source), ("ProbeName", ProbeName), ("PulseProgram", PulseProgram), ("GradientShape", GradientShape), ("Nucleus", Nucleus) })
            if (string.IsNullOrWhiteSpace(value)) missing.Add(name);
        if (missing.Count > 0)
            throw new InvalidDataException(ReferenceText.Pick("Faltan datos del perfil: ", "Missing profile fields: ") + string.Join(", ", missing));
        if (Method is not ("reference" or "absolute"))
            throw new InvalidDataException(ReferenceText.Pick("Método de calibración desconocido.", "Unknown calibration method."));
        if (IsAbsolute)
        {
            if (AbsoluteInputMode is not ("percentage" or "gradientList" or "bValues"))
                throw new InvalidDataException(ReferenceText.Pick("Modo de entrada absoluto desconocido.", "Unknown absolute input mode."));
            if (AbsoluteInputMode == "percentage" && !(double.IsFinite(Gradient100TPerM) && Gradient100TPerM > 0))
                throw new InvalidDataException(ReferenceText.Pick("El gradiente al 100 % debe ser finito y positivo.", "The gradient at 100% must be finite and positive."));
            // 002 rejects a 1H gamma outside 0.1 % of the rad/s/T value (it catches Hz/T inputs).
            if (!(double.IsFinite(GammaRadPerSecondTesla) && GammaRadPerSecondTesla > 0) ||
                Nucleus == "1H" && Math.Abs(GammaRadPerSecondTesla / 2.6752218708e8 - 1) >= 1e-3)
                throw new InvalidDataException(ReferenceText.Pick("γ debe estar en rad/s/T.", "γ must be in rad/s/T."));
        }
        else if (!(double.IsFinite(Coefficient) && Coefficient > 0))
            throw new InvalidDataException(ReferenceText.Pick("El coeficiente del patrón debe ser finito y positivo.", "The standard's coefficient must be finite and positive."));
        if (TimingModel is not ("coefficients" or "sequence"))
            throw new InvalidDataException(ReferenceText.Pick("Modelo temporal desconocido.", "Unknown timing model."));
    }

    /// <summary>An acquisition may use the profile only with the same pulse program and nucleus (trimmed, case-insensitive, as 002 compares).</summary>
    public void ValidateAcquisition(NumericExperimentInfo acquisition)
    {
        if (!Same(acquisition.PulseProgram, PulseProgram) || !Same(acquisition.ObservedNucleus, Nucleus))
            throw new InvalidDataException(ReferenceText.Pick(
                $"El experimento {acquisition.Number} ({acquisition.PulseProgram}, {acquisition.ObservedNucleus}) no corresponde al perfil ({PulseProgram}, {Nucleus}).",
                $"Experiment {acquisition.Number} ({acquisition.PulseProgram}, {acquisition.ObservedNucleus}) does not match the profile ({PulseProgram}, {Nucleus})."));
        static bool Same(string a, string b) => a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The built-in probe recipes offered as starting points for a user profile.</summary>
public static class ProbeCalibrationCatalogue
{
    /// <summary>Knowledge/probe-recipes.json: each recipe's figures name the documentation or publication they come from.</summary>
    public static string CataloguePath => Path.Combine(AppContext.BaseDirectory, "Knowledge", "probe-recipes.json");

    /// <summary>
    /// The shipped recipes, read afresh so a caller may edit its copy. Nominal figures stay unreviewed:
    /// the internal reference's fRef corrects what a nominal gradient leaves.
    /// </summary>
    public static IReadOnlyList<CalibrationProfile> Create()
    {
        if (!File.Exists(CataloguePath))
            throw new FileNotFoundException(ReferenceText.Pick("Falta el catálogo de sondas integrado.", "The built-in probe catalogue is missing."), CataloguePath);
        var recipes = System.Text.Json.JsonSerializer.Deserialize<CalibrationProfile[]>(File.ReadAllText(CataloguePath), JsonDefaults.Options) ?? [];
        foreach (var recipe in recipes) recipe.Validate();
        return recipes;
    }
}

/// <summary>One applied probe-library calibration, with what it replaced, kept in the project history.</summary>
public sealed class ProbeLibraryRevision
{
    public Guid RevisionId { get; set; } = Guid.NewGuid();
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string AcquisitionFingerprint { get; set; } = "";
    public string PreviousBuiltInProbe { get; set; } = "";
    public CalibrationProfile? PreviousCalibration { get; set; }
    public CalibrationProfile Calibration { get; set; } = new();
    public string Evidence { get; set; } = "";
}

/// <summary>The shared probe library of the workstation.</summary>
public sealed class ProbeLibraryRuntime
{
    public static ProbeLibraryRuntime Shared { get; } = new(new ApplicationPreferencesStore(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelbeTor", "probe_library.json"));

    readonly ApplicationPreferencesStore _local;

    // The workstation's shared store is a file on this machine (every user's program reads it);
    // there is no library server.
    internal ProbeLibraryRuntime(ApplicationPreferencesStore local, string sharedPath)
    {
        _local = local;
        SharedPath = sharedPath;
    }

    public string SharedPath { get; }

    /// <summary>
    /// Synchronizes the local probe library with its shared store: a two-way merge by <c>Id</c> in
    /// which the newer <c>UpdatedUtc</c> wins. Only reviewed library entries are pushed, so a draft
    /// never reaches other users; each side is rewritten only when it changed.
    /// </summary>
    public Task AutoSynchronizeAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var preferences = _local.Load();
        var shared = File.Exists(SharedPath)
            ? JsonSerializer.Deserialize<List<CalibrationProfile>>(File.ReadAllText(SharedPath), JsonDefaults.Options)
              ?? throw new InvalidDataException("Empty probe library: " + SharedPath)
            : new List<CalibrationProfile>();
        ct.ThrowIfCancellationRequested();
        bool pulled = Merge(preferences.CalibrationProfiles, shared);
        bool pushed = Merge(shared, preferences.CalibrationProfiles.Where(p => p.Reviewed && p.ProbeLibrary is not null));
        ct.ThrowIfCancellationRequested();
        if (pushed) AtomicFile.WriteAllText(SharedPath, JsonSerializer.Serialize(shared, JsonDefaults.Options));
        if (pulled) _local.Save(preferences);
    }, ct);

    /// <summary>Adds each incoming profile whose Id is new, or replaces an older one; true when the target changed.</summary>
    static bool Merge(List<CalibrationProfile> target, IEnumerable<CalibrationProfile> incoming)
    {
        bool changed = false;
        foreach (var profile in incoming.ToArray())
        {
            int i = target.FindIndex(p => p.Id == profile.Id);
            if (i < 0) target.Add(profile);
            else if (profile.UpdatedUtc > target[i].UpdatedUtc) target[i] = profile;
            else continue;
            changed = true;
        }
        return changed;
    }
}

/// <summary>
/// The D → molar-mass models: "ps"/"ppg" high-dilution curves, "empirical" concentration model;
/// "standard" and "infiniteDilution" are legacy models kept for archived projects.
/// </summary>
public static class MolecularCalibration
{
    static readonly string[] Known = ["ps", "ppg", "empirical", "standard", "infiniteDilution"];

    /// <summary>The recorded model; a project without one is refused rather than given a default curve.</summary>
    public static string Resolve(AnalysisSettings settings)
    {
        var id = settings.MolecularCalibration?.Trim() ?? "";
        return Known.Contains(id) ? id : throw new InvalidDataException(ReferenceText.Pick(
            $"Modelo molecular no registrado o desconocido («{id}»). Seleccione PS, PPG o el modelo empírico explícitamente.",
            $"Molecular model not recorded or unknown ('{id}'). Select PS, PPG or the empirical model explicitly."));
    }

    public static bool IsLegacy(string model) => model is "standard" or "infiniteDilution";

    public static string Label(string model) => model switch
    {
        "ps" => ReferenceText.Pick("PS · alta dilución", "PS · high dilution"),
        "ppg" => ReferenceText.Pick("PPG · alta dilución", "PPG · high dilution"),
        "empirical" => ReferenceText.Pick("Concentración · modelo empírico común", "Concentration · shared empirical model"),
        "standard" => ReferenceText.Pick("Histórico · curva estándar", "Legacy · standard curve"),
        "infiniteDilution" => ReferenceText.Pick("Histórico · dilución infinita", "Legacy · infinite dilution"),
        _ => model
    };

    /// <summary>
    /// The one-line D → M law of the recorded model with its published constants (D in 10⁻⁹ m²/s at the
    /// model's reference temperature), plus the concentration law when it is applied; a model without
    /// sourced constants says it is unavailable instead of showing a curve.
    /// </summary>
    public static string Equation(AnalysisSettings settings)
    {
        var id = Resolve(settings);
        var model = Model(id);
        string law = model is null
            ? ReferenceText.Pick($"D = K·M^(−α): modelo «{Label(id)}» no disponible (sin constantes publicadas en Knowledge/molecular-models.json).",
                $"D = K·M^(−α): model '{Label(id)}' unavailable (no published constants in Knowledge/molecular-models.json).")
            : FormattableString.Invariant($"D = {model.K:G6} m²/s · M^(−{model.Alpha:G6}) · {model.MinMassDa:G4}–{model.MaxMassDa:G4} Da · {model.ReferenceTemperatureK:G5} K");
        if (!settings.ApplyConcentrationCorrection) return law;
        string k = settings.ConcentrationLaw == "constant" ? (settings.ConcentrationK ?? double.NaN).ToString("G6", System.Globalization.CultureInfo.InvariantCulture)
            : ReferenceText.Pick("k(M) de la familia", "family k(M)");
        return law + FormattableString.Invariant($" · Dηc = Dη∞·exp(−k·C^ν), k = {k}, ν = {settings.ConcentrationNu:G6}, C = m(soluto)/m(disolvente) mg/mg");
    }

    public static string Description(AnalysisSettings settings)
    {
        var id = Resolve(settings);
        string use = id switch
        {
            "ps" or "ppg" => ReferenceText.Pick("curva de alta dilución de esa familia", "high-dilution curve of that family"),
            "empirical" => ReferenceText.Pick($"un modelo común desarrollado con PS; ley {settings.ConcentrationLaw}, ν = {settings.ConcentrationNu}, k = {settings.ConcentrationK?.ToString() ?? "k(M)"}, fuente: {settings.ConcentrationParameterSource}",
                $"one shared model developed with PS; law {settings.ConcentrationLaw}, ν = {settings.ConcentrationNu}, k = {settings.ConcentrationK?.ToString() ?? "k(M)"}, source: {settings.ConcentrationParameterSource}"),
            _ => ReferenceText.Pick("conservado para proyectos archivados", "kept for archived projects"),
        };
        string source = Model(id)?.Source ?? ReferenceText.Pick("no disponible: sin constantes publicadas", "unavailable: no published constants");
        return $"{Label(id)} · {use} · {source}" + (string.IsNullOrWhiteSpace(settings.MolecularCalibrationOrigin) ? "" : " · " + settings.MolecularCalibrationOrigin);
    }

    /// <summary>One published D = K·M^(−α) law (K in m²/s) with its mass domain, reference temperature and source.</summary>
    public sealed record MolecularModel(string Id, double K, double Alpha, double MinMassDa, double MaxMassDa, double ReferenceTemperatureK, string Source, double? FamilyConcentrationK = null);

    sealed record MolecularModelFile(string Note, MolecularModel[] Models);

    /// <summary>Knowledge/molecular-models.json, unless a test points its own flow at its own file.</summary>
    internal static string ModelsPath => ModelsPathOverride.Value ?? Path.Combine(AppContext.BaseDirectory, "Knowledge", "molecular-models.json");
    internal static readonly AsyncLocal<string?> ModelsPathOverride = new();

    /// <summary>The shipped law of a model id, or null when no sourced entry exists for it.</summary>
    public static MolecularModel? Model(string id)
    {
        if (!File.Exists(ModelsPath)) throw new FileNotFoundException(ReferenceText.Pick("Falta el archivo de modelos moleculares.", "The molecular model file is missing."), ModelsPath);
        var file = System.Text.Json.JsonSerializer.Deserialize<MolecularModelFile>(File.ReadAllText(ModelsPath), JsonDefaults.Options);
        var model = file?.Models?.FirstOrDefault(m => m.Id == id);
        if (model is not null && !(model.K > 0 && model.Alpha > 0 && model.MinMassDa > 0 && model.MaxMassDa > model.MinMassDa && !string.IsNullOrWhiteSpace(model.Source)))
            throw new InvalidDataException(ReferenceText.Pick($"La entrada del modelo «{id}» no es válida.", $"The entry of model '{id}' is invalid."));
        return model;
    }

    /// <summary>The current system ties concentration correction to the empirical model and clears it for every other model.</summary>
    public static void UseCurrentConcentrationSystem(AnalysisSettings settings) =>
        settings.ApplyConcentrationCorrection = Resolve(settings) == "empirical";

    /// <summary>Pins the molecular recipe of a calculation so later edits cannot change what it used.</summary>
    public static void Freeze(AnalysisSettings settings)
    {
        settings.MolecularCalibration = Resolve(settings);
        if (settings.ApplyConcentrationCorrection) return;
        // Without the correction its parameters mean nothing; the class defaults keep frozen copies comparable.
        var defaults = new AnalysisSettings();
        settings.ConcentrationLaw = defaults.ConcentrationLaw;
        settings.ConcentrationNu = defaults.ConcentrationNu;
        settings.ConcentrationK = defaults.ConcentrationK;
        settings.ConcentrationParameterSource = defaults.ConcentrationParameterSource;
    }

    /// <summary>A readable, stable key of the molecular recipe (e.g. "ps|dilute", "empirical|conc|family|nu=1|k="), equal for frozen and unfrozen copies.</summary>
    public static string ProtocolKey(AnalysisProject project)
    {
        var settings = AnalysisRunner.Clone(project.Settings);
        Freeze(settings);
        if (!settings.ApplyConcentrationCorrection) return settings.MolecularCalibration + "|dilute";
        string R(double? v) => v?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return $"{settings.MolecularCalibration}|conc|{settings.ConcentrationLaw}|nu={R(settings.ConcentrationNu)}|k={R(settings.ConcentrationK)}";
    }

    /// <summary>Checks an explicit concentration recipe: exact ν, a known law and, for the constant law, a sourced K.</summary>
    public static void ValidateConcentration(AnalysisSettings settings)
    {
        Resolve(settings);
        if (settings.ConcentrationLaw is not ("family" or "constant"))
            throw new InvalidDataException(ReferenceText.Pick("Ley de concentración desconocida.", "Unknown concentration law."));
        if (!(double.IsFinite(settings.ConcentrationNu) && settings.ConcentrationNu > 0))
            throw new InvalidDataException(ReferenceText.Pick("ν debe ser finito y positivo: el cálculo exige ν exacto.", "ν must be finite and positive: the calculation requires an exact ν."));
        if (settings.ConcentrationLaw == "constant" && (settings.ConcentrationK is not { } k || !(double.IsFinite(k) && k > 0) || string.IsNullOrWhiteSpace(settings.ConcentrationParameterSource)))
            throw new InvalidDataException(ReferenceText.Pick("La ley constante necesita K finito y positivo y su fuente.", "The constant law needs a finite positive K and its source."));
    }
}

/// <summary>Checks that the acquisitions of a ramp form one molecular domain (one nucleus, program and matrix).</summary>
public static class MolecularDomain
{
    public static void Validate(IReadOnlyList<NumericExperimentInfo> experiments)
    {
        if (experiments.Count == 0)
            throw new InvalidDataException(ReferenceText.Pick("La rampa no tiene adquisiciones.", "The ramp has no acquisitions."));
        if (experiments.Select(e => e.Number).Distinct().Count() != experiments.Count)
            throw new InvalidDataException(ReferenceText.Pick("La rampa repite adquisiciones.", "The ramp repeats acquisitions."));
        // Mixed nuclei, programs or solvents are different measurements; they are refused, not averaged.
        if (experiments.Select(e => e.ObservedNucleus.Trim().ToUpperInvariant()).Distinct().Count() != 1 ||
            experiments.Select(e => e.PulseProgram.Trim().ToUpperInvariant()).Distinct().Count() != 1 ||
            experiments.Select(e => InternalReferenceCatalogue.NormalizeSolvent(e.Solvent)).Distinct().Count() != 1)
            throw new InvalidDataException(ReferenceText.Pick("La rampa mezcla núcleos, programas o disolventes.", "The ramp mixes nuclei, pulse programs or solvents."));
    }
}

public static class MolecularOriginVerification
{
    /// <summary>
    /// Re-checks that a control's molecular calibration origin still matches its source folder: the
    /// saved control must read back intact (its hash and original data), belong to the same source
    /// root, be named by the origin's keys and still hash to the fingerprint taken when it was used.
    /// </summary>
    public static void Verify(History.CalibrationMolecularOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        var revision = ControlMolecularService.Evidence(origin.ControlFolder);
        var fingerprint = ConvectionDataService.Sha256(Path.Combine(origin.ControlFolder, ControlDiffusionService.RevisionFile));
        if (!ControlDiffusionService.SameRoot(revision.Result.SourceRoot, origin.SourceRoot)
            || !origin.CandidateKeys.Contains(revision.Result.SourceKey) || !origin.CandidateKeys.Contains(revision.Result.ControlKey)
            || !string.Equals(fingerprint, origin.SourceFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(ReferenceText.Pick(
                "El origen de la calibración molecular ya no coincide con su control guardado.",
                "The molecular calibration origin no longer matches its saved control."));
    }
}

