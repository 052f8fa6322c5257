using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.App.Services;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

/// <summary>One Review row produced by the calculation, with optional guidance for too few admissible levels.</summary>
/// <param name="TargetId">Measurement the row refers to.</param>
/// <param name="Identity">Identification shown to the user.</param>
/// <param name="Reason">Reason code or text for the review request.</param>
/// <param name="IsReferenceRequest">Whether the row asks for a reference decision.</param>
public sealed record CalculationReviewItem(Guid? TargetId,
                                           string Identity,
                                           string Reason,
                                           bool IsReferenceRequest)
{
    /// <summary>
    /// Rows start selected for batch actions; a caller must opt a row out explicitly with an init
    /// value.
    /// </summary>
    public bool IsBatchSelected { get; init; } = true;

    /// <summary>
    /// Only this reason code, matched case-insensitively anywhere in the text, switches the row to
    /// the fixed guidance; any other reason is shown as given.
    /// </summary>
    public bool HasGuidance => Reason.Contains("fewer-than-four-above-floor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Without the guidance code the raw reason passes through unchanged, so callers always get a
    /// displayable string.
    /// </summary>
    public string Guidance => !HasGuidance
        ? Reason
        : ReferenceText.Pick(
            "Hay muy pocos niveles de atenuación admisibles para asignar automáticamente esta referencia. Se requieren al menos cuatro niveles distintos, con al menos el 2 % de la señal inicial y con S/R ≥ 8. Revise la señal en esta rampa; no se fuerza su aceptación ni se copia otra calibración.",
            "Too few admissible attenuation levels are available to assign this reference automatically. At least four distinct levels are required, with at least 2% of the initial signal and with S/N ≥ 8. Review the signal in this ramp; acceptance is not forced and another calibration is not copied.");
}

/// <summary>Immutable safe reference row exposed by the desktop inspector.</summary>
/// <param name="TargetId">Measurement whose explicit state the row denotes.</param>
/// <param name="Identity">Educational identification; sealed operational rows remain content-blind.</param>
/// <param name="State">Canonical non-diffusing semantic state code.</param>
/// <param name="ReferenceReady">Whether this target is ready for the configured reference when shown.</param>
/// <param name="Details">Concise localized detail, suitable for an exported audit table.</param>
/// <param name="DiffusionNotice">Multiline immutable reference posture; it never changes the experiment.</param>
/// <param name="ArchivedSources">Count of immutable current run-set sources fully backing the computed reference, or zero.</param>
/// <param name="ContextSha256">Exact reference-binding context hash for named resolution.</param>
/// <param name="SampleRoot">Exact measured D-sample coordinate for named resolution.</param>
/// <param name="ProcessNumber">One-based data-ledger number used as deterministic list order.</param>
/// <param name="HasAdmissibleProposal">True only for an internal, complete y0 (and linear D) proposal; never an archived-source claim or an auto-applied value.</param>
public sealed record ResinReferenceResolutionRow(Guid? TargetId,
                                                 string Identity,
                                                 string State,
                                                 bool ReferenceReady,
                                                 string Details,
                                                 string DiffusionNotice,
                                                 int ArchivedSources,
                                                 string ContextSha256,
                                                 string SampleRoot,
                                                 int ProcessNumber,
                                                 bool HasAdmissibleProposal)
{
    /// <summary>
    /// Unknown or empty state codes fall through to the pending/rejected label, so a new state
    /// added upstream shows as pending rather than failing.
    /// </summary>
    public string StatusLabel => State switch
    {
        "transfer-prepared" => ReferenceText.Pick("Transferencia explícita verificada", "Explicit transfer verified"),
        "reference-free" => ReferenceText.Pick("Sin patrón · decisión explícita", "No standard · explicit decision"),
        "reference-free-legacy" => ReferenceText.Pick("Sin referencias activas · fRef=1", "No active references · fRef=1"),
        "local-fit-ready" => ReferenceText.Pick("Ajuste local comprobado", "Local fit checked"),
        "source-archived" => ReferenceText.Pick("Fuente local archivada verificable", "Verifiable archived local source"),
        "support-requires-review" => ReferenceText.Pick("Rango D requiere revisión de esta rampa", "D support requires this ramp's review"),
        "admissible-proposal-needs-confirmation" => ReferenceText.Pick("Propuesta admisible · falta confirmar/archivar", "Admissible proposal · confirmation/archive required"),
        "local-fit-ready-needs-archive" => ReferenceText.Pick("Ajuste local comprobado · falta archivar fuente", "Local fit checked · source archive required"),
        _ => ReferenceText.Pick("Referencia local pendiente/rechazada", "Local reference pending/rejected"),
    };
}

/// <summary>Fresh isolated review prepared from one immutable selection before one explicit action.</summary>
public sealed class ResinReferenceResolutionReview
{
    /// <summary>
    /// Set once at construction and not derived from Rows, so it can differ from the sum of the
    /// rows' ArchivedSources.
    /// </summary>
    public int ArchivedSourceCount { get; internal init; }
    /// <summary>
    /// An empty review is never ready: with no rows, All would return true, so the count check
    /// keeps an empty selection from passing as reference-ready.
    /// </summary>
    public bool ReferenceReady => Rows.Count > 0 && Rows.All(r => r.ReferenceReady);
    /// <summary>
    /// Counts are recomputed from Rows on each read; for example 5 rows with 2 not ready and 1
    /// proposal give "5 … 2 require a decision … 1 ramps with a reviewable proposal". Proposals are
    /// counted apart from archived sources, which come only from ArchivedSourceCount.
    /// </summary>
    public string Summary => ReferenceText.Pick(
        $"{Rows.Count} rampas revisadas antes de invertir · {Rows.Count(r => !r.ReferenceReady)} requieren decisión · {ArchivedSourceCount} fuentes TTMS archivadas · {Rows.Count(r => r.HasAdmissibleProposal)} rampas con propuesta revisable (NO fuente archivada). No se ha aplicado ninguna sugerencia.",
        $"{Rows.Count} ramps checked before inversion · {Rows.Count(r => !r.ReferenceReady)} require a decision · {ArchivedSourceCount} archived TTMS sources · {Rows.Count(r => r.HasAdmissibleProposal)} ramps with a reviewable proposal (NOT an archived source). No suggestion has been applied.");
    /// <summary>
    /// Defaults to an empty list so Summary and ReferenceReady never see null.
    /// </summary>
    public IReadOnlyList<ResinReferenceResolutionRow> Rows { get; internal init; } = Array.Empty<ResinReferenceResolutionRow>();
    public string Stamp { get; internal init; } = "";
}

/// <summary>One exact non-diffusing target, represented independently of D identification.</summary>
public sealed record ResinNoReferenceTarget(Guid? TargetId, string Identity, string ConfigurationSha256);

/// <summary>Immutable explicit-target plan; only its sealed semantic copy is what the engine executes.</summary>
public sealed class ResinNoReferencePreparation
{
    /// <summary>
    /// Left null until an initializer sets it; reading it from a preparation built without an owner
    /// yields null despite the non-nullable type.
    /// </summary>
    internal AnalysisProject Owner { get; init; } = null!;
    public IReadOnlyList<ResinNoReferenceTarget> Targets { get; internal init; } = Array.Empty<ResinNoReferenceTarget>();
    internal string Stamp { get; init; } = "";
    /// <summary>
    /// Keyed by string; each entry pairs a configuration with its own hash string.
    /// </summary>
    internal Dictionary<string, (SampleConfiguration Configuration, string DatasetSha256)> Bindings { get; init; } = new();
}
