/*
 * Main view model state for a resin analysis session: batch samples, calibration drafts,
 * languages, services, status text, spectrum and result arrays, and the user commands. The
 * constructor builds a default AnalysisProject, selects the first reference preset, and creates
 * commands that are mostly enabled only while not busy. It then hooks collection and property
 * events so derived summaries refresh, and runs the ramp, distribution-support, configuration and
 * recovery initializers in that order. Most public properties read and write through
 * `_project.Sample` or `_project.Settings` and raise notifications. The IsBusy setter takes a
 * recovery snapshot and re-queries CanExecute on the commands whenever busy state flips.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Kept in step with the editors: ProjectName renames samples that carried the old project
    /// name, and SampleName renames the selected batch sample.
    /// </summary>
    public ObservableCollection<BatchSample> BatchSamples { get; } = new();
    IReadOnlyList<BatchReportEntry> _batchNavigationEntries = Array.Empty<BatchReportEntry>();

    bool _followEditedRampResults = true;
    public ObservableCollection<BatchResultRunOption> BatchResultRuns { get; } = new();
    ApplicationPreferences _preferences = new();
    LanguageOption _selectedLanguage = new("en", "English");
    CalibrationProfile _calibrationDraft = new();
    /// <summary>
    /// Two UI languages; `_selectedLanguage` and `_selectedReportLanguage` both start as English.
    /// </summary>
    public ObservableCollection<LanguageOption> Languages { get; } = new()
    {
        new("en", "English"),
        new("es", "Español")
    };
    public ObservableCollection<CalibrationProfile> CalibrationProfiles { get; } = new();
    /// <summary>
    /// Built once per view model from the catalogue when the instance is created.
    /// </summary>
    public IReadOnlyList<CalibrationProfile> ProbeRecipes { get; } = ProbeCalibrationCatalogue.Create();
    /// <summary>
    /// Fixed set of four unit labels offered for gradient input.
    /// </summary>
    public string[] GradientUnits { get; } = { "T/m", "G/cm", "G/mm", "mT/m" };
    /// <summary>
    /// Keyed by string; each entry pairs a display name with its own read-only key/value map.
    /// </summary>
    Dictionary<string, (string Name, IReadOnlyDictionary<string, string> Values)> _reviewedScientificInputs = new();
    string _configurationChangeReasonEs = "";
    string _configurationChangeReasonEn = "";
    FlowConclusion[] _flowScreen = Array.Empty<FlowConclusion>();
    /// <summary>
    /// Services are created per view model and held readonly, so every operation of this instance
    /// uses the same objects.
    /// </summary>
    readonly BrukerSpectrumService _spectrumService = new();
    readonly ProjectStore _projectStore = new();
    readonly TraceabilityService _traceability = new();
    readonly MatlabAnalysisService _matlab = new();
    /// <summary>
    /// Status strings are stored untranslated; StatusText and StatusDetail pass them through
    /// UiText.T on each read.
    /// </summary>
    string _statusText = "Preparado para crear un proyecto";
    string _statusDetail = "Seleccione una carpeta Bruker para comenzar.";
    string _logText = string.Empty;
    string _newPeakLabel = "Pico 1";
    string _newReferenceLabel = "TTMS";
    /// <summary>
    /// Matches the TTMS preset (3.65) so the new-reference fields agree with ReferencePresets[0],
    /// which the constructor selects without going through the setter.
    /// </summary>
    double _newReferenceRadius = 3.65;
    bool _newReferencePrimary = true;

    /// <summary>
    /// Both arguments are optional: a null report provider is replaced by an
    /// AutomaticMwosyReportProvider, and a null preferences store is handed on to
    /// InitializeConfiguration.
    /// </summary>
    public MainViewModel(ApplicationPreferencesStore? preferencesStore = null,
        IMwosyReportFigureProvider? mwosyReportProvider = null)
    {
        _mwosyReportProvider = mwosyReportProvider
            ?? new AutomaticMwosyReportProvider(null);
        // The located root becomes ProjectRoot, while OutputRoot is set separately below.
        var root = LocateProjectRoot();
        _project = new AnalysisProject();
        // New projects default to the "ps" molecular calibration, and the recorded origin text
        // asks for a polymer applicability review.
        _project.Settings.MolecularCalibration = "ps";
        _project.Settings.MolecularCalibrationOrigin =
            "New project; PS dilute curve. Review polymer applicability.";
        _project.Settings.ProjectRoot = root;
        // Results default to a "ResinDrareDex Results" folder under the user's Documents, separate
        // from ProjectRoot.
        _project.Settings.OutputRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ResinDrareDex Results");

        ReferencePresets = new()
        {
            new("TTMS", 3.65),
            new("CDCl3", 1.60),
            new("TMS", 2.50),
            new("TSP-d4", 0),
            new("HDO", 0),
            new("Referencia personalizada", 0)
        };
        // Assigned to the field, not the property, so the setter's copying of label and radius and
        // its cursor clearing do not run here; the initial field values already match this preset.
        _selectedReferencePreset = ReferencePresets[0];

        // Each command's CanExecute is re-queried by the IsBusy setter, so these `!IsBusy` guards
        // take effect when an operation starts or ends.
        BrowseDataCommand = new RelayCommand(_ => BrowseData(), _ => !IsBusy);
        ResetSessionCommand = new AsyncRelayCommand(_ => ResetSessionAsync(), _ => !IsBusy);
        ReadPreparationCommand = new AsyncRelayCommand(_ => ReadPreparationAsync(), _ => !IsBusy);
        ConfirmPreparationCommand = new RelayCommand(_ => ConfirmPreparation(), _ => !IsBusy);
        ImportBatchCommand = new AsyncRelayCommand(_ => ImportBatchAsync(), _ => !IsBusy);
        ImportSingleCommand = new AsyncRelayCommand(_ => ImportSingleAsync(), _ => !IsBusy);
        DiscoverDataCommand = new AsyncRelayCommand(_ => ImportFolderAsync(DataRoot), _ => !IsBusy);
        ApplySelectionsCommand = new AsyncRelayCommand(_ => ApplySelectionsAsync(), _ => !IsBusy);
        // Both batch commands include the sample; they differ only in `promoteToResin`.
        RunBatchCommand = new AsyncRelayCommand(_ => ExecuteAnalysesAsync(includeSample: true, promoteToResin: false), _ => !IsBusy);
        RunResinCommand = new AsyncRelayCommand(_ => ExecuteAnalysesAsync(includeSample: true, promoteToResin: true), _ => !IsBusy);
        // Report commands also need at least one report entry in `_reportEntries`.
        OpenResinSummaryCommand = new AsyncRelayCommand(
            _ => ExportAndOpenReportAsync(ReportScope.ResinSummary),
            _ => !IsBusy && _reportEntries.Count > 0);
        OpenBatchReportCommand = new AsyncRelayCommand(
            _ => ExportAndOpenReportAsync(ReportScope.Batch),
            _ => !IsBusy && _reportEntries.Count > 0);
        LoadPreviewCommand = new AsyncRelayCommand(_ => LoadSelectedExperimentAsync(), _ => !IsBusy);
        AddPeakCommand = new AsyncRelayCommand(_ => AddPeakScopedAsync(), _ => !IsBusy);
        RemovePeakCommand = new RelayCommand(_ => RemovePeak(), _ => !IsBusy && SelectedPeak != null);
        AddReferenceCommand = new AsyncRelayCommand(_ => AddReferenceScopedAsync(), _ => !IsBusy);
        RemoveReferenceCommand = new RelayCommand(_ => RemoveReference(), _ => !IsBusy && SelectedReference != null);
        MakePrimaryReferenceCommand = new RelayCommand(_ => MakePrimary(), _ => !IsBusy && SelectedReference != null);
        SaveProjectCommand = new AsyncRelayCommand(_ => SaveProjectAsync(), _ => !IsBusy);
        OpenProjectCommand = new AsyncRelayCommand(_ => OpenProjectAsync(), _ => !IsBusy);
        RunAnalysisCommand = new AsyncRelayCommand(_ => RunAnalysisAsync(), _ => !IsBusy);
        // The only command enabled while busy; if `_runCancellation` is null, the call does
        // nothing.
        CancelAnalysisCommand = new RelayCommand(_ => _runCancellation?.Cancel(), _ => IsBusy);
        // Enabled when a result and its run both exist, or when the table index is not 1 and
        // report entries exist. Example: `_results` null, `_resultTableIndex` 0 and 3 entries
        // gives enabled; the same with index 1 gives disabled.
        GenerateReportCommand = new AsyncRelayCommand(_ => GenerateReportAsync(),
            _ => !IsBusy && ((_results != null && _resultRun != null) || (_resultTableIndex != 1 && _reportEntries.Count > 0)));
        // Checks that the directory exists each time CanExecute is queried, independent of IsBusy.
        OpenOutputCommand = new RelayCommand(_ => OpenOutput(), _ => Directory.Exists(CurrentResultsDirectory));

        // These subscriptions come before the count-summary handlers below, so SelectionsChanged
        // runs first on each collection change.
        Peaks.CollectionChanged += SelectionsChanged;
        References.CollectionChanged += SelectionsChanged;
        // Commands created by these initializers are called with `?.` in the IsBusy setter, so
        // that setter works even if one of them has not been created.
        InitializeRampCommands();
        InitializeDistributionSupportCommands();
        InitializeConfiguration(preferencesStore);
        // Runs after InitializeConfiguration and writes `_project` directly, so it bypasses the
        // ProjectName and SampleName setters and raises no notifications.
        _project.Name = UiText.T("Nuevo proyecto de resinas");
        _project.SampleName = UiText.T("Muestra 1");
        _newPeakLabel = UiText.F($"Pico {1}");
        Peaks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(PeakCountSummary));
        References.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ReferenceCountSummary));
        // Forwards changes of editable properties to their dependent summaries: SampleName to
        // SampleHeader, DataRoot to DataSummary, ExperimentExpression to ExperimentSummary.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SampleName))
            {
                OnPropertyChanged(nameof(SampleHeader));
            }

            if (e.PropertyName == nameof(DataRoot))
            {
                OnPropertyChanged(nameof(DataSummary));
            }

            if (e.PropertyName == nameof(ExperimentExpression))
            {
                OnPropertyChanged(nameof(ExperimentSummary));
            }

        };
        // Recovery commands are set up, then the current scientific configuration is kept as the
        // baseline. After that, each SpectrumUpdated refreshes the configuration notice.
        InitializeRecoveryCommands();
        RetainScientificConfigurationBaseline();
        SpectrumUpdated += (_, _) => RefreshScientificConfigurationNotice();
    }

    public event EventHandler? SpectrumUpdated;
    public event EventHandler? ResultsUpdated;

    public ObservableCollection<ReferencePreset> ReferencePresets { get; }
    public RelayCommand BrowseDataCommand { get; }
    public AsyncRelayCommand LoadPreviewCommand { get; }
    public AsyncRelayCommand AddPeakCommand { get; }
    public RelayCommand RemovePeakCommand { get; }
    public AsyncRelayCommand AddReferenceCommand { get; }
    public RelayCommand RemoveReferenceCommand { get; }
    public RelayCommand MakePrimaryReferenceCommand { get; }
    public AsyncRelayCommand SaveProjectCommand { get; }
    public AsyncRelayCommand OpenProjectCommand { get; }
    public AsyncRelayCommand RunAnalysisCommand { get; }
    public RelayCommand CancelAnalysisCommand { get; }
    public AsyncRelayCommand GenerateReportCommand { get; }
    public RelayCommand OpenOutputCommand { get; }

    /// <summary>
    /// Uses a three-part version; if the assembly has no version, the null result concatenates to
    /// just the prefix.
    /// </summary>
    public string ProductVersion => "ResinDrareDex · v" +
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3);
    /// <summary>
    /// Falls back to localized "not yet saved" text while the project has no file path.
    /// </summary>
    public string ProjectFileLabel => _project.ProjectFilePath ?? UiText.T("Proyecto aún no guardado");
    /// <summary>
    /// Renaming propagates only to batch samples whose ProjectName equals the old name. Example:
    /// renaming "A" to "B" updates samples tagged "A" and leaves samples tagged "C".
    /// </summary>
    public string ProjectName
    {
        get => _project.Name;
        set
        {
            if (_project.Name != value)
            {
                var previous = _project.Name;
                _project.Name = value;
                foreach (var sample in BatchSamples.Where(s => s.ProjectName == previous))
                {
                    sample.ProjectName = value;
                }
                OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// Also renames the selected batch sample. SampleHeader is raised by the constructor's
    /// PropertyChanged handler.
    /// </summary>
    public string SampleName
    {
        get => _project.SampleName;
        set { if (_project.SampleName != value) { _project.SampleName = value;
            if (_selectedBatchSample is not null) { _selectedBatchSample.Name = value; }
            OnPropertyChanged(); } }
    }
    /// <summary>
    /// Changing the data folder marks the preparation as needing review and drops the ramp preview
    /// before notifying. ExperimentExpression follows the same steps.
    /// </summary>
    public string DataRoot
    {
        get => _project.Sample.DataRoot;
        set
        {
            if (_project.Sample.DataRoot != value)
            {
                _project.Sample.DataRoot = value;
                PreparationService.RequireReviewAfterRangeChange(_project.Sample);
                InvalidateRampPreview();
                NotifyPreparationChanged();
                OnPropertyChanged();
            }
        }
    }
    public string ExperimentExpression
    {
        get => _project.Sample.ExperimentExpression;
        set
        {
            if (_project.Sample.ExperimentExpression != value)
            {
                _project.Sample.ExperimentExpression = value;
                PreparationService.RequireReviewAfterRangeChange(_project.Sample);
                InvalidateRampPreview();
                NotifyPreparationChanged();
                OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// Unlike DataRoot, a new process number only invalidates the ramp preview and does not require
    /// preparation review.
    /// </summary>
    public int ProcessNumber
    {
        get => _project.Sample.ProcessNumber;
        set { if (_project.Sample.ProcessNumber != value) { _project.Sample.ProcessNumber = value; InvalidateRampPreview(); OnPropertyChanged(); } }
    }
    /// <summary>
    /// Reads TotalMassMg before the write and stores it back afterward, so the sample keeps the
    /// total it had before the solute change. The mass setters notify only through
    /// NotifyPreparationChanged(true).
    /// </summary>
    public double SoluteMassMg
    {
        get => _project.Sample.SoluteMassMg;
        set { if (_project.Sample.SoluteMassMg != value) { var total = TotalMassMg; _project.Sample.SoluteMassMg = value; _project.Sample.TotalMassMg = total; NotifyPreparationChanged(true); } }
    }
    public double SolventMassMg
    {
        get => _project.Sample.SolventMassMg;
        set { if (_project.Sample.SolventMassMg != value) { _project.Sample.SolventMassMg = value; NotifyPreparationChanged(true); } }
    }
    public double TotalMassMg
    {
        get => _project.Sample.TotalMassMg;
        set { if (_project.Sample.TotalMassMg != value) { _project.Sample.TotalMassMg = value; NotifyPreparationChanged(true); } }
    }
    public string PreparationTitle => _project.Sample.PreparationTitle;
    public string PreparationSource => _project.Sample.PreparationSource;
    /// <summary>
    /// Rejects non-finite or non-positive values without notification, so 0, -0.1 or NaN leave the
    /// setting unchanged. Accepted values notify even if equal to the current one.
    /// </summary>
    public double PeakSearchRadiusPpm
    {
        get => Settings.PeakSearchRadiusPpm;
        set { if (double.IsFinite(value) && value > 0) { Settings.PeakSearchRadiusPpm = value; OnPropertyChanged(); } }
    }
    public bool CanEdit => !IsBusy;
    public AnalysisSettings Settings => _project.Settings;
    /// <summary>
    /// The spectrum cursor is cleared only when the page index actually changes.
    /// </summary>
    public int CurrentPageIndex { get => _currentPageIndex; set { if (SetProperty(ref _currentPageIndex, value)) { ClearSpectrumCursor(); } } }
    public NumericExperimentInfo? SelectedExperiment { get => _selectedExperiment; set => SetProperty(ref _selectedExperiment, value); }
    public PeakSelection? SelectedPeak
    {
        get => _selectedPeak;
        // RemovePeakCommand depends on a selected peak, so its CanExecute is re-queried on
        // selection change.
        set { if (SetProperty(ref _selectedPeak, value)) { RemovePeakCommand.RaiseCanExecuteChanged(); } }
    }
    public ReferenceSelection? SelectedReference
    {
        get => _selectedReference;
        set { if (SetProperty(ref _selectedReference, value)) { RemoveReferenceCommand.RaiseCanExecuteChanged(); MakePrimaryReferenceCommand.RaiseCanExecuteChanged(); } }
    }
    /// <summary>
    /// A non-null preset copies its label and radius into the new-reference fields. For example,
    /// choosing CDCl3 sets "CDCl3" and 1.60. Selecting null is stored but changes nothing else.
    /// </summary>
    public ReferencePreset? SelectedReferencePreset
    {
        get => _selectedReferencePreset;
        set
        {
            if (SetProperty(ref _selectedReferencePreset, value) && value != null)
            {
                NewReferenceLabel = value.Label;
                NewReferenceRadius = value.RadiusAngstrom;
                ClearSpectrumCursor();
            }
        }
    }
    public string NewPeakLabel { get => _newPeakLabel; set => SetProperty(ref _newPeakLabel, value); }
    public string NewReferenceLabel { get => _newReferenceLabel; set => SetProperty(ref _newReferenceLabel, value); }
    public double NewReferenceRadius { get => _newReferenceRadius; set => SetProperty(ref _newReferenceRadius, value); }
    public bool NewReferencePrimary { get => _newReferencePrimary; set => SetProperty(ref _newReferencePrimary, value); }
    /// <summary>
    /// Returns early when the value is unchanged, so no duplicate recovery capture or command
    /// refresh occurs.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) { return; }
            NotifyRecovery();
            // Fire-and-forget snapshot tagged before or after the operation; skipped while a
            // recovery is being applied.
            if (!_recoveryApplying) { _ = CaptureRecoveryAsync(value ? "before-operation" : "after-operation"); }
            RunAnalysisCommand.RaiseCanExecuteChanged();
            ResetSessionCommand.RaiseCanExecuteChanged();
            SaveProjectCommand.RaiseCanExecuteChanged();
            ReadPreparationCommand.RaiseCanExecuteChanged();
            ConfirmPreparationCommand.RaiseCanExecuteChanged();
            CancelAnalysisCommand.RaiseCanExecuteChanged();
            EstimateDiffusionSpaceCommand?.RaiseCanExecuteChanged();
            ApplyDiffusionSpaceCommand?.RaiseCanExecuteChanged();
            PreviewBatchMeasuredDCommand?.RaiseCanExecuteChanged();
            LoadPreviewCommand.RaiseCanExecuteChanged();
            OpenProjectCommand.RaiseCanExecuteChanged();
            BrowseDataCommand.RaiseCanExecuteChanged();
            ImportBatchCommand.RaiseCanExecuteChanged();
            ImportSingleCommand.RaiseCanExecuteChanged();
            RunResinCommand.RaiseCanExecuteChanged();
            DiscoverDataCommand.RaiseCanExecuteChanged();
            ApplySelectionsCommand.RaiseCanExecuteChanged();
            RunBatchCommand.RaiseCanExecuteChanged();
            GenerateReportCommand.RaiseCanExecuteChanged();
            OpenResinSummaryCommand?.RaiseCanExecuteChanged();
            OpenBatchReportCommand?.RaiseCanExecuteChanged();
            AddPeakCommand.RaiseCanExecuteChanged();
            AddReferenceCommand.RaiseCanExecuteChanged();
            RemovePeakCommand.RaiseCanExecuteChanged();
            RemoveReferenceCommand.RaiseCanExecuteChanged();
            MakePrimaryReferenceCommand.RaiseCanExecuteChanged();
            RefreshRampCommand?.RaiseCanExecuteChanged();
            ConfirmAllPreparationsCommand?.RaiseCanExecuteChanged();
            NewCalibrationCommand?.RaiseCanExecuteChanged();
            SaveCalibrationCommand?.RaiseCanExecuteChanged();
            ApplyCalibrationCommand?.RaiseCanExecuteChanged();
            EditGradientInputCommand?.RaiseCanExecuteChanged();
            LoadProbeRecipeCommand?.RaiseCanExecuteChanged();
            UseBuiltInCalibrationCommand?.RaiseCanExecuteChanged();
            OpenConfigurationCommand?.RaiseCanExecuteChanged();
            MarkRampsCommand?.RaiseCanExecuteChanged();
            NavigateRampCommand?.RaiseCanExecuteChanged();
            ConfirmSelectionsCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanEdit));
            NotifyTemperatureContext();
            NotifyAcquiredRampCoverage();
            // Only when the operation ends is the edited-ramp result context synchronized.
            if (!value) { SynchronizeEditedRampResultContext(false); }
        }
    }

    public string StatusText
    {
        get => UiText.T(_statusText);
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// A localized scientific detail pair, when present, takes precedence over the plain detail
    /// text.
    /// </summary>
    public string StatusDetail
    {
        get => _scientificStatusDetail is { } detail
            ? ReferenceText.Pick(detail.Es, detail.En)
            : UiText.T(_statusDetail);
        // Setting plain text always discards the scientific detail. If the plain text is unchanged
        // but a scientific detail was discarded, the property is still raised because the
        // displayed text changed.
        private set
        {
            var localized = _scientificStatusDetail.HasValue;
            _scientificStatusDetail = null;
            if (!SetProperty(ref _statusDetail, value) && localized)
            {
                OnPropertyChanged();
            }
        }
    }

    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    public int CursorIndex
    {
        get => _cursorIndex;
        private set => SetProperty(ref _cursorIndex, value);
    }

    public double CursorPpm
    {
        get => _cursorPpm;
        private set => SetProperty(ref _cursorPpm, value);
    }

    public double CursorIntensity
    {
        get => _cursorIntensity;
        private set => SetProperty(ref _cursorIntensity, value);
    }

    /// <summary>
    /// An index of 0 or less is treated as no cursor position and shows the prompt instead.
    /// </summary>
    public string CursorLabel => CursorIndex > 0
        ? UiText.F($"Punto {CursorIndex:N0} · {CursorPpm:F4} ppm · I={CursorIntensity:F4}")
        : UiText.T("Mueva el cursor sobre el espectro");

    /// <summary>
    /// Empty arrays stand for no loaded spectrum, so bindings never receive null.
    /// </summary>
    public double[] SpectrumPpm => _spectrum?.Ppm ?? Array.Empty<double>();
    public double[] SpectrumIntensity => _spectrum?.Intensity ?? Array.Empty<double>();

    public DataView? PeakResultsView
    {
        get => _peakResultsView;
        private set => SetProperty(ref _peakResultsView, value);
    }

    public DataView? InversionDiagnosticsView
    {
        get => _inversionDiagnosticsView;
        private set => SetProperty(ref _inversionDiagnosticsView, value);
    }

    public ObservableCollection<NumericExperimentInfo> Experiments { get; } = new();
    public ObservableCollection<PeakSelection> Peaks { get; } = new();
    public ObservableCollection<ReferenceSelection> References { get; } = new();
    public ObservableCollection<RunRecord> Runs { get; } = new();
    public ObservableCollection<string> AuditFeed { get; } = new();
    public ObservableCollection<string> ResultSignals { get; } = new();
    /// <summary>
    /// Plot series start empty and are replaced as whole arrays; these auto-properties raise no
    /// notifications themselves.
    /// </summary>
    public double[] AttenuationX { get; private set; } = Array.Empty<double>();
    public double[] AttenuationY { get; private set; } = Array.Empty<double>();
    public double[] AttenuationFitY { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<PlotCurve> AttenuationOverlaySeries { get; private set; } = Array.Empty<PlotCurve>();
    public double[] DiffusionX { get; private set; } = Array.Empty<double>();
    public double[] MolecularWeightX { get; private set; } = Array.Empty<double>();
    public double[] DistributionY { get; private set; } = Array.Empty<double>();
    public string ResultDistributionContext { get; private set; } = "";
    string _diffusionProposalContext = "";
    string _diffusionProposalOriginals = "";
    string _diffusionSpaceStatus = "";
    public string ResultSupportReview { get; private set; } = "";
    string _referencePropagationCheckReportPath = "";
    string _referencePropagationCheckHash = "";
    string _referencePropagationCheckState = "";
    public ObservableCollection<ReferencePropagationCheckRow> ReferencePropagationChecks { get; } = new();

    /// <summary>
    /// A semaphore with one slot, allowing one holder at a time; the recovery state starts dirty
    /// with no saved hash.
    /// </summary>
    readonly SemaphoreSlim _recoveryGate = new(1, 1);
    string _recoverySavedHash = "";
    bool _recoveryDirty = true;
    /// <summary>
    /// Keyed by Guid; holds the last calculation review finding for each key.
    /// </summary>
    readonly Dictionary<Guid, CalculationReviewFinding> _lastCalculationReview = new();
    public ObservableCollection<CalculationReviewItem> CalculationReviewItems { get; } = new();
    public ObservableCollection<ResinReferenceResolutionRow> ReferenceResolutionRows { get; } = new();
    /// <summary>
    /// Gates OpenResinSummaryCommand, OpenBatchReportCommand and part of GenerateReportCommand's
    /// CanExecute.
    /// </summary>
    IReadOnlyList<BatchReportEntry> _reportEntries = Array.Empty<BatchReportEntry>();
    LanguageOption _selectedReportLanguage = new("en", "English");
    string _scientificVerifiedContext = "";
    string _scientificVerifiedOriginalHash = "";

}
