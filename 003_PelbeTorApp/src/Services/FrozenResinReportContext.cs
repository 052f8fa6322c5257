/*
 * Freezes copies of displayed batch result entries, records SHA-256 hashes of the saved files
 * behind them, and exports a report only while those hashes and the in-memory copies still match.
 * Capture copies the entries, checks each saved table set and saved recipe against its copy,
 * collects file hashes, and builds the context. The constructor serializes the manifest once.
 * ExportAsync checks sources and figure selection before and after it hands PDF generation to
 * ReportExportService. If the second check fails, it moves the new export folder into an
 * invalidated area. The first VerifyFigureSelection call fixes the figure bytes, and later calls
 * must reproduce them exactly.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.App.Services;

public sealed class FrozenResinReportContext
{
    public const string Schema = "resinatonce.frozen-report-context.v1";
    /// <summary>
    /// Built once in the constructor, so every manifest write and manifest hash of one context uses
    /// identical bytes.
    /// </summary>
    private readonly byte[] _manifest;
    /// <summary>
    /// Stays null until VerifyFigureSelection first runs. ExportAsync relies on its call at the
    /// start to set this before the null-forgiving uses.
    /// </summary>
    private byte[]? _figureSelection;
    public string RevisionId { get; }
    public string SnapshotSha256 { get; }
    public string ProjectName { get; }
    public DateTimeOffset CreatedUtc { get; }
    public IReadOnlyList<BatchReportEntry> Entries { get; }
    public IReadOnlyList<FrozenResinReportSource> Sources { get; }
    private FrozenResinReportContext(string name, BatchReportEntry[] entries, FrozenResinReportSource[] sources, string snapshotSha256)
    {
        ProjectName = name; Entries = entries; Sources = sources; SnapshotSha256 = snapshotSha256; CreatedUtc = DateTimeOffset.UtcNow;
        // Millisecond UTC timestamp plus the first 12 hex characters of a new GUID, so two
        // captures in the same millisecond still get different revision folders.
        RevisionId = "report-" + CreatedUtc.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..12];
        // Embeds RevisionId and CreatedUtc, so two captures of the same entries give different
        // manifests even though their SnapshotSha256 matches.
        _manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = Schema, revisionId = RevisionId, createdUtc = CreatedUtc, projectName = ProjectName,
            snapshotSha256 = SnapshotSha256, sources = Sources,
            summaryHashPolicy = ResinSummary.Create(Entries),
            snapshots = Entries.Select(e => new { e.Run.RunId, e.Project.SampleName, e.Project.Sample.ExperimentExpression,
                equation = MolecularCalibration.Equation(e.Project.Settings), calibrationDescription = MolecularCalibration.Description(e.Project.Settings), settings = e.Project.Settings, sampleConfiguration = e.Project.Sample }).ToArray(),
            reliabilitySource = "Frozen displayed point-result snapshots; no point-result inversion, recalibration or active-revision resolution. Summary and full report use the same entries and equal per-signal summary. Figure preparation follows the explicit report option; selected images are pinned in both languages."
        }, JsonDefaults.Options);
    }
    public static FrozenResinReportContext Capture(string projectName, IReadOnlyList<BatchReportEntry> entries)
    {
        // Rejects an empty list and repeated run ids. For example, runs A, A give one distinct id
        // against a count of 2, so it throws.
        if (entries.Count == 0 || entries.Select(e => e.Run.RunId).Distinct().Count() != entries.Count) throw new InvalidDataException("A frozen report requires distinct displayed result runs.");
        // Results are rebuilt by Snapshot into new table arrays and dictionaries. The frozen
        // Entries are then hashed by SnapshotKey and checked again later.
        var copies = entries.Select(e => new BatchReportEntry(ScientificHelpEngine.Snapshot(e.Project), AnalysisRunner.Clone(e.Run), e.Results is null ? null : Snapshot(e.Results))).ToArray();
        var sources = copies.Select(e =>
        {
            // Hash keys are full paths compared case-insensitively. An entry without Results keeps
            // an empty dictionary, so VerifySources checks no files for it.
            var folder = e.Results?.OutputDirectory ?? e.Run.OutputDirectory; var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (e.Results is not null)
            {
                // Every CSV in the folder is hashed, in ordinal path order.
                foreach (var csv in Directory.GetFiles(folder, "*.csv").Order(StringComparer.Ordinal)) hashes.Add(Path.GetFullPath(csv), TraceabilityService.ComputeFileSha256(csv));
                // These fixed files are optional and are hashed only if present.
                foreach (var name in new[] { "job.json", "project_snapshot.resinatonce.json", "run.json", "input_manifest.json", "distribution_contracts.json", "forward_noise_review.json", "component_manifest.json", "automatic_convection.json" })
                { var path = Path.Combine(folder, name); if (File.Exists(path)) hashes.Add(Path.GetFullPath(path), TraceabilityService.ComputeFileSha256(path)); }
                // The summary and calibration CSVs are required. Without both, the entry cannot be
                // traced to a saved source.
                if (!hashes.ContainsKey(Path.GetFullPath(Path.Combine(folder, "resumen_picos.csv"))) || !hashes.ContainsKey(Path.GetFullPath(Path.Combine(folder, "calibracion_difusion.csv")))) throw new InvalidDataException("The displayed result has no verifiable summary/calibration source.");
                var reread = ResultLoader.LoadExact(folder);
                // Reloads the saved tables and compares content hashes. A displayed bundle that
                // differs from disk is refused rather than replaced.
                if (TableKey(e.Results) != TableKey(reread)) throw new InvalidDataException("The displayed result tables differ from their saved revision. Reopen and explicitly review that revision before exporting; no result was replaced.");
                // Falls back to the recipe in ComponentRevisionService.OriginalDirectory(folder)
                // when the result folder has none.
                var recipePath = Path.Combine(folder, "project_snapshot.resinatonce.json"); if (!File.Exists(recipePath)) recipePath = Path.Combine(ComponentRevisionService.OriginalDirectory(folder), "project_snapshot.resinatonce.json");
                if (!File.Exists(recipePath)) throw new InvalidDataException("The saved scientific recipe is unavailable; no editing settings are substituted for this report.");
                var savedRecipe = JsonSerializer.Deserialize<AnalysisProject>(File.ReadAllText(recipePath), ScientificHelpEngine.SnapshotOptions) ?? throw new InvalidDataException("The saved scientific recipe is invalid.");
                // The saved recipe takes the displayed project's Schema and has its settings
                // frozen before the keys are compared.
                savedRecipe.Schema = e.Project.Schema; MolecularCalibration.Freeze(savedRecipe.Settings);
                if (RecipeKey(savedRecipe) != RecipeKey(e.Project)) throw new InvalidDataException("The report settings differ from the calculated ramp's saved recipe. Reopen the calculated result; edited PS/concentration/reference settings are not applied to old values.");
                // TryAdd because a recipe inside the folder was already hashed by the fixed-name
                // loop. One from the fallback directory is new.
                hashes.TryAdd(Path.GetFullPath(recipePath), TraceabilityService.ComputeFileSha256(recipePath));
            }
            return new FrozenResinReportSource(e.Run.RunId, e.Project.SampleName, e.Project.Sample.ExperimentExpression, e.Run.OutputDirectory, folder, MolecularCalibration.ProtocolKey(e.Project), hashes);
        }).ToArray();
        // Rehashes every recorded file once more before the context is returned.
        var result = new FrozenResinReportContext(projectName, copies, sources, SnapshotKey(projectName, copies)); result.VerifySources(); return result;
    }
    /// <summary>
    /// Row entries are sorted by key with ordinal comparison, so dictionary enumeration order does
    /// not change the hash. Column order does change it.
    /// </summary>
    public static string SnapshotKey(string projectName, IReadOnlyList<BatchReportEntry> entries)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            project = projectName,
            entries = entries.Select(e => new {
                project = ScientificHelpEngine.Snapshot(e.Project), run = e.Run, folder = e.Results?.OutputDirectory,
                automaticConvection = e.Results?.AutomaticConvection,
                distributionContracts = e.Results?.DistributionContracts,
                forwardNoiseReview = e.Results?.ForwardNoiseReview,
                tables = e.Results is null ? null : Tables(e.Results).Select(t => new { columns = t.Columns.ToArray(), rows = t.Rows.Select(r => r.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray()).ToArray() }).ToArray()
            }).ToArray() }, ScientificHelpEngine.SnapshotOptions)));
    public void VerifySources()
    {
        // A missing file counts as a change. Hex comparison ignores case.
        foreach (var source in Sources) foreach (var (path, expected) in source.FileSha256) if (!File.Exists(path) || !TraceabilityService.ComputeFileSha256(path).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The frozen report source changed; reopen and explicitly review the result before making a new documentary revision: " + path);
        // Detects edits made through the Entries references after capture.
        if (SnapshotKey(ProjectName, Entries) != SnapshotSha256) throw new InvalidDataException("The frozen report snapshots were changed in memory.");
    }
    /// <summary>
    /// Only "es" selects the Spanish suffix; any other value gives English.
    /// </summary>
    public string DisplayTitle(string language) => ProjectName + (language == "es" ? " · revisión documental " : " · documentary revision ") + RevisionId;
    public async Task WriteManifestAsync(string folder, CancellationToken ct = default)
    {
        // Writes the manifest, then a sidecar holding its SHA-256 as uppercase ASCII hex. Calling
        // again with the same context finds identical bytes and succeeds.
        VerifySources(); Directory.CreateDirectory(folder); var path = Path.Combine(folder, "report_context.json");
        await WriteNewOrVerifyAsync(path, _manifest, ct); var hash = SHA256.HashData(_manifest);
        await WriteNewOrVerifyAsync(path + ".sha256", Encoding.ASCII.GetBytes(Convert.ToHexString(hash)), ct);
    }
    public async Task<string> ExportAsync(ReportScope scope, string language, string outputRoot, IMwosyReportFigureProvider provider, ReportMapOptions? options = null, CancellationToken ct = default, IProgress<string>? progress = null)
    {
        // The first call here fixes _figureSelection for this context. A later export with other
        // options or other selected figures throws.
        VerifySources(); VerifyFigureSelection(options);
        // Each revision gets its own folder under report_revisions, named by RevisionId.
        var root = Path.Combine(outputRoot, "report_revisions", RevisionId); await WriteManifestAsync(root, ct);
        await WriteNewOrVerifyAsync(Path.Combine(root, "figure_selection.json"), _figureSelection!, ct);
        var service = new ReportExportService(provider); var path = await service.ExportAsync(DisplayTitle(language), Entries, scope, language, root, ct, progress, options);
        try
        {
            // Rechecks after the export, because source files or the selected figures may have
            // changed while the PDF was produced.
            VerifySources(); VerifyFigureSelection(options); ct.ThrowIfCancellationRequested();
            // Written next to the PDF. It links the PDF hash to the manifest hash and the
            // figure-selection hash.
            await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(Path.GetDirectoryName(path)!, "frozen_report_context.json"), new { schema = Schema, revisionId = RevisionId, snapshotSha256 = SnapshotSha256, manifest = Path.Combine(root, "report_context.json"), manifestSha256 = Convert.ToHexString(SHA256.HashData(_manifest)), figureManifestSha256 = Convert.ToHexString(SHA256.HashData(_figureSelection!)), scope = scope.ToString(), language, pdf = path, pdfSha256 = TraceabilityService.ComputeFileSha256(path), validationStatus = "verified-frozen-context", snapshots = true, activeRevisionResolution = false, localCompletionBasis = false, mapLanguage = options?.Source ?? "legacy" }, ct);
            return path;
        }
        catch (Exception exception)
        {
            // Failures after the PDF path is returned are quarantined and then rethrown. An
            // exception thrown by the quarantine itself replaces the original.
            QuarantineNewExport(root, path, exception);
            throw;
        }
    }
    private void QuarantineNewExport(string root, string reportPath, Exception error)
    {
        // The trailing separator makes a sibling such as report_exports2 fail the prefix test.
        var exportsRoot = Path.GetFullPath(Path.Combine(root, "report_exports")) + Path.DirectorySeparatorChar;
        var folder = Path.GetFullPath(Path.GetDirectoryName(reportPath)!);
        // The report folder must sit strictly below report_exports and must not be a reparse
        // point. Otherwise nothing is moved and the original error becomes the inner exception.
        if (!folder.StartsWith(exportsRoot, StringComparison.OrdinalIgnoreCase) || folder.Length <= exportsRoot.Length || (new DirectoryInfo(folder).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("An unverified new report could not be quarantined safely: " + folder, error);
        var invalidatedRoot = Path.GetFullPath(Path.Combine(root, "invalidated"));
        // The GUID suffix keeps repeated quarantines of the same folder name apart.
        var target = Path.GetFullPath(Path.Combine(invalidatedRoot, Path.GetFileName(folder) + "_" + Guid.NewGuid().ToString("N")));
        if (!target.StartsWith(invalidatedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid report quarantine target.", error);
        // Moves only the new export folder. The manifest and figure-selection files in root stay
        // where they are.
        Directory.CreateDirectory(invalidatedRoot); Directory.Move(folder, target);
        var marker = JsonSerializer.SerializeToUtf8Bytes(new {
            schema = Schema + ".invalidated", revisionId = RevisionId, snapshotSha256 = SnapshotSha256,
            status = "invalidated-not-an-accepted-report", originalPath = folder, quarantinePath = target, reason = error.Message,
            originalOutputs = "New documentary output only; original results and earlier reports were not moved or changed. Inner Core completion is superseded by this failed frozen-context verification."
        }, JsonDefaults.Options);
        // CreateNew throws if a marker already exists. Flush(true) asks the OS to write the marker
        // through to disk.
        using var stream = new FileStream(Path.Combine(target, "INVALIDATED.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(marker);
        stream.Flush(true);
    }
    private static async Task WriteNewOrVerifyAsync(string path, byte[] bytes, CancellationToken ct)
    {
        // An existing file with identical bytes counts as success, which makes repeated exports of
        // one revision idempotent.
        if (File.Exists(path)) { if (!(await File.ReadAllBytesAsync(path, ct)).SequenceEqual(bytes)) throw new InvalidDataException("A different documentary manifest already occupies this path: " + path); return; }
        // A unique pending name avoids collisions between concurrent writers of the same path.
        var temporary = path + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { await stream.WriteAsync(bytes, ct); await stream.FlushAsync(ct); stream.Flush(true); }
            ct.ThrowIfCancellationRequested();
            // File.Move does not overwrite. If another writer published first, the IOException is
            // accepted only when that file's bytes match.
            try { File.Move(temporary, path); } catch (Exception e) when (e is IOException && File.Exists(path))
            { if (!(await File.ReadAllBytesAsync(path, ct)).SequenceEqual(bytes)) throw new InvalidDataException("A different documentary manifest won the publication race: " + path); }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Serializes the options and, only when Source is "selected", the latest selected figure for
    /// each entry in both languages. For example, 2 entries give 4 records, and a missing figure
    /// gives null fields.
    /// </summary>
    private void VerifyFigureSelection(ReportMapOptions? options)
    {
        var value = JsonSerializer.SerializeToUtf8Bytes(new {
            options,
            selected = options?.Source != "selected" ? null : Entries.SelectMany(entry => new[] { "es", "en" }.Select(language => {
                var figure = MwosyReportFigures.LoadLatestSelected(entry, language);
                return new { entry.Run.RunId, language, folder = figure?.Folder, figure?.Metadata, pngSha256 = figure is null ? null : Convert.ToHexString(SHA256.HashData(figure.PngBytes)) };
            })).ToArray()
        }, JsonDefaults.Options);
        if (_figureSelection is null) _figureSelection = value;
        else if (!_figureSelection.SequenceEqual(value)) throw new InvalidDataException("The selected report figure or options changed. Explicitly select the figure again to create a new documentary revision; the previous revision remains unchanged.");
    }
    /// <summary>
    /// Fixed order of twelve tables. TableKey and SnapshotKey both depend on this order.
    /// </summary>
    private static IEnumerable<CsvTable> Tables(ResultBundle r) => new[] { r.Summary, r.SampleSummary, r.Calibration, r.References, r.Temperatures, r.Attenuations, r.Distributions, r.InversionDiagnostics, r.AlphaSearch, r.Components, r.ComponentDistributions, r.ComponentDiagnostics };
    /// <summary>
    /// Same row normalization as SnapshotKey but with JsonDefaults.Options, so this hash is
    /// compared only with other TableKey values.
    /// </summary>
    private static string TableKey(ResultBundle r) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Tables(r).Select(t => new { columns = t.Columns.ToArray(), rows = t.Rows.Select(row => row.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray()).ToArray() }).ToArray(), JsonDefaults.Options)));
    /// <summary>
    /// The data root is normalized to an uppercase full path, and only enabled references count
    /// toward the key.
    /// </summary>
    private static string RecipeKey(AnalysisProject p) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
        protocol = MolecularCalibration.ProtocolKey(p), root = Path.GetFullPath(p.Sample.DataRoot).ToUpperInvariant(), expression = ExperimentExpression.Parse(p.Sample.ExperimentExpression), p.Sample.ProcessNumber, p.Sample.SoluteMassMg, p.Sample.SolventMassMg,
        references = p.Sample.References.Where(r => r.Enabled).Select(r => new { r.Ppm, r.SpectrumIndex, r.KnownRadiusAngstrom, r.IsPrimary, r.Extraction }).ToArray()
    }, ScientificHelpEngine.SnapshotOptions)));
    private static ResultBundle Snapshot(ResultBundle r)
    {
        // Copies columns and rows into new arrays and case-insensitive dictionaries, detached from
        // the displayed bundle's collections.
        CsvTable Copy(CsvTable t) => new(t.Columns.ToArray(), t.Rows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(row, StringComparer.OrdinalIgnoreCase)).ToArray());
        return new ResultBundle { OutputDirectory = r.OutputDirectory, AutomaticConvection = ScientificHelpEngine.Snapshot(r.AutomaticConvection), DistributionContracts = ScientificHelpEngine.Snapshot(r.DistributionContracts), ForwardNoiseReview = ScientificHelpEngine.Snapshot(r.ForwardNoiseReview), Summary = Copy(r.Summary), SampleSummary = Copy(r.SampleSummary), Calibration = Copy(r.Calibration), References = Copy(r.References), Temperatures = Copy(r.Temperatures), Attenuations = Copy(r.Attenuations), Distributions = Copy(r.Distributions), InversionDiagnostics = Copy(r.InversionDiagnostics), AlphaSearch = Copy(r.AlphaSearch), Components = Copy(r.Components), ComponentDistributions = Copy(r.ComponentDistributions), ComponentDiagnostics = Copy(r.ComponentDiagnostics) };
    }
}
