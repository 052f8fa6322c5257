using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

// Members of the assistant area that read other areas' types (spectra, references, DOSY maps).
// They live apart from the contract files so those stay buildable on their own.

public static partial class LocalAssistantContract
{
    /// <summary>
    /// The assistant input for a main-window question: guidance documents retrieved by the
    /// question, and (with a scanned region and a focus) the spectrum's catalogue and reference
    /// candidates. A method question without a region gets documents only.
    /// </summary>
    public static AssistantInput Build(string question, string language, ScientificHelpContext context, RegionScan? scan, double? focusPpm, ReferenceScan? references)
    {
        AssistantDocument[] evidence =
        [
            .. GuidanceSet.Retrieve(InversionGuidance.Entries, InversionGuidance.Kind, question, language),
            .. GuidanceSet.Retrieve(ReferenceGuidance.Entries, ReferenceGuidance.Kind, question, language),
            .. GuidanceSet.Retrieve(DosyGuidance.Entries, DosyGuidance.Kind, question, language),
            .. GuidanceSet.Retrieve(ProjectionGuidance.Entries, ProjectionGuidance.Kind, question, language),
            .. ConvectionGuidance.Retrieve(question, language),
            .. ImpurityGuidance.Retrieve(question, language),
        ];
        AssistantCandidate[] candidates = scan is null || focusPpm is not { } focus
            ? []
            : [.. SpectralAssignmentAdvice.Candidates(scan, language, focus), .. ReferenceGuidance.Candidates(references, language, focus)];
        string situation = context.Identity + (context.SpectrumExperiment is { } experiment ? " · experiment " + experiment : "") + (focusPpm is { } f ? " · δ " + f.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " ppm" : "");
        return new(language, question, situation, evidence, candidates);
    }
}

public static partial class ReferenceGuidance
{
    public const string CandidatePrefix = "REF_";

    /// <summary>The internal-reference definition a candidate stands for, or null when it is not a reference candidate.</summary>
    public static InternalReferenceDefinition? Definition(AssistantCandidate candidate) =>
        InternalReferenceCatalogue.All.FirstOrDefault(d => CandidatePrefix + d.Id == candidate.Id);

    /// <summary>
    /// Catalogue standards of a proton reference scan with a declared solvent, whose matrix fits and
    /// whose maximum lies within the larger of 0.04 ppm or its width from the focus.
    /// </summary>
    public static AssistantCandidate[] Candidates(ReferenceScan? references, string language, double focusPpm) =>
        references is not { IsProton: true, Solvent.Length: > 0 }
            ? []
            : references.Candidates
                .Where(c => c.SolventMatches && Math.Abs(c.Ppm - focusPpm) <= Math.Max(0.04, c.WidthPpm))
                .Select(c => new AssistantCandidate(CandidatePrefix + c.Definition.Id, c.Definition.IdentityDisplay,
                    c.HasLimitedAttenuation ? "weak_feature" : "candidate", [c.Ppm],
                    c.Definition.Sources.Length == 0 ? (language == "en" ? "Internal reference catalogue" : "Catálogo de referencias internas") : string.Join("; ", c.Definition.Sources),
                    [.. c.OverlapsAnalyte ? new[] { "overlaps_analyte" } : [], .. c.HasLimitedAttenuation ? new[] { "limited_attenuation" } : []]))
                .ToArray();
}

