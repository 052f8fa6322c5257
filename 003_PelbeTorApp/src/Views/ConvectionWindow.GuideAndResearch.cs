/*
 * Runs the guided workflow and the research panels of the convection window. AdvanceGuideAsync
 * refreshes the guide and then dispatches on its action ID to calculating, applying, navigating,
 * exporting or fixing the first blocking issue. ShowComplex and ComplexSelectionChanged fill the
 * complex-flow review with a tolerance-scaled profile and measured-versus-predicted echoes for one
 * ramp. The import, template, grid and pilot handlers share _cancel as a one-operation guard: it
 * is created before the first await and disposed and nulled in finally. _controls travels into
 * every FlowInput through CurrentInput, and SourceIssues reports the first missing prerequisite.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeTor.App.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow
{
    /// <summary>
    /// Refuses to run while any operation is active. The guide is refreshed before the switch so
    /// that GuideActionId reflects the current state.
    /// </summary>
    public async Task AdvanceGuideAsync()
    {
        if (_cancel is not null || WindowActivity.IsBusy(this))
        {
            ShowGuideError(L("Hay una operación en curso. Espere a que termine la barra de progreso antes de continuar.","An operation is running. Wait for the progress bar to finish before continuing.")); return;
        }
        RefreshGuide();
        GuideError.Visibility=Visibility.Collapsed;GuideFeedback.Visibility=Visibility.Collapsed;
        switch(GuideActionId)
        {
            // The guide is refreshed again after the awaited calculation, so the final state is
            // visible before control returns to the owner.
            case "finalize_control":await ApplyFinalCalculation(this,new RoutedEventArgs());RefreshGuide();ReturnToOwner();break;
            // _guideApplied is set only after ApplyControlAsync completes. There is no catch here,
            // so a failure leaves the flag unset and propagates to the caller.
            case "apply_control":await ApplyControlAsync();_guideApplied=true;RefreshGuide();ReturnToOwner();break;
            case "start_control":GuideControl_Click(this,new RoutedEventArgs());break;
            case "control_result":_guidePhysicalReview=false;_guideControlEditing=false;RefreshGuide();break;
            case "control_input":FocusGuideIssue();break;
            case "calculate_control":await CalculateGuidedControlAsync();break;
            case "continue":NavigateToSource(3);break;
            case "view_results":NavigateToSource(4);break;
            case "export":ExportDiagnostic_Click(this,new RoutedEventArgs());break;
            case "revision":ShowExpertView(RevisionTab);break;
            case "expert":ShowExpertView(ExpertTab);break;
            case "done":GuideFeedback.Text=L("El D del control ya está guardado. Puede consultar su método e informe; no hace falta aplicarlo otra vez.","Control D is already saved. You can view its method and report; no need to apply it again.");GuideFeedback.Visibility=Visibility.Visible;break;
            // Any ID not listed above is treated as a workflow issue ID and handed to RunIssue.
            default:RunIssue(GuideActionId);break;
        }
    }
    private void GuideSecondary_Click(object sender,RoutedEventArgs e)
    {
        // An unknown secondary action falls through and does nothing.
        switch(_guideSecondaryAction)
        {
            case "load_control":LoadControl_Click(sender,e);break;
            case "control_report":ControlReport_Click(sender,e);break;
            case "physical":GuidePhysical_Click(sender,e);break;
        }
    }
    /// <summary>
    /// Acts only on the first control issue; with no issues it returns silently. IDs that map to a
    /// form field get that field scrolled into view and focused, and any other ID is delegated to
    /// RunIssue.
    /// </summary>
    private void FocusGuideIssue()
    {
        var issue=ControlIssues().FirstOrDefault(); if(issue is null)return;
        ShowGuideError(issue.Text);
        FrameworkElement? target=issue.Id switch{"folder"=>GuideFolder,"ppm"=>GuidePpm,"confirm"=>GuideConfirm,"note"=>GuideNote,_=>null};
        if(target is not null){target.BringIntoView();target.Focus();}else RunIssue(issue.Id);
    }
    private void ShowGuideError(string text)
    {
        // Hides the feedback panel so error and feedback are never shown together. The text is
        // mirrored into the status bar.
        GuideFeedback.Visibility=Visibility.Collapsed;
        GuideError.Text=text;GuideError.Visibility=Visibility.Visible;StatusText.Text=text;GuideView.ScrollToTop();
    }
    private async void GuideCalculate_Click(object sender,RoutedEventArgs e)
    {
        // As an async void handler, this catch is the last place exceptions can be caught before
        // reaching the dispatcher. Cancellation gets its own message.
        try{await CalculateGuidedControlAsync();}catch(Exception ex){ShowGuideError(ex is OperationCanceledException?L("Cancelado; originales intactos.","Cancelled; originals unchanged."):ex.Message);}
    }
    private async Task CalculateGuidedControlAsync()
    {
        // Gate: if any control issue exists, nothing is calculated and the user is taken to the
        // first issue.
        if(ControlIssues().Length>0){FocusGuideIssue();return;}
        GuideError.Visibility=Visibility.Collapsed;
        await CalculateControlAsync(ControlFolderBox.Text,Number(ControlPpmBox),ControlConfirmed.IsChecked==true,ControlNoteBox.Text);
        // Leaves editing mode only after the calculation succeeded; an exception skips this.
        _guideControlEditing=false;RefreshGuide();GuideView.ScrollToTop();
    }

    private async void GuideRequirement_Click(object sender,RoutedEventArgs e)
    {
        // Ignores senders whose DataContext is not a GuidedRequirement. Unknown codes do nothing.
        if(sender is not FrameworkElement {DataContext:GuidedRequirement item})return;
        try
        {
            switch(item.Code)
            {
                case "engine":await PrepareGuidedEngineAsync();break;
                case "export":ExportDiagnostic_Click(sender,e);break;
                case "noise":NoiseInspector_Click(sender,e);break;
                case "plots":GuidePlots_Click(sender,e);break;
                // Opens the expert view and selects the tab at index 2.
                case "references":ShowExpertView();Tabs.SelectedIndex=2;break;
                case "expert":ShowExpertView(ExpertTab);break;
            }
        }
        catch(Exception ex){ShowGuideError(ex.Message);}
    }

    public async Task PrepareGuidedEngineAsync()
    {
        // Returns silently when busy. Without a PreparePhysicalEngine delegate it navigates to
        // source page 3 instead.
        if(_cancel is not null||WindowActivity.IsBusy(this))return;
        if(PreparePhysicalEngine is null){NavigateToSource(3);return;}
        using(WindowActivity.Begin(this,"Configurando TRAIn nativo; termFac sin cambios","Configuring native TRAIn; termFac unchanged"))
            await PreparePhysicalEngine();
        // Runs only if preparation did not throw. It then drops the control result and revision
        // and recomputes readiness and workflow.
        _guidePhysicalReview=false;InvalidateControl();ClearRevision();RefreshReadiness();RefreshWorkflow();
        StatusText.Text=L("Motor preparado; pulsa Analizar mis rampas. No se ha corregido ningún resultado ni cambiado termFac.","Engine prepared; select Analyze my ramps. No result has been corrected and termFac is unchanged.");
    }

    /// <summary>
    /// Record copy of the snapshot with Controls replaced, so imported controls are part of every
    /// input built here.
    /// </summary>
    private FlowInput CurrentInput(double width,FlowEncodingReview? encoding)=>Snapshot(width,encoding) with{Controls=_controls};

    private void ShowComplex(FlowDiagnosis d)
    {
        // Splits at the first blank line: the first part is the summary, the rest is the limits
        // text, which stays empty when there is no blank line.
        var text=FlowResearchText.Summary(d.ComplexReview,UiText.Language).Split("\n\n",2);
        ComplexSummaryText.Text=text[0];ComplexLimitsText.Text=text.Length>1?text[1]:"";
        ComplexModelBox.ItemsSource=(d.ComplexReview?.Models??Array.Empty<ComplexFlowFit>())
            .Select(m=>new ComplexChoice(m,FlowLabels.Model(m.Model,UiText.Language))).ToArray();
        // Preselects the preferred model; the selection stays null when no fit matches.
        ComplexModelBox.SelectedItem=ComplexModelBox.Items.Cast<ComplexChoice>()
            .FirstOrDefault(c=>c.Fit.Model==d.ComplexReview?.PreferredModel);
        ComplexRampBox.ItemsSource=d.Input.Ramps;ComplexRampBox.SelectedIndex=0;
        ComplexValidationGrid.ItemsSource=(d.ComplexReview?.Models??Array.Empty<ComplexFlowFit>())
            .SelectMany(m=>m.Folds.Select(f=>new{Model=FlowLabels.Model(m.Model,UiText.Language),Fold=f.Ramp,
                f.D,f.ShapeRmse,Absolute=f.AbsoluteRmse,f.Converged})).ToArray();
        // Only converged points with a finite objective are plotted.
        var profile=(d.ComplexReview?.Profile??Array.Empty<FlowProfilePoint>())
            .Where(p=>p.Converged&&double.IsFinite(p.Objective)).ToArray();
        ComplexProfilePlot.XValues=profile.Select(p=>Math.Log10(p.D)).ToArray();
        var best=d.ComplexReview?.Models.FirstOrDefault(m=>m.Model==d.ComplexReview.PreferredModel);
        // Tolerance is the larger of 5% of the best objective and 4 divided by twice the summed
        // real-point counts. Example: best objective 10 with ramps of 20 and 30 points gives
        // max(0.5, 4/100) = 0.5.
        var tolerance=Math.Max(.05*(best?.Objective??0),4.0/d.Input.Ramps.Sum(r=>2*r.Real.Length));
        // Y is log10(1 + excess/tolerance), with excess clamped at 0. With best 10 and tolerance
        // 0.5, an objective of 10.5 maps to log10(2), exactly on the orange line.
        ComplexProfilePlot.YValues=profile.Select(p=>Math.Log10(1+Math.Max(0,p.Objective-(best?.Objective??0))/tolerance)).ToArray();
        ComplexProfilePlot.OverlaySeries=profile.Length==0
            ?Array.Empty<PlotCurve>():[new PlotCurve(ComplexProfilePlot.XValues,Enumerable.Repeat(Math.Log10(2),profile.Length).ToArray(),Brushes.DarkOrange,true)];
        ComplexProfileCaption.Text=L("Perfil del modelo destacado: ","Highlighted-model profile: ")+
            FlowLabels.Model(d.ComplexReview?.PreferredModel??"",UiText.Language)+
            L(" · línea naranja: tolerancia operativa, no IC"," · orange line: operational tolerance, not CI");
        ComplexProfilePlot.ResetView();
        // Called directly so the echo plot redraws even when setting SelectedIndex to 0 did not
        // change the selection.
        ComplexSelectionChanged(this,new SelectionChangedEventArgs(SelectorEvent(),Array.Empty<object>(),Array.Empty<object>()));
    }

    private static RoutedEvent SelectorEvent()=>Selector.SelectionChangedEvent;

    private void ComplexSelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        // Returns while the plot does not exist yet or either selection is missing.
        if(ComplexEchoPlot is null||ComplexRampBox.SelectedItem is not FlowRamp ramp||
           ComplexModelBox.SelectedItem is not ComplexChoice choice)return;
        int set=ComplexRampBox.SelectedIndex;
        // The ramp index must have a matching prediction set in the chosen fit.
        if(set<0||set>=choice.Fit.RealPrediction.Length)return;
        // The primary series is hidden. Its doubled X values and joined real and imaginary Y
        // values only set the axis range, while the overlays draw measured and predicted curves in
        // blue for real and purple for imaginary.
        ComplexEchoPlot.PrimaryBrush=Brushes.Transparent;
        ComplexEchoPlot.XValues=[..ramp.BScaled,..ramp.BScaled];
        ComplexEchoPlot.YValues=[..ramp.Real,..ramp.Imaginary??Array.Empty<double>()];
        ComplexEchoPlot.OverlaySeries=[
            new PlotCurve(ramp.BScaled,ramp.Real,Brushes.SteelBlue,false,true,true),
            new PlotCurve(ramp.BScaled,ramp.Imaginary??Array.Empty<double>(),Brushes.MediumPurple,false,true,true),
            new PlotCurve(ramp.BScaled,choice.Fit.RealPrediction[set],Brushes.SteelBlue),
            new PlotCurve(ramp.BScaled,choice.Fit.ImaginaryPrediction[set],Brushes.MediumPurple)];
        ComplexEchoPlot.ResetView();
    }

    private void ImportControls_Click(object s,RoutedEventArgs e) {
        if(_cancel is not null)return;
        var dialog=new OpenFileDialog{Filter="Reviewed complex controls (*.json)|*.json"};
        if(dialog.ShowDialog(this) is not true)return;
        try{
            var loaded=JsonSerializer.Deserialize<FlowObservationControl[]>(File.ReadAllText(dialog.FileName),FlowAcquisitionGrid.ImportOptions)
                ??throw new InvalidDataException("Empty controls.");
            // `?.Reviewed==false` is true only for a present, unreviewed block, so a missing Scale
            // or Covariance passes. An unedited template from SaveControls fails here because it
            // is written with Reviewed false.
            if(loaded.Length==0||loaded.Any(c=>c is null||string.IsNullOrWhiteSpace(c.Signal)||string.IsNullOrWhiteSpace(c.Ramp)
                ||c.Scale?.Reviewed==false||c.Covariance?.Reviewed==false))
                throw new InvalidDataException("Review independent controls first. A template is not evidence.");
            // Replacing the controls resets _audit and the signal list, so SaveControls needs a
            // fresh analysis afterwards.
            _controls=loaded;_audit=default;SignalBox.ItemsSource=null;
            ClearRevision();
            RefreshReadiness();
            ComplexSummaryText.Text=StatusText.Text=L("Controles importados. Vuelva a Analizar convección; no se modifica ningún resultado.","Controls imported. Analyze convection again; no result is modified.");
        }catch(Exception ex){StatusText.Text=ex.Message;}
    }
    private void SaveControls_Click(object s,RoutedEventArgs e) {
        // The template needs _audit because entries are enumerated from its analysed signals and
        // ramps.
        if(_audit is null){StatusText.Text=L("Analice primero para asociar la plantilla a señales y rampas reales.","Analyze first to bind the template to actual signals and ramps.");return;}
        var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName="independent_controls_TEMPLATE.json"};
        if(dialog.ShowDialog(this) is not true)return;
        // Writes one entry per signal and ramp with a scale of 1 and 0 and Reviewed false.
        try{var template=_audit.Study.Signals.SelectMany(signal=>signal.Ramps.Select(ramp=>new FlowObservationControl(signal.Label,ramp.Id,
                    new FlowScaleControl(1,0,"REPLACE: independent control in SAME normalized echo units; not from held attenuation",false))))
                .ToArray();File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(template,JsonDefaults.Options));}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    private async void ImportGrid_Click(object s,RoutedEventArgs e)
    {
        if(_cancel is not null)return;
        var dialog=new OpenFileDialog{Filter="Measured S(b,a) JSON|*.json"};
        if(dialog.ShowDialog(this) is not true)return;
        // _cancel is set before the first await, so other handlers see the operation as running.
        _cancel=new();Busy(true);
        try{
            StatusText.Text=L("Comprobando malla física y límites de señal…","Checking physical grid and signal bounds…");
            var token=_cancel.Token;
            var json=await File.ReadAllTextAsync(dialog.FileName,token);
            var input=JsonSerializer.Deserialize<FlowGridInput>(json,FlowAcquisitionGrid.ImportOptions)
                ?? throw new InvalidDataException("Empty grid.");
            // Analysis runs on the thread pool with the same token, which keeps the UI responsive
            // and cancellable.
            var review=await Task.Run(()=>FlowAcquisitionGrid.Analyze(input,token),token);
            string output=await FlowAcquisitionGrid.Save(input,review,dialog.FileName,OutputRoot,token);
            GridReviewText.Text=FlowAcquisitionGrid.Text(input,review,UiText.Language)+"\n\n"+output;
            // The report path is kept for GridReport_Click; the button is enabled only after a
            // successful save.
            _gridReport=Path.Combine(output,"report.html");GridReportButton.IsEnabled=true;
            StatusText.Text=L("Malla revisada y exportada; independiente del diagnóstico de las rampas y sin cambiar masas.","Grid reviewed and exported; independent of ramp diagnosis, with no mass changes.");
        }catch(Exception ex){StatusText.Text=ex is OperationCanceledException?L("Cancelado.","Cancelled."):ex.Message;}
        finally{_cancel.Dispose();_cancel=null;Busy(false);}
    }
    private async void Pilot_Click(object s,RoutedEventArgs e)
    {
        if(_cancel is not null)return;
        // Same guard and cleanup pattern as ImportGrid_Click.
        _cancel=new();Busy(true);
        try{
            StatusText.Text=L("Preparando protocolo piloto…","Preparing pilot protocol…");
            string output=await FlowPilot.Export(OutputRoot,_cancel.Token);
            StatusText.Text=L("Piloto exportado; diseño matemático, NO programa de pulsos: ","Pilot exported; mathematical design, NOT a pulse program: ")+output;
        }catch(Exception ex){StatusText.Text=ex.Message;}
        finally{_cancel.Dispose();_cancel=null;Busy(false);}
    }
    private void GridReport_Click(object s,RoutedEventArgs e)
    {
        // Opens the report through the shell. A missing path or file does nothing.
        if(_gridReport is not null&&File.Exists(_gridReport))try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_gridReport){UseShellExecute=true});}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    /// <summary>
    /// Init-only hooks supplied by the window's creator; each may be null.
    /// </summary>
    public Func<string,Task>? OpenSourceProject { get; init; }
    public Action<int>? NavigateSourcePage { get; init; }
    public Func<Task<string>>? SavedControlFolder { get; init; }
    /// <summary>
    /// Commas become dots and the text is parsed with invariant culture, so "0,035" reads as 0.035.
    /// "NaN" parses but fails the finiteness check, and zero or negative values fail the final
    /// test.
    /// </summary>
    private bool ValidWidth() => double.TryParse(WidthBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && double.IsFinite(width) && width > 0;
    /// <summary>
    /// Falls back to a width of .035 when the box is invalid, so the other checks can still run.
    /// Any exception while building the input yields null.
    /// </summary>
    private FlowInput? TryCurrentInput() { try { return CurrentInput(ValidWidth() ? Number(WidthBox) : .035, _encoding); } catch { return null; } }
    /// <summary>
    /// Returns at most one issue, checked in the order project, width, signals. An empty array
    /// means the source is ready.
    /// </summary>
    private WorkflowIssue[] SourceIssues()
    {
        var input=TryCurrentInput();
        if(input is null||string.IsNullOrWhiteSpace(input.DataRoot)||!Directory.Exists(input.DataRoot))
            return[new WorkflowIssue("project",L("No hay una adquisición cargada. Abra su proyecto antes de analizar o calcular D.","No acquisition is loaded. Open your project before analyzing or calculating D."),L("Abrir proyecto","Open project"))];
        if(!ValidWidth())
            return[new WorkflowIssue("width",L("El semiancho de extracción debe ser un número finito mayor que cero (± ppm).","Extraction half-width must be a finite number greater than zero (± ppm)."),L("Revisar extracción","Review extraction"))];
        // Only the first sample's peaks are checked for an enabled peak.
        if(input.Samples.Length==0||!input.Samples[0].Peaks.Any(p=>p.Enabled))
            return[new WorkflowIssue("signals",L("Falta una señal de muestra seleccionada. Marque su pico o región en Espectro y señales.","No sample signal is selected. Select its peak or region in Spectrum and peaks."),L("Seleccionar señales","Select signals"))];
        return Array.Empty<WorkflowIssue>();
    }
}
