/*
 * Holds the part of the DOSY diffusion-map window that covers three things: choosing the D range
 * automatically or by hand, choosing the inversion method from the diffusion catalogue, and
 * screening attenuations before inversion. The editor's numeric inputs sit in _fields, keyed by
 * names such as "dMin", "dMax", "bins", "iterations" and the "att…" screening keys, and the option
 * readers parse them back. Long work follows one pattern: set _busy and a fresh _cts, call
 * SetBusy(true), run off the UI thread, then reset everything in finally. Because of that, a
 * preview, a calculation and a settings dialog cannot overlap. The support preview keeps its
 * result only if the chosen source and resin context still match what was captured before the
 * await.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.App.Controls;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

/// <summary>
/// DOSY-based diffusion-coefficient map for ResinDrareDex.
/// </summary>
public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// The view model supplies DOSY project snapshots through CreateDosySnapshot. Its own IsBusy
    /// flag also decides whether the support preview can start.
    /// </summary>
    private readonly MainViewModel _vm;
    readonly ComboBox _source = new(); readonly ComboBox _algorithm = new();
    readonly ComboBox _mode = new(); readonly ComboBox _quality = new(); readonly ComboBox _engine = new();
    readonly ComboBox _trainSpacing = new();
    readonly CheckBox _fast = new(); readonly CheckBox _lcurve = new();
    readonly CheckBox _noiseConfirmed = new(), _supportPreflight = new() { IsChecked = true };
    /// <summary>
    /// Starts from the default adaptive-support setting. RefreshDosySupport reads this box to
    /// choose between automatic and manual D limits.
    /// </summary>
    readonly CheckBox _autoDosySupport = new() { IsChecked = AnalysisSettings.DefaultAdaptiveDiffusionSupport.Enabled };
    readonly Button _previewDosySupport = new(), _adoptShownRecipe = new();
    readonly TextBlock _dosySupportScope = new() { TextWrapping = TextWrapping.Wrap }, _dosySupportPreview = new() { TextWrapping = TextWrapping.Wrap },
        _dosySavedSupport = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The proposal and its identity line are set together after a successful preview and cleared
    /// together by ClearDosySupportPreview, so a stale identity is never shown under a new
    /// proposal.
    /// </summary>
    SampleDiffusionSupportProposal? _dosySupportProposal; string _dosySupportPreviewIdentity = ""; AdaptiveDiffusionSupportOptions _savedAutoRecipe = AnalysisSettings.DefaultAdaptiveDiffusionSupport;
    readonly Expander _advanced = new(); readonly TextBlock _tuningStatus = new() { TextWrapping = TextWrapping.Wrap };
    readonly Dictionary<string, string> _standardFields = new(); string _configuredAlgorithm = "train-per-bin";
    (string Min, string Max)? _userGridLimitsBeforeFixedMethod;
    bool _restoringOptions;
    readonly ComboBox _mfProtocol = new();
    readonly CheckBox _mfAutoRank = new(), _mfAutoPenalty = new();
    readonly TextBlock _methodNote = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _cursor = new() { TextWrapping = TextWrapping.Wrap };
    readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(90) };
    readonly ComboBox _concentration = new(), _concentrationLaw = new();
    readonly CheckBox _corrected = new();
    readonly TextBlock _molecularNote = new() { TextWrapping = TextWrapping.Wrap }, _calibrationNote = new() { TextWrapping = TextWrapping.Wrap }, _comparisonNote = new() { TextWrapping = TextWrapping.Wrap };
    readonly Button _recalculateMethod = new();
    readonly Expander _concentrationParameters = new();
    AnalysisSettings? _viewSettings; bool _restoringMolecular;
    /// <summary>
    /// Text boxes keyed by field name. Indexing a key that has not been registered throws, which is
    /// why RefreshDosySupport first checks for "dMin".
    /// </summary>
    readonly Dictionary<string, TextBox> _fields = new();
    readonly TextBlock _identity = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap };
    readonly StackPanel _settings = new() { Margin = new Thickness(0, 10, 0, 10) };
    readonly Button _calculate = new(), _export = new(), _exportPng = new(), _open = new(), _addToReport = new();
    readonly Button _fitField = new(), _openField = new();
    readonly ComboBox _fieldView = new();
    readonly Expander _fieldAdvanced = new();
    readonly CheckBox _autoField = new();
    bool _autoFieldScheduled, _closing;
    readonly TextBlock _fieldNote = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Threshold percentage, limited to 0–100 and starting at 30.
    /// </summary>
    readonly Slider _threshold = new() { Minimum = 0, Maximum = 100, Value = 30, Width = 170 };
    readonly VisualThresholdControl _visualThreshold = new() { Width = 190, Margin = new Thickness(2, 0, 8, 0),
        ToolTip = "Ajuste visual con histograma" };
    /// <summary>
    /// _busy blocks re-entry while an operation runs. _cts exists only for the duration of one
    /// operation; it is disposed and nulled afterwards.
    /// </summary>
    CancellationTokenSource? _cts; bool _busy, _viewValid;
    /// <summary>
    /// Builds a new dictionary from ResinText.DisplayPairs with ordinal key comparison, so lookups
    /// are exact and case-sensitive.
    /// </summary>
    readonly Dictionary<string, (string Es, string En)> _displayTranslations = new(ResinText.DisplayPairs, StringComparer.Ordinal);
    bool _refreshingLanguage;
    readonly PelbeTor.Core.LocalSignalAnalysis _localSignals = new();
    readonly TrainMfV22Editor _mfV22Editor = new();
    DosyOptions? _mfV22Snapshot;
    string? _lastMfProtocolId;
    readonly Button _inspectProjectionComponents = new(), _openComponentAnalysis = new();
    bool _syncBands, _projectionScheduled;
    long _mapPublicationGeneration;

    bool _mwosyReportPreparing;
    long _mwosyReportPreparationGeneration;
    int _mwosyReportPreparationStartCount;
    int _mwosyReportWorkerThreadId;
    int _mwosyReportRenderThreadId;
    PreparedMwosyReport? _mwosyPreparedReport;
    DosyMapResult? _mwosyPreparedSource;

    /// <summary>
    /// All three conditions must hold. For example, switching the spacing to anything other than
    /// "log", or choosing a non-zero engine index, makes this false and turns the scope text into
    /// the "Auto requires…" warning.
    /// </summary>
    bool CanUseDosyAuto => AlgorithmId == "train-per-bin" && _engine.SelectedIndex == 0
        && _trainSpacing.SelectedItem as string == "log";

    private void AddDosySupport(Panel host)
    {
        _autoDosySupport.Content = new TextBlock { Text = T("Intervalo D automático por rampa", "Automatic D range per ramp"), TextWrapping = TextWrapping.Wrap };
        // Registers the checkbox in the window's name scope under its current Name, so FindName
        // can locate it.
        RegisterName(_autoDosySupport.Name, _autoDosySupport);
        host.Children.Add(_autoDosySupport);
        host.Children.Add(_dosySupportScope);
        AddButton(host, _previewDosySupport, T("Estimar con las señales seleccionadas", "Estimate from selected signals"), PreviewDosySupportAsync, "PreviewDosyAutoSupport");
        host.Children.Add(_dosySupportPreview);
        host.Children.Add(_dosySavedSupport);
        AddButton(host, _adoptShownRecipe, T("Usar receta del mapa mostrado…", "Use displayed map’s recipe…"), () =>
        {
            // Acts only when a map is shown and the user answers Yes. No is the default button, so
            // pressing Enter copies nothing. Only the editor is changed; no calculation starts.
            if (Result is { } shown && MessageBox.Show(this,
                    T("¿Copiar el método y los parámetros de inversión del mapa mostrado al editor? En Automático se copia su intervalo inicial solicitado, no el intervalo final. No se calcula ni se modifica el mapa.", "Copy the displayed map’s method and inversion settings into the editor? In Auto, this copies its requested starting range, not the final range. This does not calculate or modify the map."),
                    T("Preparar próxima revisión", "Prepare next revision"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
                RestoreRequestedOptions(shown.Options, shown.AutomaticSupportReview);
            // The action is synchronous, but AddButton expects a Task-returning delegate, so this
            // returns a completed task.
            return Task.CompletedTask;
        }, "AdoptDisplayedDosyRecipe");
        // Switching mode makes any earlier proposal stale, so the preview is cleared before the
        // controls and the scope text are refreshed.
        _autoDosySupport.Click += (_, _) => { ClearDosySupportPreview(); RefreshDosySupport(); };
    }

    private void ClearDosySupportPreview()
    { _dosySupportProposal = null; _dosySupportPreviewIdentity = ""; _dosySupportPreview.Text = ""; }

    private void RenderDosySupportPreview()
    {
        // With no proposal the preview text is left as it is. That is usually the empty text set
        // by ClearDosySupportPreview.
        if (_dosySupportProposal is not { } proposal) return;
        _dosySupportPreview.Text = T("PROPUESTA PREVIA · sin aplicar", "PRELIMINARY PROPOSAL · not applied") + "\n"
            + _dosySupportPreviewIdentity + "\n"
            + proposal.Describe(UiText.Language) + "\n"
            + T("Estimación previa con las señales seleccionadas; no es la malla final del mapa. El cálculo también revisa los extremos. No se ha aplicado nada ni se ha modificado el mapa mostrado.", "Preliminary estimate from selected signals, not the final map grid. Calculation also checks the boundaries. Nothing has been applied and the displayed map has not changed.");
    }

    private void RefreshDosySupport()
    {
        // Returns before the D fields exist, and while a language refresh runs, so the indexing
        // below cannot throw.
        if (!_fields.ContainsKey("dMin") || _refreshingLanguage) return;
        bool auto = _autoDosySupport.IsChecked == true, trainPerBin = CanUseDosyAuto;
        // The box stays enabled whenever it is already checked, even if the method no longer
        // qualifies. For example, checked auto plus a switch to "rai-s" gives false || true, so
        // the box stays enabled and the user can still uncheck it.
        _autoDosySupport.IsEnabled = !_busy && (trainPerBin || auto);
        // The D limits can be edited only in manual mode, and never for the "dome-s" or "rai-s"
        // algorithms.
        foreach (var name in new[] { "dMin", "dMax" }) _fields[name].IsEnabled = !_busy && !auto && AlgorithmId is not "dome-s" and not "rai-s";
        // The preview also waits for the view model to be idle and for no other preview to be
        // running.
        _previewDosySupport.IsEnabled = !_busy && !_vm.IsBusy && trainPerBin && !_previewingSupport;
        _adoptShownRecipe.IsEnabled = !_busy;
        // Three cases: the method cannot use Auto; it can and Auto is on; it can and Manual is on.
        _dosySupportScope.Text = !trainPerBin
            ? T("Automático requiere TRAIn por bin · C# nativo · rejilla logarítmica. Para otro método use Manual.", "Auto requires per-bin TRAIn · native C# · log grid. Use Manual for another method.")
            : auto ? T("Automático: en un cálculo nuevo se comprueban señales de muestra y extremos en cada rampa; no se copia el intervalo del TTMS. Para fijar D mín./máx., desmarque esta opción.", "Automatic: a new calculation checks sample signals and boundaries for each ramp; the TTMS range is not copied. Uncheck to enter fixed D limits.")
            : T("Manual: se conservan D mín./máx. del editor; no se amplían automáticamente.", "Manual: the editor’s D limits stay fixed and are not expanded automatically.");
    }

    bool _previewingSupport;
    private async Task PreviewDosySupportAsync()
    {
        // Guards against a second click while a preview or another busy operation runs.
        if (_busy || _previewingSupport) return;
        // The snapshot and options are taken on the UI thread before any await. Source index 1
        // requests the alternative snapshot source.
        var project = _vm.CreateDosySnapshot(_source.SelectedIndex == 1);
        var setting = ReadOptions();
        int sourceSelection = _source.SelectedIndex;
        // This resin context is compared again after the await to detect a project change.
        string scope = ScientificReviewReporting.ResinContext(project);
        _previewingSupport = true; _busy = true; _cts = new CancellationTokenSource(); SetBusy(true);
        try
        {
            ClearDosySupportPreview(); _dosySupportPreview.Text = T("Leyendo las atenuaciones de esta rampa…", "Reading this ramp’s attenuations…");
            var ct = _cts.Token;
            // Runs the estimate on the thread pool with the editor's current minimum and maximum
            // D. The token goes to both Task.Run and the estimator, so a cancellation before start
            // skips the work entirely.
            var proposal = await Task.Run(() => MainViewModel.PreviewSelectedMeasuredD(
                project, setting.MinimumD, setting.MaximumD, ct), ct);
            // If the window is closing, the source selection changed, or the resin context no
            // longer matches, the result is dropped silently; finally still clears the busy state.
            if (_closing || sourceSelection != _source.SelectedIndex
                || ScientificReviewReporting.ResinContext(_vm.CreateDosySnapshot(sourceSelection == 1)) != scope) return;
            _dosySupportProposal = proposal;
            // Labels the proposal with project, sample, experiment and processing number, so the
            // user can see which data produced it.
            _dosySupportPreviewIdentity = $"{project.Name} · {project.SampleName} · exp. {project.Sample.ExperimentExpression} · pdata/{project.Sample.ProcessNumber}";
            RenderDosySupportPreview();
        }
        catch (OperationCanceledException) { _dosySupportPreview.Text = T("Estimación cancelada.", "Estimate cancelled."); }
        catch (Exception ex) { _dosySupportPreview.Text = T("No se puede estimar con estas señales: ", "Cannot estimate from these signals: ") + ex.Message; }
        finally
        { _previewingSupport = false; _busy = false; _cts?.Dispose(); _cts = null; SetBusy(false); }
    }

    readonly Button _gridParameters = new(), _neuralReview = new();
    /// <summary>
    /// The last accepted dialog result. Reopening the dialog starts from it, so settings that have
    /// no editor field are kept.
    /// </summary>
    AnalysisSettings? _apiGridDraft;

    /// <summary>
    /// Falls back to "train-per-bin" when nothing is selected or the tag is not a string.
    /// </summary>
    private string MapSelectionId => (_algorithm.SelectedItem as ComboBoxItem)?.Tag as string ?? "train-per-bin";
    /// <summary>
    /// Maps a catalogue choice id to its map algorithm. Ids not in the catalogue, or whose
    /// MapAlgorithm is null, pass through unchanged.
    /// </summary>
    private string AlgorithmId => DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(x => x.Id == MapSelectionId)
        ?.MapAlgorithm ?? MapSelectionId;

    private bool ApiGridSelected => AlgorithmId == "grid-api";

    /// <summary>
    /// The getter returns the raw selection id, not the mapped AlgorithmId. The setter goes through
    /// SelectMapAlgorithm.
    /// </summary>
    public string SelectedAlgorithmId { get => MapSelectionId; set => SelectMapAlgorithm(value); }

    private void SelectMapAlgorithm(string id)
    {
        // "train-per-bin" is accepted as an alias and selected as the "grid:train" item.
        if (id == "train-per-bin") id = "grid:train";
        var item = _algorithm.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag as string == id);
        // An unknown id gets its own item, with the id as its text. Setting the same id again
        // finds that item by tag instead of adding a duplicate.
        if (item is null)
        {
            item = new ComboBoxItem { Tag = id, Content = id };
            _algorithm.Items.Add(item);
        }
        _algorithm.SelectedItem = item;
    }

    private void InitializeAlgorithmChoices(Panel row)
    {
        // Each item's Tag holds the catalogue id. MapSelectionId and the language refresh read the
        // item back through this tag.
        foreach (var choice in DiffusionAlgorithmCatalogue.MapChoices)
            _algorithm.Items.Add(new ComboBoxItem { Tag = choice.Id, Content = choice.Name(UiText.Language),
                ToolTip = choice.Description(UiText.Language) });
        SelectMapAlgorithm("grid:train");
        AddButton(row, _gridParameters, T("Parámetros del método…", "Method settings…"),
            () => { EditApiGridSettings(); return Task.CompletedTask; }, "DosyGridSettings");
        AddButton(row, _neuralReview, T("DRECT / DREAM · IA experimental…", "DRECT / DREAM · experimental AI…"), () =>
        {
            var source = Result ?? throw new InvalidOperationException(T("Abra o calcule primero un mapa fuente.", "Open or calculate a source map first."));
            // Opens a non-modal window with a single request built from the source map, labelled
            // with sample name and experiment.
            new NeuralDosyWindow(this, "ResinDrareDex", [NeuralDosyRequest.FromMap(source, source.Project.SampleName + " · exp. " + source.Project.Sample.ExperimentExpression)]).Show();
            return Task.CompletedTask;
        }, "DosyNeuralReview");
    }

    private void RefreshAlgorithmLanguage()
    {
        foreach (ComboBoxItem item in _algorithm.Items)
        {
            // Items added for ids outside the catalogue keep their raw id text.
            var choice = DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(x => x.Id == item.Tag as string);
            if (choice is null) continue;
            item.Content = choice.Name(UiText.Language);
            item.ToolTip = choice.Description(UiText.Language);
        }
        _gridParameters.Content = T("Parámetros del método…", "Method settings…");
        _neuralReview.Content = T("DRECT / DREAM · IA experimental…", "DRECT / DREAM · experimental AI…");
    }

    private AnalysisSettings ApiGridDraft()
    {
        // Single throws unless exactly one catalogue choice matches the current selection id.
        string api = DiffusionAlgorithmCatalogue.MapChoices.Single(x => x.Id == MapSelectionId).GridMethod;
        // Works on a clone, so the stored draft is unchanged until the dialog returns. Without a
        // draft it starts from 256 bins on the diffusion axis.
        var settings = _apiGridDraft is { } draft ? AnalysisRunner.Clone(draft) : new AnalysisSettings { GridSize = 256,
            InversionAxisMode = "diffusion" };
        settings.InversionEngine = "api"; settings.InversionMethod = api;
        // Editor fields override the draft. For example, a draft with GridSize 256 and a "bins"
        // field of 128 opens the dialog with 128.
        settings.MinimumDiffusion = Number("dMin"); settings.MaximumDiffusion = Number("dMax");
        settings.GridSize = Integer("bins"); settings.MaxIterations = Integer("iterations");
        settings.GridSpacing = _trainSpacing.SelectedItem as string ?? "log";
        return settings;
    }

    private void EditApiGridSettings()
    {
        // The dialog opens only when idle and when the mapped algorithm is "grid-api".
        if (_busy || !ApiGridSelected) return;
        var window = new DiffusionGridSettingsWindow(this, ApiGridDraft());
        // Cancel, or a null result, leaves the editor and the draft untouched.
        if (window.ShowDialog() != true || window.Result is not { } updated) return;
        _apiGridDraft = AnalysisRunner.Clone(updated);
        var values = new Dictionary<string, double> { ["dMin"] = updated.MinimumDiffusion,
            ["dMax"] = updated.MaximumDiffusion, ["bins"] = updated.GridSize, ["iterations"] = updated.MaxIterations };
        // Writes round-trip "R" text in invariant culture, so 1e-10 becomes "1E-10" with "." as
        // the decimal separator on any locale.
        foreach (var item in values) _fields[item.Key].Text = item.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        _trainSpacing.SelectedItem = updated.GridSpacing;
        _status.Text = T("Parámetros preparados para una revisión nueva; el mapa visible y los resultados guardados no cambian.", "Settings prepared for a new revision; the visible map and saved results are unchanged.");
        RefreshTuningStatus();
    }

    readonly Button _reviewAttenuations = new(), _reprocessAttenuations = new();
    readonly ComboBox _limitedMethod = new(), _attenuationNoise = new();
    readonly Expander _attenuationSettings = new();
    readonly TextBlock _attenuationNote = new();
    /// <summary>
    /// Last attenuation quality report, exposed read-only as AttenuationPreview.
    /// </summary>
    DosyAttenuationReport? _previewQuality;

    public DosyAttenuationReport? AttenuationPreview => _previewQuality;


    /// <summary>
    /// Action buttons and the note go into panel. The advanced expander, holding policy, noise
    /// choice and thresholds, goes into header.
    /// </summary>
    private void BuildAttenuationControls(Panel header, Panel panel)
    {
        var actions = new WrapPanel(); panel.Children.Add(actions);
        AddButton(actions, _reviewAttenuations, T("Revisar atenuaciones", "Review attenuations"), () => ReviewAttenuationsAsync(true), "ReviewDosyAttenuations");
        AddButton(actions, _reprocessAttenuations, T("Reprocesar con detector", "Reprocess with screening"), ReprocessAttenuationsAsync, "ReprocessDosyAttenuations", primary: true);
        panel.Children.Add(_attenuationNote);
        var settings = new StackPanel();
        _attenuationSettings.Header = T("Avanzado · detector de atenuaciones, política y ruido", "Advanced · attenuation screening, policy and noise");
        _attenuationSettings.IsExpanded = false;
        _attenuationSettings.Content = settings;
        header.Children.Add(_attenuationSettings);
        _separateReferences.Content = T("Referencias separadas: excluir su región del ajuste compartido y mostrar su D local", "Separate references: exclude their region from shared fitting and show local D");
        _separateReferences.ToolTip = T("Crea una revisión al recalcular. No modifica el patrón, fRef, fT ni el mapa guardado; no convierte referencias a masas de polímeros.", "Creates a revision on recalculation. Does not change reference, fRef, fT or saved map; does not convert references to polymer masses.");
        settings.Children.Add(_separateReferences);
        var policy = new WrapPanel(); settings.Children.Add(policy);
        // The order of these items must match the index switch in ReadAttenuationOptions: 0 is
        // DOME-S, 1 is RAI-S, 2 is omit.
        foreach (var item in new[] { T("Limitadas → intentar DOME-S", "Limited → try DOME-S"),
            T("Limitadas → intentar RAI-S", "Limited → try RAI-S"), T("Limitadas → omitir", "Limited → omit") })
            _limitedMethod.Items.Add(item);
        _limitedMethod.SelectedIndex = 0; _limitedMethod.Width = 260;
        _limitedMethod.Margin = new Thickness(0, 4, 10, 4);
        policy.Children.Add(_limitedMethod);
        // Index 0 is automatic σ and index 1 is manual. ReadAttenuationOptions relies on this
        // order.
        _attenuationNoise.Items.Add(T("σ automático · estimación provisional", "Automatic σ · provisional estimate"));
        _attenuationNoise.Items.Add(T("σ manual relativo a max|I|", "Manual σ relative to max|I|"));
        _attenuationNoise.SelectedIndex = 0; _attenuationNoise.Width = 280;
        policy.Children.Add(_attenuationNoise);
        var numbers = new WrapPanel(); settings.Children.Add(numbers);
        // Registers the screening fields with their starting values. ReadAttenuationOptions reads
        // them back by these keys.
        Field(numbers, "attSigma", "σ / max|I|", "0.002"); Field(numbers, "attSnr", T("S/R min", "Min. SNR"), "10");
        Field(numbers, "attPointSnr", T("S/R punto", "Point SNR"), "3");
        Field(numbers, "attContinuous", T("Puntos continua", "Continuous points"), "8");
        Field(numbers, "attDecay", T("Caída mínima", "Min. decay"), "0.2");
        settings.Children.Add(new TextBlock { Text = T("Siempre activo antes de invertir. Menos de 4 puntos útiles o menos de 3 en la transición: omitir. La alternativa discreta debe superar sus pruebas y no identifica moléculas. σ automático es un proxy de línea base; use σ manual si la estimación es inadecuada. No elimina puntos de las curvas: los ajustes usan todos los gradientes.", "Always active before inversion. Fewer than 4 useful points or 3 transition points: omit. Discrete fallback must pass its checks and does not identify molecules. Automatic σ is a baseline proxy; use manual σ if unsuitable. No points are removed from a fitted curve: all gradients are used."), TextWrapping = TextWrapping.Wrap });
    }

    private DosyAttenuationOptions ReadAttenuationOptions()
    {
        // Any other index, including -1 when nothing is selected, falls back to "dome-s".
        string limited = _limitedMethod.SelectedIndex switch { 1 => "rai-s", 2 => "omit", _ => "dome-s" };
        return new DosyAttenuationOptions
        {
            LimitedMethod = limited, NoiseMode = _attenuationNoise.SelectedIndex == 1 ? "manual" : "automatic",
            RelativeNoise = Number("attSigma"), MinimumSnr = Number("attSnr"), PointSnr = Number("attPointSnr"),
            ContinuousUsefulPoints = Integer("attContinuous"), MinimumDecay = Number("attDecay")
        };
    }
}
