using System.IO;
namespace PelbeTor.Core;

/// <summary>
/// A catalogue entry of an internal diffusion standard. The Spanish/English pairs are kept apart so
/// the assistant can switch language without re-reading the catalogue.
/// </summary>
public sealed record InternalReferenceDefinition(
    string Id, string Name, string Identity, string[] Solvents, double[] ShiftsPpm, double SearchRadiusPpm,
    double? RadiusAngstrom, string EvidenceEs, string EvidenceEn, string ConditionsEs, string ConditionsEn,
    string[] Sources, bool HasKnownRadius = false)
{
    public string IdentityDisplay => string.IsNullOrWhiteSpace(Identity) ? Name : Name + " · " + Identity;
    public string SolventDisplay => ReferenceText.Pick("Matrices: ", "Matrices: ") + (Solvents.Length == 0 ? "—" : string.Join(", ", Solvents));
    public string Evidence => ReferenceText.Pick(EvidenceEs, EvidenceEn);
    public string Conditions => ReferenceText.Pick(ConditionsEs, ConditionsEn);

    // Columns of the assistant's catalogue grid.
    public string Medium => Solvents.Length == 0 ? "—" : string.Join(", ", Solvents);
    public string Ppm => string.Join(" / ", ShiftsPpm.Select(v => v.ToString("0.00", UiText.Culture)));
    public string Radius => RadiusAngstrom?.ToString("0.###", UiText.Culture) ?? "—";
    public string Provenance => Evidence;
}

/// <summary>
/// The standards the assistant knows. Radii are the ones the program states: TTMS 3.65 Å and CDCl3
/// 1.60 Å are laboratory values, TMS ≈2.5 Å is a literature assumption, TSP and HDO have no radius
/// until calibrated. Presence in the catalogue never proves presence in a sample.
/// </summary>
public static class InternalReferenceCatalogue
{
    public static IReadOnlyList<InternalReferenceDefinition> All { get; } =
    [
        new("ttms-lab", "TTMS", "tetrakis(trimethylsilyl)silane, Si(SiMe3)4", ["CDCl3"], [0.20], 0.06, 3.65,
            "Rh de laboratorio 3,65 Å para TTMS en CDCl3.", "Laboratory Rh 3.65 Å for TTMS in CDCl3.",
            "Aplicable a la temperatura y viscosidad de CDCl3 de la rampa; confirme que no interacciona con la resina.",
            "Applies at the ramp's CDCl3 temperature and viscosity; confirm it does not interact with the resin.",
            ["Laboratory protocol (TTMS in CDCl3)"], true),
        new("cdcl3", "CDCl3", "residual CHCl3 of the deuterated solvent", ["CDCl3"], [7.26], 0.06, 1.60,
            "Rh de laboratorio 1,60 Å para el CHCl3 residual.", "Laboratory Rh 1.60 Å for residual CHCl3.",
            "Control del disolvente: comparte la matriz de la muestra, no su interacción con la resina.",
            "Solvent control: shares the sample matrix, not its interaction with the resin.",
            ["Laboratory protocol (residual CHCl3)"], true),
        new("tms", "TMS", "tetramethylsilane, Si(CH3)4", ["CDCl3"], [0.00], 0.06, 2.5,
            "Rh ≈2,5 Å: supuesto bibliográfico, no un valor de laboratorio.", "Rh ≈2.5 Å: literature assumption, not a laboratory value.",
            "Revise la fuente y las condiciones antes de usarlo como referencia.", "Review the source and conditions before using it as a reference.",
            ["Literature assumption"], false),
        new("tsp", "TSP", "trimethylsilylpropanoic acid (sodium salt)", ["D2O"], [0.00], 0.06, null,
            "Requiere calibración propia del Rh.", "Requires its own Rh calibration.",
            "Matriz acuosa; no aplicable al modelo CDCl3 actual.", "Aqueous matrix; not applicable to the current CDCl3 model.",
            [], false),
        new("hdo", "HDO", "residual HDO", ["D2O"], [4.79], 0.10, null,
            "Requiere calibración propia del Rh.", "Requires its own Rh calibration.",
            "Depende fuertemente de la temperatura; no aplicable al modelo CDCl3 actual.", "Strongly temperature dependent; not applicable to the current CDCl3 model.",
            [], false),
    ];

