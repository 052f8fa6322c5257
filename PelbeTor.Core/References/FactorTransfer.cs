using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>One acquisition of a transfer context: its encoding and the temperature it was measured at.</summary>
public sealed record ReferenceTransferAcquisition
{
    public int Number { get; init; }
    public double? GradientPercent { get; init; }
    /// <summary>Total gradient percentage when the pulse program states it; null otherwise.</summary>
    public double? GradientPercentTotal { get; init; }
    public string GradientDescription { get; init; } = "";
    /// <summary>Instrument encoding coefficient (BSi) of this acquisition.</summary>
    public double BSi { get; init; }
    public double TemperatureK { get; init; }
    public string PulseProgram { get; init; } = "";
}

/// <summary>
/// The measured identity of one ramp a factor may be transferred to or from: its acquisitions, matrix,
/// probe and mean temperature, with the input files and a SHA-256 over all of it.
/// </summary>
public sealed record ReferenceFactorTransferContext
{
    public Guid? SampleId { get; init; }
    public string SampleIdentity { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public int ProcessNumber { get; init; }
    public string ExperimentExpression { get; init; } = "";
    public int[] ExperimentNumbers { get; init; } = [];
    public List<ReferenceTransferAcquisition> Acquisitions { get; init; } = [];
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string ProbeName { get; init; } = "";
    public string PulseProgram { get; init; } = "";
    public double MeanTemperatureK { get; init; }
    /// <summary>Enabled local references of the ramp when captured; a target with any cannot receive a transfer.</summary>
    public int ActiveLocalReferences { get; init; }
    public ReferenceInputHash[] InputHashes { get; init; } = [];
    public string ContextSha256 { get; init; } = "";

    /// <summary>The hash over every field but the hash itself.</summary>
    public string ComputeSha256() => ReferenceHashing.Json(this with { ContextSha256 = "" });

    public void Validate()
    {
        if (ExperimentNumbers.Length == 0 || Acquisitions.Count != ExperimentNumbers.Length || !double.IsFinite(MeanTemperatureK) || MeanTemperatureK <= 0)
            throw new InvalidDataException(ReferenceText.Pick("El contexto de transferencia está incompleto.", "The transfer context is incomplete."));
        if (ContextSha256.Length != 64 || ComputeSha256() != ContextSha256)
            throw new InvalidDataException(ReferenceText.Pick("El contexto de transferencia cambió después de capturarse.", "The transfer context changed after capture."));
    }
}

/// <summary>What the caller states about a factor source; CaptureSource checks it against the evidence.</summary>
public sealed record ReferenceFactorSourceRequest
{
    public string Label { get; init; } = "";
    public double RadiusAngstrom { get; init; }
    /// <summary>Stokes-Einstein D of the known radius at the source temperature, 10⁻⁹ m²/s.</summary>
    public double ExpectedD { get; init; }
    public double ReferenceFactor { get; init; }
    public double ReferenceCI95 { get; init; }
    public double ViscosityPaS { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public Guid SourceRevisionId { get; init; }
    public string SourceRevisionKind { get; init; } = "";
    public ReferenceInputHash? SourceArtifact { get; init; }
    public string Actor { get; init; } = "";
}

/// <summary>An archived, reviewed local reference factor that other ramps may be explicitly allowed to reuse.</summary>
public sealed record ReferenceFactorTransferSource
{
    public ReferenceFactorTransferContext Context { get; init; } = new();
    public ReferenceExtractionEvidence Evidence { get; init; } = new();
    public string Label { get; init; } = "";
    public double RadiusAngstrom { get; init; }
    public double ExpectedD { get; init; }
    public double ReferenceFactor { get; init; }
    public double ReferenceCI95 { get; init; }
    public double ViscosityPaS { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public Guid SourceRevisionId { get; init; }
    public string SourceRevisionKind { get; init; } = "";
    public ReferenceInputHash? SourceArtifact { get; init; }
    public string Actor { get; init; } = "";
    public DateTimeOffset CapturedUtc { get; init; }
    public string SourceSha256 { get; init; } = "";

    /// <summary>A source is identified by its content hash, so the same archive read twice is one source.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SourceId => SourceSha256;
}

/// <summary>Whether a source may serve a target, why not, and what differs between them.</summary>
public sealed record ReferenceFactorTransferCompatibility(bool Compatible, string[] Blockers, string[] Differences);

/// <summary>An explicit, hashed permission for one target ramp to use one source factor in its next calculation.</summary>
public sealed record ReferenceFactorTransferDecision
{
    public ReferenceFactorTransferSource Source { get; init; } = new();
    public ReferenceFactorTransferContext Target { get; init; } = new();
    public string Reason { get; init; } = "";
    public string Actor { get; init; } = "";
    public bool Acknowledged { get; init; }
    public string SelectionText { get; init; } = "";
    public DateTimeOffset DecidedUtc { get; init; }
    public string DecisionSha256 { get; init; } = "";
}

/// <summary>What the transfer window hands back: one source, the chosen targets and the operator's reason.</summary>
public sealed record ReferenceFactorTransferDraft
{
    public ReferenceFactorTransferSource Source { get; init; } = new();
    public ReferenceFactorTransferContext[] Targets { get; init; } = [];
    public string Reason { get; init; } = "";
    public bool Acknowledged { get; init; }
    public string SelectionText { get; init; } = "";
}

/// <summary>One archived source offered in the transfer window, with every target of the batch.</summary>
public sealed record ReferenceFactorTransferSourceChoice(
    ReferenceFactorTransferSource Source, string Title, string Description, ReferenceFactorTransferTargetChoice[] Targets);

/// <summary>One possible target; a null Context means its metadata could not be verified and it cannot be chosen.</summary>
public sealed record ReferenceFactorTransferTargetChoice(
    ReferenceFactorTransferContext? Context, string Id, string Description, string[] Blockers)
{
    public double? ThermalFactor { get; init; }
    public bool ExistingTransfer { get; init; }
    public bool Selectable => Context is not null && Blockers.Length == 0;
}

/// <summary>
/// Reuse of a local reference factor (fRef = D_expected/D_measured) in other ramps. A source carries
/// only fRef; every target computes its own temperature factor, and nothing happens without an
/// explicit, hashed decision.
/// </summary>
public static class ReferenceFactorTransfer
{
    /// <summary>Number of acquisitions the accepted fit used.</summary>
    public static int SelectedRows(ReferenceExtractionEvidence evidence) => evidence.Used.Count(u => u);

