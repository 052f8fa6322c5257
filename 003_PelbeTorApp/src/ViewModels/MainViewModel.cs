/*
 * Reports automatic and manual convection evidence for the displayed result and runs one automatic
 * convection assessment per group of batch plans that share an acquisition. It keeps edit
 * subscriptions in step with the reference selection collections, switches the active batch ramp,
 * and loads historical runs or batch snapshots into the result views. _resultProject, _results,
 * _resultRun and _activeRun are assigned together after validation succeeds, and ClearResultViews
 * resets them together. Ramp activation and run loading are both gated by IsBusy.
 * _rampActivationRequest lets a newer ramp request cancel an older one that is still awaiting.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private BatchSample _selectedBatchSample;
    private long _rampActivationRequest;
    private AnalysisProject _resultProject;
    private RunRecord _resultRun;
    private RunRecord _selectedRun;
    private string _batchReportPath;
    private DataView _batchResultsView;
    private DataView _resinResultsView;
    private string _resinSummaryReportPath;
    private BatchResultSnapshot _displayedBatch;
    private RelayCommand _navigateBatchResultCommand;
    private RelayCommand _showEditedRampResultCommand;
    private bool _synchronizingEditedRampResult;
    private string _lastEditedRampResultAcquisition;
    private bool _pendingEditedRampResultFollow;
    private CalibrationMethodOption[] _molecularModels;
    private string _molecularModelsKey;
    private bool _changingMolecularModel;
    private ApplicationPreferencesStore _preferencesStore;
    private CalibrationProfile _selectedCalibrationProfile;
    private bool _hasCalibrationInputErrors;
    private CalibrationProfile _selectedProbeRecipe;
    private IReadOnlyDictionary<string, string> _reviewedScientificConfiguration;
    private string _flowSummary;
    private string _flowContextKey;
    private FlowInput _flowRequest;
    private FlowReviewRecord _flowReview;
    private FlowAudit _lastFlowAudit;
    private readonly IMwosyReportFigureProvider _mwosyReportProvider;
    private AnalysisProject _project;
    private CancellationTokenSource _runCancellation;
    private SpectrumData _spectrum;
    private ResultBundle _results;
    private RunRecord _activeRun;
    private int _currentPageIndex;
    private NumericExperimentInfo _selectedExperiment;
    private PeakSelection _selectedPeak;
    private ReferenceSelection _selectedReference;
    private ReferencePreset _selectedReferencePreset;
    private bool _isBusy;
    private int _cursorIndex;
    private double _cursorPpm;
    private double _cursorIntensity;
    private string _selectedResultSignal;
    private DataView _peakResultsView;
    private DataView _inversionDiagnosticsView;
    private DataView _alphaSearchView;
    private DataView _sampleSummaryView;
    private long _previewRequest;
    private SampleDiffusionSupportProposal _diffusionSpaceProposal;
    private SampleConfiguration _diffusionProposalSample;
    private AnalysisProject _referencePropagationCheckProject;
    private DateTimeOffset? _referencePropagationCheckedAt;
    private int _referencePropagationExpectedChecks;
    private AcquiredRampCoverage _acquiredRampCoverage;
    private AsyncRelayCommand _useFullAcquiredRampCommand;
    private int _selectionScopeIndex;
    private RecoveryJournal<ResinWorkingSnapshot> _recovery;
    private DispatcherTimer _recoveryTimer;
    private bool _recoveryApplying;
    private bool _recoveryClosing;
    private bool _recoveryDisposed;
    private bool _recoveryRequested;
    private long _recoveryRevision;
    private long _recoveryDirtyEpoch;
    private AnalysisProject _calculationReviewProject;
    private bool _calculationReviewNavigationInFlight;
    private ResinReferenceResolutionReview _referenceResolution;
    private FrozenResinReportContext _frozenAggregateReport;
    private FrozenResinReportContext _frozenSingleRampReport;
    private FrozenResinReportContext _lastExportedAggregateReport;
    private FrozenResinReportContext _lastExportedSingleRampReport;
    private int _resultTableIndex;
    private ResultScopeDisplay _resultScopeDisplay;
    private AnalysisProject _scientificVerifiedProject;
    private (string Es, string En)? _scientificStatusDetail;
    public bool HasAutomaticConvectionAssessment => _results?.AutomaticConvection is not null;

    /// <summary>
    /// True as soon as any of five kinds of evidence exists: flow screen entries, a control
    /// molecular origin, a ConvectionState column in the calibration table, a convection review
    /// matching the result project (looked up in both the result and the current project), or a
    /// control diffusion result whose source root matches the sample data root. Without a loaded
    /// result project it is false.
    /// </summary>
    public bool HasManualConvectionEvaluation
    {
        get
        {
            AnalysisProject project = _resultProject;
            if (project is null)
            {
                return false;
            }

            if (ConvectionReporting.Screen(FlowScreenEntries(project)).Length == 0 &&
                project.ControlMolecularOrigin is null &&
                _results?.Calibration.Columns.Contains("ConvectionState") != true &&
                !project.ConvectionReviews.Concat(_project.ConvectionReviews).Any(r => r.Matches(project)) &&
                !project.ControlDiffusionResults.Concat(_project.ControlDiffusionResults)
                    .Any(r => ControlDiffusionService.SameRoot(r.Result.SourceRoot, project.Sample.DataRoot)))
            {
                return false;
            }

            return true;
        }
    }
    public string AutomaticConvectionStatus => _results?.AutomaticConvection?.Assessment.Summary(UiText.Language) ?? "";

    /// <summary>
    /// Builds one row per assessed signal. Reference signals get a suffix, and ppm is shown with
    /// four decimals in the UI culture (3.7 becomes "3.7000"). The array is empty when there is no
    /// assessment.
    /// </summary>
    public AutomaticConvectionPointView[] AutomaticConvectionPoints =>
        _results?.AutomaticConvection?.Assessment.Signals
            .Select(s => new AutomaticConvectionPointView(
                s.Label + (s.IsReference ? (UiText.Language == "es" ? " · referencia" : " · standard") : ""),
                s.Ppm.ToString("F4", UiText.Culture),
                ConvectionStateText(s.State),
                s.Text(UiText.Language)))
            .ToArray() ?? [];

    /// <summary>
    /// Only the two known state codes get specific wording; any other code, null included, is shown
    /// as inconclusive.
    /// </summary>
    private static string ConvectionStateText(string state) => state switch
    {
        "no_detectable_convection" => UiText.Language == "es" ? "Sin convección detectable" : "No detectable convection",
        "convection_supported" => UiText.Language == "es" ? "Compatible con convección" : "Compatible with convection",
        _ => UiText.Language == "es" ? "Inconcluso · revisar límites" : "Inconclusive · review limitations"
    };

    /// <summary>
    /// Groups plans by data root, process number, solute mass and solvent mass, then runs one
    /// assessment per group. Every plan key in the group maps to that same assessment object. The
    /// root is made absolute, trimmed of a trailing separator and upper-cased, so paths that differ
    /// only in case or a final separator share a group. Each Guid key lands in exactly one group,
    /// so Add never meets a duplicate.
    /// </summary>
    private async Task<Dictionary<Guid, AutomaticConvectionAssessment>> PrepareAutomaticConvectionAsync(
        AnalysisProject template,
        IReadOnlyDictionary<Guid, BatchSample> plans,
        System.Threading.CancellationToken ct)
    {
        var output = new Dictionary<Guid, AutomaticConvectionAssessment>();
        foreach (var group in plans.GroupBy(p => new
        {
            Root = Path.GetFullPath(p.Value.Configuration.DataRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant(),
            Tube = p.Value.Configuration.ProcessNumber,
            p.Value.Configuration.SoluteMassMg,
            p.Value.Configuration.SolventMassMg
        }))
        {
            // Cancellation is checked between groups as well as being passed into the analysis
            // itself.
            ct.ThrowIfCancellationRequested();
            // The settings are cloned before the calibration is frozen, so the template project is
            // left unchanged.
            var analysis = AnalysisRunner.Clone(template.Settings);
            MolecularCalibration.UseCurrentConcentrationSystem(analysis);
            MolecularCalibration.Freeze(analysis);
            // Samples are ordered by the lowest experiment number in their expression, so
            // samples[0] is the earliest ramp; its DataRoot stands for the whole group.
            var samples = group.Select(p => AnalysisRunner.Clone(p.Value.Configuration))
                .OrderBy(s => PelbeTor.Core.ExperimentExpression.Parse(s.ExperimentExpression).Min()).ToArray();
            var input = new FlowInput(
                samples[0].DataRoot,
                analysis,
                samples,
                0.035,
                null)
            {
                MeasuredExtractionProtocol = "measured-diagnostic-per-ramp-v1"
            };
            StatusText = UiText.Language == "es" ? "Comprobando convección en los puntos elegidos" : "Checking convection at selected points";
            StatusDetail = Path.GetFileName(samples[0].DataRoot) + " · " +
                samples.Length.ToString() + (UiText.Language == "es" ? " rampas seleccionadas" : " selected ramps");
            AppendLog($"[ResinDrareDex] {StatusText} · {StatusDetail}");
            // The analysis runs on the thread pool; its progress messages go to the log.
            var assessment = await Task.Run(() =>
                AutomaticConvectionAssessmentService.Analyze(input, new Progress<string>(AppendLog), ct), ct);
            // Validation and source checks run before any plan receives the result, so a failure
            // throws out of the loop and no partial dictionary is returned.
            assessment.Validate();
            assessment.VerifySources();
            foreach (var plan in group) output.Add(plan.Key, assessment);
            AppendLog($"[ResinDrareDex] {assessment.Summary(UiText.Language)}");
        }

        return output;
    }

    /// <summary>
    /// Detaches removed items and attaches added ones, so edits to an individual selection also
    /// refresh the notices and the spectrum. The casts require every item to be a NotifyingModel.
    /// </summary>
    private void SelectionsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (object item in e.OldItems)
            {
                ((NotifyingModel)item).PropertyChanged -= SelectionEdited;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (object item in e.NewItems)
            {
                ((NotifyingModel)item).PropertyChanged += SelectionEdited;
            }
        }

        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
        RefreshScientificPresentation();
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any property edit on a selection item refreshes the count summary, the calibration notice
    /// and the scientific presentation, and asks for a spectrum redraw.
    /// </summary>
    private void SelectionEdited(object sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ReferenceCountSummary));
        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
        RefreshScientificPresentation();
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }

    public AsyncRelayCommand ImportBatchCommand { get; }
    public AsyncRelayCommand ImportSingleCommand { get; }
    public AsyncRelayCommand DiscoverDataCommand { get; }
    public AsyncRelayCommand ApplySelectionsCommand { get; }
    public AsyncRelayCommand RunBatchCommand { get; }
    public AsyncRelayCommand RunResinCommand { get; }
    public AsyncRelayCommand OpenBatchReportCommand { get; }
    public AsyncRelayCommand OpenResinSummaryCommand { get; }
    public DataView ResinResultsView
    {
        get => _resinResultsView;
        private set
        {
            // Both height properties are derived from the row count, so they must be re-notified
            // whenever the view is replaced.
            if (SetProperty(ref _resinResultsView, value))
            {
                OnPropertyChanged(nameof(ResultSummaryHeight));
                OnPropertyChanged(nameof(ResultContentMinHeight));
            }
        }
    }
    /// <summary>
    /// Adds 210 plus 34 per summary row, clamped to 248–390. With 0 rows, 210 is clamped to 248; 3
    /// rows give 312; 6 rows give 414, which is clamped to 390.
    /// </summary>
    public GridLength ResultSummaryHeight => new(Math.Clamp(210 + (ResinResultsView?.Count ?? 0) * 34, 248, 390));
    /// <summary>
    /// Works out to 540 plus the summary height; a 312 summary gives 852.
    /// </summary>
    public double ResultContentMinHeight => 700 + ResultSummaryHeight.Value - 160;
    public string BatchReportPath => _batchReportPath ?? UiText.T("El informe de lote aparecerá al finalizar.");
    /// <summary>
    /// A loaded result project takes precedence; the run timestamp is shown in local time and is
    /// empty if no run is set. Without a result project, the text falls back to the control
    /// diffusion message and then to a prompt.
    /// </summary>
    public string ResultIdentity
    {
        get
        {
            if (_resultProject is not null)
            {
                return UiText.F($"Resultado de {_resultProject.SampleName} · Experimentos {_resultProject.Sample.ExperimentExpression} · {_resultRun?.StartedUtc.ToLocalTime():dd/MM/yyyy HH:mm}");
            }
            return HasControlDiffusionResult
                ? UiText.Language == "es" ? "Coeficiente basado en una adquisición control · sin revisión molecular aplicada"
                : "Coefficient based on a control acquisition · no molecular revision applied"
                : UiText.T("Seleccione una ejecución en Trazabilidad o ejecute un análisis.");
        }
    }
    public DataView BatchResultsView
    {
        get => _batchResultsView;
        private set => SetProperty(ref _batchResultsView, value);
    }
    /// <summary>
    /// Busy, null or unlisted values are ignored. Reselecting the current sample only bumps the
    /// request counter, which makes an in-flight activation abandon itself after its await. A
    /// different sample starts activation without awaiting it. The backing field is set only once
    /// activation commits.
    /// </summary>
    public BatchSample SelectedBatchSample
    {
        get => _selectedBatchSample;
        set
        {
            if (!IsBusy && value is not null && BatchSamples.Contains(value))
            {
                if (ReferenceEquals(_selectedBatchSample, value)) _rampActivationRequest++;
                else _ = ActivateSampleAsync(value);
            }
        }
    }

    private Task ActivateSampleAsync(BatchSample value) => ActivateSampleCheckedAsync(value);

    /// <summary>
    /// Captures the owning project, the sample configuration and a request number before awaiting
    /// the recovery capture. Afterwards it gives up if the view model became busy, a newer request
    /// arrived, the project or configuration was replaced, the sample left the list, or mayActivate
    /// refuses. It returns true only when the switch actually happened.
    /// </summary>
    private async Task<bool> ActivateSampleCheckedAsync(BatchSample value, Func<bool> mayActivate = null)
    {
        if (IsBusy || !BatchSamples.Contains(value)) return false;
        var owner = _project;
        var configuration = value.Configuration;
        long request = ++_rampActivationRequest;
        await CaptureRecoveryAsync("before-ramp-change");
        if (IsBusy || request != _rampActivationRequest || !ReferenceEquals(_project, owner) ||
            !BatchSamples.Contains(value) || !ReferenceEquals(value.Configuration, configuration) ||
            mayActivate is not null && !mayActivate()) return false;
        // Runs before _project.Sample is replaced, so it still sees the outgoing sample.
        SyncProjectCollections();
        _selectedBatchSample = value;
        _recoveryRevision++;
        _project.Sample = value.Configuration;
        _project.SampleName = value.Name;
        ClearSpectrum(); SyncCollectionsFromProject();
        SelectedPeak = null; SelectedReference = null;
        // Picks the smallest free "Pico n" label. With Pico 1 and Pico 2 present it yields Pico 3;
        // with only Pico 2 present it yields Pico 1.
        int nextLabel = 1; while (Peaks.Any(p => p.Label == UiText.F($"Pico {nextLabel}"))) nextLabel++;
        NewPeakLabel = UiText.F($"Pico {nextLabel}");
        RaiseAllProjectProperties();
        OnPropertyChanged(nameof(SelectedBatchSample));
        NotifyRampContext();
        await DiscoverExperimentsAsync();
        SynchronizeEditedRampResultContext(false);
        return true;
    }
    public RunRecord SelectedRun
    {
        get => _selectedRun;
        set
        {
            // Only a non-null selection that actually changed, made while not busy, reopens a run.
            if (!IsBusy && SetProperty(ref _selectedRun, value) && value is not null)
            {
                StopFollowingEditedRampResults();
                // A past run is reopened from its own snapshot (molecular-origin check, batch reuse,
                // selection restored on failure), not only from its result files.
                _ = OpenHistoricalRunAsync(value);
            }
        }
    }

    /// <summary>
    /// Writes the backing field directly so the setter's reopen logic does not fire again. Loaded
    /// data is validated before any state is assigned. On failure all result state is cleared, and
    /// the alert is shown only if this run is still the selected one.
    /// </summary>
    private async Task LoadRunAsync(RunRecord run)
    {
        _selectedRun = run;
        OnPropertyChanged(nameof(SelectedRun));
        IsBusy = true; StatusText = UiText.T("Cargando resultado…"); StatusDetail = run.ProjectDirectory;
        try
        {
            var loaded = await new RunTraceService().LoadResultAsync(run);
            var (loadedProject, loadedRun, loadedResults) = (loaded.Project, loaded.Run, loaded.Results);
            ValidateResultDisplay(loadedProject, loadedRun, loadedResults);
            _resultProject = loadedProject; _results = loadedResults;
            _resultRun = _activeRun = loadedRun;
            LoadResultViews();
            StatusText = UiText.T("Lote cargado"); StatusDetail = run.ProjectDirectory;
            ResultsUpdated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _resultProject = null; _results = null; _resultRun = _activeRun = null;
            ClearResultViews();
            StatusText = UiText.T("Error al cargar"); StatusDetail = ex.Message;
            if (!ReferenceEquals(_selectedRun, run)) return;
            await AlertAsync(ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Points the selection back at the run that is actually displayed, bypassing the setter so
    /// nothing is reopened.
    /// </summary>
    private void RestoreDisplayedRunSelection()
    {
        _selectedRun = _resultRun;
        OnPropertyChanged(nameof(SelectedRun));
        NotifySelectedBatchResultRun();
    }

    /// <summary>
    /// Builds every view and throws the result away, so a table that cannot be displayed throws
    /// here before anything is assigned. Each Distribution_ column is paired with the summary row
    /// at the same index. If that row selected component n &gt; 0, the component table must have
    /// Assigned_&lt;suffix&gt;_C&lt;n&gt;; for example, Distribution_A with component 2 requires
    /// Assigned_A_C2. Missing or unparsable rows are skipped.
    /// </summary>
    private static void ValidateResultDisplay(AnalysisProject project, RunRecord run, ResultBundle results)
    {
        foreach (var table in new[] { results.Summary, results.InversionDiagnostics, results.AlphaSearch, results.SampleSummary })
            _ = ToDataView(table);
        _ = ToDataView(ResinSummary.Create([new BatchReportEntry(project, run, results)]));
        string[] distributions = [.. results.Distributions.Columns.Where(c => c.StartsWith("Distribution_", StringComparison.Ordinal))];
        for (int i = 0; i < distributions.Length; i++)
        {
            var row = results.Summary.Rows.ElementAtOrDefault(i);
            if (int.TryParse(row?.GetValueOrDefault("SelectedComponentNumber"), out int component) && component > 0)
            {
                string alias = "Assigned_" + distributions[i]["Distribution_".Length..] + "_C" + component;
                if (!results.ComponentDistributions.Columns.Contains(alias))
                    throw new InvalidDataException("Selected component distribution is missing: " + alias);
            }
        }
    }

    /// <summary>
    /// Same dry-run approach for a batch: both summary views must build without throwing.
    /// </summary>
    private static void ValidateBatchDisplay(BatchResultSnapshot snapshot)
    {
        _ = ToDataView(BatchExport.Summary(snapshot.Entries));
        _ = ToDataView(ResinSummary.Create(snapshot.Entries));
    }

    /// <summary>
    /// Resets every piece of result state. Many values are written to backing fields or are
    /// computed, so their change notifications and command states are raised explicitly afterwards.
    /// </summary>
    private void ClearResultViews()
    {
        _reportEntries = [];
        _displayedBatch = null;
        ClearBatchResultNavigation();
        _results = null; _resultProject = null; _resultRun = null; _activeRun = null; _batchReportPath = null;
        _selectedRun = null; OnPropertyChanged(nameof(SelectedRun)); NotifyReportContext();
        PeakResultsView = SampleSummaryView = BatchResultsView = InversionDiagnosticsView = AlphaSearchView =
        ResinResultsView = null;
        _resinSummaryReportPath = null; OpenResinSummaryCommand.RaiseCanExecuteChanged();
        ResultSignals.Clear();
        _selectedResultSignal = null;
        AttenuationX = AttenuationY = AttenuationFitY = DiffusionX = MolecularWeightX = DistributionY = [];
        AttenuationOverlaySeries = [];
        OnPropertyChanged(nameof(AttenuationOverlaySeries));
        ResultDistributionContext = "";
        OnPropertyChanged(nameof(ResultDistributionContext));
        foreach (string name in (string[])[nameof(AttenuationX), nameof(AttenuationXAxisTitle), nameof(AttenuationY), nameof(AttenuationFitY), nameof(DiffusionX), nameof(MolecularWeightX), nameof(DistributionY), nameof(ResultIdentity)])
        {
            OnPropertyChanged(name);
        }
        RaiseResultCommandStates();
        OpenBatchReportCommand.RaiseCanExecuteChanged();
    }

    public Task ReloadComponentResultsAsync() => ReloadComponentResultsAsync(null);

    /// <summary>
    /// Starts at the parent of the original revision directory and walks up the tree. It returns
    /// the first directory that contains batch_runs.json, or null at the filesystem root.
    /// </summary>
    private static string FindResultBatch(string folder)
    {
        for (var dir = Directory.GetParent(PelbeTor.Core.ComponentRevisionService.OriginalDirectory(folder)); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "batch_runs.json"))) return dir.FullName;
        }
        return null;
    }

    private void ApplyBatchSnapshot(BatchResultSnapshot snapshot)
    {
        // A displayed single run that is not part of the incoming batch is cleared first, so the
        // detail never contradicts the batch. ClearResultViews also nulls _displayedBatch, which
        // is reassigned just below.
        if (_resultRun is not null && !snapshot.Entries.Any(e => e.Run.RunId == _resultRun.RunId))
        {
            ClearResultViews();
        }
        _displayedBatch = snapshot;
        _reportEntries = snapshot.Entries;
        RefreshBatchResultNavigation(snapshot.Entries);
        NotifyReportContext();
        BatchResultsView = ToDataView(BatchExport.Summary(snapshot.Entries));
        ResinResultsView = ToResinSummaryView(snapshot.Entries);
        _resinSummaryReportPath = snapshot.SummaryReportPath;
        _batchReportPath = snapshot.ReportPath;
        OnPropertyChanged(nameof(BatchReportPath));
        OpenResinSummaryCommand.RaiseCanExecuteChanged();
        OpenBatchReportCommand.RaiseCanExecuteChanged();
    }

    private async Task RestoreBatchResultsAsync()
    {
        // A null snapshot leaves the current result views untouched.
        var snapshot = await new BatchResultService().LoadAsync(_project.LastBatchDirectory, _project.Name, false);
        if (snapshot is not null) ApplyBatchSnapshot(snapshot);
    }

    private void RestoreBatchResultDetail()
    {
        if (_displayedBatch is not { } snapshot) return;
        // Takes the newest completed entry with results for the current sample's acquisition;
        // entries with equal start times are ordered by RunId.
        var entry = snapshot.Entries
            .Where(e => e.Results is not null && e.Run.Status == "Completado" &&
                SameResultAcquisition(_project.Sample, e.Project.Sample))
            .OrderByDescending(e => e.Run.StartedUtc).ThenBy(e => e.Run.RunId).FirstOrDefault();
        if (entry is null)
        {
            ClearDisplayedRampDetail();
            return;
        }

        // Validation runs before assignment; a throw here leaves the previous result state in
        // place.
        ValidateResultDisplay(entry.Project, entry.Run, entry.Results);
        _resultProject = entry.Project; _results = entry.Results;
        _resultRun = _activeRun = entry.Run;
        LoadResultViews();
        // The chosen run belongs to this snapshot, so reapplying it does not trigger the clearing
        // branch.
        ApplyBatchSnapshot(snapshot);
        RestoreDisplayedRunSelection();
        RaiseResultCommandStates();
        ResultsUpdated?.Invoke(this, EventArgs.Empty);
    }
}
