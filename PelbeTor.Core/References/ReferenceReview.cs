using System.IO;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Readiness of a reference signal as a propagation check reports it.</summary>
public enum ReferenceSignalStatus { Unknown, KnownCorrect, RequiresReview, Absent }

/// <summary>A recorded decision on correcting the gradient from the reference decay.</summary>
public sealed class ReferenceGradientCorrectionDecision
{
    public int StateRank { get; set; }
    public string RuleSha256 { get; set; } = "";
}

/// <summary>
/// The human confirmation that a marked point is the stated standard with the stated radius, bound
/// by SHA-256 to the point, the ramp and the files it was seen in.
/// </summary>
public sealed class ReferenceReview
{
    public const string ManualAlgorithm = "manual-evidence-v1";
    public const string CatalogueAlgorithm = "catalogue-protocol-v1";
    public const string CustomAlgorithm = "custom-radius-v1";

    public string Kind { get; set; } = "";
    public string CatalogueId { get; set; } = "";
    public string CatalogueIdentity { get; set; } = "";
    public string AlgorithmVersion { get; set; } = "";
    public string Solvent { get; set; } = "";
    public double RadiusAngstrom { get; set; }
    public string RadiusEvidence { get; set; } = "";
    public string UserNote { get; set; } = "";
    public string ConfirmedIdentityAndConditions { get; set; } = "";
    public string[] Sources { get; set; } = [];
    public bool Acknowledged { get; set; }
    public bool RequiresReview { get; set; } = true;
    public int SpectrumIndex { get; set; }
    public double Ppm { get; set; }
    public string DataRoot { get; set; } = "";
    public int ProcessNumber { get; set; }
    public string ExperimentExpression { get; set; } = "";
    public ReferenceInputHash[] InputHashes { get; set; } = [];
    public ReferenceAttenuationDiagnostic DiagnosticAttenuation { get; set; } = new();
    /// <summary>The window the review was made with; a point-only review records its point with the default half-width.</summary>
    public ReferenceExtractionSpec Evidence { get; set; } = new();
    public string Scope { get; set; } = "";
    public string PropagatedFrom { get; set; } = "";
    public DateTimeOffset ConfirmedUtc { get; set; }
    public string Summary { get; set; } = "";
    public string? ReviewSha256 { get; set; }
    // Role and suggestion version are set by the assistant after the review is sealed, so they stay
    // out of the hash: changing the role does not change what was confirmed.
    public bool? RequestedPrimary { get; set; }
    public string SuggestionVersion { get; set; } = "";
    public ReferenceGradientCorrectionDecision? GradientCorrectionDecision { get; set; }

    [JsonIgnore] public bool HasLimitedAttenuation => DiagnosticAttenuation.Limited;
    [JsonIgnore] public bool Accepted => Acknowledged && !RequiresReview && !string.IsNullOrWhiteSpace(ConfirmedIdentityAndConditions);

    /// <summary>The catalogue protocol applies only with the catalogue's own radius (to the 3 decimals the field shows).</summary>
    public static bool UsesCatalogueRadius(ReferenceCandidate candidate, double radius) =>
        candidate.Definition.HasKnownRadius && candidate.Definition.RadiusAngstrom is double known && Math.Abs(known - radius) < 5e-4;

    public static ReferenceSelection ConfirmCatalogueProtocol(ReferenceScan scan, ReferenceCandidate candidate, double radius, string note, bool acknowledged, ReferenceExtractionSpec? extraction)
    {
        if (!UsesCatalogueRadius(candidate, radius))
            throw new InvalidOperationException(ReferenceText.Pick("El Rh no es el del catálogo; indique su fuente como Rh personalizado.", "The Rh is not the catalogue value; give its source as a custom Rh."));
        return Create(scan, candidate, radius, note, acknowledged, extraction, CatalogueAlgorithm, candidate.Definition.Evidence);
    }

    public static ReferenceSelection Confirm(ReferenceScan scan, ReferenceCandidate candidate, double radius, string note, bool acknowledged, ReferenceExtractionSpec? extraction)
    {
        // A custom radius is only as good as its stated source.
        if ((note ?? "").Trim().Length < 15)
            throw new InvalidOperationException(ReferenceText.Pick("Falta indicar la fuente del Rh personalizado (mínimo 15 caracteres).", "A source for the custom Rh is required (at least 15 characters)."));
        return Create(scan, candidate, radius, note!, acknowledged, extraction, CustomAlgorithm, note!.Trim());
    }