    /// <summary>
    /// The protocol of an evidence that may be transferred: only an accepted automatic selection or a
    /// confirmed manual mask qualifies; the plain window or a failed selection throws.
    /// </summary>
    public static string SelectionProtocol(ReferenceExtractionEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.ManualSelection is { } manual)
        {
            manual.Validate();
            return evidence.Spec.Protocol;
        }
        if (evidence.PointSelection is { Accepted: true } && evidence.Spec.PointSelection is not null) return evidence.Spec.Protocol;
        throw new InvalidDataException(ReferenceText.Pick(
            "Sólo una selección automática aceptada o una selección manual confirmada puede servir de fuente.",
            "Only an accepted automatic selection or a confirmed manual selection can serve as a source."));
    }

    /// <summary>
    /// Reads the ramp's acquisitions, matrix, probe and TE and hashes its input files; the files must
    /// be unchanged after reading. BSi is the native coefficient, or b (s/m²) for explicit encodings.
    /// </summary>
    public static ReferenceFactorTransferContext CaptureContext(SampleConfiguration sample, AnalysisSettings settings, string sampleIdentity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sample); ArgumentNullException.ThrowIfNull(settings);
        var numbers = PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression);
        var inputs = SharedReferenceAttenuation.CaptureRawInputs(sample.DataRoot, numbers, sample.ProcessNumber, ct);
        var service = new BrukerSpectrumService();
        var acquisitions = RampDetector.ValidateRange(sample, service.Discover(sample.DataRoot, sample.ProcessNumber, settings.CustomCalibration is { } custom ? [custom] : null));
        MolecularDomain.Validate(acquisitions);
        double[] bsi = settings.CustomCalibration is { UsesExplicitInputs: true } explicitProfile
            ? (sample.GradientInput ?? throw new InvalidDataException(ReferenceText.Pick("Confirme la codificación efectiva de esta rampa.", "Confirm this ramp's effective encoding."))).ValidateAndGetB(explicitProfile, sample, acquisitions)
            : acquisitions.Select(a => NativeCalibration.Resolve(settings, a).Coefficient).ToArray();
        var temperatures = acquisitions.Select(a => a.TemperatureK is double t && double.IsFinite(t) && t > 0 ? t
            : throw new InvalidDataException(ReferenceText.Pick($"Falta la TE del experimento {a.Number}.", $"TE of experiment {a.Number} is missing."))).ToArray();
        // The probe is not part of the discovered metadata, so it is read from each acqus (PROBHD) through 002.
        var probes = acquisitions.Select(a => DiffusionInversion.Jcamp.Read(Path.Combine(sample.DataRoot, a.Number.ToString(CultureInfo.InvariantCulture), "acqus"), false).Text("PROBHD").Trim()).Distinct().ToArray();
        if (probes.Length != 1)
            throw new InvalidDataException(ReferenceText.Pick("La rampa mezcla sondas.", "The ramp mixes probes."));
        ct.ThrowIfCancellationRequested();
        var context = new ReferenceFactorTransferContext
        {
            SampleIdentity = sampleIdentity, DataRoot = sample.DataRoot, ProcessNumber = sample.ProcessNumber,
            ExperimentExpression = sample.ExperimentExpression, ExperimentNumbers = acquisitions.Select(a => a.Number).ToArray(),
            Acquisitions = acquisitions.Select((a, i) => new ReferenceTransferAcquisition
            {
                Number = a.Number, GradientPercent = a.GradientPercent, GradientPercentTotal = a.GradientPercent,
                GradientDescription = a.GradientIndex is int g ? $"GPZ{g} = {a.GradientPercent?.ToString("R", CultureInfo.InvariantCulture) ?? "?"} %" : "",
                BSi = bsi[i], TemperatureK = temperatures[i], PulseProgram = a.PulseProgram
            }).ToList(),
            Nucleus = acquisitions[0].ObservedNucleus, Solvent = InternalReferenceCatalogue.NormalizeSolvent(acquisitions[0].Solvent),
            ProbeName = probes[0], PulseProgram = acquisitions[0].PulseProgram, MeanTemperatureK = temperatures.Average(),
            ActiveLocalReferences = sample.References.Count(r => r.Enabled), InputHashes = inputs
        };
        SharedReferenceAttenuation.VerifyInputs(inputs, ct);
        return context with { ContextSha256 = context.ComputeSha256() };
    }