    /// <summary>Canonical solvent spelling, so "cdcl3", "CDCl3 " and "Chloroform-d" compare equal.</summary>
    public static string NormalizeSolvent(string? solvent)
    {
        var s = (solvent ?? "").Trim();
        return s.ToUpperInvariant() switch
        {
            "" => "",
            "CDCL3" or "CHLOROFORM-D" or "CHLOROFORM_D" => "CDCl3",
            "D2O" or "H2O+D2O" => "D2O",
            "DMSO" or "DMSO-D6" or "DMSO_D6" => "DMSO-d6",
            "C6D6" or "BENZENE-D6" => "C6D6",
            _ => s
        };
    }
}

/// <summary>One acquisition of a reference scan: its metadata, its processed spectrum and, when known, its b.</summary>
public sealed record ReferenceFrame(NumericExperimentInfo Acquisition, SpectrumData Spectrum)
{
    /// <summary>Explicit b (s/mm²) when the encoding was confirmed per acquisition; null on the native path.</summary>
    public double? BSecondsPerSquareMillimeter { get; init; }

    /// <summary>(G/100)², the abscissa the native coefficient divides; NaN when the gradient is unknown, so later finiteness checks fail.</summary>
    public double EncodingX => Acquisition.GradientPercent is double g ? Math.Pow(g / 100d, 2) : double.NaN;
}

/// <summary>A resolved local maximum: 0-based index, signal-to-noise and width at half height (ppm).</summary>
public sealed record ReferencePeak(int Index, double Snr, double Width);

/// <summary>
/// The historical single-point diagnostic: log signal against (G/100)² at one spectrum point, stopped
/// at the first nonpositive level, S/N &lt; 8 or signal under 2 % of the first level.
/// </summary>
public sealed record ReferenceAttenuationDiagnostic
{
    public int Points { get; init; }
    public string Status { get; init; } = "unknown";
    public double[] G2 { get; init; } = [];
    public double[] LogSignal { get; init; } = [];
    public double Slope { get; init; }
    public double R2 { get; init; }
    /// <summary>True when the series stopped before the last acquisition.</summary>
    public bool Limited { get; init; }
    public bool Clear { get; init; }
}

/// <summary>One catalogue match found in the scanned spectrum.</summary>
public sealed class ReferenceCandidate
{
    public InternalReferenceDefinition Definition { get; init; } = InternalReferenceCatalogue.All[0];
    /// <summary>1-based index into the spectrum's ppm axis.</summary>
    public int SpectrumIndex { get; init; }
    public double Ppm { get; init; }
    public double SignalToNoise { get; init; }
    public double WidthPpm { get; init; }
    public bool SolventMatches { get; init; }
    public bool OverlapsAnalyte { get; init; }
    public ReferenceAttenuationDiagnostic Attenuation { get; init; } = new();
    public double? SlopeRatioToAnalytes { get; init; }
    public string Diagnostic { get; init; } = "";
    /// <summary>The window this candidate would be extracted with (centre at its maximum).</summary>
    public ReferenceExtractionSpec Evidence { get; init; } = new();
    /// <summary>Unique, solvent-compatible, non-overlapping match with a clear decay.</summary>
    public bool Certain => SolventMatches && !OverlapsAnalyte && ClearDecay;

    public string Name => Definition.Name;
    // Columns of the assistant's candidate grid.
    public string Radius => Definition.Radius;
    public string Solvent => SolventMatches ? Definition.Medium : ReferenceText.Pick("matriz no compatible", "incompatible matrix");
    public string Review => OverlapsAnalyte ? ReferenceText.Pick("solapa con la muestra", "overlaps analyte")
        : HasLimitedAttenuation ? ReferenceText.Pick("atenuación limitada", "limited attenuation")
        : ClearDecay ? ReferenceText.Pick("decaimiento claro · revisar identidad", "clear decay · review identity")
        : ReferenceText.Pick("revisar", "review");
    public string PpmDisplay => Ppm.ToString("0.0000", UiText.Culture);
    public bool HasLimitedAttenuation => Attenuation.Limited;
    public bool ClearDecay => Attenuation.Clear && !Attenuation.Limited;
}

