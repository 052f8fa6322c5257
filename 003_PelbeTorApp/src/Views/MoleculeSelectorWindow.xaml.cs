/*
 * Drives a window that lists candidate molecule regions and documentation for one spectrum region,
 * and lets the user move the main spectrum cursor to an observed maximum. Evidence comes from a
 * shared region session. Each load is tagged with a request number, so a result that arrives after
 * a newer load, an invalidation or a close is dropped. A one-second background timer and the
 * session's Invalidated event both clear the view once the evidence is no longer current. Every
 * state change ends in UpdateChoices, which rebuilds labels, panels and button states from the
 * current evidence and view model.
 */
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelbeTor.App.Views;

public partial class MoleculeSelectorWindow : Window
{
    private readonly MainViewModel _host;
    private readonly SpectrumRegionSession _session;
    /// <summary>
    /// Runs on the dispatcher while the window is loaded, so stale evidence is noticed even if no
    /// invalidation event arrives.
    /// </summary>
    private readonly DispatcherTimer _validate = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Set only by a successful load and cleared on invalidation, close or failure. Every use also
    /// checks _session.IsCurrent, because the session can move on before the timer notices.
    /// </summary>
    private SpectrumRegionEvidence? _evidence;
    private bool _closed;
    /// <summary>
    /// Generation counter. LoadAsync takes a new value before awaiting and compares it afterwards.
    /// Invalidated and the close handler increment it so an in-flight load discards its result.
    /// </summary>
    private int _request;
    /// <summary>
    /// True while RefreshPeakChoices replaces the peak list and selection, so PeakChoice_Changed
    /// does not run UpdateChoices once per intermediate selection.
    /// </summary>
    private bool _updatingPeakChoices;

    public LiveHelpViewModel ViewModel { get; }
    public Action<double?>? OpenLocalAssistant { get; init; }

    private void AskLocalAi_Click(object sender, RoutedEventArgs e)
    {
        // A selected maximum takes precedence; otherwise the region focus is passed, and that may
        // be null.
        var peak = ObservedPeakChoice.SelectedItem as RegionPeak;
        OpenLocalAssistant?.Invoke(peak?.ObservedPpm ?? ViewModel.RegionFocusPpm);
    }