    static ReferenceSelection Create(ReferenceScan scan, ReferenceCandidate candidate, double radius, string note, bool acknowledged, ReferenceExtractionSpec? extraction, string algorithm, string radiusEvidence)
    {
        if (!acknowledged)
            throw new InvalidOperationException(ReferenceText.Pick("Para asignar, marque la confirmación de identidad y Rh.", "To assign, tick the identity and Rh confirmation."));
        if (!scan.IsProton || scan.Solvent != "CDCl3" || !candidate.SolventMatches)
            throw new InvalidOperationException(ReferenceText.Pick("Matriz o núcleo no compatibles con el modelo actual.", "Matrix or nucleus incompatible with the current model."));
        if (candidate.OverlapsAnalyte)
            throw new InvalidOperationException(ReferenceText.Pick("Este pico ya es una señal de muestra.", "This peak is already an analyte signal."));
        if (!double.IsFinite(radius) || radius <= 0)
            throw new InvalidOperationException(ReferenceText.Pick("Introduzca un Rh válido y positivo.", "Enter a valid positive Rh."));
        extraction?.Validate();
        var definition = candidate.Definition;
        var selection = new ReferenceSelection
        {
            Label = definition.Id == "ttms-lab" ? "TTMS" : definition.Id == "cdcl3" ? "CDCl3" : definition.Name,
            SpectrumIndex = candidate.SpectrumIndex, Ppm = candidate.Ppm, KnownRadiusAngstrom = radius, Extraction = extraction
        };
        var conditions = ReferenceText.Pick("Confirmado: ", "Confirmed: ") + definition.IdentityDisplay + " · " + definition.Conditions
            + (string.IsNullOrWhiteSpace(note) ? "" : " · " + note.Trim());
        var review = new ReferenceReview
        {
            Kind = algorithm == CatalogueAlgorithm ? "Catalogue" : "Custom",
            CatalogueId = definition.Id, CatalogueIdentity = definition.IdentityDisplay, AlgorithmVersion = algorithm,
            Solvent = scan.Solvent, RadiusEvidence = radiusEvidence, UserNote = note?.Trim() ?? "",
            ConfirmedIdentityAndConditions = conditions, Sources = definition.Sources.ToArray(),
            Acknowledged = true, RequiresReview = false, InputHashes = scan.Inputs.ToArray(),
            DiagnosticAttenuation = candidate.Attenuation
        };
        review.Seal(scan.Sample, selection);
        selection.Review = review;
        return selection;
    }

