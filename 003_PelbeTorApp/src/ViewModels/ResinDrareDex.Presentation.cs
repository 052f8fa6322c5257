/*
 * Holds the presentation-side data for a view model: immutable snapshot records, a bilingual
 * encoding option, a row that turns a reference signal check into display text, a mutable bag of
 * working state, and a prepared reference-factor transfer. Every user-facing string goes through
 * ReferenceText.Pick, which chooses Spanish or English when the text is read. Because of that, the
 * row's text properties are recomputed on each read, and a language switch only has to raise
 * change notifications through RefreshLanguage for bindings to show the new language.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.ViewModels;

/// <summary>
/// Immutable ramp snapshot; Accepted is nullable, and record value equality compares Project and
/// Accepted through their own Equals implementations.
/// </summary>
public sealed record DosyRampSnapshot(
    string Id,
    string Label,
    bool Selected,
    PelbeTor.Core.AnalysisProject Project,
    PelbeTor.Core.BatchReportEntry? Accepted);

/// <summary>
/// Display reads the current language on each access, so an existing option follows a language
/// switch without being rebuilt.
/// </summary>
public sealed record EncodingOption(string Code, string Es, string En)
{
    public string Display => ReferenceText.Pick(Es, En);
}

/// <summary>
/// Record equality compares DetectedPpm by array reference, not by contents, so two snapshots
/// holding equal ppm values in separate arrays are not equal; ValidateSource receives the caller's
/// cancellation token.
/// </summary>
public sealed record AssignmentSourceSnapshot(
    string Context,
    long Revision,
    string Nucleus,
    string Solvent,
    double[] DetectedPpm,
    string OriginalInputHash,
    Func<CancellationToken, Task> ValidateSource);

/// <summary>
/// Binds one reference check to the UI; every text property is derived from Check and the flags on
/// each read, with no cached strings.
/// </summary>
public sealed class ReferencePropagationCheckRow : ObservableObject
{
    public Guid? TargetId { get; init; }

    public required string Identity { get; init; }

    public required string ReferenceLabel { get; init; }

    public ReferenceInputHash[] InputHashes { get; init; } = Array.Empty<ReferenceInputHash>();

    public required ReferenceSignalCheck Check { get; init; }

    public string SampleSnapshotSha256 { get; init; } = "";

    public bool RequiresPointReview { get; init; }

    public bool IsSource => Check.IsSource;

    /// <summary>
    /// For example, identity "A" and label "B" on a source check yield "A · B · SOURCE" in English
    /// and "A · B · ORIGEN" in Spanish.
    /// </summary>
    public string Heading =>
        Identity + " · " + ReferenceLabel + (IsSource ? ReferenceText.Pick(" · ORIGEN", " · SOURCE") : "");

    /// <summary>
    /// Precedence is a confirmed manual selection first, then no automatic point selection (handled
    /// by the code switch), then the automatic point selection text. Inside the switch, the three
    /// named codes win over the state tests, which run in order: signal absent, guard failed, guard
    /// passed, then more than one candidate. The candidate-count case is reached only when the
    /// guard was not evaluated and the signal is not reported absent.
    /// </summary>
    public string Guidance =>
        Check.ManualPointSelection is not null
            ? ReferenceText.Pick(
                "Selección manual confirmada para los datos de esta rampa. Se aplican los mismos mínimos de niveles útiles, S/R, cobertura de b, residuos, R² y precisión. El diagnóstico puntual histórico es sólo una comparación: no sustituye al ajuste de ventana. Esta máscara no se propaga a otros datos.",
                "Manual selection confirmed for this ramp's data. The same useful-level, S/N, b-coverage, residual, R² and precision limits apply. The historical single-point diagnostic is comparison-only: it does not replace the window fit. This mask cannot propagate to other inputs.")
            : Check.PointSelection is null
            ? Check.Code switch
            {
                "present-short-decay" => ReferenceText.Pick(
                    "El máximo inspeccionado tiene señal, pero menos de cuatro niveles contiguos admisibles (señal ≥ 2 % y S/R ≥ 8). Un R² alto de ventana no basta para admitirlo. Este diagnóstico descriptivo no sustituye la selección del resolvedor; no se acepta ni se copia el factor.",
                    "The inspected maximum has signal but fewer than four contiguous admissible levels (signal ≥ 2% and S/N ≥ 8). A high window R² is insufficient for acceptance. This descriptive diagnostic does not replace the resolver's selection; the factor is neither accepted nor copied."),
                "present-overlap" => ReferenceText.Pick(
                    "Hay señal, pero coincide con un punto monitorizado de la muestra. Revise la asignación; un ajuste de ventana no resuelve el solapamiento ni valida la identidad.",
                    "Signal is present, but overlaps a monitored analyte point. Review the assignment; a window fit does not resolve overlap or establish identity."),
                "present-ambiguous" => ReferenceText.Pick(
                    "Hay varias candidatas. Revise identidad, solapamiento y atenuación; no se elige automáticamente por intensidad ni por R².",
                    "Several candidates are present. Review identity, overlap and attenuation; neither intensity nor R² selects one automatically."),
                _ when Check.SignalPresent == false =>
                    ReferenceText.Pick(
                        "No se ha localizado una señal admisible en la ventana. No se asigna otra señal automáticamente.",
                        "No admissible signal was located in the search window. Another signal is not assigned automatically."),
                _ when Check.WindowGuardPassed == false =>
                    ReferenceText.Pick(
                        "Hay señal, pero la extracción solicitada no supera el control de calibración. Encontrar un pico no basta para aceptar su factor.",
                        "Signal is present, but the requested extraction fails the calibration check. Finding a peak is not enough to accept its factor."),
                _ when Check.WindowGuardPassed == true =>
                    ReferenceText.Pick(
                        "La extracción solicitada supera su control numérico. La identidad y las condiciones deben seguir revisadas; esto no es validación experimental.",
                        "The requested extraction passes its numerical check. Identity and conditions still require review; this is not experimental validation."),
                _ when Check.CandidateCount > 1 =>
                    ReferenceText.Pick(
                        "Hay varias candidatas. Revise identidad, solapamiento y atenuación; no se elige automáticamente por intensidad.",
                        "Several candidates are present. Review identity, overlap and attenuation; intensity does not select one automatically."),
                _ => ReferenceText.Pick(
                    "Revise la señal, su atenuación y los metadatos indicados. No se ha aceptado ni copiado una calibración.",
                    "Review the signal, its attenuation and the reported metadata. No calibration has been accepted or copied.")
            }
            : ReferenceText.Pick(
                "Selección equilibrada del protocolo declarado: primero número de niveles útiles, soporte y residuos; después R² y precisión. No se acepta por R² solamente. El diagnóstico puntual histórico se muestra por separado; no sustituye al ajuste de esta ventana.",
                "Balanced selection for the declared protocol: useful level count, support and residuals precede R² and precision. R² alone cannot accept a standard. The historical point diagnostic is shown separately; it does not replace this window fit.");

    /// <summary>
    /// Nullable booleans map to three words each, with null shown as unknown or not evaluated.
    /// Numbers go through Fmt, so missing or non-finite values print as a dash. The point-selection
    /// and manual-selection descriptions are appended only when present, and the English flag is a
    /// direct comparison of UiText.Language with "en".
    /// </summary>
    public string Diagnostics =>
        $"{ReferenceText.Pick("Señal: ", "Signal: ")}" +
        (Check.SignalPresent == true ? ReferenceText.Pick("localizada", "found") : Check.SignalPresent == false ? ReferenceText.Pick("no localizada", "not found") : ReferenceText.Pick("desconocida", "unknown")) +
        $"{ReferenceText.Pick(" · candidatas: ", " · candidates: ")}{Check.CandidateCount}" +
        $"{ReferenceText.Pick("\nDiagnóstico puntual: n=", "\nPoint diagnostic: n=")}{Check.PointPoints?.ToString(UiText.Culture) ?? "—"} · {Check.PointStatus}" +
        $"{ReferenceText.Pick(" · S/R=", " · S/N=")}{Fmt(Check.PeakSnr, "0")} · δ={Fmt(Check.CandidatePpm, "0.0000")} ppm" +
        $"{ReferenceText.Pick("\nProtocolo solicitado: ", "\nRequested protocol: ")}{Check.Protocol}{ReferenceText.Pick(" · control de ventana: ", " · window check: ")}" +
        (Check.WindowGuardPassed == true ? ReferenceText.Pick("superado", "pass") : Check.WindowGuardPassed == false ? ReferenceText.Pick("no superado", "fail") : ReferenceText.Pick("no evaluado", "not evaluated")) +
        $" · R²={Fmt(Check.WindowR2, "0.00000")}" +
        $"\nP30={Fmt(Check.P30us)} µs · b min={Fmt(Check.BMinSPerMm2)} s/mm² · {Check.Code}" +
        (Check.PointSelection is { } pointSelection ? "\n" + ReferencePointSelectionReporting.Describe(pointSelection, UiText.Language == "en") : "") +
        (Check.ManualPointSelection is { } manualSelection ? "\n" + manualSelection.Describe(UiText.Language) : "");

    /// <summary>
    /// The guard message is added on its own line only when it is non-empty, so Details never ends
    /// with a stray newline.
    /// </summary>
    public string Details =>
        Check.Details + (Check.WindowGuardMessage.Length == 0 ? "" : "\n" + Check.WindowGuardMessage);

    /// <summary>
    /// Returns an empty string rather than null when no point review is pending, so a binding can
    /// hide the notice by testing for empty text.
    /// </summary>
    public string PointReviewNotice => RequiresPointReview
        ? ReferenceText.Pick(
            "Esta rampa conserva además una revisión pendiente de puntos monitorizados. Revise sus puntos en Espectro y señales y confirme su revisión en Análisis de peso molecular. Aceptar una referencia no borra esa solicitud ni sus referencias pendientes.",
            "This ramp also retains a pending monitored-point review. Inspect its points in Spectrum and peaks and confirm their review in Molecular weight analysis. Accepting a reference does not erase that request or other pending standards.")
        : "";

    /// <summary>
    /// Each listed property builds its text in the current language, so raising change events makes
    /// bindings fetch new strings; IsSource is omitted because it holds no text.
    /// </summary>
    public void RefreshLanguage()
    {
        foreach (var property in new[] { nameof(Heading), nameof(Guidance), nameof(Diagnostics), nameof(Details), nameof(PointReviewNotice) })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Null, NaN and infinities become a dash; for example, 12.34567 with the default "0.###" gives
    /// "12.346", using the UI culture's decimal separator.
    /// </summary>
    internal static string Fmt(double? value, string format = "0.###") =>
        value is { } number && double.IsFinite(number) ? number.ToString(format, UiText.Culture) : "—";
}

/// <summary>
/// A mutable holder for view state that can be captured and restored; Project starts as a fresh
/// instance, so it is non-null by default.
/// </summary>
public sealed class ResinWorkingSnapshot
{
    public AnalysisProject Project { get; set; } = new();

    public RunRecord? DisplayRun { get; set; }

    public Guid? SelectedBatch { get; set; }

    public int Page { get; set; }

    public int Scope { get; set; }

    public string NewPeakLabel { get; set; } = "";

    public string NewReferenceLabel { get; set; } = "";

    public double NewReferenceRadius { get; set; }

    public bool NewReferencePrimary { get; set; }
}

/// <summary>
/// Public callers can read Choices and Notice, but only this assembly can set them; Owner,
/// EditorStamp and Targets are visible only inside the assembly.
/// </summary>
public sealed class ResinReferenceFactorTransferPreparation
{
    internal AnalysisProject? Owner { get; init; }

    public IReadOnlyList<ReferenceFactorTransferSourceChoice> Choices { get; internal init; } =
        Array.Empty<ReferenceFactorTransferSourceChoice>();

    public string Notice { get; internal init; } = "";

    internal string EditorStamp { get; init; } = "";

    /// <summary>
    /// Targets are keyed by string, and each entry groups a sample with its configuration and
    /// snapshot hash; the property is init-only, but the dictionary itself stays mutable.
    /// </summary>
    internal Dictionary<string, (
        BatchSample Sample,
        SampleConfiguration Configuration,
        string SampleSnapshotSha256)> Targets { get; init; } = new();
}