    /// <summary>
    /// Chooses the Spanish text only when UiText.Language is exactly "es". Any other language gets
    /// the English text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    public MoleculeSelectorWindow(MainViewModel host, SpectrumRegionSession session, double? focusPpm = null)
    {
        _host = host;
        _session = session;
        ViewModel = new LiveHelpViewModel(
            host.CreateScientificHelpContext,
            host.SaveHelpComputeProfile,
            host.Navigate,
            host.HelpComputeProfile,
            host.CreateRegionSnapshot)
        { RegionFocusPpm = focusPpm, NearRegionOnly = focusPpm.HasValue };
        InitializeComponent();
        DataContext = ViewModel;
        // UiText.L rather than the local L: it also teaches UiText the pair, so the language pass
        // that runs on every window can switch these labels when the language changes.
        SignalRegionsCheck.Content = UiText.L("Sólo regiones con señal", "Only regions with signal");
        SelectorLabCheck.Content = UiText.L("Regiones de laboratorio", "Laboratory regions");
        OpenZoneDocumentationButton.Content = BrowseRegionDocumentationButton.Content =
            UiText.L("Consultar documentación de la zona", "Browse region documentation");
        BackToCandidatesButton.Content = UiText.L("Volver a las candidatas", "Back to candidates");
        BroadenMoleculesButton.Content = UiText.L("Ampliar la búsqueda", "Broaden search");
        OpenMoleculeSourceButton.Content = UiText.L("Abrir fuente", "Open source");
        LocateMoleculePeakButton.Content = UiText.L("Llevar el cursor al máximo", "Move cursor to maximum");
        CloseSelectorButton.Content = UiText.L("Cerrar", "Close");
        AskRegionAiButton.Content = UiText.L("Preguntar a la IA local", "Ask the local AI");
        // Registers BeatrixContext as the provider of this window's state for the secondary
        // advisor.
        SecondaryAdvisor.Register(this, BeatrixContext);
        NearRegionCheck.IsEnabled = focusPpm.HasValue;
        Loaded += LoadedWindow;
        ViewModel.PropertyChanged += ViewChanged;
        ViewModel.Regions.CollectionChanged += RegionsChanged;
        _session.Invalidated += Invalidated;
        _validate.Tick += ValidateTick;
        // Increments _request before unhooking handlers, so a load still awaiting the session
        // returns without touching the closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            _request++;
            _validate.Stop();
            _validate.Tick -= ValidateTick;
            _session.Invalidated -= Invalidated;
            ViewModel.PropertyChanged -= ViewChanged;
            ViewModel.Regions.CollectionChanged -= RegionsChanged;
        };
    }

    private async void LoadedWindow(object sender, RoutedEventArgs e)
    {
        // Starts the stale-evidence timer before the first load. Its ticks do nothing while
        // _evidence is null.
        _validate.Start();
        await LoadAsync();
    }
    
    private async void Reload_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Retargets an already open window. It clears the text query so an old filter cannot hide
    /// regions at the new position, then reloads.
    /// </summary>
    public async System.Threading.Tasks.Task ShowFocusAsync(double? ppm)
    {
        ViewModel.RegionFocusPpm = ppm;
        ViewModel.NearRegionOnly = ppm.HasValue;
        ViewModel.RegionQuery = string.Empty;
        NearRegionCheck.IsEnabled = ppm.HasValue;
        await LoadAsync();
    }

    private void BroadenSearch_Click(object sender, RoutedEventArgs e)
    {
        // Drops both the text query and the near-cursor restriction before listing candidates
        // again.
        ViewModel.RegionQuery = string.Empty;
        ViewModel.NearRegionOnly = false;
        ViewModel.BrowseRegionCandidates();
    }

    private async void BrowseRegionDocumentation_Click(object sender, RoutedEventArgs e)
    {
        // Reloads only when the evidence is missing or stale.
        if (_evidence is null || !_session.IsCurrent(_evidence))
            await LoadAsync();
        // Checks again after the await: the window may have closed, or the load may have failed or
        // been superseded.
        if (_closed || _evidence is null || !_session.IsCurrent(_evidence)) return;
        ViewModel.BrowseRegionDocumentation();
        UpdateChoices();
        SelectorStatus.Text = ViewModel.Regions.Count > 0
            ? L("Documentación cargada. Seleccione una entrada para leer condiciones y bibliografía; «Abrir fuente» abre el artículo.", "Documentation loaded. Select an entry for conditions and references; 'Open source' opens the article.")
            : L("No hay documentación catalogada en esta zona. Desmarque «Sólo cerca del cursor» para consultar otras regiones.", "No catalogued documentation in this region. Clear 'Near cursor only' to browse other regions.");
        // Keeps the selected entry visible after the list has been replaced.
        if (ViewModel.SelectedRegion is not null) MoleculeList.ScrollIntoView(ViewModel.SelectedRegion);
    }

    private void BackToCandidates_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BrowseRegionCandidates();
        UpdateChoices();
    }

    public async System.Threading.Tasks.Task LoadAsync()
    {
        if (_closed) return;
        // Marks the window busy for the whole method; the scope ends on every return path and on
        // exceptions.
        using var work = WindowActivity.Begin(this, "Buscando moléculas y regiones del espectro", "Finding molecules and spectrum regions");
        var request = ++_request;
        // Clears the old evidence and regions before awaiting, so nothing from the previous
        // spectrum shows while the session works.
        _evidence = null;
        ViewModel.ClearRegions();
        SelectorStatus.Text = L("Buscando regiones en el espectro actual…", "Searching regions in the current spectrum…");
        UpdateChoices();
        try
        {
            // The lab-regions flag is passed to the session, which is why ViewChanged reloads when
            // that flag changes.
            var evidence = await _session.GetAsync(ViewModel.IncludeLabRegions);
            // A newer request, an invalidation or a close has happened meanwhile, so this result
            // is dropped without touching the UI.
            if (_closed || request != _request) return;
            if (evidence is null || !_session.IsCurrent(evidence))
            {
                SelectorStatus.Text = L("Cargue el espectro de la rampa activa y pulse Actualizar.", "Load the active ramp spectrum and click Refresh.");
                return;
            }
            _evidence = evidence;
            ViewModel.LoadRegionScan(evidence.Scan, evidence.Spectrum);
            // Produces, for example, "Sample · exp. 2 · 1H · CDCl3 · δ 3.4 ppm". The δ part
            // appears only when a focus exists, and "0.####" trims trailing zeros.
            ContextLabel.Text = $"{evidence.Scan.Identity} · exp. {evidence.Scan.Experiment} · {evidence.Scan.Nucleus} · {evidence.Scan.Solvent}{(ViewModel.RegionFocusPpm is double focus ? " · δ " + focus.ToString("0.####", UiText.Culture) + " ppm" : "")}";
            // A scan error replaces the normal guidance text.
            SelectorStatus.Text = evidence.Scan.Error ?? L("Hipótesis para revisión. Seleccione una alternativa y, si procede, un máximo.", "Hypotheses for review. Select an alternative and, if appropriate, a maximum.");
            UpdateChoices();
        }
        catch (Exception ex)
        {
            // Only the latest live request reports its failure; older ones must not overwrite
            // newer state.
            if (!_closed && request == _request)
            {
                _evidence = null;
                ViewModel.ClearRegions();
                SelectorStatus.Text = ex.Message;
            }
        }
    }

    private async void ViewChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ViewModel.IncludeLabRegions)) await LoadAsync();
        if (e.PropertyName == nameof(ViewModel.SelectedRegion)) UpdateChoices();
        if (e.PropertyName == nameof(ViewModel.RegionObservedPeaks)) RefreshPeakChoices();
    }

    private void RefreshPeakChoices()
    {
        // Returns early when the peak combo box does not exist yet.
        if (ObservedPeakChoice is null) return;
        // The previous choice is remembered by ppm value, not by object, because the list objects
        // are replaced.
        var previous = (ObservedPeakChoice.SelectedItem as RegionPeak)?.ObservedPpm;
        var peaks = _evidence is not null && _session.IsCurrent(_evidence) && _evidence.Scan.Error is null
            ? ViewModel.RegionObservedPeaks : Array.Empty<RegionPeak>();
        _updatingPeakChoices = true;
        try
        {
            ObservedPeakChoice.ItemsSource = peaks;
            // The selection falls back in order: the same ppm as before, else the peak nearest the
            // focus, else the first peak. With focus 2.10 and peaks 1.95, 2.05 and 2.30, the 2.05
            // peak is chosen, because its distance is 0.05.
            ObservedPeakChoice.SelectedItem = peaks.FirstOrDefault(p => p.ObservedPpm == previous) ??
                (ViewModel.RegionFocusPpm is { } focus
                    ? peaks.OrderBy(p => Math.Abs(p.ObservedPpm - focus)).FirstOrDefault()
                    : peaks.FirstOrDefault());
            ObservedPeakChoice.IsEnabled = peaks.Count > 0;
        }
        finally { _updatingPeakChoices = false; }
        // Runs once after the guard is cleared, so the button states reflect the final selection.
        UpdateChoices();
    }

    private void RegionsChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateChoices();

    private void UpdateChoices()
    {
        // Every control state below depends on this flag; stale evidence is treated as no
        // evidence.
        var current = _evidence is not null && _session.IsCurrent(_evidence);
        CandidateCountLabel.Text = L($"{ViewModel.Regions.Count} regiones / hipótesis visibles", $"{ViewModel.Regions.Count} visible regions / hypotheses");
        if (ViewModel.Regions.Count == 0) CandidateCountLabel.Text += L(". Amplíe filtros; no demuestra ausencia.", ". Broaden filters; not proof of absence.");
        EmptyCandidatesPanel.Visibility = current && ViewModel.Regions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list and the empty panel are mutually exclusive. When the evidence is not current,
        // the list stays visible and empty.
        MoleculeList.Visibility = EmptyCandidatesPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        BroadenMoleculesButton.IsEnabled = BrowseRegionDocumentationButton.IsEnabled = current && _evidence!.Scan.Error is null;
        AskRegionAiButton.IsEnabled = current;
        OpenZoneDocumentationButton.IsEnabled = current && _evidence!.Scan.Error is null;
        DocumentationModePanel.Visibility = current && ViewModel.BrowsingRegionDocumentation ? Visibility.Visible : Visibility.Collapsed;
        DocumentationModeLabel.Text = L($"Consulta documental · {ViewModel.Regions.Count} entradas. No son asignaciones de esta muestra.", $"Documentation view · {ViewModel.Regions.Count} entries. Not assignments for this sample.");
        if (current && ViewModel.Regions.Count == 0)
        {
            // Keeps the matches whose padded range contains the focus after the scan's ppm offset
            // is removed. All matches are kept when the near filter is off or there is no focus.
            // With focus 3.40 and offset 0.02, the position is 3.38; a region of 3.30–3.35 with
            // 0.05 padding accepts 3.25–3.40, so it is kept.
            var matches = _evidence!.Scan.Matches.Where(m => !ViewModel.NearRegionOnly || ViewModel.RegionFocusPpm is not { } f ||
                ((f - _evidence.Scan.PpmOffset) >= m.Region.MinPpm - m.Region.SearchPaddingPpm &&
                (f - _evidence.Scan.PpmOffset) <= m.Region.MaxPpm + m.Region.SearchPaddingPpm)).ToArray();
            // The explanation is chosen in order: scan error, then no matching region, then any
            // match not in the two excluded states, then all matches excluded with their solvents
            // listed. If query text is present, only the query message is given.
            EmptyCandidatesReason.Text = _evidence.Scan.Error
                ?? (string.IsNullOrWhiteSpace(ViewModel.RegionQuery) ? matches.Length == 0
                    ? L("La biblioteca consultada no contiene una región documentada para esta posición. No se inventa una asignación.", "The consulted library has no documented region at this position. No assignment is invented.")
                    : !matches.All(m => m.State is "different_solvent" or "documentary_only") ? L("Hay regiones documentadas, pero no cumplen los criterios de detección o los filtros actuales. Revise la señal y las condiciones.", "Documented regions exist but do not meet detection criteria or current filters. Review the signal and conditions.")
                    : L("Las entradas cercanas son sólo documentales o corresponden a otro disolvente: ", "Nearby entries are documentary only or belong to another solvent: ") + string.Join("; ", matches.Select(m => m.Region.Solvent).Distinct()) + L(". No se usan como candidatas de esta muestra.", ". They are not used as candidates for this sample.")
                    : L("No hay resultados con el texto y filtros actuales. Puede limpiar la búsqueda sin cambiar las asignaciones.", "No results with the current text and filters. You can clear the search without changing assignments."));
        }
        // Items reflects the ItemsSource set in RefreshPeakChoices, so this is the number of
        // listed maxima.
        int peakCount = ObservedPeakChoice.Items.Count;
        ObservedPeakStatus.Text = !current ? L("Cargue el espectro para localizar máximos.", "Load a spectrum to locate maxima.") :
            peakCount == 0 ? L("No hay máximos que cumplan el criterio de detección en la ventana mostrada; no demuestra ausencia de señal.", "No maxima meet the detection criterion in the displayed window; this does not establish absence of signal.") :
            L($"{peakCount} máximos observados · puede cambiar el máximo en la lista. Sólo se mueve el cursor; no se identifica ninguna molécula.", $"{peakCount} observed maxima · change the maximum in the list if needed. Only the cursor moves; no molecule is identified.");
        LocateMoleculePeakButton.IsEnabled = current && _evidence!.Scan.Error is null && ObservedPeakChoice.SelectedItem is RegionPeak;
    }

    private void PeakChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips calls made while RefreshPeakChoices is rebuilding the list, and calls made before
        // the button exists.
        if (!_updatingPeakChoices && LocateMoleculePeakButton is not null)
            UpdateChoices();
    }

    private void Invalidated(object? sender, EventArgs e)
    {
        // Increments the counter so any load awaiting the session discards its now-outdated
        // result.
        _request++;
        _evidence = null;
        ViewModel.ClearRegions();
        ContextLabel.Text = string.Empty;
        SelectorStatus.Text = L("El contexto ha cambiado. Pulse Actualizar para consultar el espectro actual.", "Context has changed. Click Refresh to inspect the current spectrum.");
        UpdateChoices();
    }

    private void ValidateTick(object? sender, EventArgs e)
    {
        // Acts only once per stale evidence, because Invalidated sets _evidence to null and later
        // ticks then do nothing.
        if (_evidence is not null && !_session.IsCurrent(_evidence)) Invalidated(sender, e);
    }

    public bool LocateSelectedPeak()
    {
        if (_closed || _evidence is null || !_session.IsCurrent(_evidence) || _evidence.Scan.Error is not null) return false;
        // The peak must belong to the current list; a selection left from an earlier list is
        // refused.
        if (ObservedPeakChoice.SelectedItem is not RegionPeak peak || !ViewModel.RegionObservedPeaks.Contains(peak)) return false;
        // Looks up the exact ppm value in the original X array, so a peak is found only when its
        // ObservedPpm equals an element of OriginalX exactly.
        int index = Array.IndexOf(_evidence.OriginalX, peak.ObservedPpm);
        // A missing sample or a non-finite intensity yields false, and the host cursor is left
        // unchanged.
        if (index < 0 || !double.IsFinite(_evidence.OriginalY[index])) return false;
        _host.SetSpectrumCursor(index, _evidence.OriginalX[index], _evidence.OriginalY[index]);
        return true;
    }

    private void Locate_Click(object sender, RoutedEventArgs e)
    {
        // Closes the window only when the cursor actually moved; otherwise the window stays open
        // with guidance.
        if (LocateSelectedPeak())
        {
            Close();
            return;
        }
        SelectorStatus.Text = L("Seleccione un máximo observado en el espectro actual. No es necesaria una candidata química.", "Select an observed maximum in the current spectrum. A chemical candidate is not required.");
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds the snapshot the secondary advisor reads: full region and peak detail when the
    /// evidence is current, otherwise a fixed notice plus the status text.
    /// </summary>
    public SecondaryAdviceSnapshot? BeatrixContext()
    {
        if (_evidence is not null && _session.IsCurrent(_evidence))
        {
            // A null focus adds nothing to the text, because string.Concat treats null parts as
            // empty.
            string signal = string.Concat(_evidence.Scan.Identity, " · δ ",
                ViewModel.RegionFocusPpm?.ToString("0.####", UiText.Culture),
                " · ", ViewModel.RegionPlotTitle);
            string selected = ViewModel.SelectedRegion is null ? L("No hay candidata seleccionada. Amplíe filtros o consulte documentación; una lista vacía no demuestra ausencia.", "No candidate selected. Broaden filters or browse documentation; an empty list does not prove absence.")
                : ViewModel.SelectedRegion.Observation + ". " + L("Hipótesis, no identificación. Compruebe otras regiones, matriz y solapamientos.", "Hypothesis, not identification. Check other regions, matrix and overlap.");
            return new SecondaryAdviceSnapshot("molecules", signal, selected,
                ViewModel.SelectedRegion?.Detail + "\n" + ViewModel.RegionStatus + "\n" + ViewModel.BrowsingRegionDocumentation + "\n" +
                L("Máximo de navegación (no asignación): ", "Navigation maximum (not assignment): ") + (ObservedPeakChoice.SelectedItem as RegionPeak)?.ObservedPpm.ToString("0.####", UiText.Culture),
                SecondaryAdviceSnapshot.Articles(UiText.Language, "assignment", "identity", "spectrum"), WindowActivity.IsBusy(this));
        }
        return new SecondaryAdviceSnapshot("molecules", L("Selector sin evidencia actual", "Selector without current evidence"),
            L("Cargue el espectro de la rampa activa y pulse Actualizar. No interpreto una selección antigua.", "Load the active ramp spectrum and click Refresh. A stale selection is not interpreted."),
            SelectorStatus.Text, SecondaryAdviceSnapshot.Articles(UiText.Language, "assignment", "spectrum"),
            _host.IsBusy || WindowActivity.IsBusy(this));
    }
}
