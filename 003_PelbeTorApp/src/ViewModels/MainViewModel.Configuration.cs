/*
 * Backs the configuration side of the main view model and a few report and batch-result helpers.
 * The molecular model, the concentration system and the concentration law all read and write the
 * shared `Settings` object, and each setter raises change notifications for every property derived
 * from it. Calibration profiles live in `_preferences` and are persisted through
 * `_preferencesStore`. Edits go to a cloned draft, which is validated and saved before the
 * in-memory catalog is replaced. A language change re-raises every localized property and rebuilds
 * the result views. `InitializeConfiguration` must run first, because it creates the store, the
 * preferences and every command declared here.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using PelbeTor.App.Infrastructure;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.Core;
using CursorMode = PelbeTor.Core.CursorMode;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the batch run picker from `_batchNavigationEntries`. Only completed runs that have
    /// results are kept, and `DistinctBy` keeps the first entry for each run id, so a run listed
    /// twice appears once.
    /// </summary>
    private void RefreshBatchResultNavigationLabels()
    {
        BatchResultRuns.Clear();
        foreach (var entry in _batchNavigationEntries.Where(entry =>
                     entry.Results is not null &&
                     entry.Run.Status == "Completado")
                 .DistinctBy(entry => entry.Run.RunId))
        {
            var resin = entry.Project.SampleName;
            var exp = entry.Project.Sample.ExperimentExpression;
            // The start time is shown in local time with a fixed day/month/year, 24-hour pattern,
            // whatever the UI culture.
            string stamp = entry.Run.StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            BatchResultRuns.Add(new BatchResultRunOption(
                entry.Run,
                $"{resin} · exp. {exp} · {stamp}"));
        }

        // The dependent labels and the current selection are re-announced after the list changes,
        // because they may describe a run that is no longer listed.
        OnPropertyChanged(nameof(HasBatchResultNavigation));
        OnPropertyChanged(nameof(BatchResultScopeText));
        NotifySelectedBatchResultRun();
    }

    /// <summary>
    /// Bundles every notification that depends on the chosen batch run, including whether the
    /// navigate command can run and the edited-ramp context.
    /// </summary>
    private void NotifySelectedBatchResultRun()
    {
        OnPropertyChanged(nameof(BatchResultScopeText));
        OnPropertyChanged(nameof(SelectedBatchResultRun));
        OnPropertyChanged(nameof(BatchResultSelectionText));
        _navigateBatchResultCommand?.RaiseCanExecuteChanged();
        NotifyEditedRampResultContext();
    }

    /// <summary>
    /// Resets the navigation source to an empty array and rebuilds, so the picker and its labels
    /// empty at the same time.
    /// </summary>
    private void ClearBatchResultNavigation()
    {
        _batchNavigationEntries = Array.Empty<BatchReportEntry>();
        RefreshBatchResultNavigationLabels();
    }

    public Guid ReportOwnerProjectId => _project.ProjectId;

    /// <summary>
    /// Binds a captured map average to the report of the project whose id is `expectedOwner`. The
    /// artefacts are written to a new folder off the UI thread, then the project binding is
    /// committed and a recovery snapshot is taken. The folder path is returned.
    /// </summary>
    public async Task<string> AddCapturedAverageToReportAsync(
        ReportMapAverageCapture capture,
        AnalysisProject context,
        Guid expectedOwner,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // The owner check runs before the work. It runs again after the await, because the open
        // project can change while the capture is being written.
        if (IsBusy || _project.ProjectId != expectedOwner)
        {
            throw new InvalidOperationException("The report owner changed; reopen the average from the current project.");
        }
        var sample = AnalysisRunner.Clone(context);
        // Roots are compared as full paths, without trailing separators and ignoring case, so
        // "C:\data\" and "c:\data" count as the same sample folder.
        var root = Path.GetFullPath(sample.Sample.DataRoot).TrimEnd('\\', '/');
        if (capture.Average.SourceSnapshots.Any(s => !string.Equals(
                Path.GetFullPath(s.Map.Project.Sample.DataRoot).TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase) ||
            s.Map.Project.Sample.ProcessNumber != sample.Sample.ProcessNumber))
        {
            throw new InvalidDataException("The displayed average belongs to another acquired sample.");
        }

        var key = CapturedAverageReportBinding.ResinSampleKey(sample);
        // A UTC timestamp with milliseconds plus a new GUID makes each capture folder unique, so
        // an earlier capture is never overwritten.
        var folder = Path.Combine(
            Settings.OutputRoot,
            "captured_average_reports",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));
        progress?.Report(UiText.Language == "es"
            ? "Conservando exactamente el promedio y la vista ES/EN; sin recalcular…"
            : "Retaining the exact average and ES/EN view; no recalculation…");
        // `Task.Run` unwraps the task returned by `CreateAsync`. The cancellation token is passed
        // both to the writer and to the scheduling.
        await Task.Run(() => ReportMapCapturedAverage.CreateAsync(
            capture.Average,
            capture.View,
            key,
            sample.SampleName,
            capture.PngEs,
            capture.PngEn,
            folder,
            ct), ct);
        // Cancellation is checked again after the write, so a cancelled operation never reaches
        // the commit step.
        ct.ThrowIfCancellationRequested();
        if (IsBusy || _project.ProjectId != expectedOwner)
        {
            throw new InvalidOperationException("The report owner changed; the detached capture was retained but not selected.");
        }
        // The current bindings and preferences are kept so the catch block can restore both if the
        // snapshot fails.
        var previous = _project.CapturedAverageReports;
        var previousPreferences = _preferences;
        // The copy uses ordinal keys, and the indexer replaces any earlier folder for the same
        // resin-sample key. Each sample therefore has at most one bound capture.
        var updated = new Dictionary<string,string>(previous, StringComparer.Ordinal) { [key] = folder };
        try
        {
            // An average whose axis mode is "DOSY" keeps the DOSY figure; every other axis mode
            // maps to MwOSY.
            SetReportFigureChoice("frozen-average", capture.Average.AxisMode == "DOSY" ? "DOSY" : "MwOSY");
            _project.CapturedAverageReports = updated;
            MarkRecoveryDirty();
            // A false return from the recovery capture is turned into an exception so that it goes
            // through the same rollback path as a thrown failure.
            if (!await CaptureRecoveryAsync("captured-average-added-to-report"))
            {
                throw new System.IO.IOException("The average capture is retained, but saving its project selection failed. Previous report selection is unchanged.");
            }
        }
        catch
        {
            // If the recovery snapshot cannot be written, the complete binding
            // and visible selection returns to its prior state.
            _project.CapturedAverageReports = previous;
            // The preferences captured before the figure choice are restored and saved again, so
            // the visible report choice matches the restored bindings.
            _preferences = previousPreferences;
            MarkRecoveryDirty();
            _preferencesStore.Save(previousPreferences);
            throw;
        }
        // Notifications are raised only after the commit succeeds, so bound controls never show a
        // selection that was rolled back.
        OnPropertyChanged(nameof(SelectedReportMapChoice));
        OnPropertyChanged(nameof(ReportScopeHint));
        MarkRecoveryDirty();
        StatusText = UiText.Language == "es" ? "Promedio añadido al informe · vista exacta preparada" : "Average added to report · exact view ready";
        StatusDetail = folder;
        AddAuditFeed("Promedio añadido al informe", $"{sample.SampleName} · {capture.Average.Sources.Length} · {folder}");
        return folder;
    }

    /// <summary>
    /// Builds the model list, and caches it under a key made of the UI language, the archived model
    /// and the legacy model. For example, with the language "en", the model "ps" and correction on,
    /// the key is "en|ps|" and an "archived-ps" entry is appended. A new array is created only when
    /// the key changes.
    /// </summary>
    public CalibrationMethodOption[] MolecularModels
    {
        get
        {
            var configured = MolecularCalibration.Resolve(Settings);
            var corrected = Settings.ApplyConcentrationCorrection && configured != "empirical";
            var legacy = MolecularCalibration.IsLegacy(configured);
            var key = $"{UiText.Language}|{(corrected ? configured : "")}|{(legacy ? configured : "")}";
            // The same array instance is returned while the key is unchanged. The setter below
            // relies on this when it compares references to decide whether to announce a new list.
            if (_molecularModels is not null && _molecularModelsKey == key) return _molecularModels;
            _molecularModelsKey = key;
            return _molecularModels =
            [
                new("ps","PS · alta dilución / high dilution"),
                new("ppg","PPG · alta dilución / high dilution"),
                new("empirical","Concentración · modelo empírico común (origen PS) / shared empirical model (PS origin)"),
                ..(corrected ? new[]{new CalibrationMethodOption("archived-"+configured,"Histórico de concentración · seleccionar modelo actual / Archived concentration · select current model")} : Array.Empty<CalibrationMethodOption>()),
                ..(legacy ? new[]{new CalibrationMethodOption(configured,MolecularCalibration.Label(configured))} : Array.Empty<CalibrationMethodOption>())
            ];
        }
    }

    public string MolecularModel
    {
        // When correction is on with a non-empty empirical model, the getter reports "archived-"
        // plus the model, which matches the extra list entry so the selector can display it. The
        // setter rejects any "archived-" value, so choosing that entry changes nothing.
        get => Settings.ApplyConcentrationCorrection && MolecularCalibration.Resolve(Settings) != "empirical"
            ? "archived-" + MolecularCalibration.Resolve(Settings)
            : MolecularCalibration.Resolve(Settings);
        set
        {
            // Only five model codes are accepted. `_changingMolecularModel` blocks re-entry while
            // the notifications below cause bound controls to write back.
            if (value is not ("ps" or "ppg" or "standard" or "infiniteDilution" or "empirical") ||
                IsBusy || _changingMolecularModel)
            {
                return;
            }

            // Concentration correction is on exactly when the empirical model is chosen. Other
            // models switch it off.
            var correction = value == "empirical";
            if (Settings.MolecularCalibration == value &&
                Settings.ApplyConcentrationCorrection == correction)
            {
                return;
            }

            // The list is read before the change so that its reference can be compared with the
            // list produced afterwards.
            var beforeModels = MolecularModels;
            _changingMolecularModel = true;
            try
            {
                Settings.MolecularCalibration = value;
                Settings.ApplyConcentrationCorrection = correction;
                Settings.MolecularCalibrationOrigin = "Explicit user selection";
                NotifyExplicitScientificConfigurationChange(
                    "Selección explícita del modelo molecular; revise la receta antes de calcular.",
                    "Explicit molecular-model selection; review the recipe before calculating.");
                if (beforeModels != MolecularModels)
                {
                    OnPropertyChanged(nameof(MolecularModels));
                }

                OnPropertyChanged(nameof(MolecularModel));
                OnPropertyChanged(nameof(MolecularModelWarning));
                OnPropertyChanged(nameof(ApplyConcentrationCorrection));
                OnPropertyChanged(nameof(ConcentrationSystem));
            }
            finally
            {
                // The guard is cleared in `finally`, so an exception in a notification cannot
                // leave the setter permanently locked.
                _changingMolecularModel = false;
            }
        }
    }

    public bool ApplyConcentrationCorrection
    {
        get => Settings.ApplyConcentrationCorrection;
        set
        {
            if (IsBusy || value == Settings.ApplyConcentrationCorrection)
            {
                return;
            }

            // This toggle goes through `MolecularModel`, so the two settings cannot disagree.
            // Turning it on selects "empirical". Turning it off keeps "ppg" if the model resolves
            // to "ppg", and selects "ps" in every other case, including "standard",
            // "infiniteDilution" and "empirical".
            MolecularModel = value
                ? "empirical"
                : MolecularCalibration.Resolve(Settings) == "ppg"
                    ? "ppg"
                    : "ps";
        }
    }

    public CalibrationMethodOption[] ConcentrationSystems =>
    [
        new("infinite","1 · Dilución infinita / Infinite dilution"),
        new("concentration","2 · Modelo de concentración / Concentration model")
    ];

    public string ConcentrationSystem
    {
        // Mirrors `ApplyConcentrationCorrection`. Unknown values are ignored by the setter.
        get => ApplyConcentrationCorrection ? "concentration" : "infinite";
        set
        {
            if (value is "infinite" or "concentration")
            {
                ApplyConcentrationCorrection = value == "concentration";
            }
        }
    }

    public CalibrationMethodOption[] ConcentrationLaws =>
    [
        new("family","k(M) común · origen PS / shared k(M) · PS origin"),
        new("constant","Experimental: k constante personalizado / experimental custom constant k")
    ];

    public string ConcentrationLaw
    {
        get => Settings.ConcentrationLaw;
        set
        {
            // Only the two law codes are accepted. The constant-law flag and the warning text are
            // re-raised because both are derived from this setting.
            if (IsBusy || value is not ("family" or "constant")) return;
            Settings.ConcentrationLaw = value;
            OnPropertyChanged(nameof(ConcentrationLaw));
            OnPropertyChanged(nameof(IsConstantConcentrationLaw));
            OnPropertyChanged(nameof(MolecularModelWarning));
        }
    }

    public bool IsConstantConcentrationLaw => Settings.ConcentrationLaw == "constant";

    /// <summary>
    /// The value is stored without a range check; only a busy state blocks it. The warning is
    /// refreshed because its equation and description are built from `Settings`.
    /// </summary>
    public double ConcentrationNu
    {
        get => Settings.ConcentrationNu;
        set
        {
            if (IsBusy) return;
            Settings.ConcentrationNu = value;
            OnPropertyChanged(nameof(ConcentrationNu));
            OnPropertyChanged(nameof(MolecularModelWarning));
        }
    }

    public double? ConcentrationK
    {
        get => Settings.ConcentrationK;
        set
        {
            if (IsBusy) return;
            Settings.ConcentrationK = value;
            OnPropertyChanged(nameof(ConcentrationK));
            OnPropertyChanged(nameof(MolecularModelWarning));
        }
    }

    public string ConcentrationParameterSource
    {
        get => Settings.ConcentrationParameterSource;
        set
        {
            if (IsBusy) return;
            Settings.ConcentrationParameterSource = value;
            OnPropertyChanged(nameof(ConcentrationParameterSource));
            OnPropertyChanged(nameof(MolecularModelWarning));
        }
    }

    public string MolecularModelLabel =>
        ReferenceText.Pick(
            "Modelo de masa: alta dilución o concentración",
            "Mass model: high dilution or concentration");

    /// <summary>
    /// Combines fixed bilingual notes with the equation and description of the current settings,
    /// and adds a legacy note when the model is a legacy code.
    /// </summary>
    public string MolecularModelWarning =>
        ReferenceText.Pick(
            "PS y PPG son sólo curvas de alta dilución. Hay un único modelo empírico de concentración, desarrollado con PS y aplicado como aproximación común; no depende de elegir PS/PPG ni valida su transferencia a otras familias. ν=1 reproduce el código original. C=m(soluto)/m(disolvente), mg/mg, no %. No corrige convección ni valida masas absolutas de resinas ramificadas. ",
            "PS and PPG are high-dilution curves only. There is one empirical concentration model, developed with PS and applied as a shared approximation; it does not depend on PS/PPG selection or validate transfer to other families. ν=1 reproduces the source code. C=m(solute)/m(solvent), mg/mg, not %. No convection correction or absolute branched-resin mass validation. ")
        + "\n" + MolecularCalibration.Equation(Settings)
        + "\n" + MolecularCalibration.Description(Settings)
        + (MolecularCalibration.IsLegacy(MolecularModel)
            ? ReferenceText.Pick(
                "\nProyecto heredado: conserva sus números. Seleccione PS/PPG explícitamente y recalcule para usar el sistema revisado.",
                "\nLegacy project: numbers preserved. Explicitly select PS/PPG and recalculate to use the revised system.")
            : "");

    public bool HasCalibrationInputErrors
    {
        get => _hasCalibrationInputErrors;
        set
        {
            // `SetProperty` returns false when the value is unchanged. In that case the save and
            // apply commands are not re-evaluated.
            if (!SetProperty(ref _hasCalibrationInputErrors, value))
            {
                return;
            }

            SaveCalibrationCommand?.RaiseCanExecuteChanged();
            ApplyCalibrationCommand?.RaiseCanExecuteChanged();
        }
    }

    public CalibrationProfile? SelectedProbeRecipe
    {
        get => _selectedProbeRecipe;
        set
        {
            if (SetProperty(ref _selectedProbeRecipe, value))
            {
                LoadProbeRecipeCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public CalibrationMethodOption[] CalibrationMethods =>
    [
        new("reference", "Patrón de difusión"),
        new("absolute", "Gradiente absoluto calibrado")
    ];

    public RelayCommand LoadProbeRecipeCommand { get; private set; } = null!;

    public AsyncRelayCommand ConfirmAllPreparationsCommand { get; private set; } = null!;

    public RelayCommand NewCalibrationCommand { get; private set; } = null!;

    public RelayCommand SaveCalibrationCommand { get; private set; } = null!;

    public RelayCommand ApplyCalibrationCommand { get; private set; } = null!;

    public RelayCommand UseBuiltInCalibrationCommand { get; private set; } = null!;

    public RelayCommand OpenConfigurationCommand { get; private set; } = null!;

    public string PreferencesPath => _preferencesStore.FilePath;

    public string UiLanguage => UiText.Culture.Name;

    public string SampleHeader =>
        UiText.F($"Muestra: {SampleName}");

    public string DataSummary =>
        UiText.F($"Datos: {DataRoot}");

    public string ExperimentSummary =>
        UiText.F($"Experimentos: {ExperimentExpression}");

    public string PeakCountSummary =>
        UiText.F($"Señales: {Peaks.Count}");

    public string ReferenceCountSummary =>
        ReferenceText.Pick(
            $"Referencias activas: {References.Count(reference => reference.Enabled)} · conservadas: {References.Count}",
            $"Enabled standards: {References.Count(reference => reference.Enabled)} · retained: {References.Count}");

    /// <summary>
    /// Choosing a different built-in probe clears any custom calibration, so the built-in profile
    /// for that probe takes effect.
    /// </summary>
    public string BuiltInProbeType
    {
        get => Settings.ProbeType;
        set
        {
            if (value is null || value == Settings.ProbeType)
            {
                return;
            }

            Settings.ProbeType = value;
            Settings.CustomCalibration = null;
            OnPropertyChanged(nameof(BuiltInProbeType));
            OnPropertyChanged(nameof(CalibrationDescription));
        }
    }

    public string CalibrationDescription
    {
        get
        {
            // Without a custom profile, the text names the built-in probe. Otherwise the profile
            // kind is prefixed: comparison-only first, then absolute gradient, then reference
            // standard.
            if (Settings.CustomCalibration is not { } profile)
            {
                return UiText.F($"Calibración integrada: {Settings.ProbeType}");
            }

            return UiText.T(profile.ComparisonOnly
                ? "COMPARACIÓN · "
                : profile.IsAbsolute ? "GRADIENTE ABSOLUTO · " : "PATRÓN · ")
                + UiText.F($"Perfil de usuario: {profile.Name} · {profile.ProbeName} · {profile.PulseProgram} · {profile.GradientShape}");
        }
    }

    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // A null value, a busy state or the same language code leaves the selection as it is.
            if (value is null || IsBusy || value.Code == _selectedLanguage.Code)
            {
                return;
            }

            try
            {
                // The preferences are cloned and saved before any in-memory state changes. If the
                // save throws, the language, the preferences and the UI text stay as they were.
                var updated = AnalysisRunner.Clone(_preferences);
                updated.Language = value.Code;
                _preferencesStore.Save(updated);
                _preferences = updated;
                _selectedLanguage = value;
                UiText.Language = value.Code;
                RefreshLanguage();
                StatusText = "Idioma guardado";
                StatusDetail = PreferencesPath;
            }
            catch (Exception exception)
            {
                StatusText = "No se pudo guardar la configuración";
                StatusDetail = exception.Message;
                // Re-raising the property makes the bound selector snap back to the language that
                // is still stored.
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }
    }

    public CalibrationProfile? SelectedCalibrationProfile
    {
        get => _selectedCalibrationProfile;
        set
        {
            // Selecting a profile copies it into the draft, so edits do not touch the catalog
            // entry until it is saved. A null selection leaves the current draft in place.
            if (IsBusy || !SetProperty(ref _selectedCalibrationProfile, value) || value is null)
            {
                return;
            }

            CalibrationDraft = AnalysisRunner.Clone(value);
        }
    }

    public CalibrationProfile? CalibrationDraft
    {
        get => _calibrationDraft;
        private set => SetProperty(ref _calibrationDraft, value);
    }

    /// <summary>
    /// Candidate profiles are the saved catalog plus the project's custom calibration, if there is
    /// one.
    /// </summary>
    private IEnumerable<CalibrationProfile> DetectionProfiles() =>
        _preferences.CalibrationProfiles.Concat(
            Settings.CustomCalibration is { } custom ? [custom] : []);

    private void InitializeConfiguration(ApplicationPreferencesStore? preferencesStore)
    {
        _preferencesStore = preferencesStore ?? new ApplicationPreferencesStore();
        EditGradientInputCommand = new AsyncRelayCommand(_ => EditGradientInputAsync(), _ => !IsBusy);
        try
        {
            // If the preferences cannot be loaded, defaults are used and the problem is reported
            // in the status line instead of stopping startup.
            _preferences = _preferencesStore.Load();
        }
        catch (Exception exception)
        {
            _preferences = new ApplicationPreferences();
            StatusText = "Revise la configuración guardada";
            StatusDetail = exception.Message;
        }

        _selectedLanguage =
            Languages.First(language => language.Code == _preferences.Language);
        _selectedReportLanguage =
            Languages.First(language => language.Code == _preferences.ReportLanguage);
        UiText.Language = _selectedLanguage.Code;

        // The observable collection starts as a copy of the loaded catalog.
        // `SaveCalibrationProfile` rebuilds it after each save.
        foreach (var profile in _preferences.CalibrationProfiles)
        {
            CalibrationProfiles.Add(profile);
        }

        LoadProbeRecipeCommand = new RelayCommand(_ =>
        {
            if (IsBusy || SelectedProbeRecipe is null)
            {
                return;
            }

            // The selection is cleared first so the list no longer points at a catalog entry while
            // the recipe copy is in the draft.
            SelectedCalibrationProfile = null;
            var copy = AnalysisRunner.Clone(SelectedProbeRecipe);
            // The copy gets a new id and is marked unreviewed, so saving it adds a new profile
            // instead of replacing one.
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Reviewed = false;
            CalibrationDraft = copy;
        }, _ => !IsBusy && SelectedProbeRecipe is not null);

        ConfirmAllPreparationsCommand = new AsyncRelayCommand(_ => ConfirmAllPreparationsAsync(), _ => !IsBusy && BatchSamples.Count > 0);

        NewCalibrationCommand = new RelayCommand(_ =>
        {
            SelectedCalibrationProfile = null;
            CalibrationDraft = new CalibrationProfile();
        }, _ => !IsBusy);

        SaveCalibrationCommand = new RelayCommand(_ =>
            SaveCalibrationProfile(false), _ => !IsBusy && !HasCalibrationInputErrors);
        ApplyCalibrationCommand = new RelayCommand(_ =>
            SaveCalibrationProfile(true), _ => !IsBusy && !HasCalibrationInputErrors);

        UseBuiltInCalibrationCommand = new RelayCommand(_ =>
        {
            Settings.CustomCalibration = null;
            OnPropertyChanged(nameof(CalibrationDescription));
            AddAuditFeed("Calibración", "Se utilizará el perfil integrado de la sonda.");
        }, _ => !IsBusy);

        // Moves to page 6, which hosts the configuration view.
        OpenConfigurationCommand = new RelayCommand(_ => CurrentPageIndex = 6, _ => !IsBusy);
    }

    /// <summary>
    /// Re-announces every localized property, refreshes each batch sample and reference so they
    /// rebuild their own texts, then rebuilds the result tables and the batch run labels in the new
    /// language.
    /// </summary>
    private void RefreshLanguage()
    {
        RefreshScientificConfigurationNotice();
        OnPropertyChanged(nameof(ReferenceAssistantLabel));
        OnPropertyChanged(nameof(ReferencePresetWarning));
        OnPropertyChanged(nameof(SelectedLanguage));
        foreach (var name in new[] { nameof(EncodingModes), nameof(TimingModels),
            nameof(SequenceFamilies), nameof(WaveformModels) })
        {
            OnPropertyChanged(name);
        }

        NotifyReportContext();
        RaiseAllProjectProperties();
        NotifyRampContext();
        foreach (var name in new[]
                 {
                     nameof(StatusText),
                     nameof(StatusDetail),
                     nameof(CursorLabel),
                     nameof(SelectionScopes),
                     nameof(PreparationNote),
                     nameof(CalibrationDescription),
                     nameof(ResultIdentity),
                     nameof(CalibrationMethods)
                 })
        {
            OnPropertyChanged(name);
        }

        foreach (var sample in BatchSamples)
        {
            sample.RefreshPreparation();
        }

        foreach (var reference in References)
        {
            reference.RefreshPresentation();
        }

        LoadResultViewsIfAvailable();
        RefreshBatchResultNavigationLabels();
    }

    /// <summary>
    /// Syncs the selected language when `UiText.Language` was changed somewhere else. Only the
    /// in-memory preferences are updated; nothing is saved to the store here.
    /// </summary>
    public void RefreshDisplayLanguage()
    {
        if (_selectedLanguage.Code == UiText.Language)
        {
            return;
        }

        _selectedLanguage = Languages.Single(l => l.Code == UiText.Language);
        _preferences.Language = UiText.Language;
        RefreshLanguage();
    }

    /// <summary>
    /// Rebuilds the result views for the current language. When a project result is loaded, any
    /// resin summary entries that existed before are restored after `LoadResultViews` and their
    /// tables are rebuilt. With no project result, only the summary entries are re-rendered.
    /// </summary>
    private void LoadResultViewsIfAvailable()
    {
        if (_results is not null && _resultProject is not null)
        {
            var previousEntries = _reportEntries;
            var previousPath = _resinSummaryReportPath;
            LoadResultViews();
            if (previousEntries.Count > 0)
            {
                _reportEntries = previousEntries;
                _resinSummaryReportPath = previousPath;
                ResinResultsView = ToResinSummaryView(previousEntries);
                if (BatchResultsView is not null)
                {
                    BatchResultsView = ToDataView(BatchExport.Summary(previousEntries));
                }
            }
            NotifyReportContext();
            ResultsUpdated?.Invoke(this, EventArgs.Empty);
        }
        else if (_reportEntries.Count > 0)
        {
            ResinResultsView = ToResinSummaryView(_reportEntries);
            BatchResultsView = ToDataView(BatchExport.Summary(_reportEntries));
            NotifyReportContext();
        }
    }

    /// <summary>
    /// Validates the draft and saves it into the catalog, replacing any profile with the same id;
    /// when `apply` is true, it also becomes the project's custom calibration. The
    /// `ValidateAcquisition` check against the selected experiment runs only when applying. Any
    /// exception is reported in the status line, and the stored catalog stays unchanged when the
    /// save fails.
    /// </summary>
    private void SaveCalibrationProfile(bool apply)
    {
        if (IsBusy || HasCalibrationInputErrors)
        {
            return;
        }

        try
        {
            var profile = AnalysisRunner.Clone(CalibrationDraft!);
            profile.Validate();
            profile.UpdatedUtc = DateTimeOffset.UtcNow;
            if (apply && SelectedExperiment is not null)
            {
                profile.ValidateAcquisition(SelectedExperiment);
            }
            var updated = AnalysisRunner.Clone(_preferences);
            // Removing by id and then adding makes this an upsert. A saved profile moves to the
            // end of the list.
            updated.CalibrationProfiles.RemoveAll(p => p.Id == profile.Id);
            updated.CalibrationProfiles.Add(profile);
            // The store is written before `_preferences` is swapped, so the memory copy never runs
            // ahead of the file.
            _preferencesStore.Save(updated);
            _preferences = updated;

            CalibrationProfiles.Clear();
            foreach (var stored in updated.CalibrationProfiles)
            {
                CalibrationProfiles.Add(stored);
            }
            // Reselecting the stored instance runs the `SelectedCalibrationProfile` setter, which
            // reloads the draft from a fresh clone of the saved profile.
            SelectedCalibrationProfile = CalibrationProfiles.First(p => p.Id == profile.Id);

            if (apply)
            {
                // The project receives its own clone, so later edits to the draft or the catalog
                // do not change the applied calibration.
                Settings.CustomCalibration = AnalysisRunner.Clone(profile);
                OnPropertyChanged(nameof(CalibrationDescription));
            }

            AddAuditFeed("Calibración guardada", $"{profile.Id} · {profile.Name} · {profile.Source}");
            StatusText = apply ? "Perfil guardado y aplicado al proyecto" : "Perfil guardado en el catálogo";
            StatusDetail = PreferencesPath;
        }
        catch (Exception exception)
        {
            StatusText = "Revise el perfil de calibración";
            StatusDetail = exception.Message;
        }
    }
}