/// <summary>A proton scan of one ramp for internal standards, with the files it read.</summary>
public sealed class ReferenceScan
{
    public SampleConfiguration Sample { get; init; } = new();
    public SpectrumData Spectrum { get; init; } = new();
    public ReferenceFrame[] Frames { get; init; } = [];
    public ReferenceCandidate[] Candidates { get; init; } = [];
    public ReferenceInputHash[] Inputs { get; init; } = [];
    public bool IsProton { get; init; }
    /// <summary>Normalized solvent (see <see cref="InternalReferenceCatalogue.NormalizeSolvent"/>); empty when unknown.</summary>
    public string Solvent { get; init; } = "";
    /// <summary>The solvent exactly as the acquisition declares it (SOLVENT in acqus).</summary>
    public string DeclaredSolvent { get; init; } = "";
    public string Context { get; init; } = "";
    public string Message { get; init; } = "";
    public string EncodingXAxisTitle { get; init; } = "(G / 100)²";
    /// <summary>The reference point the sample already holds (primary first), if any.</summary>
    public ReferenceSelection? Selection { get; init; }
    /// <summary>The single-point decay measured at the sample's own reference (its point, else its declared
    /// window centre); null when the ramp holds no reference to propagate from.</summary>
    public ReferenceAttenuationDiagnostic? Signal { get; init; }
}

/// <summary>
/// Finds catalogue standards in a ramp's spectra: resolved maxima of the first acquisition near a
/// catalogue shift, each with the historical single-point decay across the ramp.
/// </summary>
public static class InternalReferenceRecognition
{
    // The program's own S/N floor: the point diagnostic stops under it, and a maximum below it is
    // not reported as a resolved peak.
    const double MinimumSnr = 8;
    const double MinimumRelativeSignal = 0.02;
    const int RequiredLevels = 4;

