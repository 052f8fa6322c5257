/*
 * Builds, writes and reads quality audits of saved analysis results, and turns component tables
 * into report items. SavedQualityAudit reads each result folder and derives a QualityScope that
 * compares the saved reference selection with the one open now. It then writes ramp, warning,
 * signal and summary tables as one JSON object, with a SHA-256 file beside it.
 * QualityAuditService.RunAsync instead passes the folders to a MATLAB executable through a request
 * file and hashes the reply MATLAB writes. Both kinds of audit go into a fresh folder from
 * NewAuditFolder, and LoadVerified reads either back only when its hash file matches the bytes.
 * ComponentReportPresentation is separate: it lists each resin component with whether its moments
 * are complete and how much of its amplitude lies in the calibrated mass range.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>The sample selection currently open in the program, compared with what a saved result used.</summary>
public sealed record QualitySelection(string DataRoot, string ExperimentExpression, int ProcessNumber, string Reference);

/// <summary>One saved result in the scope of a quality audit, before it is audited.</summary>
public sealed record QualityScope(string Folder, string Sample, string Engine, string SavedReference, string CurrentReference,
    bool? SelectionMatches, bool? ReferenceApplied, bool TemperatureCorrected, double TemperatureK, double ReferenceTemperatureK, double TemperatureFactor);

/// <summary>Reads written quality audits (quality_audit.json with its .sha256) and runs the extended (MATLAB) audit.</summary>
public sealed class QualityAuditService
{
    /// <summary>
    /// The audit document, after checking the SHA-256 written beside it; an audit without its hash
    /// or with a different one is refused rather than shown.
    /// </summary>
    public static JsonElement LoadVerified(string path)
    {
        // The hash is taken over the raw bytes read here, and the same bytes are parsed below, so
        // what is checked is exactly what is returned.
        var bytes = File.ReadAllBytes(path);
        string hashPath = path + ".sha256";
        if (!File.Exists(hashPath)) throw new InvalidDataException(UiText.L("Falta la huella SHA-256 de la auditoría.", "The audit SHA-256 fingerprint is missing."));
        // The hash file has the "hash  filename" shape written by both RunAsync methods. After
        // trimming, only the first token before a space or tab is compared.
        string expected = File.ReadAllText(hashPath).Trim().Split(' ', '\t')[0];
        // Convert.ToHexString yields upper-case hex while the writers store lower-case, so the
        // comparison ignores case.
        if (!string.Equals(expected, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.L("La auditoría no coincide con su huella SHA-256: se ha modificado.", "The audit does not match its SHA-256 fingerprint: it was modified."));
        // The document is disposed when this method returns, so the root is cloned below to give
        // the caller an element that outlives it.
        using var document = JsonDocument.Parse(bytes);
        // A valid array or scalar is refused as well, so callers can read properties from the root
        // without checking its kind.
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException(UiText.L("La auditoría no es un objeto JSON.", "The audit is not a JSON object."));
        return document.RootElement.Clone();
    }

    /// <summary>The elements of a JSON array; null counts as empty, anything else is a malformed audit.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().ToArray(),
        JsonValueKind.Null => [],
        _ => throw new InvalidDataException(UiText.L("Se esperaba una lista en la auditoría.", "A list was expected in the audit."))
    };

    /// <summary>Runs the extended audit (reinversion and leave-one-out in MATLAB) and returns the written audit path.</summary>
    public async Task<string> RunAsync(IEnumerable<string> sourceFolders, string matlabExecutable, string scientificCoreRoot, string outputRoot, IProgress<string>? progress, CancellationToken ct)
    {
        // Both the executable and the core folder are checked before anything is written, so a
        // missing setup creates no empty audit folder.
        if (string.IsNullOrWhiteSpace(matlabExecutable) || !File.Exists(matlabExecutable))
            throw new InvalidOperationException(UiText.L("MATLAB no está disponible: configure su ejecutable.", "MATLAB is not available: configure its executable."));
        if (string.IsNullOrWhiteSpace(scientificCoreRoot) || !Directory.Exists(scientificCoreRoot))
            throw new InvalidOperationException(UiText.L("No se encuentra la carpeta del núcleo científico.", "The scientific core folder was not found."));
        // Paths are made absolute because MATLAB runs with the scientific core as its working
        // directory, where relative paths would resolve differently.
        var folders = sourceFolders.Select(Path.GetFullPath).ToArray();
        if (folders.Length == 0) throw new InvalidOperationException(UiText.L("No hay resultados que auditar.", "There are no results to audit."));
        // The reply path is chosen before MATLAB starts and passed to it below as its second
        // argument, after the request file.
        string folder = SavedQualityAudit.NewAuditFolder(outputRoot);
        string path = Path.Combine(folder, SavedQualityAudit.AuditFile);
        string request = Path.Combine(folder, "request.json");
        // The same exchange as the calculation's MATLAB engine (MatlabAnalysisService): a request of one
        // "kind" and the path MATLAB writes its reply to, here the audit file itself.
        await File.WriteAllBytesAsync(request, JsonSerializer.SerializeToUtf8Bytes(new
        {
            kind = "quality-audit", sourceFolders = folders, scientificCoreRoot = Path.GetFullPath(scientificCoreRoot)
        }, JsonDefaults.Options), ct).ConfigureAwait(false);
        // Progress reports only this one step, because the MATLAB run gives no intermediate
        // progress back to this method.
        progress?.Report(UiText.L("Ejecutando la auditoría ampliada en MATLAB…", "Running the extended audit in MATLAB…"));
        // Output is redirected, not shown in a shell window, so it can serve as the error text
        // when the reply file gives no reason.
        var start = new ProcessStartInfo(matlabExecutable) { WorkingDirectory = Path.GetFullPath(scientificCoreRoot), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(request);
        start.ArgumentList.Add(path);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(UiText.L("No se pudo iniciar MATLAB.", "MATLAB could not be started."));
        // Both streams are drained at the same time, starting before the wait, so a full pipe
        // cannot stall MATLAB. The reads take no token, so they still finish after a kill.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // Only the wait observes the token. On cancellation the process tree is killed, and an
        // InvalidOperationException from a process that has already exited is ignored.
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // A cancelled audit leaves no MATLAB running behind the window.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // The cancellation is rethrown, so no hash is written and the caller sees the run as
            // cancelled, not as failed.
            throw;
        }
        // Standard output comes first and standard error second in this text. It is used only as
        // the failure message when the reply names no error.
        string log = (await output.ConfigureAwait(false) + await error.ConfigureAwait(false)).Trim();
        if (process.ExitCode != 0)
        {
            // MATLAB answers a failed request with {"error": "..."} in the reply file.
            string? reason = null;
            // A reply that is missing, is not a JSON object, has no "error" key or does not parse
            // leaves reason null, so the log text is used instead.
            try { if (File.Exists(path) && JsonNode.Parse(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)) is JsonObject { } reply) reason = reply["error"]?.ToString(); }
            catch (JsonException) { }
            // A failed run's reply is deleted, so the folder keeps no quality_audit.json without a
            // matching hash. The request file stays in the folder.
            if (File.Exists(path)) File.Delete(path);
            throw new InvalidOperationException(UiText.L($"MATLAB terminó con el código {process.ExitCode}: ", $"MATLAB exited with code {process.ExitCode}: ") + (reason ?? log));
        }
        // An exit code of zero with no reply file is still a failure, because there is nothing to
        // hash or show.
        if (!File.Exists(path)) throw new InvalidDataException(UiText.L("MATLAB no escribió la auditoría.", "MATLAB did not write the audit."));
        // The fingerprint is taken as soon as the reply exists, so any later change to it is refused on loading.
        await File.WriteAllTextAsync(path + ".sha256", Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false))) + "  " + AuditFile + "\n", ct).ConfigureAwait(false);
        // Reading the file back confirms that MATLAB wrote a JSON object. If it did not, this
        // throws before the path is returned, although the file and its hash stay on disk.
        LoadVerified(path);
        return path;
    }

    /// <summary>
    /// The file name written into the hash line, kept identical to the name SavedQualityAudit uses
    /// so both kinds of audit share one layout.
    /// </summary>
    const string AuditFile = SavedQualityAudit.AuditFile;
}

/// <summary>Audit of saved results only (no reinversion).</summary>
public static class SavedQualityAudit
{
    /// <summary>
    /// The file name that NewAuditFolder callers write into each audit folder. The hash file adds
    /// ".sha256" to it.
    /// </summary>
    internal const string AuditFile = "quality_audit.json";

    /// <summary>
    /// Folders without a saved summary and calibration table are dropped rather than reported, so
    /// the result can be shorter than the input.
    /// </summary>
    public static QualityScope[] Inspect(IEnumerable<string> folders, QualitySelection[]? current) =>
        [.. folders.Select(Read).Where(r => r is not null).Select(r => Scope(r!, current))];

    public static async Task<string> RunAsync(IEnumerable<string> folders, string outputRoot, QualitySelection[]? current, IProgress<string>? progress, CancellationToken ct)
    {
        // The folders are read before any output is built, so an empty selection fails before an
        // audit folder is created.
        var saved = new List<SavedResult>();
        foreach (var source in folders)
        {
            // Cancellation is checked once per folder and once per result below. A result already
            // being processed is finished first.
            ct.ThrowIfCancellationRequested();
            if (Read(source) is { } result) saved.Add(result);
        }
        if (saved.Count == 0) throw new InvalidOperationException(UiText.L("No hay resultados guardados que auditar.", "There are no saved results to audit."));
        // The four tables are filled in step, each row tagged with the same 1-based ramp number,
        // so the audit window can join them by ramp.
        var ramps = new JsonArray(); var warnings = new JsonArray(); var summaries = new JsonArray(); var signals = new JsonArray();
        for (int i = 0; i < saved.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(UiText.L($"Revisando resultado {i + 1} de {saved.Count}…", $"Checking result {i + 1} of {saved.Count}…"));
            // The ramp number is the result's position among the readable folders, not among all
            // the folders given: skipped folders take no number.
            var result = saved[i]; var scope = Scope(result, current); int ramp = i + 1;
            ramps.Add(Ramp(ramp, result, scope));
            foreach (var (code, es, en) in Warnings(result, scope))
                warnings.Add(new JsonObject { ["ramp"] = ramp, ["code"] = code, ["messageEs"] = es, ["messageEn"] = en });
            // The signal rows are built once and reused for the summary, so the summary means come
            // from exactly the values listed per signal.
            var rows = Signals(ramp, result);
            foreach (var row in rows) signals.Add(row);
            summaries.Add(Summary(ramp, result, rows));
        }
        // Keys are spelled as the audit window reads them (camelCase outside, PascalCase inside the
        // table rows); a value that was not saved is null, never NaN or zero.
        var audit = new JsonObject
        {
            ["auditKind"] = "saved-evidence-v1",
            ["createdUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["ramps"] = ramps, ["warnings"] = warnings, ["summaries"] = summaries, ["signals"] = signals,
        };
        // The folder is created only after every result has been read, so a failure while reading
        // leaves no empty audit folder.
        string folder = NewAuditFolder(outputRoot);
        string path = Path.Combine(folder, AuditFile);
        // Encoding.UTF8.GetBytes adds no byte-order mark, and these same bytes are both written
        // and hashed, so LoadVerified's check of the file matches.
        var bytes = Encoding.UTF8.GetBytes(audit.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(path + ".sha256", Convert.ToHexStringLower(SHA256.HashData(bytes)) + "  " + AuditFile + "\n", ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>A new, empty folder for one audit under outputRoot/quality_audits; audits are never overwritten.</summary>
    internal static string NewAuditFolder(string outputRoot)
    {
        // A blank output root is refused rather than letting Path.GetFullPath resolve audits
        // against the current directory.
        if (string.IsNullOrWhiteSpace(outputRoot)) throw new InvalidOperationException(UiText.L("No hay carpeta de salida configurada.", "No output folder is configured."));
        // The name is a UTC timestamp down to milliseconds, then a hyphen and the first 8 hex
        // digits of a new GUID. Two audits in the same millisecond still get different folders,
        // and names sort by time.
        string folder = Path.Combine(Path.GetFullPath(outputRoot), "quality_audits",
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
        // CreateDirectory does not fail on an existing folder, so "never overwritten" depends on
        // the name above being unique.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A result folder as read from disk. Project is null when no project snapshot was saved, and
    /// every value taken from it then falls back to the folder or to null.
    /// </summary>
    sealed record SavedResult(string Folder, AnalysisProject? Project, ResultBundle Results)
    {
        /// <summary>
        /// Only the first calibration row is used. It is null when the calibration table has no
        /// rows, which Scope reports as an unverifiable reference.
        /// </summary>
        public IReadOnlyDictionary<string, string>? Calibration => Results.Calibration.Rows.FirstOrDefault();
    }

    static SavedResult? Read(string folder)
    {
        // A folder needs both the summary and the calibration file to count as a saved result.
        // Anything else returns null, and callers skip it.
        if (!File.Exists(Path.Combine(folder, ResultFiles.Summary)) || !File.Exists(Path.Combine(folder, ResultFiles.Calibration))) return null;
        string snapshot = Path.Combine(folder, ResultFiles.ProjectSnapshot);
        // The snapshot is optional, but a snapshot that exists and fails to deserialize throws
        // here instead of being skipped.
        var project = File.Exists(snapshot) ? JsonSerializer.Deserialize<AnalysisProject>(File.ReadAllBytes(snapshot), JsonDefaults.Options) : null;
        // The values the program shows for this result: its active component revision when it names one.
        return new SavedResult(Path.GetFullPath(folder), project, ResultLoader.Load(folder));
    }

    static QualityScope Scope(SavedResult result, QualitySelection[]? current)
    {
        var sample = result.Project?.Sample;
        var settings = result.Project?.Settings;
        // The same text as the program's current selection (SelectionForSample), so the two compare as equal strings.
        string saved = sample is null ? "" : string.Join("; ", sample.References.Where(r => r.Enabled).OrderByDescending(r => r.IsPrimary).Select(r => r.SpectrumName));
        // A current selection belongs to this result only when the data root, the process number
        // and the parsed experiment list all agree. With none, SelectionMatches stays null,
        // meaning the sample is not open.
        var match = sample is null ? null : current?.FirstOrDefault(c => PathSemantics.PathEqual(c.DataRoot, sample.DataRoot) && c.ProcessNumber == sample.ProcessNumber
            && SameExperiments(c.ExperimentExpression, sample.ExperimentExpression));
        // The sample name falls back to the folder name when the snapshot is missing or its name
        // is empty. ReferenceApplied is null when there is no calibration row to check against.
        return new QualityScope(result.Folder, result.Project?.SampleName is { Length: > 0 } name ? name : Path.GetFileName(result.Folder),
            settings?.InversionEngine ?? "", saved, match?.Reference ?? "", match is null ? null : match.Reference == saved,
            result.Calibration is null ? null : InternalReferenceStatus.Applied(result.Calibration, sample),
            settings?.CorrectTemperature ?? false, Number(result, "TemperatureK"), settings?.ReferenceTemperatureK ?? double.NaN, Number(result, "TemperatureFactor"));
    }

    static bool SameExperiments(string a, string b)
    {
        // The two expressions are compared as parsed sequences, so spellings that parse to the
        // same experiments are equal. Text that fails to parse counts as a different selection.
        try { return ExperimentExpression.Parse(a).SequenceEqual(ExperimentExpression.Parse(b)); }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidDataException) { return false; }
    }

    /// <summary>A cell by column name, whatever its case (the tables are written camelCase or PascalCase by different writers).</summary>
    static string? Cell(IReadOnlyDictionary<string, string>? row, string column) =>
        row is null ? null : row.TryGetValue(column, out var exact) ? exact
        : row.FirstOrDefault(p => string.Equals(p.Key, column, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Parsing uses the invariant culture, so a decimal comma from the tables is not read as a
    /// number. Null or unparseable text gives NaN.
    /// </summary>
    static double Parse(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    /// <summary>A calibration value, else the same value in temperaturas.csv; NaN when neither table saved it.</summary>
    static double Number(SavedResult result, string column)
    {
        // The calibration value wins. The first row of temperaturas.csv is read only when the
        // calibration value is missing or not finite.
        double value = Parse(Cell(result.Calibration, column));
        return double.IsFinite(value) ? value : Parse(Cell(result.Results.Temperatures.Rows.FirstOrDefault(), column));
    }

    /// <summary>
    /// These overloads enforce the audit's null rule: NaN or infinite numbers, a null bool, and
    /// blank or empty strings all become JSON null.
    /// </summary>
    static JsonNode? Json(double value) => double.IsFinite(value) ? JsonValue.Create(value) : null;
    static JsonNode? Json(bool? value) => value is { } v ? JsonValue.Create(v) : null;
    static JsonNode? Json(string? value) => string.IsNullOrWhiteSpace(value) ? null : JsonValue.Create(value);

    static JsonObject Ramp(int ramp, SavedResult result, QualityScope scope)
    {
        // The primary reference row of referencias.csv, when the calculation saved one.
        var rows = result.Results.References.Rows;
        // The primary row is the one whose isPrimary reads "1", "true" or "True"; without one, the
        // first row is used. An empty table gives null and "available": false.
        var row = rows.FirstOrDefault(r => Cell(r, "isPrimary") is "1" or "true" or "True") ?? rows.FirstOrDefault();
        double expected = Parse(Cell(row, "expectedD"));
        var primary = result.Project?.Sample.References.Where(r => r.Enabled).OrderByDescending(r => r.IsPrimary).FirstOrDefault();
        // Without a saved expected D, the Stokes–Einstein D of the reference's known radius at the sample temperature.
        if (!double.IsFinite(expected) && primary is { KnownRadiusAngstrom: > 0 } && double.IsFinite(scope.TemperatureK) && scope.TemperatureK > 0)
            expected = NativeScience.DRadius(primary.KnownRadiusAngstrom, scope.TemperatureK);
        double factor = Parse(Cell(row, "factor"));
        // When referencias.csv has no factor, the calibration's ReferenceFactor is tried. Both are
        // ignored when there is no reference row, because factor is then written as null.
        if (!double.IsFinite(factor)) factor = Parse(Cell(result.Calibration, "ReferenceFactor"));
        var reference = new JsonObject
        {
            ["available"] = row is not null,
            ["label"] = Json(Cell(row, "label") ?? primary?.Label),
            ["factor"] = row is null ? null : Json(factor),
            ["pointsAboveFivePercent"] = Json(Parse(Cell(row, "pointsAboveFivePercent"))),
            ["rSquared"] = Json(Parse(Cell(row, "rSquared"))),
            ["measuredD"] = Json(Parse(Cell(row, "measuredD"))),
            ["expectedD"] = Json(expected),
        };
        // The saved reference temperature is preferred over the current project setting, so the
        // audit shows the value the calculation actually used when it was recorded.
        return new JsonObject
        {
            ["ramp"] = ramp, ["sample"] = scope.Sample, ["folder"] = scope.Folder, ["engine"] = Json(scope.Engine),
            ["temperatureK"] = Json(scope.TemperatureK), ["temperatureFactor"] = Json(scope.TemperatureFactor),
            ["referenceTemperatureK"] = Json(Number(result, "ReferenceTemperatureK") is var saved && double.IsFinite(saved) ? saved : scope.ReferenceTemperatureK),
            ["outputTemperatureK"] = Json(Number(result, "OutputTemperatureK")),
            ["savedReferenceEnabled"] = Json(scope.ReferenceApplied),
            ["savedReference"] = scope.SavedReference, ["currentReference"] = Json(scope.CurrentReference),
            ["selectionMatches"] = Json(scope.SelectionMatches),
            ["reference"] = reference,
        };
    }

    static IEnumerable<(string Code, string Es, string En)> Warnings(SavedResult result, QualityScope scope)
    {
        // A reference that was not applied and one that cannot be checked exclude each other, so a
        // ramp gets at most one of these two warnings.
        if (scope.ReferenceApplied == false)
            yield return ("reference-not-applied",
                scope.SavedReference.Length > 0 ? $"La referencia guardada ({scope.SavedReference}) no se aplicó a este resultado: D no está calibrado con fRef." : "Este resultado no aplicó ninguna referencia interna: D no está calibrado con fRef.",
                scope.SavedReference.Length > 0 ? $"The saved reference ({scope.SavedReference}) was not applied to this result: D is not calibrated by fRef." : "This result applied no internal reference: D is not calibrated by fRef.");
        else if (scope.ReferenceApplied is null)
            yield return ("reference-unverified", "El resultado no guarda una fila de calibración: no se puede comprobar la referencia.", "The result saves no calibration row: the reference cannot be checked.");
        // This fires only when a current selection matched this sample and differs from the saved
        // one. A sample that is not open gives no warning.
        if (scope.SelectionMatches == false)
            yield return ("selection-changed", "La selección de referencias actual difiere de la guardada: recalcule para aplicarla.", "The current reference selection differs from the saved one: recalculate to apply it.");
        // Only a correction that was requested counts: a missing fT without a requested correction
        // is not reported.
        if (scope.TemperatureCorrected && !double.IsFinite(scope.TemperatureFactor))
            yield return ("temperature-factor-missing", "Se pidió corrección de temperatura pero el resultado no guarda fT.", "Temperature correction was requested but the result saves no fT.");
        // For example, 5 summary rows with 2 included but not eligible give "2 included signals…".
        // Excluded rows are never counted.
        int unmassed = result.Results.Summary.Rows.Count(r => ResinSummary.IsIncluded(r) && !ScientificResultPolicy.Eligible(r));
        if (unmassed > 0)
            yield return ("included-without-moments", $"{unmassed} señales incluidas no tienen Mw y Đ válidos.", $"{unmassed} included signals have no valid Mw and Đ.");
    }

    static List<JsonObject> Signals(int ramp, SavedResult result)
    {
        var r = result.Results;
        // The i-th Signal_ column is paired with the i-th summary row by position. Rows beyond the
        // last column get "Points": null.
        var attenuationColumns = r.Attenuations.Columns.Where(c => c.StartsWith("Signal_", StringComparison.Ordinal)).ToArray();
        var list = new List<JsonObject>();
        for (int i = 0; i < r.Summary.Rows.Count; i++)
        {
            var row = r.Summary.Rows[i];
            // The source peak number is compared as text, as the 1-based row number written in the
            // invariant culture.
            string number = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Boundary share: the part of the signal the components left as an open tail at a grid end.
            var components = r.Components.Rows.Where(c => Cell(c, "SourcePeakNumber") == number).ToArray();
            // NaN means not recorded. When the column is present, a peak with no boundary
            // components gives 0, and one with boundary fractions 0.10 and 0.05 gives 0.15.
            double boundary = components.Length == 0 || !r.Components.Columns.Contains("IsBoundaryComponent") ? double.NaN
                : components.Where(c => Cell(c, "IsBoundaryComponent") is "1" or "true").Sum(c => Parse(Cell(c, "ComponentSignalFraction")));
            // The forward-noise entry is matched by the 1-based peak number. With no review or no
            // entry the residual is NaN, which is written as null.
            var noise = result.Results.ForwardNoiseReview?.Entries.FirstOrDefault(e => e.SourcePeakNumber == i + 1);
            // Points counts only the finite values in the signal's attenuation column, so blank or
            // non-numeric cells are not counted.
            int? points = i < attenuationColumns.Length ? r.Attenuations.GetNumericColumn(attenuationColumns[i]).Count(double.IsFinite) : null;
            list.Add(new JsonObject
            {
                ["Ramp"] = ramp, ["Peak"] = Json(Cell(row, "PeakLabel")), ["Included"] = ResinSummary.IsIncluded(row),
                ["Component"] = int.TryParse(Cell(row, "SelectedComponentNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var component) ? component : null,
                ["D"] = Json(Parse(Cell(row, "AverageObservedDiffusion_1e9m2s"))),
                ["Mw"] = Json(Parse(Cell(row, "WeightAverageMolecularWeightDa"))), ["PDI"] = Json(Parse(Cell(row, "PDI"))),
                ["BoundaryFraction"] = Json(boundary), ["ResidualRms"] = Json(noise?.ForwardDiagnostics.ResidualRms ?? double.NaN),
                ["Points"] = points,
            });
        }
        // The list has one entry per summary row, in row order, whether or not the signal is
        // included.
        return list;
    }

    static JsonObject Summary(int ramp, SavedResult result, List<JsonObject> signals)
    {
        // Means over the signals the resin summary includes, each weighing the same; SD needs two of them.
        double[] Values(string key) => [.. signals.Where(s => s["Included"]!.GetValue<bool>()).Select(s => s[key]?.GetValue<double>() ?? double.NaN).Where(double.IsFinite)];
        // An empty set gives NaN, so a ramp with no included finite values writes null rather than
        // zero.
        static double Mean(double[] v) => v.Length == 0 ? double.NaN : v.Average();
        // Sample standard deviation, dividing by n − 1. For example, Mw values 10, 20 and 30 give
        // mean 20 and SD √((100 + 0 + 100) / 2) = 10.
        static double Sd(double[] v) => v.Length < 2 ? double.NaN : Math.Sqrt(v.Sum(x => (x - v.Average()) * (x - v.Average())) / (v.Length - 1));
        // Each list keeps only included signals with a finite value for that key, so D, Mw and PDI
        // can have different counts.
        var d = Values("D"); var mw = Values("Mw"); var pdi = Values("PDI");
        var settings = result.Project?.Settings;
        // SignalCount counts every signal, included or not, while the means and SDs use only the
        // included ones.
        return new JsonObject
        {
            ["Sample"] = result.Project?.SampleName ?? Path.GetFileName(result.Folder), ["Ramp"] = ramp,
            ["DeltaMs"] = Json(result.Project?.Sample.D20Milliseconds ?? double.NaN),
            ["Scenario"] = settings is null ? null : settings.InversionEngine + " · " + settings.InversionMethod,
            ["SignalCount"] = signals.Count,
            ["DMean"] = Json(Mean(d)), ["MwMean"] = Json(Mean(mw)), ["MwSD"] = Json(Sd(mw)),
            ["MwMin"] = Json(mw.Length == 0 ? double.NaN : mw.Min()), ["MwMax"] = Json(mw.Length == 0 ? double.NaN : mw.Max()),
            ["PDIMean"] = Json(Mean(pdi)), ["PDISD"] = Json(Sd(pdi)),
        };
    }
}

/// <summary>One component of one signal as a report presents it.</summary>
public sealed record ComponentReportItem(string Signal, string Component, bool HasCompleteMoments, string MissingReasonEs, string MissingReasonEn, string CoverageEs, string CoverageEn)
{
    /// <summary>
    /// Only the exact code "es" selects Spanish. Any other language, including null, gets English.
    /// </summary>
    public string MissingMomentsReason(string language) => language == "es" ? MissingReasonEs : MissingReasonEn;
    public string DomainCoverageText(string language) => language == "es" ? CoverageEs : CoverageEn;
}

/// <summary>
/// Flattens the component tables of batch report entries into one list, grouped by result and then
/// ordered by peak and component.
/// </summary>
public static class ComponentReportPresentation
{
    /// <summary>The components of the resin results of <paramref name="entries"/>, in report order.</summary>
    public static IEnumerable<ComponentReportItem> Resin(IEnumerable<BatchReportEntry> entries)
    {
        var items = new List<ComponentReportItem>();
        // Entries whose Results is not a ResultBundle, and bundles without component rows, are
        // skipped rather than reported.
        foreach (var results in entries.Select(e => e.Results).OfType<ResultBundle>().Where(r => r.Components.HasRows))
        {
            // A bundle missing any of these columns stops the whole report, so no items are
            // returned for any entry.
            foreach (var column in new[] { "SourcePeakNumber", "ComponentNumber", "WeightAverageMolecularWeightDa", "PDI" })
                if (!results.Components.Columns.Contains(column))
                    throw new InvalidDataException(UiText.L($"componentes.csv no tiene la columna «{column}».", $"componentes.csv has no '{column}' column."));
            // Assigned_<sfx>_C<n> shares the suffix of the signal's Distribution_<sfx> column (same order as the summary rows).
            var suffixes = results.Distributions.Columns.Where(c => c.StartsWith("Distribution_", StringComparison.Ordinal)).Select(c => c["Distribution_".Length..]).ToArray();
            // Without a mass column, coverage is not computed for this bundle, and every component
            // reads "Domain coverage not recorded".
            double[]? mass = results.Distributions.Columns.Contains("MolecularWeightDa") ? results.Distributions.GetNumericColumn("MolecularWeightDa") : null;
            // Integer throws on a non-integer peak or component number, so one bad row fails the
            // report instead of being misplaced.
            var rows = results.Components.Rows
                .Select(row => (Row: row, Peak: Integer(row, "SourcePeakNumber"), Component: Integer(row, "ComponentNumber")))
                .OrderBy(x => x.Peak).ThenBy(x => x.Component);
            foreach (var (row, peak, component) in rows)
            {
                // The label comes from the summary row at position peak − 1. A peak out of range
                // or with an empty label is shown as "Pico" and its number.
                string signal = peak >= 1 && peak <= results.Summary.Rows.Count && results.Summary.Rows[peak - 1].GetValueOrDefault("PeakLabel") is { Length: > 0 } label
                    ? label : "Pico " + peak.ToString(CultureInfo.InvariantCulture);
                double mw = Number(row, "WeightAverageMolecularWeightDa"), pdi = Number(row, "PDI");
                bool boundary = row.GetValueOrDefault("IsBoundaryComponent") is "1" or "true";
                // A boundary component is never complete, even when its Mw and PDI are finite and
                // positive.
                bool complete = !boundary && double.IsFinite(mw) && mw > 0 && double.IsFinite(pdi) && pdi > 0;
                var (es, en) = complete ? ("", "")
                    : boundary ? ("componente de borde (cola abierta en un extremo de la malla): sin momentos moleculares.", "boundary component (open tail at a grid end): no molecular moments.")
                    : ("Mw o Đ no son finitos y positivos: momentos incompletos.", "Mw or Đ is not finite and positive: incomplete moments.");
                // Coverage: the share of the component's assigned amplitude whose bins have a calibrated mass.
                double coverage = double.NaN;
                // For example, a signal column Distribution_x and component 2 give Assigned_x_C2.
                // A peak with no matching Distribution_ column gives an empty name, and coverage
                // then stays NaN.
                string assigned = peak >= 1 && peak <= suffixes.Length ? "Assigned_" + suffixes[peak - 1] + "_C" + component.ToString(CultureInfo.InvariantCulture) : "";
                if (mass is not null && results.ComponentDistributions.Columns.Contains(assigned))
                {
                    var amplitude = results.ComponentDistributions.GetNumericColumn(assigned);
                    double total = 0, inside = 0;
                    // Only bins present in both columns are counted. For example, amplitudes 2, 1
                    // and 1 with masses valid, NaN and valid give 3 / 4 = 0.75, shown as 75 %.
                    for (int i = 0; i < amplitude.Length && i < mass.Length; i++)
                        if (double.IsFinite(amplitude[i]) && amplitude[i] > 0) { total += amplitude[i]; if (double.IsFinite(mass[i]) && mass[i] > 0) inside += amplitude[i]; }
                    // A component with no positive amplitude keeps NaN, so it reads as not
                    // recorded rather than as 0 %.
                    if (total > 0) coverage = inside / total;
                }
                var (coverageEs, coverageEn) = double.IsFinite(coverage)
                    ? ($"Cobertura del dominio de calibración: {coverage.ToString("P0", CultureInfo.GetCultureInfo("es-ES"))} de la amplitud.", $"Calibration-domain coverage: {coverage.ToString("P0", CultureInfo.GetCultureInfo("en-GB"))} of the amplitude.")
                    : ("Cobertura del dominio no registrada.", "Domain coverage not recorded.");
                // The component label is "C" plus its number, so component 2 is shown as C2.
                items.Add(new ComponentReportItem(signal, "C" + component.ToString(CultureInfo.InvariantCulture), complete, es, en, coverageEs, coverageEn));
            }
        }
        return items;
    }

    /// <summary>
    /// Missing or unparseable cells give NaN, which the completeness check above treats as
    /// incomplete moments.
    /// </summary>
    static double Number(IReadOnlyDictionary<string, string> row, string column) =>
        double.TryParse(row.GetValueOrDefault(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    /// <summary>
    /// Unlike Number, a failed parse throws, because the peak and component numbers decide where a
    /// row goes and what it is called.
    /// </summary>
    static int Integer(IReadOnlyDictionary<string, string> row, string column) =>
        int.TryParse(row.GetValueOrDefault(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value
        : throw new InvalidDataException(UiText.L($"componentes.csv: «{column}» no es un entero.", $"componentes.csv: '{column}' is not an integer."));
}
