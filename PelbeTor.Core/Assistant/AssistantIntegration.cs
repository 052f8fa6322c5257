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
    /// <summary>
    /// Documentary hypotheses for a band (or one of its maxima): one per molecular group whose
    /// runtime windows in the map's nucleus and solvent hold any of the chemical shifts, ordered by
    /// category. Without the catalogue there are none.
    /// </summary>
    public static DosyBandHypothesis[] Suggest(DosyMapResult map, DosyProjectionBand band, DosyCrossPeak? peak, string language)
    {
        if (StructuralRegions.Corpus is not { } corpus) return [];
        string nucleus = map.Calibration.GetValueOrDefault("ObservedNucleus", ""), solvent = map.Calibration.GetValueOrDefault("Solvent", "");
        double[] shifts = peak is not null ? [peak.Ppm] : band.Peaks.Select(p => p.Ppm).Distinct().ToArray();
        var runtime = corpus.Regions.Where(r => r.RuntimeCandidate && !r.SourceConflict && !StructuralRegions.IsLaboratory(r)
            && StructuralRegions.Same(r.Nucleus, nucleus) && StructuralRegions.Same(r.Solvent, solvent)).ToArray();
        return runtime.GroupBy(r => r.Group)
            .Select(g => (Group: g.Key, Documented: g.ToArray(), Matched: g.Where(r => shifts.Any(ppm => StructuralRegions.InWindow(r, ppm))).ToArray()))
            .Where(g => g.Matched.Length > 0)
            .OrderBy(g => g.Group, StringComparer.Ordinal)
            .Select(g =>
            {
                var first = g.Matched[0];
                var source = corpus.Sources.Single(s => s.Id == first.SourceId);
                string evidence = string.Join("\n", g.Matched.Select(r => $"{r.Title(language)} · δ {r.MinPpm.ToString("0.###", UiText.CultureFor(language))}–{r.MaxPpm.ToString("0.###", UiText.CultureFor(language))} ppm · " + (language == "en" ? r.EvidenceEn : r.EvidenceEs)));
                return new DosyBandHypothesis("BAND_" + g.Group, first.Title(language), g.Group, g.Matched.Length, g.Documented.Length,
                    language == "en" ? first.CheckEn : first.CheckEs, evidence, source.Conditions, $"{source.Title} ({source.Year}) · doi:{source.Doi} · {source.Locator}", source.Url);
            })
            .ToArray();
    }
}

public static class ScientificWorkflowAdvice
{
    /// <summary>Applications of accepted reviews that apply exactly to this map (and, when given, this column).</summary>
    public static IEnumerable<ScientificReviewApplication> ExactMapSupplements(ScientificReviewRecord[] reviews, ScientificReviewApplication[] applications, string context, string originalContentHash, DosyMapResult map, int? column = null)
    {
        if (string.IsNullOrEmpty(originalContentHash) || string.IsNullOrEmpty(context)) return [];
        var withdrawn = applications.Where(a => a.IsWithdrawal).Select(a => a.PreviousId!).ToHashSet(StringComparer.Ordinal);
        var accepted = reviews.Where(r => r.IsAccepted && r.AcquisitionFingerprint == context).DistinctBy(r => r.Id).ToDictionary(r => r.Id, StringComparer.Ordinal);
        return applications.Where(a => !a.IsWithdrawal && !withdrawn.Contains(a.Id)
                && a.AcquisitionFingerprint == context
                && string.Equals(a.OriginalContentHash, originalContentHash, StringComparison.OrdinalIgnoreCase)
                && a.Target.StartsWith("map-local", StringComparison.Ordinal)
                && accepted.TryGetValue(a.ReviewId, out var review)
                && (column is not { } c || InColumn(review, map, c)))
            .ToArray();
    }

    /// <summary>Whether the review's subject shift (SubjectJson "ppm") lies in the column's bin of the map.</summary>
    private static bool InColumn(ScientificReviewRecord review, DosyMapResult map, int column)
    {
        if (column < 0 || column >= map.Ppm.Length || column >= map.WidthPpm.Length || string.IsNullOrWhiteSpace(review.SubjectJson)) return false;
        try
        {
            using var subject = JsonDocument.Parse(review.SubjectJson);
            if (subject.RootElement.ValueKind != JsonValueKind.Object) return false;
            var ppm = subject.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, "ppm", StringComparison.OrdinalIgnoreCase));
            return ppm.Value.ValueKind == JsonValueKind.Number && Math.Abs(ppm.Value.GetDouble() - map.Ppm[column]) <= map.WidthPpm[column] / 2;
        }
        catch (JsonException) { return false; }
    }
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
    /// <summary>Catalogue groups whose windows the other regions are checked against for overlap.</summary>
    public const string ChloroformGroup = "chloroform_residual", WaterGroup = "water";
    /// <summary>Groups whose shift moves with temperature, concentration and exchange.</summary>
    private static readonly string[] ExchangeableGroups = [WaterGroup];
    /// <summary>Detection thresholds of a candidate: prominence in robust noise units and as a fraction of the largest maximum.</summary>
    public const double CandidateSigma = 6, CandidateFraction = 0.003;

    internal static bool IsLaboratory(StructuralRegion region) => region.Id.StartsWith("LAB_", StringComparison.Ordinal);
    internal static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    internal static bool InWindow(StructuralRegion region, double ppm) => ppm >= region.MinPpm - region.SearchPaddingPpm && ppm <= region.MaxPpm + region.SearchPaddingPpm;
    private static bool Overlap(StructuralRegion a, StructuralRegion b) =>
        a.MinPpm - a.SearchPaddingPpm <= b.MaxPpm + b.SearchPaddingPpm && b.MinPpm - b.SearchPaddingPpm <= a.MaxPpm + a.SearchPaddingPpm;

    /// <summary>
    /// Compares the spectrum's maxima with the catalogue regions of the acquisition's nucleus (the
    /// laboratory ones only when asked). Pure, so it can run off the UI thread; without the
    /// catalogue the scan carries an Error instead of throwing.
    /// </summary>
    public static RegionScan Scan(SpectrumData spectrum, NumericExperimentInfo acquisition, string name, bool laboratory, double ppmOffset = 0)
    {
        var points = RegionExtractionScientificReview.ToSpectrum(spectrum);
        return Match(Corpus, acquisition, points, name, laboratory, ppmOffset, spectrum.SourcePath, spectrum.SourcePath + " · exp " + spectrum.ExperimentNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The region matcher shared by <see cref="Scan"/> and <see cref="RegionScan.BuildChecked"/>.</summary>
    internal static RegionScan Match(StructuralRegionCorpus? corpus, NumericExperimentInfo acquisition, RegionReviewSpectrum spectrum, string identity, bool laboratory, double ppmOffset, string source, string location)
    {
        int n = spectrum.DataPoints;
        double[] x = new double[n], y = new double[n];
        for (int i = 0; i < n; i++) { x[i] = spectrum.Points[2 * i]; y[i] = spectrum.Points[2 * i + 1]; }
        var bytes = new byte[8 * spectrum.Points.Length];
        Buffer.BlockCopy(spectrum.Points, 0, bytes, 0, bytes.Length);
        string spectrumSha = Convert.ToHexString(SHA256.HashData(bytes));
        string nucleus = acquisition.ObservedNucleus, solvent = acquisition.Solvent;
        if (corpus is null)
            return new(identity, acquisition.Number, nucleus, solvent, [], [], ppmOffset, "", spectrumSha, source, location,
                UiText.L("No se encuentra el catálogo de regiones (Knowledge/structural-regions.json); no hay candidatas.", "The region catalogue (Knowledge/structural-regions.json) is missing; there are no candidates."));

        var maxima = BeatrixSpectrumVision.Maxima(x, y);
        double largest = maxima.Peaks.Count == 0 ? 0 : maxima.Peaks.Max(p => Math.Abs(p.Intensity - maxima.Median));
        var peaks = maxima.Peaks.Select(p => (Peak: new RegionPeak(x[p.Index], y[p.Index], p.Prominence), Strong: p.Prominence >= CandidateSigma * maxima.Sigma && p.Prominence >= CandidateFraction * largest)).ToArray();
        var regions = corpus.Regions.Where(r => Same(r.Nucleus, nucleus) && (laboratory || !IsLaboratory(r))).ToArray();

        var states = regions.Select(region =>
        {
            var inside = peaks.Where(p => InWindow(region, p.Peak.ObservedPpm - ppmOffset)).ToArray();
            string state = !Same(region.Solvent, solvent) ? "different_solvent"
                : !region.RuntimeCandidate || region.SourceConflict ? "documentary_only"
                : inside.Any(p => p.Strong) ? "candidate"
                : inside.Length > 0 ? "weak_feature" : "not_detected";
            return (Region: region, State: state, Peaks: state == "different_solvent" ? [] : inside.Select(p => p.Peak).ToArray());
        }).ToArray();

        var matches = states.Select(m =>
        {
            var region = m.Region;
            var warnings = new List<string>();
            bool lab = IsLaboratory(region);
            if (lab) warnings.Add("laboratory_hypothesis");
            if (region.SourceConflict) warnings.Add(lab ? "laboratory_conflict" : "source_conflict_documentary_only");
            var others = regions.Where(o => o.Group != region.Group && Same(o.Solvent, region.Solvent) && Overlap(o, region)).ToArray();
            if (others.Any(o => o.Group == ChloroformGroup)) warnings.Add("residual_chloroform_overlap");
            if (others.Any(o => o.Group == WaterGroup)) warnings.Add("possible_water_overlap");
            if (ExchangeableGroups.Contains(region.Group)) warnings.Add("exchangeable_shift_conditions");
            if (others.Any(o => o.Group is not (ChloroformGroup or WaterGroup))) warnings.Add("nonexclusive_region");
            // Companion windows: the same group's windows in the same solvent, and how many of them hold a maximum.
            var group = states.Where(o => o.Region.Group == region.Group && Same(o.Region.Solvent, region.Solvent)).ToArray();
            return new RegionMatch(region, m.State, m.Peaks, [.. warnings], group.Count(o => o.State is "candidate" or "weak_feature"), group.Length);
        }).ToArray();
        return new(identity, acquisition.Number, nucleus, solvent, peaks.Select(p => p.Peak).ToArray(), matches, ppmOffset, corpus.Sha256, spectrumSha, source, location);
    }

    /// <summary>The curation file of a scan: its provenance and proposable items, unapproved and undecided.</summary>
    public static object CurationDraft(RegionScan scan) => new
    {
        schema = "resinatonce.region-curation-draft.v1",
        approved = false,
        provenance = new { scan.Identity, scan.Experiment, scan.Nucleus, scan.Solvent, scan.PpmOffset, scan.CorpusSha256, scan.SpectrumSha256, scan.Source, scan.Location },
        items = scan.Matches.Where(m => m.State is "candidate" or "weak_feature").Select(m => new
        {
            regionId = m.Region.Id, group = m.Region.Group, state = m.State, observedPpm = m.Peaks.Select(p => p.ObservedPpm).ToArray(),
            m.Warnings, m.CompanionWindows, m.TotalWindows, sourceId = m.Region.SourceId
        }).ToArray(),
        decision = (string?)null,
    };
}

public sealed record BeatrixStationPlan(string SourceContextSha256, string Summary, string OutputDirectory, bool CanExecute, IReadOnlyList<string> ValidationIssues, string ReviewConfigurationJson);
public sealed record BeatrixStationExecution(string Status, string AuditReceiptPath, string AuditReceiptSha256);

/// <summary>Prepares and runs station work on a snapshot of the project, bound to the context it was planned for.</summary>
public sealed class BeatrixStationOrchestrator
{
    /// <summary>Fingerprint of the project snapshot a plan is prepared against; a changed project no longer matches its plan.</summary>
    public static string ContextHash(AnalysisProject project) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(project, JsonDefaults.Options)));

    /// <summary>
    /// A reviewable plan for a snapshot of the project: the pre-flight and method checks, the new
    /// output folder under <paramref name="folder"/>, the input files it would read and the exact job
    /// it would run. Nothing is written; blocking problems make the plan not executable.
    /// </summary>
    public async Task<BeatrixStationPlan> PrepareAsync(AnalysisProject project, string folder, CancellationToken ct)
    {
        string hash = ContextHash(project);
        project = AnalysisRunner.Clone(project);
        var issues = new List<string>();
        bool blocked = false;
        void Block(string issue) { issues.Add(issue); blocked = true; }
        bool valid = true;
        try { AnalysisRunner.Validate(project, true); }
        catch (InvalidOperationException error) { Block(error.Message); valid = false; }
        string warnings = InversionGuidance.Warnings(project.Settings, project.Sample.Peaks.Count(p => p.Enabled), UiText.Language);
        issues.AddRange(warnings.Split('\n').Where(l => l.StartsWith("• ", StringComparison.Ordinal)));

        string output = "";
        if (string.IsNullOrWhiteSpace(folder)) Block(UiText.L("Indique la carpeta de resultados.", "Choose the results folder."));
        else
        {
            string root = Path.GetFullPath(folder.Trim());
            if (File.Exists(root)) Block(UiText.L("La carpeta de resultados es un archivo: ", "The results folder is a file: ") + root);
            string name = string.Concat((project.SampleName.Length > 0 ? project.SampleName : "station").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            output = Path.Combine(root, $"{name}_station_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}");
        }

        string recipe = "";
        if (valid)
        {
            try
            {
                var job = AnalysisRunner.CreateJob(project, new RunRecord { RunId = Guid.NewGuid(), ProjectName = project.Name, SampleName = project.SampleName, OutputDirectory = output });
                var manifest = await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct).ConfigureAwait(false);
                if (manifest.Files.Count == 0) Block(UiText.L("La rampa no tiene archivos originales que leer.", "The ramp has no original files to read."));
                recipe = JsonSerializer.Serialize(job, JsonDefaults.Options);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
            {
                Block(UiText.L("No se pueden leer los archivos originales: ", "The original files cannot be read: ") + error.Message);
            }
        }
        string summary = UiText.L($"Estación Beatrix · {project.Name} · {project.SampleName} · experimentos {project.Sample.ExperimentExpression} · método {project.Settings.InversionMethod}",
                                  $"Beatrix station · {project.Name} · {project.SampleName} · experiments {project.Sample.ExperimentExpression} · method {project.Settings.InversionMethod}")
            + "\n" + (blocked ? UiText.L("Bloqueado: revise las comprobaciones.", "Blocked: review the checks.") : UiText.L("Listo para ejecutar tras su revisión.", "Ready to run after your review."));
        return new(hash, summary, output, !blocked, issues, recipe);
    }

    /// <summary>
    /// Runs a reviewed plan with the calculation and result files of "Run analysis" into the plan's
    /// new folder, then writes station_receipt.json. Refused when the project changed since the
    /// plan, the plan is blocked or its folder already exists.
    /// </summary>
    public async Task<BeatrixStationExecution> ExecuteAsync(BeatrixStationPlan plan, AnalysisProject project, IProgress<string> progress, CancellationToken ct)
    {
        if (ContextHash(project) != plan.SourceContextSha256) throw new InvalidOperationException(UiText.L("La configuración cambió; prepare otro plan.", "Settings changed; prepare another plan."));
        if (!plan.CanExecute || plan.ReviewConfigurationJson.Length == 0) throw new InvalidOperationException(UiText.L("El plan está bloqueado.", "The plan is blocked."));
        project = AnalysisRunner.Clone(project);
        if (Directory.Exists(plan.OutputDirectory) || File.Exists(plan.OutputDirectory)) throw new IOException(UiText.L("La carpeta de salida ya existe: ", "The output folder already exists: ") + plan.OutputDirectory);
        // The job that runs is the one the user reviewed, not a new one built from the project.
        var job = JsonSerializer.Deserialize<AnalysisJob>(plan.ReviewConfigurationJson, JsonDefaults.Options) ?? throw new InvalidDataException("Empty station recipe.");
        if (job.OutputDirectory != plan.OutputDirectory) throw new InvalidDataException(UiText.L("La receta no corresponde a la carpeta del plan.", "The recipe does not match the plan's folder."));

        progress.Report(UiText.L("Comprobando los archivos originales…", "Checking the original files…"));
        var manifest = await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct).ConfigureAwait(false);
        if (manifest.Files.Count == 0) throw new InvalidDataException(UiText.L("La rampa no tiene archivos originales que leer.", "The ramp has no original files to read."));
        Directory.CreateDirectory(plan.OutputDirectory);
        var run = new RunRecord { RunId = job.RunId, ProjectName = project.Name, SampleName = project.SampleName, OutputDirectory = plan.OutputDirectory };
        // Upper case, as the result readers compare these hashes with Convert.ToHexString.
        run.InputManifestSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(plan.OutputDirectory, "input_manifest.json"), manifest, ct).ConfigureAwait(false)).ToUpperInvariant();
        run.ConfigurationSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(plan.OutputDirectory, "job.json"), job, ct).ConfigureAwait(false)).ToUpperInvariant();

        progress.Report(UiText.L("Calculando…", "Calculating…"));
        // Compute writes the result tables and native_results.json into job.OutputDirectory.
        await Task.Run(() => new NativeAnalysisService().Compute(project, job, progress, ct), ct).ConfigureAwait(false);
        await AnalysisRunner.VerifyInputUnchangedAsync(job, manifest, ct).ConfigureAwait(false);
        var snapshot = AnalysisRunner.Clone(project);
        snapshot.Samples = []; snapshot.Runs = [];
        await new ProjectStore().SaveAsync(snapshot, Path.Combine(plan.OutputDirectory, "project_snapshot.resinatonce.json"), ct).ConfigureAwait(false);
        run.Status = "Completado";
        run.CompletedUtc = DateTimeOffset.UtcNow;
        string runSha = await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(plan.OutputDirectory, "run.json"), run, ct).ConfigureAwait(false);

        string receiptPath = Path.Combine(plan.OutputDirectory, "station_receipt.json");
        string receiptSha = await TraceabilityService.WriteJsonAndHashAsync(receiptPath, new
        {
            schema = "pelbetor.beatrix-station.receipt.v1",
            status = run.Status,
            sourceContextSha256 = plan.SourceContextSha256,
            runId = run.RunId,
            outputDirectory = plan.OutputDirectory,
            configurationSha256 = run.ConfigurationSha256,
            inputManifestSha256 = run.InputManifestSha256,
            runSha256 = runSha,
            files = Directory.EnumerateFiles(plan.OutputDirectory).Order(StringComparer.Ordinal)
                .Select(f => new { name = Path.GetFileName(f), sha256 = TraceabilityService.ComputeFileSha256(f) }).ToArray(),
            completedUtc = run.CompletedUtc,
        }, ct).ConfigureAwait(false);
        progress.Report(UiText.L("Ejecución completada.", "Run completed."));
        return new(run.Status, receiptPath, receiptSha);
    }
}
