using PelbeTor.Core;

namespace PelbeTor.App.Services;

/// <summary>The captured human authorisation rendered before a local source is written.</summary>
public sealed record ResinTtmsArchivePreparation
{
    /// <summary>The immutable project captured before assignment.</summary>
    public AnalysisProject OriginalSnapshot { get; init; } = new();
    /// <summary>SHA-256 of the canonical original-snapshot bundle.</summary>
    public string OriginalSnapshotSha256 { get; init; } = "";
    /// <summary>Editor context carrying the specific input and project hashes.</summary>
    public ReferenceFactorTransferContext Context { get; init; } = new();
    /// <summary>The completed reference-source selection.</summary>
    public ReferenceSelection Reference { get; init; } = new();
    /// <summary>The contained ReferenceOnly calibration result.</summary>
    public NativeRunState Calibration { get; init; }
    /// <summary>SHA-256 of the assigned canonical preparation bundle.</summary>
    public string PreparationSha256 { get; init; } = "";

    /// <summary>Renders the exact action, upstream selections and containment boundary.</summary>
    /// <param name="language">Interface language code (<c>"en"</c> or <c>"es"</c>).</param>
    public string Describe(string language)
    {
        // Any code other than "en" falls through to the Spanish text, so an unknown language still
        // produces a complete Spanish summary.
        var en = language == "en";
        // Single() throws unless the calibration holds exactly one reference extraction, so a
        // preparation with zero or several extractions cannot be described.
        var evidence = Calibration.ReferenceExtractions.Single();
        var accepted = ReferenceFactorTransfer.SelectedRows(evidence);
        // Only a protocol name ending in ".v3" is reported as a manual selection; every other
        // protocol, including older ones, reads as the accepted automatic selection.
        var selection = ReferenceFactorTransfer.SelectionProtocol(evidence).EndsWith(".v3", StringComparison.Ordinal)
            ? en ? "confirmed manual selection" : "selección manual confirmada"
            : en ? "accepted automatic selection" : "selección automática aceptada";
        // All numbers use UiText.Culture rather than the thread culture, so the decimal separator
        // in the summary does not depend on the machine.
        return (en
            ? "LOCAL TTMS SOURCE · reference-only, not archived yet"
            : "FUENTE TTMS LOCAL · sólo referencia, todavía no archivada") + "\n"
            + $"{OriginalSnapshot.SampleName} · exp. {OriginalSnapshot.Sample.ExperimentExpression} · {evidence.Experiments.Length} "
            + (en ? "observations" : "observaciones")
            + $"\nδ={evidence.Spec.CenterPpm.ToString("0.0000", UiText.Culture)} ± "
            + $"{evidence.Spec.HalfWidthPpm.ToString("0.000", UiText.Culture)} ppm · Rh="
            + $"{Reference.KnownRadiusAngstrom.ToString("0.###", UiText.Culture)} Å"
            + $"\nN={accepted}/{evidence.Experiments.Length} · {selection} · R²="
            + $"{evidence.R2.ToString("0.000000", UiText.Culture)} · D="
            + $"{evidence.MeasuredD.ToString("G9", UiText.Culture)} ×10⁻⁹ m²/s"
            + $"\nfTTMS={Calibration.ReferenceFactor.ToString("G9", UiText.Culture)} · TE="
            + $"{Calibration.Temperature.SampleK.ToString("0.000", UiText.Culture)} K · fT="
            + $"{Calibration.Temperature.Factor.ToString("G9", UiText.Culture)}"
            + (en
               ? "\nThe source stores fTTMS separately. A destination calculates its own fT once. "
                 + "No mask or target permission is copied. Other local controls are retained in the editor but are not contributors to this TTMS-only archive. No ILT, map, molecular result or RunRecord is created."
               : "\nLa fuente guarda fTTMS por separado. Cada destino calculará su propio fT una sola vez. "
                 + "No se copia la máscara ni se autoriza ningún destino. Los otros controles locales se conservan en el editor, pero no contribuyen a este archivo exclusivo de TTMS. No se crea ILT, mapa, resultado molecular ni RunRecord.")
            + (OriginalSnapshot.Settings.InversionEngine == "matlab"
               ? (en
                  ? "\nYour MATLAB inversion recipe is unchanged. Archiving a reference does not use an "
                    + "inversion engine. Future calculations with a transferred factor require an explicitly "
                    + "selected C# engine."
                  : "\nSu receta de inversión MATLAB no cambia. Archivar la referencia no usa un motor de "
                    + "inversión. Un cálculo futuro con factor transferido exige elegir explícitamente un motor C#.")
               : "");
    }
}

/// <summary>Schema-framed local exclusive-TTMS source artefact.</summary>
public sealed record ResinTtmsSourceArchive
{
    /// <summary>
    /// The schema string frames the serialised artefact; changing it makes earlier archives read as
    /// a different format.
    /// </summary>
    public string Schema { get; init; } = "resinatonce.ttms-local-source-archive.v1";
    public Guid ProjectId { get; init; }
    /// <summary>
    /// ArchivedUtc is a DateTimeOffset, so the offset is stored alongside the instant.
    /// </summary>
    public DateTimeOffset ArchivedUtc { get; init; }
    /// <summary>
    /// Actor and Reason default to empty strings, not null, when they are not set.
    /// </summary>
    public string Actor { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>Records that the operator saw the native acknowledgement.</summary>
    public bool IdentityAndRhAcknowledged { get; init; }
    /// <summary>Cannot authorise any inversion or parameter map.</summary>
    public bool ReferenceOnly { get; init; } = true;
    /// <summary>Identity canary: an archive never creates a molecular result.</summary>
    public int InversionsCreated { get; init; }
    /// <summary>Identity canary: an archive never creates a map.</summary>
    public int MapsCreated { get; init; }
    /// <summary>
    /// The archive embeds the whole preparation, including the original snapshot and both SHA-256
    /// hashes, so the stored record carries the same inputs the operator saw described.
    /// </summary>
    public ResinTtmsArchivePreparation Preparation { get; init; } = new();
}

/// <summary>Committed local source and its non-authorisation canaries.</summary>
/// <param name="Artifact">The committed archive's input hash.</param>
/// <param name="Source">The complete local factor source.</param>
public sealed record ResinTtmsArchiveResult(
    ReferenceInputHash Artifact,
    ReferenceFactorTransferSource Source);
