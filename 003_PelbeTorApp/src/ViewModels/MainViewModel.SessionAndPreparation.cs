/*
 * Handles session reset, sample weighings, temperature settings, the display theme and preparation
 * of the TTMS source archive. Reset captures recovery state and prompts to save only if the
 * session differs from a blank one. It then builds a new in-memory project and captures recovery
 * state again. The preparation commands all finish through one method that raises every
 * weighing-related property together. Each temperature setter writes straight into Settings and
 * then refreshes one fixed list of dependent properties. TTMS preparation runs on a worker thread
 * with cancellation. It checks that the project and editor stamp are unchanged before returning
 * its result.
 */
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public AsyncRelayCommand ResetSessionCommand { get; }
    public AsyncRelayCommand ReadPreparationCommand { get; }
    public RelayCommand ConfirmPreparationCommand { get; }
    public event EventHandler? SessionReset;
    /// <summary>
    /// Text depends on the sample's preparation source kind.
    /// </summary>
    public string PreparationNote
    {
        get
        {
            var sample = _project.Sample;
            // For "ramp-title" with no observations, control falls through to the stored note.
            if (sample.PreparationSourceKind == "ramp-title")
            {
                var exact = sample.PreparationObservations.FirstOrDefault();
                if (exact is not null) return UiText.F($"Pesadas del title del experimento {exact.Experiment}, dentro de esta rampa.");
            }
            if (sample.PreparationSourceKind == "suggested-title")
                return UiText.T("Pesadas sugeridas de un title fuera de esta rampa. Confirme o edite las dos cantidades.");
            return UiText.T(sample.PreparationNote);
        }
    }
    public string PreparationIdentity => UiText.F($"Pesadas de {RampIdentity}");
    /// <summary>
    /// Does nothing while busy. Any exception after the first recovery capture is reported as an
    /// error instead of propagating.
    /// </summary>
    private async Task ResetSessionAsync()
    {
        if (IsBusy) return;
        // The recovery capture happens before the prompt, so the pre-reset state is captured even
        // when the user answers No and discards changes.
        await CaptureRecoveryAsync("before-reset");
        try
        {
            // The session counts as changed if any data root, collection entry, project file or
            // non-zero mass exists.
            var changed = !string.IsNullOrWhiteSpace(DataRoot) || BatchSamples.Count > 0 ||
                Peaks.Count > 0 || References.Count > 0 || Runs.Count > 0 || _project.ProjectFilePath is not null ||
                SoluteMassMg != 0d || TotalMassMg != 0d;
            // A session also counts as changed when its names differ from the default names in
            // either language. For example, a "New DOSY project" named "Sample 1" with no data
            // resets without any prompt.
            if (changed ||
                ProjectName is not ("Nuevo proyecto DOSY" or "New DOSY project" or "Nuevo proyecto de resinas" or "New resin project") ||
                SampleName is not ("Muestra 1" or "Sample 1"))
            {
                // Cancel is the default answer. Yes saves first and abandons the reset if the save
                // reports failure. No falls through and discards the changes.
                var r = MessageBox.Show(UiText.T("¿Guardar el proyecto antes de resetear?\n\nSí: guardar y empezar de cero.\nNo: descartar los cambios de esta sesión.\nCancelar: seguir trabajando.\n\nLos datos Bruker y los resultados ya guardados no se borran."),
                    "ResinDrareDex", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (r == MessageBoxResult.Cancel) return;
                if (r == MessageBoxResult.Yes && !await SaveProjectAsync()) return;
            }
            ResetActiveProject();
            // Marked as saved before the new-session capture, so the blank project does not start
            // out flagged as having unsaved changes.
            MarkRecoverySaved();
            await CaptureRecoveryAsync("new-session");
        }
        catch (Exception exception) { ShowError("No se pudo resetear la sesión", exception); }
    }

    // Reset creates a new working project in memory only. It never deletes Phi/Bruker
    // files, result files, reports, or previously saved .diffproj archives.
    private void ResetActiveProject()
    {
        // Also guarded here, so a reset never swaps the project while work is running.
        if (IsBusy) return;
        // The previous settings object is kept, so the executable path and project and output
        // roots carry over into the fresh project's settings.
        var old = Settings;
        _project = new AnalysisProject();
        _recoveryRevision++;
        // A new project starts with the "ps" molecular calibration and an origin text recording it
        // as a default to review.
        _project.Settings.MolecularCalibration = "ps"; _project.Settings.MolecularCalibrationOrigin = "New project; PS dilute curve. Review polymer applicability.";
        // Clears all cached flow review, request, audit, summary and screen state, so nothing from
        // the old project survives.
        _flowReview = null; _flowRequest = null; _lastFlowAudit = null; _flowSummary = null; _flowContextKey = null; _flowScreen = Array.Empty<FlowConclusion>();
        _project.Name = UiText.T("Nuevo proyecto de resinas"); _project.SampleName = UiText.T("Muestra 1");
        Settings.MatlabExecutable = old.MatlabExecutable; Settings.ProjectRoot = old.ProjectRoot; Settings.OutputRoot = old.OutputRoot;
        _selectedBatchSample = null; _selectedRun = null; _spectrum = null; SelectionScopeIndex = ReferenceReviewScope.Ramp;
        SelectedExperiment = null; SelectedPeak = null; SelectedReference = null;
        // Experiments and batch samples are cleared explicitly before collections are synced from
        // the new project.
        Experiments.Clear(); BatchSamples.Clear(); SyncCollectionsFromProject(); ClearResultViews();
        RetainScientificConfigurationBaseline();
        LogText = ""; AuditFeed.Clear();
        CursorIndex = 0; CursorPpm = 0; CursorIntensity = 0;
        NewPeakLabel = UiText.F($"Pico {1}"); SelectedReferencePreset = ReferencePresets[0]; NewReferenceLabel = "TTMS"; NewReferenceRadius = 3.65; NewReferencePrimary = true;
        RaiseAllProjectProperties();
        // These properties are raised in addition to `RaiseAllProjectProperties`.
        foreach (var n in new[] { nameof(SelectedBatchSample), nameof(SelectedRun), nameof(SpectrumPpm), nameof(SpectrumIntensity), nameof(CursorLabel), nameof(BatchReportPath), nameof(SelectedResultSignal) })
            OnPropertyChanged(n);
        SpectrumUpdated?.Invoke(this, EventArgs.Empty); ResultsUpdated?.Invoke(this, EventArgs.Empty); CurrentPageIndex = 0;
        // Raised after all property notifications and the page reset, so handlers see the finished
        // blank session.
        SessionReset?.Invoke(this, EventArgs.Empty);
        StatusText = "Sesión reseteada"; StatusDetail = "Puede importar otra resina o lote. No se ha borrado ningún archivo.";
    }

    /// <summary>
    /// With `manual` true, the sample is marked as manually prepared before the refresh. Every
    /// weighing-related property is raised together, because any of them may change.
    /// </summary>
    private void NotifyPreparationChanged(bool manual = false)
    {
        if (manual) PreparationService.MarkManual(_project.Sample);
        _selectedBatchSample?.RefreshPreparation();
        foreach (var n in new[] { nameof(SoluteMassMg), nameof(SolventMassMg), nameof(TotalMassMg), nameof(PreparationTitle), nameof(PreparationSource), nameof(PreparationNote), nameof(PreparationIdentity) }) OnPropertyChanged(n);
    }
    private void ConfirmPreparation()
    {
        if (IsBusy) return;
        // Validation failures from `Confirm` are shown in the status bar rather than in an error
        // dialog. The audit line records the confirmed masses to at most three decimals.
        try { PreparationService.Confirm(_project.Sample); NotifyPreparationChanged(); AddAuditFeed("Pesadas", PreparationIdentity + $": soluto {SoluteMassMg:0.###} mg, total {TotalMassMg:0.###} mg confirmados."); }
        catch (Exception exception) { StatusText = "Revise las pesadas"; StatusDetail = exception.Message; }
    }
    private async Task ReadPreparationAsync()
    {
        if (IsBusy) return;
        try
        {
            // Busy is set inside the `try`, so the `finally` always clears it, including when
            // discovery throws.
            IsBusy = true;
            var sample = _project.Sample;
            // Only experiment discovery runs off the UI thread. Reading the weighings into the
            // sample happens after the `await`.
            var experiments = await Task.Run(() => _spectrumService.Discover(sample.DataRoot, sample.ProcessNumber, DetectionProfiles()));
            PreparationService.ReadForRamp(sample, experiments);
            NotifyPreparationChanged();
            StatusText = "Title de la rampa revisados"; StatusDetail = PreparationNote; AddAuditFeed("Pesadas", PreparationIdentity + ": " + PreparationNote);
        }
        catch (Exception exception) { StatusText = "No se pudieron leer las pesadas"; StatusDetail = exception.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Throws instead of returning false while busy, so the caller cannot mistake a busy state for
    /// a failed save.
    /// </summary>
    public Task<bool> SaveForAccessRecoveryAsync()
    {
        if (IsBusy) throw new InvalidOperationException("El cálculo sigue en curso. Espere a que termine para guardar; no se ha cancelado.");
        return SaveProjectAsync();
    }
    /// <summary>
    /// These four setters store the value unconditionally and always refresh the full temperature
    /// context.
    /// </summary>
    public bool UseAcquisitionTemperature { get => Settings.UseAcquisitionTemperature; set { Settings.UseAcquisitionTemperature = value; NotifyTemperatureContext(); } }
    public bool CorrectTemperature { get => Settings.CorrectTemperature; set { Settings.CorrectTemperature = value; NotifyTemperatureContext(); } }
    public double ReferenceTemperatureK { get => Settings.ReferenceTemperatureK; set { Settings.ReferenceTemperatureK = value; NotifyTemperatureContext(); } }
    public double ManualTemperatureK { get => Settings.ManualTemperatureK; set { Settings.ManualTemperatureK = value; NotifyTemperatureContext(); } }
    public bool CanEditManualTemperature => CanEdit && !UseAcquisitionTemperature;
    public bool CanEditReferenceTemperature => CanEdit && CorrectTemperature;
    public string ManualTemperatureLabel => UseAcquisitionTemperature
        ? ReferenceText.Pick("TEMPERATURA MANUAL (K) · NO SE USA CON TE", "MANUAL TEMPERATURE (K) · NOT USED WITH TE")
        : ReferenceText.Pick("TEMPERATURA MANUAL DE LA MUESTRA (K)", "MANUAL SAMPLE TEMPERATURE (K)");
    public string ThermalCorrectionLabel => ReferenceText.Pick("Corregir D a la temperatura de referencia", "Correct D to the reference temperature");
    public string ManualTemperatureHint => ReferenceText.Pick("Solo se utiliza si desmarca Leer temperatura de adquisición. Con TE activo, este valor se ignora.", "Used only when acquisition temperature is unchecked. This value is ignored while Bruker TE is selected.");
    public string SummaryMembershipLabel => ReferenceText.Pick("En resumen", "In summary");
    public string SummaryMembershipHint => ReferenceText.Pick("Desmarcar En resumen conserva el cálculo de la señal, pero la separa del promedio de la resina. Se guarda para los siguientes cálculos.", "Uncheck In summary to retain the signal result without averaging it into the resin. The decision is saved for subsequent calculations.");
    public string AcquisitionTemperatureSummary
    {
        get
        {
            try
            {
                // The experiment expression must be fully loaded. For example, an expression
                // naming 10 experiments with only 9 in Experiments gives the "load the complete
                // ramp" message instead of statistics.
                var numbers = PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression);
                var available = Experiments.Where(e => numbers.Contains(e.Number)).ToArray();
                if (available.Length != numbers.Length) return ReferenceText.Pick("TE: cargue la rampa completa.", "TE: load the complete ramp.");
                // Uses a settings object forced to TE with no correction. The summary shows
                // acquisition temperatures whatever the user's current toggles are.
                var plan = TemperaturePlan.Create(new AnalysisSettings { UseAcquisitionTemperature = true, CorrectTemperature = false }, available);
                return string.Format(UiText.Culture, ReferenceText.Pick("TE Bruker · media {0:F3} K · mín.–máx. {1:F3}–{2:F3} K · {3} experimentos", "Bruker TE · mean {0:F3} K · min–max {1:F3}–{2:F3} K · {3} experiments"), plan.SampleK, plan.MinimumK, plan.MaximumK, available.Length);
            }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException or ArgumentException) { return exception.Message; }
        }
    }
    public string EffectiveTemperatureSummary
    {
        get
        {
            try
            {
                // Uses the real Settings and every loaded experiment. Only
                // `InvalidOperationException` is turned into display text.
                var plan = TemperaturePlan.Create(Settings, Experiments.ToArray());
                return string.Format(UiText.Culture, ReferenceText.Pick("Próximo cálculo: T muestra = {0:F3} K ({1}); fT = {2:F6}; T usada para Rh = {3:F3} K. {4}", "Next calculation: sample T = {0:F3} K ({1}); fT = {2:F6}; T used for Rh = {3:F3} K. {4}"), plan.SampleK, UseAcquisitionTemperature ? "TE" : "manual", plan.Factor, plan.OutputK, CorrectTemperature ? ReferenceText.Pick("Corrección activada.", "Correction enabled.") : ReferenceText.Pick("Sin normalización térmica de D.", "No temperature normalization of D."));
            }
            catch (InvalidOperationException exception) { return exception.Message; }
        }
    }
    private void NotifyTemperatureContext()
    {
        // One fixed list of names is raised after any temperature setter, including the labels and
        // hints, so dependent bindings re-read together.
        foreach (var name in new[] { nameof(UseAcquisitionTemperature), nameof(CorrectTemperature), nameof(ReferenceTemperatureK), nameof(ManualTemperatureK), nameof(CanEditManualTemperature), nameof(CanEditReferenceTemperature), nameof(AcquisitionTemperatureSummary), nameof(EffectiveTemperatureSummary), nameof(ThermalCorrectionLabel), nameof(ManualTemperatureHint), nameof(ManualTemperatureLabel), nameof(SummaryMembershipLabel), nameof(SummaryMembershipHint) })
            OnPropertyChanged(name);
    }

    public bool DarkDisplayTheme => _preferences.DisplayTheme == "dark";
    public void SaveDisplayTheme(bool dark)
    {
        // The new theme is written to a clone, and the field is replaced only after `Save`
        // returns. If saving throws, the in-memory preferences keep the old theme.
        var preferences = AnalysisRunner.Clone(_preferences); preferences.DisplayTheme = dark ? "dark" : "light";
        _preferencesStore.Save(preferences); _preferences = preferences; OnPropertyChanged(nameof(DarkDisplayTheme));
    }

    /// <summary>
    /// Clones the project and overwrites its references and peaks with clones of the live
    /// collections, so unsynced edits are included.
    /// </summary>
    private AnalysisProject TtmsArchiveSnapshot(ReferenceSelection? reviewedReference = null)
    {
        var project = AnalysisRunner.Clone(_project);
        project.Sample.References = References.Select(AnalysisRunner.Clone).ToList();
        project.Sample.Peaks = Peaks.Select(AnalysisRunner.Clone).ToList();
        if (reviewedReference is not null)
        {
            // Exactly one TTMS reference (label compared case-insensitively) must match the
            // reviewed one's spectrum index and exact ppm value. Zero or several matches throw
            // instead of guessing.
            var targets = project.Sample.References
                .Where(r => r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase) &&
                    r.SpectrumIndex == reviewedReference.SpectrumIndex && r.Ppm == reviewedReference.Ppm).ToArray();
            if (targets.Length != 1)
                throw new InvalidOperationException(
                    ReferenceText.Pick("La definición TTMS cambió; vuelva a abrir la revisión.", "The TTMS definition changed; open review again."));
            project.Sample.References[project.Sample.References.IndexOf(targets[0])] = AnalysisRunner.Clone(reviewedReference);
        }
        return project;
    }

    /// <summary>Working-ramp snapshot for the TTMS review.</summary>
    public AnalysisProject CreateTtmsArchiveReviewSnapshot() => TtmsArchiveSnapshot();

    public async Task<ResinTtmsEditorArchivePreparation> PrepareTtmsSourceArchiveAsync(ReferenceSelection? reviewedReference = null)
    {
        if (IsBusy) throw new InvalidOperationException(
            ReferenceText.Pick("Espere a la operación actual.", "Wait for the current operation."));
        // The project object and editor stamp are captured before the snapshot, so changes made
        // during the background read can be detected.
        var owner = _project;
        var stamp = TransferEditorStamp();
        var snapshot = TtmsArchiveSnapshot(reviewedReference);
        // Stored in `_runCancellation` so a cancel request can reach it. It is disposed and
        // cleared in the `finally`.
        _runCancellation = new CancellationTokenSource();
        var cancellation = _runCancellation.Token;
        IsBusy = true;
        StatusText = ReferenceText.Pick("Comprobando TTMS local · sin ILT ni mapas", "Checking local TTMS · no ILT or maps");
        try
        {
            var reference = await Task.Run(
                () => ResinTtmsSourceArchiveService.Prepare(snapshot, cancellation), cancellation);
            // A different project object or a changed stamp after the `await` throws. The general
            // catch below then sets the "not archived" status with this message.
            if (!ReferenceEquals(owner, _project) || stamp != TransferEditorStamp())
                throw new InvalidOperationException(ReferenceText.Pick(
                    "La configuración cambió durante la lectura. No se ha archivado nada; repita la revisión.", "Settings changed while reading. Nothing was archived; repeat review."));
            StatusText = ReferenceText.Pick("TTMS comprobado · archivo pendiente de confirmación", "TTMS checked · archive awaiting confirmation");
            StatusDetail = reference.Describe(UiText.Language);
            // The result carries the captured owner and stamp alongside the checked reference.
            return new ResinTtmsEditorArchivePreparation { ReferenceOnly = reference, Owner = owner, EditorStamp = stamp };
        }
        catch (OperationCanceledException)
        {
            StatusText = ReferenceText.Pick("Comprobación TTMS cancelada · sin cambios", "TTMS check cancelled · no changes");
            // Cancellation gets its own status, and is rethrown without setting StatusDetail.
            throw;
        }
        catch (Exception exception)
        {
            StatusText = ReferenceText.Pick("TTMS no archivado · requiere revisión", "TTMS not archived · review required");
            StatusDetail = exception.Message;
            throw;
        }
        finally
        {
            // Runs on success, cancellation and failure, so busy state and the token source never
            // outlive the call.
            IsBusy = false;
            _runCancellation?.Dispose();
            _runCancellation = null;
        }
    }
}