    /// <summary>Loads the sample's ramp from disk (through BrukerSpectrumService) and recognizes it, recording every file read.</summary>
    public static ReferenceScan Scan(SampleConfiguration sample, IEnumerable<CalibrationProfile>? profiles, CalibrationProfile? customCalibration)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var service = new BrukerSpectrumService();
        var inputs = SharedReferenceAttenuation.CaptureRawInputs(sample.DataRoot, ExperimentExpression.Parse(sample.ExperimentExpression), sample.ProcessNumber);
        var experiments = RampDetector.ValidateRange(sample, service.Discover(sample.DataRoot, sample.ProcessNumber, profiles));
        double[]? b = null;
        if (customCalibration is { UsesExplicitInputs: true } explicitProfile)
            b = (sample.GradientInput ?? throw new InvalidDataException(ReferenceText.Pick("Confirme la codificación efectiva de esta rampa.", "Confirm this ramp's effective encoding.")))
                .ValidateAndGetB(explicitProfile, sample, experiments);
        var frames = experiments.Select((e, i) => new ReferenceFrame(e, service.Load(sample.DataRoot, e.Number, sample.ProcessNumber))
        {
            // Explicit b arrives in s/m²; frames keep s/mm² as the encoding window shows it.
            BSecondsPerSquareMillimeter = b is null ? null : b[i] / 1e6
        }).ToArray();
        // The files must still be the ones hashed before loading.
        SharedReferenceAttenuation.VerifyInputs(inputs);
        return Build(sample, frames, inputs, b is null ? "(G / 100)²" : "b (s/mm²)");
    }

    /// <summary>Scans already loaded frames (the live spectrum view) without reading the disk again; no file record is attached.</summary>
    public static ReferenceScan Recognize(SampleConfiguration sample, IReadOnlyList<ReferenceFrame> frames) =>
        Build(sample, frames.ToArray(), [], "(G / 100)²");

    static ReferenceScan Build(SampleConfiguration sample, ReferenceFrame[] frames, ReferenceInputHash[] inputs, string axisTitle)
    {
        if (frames.Length == 0) throw new InvalidDataException(ReferenceText.Pick("No hay espectros que reconocer.", "There are no spectra to recognize."));
        var first = frames.OrderBy(f => f.BSecondsPerSquareMillimeter ?? f.EncodingX).First();
        var declared = first.Acquisition.Solvent;
        var solvent = InternalReferenceCatalogue.NormalizeSolvent(declared);
        bool proton = frames.All(f => f.Acquisition.ObservedNucleus.Trim().Equals("1H", StringComparison.OrdinalIgnoreCase));
        var peaks = FindPeaks(first.Spectrum);
        var analytes = sample.Peaks.Where(p => p.Enabled).ToArray();
        var analyteSlopes = analytes.Select(p => Fit(frames, p.Ppm)).Where(a => a.Clear).Select(a => a.Slope).Order().ToArray();
        double? median = analyteSlopes.Length == 0 ? null
            : analyteSlopes.Length % 2 == 1 ? analyteSlopes[analyteSlopes.Length / 2]
            : (analyteSlopes[analyteSlopes.Length / 2 - 1] + analyteSlopes[analyteSlopes.Length / 2]) / 2;
        var candidates = new List<ReferenceCandidate>();
        foreach (var definition in InternalReferenceCatalogue.All)
            foreach (var peak in peaks)
            {
                double ppm = first.Spectrum.Ppm[peak.Index];
                if (!definition.ShiftsPpm.Any(s => Math.Abs(s - ppm) <= definition.SearchRadiusPpm)) continue;
                var attenuation = Fit(frames, ppm);
                candidates.Add(new ReferenceCandidate
                {
                    Definition = definition, SpectrumIndex = peak.Index + 1, Ppm = ppm, SignalToNoise = peak.Snr, WidthPpm = peak.Width,
                    SolventMatches = definition.Solvents.Contains(solvent),
                    // The same overlap rule the preflight applies to manual peaks.
                    OverlapsAnalyte = analytes.Any(q => Math.Abs(q.Ppm - ppm) <= Math.Max(0.01, peak.Width / 2d)),
                    Attenuation = attenuation,
                    SlopeRatioToAnalytes = median is double m && m > 0 && attenuation.Clear ? Math.Abs(attenuation.Slope) / m : null,
                    Evidence = new ReferenceExtractionSpec { CenterPpm = ppm },
                    Diagnostic = ReferenceText.Pick($"Máximo a {ppm.ToString("0.0000", UiText.Culture)} ppm dentro de ±{definition.SearchRadiusPpm.ToString("0.###", UiText.Culture)} ppm del catálogo; coincidencia de desplazamiento, no identidad.",
                        $"Maximum at {ppm.ToString("0.0000", UiText.Culture)} ppm within ±{definition.SearchRadiusPpm.ToString("0.###", UiText.Culture)} ppm of the catalogue; a shift match, not identity.")
                });
            }
        var selection = sample.References.Where(r => r.Enabled).OrderByDescending(r => r.IsPrimary).FirstOrDefault();
        double? sourcePpm = selection?.Ppm ?? sample.ReferenceExtraction?.CenterPpm;
        return new ReferenceScan
        {
            Selection = selection, Signal = sourcePpm is double at ? Fit(frames, at) : null,
            Sample = sample, Spectrum = first.Spectrum, Frames = frames, Candidates = candidates.ToArray(), Inputs = inputs,
            IsProton = proton, Solvent = solvent, DeclaredSolvent = declared, EncodingXAxisTitle = axisTitle,
            Context = $"{sample.DataRoot} · exp. {sample.ExperimentExpression} · pdata {sample.ProcessNumber} · {first.Acquisition.ObservedNucleus} · {(declared.Length == 0 ? "?" : declared)}",
            Message = candidates.Count == 0
                ? ReferenceText.Pick("No se detectó ningún máximo resuelto cerca de una referencia del catálogo; no equivale a ausencia química.", "No resolved maximum was detected near a catalogue reference; this does not prove chemical absence.")
                : ReferenceText.Pick($"{candidates.Count} coincidencia(s) de desplazamiento. Revise identidad y Rh antes de asignar.", $"{candidates.Count} shift match(es). Review identity and Rh before assigning.")
        };
    }

    /// <summary>
    /// One maximum per line: local maxima whose height is at least 8× the robust noise (MAD of first
    /// differences) and that are the highest point down to their own half height, with the full width
    /// at half height in ppm.
    /// </summary>
    public static IReadOnlyList<ReferencePeak> FindPeaks(SpectrumData spectrum)
    {
        var y = spectrum.Intensity;
        var x = spectrum.Ppm;
        if (y.Length < 3 || y.Length != x.Length) return [];
        double noise = Noise(y);
        if (!(noise > 0)) return [];
        var peaks = new List<ReferencePeak>();
        for (int i = 1; i < y.Length - 1; i++)
        {
            if (!(y[i] > y[i - 1] && y[i] >= y[i + 1] && y[i] > 0)) continue;
            double snr = y[i] / noise;
            if (snr < MinimumSnr) continue;
            double half = y[i] / 2;
            int l = i, r = i;
            while (l > 0 && y[l] > half) l--;
            while (r < y.Length - 1 && y[r] > half) r++;
            // Noise on the flank of a strong line makes maxima far above S/N 8, but the line rises over
            // them before they fall to their own half height; a separate line falls below that half
            // height before the next one rises, so it keeps its own maximum.
            if (Enumerable.Range(l, r - l + 1).Any(k => y[k] > y[i])) continue;
            peaks.Add(new ReferencePeak(i, snr, Math.Abs(x[r] - x[l])));
        }
        return peaks;
    }

    /// <summary>
    /// The single-point diagnostic at the point nearest <paramref name="ppm"/>: levels in increasing
    /// (G/100)², stopped at the first nonpositive level, S/N &lt; 8 or signal under 2 % of the first
    /// level; a clear decay needs four distinct levels, a positive log-linear slope (002's
    /// <c>Calibration.Fit</c>) and R² ≥ 0.98.
    /// </summary>
    public static ReferenceAttenuationDiagnostic Fit(IReadOnlyList<ReferenceFrame> frames, double ppm)
    {
        if (frames.Count == 0) return new ReferenceAttenuationDiagnostic { Status = "no-acquisitions" };
        var ordered = frames.Select(f => (f, x: f.BSecondsPerSquareMillimeter is double b ? b / 1e6 : f.EncodingX)).OrderBy(t => t.x).ToArray();
        if (ordered.Any(t => !double.IsFinite(t.x)))
            return new ReferenceAttenuationDiagnostic { Status = "encoding-unknown" };
        var g2 = new List<double>(); var signal = new List<double>();
        double initial = double.NaN;
        foreach (var (frame, x) in ordered)
        {
            var axis = frame.Spectrum.Ppm;
            if (axis.Length == 0) break;
            int index = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - ppm));
            double s = frame.Spectrum.Intensity[index];
            double noise = Noise(frame.Spectrum.Intensity);
            // S/N is read in each frame's stored units; the 2 % rule compares absolute intensities,
            // because NC_PROC may differ between experiments.
            double absolute = s * frame.Spectrum.ProcessedIntensityScale;
            if (double.IsNaN(initial)) initial = absolute;
            if (!(s > 0) || !(noise > 0) || s / noise < MinimumSnr || absolute < MinimumRelativeSignal * initial) break;
            g2.Add(x); signal.Add(absolute);
        }
        bool limited = g2.Count < ordered.Length;
        var logSignal = signal.Select(v => Math.Log(v)).ToArray();
        if (g2.Distinct().Count() < RequiredLevels)
            return new ReferenceAttenuationDiagnostic { Points = g2.Count, G2 = g2.ToArray(), LogSignal = logSignal, Limited = limited, Status = limited ? "limited-decay" : "insufficient-levels" };
        double slope, r2;
        try
        {
            var r = DiffusionInversion.Calibration.Fit(new System.Text.Json.Nodes.JsonObject
            {
                ["b"] = new System.Text.Json.Nodes.JsonArray(g2.Select(v => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(v)!).ToArray()),
                ["signal"] = new System.Text.Json.Nodes.JsonArray(signal.Select(v => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(v)!).ToArray()),
                ["method"] = "log_linear"
            });
            slope = r["diffusion_m2_s"]!.GetValue<double>();
            r2 = r["r2_signal"]?.GetValue<double>() ?? double.NaN;
        }
        catch (ArgumentException)
        {
            return new ReferenceAttenuationDiagnostic { Points = g2.Count, G2 = g2.ToArray(), LogSignal = logSignal, Limited = limited, Status = "no-decay" };
        }
        bool clear = slope > 0 && r2 >= 0.98;
        return new ReferenceAttenuationDiagnostic
        {
            Points = g2.Count, G2 = g2.ToArray(), LogSignal = logSignal, Slope = slope, R2 = r2, Limited = limited, Clear = clear,
            Status = limited ? "limited-decay" : clear ? "clear-decay" : "review-decay"
        };
    }

    /// <summary>Robust noise: 1.4826·MAD of first differences / √2, insensitive to the peaks themselves.</summary>
    internal static double Noise(double[] y)
    {
        if (y.Length < 3) return double.NaN;
        var d = new double[y.Length - 1];
        for (int i = 0; i < d.Length; i++) d[i] = y[i + 1] - y[i];
        Array.Sort(d);
        double med = d[d.Length / 2];
        var dev = d.Select(v => Math.Abs(v - med)).Order().ToArray();
        return 1.4826 * dev[dev.Length / 2] / Math.Sqrt(2);
    }
}

