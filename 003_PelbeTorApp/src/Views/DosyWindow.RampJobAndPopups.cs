/*
 * Plans ramp-map jobs and opens two popup windows for inspecting the selected DOSY column. PlanJob
 * reads its inputs once and returns a RampMapJob whose delegates run the DOSY calculation. Those
 * delegates also require all acquisitions in the ramp to share one recipe, and they package the
 * map with axis edges, a compatibility hash and a serialized axis recipe. The report helpers check
 * cancellation around progress stages and refuse to publish a capture once the shown map, its
 * publication generation, the owner revision or the busy state has changed. ShowAttenuation and
 * ShowBinReport build WPF windows in code that plot the selected column's signed attenuation
 * against b and redraw it when a choice changes.
 */
using PelbeTor.App.Controls;
using PelbeTor.App.Services;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// No calculation runs here. The returned job holds local functions that close over the values
    /// read below and over plan, and nothing runs until the job invokes one of its delegates.
    /// </summary>
    private RampMapJob PlanJob(DosyRampSnapshot plan)
    {
        // The recipe, core, molecular settings and axis are read once when the job is planned, so later edits in the window do not change a queued job.
        var options=ReadOptions();var core=DosyService.LocateCore(_vm.Settings.ProjectRoot);var molecular=AnalysisRunner.Clone(_viewSettings);var mode=AxisMode;var concentration=UseConcentration;
        // The default delegate uses the "current" algorithm. The two delegates assigned below let
        // a caller rerun the same plan with another algorithm name or with a complete recipe.
        var job=new RampMapJob(plan.Id,plan.Label,plan.Selected,(ct,progress)=>calculateWithAlgorithm("current",ct,progress));
        // The identity is derived only from the sample's data root, experiment expression and
        // process number.
        job.AcquisitionIdentity=ProcessingAcquisitionIdentity.Create(
            plan.Project.Sample.DataRoot,
            plan.Project.Sample.ExperimentExpression,
            plan.Project.Sample.ProcessNumber);
        // Both delegates end in calculateWithOptions, so a rerun performs the same acquisition
        // checks and produces the same packaging as the default run.
        job.CalculateWithAlgorithm=calculateWithAlgorithm;
        job.CalculateWithOptions=calculateWithOptions;
        return job;

        // RampMapAlgorithmSelection.Apply turns the options captured at planning time and an
        // algorithm name into a recipe, then hands it to calculateWithOptions.
        async Task<RampMapSource> calculateWithAlgorithm(string algorithm,CancellationToken ct,IProgress<string> progress)=>
            await calculateWithOptions(RampMapAlgorithmSelection.Apply(options,algorithm),ct,progress);

        async Task<RampMapSource> calculateWithOptions(DosyOptions recipe,CancellationToken ct,IProgress<string> progress)
        {
            // A plan with accepted calibrations accepts only the "native" engine. Any other engine
            // throws here, before any calculation or disk work.
            if(recipe.Engine!="native"&&plan.Accepted!=null) throw new InvalidOperationException(T("Para conservar exactamente las calibraciones calculadas, seleccione un algoritmo C# nativo en el cálculo conjunto.","Select a native C# algorithm for joint calculation to retain the exact accepted calibrations."));
            // An accepted BatchReportEntry goes through the automatic-report path. Every other
            // plan, including one whose Accepted is some other type, runs on a Clone of the plan's
            // project.
            var mapResult=plan.Accepted is BatchReportEntry entry
                ? await new DosyService().RunForAutomaticReportAsync(entry,recipe,core,progress,ct)
                : await new DosyService().RunAsync(AnalysisRunner.Clone(plan.Project),recipe,core,progress,ct);
            ct.ThrowIfCancellationRequested();
            // The Clone made here is the object used by DescribeDistribution, fed into the hash
            // and serialized into the recipe. That keeps all three describing the same settings.
            var settings=AnalysisRunner.Clone(molecular);
            var distribution=mapResult.DescribeDistribution(mode,concentration,true,settings,ct);
            // Null bin centers become NaN rather than being dropped, so the axis keeps one entry
            // per distribution bin; the edge arrays below get the same treatment.
            var axis=distribution.Centers.Select(v=>v??double.NaN).ToArray();
            // The HashSet drops repeated experiment numbers, so the count check below compares
            // distinct numbers with the acquisitions that were found.
            var selected=ExperimentExpression.Parse(plan.Project.Sample.ExperimentExpression).ToHashSet();
            // Discovery runs on the thread pool and keeps only the selected experiments, sorted by
            // number. The check that follows throws if any selected number was not found, or if a
            // gain or scan count is missing, non-finite or not above zero. It also throws if a
            // text field is blank, or if the five values differ at all. For example, RG 101 on one
            // experiment and 203 on another gives two distinct tuples and throws.
            var experiments=(await Task.Run(()=>new BrukerSpectrumService()
                .Discover(plan.Project.Sample.DataRoot,plan.Project.Sample.ProcessNumber)
                .Where(a=>selected.Contains(a.Number))
                .OrderBy(a=>a.Number)
                .ToArray(),ct));
            // Every map column must use one complete acquisition recipe.
            if(experiments.Length!=selected.Count
                || experiments.Any(a=>!double.IsFinite(a.ReceiverGain??double.NaN)||(a.ReceiverGain??0)<=0
                    || !double.IsFinite(a.ScanCount??double.NaN) || (a.ScanCount??0)<=0
                    || string.IsNullOrWhiteSpace(a.PulseProgram)||string.IsNullOrWhiteSpace(a.ObservedNucleus)
                    || string.IsNullOrWhiteSpace(a.Solvent))
                || experiments.Select(a=>new {a.ReceiverGain,a.ScanCount,a.PulseProgram,a.ObservedNucleus,a.Solvent}).Distinct().Count()!=1)
                throw new InvalidOperationException(T("Las amplitudes no son comparables: falta RG/NS/secuencia/núcleo/disolvente o cambian dentro de la rampa. No se normalizarán por el máximo.","Amplitudes are not comparable: RG/NS/sequence/nucleus/solvent is missing or varies within this ramp. No maximum normalization will be applied."));
            // Indexing is safe here. An empty selection yields zero acquisitions, zero equals the
            // selected count, and Distinct().Count() of zero is not 1, so that case already threw
            // above.
            var first=experiments[0];
            // Only calibration keys that are present and non-blank are checked against the first
            // acquisition. Solvents are compared after NormalizeSolvent; the other values are
            // trimmed and compared case-insensitively, so " 1H" matches "1h".
            foreach(var item in new[]{("PulseProgram",first.PulseProgram),("ObservedNucleus",first.ObservedNucleus),("Solvent",first.Solvent)})
                if(mapResult.Calibration.TryGetValue(item.Item1,out var expected)&&!string.IsNullOrWhiteSpace(expected)
                    &&!(item.Item1=="Solvent"
                        ? InternalReferenceCatalogue.NormalizeSolvent(expected)==InternalReferenceCatalogue.NormalizeSolvent(item.Item2)
                        : string.Equals(expected.Trim(),item.Item2.Trim(),StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(T("Los metadatos guardados del mapa no coinciden con la adquisición actual: ","Saved map metadata do not match the current acquisition: ")+item.Item1);
            // The sample is taken from the map result, while the data path and process number
            // below come from the plan's project.
            var s=mapResult.Project.Sample;
            // The mass ratio is computed only when concentration is used or the mode is
            // "empirical"; otherwise it stays null. Nullable division also gives null when either
            // mass is null.
            double? ratio=concentration||mode=="empirical"?s.SoluteMassMg/s.SolventMassMg:null;
            // Trailing separators are trimmed from the full path, so "C:\data\" and "C:\data" hash
            // alike. A change in mode, protocol, concentration settings, masses, ratio,
            // temperature, process number or acquisition recipe produces a different key.
            var hash=MwosyReportFigures.Hash(new{Data=Path.GetFullPath(plan.Project.Sample.DataRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Mode=mode,Protocol=MolecularCalibration.ProtocolKey(mapResult.Project),Settings=new{settings.MolecularCalibration,settings.ApplyConcentrationCorrection,settings.ConcentrationLaw,settings.ConcentrationK,settings.ConcentrationNu,settings.ConcentrationParameterSource},SoluteMg=s.SoluteMassMg,SolventMg=s.SolventMassMg,Ratio=ratio,Temperature=mapResult.OutputTemperatureK,Process=plan.Project.Sample.ProcessNumber,Gain=first.ReceiverGain,Scans=first.ScanCount,Pulse=first.PulseProgram,Solvent=first.Solvent,Nucleus=first.ObservedNucleus});
            // Only the "DOSY" mode gets the "complete" support policy. The ratio is written with
            // the "R" format and the invariant culture so it round-trips under any locale, and
            // "not-applied" records a null ratio.
            return new RampMapSource
            {
                Id=plan.Id,
                Label=plan.Label,
                Map=mapResult,
                Axis=axis,
                AxisLowerEdges=distribution.LowerEdges.Select(v=>v??double.NaN).ToArray(),
                AxisUpperEdges=distribution.UpperEdges.Select(v=>v??double.NaN).ToArray(),
                AxisMode=mode,
                AxisSupportPolicy=mode=="DOSY"?"complete":"declared-molecular-domain",
                CompatibilityKey=hash,
                AxisRecipe=new()
                {
                    ["mode"]=mode,["corrected"]="true",["concentration"]=concentration?"true":"false",
                    ["concentrationRatio_mg_per_mg"]=ratio?.ToString("R",CultureInfo.InvariantCulture)??"not-applied",
                    ["preparationJson"]=JsonSerializer.Serialize(new{s.SoluteMassMg,s.SolventMassMg,Preparation=s.PreparationTitle,PreparationSource=s.PreparationSource,PreparationSourceKind=s.PreparationSourceKind,PreparationNote=s.PreparationNote,Review=s.PreparationRequiresReview,Confirmed=s.PreparationConfirmedUtc,Batch=s.PreparationConfirmationBatchId,Conflicting=s.PreparationConflictingTitles},JsonDefaults.Options),
                    ["acquisitionMatrixJson"]=JsonSerializer.Serialize(new{Pulse=first.PulseProgram,Nucleus=first.ObservedNucleus,Solvent=first.Solvent,Gain=first.ReceiverGain,Scans=first.ScanCount},JsonDefaults.Options),
                    ["molecularSettingsJson"]=JsonSerializer.Serialize(settings,JsonDefaults.Options)
                },
                SourceFingerprint=FamilyMapCalibration.SourceFingerprint(mapResult)
            };
        }
    }

    /// <summary>
    /// Forwards unchanged to the view model, which owns the report.
    /// </summary>
    private Task<string> AddCapturedAverageToReportAsync(ReportMapAverageCapture capture,AnalysisProject reportContext,Guid reportOwner,IProgress<string>? progress,CancellationToken ct)
        => _vm.AddCapturedAverageToReportAsync(capture,reportContext,reportOwner,progress,ct);

    /// <summary>
    /// Cancellation is checked before the stage is reported and again after the optional hook. A
    /// cancel requested while the hook runs therefore stops the caller before its next stage.
    /// </summary>
    private void ReportPreparationCheckpoint(string stage,IProgress<string> progress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress.Report(stage);
        MwosyReportPreparationCheckpoint?.Invoke(stage,ct);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// A candidate matches only when it has results and its resin context equals the given string
    /// exactly.
    /// </summary>
    private static bool IsResinContextCandidate(BatchReportEntry candidate,string context)
        => candidate.Results is not null&&ScientificReviewReporting.ResinContext(candidate.Project)==context;

    /// <summary>
    /// Candidate and audit are matched by run id alone.
    /// </summary>
    private static bool IsAuditedRun(BatchReportEntry candidate,AutomaticMwosyReportCalibrationAudit audit)
        => candidate.Run.RunId==audit.RunId;

    /// <summary>
    /// Publication is refused if the window now shows a different map object, if the map was
    /// republished, if the owner revision moved, or if the view model is busy. The exception is an
    /// OperationCanceledException tied to ct, so callers handle it as a cancellation.
    /// </summary>
    private void EnsureReportCaptureIsCurrent(MwosyReportCapture captured,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if(!ReferenceEquals(Result,captured.Map)||_mapPublicationGeneration!=captured.MapGeneration||_vm.CurrentRecoveryRevision!=captured.OwnerRevision||_vm.IsBusy)
            throw new OperationCanceledException("The owner or map revision changed; the report attachment was not published.",ct);
    }

    /// <summary>
    /// Holds a region picked from the disambiguation menu for exactly one re-entry of
    /// ShowAttenuation.
    /// </summary>
    private DosyReferenceRegion? _attenuationChoice;

    private void ShowAttenuation()
    {
        // The choice is read and cleared at once, so a stale pick cannot apply to a later,
        // unrelated call.
        var chosen=_attenuationChoice;_attenuationChoice=null;
        if(Result==null||_selectedColumn is not int column)return;
        // Attenuation is shown only on the flat scale; any other scale shows guidance and stops.
        if(Result.AttenuationScale != AttenuationScale.Flat)
        {
            MessageBox.Show(this,
                T("Para reproducir la JDex, active primero la escala de absorción plana y cree o seleccione un punto de referencia.",
                  "To replicate the JDex, first activate the flat absorption scale and create or select a reference point."),
                "DOSY",MessageBoxButton.OK,MessageBoxImage.Information);
            return;
        }
        // Regions whose column range includes this column, bounds inclusive, sorted by center
        // column. Without a choice the first, lowest-centered region is the default.
        var regions=Plot.ReferenceRegions.Where(r=>column>=r.FirstColumn&&column<=r.LastColumn).OrderBy(r=>r.CenterColumn).ToArray();
        if(regions.Length==0)
        {
            MessageBox.Show(this,
                T("Esta columna no está marcada como referencia. Defina una ventana de pico con «Referencia 298K». "
                 +"El BIN repite ese mismo pico desde bajo campo hacia alto campo.",
                  "This column is not marked as a reference. Define a peak window with “Reference 298K”. "
                 +"The BIN repeats that same peak from low to high field."),"DOSY",MessageBoxButton.OK,MessageBoxImage.Information);
            return;
        }
        // A remembered choice is honoured only if it still covers the current column.
        DosyReferenceRegion? r=chosen!=null&&regions.Contains(chosen)?chosen:null;
        // When several regions overlap this column, a menu asks which one to use. Picking one
        // moves the selection to its center column and re-enters this method with that region
        // already chosen.
        if(regions.Length>1&&r==null)
        {
            // The first menu entry is a disabled heading. Clicking a candidate sets both the
            // column and the choice before re-entering, so the next call takes the single-region
            // path.
            var menu=new ContextMenu();
            menu.Items.Add(new MenuItem{Header=T("Seleccione la referencia de atenuación",
                                                "Select attenuation reference"),IsEnabled=false});
            menu.Items.Add(new Separator());
            foreach(var candidate in regions)
            {
                var item=new MenuItem{Header=candidate.Label,Tag=candidate};
                item.Click+=(_,_)=>
                {
                    _selectedColumn=candidate.CenterColumn;
                    _attenuationChoice=candidate;
                    ShowAttenuation();
                };
                menu.Items.Add(item);
            }
            // The menu opens over this window and the method returns; no popup window is built
            // until an entry is clicked.
            menu.PlacementTarget=this;
            menu.IsOpen=true;
            return;
        }
        r??=regions[0];
        // The map is captured, so the popup keeps plotting the map it was opened with even if
        // Result is replaced later.
        var map=Result;
        var window=new Window{Title=$"DOSY - {r.Label} @ {column}", Owner=this,Width=820,Height=560,Background=(System.Windows.Media.Brush)Resources["Window"]!};
        var panel=new Grid{Margin=new Thickness(14)};panel.RowDefinitions.Add(new());panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var curve=new ScientificPlot{XAxisLabel="b (10⁻⁹ m² s⁻¹)",YAxisLabel=T("señal normalizada","normalized signal")};
        var png=new Button{Content="PNG",Style=(Style)Resources["Button"]!,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8)};
        // Exports the curve that is currently drawn, including its overlays, through the shared
        // PNG dialog.
        png.Click+=(_,_)=>PngExportDialog.SavePlot(window,curve,"ResinDrareDex_reference_attenuation.png",(path,options)=>curve.ExportPng(path,options));
        var choice=new ComboBox
        {
            ItemsSource=regions,
            DisplayMemberPath="Label",
            Width=360,
            Margin=new Thickness(0,0,0,8),
            Background=(System.Windows.Media.Brush)Resources["ControlBackground"]!,
            Foreground=(System.Windows.Media.Brush)Resources["Foreground"]!,
            BorderBrush=(System.Windows.Media.Brush)Resources["ControlBorder"]!
        };
        // Preselecting r makes the first update call show the region resolved above.
        choice.SelectedItem=r;
        var detail=new TextBlock
        {
            Foreground=(System.Windows.Media.Brush)Resources["Foreground"]!,
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,0,0,8)
        };
        // update reads the combo box's current selection rather than the outer r, so switching
        // regions in the popup redraws both the text and the curve.
        void update()
        {
            if(choice.SelectedItem is not DosyReferenceRegion r)return;
            // Two column ranges overlap when each starts at or before the other's end. For
            // example, 10–14 and 14–20 share column 14 and are listed.
            var others=Plot.ReferenceRegions
                .Where(other=>other!=r&&other.FirstColumn<=r.LastColumn&&other.LastColumn>=r.FirstColumn)
                .Select(other=>other.Label).ToArray();
            detail.Text=string.Concat(new[]
            {
                ReferenceCalibrationSummary(map),
                "\n\n",
                r.Describe(map,Plot.Corrected,UiText.Language),
                others.Length!=0?$"\n{T("Ventanas solapadas: ","Overlapping windows: ")}{string.Join(", ",others)}{T(". Revisar independencia; no son controles independientes.",". Review independence; not independent controls.")}":"",
                "\n\n",
                Plot.LocalReview(r.CenterColumn).Describe(map,Plot.Corrected,UiText.Language),
                "\n\n",
                T("Curva del BIN DOSY (no el punto de referencia): azul = datos con signo; naranja = ajuste mono orientativo; morado = reconstrucción del mapa. Se conservan todos los gradientes y la cola negativa. La ventana de referencia se delimita por señal, con límite de ±0,08 ppm: revise posibles solapamientos.","DOSY BIN curve (not the reference point): blue = signed data; orange = diagnostic mono fit; purple = map reconstruction. All gradients and negative tails are retained. Reference window follows signal, capped at ±0.08 ppm: review possible overlap.")
            });
            // The curve uses the region's center column, which can differ from the column that was
            // clicked.
            int j=r.CenterColumn;
            // Indices are sorted by b so the curve runs left to right. Multiplying b by 1e-9
            // matches the axis label's units.
            var order=Enumerable.Range(0,map.BValuesSi.Length).OrderBy(i=>map.BValuesSi[i]).ToArray();
            var b=order.Select(i=>map.BValuesSi[i]*1e-9).ToArray();
            var y=order.Select(i=>map.Spectra[i][j]).ToArray();
            // The scale is the largest absolute amplitude, so signs survive normalization: {-2, 5,
            // 3} becomes {-0.4, 1, 0.6}. The 1e-280 floor avoids dividing by zero on an all-zero
            // column.
            var scale=Math.Max(1e-280,y.Max(Math.Abs));
            // The fit's prediction is drawn as the orange diagnostic overlay, divided by the same
            // scale as the data.
            var fit=NativeScience.Fit(b,y,true);
            curve.XValues=b;curve.YValues=y.Select(v=>v/scale).ToArray();
            // The reconstruction sums Weights times exp(-b·D) over the measured D values. Weights
            // are stored column by column, so with three D values column 2 uses entries 6 to 8.
            // The result is divided by the data's scale.
            var reconstructed=b.Select((value,_)=>Enumerable.Range(0,map.MeasuredD.Length).Sum(i=>map.Weights[j*map.MeasuredD.Length+i]*Math.Exp(-value*map.MeasuredD[i]))/scale).ToArray();
            // Excluded columns show only the fit; the purple map reconstruction is added just for
            // included columns.
            curve.OverlaySeries=map.Excluded[j]
                ?new[]{new PlotCurve(b,fit.Prediction.Select(v=>v/scale).ToArray(),System.Windows.Media.Brushes.DarkOrange)}
                :new[]{new PlotCurve(b,fit.Prediction.Select(v=>v/scale).ToArray(),System.Windows.Media.Brushes.DarkOrange),
                       new PlotCurve(b,reconstructed,System.Windows.Media.Brushes.MediumPurple,Closed:true)};
        }
        // Only the region selector triggers a redraw; the rest of the popup is fixed once it is
        // built.
        choice.SelectionChanged+=(_,_)=>update();
        panel.Children.Add(curve);Grid.SetRow(curve,0);panel.Children.Add(png);Grid.SetRow(png,1);panel.Children.Add(choice);Grid.SetRow(choice,2);
        panel.Children.Add(detail);Grid.SetRow(detail,3);
        // update runs once before Show, so the window opens already filled.
        window.Content=panel;update();window.Show();
    }

    /// <summary>Spectrum-specific attenuation/BIN report for the selected slice.</summary>
    private void ShowBinReport()
    {
        if(Result is null||_selectedColumn is not int colIndex)return;
        // A null analysis means the column is a transition without its own BIN, and the message
        // below explains why nothing is plotted.
        var report=AnalyzeSelectedBin();
        if(report is null)
        {
            MessageBox.Show(this,
                T("Esta columna es una transición sin BIN relaxométrico independiente. "
                 +"No se sintetiza un BIN y no se recicla el soporte/fit espectral.",
                  "This column is a transition without an independent relaxometric BIN. "
                 +"No BIN is synthesized and the spectral support/fit is not recycled."),
                "DOSY",MessageBoxButton.OK,MessageBoxImage.Information);
            return;
        }
        var window=new Window{Title=$"DOSY - {report.Label} @ {colIndex}",Owner=this,Width=900,Height=620,Background=(System.Windows.Media.Brush)Resources["Window"]!};
        // Only row 4 is star-sized besides the plot, so the table sits below the plot, button,
        // checkbox and filter.
        var panel=new Grid{Margin=new Thickness(12)};panel.RowDefinitions.Add(new());panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new());panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var curve=new ScientificPlot{XAxisLabel="b (10⁻⁹ m² s⁻¹)",YAxisLabel=T("señal normalizada","normalized signal")};
        var all=new CheckBox{Content=T("Mostrar todos los experimentos rechazados","Show all rejected experiments"),Margin=new Thickness(0,8,0,0)};
        var png=new Button{Content="PNG",Style=(Style)Resources["Button"]!,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        png.Click+=(_,_)=>PngExportDialog.SavePlot(window,curve,"ResinDrareDex_attenuation_bin.png",(path,options)=>curve.ExportPng(path,options));
        var filter=new ComboBox{Width=250,Margin=new Thickness(0,8,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Background=(System.Windows.Media.Brush)Resources["ControlBackground"]!,Foreground=(System.Windows.Media.Brush)Resources["Foreground"]!,BorderBrush=(System.Windows.Media.Brush)Resources["ControlBorder"]!};
        var table=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single,Height=128,Background=(System.Windows.Media.Brush)Resources["Surface"]!,Foreground=(System.Windows.Media.Brush)Resources["Foreground"]!,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,HorizontalGridLinesBrush=(System.Windows.Media.Brush)Resources["Divider"]!,RowBackground=(System.Windows.Media.Brush)Resources["Surface"]!,AlternatingRowBackground=(System.Windows.Media.Brush)Resources["Window"]!,HeadersVisibility=DataGridHeadersVisibility.Column};
        // Each column binds to a property path on the rows that BinReportView places in the table.
        void addTableColumn(string header,string path,int width)=>table.Columns.Add(
            new DataGridTextColumn
            {
                Header=header,
                Binding=new System.Windows.Data.Binding(path),
                Width=width
            });
        addTableColumn(T("Exp.","Experiment"),"Number",52);
        addTableColumn(T("Valor (ppm)","Value (ppm)"),"ValuePpm",110);
        addTableColumn(T("Vc/G (mm⁻¹)","Vc/G (mm⁻¹)"),"PhysicalPositionMm",110);
        addTableColumn(T("área","area"),"Area",110);
        addTableColumn(T("pico","peak"),"Activity",90);
        addTableColumn(T("difusión","diffusion"),"Diffusion",95);
        addTableColumn(T("R²","R²"),"R2",75);
        addTableColumn(T("RMS","RMS"),"RmsResidual",85);
        addTableColumn(T("SNR","SNR"),"Snr",75);
        void update()
        {
            // A new BinReportView is built on every refresh. It redraws the plot, table and filter
            // from the checkbox state, the current correction flag and the current UI language.
            new BinReportView(report).Refresh(curve,table,filter,all.IsChecked==true,Plot.Corrected,UiText.Language);
        }
        // Checking or unchecking the box and changing the filter all rerun the same refresh.
        all.Checked+=(_,_)=>update();all.Unchecked+=(_,_)=>update();        filter.SelectionChanged+=(_,_)=>update();
        panel.Children.Add(curve);Grid.SetRow(curve,0);panel.Children.Add(png);Grid.SetRow(png,1);panel.Children.Add(all);Grid.SetRow(all,2);
        panel.Children.Add(filter);Grid.SetRow(filter,3);panel.Children.Add(table);Grid.SetRow(table,4);
        window.Content=panel;
        // The first refresh fills the plot, table and filter before the window is shown.
        update();window.Show();
    }
}
