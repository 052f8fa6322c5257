/*
 * Assesses whether a reference signal appears in a scan near a requested chemical shift and, when
 * an extraction window is declared, whether that window's attenuation fit passes its guards. The
 * result is a ReferenceSignalCheck with a readiness code, a proceed flag and bilingual detail
 * text. Assess runs a sequence of gates: radius, source review, scan metadata, candidate matching,
 * measured b values, then the optional window fit. Gates that fail early return through the local
 * Complete function. Later gates record their failures on the check and leave the final readiness
 * cascade to pick the code.
 */
using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

public static class ReferenceSignalPreflight
{
    public static ReferenceSignalCheck Assess(
        ReferenceScan scan, ReferenceSelection requested, double radius,
        AnalysisSettings settings, bool isSource)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(requested);
        ArgumentNullException.ThrowIfNull(settings);
        // Only a source reference starts out blocked; a non-source check can proceed from the
        // start, and a source check is unblocked solely by a passing review below.
        var check = new ReferenceSignalCheck
        {
            Protocol = requested.Extraction?.Protocol ?? "legacy-point",
            IsSource = isSource,
            SourceCanProceed = !isSource
        };
        var details = new List<string>();
        // NaN, infinities, zero and negative radii all stop here, before any review or scan work,
        // because every window test below compares a distance with this radius.
        if (!double.IsFinite(radius) || radius <= 0d)
        {
            details.Add(Pick("Radio de búsqueda inválido; no se ha evaluado la señal.", "Invalid search radius; the signal was not assessed."));
            return Complete("metadata-requires-review", false);
        }
        if (isSource)
        {
            try
            {
                // A missing review, a failed Validate, an explicit RequiresReview flag or blank
                // confirmed identity text are all turned into exceptions that the single filter
                // below reports as "source-invalid".
                var review = requested.Review ?? throw new InvalidOperationException(
                    "A reviewed source reference is required.");
                review.Validate(scan.Sample, requested, true);
                if (review.RequiresReview ||
                    string.IsNullOrWhiteSpace(review.ConfirmedIdentityAndConditions))
                    throw new InvalidOperationException("The source reference requires explicit review.");
                check = check with { SourceCanProceed = true };
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or
                UnauthorizedAccessException or ArgumentException)
            {
                details.Add(Pick("La revisión del origen no es válida: ",
                    "The source review is not valid: ") + exception.Message);
                return Complete("source-invalid", false);
            }
        }
        // The solvent test is an exact, case-sensitive string comparison, so any spelling other
        // than "CDCl3" counts as incompatible; an empty frame list would leave nothing for the
        // b-value and fit steps.
        if (!scan.IsProton || scan.Solvent != "CDCl3" || scan.Frames.Length == 0)
        {
            details.Add(Pick("Núcleo, disolvente o adquisiciones incompletos/incompatibles; presencia de señal no determinada.",
                "Incomplete/incompatible nucleus, solvent or acquisitions; signal presence is undetermined."));
            return Complete("metadata-requires-review", false);
        }
        var catalogueId = requested.Review?.CatalogueId;
        // When the review names a catalogue entry, only candidates of that definition count; with
        // no review or an empty id, every candidate within the radius does.
        var candidates = scan.Candidates
            .Where(c => (string.IsNullOrEmpty(catalogueId) || c.Definition.Id == catalogueId) &&
                Math.Abs(c.Ppm - requested.Ppm) <= radius).ToArray();
        // Manual explicit peaks are not catalogue entries. Their administrative
        // radius remains a scan limit.
        if (requested.Review?.AlgorithmVersion == "manual-evidence-v1")
        {
            // The synthetic definition carries the administrative radius and the reviewer's
            // evidence and confirmation text in place of catalogue data, and marks the radius as
            // known.
            var manualDefinition = new InternalReferenceDefinition(
                "manual-reviewed", requested.Label, requested.Review.CatalogueIdentity,
                [scan.Solvent], [requested.Ppm], radius,
                requested.KnownRadiusAngstrom, requested.Review.RadiusEvidence,
                requested.Review.RadiusEvidence, requested.Review.ConfirmedIdentityAndConditions,
                requested.Review.ConfirmedIdentityAndConditions, requested.Review.Sources,
                HasKnownRadius: true);
            // For manual evidence the catalogue candidates are discarded and rebuilt from raw
            // spectrum peaks within the radius, with SpectrumIndex stored as the peak index plus
            // one. Overlap uses the larger of 0.01 ppm and half the peak width: a 0.004 ppm wide
            // peak checks enabled analyte peaks within 0.01 ppm, and a 0.05 ppm wide one checks
            // within 0.025 ppm.
            candidates = InternalReferenceRecognition.FindPeaks(scan.Spectrum)
                .Where(p => Math.Abs(scan.Spectrum.Ppm[p.Index] - requested.Ppm) <= radius)
                .Select(p => new ReferenceCandidate
                {
                    Definition = manualDefinition,
                    SpectrumIndex = p.Index + 1,
                    Ppm = scan.Spectrum.Ppm[p.Index],
                    SignalToNoise = p.Snr,
                    WidthPpm = p.Width,
                    SolventMatches = true,
                    OverlapsAnalyte = scan.Sample.Peaks.Any(q => q.Enabled &&
                        Math.Abs(q.Ppm - scan.Spectrum.Ppm[p.Index]) <= Math.Max(0.01, p.Width / 2d)),
                    Attenuation = InternalReferenceRecognition.Fit(scan.Frames, scan.Spectrum.Ppm[p.Index])
                }).ToArray();
        }
        // A source must match its confirmed point exactly, with the same spectrum index and a
        // shift within 1e-8 ppm. A non-source takes the nearest candidate, and the lower spectrum
        // index wins ties, so for a non-source a match exists whenever any candidate does.
        var match = isSource
            ? candidates.SingleOrDefault(c => c.SpectrumIndex == requested.SpectrumIndex &&
                Math.Abs(c.Ppm - requested.Ppm) <= 1e-8)
            : candidates.OrderBy(c => Math.Abs(c.Ppm - requested.Ppm)).ThenBy(c => c.SpectrumIndex).FirstOrDefault();
        check = check with { SignalPresent = candidates.Length > 0, CandidateCount = candidates.Length };
        if (match is null)
        {
            details.Add(candidates.Length == 0
                ? Pick($"No se detecta un máximo positivo resuelto de esta referencia en ±{Format(radius, "0.####")} ppm; no equivale a demostrar ausencia química.",
                    $"No resolved positive maximum for this reference was detected within ±{Format(radius, "0.####")} ppm; this does not prove chemical absence.")
                : Pick("El punto confirmado del origen no coincide con el máximo del escaneo; revise el origen sin sustituirlo por otro pico.",
                    "The confirmed source point does not match the scan maximum; review it without substituting another peak."));
            // Because a non-source always finds a match when candidates exist,
            // "source-point-mismatch" arises only for a source. A non-source may still proceed; a
            // source may proceed only if its review passed and no extraction window was declared.
            return Complete(candidates.Length == 0 ? "signal-absent" : "source-point-mismatch", !isSource || (requested.Extraction is null && check.SourceCanProceed));
        }
        // From here match is non-null. The point diagnostic values come from the candidate's
        // attenuation result, and a non-finite signal-to-noise is stored as null.
        check = check with
        {
            CandidatePpm = match.Ppm,
            PointPoints = match.Attenuation.Points,
            PointStatus = match.Attenuation.Status,
            PeakSnr = Finite(match.SignalToNoise),
            SignalPresent = true
        };
        details.Add(Pick($"Señal presente: máximo a {Format(match.Ppm)} ppm; S/R ≈ {Format(match.SignalToNoise, "0")}; {candidates.Length} candidato(s) en la ventana.",
            $"Signal present: maximum at {Format(match.Ppm)} ppm; S/N ≈ {Format(match.SignalToNoise, "0")}; {candidates.Length} candidate(s) in the search window."));
        if (!isSource && candidates.Length > 1)
            details.Add(Pick("Se inspecciona el máximo más cercano sólo de forma descriptiva; no se elige por R² ni se asigna automáticamente.",
                "The nearest maximum is inspected descriptively only; it is not chosen by R² or automatically assigned."));
        details.Add(Pick($"Diagnóstico puntual: {match.Attenuation.Points} niveles; {match.Attenuation.Status}. Se detiene en el primer cruce de 2 % de la señal inicial o S/R < 8; exige cuatro niveles distintos.",
            $"Point diagnostic: {match.Attenuation.Points} levels; {match.Attenuation.Status}. It stops at the first crossing of 2% of the initial signal or S/N < 8; four distinct levels are required."));

        var guardFailed = false;
        double[]? measuredB = null;
        try
        {
            var repeated = scan.Frames;
            var pulses = repeated.Select(f => f.Acquisition.PulseMicroseconds).Distinct().ToArray();
            // P30 is recorded only when every frame reports the same pulse length; mixed pulses
            // leave it null, and the text then shows "?".
            check = check with { P30us = pulses.Length == 1 ? Finite(pulses[0]) : null };
            // b values come from one source, in priority order: values recorded on every frame,
            // then the explicit calibration profile via the sample's gradient input, then the
            // native calibration coefficient. Recorded s/mm² values are multiplied by 1e6 and the
            // minimum is divided back by 1e6 below, so frames at 50 and 1500 s/mm² report a
            // minimum of 50.
            if (repeated.All(f => f.BSecondsPerSquareMillimeter is not null))
            {
                measuredB = repeated.Select(f => f.BSecondsPerSquareMillimeter!.Value * 1e6).ToArray();
            }
            else if (settings.CustomCalibration is { UsesExplicitInputs: true } explicitProfile)
            {
                measuredB = (scan.Sample.GradientInput ?? throw new InvalidDataException(
                        "Explicit effective encoding is missing."))
                    .ValidateAndGetB(explicitProfile, scan.Sample,
                        repeated.Select(f => f.Acquisition).ToArray());
            }
            else
            {
                // The native path needs a positive finite coefficient that is identical, within a
                // relative 1e-12, for every frame; otherwise a single coefficient could not
                // convert the whole ramp.
                var coefficient = NativeCalibration.Resolve(settings, repeated[0].Acquisition).Item2;
                if (!double.IsFinite(coefficient) || coefficient <= 0d ||
                    repeated.Any(f => Math.Abs(NativeCalibration.Resolve(settings, f.Acquisition).Item2 /
                                               coefficient - 1d) > 1e-12))
                    throw new InvalidDataException(
                        "The instrumental diffusion coefficient varies within this ramp.");
                measuredB = repeated.Select(f => f.EncodingX / coefficient * 1e9).ToArray();
            }
            // This check covers all three paths alike: exactly one finite, non-negative b per
            // frame, or the window fit below is skipped.
            if (measuredB.Length != repeated.Length || measuredB.Any(v => !double.IsFinite(v) || v < 0d))
                throw new InvalidDataException("Measured b values are incomplete or invalid.");
            check = check with { BMinSPerMm2 = measuredB.Min() / 1e6 };
            var p30 = check.P30us is double pulse ? Format(pulse, "0.###") : "?";
            details.Add(Pick(
                $"Adquisición propia: P30 = {p30} µs; b mínimo = {Format(check.BMinSPerMm2!.Value, "0.##")} s/mm². No se copian tiempos ni factores de otra muestra.",
                $"Own acquisition: P30 = {p30} µs; minimum b = {Format(check.BMinSPerMm2!.Value, "0.##")} s/mm². Timings and factors are not copied from another sample."));
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or
            InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // A failure here does not return early. The signal result is kept, the fit is skipped,
            // and guardFailed later forces "metadata-requires-review".
            guardFailed = true;
            check = check with { WindowGuardMessage = exception.Message };
            details.Add(Pick("No se ha podido verificar el operador medido: ", "The measured operator could not be verified: ") + exception.Message);
        }

        var declared = requested.Extraction;
        if (declared is not null)
        {
            // A source fits the window exactly as declared; for any other scan the declared window
            // is moved to the matched maximum and keeps its half-width and protocol.
            var effective = isSource ? declared : declared with { CenterPpm = match.Ppm };
            check = check with { WindowCenterPpm = effective.CenterPpm };
            details.Add(Pick(
                $"Protocolo declarado: {effective.Protocol}; centro {Format(effective.CenterPpm)} ±{Format(effective.HalfWidthPpm)} ppm; media uniforme firmada de puntos originales.",
                $"Declared protocol: {effective.Protocol}; centre {Format(effective.CenterPpm)} ±{Format(effective.HalfWidthPpm)} ppm; signed uniform mean of original points."));
            if (!guardFailed && measuredB is not null)
            {
                try
                {
                    // Inputs are verified both before and after fitting, and success is recorded
                    // only after the second check, so a change to the source files during the fit
                    // fails instead of producing reported evidence.
                    SharedReferenceAttenuation.VerifyInputs(scan.Inputs);
                    var fit = SharedReferenceAttenuation.Fit(
                        effective, scan.Frames.Select(f => f.Spectrum).ToArray(), measuredB, scan.Inputs);
                    // Re-hash the complete immutable source set before reporting success.
                    // The evidence itself is returned only after this second check agrees
                    // with the files read by the fitter.
                    SharedReferenceAttenuation.VerifyInputs(scan.Inputs);
                    check = check with
                    {
                        WindowGuardPassed = true,
                        WindowR2 = Finite(fit.R2),
                        PointSelection = fit.PointSelection,
                        ManualPointSelection = fit.ManualSelection?.Evidence
                    };
                    details.Add(fit.ManualSelection is not null
                        ? Pick($"La selección manual de esta ventana supera los controles operativos sin rebajar límites (R² = {Format(fit.R2)}). El diagnóstico puntual histórico se conserva como comparación; no sustituye los datos ni los controles de la ventana. No valida identidad, ruido o identificabilidad.",
                            $"This window's manual selection passes the unchanged operational guards (R² = {Format(fit.R2)}). The historical single-point diagnostic remains a comparison; it does not replace the window observations or guards. Identity, noise and identifiability are not validated.")
                        : Pick($"La ventana pasa los controles operativos del ajuste (R² = {Format(fit.R2)}). Esto no supera una falta de niveles contiguos ni valida identidad, ruido o identificabilidad.",
                            $"The window passes the operational fit guards (R² = {Format(fit.R2)}). This does not override missing contiguous levels or validate identity, noise or identifiability."));
                }
                catch (ReferencePointSelectionException selection)
                {
                    // A rejected point selection stays on the check so its exclusions remain
                    // available, but the window guard counts as failed.
                    check = check with
                    {
                        WindowGuardPassed = false,
                        WindowGuardMessage = selection.Message,
                        PointSelection = selection.Selection
                    };
                    details.Add(Pick("La selección de puntos requiere revisión; se conservan el ajuste completo y todos los puntos excluidos con sus motivos.",
                        "Point selection requires review; the full fit and all excluded observations with their reasons remain preserved."));
                }
                catch (InvalidOperationException ex)
                {
                    check = check with { WindowGuardPassed = false, WindowGuardMessage = ex.Message };
                    details.Add(Pick("La señal está presente, pero la ventana declarada no pasa los controles del ajuste. No se cambia automáticamente su anchura ni se reutiliza una calibración anterior.",
                        "Signal is present, but the declared window fails the fit guards. Its width is not changed automatically and an earlier calibration is not reused."));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Read or argument failures during the fit are treated like b-value failures:
                    // they set guardFailed rather than being recorded as a fit rejection.
                    guardFailed = true;
                    check = check with { WindowGuardMessage = exception.Message };
                    details.Add(Pick("No se ha podido verificar la extracción declarada: ", "The declared extraction could not be verified: ") + exception.Message);
                }
            }
        }
        details.Add(Pick("Compatibilidad con ruido: desconocida. Diagnóstico de software, no validación experimental ni aceptación de la referencia.",
            "Noise compatibility: unknown. Software diagnostic, not experimental validation or acceptance of the reference."));
        // A non-source reaches this point still able to proceed. A source with a declared window
        // also needs no guard failure and a window guard that explicitly passed; a skipped fit
        // leaves WindowGuardPassed null, which blocks it.
        var preflightCanProceed = check.SourceCanProceed && !(isSource && requested.Extraction is not null &&
            (guardFailed || check.WindowGuardPassed != true));
        // The first true condition picks the code, so order matters. WindowGuardPassed is null
        // when no window was declared or the fit was skipped. A failed window is reported before
        // overlap for a source, but for other scans only after overlap, short decay and ambiguity
        // are ruled out. For example, a non-source with one non-overlapping candidate, no declared
        // window and a clear decay gives "present-diagnostic-clear".
        var readiness = guardFailed
            ? "metadata-requires-review"
            : check.ManualPointSelection is not null
                ? check.WindowGuardPassed == true ? "manual-selection-passed" : "manual-selection-requires-review"
                : check.PointSelection is not null
                    ? check.WindowGuardPassed == true
                        ? "balanced-selection-passed"
                        : "balanced-selection-requires-review"
                    : isSource && check.WindowGuardPassed == false
                        ? "present-window-fit-failed"
                        : match.OverlapsAnalyte
                            ? "present-overlap"
                            : match.HasLimitedAttenuation
                                ? "present-short-decay"
                                : candidates.Length > 1
                                    ? "present-ambiguous"
                                    : check.WindowGuardPassed == false
                                        ? "present-window-fit-failed"
                                        : match.ClearDecay
                                            ? "present-diagnostic-clear"
                                            : "present-review-required";
        return Complete(readiness, preflightCanProceed);

        // Reads check and details when called, not when declared, so every early return carries
        // all updates made so far; details are joined one per line.
        ReferenceSignalCheck Complete(string code, bool sourceCanProceed) => check with
        {
            Code = code,
            SourceCanProceed = sourceCanProceed,
            Details = string.Join(Environment.NewLine, details)
        };
    }

    /// <summary>
    /// Maps NaN and infinities to null so they are stored as absent values.
    /// </summary>
    private static double? Finite(double value) => double.IsFinite(value) ? value : null;

    internal static string Pick(string es, string en) => ReferenceText.Pick(es, en);
    /// <summary>
    /// Formats with the UI culture; the default pattern keeps up to four decimals and drops
    /// trailing zeros, so 7.26 prints as 7.26 with the culture's decimal separator.
    /// </summary>
    internal static string Format(double value, string format = "0.####") => value.ToString(format, UiText.Culture);
}
