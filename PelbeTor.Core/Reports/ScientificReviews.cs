using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// An independent scientific review of one signal (a peak or reference) captured in a given resin
/// context, accepted by the user and kept with the project. It never changes results by itself;
/// applying it is a separate, recorded <see cref="ScientificReviewApplication"/>.
/// </summary>
public sealed record ScientificReviewRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>What was reviewed ("joint-reconstruction-pilot", "spectral-mn-…", …).</summary>
    public string Kind { get; init; } = "";
    /// <summary>"signal" for a signal-bound review, "acquisition" for an independent study.</summary>
    public string SourceScope { get; init; } = "signal";
    /// <summary>Fingerprint of the acquisition context (ScientificContextFingerprint) the review was captured in.</summary>
    public string AcquisitionFingerprint { get; init; } = "";
    public string? OriginalContentHash { get; init; }
    public string Channel { get; init; } = "";
    public string? PeakId { get; init; }
    public string? ReferenceId { get; init; }
    public string SubjectJson { get; init; } = "";
    public string Rationale { get; init; } = "";
    public bool IsAccepted { get; init; }
    public bool IsIndependentSampleStudy { get; init; }
    public bool IsIndependentDesignSimulation { get; init; }
    public string CenterMzText { get; init; } = "";
    public string LowerMzText { get; init; } = "";
    public string UpperMzText { get; init; } = "";
    public string? ApplicationCenterDaText { get; init; }
    public string? ApplicationLowerDaText { get; init; }
    public string? ApplicationUpperDaText { get; init; }
    public DateTimeOffset? AppliedAtUtc { get; init; }
    public string? AppliedNote { get; init; }

    /// <summary>A detached copy, so a later edit of the live record cannot change what was shown or hashed.</summary>
    public ScientificReviewRecord Snapshot() => this with { };

    /// <summary>
    /// Structural checks before a review is retained or applied: an id and kind, a known scope, a
    /// signal-bound review names its acquisition context, an independent (acquisition-scope) study
    /// carries no original hash, and any hash present is a SHA-256.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Kind))
            throw new InvalidDataException(UiText.L("La revisión no tiene identificador o tipo.", "The review has no identifier or kind."));
        if (SourceScope is not ("signal" or "acquisition"))
            throw new InvalidDataException(UiText.L($"Ámbito de revisión desconocido: {SourceScope}", $"Unknown review scope: {SourceScope}"));
        if (SourceScope == "signal" && string.IsNullOrWhiteSpace(AcquisitionFingerprint))
            throw new InvalidDataException(UiText.L("Una revisión de señal debe indicar su contexto de adquisición.", "A signal review must state its acquisition context."));
        if (SourceScope == "acquisition" && OriginalContentHash is not null)
            throw new InvalidDataException(UiText.L("Un estudio independiente no se vincula a originales concretos.", "An independent study is not bound to specific originals."));
        if (OriginalContentHash is { } hash && (hash.Length != 64 || !hash.All(Uri.IsHexDigit)))
            throw new InvalidDataException(UiText.L("La huella de los originales no es SHA-256.", "The originals fingerprint is not SHA-256."));
    }
}

/// <summary>A recorded decision to apply (or withdraw) one review to one destination.</summary>
public sealed record ScientificReviewApplication
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string ReviewId { get; init; } = "";
    public string Target { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>The acquisition context the decision was taken in; it can only be withdrawn there.</summary>
    public string AcquisitionFingerprint { get; init; } = "";
    public string? OriginalContentHash { get; init; }
    /// <summary>The application a withdrawal cancels; null for an application.</summary>
    public string? PreviousId { get; init; }
    public bool IsWithdrawal => PreviousId is not null;
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Hash of the whole decision; two copies with one id must agree on it.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public string IntegrityHash => ScientificReliability.Hash(this);

    public static ScientificReviewApplication Create(ScientificReviewRecord review, string target, string note) =>
        new() { ReviewId = review.Id, Target = target, Note = note, AcquisitionFingerprint = review.AcquisitionFingerprint, OriginalContentHash = review.OriginalContentHash };
}

