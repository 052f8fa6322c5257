using System.Text.Json.Serialization;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// D of a signal taken from an independent no-convection acquisition of the same preparation
/// (the control). It is a separate result: it never corrects the convective data, masses or
/// distributions.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record ControlDiffusionResult(string Signal, string SourceRoot, double SourcePpm, string SourceKey, string ControlRoot, double ControlPpm,
    string ControlKey, double D, double Spread, string[] Ramps, string Confirmation, DateTimeOffset CreatedUtc)
{
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>D in 10⁻⁹ m²/s with its spread over held-out ramps.</summary>
    public string ValueText(string language)
        => $"{Signal}: D = {D.ToString("G4", UiText.CultureFor(language))} ·10⁻⁹ m²/s · " + L(language, "variación entre rampas ", "spread over ramps ")
           + (Spread * 100).ToString("0.#", UiText.CultureFor(language)) + " %";

    public string Text(string language)
        => ValueText(language) + "\n"
           + L(language, "Medida control: ", "Control measurement: ") + ControlRoot + " · " + ControlPpm.ToString("0.####", UiText.CultureFor(language)) + " ppm · "
           + L(language, "rampas ", "ramps ") + string.Join(", ", Ramps) + "\n"
           + L(language, "Origen evaluado: ", "Reviewed source: ") + SourceRoot + " · " + SourcePpm.ToString("0.####", UiText.CultureFor(language)) + " ppm\n"
           + L(language, "Correspondencia: ", "Correspondence: ") + Confirmation + "\n"
           + L(language, "Resultado separado; no corrige la señal convectiva, masas ni distribuciones.", "Separate result; it does not correct the convective signal, masses or distributions.");
}

/// <summary>A saved control result and the folder that holds it.</summary>
public sealed record ControlDiffusionLink(string Folder, ControlDiffusionResult Result);

/// <summary>The content of control_diffusion.json: the result and both audits it was computed from.</summary>
public sealed record ControlDiffusionRevision(string Schema, ControlDiffusionResult Result, FlowAudit Source, FlowAudit Control);

public static class ControlDiffusionService
{
    public const string RevisionFile = "control_diffusion.json";
    public const string ReportFile = "control_D.html";
    const string HashFile = "control_diffusion.sha256";
    const string Schema = "resinatonce.control-diffusion.v1";
    // Same limit the guide applies to model D spread: above 10 % between held-out ramps the
    // control D is not stable enough to report.
    const double MaximumSpread = 0.10;

    static string L(string es, string en) => UiText.Language == "en" ? en : es;

