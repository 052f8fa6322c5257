/*
 * Handles attenuation screening for the DOSY map window and the buttons for projection component
 * analysis. ReviewAttenuationsAsync runs the screening policy from the option controls on a
 * background task and shows the outcome as a preview, without touching Result. ReprocessMapAsync
 * builds options around that policy, saves a new revision through DosyService and replaces the
 * shown map only after every step succeeds. Both share the _busy flag and the _cts cancellation
 * source: _busy blocks a second run from starting, and the finally blocks reset both on every exit
 * path. The inspector window plots a chosen row only after checking that the row's spectrum still
 * matches the report.
 */
namespace PelbeTor.App.Views;

using PelbeTor.App.Controls;

using PelbeTor.App.ViewModels;

using PelbeTor.Core;

using PelbeTor.DesktopUi;

using Microsoft.Win32;

using System;

using System.Collections.Concurrent;

using System.Collections.Generic;


using System.Globalization;

using System.IO;

using System.Linq;


using System.Threading;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Data;

using System.Windows.Media;

public sealed partial class DosyWindow : Window
{
    private void RestoreAttenuationOptions(DosyAttenuationOptions p)
    {
        // Maps the stored method string to a combo index: "rai-s" gives 1 and "omit" gives 2,
        // while any other value, including null, falls back to index 0.
        _limitedMethod.SelectedIndex = p.LimitedMethod switch
        {
            "rai-s" => 1,
            "omit" => 2,
            _ => 0
        };
        // Any noise mode other than exactly "manual" selects the first entry.
        _attenuationNoise.SelectedIndex = p.NoiseMode == "manual" ? 1 : 0;
        // Writes all five numeric fields with the "R" round-trip format and the invariant culture.
        // This lets a later read parse the text back to the same double in any UI locale.
        foreach (var (key, value) in new[]
        {
            ("attSigma", p.RelativeNoise), ("attSnr", p.MinimumSnr),
            ("attPointSnr", p.PointSnr), ("attContinuous", p.ContinuousUsefulPoints),
            ("attDecay", p.MinimumDecay)
        })
            _fields[key].Text = value.ToString("R", CultureInfo.InvariantCulture);
    }

    private void UpdateAttenuationNote()
    {
        // The fallback text shows when no map is loaded or the map has no attenuation report, and
        // it tells the user to screen before Gaussian modelling.
        _attenuationNote.Text = Result?.Attenuation?.Summary(UiText.Language)
            ?? T("Mapa antiguo sin detector: revise atenuaciones y pulse Reprocesar con detector. No se permite modelar gaussianas antes de esta comprobación.",
                 "Legacy map without screening: review attenuations, then Reprocess with screening. Gaussian modelling requires this check first.");
        _fieldNote.Text = T("El campo gaussiano sólo modela regiones continuas candidatas. Las discretas conservan sus tasas, sin ensanchamiento artificial.", "The Gaussian field models candidate continuous regions only. Discrete regions retain their rates, without artificial broadening.");
    }