public static class ScientificReviewApplications
{
    /// <summary>
    /// Every application names a known review, ids are unique, and a withdrawal cancels an earlier,
    /// not yet withdrawn application of the same review.
    /// </summary>
    public static void Validate(IEnumerable<ScientificReviewApplication> applications, IEnumerable<ScientificReviewRecord> reviews)
    {
        var known = reviews.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var seen = new Dictionary<string, ScientificReviewApplication>(StringComparer.Ordinal);
        var withdrawn = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in applications)
        {
            if (!known.Contains(a.ReviewId)) throw new InvalidDataException(UiText.L("Una aplicación cita una revisión desconocida.", "An application cites an unknown review."));
            if (!seen.TryAdd(a.Id, a)) throw new InvalidDataException(UiText.L("Identificador de aplicación repetido.", "Repeated application identifier."));
            if (a.PreviousId is { } previous && (!seen.TryGetValue(previous, out var cancelled) || cancelled.IsWithdrawal || cancelled.ReviewId != a.ReviewId || !withdrawn.Add(previous)))
                throw new InvalidDataException(UiText.L("Una retirada no corresponde a una aplicación vigente anterior.", "A withdrawal does not match an earlier active application."));
        }
    }

    public static bool CanApply(ScientificReviewRecord review, string expectedContext, string target) =>
        review.IsAccepted && review.AcquisitionFingerprint == expectedContext && !string.IsNullOrWhiteSpace(target);

    public static ScientificReviewApplication Append(IEnumerable<ScientificReviewApplication> applications, IEnumerable<ScientificReviewRecord> reviews, ScientificReviewRecord review,
        string expectedContext, string target, string note, string originalContentHash, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!CanApply(review, expectedContext, target)) throw new InvalidOperationException(UiText.L("La revisión no se puede aplicar a este contexto o destino.", "This review cannot be applied to the current context or destination."));
        if (review.OriginalContentHash is { } reviewed && !string.Equals(reviewed, originalContentHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.L("Los originales cambiaron desde la revisión.", "The originals changed since the review."));
        var decision = ScientificReviewApplication.Create(review, target, note) with { AcquisitionFingerprint = expectedContext, OriginalContentHash = originalContentHash };
        Validate(applications.Append(decision), reviews);
        return decision;
    }

    /// <summary>A withdrawal of the active application <paramref name="applicationId"/>; the history keeps both.</summary>
    public static ScientificReviewApplication Withdraw(IEnumerable<ScientificReviewApplication> applications, IEnumerable<ScientificReviewRecord> reviews, string applicationId, string note)
    {
        var list = applications.ToList();
        var target = list.SingleOrDefault(a => a.Id == applicationId && !a.IsWithdrawal) ?? throw new InvalidOperationException(UiText.L("No existe esa aplicación.", "No such application."));
        var withdrawal = new ScientificReviewApplication { ReviewId = target.ReviewId, Target = target.Target, Note = note, AcquisitionFingerprint = target.AcquisitionFingerprint, OriginalContentHash = target.OriginalContentHash, PreviousId = target.Id };
        Validate(list.Append(withdrawal), reviews);
        return withdrawal;
    }
}

public static class ScientificReviewReporting
{
    /// <summary>
    /// The resin context of a project: the same configuration key as the view model's
    /// ScientificContextFingerprint (sample with its peaks and references, and settings).
    /// </summary>
    public static string ResinContext(AnalysisProject project) => ScientificHelpEngine.ConfigurationKey(project.Sample, project.Settings);
}

public static class ScientificReviewProvenance
{
    /// <summary>Whether a review was captured in this project's context on exactly the original files this run read.</summary>
    public static bool MatchesRun(ScientificReviewRecord review, AnalysisProject project, RunRecord? run) =>
        review.AcquisitionFingerprint == ScientificReviewReporting.ResinContext(project) && TryRunContentHash(run, out var hash)
        && string.Equals(review.OriginalContentHash, hash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Content fingerprint of the original files a run read, from the run's input_manifest.json; false
    /// when the run has no manifest or the manifest no longer matches the SHA-256 the run recorded.
    /// </summary>
    public static bool TryRunContentHash(RunRecord? run, out string hash)
    {
        hash = "";
        if (run is null || run.InputManifestSha256 is not { Length: 64 } recorded || string.IsNullOrWhiteSpace(run.OutputDirectory)) return false;
        string path = Path.Combine(run.OutputDirectory, "input_manifest.json");
        try
        {
            if (!File.Exists(path)) return false;
            byte[] bytes = File.ReadAllBytes(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), recorded, StringComparison.OrdinalIgnoreCase)) return false;
            var manifest = JsonSerializer.Deserialize<DatasetManifest>(bytes, JsonDefaults.Options);
            if (manifest is null || manifest.Files.Count == 0) return false;
            hash = TraceabilityService.ContentFingerprint(manifest);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
}

/// <summary>Drag/drop reference to an exchanged scientific document, kept without changing results.</summary>
public sealed record ScientificExchangeReference(string RevisionId, string Name, string Sha256, string Source)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(RevisionId) || string.IsNullOrWhiteSpace(Name) || Sha256 is not { Length: 64 } || !Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException(UiText.L("Referencia de intercambio no válida.", "Invalid exchange reference."));
    }
}

