/*
 * Imports Bruker resin folders into the batch list and keeps the lower result detail aligned with
 * the ramp being edited. An import runs discovery on a background task, merges the acquisitions it
 * finds with existing rows by acquisition identity, and then activates the first of them. Retained
 * results come from the displayed result, the batch navigation entries and the report entries;
 * only completed runs are kept, and each run id appears once. Explicit selection, previous/next
 * navigation and follow mode all pick from that pool and show the chosen entry through
 * DisplayRetainedResult. Follow mode shares state across calls: _followEditedRampResults,
 * _pendingEditedRampResultFollow and _lastEditedRampResultAcquisition, with
 * _synchronizingEditedRampResult blocking re-entry. Batch checkpoints write summaries, run traces
 * and project copies into the batch directory, and the full export runs only when finalizing.
 */
using System.IO;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.App.Infrastructure;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Imports only when the dialog returns true; a cancelled or closed dialog (false or null)
    /// leaves the batch untouched.
    /// </summary>
    private async Task ImportBatchAsync()
    {
        var dialog = new OpenFolderDialog { Title = UiText.T("Carpeta con las resinas o experimentos del lote") };
        if (dialog.ShowDialog() == true)
            await ImportFolderAsync(dialog.FolderName);
    }

    /// <summary>
    /// Same dialog flow as the batch import, but the chosen folder must first pass the single-resin
    /// check.
    /// </summary>
    private async Task ImportSingleAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = UiText.T("Carpeta de UNA resina con sus experimentos numéricos Bruker")
        };
        if (dialog.ShowDialog() == true)
            await ImportSingleFolderAsync(dialog.FolderName);
    }

    private async Task ImportSingleFolderAsync(string folder)
    {
        // A folder qualifies only if one of its direct subfolders has an integer name and holds an
        // acqus file. For example, folder/10/acqus qualifies, but folder/resinA/10/acqus does not,
        // because only immediate children are checked. A missing folder short-circuits to false
        // before GetDirectories runs.
        bool hasNumericExperiment =
            Directory.Exists(folder) &&
            Directory.GetDirectories(folder).Any(d =>
                int.TryParse(Path.GetFileName(d), out _) &&
                File.Exists(Path.Combine(d, "acqus")));
        if (!hasNumericExperiment)
        {
            // A rejected folder only updates the status texts and returns; nothing is thrown and
            // no import starts.
            StatusText = "Seleccione la carpeta concreta de la resina";
            StatusDetail = "Debe contener los experimentos numéricos Bruker. " +
                           "Para una carpeta con varias resinas, utilice Importar lote.";
            return;
        }

        await ImportFolderAsync(folder);
    }

    /// <summary>
    /// Without batch mode, or when only the current resin is wanted but the batch list is empty,
    /// the result is a single sample built from the current name, project name and a Clone of the
    /// current sample configuration.
    /// </summary>
    private BatchSample[] SelectTargets(bool batch, bool currentResinOnly)
    {
        if (!batch || (currentResinOnly && BatchSamples.Count == 0))
            return [new BatchSample
            {
                Name = SampleName,
                ProjectName = ProjectName,
                Configuration = AnalysisRunner.Clone(_project.Sample)
            }];
        // Otherwise only enabled rows are returned. With currentResinOnly, a row must also resolve
        // to the same full path as DataRoot, ignoring case and a trailing separator: "C:\data\R1\"
        // matches "c:\Data\R1". The result can be an empty array.
        return BatchSamples.Where(s =>
            s.Enabled && (!currentResinOnly ||
                Path.GetFullPath(s.DataRoot).TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(Path.GetFullPath(DataRoot).TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    private async Task ImportFolderAsync(string folder)
    {
        // Both guards run before any state changes, so a busy view model or a declined recovery
        // replacement leaves the batch as it was.
        if (IsBusy) return;
        if (!await ConfirmRecoveryReplacementAsync()) return;
        try
        {
            SyncProjectCollections();
            IsBusy = true;
            StatusText = "Buscando resinas y rampas de difusión";
            // Discovery runs on the thread pool with the current detection profiles and
            // ProcessNumber, so the UI thread is not blocked while folders are scanned.
            var acquisitions = await Task.Run(() => new BatchDiscoveryService(DetectionProfiles())
                .Discover(folder, ProcessNumber));
            // An empty result is raised as an exception; the catch reports it, and finally clears
            // IsBusy.
            if (acquisitions.Count == 0)
                throw new InvalidOperationException("No se han encontrado rampas de difusión procesadas con al menos tres gradientes distintos.");
            BatchSample? firstImported = null;
            // The first discovered acquisition decides which row is activated, whether it was
            // already present or newly added. If discovery returns A (already row 3) and then B
            // (new), B is appended and row 3 is activated.
            foreach (var discovered in acquisitions)
            {
                var existing = BatchSamples.FirstOrDefault(s =>
                    SameResultAcquisition(s.Configuration, discovered.Configuration));
                if (existing is not null)
                {
                    // Refreshing discovery must enter the same batch row. Appending a
                    // duplicate repeats calculation, summary and navigation work.
                    firstImported ??= existing;
                    continue;
                }

                BatchSamples.Add(discovered);
                firstImported ??= discovered;
            }
            // The project name is replaced by the first acquisition's ProjectName only while it
            // still holds one of these default names; a name the user chose is kept.
            if (ProjectName is "Nuevo proyecto DOSY" or "Proyecto de resinas" or
                "New DOSY project" or "Resin project" or
                "Nuevo proyecto de resinas" or "New resin project")
                ProjectName = acquisitions[0].ProjectName;
            // The project's sample list is replaced with every batch row, including rows that
            // existed before this import.
            _project.Samples = BatchSamples.ToList();
            // Resins are counted as distinct DataRoot strings (exact, case-sensitive) and ramps as
            // all acquisitions. Two folders with three ramps each give "2 resinas · 6 rampas
            // detectadas".
            StatusText = UiText.F($"{acquisitions.Select(s => s.DataRoot).Distinct().Count()} resinas · {acquisitions.Count} rampas detectadas");
            AddAuditFeed("Importación", folder + ": " + StatusText);
            // IsBusy is cleared before activation so the activation runs while the view model is
            // not busy; finally clears it again on every path.
            IsBusy = false;
            await ActivateSampleAsync(firstImported);
        }
        catch (Exception ex) { ShowError("No se pudo importar la carpeta", ex); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Propagation needs at least one enabled peak or reference and no mapping error on the current
    /// sample. Each check that fails only sets StatusDetail and returns.
    /// </summary>
    private async Task ApplySelectionsAsync()
    {
        if (IsBusy) return;
        SyncProjectCollections();
        var hasEnabledTarget = Peaks.Any(p => p.Enabled) || References.Any(p => p.Enabled);
        if (!hasEnabledTarget)
        {
            StatusDetail = "Seleccione primero señales o referencias en la rampa visible.";
            return;
        }
        if (_project.Sample.SelectionMappingError.Length > 0)
        {
            StatusDetail = "Revise primero las señales de la rampa de origen: " +
                           _project.Sample.SelectionMappingError;
            return;
        }
        var source = AnalysisRunner.Clone(_project.Sample);
        await PropagateSelectionsAsync(source, true);
    }

    /// <summary>
    /// The items are copied to an array before Clear, otherwise they would be lost. Re-adding them
    /// raises a collection notification for each item, and the project receives a new list built
    /// from the same items.
    /// </summary>
    private void RefreshRuns()
    {
        var items = Runs.ToArray();
        Runs.Clear();
        foreach (var item in items) Runs.Add(item);
        _project.Runs = items.ToList();
    }

    /// <summary>
    /// Each checkpoint creates the directory and then, in a fixed order, writes the resin and batch
    /// CSV summaries, the run JSON with its hash, the batch snapshot and a project copy, and saves
    /// the known project file. The same file names are used on every call, and the full export runs
    /// only when finalize is true.
    /// </summary>
    private async Task CheckpointBatchExecutionAsync(
        string directory,
        IReadOnlyList<BatchReportEntry> entries,
        bool finalize = false)
    {
        Directory.CreateDirectory(directory);
        await BatchExport.WriteCsvAsync(Path.Combine(directory, "resumen_resinas.csv"),
            ResinSummary.Create(entries));
        await BatchExport.WriteCsvAsync(Path.Combine(directory, "resumen_lote.csv"),
            BatchExport.Summary(entries));
        await TraceabilityService.WriteJsonAndHashAsync(
            Path.Combine(directory, "batch_runs.json"),
            entries.Select(entry => entry.Run).ToArray());
        _project.LastBatchDirectory = directory;
        ApplyBatchSnapshot(new BatchResultSnapshot(
            entries.ToArray(),
            directory,
            Path.Combine(directory, "Informe_ResinDrareDex_lote.docx"),
            Path.Combine(directory, "Resumen_ResinDrareDex_resinas.docx")));
        SyncProjectCollections();
        await new ProjectStore().SaveAsync(
            AnalysisRunner.Clone(_project), Path.Combine(directory, "batch_project.resinatonce.json"));
        await SaveProjectIfKnownAsync();
        if (finalize)
            await BatchExport.WriteAsync(directory, entries);
    }

    /// <summary>
    /// Entries and targets are paired by index, so targets must have at least as many items as
    /// entries. Only runs still marked "Pendiente" are changed; completed, failed or cancelled runs
    /// keep their status.
    /// </summary>
    private static void MarkUnstartedBatchEntries(
        IReadOnlyList<BatchReportEntry> entries,
        IReadOnlyList<BatchSample> targets,
        bool cancelled)
    {
        for (int index = 0; index < entries.Count; index++)
        {
            var run = entries[index].Run;
            if (run.Status != "Pendiente")
                continue;

            // A cancellation acknowledged between two ramps must not leave an
            // editable snapshot that says “Pendiente” forever.
            run.Status = targets[index].Status = "No ejecutado";
            // The bilingual message tells a user cancellation apart from a batch that ended for
            // another reason.
            run.Error = cancelled
                ? "Cancelado antes de iniciar esta rampa / Cancelled before this ramp started."
                : "La ejecución del lote terminó antes de iniciar esta rampa / Batch execution ended before this ramp started.";
        }
    }

    /// <summary>
    /// The setter does nothing while busy, or when the value is unchanged because SetProperty
    /// returns false. Turning follow on forces a sync. Turning it off still runs a sync, which
    /// records an acquisition change and raises notifications but does not change the detail.
    /// </summary>
    public bool FollowEditedRampResults
    {
        get => _followEditedRampResults;
        set
        {
            if (IsBusy || !SetProperty(ref _followEditedRampResults, value))
                return;

            SynchronizeEditedRampResultContext(force: value);
        }
    }

    /// <summary>
    /// Writes the backing field directly, bypassing the setter's change check. The sync is
    /// therefore forced even when follow is already on, and the property-changed event is raised by
    /// hand.
    /// </summary>
    public RelayCommand ShowEditedRampResultCommand =>
        _showEditedRampResultCommand ??= new RelayCommand(
            _ =>
            {
                if (IsBusy)
                    return;

                _followEditedRampResults = true;
                OnPropertyChanged(nameof(FollowEditedRampResults));
                SynchronizeEditedRampResultContext(force: true);
            },
            _ => !IsBusy);

    /// <summary>
    /// Spanish is used only when UiText.Language is "es"; any other language gets English. The text
    /// covers three cases: no displayed result, a result from the same acquisition, and a result
    /// from a different acquisition.
    /// </summary>
    public string EditedRampResultContextText
    {
        get
        {
            bool es = UiText.Language == "es";
            var edited = $"{SampleName} · exp. {ExperimentExpression} · pdata/{ProcessNumber}";
            var prefix = (es ? "Rampa editada: " : "Edited ramp: ") + edited + ". ";
            if (_resultProject is null || _resultRun is null || _results is null)
                return prefix + (es
                    ? "No hay un resultado guardado de esta adquisición exacta en las entradas abiertas. El detalle queda vacío; el resumen global, los resultados anteriores y el plan de cálculo se conservan. No se recalcula."
                    : "No retained result for this exact acquisition is available in the open entries. Detail is empty; the global summary, prior results and calculation plan are retained. No recalculation is performed.");

            // The displayed result can belong to another acquisition after the user chose a row
            // explicitly, so the text warns instead of assuming they match.
            bool sameAcquisition = SameResultAcquisition(_project.Sample, _resultProject.Sample);
            var displayed = $"{_resultProject.SampleName} · exp. {_resultProject.Sample.ExperimentExpression} · pdata/{_resultProject.Sample.ProcessNumber}";
            var saved = $"{_resultRun.RunId} · {_resultRun.StartedUtc.ToLocalTime().ToString("g", UiText.Culture)}";
            var state = sameAcquisition
                ? (es ? "Resultado mostrado de la misma adquisición: " : "Displayed result from the same acquisition: ")
                : (es ? "ATENCIÓN: el resultado mostrado pertenece a otra adquisición: "
                     : "NOTICE: the displayed result belongs to another acquisition: ");
            return prefix + state + displayed + ". " +
                   (es ? "Revisión guardada " : "Saved revision ") + saved + ". " +
                   (es
                       ? "Se muestra su configuración calculada; editar opciones no las aplica a esta revisión."
                       : "Its calculated recipe is retained; editing options does not apply them to this revision.");
        }
    }

    public bool HasBatchResultNavigation => BatchResultRuns.Count > 0;

    /// <summary>
    /// The getter is derived from _resultRun's RunId and is not stored, so it returns null when the
    /// displayed run is not in BatchResultRuns. The setter ignores busy state, null, the run
    /// already shown and options not in the list.
    /// </summary>
    public BatchResultRunOption? SelectedBatchResultRun
    {
        get => BatchResultRuns.FirstOrDefault(option => option.Run.RunId == _resultRun?.RunId);
        set
        {
            if (!IsBusy &&
                value is not null &&
                value.Run.RunId != _resultRun?.RunId &&
                BatchResultRuns.Contains(value))
                SelectBatchResultRun(value.Run.RunId);
        }
    }

    /// <summary>
    /// Returns false when busy or when the run id is not among the retained completed entries.
    /// Following is switched off before display, so follow mode does not immediately replace the
    /// chosen row with the edited ramp's result.
    /// </summary>
    public bool SelectBatchResultRun(Guid runId)
    {
        if (IsBusy)
            return false;

        var entry = RetainedResultEntries().FirstOrDefault(candidate => candidate.Run.RunId == runId);
        if (entry is null)
            return false;

        StopFollowingEditedRampResults();
        DisplayRetainedResult(entry);
        return true;
    }

    private void StopFollowingEditedRampResults()
    {
        // Viewing another row is an explicit request to leave detail
        // coupling without rewriting the row currently being edited.
        _followEditedRampResults = false;
        NotifyEditedRampResultContext();
    }

    /// <summary>
    /// Order matters for DistinctBy: the displayed entry comes first, then navigation entries, then
    /// report entries. When run ids repeat, the first version in that order is the one kept.
    /// </summary>
    private IEnumerable<BatchReportEntry> RetainedResultEntries() =>
        (_resultProject is null || _resultRun is null || _results is null
            ? []
            : new[] { new BatchReportEntry(_resultProject, _resultRun, _results) })
        .Concat(_batchNavigationEntries)
        .Concat(_reportEntries)
        .Where(entry => entry.Results is not null && entry.Run.Status == "Completado")
        .DistinctBy(entry => entry.Run.RunId);

    /// <summary>
    /// These four exception types count as "not the same acquisition"; any other exception
    /// propagates to the caller.
    /// </summary>
    private static bool SameResultAcquisition(SampleConfiguration a, SampleConfiguration b)
    {
        try { return SummaryMembershipService.SameRamp(a, b); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The key is the uppercased full DataRoot without trailing separators, then the process
    /// number, then the parsed experiments joined by commas, for example "C:\DATA\R1|1|" followed
    /// by the experiment list. If path or expression parsing fails, the raw values are used with an
    /// "unavailable|" prefix, so changes are still detected.
    /// </summary>
    private string EditedRampResultAcquisitionIdentity()
    {
        try
        {
            return Path.GetFullPath(_project.Sample.DataRoot).TrimEnd('\\', '/').ToUpperInvariant() +
                   "|" + _project.Sample.ProcessNumber + "|" +
                   string.Join(',', PelbeTor.Core.ExperimentExpression.Parse(_project.Sample.ExperimentExpression));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException or IOException)
        {
            return "unavailable|" + _project.Sample.DataRoot + "|" +
                   _project.Sample.ProcessNumber + "|" +
                   _project.Sample.ExperimentExpression;
        }
    }

    private void SynchronizeEditedRampResultContext(bool force = false)
    {
        // Displaying a result can trigger this method again through property notifications; this
        // guard makes the nested call return at once.
        if (_synchronizingEditedRampResult)
            return;

        if (force)
            _pendingEditedRampResultFollow = true;
        var acquisition = EditedRampResultAcquisitionIdentity();
        // A change of edited acquisition marks a follow as pending. If the view model is busy now,
        // the next call after it becomes idle still acts on the change.
        if (acquisition != _lastEditedRampResultAcquisition)
        {
            _lastEditedRampResultAcquisition = acquisition;
            _pendingEditedRampResultFollow = true;
        }

        // While busy, only notifications are raised; the pending flag is kept for a later call.
        if (IsBusy)
        {
            NotifyEditedRampResultContext();
            return;
        }
        if (!_pendingEditedRampResultFollow && !force)
        {
            NotifyEditedRampResultContext();
            return;
        }
        _pendingEditedRampResultFollow = false;

        // Selecting a different retained result moves the edited-ramp
        // highlight. That UI update must not feed back into detail navigation
        // and undo the row selection the user just made.
        _synchronizingEditedRampResult = true;
        try
        {
            // With follow off, the method returns here; the pending flag has already been cleared,
            // and finally still raises notifications.
            if (!_followEditedRampResults)
                return;
            // A result already shown for the same acquisition is kept, and no other retained entry
            // replaces it.
            if (_results is not null && _resultProject is not null &&
                SameResultAcquisition(_project.Sample, _resultProject.Sample))
                return;

            // Among matching entries, the newest StartedUtc wins, and RunId breaks ties so the
            // choice is deterministic. With no match, the detail is cleared rather than left
            // showing another ramp.
            var matching = RetainedResultEntries()
                .Where(entry => SameResultAcquisition(_project.Sample, entry.Project.Sample))
                .OrderByDescending(entry => entry.Run.StartedUtc)
                .ThenBy(entry => entry.Run.RunId)
                .FirstOrDefault();
            if (matching is not null)
                DisplayRetainedResult(matching);
            else
                ClearDisplayedRampDetail();
        }
        finally
        {
            _synchronizingEditedRampResult = false;
            NotifyEditedRampResultContext();
        }
    }

    /// <summary>
    /// Only marks a pending follow; the next SynchronizeEditedRampResultContext call acts on it,
    /// and nothing happens while follow is off.
    /// </summary>
    private void RequestFollowEditedRampResult()
    {
        if (_followEditedRampResults)
            _pendingEditedRampResultFollow = true;
    }

    /// <summary>
    /// Validation runs first, so if it throws, no field has changed yet. The displayed batch,
    /// report entries and navigation entries are captured before LoadResultViews and reapplied
    /// afterwards from those captured values.
    /// </summary>
    private void DisplayRetainedResult(BatchReportEntry entry)
    {
        ValidateResultDisplay(entry.Project, entry.Run, entry.Results);
        var displayedBatch = _displayedBatch;
        var reportEntries = _reportEntries;
        var navigationEntries = _batchNavigationEntries;

        _resultProject = entry.Project;
        _resultRun = _activeRun = entry.Run;
        _results = entry.Results;
        LoadResultViews();
        // A full batch snapshot takes precedence; otherwise the resin summary and navigation are
        // rebuilt from the report entries when any exist.
        if (displayedBatch is not null)
            ApplyBatchSnapshot(displayedBatch);
        else if (reportEntries.Count > 0)
        {
            _reportEntries = reportEntries;
            ResinResultsView = ToResinSummaryView(reportEntries);
            if (navigationEntries.Count > 0)
                RefreshBatchResultNavigation(navigationEntries);
            NotifyReportContext();
        }
        RestoreDisplayedRunSelection();
        RaiseResultCommandStates();
        NotifyEditedRampResultContext();
        ResultsUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns early when nothing is displayed, avoiding redundant notifications and a
    /// ResultsUpdated event. Otherwise it also clears the selected run and result signal, raising
    /// property changes for both.
    /// </summary>
    private void ClearDisplayedRampDetail()
    {
        if (_results is null && _resultProject is null && _resultRun is null)
            return;

        _results = null;
        _resultProject = null;
        _resultRun = null;
        _activeRun = null;
        _selectedRun = null;
        OnPropertyChanged(nameof(SelectedRun));
        PeakResultsView = null;
        SampleSummaryView = null;
        InversionDiagnosticsView = null;
        AlphaSearchView = null;
        ResultSignals.Clear();
        _selectedResultSignal = null;
        OnPropertyChanged(nameof(SelectedResultSignal));
        RefreshResultCharts();
        OnPropertyChanged(nameof(ResultIdentity));
        NotifyReportContext();
        NotifySelectedBatchResultRun();
        RaiseResultCommandStates();
        ResultsUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyEditedRampResultContext()
    {
        OnPropertyChanged(nameof(EditedRampResultContextText));
        OnPropertyChanged(nameof(FollowEditedRampResults));
        _showEditedRampResultCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The parameter "previous" steps back; anything else, including null, steps forward. With no
    /// selection the index is -1, so next goes to 0 and previous is disabled. With three runs and
    /// the last selected, next targets 3 and is disabled. Assigning SelectedBatchResultRun applies
    /// the setter's checks and stops following.
    /// </summary>
    public RelayCommand NavigateBatchResultCommand =>
        _navigateBatchResultCommand ??= new RelayCommand(
            direction =>
            {
                if (IsBusy || BatchResultRuns.Count == 0)
                    return;

                var current = SelectedBatchResultRun;
                int currentIndex = current is null ? -1 : BatchResultRuns.IndexOf(current);
                int target = currentIndex + (string.Equals(direction?.ToString(), "previous")
                    ? -1 : 1);
                if (target >= 0 && target < BatchResultRuns.Count)
                    SelectedBatchResultRun = BatchResultRuns[target];
            },
            direction =>
            {
                var current = SelectedBatchResultRun;
                int currentIndex = current is null ? -1 : BatchResultRuns.IndexOf(current);
                int target = currentIndex + (string.Equals(direction?.ToString(), "previous")
                    ? -1 : 1);
                return target >= 0 && target < BatchResultRuns.Count;
            });

    /// <summary>
    /// The completed count comes from BatchResultRuns, and the other counts match Run.Status
    /// strings. Samples are distinct DataRoots, ignoring case and trailing slashes. With five
    /// entries (3 completed over 2 roots, 1 Error, 1 Pendiente), the text is "3/5 completed ramps ·
    /// 2 samples with results · 1 failed · 1 pending"; zero counts are left out.
    /// </summary>
    public string BatchResultScopeText
    {
        get
        {
            bool es = UiText.Language == "es";
            if (_batchNavigationEntries.Count == 0)
            {
                return _results is null
                    ? (es ? "Sin resultados cargados. Calcule el lote o abra una ejecución guardada." : "No results loaded. Calculate the batch or open a saved run.")
                    : (es ? "Resultado individual cargado. El detalle inferior pertenece a esta rampa; no hay un lote global activo." : "Individual result loaded. The detail below belongs to this ramp; no global batch is active.");
            }

            int completed = BatchResultRuns.Count;
            int failed = _batchNavigationEntries.Count(entry => entry.Run.Status == "Error");
            int cancelled = _batchNavigationEntries.Count(entry => entry.Run.Status == "Cancelado");
            int notRun = _batchNavigationEntries.Count(entry => entry.Run.Status == "No ejecutado");
            int running = _batchNavigationEntries.Count(entry => entry.Run.Status == "En ejecución");
            int pending = _batchNavigationEntries.Count(entry => entry.Run.Status == "Pendiente");
            int result = _batchNavigationEntries
                .Where(entry => entry.Results is not null && entry.Run.Status == "Completado")
                .Select(entry => entry.Project.Sample.DataRoot.TrimEnd('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            var text = es
                ? $"{completed}/{_batchNavigationEntries.Count} rampas completadas · {result} muestras con resultados"
                : $"{completed}/{_batchNavigationEntries.Count} completed ramps · {result} samples with results";
            if (failed > 0) text += es ? $" · {failed} con error" : $" · {failed} failed";
            if (cancelled > 0) text += es ? $" · {cancelled} canceladas" : $" · {cancelled} cancelled";
            if (notRun > 0) text += es ? $" · {notRun} no ejecutadas" : $" · {notRun} not run";
            if (running > 0) text += es ? $" · {running} en ejecución" : $" · {running} running";
            if (pending > 0) text += es ? $" · {pending} pendientes" : $" · {pending} pending";
            return text + (es
                ? ". El resumen global conserva todas las entradas del lote; el detalle inferior muestra sólo la rampa elegida."
                : ". The global summary retains all batch entries; the detail below shows only the chosen ramp.");
        }
    }

    public string BatchResultSelectionText
    {
        get
        {
            var selected = SelectedBatchResultRun;
            bool es = UiText.Language == "es";
            if (selected is null)
                return es ? "Seleccione un resultado completado. Las rampas fallidas o no ejecutadas se identifican en el resumen del lote." : "Select a completed result. Failed or unexecuted ramps are identified in the batch summary.";
            // IndexOf is zero-based, so one is added for a 1-based position such as "Result 1 of
            // 3".
            int position = BatchResultRuns.IndexOf(selected) + 1;
            return es
                ? $"Resultado {position} de {BatchResultRuns.Count}. Navegar no cambia la rampa que está editando arriba ni vuelve a calcular."
                : $"Result {position} of {BatchResultRuns.Count}. Navigation does not change the ramp being edited above or recalculate it.";
        }
    }

    private void RefreshBatchResultNavigation(IReadOnlyList<BatchReportEntry> entries)
    {
        // ToArray stores a new array, so later changes to the caller's list do not change what
        // navigation shows until this method runs again.
        _batchNavigationEntries = entries.ToArray();
        RefreshBatchResultNavigationLabels();
    }
}