public static partial class InversionGuidance
{
    /// <summary>Configuration problems of the selected grid method that the user should see before running it.</summary>
    public static string Warnings(AnalysisSettings settings, int enabledPeaks, string language)
    {
        bool en = language == "en";
        string method = settings.InversionMethod;
        var warnings = new List<string>();
        if (enabledPeaks == 0) warnings.Add(en ? "No signal is enabled: there is nothing to invert." : "No hay señales activas: no hay nada que invertir.");
        if (method is "group_sparse" or "lowrank_sparse" or "reweighted_lowrank_sparse" && enabledPeaks < 2)
            warnings.Add(en ? "This method couples several signals; with fewer than two enabled signals it has nothing to share." : "Este método acopla varias señales; con menos de dos señales activas no tiene nada que compartir.");
        if (InversionSettings.UsesPenalty(method) && settings.AlphaMode == "manual" && !(settings.RegularizationAlpha > 0))
            warnings.Add(en ? "The method needs a positive α; with α ≤ 0 the penalty does nothing." : "El método necesita un α positivo; con α ≤ 0 la penalización no actúa.");
        if (!(settings.MinimumDiffusion > 0) || settings.MinimumDiffusion >= settings.MaximumDiffusion)
            warnings.Add(en ? "The D interval is empty or not positive." : "El intervalo de D está vacío o no es positivo.");
        if (method == "nnls")
            warnings.Add(en ? "Without regularisation, narrow maxima may split or vanish with another grid; compare with a regularised method." : "Sin regularización, los máximos estrechos pueden desdoblarse o desaparecer con otra rejilla; compare con un método regularizado.");
        return warnings.Count == 0 ? (en ? "No warnings for this configuration." : "Sin avisos para esta configuración.") : string.Join("\n", warnings.Select(w => "• " + w));
    }
}

public static partial class ProjectionGuidance
{
    /// <summary>What to check in the active projection model before reading its bands; empty when no model is active.</summary>
    public static string Review(DosyProjectionModel? model, string language)
    {
        if (model is null) return "";
        bool en = language == "en";
        var c = UiText.CultureFor(en ? "en" : "es");
        var lines = new List<string> { model.Summary(en ? "en" : "es") };
        lines.Add(model.Status switch
        {
            "review_residuals" => en ? "Review the residuals: the bands leave structured signal unexplained." : "Revise los residuos: las bandas dejan señal estructurada sin explicar.",
            "review_morphology" => en ? "Review the band shapes: the model does not describe their morphology well." : "Revise la forma de las bandas: el modelo no describe bien su morfología.",
            _ => en ? "Descriptive decomposition: bands describe the projection; they are not species." : "Descomposición descriptiva: las bandas describen la proyección; no son especies.",
        });
        if (!model.IsRecipeCompatible) lines.Add(en ? "Fitted with an earlier decomposition protocol; refit before comparing." : "Ajustada con un protocolo de descomposición anterior; reajústela antes de comparar.");
        foreach (var band in model.Bands)
        {
            var flags = new List<string>();
            if (band.Overlap) flags.Add(en ? "overlaps another band" : "se solapa con otra banda");
            if (band.Boundary) flags.Add(en ? "touches the axis limit" : "toca el límite del eje");
            if (band.IsCensoredContinuous) flags.Add(en ? "continuous band cut by the axis" : "banda continua cortada por el eje");
            if (band.IsMixture) flags.Add(en ? "mixture of lobes" : "mezcla de lóbulos");
            if (flags.Count > 0) lines.Add((en ? "Band " : "Banda ") + band.Id + " (" + band.AreaFraction.ToString("P1", c) + "): " + string.Join(", ", flags) + ".");
        }
        return string.Join("\n", lines);
    }
}

public static class DosyFieldGuidance
{
    /// <summary>Notice for the Gaussian model of the map; empty when there is none.</summary>
    public static string Review(DosyGaussianField? field, string language) => field is null ? "" : language == "en"
        ? $"Gaussian model of the map: {field.Components.Length} components · relative error {field.RelativeError.ToString("P1", UiText.CultureFor("en"))} · {field.IndependentLayers} layer(s). It is a smooth description of the map, not a list of species; a component does not identify a molecule."
        : $"Modelo gaussiano del mapa: {field.Components.Length} componentes · error relativo {field.RelativeError.ToString("P1", UiText.CultureFor("es"))} · {field.IndependentLayers} capa(s). Es una descripción suave del mapa, no una lista de especies; una componente no identifica una molécula.";

    /// <summary>Short caption drawn on the figure; empty when there is no Gaussian model.</summary>
    public static string FigureReview(DosyGaussianField? field, string language) => field is null ? "" : language == "en"
        ? $"Gaussian model · {field.Components.Length} components · error {field.RelativeError.ToString("P1", UiText.CultureFor("en"))} · not species"
        : $"Modelo gaussiano · {field.Components.Length} componentes · error {field.RelativeError.ToString("P1", UiText.CultureFor("es"))} · no son especies";
}