    /// <summary>Two paths name the same folder (full path, trailing separators ignored, case-insensitive).</summary>
    public static bool SameRoot(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(ConvectionDataService.Normalize(a), ConvectionDataService.Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The current request still is the audited one (same key); a null current input never matches.</summary>
    public static bool ContextMatches(FlowInput? current, FlowInput audited)
        => current is not null && audited is not null && ConvectionDataService.Key(current) == ConvectionDataService.Key(audited);

    /// <summary>
    /// The same ramps (experiment expressions) read from the control root, with the reviewed peak
    /// moved to the control ppm and its point. Encoding moments and independent controls belong to
    /// the source acquisition and are not carried over.
    /// </summary>
    public static FlowInput ControlInput(FlowInput request, string root, double sourcePpm, double controlPpm)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        if (SameRoot(root, request.DataRoot)) throw new InvalidOperationException("The control must be a different acquisition.");
        if (!double.IsFinite(controlPpm)) throw new ArgumentOutOfRangeException(nameof(controlPpm));
        var samples = request.Samples.Select(s =>
        {
            var c = AnalysisRunner.Clone(s);
            c.DataRoot = root;
            // Peaks are cloned too, so moving the reviewed one never edits the source request.
            var peaks = c.Peaks.Where(p => p.Enabled).Select(AnalysisRunner.Clone).ToList();
            var signal = peaks.OrderBy(p => Math.Abs(p.Ppm - sourcePpm)).FirstOrDefault(p => Math.Abs(p.Ppm - sourcePpm) <= request.HalfWidthPpm)
                         ?? throw new InvalidOperationException("The reviewed signal is not among the selected peaks.");
            signal.Ppm = controlPpm;
            // The molecular recalculation extracts by index, so the index moves too: to the control
            // spectrum's point nearest the control ppm.
            var axis = new BrukerSpectrumService().Load(root, ExperimentExpression.Parse(c.ExperimentExpression)[0], c.ProcessNumber).Ppm;
            signal.SpectrumIndex = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - controlPpm)) + 1;
            c.Peaks = peaks;
            return c;
        }).ToArray();
        return request with { DataRoot = root, Samples = samples, Encoding = null, Controls = [] };
    }

    /// <summary>
    /// D of the control at the equivalent region. The control must itself show no convection, have
    /// at least three ramps and a converged diffusion-only fit whose D is stable when ramps are held out.
    /// </summary>
    public static ControlDiffusionResult Calculate(FlowAudit source, FlowAudit control, double sourcePpm, double controlPpm, bool confirmed, string note, CancellationToken cancellationToken)
    {
        if (!confirmed || (note ?? "").Trim().Length < 15) throw new InvalidOperationException(L("Confirme la correspondencia y escriba una justificación de al menos 15 caracteres.", "Confirm correspondence and enter a review note of at least 15 characters."));
        cancellationToken.ThrowIfCancellationRequested();
        var reviewed = source.Diagnoses.SingleOrDefault(d => !d.Input.IsReference && Math.Abs(d.Input.Ppm - sourcePpm) < 1e-6)
                       ?? throw new InvalidOperationException(L("La señal revisada no está en el diagnóstico de origen.", "The reviewed signal is not in the source diagnosis."));
        var width = control.Study.Request.HalfWidthPpm;
        var match = control.Diagnoses.Where(d => !d.Input.IsReference && Math.Abs(d.Input.Ppm - controlPpm) <= width)
                        .OrderBy(d => Math.Abs(d.Input.Ppm - controlPpm)).FirstOrDefault()
                    ?? throw new InvalidOperationException(L("No hay señal en el control dentro de la región indicada.", "No control signal within the given region."));
        if (match.Input.Ramps.Length < 3) throw new InvalidOperationException(L("El control necesita al menos tres rampas.", "The control needs at least three ramps."));
        if (match.Detection?.NoCorrectionIndicated != true) throw new InvalidOperationException(L("El control también muestra convección o es inconcluso; no sirve como control.", "The control also shows convection or is inconclusive; it cannot serve as a control."));
        var fit = match.Models.FirstOrDefault(m => m.Model == "diffusion_only")
                  ?? throw new InvalidOperationException(L("El control no tiene ajuste de sólo difusión.", "The control has no diffusion-only fit."));
        if (!fit.Converged || fit.AtBoundary || !double.IsFinite(fit.D) || fit.D <= 0) throw new InvalidOperationException(L("El ajuste del control no converge o está en un límite.", "The control fit did not converge or is at a bound."));
        if (!double.IsFinite(fit.LeaveOutSpread) || fit.LeaveOutSpread > MaximumSpread)
            throw new InvalidOperationException(L("D del control inestable al retirar rampas (variación > 10 %).", "Control D unstable when ramps are held out (spread > 10 %)."));
        return new(reviewed.Input.Label, source.Study.Request.DataRoot, sourcePpm, source.Study.ConfigurationKey, control.Study.Request.DataRoot, controlPpm,
            control.Study.ConfigurationKey, fit.D, fit.LeaveOutSpread, match.Input.Ramps.Select(r => r.Id).ToArray(), note!.Trim(), DateTimeOffset.UtcNow);
    }

    /// <summary>Writes control_diffusion.json (result and both audits), its hash and the HTML report into a new folder.</summary>
    public static async Task<ControlDiffusionLink> SaveAsync(ControlDiffusionResult result, FlowAudit source, FlowAudit control, string outputRoot, CancellationToken cancellationToken)
    {
        var folder = ConvectionDataService.NewFolder(outputRoot, "control_diffusion");
        var json = JsonSerializer.Serialize(new ControlDiffusionRevision(Schema, result, source, control), NativeAnalysisService.StateOptions);
        var path = Path.Combine(folder, RevisionFile);
        await File.WriteAllTextAsync(path, json, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, HashFile), ConvectionDataService.Sha256(path), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, ReportFile), Report(result), cancellationToken);
        return new ControlDiffusionLink(folder, result);
    }

    /// <summary>Reads a saved control and checks its hash and that the control's original data are unchanged.</summary>
    public static ControlDiffusionLink Load(string folder)
    {
        var revision = ReadRevision(folder);
        ConvectionDataService.VerifyFiles(revision.Control.Study.Files);
        return new ControlDiffusionLink(Path.GetFullPath(folder), revision.Result);
    }

    internal static ControlDiffusionRevision ReadRevision(string folder)
    {
        var path = Path.Combine(folder, RevisionFile);
        var hash = Path.Combine(folder, HashFile);
        if (!File.Exists(path) || !File.Exists(hash)) throw new FileNotFoundException("Incomplete control result.", path);
        if (!string.Equals(File.ReadAllText(hash).Trim(), ConvectionDataService.Sha256(path), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("control_diffusion.json was modified after it was saved.");
        var revision = JsonSerializer.Deserialize<ControlDiffusionRevision>(File.ReadAllText(path), NativeAnalysisService.StateOptions)
                       ?? throw new InvalidDataException("Empty control result.");
        if (revision.Result is null || revision.Source is null || revision.Control is null || revision.Result.SourceKey != revision.Source.Study.ConfigurationKey)
            throw new InvalidDataException("Control result does not match its source diagnosis.");
        return revision;
    }

    /// <summary>The newest control D per (signal, ppm) measured for the project's acquisition; empty when none.</summary>
    public static string ProjectText(AnalysisProject project, string language)
    {
        var links = (project.ControlDiffusionResults ?? []).Where(l => SameRoot(l.Result.SourceRoot, project.Sample.DataRoot))
            .GroupBy(l => (l.Result.Signal, l.Result.SourcePpm)).Select(g => g.OrderByDescending(l => l.Result.CreatedUtc).First()).ToArray();
        return string.Join("\n\n", links.Select(l => l.Result.Text(language)));
    }

    static string Report(ControlDiffusionResult r)
    {
        string e(string s) => WebUtility.HtmlEncode(s);
        var inv = CultureInfo.InvariantCulture;
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Control D</title></head><body>"
            + $"<h1>D from a no-convection control</h1><p>{e(r.Signal)}: D = {r.D.ToString("G6", inv)} ×10<sup>-9</sup> m²/s; held-out ramp spread {(r.Spread * 100).ToString("0.##", inv)} %.</p>"
            + $"<p>Control: {e(r.ControlRoot)} at {r.ControlPpm.ToString("G10", inv)} ppm (ramps {e(string.Join(", ", r.Ramps))}); key {e(r.ControlKey)}.</p>"
            + $"<p>Reviewed source: {e(r.SourceRoot)} at {r.SourcePpm.ToString("G10", inv)} ppm; key {e(r.SourceKey)}.</p>"
            + $"<p>Method: diffusion-only fit of the control ramps; the control must show no detectable convection and a D stable within 10 % when ramps are held out.</p>"
            + $"<p>Correspondence note: {e(r.Confirmation)}</p><p>Created {r.CreatedUtc:O}. This is a separate result; it does not correct the convective signal, masses or distributions.</p></body></html>";
    }
}

/// <summary>Final molecular results recalculated from a verified control acquisition.</summary>
public static class ControlMolecularService
{
    /// <summary>The verified saved control (result and both audits) a molecular recalculation would start from.</summary>
    public static ControlDiffusionRevision Evidence(string folder)
    {
        var revision = ControlDiffusionService.ReadRevision(folder);
        ConvectionDataService.VerifyFiles(revision.Control.Study.Files);
        return revision;
    }

    /// <summary>Runs the full analysis on the control ramps and writes a new batch of final results.</summary>
    public static async Task<ControlMolecularBatch> CalculateAsync(AnalysisProject template, string folder, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(template);
        var revision = Evidence(folder);
        var fingerprint = ConvectionDataService.Sha256(Path.Combine(folder, ControlDiffusionService.RevisionFile));
        // The keys name the source and the control; the fingerprint is listed among them too, since
        // the origin check (CalibrationMolecularOrigin.Authenticate) accepts a fingerprint only when
        // one of the candidate keys equals it.
        var origin = new History.CalibrationMolecularOrigin
        {
            ControlFolder = Path.GetFullPath(folder), SourceRoot = revision.Result.SourceRoot,
            CandidateKeys = [revision.Result.SourceKey, revision.Result.ControlKey, fingerprint], SourceFingerprint = fingerprint,
        };
        var batch = ConvectionDataService.NewFolder(template.Settings.OutputRoot, "control_molecular");
        var entries = new List<BatchReportEntry>();
        var samples = revision.Control.Study.Request.Samples;
        for (int i = 0; i < samples.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(UiText.L($"Rampa de control {i + 1}/{samples.Length} ({samples[i].ExperimentExpression})", $"Control ramp {i + 1}/{samples.Length} ({samples[i].ExperimentExpression})"));
            // Each control ramp runs as "Run analysis" runs a ramp: validated, frozen into a job,
            // calculated and written by Compute, then recorded with its manifest, snapshot and run.json.
            var project = AnalysisRunner.Clone(template);
            project.Sample = AnalysisRunner.Clone(samples[i]);
            project.Samples = []; project.Runs = [];
            project.ControlMolecularOrigin = AnalysisRunner.Clone(origin);
            AnalysisRunner.Validate(project);
            var run = new RunRecord
            {
                RunId = Guid.NewGuid(), ProjectName = project.Name, SampleName = project.SampleName, ProjectDirectory = batch,
                OutputDirectory = Path.Combine(batch, $"R{i + 1}_" + string.Concat(samples[i].ExperimentExpression.Select(c => char.IsLetterOrDigit(c) ? c : '_'))),
            };
            Directory.CreateDirectory(run.OutputDirectory);
            var job = AnalysisRunner.CreateJob(project, run);
            var manifest = await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, cancellationToken).ConfigureAwait(false);
            // Upper case, as the result readers compare these hashes with Convert.ToHexString.
            run.InputManifestSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(run.OutputDirectory, ResultFiles.InputManifest), manifest, cancellationToken).ConfigureAwait(false)).ToUpperInvariant();
            run.ConfigurationSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(run.OutputDirectory, ResultFiles.Job), job, cancellationToken).ConfigureAwait(false)).ToUpperInvariant();
            await Task.Run(() => new NativeAnalysisService().Compute(project, job, progress, cancellationToken), cancellationToken).ConfigureAwait(false);
            await AnalysisRunner.VerifyInputUnchangedAsync(job, manifest, cancellationToken).ConfigureAwait(false);
            await new ProjectStore().SaveAsync(project, Path.Combine(run.OutputDirectory, ResultFiles.ProjectSnapshot), cancellationToken).ConfigureAwait(false);
            run.Status = "Completado";
            run.CompletedUtc = DateTimeOffset.UtcNow;
            await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(run.OutputDirectory, ResultFiles.Run), run, cancellationToken).ConfigureAwait(false);
            entries.Add(new BatchReportEntry(project, run, ResultLoader.Load(run.OutputDirectory)));
        }
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(batch, ResultFiles.BatchRuns), entries.Select(e => e.Run).ToArray(), cancellationToken).ConfigureAwait(false);
        return new ControlMolecularBatch(batch, entries.ToArray());
    }
}

/// <summary>The batch written by a control molecular recalculation.</summary>
public sealed record ControlMolecularBatch(string Folder, BatchReportEntry[] Entries);
