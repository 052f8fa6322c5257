/*
 * Finds and verifies an archived run whose TTMS reference factor other ramps may reuse, writes
 * prepared transfer decisions into target configurations, and builds the calculation-review list
 * shown after preflight findings. LoadTransferSource cross-checks a run's snapshot, native state,
 * job and manifest against each other and the saved hashes, and returns a captured source.
 * ApplyReferenceFactorTransferDraftAsync turns a draft into decisions on a worker thread and
 * stores them in the targets. SetCalculationReviewFindings stores failures by sample id and a
 * SHA-256 context key, RefreshCalculationReviewItems rebuilds the visible items from them, and
 * ReviewCalculationIssueAsync navigates only while the editor state it captured is unchanged.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using ResinDrareDex.LocalAI;

namespace PelbeTor.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Returns null when the run is simply not a candidate, but throws InvalidDataException
        /// when it is a candidate whose archived pieces disagree, so callers see "no source" and
        /// "inconsistent source" differently. Every check reads from the run's output directory.
        /// The input verification near the end is awaited synchronously, so this call blocks its
        /// thread until that check finishes.
        /// </summary>
        private static ReferenceFactorTransferSource LoadTransferSource(Guid projectId, SampleConfiguration edited, RunRecord run, CancellationToken ct)
        {
            var dir = run.OutputDirectory;
            var snapshotPath = Path.Combine(dir, "project_snapshot.resinatonce.json");
            var nativePath = Path.Combine(dir, "native_results.json");
            // Both the project snapshot and the native results must exist. A run without either is
            // skipped rather than reported.
            if (!File.Exists(snapshotPath) || !File.Exists(nativePath)) return null;
            var sourceProject = JsonSerializer.Deserialize<AnalysisProject>(File.ReadAllText(snapshotPath), JsonDefaults.Options) ?? throw new InvalidDataException("Source snapshot unavailable.");
            // The snapshot must belong to the same project, the same resin (by data root) and the
            // same process number as the edited configuration. Otherwise the run is not offered.
            if (sourceProject.ProjectId != projectId || !SameResin(sourceProject.Sample.DataRoot, edited.DataRoot) || sourceProject.Sample.ProcessNumber != edited.ProcessNumber) return null;
            // The native file is hashed before it is parsed. The same digest is checked again at
            // the end and recorded as the source artifact, so the returned source names the exact
            // bytes that were read.
            var nativeSha = FileSha(nativePath);
            var state = JsonSerializer.Deserialize<NativeRunState>(File.ReadAllText(nativePath), NativeAnalysisService.StateOptions)
                        ?? throw new InvalidDataException("Source native state unavailable.");
            // Only a run from the same revision that fitted its own primary factor qualifies. A
            // run that itself used a transferred factor returns null, so one transfer cannot feed
            // another.
            if (state.Job.RunId != run.RunId || state.Job.Settings.ReferenceCombinationMode != "primary" || state.Job.ReferenceFactorTransfer is not null) return null;
            // The pattern is satisfied when the extraction has either a manual selection or a
            // point selection. A null extraction or one with neither does not count.
            var matches = state.Job.References.Where(r => r.IsPrimary &&
                r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase) &&
                r.Extraction is { ManualSelection: not null } or { PointSelection: not null }).ToArray();
            // Both zero and several matching primary TTMS references give null. An ambiguous run
            // is never narrowed to one of them.
            if (matches.Length != 1) return null;
            var reference = matches[0];
            // SingleOrDefault throws if the snapshot holds more than one enabled primary reference
            // with this label. If it holds none, sourceRef is null and the check below throws.
            var sourceRef = sourceProject.Sample.References.SingleOrDefault(r =>
                r.Enabled && r.IsPrimary && r.Label.Equals(reference.Label, StringComparison.OrdinalIgnoreCase));
            // The snapshot reference must equal the calculated one field by field: extraction
            // hash, radius, ppm and spectrum index. Its review must exist and pass Validate
            // against the snapshot sample, or the candidate is rejected with an exception.
            if (sourceRef is null ||
                ScientificReliability.Hash(sourceRef.Extraction) != ScientificReliability.Hash(reference.Extraction) ||
                sourceRef.KnownRadiusAngstrom != reference.RadiusAngstrom ||
                sourceRef.Ppm != reference.Ppm || sourceRef.SpectrumIndex != reference.Index)
                throw new InvalidDataException("Source local reference definition differs from its calculated revision.");
            (sourceRef.Review ?? throw new InvalidDataException("Source identity/Rh was not confirmed."))
                .Validate(sourceProject.Sample, sourceRef, true);
            // The evidence is the archived extraction whose spec hashes equal to the reference's
            // extraction. A null evidence list or no match throws. More than one match makes
            // SingleOrDefault throw.
            var evidence = state.ReferenceExtractions?.SingleOrDefault(e =>
                ScientificReliability.Hash(e.Spec) == ScientificReliability.Hash(reference.Extraction)) ??
                throw new InvalidDataException("Source accepted extraction evidence unavailable.");
            // Evaluated against the evidence before any further file work. The value it returns is
            // not kept.
            ReferenceFactorTransfer.SelectionProtocol(evidence);
            var jobPath = Path.Combine(dir, "job.json");
            var manifestPath = Path.Combine(dir, "input_manifest.json");
            // Both saved digests must be 64 characters long, the length of a hex SHA-256, before
            // the job and manifest files are re-hashed and compared with them.
            if (run.ConfigurationSha256.Length != 64 || run.InputManifestSha256.Length != 64 ||
                FileSha(jobPath) != run.ConfigurationSha256 || FileSha(manifestPath) != run.InputManifestSha256)
                throw new InvalidDataException("The source job/input manifest does not match its saved run hashes.");
            var job = JsonSerializer.Deserialize<AnalysisJob>(File.ReadAllText(jobPath), JsonDefaults.Options);
            if (job is null) throw new InvalidDataException("Source job unavailable.");
            // The archived job.json and the job embedded in the native state must hash
            // identically. This ties the result file to the configuration the run recorded.
            if (ScientificReliability.Hash(job) != ScientificReliability.Hash(state.Job))
                throw new InvalidDataException("Source native state and archived job differ.");
            var manifest = JsonSerializer.Deserialize<DatasetManifest>(File.ReadAllText(manifestPath), JsonDefaults.Options)
                           ?? throw new InvalidDataException("Source input manifest unavailable.");
            // Blocks on the asynchronous check that the inputs listed in the manifest are still
            // unchanged, honouring the cancellation token.
            AnalysisRunner.VerifyInputUnchangedAsync(job, manifest, ct).GetAwaiter().GetResult();
            // Identity and context come from the snapshot's sample and settings, not from the
            // edited configuration passed in. The captured source therefore describes the run as
            // it was calculated.
            var sourceIdentity = TransferSampleIdentity(sourceProject, sourceProject.Sample);
            var context = ReferenceFactorTransfer.CaptureContext(sourceProject.Sample,
                sourceProject.Settings, sourceIdentity, ct);
            // Compares the saved temperature with the recomputed mean as a ratio. For example,
            // 298.15 K against 298.15 K gives a deviation of 0. Any relative deviation above
            // 1e-12, about 3e-10 K at 298 K, throws.
            if (Math.Abs(state.Temperature.SampleK / context.MeanTemperatureK - 1) > 1e-12)
                throw new InvalidDataException("Source saved temperature is not its actual acquisition temperature.");
            // ExpectedD is derived from the reference radius and the saved sample temperature.
            // Identity evidence joins the review's confirmed identity and radius texts with " · ".
            // The artifact pairs the native path with the digest taken before parsing.
            var source = ReferenceFactorTransfer.CaptureSource(context, evidence, new ReferenceFactorSourceRequest
            {
                Label = "TTMS", RadiusAngstrom = reference.RadiusAngstrom,
                ExpectedD = NativeScience.DRadius(reference.RadiusAngstrom, state.Temperature.SampleK),
                ReferenceFactor = state.ReferenceFactor, ReferenceCI95 = state.ReferenceCI, ViscosityPaS = NativeScience.ReferenceViscosityPaS,
                IdentityEvidence = sourceRef.Review.ConfirmedIdentityAndConditions + " · " + sourceRef.Review.RadiusEvidence,
                SourceRevisionId = run.RunId,
                SourceArtifact = new ReferenceInputHash(nativePath, nativeSha),
                Actor = "ResinDrareDex saved local-reference review"
            }, true, ct);
            // All three files are re-hashed after the work above. A change while verifying throws,
            // so a returned source always matches the bytes that were checked.
            if (FileSha(nativePath) != nativeSha || FileSha(jobPath) != run.ConfigurationSha256 ||
                FileSha(manifestPath) != run.InputManifestSha256)
                throw new InvalidDataException("Source result/job/manifest changed during verification; no transfer source is offered.");
            return source;
        }
        /// <summary>
        /// Builds a multi-line summary for display. It shows the experiment range, the TTMS centre,
        /// the measured D, R², and N as selected rows over total experiments. It says whether the
        /// selection is manual or automatic (by whether ManualSelection is null), then the factor,
        /// temperature and radius. It ends with a caution, the source revision id in "N" format (32
        /// hex digits, no hyphens) and the artifact digest. Numbers use UiText.Culture, and each
        /// text is a Spanish/English pair chosen by ReferenceText.Pick.
        /// </summary>
        private static string DescribeTransferSource(ReferenceFactorTransferSource source) =>
            $"{ReferenceText.Pick("FUENTE LOCAL ARCHIVADA · ", "ARCHIVED LOCAL SOURCE · ")}exp. {TransferRange(source.Context)} · TTMS δ={source.Evidence.Spec.CenterPpm.ToString("0.0000", UiText.Culture)} ppm\n" +
            $"D={source.Evidence.MeasuredD.ToString("G9", UiText.Culture)} ×10⁻⁹ m²/s · R²={source.Evidence.R2.ToString("0.000000", UiText.Culture)} · N={ReferenceFactorTransfer.SelectedRows(source.Evidence)}/{source.Evidence.Experiments.Length}\n" +
            $"{(source.Evidence.ManualSelection is null ? ReferenceText.Pick("Selección automática aceptada archivada", "Archived accepted automatic selection") : ReferenceText.Pick("Selección manual confirmada", "Confirmed manual selection"))}" +
            $"\nfRef=fTTMS={source.ReferenceFactor.ToString("G9", UiText.Culture)} · T={source.Context.MeanTemperatureK.ToString("0.000", UiText.Culture)} K · Rh={source.RadiusAngstrom.ToString("0.###", UiText.Culture)} Å\n" +
            $"{ReferenceText.Pick("La precisión condicional del ajuste fuente no cuantifica la incertidumbre de transferir. La máscara NO se copia.\nRevisión fuente: ", "Conditional source-fit precision does not quantify transfer uncertainty. The mask is NOT copied.\nSource revision: ")}{source.SourceRevisionId:N}\nSHA256 {source.SourceSha256}";
        /// <summary>
        /// Returns false without any change while busy. PreparedProjectChecked runs both before the
        /// background step and after it, so decisions are written only if the prepared project
        /// still passes after the await. Cancellation and validation exceptions are not caught here
        /// and reach the caller. The finally block always clears IsBusy and disposes the per-call
        /// token source.
        /// </summary>
        public async Task<bool> ApplyReferenceFactorTransferDraftAsync(ResinReferenceFactorTransferPreparation prepared, ReferenceFactorTransferDraft draft)
        {
            if (IsBusy) return false;
            PreparedProjectChecked(prepared, draft);
            _runCancellation = new CancellationTokenSource();
            var ct = _runCancellation.Token;
            IsBusy = true;
            try
            {
                // The decisions are computed on a thread-pool thread. The token is checked both
                // inside the task and again after it completes.
                var decisions = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return ReferenceFactorTransfer.PrepareDecisions(draft.Targets, draft.Source, draft.SelectionText, ct);
                }, ct);
                ct.ThrowIfCancellationRequested();
                PreparedProjectChecked(prepared, draft);
                foreach (var d in decisions)
                {
                    // Each decision finds its target through the target's context digest, and the
                    // third tuple element is ignored. When batch is null, only the configuration
                    // receives the decision and no batch row status is refreshed.
                    var (batch, cfg, _) = prepared.Targets[d.Target.ContextSha256];
                    cfg.ReferenceFactorTransfer = d;
                    if (batch is not null)
                    {
                        batch.Status = ReferenceText.Pick("fTTMS transferido preparado · sin calcular", "Transferred fTTMS prepared · not calculated");
                        batch.RefreshPreparation();
                    }
                    // One audit entry per decision, carrying its digest and its localized
                    // description.
                    AddAuditFeed("reference.factor-transfer.prepared", $"{d.DecisionSha256}; {ReferenceFactorTransfer.Describe(d, UiText.Language)}");
                }
                // Only the stored configuration changes here. The follow-up notifications mark the
                // ramp context and recovery state dirty so the next save and calculation pick up
                // the decision.
                NotifyExplicitScientificConfigurationChange("Permiso selectivo de reutilización fTTMS preparado. Sólo afecta al próximo cálculo; resultados anteriores intactos.",
                    "Selective fTTMS reuse permission prepared. It affects the next calculation only; earlier results are unchanged.");
                NotifyRampContext(); MarkRecoveryDirty();
                StatusText = ReferenceText.Pick("Permiso fTTMS preparado · sin recalcular", "fTTMS permission prepared · not recalculated");
                StatusDetail = ReferenceText.Pick($"{decisions.Length} destino(s) explícito(s). Guarde el proyecto y calcule después para crear revisiones nuevas. No se ha ajustado TTMS local en esos destinos.",
                    $"{decisions.Length} explicit destination(s). Save the project and calculate afterwards to create new revisions. No local TTMS fit was made in those destinations.");
                return true;
            }
            finally { IsBusy = false; _runCancellation?.Dispose(); _runCancellation = null; }
        }
        public string ReferenceFactorTransferNotice
        {
            get
            {
                // Empty when the current sample has no transfer decision. Otherwise the
                // description, a retained-permission note and any local reference findings are
                // joined line by line.
                var d = _project.Sample.ReferenceFactorTransfer;
                return d is null ? "" :
                    ReferenceFactorTransfer.Describe(d, UiText.Language) +
                    ReferenceText.Pick("\nPermiso guardado para el próximo cálculo; no cambia el resultado archivado mostrado.",
                        "\nPermission retained for the next calculation; the displayed archived result is unchanged.") +
                    (_project.Sample.ReferenceAssignmentErrors.Count == 0 ? "" :
                        ReferenceText.Pick("\nAvisos de referencia LOCAL conservados, sin aceptación local ni copia de máscara:\n",
                            "\nLOCAL-reference findings retained, without local acceptance or mask copying:\n") +
                        string.Join("\n", _project.Sample.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
            }
        }
        public void RemoveReferenceFactorTransfer()
        {
            // Does nothing while busy or when no transfer is set.
            if (IsBusy || _project.Sample.ReferenceFactorTransfer is null) return;
            // The digest is read before the decision is cleared so that the audit entry can still
            // name the removed decision.
            var sha = _project.Sample.ReferenceFactorTransfer.DecisionSha256;
            _project.Sample.ReferenceFactorTransfer = null;
            MarkRecoveryDirty(); NotifyRampContext();
            AddAuditFeed("reference.factor-transfer.removed", RampIdentity + "; " + sha + "; future configuration only");
            StatusText = ReferenceText.Pick("Permiso transferido retirado · resultados intactos", "Transfer permission removed · results unchanged");
        }
        public event EventHandler? CalculationReviewRequested;
        public bool HasCalculationReviewItems => CalculationReviewItems.Count > 0;
        public string CalculationReviewSummary
        {
            get
            {
                // With no batch, the single edited ramp counts as one. Otherwise only enabled rows
                // count. For example, 5 enabled with 2 batch-selected items gives "2 with
                // findings" and "3 without these findings". The subtraction is floored at 0.
                var total = BatchSamples.Count == 0 ? 1 : BatchSamples.Count(s => s.Enabled);
                var flagged = CalculationReviewItems.Count(item => item.IsBatchSelected);
                var cleanAmongSelected = Math.Max(0, total - flagged);
                var summary = ReferenceText.Pick(
                    $"{total} rampas marcadas · {flagged} con avisos · {cleanAmongSelected} sin estos avisos. No equivale a validación completa. Ninguna se excluye ni se calcula automáticamente.",
                    $"{total} ramps selected · {flagged} with findings · {cleanAmongSelected} without these findings. This is not full validation. None is excluded or calculated automatically.");
                // Items for ramps not selected for the batch are counted apart and appended as an
                // extra sentence only when there is at least one.
                var individual = CalculationReviewItems.Count(item => !item.IsBatchSelected);
                return individual == 0 ? summary :
                    summary + ReferenceText.Pick($" Además: {individual} rampa(s) individual(es) revisadas, no marcadas para el lote.",
                        $" Also: {individual} individually checked ramp(s), not selected for the batch.");
            }
        }
        public string CalculationReviewInstructions => ReferenceText.Pick(
            "Abra la rampa: puede revisar el ajuste local, abrir «Reutilizar fTTMS» con fuente archivada compatible o elegir explícitamente destinos sin patrón. Ninguna alternativa se aplica automáticamente. Una propuesta diagnóstica no es una fuente archivada. Vuelva a comprobar el lote completo antes de invertir.",
            "Open the ramp: review its local fit, open 'Reuse fTTMS' with a compatible archived source, or explicitly choose no-standard destinations. No alternative applies automatically. A diagnostic proposal is not an archived source. Recheck the complete batch before inversion.");
        /// <summary>
        /// Rebuilds the list from scratch. Enabled batch rows are always considered. A disabled row
        /// is included only while a saved finding's context key still equals its current
        /// configuration key. Current errors take priority, and a saved preflight reason is shown
        /// only when the ramp has no current error and its context is unchanged.
        /// </summary>
        public void RefreshCalculationReviewItems()
        {
            EnsureCalculationReviewProject();
            // A null context key never matches, so a saved finding whose configuration could not
            // be serialized cannot bring a disabled row back.
            var targets = BatchSamples.Where(s => s.Enabled || (_lastCalculationReview.TryGetValue(s.Id, out var saved) &&
                saved.ContextKey is not null && saved.ContextKey == CalculationReviewContextKey(s.Configuration))).ToArray();
            CalculationReviewItems.Clear();
            foreach (var sample in targets)
            {
                var config = sample.Configuration;
                var messages = new List<string>();
                if (config.SelectionMappingError.Length > 0) messages.Add(config.SelectionMappingError);
                // The prefix depends on whether a transfer decision or a no-internal-reference
                // decision already exists. That choice separates "choose an alternative" from
                // "alternative will be checked before calculation".
                if (config.ReferenceAssignmentErrors.Count > 0)
                    messages.Add(ReferenceText.Pick(
                        (config.ReferenceFactorTransfer is not null || config.NoInternalReferenceDecision is not null) ? "Diagnósticos locales conservados; la decisión alternativa se verifica antes de calcular: " : "Referencias locales pendientes; elija una alternativa explícita: ",
                        (config.ReferenceFactorTransfer is not null || config.NoInternalReferenceDecision is not null) ? "Local diagnostics retained; the alternative decision is checked before calculation: " : "Local references pending; choose an explicit alternative: ") +
                        string.Join("\n", config.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
                if (messages.Count == 0 && _lastCalculationReview.TryGetValue(sample.Id, out var saved) &&
                    saved.ContextKey is not null && saved.ContextKey == CalculationReviewContextKey(config))
                    messages.Add(ReferenceText.Pick("Última comprobación: ", "Last preflight: ") + saved.Reason);
                // An item is a reference request whenever reference assignment errors exist.
                // ReviewCalculationIssueAsync uses that flag to choose the page it opens.
                if (messages.Count > 0)
                    CalculationReviewItems.Add(new CalculationReviewItem(sample.Id, sample.Display +
                            (sample.Enabled ? "" : ReferenceText.Pick(" · Rampa individual · no marcada para el lote", " · Individual ramp · not selected for batch")),
                        string.Join("\n", messages), config.ReferenceAssignmentErrors.Count > 0) { IsBatchSelected = sample.Enabled });
            }
            // Never show an unrelated historical review below the current
            // edited/unsaved batch.
            if (targets.Length == 0 && BatchSamples.Count == 0)
            {
                // Single-ramp mode. Current errors of the edited sample come first. Saved findings
                // for targets no longer in the batch are shown only when their context key equals
                // the edited sample's key.
                var sample = _project.Sample;
                var messages = new List<string>();
                if (sample.SelectionMappingError.Length > 0) messages.Add(sample.SelectionMappingError);
                if (sample.ReferenceAssignmentErrors.Count > 0)
                    messages.Add(string.Join("\n", sample.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
                if (messages.Count > 0) CalculationReviewItems.Add(new CalculationReviewItem(null, RampIdentity, string.Join("\n", messages),
                    sample.ReferenceAssignmentErrors.Count > 0));
                else
                    foreach (var f in _lastCalculationReview.Values.Where(v => !BatchSamples.Contains(v.Target) &&
                        v.ContextKey is not null && v.ContextKey == CalculationReviewContextKey(sample)))
                    CalculationReviewItems.Add(new CalculationReviewItem(null, f.Target.Display, ReferenceText.Pick("Última comprobación: ", "Last preflight: ") + f.Reason, false));
            }
            // The summary, instructions and presence flag are computed from
            // CalculationReviewItems, so bindings are told to re-read them after every rebuild.
            foreach (var p in new[] { nameof(HasCalculationReviewItems), nameof(CalculationReviewSummary), nameof(CalculationReviewInstructions) }) OnPropertyChanged(p);
        }
        /// <summary>
        /// Replaces all earlier findings rather than merging with them. The review request event is
        /// raised only when at least one finding remains.
        /// </summary>
        private void SetCalculationReviewFindings(IEnumerable<(BatchSample sample, string reason)> failures)
        {
            EnsureCalculationReviewProject();
            _lastCalculationReview.Clear();
            foreach (var (planned, reason) in failures)
            {
                // The key is taken from the planned configuration, so the finding stays valid only
                // while that configuration and the project settings serialize the same way.
                var contextKey = CalculationReviewContextKey(planned.Configuration);
                var current = ResolveCalculationReviewTarget(planned, contextKey);
                // When the finding moves to a rebuilt row, the planned row's status is copied onto
                // it so the visible explanation follows the finding.
                if (current != planned) current.Status = planned.Status;
                _lastCalculationReview[current.Id] = new CalculationReviewFinding(current, reason, contextKey);
            }
            RefreshCalculationReviewItems();
            if (_lastCalculationReview.Count > 0) CalculationReviewRequested?.Invoke(this, EventArgs.Empty);
        }
        public async Task ReviewCalculationIssueAsync(CalculationReviewItem item)
        {
            // A second navigation request while one is still awaiting activation is dropped, as is
            // any request while busy.
            if (IsBusy || _calculationReviewNavigationInFlight) return;
            _calculationReviewNavigationInFlight = true;
            try
            {
                var expectedProject = _project;
                var expectedSelected = _selectedBatchSample;
                var expectedSample = _project.Sample;
                var expectedEditorContext = CalculationReviewContextKey(expectedSample);
                // A null key means the editor sample cannot be serialized, so it cannot later be
                // compared. Navigation stops there.
                if (expectedEditorContext is null) return;
                // Diagnosis must be non-destructive: if the user has any
                // unsaved configuration change, keep the entire ramp exactly
                // as-is instead of selecting another ramp as a side-effect.
                var expectedSettings = JsonSerializer.Serialize(_project.Settings, JsonDefaults.Options);
                // Snapshots of peaks and references are compared with SequenceEqual later, so any
                // edit to those collections during activation cancels the navigation.
                var expectedPeaks = Peaks.ToArray();
                var expectedReferences = References.ToArray();
                if (item.TargetId is { } id)
                {
                    var target = BatchSamples.SingleOrDefault(s => s.Id == id);
                    if (target is null) return;
                    var targetConfiguration = target.Configuration;
                    var expectedTargetContext = CalculationReviewContextKey(targetConfiguration);
                    // Re-checked both before activation and by ActivateSampleCheckedAsync. It
                    // requires the same project, selection, editor sample, peaks and references,
                    // and an unchanged target configuration key.
                    bool stillAsExpected() => !IsBusy &&
                        ReferenceEquals(_project, expectedProject) && ReferenceEquals(_selectedBatchSample, expectedSelected) &&
                        ReferenceEquals(_project.Sample, expectedSample) &&
                        CalculationReviewContextKey(_project.Sample) == expectedEditorContext &&
                        Peaks.SequenceEqual(expectedPeaks) && References.SequenceEqual(expectedReferences) &&
                        expectedTargetContext is not null && ReferenceEquals(target.Configuration, targetConfiguration) &&
                        CalculationReviewContextKey(targetConfiguration) == expectedTargetContext;
                    if (!stillAsExpected()) return;
                    if (!ReferenceEquals(target, SelectedBatchSample) && !await ActivateSampleCheckedAsync(target, stillAsExpected)) return;
                    // After activation the target must be the selected row and its configuration
                    // the editor sample, with project settings serializing exactly as they did
                    // before.
                    if (IsBusy || !ReferenceEquals(_project, expectedProject) || !ReferenceEquals(_selectedBatchSample, target)
                        || !ReferenceEquals(_project.Sample, targetConfiguration)
                        || JsonSerializer.Serialize(_project.Settings, JsonDefaults.Options) != expectedSettings) return;
                }
                else
                {
                    if (IsBusy || !ReferenceEquals(_project, expectedProject) || !ReferenceEquals(_project.Sample, expectedSample))
                        return;
                }
                // Reference requests open page 2 and every other finding opens page 0. Nothing is
                // recalculated.
                CurrentPageIndex = item.IsReferenceRequest ? 2 : 0;
                StatusText = ReferenceText.Pick("Rampa abierta para revisión · sin recalcular", "Ramp opened for review · not recalculated");
                StatusDetail = item.Identity + "\n" + item.Reason;
                RefreshCalculationReviewItems();
            }
            finally { _calculationReviewNavigationInFlight = false; }
        }
        private void EnsureCalculationReviewProject()
        {
            // Findings belong to one project instance. Switching projects discards them, so stale
            // ramps are never listed against another project.
            if (ReferenceEquals(_calculationReviewProject, _project)) return;
            _lastCalculationReview.Clear();
            _calculationReviewProject = _project;
        }
        private BatchSample ResolveCalculationReviewTarget(BatchSample planned, string contextKey)
        {
            // Two rows are comparable when they share the same configuration object, or when they
            // have equal evidence digests and equal context keys.
            bool comparable(BatchSample sample) => ReferenceEquals(sample.Configuration, planned.Configuration) ||
                (string.Equals(sample.Configuration.EvidenceSha256, planned.Configuration.EvidenceSha256, StringComparison.Ordinal) &&
                 string.Equals(CalculationReviewContextKey(sample.Configuration), contextKey, StringComparison.Ordinal));
            // A rebuild creates a new target identity for the same ramp.
            // Accept only the unique same-identity and same-content target;
            // ambiguous duplicates keep the old planned target and its visible
            // retargeting explanation as safe fallback.
            if (BatchSamples.FirstOrDefault(sample => ReferenceEquals(sample, planned)) is { } match) return match;
            if (_selectedBatchSample is { } selected && BatchSamples.Contains(selected) && comparable(selected)) return selected;
            var contentMatches = BatchSamples.Where(comparable).Take(2).ToArray();
            return contentMatches.Length == 1 ? contentMatches[0] : planned;
        }
        private string? CalculationReviewContextKey(SampleConfiguration sample)
        {
            try
            {
                // Hashes the sample together with the project settings. The same configuration
                // therefore gets a different key after a settings change. Convert.ToHexString
                // yields 64 uppercase hex characters.
                var settingsJson = JsonSerializer.Serialize(new { sample, _project.Settings }, JsonDefaults.Options);
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(settingsJson)));
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                // A configuration that cannot be serialized is never offered as
                // an identity match; each caller fails closed on null.
                return null;
            }
        }
    }
}