    /// <summary>Review typed by hand in the evidence window for a point that is not a catalogue match.</summary>
    public static ReferenceReview Manual(SampleConfiguration sample, ReferenceSelection draft, string radiusSource, string conditions, bool accepted)
    {
        if (!accepted)
            throw new InvalidOperationException(ReferenceText.Pick("Confirme identidad, solapamiento y aplicabilidad antes de guardar.", "Confirm identity, overlap and applicability before saving."));
        if (string.IsNullOrWhiteSpace(radiusSource) || string.IsNullOrWhiteSpace(conditions))
            throw new InvalidOperationException(ReferenceText.Pick("Indique la fuente del Rh y las condiciones a las que se aplica.", "State the Rh source and the conditions it applies to."));
        draft.Extraction?.Validate();
        var previous = draft.Review;
        var review = new ReferenceReview
        {
            Kind = "Manual",
            CatalogueId = previous?.CatalogueId is { Length: > 0 } id ? id : "manual-reviewed",
            CatalogueIdentity = previous?.CatalogueIdentity is { Length: > 0 } identity ? identity : draft.Label,
            // The solvent this ramp's scan finds, which propagation compares with each destination's.
            AlgorithmVersion = ManualAlgorithm, Solvent = InternalReferenceRecognition.Scan(sample, null, null).Solvent,
            RadiusEvidence = radiusSource.Trim(), UserNote = conditions.Trim(), ConfirmedIdentityAndConditions = conditions.Trim(),
            Sources = [radiusSource.Trim()], Acknowledged = true, RequiresReview = false,
            InputHashes = SharedReferenceAttenuation.CaptureRawInputs(sample.DataRoot, PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression), sample.ProcessNumber),
            DiagnosticAttenuation = previous?.DiagnosticAttenuation ?? new(),
            RequestedPrimary = previous?.RequestedPrimary, SuggestionVersion = previous?.SuggestionVersion ?? ""
        };
        review.Seal(sample, draft);
        review.Validate(sample, draft, requireCurrentSpectrum: true);
        return review;
    }

    /// <summary>Copies this review to the point the same standard was found at in another ramp.</summary>
    internal ReferenceReview PropagateTo(ReferenceScan scan, ReferenceCandidate candidate, ReferenceSelection destination, string scope, SampleConfiguration source)
    {
        var copy = (ReferenceReview)MemberwiseClone();
        copy.Sources = Sources.ToArray();
        copy.InputHashes = scan.Inputs.ToArray();
        copy.DiagnosticAttenuation = candidate.Attenuation;
        copy.Solvent = scan.Solvent;
        copy.Scope = scope;
        copy.PropagatedFrom = source.DataRoot + " · " + source.ExperimentExpression;
        copy.Seal(scan.Sample, destination);
        return copy;
    }

    void Seal(SampleConfiguration sample, ReferenceSelection selection)
    {
        SpectrumIndex = selection.SpectrumIndex; Ppm = selection.Ppm; RadiusAngstrom = selection.KnownRadiusAngstrom;
        DataRoot = sample.DataRoot; ProcessNumber = sample.ProcessNumber; ExperimentExpression = sample.ExperimentExpression;
        Evidence = selection.Extraction ?? new ReferenceExtractionSpec { CenterPpm = selection.Ppm };
        ConfirmedUtc = DateTimeOffset.UtcNow;
        Summary = ValidateSummary(sample, selection);
        ReviewSha256 = Hash();
    }

    /// <summary>The summary this review must carry for this sample and point; comparing it with <see cref="Summary"/> detects drift.</summary>
    public string ValidateSummary(SampleConfiguration sample, ReferenceSelection selection) =>
        $"{Kind} · {CatalogueIdentity} · {selection.Label} · idx {selection.SpectrumIndex} · δ {selection.Ppm.ToString("R", System.Globalization.CultureInfo.InvariantCulture)} ppm · Rh {selection.KnownRadiusAngstrom.ToString("R", System.Globalization.CultureInfo.InvariantCulture)} Å · {AlgorithmVersion} · {sample.ExperimentExpression} · pdata {sample.ProcessNumber}";

    string Hash() => ReferenceHashing.Json(new
    {
        Kind, CatalogueId, CatalogueIdentity, AlgorithmVersion, Solvent, RadiusAngstrom, RadiusEvidence, UserNote,
        ConfirmedIdentityAndConditions, Sources, Acknowledged, RequiresReview, SpectrumIndex, Ppm, DataRoot, ProcessNumber,
        ExperimentExpression, InputHashes, DiagnosticAttenuation, Evidence, Scope, PropagatedFrom, ConfirmedUtc, Summary
    });

    /// <summary>
    /// Checks the review still belongs to this sample and point and has not been edited. With
    /// requireCurrentSpectrum the files it was seen in are re-hashed; with requireReady a review still
    /// flagged for review is refused. A review just captured from the evidence window (captured) is
    /// checked against the files it was seen in, as it is about to be stored for this ramp.
    /// </summary>
    public void Validate(SampleConfiguration sample, ReferenceSelection selection, bool requireCurrentSpectrum = false, bool requireReady = false, bool captured = false)
    {
        ArgumentNullException.ThrowIfNull(sample); ArgumentNullException.ThrowIfNull(selection);
        if (!Acknowledged || string.IsNullOrWhiteSpace(ConfirmedIdentityAndConditions))
            throw new InvalidOperationException(ReferenceText.Pick("La referencia no tiene una confirmación explícita de identidad y Rh.", "The reference lacks an explicit identity and Rh confirmation."));
        if (ReviewSha256 is null || Hash() != ReviewSha256)
            throw new InvalidOperationException(ReferenceText.Pick("La revisión de la referencia cambió después de confirmarse.", "The reference review changed after confirmation."));
        if (selection.SpectrumIndex != SpectrumIndex || Math.Abs(selection.Ppm - Ppm) > 1e-8 || selection.KnownRadiusAngstrom != RadiusAngstrom)
            throw new InvalidOperationException(ReferenceText.Pick("La revisión pertenece a otro punto o a otro Rh.", "The review belongs to another point or Rh."));
        if (!SamePath(sample.DataRoot, DataRoot) || sample.ProcessNumber != ProcessNumber ||
            !PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression).SequenceEqual(PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression)))
            throw new InvalidOperationException(ReferenceText.Pick("La revisión pertenece a otra rampa o procesado.", "The review belongs to another ramp or processing."));
        if (requireReady && RequiresReview)
            throw new InvalidOperationException(ReferenceText.Pick("La referencia requiere revisión explícita.", "The reference requires explicit review."));
        if (requireCurrentSpectrum || captured) SharedReferenceAttenuation.VerifyInputs(InputHashes);
    }

    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Carries one reviewed reference to the same standard in another ramp, never to another peak.</summary>
