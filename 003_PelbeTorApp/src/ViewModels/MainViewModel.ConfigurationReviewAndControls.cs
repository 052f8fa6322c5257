/*
 * Bulk-confirms weighed preparations, gates each new calculation behind a review of scientific
 * settings and per-ramp inputs, and links control-based diffusion and molecular results to the
 * project. The review keeps a baseline in _reviewedScientificConfiguration and
 * _reviewedScientificInputs. RetainScientificConfigurationBaseline captures that baseline,
 * ScientificConfigurationChanges compares the current state against it, and
 * ReviewScientificConfigurationBeforeCalculation asks for confirmation and then re-captures it.
 * The control operations share IsBusy, _project.ControlDiffusionResults and the displayed result
 * state (_resultProject, _results), and they persist through SaveProjectIfKnownAsync.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.SharedUI;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns silently when busy. Every outcome gets one audit event tagged with the same
    /// operationId, so a single bulk action can be grouped in the audit log. accepted counts
    /// outcomes without an error: five outcomes with two errors report "3/5".
    /// </summary>
    private async Task ConfirmAllPreparationsAsync()
    {
        if (IsBusy) return;
        SyncProjectCollections();
        var operationId = Guid.NewGuid();
        IsBusy = true;
        try
        {
            var outcomes = PreparationService.ConfirmAll(BatchSamples, operationId);
            var accepted = outcomes.Count(o => o.Error is null);
            foreach (var (sample, error) in outcomes)
            {
                // A skipped sample records its error text instead of the masses. The R format
                // writes the masses in round-trip form, so the audit keeps them unrounded.
                var values = error ?? $"solute={sample.Configuration.SoluteMassMg:R} mg; total={sample.Configuration.TotalMassMg:R} mg; source={sample.Configuration.PreparationSource}";
                await _traceability.AppendAuditAsync(GetProjectAuditPath(), new AuditEvent
                {
                    ProjectId = _project.ProjectId,
                    Action = error is null ? "preparation.bulk-confirmed" : "preparation.bulk-skipped",
                    Detail = $"{operationId} · {sample.Id} · {sample.Display} · {values}"
                });
                // Only skipped samples reach the visible feed; accepted ones appear only in the
                // audit file.
                if (error is not null)
                    AddAuditFeed("Pesada pendiente", $"{sample.Display}: {error}");
            }
            NotifyPreparationChanged(false);
            StatusText = UiText.F($"Pesadas aceptadas: {accepted}/{outcomes.Count}");
            StatusDetail = UiText.T("Se conservan las cantidades propias de cada rampa. Las pesadas ausentes o contradictorias siguen pendientes.");
            // An exception from confirming, auditing or saving replaces the status with the
            // failure message. The finally block clears IsBusy in every case.
            await SaveProjectIfKnownAsync();
        }
        catch (Exception ex) { StatusText = "No se pudo guardar la confirmación"; StatusDetail = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Optional hook used instead of ScientificConfigurationDialog when the confirmation question
    /// is asked; it returns whether the user accepted.
    /// </summary>
    public Func<string, bool>? ConfirmScientificConfigurationChange { get; set; }
    /// <summary>
    /// Stays false until a baseline has been captured.
    /// </summary>
    public bool HasPendingScientificConfigurationChanges => _reviewedScientificConfiguration is not null && ScientificConfigurationChanges().Length > 0;
    public string ScientificConfigurationRecipe => ScientificConfigurationGuard.Recipe(Settings, UiText.Language);
    public string ScientificConfigurationChangeNotice
    {
        get
        {
            // Only the exact language code "es" selects Spanish; every other value gets English.
            string L(string es, string en) => UiText.Language == "es" ? es : en;
            var changes = ScientificConfigurationChanges();
            var text = changes.Length == 0
                ? L("Receta del editor conservada. Abrir resultados o exportar informes no cambia esta configuración ni los resultados guardados.",
                    "Editor recipe retained. Opening results or exporting reports does not change these settings or saved results.")
                : L("Cambios pendientes para el próximo cálculo; requieren confirmación. Los resultados e informes guardados no se actualizan con estos cambios.",
                    "Pending changes for the next calculation; confirmation is required. Saved results and reports are not updated by these edits.")
                  + "\n" + string.Join("\n", changes);
            // The archived-concentration warning is appended whether or not there are pending
            // changes.
            if (ScientificConfigurationGuard.WouldMigrateConcentration(Settings))
                text += L("\nModelo histórico de concentración: seleccione explícitamente el modelo molecular antes de un cálculo nuevo. No se migrará automáticamente.",
                    "\nArchived concentration model: explicitly select the molecular model before a new calculation. It will not be migrated automatically.");
            // An explicit reason set through NotifyExplicitScientificConfigurationChange is placed
            // first, on its own line; it is empty again after each baseline capture.
            var reason = L(_configurationChangeReasonEs, _configurationChangeReasonEn);
            return reason.Length > 0 ? reason + "\n" + text : text;
        }
    }
    /// <summary>
    /// Captures settings and per-ramp inputs together and clears the explicit reason. Every later
    /// change list is measured against this snapshot until it is captured again.
    /// </summary>
    private void RetainScientificConfigurationBaseline()
    {
        _reviewedScientificConfiguration = ScientificConfigurationGuard.Capture(Settings);
        _reviewedScientificInputs = CaptureEditableScientificInputs();
        _configurationChangeReasonEs = _configurationChangeReasonEn = "";
        RefreshScientificConfigurationNotice();
    }
    /// <summary>
    /// Keys are sample ids in "N" format, or "current" when there are no batch samples. The
    /// selected sample uses the live Peaks and References, so unsaved edits to the active ramp
    /// count as changes. rampEnabled is added so that toggling a ramp also shows up.
    /// </summary>
    private Dictionary<string, (string Name, IReadOnlyDictionary<string, string> Values)> CaptureEditableScientificInputs()
    {
        var map = new Dictionary<string, (string, IReadOnlyDictionary<string, string>)>(StringComparer.Ordinal);
        if (BatchSamples.Count == 0) { map["current"] = (SampleName, ScientificConfigurationGuard.CaptureInputs(_project.Sample, Peaks, References)); return map; }
        foreach (var sample in BatchSamples)
        {
            var active = ReferenceEquals(sample, _selectedBatchSample);
            var configuration = sample.Configuration;
            var values = ScientificConfigurationGuard.CaptureInputs(configuration, active ? Peaks : configuration.Peaks, active ? References : configuration.References)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            values["rampEnabled"] = sample.Enabled ? "true" : "false";
            map[sample.Id.ToString("N")] = (sample.Display, values);
        }
        return map;
    }
    /// <summary>
    /// Merges settings differences with per-key input differences over the union of baseline and
    /// current keys. A key found only in the baseline reports a removed ramp, a key found only now
    /// reports a new selection, and a key in both reports field changes prefixed with the current
    /// name. Example: baseline {A,B} and current {B,C} give "A: ramp removed", "C: new ramp
    /// selection" and "B · …" lines.
    /// </summary>
    private string[] ScientificConfigurationChanges()
    {
        if (_reviewedScientificConfiguration is null) return [];
        var result = ScientificConfigurationGuard.Changes(_reviewedScientificConfiguration, Settings, UiText.Language).ToList();
        var current = CaptureEditableScientificInputs();
        var removedSide = UiText.Language == "es" ? "rampa retirada" : "ramp removed";
        var addedSide = UiText.Language == "es" ? "nueva selección de rampa" : "new ramp selection";
        // The null-forgiving operator relies on both baseline fields being set in the same call.
        foreach (var key in _reviewedScientificInputs!.Keys.Concat(current.Keys).Distinct(StringComparer.Ordinal))
        {
            var beforeFound = _reviewedScientificInputs.TryGetValue(key, out var before);
            var afterFound = current.TryGetValue(key, out var after);
            if (!beforeFound || !afterFound) result.Add((afterFound ? after.Name : before.Name) + ": " + (afterFound ? addedSide : removedSide));
            else result.AddRange(ScientificConfigurationGuard.Changes(before.Values, after.Values, UiText.Language).Select(change => after.Name + " · " + change));
        }
        return result.ToArray();
    }
    public void RefreshScientificConfigurationNotice()
    {
        // The computed properties are re-evaluated on read, so raising these notifications is
        // enough to refresh the bound text.
        foreach (var p in new[] { nameof(ScientificConfigurationRecipe), nameof(ScientificConfigurationChangeNotice), nameof(HasPendingScientificConfigurationChanges) }) OnPropertyChanged(p);
        OnPropertyChanged(nameof(ReferenceEngineCompatibilityNotice));
        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
    }
    /// <summary>
    /// The reason remains shown until the next baseline capture clears it.
    /// </summary>
    public void NotifyExplicitScientificConfigurationChange(string es, string en)
    {
        _configurationChangeReasonEs = es;
        _configurationChangeReasonEn = en;
        RefreshScientificConfigurationNotice();
    }
    /// <summary>
    /// Returns false without asking when the concentration model would need migration. It returns
    /// true straight away when nothing changed. Otherwise it asks once; accepting logs the changes
    /// and resets the baseline, so the next call without further edits passes silently. Declining
    /// keeps the old baseline, so the same changes are asked again next time.
    /// </summary>
    public bool ReviewScientificConfigurationBeforeCalculation()
    {
        RefreshScientificConfigurationNotice();
        if (ScientificConfigurationGuard.WouldMigrateConcentration(Settings))
        {
            StatusText = UiText.Language == "es" ? "Seleccione explícitamente el modelo molecular" : "Explicitly select the molecular model";
            StatusDetail = ScientificConfigurationChangeNotice;
            AddAuditFeed("Configuration retained", "New calculation blocked: archived concentration configuration requires an explicit model choice. No migration or calculation performed.");
            return false;
        }
        var changes = ScientificConfigurationChanges();
        if (changes.Length == 0) return true;
        string message = ScientificConfigurationRecipe + "\n\n" + string.Join("\n", changes) + "\n\n" +
            (UiText.Language == "es"
                ? "¿Calcular una revisión nueva con esta receta?\nSí: aplicar sólo al cálculo nuevo. No: conservar las ediciones sin calcular. Los resultados anteriores se conservan."
                : "Calculate a new revision using this recipe?\nYes: apply only to the new calculation. No: retain edits without calculating. Previous results are preserved.");
        bool confirmed = ConfirmScientificConfigurationChange is not null
            ? ConfirmScientificConfigurationChange(message)
            : ScientificConfigurationDialog.Confirm(null, UiText.Language == "es" ? "Confirmar configuración científica" : "Confirm scientific configuration", ScientificConfigurationRecipe, changes, UiText.Language, message);
        if (!confirmed)
        {
            StatusText = UiText.Language == "es"
                ? "Cálculo no iniciado; configuración pendiente de confirmar"
                : "Calculation not started; configuration awaiting confirmation";
            StatusDetail = ScientificConfigurationChangeNotice;
            return false;
        }
        AddAuditFeed("Scientific configuration confirmed", string.Join("; ", changes));
        RetainScientificConfigurationBaseline();
        return true;
    }
    public bool HasControlMolecularResult => _resultProject?.ControlMolecularOrigin is not null;
    /// <summary>
    /// Requires loaded results as well as a molecular origin whose control folder shares the given
    /// folder's root.
    /// </summary>
    public bool IsControlMolecularActive(string folder)
    {
        var o = _results is null ? null : _resultProject?.ControlMolecularOrigin;
        return o is not null && ControlDiffusionService.SameRoot(o.ControlFolder, folder);
    }
    /// <summary>
    /// Folder of the most recently created displayed control, or null when none are displayed.
    /// </summary>
    public string? ControlMolecularFolder => DisplayedControls.OrderByDescending(l => l.Result.CreatedUtc).FirstOrDefault()?.Folder;
    /// <summary>
    /// Unlike the bulk confirmation, this throws when busy. The request, project template and
    /// settings are taken before IsBusy is set and before any await.
    /// </summary>
    public async Task RecalculateControlMolecularAsync(string folder, CancellationToken ct = default)
    {
        if (IsBusy) throw new InvalidOperationException("Finish the current calculation first.");
        // The 0.035 half-width and null encoding are replaced by the saved request's values before
        // the context comparison, so they do not affect the match.
        var captured = CreateConvectionRequest(0.035, null);
        var template = AnalysisRunner.Clone(_project);
        template.Settings = AnalysisRunner.Clone(Settings);
        IsBusy = true;
        try
        {
            var synchronized = await Task.Run(() => ControlMolecularService.Evidence(folder), ct);
            var latest = synchronized.Source.Study.Request;
            // HalfWidthPpm, Encoding and Controls are copied from the saved request, so only the
            // remaining context fields decide whether the control still fits.
            if (!ControlDiffusionService.ContextMatches(captured with { HalfWidthPpm = latest.HalfWidthPpm, Encoding = latest.Encoding, Controls = latest.Controls }, latest))
                throw new InvalidOperationException("Selections changed. Review the control for the current signals and settings before recalculating.");
            var progress = new Progress<string>(s => { StatusText = s; AppendLog(s); });
            var batch = await ControlMolecularService.CalculateAsync(template, folder, progress, ct);
            ct.ThrowIfCancellationRequested();
            var first = batch.Entries[0];
            // The previous batch folder and run id are kept so that a failed save can restore
            // them.
            var previousBatch = _project.LastBatchDirectory; var previousId = _project.ActiveControlMolecularRunId;
            var link = new ControlDiffusionLink(folder, synchronized.Result);
            // A link is added only when no existing link shares the folder's root.
            var addedLink = !_project.ControlDiffusionResults.Any(l => ControlDiffusionService.SameRoot(l.Folder, folder));
                if (addedLink) _project.ControlDiffusionResults.Add(link);
            // Each entry is inserted at the front, which reverses the batch order: entries [e1,e2]
            // end up as [e2,e1,…].
            foreach (var entry in batch.Entries) Runs.Insert(0, entry.Run);
            _project.LastBatchDirectory = batch.Folder; _project.ActiveControlMolecularRunId = first.Run.RunId;
            // On a failed save the inserted runs, any added link, the batch folder and the run id
            // are rolled back, and the exception is rethrown. The displayed results are untouched
            // at that point.
            try { await SaveProjectIfKnownAsync(ct); }
            catch { foreach (var entry in batch.Entries) Runs.Remove(entry.Run); if (addedLink) _project.ControlDiffusionResults.Remove(link); _project.LastBatchDirectory = previousBatch; _project.ActiveControlMolecularRunId = previousId; throw; }
            // The displayed result state switches to the first entry only after the save has
            // succeeded.
            _resultProject = first.Project; _results = first.Results; _resultRun = _activeRun = first.Run; LoadResultViews();
            ApplyBatchSnapshot(await new BatchResultService().LoadAsync(batch.Folder, template.Name, false));
            AddAuditFeed("Control molecular", batch.Folder); CurrentPageIndex = 4; RaiseResultCommandStates(); ResultsUpdated?.Invoke(this, EventArgs.Empty);
            StatusText = UiText.Language == "es" ? "Tabla final recalculada desde el control medido" : "Final table recalculated from measured control";
            StatusDetail = UiText.Language == "es" ? "D, Rh, distribución y masas recalculados. Resultados convectivos conservados por separado." : "D, Rh, distribution and masses recalculated. Convective results retained separately.";
        }
        catch (OperationCanceledException) { StatusText = UiText.Language == "es" ? "Recálculo cancelado; originales intactos" : "Recalculation cancelled; originals unchanged"; throw; }
        finally { IsBusy = false; RefreshFlowScreen(); }
    }
    public FlowAudit? CurrentConvectionAudit
    {
        // Returns the last audit only when the key recomputed from the current selections equals
        // the stored key. Any exception yields null, so an audit from a changed context is hidden.
        get { try { return _lastFlowAudit is not null && _flowRequest is not null && ConvectionDataService.Key(CreateConvectionRequest(_flowRequest.HalfWidthPpm, _flowRequest.Encoding) with { Controls = _flowRequest.Controls }) == _flowContextKey ? _lastFlowAudit : null; } catch { return null; } }
    }
    public string ControlDiffusionMessage
    {
        get
        {
            var all = ScientificHelpEngine.Snapshot(_resultProject ?? _project);
            // The snapshot's link list is replaced with the editing project's list, so links still
            // show while a separate result project is displayed.
            all.ControlDiffusionResults = _project.ControlDiffusionResults;
            return ControlDiffusionService.ProjectText(all, UiText.Language);
        }
    }
    /// <summary>
    /// Builds the whole message on every read.
    /// </summary>
    public bool HasControlDiffusionResult => ControlDiffusionMessage.Length > 0;
    /// <summary>
    /// Keeps links whose source root matches the displayed project's data root. Within each
    /// (signal, ppm) pair, the newest CreatedUtc wins.
    /// </summary>
    private IEnumerable<ControlDiffusionLink> DisplayedControls => _project.ControlDiffusionResults.Where(l => ControlDiffusionService.SameRoot(l.Result.SourceRoot, (_resultProject ?? _project).Sample.DataRoot)).GroupBy(l => (l.Result.Signal, l.Result.SourcePpm)).Select(g => g.OrderByDescending(l => l.Result.CreatedUtc).First());
    public string ControlDiffusionValues => string.Join("\n", DisplayedControls.Select(l => l.Result.ValueText(UiText.Language)));
    public string ControlDiffusionOrigin => string.Join("\n", DisplayedControls.Select(l => l.Result.ControlRoot).Distinct());
    /// <summary>
    /// Completes synchronously. It prefers the molecular origin's control folder when that origin's
    /// source root matches the sample root. Otherwise it returns the newest matching link's folder,
    /// or null when the root is blank.
    /// </summary>
    public Task<string?> SavedControlDiffusionFolderAsync()
    {
        var root = _project.Sample.DataRoot;
        var molecular = _resultProject?.ControlMolecularOrigin;
        if (molecular is not null && ControlDiffusionService.SameRoot(molecular.SourceRoot, root)) return Task.FromResult<string?>(molecular.ControlFolder);
        return Task.FromResult(string.IsNullOrWhiteSpace(root) ? null : _project.ControlDiffusionResults.Where(l => ControlDiffusionService.SameRoot(l.Result.SourceRoot, root)).OrderByDescending(l => l.Result.CreatedUtc).FirstOrDefault()?.Folder);
    }
    public bool IsControlDiffusionActive(string folder)
    {
        return _project.ControlDiffusionResults.Any(l => ControlDiffusionService.SameRoot(l.Folder, folder));
    }
    public async Task PrepareFlowEngineAsync()
    {
        if (IsBusy) throw new InvalidOperationException("Finish the current operation first.");
        // Out-of-range or non-finite values are rejected and left as they are: 1.01 throws, 1.03
        // passes on to the engine setup.
        if (!double.IsFinite(Settings.TrainTerminationFactor) || Settings.TrainTerminationFactor is < 1.02 or > 1.05)
            throw new InvalidOperationException(UiText.Language == "es" ? "Revisa termFac: debe estar entre 1,02 y 1,05. No se cambiará automáticamente." : "Review termFac: it must be between 1.02 and 1.05. It will not be changed automatically.");
        // Only the engine, method and alpha mode are overwritten; termFac is not modified here.
        Settings.InversionEngine = "native"; Settings.InversionMethod = "train"; Settings.AlphaMode = "manual";
        AddAuditFeed("Convection guide", "Explicit native TRAIn setup; termFac and calibrations retained. Diagnosis must be refreshed.");
        await SaveProjectIfKnownAsync(); RefreshFlowScreen();
    }
    public string ControlDiffusionReportPath()
    { var link = DisplayedControls.OrderByDescending(l => l.Result.CreatedUtc).FirstOrDefault() ?? throw new InvalidOperationException("No control result."); ControlDiffusionService.Load(link.Folder); return Path.Combine(link.Folder, "control_D.html"); }
    /// <summary>
    /// Throws when busy or when the saved context no longer matches the current selections. It then
    /// adds the link, clears the displayed results if they come from another data root, saves, and
    /// switches to page 4.
    /// </summary>
    public async Task ActivateControlDiffusionAsync(string folder)
    {
        if (IsBusy) throw new InvalidOperationException("Finish the current operation first.");
        var link = await Task.Run(() => ControlDiffusionService.Load(folder));
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder, "control_diffusion.json")));
        // The root element is re-serialized to text and deserialized with
        // NativeAnalysisService.StateOptions.
        var revision = JsonSerializer.Deserialize<ControlDiffusionRevision>(document.RootElement.GetRawText(), NativeAnalysisService.StateOptions)!;
        if (!ControlDiffusionService.ContextMatches(CreateConvectionRequest(revision.Source.Study.Request.HalfWidthPpm, revision.Source.Study.Request.Encoding) with { Controls = revision.Source.Study.Request.Controls }, revision.Source.Study.Request)) throw new InvalidOperationException("Selections changed. Recalculate the control-based coefficient for the current context.");
        // Unlike the root comparison used elsewhere, this duplicate check uses exact folder string
        // equality.
        if (!_project.ControlDiffusionResults.Any(l => l.Folder == folder))
            _project.ControlDiffusionResults.Add(link);
        if (_resultProject is not null && !ControlDiffusionService.SameRoot(_resultProject.Sample.DataRoot, link.Result.SourceRoot)) ClearResultViews();
        AddAuditFeed("D · control", folder);
        await SaveProjectIfKnownAsync();
        CurrentPageIndex = 4;
        RefreshFlowScreen();
        StatusText = UiText.Language == "es" ? "D basado en control añadido a resultados" : "Control-based D added to results";
        StatusDetail = UiText.Language == "es" ? "Coeficiente provisional separado. No se han corregido masas ni distribuciones." : "Separate provisional coefficient. Masses and distributions were not corrected.";
    }
    /// <summary>
    /// Reloads every stored link. Links that fail to load are reported in the feed and dropped, and
    /// the list is replaced with the reloaded links.
    /// </summary>
    private async Task RestoreControlDiffusionAsync()
    {
        var verified = new List<ControlDiffusionLink>();
        foreach (var link in _project.ControlDiffusionResults)
        {
            try { verified.Add(await Task.Run(() => ControlDiffusionService.Load(link.Folder))); }
            catch (Exception ex) { AddAuditFeed("Control D no disponible", ex.Message); }
        }
        _project.ControlDiffusionResults = verified;
        RefreshFlowScreen();
    }
}