    public async Task ReviewAttenuationsAsync(bool showWindow = true)
    {
        // Returns without a message when another operation is running or no map is loaded. The
        // pattern captures Result in a local, so the analysis keeps working on this map even if
        // Result changes during the await.
        if (_busy || Result is not { } map) return;
        try
        {
            _busy = true;
            _cts = new CancellationTokenSource();
            SetBusy(true);
            // Reading or validating the options can throw inside the try. The general catch then
            // shows the message, and finally clears the busy state that was just set.
            var policy = ReadAttenuationOptions();
            policy.Validate();
            // The activity's cancel callback cancels _cts, which the background Analyze call
            // watches. The using scope closes the activity as soon as the await completes.
            using (WindowActivity.Begin(this, "Revisando atenuaciones", "Reviewing attenuations", () => _cts.Cancel()))
                _previewQuality = await Task.Run(() => DosyAttenuationScreen.Analyze(map, policy, _cts.Token));
            // The report is kept in _previewQuality, but Result is not reassigned, which is why
            // the note says the map is unchanged.
            _attenuationNote.Text = T("Vista previa, mapa sin cambiar. ", "Preview; map unchanged. ")
                + _previewQuality.Summary(UiText.Language);
            if (showWindow) OpenAttenuationInspector(map, _previewQuality);
        }
        catch (OperationCanceledException) { _attenuationNote.Text = T("Revisión cancelada; mapa intacto.", "Review cancelled; map unchanged."); }
        catch (Exception ex) { _attenuationNote.Text = ex.Message; }
        finally
        {
            // Runs on success, cancellation and failure alike, so a failed review never leaves the
            // window stuck as busy. _cts is set to null after disposal so that no disposed source
            // stays stored.
            _busy = false;
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Keeps the current map's own options and changes only the attenuation policy and the related
    /// settings below.
    /// </summary>
    public Task ReprocessAttenuationsAsync() => ReprocessMapAsync(changeMethod: false);

    /// <summary>
    /// Reads the analysis options from the window controls, so the method selected there replaces
    /// the map's method.
    /// </summary>
    public Task RecalculateSelectedMethodAsync() => ReprocessMapAsync(changeMethod: true);

    private async Task ReprocessMapAsync(bool changeMethod, bool separateReferences = false)
    {
        // Unlike the review, options here are read and validated before _busy is set. A validation
        // error therefore reaches the catch without the window ever entering the busy state.
        if (_busy || Result is not { } current) return;
        bool replaced = false;
        try
        {
            var policy = ReadAttenuationOptions();
            policy.Validate();
            var options = changeMethod ? ReadOptions() : AnalysisRunner.Clone(current.Options);
            options.Attenuation = policy;
            options.PythonExecutable = _fields["python"].Text;
            // When the method is unchanged and the map has an automatic support review, the D
            // range and bin count stored in that review as requested replace the ones in the
            // options.
            if (!changeMethod && current.AutomaticSupportReview is { } automaticReview)
            {
                options.MinimumD = automaticReview.RequestedMinimumD;
                options.MaximumD = automaticReview.RequestedMaximumD;
                options.Bins = automaticReview.RequestedBins;
            }
            // Separate reference regions are on when either the caller asks for them or the
            // checkbox is ticked.
            options.SeparateReferenceRegions = separateReferences || _separateReferences.IsChecked == true;
            // The ppm window, spectral bin size and exclusions always come from the current map,
            // even when changeMethod reads the other options from the controls.
            options.MinimumPpm = current.Options.MinimumPpm;
            options.MaximumPpm = current.Options.MaximumPpm;
            options.SpectralBinPoints = current.Options.SpectralBinPoints;
            options.Exclusions = current.Options.Exclusions;

            _busy = true;
            _cts = new CancellationTokenSource();
            SetBusy(true);
            // The activity is disposed when the try block exits. Its last argument supplies the
            // note text, which the progress callback below keeps updating.
            using var activity = WindowActivity.Begin(this, "Reprocesando atenuaciones", "Reprocessing attenuations", () => _cts.Cancel(),
                false, () => _attenuationNote.Text);
            // A blank output root in the project settings makes the new revision go to the parent
            // directory of the current map's folder.
            var output = string.IsNullOrWhiteSpace(current.Project.Settings.OutputRoot) ? Path.GetDirectoryName(current.Folder)! : current.Project.Settings.OutputRoot;
            // The publication state is captured before reprocessing and checked after it. If
            // EnsureMapPublication throws, ShowMap never runs and the catch reports that the map
            // was not replaced.
            var publication = CaptureMapPublication(_cts.Token);
            var result = await new DosyService().ReprocessAsync(
                current, options, DosyService.LocateCore(_vm.Settings.ProjectRoot), output,
                MapPublicationProgress(publication, s => _attenuationNote.Text = s), _cts.Token);
            EnsureMapPublication(publication);
            RestoreRequestedOptions(result.Options, result.AutomaticSupportReview);
            ShowMap(result);
            // Set only after ShowMap succeeds, so the automatic field step below runs only for a
            // map that was actually replaced.
            replaced = true;
            _status.Text = T("Nueva revisión guardada; original intacto. ", "New revision saved; original unchanged. ") + result.Folder;
        }
        catch (OperationCanceledException)
        {
            _attenuationNote.Text = T("Cancelado; se conserva el mapa anterior.", "Cancelled; previous map retained.");
        }
        catch (Exception ex)
        {
            _attenuationNote.Text = T("No se ha reemplazado el mapa: ", "Map not replaced: ") + ex.Message;
        }
        finally
        {
            _busy = false;
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
        // Runs after finally has cleared _busy, because the guard at the top of the automatic
        // field step would otherwise see the window as busy. It sits outside the try, so its
        // exceptions go to the caller.
        if (replaced) await EnsureAutomaticFieldAsync();
    }

    /// <summary>
    /// Builds a non-modal window owned by this one. It has a header with a filter combo and a
    /// checkbox, a bottom panel with row details, a plot and PNG export, and a decision grid
    /// filling the rest. The filter and the checkbox both rebuild the grid, which also clears the
    /// selection details.
    /// </summary>
    private void OpenAttenuationInspector(DosyMapResult map, DosyAttenuationReport report)
    {
        var window = new Window
        {
            Owner = this,
            Title = T("DOSY · atenuaciones y decisiones", "DOSY · attenuations and decisions"),
            Width = 1120, Height = 780, MinWidth = 850, MinHeight = 600,
            Background = Brushes.White
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        window.Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = T("Por qué se incluye u omite cada región", "Why each region is included or omitted"),
            FontSize = 22, Margin = new Thickness(0, 0, 0, 8)
        });
        header.Children.Add(new TextBlock
        {
            Text = report.Summary(UiText.Language) + "\n" + T("Vista previa de la política actual. Reprocesar aplica las decisiones antes de la inversión. Una candidata discreta todavía NO es un resultado aceptado.", "Current-policy preview. Reprocess applies decisions before inversion. A discrete candidate is NOT yet an accepted result."),
            TextWrapping = TextWrapping.Wrap
        });
        var controls = new WrapPanel();
        header.Children.Add(controls);
        var filter = new ComboBox { Width = 220, Margin = new Thickness(0, 8, 12, 8) };
        foreach (var item in new[]
        {
            T("Todas las decisiones", "All decisions"), T("Sólo omitidas", "Omitted only"),
            T("Sólo continuas candidatas", "Continuous candidates only"), T("Sólo discretas/candidatas", "Discrete / candidates only")
        }) filter.Items.Add(item);
        filter.SelectedIndex = 0;
        controls.Children.Add(filter);
        var all = new CheckBox { Content = T("Mostrar también bins de ruido y exclusiones", "Also show noise bins and exclusions"), Margin = new Thickness(0, 8, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(all);

        var side = new StackPanel();
        DockPanel.SetDock(side, Dock.Bottom);
        root.Children.Add(side);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        side.Children.Add(detail);
        var curve = new ScientificPlot { Height = 230, XAxisTitle = "b (10⁹ s/m²)", YAxisTitle = "I / I(b min)", ShowPrimaryPoints = true };
        side.Children.Add(curve);
        // Export stays disabled until a selected row has been verified and plotted; each clearing
        // path disables it again.
        var png = new Button { Name = "ExportAttenuationPng", Content = T("PNG de atenuación · alta resolución…", "Attenuation PNG · high resolution…"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 6), IsEnabled = false };
        png.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
        side.Children.Add(png);
        png.Click += (_, _) => curve.ExportPng(window);
        side.Children.Add(new TextBlock { Text = T("Azul: todos los datos con signo. Línea naranja: umbral de puntos útiles; no recorta ni ajusta datos. Los criterios son operativos, no intervalos de confianza.", "Blue: all signed observations. Orange line: useful-point threshold; no clipping or fitting. Criteria are operational, not confidence intervals."), TextWrapping = TextWrapping.Wrap, FontSize = 11 });

        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, EnableRowVirtualization = true };
        root.Children.Add(grid);
        // Each tuple holds a column header, the bound DosyAttenuationLine property and a width.
        // Ppm and Snr use "G5", so 7.26123456 is shown as 7.2612.
        foreach (var (h, p, w) in new[]
        {
            ("δ ppm", nameof(DosyAttenuationLine.Ppm), 85.0), (T("Decisión", "Decision"), nameof(DosyAttenuationLine.Decision), 210.0),
            (T("Útiles", "Useful"), nameof(DosyAttenuationLine.UsefulPoints), 65.0), (T("Transición", "Transition"), nameof(DosyAttenuationLine.TransitionPoints), 80.0),
            ("S/R", nameof(DosyAttenuationLine.Snr), 85.0), (T("Motivo", "Reason"), nameof(DosyAttenuationLine.Explanation), 420.0)
        }) grid.Columns.Add(new DataGridTextColumn
        {
            Header = h,
            Binding = new Binding(p)
            {
                StringFormat = p is nameof(DosyAttenuationLine.Ppm) or nameof(DosyAttenuationLine.Snr) ? "G5" : null
            },
            Width = w
        });

        // refresh is a local function declared further down; C# allows these handlers to reference
        // it before its declaration.
        all.Click += (_, _) => refresh();
        filter.SelectionChanged += (_, _) => refresh();
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not DosyAttenuationLine line)
            {
                detail.Text = T("Seleccione una fila.", "Select a row."); curve.Clear(); png.IsEnabled = false; return;
            }
            // Looks for a preview marker whose ppm matches the row within 1e-9 and whose SourceId
            // is the row Index padded to three digits, so Index 7 matches "007".
            var resolved = map.Project.SpectrumMarkers
                .Where(m => m.DisplayRole == SpectrumMarkerRole.DosyAttenuationPreview)
                .FirstOrDefault(m => Math.Abs(m.DisplayPpm - line.Ppm) < 1e-9
                    && m.SourceId == FormattableString.Invariant($"{line.Index:000}"));
            // The curve is withheld if no marker exists, or if the project's spectrum path, its
            // SHA-256, the process number or the processing workset id differs from what the
            // report and marker recorded.
            if (resolved is null
                || map.Project.SpectraFilePath != report.SpectrumReference.FilePath
                || map.Project.DisplayIdentityOrDisk(report.SpectrumReference.FilePath)?.Sha256
                    != report.SpectrumReference.Sha256
                || map.Project.Sample.ProcessNumber != resolved.SourceProcessNumber
                || BrukerProcessing.ProcessingWorksetId(Path.GetDirectoryName(map.Project.FilePath)!,
                        map.Project.Sample.ProcessNumber) != resolved.ProcessingWorksetId)
            {
                curve.Clear(); png.IsEnabled = false;
                detail.Text = T("Ya no puede localizarse y verificarse el espectro original asociado a este informe; no se representa ninguna geometría procedente de otro espectro o chequeo.", "The original spectrum for this report is no longer resolvable and verifiable; no geometry from another spectrum or check is displayed.");
                return;
            }
            // Copies the row with the marker's values. ReferenceMode.Right maps to RightCrop,
            // TopSpin to TopSpin and anything else to LeftCrop. A status of Accepted maps to
            // Included, Deleted to Omitted and any other status to Candidate.
            var resolvedLine = line with
            {
                Ppm = resolved.DisplayPpm,
                ReferencePpm = resolved.ReferencePpm,
                Index = resolved.OriginalPointIndex,
                Mode = resolved.ReferenceModeAtCreation switch
                {
                    ReferenceMode.Right => ProjectionMode.RightCrop,
                    ReferenceMode.TopSpin => ProjectionMode.TopSpin,
                    _ => ProjectionMode.LeftCrop
                },
                Decision = resolved.Status switch
                {
                    SpectrumMarkerStatus.Accepted => DosyAttenuationLayerStatus.Included,
                    SpectrumMarkerStatus.Deleted => DosyAttenuationLayerStatus.Omitted,
                    _ => DosyAttenuationLayerStatus.Candidate
                }
            };
            string reason = resolved.ReasonCode == "user-created-review-point"
                ? UiText.Choose("Añadido manualmente", "Manually added")
                : BrukerProcessing.ReferenceShortLabel(resolvedLine.Mode);
            // Numbers use the "0.00E+0" format, so a noise value of 0.000123 appears as 1.23E-4.
            detail.Text = resolvedLine.Ppm.ToString("0.000000", CultureInfo.InvariantCulture) + " ppm · "
                + "1H " + EnhancedDosyWindow.HydrogenReferenceText(resolvedLine.ReferencePpm, 0) + " · " + reason + "\n"
                + DosyAttenuationUi.DecisionText(resolvedLine.Decision) + "\n"
                + T("Ruido absoluto: ", "Absolute noise: ") + resolved.AbsoluteNoise.ToString("0.00E+0")
                + T(" · límite escrito: ", " · principal stored limit: ")
                + resolved.SignalThreshold!.Value.ToString("0.00E+0") + "\n"
                + resolved.P5 + " … " + resolved.P95 + "\n" + resolvedLine.Explanation;
            var acquisition = map.Project.Acquisition.ToHashSet();
            // The verified projection source supplies the b axis (source.B) and the signed signal
            // and noise columns at the marker's original point index.
            var source = ProjectionRecovery.Verify(report.ProjectionModel, map);
            double[] noise = source.NoiseAt(resolved.OriginalPointIndex).ToArray();
            var curves = new List<ScientificPlotCurve>
            {
                new(T("señal con signo verificada", "verified signed signal"),
                    source.B, source.SignalAt(resolved.OriginalPointIndex).ToArray(), visible: true)
            };
            // With the checkbox ticked, the absolute, positive and negative blocks are added as
            // hidden curves for this point. A block that is missing or has no data is skipped.
            if (all.IsChecked == true)
                foreach (var (blockName, color) in new[] { (ProjectionRecovery.BlockAbsolute, "#4F8EDC"), (ProjectionRecovery.BlockPositive, "#2F855A"), (ProjectionRecovery.BlockNegative, "#C05621") })
                {
                    var block = map.Project.Blocks.FirstOrDefault(b => string.Equals(b.Name, blockName, StringComparison.Ordinal));
                    if (block?.Data is null) continue;
                    var values = BrukerProcessing.ExtractSingleColumnComplex(acquisition, block.Data!, resolved.OriginalPointIndex);
                    curves.Add(new ScientificPlotCurve(block.Name, source.B, values.ToArray(),
                        color: ScientificPlot.ColorFromHex(color), visible: false));
                }
            // Adds a dashed trace for each layer geometry whose points match the resolved index.
            for (int i = 0; i < report.Model.LayerGeometries.Length; i++)
            {
                var g = report.Model.LayerGeometries[i];
                if (g.SamePoints(resolvedLine.Index))
                    curves.Add(new ScientificPlotCurve(T("guión de atenuación", "attenuation trace"), source.B, g.Evaluate(source.B),
                        style: ScientificCurveStyle.DashedLine, color: Color.FromArgb(255, 232, 139, 0), strokeThickness: 2));
            }
            // The saved Gaussian fit is drawn only when its domain is the same object as the
            // verified source, its geometry digest matches the source centres, and its layer count
            // matches the map's. With more than one layer, each layer uses its own basis values.
            var field = map.GaussianField;
            if (field != null && ReferenceEquals(field.Domain, source) && field.GeometrySha256
                == DosyGaussianEvidence.FieldGeometryDigest(source.Centers) && field.IndependentLayers == map.IndependentLayers)
                for (int layer = 0; layer < field.IndependentLayers; layer++)
                {
                    var geometry = map.IndependentLayers > 1
                        ? field.LayerGeometryBasisValues(layer) : field.LayerGeometry;
                    curves.Add(new ScientificPlotCurve(T("ajuste gaussiano guardado", "saved Gaussian fit"), source.B,
                        geometry[resolved.OriginalPointIndex],
                        style: ScientificCurveStyle.DashedLine, color: Color.FromArgb(255, 0, 106, 199),
                        strokeThickness: 3));
                }
            curve.SetData(T("Geometría de atenuación en ", "Attenuation geometry at ") + resolvedLine.Ppm.ToString("0.000000", CultureInfo.InvariantCulture) + " ppm",
                source.B, noise, resolved.SignalThreshold.Value, curves, true);
            png.IsEnabled = true;
        };
        // Rebinds the grid to the lines for the current filter and checkbox, then resets the
        // details, plot and export button, because the previous selection may no longer be listed.
        void refresh()
        {
            grid.ItemsSource = report.RenderLines(DosyAttenuationUi.SelectedFilter(filter.SelectedIndex), all.IsChecked == true);
            detail.Text = T("Seleccione una fila.", "Select a row."); curve.Clear(); png.IsEnabled = false;
        }
        // Fills the grid once before the window is shown, since the handlers only fire on later
        // changes.
        refresh();
        window.Show();
    }

    public bool AutomaticGaussianField => _autoField.IsChecked == true;
    public DosyGaussianField? GaussianField { get; private set; }
    public DosyMapResult? Result { get; private set; }
    public DosyMapPlot Plot { get; }
    public string StatusText => _status.Text;

    private void InitializeProjectionComponents(Panel bar, Panel tools)
    {
        AddButton(bar, _inspectProjectionComponents,
            T("Analizar componentes…", "Analyse components…"),
            () => { OpenProjectionComponents(); return Task.CompletedTask; },
            "InspectDosyProjectionComponents");
        AddButton(tools, _openComponentAnalysis,
            T("Abrir análisis de componentes…", "Open component analysis…"),
            OpenSavedComponentAnalysisAsync, "OpenDosyComponentAnalysis");
        // Keeps the tooltip visible on the disabled button, so it still explains what a lateral
        // fit requires.
        ToolTipService.SetShowOnDisabled(_inspectProjectionComponents, true);
        RefreshProjectionComponentControls();
    }

    /// <summary>
    /// True only when the window is not busy or closing, the view is valid, a map is loaded, and
    /// the projection model is not a dictionary marginal and was built from the same representation
    /// the plot shows.
    /// </summary>
    private bool HasDisplayedComponentFit()
        => !_busy && !_closing && _viewValid && Result is not null
           && ProjectionModel is { IsDictionaryMarginal: false } model
           && model.SourceRepresentation == Plot.Representation;

    private void RefreshProjectionComponentControls()
    {
        _inspectProjectionComponents.Content = T("Analizar componentes…", "Analyse components…");
        _inspectProjectionComponents.ToolTip = T(
            "Inspección separada del ajuste lateral guardado y de su señal atribuida; no ajusta ni cambia el mapa. Las marginales de átomos 2D necesitan un ajuste lateral explícito previo.",
            "Separate inspection of the saved lateral fit and apportioned signal; no refitting or map change. 2D-atom marginals first need an explicit lateral fit.");
        _openComponentAnalysis.Content = T("Abrir análisis de componentes…", "Open component analysis…");
        _inspectProjectionComponents.IsEnabled = HasDisplayedComponentFit();
        // Opening a saved analysis needs no displayed fit, only an idle window.
        _openComponentAnalysis.IsEnabled = !_busy;
    }

    private void OpenProjectionComponents()
    {
        // Repeats the enable check because the component window can call this method again through
        // its reopen callback.
        if (!HasDisplayedComponentFit())
            throw new InvalidOperationException(T(
                "No hay un ajuste lateral guardado y compatible con esta vista; no se genera otro automáticamente.",
                "No saved lateral fit matches this view; a new one is not generated automatically."));
        var map = Result!;
        var projection = ProjectionModel!;
        // The revision id is taken now. The callback passed below counts the window as current
        // only while Result is still this same map and recomputing the id gives the same value.
        string revision = DosyProjectionComponents.AnalysisRevisionId(projection, map, Plot.GaussianField);
        var components = DosyProjectionComponents.Create(projection, map, revision, Plot.GaussianField);
        // A band index outside the component list, such as -1, opens the window with nothing
        // preselected.
        int index = Plot.SelectedProjectionBand;
        string? selected = index >= 0 && index < components.Components.Length
            ? components.Components[index].EntityId : null;
        new ProjectionComponentsWindow(this, "ResinDrareDex", components,
            $"{map.Project.Name} · {map.Project.SampleName} · exp. {map.Project.Sample.ExperimentExpression} · pdata/{map.Project.Sample.ProcessNumber}",
            selected,
            null,
            () => HasDisplayedComponentFit() && ReferenceEquals(Result, map)
                && DosyProjectionComponents.AnalysisRevisionId(ProjectionModel, Result!, Plot.GaussianField) == revision,
            OpenProjectionComponents).Show();
    }

    private async Task OpenSavedComponentAnalysisAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Abrir análisis de componentes guardado", "Open a saved component analysis"),
            Filter = "Projection component analysis|*.json",
            CheckFileExists = true
        };
        // Returns quietly when the dialog is cancelled or closed without a file.
        if (dialog.ShowDialog(this) != true) return;
        var window = await ProjectionComponentsWindow.OpenSavedAsync(this, "ResinDrareDex", dialog.FileName);
        window.Show();
    }
}
