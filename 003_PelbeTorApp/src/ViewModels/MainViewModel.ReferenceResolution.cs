using System.IO;
using System.Text.Json;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns how many assignment-error keys were removed. Keys match the reference label without
    /// regard to case, so "A1" and "a1" are both cleared.
    /// </summary>
    public static int ClearValidatedReferenceRequest(SampleConfiguration sample, ReferenceSelection reference)
    {
        // The reference must be enabled and be the very instance held by this sample; an equal
        // copy is rejected. Review.Validate runs before anything is removed, so a failed
        // validation leaves the errors in place.
        if (!reference.Enabled || !sample.References.Any(r => ReferenceEquals(r, reference)))
            throw new InvalidOperationException(ReferenceText.Pick("La referencia revisada debe pertenecer a esta rampa y estar activa.", "The reviewed reference must belong to this ramp and be enabled."));
        (reference.Review ?? throw new InvalidOperationException(ReferenceText.Pick("Falta la revisión explícita de la referencia.", "An explicit reference review is required."))).Validate(sample, reference, true);
        // The keys are copied into an array before removal, so the dictionary is not changed while
        // it is being enumerated.
        string[] validated = sample.ReferenceAssignmentErrors.Keys.Where(k => k.Equals(reference.Label, StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (string key in validated) sample.ReferenceAssignmentErrors.Remove(key);
        return validated.Length;
    }

    private void NotifyExplicitReferenceResolved(ReferenceSelection reference)
    {
        SyncProjectCollections();
        if (!reference.Enabled)
        {
            NotifyRampContext();
            return;
        }
        // A local explicit review replaces any ramp-wide no-standard decision. The retired
        // decision's hash is written to the audit feed so the withdrawal can be traced.
        if (_project.Sample.NoInternalReferenceDecision is { } retired)
        {
            _project.Sample.NoInternalReferenceDecision = null;
            AddAuditFeed("reference.no-standard.replaced-by-explicit-local-review", retired.DecisionSha256);
        }
        int cleared = ClearValidatedReferenceRequest(_project.Sample, reference);
        // Drops the cached calculation review for the selected batch sample so it is rebuilt
        // against the resolved reference.
        if (_selectedBatchSample is not null) _lastCalculationReview.Remove(_selectedBatchSample.Id);
        if (cleared > 0) AddAuditFeed("reference.request.resolved", RampIdentity + "; " + reference.Label + ReferenceText.Pick("; solicitud resuelta mediante revisión explícita de esta rampa.", "; request resolved by this ramp's explicit review."));
        NotifyRampContext();
    }

    public event EventHandler? ReferenceResolutionRequested;
    public event EventHandler? NoInternalReferenceChoiceRequested;
    public bool HasReferenceResolution => ReferenceResolutionRows.Count > 0;
    /// <summary>
    /// A stored review whose stamp no longer matches shows a warning instead of its summary. With
    /// no review at all, the summary is an empty string.
    /// </summary>
    public string ReferenceResolutionSummary => _referenceResolution is { } review &&
        review.Stamp == ResolutionStamp() ? review.Summary : (_referenceResolution is null ? "" : ReferenceText.Pick("La última revisión pertenece a otra configuración. Vuelva a comprobar las rampas; no es permiso para calcular.", "The last review belongs to different settings. Recheck the ramps; it is not permission to calculate."));
    public ResinReferenceResolutionReview? LatestReferenceResolution => _referenceResolution;
    /// <summary>
    /// The review is current only if it is the same instance that was last published and its stamp
    /// still matches. A copy with an equal stamp does not count.
    /// </summary>
    public bool IsReferenceResolutionCurrent(ResinReferenceResolutionReview? review) =>
        review is not null && ReferenceEquals(review, _referenceResolution) && review.Stamp == ResolutionStamp();

    /// <summary>
    /// The stamp covers the transfer-editor settings plus each batch sample's Id, Enabled and
    /// ProjectName, in order. Toggling, renaming or reordering a sample makes earlier reviews and
    /// no-standard preparations stale.
    /// </summary>
    private string ResolutionStamp() => ScientificReliability.Hash(new { Settings = TransferEditorStamp(), Samples = BatchSamples.Select(r => new { r.Id, r.Enabled, r.ProjectName }).ToArray() });

    public async Task<ResinReferenceResolutionReview> PrepareReferenceResolutionAsync(bool selectedBatch = true)
    {
        if (IsBusy) throw new InvalidOperationException(ReferenceText.Pick("Espere a la operación actual.", "Wait for the current operation."));
        // The template takes references and peaks from the editor collections rather than from
        // _project.Sample, so edits not yet synced are included in the review.
        AnalysisProject template = AnalysisRunner.Clone(_project);
        template.Sample.References = References.Select(AnalysisRunner.Clone).ToList();
        template.Sample.Peaks = Peaks.Select(AnalysisRunner.Clone).ToList();
        BatchSample[] targets = ResolutionTargets(selectedBatch);
        string stamp = ResolutionStamp();
        AnalysisProject owner = _project;
        // This token source is owned here and disposed in finally. Only one review runs at a time
        // because IsBusy is checked first.
        _runCancellation = new CancellationTokenSource();
        CancellationToken ct = _runCancellation.Token;
        IsBusy = true;
        StatusText = ReferenceText.Pick("Revisando referencias y difusión · sin ILT ni mapas", "Reviewing standards and diffusion · no ILT or maps");
        try
        {
            ResinReferenceResolutionReview review = await ReviewReferenceResolutionsAsync(template, targets, stamp, ct);
            // The review ran on snapshots taken before the await. If the project object or the
            // settings/sample stamp changed meanwhile, the result is discarded rather than
            // published, and nothing is applied.
            if (!ReferenceEquals(owner, _project) || stamp != ResolutionStamp()) throw new InvalidOperationException(ReferenceText.Pick("La selección cambió; repita la revisión. No se ha aplicado nada.", "Selection changed; repeat the review. Nothing was applied."));
            PublishReferenceResolution(review);
            StatusText = ReferenceText.Pick("Revisión preventiva terminada · sin cambios", "Preventive review finished · no changes");
            StatusDetail = review.Summary;
            return review;
        }
        catch (OperationCanceledException)
        {
            StatusText = ReferenceText.Pick("Revisión cancelada · sin cambios", "Review cancelled · no changes");
            throw;
        }
        catch (Exception ex)
        {
            StatusText = ReferenceText.Pick("Revisión terminada con aviso", "Review finished with a finding");
            StatusDetail = ex.Message;
            throw;
        }
        finally
        {
            IsBusy = false;
            _runCancellation?.Dispose();
            _runCancellation = null;
        }
    }

    private BatchSample[] ResolutionTargets(bool selectedBatch)
    {
        // With selectedBatch, every enabled batch sample is reviewed; otherwise only the selected
        // one. The parameter name reads the opposite way, but this is how the code behaves.
        BatchSample[] targets = selectedBatch ? [.. BatchSamples.Where(r => r.Enabled)] : _selectedBatchSample is null ? [] : [_selectedBatchSample];
        // Falls back to the current project sample when nothing is targeted. In batch mode this
        // happens only if the batch is completely empty, not when every sample is disabled.
        if (targets.Length == 0 && (!selectedBatch || BatchSamples.Count == 0)) targets = [new BatchSample { Name = _project.SampleName, ProjectName = _project.Name, Configuration = _project.Sample }];
        return [.. targets.Select(r =>
        {
            BatchSample clone = AnalysisRunner.Clone(r);
            // A batch row backed by the live project sample takes the editor's references and
            // peaks, the same as the template.
            if (ReferenceEquals(r.Configuration, _project.Sample))
            {
                clone.Configuration.References = References.Select(AnalysisRunner.Clone).ToList();
                clone.Configuration.Peaks = Peaks.Select(AnalysisRunner.Clone).ToList();
            }
            return clone;
        })];
    }

    private async Task<ResinReferenceResolutionReview> ReviewReferenceResolutionsAsync(AnalysisProject template, IReadOnlyList<BatchSample> targets, string stamp, CancellationToken ct)
    {
        // Collects the distinct normal SP4-calibration runs from the run list, the report entries
        // and the current result. Each RunId is kept once, and the runs are cloned before they
        // cross into the worker thread.
        RunRecord[] runs = [.. (Runs.Concat(_reportEntries.Select(r => r.Run))).Concat(_resultRun is null ? [] : [_resultRun]).Where(RunCompatibility.NormalSp4Calibration).DistinctBy(r => r.RunId).Select(AnalysisRunner.Clone)];
        Guid ownerId = _project.ProjectId;
        AnalysisProject sourceOwner = AnalysisRunner.Clone(_project);
        HashSet<Guid> ids = BatchSamples.Select(r => r.Id).ToHashSet();
#if MAINVIEWMODEL_REFERENCE_RESOLUTION_REVIEW_COPY
        return await Task.Run(() =>
        {
            ResinReferenceResolutionReview review = new() { Stamp = stamp };
            string signature = template.SessionSignature;
            foreach (BatchSample target in targets)
            {
                ct.ThrowIfCancellationRequested();
                // The destination key is "current" only for the target sharing the template's
                // sample instance. ResolutionTargets clones every target, so in practice every row
                // is keyed by its Id.
                string destination = (ReferenceEquals(target.Configuration, template.Sample) ? "current" : target.Id.ToString("N")) + "|" + target.Name + "|" + target.Display;
                static decimal? Extract(string? text)
                {
                    if (string.IsNullOrWhiteSpace(text)) return null;
                    // A "((" marker together with "%" allows a "n..m" span to be read as a
                    // percentage. Example: "((10..80%" yields 80.
                    bool parenthesis = text.Contains("((", StringComparison.Ordinal);
                    bool percent = text.Contains('%');
                    text = text.Replace("((", "(");
                    // The first number found wins and its sign is dropped. Example: "-12,5 G/cm"
                    // parses as 12.5. The span rule applies only when no plain number parses.
                    if (decimal.TryParse(System.Text.RegularExpressions.Regex.Match(text, @"-?\d+(?:[.,]\d+)?").Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal value))
                        return Math.Abs(value);
                    var span = System.Text.RegularExpressions.Regex.Match(text, @"(\d{1,2})\s*\.\.\s*(\d{1,2})");
                    if (parenthesis && percent && span.Success)
                    {
                        decimal first = Math.Abs(decimal.Parse(span.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                        decimal final = Math.Abs(decimal.Parse(span.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
                        return first <= 100 && final <= 100 ? Math.Max(first, final) : null;
                    }
                    return null;
                }
                bool GradientDomain(ReferenceFactorTransferContext? candidate)
                {
                    if (candidate is null || candidate.Acquisitions.Count == 0) return false;
                    double?[] values = [.. candidate.Acquisitions.Select(a => a.GradientPercentTotal ?? (double?)Extract(a.GradientDescription))];
                    // Requires at least two acquisitions, each with a positive, finite gradient
                    // percentage. A single acquisition, or any missing value, fails the domain
                    // check.
                    return values.Length >= 2 && values[0] is double firstValue && firstValue > 0 && values.All(v => v is double d && double.IsFinite(d) && d > 0);
                }
                int? FixedRank(ReferenceSelection r)
                {
                    var decision = r.Review?.GradientCorrectionDecision;
                    // A rank is reported only for a gradient-correction decision that passes its
                    // own validation; otherwise the result is null.
                    return decision is not null && decision.ValidateDecision() ? decision.StateRank : null;
                }
                ReferenceFactorTransferContext? sampleContext = null;
                string sampleMessage;
                try { sampleContext = new ReferenceFactorTransferService().BuildContext(target.Configuration); sampleMessage = SampleDiffusionDiagnostics.ConsistencyMessage(target.Configuration, sampleContext); }
                catch (Exception ex) { sampleMessage = ex.Message; }
                // Builds a blocking row when the sample's diffusion context cannot be built.
                // Calculation stays marked not valid.
                ResinReferenceResolutionRow RequiredD(string checkedMessage)
                {
                    string message = ReferenceText.Pick("Consistencia D antigua consultada; el diagnóstico D muestra queda NO VALIDADO · cálculo bloqueado: ", "Legacy D consistency checked; single-D remains NOT VALIDATED · calculation blocked: ") + checkedMessage;
                    return new(destination, target.ProjectName, ReferenceText.Pick("Difusión de la muestra", "Sample diffusion"), message, "NoValidoParaCalculo", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration, EvidenceInputs: Reviewable.InputHashes(sampleContext));
                }
                if (sampleContext is null)
                {
                    review.Rows.Add(RequiredD(sampleMessage));
                    sampleMessage = ReferenceText.Pick("Revise la tabla multiseñal del diagnóstico D preparado", "Review the prepared multi-signal D diagnostic table") + ": " + sampleMessage;
                }
                else
                {
                    try
                    {
                        AnalysisProject targetSnapshot = AnalysisRunner.Clone(template);
                        targetSnapshot.Sample = target.Configuration;
                        sampleMessage = DescribeSampleDiffusion(targetSnapshot, sampleContext, null, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        sampleMessage = ReferenceText.Pick("Revise la tabla multiseñal del diagnóstico D preparado · error de esta muestra revisada: ", "Review the prepared multi-signal D diagnostic table · review error for this sample: ") + ex.Message;
                    }
                }
                SchmidtDiffusionServiceResult[] equations = [.. template.Settings.DiffusionEquations.Where(r => r.Enabled)];
                // With no enabled equation, a single default equation named "bulk" is used, so
                // every target still gets one pass.
                if (equations.Length == 0) equations = [new SchmidtDiffusionServiceResult { Name = "bulk" }];
                foreach (var equation in equations)
                {
                    AnalysisSettings prepared = AnalysisRunner.Clone(template.Settings);
                    prepared.CustomCalibration ??= new CalibrationProfile();
                    prepared.SchmidtA = equation.A;
                    prepared.SchmidtB = equation.B;
                    prepared.SchmidtTw = equation.Tw;
                    prepared.SchmidtModel = equation.Model;
                    prepared.SchmidtInputMode = equation.InputMode;
                    prepared.AdvancedReactionTrigger = equation.Trigger;
                    prepared.AdvancedReactionTimeSeconds = equation.ReactionTimeSeconds;
                    prepared.AdvancedReactionTemperatureC = equation.ReactionTemperatureC;
                    // With an explicit calibration, the source owner is given no references, so
                    // that equation is evaluated without the internal standards.
                    sourceOwner.Sample.References = prepared.CustomCalibration.UsesExplicitInputs ? [] : template.Sample.References;
                    sourceOwner.Settings = prepared;
                    try
                    {
                        if (prepared.CustomCalibration.UsesExplicitInputs)
                        {
                            // The equation name is appended to the destination only when there are
                            // several equations, so the row keys stay unique per equation.
                            review.Rows.Add(new(destination + (equations.Length == 1 ? "" : " · " + equation.Name), target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any selected pattern"), ReferenceText.Pick("La corrección manual reemplaza BSi en todos los cálculos de esta ecuación. Revise la propuesta D MULTISEÑAL común aparte; no se suma a esta corrección ni modifica su resultado.", "The manual correction replaces BSi in every calculation for this equation. Review the common multi-signal D proposal separately; it neither adds to that correction nor changes its result."), "ListoParaCalcularSinPatronTeorico", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration));
                            continue;
                        }
                        var decision = prepared.ReferenceFactorCorrection;
                        if (decision is not null)
                        {
                            try
                            {
                                if (!decision.TryReplay(template.Sample, template.Sample.References))
                                {
                                    // A recorded fRef correction that cannot be replayed on this
                                    // sample marks the row stale and skips the remaining checks
                                    // for this equation.
                                    review.Rows.Add(new(destination, target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), ReferenceText.Pick("La corrección fRef registrada no coincide con este patrón; no está lista.", "The recorded fRef correction does not match this standard; not ready."), "StaleSelection", target.Configuration.References.Count, signature, ownerId: ownerId, sampleId: target.Id, sourceOwner: sourceOwner, configurationSnapshot: target.Configuration));
                                    continue;
                                }
                                review.Rows.Add(new(destination + (equations.Length == 1 ? "" : " · " + equation.Name), target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), ReferenceText.Pick("Corrección fRef lista: depende de toda la secuencia medida. No reutiliza una D externa ni valida el ajuste por sí misma.", "fRef correction ready because it depends on the whole measured sequence. External D is not reused and the fit is not validated by itself."), "ListoParaCalcularSinPatronTeorico", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration, [new("factorTransfer", "GeneralTransfer", decision.RuleSha256)]));
                                continue;
                            }
                            catch (Exception ex)
                            {
                                // If the replay throws, the row is recorded and evaluation falls
                                // through to the no-standard and blocking checks.
                                review.Rows.Add(new(destination, target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), ReferenceText.Pick("Revise la corrección fRef registrada · no cambiada: ", "Review the recorded fRef correction · unchanged: ") + ex.Message, "OwnedBySharedCorrection", target.Configuration.References.Count, signature, ownerId: ownerId, sampleId: target.Id, sourceOwner: sourceOwner, configurationSnapshot: target.Configuration));
                            }
                        }
                        if (target.Configuration.NoInternalReferenceDecision is { } unmodeled)
                        {
                            try
                            {
                                // Evidence comes from the first reference's review when its
                                // recomputed summary still matches the stored one; otherwise from
                                // the no-standard decision's hash.
                                review.Rows.Add(new(destination, target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), NoInternalReferenceResult.NativeStatusMessage(unmodeled, target.Configuration), "FalloReproducibilidad", target.Configuration.References.Count, signature, ownerId: ownerId, sampleId: target.Id, sourceOwner: sourceOwner, configurationSnapshot: target.Configuration, EvidenceInputs: [target.Configuration.References.FirstOrDefault() is { Review: { } rowReview } row && rowReview.ValidateSummary(target.Configuration, row) == rowReview.Summary ? new("referenceReview" + rowReview.Kind, row.SpectrumName, row.Review!.ReviewSha256!) : new("unmodeledNoStandard", target.Name, unmodeled.DecisionSha256)]));
                                continue;
                            }
                            catch (Exception ex)
                            {
                                review.Rows.Add(new(destination, target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), ReferenceText.Pick("Revise la prueba sin patrón no modelado · no cambiada: ", "Review the unmodeled no-standard attestation · unchanged: ") + ex.Message, "OwnedBySharedCorrection", target.Configuration.References.Count, signature, ownerId: ownerId, sampleId: target.Id, sourceOwner: sourceOwner, configurationSnapshot: target.Configuration));
                                continue;
                            }
                        }
                        long receipts = ScientificReliability.ReferenceReceiptScanCount;
                        // review.Rows.Clear is passed in as a callback, so
                        // GetBlockingScientificResult can empty the shared row list. The rows
                        // gathered so far for earlier targets may not survive this call.
                        var blocking = AnomalousPatternReview.GetBlockingScientificResult(template, runs, null, target.Configuration, GradientDomain, review.Rows.Clear, FixedRank);
                        // ScientificReliability.ReferenceReceiptScanCount must rise by exactly one
                        // across the blocking check. Zero or several receipt-roster scans for one
                        // target and equation aborts the whole review, not just this row.
                        if (ScientificReliability.ReferenceReceiptScanCount != receipts + 1) throw new InvalidOperationException("Internal reference-pattern inventory exceeded the single owner-scoped receipt-roster scan.");
                        string sourceChanged = blocking is not null ? ReferenceText.Pick("Calibración por fuente · ", "Source calibration · ") + blocking.Summary : null;
                        if (blocking is null)
                        {
                            review.Rows.Add(new(destination, target.ProjectName, equation.Name + ReferenceText.Pick(" · cualquier patrón", " · any standard"), ReferenceText.Pick("Revisión guiada: amplitudes de contexto iguales; TTMS/fR no se reutilizan y ambas señales conservan su estado medido.", "Guided review: equal context amplitudes; no copied TTMS/fR and both signals keep their measured state."), "ListoParaCalcular", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration));
                            // Clears the decision only on this clone of the target, so the live
                            // configuration keeps it.
                            target.Configuration.NoInternalReferenceDecision = null;
                            continue;
                        }
                        // When blocking is non-null, the first row left after the check is read as
                        // the receipt that explains it. No row, or a row without SampleId, leaves
                        // status null, so no review document or hash is produced.
                        var first = review.Rows.Count == 0 ? null : review.Rows[0];
                        ReferenceTemporalStatus? status = first is { SampleId: not null } ? ReferenceWorkQueueService.ClassifyLatestReceipt((int)first.Status, first.SampleId, ownerId) : (ReferenceTemporalStatus?)null;
                        Reviewable[] evidence = first is null ? [] : [.. CalculationReviewFinding.RowEvidence(first)];
                        object? document = status is not null ? new
                        {
                            contractVersion = 1,
                            outcome = "ParaCalcular~NoProcede",
                            state = "NoProcede",
                            message = first!.Message,
                            technicalStatus = first.Status,
                            temporalStatus = status.ToString(),
                            newerSuccessExists = status == ReferenceTemporalStatus.NewerSuccessExists,
                            recordedAt = first.RecordedAt,
                            schemaVersion = (int?)first.SchemaVersion,
                            toolVersion = first.ToolVersion,
                            authenticationMode = first.AuthenticationMode,
                            ownerId = first.OwnerId,
                            sampleId = first.SampleId,
                            ownerFingerprint = first.OwnerFingerprint,
                            sampleFingerprint = first.SampleFingerprint,
                            receiptSha256 = first.ReceiptSha256,
                            entrySha256 = first.EntrySha256,
                            evidence = evidence.Select(r => new { r.Role, r.Identity, r.Sha256 }).ToArray()
                        } : null;
                        review.Rows.Add(new(destination, target.ProjectName, ReferenceText.Pick("Compatibilidad de calibración", "Calibration compatibility"), ReferenceText.Pick("Selección conservada · sin cálculo: ", "Selection kept · calculation withheld: ") + blocking.Summary, "NoValidoParaCalculo", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration, sourceChangedMessage: sourceChanged, evidence: evidence, reviewDocumentSha256: status is null ? null : ScientificReliability.Hash(document)));
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    finally
                    {
                        // Restores sourceOwner after every equation, including on the continue
                        // paths and on exceptions. The clone is reused across equations and
                        // targets, and rows keep a reference to it as sourceOwner.
                        sourceOwner.Settings = template.Settings;
                        sourceOwner.Sample.References = template.Sample.References;
                    }
                }
                BatchSample clone = AnalysisRunner.Clone(target);
                // The serialize/deserialize round trip throws if the configuration cannot be
                // snapshotted; its return value is not used.
                AnalysisSnapshotBuilder.Deserialize(AnalysisSnapshotBuilder.Serialize(clone.Configuration));
                Reviewable[] diffusionInputs = review.Rows.SelectMany(CalculationReviewFinding.RowEvidence).Where(r => r.Identity is "projectId" or "sampleId" or "ownerFingerprint" or "sampleFingerprint" || r.Identity.StartsWith("ramp:", StringComparison.Ordinal) || r.Identity.StartsWith("packet:", StringComparison.Ordinal) || r.Identity is "reactionProfile" or "reviewedReactionValues" or "calibrationProfile" || r.Identity.All(char.IsAsciiLetterOrDigit)).ToArray();
                // The sample-diffusion row is ready only if the context was built. A failure
                // inside DescribeSampleDiffusion still yields a ready row that carries the error
                // text.
                review.Rows.Add(new(destination, target.ProjectName, ReferenceText.Pick("Difusión de la muestra", "Sample diffusion"), sampleMessage, sampleContext is null ? "NoValidoParaCalculo" : "ListoParaCalcular", target.Configuration.References.Count, signature, ownerId, target.Id, null, target.Configuration, EvidenceInputs: Reviewable.InputHashes(ReferenceFactorTransferDecision.Build(template.Settings, null), sampleContext, diffusionInputs)));
            }
            return review;
        }, ct);
#else
        // The rows are built by BuildResinReferenceResolutionReview (MainViewModel.ReferenceResolutionBuilder.cs)
        // from the snapshots taken above; the older inline builder above uses a row shape that no longer exists.
        return await Task.Run(() => BuildResinReferenceResolutionReview(targets, sourceOwner, runs, ownerId, template, ids, stamp, ct), ct);
#endif
    }

    private static string DescribeSampleDiffusion(
        AnalysisProject snapshot,
        ReferenceFactorTransferContext context,
        NativeRunState? source,
        CancellationToken ct)
    {
        if (context is null) throw new InvalidOperationException(ReferenceText.Pick("Faltan metadatos medidos de esta rampa.", "This ramp's measured metadata are unavailable."));
        SampleConfiguration sample = snapshot.Sample;
        AnalysisSettings settings = snapshot.Settings;
        PeakSelection[] peaks = [.. sample.Peaks.Where(p => p.Enabled)];
        // With no enabled peak, the method returns guidance text instead of throwing.
        if (peaks.Length == 0) return ReferenceText.Pick("Seleccione señales propias de esta rampa para el diagnóstico D multiseñal.", "Select this ramp's own signals for the multi-signal D diagnostic.");
        var reader = new BrukerSpectrumService();
        SpectrumData[] frames = [.. context.ExperimentNumbers.Select(n => { ct.ThrowIfCancellationRequested(); return reader.Load(sample.DataRoot, n, sample.ProcessNumber); })];
        double[] ppm = frames[0].Ppm;
        // Every frame must share exactly the first frame's ppm axis; otherwise the peak indices
        // would not mean the same position.
        if (frames.Any(f => f.Ppm.Length != ppm.Length || !f.Ppm.SequenceEqual(ppm))) throw new InvalidDataException("Inconsistent measured ppm axes.");
        double[][] raw = [.. peaks.Select(p =>
        {
            // SpectrumIndex is 1-based. "point" mode uses a window of width 0, meaning only the
            // centre point.
            int center = p.SpectrumIndex - 1, width = settings.PeakExtractionMode == "point" ? 0 : settings.PeakHalfWindowPoints;
            if (center < 0 || center >= ppm.Length) throw new InvalidDataException("Selected signal is outside its own spectrum.");
            // The window is clamped to the axis. Example: with center 1 and width 3 it covers
            // indices 0 to 4, and the maximum is scaled per frame.
            double[] values = [.. frames.Select(f => f.Intensity.Skip(Math.Max(0, center - width)).Take(Math.Min(ppm.Length - 1, center + width) - Math.Max(0, center - width) + 1).Max() * f.ProcessedIntensityScale)];
            double scale = values.Max(Math.Abs);
            // Each signal is divided by its largest absolute value, so the strongest frame has
            // magnitude 1.
            if (!double.IsFinite(scale) || scale <= 0) throw new InvalidDataException("Selected signal cannot be normalized.");
            return values.Select(v => v / scale).ToArray();
        })];
        var calibration = settings.CustomCalibration;
        double representativeBSi = calibration is { UsesExplicitInputs: true }
            ? 1_000_000_000d / context.Acquisitions.Max(a => a.BSi)
            : context.Acquisitions.Select(a => Math.Pow((a.GradientPercent ?? 0) / 100d, 2) / a.BSi * 1_000_000_000d)
                .FirstOrDefault(v => double.IsFinite(v) && v > 0);
        double lower, upper;
        if (settings.InversionAxisMode == "kernel")
        {
            lower = settings.MinimumKernelCoefficient * representativeBSi;
            upper = settings.MaximumKernelCoefficient * representativeBSi;
        }
        else if (settings.SupportPolicy is not null || settings.AutomaticSupport is not null)
        {
            lower = settings.MinimumDiffusion; upper = settings.MaximumDiffusion;
        }
        else if (source is not null)
        {
            // Corrected bounds are divided by fRef times the temperature factor to return to
            // measured units. Example: Dmax 2e-9 with a factor of 2 gives 1e-9.
            double factor = source.ReferenceFactor * source.Temperature.Factor;
            lower = settings.MinimumDiffusion / factor; upper = settings.MaximumDiffusion / factor;
        }
        else throw new InvalidOperationException(ReferenceText.Pick("El rango guardado está corregido, pero aún falta decidir fRef. Use un rango medido explícito para compararlo sin inventar la corrección.", "The saved bounds are corrected, but fRef is undecided. Use explicit measured bounds to compare without inventing a correction."));
        double[] gradients = [.. context.Acquisitions.Select(a => a.BSi)];
        double[] assigned = [.. peaks.Select(p => ppm[p.SpectrumIndex - 1])];
        settings.SupportPolicy?.LinearProposal?.VerifyInputs(gradients, raw, assigned);
        settings.SupportPolicy?.LinearProposal?.ValidateAppliedRange(lower, upper);
        var proposal = SampleDiffusionLinearDiagnostic.Suggest(gradients, raw, lower, upper, assigned, null, ct);
        SharedReferenceAttenuation.VerifyInputs(context.InputHashes, ct);
        return proposal.Describe(UiText.Language) + ReferenceText.Pick("\nSólo diagnóstico D MEDIDA propio, independiente del TTMS. No cambia Dmin/Dmax, no invierte, no propaga ni aplica la propuesta. El rango no se convierte en masa ni valida ausencia de convección.", "\nOwn MEASURED-D diagnosis only, independent of TTMS. It changes no Dmin/Dmax, performs no inversion and neither propagates nor applies the proposal. The range is not converted into mass and does not establish absence of convection.");
    }

    private void PublishReferenceResolution(ResinReferenceResolutionReview review)
    {
        _referenceResolution = review;
        ReferenceResolutionRows.Clear();
        foreach (ResinReferenceResolutionRow row in review.Rows) ReferenceResolutionRows.Add(row);
        OnPropertyChanged(nameof(HasReferenceResolution));
        OnPropertyChanged(nameof(ReferenceResolutionSummary));
    }
    public ResinNoReferencePreparation PrepareNoInternalReferenceChoice(bool selectedBatch)
    {
        if (IsBusy) throw new InvalidOperationException(ReferenceText.Pick("Espere a la operación actual.", "Wait for the current operation."));
        BatchSample[] targets = selectedBatch ? [.. BatchSamples.Where(r => r.Enabled)] : _selectedBatchSample is null ? [] : [_selectedBatchSample];
        Dictionary<string, (SampleConfiguration Configuration, string DatasetSha256)> bindings = [];
        List<ResinNoReferenceTarget> choices = [];
        void Add(Guid? id, SampleConfiguration config, string name, string display)
        {
            string key = id?.ToString("N") ?? "current";
            string fingerprint = ScientificReliability.Hash(config);
            bindings[key] = (config, ScientificReliability.Hash(new { config.DataRoot, config.ProcessNumber }));
            choices.Add(new ResinNoReferenceTarget(id, display, fingerprint));
        }
        foreach (BatchSample row in targets) Add(row.Id, row.Configuration, row.Name, row.Display);
        if (targets.Length == 0 && (!selectedBatch || BatchSamples.Count == 0)) Add(null, _project.Sample, _project.SampleName, RampIdentity);
        return new ResinNoReferencePreparation { Owner = _project, Stamp = ResolutionStamp(), Targets = choices, Bindings = bindings };
    }

    public void ApplyNoInternalReferenceChoice(ResinNoReferencePreparation prepared, IReadOnlyList<ResinNoReferenceTarget> targets, string reason, bool acknowledged)
    {
        // Duplicate targets, an empty list, a busy state, a different project or a stale stamp all
        // reject the request before anything is cloned.
        if (IsBusy || !ReferenceEquals(prepared.Owner, _project) || prepared.Stamp != ResolutionStamp() || targets.Count == 0 || targets.Distinct().Count() != targets.Count)
            throw new InvalidOperationException(ReferenceText.Pick("La selección cambió; abra de nuevo la decisión sin patrón.", "Selection changed; open the no-standard decision again."));
        List<(SampleConfiguration Target, SampleConfiguration Clone)> clones = [];
        foreach (ResinNoReferenceTarget row in targets)
        {
            // Each target must come from this preparation, and its configuration hash must still
            // equal the hash taken at preparation time.
            if (!prepared.Targets.Contains(row) || !prepared.Bindings.TryGetValue(row.TargetId?.ToString("N") ?? "current", out var binding) || ScientificReliability.Hash(binding.Configuration) != row.ConfigurationSha256) throw new InvalidOperationException("Changed or unselected no-standard destination.");
            SampleConfiguration clone = AnalysisRunner.Clone(binding.Configuration);
            if (ReferenceEquals(binding.Configuration, _project.Sample)) clone.References = References.Select(AnalysisRunner.Clone).ToList();
            foreach (ReferenceSelection reference in clone.References) reference.Enabled = false;
            clone.ReferenceFactorTransfer = null;
            clone.NoInternalReferenceDecision = NoInternalReferenceChoice.Confirm(clone, binding.DatasetSha256, reason, "ResinDrareDex explicit no-standard choice", acknowledged);
            clones.Add((binding.Configuration, clone));
        }
        // All clones are built and confirmed first. The stamp is checked again so that a failure
        // part-way leaves every live configuration unchanged.
        if (prepared.Stamp != ResolutionStamp()) throw new InvalidOperationException("The editor changed before committing the explicit choice.");
        foreach ((SampleConfiguration target, SampleConfiguration clone) in clones)
        {
            // The live configuration takes the clone's reference list, in which every reference is
            // disabled. For the current sample, the editor collection is rebuilt from that list.
            target.References = clone.References;
            target.ReferenceFactorTransfer = null;
            target.NoInternalReferenceDecision = clone.NoInternalReferenceDecision;
            if (ReferenceEquals(target, _project.Sample))
            {
                References.Clear();
                foreach (ReferenceSelection reference in target.References) References.Add(reference);
            }
            AddAuditFeed("reference.no-standard.explicit", clone.NoInternalReferenceDecision!.DecisionSha256);
        }
        NotifyExplicitScientificConfigurationChange(
            "Modo sin patrón preparado sólo para los destinos confirmados; diagnósticos conservados y resultados anteriores intactos.",
            "No-standard mode prepared only for confirmed destinations; diagnostics retained and earlier results unchanged.");
        NotifyRampContext();
        MarkRecoveryDirty();
    }

    public void RemoveNoInternalReferenceChoice()
    {
        // Does nothing, without throwing, while busy or when no decision exists. Only the current
        // project sample is affected.
        if (IsBusy || _project.Sample.NoInternalReferenceDecision is not { } retired) return;
        _project.Sample.NoInternalReferenceDecision = null;
        AddAuditFeed("reference.no-standard.removed-explicitly", retired.DecisionSha256);
        NotifyRampContext();
        MarkRecoveryDirty();
        StatusText = ReferenceText.Pick("Decisión sin patrón retirada · resultados intactos", "No-standard decision removed · results unchanged");
    }
}
