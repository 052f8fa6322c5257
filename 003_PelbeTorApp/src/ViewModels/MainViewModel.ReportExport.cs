/*
 * Builds the report-scope text, exports reports and refreshes the result-scope bindings for the
 * main view model. SaveCurrentReportAsync picks a scope and gathers the entries. It replaces each
 * entry's project with a snapshot that merges reviews, applications, exchanges, captured reports,
 * convection reviews, control diffusion results and flow screening from the live _project. It then
 * reuses or captures a frozen context keyed by a snapshot hash and exports on a worker thread,
 * with IsBusy and _runCancellation held for the whole call. ExportAndOpenReportAsync wraps the
 * save and opens the resulting folder, while the notify methods rebuild the cached
 * ResultScopeDisplay and raise change events.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using WpfControl = System.Windows.Controls.Control;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.App.Views;
using PelbeTor.Core;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCancellationTokenSource = System.Threading.CancellationTokenSource;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfTreeViewItem = System.Windows.Controls.TreeViewItem;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouse = System.Windows.Input.Mouse;
using WpfFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfVisual = System.Windows.Media.Visual;

namespace PelbeTor.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The cases are checked in order and the first match wins: control molecular, then control
        /// diffusion only when no result is loaded, then a conditional revision marked by a
        /// ConvectionState calibration column, then a missing single ramp, then a single-ramp
        /// table, and last the aggregate summary. For example, three entries of which two are
        /// "Completado" with 2 and 4 signals give "3 ramps · 6 selected signals".
        /// </summary>
        public string ReportScopeDescription
        {
            get
            {
                if (HasControlMolecularResult)
                    return UiText.Language == "es"
                        ? $"Resultados recalculados del control medido · {_reportEntries.Count} rampas · originales convectivos separados"
                        : $"Recalculated measured-control results · {_reportEntries.Count} ramps · convective originals kept separate";
                if (HasControlDiffusionResult && _results is null)
                    return UiText.Language == "es" ? "D del control · resultado independiente" : "Control D · independent result";
                if (_results?.Calibration.Columns.Contains("ConvectionState") == true)
                    return UiText.Language == "es" ? "Revisión condicional · una señal ajustada conjuntamente · sin mezclar con originales" : "Conditional revision · one jointly fitted signal · not pooled with originals";
                if (MissingSingleRampReport)
                    return UiText.Language == "es" ? "Rampa seleccionada · sin resultado guardado" : "Selected ramp · no saved result";
                if (_resultTableIndex == 1 && _resultProject is not null)
                    return UiText.F($"Informe de una rampa · {_resultProject.SampleName} · experimentos {_resultProject.Sample.ExperimentExpression}");
                return UiText.Language == "es"
                    ? $"Resumen global por resina · {_reportEntries.Count} rampas · {_reportEntries.Where(e => e.Run.Status == "Completado").Sum(e => e.Results.Molecular.Signals.Count)} señales marcadas. La aptitud para cada magnitud se indica en la tabla."
                    : $"Global summary by resin · {_reportEntries.Count} ramps · {_reportEntries.Where(e => e.Run.Status == "Completado").Sum(e => e.Results.Molecular.Signals.Count)} selected signals. Eligibility for each quantity is stated in the table.";
            }
        }
        /// <summary>
        /// Null, busy state and an unchanged code are ignored. The cloned preferences are saved
        /// first and only then adopted, so a failed save leaves both fields as they were. Raising
        /// PropertyChanged in the catch makes the binding re-read the old language.
        /// </summary>
        public LanguageOption SelectedReportLanguage { get => _selectedReportLanguage; set { if (value is null || IsBusy || value.Code == _selectedReportLanguage.Code) return; try { var next = AnalysisRunner.Clone(_preferences); next.ReportLanguage = value.Code; _preferencesStore.Save(next); _preferences = next; SetProperty(ref _selectedReportLanguage, value); } catch (Exception exception) { ShowError("No se pudo guardar la configuración", exception); OnPropertyChanged(nameof(SelectedReportLanguage)); } } }
        public async Task<string?> SaveCurrentReportAsync(ReportScope? requestedScope = null)
        {
            // Busy state and empty input return null rather than throwing, and callers read null
            // as "nothing to open".
            if (IsBusy) return null;
            // Without an explicit scope, the result table index decides: 1 gives a single ramp, 2
            // gives a conditional revision, and any other value gives the aggregate.
            ReportScope scope = requestedScope ?? (_resultTableIndex == 1 ? ReportScope.SingleRamp : _resultTableIndex == 2 ? ReportScope.ConditionalRevision : ReportScope.Aggregate);
            string language = _selectedReportLanguage.Code;
            var mapOptions = new ReportMapOptions { Mode = _preferences.ReportMapMode, Source = _preferences.ReportMapSource };
            if (scope == ReportScope.SingleRamp && (_results is null || _resultRun is null || _resultProject is null)) return null;
            if (scope is not ReportScope.SingleRamp && _reportEntries.Count == 0) return null;
            // A fresh cancellation source is created before IsBusy is set; the finally block
            // disposes and clears it on success, cancellation or failure alike.
            _runCancellation = new();
            IsBusy = true;
            try
            {
                IReadOnlyList<BatchReportEntry> entries = scope == ReportScope.SingleRamp
                    ? new[] { new BatchReportEntry(_resultProject!, _resultRun!, _results!) }
                    : _reportEntries.ToArray();
                // Each entry's project is replaced by a snapshot. The snapshot keeps its own
                // reviews and adds from the live project independent sample studies, design
                // simulations and reviews matched to this run. DistinctBy keeps the first
                // occurrence, so an entry's own review wins over a live review with the same Id.
                entries = entries.Select(e => {
                    var p = ScientificHelpEngine.Snapshot(e.Project);
                    p.ScientificReviews = p.ScientificReviews.Concat(_project!.ScientificReviews.Where(r => r.IsIndependentSampleStudy || r.IsIndependentDesignSimulation || ScientificReviewProvenance.MatchesRun(r, p, e.Run))).DistinctBy(r => r.Id)
                        .Select(r => r.Snapshot()).ToList();
                    var matchedIds = p.ScientificReviews.Where(r => ScientificReviewProvenance.MatchesRun(r, p, e.Run)).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
                    var applications = p.ScientificReviewApplications.ToList();
                    var known = applications.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
                    // Live applications are added only for matched reviews, only when not already
                    // known, and only when their PreviousId is null or already known. Because this
                    // is a single pass in list order, an application listed before its predecessor
                    // is skipped.
                    foreach (var app in _project!.ScientificReviewApplications.Where(a => matchedIds.Contains(a.ReviewId)))
                        if (!known.Contains(app.Id) && (app.PreviousId is null || known.Contains(app.PreviousId))) { applications.Add(app with { }); known.Add(app.Id); }
                    p.ScientificReviewApplications = applications;
                    // Validation runs against the merged reviews, so any inconsistency surfaces
                    // here before export starts.
                    PelbeTor.Core.ScientificReviewApplications.Validate(p.ScientificReviewApplications, p.ScientificReviews);
                    // Exchanges are deduplicated by RevisionId and convection reviews by the pair
                    // (Root, CreatedUtc). The captured average reports are replaced with a copy of
                    // the live dictionary using an ordinal comparer.
                    p.ScientificExchanges = p.ScientificExchanges.Concat(_project.ScientificExchanges).DistinctBy(r => r.RevisionId).ToList();
                    p.CapturedAverageReports = new Dictionary<string, string>(_project.CapturedAverageReports, StringComparer.Ordinal);
                    p.ConvectionReviews = p.ConvectionReviews.Concat(_project.ConvectionReviews).DistinctBy(r => (r.Root, r.CreatedUtc)).ToList();
                    // Only control diffusion results whose source root matches this sample's data
                    // root are kept, and each is reloaded from its folder.
                    p.ControlDiffusionResults = _project.ControlDiffusionResults.Where(l => ControlDiffusionService.SameRoot(l.Result.SourceRoot, p.Sample.DataRoot)).Select(l => ControlDiffusionService.Load(l.Folder)).ToList();
                    p.FlowScreening = ConvectionReporting.Screen(FlowScreenEntries(p));
                    return new BatchReportEntry(p, e.Run, e.Results);
                }).ToArray();
                // A single ramp has exactly one entry. Otherwise the first entry with results is
                // preferred, falling back to entries[0], which exists because an empty list
                // already returned null.
                BatchReportEntry first = scope == ReportScope.SingleRamp ? entries[0] : entries.FirstOrDefault(e => e.Results is not null) ?? entries[0];
                // The output root falls back step by step: the displayed batch, then the batch
                // found from the run's folder, then the run's own output directory.
                string root = scope == ReportScope.SingleRamp ? first.Run.OutputDirectory : _displayedBatch?.OutputDirectory ?? FindResultBatch(first.Run.OutputDirectory) ?? first.Run.OutputDirectory;
                string name = first.Project.Name;
                StatusText = UiText.Language == "es" ? "Preparando informe y figuras por muestra" : "Preparing report and figures per sample";
                // Progress<T> captures the synchronization context at construction, here the UI
                // thread, so log and status updates from the worker are posted back to it.
                var progress = new Progress<string>(message => { AppendLog(message); StatusDetail = message; });
                var exported = await Task.Run(async () =>
                {
                    // The cached context is reused only when its SnapshotSha256 equals the key for
                    // the current name and entries; otherwise a new one is captured. Conditional
                    // revision and aggregate exports share _frozenAggregateReport.
                    string key = FrozenResinReportContext.SnapshotKey(name, entries);
                    var context = scope == ReportScope.SingleRamp ? _frozenSingleRampReport : _frozenAggregateReport;
                    if (context is null || context.SnapshotSha256 != key) context = FrozenResinReportContext.Capture(name, entries);
                    if (scope == ReportScope.SingleRamp) _frozenSingleRampReport = context; else _frozenAggregateReport = context;
                    string directory = await context.ExportAsync(scope, language, root, _mwosyReportProvider, mapOptions, _runCancellation.Token, progress);
                    return (directory, context);
                });
                // The exported context is recorded per scope before the revision note and hint are
                // re-raised, so those properties read the new context.
                if (scope == ReportScope.SingleRamp) _lastExportedSingleRampReport = exported.context;
                else _lastExportedAggregateReport = exported.context;
                string exportedDirectory = exported.directory;
                OnPropertyChanged(nameof(FrozenReportRevisionNote));
                OnPropertyChanged(nameof(ReportScopeHint));
                AddAuditFeed("Informe guardado", $"{scope} · {language} · {entries.Count} · {exportedDirectory}");
                StatusText = "Informe guardado";
                StatusDetail = exportedDirectory;
                return exportedDirectory;
            }
            finally
            {
                _runCancellation?.Dispose();
                _runCancellation = null;
                IsBusy = false;
            }
        }

        /// <summary>
        /// A null directory, from busy state or no data, opens nothing. Cancellation only updates
        /// the status text, leaving results in place, and any other exception is shown to the user.
        /// </summary>
        private async Task ExportAndOpenReportAsync(ReportScope scope)
        {
            try
            {
                string? directory = await SaveCurrentReportAsync(scope);
                if (directory is not null)
                    Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            }
            catch (OperationCanceledException)
            {
                StatusText = UiText.Language == "es" ? "Informe cancelado; resultados conservados" : "Report cancelled; results retained";
            }
            catch (Exception exception)
            {
                ShowError("No se pudo actualizar el informe", exception);
            }
        }
        /// <summary>
        /// Flow screening is refreshed before the result scope is rebuilt. After that, the report
        /// properties and command availability are re-raised.
        /// </summary>
        private void NotifyReportContext()
        {
            RefreshFlowScreen();
            NotifyResultScopeChanged();
            OnPropertyChanged(nameof(ReportScopeDescription));
            OnPropertyChanged(nameof(ReportLanguageLabel));
            OnPropertyChanged(nameof(ReportScopeHint));
            OnPropertyChanged(nameof(ReportMapChoices));
            OnPropertyChanged(nameof(SelectedReportMapChoice));
            OpenResinSummaryCommand?.RaiseCanExecuteChanged();
            OpenBatchReportCommand?.RaiseCanExecuteChanged();
            GenerateReportCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Built lazily on first read and cached; every property below reads from this single
        /// display object until NotifyResultScopeChanged replaces it.
        /// </summary>
        private ResultScopeDisplay ResultScope => _resultScopeDisplay ??= BuildResultScopeDisplay();
        public string ResultGlobalScopeTitle => ResultScope.GlobalTitle;
        public string ResultGlobalScopeDetail => ResultScope.GlobalDetail;
        public string SelectedRampDetailTitle => ResultScope.RampTitle;
        public string SelectedRampMeanMw => ResultScope.MeanMw;
        public string SelectedRampMeanD => ResultScope.MeanD;
        public string SelectedRampMeanRh => ResultScope.MeanRh;
        public string SelectedRampStatisticsNote => ResultScope.StatisticsNote;
        public string ResultGlobalSigmaHeader => ResultScope.SigmaHeader;
        public string ResultGlobalSigmaNote => ResultScope.GlobalSigmaNote;
        public string SelectedRampSigmaNote => ResultScope.RampSigmaNote;
        public bool HasSelectedRampStatistics => ResultScope.HasStatistics;
        public string ResultSavedMonoGlobalNote => ResultScope.SavedMonoGlobalNote;
        public string SelectedRampSavedMonoNote => ResultScope.SavedMonoRampNote;
        public DataView SavedMonoSummaryView => ResultScope.SavedMonoSummary;

        private void NotifyResultScopeChanged()
        {
            NotifyAcquiredRampCoverage();
            // The cache is rebuilt eagerly before any event is raised, so bound readers never see
            // the stale display.
            _resultScopeDisplay = BuildResultScopeDisplay();
            // This list must name every property that reads ResultScope; currently that is
            // fourteen names, matching the fourteen properties above.
            string[] names = new[]
            {
                nameof(ResultGlobalScopeTitle), nameof(ResultGlobalScopeDetail), nameof(SelectedRampDetailTitle),
                nameof(SelectedRampMeanMw), nameof(SelectedRampMeanD), nameof(SelectedRampMeanRh),
                nameof(SelectedRampStatisticsNote), nameof(ResultGlobalSigmaHeader), nameof(ResultGlobalSigmaNote),
                nameof(SelectedRampSigmaNote), nameof(HasSelectedRampStatistics),
                nameof(ResultSavedMonoGlobalNote), nameof(SelectedRampSavedMonoNote), nameof(SavedMonoSummaryView)
            };
            foreach (string name in names)
                OnPropertyChanged(name);
        }
    }
}
