using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Tables are shown as read-only views: one text column per CSV column, rows in file order.</summary>
    private static DataView ToDataView(CsvTable table, string? title = null)
    {
        var data = new DataTable(title ?? "");
        foreach (var column in table.Columns) data.Columns.Add(column, typeof(string));
        // A cell the row does not hold stays empty rather than being filled with a guessed value.
        foreach (var row in table.Rows) data.Rows.Add(table.Columns.Select(c => (object)(row.GetValueOrDefault(c) ?? "")).ToArray());
        return data.DefaultView;
    }

    /// <summary>The view model already reports to the user through MessageBox (see recovery); failures use the same path.</summary>
    private static Task AlertAsync(string message)
    {
        MessageBox.Show(message, UiText.L("Aviso", "Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return Task.CompletedTask;
    }

    private static string T(string es, string en) => UiText.L(es, en);

    private static string SharedText(string es, string en) => UiText.L(es, en);

    /// <summary>The saved mono-exponential criterion text is the one MonoexponentialSummaryText writes for that scope.</summary>
    private static string ResultScopeSavedMonoCriterion(SavedMonoexponentialView? view, bool selected)
        => new MonoexponentialSummaryText().Describe(view!, selected);

    /// <summary>The assistant's convection summary kept by AcceptConvectionDiagnostic.</summary>
    public string? ConvectionDiagnostic => _flowSummary;

    /// <summary>The reference assistant accepts a suggestion through the same path as "use this peak as reference".</summary>
    public Task AcceptReferenceSuggestionAsync(ReferenceScan scan, ReferenceSelection reference) => UsePeakAsReferenceAsync(reference, scan);

    /// <summary>The component viewer commits through the same reload that membership and calibration changes use.</summary>
    public Task ReloadComponentResultsAsync(ComponentRevisionUpdate? update) => FinishCalibrationMutationAsync(update);

    /// <summary>
    /// The "state version" a background pass compares before publishing its rows: the recovery
    /// revision moves when the project or ramp is replaced, the dirty epoch on every edit; both only
    /// grow, so their sum changes whenever either does.
    /// </summary>
    private int _projectStateVersion => unchecked((int)(_recoveryRevision + _recoveryDirtyEpoch));

    /// <summary>Acquisitions of the profile's own experiment list that the data folder actually holds.</summary>
    private static IReadOnlyList<NumericExperimentInfo> expressionProfileExperiments(string expression, IReadOnlyList<NumericExperimentInfo> all)
    {
        var wanted = PelbeTor.Core.ExperimentExpression.Parse(expression).ToHashSet();
        return all.Where(e => wanted.Contains(e.Number)).OrderBy(e => e.Number).ToArray();
    }

    /// <summary>
    /// The not-found behavior a profile that leaves it empty falls back to: "stop" (fail closed, the
    /// ramp is not calculated without its reference), or "duplicate-bands-shape" when that feature
    /// is active (the reference is sought again with the shape of duplicated bands).
    /// </summary>
    private static string? originalReferenceNotFoundBehavior(CalibrationProfile profile, bool duplicateBandsShape)
        => duplicateBandsShape ? "duplicate-bands-shape" : "stop";

    /// <summary>Optional behaviours are switched on by name in the user's preferences; none is on by default.</summary>
    private bool active(string feature) => _preferences.Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>
    /// A profile's ramps were described again (d20 and gradient bounds rewritten by RampDetector):
    /// republish the ramp context, mark the recovery state dirty and refresh the notice. d20 itself is kept.
    /// </summary>
    private void ResetD20()
    {
        NotifyRampContext();
        MarkRecoveryDirty();
        RefreshScientificConfigurationNotice();
    }

    /// <summary>The open ramp recognised afresh from disk (a clone, so the scan never edits the sample).</summary>
    private ReferenceScan? _referenceScan
        => InternalReferenceRecognition.Scan(AnalysisRunner.Clone(_project.Sample), DetectionProfiles(), Settings.CustomCalibration);

    /// <summary>The batch row a propagation target comes from, with the reference point or window it holds.</summary>
    private sealed record BatchRecordMetadata(BatchSample sample, ReferenceSelection? selectedReferencePoint, ReferenceExtractionSpec? referenceExtraction);

    /// <summary>
    /// One record per batch row: its preparation signature, whether it holds an enabled reference whose
    /// review no longer asks for one, and its primary (else first) enabled reference with the extraction
    /// window it uses. readyOnly keeps the rows already calculated.
    /// </summary>
    private IEnumerable<(string signature, bool hasReadyReference, BatchRecordMetadata metadata)> DiscoverBatchRecords(bool readyOnly)
    {
        foreach (var sample in BatchSamples.ToArray())
        {
            var configuration = sample.Configuration;
            if (readyOnly && configuration.PreparationState != "Calculado") continue;
            var enabled = configuration.References.Where(r => r.Enabled).ToArray();
            var reference = enabled.FirstOrDefault(r => r.IsPrimary) ?? enabled.FirstOrDefault();
            yield return (configuration.PreparationSignature ?? "",
                enabled.Any(r => r.Review is { RequiresReview: false }),
                new BatchRecordMetadata(sample, reference, configuration.ReferenceExtraction ?? reference?.Extraction));
        }
    }

    /// <summary>
    /// The source row judges the point the ramp already holds (the scan's selection, primary first)
    /// with the same preflight the newer pass uses, so a source passes only after its review validates.
    /// </summary>
    private ReferencePropagationCheckRow referencePropagationCheckForSource(SampleConfiguration source, ReferenceScan scan)
    {
        var selection = scan.Selection ?? throw new InvalidOperationException(ReferenceText.Pick(
            "La rampa de origen no conserva un punto de referencia que comprobar.", "The source ramp holds no reference point to check."));
        return new ReferencePropagationCheckRow
        {
            TargetId = SelectedBatchSample?.Id, Identity = RampIdentity, ReferenceLabel = selection.Label,
            Check = ReferenceSignalPreflight.Assess(scan, selection, PeakSearchRadiusPpm, Settings, true),
            RequiresPointReview = source.SelectionMappingError.Length > 0,
            InputHashes = scan.Inputs.ToArray(), SampleSnapshotSha256 = ScientificReliability.Hash(source)
        };
    }

    /// <summary>
    /// A target row scans the target ramp and judges its reference point (else a point at its extraction
    /// window's centre) with the same preflight as the source. A scan that fails keeps a visible
    /// "scan_failed" row built on the resolved directory, with presence unstated, as the older pass does.
    /// </summary>
    private ReferencePropagationCheckRow referencePropagationCheckForTarget(BatchRecordMetadata metadata, ReferenceSignalCheck directory, bool target)
    {
        var configuration = metadata.sample.Configuration;
        var extraction = metadata.referenceExtraction;
        var selection = metadata.selectedReferencePoint ?? new ReferenceSelection
        {
            Label = "δ " + extraction!.CenterPpm.ToString("0.0000", CultureInfo.InvariantCulture) + " ppm",
            Ppm = extraction.CenterPpm, Enabled = true, Extraction = extraction
        };
        ReferenceSignalCheck check;
        ReferenceInputHash[] inputs = [];
        try
        {
            var scan = InternalReferenceRecognition.Scan(AnalysisRunner.Clone(configuration), DetectionProfiles(), Settings.CustomCalibration);
            check = ReferenceSignalPreflight.Assess(scan, selection, PeakSearchRadiusPpm, Settings, !target);
            inputs = scan.Inputs.ToArray();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            check = directory with { Code = "scan_failed", IsSource = !target, SignalPresent = null, Details = error.Message };
        }
        return new ReferencePropagationCheckRow
        {
            TargetId = metadata.sample.Id, Identity = metadata.sample.Display, ReferenceLabel = selection.Label, Check = check,
            RequiresPointReview = configuration.SelectionMappingError.Length > 0,
            InputHashes = inputs, SampleSnapshotSha256 = ScientificReliability.Hash(configuration)
        };
    }

    /// <summary>
    /// Writes the shown rows as a hashed report (check.json and its .sha256.json beside it). The report
    /// is evidence of the pass, not part of it: a write failure leaves path and hash empty, which the
    /// caller reports as "not saved", rather than replacing the pass's own outcome.
    /// </summary>
    private void exportReferencePropagationChecks(ReferenceScan scan, SampleConfiguration source)
    {
        _referencePropagationCheckReportPath = ""; _referencePropagationCheckHash = "";
        try
        {
            var runRoot = Path.Combine(Settings.OutputRoot, "ReferenceChecks",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N"));
            var reportPath = Path.Combine(runRoot, "check.json");
            var report = new
            {
                schemaVersion = "reference-propagation-check.v1", checkedAt = _referencePropagationCheckedAt,
                checkCount = ReferencePropagationChecks.Count, expectedCheckCount = _referencePropagationExpectedChecks,
                application = "ResinDrareDex", localOnly = true, remoteUploadPerformed = false, propagated = false,
                applicationVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
                settingsSha256 = ScientificReliability.Hash(Settings), sourceSha256 = ScientificReliability.Hash(source),
                sourceInputHashes = scan.Inputs,
                checks = ReferencePropagationChecks.Select(row => new { row.TargetId, row.Identity, row.ReferenceLabel, row.RequiresPointReview, row.SampleSnapshotSha256, row.InputHashes, row.Check }).ToArray()
            };
            // WriteJsonAndHashAsync does not resume on the caller's context, so waiting here cannot deadlock the UI thread.
            var hash = TraceabilityService.WriteJsonAndHashAsync(reportPath, report).GetAwaiter().GetResult();
            TraceabilityService.WriteJsonAndHashAsync(Path.Combine(runRoot, "check.sha256.json"), new { file = "check.json", sha256 = hash }).GetAwaiter().GetResult();
            _referencePropagationCheckReportPath = reportPath; _referencePropagationCheckHash = hash;
            AddAuditFeed("reference.propagation.preflight", reportPath + "; SHA256=" + hash);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StatusDetail = error.Message; }
    }

    /// <summary>Status line after a failed background operation: what failed and why, in the active language.</summary>
    private static string busyFailureStatus(string title, Exception exception, string operation)
        => title + " (" + operation + "): " + exception.Message;

    /// <summary>
    /// The run job of "Calcular" (one ramp), "Calcular lote" and "Calcular resina": includeSample takes
    /// the marked batch rows, promoteToResin only those of the current resin (SelectTargets). Every
    /// ramp is checked before anything is written; one failing ramp stops the start, because the UI
    /// promises that no ramp is excluded automatically.
    /// </summary>
    private async Task ExecuteAnalysesAsync(bool includeSample, bool promoteToResin = false)
    {
        if (IsBusy) return;
        SyncProjectCollections();
        if (!CheckReferenceEngineCompatibilityBeforeCalculation(includeSample, promoteToResin) || !ReviewScientificConfigurationBeforeCalculation()) return;
        var targets = SelectTargets(includeSample, promoteToResin);
        if (targets.Length == 0)
        {
            StatusText = T("No hay rampas marcadas para calcular", "No ramps are selected for calculation");
            return;
        }
        var template = CreateDosySnapshot(false);
        // Each ramp runs on its own copy of its saved configuration under the editor's settings, the same way the reference review builds it.
        var projects = targets.Select(target =>
        {
            var p = AnalysisRunner.Clone(template);
            p.Sample = AnalysisRunner.Clone(target.Configuration);
            p.SampleName = target.Name;
            p.Name = string.IsNullOrWhiteSpace(target.ProjectName) ? template.Name : target.ProjectName;
            return p;
        }).ToArray();
        var failures = new List<(BatchSample sample, string reason)>();
        for (int i = 0; i < targets.Length; i++)
        {
            try
            {
                AnalysisRunner.Validate(projects[i], true);
                AdaptiveDiffusionSupportPlanner.RequireCompatible(projects[i].Settings);
                var sample = projects[i].Sample;
                // A local reference request still open (assignment errors with neither a transfer nor a no-reference decision) is not calculated.
                if (sample.ReferenceAssignmentErrors.Count > 0 && sample.ReferenceFactorTransfer == null && sample.NoInternalReferenceDecision == null)
                    throw new InvalidOperationException(ReferenceText.Pick("La solicitud local sigue pendiente; elija una alternativa explícita.",
                        "The local request is still pending; choose an explicit alternative."));
                sample.NoInternalReferenceDecision?.Validate(sample, targets[i].Name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { failures.Add((targets[i], ex.Message)); }
        }
        SetCalculationReviewFindings(failures);
        if (failures.Count > 0)
        {
            CurrentPageIndex = 3;
            StatusText = T("Cálculo no iniciado: revise las rampas con avisos", "Calculation not started: review the ramps with findings");
            StatusDetail = string.Join("\n", failures.Select(f => f.sample.Display + ": " + f.reason));
            return;
        }

        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var projectRoot = Path.Combine(Settings.OutputRoot, SafeName(template.Name));
        var batchDirectory = includeSample ? Path.Combine(projectRoot, stamp + "_batch") : null;
        // Entries and targets stay index-paired (MarkUnstartedBatchEntries relies on it); an entry is replaced by its reloaded result when its ramp completes.
        var entries = new List<BatchReportEntry>();
        foreach (var p in projects)
        {
            var run = new RunRecord { RunId = Guid.NewGuid(), ProjectName = p.Name, SampleName = p.SampleName, Status = "Pendiente", ProjectDirectory = batchDirectory ?? projectRoot };
            run.OutputDirectory = batchDirectory is not null
                ? Path.Combine(batchDirectory, $"{SafeName(p.SampleName)}_{run.RunId:N}")
                : Path.Combine(projectRoot, $"{SafeName(p.SampleName)}_{stamp}_{run.RunId:N}");
            entries.Add(new BatchReportEntry(p, run, null));
        }
        _runCancellation = new CancellationTokenSource();
        var ct = _runCancellation.Token;
        IsBusy = true;
        BatchReportEntry? last = null;
        int completed = 0, failed = 0;
        bool cancelled = false;
        try
        {
            var convection = await PrepareAutomaticConvectionAsync(template, targets.ToDictionary(t => t.Id), ct);
            for (int i = 0; i < targets.Length && !cancelled; i++)
            {
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                var (p, run, _) = entries[i];
                var target = targets[i];
                var directory = run.OutputDirectory;
                StatusText = T($"Calculando rampa {i + 1} de {targets.Length}", $"Calculating ramp {i + 1} of {targets.Length}");
                StatusDetail = target.Display;
                target.Status = T("Calculando", "Calculating");
                try
                {
                    Directory.CreateDirectory(directory);
                    var job = AnalysisRunner.CreateJob(p, run);
                    var manifest = await _traceability.CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct);
                    // Upper case: the archive check (LoadTransferSource) compares these ordinally with Convert.ToHexString of the file.
                    run.InputManifestSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.InputManifest), manifest, ct)).ToUpperInvariant();
                    run.ConfigurationSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.Job), job, ct)).ToUpperInvariant();
                    var progress = new Progress<string>(AppendLog);
                    // Compute writes the result tables and native_results.json into job.OutputDirectory.
                    await Task.Run(() => new NativeAnalysisService().Compute(p, job, progress, ct), ct);
                    await AnalysisRunner.VerifyInputUnchangedAsync(job, manifest, ct);
                    if (convection.TryGetValue(target.Id, out var assessment))
                        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.AutomaticConvection), new AutomaticConvectionRecord(assessment), ct);
                    // The snapshot is the ramp alone: the batch rows and run history belong to the project file.
                    var snapshot = AnalysisRunner.Clone(p);
                    snapshot.Samples = [];
                    snapshot.Runs = [];
                    await new ProjectStore().SaveAsync(snapshot, Path.Combine(directory, ResultFiles.ProjectSnapshot), ct);
                    run.Status = "Completado";
                    run.CompletedUtc = DateTimeOffset.UtcNow;
                    await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.Run), run, ct);
                    await AuditAsync("Cálculo", p.SampleName + " · exp. " + p.Sample.ExperimentExpression + " → " + directory, run.RunId, directory, ct);
                    // The result is shown only as read back from its folder, so the screen never shows what was not saved.
                    var loaded = await new RunTraceService().LoadResultAsync(run, ct);
                    ValidateResultDisplay(loaded.Project, run, loaded.Results);
                    entries[i] = last = new BatchReportEntry(loaded.Project, run, loaded.Results);
                    // The weighings are now used by a finished calculation; the signature lets the reference propagation skip this source.
                    // A target that is no batch row (SelectTargets' clone of the edited ramp) stands for _project.Sample.
                    var configuration = BatchSamples.Contains(target) ? target.Configuration : _project.Sample;
                    configuration.PreparationState = "Calculado";
                    configuration.PreparationSignature = ScientificReliability.Hash(new
                    {
                        configuration.DataRoot, configuration.ExperimentExpression, configuration.ProcessNumber,
                        configuration.SoluteMassMg, configuration.SolventMassMg
                    });
                    target.Status = "Completado";
                    target.LastOutputDirectory = directory;
                    target.RefreshPreparation();
                    completed++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    run.Status = target.Status = "Cancelado";
                    run.Error = "Cancelado durante el cálculo / Cancelled during the calculation.";
                    cancelled = true;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // One ramp's failure is recorded on its row and the batch goes on with the next ramp.
                    run.Status = target.Status = "Error";
                    run.Error = ex.Message;
                    failed++;
                    AppendLog($"ERROR {target.Display}: {ex}");
                }
                if (batchDirectory is not null) await CheckpointBatchExecutionAsync(batchDirectory, entries);
            }
            if (cancelled && batchDirectory is not null) MarkUnstartedBatchEntries(entries, targets, true);
            if (batchDirectory is not null) await CheckpointBatchExecutionAsync(batchDirectory, entries, finalize: true);
            foreach (var entry in entries.Where(e => e.Results is not null)) Runs.Insert(0, entry.Run);
            RefreshRuns();
            if (last is not null)
            {
                _resultProject = last.Project;
                _results = last.Results;
                _resultRun = _activeRun = last.Run;
                LoadResultViews();
                RaiseResultCommandStates();
                ResultsUpdated?.Invoke(this, EventArgs.Empty);
                CurrentPageIndex = 4;
            }
            MarkRecoveryDirty();
            StatusText = cancelled
                ? T($"Cálculo cancelado · {completed} de {targets.Length} rampas completadas", $"Calculation cancelled · {completed} of {targets.Length} ramps completed")
                : T($"Cálculo terminado · {completed} de {targets.Length} rampas completadas" + (failed > 0 ? $" · {failed} con error" : ""),
                    $"Calculation finished · {completed} of {targets.Length} ramps completed" + (failed > 0 ? $" · {failed} failed" : ""));
            StatusDetail = batchDirectory ?? last?.Run.OutputDirectory ?? string.Join("\n", entries.Select(e => e.Run.Error).Where(e => e is not null));
            await SaveProjectIfKnownAsync();
            // With nothing completed there is no result page to show the failure on, so it is reported like any other failed job.
            if (last is null && failed > 0) await AlertAsync(StatusText + "\n" + StatusDetail);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled before the first ramp started (during the convection check): nothing ran.
            MarkUnstartedBatchEntries(entries, targets, true);
            StatusText = T("Cálculo cancelado antes de empezar", "Calculation cancelled before it started");
        }
        catch (Exception ex) { ShowError(T("No se pudo completar el cálculo", "The calculation could not be completed"), ex); }
        finally
        {
            IsBusy = false;
            _runCancellation?.Dispose();
            _runCancellation = null;
        }
    }

    /// <summary>
    /// The retained result whose transformed-data table this is (by reference: the table is only ever
    /// handed out from its own bundle), the displayed one first; null for a table no result owns, such as EmptyData().
    /// </summary>
    private BatchReportEntry? TransformData(CsvTable transformed)
    {
        if (_resultProject is not null && _resultRun is not null && ReferenceEquals(_results?.TransformedData, transformed))
            return new BatchReportEntry(_resultProject, _resultRun, _results);
        return _reportEntries.FirstOrDefault(e => ReferenceEquals(e.Results?.TransformedData, transformed));
    }

    private static CsvTable EmptyData() => new([], []);

    /// <summary>Same acquisition: same data folder, same experiment numbers and same processing number.</summary>
    private static bool SameSampleExperiment(SampleConfiguration a, SampleConfiguration b)
        => ReferenceEquals(a, b)
           || SameResin(a.DataRoot, b.DataRoot) && a.ProcessNumber == b.ProcessNumber
              && PelbeTor.Core.ExperimentExpression.Parse(a.ExperimentExpression).SequenceEqual(PelbeTor.Core.ExperimentExpression.Parse(b.ExperimentExpression));

    /// <summary>The ramp as the quality audit compares it: its acquisition, and its enabled standards (primary first) as the spectrum names them.</summary>
    private static QualitySelection SelectionForSample(SampleConfiguration sample)
        => new(sample.DataRoot, sample.ExperimentExpression, sample.ProcessNumber,
            string.Join("; ", sample.References.Where(r => r.Enabled).OrderByDescending(r => r.IsPrimary).Select(r => r.SpectrumName)));

    private sealed record PreparedSignal(double[] BSi, double[] Intensity);

    /// <summary>The b values (s/m²) and intensities of one read signal, after the same consistency check every workbench curve passes.</summary>
    private static PreparedSignal PrepareSignal(object extracted, int index)
    {
        var signal = extracted as WorkbenchSignal ?? throw new InvalidOperationException(T($"La señal {index + 1} no se pudo leer.", $"Signal {index + 1} could not be read."));
        try { signal.Validate(); }
        catch (InvalidDataException error) { throw new InvalidOperationException(T($"Señal {index + 1}: ", $"Signal {index + 1}: ") + error.Message, error); }
        return new(signal.BSi, signal.Intensity);
    }

    /// <summary>
    /// Reads one selected signal from a prepared native state (its spectra and the b values the run
    /// itself uses) with the workbench extraction, after checking the state read exactly the ramp's
    /// acquisitions in order.
    /// </summary>
    private static object[] ExtractForRead(object thread, PeakSelection peak, AnalysisSettings settings, TraceabilityService trace, IReadOnlyList<int> experiments)
    {
        var state = thread as NativeRunState ?? throw new InvalidOperationException(T("El cálculo preparado no conserva sus espectros.", "The prepared calculation did not retain its spectra."));
        if (state.LoadedSpectra is not { } spectra || !spectra.Select(s => s.ExperimentNumber).Order().SequenceEqual(experiments.Order()))
            throw new InvalidOperationException(T("Los espectros leídos no son los experimentos de la rampa.", "The spectra read are not the ramp's experiments."));
        return [ExtractWorkbenchSignal(state, peak, settings, "", "measured-D preview · " + peak.Label)];
    }

    /// <summary>Retains a first family ppm–M revision read from the shown map, under the selected molecular calibration.</summary>
    public Task SaveVerifiedFamilyMapCalibrationAsync(DosyMapResult map, long generation, string? sourceHash, string context, string verifiedSolvent, CancellationToken ct)
        => RetainFamilyMapRevisionAsync(FamilyMapRevisionFromMap(map, generation, sourceHash, verifiedSolvent, Settings.MolecularCalibration, null), context, ct);

    /// <summary>Retains a revision that follows <paramref name="revision"/> in its own family, read again from the shown map.</summary>
    public Task EditVerifiedFamilyMapCalibrationAsync(DosyMapResult map, long generation, string? sourceHash, string context, string verifiedSolvent, FamilyMapCalibrationRevision revision, CancellationToken ct)
        => RetainFamilyMapRevisionAsync(FamilyMapRevisionFromMap(map, generation, sourceHash, verifiedSolvent, revision.Family, revision.RevisionId), context, ct);

    /// <summary>
    /// One point per modelled column: its ppm and the MwOSY mass (corrected D) at the column's largest
    /// weight. Excluded and reference columns, columns a screened map did not route as continuous, and
    /// masses outside the calibration give no point. The revision hash is computed last, over the rest.
    /// </summary>
    private FamilyMapCalibrationRevision FamilyMapRevisionFromMap(DosyMapResult map, long generation, string? sourceHash, string verifiedSolvent, string family, Guid? previous)
    {
        ArgumentNullException.ThrowIfNull(map);
        string source = FamilyMapCalibration.SourceFingerprint(map);
        if (sourceHash is not null && !string.Equals(sourceHash, source, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(UiText.L("El mapa cambió desde que se abrió la calibración; vuelva a abrirla.", "The map changed since the calibration was opened; reopen it."));
        if (string.IsNullOrWhiteSpace(family))
            throw new InvalidOperationException(UiText.L("Seleccione primero una calibración molecular.", "Select a molecular calibration first."));
        string solvent = (string.IsNullOrWhiteSpace(verifiedSolvent) ? map.Calibration.GetValueOrDefault("Solvent", "") : verifiedSolvent).Trim();
        if (solvent.Length == 0)
            throw new InvalidOperationException(UiText.L("El mapa no tiene disolvente verificado; no se guarda la calibración.", "The map has no verified solvent; the calibration is not saved."));
        var mass = map.Axis("MwOSY", false, true);
        var points = new List<FamilyMapCalibrationPoint>();
        for (int j = 0; j < map.Ppm.Length; j++)
        {
            if (map.Excluded[j] || map.ReferenceRegions.Any(r => r.Contains(j)) || map.Attenuation is { } screen && screen.Columns[j].Route != "continuous") continue;
            var weights = map.ColumnWeights(j);
            if (!(weights.Max() > 0)) continue;
            double m = mass[Array.IndexOf(weights, weights.Max())];
            if (double.IsFinite(m) && m > 0) points.Add(new(map.Ppm[j], m));
        }
        if (points.Count == 0)
            throw new InvalidOperationException(UiText.L("Ninguna columna modelada del mapa da una masa finita; no hay nada que calibrar.", "No modelled column of the map gives a finite mass; there is nothing to calibrate."));
        var sample = map.Project.Sample;
        var revision = new FamilyMapCalibrationRevision
        {
            PreviousRevisionId = previous, Family = family, Points = points, SourceMapHash = source, Actor = Environment.UserName,
            Context = new()
            {
                Solvent = solvent, Nucleus = map.Calibration.GetValueOrDefault("ObservedNucleus") is { Length: > 0 } nucleus ? nucleus : "1H",
                DataRoot = sample.DataRoot, ExperimentExpression = sample.ExperimentExpression, ProcessNumber = sample.ProcessNumber,
            },
            // Only the window knows which map generation it showed, so the reason records it for review.
            Reason = $"DOSY map {map.Folder} · generation {generation}",
        };
        revision.RevisionSha256 = revision.ComputeSha256();
        return revision;
    }

    private sealed partial class MonoexponentialSummaryText
    {
        private static string Pick(string es, string en) => ReferenceText.Pick(es, en);

        /// <summary>Saved cells are written with the invariant decimal point; Spanish text shows a decimal comma.</summary>
        private static string FormatSpanish(string value) => value.Replace('.', ',');
    }
}
