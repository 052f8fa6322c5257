/*
 * Handles the reference-standard side of a sample and the report figure and table choices of the
 * main view model. Reference review runs through a dialog; the result is validated on a clone and
 * only then written back to the selected reference. ReferenceCalibrationNotice turns the sample's
 * reference state into one status text, checking the cases in a fixed priority. Background work
 * (the previous-ramp lookup and the reference scan) runs on the thread pool, with IsBusy or a
 * captured project id guarding against state changing meanwhile. Report choices are saved to
 * _preferences and clear the frozen reports, and the hint texts are built from _preferences,
 * _resultTableIndex and the current results.
 */
using System.Text.Json;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.App.Views;
using PelbeTor.Core;
using System.Security.Cryptography;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject {
    public void ReviewSelectedReference() {
        if (IsBusy || SelectedReference is null) return;
        // The collections are synced before the dialog is built from _project.Sample, so the
        // dialog sees the current sample.
        SyncProjectCollections();
        var dialog = new ReferenceEvidenceWindow(_project.Sample, SelectedReference, Settings) {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        // The dialog's extraction and review are applied to a clone and validated there first; if
        // Validate throws, SelectedReference is left as it was.
        var candidate = AnalysisRunner.Clone(SelectedReference);
        candidate.Extraction = dialog.Extraction;
        candidate.Review = dialog.Review;
        candidate.Review.Validate(_project.Sample, candidate, true);
        // Only after validation succeeds are the reviewed extraction and review copied onto the
        // live reference and the dependent notices refreshed.
        SelectedReference.Extraction = candidate.Extraction;
        SelectedReference.Review = candidate.Review;
        SelectedReference.RefreshPresentation();
        NotifyExplicitReferenceResolved(SelectedReference);
        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
        AddAuditFeed("Referencia", "Evidencia manual revisada: " + SelectedReference.Label);
    }
    public void DisableInternalReferences() {
        // Only raises the request event; the subscriber makes the actual no-standard choice. While
        // busy nothing is raised.
        if (!IsBusy) NoInternalReferenceChoiceRequested?.Invoke(this, EventArgs.Empty);
    }
    public string ReferenceCalibrationNotice {
        // The cases are checked in priority order: factor transfer, an explicit no-standard
        // decision, assignment errors, no enabled reference, pending evidence, then limited
        // attenuation. The first case that applies decides the text.
        get {
            var compatibility = ReferenceEngineCompatibilityNotice;
            // Puts the compatibility notice in front of every result. With an empty compatibility
            // text the notice is returned unchanged; otherwise the result is compatibility, a
            // newline, then the notice.
            string WithCompatibility(string notice) => compatibility.Length == 0
                ? notice : compatibility + "\n" + notice;
            if (_project.Sample.ReferenceFactorTransfer is not null) return WithCompatibility(ReferenceFactorTransferNotice);
            if (_project.Sample.NoInternalReferenceDecision is { } no) {
                // A decision that no longer validates is not rethrown. Its exception message
                // becomes a "stale decision" notice.
                try { no.Validate(_project.Sample, _project.SampleName); }
                catch (Exception ex) { return WithCompatibility(ReferenceText.Pick("Decisión sin patrón obsoleta: ", "Stale no-standard decision: ") + ex.Message); }
                // Even in confirmed no-standard mode the assignment errors are listed, one "key:
                // value" per line, as retained evidence.
                return WithCompatibility(ReferenceText.Pick(
                    "Modo sin patrón confirmado explícitamente · fRef=1. Temperatura propia sin cambios. Diagnósticos locales conservados como evidencia, no como aceptación local.",
                    "No-standard mode explicitly confirmed · fRef=1. Own temperature settings unchanged. Local diagnostics retained as evidence, not local acceptance.")
                    + "\n" + string.Join("\n", _project.Sample.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
            }
            // Any assignment error takes priority over the state of the enabled references.
            if (_project.Sample.ReferenceAssignmentErrors.Count > 0) return WithCompatibility(ReferenceText.Pick(
                "Referencia local pendiente: revise su ajuste, abra el permiso de reutilización de una fuente archivada compatible o elija explícitamente trabajar sin patrón. Nunca se toma otro factor automáticamente.\n",
                "Local reference pending: review its fit, open permission to reuse a compatible archived source, or explicitly choose no-standard mode. Another factor is never taken automatically.\n")
                + string.Join("\n", _project.Sample.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
            if (!References.Any(r => r.Enabled)) return WithCompatibility(InternalReferenceStatus.Note(false, UiText.Language));
            var limited = References.Where(r => r.Enabled && r.Review?.HasLimitedAttenuation == true).ToArray();
            // A reference with no review counts as pending. This list is checked before the
            // limited list, so pending evidence hides limited-attenuation warnings.
            var unknown = References.Where(r => r.Enabled && (r.Review is null || r.Review.RequiresReview)).ToArray();
            if (unknown.Length > 0) return WithCompatibility(ReferenceText.Pick("Evidencia pendiente: ", "Evidence pending: ")
                + string.Join(", ", unknown.Select(r => r.Label)));
            if (limited.Length == 0) return WithCompatibility(InternalReferenceStatus.Note(true, UiText.Language));
            // Review is non-null here because the filter required HasLimitedAttenuation to be
            // true. Example: references A with 4 points and B with 3 give "A (n=4); B (n=3):
            // limited attenuation…".
            return WithCompatibility(string.Join("; ", limited.Select(r => $"{r.Label} (n={r.Review!.DiagnosticAttenuation.Points})")) + ": "
                + ReferenceText.Pick("atenuación limitada. Referencia asignada, pero calibración incierta. Revise el ajuste; el informe conserva este aviso.",
                    "limited attenuation. Reference assigned, but calibration uncertain. Review the fit; this warning is retained in the report."));
        }
    }
    /// <summary>
    /// Three scope sizes: the single sample, the batch samples of the same resin, and the whole
    /// batch, each at least 1. An empty batch gives [1, 1, 1].
    /// </summary>
    public int[] ReferenceScopeCounts =>
        [1, Math.Max(1, BatchSamples.Count(s => SameResin(s.DataRoot, DataRoot))), Math.Max(1, BatchSamples.Count)];
    public string ReferenceAssistantLabel => ReferenceText.Pick("Sugerir referencias · reconocer espectro", "Suggest references · inspect spectrum");

    public async Task<PreviousReferenceRampContext?> GetPreviousReferenceContextAsync(ReferenceScan scan) {
        // The project id is captured so that a result finished after a project switch can be
        // discarded at the end.
        var owner = _project.ProjectId;
        var current = AnalysisRunner.Clone(scan.Sample);
        // Gives up unless the scanned sample matches the open sample in resin, process number and
        // the sorted set of experiment numbers.
        if (!SameResin(current.DataRoot, _project.Sample.DataRoot)
            || current.ProcessNumber != _project.Sample.ProcessNumber
            || !PelbeTor.Core.ExperimentExpression.Parse(current.ExperimentExpression).Order().SequenceEqual(
                PelbeTor.Core.ExperimentExpression.Parse(_project.Sample.ExperimentExpression).Order())) return null;
        // Candidate donors are batch samples with the same resin and process number. Their
        // configurations go through AnalysisRunner.Clone before the background task runs.
        var rows = BatchSamples
            .Where(r => SameResin(r.DataRoot, current.DataRoot)
                && r.Configuration.ProcessNumber == current.ProcessNumber)
            .Select(r => (r.Name, Configuration: AnalysisRunner.Clone(r.Configuration))).ToArray();
        // At least two such rows are needed, since the donor must be a different ramp from the
        // current one.
        if (rows.Length < 2) return null;
        var profiles = DetectionProfiles().Select(AnalysisRunner.Clone).ToArray();
        PreviousReferenceRampContext? context;
        try {
            context = await Task.Run<PreviousReferenceRampContext?>(() => {
                var metadata = new BrukerSpectrumService().Discover(
                    current.DataRoot, current.ProcessNumber, profiles);
                // Spectrum metadata is split into ramps and only complete ramps are kept, so
                // incomplete ramps never count as the previous one.
                var ramps = RampDetector.Split(metadata).Where(RampDetector.IsComplete).ToArray();
                var ids = PelbeTor.Core.ExperimentExpression.Parse(current.ExperimentExpression).Order().ToArray();
                // Finds the ramps whose sorted experiment numbers equal the current ids. Example:
                // ramps [1,2,3] and [4,5,6] with ids [4,5,6] give matches [1].
                var matches = Enumerable.Range(0, ramps.Length).Where(i => ramps[i]
                    .Select(e => e.Number).Order().SequenceEqual(ids)).ToArray();
                // The current ramp must match exactly one ramp and must not be the first one, or
                // there is no previous ramp.
                if (matches.Length != 1 || matches[0] == 0) return null;
                // In the example, previous is [1,2,3].
                var previous = ramps[matches[0] - 1].Select(e => e.Number).Order().ToArray();
                var donors = rows.Where(r => PelbeTor.Core.ExperimentExpression.Parse(
                    r.Configuration.ExperimentExpression).Order().SequenceEqual(previous)).ToArray();
                // Exactly one batch row must hold the previous ramp, and its last number must come
                // before the current first. In the example 3 < 4, so the context is built.
                if (donors.Length != 1 || previous[^1] >= ids[0]) return null;
                return new PreviousReferenceRampContext(owner, current.DataRoot,
                    current.ProcessNumber, current.ExperimentExpression, donors[0].Name,
                    donors[0].Configuration.ExperimentExpression);
            });
        } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
            return null;
        }
        // After the await the project may have changed, so the context is returned only if the
        // owner is unchanged and it still matches the open sample.
        return _project.ProjectId == owner && context?.Matches(_project.Sample) == true ? context : null;
    }

    public string ReferencePresetWarning => ReferenceText.Pick(
        "Los preajustes no identifican el pico. TTMS 3,65 Å y CDCl3 1,60 Å son valores de laboratorio; TMS ≈2,5 Å es un supuesto bibliográfico. TSP/HDO requieren calibración. Revise candidatos y fuentes en el asistente.",
        "Presets do not identify peaks. TTMS 3.65 Å and CDCl3 1.60 Å are laboratory values; TMS ≈2.5 Å is a literature assumption. TSP/HDO need calibration. Review candidates and sources in the assistant.");

    public async Task<ReferenceScan> ScanReferencesAsync() {
        // Refuses to run while busy; the busy flag is set and the caller gets an exception.
        if (IsBusy) throw new InvalidOperationException("Another operation is running.");
        SyncProjectCollections();
        // The sample and profiles are taken before IsBusy is set. The finally block clears IsBusy
        // even when the scan throws.
        var sample = AnalysisRunner.Clone(_project.Sample);
        var profiles = DetectionProfiles().ToArray();
        IsBusy = true;
        try { return await Task.Run(() => InternalReferenceRecognition.Scan(sample, profiles, Settings.CustomCalibration)); }
        finally { IsBusy = false; }
    }

    public IReadOnlyList<BatchReportEntry> CaptureMwosyReportEntryCandidates() {
        if (IsBusy) throw new InvalidOperationException(UiText.Language == "es"
            ? "Espere a que termine el cálculo." : "Wait for the calculation to finish.");
        var entries = _reportEntries.ToList();
        // The active result goes first, so DistinctBy keeps it over a retained entry with the same
        // run id.
        if (_resultRun is not null && _resultProject is not null && _results is not null)
            entries.Insert(0, new BatchReportEntry(_resultProject, _resultRun, _results));
        return entries.DistinctBy(e => e.Run.RunId).Where(e => e.Results is not null).ToArray();
    }
    // Bind a bare map to its own reviewed ramp and nothing else: the active result
    // first, then each current entry, matched by its resin context. No centre,
    // nucleus, method or calculated result is invented.
    public BatchReportEntry ReportEntryForMap(DosyMapResult map) {
        // Blocked while a calculation runs, with a message in the UI language.
        if (IsBusy) throw new InvalidOperationException(
            UiText.Language == "es" ? "Espere a que termine el cálculo." : "Wait for the calculation to finish.");
        IEnumerable<BatchReportEntry> candidates = _reportEntries;
        if (_resultRun is not null && _resultProject is not null && _results is not null)
            candidates = [new BatchReportEntry(_resultProject, _resultRun, _results), .. candidates];
        // The first entry with results whose resin context equals the map's context is chosen,
        // with the active result considered first.
        var target = candidates
            .DistinctBy(e => e.Run.RunId)
            .FirstOrDefault(e => e.Results is not null
                && ScientificReviewReporting.ResinContext(e.Project) == DosyAssignmentEvidence.Context(map));
        if (target is not null) {
            // ValidateBinding may still reject the chosen entry by throwing; no other candidate is
            // tried after that.
            MwosyReportFigures.ValidateBinding(target, map);
            return target;
        }
        // With no matching entry the call throws instead of falling back to another sample's
        // entry.
        throw new InvalidOperationException(UiText.Language == "es"
            ? "Abra los resultados calculados de esta rampa antes de añadir su MwOSY al informe. No se utilizará el mapa de otra muestra o configuración."
            : "Open this ramp's calculated results before adding its MwOSY to the report. A map from another sample or configuration will not be used.");
    }

    // The retained revision currently matching the selected table: the average table
    // (0) uses the aggregate snapshot, the single-ramp table (1) its own, and the
    // summary table (2) the aggregate. Never recalculated and never invented.
    public string FrozenReportRevisionNote {
        get {
            // Only index 1 uses the single-ramp snapshot; indexes 0 and 2 both read the aggregate
            // one.
            bool single = _resultTableIndex == 1;
            var frozen = single ? _lastExportedSingleRampReport : _lastExportedAggregateReport;
            // An empty note makes ReportScopeHint leave out the revision line entirely.
            if (frozen is null) return "";
            return (UiText.Language == "es"
                ? (single ? "Última revisión exportada · una rampa: " : "Última revisión exportada · resumen global/lote: ")
                : (single ? "Last exported revision · single ramp: " : "Last exported revision · global summary/batch: "))
                + frozen.RevisionId
                + (UiText.Language == "es"
                    ? ". Historial del informe exportado; preparar, cancelar o cambiar figuras no lo reemplaza. No se recalculan resultados."
                    : ". Exported report history; preparation, cancellation or changing figures does not replace it. No results are recalculated.");
        }
    }

    // Selecting the single-ramp table while no ramp has a ready result leaves its
    // export disabled, but the recommendation text then explained how to *open a
    // report* rather than what would fix it. State both the requirement and the
    // unrelated refinement result it must not be conflated with.
    bool MissingSingleRampReport => _resultTableIndex == 1
        && (_resultProject is null || _resultRun is null || _results is null);

    public int ResultTableIndex {
        get => _resultTableIndex;
        set {
            // Changes are ignored while busy, outside 0–2, or when the value is unchanged
            // (SetProperty returns false), so the dependent notifications fire only on a real
            // change.
            if (IsBusy || value is < 0 or > 2 || !SetProperty(ref _resultTableIndex, value)) return;
            OnPropertyChanged(nameof(ReportScopeDescription));
            OnPropertyChanged(nameof(FrozenReportRevisionNote));
            OnPropertyChanged(nameof(ReportScopeHint));
            // The null-conditional call allows the command to be unassigned when the index is set.
            GenerateReportCommand?.RaiseCanExecuteChanged();
        }
    }
    public string ReportLanguageLabel => UiText.T("Idioma del informe");

    // The choice follows the first report table. A new aggregate table is rebuilt
    // only when a new report is generated; generating, preparing or cancelling a
    // report never replaces the retained revision identified by the notice above.
    // Mean is the default; added means of selected ramps of the same sample (not
    // of every ramp in the batch) are explicit, with a missing-member notice, and
    // selected ramps may display their previously captured DOSY or MwOSY view
    // unchanged; no map is ever recalculated or substituted.
    public IReadOnlyList<ReportMapChoice> ReportMapChoices => [
        new ReportMapChoice("none", UiText.Language == "es" ? "Sin figura" : "No figure"),
        new ReportMapChoice("selected", UiText.Language == "es" ? "MwOSY · figuras añadidas por rampa" : "MwOSY · added ramp figures"),
        new ReportMapChoice("frozen-average", UiText.Language == "es" ? "Promedio añadido · vista exacta, sin recalcular" : "Added average · exact view, no recalculation"),
        new ReportMapChoice("DOSY", UiText.Language == "es" ? "DOSY · promedio por muestra" : "DOSY · mean per sample"),
        new ReportMapChoice("MwOSY", UiText.Language == "es" ? "MwOSY · promedio por muestra" : "MwOSY · mean per sample")];
    public ReportMapChoice SelectedReportMapChoice {
        // A source of "selected" or "frozen-average" names the choice; otherwise the mode does.
        // Example: source "mean" with mode "DOSY" selects the DOSY choice. Single throws if the
        // stored code matches no choice.
        get => ReportMapChoices.Single(c => c.Code == (_preferences.ReportMapSource is "selected" or "frozen-average" ? _preferences.ReportMapSource : _preferences.ReportMapMode));
        set {
            // Null, busy and unchanged selections are ignored.
            if (value is null || IsBusy || value.Code == SelectedReportMapChoice.Code) return;
            try {
                SetReportFigureChoice(value.Code);
                OnPropertyChanged(nameof(SelectedReportMapChoice));
                OnPropertyChanged(nameof(ReportScopeHint));
            } catch (Exception ex) {
                // SetReportFigureChoice assigns _preferences only after saving, so a failed save
                // leaves it intact. The notification below then resets the bound control to the
                // stored choice.
                ShowError("No se pudo guardar la configuración", ex);
                OnPropertyChanged(nameof(SelectedReportMapChoice));
            }
        }
    }
    // capturedMode pins the mode of an added average to one already captured from a
    // figure object; otherwise the current mode is kept (MwOSY when none).

    void SetReportFigureChoice(string code, string? capturedMode = null) {
        // The clone is edited and saved first; _preferences is replaced only once Save returns.
        var next = AnalysisRunner.Clone(_preferences);
        // Examples: "selected" gives mode MwOSY and source "selected"; "frozen-average" without
        // capturedMode and with mode "none" gives mode MwOSY; "DOSY" gives mode DOSY and source
        // "mean"; "none" gives mode none and source "mean".
        next.ReportMapMode = code == "selected" ? "MwOSY"
            : code == "frozen-average" ? capturedMode ?? (next.ReportMapMode == "none" ? "MwOSY" : next.ReportMapMode)
            : code;
        next.ReportMapSource = code is "selected" or "frozen-average"
            ? code
            : "mean";
        _preferencesStore!.Save(next);
        _preferences = next;
        // Every figure choice clears both frozen reports, so a later export is built under the new
        // choice.
        _frozenAggregateReport = null;
        _frozenSingleRampReport = null;
        OnPropertyChanged(nameof(FrozenReportRevisionNote));
    }
    public void SelectAddedMwosyForReports() {
        // Blocked while busy; otherwise it applies "selected" and raises the same notifications as
        // the SelectedReportMapChoice setter.
        if (IsBusy) throw new InvalidOperationException("The report owner changed during figure selection.");
        SetReportFigureChoice("selected");
        OnPropertyChanged(nameof(SelectedReportMapChoice));
        OnPropertyChanged(nameof(ReportScopeHint));
    }
    /// <summary>
    /// The revision note, when present, is put on its own line before the scope text.
    /// </summary>
    public string ReportScopeHint => (FrozenReportRevisionNote.Length == 0 ? "" : FrozenReportRevisionNote + "\n") + ReportScopeHintCore;
    /// <summary>
    /// When there are no results but a control diffusion result exists, only the coefficient-report
    /// text is shown. Otherwise a missing single-ramp result comes first, then the text for the
    /// frozen-average, added-figure or mean source. The batch-summary sentence is added only when
    /// report entries exist.
    /// </summary>
    string ReportScopeHintCore => _results is not null || !HasControlDiffusionResult
        ? (MissingSingleRampReport
            ? (UiText.Language == "es"
                ? "Seleccione una rampa con resultado para exportar su detalle." : "Select a ramp with a saved result to export its detail.")
                + (_reportEntries.Count == 0 ? ""
                    : UiText.Language == "es"
                        ? " El resumen global del lote sigue disponible en su propia pestaña."
                        : " The global batch summary remains available on its own tab.")
            : _preferences.ReportMapSource == "frozen-average"
            ? UiText.Language == "es"
                ? "Promedio añadido: se inserta exactamente la vista conservada, debajo de la primera tabla. No se invierte, promedia ni ajusta de nuevo. El informe debe incluir las mismas rampas de esa muestra; si falta la captura o no coincide, se explica sin sustituirla."
                : "Added average: the retained view is inserted exactly below the first table. No inversion, averaging or fitting is repeated. The report must include the same sample ramps; a missing or mismatched capture is explained and never replaced."
            : (_preferences.ReportMapSource == "selected"
            ? (UiText.Language == "es"
                ? "Figuras añadidas por rampa: se insertan las imágenes elegidas con «Añadir MwOSY al informe», debajo de la primera tabla. No se recalculan ni se sustituyen por promedios. Cada figura conserva su rampa, método y vista; si falta o ha cambiado, se indica. Para promediar, seleccione explícitamente la opción «promedio por muestra»."
                : "Added ramp figures: images chosen with «Add MwOSY to report» follow the first table. They are neither recalculated nor replaced by averages. Each retains its ramp, method and view; missing or stale figures are identified. To average, explicitly choose «mean per sample».")
            : (UiText.Language == "es"
                ? "Elija Sin figura, DOSY o MwOSY. La figura va debajo de la primera tabla: promedio de las rampas compatibles incluidas en este informe, por muestra y sin mezclar muestras en un lote. Para promediar todas las rampas, use el resumen por resina o el lote; el informe de una sola rampa se identifica como tal. Si falta una rampa, se explica el motivo sin inventar un promedio parcial."
                : "Choose No figure, DOSY or MwOSY. The figure follows the first table: the mean of compatible ramps included in this report, per sample without pooling batch samples. Use the resin summary or batch for all ramps; a single-ramp report is labelled as such. A missing ramp produces a diagnostic, not a partial mean.")))
        : (UiText.Language == "es"
            ? "Abra el informe del coeficiente en su tarjeta. No se ha generado una distribución ni una masa nueva."
            : "Open the coefficient report from its card. No new distribution or molecular mass has been generated.");
}