/// <summary>One reviewed piece of assignment evidence shown beside a spectrum or map band: the review it comes from, its title and source.</summary>
public sealed record AssignmentEvidenceCard(string Id, string Name, string Source);

public static class ScientificEvidenceIntegration
{
    /// <summary>Evidence cards of accepted reviews in <paramref name="context"/> that cover <paramref name="ppm"/>.</summary>
    public static AssignmentEvidenceCard[] Select(IEnumerable<ScientificReviewRecord> reviews, string context, double ppm)
    {
        if (!double.IsFinite(ppm)) return [];
        return reviews
            .Where(r => r.IsAccepted && r.SourceScope == "signal" && r.AcquisitionFingerprint == context)
            .Select(r => (Review: r, Subject: Subject(r.SubjectJson)))
            .Where(x => x.Subject is { } s && Math.Abs(s.Ppm - ppm) <= EvidenceTolerancePpm)
            .OrderBy(x => Math.Abs(x.Subject!.Value.Ppm - ppm)).ThenBy(x => x.Review.Id, StringComparer.Ordinal)
            .Select(x => Card(x.Review))
            .ToArray();
    }

    /// <summary>The card of one review: its proposed assignment (or its kind when it names none) and its rationale.</summary>
    internal static AssignmentEvidenceCard Card(ScientificReviewRecord review) =>
        new(review.Id, Subject(review.SubjectJson) is { Assignment.Length: > 0 } s ? s.Assignment : review.Kind, review.Rationale);

    /// <summary>
    /// The shift and assignment a signal review names in SubjectJson (camelCase "ppm", "assignment",
    /// as the review window writes it); null when it names no readable shift, so it is bound to no point.
    /// </summary>
    static (double Ppm, string Assignment)? Subject(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            double? shift = null; string assignment = "";
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.NameEquals("ppm") && property.Value.ValueKind == JsonValueKind.Number) shift = property.Value.GetDouble();
                else if (property.NameEquals("assignment") && property.Value.ValueKind == JsonValueKind.String) assignment = property.Value.GetString()!;
            }
            return shift is { } value && double.IsFinite(value) ? (value, assignment) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>How far (ppm) a reviewed shift may lie from the pointed one and still be shown as its evidence.</summary>
    const double EvidenceTolerancePpm = 0.05;

    /// <summary>Text block listing the cards; reviewed evidence is labelled as such, never as an identification.</summary>
    public static string Describe(IEnumerable<AssignmentEvidenceCard> cards, string language)
    {
        var list = cards.ToArray();
        if (list.Length == 0) return "";
        string header = language == "es" ? "Evidencia revisada (no es una identificación):" : "Reviewed evidence (not an identification):";
        return header + "\n" + string.Join("\n", list.Select(c => "• " + c.Name + (string.IsNullOrWhiteSpace(c.Source) ? "" : " · " + c.Source)));
    }
}

public static class ScientificReliability
{
    static long _referenceReceiptScans;
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>Upper-case SHA-256 hex of the value's JSON form: equal content, equal hash.</summary>
    public static string Hash(object? value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Options)));

    /// <summary>How many owner-scoped receipt-roster scans have run; callers check a step did exactly one.</summary>
    public static long ReferenceReceiptScanCount => Interlocked.Read(ref _referenceReceiptScans);
    internal static void CountReferenceReceiptScan() => Interlocked.Increment(ref _referenceReceiptScans);
}

public static class ScientificResultPolicy
{
    /// <summary>Whether a summary row may carry a molecular mass.</summary>
    public static bool Eligible(IReadOnlyDictionary<string, string> row)
    {
        static bool Positive(IReadOnlyDictionary<string, string> row, string column) =>
            row.TryGetValue(column, out var text) && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) && value > 0;
        // Both moments must exist: an Mw without its dispersity (or the reverse) is an incomplete molecular result.
        return Positive(row, "WeightAverageMolecularWeightDa") && Positive(row, "PDI");
    }
}