public static class DosyBandAdvice
{
    public static DosyBandHypothesis[] Suggest(DosyMapResult map, DosyProjectionBand band, DosyCrossPeak? peak, string language) => throw new NotImplementedException();
}

public static class ScientificWorkflowAdvice
{
    /// <summary>Applications of accepted reviews that apply exactly to this map (and, when given, this column).</summary>
    public static IEnumerable<ScientificReviewApplication> ExactMapSupplements(ScientificReviewRecord[] reviews, ScientificReviewApplication[] applications, string context, string originalContentHash, DosyMapResult map, int? column = null) => throw new NotImplementedException();
}

public static class WorkflowGuide
{
    public static void AdvanceFrom(string step) => throw new NotImplementedException();
}

/// <summary>Catalogue hypotheses at a spectrum position: navigation and candidates, never assignments.</summary>
public static class SpectralAssignmentAdvice
{
    /// <summary>The detected maximum closest to the position, or null when the scan found none.</summary>
    public static RegionPeak? NearestPeak(RegionScan scan, double ppm) => scan.ObservedPeaks.MinBy(p => Math.Abs(p.ObservedPpm - ppm));

    /// <summary>
    /// Regions whose window, widened by its search padding, holds the position once the scan's
    /// ppm offset is removed; without a position, every region of the scan.
    /// </summary>
    public static RegionMatch[] Matches(RegionScan scan, double? ppm) =>
        ppm is not { } focus
            ? scan.Matches
            : scan.Matches.Where(m => focus - scan.PpmOffset >= m.Region.MinPpm - m.Region.SearchPaddingPpm && focus - scan.PpmOffset <= m.Region.MaxPpm + m.Region.SearchPaddingPpm).ToArray();

    /// <summary>
    /// One candidate per molecular group among the proposable matches (detected maxima, runtime
    /// regions without source conflict): a detected candidate before a weak feature, then the
    /// maximum nearest the position.
    /// </summary>
    public static AssistantCandidate[] Candidates(RegionScan scan, string language, double ppm) =>
        Matches(scan, ppm)
            .Where(m => m.State is "candidate" or "weak_feature" && m.Region.RuntimeCandidate && !m.Region.SourceConflict)
            .GroupBy(m => m.Region.Group)
            .Select(g => g.OrderBy(m => m.State == "candidate" ? 0 : 1).ThenBy(m => m.Peaks.Count == 0 ? double.MaxValue : m.Peaks.Min(p => Math.Abs(p.ObservedPpm - ppm))).First())
            .Select(m => new AssistantCandidate(m.Region.Id, m.Region.Title(language), m.State, m.Peaks.Select(p => p.ObservedPpm).ToArray(),
                StructuralRegions.Corpus?.Sources.FirstOrDefault(s => s.Id == m.Region.SourceId) is { } source ? $"{source.Title} ({source.Year})" : m.Region.SourceId,
                m.Warnings))
            .ToArray();
}

public static partial class StructuralRegions
{
    public static RegionScan Scan(SpectrumData spectrum, NumericExperimentInfo acquisition, string name, bool laboratory, double ppmOffset = 0) => throw new NotImplementedException();
    public static object CurationDraft(RegionScan scan) => throw new NotImplementedException();
}

public sealed record BeatrixStationPlan(string SourceContextSha256, string Summary, string OutputDirectory, bool CanExecute, IReadOnlyList<string> ValidationIssues, string ReviewConfigurationJson);
public sealed record BeatrixStationExecution(string Status, string AuditReceiptPath, string AuditReceiptSha256);

/// <summary>Prepares and runs station work on a snapshot of the project, bound to the context it was planned for.</summary>
public sealed class BeatrixStationOrchestrator
{
    /// <summary>Fingerprint of the project snapshot a plan is prepared against; a changed project no longer matches its plan.</summary>
    public static string ContextHash(AnalysisProject project) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(project, JsonDefaults.Options)));

    public Task<BeatrixStationPlan> PrepareAsync(AnalysisProject project, string folder, CancellationToken ct) => throw new NotImplementedException();
    public Task<BeatrixStationExecution> ExecuteAsync(BeatrixStationPlan plan, AnalysisProject project, IProgress<string> progress, CancellationToken ct) => throw new NotImplementedException();
}
