/*
 * Turns a reviewed local primary TTMS reference into a reference-only calibration archive and
 * reads it back as a ReferenceFactorTransferSource. Prepare computes a calibration restricted to
 * that one reference, rejects any peak, axis or mass output and seals the result with hashes.
 * ArchiveAsync re-checks the sealed preparation, writes it as staging JSON in a fresh directory
 * outside the data root, loads it back, then renames it. Load checks ownership against the current
 * project and sample before building the source. ValidatePreparation is the check every path
 * shares: it recomputes hashes, the context and the factor from the stored extraction evidence.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.App.Services;

/// <summary>Creates a source-project-derived, reference-only TTMS artifact. No target path, mask, FID or map is evaluated or inverted.</summary>
public static class ResinTtmsSourceArchiveService
{
    public static ResinTtmsArchivePreparation Prepare(AnalysisProject project, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(project); ct.ThrowIfCancellationRequested();
        // Later steps read only from this Clone result, and it is the snapshot that gets hashed
        // and archived.
        var original = AnalysisRunner.Clone(project);
        // ValidatePreparation repeats this check on the snapshot, so a preparation carrying either
        // decision can never be archived or loaded.
        if (original.Sample.ReferenceFactorTransfer is not null || original.Sample.NoInternalReferenceDecision is not null)
            throw new InvalidOperationException(ReferenceText.Pick("Retire explícitamente el permiso transferido o la decisión sin patrón antes de archivar una referencia local.", "Explicitly remove the transfer permission or no-standard decision before archiving a local reference."));
        // Label matching ignores case. Two enabled primary TTMS entries give a length of 2 and the
        // throw below, so the reference is never picked implicitly.
        var local = original.Sample.References.Where(r => r.Enabled && r.IsPrimary && r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (local.Length != 1 || original.Settings.ReferenceCombinationMode != "primary")
            throw new InvalidOperationException(ReferenceText.Pick("Elija explícitamente un único TTMS local primario y el modo de referencia primaria. No se asigna identidad automáticamente.", "Explicitly choose one local primary TTMS and primary-reference mode. Identity is not assigned automatically."));
        var reference = local[0];
        var extraction = reference.Extraction;
        // && binds tighter than ||, so this throws when the extraction is missing or when it has
        // neither an automatic point selection nor a manual selection.
        if (extraction is null || extraction.PointSelection is null && extraction.ManualSelection is null)
            throw new InvalidOperationException(ReferenceText.Pick("Revise los puntos TTMS: hace falta selección automática aceptada o máscara manual confirmada para estos originales.", "Review TTMS points: an accepted automatic selection or confirmed manual mask bound to these originals is required."));
        (reference.Review ?? throw new InvalidOperationException(ReferenceText.Pick("Confirme primero identidad y aplicabilidad de Rh.", "Confirm identity and Rh applicability first."))).Validate(original.Sample, reference, requireReady: true);
        // ValidatePreparation later recaptures this context from the snapshot and requires the
        // same ContextSha256.
        var context = ReferenceFactorTransfer.CaptureContext(original.Sample, original.Settings, original.SampleName, ct);
        var calibrationProject = AnalysisRunner.Clone(original);
        var sample = calibrationProject.Sample;
        // The calibration copy keeps only the chosen reference, so the computation sees no other
        // analyte.
        sample.References = new List<ReferenceSelection> { AnalysisRunner.Clone(reference) };
        // RunId must stay Guid.Empty, and this job's review, extraction and settings are later
        // compared by hash with the stored reference and snapshot settings.
        var job = new AnalysisJob
        {
            RunId = Guid.Empty,
            ProjectName = original.Name,
            SampleName = original.SampleName,
            RawDataRoot = original.Sample.DataRoot,
            ExperimentNumbers = ExperimentExpression.Parse(original.Sample.ExperimentExpression),
            ProcessNumber = original.Sample.ProcessNumber,
            Settings = calibrationProject.Settings,
            GradientInput = original.Sample.GradientInput is null ? null : AnalysisRunner.Clone(original.Sample.GradientInput),
            References = [new AnalysisJobReference{Label=reference.Label,Index=reference.SpectrumIndex,Ppm=reference.Ppm,RadiusAngstrom=reference.KnownRadiusAngstrom,IsPrimary=true,Review=calibrationProject.Sample.References[0].Review,Extraction=calibrationProject.Sample.References[0].Extraction}]
        };
        var result = new NativeAnalysisService().Compute(calibrationProject, job, ct: ct, allowMissingReference: true);
        // SingleOrDefault yields null for a missing or empty list and throws if more than one
        // extraction comes back.
        var computed = result.ReferenceExtractions?.SingleOrDefault();
        if (computed is null) throw new InvalidDataException("TTMS extraction evidence is unavailable.");
        ReferenceFactorTransfer.SelectionProtocol(computed);
        // Never archive a downstream record or an unrequired analyte. The source
        // calibration must contain exactly the requested reference and no
        // mass/axis/observation result computed from it.
        bool recordIsInadmissible = result.Peaks.Length != 0 || result.Axis.Length != 0 || result.Mass.Length != 0 || result.Observed.Length != 0 || result.Job.Peaks.Length != 0
            || result.ReferenceFactor < 0.5D || result.ReferenceFactor > 2D;
        // NaN fails both range comparisons, so recordIsInadmissible stays false for a NaN factor;
        // the explicit IsFinite checks are what reject it, along with a NaN or negative CI.
        if (recordIsInadmissible || !double.IsFinite(result.ReferenceFactor) || !double.IsFinite(result.ReferenceCI) || result.ReferenceCI < 0)
            throw new InvalidDataException("Only an admissible finite TTMS-only calibration may be archived; no inversion/map output is permitted.");
        // OriginalSnapshotSha256 is computed here; PreparationSha256 is added afterwards with
        // `with` because its hash covers the other fields set here.
        var frozen = new ResinTtmsArchivePreparation { OriginalSnapshot = original, OriginalSnapshotSha256 = ScientificReliability.Hash(original), Context = context,
            Reference = AnalysisRunner.Clone(reference), Calibration = result };
        frozen = frozen with { PreparationSha256 = PreparationHash(frozen) };
        // Running the shared validation at once rejects a preparation that ArchiveAsync or Load
        // would reject later.
        ValidatePreparation(frozen, ct);
        return frozen;
    }

    public static async Task<ResinTtmsArchiveResult> ArchiveAsync(ResinTtmsArchivePreparation preparation, string newDirectory,
        string reason, string actor, bool identityAndRhAcknowledged, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(preparation); ct.ThrowIfCancellationRequested();
        // The reason must have at least 15 characters after trimming and at most 4000 before
        // trimming; the actor must be non-blank and at most 256 characters.
        if (!identityAndRhAcknowledged || reason.Trim().Length < 15 || reason.Length > 4000 || string.IsNullOrWhiteSpace(actor) || actor.Length > 256)
            throw new InvalidOperationException(ReferenceText.Pick("Confirme identidad/Rh y el archivo de esta fuente con un motivo explícito (mínimo 15 caracteres). No se autoriza ninguna transferencia.", "Confirm identity/Rh and archiving this source with an explicit reason (at least15 characters). No transfer is authorized."));
        // Validation and serialization use this Clone result, so hashes are recomputed over
        // exactly what gets written.
        var frozen = AnalysisRunner.Clone(preparation);
        ValidatePreparation(frozen, ct);
        string path = Path.GetFullPath(newDirectory);
        // Both paths are made absolute and trailing separators trimmed. With root C:\data, C:\data
        // and C:\data\x are rejected, while C:\database is accepted because a separator is
        // appended before the prefix test.
        string dataRoot = Path.GetFullPath(frozen.OriginalSnapshot.Sample.DataRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        if (path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(dataRoot, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(dataRoot+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("A TTMS source archive cannot be written inside the original experimental data root.");
        // Walks from the target up to the filesystem root; levels that do not exist yet are
        // skipped, and any existing ancestor that is a reparse point aborts.
        for (var candidate = new DirectoryInfo(path); candidate is not null; candidate = candidate.Parent)
            if (candidate.Exists && (candidate.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A TTMS source archive cannot traverse a junction or symbolic link.");
        // The target must not exist as a file or a directory, so an existing archive is never
        // overwritten or mixed with new files.
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("A fresh, previously nonexistent TTMS archive directory is required.");
        var archive = new ResinTtmsSourceArchive { ProjectId = frozen.OriginalSnapshot.ProjectId, ArchivedUtc = DateTimeOffset.UtcNow,
            Actor = actor.Trim(), Reason = reason.Trim(), IdentityAndRhAcknowledged = true, Preparation = frozen };
        string final = Path.Combine(path,"ttms-local-source.json");
        string staging = Path.Combine(path,"ttms-local-source.pending.json");
        // Cancellation is checked for the last time before anything is created on disk.
        ct.ThrowIfCancellationRequested(); Directory.CreateDirectory(path);
        // CreateNew fails if a staging file already exists. flushToDisk asks the OS to persist the
        // bytes before they are hashed and read back.
        await using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
        { await JsonSerializer.SerializeAsync(stream, archive, NativeAnalysisService.StateOptions, ct); await stream.FlushAsync(ct); stream.Flush(flushToDisk:true); }
        // The staging file is hashed and loaded through the full ownership and validation path
        // before the final name ever exists, so a file that cannot be read back is never
        // published.
        Load(new ReferenceInputHash(staging, Sha(staging)), frozen.OriginalSnapshot.ProjectId, frozen.OriginalSnapshot.Sample, ct);
        ct.ThrowIfCancellationRequested();
        // overwrite:false and the shared directory make this a rename that fails rather than
        // replace an existing final file.
        File.Move(staging, final, overwrite:false);
        // The final file is rehashed, and the returned source is bound to that path and hash
        // rather than to the staging one.
        var artifact = new ReferenceInputHash(final, Sha(final));
        var source = Load(artifact, frozen.OriginalSnapshot.ProjectId, frozen.OriginalSnapshot.Sample);
        return new ResinTtmsArchiveResult(artifact, source);
    }

    /// <summary>
    /// Builds a transfer source only if the archive bytes pass verification, belong to
    /// ownerProjectId and match the edited sample's data root and process number.
    /// </summary>
    public static PelbeTor.Core.ReferenceFactorTransferSource Load(ReferenceInputHash artifact, Guid ownerProjectId, SampleConfiguration edited, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The same verification runs again just before returning, so the file is checked both
        // before it is parsed and after the source is built.
        SharedReferenceAttenuation.VerifyInputs([artifact], ct);
        var archive = JsonSerializer.Deserialize<ResinTtmsSourceArchive>(File.ReadAllText(artifact.Path), NativeAnalysisService.StateOptions)
            ?? throw new InvalidDataException("The TTMS source archive is unavailable.");
        var frozen = archive.Preparation;
        // Deliberately fail closed: one archive belongs to one saved project and
        // one exact sample/root/processing configuration, never to a sibling sample.
        if (archive.Schema != "resinatonce.ttms-local-source-archive.v1" || archive.ProjectId != ownerProjectId || frozen.OriginalSnapshot.ProjectId != ownerProjectId
            || !archive.IdentityAndRhAcknowledged || !archive.ReferenceOnly || archive.InversionsCreated != 0 || archive.MapsCreated != 0
            || archive.ArchivedUtc == default || archive.Reason.Trim().Length < 15 || string.IsNullOrWhiteSpace(archive.Actor)
            || !Path.GetFullPath(frozen.OriginalSnapshot.Sample.DataRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Equals(Path.GetFullPath(edited.DataRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || frozen.OriginalSnapshot.Sample.ProcessNumber != edited.ProcessNumber)
            throw new InvalidDataException("The TTMS archive does not belong to this project/sample/root/processing or lacks explicit confirmation.");
        // Deserialized content goes through the full preparation check, so a JSON edit to the
        // snapshot or calibration fails unless both stored hashes still match.
        ValidatePreparation(frozen, ct);
        // ValidatePreparation has already required exactly one extraction, so Single cannot fail
        // here.
        var extraction = frozen.Calibration.ReferenceExtractions!.Single();
        // SourceRevisionId takes the first 32 hex characters (16 bytes) of the artifact hash, so
        // identical archive bytes always yield the same Guid. ExpectedD uses the known radius at
        // the context's mean temperature.
        var source = ReferenceFactorTransfer.CaptureSource(frozen.Context, extraction, new PelbeTor.Core.ReferenceFactorSourceRequest
        {
            Label="TTMS", RadiusAngstrom=frozen.Reference.KnownRadiusAngstrom,
            ExpectedD=NativeScience.DRadius(frozen.Reference.KnownRadiusAngstrom,frozen.Context.MeanTemperatureK),
            ReferenceFactor=frozen.Calibration.ReferenceFactor, ReferenceCI95=frozen.Calibration.ReferenceCI, ViscosityPaS=NativeScience.ReferenceViscosityPaS,
            IdentityEvidence=frozen.Reference.Review.ConfirmedIdentityAndConditions+" · "+frozen.Reference.Review.RadiusEvidence,
            SourceRevisionId=new Guid(Convert.FromHexString(artifact.Sha256[..32])),
            SourceRevisionKind="artifact-derived", SourceArtifact=artifact, Actor=archive.Actor
        }, reviewed:true, ct);
        SharedReferenceAttenuation.VerifyInputs([artifact], ct); // single TOCTOU closing revalidation for the returned source.
        return source;
    }

    /// <summary>
    /// Hashes the whole file in memory and returns uppercase hex.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// PreparationSha256 is left out of its own hash, which is what lets it be stored in the record
    /// it covers.
    /// </summary>
    private static string PreparationHash(ResinTtmsArchivePreparation p) => ScientificReliability.Hash((p.OriginalSnapshot, p.OriginalSnapshotSha256, p.Context, p.Reference, p.Calibration));
    /// <summary>
    /// Shared by Prepare, ArchiveAsync and Load. It throws InvalidDataException on the first
    /// mismatch and returns nothing on success.
    /// </summary>
    private static void ValidatePreparation(ResinTtmsArchivePreparation p, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Recomputes both seals, requires RunId Guid.Empty and no inversion output, and requires
        // the job's settings to hash like the snapshot's settings.
        if (p.OriginalSnapshotSha256 != ScientificReliability.Hash(p.OriginalSnapshot) || p.PreparationSha256 != PreparationHash(p)
            || p.Calibration.Job.RunId != Guid.Empty
            || p.Calibration.Job.Peaks.Length != 0 || p.Calibration.Peaks.Length != 0 || p.Calibration.Axis.Length != 0 || p.Calibration.Mass.Length != 0 || p.Calibration.Observed.Length != 0
            || ScientificReliability.Hash(p.Calibration.Job.Settings) != ScientificReliability.Hash(p.OriginalSnapshot.Settings))
            throw new InvalidDataException("The TTMS-only preparation changed or contains inversion results.");
        p.Context.Validate();
        var sample = p.OriginalSnapshot.Sample;
        // Repeats Prepare's reference selection on the snapshot and requires its single match to
        // hash like the stored reference.
        var local = sample.References.Where(r => r.Enabled && r.IsPrimary && r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase)).ToArray();
        var job = p.Calibration.Job;
        // RawDataRoot is compared with an exact, case-sensitive string test here, unlike the
        // case-insensitive root check in ArchiveAsync.
        if (local.Length != 1 || ScientificReliability.Hash(local[0]) != ScientificReliability.Hash(p.Reference) || p.OriginalSnapshot.Settings.ReferenceCombinationMode != "primary" || sample.ReferenceFactorTransfer is not null || sample.NoInternalReferenceDecision is not null
            || job.ReferenceFactorTransfer is not null || job.NoInternalReferenceDecision is not null || job.References.Length != 1 || job.RawDataRoot != sample.DataRoot
            || job.SampleName != p.OriginalSnapshot.SampleName || job.ProcessNumber != sample.ProcessNumber
            || !job.ExperimentNumbers.SequenceEqual(ExperimentExpression.Parse(sample.ExperimentExpression))
            || job.References[0].Label != p.Reference.Label || !job.References[0].IsPrimary
            || job.References[0].Index != p.Reference.SpectrumIndex || job.References[0].Ppm != p.Reference.Ppm
            || job.References[0].RadiusAngstrom != p.Reference.KnownRadiusAngstrom
            || ScientificReliability.Hash(job.References[0].Extraction) != ScientificReliability.Hash(p.Reference.Extraction)
            || ScientificReliability.Hash(job.References[0].Review) != ScientificReliability.Hash(p.Reference.Review))
            throw new InvalidDataException("The archived TTMS definition/job/owner/recipe is not the original explicitly reviewed local source.");
        // Requires a ready review for this sample and reference, the same condition Prepare
        // enforced.
        p.Reference.Review.Validate(sample, p.Reference, requireReady: true);
        // The context is recaptured from the snapshot sample and settings, and any difference in
        // its hash requires a new Prepare.
        if (ReferenceFactorTransfer.CaptureContext(sample, p.OriginalSnapshot.Settings, p.OriginalSnapshot.SampleName, ct).ContextSha256 != p.Context.ContextSha256)
            throw new InvalidDataException("TTMS source context changed; prepare again.");
        var extraction = p.Calibration.ReferenceExtractions!.Single(); extraction.Validate(); ReferenceFactorTransfer.SelectionProtocol(extraction);
        // The extraction must use the stored specification and the context's experiments.
        // Temperature must agree to a relative 1e-12.
        if (ScientificReliability.Hash(extraction.Spec) != ScientificReliability.Hash(p.Reference.Extraction)
            || !extraction.Experiments.SequenceEqual(p.Context.ExperimentNumbers) || Math.Abs(p.Calibration.Temperature.SampleK / p.Context.MeanTemperatureK - 1) > 1e-12)
            throw new InvalidDataException("The accepted evidence is not the local TTMS definition/temperature of this source.");
        // The factor is the expected diffusion coefficient for the known radius divided by the
        // measured one; for example, expected 4e-10 and measured 5e-10 give 0.8, inside the
        // allowed 0.5 to 2.
        double expectedFactor = NativeScience.DRadius(p.Reference.KnownRadiusAngstrom, p.Context.MeanTemperatureK) / extraction.MeasuredD;
        // This is a 95% interval from the relative standard error: with factor 0.8, measured D
        // 5e-10 and standard error 1e-11, the CI is 1.96 × 0.8 × 0.02 = 0.03136.
        double expectedCi = 1.96 * expectedFactor * extraction.DStandardError / extraction.MeasuredD;
        // The factor must match to a relative 1e-12. The CI tolerance is an absolute 1e-12 below 1
        // and relative above. The fit R² must reach the snapshot's MinimumReferenceRSquared.
        if (!double.IsFinite(expectedFactor) || expectedFactor is < .5 or > 2 || !double.IsFinite(expectedCi) || expectedCi < 0
            || Math.Abs(p.Calibration.ReferenceFactor / expectedFactor - 1) > 1e-12 || Math.Abs(p.Calibration.ReferenceCI - expectedCi) > 1e-12 * Math.Max(1,expectedCi)
            || extraction.R2 < p.OriginalSnapshot.Settings.MinimumReferenceRSquared)
            throw new InvalidDataException("The TTMS-only factor/uncertainty/acceptance differs from its local evidence.");
        // The context's input hashes are verified last, after all stored evidence has been
        // checked.
        SharedReferenceAttenuation.VerifyInputs(p.Context.InputHashes, ct);
    }
}