    /// <summary>
    /// Binds a reviewed evidence to its context: the stated factor must be D_expected/D_measured of
    /// the evidence (within 1e-12), lie in [0.5, 2], and the source artefact must still hash the same.
    /// </summary>
    public static ReferenceFactorTransferSource CaptureSource(ReferenceFactorTransferContext context, ReferenceExtractionEvidence evidence, ReferenceFactorSourceRequest request, bool reviewed, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!reviewed)
            throw new InvalidOperationException(ReferenceText.Pick("La fuente necesita identidad y Rh confirmados.", "The source needs a confirmed identity and Rh."));
        context.Validate();
        evidence.Validate();
        SelectionProtocol(evidence);
        if (!evidence.Experiments.SequenceEqual(context.ExperimentNumbers))
            throw new InvalidDataException(ReferenceText.Pick("La evidencia no pertenece a las adquisiciones de esta fuente.", "The evidence does not belong to this source's acquisitions."));
        double factor = request.ExpectedD / evidence.MeasuredD;
        if (!double.IsFinite(factor) || factor is < 0.5 or > 2 || Math.Abs(request.ReferenceFactor / factor - 1) > 1e-12
            || !double.IsFinite(request.ReferenceCI95) || request.ReferenceCI95 < 0 || request.RadiusAngstrom <= 0 || string.IsNullOrWhiteSpace(request.IdentityEvidence))
            throw new InvalidDataException(ReferenceText.Pick("El factor de la fuente no coincide con su evidencia.", "The source factor does not match its evidence."));
        if (request.SourceArtifact is { } artifact) SharedReferenceAttenuation.VerifyInputs([artifact], ct);
        var source = new ReferenceFactorTransferSource
        {
            Context = context, Evidence = evidence, Label = request.Label, RadiusAngstrom = request.RadiusAngstrom, ExpectedD = request.ExpectedD,
            ReferenceFactor = request.ReferenceFactor, ReferenceCI95 = request.ReferenceCI95, ViscosityPaS = request.ViscosityPaS,
            IdentityEvidence = request.IdentityEvidence, SourceRevisionId = request.SourceRevisionId, SourceRevisionKind = request.SourceRevisionKind,
            SourceArtifact = request.SourceArtifact, Actor = request.Actor
        };
        // The capture time is left out so the same archive always yields the same source hash.
        return source with { SourceSha256 = ReferenceHashing.Json(source) };
    }

    /// <summary>
    /// A factor may only move between ramps measured the same way: nucleus, matrix, probe, pulse
    /// program and gradient list must agree, and the target must hold no enabled local reference.
    /// Temperature and folder differences are recorded, not blocking: each target computes its own fT.
    /// </summary>
    public static ReferenceFactorTransferCompatibility CheckTarget(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target)
    {
        var s = source.Context;
        var blockers = new List<string>();
        var differences = new List<string>();
        static bool Same(string a, string b) => a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);
        if (target.ActiveLocalReferences > 0) blockers.Add("target-has-active-local-references");
        if (!Same(s.Nucleus, target.Nucleus)) blockers.Add("nucleus-differs");
        if (!Same(InternalReferenceCatalogue.NormalizeSolvent(s.Solvent), InternalReferenceCatalogue.NormalizeSolvent(target.Solvent))) blockers.Add("solvent-differs");
        if (!Same(s.ProbeName, target.ProbeName)) blockers.Add("probe-differs");
        if (!Same(s.PulseProgram, target.PulseProgram)) blockers.Add("pulse-program-differs");
        if (!s.Acquisitions.Select(a => a.GradientPercent).SequenceEqual(target.Acquisitions.Select(a => a.GradientPercent))) blockers.Add("gradient-list-differs");
        var culture = CultureInfo.InvariantCulture;
        if (s.MeanTemperatureK != target.MeanTemperatureK)
            differences.Add($"TE {s.MeanTemperatureK.ToString("0.000", culture)} K → {target.MeanTemperatureK.ToString("0.000", culture)} K");
        if (!Same(s.DataRoot, target.DataRoot) || s.ProcessNumber != target.ProcessNumber)
            differences.Add($"{s.DataRoot} pdata {s.ProcessNumber} → {target.DataRoot} pdata {target.ProcessNumber}");
        if (!s.ExperimentNumbers.SequenceEqual(target.ExperimentNumbers))
            differences.Add($"exp. {string.Join(",", s.ExperimentNumbers)} → {string.Join(",", target.ExperimentNumbers)}");
        return new(blockers.Count == 0, blockers.ToArray(), differences.ToArray());
    }

    /// <summary>The fewest characters a transfer reason must hold.</summary>
    public const int MinimumReasonLength = 15;

    static InvalidOperationException ReasonRequired() => new(ReferenceText.Pick($"Confirme la transferencia con un motivo explícito (mínimo {MinimumReasonLength} caracteres).", $"Confirm the transfer with an explicit reason (at least {MinimumReasonLength} characters)."));

    /// <summary>One explicit permission for one compatible target; reason and acknowledgement are required.</summary>
    public static ReferenceFactorTransferDecision Confirm(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target, string reason, string actor, bool acknowledged, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!acknowledged || (reason ?? "").Trim().Length < MinimumReasonLength || string.IsNullOrWhiteSpace(actor))
            throw ReasonRequired();
        if (source.SourceSha256 != ReferenceHashing.Json(source with { SourceSha256 = "" }))
            throw new InvalidDataException(ReferenceText.Pick("La fuente cambió después de capturarse.", "The source changed after capture."));
        target.Validate();
        var compatibility = CheckTarget(source, target);
        if (!compatibility.Compatible)
            throw new InvalidOperationException(ReferenceText.Pick("El destino no es compatible: ", "The target is not compatible: ") + string.Join("; ", compatibility.Blockers));
        var decision = new ReferenceFactorTransferDecision
        {
            Source = source, Target = target, Reason = reason!.Trim(), Actor = actor.Trim(), Acknowledged = true, DecidedUtc = DateTimeOffset.UtcNow
        };
        return decision with { DecisionSha256 = ReferenceHashing.Json(decision) };
    }

    /// <summary>
    /// The transfer window's selection text: the typed reason, then the source title and the chosen
    /// target ids. The reason alone must meet <see cref="Confirm"/>'s rule, since the title and ids
    /// that follow it would make any text long enough.
    /// </summary>
    public static string SelectionText(string reason, string sourceTitle, IEnumerable<string> targetIds)
    {
        if ((reason ?? "").Trim().Length < MinimumReasonLength) throw ReasonRequired();
        return reason!.Trim() + " · " + sourceTitle + " → " + string.Join(", ", targetIds);
    }

    /// <summary>
    /// Decisions for every chosen target from the window's selection text, which carries the typed
    /// reason: each target is confirmed on its own (so whatever <see cref="Confirm"/> refuses is
    /// refused here), then stamped with the selection and hashed again. The target stays as given,
    /// since the caller finds its configuration by <c>Target.ContextSha256</c>.
    /// </summary>
    public static ReferenceFactorTransferDecision[] PrepareDecisions(IReadOnlyList<ReferenceFactorTransferContext> targets, ReferenceFactorTransferSource source, string selectionText, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        if (targets.Count == 0)
            throw new InvalidOperationException(ReferenceText.Pick("Elija al menos un destino.", "Choose at least one target."));
        return targets.Select(target =>
        {
            var decision = Confirm(source, target, selectionText, "ResinDrareDex explicit editor permission", acknowledged: true, ct) with { SelectionText = selectionText.Trim() };
            return decision with { DecisionSha256 = ReferenceHashing.Json(decision with { DecisionSha256 = "" }) };
        }).ToArray();
    }

    public static string Describe(ReferenceFactorTransferDecision decision, string language)
    {
        var culture = UiText.CultureFor(language);
        bool en = language == "en";
        var s = decision.Source;
        return (en ? "TRANSFERRED fRef · " : "fRef TRANSFERIDO · ") + $"{s.Label} · fRef={s.ReferenceFactor.ToString("G9", culture)} · Rh={s.RadiusAngstrom.ToString("0.###", culture)} Å"
            + (en ? " · source exp. " : " · fuente exp. ") + string.Join(",", s.Context.ExperimentNumbers)
            + (en ? " → target exp. " : " → destino exp. ") + string.Join(",", decision.Target.ExperimentNumbers)
            + (en ? "\nReason: " : "\nMotivo: ") + decision.Reason
            + "\nSHA256 " + decision.DecisionSha256;
    }
}

