/*
 * Two guarded async workflows on the main view model. The first checks each enabled reference
 * against the source sample and every other selection target, fills ReferencePropagationChecks,
 * writes a JSON report plus a hash sidecar, and returns whether the source rows allow propagation.
 * The second reopens a past run from its output directory, validates the snapshot, results and
 * batch, and only then replaces the displayed result state. Both return at once when IsBusy is
 * set, hold it for their duration and clear it in finally. The preflight also stores its linked
 * cancellation source in the shared _runCancellation field.
 */
using System.Text.Json;
using System.IO;
using System.Windows;
using PelbeTor.App.Infrastructure;
using System.Text.Json.Nodes;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns true at once when no reference is enabled, and false when busy, cancelled or
    /// failing; otherwise it returns the source verdict. Settings, profiles and radius are captured
    /// before the first await, so every scan in a run uses the same values.
    /// </summary>
    private async Task<bool> PrepareReferencePropagationChecksAsync(SampleConfiguration source, CancellationToken ct)
    {
        if (IsBusy) return false;
        var selections = source.References.Where(static reference => reference.Enabled)
            .Select(AnalysisRunner.Clone).ToArray();
        // Nothing to check, so callers may proceed; state and IsBusy are left untouched.
        if (selections.Length == 0) return true;
        var snapshot = AnalysisRunner.Clone(source);
        var settings = AnalysisRunner.Clone(Settings);
        var profiles = DetectionProfiles().Select(AnalysisRunner.Clone).ToArray();
        var radiusPpm = PeakSearchRadiusPpm;
        // The source configuration is excluded by reference identity because it is added
        // separately, first and flagged as the source, in the next statement.
        var destinations = SelectionTargets().Where(sample =>
            !ReferenceEquals(sample.Configuration, source)).Select(sample => (
                sample.Id,
                sample.Display,
                Configuration: AnalysisRunner.Clone(sample.Configuration))).ToArray();
        // The source row's target is the selected batch sample's id, which may be null.
        var checks = new List<(Guid? Target, string Identity, SampleConfiguration Config, bool Source)> { (SelectedBatchSample?.Id, RampIdentity, snapshot, true) };
        checks.AddRange(destinations.Select(destination => (
            (Guid?)destination.Id, destination.Display, destination.Configuration, false)));
        using var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _runCancellation = runCancellation;
        IsBusy = true;
        _referencePropagationCheckProject = _project;
        _referencePropagationCheckedAt = DateTimeOffset.UtcNow;
        _referencePropagationCheckState = "running";
        // One row per target and reference: the source plus two destinations with three enabled
        // references expects 9 rows.
        _referencePropagationExpectedChecks = checks.Count * selections.Length;
        // Clearing these keeps a previous run's report from being tied to this run's rows.
        _referencePropagationCheckReportPath = ""; _referencePropagationCheckHash = "";
        ReferencePropagationChecks.Clear(); NotifyReferencePropagationChecks();
        try
        {
            foreach (var destination in checks)
            {
                // Checked before each scan, so cancelling between targets stops before the next
                // scan starts.
                var token = runCancellation.Token; token.ThrowIfCancellationRequested();
                StatusText = ReferenceText.Pick("Comprobando señales antes de propagar", "Checking signals before propagation");
                StatusDetail = destination.Identity;
                // A Band reference scans the full mzML. One scan is then judged
                // independently for every calibrant. If scanning itself fails we
                // retain a visible fail-closed 'unknown' row rather than silently
                // accepting propagation or presenting a confident "missing".
                ReferenceScan? scan = null; string? scanError = null;
                // Cancellation is rethrown to reach the outer handler; any other failure is kept
                // as text and becomes a scan_failed row for every reference.
                try { scan = await Task.Run(() => InternalReferenceRecognition.Scan(destination.Config, profiles, settings.CustomCalibration), runCancellation.Token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { scanError = error.Message; }
                token = runCancellation.Token; token.ThrowIfCancellationRequested();
                foreach (var selection in selections)
                {
                    // A failed scan leaves presence unknown (null) and sets SourceCanProceed false
                    // only for the source row, so a failed source scan blocks propagation and a
                    // failed destination scan does not block it on its own. Protocol falls back to
                    // "point" when the selection has no extraction.
                    var requested = scan is null ? new ReferenceSignalCheck
                    {
                        Code = "scan_failed", IsSource = destination.Source,
                        SignalPresent = null, Protocol = selection.Extraction?.Protocol ?? "point",
                        SourceCanProceed = !destination.Source,
                        Details = scanError ?? "Scan unavailable", WindowGuardMessage = ""
                    } : ReferenceSignalPreflight.Assess(scan, selection, radiusPpm, settings, destination.Source);
                    // Point review is flagged whenever the target configuration carries a
                    // selection mapping error; input hashes are empty when the scan failed.
                    ReferencePropagationChecks.Add(new ReferencePropagationCheckRow
                    {
                        TargetId = destination.Target, Identity = destination.Identity,
                        ReferenceLabel = selection.Label, Check = requested,
                        RequiresPointReview = destination.Config.SelectionMappingError.Length > 0,
                        InputHashes = scan?.Inputs.ToArray() ?? [],
                        SampleSnapshotSha256 = ScientificReliability.Hash(destination.Config)
                    });
                }
                // Notifies after each target so rows appear as they are produced.
                NotifyReferencePropagationChecks();
            }
            // A final check before writing means a cancelled run leaves no report on disk.
            runCancellation.Token.ThrowIfCancellationRequested();
            // The UTC timestamp plus a new GUID keeps two runs started in the same second from
            // sharing a folder.
            var runRoot = Path.Combine(settings.OutputRoot, "ReferenceChecks",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
            var reportPath = Path.Combine(runRoot, "check.json");
            var report = new {
                schemaVersion = "reference-propagation-check.v1",
                checkedAt = _referencePropagationCheckedAt,
                complete = true, expectedCheckCount = _referencePropagationExpectedChecks,
                application = "ResinDrareDex", localOnly = true, remoteUploadPerformed = false, propagated = false,
                applicationVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
                settingsSha256 = ScientificReliability.Hash(settings),
                molecularOriginSha256 = "unknown",
                detectionToleranceMzAbsolute = radiusPpm,
                selectionsSha256 = ScientificReliability.Hash(selections),
                checks = ReferencePropagationChecks.Select(row => new { row.TargetId, row.Identity, row.ReferenceLabel, row.RequiresPointReview, row.SampleSnapshotSha256, row.InputHashes, row.Check }).ToArray()
            };
            // The hash returned for check.json is written into the sidecar file that sits beside
            // it.
            var jsonHash = await TraceabilityService.WriteJsonAndHashAsync(
                reportPath, report, runCancellation.Token);
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(runRoot, "check.sha256.json"),
                new { file = "check.json", sha256 = jsonHash }, runCancellation.Token);
            // Path, hash and "complete" are set only after both files are written; a write failure
            // instead ends in the "unavailable" handler with the path still empty.
            _referencePropagationCheckReportPath = reportPath;
            _referencePropagationCheckHash = jsonHash;
            _referencePropagationCheckState = "complete";
            AddAuditFeed("reference.propagation.preflight", reportPath + "; SHA256=" + jsonHash);
            // All over an empty sequence is true, so the verdict rests on the rows whose IsSource
            // is set.
            var sourceCanProceed = ReferencePropagationChecks.Where(row => row.IsSource)
                .All(row => row.Check.SourceCanProceed);
            // A blocked source moves the view to page index 2 and explains why, and the method
            // returns false.
            if (!sourceCanProceed)
            {
                // The scan succeeded, but no trustworthy located signal is present.
                CurrentPageIndex = 2;
                StatusText = ReferenceText.Pick("Propagación no iniciada: revise la señal de origen", "Propagation not started: review the source signal");
                StatusDetail = ReferenceText.Pick("Señal localizada no equivale a calibración admisible. Consulte presencia, punto y extracción en la comprobación. No se han cambiado las asignaciones ni los errores pendientes del lote.", "A located signal is not necessarily an admissible calibration. Inspect presence, point and extraction in the check. Batch assignments and pending errors have not changed.");
            }
            NotifyReferencePropagationChecks();
            // Raised on the completed path only, whether or not the source may proceed.
            ReferencePropagationChecksRequested?.Invoke(this, EventArgs.Empty);
            return sourceCanProceed;
        }
        catch (OperationCanceledException)
        {
            // Rows already added stay visible; only the state and status text change.
            _referencePropagationCheckState = "cancelled";
            StatusText = ReferenceText.Pick("Comprobación cancelada · sin propagar", "Check cancelled · nothing propagated");
            StatusDetail = ReferenceText.Pick("Las asignaciones, las solicitudes pendientes y los resultados anteriores se conservan.", "Assignments, pending requests and previous results are unchanged.");
            NotifyReferencePropagationChecks();
            return false;
        }
        catch (Exception error)
        {
            // Any other failure, including report writing, returns false with the error message as
            // detail.
            _referencePropagationCheckState = "unavailable";
            StatusText = ReferenceText.Pick("Comprobación no disponible · no se ha propagado", "Check unavailable · nothing propagated");
            StatusDetail = error.Message;
            NotifyReferencePropagationChecks();
            return false;
        }
        finally
        {
            // The shared field is cleared only if it still holds this run's source, so a source
            // stored by a later run is kept.
            if (ReferenceEquals(_runCancellation, runCancellation))
            {
                _runCancellation = null;
            }
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every load and validation step runs before any displayed field is assigned, so a failure
    /// leaves the previous result shown, restores the run selection and reports the error.
    /// </summary>
    private async Task OpenHistoricalRunAsync(RunRecord run)
    {
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            var snapshotPath = Path.Combine(run.OutputDirectory, "project_snapshot.resinatonce.json");
            // Runs without a snapshot file cannot be reopened; finally still clears IsBusy after
            // this early return.
            if (!File.Exists(snapshotPath))
            {
                RestoreDisplayedRunSelection();
                StatusDetail = "Esta ejecución antigua no conserva una instantánea del proyecto.";
                return;
            }
            var project = await new ProjectStore().LoadAsync(snapshotPath);
            var origin = project.ControlMolecularOrigin;
            if (origin is not null)
                await Task.Run(() => MolecularOriginVerification.Verify(origin));
            var results = ResultLoader.Load(run.OutputDirectory);
            ValidateResultDisplay(project, run, results);
            // The batch already on screen is reused when it contains this run id; otherwise a
            // batch file is searched for in the run's output directory.
            var batch = _displayedBatch?.Entries.Any(entry => entry.RunId == run.RunId) == true
                ? _displayedBatch : null;
            var batchPath = batch is null ? FindResultBatch(run.OutputDirectory) : null;
            if (batch is null)
                batch = batchPath is null ? null
                    : await new BatchResultService().LoadAsync(batchPath, project.Name, false);
            // Batch validation also precedes the assignments below.
            if (batch is not null) ValidateBatchDisplay(batch);
            _resultProject = project;
            _results = results;
            // The run becomes both the result run and the active run.
            _resultRun = _activeRun = run;
            LoadResultViews();
            RaiseResultCommandStates();
            if (batch is not null)
            {
                ApplyBatchSnapshot(batch);
            }
            else
            {
                // With no batch, batch state, navigation, the report command and the
                // BatchReportPath binding are reset.
                _displayedBatch = null;
                _batchReportPath = null;
                BatchResultsView = null;
                ClearBatchResultNavigation();
                OpenBatchReportCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(BatchReportPath));
            }
            // Selection is restored after the swap so it reflects the run now displayed.
            RestoreDisplayedRunSelection();
            ResultsUpdated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error)
        {
            RestoreDisplayedRunSelection();
            ShowError("No se pudo abrir el resultado", error);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
