/*
 * Keeps a local recovery journal of the working copy and copies newly added peaks and references
 * to the other ramps. Property changes mark the copy dirty, and a 30-second timer captures it
 * while it stays dirty. Undo, redo and history go through the journal created in
 * StartRecoveryAsync. Adding a peak or reference clones the sample, keeps only the new item and
 * passes it to PropagateSelectionsAsync. That method flags and saves every target first, then
 * loads each target's spectrum, merges into a clone and commits only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.App.Views;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public long CurrentRecoveryRevision => _recoveryRevision;

    /// <summary>
    /// The call is ignored while a snapshot is being applied, so restoring state is not counted as
    /// an edit. Each accepted call increments the epoch, even when the dirty flag was already true.
    /// </summary>
    public void MarkRecoveryDirty()
    {
        if (_recoveryApplying) return;
        _recoveryDirty = true;
        _recoveryDirtyEpoch++;
        NotifyRecovery();
    }

    /// <summary>
    /// A per-user folder under LocalApplicationData, shared by every instance because the property
    /// is static.
    /// </summary>
    private static string RecoveryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Recovery");

    /// <summary>
    /// Spanish is chosen only when UiText.Language is exactly "es"; any other value gives English.
    /// </summary>
    private string RecoveryText(string es, string en) => UiText.Language == "es" ? es : en;

    public AsyncRelayCommand UndoCommand
    {
        get;
        private set;
    }

    public AsyncRelayCommand RedoCommand
    {
        get;
        private set;
    }

    public AsyncRelayCommand RecoveryHistoryCommand
    {
        get;
        private set;
    }

    /// <summary>
    /// With no journal this returns whether recovery was requested, so a failed start keeps
    /// reporting unsaved changes. Otherwise it is true when the dirty flag is set, or when the
    /// current hash is non-empty and differs from the saved hash. For example, with a clean flag
    /// and both hashes equal to "abc", the result is false.
    /// </summary>
    public bool HasUnsavedChanges => _recovery is null ? _recoveryRequested : _recoveryDirty || (!string.IsNullOrEmpty(_recovery.CurrentHash) && _recovery.CurrentHash != _recoverySavedHash);

    /// <summary>
    /// Empty when recovery was never requested, an "unavailable" notice when it was requested but
    /// no journal exists, and otherwise a saved or unsaved label.
    /// </summary>
    public string RecoveryStatus => _recovery is null ? (_recoveryRequested ? RecoveryText("Recuperación local no disponible; guarde manualmente", "Local recovery unavailable; save manually") : "") : RecoveryText("Recuperación local · ", "Local recovery · ") + (HasUnsavedChanges ? RecoveryText("cambios sin guardar", "unsaved changes") : RecoveryText("guardado", "saved"));

    private void InitializeRecoveryCommands()
    {
        // Every property change marks the copy dirty except the listed status, log, cursor and
        // configuration-notice properties. Because RecoveryStatus and HasUnsavedChanges are
        // excluded, raising them does not call MarkRecoveryDirty again.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(RecoveryStatus) or nameof(HasUnsavedChanges) or nameof(StatusText) or nameof(StatusDetail) or nameof(LogText) or nameof(CursorIndex) or nameof(CursorLabel) or nameof(CursorPpm) or nameof(CursorIntensity) or nameof(ScientificConfigurationRecipe) or nameof(ScientificConfigurationChangeNotice) or nameof(HasPendingScientificConfigurationChanges)))
                MarkRecoveryDirty();
        };
        // Undo is also allowed when the journal has nothing to step back to but edits have not yet
        // been captured.
        UndoCommand = new(_ => MoveRecoveryAsync(false), _ => !IsBusy && !_recoveryApplying && _recovery is not null && (_recovery.CanUndo || _recoveryDirty));
        // A missing journal disables redo through the null-coalescing false.
        RedoCommand = new(_ => MoveRecoveryAsync(true), _ => !IsBusy && !_recoveryApplying && (_recovery?.CanRedo ?? false));
        RecoveryHistoryCommand = new(_ => ShowRecoveryHistoryAsync(), _ => !IsBusy && _recovery is not null);
    }

    public async Task StartRecoveryAsync()
    {
        // Nothing starts when a journal already exists, when the app runs with --smoke or
        // --workflow-ui-checks, or when the entry assembly name ends in "Tests". Those runs
        // therefore never show the restore dialog.
        if (_recovery is not null || Environment.GetCommandLineArgs().Any(a => a is "--smoke" or "--workflow-ui-checks") || Assembly.GetEntryAssembly()?.GetName().Name?.EndsWith("Tests", StringComparison.Ordinal) == true) return;
        // This is set before the try, so a failure below still leaves HasUnsavedChanges true and
        // RecoveryStatus showing the unavailable notice.
        _recoveryRequested = true;
        try
        {
            // Interrupted sessions are searched before this session's journal is created under the
            // same root and name.
            var interrupted = RecoveryJournal<ResinWorkingSnapshot>.FindInterrupted(RecoveryRoot, "resin", JsonDefaults.Options);
            _recovery = new(RecoveryRoot, "resin", JsonDefaults.Options);
            var restored = false;
            // Only the first interrupted session is offered, even when several are found.
            var candidate = interrupted.FirstOrDefault();
            if (candidate is not null)
            {
                // Yes restores and acknowledges the session. No acknowledges it without restoring.
                // Cancel leaves it untouched, so it is offered again on the next launch.
                var answer = MessageBox.Show(RecoveryText("Hay una sesión interrumpida del ", "An interrupted session exists from ") + candidate.Entry.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + RecoveryText(".\n\nSí: restaurar la copia de trabajo. No: descartarla. Cancelar: decidir en otra apertura.\nNo se sustituirán datos ni resultados originales.", ".\n\nYes: restore the working copy. No: discard it. Cancel: decide on another launch.\nOriginal data and results will not be replaced."), RecoveryText("Recuperar sesión", "Recover session"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Yes)
                {
                    await RestoreScientificSnapshotAsync(candidate.State);
                    restored = true;
                    // Acknowledgement comes only after the restore completes. If the restore
                    // throws, the candidate remains and the catch reports that recovery is
                    // unavailable.
                    await RecoveryJournal<ResinWorkingSnapshot>.AcknowledgeAsync(candidate, "resin", JsonDefaults.Options);
                    StatusText = RecoveryText("Sesión recuperada como borrador; guarde una copia nueva", "Session recovered as a draft; save a new copy");
                    if (candidate.UsedFallback) StatusDetail = RecoveryText("Se utilizó la última copia íntegra anterior.", "The preceding intact copy was used.");
                }
                else if (answer == MessageBoxResult.No) await RecoveryJournal<ResinWorkingSnapshot>.AcknowledgeAsync(candidate, "resin", JsonDefaults.Options);
            }
            // After a restore the recovered draft is not marked as saved.
            if (!restored) MarkRecoverySaved();
            await CaptureRecoveryAsync("working-copy");
            // A DispatcherTimer raises Tick on the UI thread, so the capture runs alongside the
            // view model's other UI-thread work.
            _recoveryTimer = new() { Interval = TimeSpan.FromSeconds(30) };
            _recoveryTimer.Tick += async (_, _) =>
            {
                // A capture is skipped while busy, applying a snapshot or closing, and happens
                // only when something changed since the flag was set.
                if (_recoveryDirty && !IsBusy && !_recoveryApplying && !_recoveryClosing) await CaptureRecoveryAsync("working-copy");
            };
            _recoveryTimer.Start();
            NotifyRecovery();
        }
        catch (Exception ex)
        {
            StatusText = RecoveryText("Recuperación no disponible; guarde manualmente", "Recovery unavailable; save manually");
            StatusDetail = UiText.TranslateDisplay(ex.Message);
        }
    }

    private async Task AddPeakScopedAsync()
    {
        if (IsBusy) return;
        try
        {
            // Comparing counts detects whether AddPeak actually added anything; if it did not,
            // nothing is propagated.
            var earlier = Peaks.Count;
            AddPeak();
            if (Peaks.Count == earlier) return;
            SyncProjectCollections();
            // The sample is cloned so that trimming it to the last peak does not alter the
            // project. The code assumes AddPeak appended the new peak at the end.
            var source = AnalysisRunner.Clone(_project.Sample);
            source.Peaks = [source.Peaks[^1]];
            source.References = [];
            await PropagateSelectionsAsync(source, false);
        }
        catch (Exception exception)
        {
            AppErrorReporter.Write(exception, "Add peak / propagate", false);
            StatusText = "No se pudo añadir el pico";
            StatusDetail = exception.Message;
        }
    }

    private async Task AddReferenceScopedAsync()
    {
        if (IsBusy) return;
        // A ramp holding a transferred fTTMS permission refuses local references until that
        // permission is removed.
        if (_project.Sample.ReferenceFactorTransfer is not null)
        {
            StatusText = ReferenceText.Pick("No se ha añadido una referencia local", "No local reference was added");
            StatusDetail = ReferenceText.Pick("Esta rampa conserva un permiso explícito de fTTMS transferido. Pulse «Retirar permiso transferido · esta rampa» antes de añadir una referencia local. No se borra el permiso ni se cambia ningún resultado automáticamente.", "This ramp retains explicit permission for transferred fTTMS. Choose «Remove transfer permission · this ramp» before adding a local reference. The permission is not erased and no result is changed automatically.");
            return;
        }
        try
        {
            var earlier = References.Count;
            AddReference();
            if (References.Count == earlier) return;
            SyncProjectCollections();
            var source = AnalysisRunner.Clone(_project.Sample);
            // Only the newly appended reference is kept, and the peaks are emptied, so propagation
            // carries just that reference.
            source.References = [source.References[^1]];
            source.Peaks = [];
            await PropagateSelectionsAsync(source, false);
        }
        catch (Exception exception)
        {
            AppErrorReporter.Write(exception, "Add reference / propagate", false);
            StatusText = "No se pudo añadir la referencia";
            StatusDetail = exception.Message;
        }
    }

    private async Task PropagateSelectionsAsync(SampleConfiguration source, bool fullSelection)
    {
        // The visible ramp is excluded by reference identity, so it is never both the source and a
        // target.
        var targets = SelectionTargets().Where(s => !ReferenceEquals(s.Configuration, _project.Sample)).ToArray();
        // Only enabled references with a review go through the recognition and scan path below.
        var assisted = source.References.Where(r => r.Enabled && r.Review is not null).ToArray();
        // True when enabled references exist and the propagation check declines, in which case
        // nothing is copied to any ramp.
        var propagationDeclined = source.References.Any(r => r.Enabled) && !await EvaluateReferencePropagationAsync(source);
        if (propagationDeclined) return;
        // Source references are validated before copying, so targets receive validated review
        // state.
        foreach (var reference in assisted) reference.Review!.Validate(source, reference, true);
        var manualSource = AnalysisRunner.Clone(source);
        // Reviewed references are removed from the manual source. Only peaks and unreviewed
        // references reach MergeMissingSelections; reviewed ones are handled through the scan.
        manualSource.References.RemoveAll(r => r.Review is not null);
        var scope = SelectionScopes[SelectionScopeIndex];
        var profiles = DetectionProfiles().ToArray();
        var ok = 0;
        var failed = 0;
        var retainedReferences = 0;
        var retainedPeaks = 0;
        var radius = PeakSearchRadiusPpm;
        // Stores, for each target, the reference labels whose existing assignment can be kept
        // without rescanning.
        var reusable = new Dictionary<BatchSample, HashSet<string>>();
        IsBusy = true;
        try
        {
            // First pass: each reference that cannot be retained gets a "pending" error, and stale
            // errors for retained labels are removed case-insensitively.
            foreach (var target in targets)
            {
                var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var reference in assisted)
                {
                    if (ReferencePropagationReuse.CanRetain(target.Configuration, reference, out _)) retained.Add(reference.Label);
                }

                reusable[target] = retained;
                foreach (var reference in assisted.Where(r => !retained.Contains(r.Label)))
                    target.Configuration.ReferenceAssignmentErrors[reference.Label] = ReferenceText.Pick("Propagación solicitada pendiente de comprobar.", "Requested propagation awaiting checks.");
                foreach (var label in retained)
                    foreach (var key in target.Configuration.ReferenceAssignmentErrors.Keys.Where(k => k.Equals(label, StringComparison.OrdinalIgnoreCase)).ToArray())
                        target.Configuration.ReferenceAssignmentErrors.Remove(key);
            }

            // This saves the pending markers before the slow spectrum work, so an interrupted run
            // leaves those ramps flagged.
            await SaveProjectIfKnownAsync();
            foreach (var target in targets)
            {
                var referenceWorkStarted = false;
                // This starts true, so a failure before the merge is treated as having uncommitted
                // selection changes.
                var uncommittedSelectionChanges = true;
                var pendingReferenceLabels = assisted
                    .Where(r => !reusable[target].Contains(r.Label))
                    .Select(r => r.Label)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var config = target.Configuration;
                    // Discovery and loading run on the thread pool, keeping the UI thread
                    // responsive while each target's spectrum is read.
                    var spectrum = await Task.Run(() =>
                    {
                        var catalog = _spectrumService.Discover(config.DataRoot, config.ProcessNumber, profiles);
                        var experiment = RampDetector.SelectionExperiment(config, catalog);
                        return _spectrumService.Load(config.DataRoot, experiment, config.ProcessNumber);
                    });
                    // All work is done on a clone. The real configuration is overwritten only in
                    // the commit block below, so an exception leaves the target's selections as
                    // they were.
                    var merged = AnalysisRunner.Clone(config);
                    var keptPeaks = ReferencePropagationReuse.MergeMissingSelections(manualSource, merged, spectrum, radius);
                    uncommittedSelectionChanges = ReferencePropagationFailure.HasUncommittedSelectionChanges(config, merged);
                    var pending = new List<ReferenceSelection>();
                    foreach (var reference in assisted)
                    {
                        // Retention is checked again against the merged clone, because merging may
                        // have changed what the target holds.
                        if (reusable[target].Contains(reference.Label) && ReferencePropagationReuse.CanRetain(merged, reference, out _))
                        {
                            foreach (var key in merged.ReferenceAssignmentErrors.Keys.Where(k => k.Equals(reference.Label, StringComparison.OrdinalIgnoreCase)).ToArray())
                                merged.ReferenceAssignmentErrors.Remove(key);
                        }
                        else
                        {
                            pending.Add(reference);
                            pendingReferenceLabels.Add(reference.Label);
                        }
                    }

                    if (pending.Count > 0)
                    {
                        referenceWorkStarted = true;
                        // The scan runs at most once per target, and only when at least one
                        // reference needs resolving.
                        var scan = await Task.Run(() => InternalReferenceRecognition.Scan(merged, profiles, Settings.CustomCalibration));
                        foreach (var reference in pending)
                        {
                            var resolved = ReferencePropagation.Resolve(scan, reference, radius, scope, source);
                            // Each resolved reference is checked before it is applied, so a
                            // failure throws into this target's catch and the commit is skipped.
                            CheckFreshReferenceDestination(scan, resolved, radius);
                            ReferencePropagation.Apply(merged, resolved);
                        }
                    }

                    foreach (var reference in merged.References.Where(r => r.Enabled && r.Review is not null))
                        reference.Review!.Validate(merged, reference, true);
                    config.Peaks = merged.Peaks;
                    config.References = merged.References;
                    config.SelectionTransfers = merged.SelectionTransfers;
                    config.ReferenceAssignmentErrors = merged.ReferenceAssignmentErrors;
                    // A mapping error is cleared only on a full selection, and only when
                    // ResolvedDuplicateMappingError accepts it.
                    if (fullSelection && ReferencePropagationReuse.ResolvedDuplicateMappingError(config.SelectionMappingError))
                        config.SelectionMappingError = string.Empty;
                    target.Status = config.SelectionMappingError.Length == 0 && config.ReferenceAssignmentErrors.Count == 0 ? ReferenceText.Pick("Asignación comprobada · selecciones conservadas", "Assignment checked · selections retained") : ReferenceText.Pick("Revisar asignación", "Review assignment");
                    ok++;
                    retainedPeaks += keptPeaks;
                    // Counts references kept without rescanning. For example, with 3 assisted and
                    // 1 pending, 2 are added.
                    retainedReferences += assisted.Length - pending.Count;
                    AddAuditFeed("Asignación por ppm", $"{target.Display}: {source.Peaks.Count} pico(s), {source.References.Count} referencia(s); espectro {spectrum.ExperimentNumber}.");
                    foreach (var reference in config.References.Where(r => r.Enabled && r.Review?.HasLimitedAttenuation == true))
                        AddAuditFeed("reference.limited-attenuation", $"{target.Display}: {reference.Label}: {reference.CalibrationWarning}");
                }
                catch (Exception exception)
                {
                    failed++;
                    // Whether the mapping blocker is set depends on whether reference work started
                    // and whether selection changes were uncommitted.
                    var requiresMappingBlocker = ReferencePropagationFailure.RequiresMappingBlocker(referenceWorkStarted, uncommittedSelectionChanges);
                    if (requiresMappingBlocker && ReferencePropagationReuse.ResolvedDuplicateMappingError(target.Configuration.SelectionMappingError))
                        target.Configuration.SelectionMappingError = ReferenceText.Pick("Propagación no aplicada: ", "Propagation not applied: ") + exception.Message;
                    foreach (var reference in assisted.Where(r => pendingReferenceLabels.Contains(r.Label)))
                        target.Configuration.ReferenceAssignmentErrors[reference.Label] = referenceWorkStarted ? exception.Message : ReferenceText.Pick("No se aplicó la referencia porque la asignación de señales requiere revisión: ", "Reference not applied because signal mapping needs review: ") + exception.Message;
                    target.Status = target.Configuration.SelectionMappingError.Length > 0 ? ReferenceText.Pick("Revisar asignación", "Review assignment") : ReferenceText.Pick("Referencia pendiente · cálculo bloqueado", "Reference pending · calculation blocked");
                    AddAuditFeed(requiresMappingBlocker ? "Asignación no aplicada" : "reference.assistant.propagation-failed", $"{target.Display}: {exception.Message}");
                }

                // Runs for both successful and failed targets, so each ramp's preparation state
                // reflects its new errors.
                target.RefreshPreparation();
            }
            // Targets are counted as blocked from their current errors, including errors that
            // existed before this run.
            var blocked = targets.Count(t => t.Configuration.SelectionMappingError.Length > 0 || t.Configuration.ReferenceAssignmentErrors.Count > 0);
            // The pending figure takes the larger of failures and blocked ramps. For example, 1
            // failure and 2 blocked ramps show 2.
            StatusText = targets.Length == 0 ? ReferenceText.Pick("Selección guardada en esta rampa", "Selection saved in this ramp") : ReferenceText.Pick($"Asignación: rampa visible + {ok} adicionales; {Math.Max(failed, blocked)} pendientes", $"Assignment: visible ramp + {ok} additional; {Math.Max(failed, blocked)} pending");
            StatusDetail = failed > 0 || blocked > 0 ? ReferenceText.Pick("Las rampas con errores quedan bloqueadas para cálculo hasta revisar sus señales o referencias. Consulte Proyecto y lote y Trazabilidad.", "Ramps with errors remain blocked until their signals or references are reviewed. See Project and batch and Traceability.") : SelectionScopeHint;
            // The retained counts are put in front of the detail chosen above rather than
            // replacing it.
            StatusDetail = ReferenceText.Pick($"Conservados: {retainedReferences} referencias comprobadas y {retainedPeaks} puntos ya asignados; no se han sustituido sus revisiones. ", $"Retained: {retainedReferences} verified references and {retainedPeaks} existing points; their reviews were not replaced. ") + StatusDetail;
            if (blocked > 0)
            {
                var reasons = targets.Where(t => t.Configuration.SelectionMappingError.Length > 0 || t.Configuration.ReferenceAssignmentErrors.Count > 0).ToArray();
                // Lists at most five ramps. Each message has its runs of whitespace collapsed, and
                // anything over 300 characters is cut to 297 characters plus an ellipsis.
                StatusDetail += "\n" + string.Join("\n", reasons.Take(5).Select(t => { var message = string.Join("; ", t.Configuration.ReferenceAssignmentErrors.Select(p => p.Key + ": " + p.Value)); if (t.Configuration.SelectionMappingError.Length > 0) message = t.Configuration.SelectionMappingError + (message.Length == 0 ? "" : "; " + message); message = Regex.Replace(message, @"\s+", " ").Trim(); return t.Display + ": " + (message.Length > 300 ? message[..297] + "…" : message); }));
                if (reasons.Length > 5) StatusDetail += ReferenceText.Pick("\nHay más rampas pendientes; consulte Trazabilidad.", "\nMore ramps are pending; see Traceability.");
            }
            // Source references are included, so a limited-attenuation reference on the visible
            // ramp is counted as well.
            var limitedAttenuationCount = targets.SelectMany(t => t.Configuration.References)
                .Concat(source.References)
                .Count(r => r.Enabled && r.Review?.HasLimitedAttenuation == true);
            if (limitedAttenuationCount > 0)
                StatusDetail = ReferenceText.Pick($"{limitedAttenuationCount} referencias asignadas con atenuación limitada: revise el ajuste y el factor; asignación no equivale a calibración fiable. ", $"{limitedAttenuationCount} references assigned with limited attenuation: review fit and factor; assignment does not imply reliable calibration. ") + StatusDetail;
            NotifyRampContext();
            // A second save persists the committed selections and errors of every target.
            await SaveProjectIfKnownAsync();
        }
        finally { IsBusy = false; }
    }
}