/// <summary>The explicit decision to calculate a ramp without an internal standard (fRef = 1).</summary>
public sealed record NoInternalReferenceResult
{
    public string DatasetName { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public int ProcessNumber { get; init; }
    public string ExperimentExpression { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Actor { get; init; } = "";
    public bool Acknowledged { get; init; }
    public DateTimeOffset DecidedUtc { get; init; }
    public string DecisionSha256 { get; init; } = "";

    /// <summary>The decision must be intact and belong to this dataset, data root, processing and experiments.</summary>
    public void Validate(SampleConfiguration sample, string datasetName)
    {
        if (!Acknowledged || DecisionSha256 != ReferenceHashing.Json(this with { DecisionSha256 = "" }))
            throw new InvalidDataException(ReferenceText.Pick("La decisión sin patrón cambió después de confirmarse.", "The no-standard decision changed after confirmation."));
        if (!string.Equals(DatasetName.Trim(), (datasetName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(DataRoot, sample.DataRoot, StringComparison.OrdinalIgnoreCase) || ProcessNumber != sample.ProcessNumber
            || !PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression).SequenceEqual(PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression)))
            throw new InvalidDataException(ReferenceText.Pick("La decisión sin patrón pertenece a otra muestra, rampa o procesado.", "The no-standard decision belongs to another sample, ramp or processing."));
    }

    /// <summary>The status line a native calculation shows for this decision.</summary>
    public static string NativeStatusMessage(NoInternalReferenceResult decision, SampleConfiguration sample)
    {
        var same = string.Equals(decision.DataRoot, sample.DataRoot, StringComparison.OrdinalIgnoreCase) && decision.ProcessNumber == sample.ProcessNumber
            && decision.ExperimentExpression == sample.ExperimentExpression;
        return same
            ? ReferenceText.Pick("Modo sin patrón confirmado explícitamente · fRef=1. La temperatura propia no cambia; los diagnósticos locales se conservan como evidencia, no como aceptación local.",
                "No-standard mode explicitly confirmed · fRef=1. Own temperature settings unchanged. Local diagnostics retained as evidence, not local acceptance.")
            : ReferenceText.Pick("La decisión sin patrón pertenece a otra rampa o procesado; no se aplica.", "The no-standard decision belongs to another ramp or processing; it is not applied.");
    }
}

public static class NoInternalReferenceChoice
{
    /// <summary>Seals the choice for this ramp; refused while an enabled reference or a transfer remains.</summary>
    public static NoInternalReferenceResult Confirm(SampleConfiguration sample, string datasetName, string reason, string actor, bool acknowledged)
    {
        if (!acknowledged || (reason ?? "").Trim().Length < ReferenceFactorTransfer.MinimumReasonLength || string.IsNullOrWhiteSpace(actor))
            throw new InvalidOperationException(ReferenceText.Pick("Confirme el modo sin patrón con un motivo explícito (mínimo 15 caracteres).", "Confirm no-standard mode with an explicit reason (at least 15 characters)."));
        if (sample.References.Any(r => r.Enabled) || sample.ReferenceFactorTransfer is not null)
            throw new InvalidOperationException(ReferenceText.Pick("Desactive las referencias y retire el permiso transferido antes de elegir el modo sin patrón.", "Disable references and remove the transfer permission before choosing no-standard mode."));
        var result = new NoInternalReferenceResult
        {
            DatasetName = datasetName, DataRoot = sample.DataRoot, ProcessNumber = sample.ProcessNumber, ExperimentExpression = sample.ExperimentExpression,
            Reason = reason!.Trim(), Actor = actor.Trim(), Acknowledged = true, DecidedUtc = DateTimeOffset.UtcNow
        };
        return result with { DecisionSha256 = ReferenceHashing.Json(result) };
    }
}

/// <summary>Where the latest receipt of a reference task stands relative to newer runs.</summary>
public enum ReferenceTemporalStatus { Latest, NewerSuccessExists, NewerFailureExists, Unknown }

public static class ReferenceResolutionWorkspace
{
    /// <summary>One key per resin folder and processing, so archives under one root are read once.</summary>
    public static string ReferenceRootProcessKey(SampleConfiguration sample) =>
        Path.GetFullPath(sample.DataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()
        + "|" + sample.ProcessNumber.ToString(CultureInfo.InvariantCulture);
}

/// <summary>A configured diffusion equation (Schmidt model) evaluated per calculation.</summary>
public sealed class SchmidtDiffusionServiceResult
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public double A { get; set; }
    public double B { get; set; }
    public double Tw { get; set; }
    public string Model { get; set; } = "";
    public string InputMode { get; set; } = "";
    public string Trigger { get; set; } = "";
    public double ReactionTimeSeconds { get; set; }
    public double ReactionTemperatureC { get; set; }
}
