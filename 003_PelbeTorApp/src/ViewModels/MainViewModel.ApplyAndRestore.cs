/*
 * Three view-model operations that change scientific state only after checks pass. Applying a
 * calibration validates a cloned profile and records a probe-library revision. When the project
 * has a path, it also writes before and reviewed project files, and it publishes only while the
 * scientific context fingerprint is unchanged. Restoring a working snapshot loads and validates
 * batch and run results from disk before overwriting any live field. Applying a review
 * fingerprints the original-file manifest, then appends a decision only if the project, recovery
 * revision and context are still those captured at the start.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;
using WinVector = System.Windows.Vector;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Works on a clone of the profile and builds a revised copy of the working snapshot, so every
    /// check and disk write happens before the live project changes. IsBusy is set only after the
    /// synchronous checks, so an early throw leaves it untouched.
    /// </summary>
    public async Task ApplyCalibrationAsync(CalibrationProfile profile, CancellationToken ct)
    {
        if (IsBusy) throw new InvalidOperationException("Wait for the current scientific operation.");
        // Captured before any await and compared again before writing and before publishing.
        var context = ScientificContextFingerprint;
        var originalProject = _project;
        var candidate = AnalysisRunner.Clone(profile); candidate.Validate();
        // A probe library is required because later steps read its review evidence, description
        // and profile hash.
        if (candidate.ProbeLibrary == null) throw new System.IO.InvalidDataException("Review the probe library conditions before applying this calibration.");
        IsBusy = true;
        try
        {
            var numbers = PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression);
            var manifest = await _traceability.CreateInputManifestAsync(DataRoot, numbers, ProcessNumber, ct);
            // A token cancel and a changed scientific context both surface as
            // OperationCanceledException, so callers treat a stale context like a cancellation.
            void EnsureCalibrationContext()
            {
                ct.ThrowIfCancellationRequested();
                if (ScientificContextFingerprint != context) throw new OperationCanceledException(ct);
            }
            // Any acquisition the candidate rejects throws here, before anything is written.
            foreach (var n in ProbeLibraryAcquisitions()) candidate.ValidateAcquisition(n);
            var snapshot = WorkingSnapshot().Project;
            // The revision is appended to the clone's list, which is created when null. It stores
            // the previous built-in probe and the previous custom calibration beside the new one,
            // so the record shows what it replaced.
            var revised = AnalysisRunner.Clone(snapshot); revised.ProjectFilePath = _project.ProjectFilePath;
            (revised.ProbeLibraryRevisions ??= new List<ProbeLibraryRevision>()).Add(new ProbeLibraryRevision { AcquisitionFingerprint = TraceabilityService.ContentFingerprint(manifest), PreviousBuiltInProbe = Settings.ProbeType, PreviousCalibration = Settings.CustomCalibration == null ? null : AnalysisRunner.Clone(Settings.CustomCalibration), Calibration = AnalysisRunner.Clone(candidate), Evidence = candidate.ProbeLibrary.ReviewEvidence });
            revised.Settings.CustomCalibration = AnalysisRunner.Clone(candidate);
            EnsureCalibrationContext();
            string? revisionDir = null;
            // The folder name is probe_library_ plus the revision id in "N" format (32 hex digits,
            // no hyphens). After this block revisionDir holds the reviewed file's path, not the
            // folder. A cancel between the two saves leaves only before.resinatonce.json.
            if (revised.ProjectFilePath != null) { revisionDir = Path.Combine(Path.GetDirectoryName(revised.ProjectFilePath)!, "probe_library_" + revised.ProbeLibraryRevisions[^1].RevisionId.ToString("N")); Directory.CreateDirectory(revisionDir); await _projectStore.SaveAsync(snapshot, Path.Combine(revisionDir, "before.resinatonce.json"), ct); ct.ThrowIfCancellationRequested(); revisionDir = Path.Combine(revisionDir, "reviewed.resinatonce.json"); await _projectStore.SaveAsync(revised, revisionDir, ct); }
            // Separate clones keep the project settings and the editor draft from sharing one
            // instance. A result project that is the live object is replaced by a clone, so the
            // in-place edits below do not alter displayed results.
            var body = AnalysisRunner.Clone(candidate); var draft = AnalysisRunner.Clone(candidate); var resultProject = ReferenceEquals(_resultProject, originalProject) ? AnalysisRunner.Clone(originalProject) : _resultProject;
            var entries = _reportEntries.Select(e => ReferenceEquals(e.Project, originalProject) ? AnalysisRunner.Clone(e) with { Project = originalProject } : e).ToArray();
            // Final context check; only synchronous assignments follow, so a stale context
            // publishes nothing.
            EnsureCalibrationContext();
            _resultProject = resultProject; _reportEntries = entries;
            // The live project is mutated in place; its path moves to the reviewed file only when
            // one was written.
            _project.Settings.CustomCalibration = body; _project.ProbeLibraryRevisions = revised.ProbeLibraryRevisions; if (revisionDir != null) _project.ProjectFilePath = revisionDir;
            // Results are not recalculated, and the status text says so; the detail shows the
            // profile's SHA-256.
            CalibrationDraft = draft; RaiseAllProjectProperties(); NotifyRampContext(); MarkRecoveryDirty(); AddAuditFeed("Probe library", candidate.ProbeLibrary.Describe()); StatusText = UiText.Language == "es" ? "Nueva calibración revisada aplicada al editor; resultados anteriores conservados. Recalcule explícitamente." : "New reviewed calibration applied to the editor; previous results retained. Recalculate explicitly."; StatusDetail = candidate.ProbeLibrary.ProfileSha256;
        }
        finally { IsBusy = false; }
    }
    public async Task RestoreScientificSnapshotAsync(ResinWorkingSnapshot saved, string? revisionId = null)
    {
        // The window's enabled state is remembered so that the finally block can put it back after
        // the restore disables input.
        var window = Application.Current?.MainWindow; bool previousWindowEnabled = window?.IsEnabled ?? true;
        // Only schema v7 with a non-empty project id is accepted, checked before any state or UI
        // change.
        if (saved.Project.Schema != "resinatonce.project.v7" || saved.Project.ProjectId == Guid.Empty) throw new InvalidDataException(UiText.L("Invalid recovered project schema.", "Invalid recovered project schema."));
        // These locals collect everything loaded from disk; live fields stay untouched until all
        // loading and validation succeed.
        var project = AnalysisRunner.Clone(saved.Project); AnalysisProject? displayedProject = null, resultProject = null; ResultBundle? results = null; BatchResultSnapshot? batch = null;
        _recoveryApplying = true; IsBusy = true; if (window != null) window.IsEnabled = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(project.LastBatchDirectory)) batch = await new BatchResultService().LoadAsync(project.LastBatchDirectory!, project.Name);
            var run = saved.DisplayRun;
            // When the snapshot names a displayed run, this loads that run's project snapshot and
            // results and validates them. A loaded batch that does not contain the run's output
            // directory is dropped, and FindResultBatch is searched for a matching one.
            if (run != null) { displayedProject = await _projectStore.LoadAsync(Path.Combine(run.OutputDirectory, "project_snapshot.resinatonce.json")); if (displayedProject.ControlMolecularOrigin != null) await System.Threading.Tasks.Task.Run(() => ResultLoader.EnsureControlImages(displayedProject, run.OutputDirectory)); results = ResultLoader.Load(run.OutputDirectory); ValidateResultDisplay(displayedProject, run, results); if (batch is null || !batch.Entries.Any(e => e.Run.OutputDirectory == run.OutputDirectory)) { batch = null; var folder = FindResultBatch(run.OutputDirectory); if (folder != null) batch = await new BatchResultService().LoadAsync(folder, displayedProject.Name); } }
            if (batch != null) ValidateBatchDisplay(batch);
            // Recovery selection happens before the commit below, so a failure here still leaves
            // live state unchanged.
            if (revisionId != null && _recovery != null) await _recovery.SelectAsync(revisionId);
            // From this point live state is overwritten; any throw above left it as it was.
            _runCancellation?.Cancel(); _previewRequest++; _recoveryRevision++;
            // The path is cleared so the restored history cannot be saved over the file it came
            // from; the status text asks for a new copy.
            _project = project; _project.ProjectFilePath = null; _flowReview = null; _flowRequest = null; _lastFlowAudit = null; _flowSummary = null; _flowContextKey = null; _flowScreen = Array.Empty<FlowConclusion>();
            // The selection is matched by sample id and stays null when no restored sample
            // matches.
            _selectedBatchSample = null; BatchSamples.Clear(); foreach (var sample in project.Samples) BatchSamples.Add(sample); _selectedBatchSample = BatchSamples.FirstOrDefault(s => s.Id == saved.SelectedBatch);
            var batchSample = _selectedBatchSample; if (batchSample != null) batchSample.Configuration = project.Sample; SelectedExperiment = null; Experiments.Clear(); ClearSpectrum(); SyncCollectionsFromProject(); ClearResultViews(); RetainScientificConfigurationBaseline();
            // Saved values are clamped, so a stored page of 9 becomes 6 and a scope outside
            // Ramp..Study takes the nearer bound.
            _selectionScopeIndex = Math.Clamp(saved.Scope, ReferenceReviewScope.Ramp, ReferenceReviewScope.Study); _newPeakLabel = saved.NewPeakLabel; _newReferenceLabel = saved.NewReferenceLabel; _newReferenceRadius = saved.NewReferenceRadius; _newReferencePrimary = saved.NewReferencePrimary; _currentPageIndex = Math.Clamp(saved.Page, 0, 6);
            // Result views appear only when the displayed run loaded; otherwise the selected run
            // is cleared.
            if (results != null) { _resultProject = displayedProject; _results = results; _resultRun = _activeRun = saved.DisplayRun; _selectedRun = saved.DisplayRun; LoadResultViews(); } else _selectedRun = null;
            // Batch detail fills the result area only when no single run's results were restored.
            if (batch != null) { ApplyBatchSnapshot(batch); if (results == null) RestoreBatchResultDetail(); }
            RaiseAllProjectProperties(); NotifyRampContext();
            // These backing fields were assigned directly, bypassing the setters, so their change
            // notifications are raised here.
            foreach (var name in new[] { nameof(SelectedBatchSample), nameof(SelectedRun), nameof(CurrentPageIndex), nameof(SelectionScopeIndex), nameof(NewPeakLabel), nameof(NewReferenceLabel), nameof(NewReferenceRadius), nameof(NewReferencePrimary) }) OnPropertyChanged(name);
            SpectrumUpdated?.Invoke(this, EventArgs.Empty); ResultsUpdated?.Invoke(this, EventArgs.Empty); SessionReset?.Invoke(this, EventArgs.Empty);
            if (Directory.Exists(DataRoot)) await DiscoverExperimentsAsync();
            StatusText = RecoveryText("Historial restaurado sin recalcular; guarde una copia nueva", "History restored without recalculation; save a new copy");
            NotifyRecovery();
        }
        finally { IsBusy = false; _recoveryApplying = false; if (window != null) window.IsEnabled = previousWindowEnabled; }
    }
    public async Task ApplyScientificReviewAsync(ScientificReviewRecord review, string target, string note, CancellationToken ct)
    {
        if (IsBusy) throw new InvalidOperationException(UiText.L("Wait for the current operation before applying a scientific review.", "Wait for the current operation before applying a scientific review."));
        // The snapshot, project reference, context and recovery revision are captured first, so
        // the check after the await can detect any change.
        var source = CreateDosySnapshot(false);
        var expectedProject = _project; var expectedContext = ScientificContextFingerprint; var expectedRevision = CurrentRecoveryRevision;
        review.Validate();
        if (!PelbeTor.Core.ScientificReviewApplications.CanApply(review, expectedContext, target)) throw new System.InvalidOperationException(UiText.L("This review cannot be applied to the current context or destination.", "This review cannot be applied to the current context or destination."));
        IsBusy = true;
        try
        {
            var numbers = PelbeTor.Core.ExperimentExpression.Parse(source.Sample.ExperimentExpression);
            // Building the manifest runs on the thread pool, and an empty manifest is rejected
            // because the fingerprint must cover original files.
            var acquisitionManifest = await System.Threading.Tasks.Task.Run(() => source.Broker.ManifestAsync(ct), ct);
            if (acquisitionManifest.Files.Count == 0) throw new System.IO.InvalidDataException(UiText.L("No original-file manifest is available; reopen the measured data before applying this review.", "No original-file manifest is available; reopen the measured data before applying this review."));
            var fingerprint = TraceabilityService.ContentFingerprint(acquisitionManifest); ct.ThrowIfCancellationRequested();
            // A new project object, recovery revision or context aborts the operation without
            // publishing anything.
            if (!ReferenceEquals(expectedProject, _project) || CurrentRecoveryRevision != expectedRevision || ScientificContextFingerprint != expectedContext)
                throw new OperationCanceledException(UiText.L("The scientific context changed during original-file verification; no application was published.", "The scientific context changed during original-file verification; no application was published."), ct);
            // Append builds the decision against the existing applications and reviews; it is
            // added to the list only on the next line.
            var decision = PelbeTor.Core.ScientificReviewApplications.Append(_project.ScientificReviewApplications, _project.ScientificReviews, review, expectedContext, target, note, fingerprint, ct);
            DetachScientificResultSnapshots(); _project.ScientificReviewApplications.Add(decision); _scientificVerifiedProject = _project; _scientificVerifiedContext = expectedContext; _scientificVerifiedOriginalHash = fingerprint; AttachScientificApplicationsToCalculated(); OnPropertyChanged(nameof(ScientificReviewApplications)); MarkRecoveryDirty();
            // The decision counts as visible only if attaching applications put it on the result
            // project; the status adds a note when it did not.
            bool visible = _resultProject?.ScientificReviewApplications.Any(a => a.Id == decision.Id) == true;
            SetScientificStatusDetail($"Suplemento aplicado explícitamente. El mapa global y los números originales no cambian; la revisión anterior sigue accesible.{(visible ? "" : " No se añade al cálculo anterior: originales o cadena de aplicaciones no coincidentes. Se conserva en el historial independiente del proyecto.")}", $"Supplement explicitly applied. The global map and original numbers are unchanged; the preceding review remains accessible.{(visible ? "" : " Not attached to the previous calculation: original content or application ancestry does not match. Retained in the project's standalone history.")}");
        }
        finally { IsBusy = false; }
    }
}
