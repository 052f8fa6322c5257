/*
 * Code-behind for a window where the user reviews candidate references for a scanned ramp, looks
 * at the spectrum around each candidate and its attenuation data, reviews fit points and confirms
 * a selection. View-model property changes go to RequestDiagnosticRefresh. It raises a generation
 * counter, cancels any running preparation, shows a pending panel and restarts a 150 ms debounce
 * timer. When the timer fires, PrepareDiagnosticAsync runs the inspection on the thread pool and
 * keeps the resulting snapshot only if nothing it depended on has changed. Confirmation hands the
 * scan and selection to the AcceptAsync callback. Closing is refused while the window is busy, and
 * closing detaches every handler the constructor attached.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.App.Infrastructure;
using System.Linq;

namespace PelbeTor.App.Views;

public partial class ReferenceAssistantWindow : Window
{
    /// <summary>
    /// Held as set through PointReviewSettings; both the diagnostic preparation and the point
    /// review throw an InvalidOperationException with a user message when it is null.
    /// </summary>
    private AnalysisSettings _pointReviewSettings;
    /// <summary>
    /// Source for the preparation now running, or null when none is running;
    /// RequestDiagnosticRefresh and the Closed handler cancel through it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _diagnosticCancellation;
    /// <summary>
    /// Merges bursts of property changes into one preparation: every request stops and restarts the
    /// timer, so only a 150 ms quiet period leads to a run.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _diagnosticDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };
    /// <summary>
    /// Raised by every refresh request and on close; a preparation records the value at its start
    /// and drops its result if the value has moved.
    /// </summary>
    private long _diagnosticGeneration;
    /// <summary>
    /// Set once in the Closed handler; handlers, dispatcher callbacks and async continuations that
    /// run later check it and do nothing.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Message of the last failed preparation; DiagnosticMessage shows it in place of the pending
    /// text until the next refresh request clears it.
    /// </summary>
    private string? _diagnosticError;

    public ReferenceAssistantViewModel ViewModel { get; }

    public ReferenceAssistantWindow(ReferenceAssistantViewModel? viewModel = null)
    {
        // InitializeComponent must run first, because RefreshDisplayLanguage writes to named
        // elements such as Heading and CandidatesGrid.
        InitializeComponent();
        ViewModel = viewModel ?? new ReferenceAssistantViewModel();
        DataContext = ViewModel;
        PelbeTor.App.Controls.SecondaryAdvisor.Register(this, BeatrixContext);
        // Called once directly so the texts are set before any LanguageChanged event occurs.
        RefreshDisplayLanguage(null, EventArgs.Empty);
        UiText.LanguageChanged += RefreshDisplayLanguage;
        ViewModel.SelectionChanged += SelectionChanged;
        ViewModel.PropertyChanged += DiagnosticPropertyChanged;
        // The tick stops the timer so it fires once per request; the task is kept in
        // DiagnosticPreparationTask so callers can await the current preparation.
        _diagnosticDebounce.Tick += (_, _) =>
        {
            _diagnosticDebounce.Stop();
            DiagnosticPreparationTask = PrepareDiagnosticAsync();
        };
        // RequestDiagnosticRefresh starts the timer only when IsLoaded is true, so the first
        // preparation is requested here.
        Loaded += (_, _) =>
        {
            SelectionChanged(this, EventArgs.Empty);
            RequestDiagnosticRefresh();
        };
        // Raising the generation and cancelling makes any preparation still running discard its
        // result; removing the handlers means the view model and UiText no longer call into this
        // window.
        Closed += (_, _) =>
        {
            _closed = true;
            _diagnosticGeneration++; _diagnosticDebounce.Stop();
            _diagnosticCancellation?.Cancel();
            ViewModel.SelectionChanged -= SelectionChanged;
            ViewModel.PropertyChanged -= DiagnosticPropertyChanged;
            UiText.LanguageChanged -= RefreshDisplayLanguage;
        };
        Closing += (_, e) =>
        {
            // WindowActivity reports busy during point reading and confirmation, so the window
            // cannot close in the middle of either.
            if (PelbeTor.App.Controls.WindowActivity.IsBusy(this)) e.Cancel = true;
        };
    }

    /// <summary>
    /// The event may arrive off the UI thread; the method then posts itself to the dispatcher and
    /// returns.
    /// </summary>
    private void RefreshDisplayLanguage(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RefreshDisplayLanguage(sender, e)); return;
        }
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiText.Culture.Name);
        Title = "ResinDrareDex · " + T("Referencias internas", "Internal references");
        Heading.Text = T("Asistente de referencias internas", "Internal reference assistant");
        CandidatesTab.Header = T("Candidatas en esta rampa", "Candidates in this ramp");
        CatalogueTab.Header = T("Catálogo y bibliografía", "Catalogue and literature");
        CompatibleCheck.Content = T("Disolvente compatible", "Compatible solvent");
        // Headers are set by column position, so reordering the grid columns in markup changes
        // which column gets which text; only the indexed columns are relabelled.
        CandidatesGrid.Columns[0].Header = T("Posible referencia", "Possible reference");
        CandidatesGrid.Columns[4].Header = T("Revisión", "Review");
        // A new header style is built on every language change, based on the existing
        // DataGridColumnHeader resource but with ContentTemplate cleared, and it is shared by both
        // grids.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
            (Style)FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
        headerStyle.Setters.Add(new Setter(System.Windows.Controls.ContentControl.ContentTemplateProperty, null));
        CandidatesGrid.ColumnHeaderStyle = headerStyle;
        CatalogueGrid.ColumnHeaderStyle = headerStyle;
        CatalogueGrid.Columns[0].Header = T("Referencia", "Reference");
        CatalogueGrid.Columns[1].Header = T("Medio documentado", "Documented medium");
        CatalogueGrid.Columns[4].Header = T("Origen del valor", "Value provenance");
        SpectrumHeading.Text = T("Espectro · entorno de la referencia", "Spectrum · reference neighbourhood");
        DecayHeading.Text = T("Atenuación completa · observaciones firmadas", "Complete attenuation · signed observations");
        SelectionNotice.Text = T("Selección para revisión; aún no aplicada. Ctrl + rueda: ampliar · arrastrar: desplazar.",
            "Selected for review; not yet applied. Ctrl + wheel: zoom · drag: pan.");
        DecayExpandButton.Content = SpectrumExpandButton.Content = T("Ampliar ↗", "Enlarge ↗");
        ResetPlotsButton.Content = T("Restablecer vista de las gráficas", "Reset plot views");
        ReviewFitPointsButton.Content = T("Revisar puntos del ajuste…", "Review fit points…");
        AssignmentHeading.Text = T("Revisar y aplicar la selección", "Review and apply selection");
        CandidatePlot.YAxisTitle = T("Intensidad", "Intensity");
        EvidenceHeading.Text = T("Identidad, condiciones y advertencias", "Identity, conditions and warnings");
        CatalogueNotice.Text = T("— significa que no hay Rh validado en este catálogo, no un radio cero. Los radios efectivos dependen de matriz, temperatura e interacciones. "
            + "Para calibrar un radio use D y viscosidad medidos a la misma T: Rh = kBT / (6πηD). No use diámetros moleculares como Rh.",
            "— means no validated Rh in this catalogue, not zero radius. Effective radii depend on matrix, temperature and interactions. "
            + "Calibrate a radius using D and viscosity at the same T: Rh = kBT / (6πηD). Molecular diameters are not Rh.");
        RadiusLabel.Text = "Rh (Å)";
        CloseButton.Content = T("Cerrar sin aplicar", "Close without applying");
        // The view model refreshes its own texts first; the grid refreshes then re-evaluate cell
        // bindings and RenderDiagnostic redraws the panel in the new language.
        ViewModel.RefreshDisplayLanguage();
        CandidatesGrid.Items.Refresh();
        CatalogueGrid.Items.Refresh();
        RenderDiagnostic();
    }

    /// <summary>
    /// Scrolls the selected row into view and resets the plot at once, but defers choosing the plot
    /// point to ContextIdle priority, after pending layout and binding work.
    /// </summary>
    private void SelectionChanged(object? sender, EventArgs e)
    {
        if (ViewModel.Selected is { } row) CandidatesGrid.ScrollIntoView(row);
        CandidatePlot.ResetView();
        Dispatcher.InvokeAsync(() =>
        {
            if (_closed) return;
            if (ViewModel.Selected is { } c && ViewModel.LocalPpm.Length > 0)
            {
                // The point with the closest ppm wins, the first one on a tie. For example,
                // LocalPpm [1.0, 1.5, 2.0] and candidate Ppm 1.6 give distances 0.6, 0.1 and 0.4,
                // so index 1.
                int best = Enumerable.Range(0, ViewModel.LocalPpm.Length)
                    .MinBy(i => Math.Abs(ViewModel.LocalPpm[i] - c.Ppm));
                CandidatePlot.SelectIndex(best);
            }
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ResetPlots_Click(object sender, RoutedEventArgs e)
    {
        // Reset reuses the selection handler, which resets the zoom and selects the nearest point
        // again.
        SelectionChanged(sender, e);
    }

    private void SpectrumExpand_Click(object sender, RoutedEventArgs e)
    {
        CreateExpandedPlot(false).ShowDialog();
    }

    private void DecayExpand_Click(object sender, RoutedEventArgs e)
    {
        CreateExpandedPlot(true).ShowDialog();
    }

    private void DiagnosticPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_closed) return;
        // These four properties change the data behind the diagnostic, so a new preparation is
        // requested. The two below only change text, so the current snapshot is redrawn. Other
        // properties are ignored.
        if (e.PropertyName is nameof(ReferenceAssistantViewModel.Selected)
            or nameof(ReferenceAssistantViewModel.Scan)
            or nameof(ReferenceAssistantViewModel.SharedWindow)
            or nameof(ReferenceAssistantViewModel.HalfWidthPpm))
            RequestDiagnosticRefresh();
        else if (e.PropertyName is nameof(ReferenceAssistantViewModel.PreviousRampHint)
            or nameof(ReferenceAssistantViewModel.DiagnosticProtocolNotice))
            RenderDiagnostic();
    }
    /// <summary>
    /// Clears any earlier result at once, so the panel shows pending text straight away. A new run
    /// is scheduled only when the window is loaded and both a scan and a candidate are present;
    /// otherwise the pending text stays.
    /// </summary>
    private void RequestDiagnosticRefresh()
    {
        if (_closed) return;
        _diagnosticGeneration++;
        _diagnosticDebounce.Stop();
        _diagnosticCancellation?.Cancel();
        _diagnosticCancellation = null;
        DiagnosticSnapshot = null;
        _diagnosticError = null;
        RenderDiagnostic();
        if (IsLoaded && ViewModel.Scan is not null && ViewModel.Selected is not null)
            _diagnosticDebounce.Start();
    }

    /// <summary>
    /// A snapshot present gives the full chart; without one the panel shows the candidate labels
    /// with DiagnosticMessage.
    /// </summary>
    private void RenderDiagnostic()
    {
        if (_closed) return;
        if (DiagnosticSnapshot is { } snapshot)
            SignedDiagnosticPanel.SetData(snapshot, ViewModel.SelectedCandidateLabel,
                ViewModel.SuggestedCandidateLabel, ViewModel.PreviousRampHint, ViewModel.DiagnosticProtocolNotice);
        else
            SignedDiagnosticPanel.SetPending(ViewModel.SelectedCandidateLabel,
                ViewModel.SuggestedCandidateLabel, DiagnosticMessage, ViewModel.PreviousRampHint);
    }

    /// <summary>
    /// Setting it after load requests a new diagnostic; a value set before load is used by the
    /// request made in the Loaded handler.
    /// </summary>
    public AnalysisSettings? PointReviewSettings
    {
        get => _pointReviewSettings;
        set
        {
            _pointReviewSettings = value!;
            if (IsLoaded) RequestDiagnosticRefresh();
        }
    }

    public ReferenceDiagnosticSnapshot? DiagnosticSnapshot { get; private set; }
    /// <summary>
    /// Starts as a completed task, so awaiting it before the first timer tick returns at once.
    /// </summary>
    public Task DiagnosticPreparationTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Precedence is error, then no selection, then the reading notice.
    /// </summary>
    private string DiagnosticMessage
    {
        get
        {
            if (_diagnosticError is not null)
                return ReferenceText.Pick("No se pudo preparar esta serie original: ",
                    "This original series could not be prepared: ") + _diagnosticError;
            return ViewModel.Selected is null
                ? ReferenceText.Pick("Seleccione una candidata para ver todas sus adquisiciones originales.",
                    "Select a candidate to view all its original acquisitions.")
                : ReferenceText.Pick("Leyendo todas las observaciones originales; sin ajustar ni aplicar calibración…",
                    "Reading all original observations; no fit or calibration is being applied…");
        }
    }

    /// <summary>
    /// Scan, candidate, SharedWindow and generation are read before any await so that Current can
    /// later compare them with the live values.
    /// </summary>
    private async Task PrepareDiagnosticAsync()
    {
        long generation = _diagnosticGeneration;
        var scan = ViewModel.Scan;
        var candidate = ViewModel.Selected;
        bool sharedWindow = ViewModel.SharedWindow;
        if (_closed || scan is null || candidate is null) return;
        // Each run has its own source, published in the field so that a newer request can cancel
        // it, and disposed when the method ends.
        using var cancellation = new System.Threading.CancellationTokenSource();
        try
        {
            _diagnosticCancellation = cancellation;
            // Missing settings throw here inside the try, so the general catch turns the message
            // into the panel's error text.
            var settings = AnalysisRunner.Clone(PointReviewSettings
                ?? throw new InvalidOperationException(ReferenceText.Pick(
                    "No se dispone de la configuración instrumental. Abra este asistente desde el proyecto activo.",
                    "Instrumental settings are unavailable. Open this assistant from the active project.")));
            var sample = AnalysisRunner.Clone(scan.Sample);
            var specification = ViewModel.DiagnosticWindowSpecification();
            // The token goes both to Inspect and to Task.Run, so a cancel before the work starts
            // also ends the run.
            var review = await Task.Run(() => ReferencePointReviewPreparation.Inspect(
                sample, settings, specification, cancellation.Token), cancellation.Token);
            // The continuation resumes on the UI thread; a stale result is dropped without
            // touching the panel.
            if (!Current()) return;
            DiagnosticSnapshot = ReferenceDiagnosticSnapshot.FromWindow(review);
            _diagnosticError = null;
            RenderDiagnostic();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Newer controls superseded this snapshot.
        }
        catch (Exception caught)
        {
            // Also reached by an OperationCanceledException that this run's own source did not
            // request; like other failures it is shown only if the run is still current.
            if (!Current()) return;
            DiagnosticSnapshot = null;
            _diagnosticError = caught.Message;
            RenderDiagnostic();
        }
        finally
        {
            // A newer run may already have replaced the field; only this run's own source is
            // cleared.
            if (ReferenceEquals(_diagnosticCancellation, cancellation)) _diagnosticCancellation = null;
        }

        // All six conditions must hold. For example, toggling SharedWindow while Inspect runs
        // makes the last comparison false, and the finished review is discarded.
        bool Current() => !_closed
            && !cancellation.IsCancellationRequested
            && generation == _diagnosticGeneration
            && ReferenceEquals(scan, ViewModel.Scan)
            && ReferenceEquals(candidate, ViewModel.Selected)
            && sharedWindow == ViewModel.SharedWindow;
    }

    /// <summary>
    /// async void, so every failure is caught and shown in Status; the busy check stops a second
    /// click from starting another review.
    /// </summary>
    private async void ReviewFitPoints_Click(object sender, RoutedEventArgs e)
    {
        if (PelbeTor.App.Controls.WindowActivity.IsBusy(this)) return;
        try
        {
            var settings = AnalysisRunner.Clone(PointReviewSettings
                ?? throw new InvalidOperationException(ReferenceText.Pick(
                    "No se dispone de la configuración instrumental de esta rampa. Abra el asistente desde el proyecto activo.",
                    "This ramp's instrumental settings are unavailable. Open the assistant from the active project.")));
            var scan = ViewModel.Scan ?? throw new InvalidOperationException("Reference ramp is unavailable.");
            var candidate = ViewModel.Selected ?? throw new InvalidOperationException("Select a reference candidate.");
            var specification = ViewModel.PointReviewSpecification();
            var sample = AnalysisRunner.Clone(scan.Sample);
            ReferenceAttenuationReviewData review;
            // The busy scope covers only the reading of points; it is disposed before the dialog
            // opens, so the dialog itself does not count as busy.
            using (PelbeTor.App.Controls.WindowActivity.Begin(this,
                "Leyendo los puntos originales de esta rampa…", "Reading this ramp's original points…"))
                review = await Task.Run(() => ReferencePointReviewPreparation.Inspect(
                    sample, settings, specification));
            var dialog = new ReferencePointReviewWindow(this,
                ViewModel.ReviewTarget, review, ViewModel.ManualPointSelection);
            // The result is applied only when the dialog returns true and holds a Decision.
            bool? accepted = dialog.ShowDialog();
            if (accepted != true || dialog.Decision is null) return;
            // A decision made for an earlier ramp or candidate is refused with a message instead
            // of being applied to the current one.
            if (!ReferenceEquals(ViewModel.Scan, scan) || !ReferenceEquals(ViewModel.Selected, candidate))
                throw new InvalidOperationException(ReferenceText.Pick("La rampa o candidata ha cambiado. Revise los puntos de nuevo.",
                    "The ramp or candidate changed. Review the points again."));
            // The with-expression builds a new spec that keeps the reviewed values and replaces
            // only ManualSelection.
            ViewModel.SetManualPointSelection(review.Spec with { ManualSelection = dialog.Decision });
        }
        catch (Exception caught)
        {
            PelbeTor.App.Infrastructure.AppErrorReporter.Write(caught, "Reference point review preparation", false);
            ViewModel.Status = caught.Message;
        }
    }

    /// <summary>
    /// The attenuation view goes to CreateExpandedDiagnostic. The spectrum view copies the plot's
    /// arrays with ToArray into a new plot, and the caller shows the returned window modally.
    /// </summary>
    internal Window CreateExpandedPlot(bool attenuation)
    {
        if (attenuation) return CreateExpandedDiagnostic();
        var source = CandidatePlot;
        var plot = new PelbeTor.App.Controls.ScientificPlot
        {
            XValues = source.XValues.ToArray(),
            YValues = source.YValues.ToArray(),
            XAxisTitle = source.XAxisTitle,
            YAxisTitle = source.YAxisTitle,
            InvertXAxis = source.InvertXAxis,
            ShowPrimaryPoints = source.ShowPrimaryPoints,
            MinHeight = 260,
            Margin = new Thickness(0, 14, 0, 12)
        };
        // Nearest point by ppm as in SelectionChanged, or -1 when there is no selection or the
        // plot has no points.
        int selectedIndex = !attenuation && ViewModel.Selected is { } selected && plot.XValues.Length > 0
            ? Enumerable.Range(0, plot.XValues.Length).MinBy(i => Math.Abs(plot.XValues[i] - selected.Ppm))
            : -1;
        plot.SelectIndex(selectedIndex);

        var expanded = new Window
        {
            Owner = this,
            Width = 1160,
            Height = 760,
            MinWidth = 760,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "ResinDrareDex · " + (attenuation
                ? T("Atenuación diagnóstica", "Diagnostic attenuation")
                : T("Espectro de la referencia", "Reference spectrum"))
        };
        var root = new Grid { Margin = new Thickness(22) };
        // Three rows: the heading sized to content, the plot filling the remaining height, and the
        // buttons sized to content.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock
        {
            Text = ViewModel.ReviewTarget,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        heading.Children.Add(new TextBlock
        {
            Text = attenuation
                ? T("Puntos ln(I/I₀) observados. Diagnóstico, no ajuste final ni confirmación de identidad.", "Observed ln(I/I₀) points. Diagnostic only, not the final fit or identity confirmation.")
                : T("Espectro adquirido · intensidad firmada · rueda para ampliar; arrastre para desplazar.", "Acquired spectrum · signed intensity · wheel to zoom; drag to pan."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        root.Children.Add(heading);
        Grid.SetRow(plot, 1);
        root.Children.Add(plot);
        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var reset = new Button { Content = T("Restablecer vista", "Reset view"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 10, 0) };
        // Resetting restores the zoom and selects again the index worked out when the window was
        // built.
        reset.Click += (_, _) => { plot.ResetView(); plot.SelectIndex(selectedIndex); };
        // IsCancel lets Esc close the window.
        var close = new Button { Content = T("Cerrar", "Close"), Padding = new Thickness(16, 8, 16, 8), IsCancel = true };
        close.Click += (_, _) => expanded.Close();
        controls.Children.Add(reset);
        controls.Children.Add(close);
        Grid.SetRow(controls, 2);
        root.Children.Add(controls);
        expanded.Content = root;
        return expanded;
    }

    /// <summary>
    /// The chart shows the snapshot, or the pending message, as it stands when the window is built.
    /// </summary>
    private Window CreateExpandedDiagnostic()
    {
        var chart = new ReferenceDiagnosticPanel { Margin = new Thickness(16), MinHeight = 350 };
        if (DiagnosticSnapshot is { } snapshot)
            chart.SetData(snapshot, ViewModel.SelectedCandidateLabel,
                ViewModel.SuggestedCandidateLabel, ViewModel.PreviousRampHint,
                ViewModel.DiagnosticProtocolNotice);
        else
            chart.SetPending(ViewModel.SelectedCandidateLabel,
                ViewModel.SuggestedCandidateLabel, DiagnosticMessage,
                ViewModel.PreviousRampHint);
        var expanded = new Window
        {
            Owner = this,
            Width = 1160,
            Height = 760,
            MinWidth = 760,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "ResinDrareDex · " + T("Atenuación original completa · sin ajuste", "Complete original attenuation · no fit")
        };
        // A resource reference, so the background follows later changes to the CanvasBrush
        // resource.
        expanded.SetResourceReference(BackgroundProperty, "CanvasBrush");
        var root = new DockPanel { Margin = new Thickness(10) };
        var close = new Button
        {
            Content = T("Cerrar", "Close"),
            IsCancel = true,
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        close.Click += (_, _) => expanded.Close();
        // The button is docked first; as the last child, the ScrollViewer then fills the space
        // that remains.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer
        {
            Content = chart,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        expanded.Content = root;
        return expanded;
    }
    /// <summary>
    /// The window closes only after ConfirmAsync and AcceptAsync both succeed. Any failure,
    /// including a missing AcceptAsync, leaves it open with the message in Status.
    /// </summary>
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (PelbeTor.App.Controls.WindowActivity.IsBusy(this)) return;
        try
        {
            if (AcceptAsync is null) throw new InvalidOperationException("No destination configured.");
            using (PelbeTor.App.Controls.WindowActivity.Begin(
                this, "Aplicando referencias y revisando rampas",
                "Applying standards and reviewing ramps"))
            {
                var selection = await ViewModel.ConfirmAsync();
                // The scan is read after ConfirmAsync completes and is passed on together with the
                // selection.
                await AcceptAsync(ViewModel.Scan, selection);
            }
            Close();
        }
        catch (Exception exception)
        {
            PelbeTor.App.Infrastructure.AppErrorReporter.Write(exception, "Reference assistant assignment", false);
            ViewModel.Status = exception.Message;
        }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Set by whoever opens the window; without it confirmation reports that no destination is
    /// configured.
    /// </summary>
    public Func<ReferenceScan, ReferenceSelection, Task>? AcceptAsync { get; set; }
    private void Source_Navigate(object sender, RequestNavigateEventArgs e)
    {
        // Only https links are opened in the shell. Any other scheme, and a source that is plain
        // text (a relative Uri, whose Scheme would throw), is marked handled and ignored, so the
        // Hyperlink never navigates itself.
        if (e.Uri.IsAbsoluteUri && e.Uri.Scheme == Uri.UriSchemeHttps)
        {
            // UseShellExecute is needed so the URL opens in the default handler rather than being
            // started as an executable; a failure is shown in Status.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { ViewModel.Status = ex.Message; }
        }
        e.Handled = true;
    }
    /// <summary>
    /// Passed to SecondaryAdvisor in the constructor. The situation text depends on state in order:
    /// a tab other than 0 gives catalogue text; then a missing scan, then CanConfirm, then the
    /// not-yet-applicable text.
    /// </summary>
    public SecondaryAdviceSnapshot BeatrixContext()
    {
        string view = ViewModel.Context + " · " + ViewModel.ReviewTarget;
        string situation = ViewModel.TabIndex != 0
            ? ReferenceText.Pick("Consulta documental: ", "Documentation view: ") + (ViewModel.CatalogueEntry?.Name ?? string.Empty)
              + ". " + ReferenceText.Pick("Una entrada del catálogo no demuestra presencia ni valida un radio en esta muestra.",
                "A catalogue entry proves neither presence nor radius validity in this sample.")
            : ViewModel.Scan is null
            ? ReferenceText.Pick("Cargue un espectro y busque referencias para revisar candidatas. El catálogo no demuestra presencia en la muestra; TTMS no es obligatorio.",
                "Load a spectrum and search standards to review candidates. The catalogue does not prove presence in the sample; TTMS is not mandatory.")
            : ViewModel.CanConfirm
            ? ReferenceText.Pick("La selección permite solicitar su uso, pero coincidencia no demuestra identidad. Confirme fuente, matriz, radio y alcance.",
                "The selection permits requesting use, but a match does not prove identity. Confirm source, matrix, radius and scope.")
            : ReferenceText.Pick("Referencia todavía no aplicable. Revise la candidata, radio, identidad y confirmación; TTMS no es obligatorio.",
                "Standard not yet applicable. Review candidate, radius, identity and confirmation; TTMS is not mandatory.");
        // On tab 0 several view-model fields are joined by newlines; otherwise CatalogueDetails is
        // used. The tab index is appended in both cases.
        string selectedData = (ViewModel.TabIndex == 0
            ? ViewModel.Details + "\n" + ViewModel.ScopeHint + "\n" + ViewModel.Status
              + "\n" + ViewModel.Radius + "\n" + ViewModel.Acknowledged + "\nPrimary: " + ViewModel.UseAsPrimary
            : ViewModel.CatalogueDetails) + "\nTab: " + ViewModel.TabIndex;
        return new SecondaryAdviceSnapshot("references", view, situation, selectedData,
            SecondaryAdviceSnapshot.Articles(UiText.Language, "identity", "limited", "normalization"),
            PelbeTor.App.Controls.WindowActivity.IsBusy(this), false);
    }

    /// <summary>
    /// Forwards to ReferenceText.Pick with the Spanish text first and the English text second.
    /// </summary>
    private static string T(string es, string en) => ReferenceText.Pick(es, en);
}