public static class ReferencePropagation
{
    /// <summary>
    /// The unique catalogue match within the search radius in the destination scan becomes the new
    /// point (for a review typed by hand, the unique resolved maximum there); its own files and decay
    /// are recorded. Missing, ambiguous or overlapping matches throw.
    /// </summary>
    public static ReferenceSelection Resolve(ReferenceScan scan, ReferenceSelection reference, double radius, string scope, SampleConfiguration source)
    {
        var review = reference.Review ?? throw new InvalidOperationException(ReferenceText.Pick("Sólo se propaga una referencia revisada.", "Only a reviewed reference is propagated."));
        // A manual mask is bound to its own ramp's observations.
        if (reference.Extraction?.ManualSelection is not null)
            throw new InvalidOperationException(ReferenceText.Pick("La selección manual de puntos pertenece a su rampa; cada destino necesita su propia revisión.", "The manual point selection belongs to its ramp; each destination needs its own review."));
        if (!double.IsFinite(radius) || radius <= 0)
            throw new InvalidOperationException(ReferenceText.Pick("Radio de búsqueda inválido.", "Invalid search radius."));
        if (!scan.IsProton || scan.Solvent != InternalReferenceCatalogue.NormalizeSolvent(review.Solvent))
            throw new InvalidOperationException(ReferenceText.Pick("El destino no tiene el mismo núcleo o disolvente.", "The destination does not share the nucleus or solvent."));
        // A review typed by hand names no catalogue entry, so it follows the resolved maximum within the
        // search radius of its own point, as the destination check does; a catalogue review keeps its id.
        var matches = review.AlgorithmVersion == ReferenceReview.ManualAlgorithm
            ? InternalReferenceRecognition.FindPeaks(scan.Spectrum).Select(p => (Peak: p, Ppm: scan.Spectrum.Ppm[p.Index]))
                .Where(t => Math.Abs(t.Ppm - reference.Ppm) <= radius)
                .Select(t => new ReferenceCandidate
                {
                    SpectrumIndex = t.Peak.Index + 1, Ppm = t.Ppm, SignalToNoise = t.Peak.Snr, WidthPpm = t.Peak.Width, SolventMatches = true,
                    OverlapsAnalyte = scan.Sample.Peaks.Any(q => q.Enabled && Math.Abs(q.Ppm - t.Ppm) <= Math.Max(0.01, t.Peak.Width / 2d)),
                    Attenuation = InternalReferenceRecognition.Fit(scan.Frames, t.Ppm)
                }).ToArray()
            : scan.Candidates.Where(c => c.Definition.Id == review.CatalogueId && Math.Abs(c.Ppm - reference.Ppm) <= radius).ToArray();
        if (matches.Length == 0)
            throw new InvalidOperationException(ReferenceText.Pick($"No se encontró {reference.Label} en ±{radius.ToString("0.###", UiText.Culture)} ppm.", $"{reference.Label} was not found within ±{radius.ToString("0.###", UiText.Culture)} ppm."));
        if (matches.Length > 1)
            throw new InvalidOperationException(ReferenceText.Pick($"Coincidencia ambigua de {reference.Label}; revise esta rampa.", $"Ambiguous match for {reference.Label}; review this ramp."));
        var match = matches[0];
        if (match.OverlapsAnalyte)
            throw new InvalidOperationException(ReferenceText.Pick("La referencia coincide con una señal de muestra en el destino.", "The reference overlaps an analyte signal in the destination."));
        var resolved = new ReferenceSelection
        {
            Label = reference.Label, SpectrumIndex = match.SpectrumIndex, Ppm = match.Ppm, KnownRadiusAngstrom = reference.KnownRadiusAngstrom,
            IsPrimary = reference.IsPrimary,
            // The window keeps its offset from the peak, so it follows the standard's shift.
            Extraction = reference.Extraction is { } e ? e with { CenterPpm = match.Ppm + (e.CenterPpm - reference.Ppm) } : null
        };
        resolved.Review = review.PropagateTo(scan, match, resolved, scope, source);
        return resolved;
    }

    /// <summary>Replaces the same-label reference of the destination, keeps one primary and clears that label's pending error.</summary>
    public static void Apply(SampleConfiguration destination, ReferenceSelection resolved)
    {
        var label = resolved.Label.Trim();
        destination.References.RemoveAll(r => r.Label.Trim().Equals(label, StringComparison.OrdinalIgnoreCase));
        if (resolved.IsPrimary)
            foreach (var other in destination.References.Where(r => r.Enabled)) other.IsPrimary = false;
        destination.References.Add(resolved);
        foreach (var key in destination.ReferenceAssignmentErrors.Keys.Where(k => k.Trim().Equals(label, StringComparison.OrdinalIgnoreCase)).ToArray())
            destination.ReferenceAssignmentErrors.Remove(key);
    }
}