/// <summary>
/// The assistant's proposals: the one TTMS match as primary, the one residual CDCl3 match as control.
/// A proposal exists only when it is unique; several matches propose nothing.
/// </summary>
public sealed record ReferenceSuggestions(ReferenceCandidate? Primary, ReferenceCandidate? Control, bool Ambiguous)
{
    public static ReferenceSuggestions Create(ReferenceScan scan)
    {
        // Only a proton CDCl3 scan may propose; elsewhere the catalogue is browse-only.
        if (!scan.IsProton || scan.Solvent != "CDCl3") return new(null, null, false);
        ReferenceCandidate[] Usable(string id) => scan.Candidates.Where(c => c.Definition.Id == id && c.SolventMatches && !c.OverlapsAnalyte).ToArray();
        var ttms = Usable("ttms-lab");
        var solvent = Usable("cdcl3");
        return new(ttms.Length == 1 ? ttms[0] : null, solvent.Length == 1 ? solvent[0] : null, ttms.Length > 1 || solvent.Length > 1);
    }

    public string Summary => Primary is not null
        ? ReferenceText.Pick($"TTMS único a {Primary.PpmDisplay} ppm" + (Control is null ? "" : $" · control CDCl3 a {Control.PpmDisplay} ppm"),
            $"Unique TTMS at {Primary.PpmDisplay} ppm" + (Control is null ? "" : $" · CDCl3 control at {Control.PpmDisplay} ppm"))
        : Ambiguous
            ? ReferenceText.Pick("Varias coincidencias: no hay propuesta automática.", "Several matches: no automatic proposal.")
            : ReferenceText.Pick("Sin TTMS único; no equivale a ausencia de señal.", "No unique TTMS; this does not establish absence of signal.");

