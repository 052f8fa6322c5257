/*
 * Prepares MwOSY/DOSY report figures from analysis maps, either for one batch entry or for
 * families of entries that share a sample. PrepareAsync hashes the source, mode, revisions and
 * threshold into a key. It reuses a stored figure only when the stored view matches the expected
 * one, and otherwise recomputes the map and saves a new figure. PrepareReportMapsAsync groups
 * entries by sample key and turns each entry into a RampMapSource through
 * CaptureReportSourceAsync, which checks that acquisition parameters are constant and agree with
 * the map's saved metadata. It then loads or saves one family figure per group. A map factory
 * given to the constructor replaces AnalysisRunner.CreateCompatibleMapAsync in both paths.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeTor.App.Services;

/// <summary>Creates or verifies reproducible MwOSY/DOSY families; no reference snapshot suppresses an individually invalid member.</summary>
public sealed class AutomaticMwosyReportProvider : IMwosyReportFigureProvider, IReportMapFigureProvider
{
    private static readonly SemaphoreSlim PreparationGate = new(1, 1);
    /// <summary>
    /// Optional map factory; when null, maps come from AnalysisRunner.CreateCompatibleMapAsync.
    /// </summary>
    private readonly Func<BatchReportEntry, IProgress<string>?, CancellationToken, Task<DosyMapResult>>? createMap;
    public AutomaticMwosyReportProvider(Func<BatchReportEntry, IProgress<string>?, CancellationToken, Task<DosyMapResult>>? createMap = null) => this.createMap = createMap;

    public async Task<MwosyReportPreparation> PrepareAsync(BatchReportEntry entry, string language, IProgress<string>? progress, CancellationToken ct)
    {
        var settings = AnalysisRunner.Clone(entry.Project.Settings);
        // Mode is "DOSY" only when the setting is exactly "DOSY"; otherwise
        // MolecularCalibration.Resolve decides, and later code treats "empirical" specially.
        var mode = settings.MolecularCalibration == "DOSY" ? "DOSY" : MolecularCalibration.Resolve(settings);
        var view = new MwosyReportView(mode, true, false, "original", settings.SignalThresholdFactor, null, null, settings.AverageReportHash, MwosyReportFigures.Hash(settings));
        // Any change in source fingerprint, mode, report revision, presentation revision or
        // threshold yields a different key, so a snapshot made under older inputs is not found.
        var key = MwosyReportFigures.Hash(new
        {
            Source = MwosyReportFigures.SourceFingerprint(entry), Mode = mode, Revision = settings.AverageReportHash,
            Presentation = settings.PresentationRevision, Threshold = settings.SignalThresholdFactor
        });
        // GetValueOrDefault yields null for a missing key, and that value is passed to
        // ParseStoredKey along with the key.
        var stored = MwosyReportFigures.ParseStoredKey(entry.Project.CapturedAverageReports.GetValueOrDefault(key), key);
        // A snapshot found under this key that records a different view is an error, not a cache
        // miss, so it is never silently replaced.
        if (stored != null && !SameView(stored, view))
            throw new InvalidDataException("El snapshot MwOSY almacenado corresponde a una vista distinta: no se acepta como prueba suficiente / The stored MwOSY snapshot corresponds to a different view and is not accepted as sufficient proof.");
        MwosyReportFigure? figure = null;
        if (stored != null)
        {
            // Load failures other than cancellation count as a miss and fall through to
            // recomputation; cancellation still propagates.
            try { figure = await MwosyReportFigures.TryLoadAsync(entry, stored, view, ct).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException) { figure = null; }
        }
        if (figure == null)
        {
            progress?.Report("Recalculando y guardando la familia MwOSY coherente / Recalculating and saving the coherent MwOSY family.");
            var map = await (createMap?.Invoke(entry, progress, ct) ?? AnalysisRunner.CreateCompatibleMapAsync(entry.Project, progress, ct)).ConfigureAwait(false);
            figure = await MwosyReportFigures.SaveAsync(entry, map, view, language, key, ct);
        }
        // The caller gets the snapshot key, the resolved mode and the figure's source id.
        return new MwosyReportPreparation(key, mode, figure.SourceId);
    }

    /// <summary>
    /// Mode, threshold, presentation revision and annotation hash must equal the expected view, and
    /// settings are compared by hash. The stored view must also be corrected, full-range and
    /// "original", with no field or projection hash, whatever the expected view holds for those.
    /// </summary>
    private static bool SameView(MwosyReportView stored, MwosyReportView expected) =>
        stored.Mode == expected.Mode && stored.Corrected && stored.FullRange && stored.Representation == "original" &&
        stored.Threshold == expected.Threshold && stored.FieldSha256 is null && stored.ProjectionSha256 is null &&
        stored.PresentationRevision == expected.PresentationRevision &&
        stored.SpectrumAnnotationsSha256 == expected.SpectrumAnnotationsSha256 &&
        MwosyReportFigures.Hash(stored.MolecularSettings) == MwosyReportFigures.Hash(expected.MolecularSettings);

    /// <summary>
    /// Checks the map against the entry and the raw acquisitions, then builds a RampMapSource whose
    /// axis comes from the map's distribution and whose recipe records provenance.
    /// </summary>
    public static async Task<RampMapSource> CaptureReportSourceAsync(BatchReportEntry entry, DosyMapResult map, ReportMapOptions options, CancellationToken ct)
    {
        MwosyReportFigures.ValidateBinding(entry, map);
        var settings = AnalysisRunner.Clone(entry.Project.Settings);
        var mode = options.Mode == "DOSY" ? "DOSY" : MolecularCalibration.Resolve(settings);
        // An MwOSY request with concentration correction enabled is refused unless the resolved
        // mode is "empirical".
        if (options.Mode == "MwOSY" && settings.ApplyConcentrationCorrection && mode != "empirical") throw new InvalidDataException("A report cannot migrate a historical molecular concentration calibration / El informe no puede migrar una calibración molecular histórica de concentración.");
        var empirical = mode == "empirical";
        var distribution = map.DescribeDistribution(mode, empirical, true, settings, ct);
        // Listed experiment numbers become a set, so duplicates in the expression collapse.
        var numbers = ExperimentExpression.Parse(entry.Project.Sample.ExperimentExpression).ToHashSet();
        // Discovery runs on the thread pool; results are kept only for listed numbers and sorted,
        // so experiments[0] has the lowest number.
        var experiments = await Task.Run(() => new BrukerSpectrumService().Discover(entry.Project.Sample.DataRoot, entry.Project.Sample.ProcessNumber)
            .Where(a => numbers.Contains(a.Number)).OrderBy(a => a.Number).ToArray(), ct).ConfigureAwait(false);
        // Throws when a listed number is not found, when any experiment lacks a finite positive RG
        // or NS or a non-blank sequence, nucleus or solvent, or when the five values differ. An
        // empty set also fails, because it yields zero distinct tuples rather than one. Example:
        // NS of 16 and 32 give two tuples.
        if (experiments.Length != numbers.Count || experiments.Any(a =>
            a.ReceiverGain is not { } gain || !double.IsFinite(gain) || gain <= 0 ||
            a.ScanCount is not { } scans || !double.IsFinite(scans) || scans <= 0 ||
            string.IsNullOrWhiteSpace(a.PulseProgram) || string.IsNullOrWhiteSpace(a.ObservedNucleus) ||
            string.IsNullOrWhiteSpace(a.Solvent)) || experiments.Select(a =>
            new { a.ReceiverGain, a.ScanCount, a.PulseProgram, a.ObservedNucleus, a.Solvent }).Distinct().Count() != 1)
            throw new InvalidDataException("Ramp amplitudes require constant documented RG, NS, sequence, nucleus and solvent; no peak normalization is used / Las amplitudes requieren RG, NS, secuencia, núcleo y disolvente documentados y constantes; no se normaliza por máximos.");
        var first = experiments[0];
        foreach (var required in new[] {
            (Key: "PulseProgram", Value: first.PulseProgram), (Key: "ObservedNucleus", Value: first.ObservedNucleus), (Key: "Solvent", Value: first.Solvent)
        })
        {
            // Missing or blank saved values pass. Solvents are compared after NormalizeSolvent;
            // sequence and nucleus are trimmed and compared case-insensitively, so " zg " matches
            // "ZG".
            if (map.Calibration.TryGetValue(required.Key, out var saved) && !string.IsNullOrWhiteSpace(saved) &&
                !(required.Key == "Solvent" ? InternalReferenceCatalogue.NormalizeSolvent(saved) == InternalReferenceCatalogue.NormalizeSolvent(required.Value)
                    : string.Equals(saved.Trim(), required.Value.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"Saved map metadata differ from the acquisition / Los metadatos del mapa difieren de la adquisición: {required.Key}");
        }
        var samplePrep = map.Project.Sample;
        // The solute/solvent mass ratio is used only in empirical mode.
        double? matrixRatio = empirical ? samplePrep.SoluteMassMg / samplePrep.SolventMassMg : null;
        // In DOSY mode the molecular part is null, so calibration settings do not split DOSY
        // sources into separate families.
        var key = MwosyReportFigures.Hash(new
        {
            SampleKey = SampleGroupKey(entry), Mode = mode, map.OutputTemperatureK,
            first.ReceiverGain, first.ScanCount, first.PulseProgram, first.Solvent, first.ObservedNucleus,
            Molecular = mode == "DOSY" ? null : new { settings.MolecularCalibration, settings.ApplyConcentrationCorrection,
                settings.ConcentrationLaw, settings.ConcentrationK, settings.ConcentrationNu, settings.ConcentrationParameterSource }
        });
        // Null distribution centers and edges become NaN. The recipe stores only strings, and the
        // ratio uses the round-trip "R" format with the invariant culture, or "not-applied".
        return new RampMapSource
        {
            Id = entry.Run.RunId.ToString("N"),
            Label = entry.Project.SampleName + " · exp. " + entry.Project.Sample.ExperimentExpression,
            Map = map,
            Axis = distribution.Centers.Select(v => v ?? double.NaN).ToArray(),
            AxisLowerEdges = distribution.LowerEdges.Select(v => v ?? double.NaN).ToArray(),
            AxisUpperEdges = distribution.UpperEdges.Select(v => v ?? double.NaN).ToArray(),
            AxisMode = mode,
            AxisSupportPolicy = mode == "DOSY" ? "complete" : "declared-molecular-domain",
            CompatibilityKey = key, SourceFingerprint = FamilyMapCalibration.SourceFingerprint(map),
            AxisRecipe = new Dictionary<string, string>
            {
                ["mode"] = mode, ["corrected"] = "true", ["concentration"] = empirical ? "true" : "false",
                ["acceptedRunId"] = entry.Run.RunId.ToString("N"),
                ["acceptedResultFingerprint"] = MwosyReportFigures.SourceFingerprint(entry),
                ["concentrationRatio_mg_per_mg"] = matrixRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "not-applied",
                ["preparationJson"] = JsonSerializer.Serialize(new { samplePrep.SoluteMassMg, samplePrep.SolventMassMg, samplePrep.PreparationTitle,
                    samplePrep.PreparationSource, samplePrep.PreparationSourceKind, samplePrep.PreparationNote,
                    samplePrep.PreparationRequiresReview, samplePrep.PreparationConfirmedUtc,
                    samplePrep.PreparationConfirmationBatchId }, JsonDefaults.Options),
                ["acquisitionMatrixJson"] = JsonSerializer.Serialize(new { first.PulseProgram, first.ObservedNucleus, first.Solvent, first.ReceiverGain, first.ScanCount }, JsonDefaults.Options),
                ["molecularSettingsJson"] = JsonSerializer.Serialize(settings, JsonDefaults.Options)
            }
        };
    }

    /// <summary>
    /// A group is skipped when it has no stored report under its key, no sources, or annotations
    /// that throw InvalidDataException. Exceptions from CaptureReportSourceAsync propagate and end
    /// the whole call.
    /// </summary>
    public async Task<ReportMapPreparation[]> PrepareReportMapsAsync(IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options, string language, string folder, IProgress<string>? progress, CancellationToken ct)
    {
        var capabilities = new BrukerSpectrumService().Capabilities();
        var groups = entries.GroupBy(SampleGroupKey).ToArray();
        var output = new List<ReportMapPreparation>();
        foreach (var resultGroup in groups)
        {
            var label = resultGroup.First().Project.SampleName;
            // Takes the first non-blank captured report stored under the group key among the
            // group's entries.
            var report = resultGroup.Select(e => e.Project.CapturedAverageReports.GetValueOrDefault(resultGroup.Key)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            if (report == null) continue;
            // Deserialization runs off-thread; the horizontal average stays null when
            // DeserializeSnapshot returns null.
            var horizontalAverage = await Task.Run(() =>
                AverageReportExporter.DeserializeSnapshot(report) is { } average ? MapIntelligence.WithSpectralCompositeEdges(average, capabilities) : null);
            var sources = new List<RampMapSource>();
            foreach (var entry in resultGroup)
            {
                // Maps are created and captured one entry at a time, in group order.
                var source = await CaptureReportSourceAsync(entry, await (createMap?.Invoke(entry, progress, ct) ?? AnalysisRunner.CreateCompatibleMapAsync(entry.Project, progress, ct)), options, ct);
                if (source != null) sources.Add(source);
            }
            if (sources.Count == 0) continue;
            var visualMode = "ppm";
            ReportSpectrumAnnotations annotations;
            // Annotations come from the first source's map only and are rendered in ppm.
            try { annotations = MapIntelligence.CreateReportAnnotations(sources[0].Map, language, visualMode); }
            catch (InvalidDataException) { continue; }
            // The recipe lists keys, axes, modes, policies and fingerprints in source order, so
            // any change in a member alters the source id below.
            var recipe = JsonSerializer.Serialize(new
            {
                FamilySources = sources.Select(s => s.CompatibilityKey),
                FamilyAxes = sources.Select(s => s.Axis), FamilyModes = sources.Select(s => s.AxisMode),
                FamilyPolicies = sources.Select(s => s.AxisSupportPolicy),
                FamilyFingerprints = sources.Select(s => s.SourceFingerprint)
            }, JsonDefaults.Options);
            // The figure id combines the group key, run ids and recipe, so the same family always
            // resolves to the same id.
            var sourceId = "mwosy-" + MwosyReportFigures.Hash(new { resultGroup.Key, Ids = sources.Select(s => s.Id), recipe });
            // A figure already saved in the folder under this id is reused; otherwise the family
            // is rendered with the horizontal average and annotations and saved.
            var figure = await MwosyReportFigures.TryLoadMapFigureAsync(folder, sourceId, ct)
                ?? await MwosyReportFigures.SaveMapFigureAsync(folder, sourceId, sources, visualMode, language, recipe,
                    (average, source, reportLanguage, token) => DesktopUi.ReportMapRenderer.RenderAsync(average, source, reportLanguage, token, annotations), horizontalAverage, new OrderedRampFigureRatifier(ct));
            output.Add(new ReportMapPreparation(resultGroup.Key, "MwosyMapFigure", figure.SourceId, label));
        }
        return [.. output];
    }

    /// <summary>
    /// Families are grouped by this resin sample key, which also keys the stored average reports.
    /// </summary>
    private static string SampleGroupKey(BatchReportEntry entry) => CapturedAverageReportBinding.ResinSampleKey(entry.Project);

    /// <summary>
    /// Renders one source in Spanish and English with no horizontal average and writes each image
    /// to files[language], so files needs an "es" and an "en" entry. Its compatibility key hashes
    /// only the molecular settings, and its support policy is always "declared-molecular-domain".
    /// </summary>
    private static async Task RenderAsync(DosyMapResult map, MwosyReportView view, IReadOnlyDictionary<string, string> files, string sourceId, CancellationToken ct)
    {
        // A bare same-source figure; distribution labels use the same centers as CaptureReportSourceAsync.
        var distribution = map.DescribeDistribution(view.Mode, view.Mode == "empirical", true, view.MolecularSettings, ct);
        var source = new RampMapSource
        {
            Id = sourceId, Label = map.Project.SampleName + " · exp. " + map.Project.Sample.ExperimentExpression,
            Map = map, Axis = distribution.Centers.Select(v => v ?? double.NaN).ToArray(),
            AxisLowerEdges = distribution.LowerEdges.Select(v => v ?? double.NaN).ToArray(),
            AxisUpperEdges = distribution.UpperEdges.Select(v => v ?? double.NaN).ToArray(),
            AxisMode = view.Mode, AxisSupportPolicy = "declared-molecular-domain",
            CompatibilityKey = MwosyReportFigures.Hash(view.MolecularSettings), SourceFingerprint = FamilyMapCalibration.SourceFingerprint(map)
        };
        foreach (var language in new[] { "es", "en" })
        {
            // Cancellation is checked before each language so a cancelled call does not start
            // another render.
            ct.ThrowIfCancellationRequested();
            var bytes = await ReportMapRenderer.RenderAsync(average: null, source, language, ct, view.FullRange, view.Threshold, view.SpectrumAnnotations).ConfigureAwait(false);
            await File.WriteAllBytesAsync(files[language], bytes, ct).ConfigureAwait(false);
        }
    }
}
