/*
 * Keeps a local recovery journal of the editor's working state and decides when that state may be
 * replaced or closed. WorkingSnapshot clones the live collections into a detached project copy,
 * and CaptureRecoveryAsync writes that copy to the journal one capture at a time. Undo, redo, the
 * history dialog and the close path each capture first and stop if that fails, so edits not yet
 * journaled are not overwritten. A dirty flag and an epoch counter record whether edits arrived
 * while a write was running. The file also blocks calculation when the MATLAB engine meets enabled
 * references that carry an extraction, and holds small hashing and range helpers for transfers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds a detached copy from the observable collections, so later edits in the UI cannot
    /// change a snapshot that is already being written.
    /// </summary>
    private ResinWorkingSnapshot WorkingSnapshot()
    {
        var project = AnalysisRunner.Clone(_project);
        project.Sample.Peaks = Peaks.Select(AnalysisRunner.Clone).ToList();
        project.Sample.References = References.Select(AnalysisRunner.Clone).ToList();
        project.Samples = BatchSamples.Select(AnalysisRunner.Clone).ToList();
        project.Runs = Runs.Select(AnalysisRunner.Clone).ToList();
        // Pins the modification time to the creation time, which keeps the clock out of the
        // captured state.
        project.ModifiedUtc = project.CreatedUtc;
        var batch = _selectedBatchSample;
        if (batch is not null)
        {
            // The selected batch resin's stored configuration can lag behind live edits, so its
            // clone is pointed at the live sample copy instead.
            var match = project.Samples.FirstOrDefault(s => s.Id == batch.Id);
            if (match is not null)
                match.Configuration = project.Sample;
        }
        return new ResinWorkingSnapshot
        {
            Project = project,
            DisplayRun = _resultRun is null ? null : AnalysisRunner.Clone(_resultRun),
            SelectedBatch = _selectedBatchSample?.Id,
            Page = CurrentPageIndex,
            Scope = SelectionScopeIndex,
            NewPeakLabel = NewPeakLabel,
            NewReferenceLabel = NewReferenceLabel,
            NewReferenceRadius = NewReferenceRadius,
            NewReferencePrimary = NewReferencePrimary
        };
    }

    private async Task<bool> CaptureRecoveryAsync(string reason = "working-copy")
    {
        // With no journal, a capture counts as successful only if recovery was never requested. If
        // it was requested but is unavailable, callers get false and treat the state as
        // unprotected.
        if (_recovery is null)
            return !_recoveryRequested;
        if (_recoveryApplying || _recoveryDisposed)
            return false;
        // The gate serialises captures, so the timer and command paths cannot write the journal at
        // the same time.
        await _recoveryGate.WaitAsync();
        try
        {
            var snapshot = WorkingSnapshot();
            // The epoch is read before the background write. If an edit bumps it meanwhile, the
            // state stays dirty and the method returns false even though the write succeeded.
            var epoch = _recoveryDirtyEpoch;
            await Task.Run(() => _recovery.CaptureAsync(snapshot, reason));
            _recoveryDirty = epoch != _recoveryDirtyEpoch;
            NotifyRecovery();
            return !_recoveryDirty;
        }
        catch (Exception exception)
        {
            // A failed write leaves the state marked dirty, so the close and replace prompts warn
            // that the working copy was not retained.
            _recoveryDirty = true;
            StatusText = RecoveryText("Autoguardado local falló; guarde el proyecto", "Local autosave failed; save the project");
            StatusDetail = UiText.TranslateDisplay(exception.Message);
            NotifyRecovery();
            return false;
        }
        finally { _recoveryGate.Release(); }
    }

    private void MarkRecoverySaved()
    {
        if (_recovery is not null)
        {
            // Records the hash of the state that was just saved, as the reference point for
            // detecting unsaved changes.
            _recoverySavedHash = _recovery.Hash(WorkingSnapshot());
            _recoveryDirty = false;
        }
        NotifyRecovery();
    }

    private void NotifyRecovery()
    {
        // Undo, redo and history availability depend on the journal and the dirty state, so their
        // commands are re-evaluated together with the status properties.
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(RecoveryStatus));
        UndoCommand?.RaiseCanExecuteChanged();
        RedoCommand?.RaiseCanExecuteChanged();
        RecoveryHistoryCommand?.RaiseCanExecuteChanged();
    }

    private async Task MoveRecoveryAsync(bool redo, string? id = null)
    {
        if (IsBusy || _recovery is null || _recoveryApplying || _recoveryClosing)
            return;
        // The current state is journaled before it is left. If that fails, nothing is restored, so
        // unrecorded edits are not lost.
        if (!await CaptureRecoveryAsync())
            return;
        // With no id, the undo or redo target is used. Otherwise the entry with that id is used,
        // and a missing id results in no action.
        var entry = id is null ? redo ? _recovery.RedoTarget : _recovery.UndoTarget : _recovery.Entries.FirstOrDefault(e => e.Id == id);
        // The capture above awaited, so a run may have started in the meantime. Busy is checked
        // again before restoring.
        if (IsBusy)
            return;
        if (entry is null)
            return;
        try { await RestoreScientificSnapshotAsync(_recovery.Read(entry.Id), entry.Id); _recoveryDirty = false; NotifyRecovery(); }
        catch (Exception exception) { ShowError("No se pudo restaurar el historial", exception); }
    }

    private async Task ShowRecoveryHistoryAsync()
    {
        if (_recovery is null || IsBusy)
            return;
        if (!await CaptureRecoveryAsync())
            return;
        // Entries from this session are listed in reversed journal order, followed by candidates
        // from other sessions found under the recovery root.
        var choices = _recovery.Entries.Reverse().Select(e => new RecoveryChoice(e.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + " · " + e.Reason, e, null))
            .ToList();
        choices.AddRange(RecoveryJournal<ResinWorkingSnapshot>.FindRecent(RecoveryRoot, "resin", JsonDefaults.Options)
            .Select(c => new RecoveryChoice(c.Entry.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + RecoveryText(" · otra sesión · ", " · previous session · ") + c.State.Project.SampleName, null, c)));
        var list = new System.Windows.Controls.ListBox { Margin = new Thickness(12), ItemsSource = choices, DisplayMemberPath = nameof(RecoveryChoice.Label) };
        var button = new System.Windows.Controls.Button { Content = RecoveryText("Restaurar revisión seleccionada", "Restore selected revision"), Margin = new Thickness(12), Padding = new Thickness(12) };
        var dock = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(button, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(button); dock.Children.Add(list);
        var window = new System.Windows.Window { Owner = System.Windows.Application.Current?.MainWindow, Title = RecoveryText("Historial local · originales intactos", "Local history · originals unchanged"), Width = 580, Height = 420, Content = dock, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner };
        RecoveryChoice? chosen = null;
        // The dialog closes only when an item is selected. Clicking with no selection leaves it
        // open and chosen stays null.
        button.Click += (_, _) => { if (list.SelectedItem is RecoveryChoice c) { chosen = c; window.DialogResult = true; } };
        if (window.ShowDialog() == true && chosen is not null)
        {
            // Journal entries go through MoveRecoveryAsync, which captures the current state
            // before restoring.
            if (chosen.Entry is not null) await MoveRecoveryAsync(false, chosen.Entry.Id);
            else if (chosen.Candidate is { } previous)
            {
                // A previous-session state is captured right after it is restored, so it becomes
                // part of this session's journal.
                try { await RestoreScientificSnapshotAsync(previous.State); await CaptureRecoveryAsync("restored-previous-session"); }
                catch (Exception exception) { ShowError("No se pudo restaurar el historial", exception); }
            }
        }
    }

    /// <summary>
    /// Returns true when the current state may be replaced. Busy returns false. Otherwise the user
    /// is prompted only if the capture failed or unsaved changes remain.
    /// </summary>
    private async Task<bool> ConfirmRecoveryReplacementAsync()
    {
        if (IsBusy) return false;
        if (_recovery is null && !_recoveryRequested) return true;
        var captured = await CaptureRecoveryAsync("before-replace");
        if (captured && !HasUnsavedChanges) return true;
        var result = MessageBox.Show(captured
                ? RecoveryText("Hay cambios sin guardar. ¿Guardar antes de continuar?\nSí: guardar. No: continuar; el historial local conserva el estado anterior. Cancelar: seguir trabajando.", "There are unsaved changes. Save before continuing?\nYes: save. No: continue; local history retains the preceding state. Cancel: keep working.")
                : RecoveryText("No se pudo conservar la última copia de trabajo.\nSí: guardar el proyecto antes de continuar. No: descartar explícitamente los cambios no guardados; podrían perderse. Cancelar: seguir trabajando.", "The latest working copy could not be retained.\nYes: save the project before continuing. No: explicitly discard unsaved changes; they may be lost. Cancel: keep working."),
            RecoveryText("Conservar el trabajo", "Keep your work"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No proceeds. Yes proceeds only if the save succeeds. Cancel, or closing the box, keeps
        // the current state.
        return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && await SaveProjectAsync());
    }

    public async Task<bool> PrepareRecoveryCloseAsync()
    {
        // A running calculation is cancelled rather than awaited, so the user has to close again
        // after the cancellation finishes.
        if (IsBusy) { _runCancellation?.Cancel(); StatusText = RecoveryText("Espere a que termine la cancelación y vuelva a cerrar", "Wait for cancellation to finish, then close again"); return false; }
        // The closing flag makes MoveRecoveryAsync refuse, and stopping the timer prevents
        // autosaves while the confirmation prompt is open.
        _recoveryClosing = true;
        _recoveryTimer?.Stop();
        try
        {
            if (!await ConfirmRecoveryReplacementAsync()) return false;
            if (_recovery is not null) await _recovery.CloseAsync();
            return true;
        }
        finally { _recoveryClosing = false; if (!_recoveryDisposed) _recoveryTimer?.Start(); }
    }

    public void DisposeRecovery()
    {
        // Setting the flag first makes any later CaptureRecoveryAsync return false instead of
        // using a disposed journal.
        _recoveryDisposed = true;
        _recoveryTimer?.Stop();
        _recovery?.Dispose();
    }

    public string ReferenceEngineCompatibilityNotice
    {
        get
        {
            // The notice is empty unless the engine is "matlab" and at least one enabled reference
            // has an extraction.
            if (Settings.InversionEngine != "matlab" ||
                !References.Any(r => r.Enabled && r.Extraction is not null))
                return string.Empty;

            return ReferenceEngineCompatibilityMessage([
                RampIdentity + ": " + string.Join(", ", References.Where(r => r.Enabled && r.Extraction is not null).Select(r => r.Label))
            ]);
        }
    }

    private static string ReferenceEngineCompatibilityMessage(IEnumerable<string> ramps) =>
        ReferenceText.Pick(
            "Referencia guardada, pero incompatible con el motor MATLAB seleccionado: la ventana Bruker compartida requiere un motor C#. Antes de calcular, revise Motor de inversión y el algoritmo: TRAIn nativo usa TRAIn; la biblioteca C# local (api) permite los métodos compatibles con un máximo de 512 bins. No se cambian automáticamente el motor, el algoritmo, los bins ni la extracción. Volver al punto histórico es otro protocolo y exige revisión explícita de la referencia. Rampas y referencias afectadas:\n",
            "Reference saved, but incompatible with the selected MATLAB engine: the shared Bruker window requires a C# engine. Before calculating, review Inversion engine and the algorithm: native TRAIn uses TRAIn; the local C# library (api) allows compatible methods with at most 512 bins. Engine, algorithm, bins and extraction are not changed automatically. Returning to the historical point is a different protocol and requires an explicit reference review. Affected ramps and references:\n") +
        string.Join("\n", ramps);

    public bool CheckReferenceEngineCompatibilityBeforeCalculation(bool batch, bool currentResinOnly = false)
    {
        if (Settings.InversionEngine != "matlab") return true;
        var affected = new List<string>();
        void Check(string identity, IEnumerable<ReferenceSelection> refs)
        {
            if (refs.Any(r => r.Enabled && r.Extraction is not null))
                affected.Add(identity + ": " + string.Join(", ", refs.Where(r => r.Enabled && r.Extraction is not null).Select(r => r.Label)));
        }
        // A single-resin run, or a current-resin-only run with no batch resins, checks the live
        // references. Otherwise each batch resin that is selected, shares the live sample, or has
        // an enabled extracted reference is checked.
        if (!batch || (currentResinOnly && BatchSamples.Count == 0)) Check(RampIdentity, References);
        else foreach (var resin in BatchSamples.Where(r => ReferenceEquals(r, _selectedBatchSample) || ReferenceEquals(r.Configuration, _project.Sample) || r.Configuration.References.Any(
                     rf => rf.Enabled && rf.Extraction is not null)))
            Check(resin.Display, ReferenceEquals(resin, _selectedBatchSample) || ReferenceEquals(resin.Configuration, _project.Sample) ? References : resin.Configuration.References);
        // Any affected resin blocks the calculation and fills the status detail with one line per
        // resin.
        if (affected.Count == 0) return true;
        StatusText = ReferenceText.Pick("No se ha iniciado el cálculo: revise motor y referencia", "Calculation not started: review engine and reference");
        StatusDetail = ReferenceEngineCompatibilityMessage(affected);
        OnPropertyChanged(nameof(ReferenceEngineCompatibilityNotice));
        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
        return false;
    }

    /// <summary>
    /// Bundles project identity, settings, references, peaks and every batch resin's id, name and
    /// configuration into a single hash, so a change to any of them produces a different stamp.
    /// </summary>
    private string TransferEditorStamp() => ScientificReliability.Hash(new { _project.ProjectId, _project.SampleName, _project.Sample, Settings, References = References.ToArray(), Peaks = Peaks.ToArray(), Others = BatchSamples.Select(r => new { r.Id, r.Name, r.Configuration }).ToArray() });
    private static string TransferSampleIdentity(AnalysisProject project, SampleConfiguration sample) => project.SampleName;
    /// <summary>
    /// Reads the whole file into memory and returns its SHA-256 as uppercase hex.
    /// </summary>
    private static string FileSha(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// Consecutive ascending numbers collapse to "first:last", for example 5, 6, 7 gives "5:7". A
    /// single number, or a gap such as 5, 7, falls back to the original expression.
    /// </summary>
    private static string TransferRange(ReferenceFactorTransferContext context) => context.ExperimentNumbers.Length <= 1 || !context.ExperimentNumbers.Zip(context.ExperimentNumbers.Skip(1)).All(p => p.Second == p.First + 1) ? context.ExperimentExpression : $"{context.ExperimentNumbers[0]}:{context.ExperimentNumbers[^1]}";
}