    public string Explanation => ReferenceText.Pick(
        "Una propuesta es sólo una coincidencia de desplazamiento químico única; no demuestra identidad ni asigna la referencia. Confirme identidad, Rh y condiciones.",
        "A proposal is only a unique chemical-shift match; it neither proves identity nor assigns the reference. Confirm identity, Rh and conditions.");
}

/// <summary>Short report notes on whether an internal-reference factor was applied.</summary>
public static class InternalReferenceStatus
{
    public static string Note(bool applied, string language) => applied
        ? (language == "en" ? "Internal reference applied: D calibrated once by fRef." : "Referencia interna aplicada: D calibrado una vez con fRef.")
        : (language == "en" ? "No internal reference applied: fRef = 1." : "Sin referencia interna aplicada: fRef = 1.");

    /// <summary>Whether the saved calibration row of a result shows an applied internal-reference factor for this sample.</summary>
    /// <remarks>
    /// Reads the ReferenceFactor/ReferenceFactorSource keys the calculation writes: a finite positive
    /// factor from a "local" reference the sample still enables, or "transferred" to a sample that still
    /// holds its transfer; a recorded no-reference decision means none was applied.
    /// </remarks>
    public static bool Applied(IReadOnlyDictionary<string, string>? calibrationRow, SampleConfiguration? sample)
    {
        if (calibrationRow is null || sample is null || sample.NoInternalReferenceDecision is not null) return false;
        double factor = NativeAnalysisService.Read(calibrationRow, "ReferenceFactor");
        if (!(double.IsFinite(factor) && factor > 0)) return false;
        return calibrationRow.GetValueOrDefault("ReferenceFactorSource") switch
        {
            "local" => sample.References.Any(r => r.Enabled),
            "transferred" => sample.ReferenceFactorTransfer is not null,
            _ => false,
        };
    }
}

/// <summary>The plotted signed series of one candidate window, as the diagnostic panel shows it.</summary>
public sealed record ReferenceDiagnosticSnapshot
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    public double[] BValues { get; init; } = [];
    public double[] Signals { get; init; } = [];
    /// <summary>Signal over the first level; sign kept, so negative acquisitions stay visible.</summary>
    public double[] RelativeSignals { get; init; } = [];

    public static ReferenceDiagnosticSnapshot FromWindow(ReferenceAttenuationReviewData review)
    {
        double first = review.Signals.Length == 0 ? double.NaN : review.Signals[0];
        return new()
        {
            Spec = review.Spec, Experiments = review.Experiments, BValues = review.BValues, Signals = review.Signals,
            RelativeSignals = review.Signals.Select(s => first != 0 && double.IsFinite(first) ? s / first : double.NaN).ToArray()
        };
    }
}
