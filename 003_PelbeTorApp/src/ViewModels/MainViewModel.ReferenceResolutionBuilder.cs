/*
 * Builds a read-only preview of how each target ramp's TTMS reference factor could be resolved,
 * without changing the targets. It first gathers archived transfer sources from registered roots
 * and from per-run artifacts. Then, for each target, it clones the template, evaluates the ramp's
 * own reference setup on a throwaway job, may assess proposed reference windows, and sorts
 * archived sources against a captured context. Each target yields one row with a result code,
 * findings text and a diffusion diagnostic. Finally, rows sharing a sample root and process number
 * are cross-linked to their actionable siblings. Any failure other than cancellation or
 * out-of-memory becomes a finding instead of aborting the review.
 */
using System.Buffers.Binary;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds the non-mutating GUI preview.
    /// </summary>
    private ResinReferenceResolutionReview BuildResinReferenceResolutionReview(
        IReadOnlyList<BatchSample> targets,
        AnalysisProject? sourceOwner,
        RunRecord[] runs,
        Guid ownerId,
        AnalysisProject template,
        HashSet<Guid> ids,
        string stamp,
        CancellationToken ct)
    {
        // Sources from every target share one pool. Archive failures go into globalArchiveErrors,
        // which is later copied into every row, so one unreadable archive is reported for all
        // targets.
        var archiveSources = new List<ReferenceFactorTransferSource>();
        var globalArchiveErrors = new List<string>();
        // Configurations are reduced to one per reference root/process key, so targets sharing a
        // root query the registered archive only once.
        foreach (var config in targets.Select(t => t.Configuration)
            .DistinctBy(ReferenceResolutionWorkspace.ReferenceRootProcessKey))
        {
            archiveSources.AddRange(LoadRegisteredTtmsSources(sourceOwner, config, ct, globalArchiveErrors));
        }
        // Runs are probed against each distinct root/process configuration in turn. The first
        // configuration that yields a source ends the probing for that run.
        foreach (var run in runs)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var config in targets.Select(t => t.Configuration)
                .DistinctBy(ReferenceResolutionWorkspace.ReferenceRootProcessKey))
            {
                try
                {
                    var source = LoadTransferSource(ownerId, config, run, ct);
                    if (source != null)
                    {
                        archiveSources.Add(source);
                        break; // Artifact identity alone may serve many exact config fingerprints in one root;
                               // deduplicate below by the source identity, not by this loop.
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException && ex is not OutOfMemoryException)
                {
                    // The run id is written in "N" format (32 hex digits, no hyphens) to tie the
                    // error to its run. The loop then moves on to the next configuration for the
                    // same run.
                    globalArchiveErrors.Add(run.RunId.ToString("N") + ": " + ex.Message);
                }
            }
        }

        var rows = new List<ResinReferenceResolutionRow>();
        foreach (var target in targets)
        {
            ct.ThrowIfCancellationRequested();
            // The template and the target configuration are both cloned, so the fitting below
            // cannot write back into the caller's objects; this is what keeps the preview
            // non-mutating.
            var project = AnalysisRunner.Clone(template);
            // Open/evaluate the ramp's own saved configuration.
            project.Sample = AnalysisRunner.Clone(target.Configuration);
            project.SampleName = target.Name;
            project.Name = string.IsNullOrWhiteSpace(target.ProjectName) ? template.Name : target.ProjectName;
            var sample = project.Sample;
            var findings = new List<string>();
            // This default survives only if nothing below succeeds. A Compute failure leaves it as
            // "local-requires-review".
            string result = "local-requires-review";
            // Distinct collapses repeated messages, for example the same archive failing for
            // several runs.
            if (globalArchiveErrors.Count > 0)
                findings.Add(ReferenceText.Pick("Archivos no ofrecidos como fuente (motivos conservados):\n", "Archives not offered as sources (findings retained):\n") +
                              string.Join("\n", globalArchiveErrors.Distinct()));
            bool localOk = false;

            // Capture the target before fitting.
            ReferenceFactorTransferContext? context = null;
            // A failed capture leaves context null. That empties all three source lists further
            // down, so an uncapturable target can never match an archived source.
            try { context = ReferenceFactorTransfer.CaptureContext(sample, project.Settings, target.Name, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { findings.Add(ex.Message); }

            NativeRunState? cached = null;
            bool localNeedsReview = false;
            try
            {
                // The local request is pending when assignment errors exist and neither a factor
                // transfer nor a no-internal-reference decision resolves them. Throwing here skips
                // Compute, so localOk stays false.
                if (sample.ReferenceAssignmentErrors.Count > 0
                    && sample.ReferenceFactorTransfer == null
                    && sample.NoInternalReferenceDecision == null)
                {
                    throw new InvalidOperationException(ReferenceText.Pick(
                        "La solicitud local sigue pendiente; elija una alternativa explícita.",
                        "The local request is still pending; choose an explicit alternative."));
                }
                sample.NoInternalReferenceDecision?.Validate(sample, target.Name);
                // The job gets an empty output directory because its result is only used as the
                // cached native state for the diffusion diagnostic.
                var ephemeral = AnalysisRunner.CreateJob(project, new RunRecord { OutputDirectory = "" });
                cached = new NativeAnalysisService().Compute(project, ephemeral, null, ct);
                localOk = true;
                // Precedence: a transfer wins, then a missing accepted reference, then an accepted
                // local fit. For example, no transfer, no accepted reference and no decision gives
                // "reference-free-legacy".
                result = sample.ReferenceFactorTransfer != null
                    ? "transfer-prepared"
                    : !sample.References.Any(r => r.Review.Accepted)
                        ? (sample.NoInternalReferenceDecision == null ? "reference-free-legacy" : "reference-free")
                        : "local-fit-ready";
                findings.Add(sample.ReferenceFactorTransfer != null
                    ? ReferenceFactorTransfer.Describe(sample.ReferenceFactorTransfer, UiText.Language)
                    : !sample.References.Any(r => r.Review.Accepted)
                        ? ReferenceText.Pick(
                            "fRef=1; temperatura propia sin cambios. No se afirma ajuste TTMS local.",
                            "fRef=1; own temperature unchanged. No local TTMS fit is claimed.")
                        : ReferenceText.Pick(
                            "Comprobación de calibración local sin inversión ni resultado nuevo.",
                            "Local calibration checked without inversion or a new result."));
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                findings.Add(ex.Message);
            }

            // TTMS is requested for this sample if any target with the same resin root and process
            // number lists a TTMS reference or a TTMS assignment error, matched
            // case-insensitively. This includes the target itself.
            bool localRequested = targets.Any(t => SameResin(t.Configuration.DataRoot, sample.DataRoot)
                && t.Configuration.ProcessNumber == sample.ProcessNumber
                && (t.Configuration.References.Any(r => r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase))
                    || t.Configuration.ReferenceAssignmentErrors.Keys.Any(k => k.Equals("TTMS", StringComparison.OrdinalIgnoreCase))));
            // The proposal path runs when local evaluation failed, or when TTMS was requested but
            // no transfer, decision or accepted reference answers it.
            if (!localOk || ((localRequested
                && sample.ReferenceFactorTransfer == null
                && sample.NoInternalReferenceDecision == null
                && !sample.References.Any(r => r.Review.Accepted))))
            {
                var accepted = sample.References.Where(r => r.Review.Accepted)
                    .Select(r => r.Review.Evidence).ToArray();
                // The candidate scan is a fallback only. It runs when no accepted evidence exists,
                // and only certain candidates are kept, one per distinct centre ppm.
                if (accepted.Length == 0 && localRequested)
                {
                    // Explicit TTMS evidence outranks an alternative own-candidate scan.
                    try
                    {
                        accepted = PelbeTor.Core.InternalReferenceRecognition.Scan(sample, null, project.Settings.CustomCalibration)
                            .Candidates.Where(c => c.Certain)
                            .Select(c => c.Evidence).DistinctBy(w => w.CenterPpm).ToArray();
                        if (accepted.Length > 0)
                            findings.Add(ReferenceText.Pick(
                                "Ventanas candidatas propias examinadas sólo como diagnóstico; ninguna se asigna por intensidad ni R².",
                                "Own candidate windows examined as diagnosis only; none is assigned by intensity or R²."));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        findings.Add(ex.Message);
                    }
                }
                // Each evidence window is inspected and assessed independently, so one failing
                // window adds its message and the rest are still reviewed.
                foreach (var evidence in accepted)
                {
                    try
                    {
                        var data = ReferencePointReviewPreparation.Inspect(sample, project.Settings, evidence, ct);
                        var seed = ReferenceManualPointSelection.Propose(data, ct);
                        // Only the experiments whose index the proposed seed marks as used are
                        // passed to the assessment. Select((u, i)) pairs each flag with its index
                        // for that lookup.
                        var review = ReferenceManualPointSelection.Assess(
                            data, seed.Used.Select((u, i) => (u, i)).Where(p => p.u).Select(p => data.Experiments[p.i]).ToArray(), "", ct);
                        // An accepted assessment sets the result and the review flag. A later
                        // non-accepted window does not reset them.
                        if (review.Accepted) { result = "admissible-proposal-needs-confirmation"; localNeedsReview = true; }
                        findings.Add("δ=" + evidence.CenterPpm.ToString("0.0000", UiText.Culture) + " ppm\n" + review.Describe(UiText.Language));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        findings.Add(ex.Message);
                    }
                }
            }
            if (sample.ReferenceAssignmentErrors.Count > 0)
                findings.Add(ReferenceText.Pick("Diagnósticos LOCALES conservados (no equivalen a aceptación local):\n", "LOCAL diagnostics retained (not local acceptance):\n") +
                              string.Join("\n", sample.ReferenceAssignmentErrors.Select(x => x.Key + ": " + x.Value)));
            // Compatible sources pass CheckTarget with no blockers against this target's context.
            var sourcesForContext = context == null ? Array.Empty<ReferenceFactorTransferSource>() :
                archiveSources.Where(s => ReferenceFactorTransfer.CheckTarget(s, context).Compatible).ToArray();
            // This list keeps sources that would be compatible except that the target has active
            // local references. It needs at least one blocker, and every blocker must be exactly
            // that one.
            var sourcesExceptActiveReferences = context == null ? Array.Empty<ReferenceFactorTransferSource>()
                : archiveSources.Where(s => ReferenceFactorTransfer.CheckTarget(s, context).Blockers.Length > 0
                    && ReferenceFactorTransfer.CheckTarget(s, context).Blockers.All(b => b == "target-has-active-local-references")).ToArray();
            // Same-context sources share the exact context hash, whether or not CheckTarget
            // accepts them.
            var sourcesForSameContext = context == null ? Array.Empty<ReferenceFactorTransferSource>()
                : archiveSources.Where(s => s.Context.ContextSha256 == context.ContextSha256).ToArray();
            bool hasSameContext = sourcesForSameContext.Length > 0;
            // An archived source for the identical context replaces every earlier result code,
            // including an admissible proposal, provided the local evaluation succeeded.
            if (hasSameContext && localOk) result = "source-archived";
            else if (localOk && result == "local-fit-ready")
            {
                // A local fit is NOT a sample-independent archived source.
                // It remains preparation. Only "Confirmar y archivar" may
                // promote it through a separate identity-verified command.
                result = "local-fit-ready-needs-archive";
                localNeedsReview = true;
                findings.Add(ReferenceText.Pick(
                    "Este ajuste local comprobado todavía no es una fuente archivada verificable. Use «Confirmar y archivar TTMS de esta rampa»: sólo ajusta/archiva la referencia, sin ILT ni mapas y sin cambiar la receta de inversión.",
                    "This checked local fit is not yet a verifiable archived source. Use 'Confirm and archive this ramp's TTMS': it fits/archives the reference only, without ILT or maps or an inversion-recipe change."));
            }

            // Provided older/incomplete sources remain findings with
            // explicit reasons; they cannot be hidden among the compatible
            // choices or weaken the local evidence checks above.
            foreach (var s in sourcesForSameContext.Concat(sourcesForContext).Concat(sourcesExceptActiveReferences).DistinctBy(s => s.SourceId))
                findings.Add(DescribeTransferSource(s));
            // Only one guidance message is added. Compatible sources come first, then sources
            // blocked only by local references, then the note that nothing was verified (only when
            // local evaluation failed).
            if (sourcesForContext.Length > 0)
            {
                findings.Add(ReferenceText.Pick(
                    $"{sourcesForContext.Length} fuente(s) archivada(s) compatible(s). Abra «Reutilizar fTTMS»; no se selecciona ni se aplica ninguna automáticamente.",
                    $"{sourcesForContext.Length} compatible archived source(s). Open 'Reuse fTTMS'; none is selected or applied automatically."));
            }
            else if (sourcesExceptActiveReferences.Length > 0)
            {
                findings.Add(ReferenceText.Pick(
                    "Hay fuente archivada verificable, pero este destino conserva referencias locales activas. Desactívelas explícitamente en esta rampa antes de abrir el permiso; no se desactivan, sustituyen ni aceptan automáticamente.",
                    "A verifiable archived source exists, but this destination retains active local references. Explicitly disable them in this ramp before opening permission; none is disabled, replaced or accepted automatically."));
            }
            else if (!localOk && !hasSameContext)
            {
                findings.Add(ReferenceText.Pick(
                    "No se ha verificado una fuente archivada para esta muestra/carpeta/procesado. Un factor guardado en otra carpeta no se sustituye ni se normaliza a ésta.",
                    "No archived source was verified for this exact sample/root/processing. A factor saved in another folder is neither substituted nor normalized to this one."));
            }

            string d;
            // On failure d carries the error text into the row's diffusion column. It is also
            // escalated into findings only when a linear support proposal is configured.
            try { d = DescribeSampleDiffusion(project, context, cached, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                d = ReferenceText.Pick("Diagnóstico D independiente no disponible: ", "Independent D diagnostic unavailable: ") + ex.Message;
                // Never hide a diagnostic failure when a support proposal is present.
                if (project.Settings.SupportPolicy?.LinearProposal != null)
                {
                    localOk = false;
                    result = "support-requires-review";
                    findings.Add(d);
                }
            }
            if (context != null)
            {
                // Input hash verification runs last, so a mismatch overrides any earlier result,
                // even "source-archived", with "local-requires-review".
                try { SharedReferenceAttenuation.VerifyInputs(context.InputHashes, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    localOk = false;
                    result = "local-requires-review";
                    findings.Add(ex.Message);
                }
            }
            // The identity is passed only for targets in ids, otherwise null. ArchivedSources
            // counts the compatible sources only, and a missing context gives an empty hash.
            rows.Add(new ResinReferenceResolutionRow(
                ids.Contains(target.Id) ? target.Id : null,
                target.Display, result, localOk, string.Join("\n", findings), d, sourcesForContext.Length,
                context?.ContextSha256 ?? "", sample.DataRoot, sample.ProcessNumber, localNeedsReview));
        }
        // A successful review for N compatible tests in one folder/method/site
        // is still one candidate, but all N tests must be offered and then
        // explicitly resolved together. Do not let source-id deduplication
        // imply that one archived/LOCALLY reviewed source applies to all N.
        foreach (var shared in rows.GroupBy(r => (r.SampleRoot, r.ProcessNumber)))
        {
            // Rows count as actionable when they have a compatible archived source or an
            // admissible proposal. Their identities are listed for the other rows of the same
            // group.
            var actionable = shared.Where(r => r.ArchivedSources > 0 || r.HasAdmissibleProposal).Select(r => r.Identity).ToArray();
            if (actionable.Length == 0) continue;
            // The group's rows are copied with ToArray so that replacing entries in rows does not
            // disturb them. Each row is updated through a with-expression at the index IndexOf
            // finds.
            foreach (var row in shared.Where(r => r.ArchivedSources == 0 && !r.HasAdmissibleProposal).ToArray())
            {
                int i = rows.IndexOf(row);
                rows[i] = row with { Details = row.Details +
                    "\n" + ReferenceText.Pick(
                        "En esta misma muestra/procesado hay propuesta(s) revisable(s) en: ",
                        "This same sample/processing has reviewable proposal(s) in: ") + string.Join("; ", actionable) +
                    ReferenceText.Pick(
                        ". Abra «Confirmar y archivar TTMS»; confirme identidad/Rh y archive sólo la referencia, sin ILT ni mapas. Todavía NO es una fuente de factor.",
                        ". Open 'Confirm and archive TTMS'; confirm identity/Rh and archive the reference only, without ILT or maps. It is NOT a factor source yet.") };
            }
        }
        // ArchivedSourceCount counts distinct SourceIds across the whole pool, not per target. The
        // stamp is passed through unchanged.
        return new ResinReferenceResolutionReview
        {
            Rows = rows,
            ArchivedSourceCount = archiveSources.DistinctBy(s => s.SourceId).Count(),
            Stamp = stamp
        };
    }
}
