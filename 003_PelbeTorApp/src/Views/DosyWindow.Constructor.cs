/*
 * Builds the DOSY/MwOSY map window entirely in code. The constructor first creates the control
 * fields. It then lays out a top action bar, a scrollable 335-pixel settings column and a plot
 * card that fills the rest, and finally hooks change events to the window's recalculation, redraw
 * and status methods. Settings text boxes are reached through the _fields dictionary by key, so a
 * handler can only look up a key after that field has been created. Visual edits are coalesced
 * through the one-shot _redraw timer. Edits to tuning, support and concentration inputs clear
 * previews, reset the noise confirmation or invalidate the current view. Popup brushes are copied
 * from the current theme into window resources at construction and again after each dark/light
 * switch.
 */
using PelbeTor.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    private Button _fitProjection = new();
    private Button _openProjection = new();

    /// <summary>
    /// The width is bounded on both sides so long band labels neither collapse the chooser nor push
    /// the rest of its row off screen.
    /// </summary>
    private ComboBox _bandChoice = new()
    {
        MinWidth=225,MaxWidth=340,Margin=new Thickness(0,0,8,8)
    };

    private Expander _bandInspector = new()
    { Margin = new Thickness(8, 0, 8, 4) };

    private ListBox _bandPeaks = new()
    { MinWidth = 160, MaxWidth = 235 };

    private StackPanel _bandHypotheses = new();

    private TextBlock _projectionNote = new()
    {
        TextWrapping=TextWrapping.Wrap,
        Margin=new Thickness(0,4,0,6),
        Foreground=Brushes.DarkSlateGray
    };

    /// <summary>
    /// Starts collapsed, so it takes no layout space until its Visibility is changed. Its Name is
    /// set here but is not registered in the window's name scope at this point.
    /// </summary>
    private TextBlock _fieldReviewNotice = new()
    {
        Name="GaussianFieldReviewNotice",
        TextWrapping=TextWrapping.Wrap,
        FontSize=11,
        Margin=new Thickness(10,3,10,5),
        Visibility=Visibility.Collapsed
    };

    private TextBlock _bandDetail = new()
    {
        TextWrapping=TextWrapping.Wrap,
        Margin=new Thickness(6)
    };

    /// <summary>
    /// Plots residuals against log₁₀ Q, with each residual scaled by the maximum, so a value of 1
    /// means a residual as large as that maximum.
    /// </summary>
    private ScientificPlot _projectionResidual = new()
    {
        Height=150,
        XAxisTitle="log₁₀ Q",
        YAxisTitle="residual / max"
    };
    /// <summary>
    /// The null-forgiving initializer relies on the constructor assigning the settings scroll
    /// viewer before anything reads this field.
    /// </summary>
    private ScrollViewer headerScroll=null!;

    private string _bandAdviceText = "";

    /// <summary>
    /// Starts as an empty array rather than null, so code can enumerate it before any band
    /// documents exist.
    /// </summary>
    private AssistantDocument[] _bandDocuments =
        System.Array.Empty<AssistantDocument>();
    /// <summary>
    /// Nullable, unlike the document array above, so readers have to test for null before using the
    /// presented bands.
    /// </summary>
    private List<DosyPresentedBand>? _presentedBands;
    private int _selectedBand;

    private Button _calculateRamps=new();
    /// <summary>
    /// Checked by default, so reference handling starts separated unless the user clears the box.
    /// </summary>
    private CheckBox _separateReferences=new(){IsChecked=true};
    private Button _referenceReview=new();
    private Button _referenceReprocess=new();
    private Button _referenceDosy=new();
    private TextBlock _referenceNote=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkSlateGray,MaxWidth=740};
    private Expander _referenceDetails=new(){Margin=new Thickness(0,0,0,4)};
    private StackPanel _referencePanel=new(){Margin=new Thickness(8,0,8,4)};
    /// <summary>
    /// The report-preparation panel starts collapsed with an indeterminate progress bar. It is
    /// added under the action bar through BuildMwosyReportPreparationPanel.
    /// </summary>
    private Border _mwosyReportPreparationPanel=new(){Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,4,0,8),Visibility=Visibility.Collapsed};
    private TextBlock _mwosyReportPreparationText=new(){TextWrapping=TextWrapping.Wrap,FontSize=12,VerticalAlignment=VerticalAlignment.Center};
    private ProgressBar _mwosyReportPreparationProgress=new(){IsIndeterminate=true,Height=5,Margin=new Thickness(0,6,0,0)};
    private Button _mwosyReportPreparationCancel=new(){Margin=new Thickness(12,0,0,0),MinWidth=100,VerticalAlignment=VerticalAlignment.Center};
    private Expander _mwosyReportPreparationDetails=new(){IsExpanded=false,Margin=new Thickness(0,4,0,0)};
    private TextBlock _mwosyReportPreparationDetailsText=new(){TextWrapping=TextWrapping.Wrap,FontSize=11};
    /// <summary>
    /// The preparation state starts as "idle", while the error and cleanup-warning texts below
    /// start empty.
    /// </summary>
    private string _mwosyReportPreparationState="idle";
    private string _mwosyReportPreparationError="";
    private string _mwosyReportCleanupWarning="";

    /// <summary>
    /// The reference-attenuation and BIN-report popups (DosyWindow.RampJobAndPopups.cs) take their brushes
    /// from these keys of this window's resources; each stands for the ResinTheme brush beside it.
    /// </summary>
    private static readonly (string Key, string Theme)[] PopupBrushes =
    [
        ("Window", "CanvasBrush"), ("ControlBackground", "FieldBrush"), ("Foreground", "InkBrush"),
        ("ControlBorder", "LineBrush"), ("Surface", "SurfaceBrush"), ("Divider", "GridBrush")
    ];

    /// <summary>
    /// Copies each theme brush in PopupBrushes into this window's resources under its popup key.
    /// Rerunning it simply overwrites the same keys, so it can be called at construction and again
    /// after every theme switch. The Brush cast throws if a theme key holds something other than a
    /// Brush.
    /// </summary>
    private void DeclarePopupResources()
    {
        // FindResource reads the current theme (the window's own palette once ResinTheme has
        // themed it, the application's before), and throws rather than leave a popup without ink.
        foreach (var (key, theme) in PopupBrushes) Resources[key] = (Brush)FindResource(theme);
        // The button style refers to the theme dynamically, so it follows a later theme switch
        // by itself.
        Resources["Button"] = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("FieldBrush")),
                new Setter(ForegroundProperty, new DynamicResourceExtension("InkBrush")),
                new Setter(BorderBrushProperty, new DynamicResourceExtension("LineBrush"))
            }
        };
    }

    /// <summary>
    /// Runs for every dependency property change on the window, but only the dark-mode flag
    /// schedules a brush refresh.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        // The base call comes first so ordinary property-change handling still happens before the
        // theme check.
        base.OnPropertyChanged(e);
        // ResinTheme sets this flag before it writes the new palette into the window, so the
        // brushes are read again once it has finished; a popup opened after a theme switch
        // then matches the new theme.
        if (e.Property == ScientificWorkflowTheme.IsDarkProperty)
            Dispatcher.InvokeAsync(DeclarePopupResources);
    }

    /// <summary>
    /// Everything is built in order. Fields are assigned first because the build helpers and
    /// handlers below use them, the name scope is set before any RegisterName call, and event
    /// handlers are attached only after initial selections are made.
    /// </summary>
    public DosyWindow(MainViewModel vm)
    {
        // Only the name is set here; this checkbox is placed in the layout later by
        // AddDosySupport.
        _autoDosySupport=new CheckBox{Name="DosyAutoMeasuredSupport"};
        _previewDosySupport=new Button();
        _adoptShownRecipe=new Button{Visibility=Visibility.Collapsed};
        _dosySupportScope=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,4)
    };
    _dosySupportPreview=new TextBlock{Name="PendingSupportProposal",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,6)
    };
    _dosySavedSupport=new TextBlock{Name="SavedMapSupportReceipt",TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed,Margin=new Thickness(0,2,0,6)
    };
    // Starts empty, so there is no support-preview identity before any preview has been made.
    _dosySupportPreviewIdentity="";
    _gridParameters=new Button();
        _neuralReview=new Button();
        _reviewAttenuations=new Button();
        _reprocessAttenuations=new Button();
        _limitedMethod=new ComboBox();
        _attenuationNoise=new ComboBox();
        _attenuationSettings=new Expander();
        _attenuationNote=new TextBlock
        {
            TextWrapping=TextWrapping.Wrap,
            FontSize=11,
            Margin=new Thickness(0,0,0,5),Foreground=Brushes.DarkSlateGray
        };
        _inspectProjectionComponents=new Button();
        _openComponentAnalysis=new Button();
        _source = new ComboBox();
        _algorithm = new ComboBox();_mode = new ComboBox();
        _quality = new ComboBox();_engine = new ComboBox();
        // Spacing choices are the plain strings "log" and "linear", with index 0 (log)
        // preselected.
        _trainSpacing = new ComboBox { ItemsSource = new[] { "log", "linear" }, SelectedIndex = 0,
                                      Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        // The batched-NNLS option starts on, L-curve selection starts off, and the σ review
        // confirmation starts unconfirmed.
        _fast = new CheckBox { IsChecked = true };_lcurve = new CheckBox();_noiseConfirmed = new CheckBox();
        // Checked by default, matching the "On" behaviour described in the hint text added under
        // it.
        _supportPreflight = new CheckBox{IsChecked=true};
        _advanced = new Expander();_tuningStatus = new TextBlock { TextWrapping = TextWrapping.Wrap,
                                                  Foreground = Brushes.SlateGray,
                                                  Margin = new Thickness(0, 4, 0, 8) };
        // Starts empty, and so does the configured algorithm name on the next line.
        _standardFields=new Dictionary<string,string>();
        _configuredAlgorithm="";
        _mfProtocol=new ComboBox();_mfAutoRank = new CheckBox { IsChecked = true };
        _mfAutoPenalty = new CheckBox { IsChecked = true };
        _methodNote = new TextBlock { TextWrapping = TextWrapping.Wrap,Foreground = Brushes.SlateGray };
        _cursor = new TextBlock
        {
            Foreground = Brushes.DarkSlateGray,
            Margin = new Thickness(4)
        };

        // One-shot debounce. Each change stops and restarts the timer, and its Tick stops it
        // before calling Replot. Three threshold moves 50 ms apart therefore cause a single Replot
        // about 180 ms after the last move.
        _redraw = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };_concentration = new ComboBox();_concentrationLaw = new ComboBox();
        _corrected = new CheckBox { IsChecked = true };
        _molecularNote = new TextBlock
        {TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkSlateGray,Margin=new Thickness(0,5,0,3)
        };
        _calibrationNote = new TextBlock
        {TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkSlateGray,Margin=new Thickness(0,6,0,8)
        };
        _comparisonNote = new TextBlock
        {TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkGoldenrod,Margin=new Thickness(0,4,0,6)
        };
        _recalculateMethod=new Button();_concentrationParameters=new Expander();
        _viewSettings = new AnalysisSettings();
        _fields=new Dictionary<string,TextBox>();
        _identity=new TextBlock{TextWrapping=TextWrapping.Wrap};
        _status=new(){TextWrapping=TextWrapping.Wrap};
        _details=new(){TextWrapping=TextWrapping.Wrap};
        _settings=new();
        _calculate=new();
        _export=new Button();_exportPng=new Button();
        _open=new Button();
        _addToReport=new Button();
        _fitField=new Button();_openField=new Button();_fieldView=new ComboBox();
        _fieldAdvanced=new Expander();_autoField=new CheckBox{IsChecked=true};
        _fieldNote=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkSlateGray,Margin=new Thickness(0,0,0,6),
            FontSize=11};
        // The visual threshold starts at 0.02. It feeds VisualThresholdControl and only affects
        // visibility and framing.
        _threshold=new Slider{Value=.02};
        Plot = new DosyMapPlot();
        // Ordinal comparison, so translation keys match exactly, case-sensitive and
        // culture-independent.
        _displayTranslations=new(StringComparer.Ordinal);
        _localSignals=new LocalSignalAnalysis();
        _mfV22Editor=new TrainMfV22Editor();
        _mfV22Snapshot=new DosyOptions();
        // Seeds the last MF protocol id before InitializeMfProtocols runs, so protocol-change
        // handling starts from "signed-v2".
        _lastMfProtocolId="signed-v2";
        // Must come before the first RegisterName call, because the registered names are stored in
        // this window's own scope.
        NameScope.SetNameScope(this,new NameScope());
        _vm = vm;
        Title = "ResinDrareDex · DOSY/MwOSY";
        // The minimum size keeps the 335-pixel settings column plus the plot card usable.
        Width = 1390; Height = 920;MinWidth = 940; MinHeight = 680;
        Background = new SolidColorBrush(Color.FromRgb(242, 247, 250));
        // Called before any content exists. The window has not been themed yet, so FindResource
        // resolves the brushes from the application's resources.
        DeclarePopupResources();
        // Children are docked in order: the header at the top and the cursor text at the bottom,
        // with the body added last so that, as the DockPanel's last child, it fills the remaining
        // space.
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var header = new StackPanel();DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var titleDock=new DockPanel{Margin=new Thickness(0,0,0,8)};
        header.Children.Add(titleDock);
        // The threshold control is docked right before the title is added, so the title text takes
        // whatever width is left on the left side.
        _visualThreshold=new VisualThresholdControl(_threshold){Width=520,HorizontalAlignment=HorizontalAlignment.Right};
        DockPanel.SetDock(_visualThreshold,Dock.Right);
        titleDock.Children.Add(_visualThreshold);
        _threshold.Name="DosyVisualThreshold";
        // Registering the slider by name lets it be found by name through the window's name scope.
        RegisterName(_threshold.Name,_threshold);
        _threshold.ToolTip=T("Sólo cambia la visibilidad y el encuadre. No recorta la proyección ni sus estadísticas.",
            "Only changes visibility and framing. Does not crop the projection or its statistics.");
        titleDock.Children.Add(new TextBlock { Text = "DOSY / MwOSY", FontSize = 25, FontWeight = FontWeights.SemiBold });

        var bar = new WrapPanel();header.Children.Add(bar);
        // The preparation panel sits directly under the action bar and stays collapsed until its
        // visibility changes.
        header.Children.Add(BuildMwosyReportPreparationPanel());

        // The body has three columns: a fixed 335-pixel settings column, a 12-pixel gap and a star
        // column for the plot card. The scroll viewer stays in column 0 by default.
        var body=new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(335)});
        body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});
        body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var headerStack=new StackPanel{Margin=new Thickness(10,8,10,8)};
        // Horizontal scrolling is disabled, so the settings width is fixed and the wrap panels
        // inside break rows instead of scrolling sideways.
        headerScroll = new ScrollViewer{Content=headerStack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Background=Brushes.White};
        body.Children.Add(headerScroll);
        _toggle = new Button();
        // Marks the parameter column as not toggled by hand yet. OnSizeChanged is attached right
        // after the toggle button.
        _parametersManuallyToggled=false;
        AddButton(bar,_toggle,T("Parámetros ◀","Parameters ◀"),ToggleParametersAsync,"ToggleDosyParameters",false);
        SizeChanged += OnSizeChanged;

        _source.Items.Add(T("Rampa que estoy editando","Currently edited ramp"));
        // The second source entry exists only when a displayed source exists.
        if(vm.DosyHasDisplayedSource)
            _source.Items.Add(T("Adquisición de los resultados mostrados","Displayed results acquisition"));
        // Index 1 is chosen only when both flags hold. Because the entry above was added under the
        // same DosyHasDisplayedSource condition, the selection never points past the list.
        _source.SelectedIndex=vm.HasControlMolecularResult&&vm.DosyHasDisplayedSource?1:0;
        _source.MinWidth=250;
        _source.Margin=new Thickness(0,0,10,8);bar.Children.Add(_source);
        AddButton(bar,_calculate,T("Calcular mapa","Calculate map"),async()=>await CalculateAsync(),"CalculateDosy",true);
        AddRampAverageAction(bar);
        AddButton(bar,_exportPng,T("PNG alta resolución…","High-resolution PNG…"),ExportPlotPngAsync,"ExportDosyPng");
        // PNG export starts disabled. The concentration-field handler below also turns it off
        // again when the view stops being valid.
        _exportPng.IsEnabled=false;
        _exportPng.ToolTip=T("Guarda sólo la vista actual: tamaño y DPI configurables. No recalcula ni cambia datos, ejes, calibración o tema.",
            "Saves only the current view: configurable size and DPI. No recalculation or change to data, axes, calibration or theme.");
        var files=new StackPanel{Width=245,Margin=new Thickness(6)};
        // The filter accepts only files named dosy_map.json. A cancelled dialog, whether it
        // returns false or null, loads nothing.
        AddButton(files,_open,T("Abrir mapa guardado","Open saved map"),async()=>
        {
            var d=new Microsoft.Win32.OpenFileDialog{Filter="DOSY map|dosy_map.json"};
            if(d.ShowDialog(this) is true)await LoadMapAsync(d.FileName);
        },"OpenDosy");
        AddButton(files,_export,T("Exportar figura y datos","Export figure and data"),ExportAsync,"ExportDosy");
        // File export starts disabled, like the PNG export above.
        _export.IsEnabled=false;
        AddButton(bar,_addToReport,T("Añadir MwOSY al informe","Add MwOSY to report"),AddMwosyToReportAsync,"AddMwosyToReport");
        // Adding to the report starts disabled.
        _addToReport.IsEnabled=false;
        _addToReport.ToolTip=T("Vincula una figura ES/EN en alta resolución a los informes de la rampa calculada. No recalcula ni modifica resultados. Seleccione una escala MwOSY.",
            "Links a high-resolution ES/EN figure to the calculated ramp's reports. Does not recalculate or modify results. Select a MwOSY scale.");
        // The open and export buttons live in a collapsed "Files" expander on the action bar
        // rather than directly on it.
        bar.Children.Add(new Expander{
            Header=T("Archivos","Files"),Content=files,IsExpanded=false,Margin=new Thickness(0,6,12,8)});

        headerStack.Children.Add(_identity);_identity.Margin=new Thickness(0,0,0,7);
        headerStack.Children.Add(new TextBlock{Text=T("MOTOR DE CÁLCULO","COMPUTATION ENGINE"),FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,4)});
        _engine.Items.Add(T("C# nativo · sin MATLAB / Python","Native C# · no MATLAB / Python"));
        _engine.Items.Add(T("Referencia · MATLAB / Python","Reference · MATLAB / Python"));
        // The native C# engine (index 0) is the default.
        _engine.SelectedIndex=0;
        _engine.Name="DosyEngine";RegisterName(_engine.Name,_engine);headerStack.Children.Add(_engine);
        var methodRow=new WrapPanel();
        headerStack.Children.Add(methodRow);
        _algorithm.Width=310;_algorithm.Margin=new Thickness(0,3,10,5);
        methodRow.Children.Add(_algorithm);
        _algorithm.Name="DosyMethod";RegisterName(_algorithm.Name,_algorithm);
        InitializeAlgorithmChoices(methodRow);

        // Quality presets map by index to points per ppm bin: 0→16, 1→8, 2→1, and 3 means custom.
        // Index 1 is preselected to match the "8" default of the binPpm field.
        string[] labels=new[]{
            T("Rápido · 16 puntos/bin","Quick · 16 points/bin"),
            T("Equilibrado · 8 puntos/bin","Balanced · 8 points/bin"),
            T("Completo · cada punto","Full · every point"),T("Personalizado","Custom")};
        foreach(var l in labels) _quality.Items.Add(l);
        _quality.SelectedIndex=1;_quality.Width=245;
        _quality.Margin=new Thickness(0,3,10,5);
        var viewCurrent=new Button();
        // Both viewport buttons only change the view. Full range passes false to ChangeViewport,
        // and fit-to-signals passes true.
        AddButton(bar,viewCurrent,T("Rango completo","Full range"),()=>ChangeViewport(false),"ResetDosyView");
        var focus=new Button();
        AddButton(bar,focus,T("Ajustar a señales · auto","Fit to signals · auto"),()=>ChangeViewport(true),"FocusDosyBands");
        headerStack.Children.Add(_methodNote);
        AddDosySupport(headerStack);
        AddButton(headerStack,_recalculateMethod,T("Recalcular mapa · método elegido","Recalculate map · selected method"),
            RecalculateSelectedMethodAsync,"RecalculateDosyMethod",false);
        // Recalculating with the selected method starts disabled.
        _recalculateMethod.IsEnabled=false;
        // The reviews button acts only when a Result exists. Otherwise it completes without doing
        // anything.
        AddButton(headerStack,new Button(),T("Revisiones científicas · aplicar / historial","Scientific reviews · apply / history"),()=>
        {if(Result is {} r)OpenMapScientificReviews(r);return Task.CompletedTask;},"MapScientificReviewsButton");
        AddButton(headerStack,new Button(),T("Mapa global · perfil familiar…","Global map · family profile…"),
            ()=>{OpenFamilyMapCalibration().Show();return Task.CompletedTask;},"ResinFamilyMap");
        headerStack.Children.Add(_comparisonNote);
        var ranges=new Expander
        {
            Header=T("Rango espectral y disolvente","Spectral range and solvent"),Content=_settings,
            Margin=new Thickness(0,3,0,6)};
        headerStack.Children.Add(ranges);
        var spectralRow=new WrapPanel();_settings.Children.Add(spectralRow);
        // The spectral range defaults to 0–10 ppm.
        Field(spectralRow,"ppmMin","ppm min","0");Field(spectralRow,"ppmMax","ppm max","10");
        _tuningStatus.Name="DosyTuningStatus";RegisterName(_tuningStatus.Name,_tuningStatus);headerStack.Children.Add(_tuningStatus);
        var advanced=new StackPanel();
        _advanced.Header=T("Modo avanzado · parámetros específicos del método","Advanced mode · method-specific parameters");
        _advanced.IsExpanded=false;_advanced.Content=advanced;headerStack.Children.Add(_advanced);
        _advanced.Name="DosyAdvanced";RegisterName(_advanced.Name,_advanced);
        advanced.Children.Add(new TextBlock { Text = T(
            "Ajustes estándar para cálculos nuevos. Los mapas guardados conservan sus parámetros; restablecer no modifica datos, calibraciones ni resultados guardados.",
            "Standard settings for new calculations. Saved maps retain their parameters; restoring does not change data, calibrations or saved results."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });
        AddButton(advanced,new Button(),T("Restablecer valores estándar","Restore standard values"),()=>{RestoreStandardTuning();return Task.CompletedTask;},"RestoreStandardDosy");
        _quality.Name="DosyResolution";RegisterName(_quality.Name,_quality);
        advanced.Children.Add(_quality);
        InitializeMfProtocols(advanced);
        _mfAutoRank.Content=T("Buscar rango 1…r (r es el máximo, no especies)","Search rank 1…r (r is the maximum, not species)");
        _mfAutoPenalty.Content=T("MF-NNLS256: seleccionar λS por residuo y KKT","MF-NNLS256: select λS by residual and KKT");
        advanced.Children.Add(_mfAutoRank);advanced.Children.Add(_mfAutoPenalty);
        Field(advanced,"mfDiscrepancy",T("MF: factor del residuo NNLS (no α TRAIn)","MF: NNLS residual factor (not TRAIn α)"),"1.05");
        var grid=new WrapPanel();advanced.Children.Add(grid);
        // D limits default to 0.01–10 in the measured-D unit given by the ¹ footnote, with 256 D
        // bins, rank 3 and one start.
        Field(grid,"dMin","D min¹","0.01");Field(grid,"dMax","D max¹","10");Field(grid,"bins","Bins D","256");
        Field(grid,"rank",T("Factores r","Factors r"),"3");Field(grid,"starts",T("Inicios","Starts"),"1");
        _supportPreflight.Content=new TextBlock{
            Text=T("Comprobar soporte D medido antes de invertir","Check measured-D support before inversion"),
            TextWrapping=TextWrapping.Wrap};
        advanced.Children.Add(_supportPreflight);
        advanced.Children.Add(new TextBlock{
            Text=T("Activado: bloquea señales utilizables fuera del rango solicitado; revise límites y cree una revisión nueva. Desactivado: receta histórica sin el nuevo control. No amplía automáticamente la malla ni convierte el ajuste en validación.",
                   "On: blocks usable signals outside the requested range; review limits and create a new revision. Off: historical recipe without the new check. Does not automatically expand the grid or turn a fit into validation."),
            TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,4,0,8)});
        _trainSpacing.ToolTip=T("Espaciado de la rejilla TRAIn","TRAIn grid spacing");
        advanced.Children.Add(_trainSpacing);
        AddButton(advanced,new Button(),T("Preparar región con rejilla TRAIn de la muestra","Prepare region with sample TRAIn grid"),
            ()=>{PrepareCoherentRegion();return Task.CompletedTask;},"PrepareCoherentRegion");
        var tune=new WrapPanel();advanced.Children.Add(tune);
        // Defaults are λS 0.001, λA 1e-6, termFac 1.05 and 100 iterations. The binPpm default of 8
        // matches quality preset 1.
        Field(tune,"lambdaS","λS","0.001");Field(tune,"lambdaA","λA","0.000001");Field(tune,"termFac","termFac²","1.05");
        Field(tune,"iterations",T("Iteraciones máx.","Max. iterations"),"100");
        Field(tune,"binPpm",T("Puntos/bin ppm","Points/ppm bin"),"8");
        var advanced2=new WrapPanel();advanced.Children.Add(advanced2);
        Field(advanced2,"sigma","σ / max |Y|","0.002");Field(advanced2,"screenAlpha",T("α soporte","Support α"),"0.01");
        Field(advanced2,"supportEvals",T("Evaluaciones","Evaluations"),"350");Field(advanced2,"siltLowRank","λ low-rank","0.001");
        Field(advanced2,"siltSparse","λ sparse","0");Field(advanced2,"siltMu","μ ADMM","1");
        Field(advanced2,"siltTolerance",T("Tolerancia","Tolerance"),"0.00001");Field(advanced2,"siltTrials",T("Pruebas L-curve","L-curve trials"),"10");
        _noiseConfirmed.Content=T("He revisado σ para los datos promediados (ruido independiente supuesto, no validado).",
            "I reviewed σ for averaged data (independent noise assumed, not validated).");
        advanced.Children.Add(_noiseConfirmed);
        _fast.Content=T("NNLS por lotes exacto + verificación KKT y respaldo lsqnonneg (r ≤ 5)",
            "Exact batched NNLS + KKT checks and lsqnonneg fallback (r ≤ 5)");
        advanced.Children.Add(_fast);
        _lcurve.Content=T("SILT: seleccionar λ low-rank por L-curve (más lento; no es validación)",
            "SILT: choose low-rank λ by L-curve (slower; not validation)");
        advanced.Children.Add(_lcurve);
        // The default comes from DosyPythonRunner.FindPython. The text box is widened only after
        // Field has added it to _fields.
        Field(advanced,"python",T("Python local con NumPy + SciPy","Local Python with NumPy + SciPy"),
            DosyPythonRunner.FindPython());_fields["python"].Width=280;
        advanced.Children.Add(new TextBlock { Text = T("¹ D medido ×10⁻⁹ m²/s. RAI-S/DOME-S usan el protocolo 0,1–15 y seleccionan 0–4 componentes; los bins sólo representan las tasas continuas. SILT usa penalizaciones low-rank/sparse reponderadas, no termFac. Cambiar resolución promedia el espectro; no garantiza la misma separación de bandas.", "¹ Measured D ×10⁻⁹ m²/s. RAI-S/DOME-S use the 0.1–15 protocol and select 0–4 components; bins only display continuous rates. SILT uses reweighted low-rank/sparse penalties, not termFac. Changing resolution averages spectra; band separation is not guaranteed unchanged."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });

        var solvent=new StackPanel();_settings.Children.Add(solvent);
        solvent.Children.Add(new TextBlock { Text = T("Excluir disolvente (opcional): intervalos min:max separados por ;. Ejemplo 4.60:4.85;7.20:7.32. No se asignan automáticamente.", "Exclude solvent (optional): min:max ranges separated by ;, e.g. 4.60:4.85;7.20:7.32. Not assigned automatically."),TextWrapping=TextWrapping.Wrap });
        // The exclusion box is created by hand rather than through Field, and is stored in
        // _fields["excluded"] so it is looked up like the other fields.
        var excl=new TextBox{Margin=new Thickness(0,4,0,4)};_fields["excluded"]=excl;
        solvent.Children.Add(excl);

        var modeBar=new WrapPanel();headerStack.Children.Add(modeBar);
        modeBar.Children.Add(new TextBlock{Text=T("Escala del mapa  ","Map scale  "),VerticalAlignment=VerticalAlignment.Center});
        // Hidden entries still take their indices (3, 4 and 6). Index-based code therefore sees
        // seven entries while the list shows only 0, 1, 2 and 5.
        _mode.Items.Add("DOSY · D");
        _mode.Items.Add(T("MwOSY · PS · alta dilución","MwOSY · PS · high dilution"));
        _mode.Items.Add(T("MwOSY · PPG · alta dilución","MwOSY · PPG · high dilution"));
        _mode.Items.Add(new ComboBoxItem { Content = T("MwOSY · heredada A","MwOSY · legacy A"),
            Visibility = Visibility.Collapsed });
        _mode.Items.Add(new ComboBoxItem { Content = T("MwOSY · heredada B","MwOSY · legacy B"),
            Visibility = Visibility.Collapsed });
        _mode.Items.Add(T("MwOSY · concentración común","MwOSY · shared concentration"));
        _mode.Items.Add(new ComboBoxItem { Content = T("MwOSY · receta histórica conservada","MwOSY · retained archived recipe"),
            Visibility = Visibility.Collapsed });
        _mode.SelectedIndex=0;
        _mode.Width=265;_mode.Margin=new Thickness(0,0,12,0);modeBar.Children.Add(_mode);
        _concentration.Items.Add(T("Estado diluido archivado","Archived dilute state"));
        _concentration.Items.Add(T("Estado de concentración archivado","Archived concentration state"));
        // The archived dilute state (index 0) is the default.
        _concentration.SelectedIndex=0;
        _corrected.Content=T("Referencia + temperatura","Reference + temperature");
        _corrected.VerticalAlignment=VerticalAlignment.Center;
        _corrected.Margin=new Thickness(0,4,12,4);modeBar.Children.Add(_corrected);
        headerStack.Children.Add(_molecularNote);
        _calibrationNote.Name="DosyCalibrationSummary";RegisterName(_calibrationNote.Name,_calibrationNote);
        headerStack.Children.Add(_calibrationNote);
        _concentrationParameters.Header="Dηc = Dη∞ exp(k C^ν) · "+T("Avanzado · parámetros de concentración","Advanced · concentration parameters");
        var cal=new WrapPanel();_concentrationParameters.Content=cal;headerStack.Children.Add(_concentrationParameters);
        _concentrationLaw.Items.Add(T("k(M) común · desarrollado con PS","Shared k(M) · developed with PS"));
        _concentrationLaw.Items.Add(T("Experimental: k personalizado","Experimental: custom k"));
        // The shared k(M) law (index 0) is the default.
        _concentrationLaw.SelectedIndex=0;_concentrationLaw.Width=230;
        _concentrationLaw.Margin=new Thickness(0,15,10,0);cal.Children.Add(_concentrationLaw);
        Field(cal,"concNu","ν (original = 1)","1");
        // k and the parameter source both start empty.
        Field(cal,"concK","k (constant)","");
        Field(cal,"concSource",T("Origen / justificación de parámetros","Parameter source / justification"),"");
        _fields["concSource"].Width=300;
        _fieldAdvanced.Header=new TextBlock{Text=T("Diccionario gaussiano · opciones avanzadas del ajuste descriptivo","Gaussian dictionary · advanced descriptive-fit options"),TextWrapping=TextWrapping.Wrap};
        headerStack.Children.Add(_fieldAdvanced);
        var fieldAdvanced=new StackPanel();_fieldAdvanced.Content=fieldAdvanced;
        _autoField.Content=new TextBlock{Text=T(
            "Diccionario automático: seleccionar sólo los átomos respaldados al calcular, abrir o cambiar escala",
            "Automatic dictionary: select supported atoms after calculation, opening or axis change"),TextWrapping=TextWrapping.Wrap};
        _autoField.Name="AutoDosyGaussianField";RegisterName(_autoField.Name,_autoField);
        fieldAdvanced.Children.Add(_autoField);
        // The click handler passes the checkbox's new state on, treating an unset value as off.
        _autoField.Click += async (_, _) => await SetAutomaticGaussianAsync(
            _autoField.IsChecked==true);
        var fieldGrid=new WrapPanel();fieldAdvanced.Children.Add(fieldGrid);
        // The Gaussian dictionary defaults to 128 atoms, 4096 ppm points, 6 % target error, a 0.3
        // % minimum residual peak, 0.4 ppm and 0.6 log₁₀ Q maximum widths.
        Field(fieldGrid,"fieldComponents",T("Límite operativo de átomos (1–128)","Operational atom cap (1–128)"),"128");
        Field(fieldGrid,"fieldPoints",T("Puntos ppm máx.","Max. ppm points"),"4096");
        Field(fieldGrid,"fieldError",T("Error objetivo %","Target error %"),"6");
        Field(fieldGrid,"fieldPeak",T("Pico residual mín. %","Min. residual peak %"),"0.3");
        Field(fieldGrid,"fieldSigmaPpm","σ ppm max","0.4");
        Field(fieldGrid,"fieldSigmaLog","σ log₁₀ Q max","0.6");
        headerStack.Children.Add(_status);
        _status.Margin=new Thickness(0,9,0,6);
        _status.Foreground=Brushes.DarkSlateBlue;
        var fieldPanel=new StackPanel{Margin=new Thickness(0,7,0,0)};
        headerStack.Children.Add(fieldPanel);
        // BuildAttenuationControls gets both the settings stack and the field panel, and adds its
        // controls before the Gaussian-dictionary row below.
        BuildAttenuationControls(headerStack,fieldPanel);
        var neuralRow=new WrapPanel();fieldPanel.Children.Add(neuralRow);

        AddButton(neuralRow,_fitField,T("Ajustar diccionario gaussiano","Fit Gaussian dictionary"),
            FitGaussianFieldAsync,"FitDosyField",true);
        // Fitting, the view chooser and opening a model all start disabled.
        _fitField.IsEnabled=false;
        _fieldView.Name="DosyFieldView";RegisterName(_fieldView.Name,_fieldView);_fieldView.Width=240;
        _fieldView.Margin=new Thickness(0,0,8,8);
        _fieldView.Items.Add(T("Original · sin modelar","Original · not modelled"));
        _fieldView.Items.Add(T("Modelo + señal no ajustada","Model + unmodelled signal"));
        _fieldView.Items.Add(T("Residuos · original − gaussianas","Residuals · original − Gaussians"));
        _fieldView.SelectedIndex=0;_fieldView.IsEnabled=false;neuralRow.Children.Add(_fieldView);
        AddButton(neuralRow,_openField,T("Abrir modelo","Open model"),async()=>
        {
            var d=new Microsoft.Win32.OpenFileDialog{Filter="Gaussian field|gaussian_field.json"};
            if(d.ShowDialog(this) is true)await LoadGaussianFieldAsync(d.FileName);
        },"OpenDosyField");
        _openField.IsEnabled=false;
        fieldPanel.Children.Add(_fieldNote);
        _fieldNote.Text=T("Diccionario espacial en ppm × log₁₀(D o Mw): selección automática, sin fijar tres componentes. Los átomos gaussianos no son especies. No cambia masas, momentos ni la inversión original.",
            "Spatial dictionary in ppm × log₁₀(D or Mw): automatic selection, not three fixed components. Gaussian atoms are not species. Original inversion, masses and moments unchanged.");
        // Relabelling items during a language refresh can raise SelectionChanged, so that case is
        // ignored. Index 1 shows "model", index 2 shows "residual", and any other index, including
        // −1, shows "original".
        _fieldView.SelectionChanged += (_,_)=>
        {
            if(_refreshingLanguage) return;
            if(GaussianField!=null)
                Plot.SetGaussianField(GaussianField,_fieldView.SelectedIndex==1?"model":
                    _fieldView.SelectedIndex==2?"residual":"original");
            // The projection is refreshed at once and then queued again, even when no Gaussian
            // field is loaded.
            RefreshProjection();QueueProjection();
        };
        var limits=new Expander
        {Header=T("Límites y trazabilidad","Limits and provenance"),Content=_details,Margin=new Thickness(0,6,0,0)};
        headerStack.Children.Add(limits);

        DockPanel.SetDock(_cursor,Dock.Bottom);
        root.Children.Add(_cursor);
        _cursor.Text=T(
            "Rueda: zoom ppm · Ctrl+rueda: zoom vertical · doble clic: restablecer · sin recalcular.",
            "Wheel: ppm zoom · Ctrl+wheel: vertical zoom · double-click: reset · no recalculation.");
        // The plot reports cursor text, which replaces the usage hint set just above.
        Plot.CursorChanged+=s=>_cursor.Text=s;
        _cursor.TextTrimming=TextTrimming.CharacterEllipsis;

        var plotCard=new Border{Background=Brushes.White,BorderBrush=Brushes.LightSteelBlue,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),
            Child=BuildProjectionControls(headerStack)};
        Grid.SetColumn(plotCard,2);body.Children.Add(plotCard);
        root.Children.Add(body);

        // Handlers are attached only after the initial SelectedIndex values of source, engine and
        // quality were set, so building the window fires none of them.
        _source.SelectionChanged += (_,_)=>RefreshSource();
        _algorithm.SelectionChanged+=(_,_)=>UpdateAlgorithm();
        _mfProtocol.SelectionChanged+=(_,_)=>MfProtocolChanged();
        _mfAutoPenalty.Click+=(_,_)=>UpdateAlgorithm();
        _engine.SelectionChanged+=(_,_)=>UpdateEngineNote();
        // Presets 0–2 overwrite binPpm and clear the σ confirmation. Custom (3) leaves the text as
        // it is.
        _quality.SelectionChanged+=(_,_)=>
        {
            if(!_refreshingLanguage&&_quality.SelectedIndex<3)
            {
                _fields["binPpm"].Text=_quality.SelectedIndex switch{0=>"16",1=>"8",_=>"1"};
                _noiseConfirmed.IsChecked=false;
            }
        };
        // Any bin edit clears the σ confirmation. If quality is 1 and the user types "4", "4"
        // differs from "8" and quality switches to 3, and the quality handler then does nothing
        // for 3, so there is no loop. When the preset itself writes "16", the texts match and the
        // preset stays.
        _fields["binPpm"].TextChanged+=(_,_)=>
        {
            _noiseConfirmed.IsChecked=false;
            if(_quality.SelectedIndex<3&&_fields["binPpm"].Text!=_quality.SelectedIndex switch{0=>"16",1=>"8",_=>"1"})
                _quality.SelectedIndex=3;
        };
        // Stopping inside Tick makes the timer fire once per burst of changes.
        _redraw.Tick+=(_,_)=>{_redraw.Stop();Replot();};
        _mode.SelectionChanged+=(_,_)=>
        {
            // The status note is shown only for a real user change while a result exists. Replot
            // runs in every case.
            if(!_restoringMolecular&&!_refreshingLanguage&&Result is not null)
                _status.Text=T("Escala molecular elegida explícitamente para esta vista. El mapa y las tablas guardadas no se recalculan ni cambian.",
                    "Molecular scale explicitly selected for this view. Saved map and tables are not recalculated or changed.");
            Replot();
        };
        _corrected.Click+=(_,_)=>Replot();
        _concentration.SelectionChanged+=(_,_)=>Replot();
        _concentrationLaw.SelectionChanged+=(_,_)=>Replot();
        // These fields exist by now because the Field calls above created them; a missing key
        // would throw here.
        foreach(var k in new[]{"concNu","concK","concSource"})
            _fields[k].TextChanged+=(_,_)=>
            {
                // With a result shown and a concentration scale in use, a parameter edit marks the
                // view invalid and disables both exports before the debounced redraw.
                if(!_restoringMolecular&&Result is not null&&UseConcentration)
                {_viewValid=false;_export.IsEnabled=_exportPng.IsEnabled=false;}
                _redraw.Stop();_redraw.Start();
            };
        // Threshold moves go through the same debounce as the concentration edits.
        _threshold.ValueChanged+=(_,_)=>{_redraw.Stop();_redraw.Start();};
        Closed+=(_,_)=>_redraw.Stop();
        // While a calculation is busy, closing is refused and cancellation is requested, so the
        // user has to close again once it finishes.
        Closing+=(_,e)=>
        {
            if(_busy)
            {
                e.Cancel=true;
                _cts?.Cancel();
                _status.Text=T("Cancelando cálculo; podrá cerrar al finalizar.",
                    "Cancelling; close again after completion.");
            }
        };
        // Closed handlers run in the order they were attached: the timer stops first, then this
        // one sets the closing flag, bumps the publication generation and cancels any running
        // work.
        Closed+=(_,_)=>{_closing=true;
            _mapPublicationGeneration++;
            _cts?.Cancel();};
        // The query runs when this loop starts. Only tuning fields already in _fields get the
        // status refresh, so fields added afterwards would miss it.
        foreach(var p in from p in _fields where IsTuningField(p.Key) select p)
            p.Value.TextChanged+=(_,_)=>RefreshTuningStatus();
        foreach(var b in new[]{_mfAutoRank,_mfAutoPenalty,_fast,_lcurve})
            b.Click+=(_,_)=>RefreshTuningStatus();
        // A spacing change discards any pending support preview before refreshing support and
        // tuning status, except while labels are being relabelled.
        _trainSpacing.SelectionChanged+=(_,_)=>{if(!_refreshingLanguage){ClearDosySupportPreview();RefreshDosySupport();RefreshTuningStatus();}};
        _limitedMethod.SelectionChanged+=(_,_)=>RefreshTuningStatus();
        _attenuationNoise.SelectionChanged+=(_,_)=>RefreshTuningStatus();
        // Changing the D limits discards the pending support preview unless options are being
        // restored or relabelled.
        foreach(var k in new[]{"dMin","dMax"})
            _fields[k].TextChanged+=(_,_)=>{
                if(!_restoringOptions&&!_refreshingLanguage)ClearDosySupportPreview();};
        WindowActivity.Attach(this);
        // The initial selections fired no handlers, so these calls bring the source, algorithm and
        // reviewed-assignment state in line with the controls.
        RefreshSource();UpdateAlgorithm();InitializeReviewedAssignments();
    }
}
