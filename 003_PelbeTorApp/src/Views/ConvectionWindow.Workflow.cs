/*
 * Runs the convection window's guided workflow. It turns the state of the loaded acquisition and
 * the no-convection control into an ordered list of blocking steps, and refreshes banners, titles
 * and buttons from that list. RunIssue sends each step id to the control or action that resolves
 * it. Run_Click reads, analyzes and saves a diagnosis on background tasks, and _cancel serves as
 * the shared "calculation running" flag checked by Busy and the other handlers. Edits to control
 * inputs invalidate any computed control link and refresh the checklist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow
{
    /// <summary>
    /// Picks the Spanish text only when UiText.Language is exactly "es"; any other value, including
    /// null, gives the English text.
    /// </summary>
    private static string L(string es,string en)=>UiText.Language=="es"?es:en;

    public required Func<double,FlowEncodingReview,FlowInput> Snapshot{get;init;}
    public Func<FlowAudit,string,Task>? DiagnosticReady{get;init;}
    public Func<string,Task>? UseRevision{get;init;}
    public Action? AskBeatrix{get;init;}
    public required string OutputRoot{get;init;}
    /// <summary>
    /// Starts at "project", one of the step ids RunIssue handles.
    /// </summary>
    public string GuideActionId{get;private set;}="project";
    private string _guideSecondaryAction="";
    private FlowObservationControl[] _controls=[];
    public string ReportLanguage{get;init;}="en";

    /// <summary>Blocking steps for the exact loaded acquisition and signal. The same rule activates/advances the relevant tab.</summary>
    public WorkflowIssue[] ControlIssues()
    {
        // Source problems short-circuit the control checks, so the control checklist only ever
        // shows control steps once the acquisition itself is ready. ControlNext_Click and the
        // checklist both act on the first entry, so the order of the checks below is the order the
        // user is led through.
        var issues=SourceIssues().ToList();
        if(issues.Count>0)return issues.ToArray();
        var input=TryCurrentInput();
        // A diagnosis counts as current only if it has the v6 schema string and its study request
        // matches the current input. Because of the else-if, the signal check runs only when the
        // diagnosis is current, and the selection must be a sample FlowDiagnosis rather than a
        // reference.
        if(_audit is not {Schema:"resinatonce.flow.v6"} || !ControlDiffusionService.ContextMatches(input,_audit.Study.Request))
            issues.Add(new("diagnosis",L("Falta un diagnóstico actual de la adquisición que desea evaluar. Pulse Analizar convección; no se aplicará ninguna corrección.","A current diagnosis of the acquisition to assess is missing. Select Analyze convection; no correction will be applied."),L("Analizar convección","Analyze convection")));
        else if(SignalBox.SelectedItem is not FlowDiagnosis {Input.IsReference:false})
            issues.Add(new("signal",L("Seleccione una señal de muestra en SEÑAL REVISADA, no una referencia interna.","Select a sample signal under REVIEWED SIGNAL, not an internal standard."),L("Seleccionar señal","Select signal")));
        // The message ends with the current count; with two ramps selected it reads "...currently
        // 2.".
        if(input!.Samples.Length<3)issues.Add(new("ramps",L("Esta ruta requiere al menos tres rampas del control. Marque las rampas de esta preparación en Proyecto y lote; ahora hay ","This route requires at least three control ramps. Select this preparation's ramps in Project and batch; currently ")+input.Samples.Length+".",L("Revisar rampas","Review ramps")));
        // An empty or nonexistent folder is reported first. Only an existing folder is then
        // compared with the acquisition root, so choosing the same root gives a different "folder"
        // issue.
        if(string.IsNullOrWhiteSpace(ControlFolderBox.Text)||!Directory.Exists(ControlFolderBox.Text))issues.Add(new("folder",L("Seleccione una carpeta control existente, distinta de la adquisición evaluada.","Choose an existing control folder, different from the assessed acquisition."),L("Seleccionar control","Choose control")));
        else if(ControlDiffusionService.SameRoot(ControlFolderBox.Text,input.DataRoot))issues.Add(new("folder",L("Ha elegido la misma adquisición como control. Seleccione la medida independiente sin convección.","The same acquisition was selected as control. Choose the independent no-convection measurement."),L("Cambiar control","Change control")));
        // Commas become dots before an invariant-culture parse, so "3,5" and "3.5" both give 3.5.
        // NaN and infinities are rejected even when they parse.
        if(!double.TryParse(ControlPpmBox.Text.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var ppm)||!double.IsFinite(ppm))issues.Add(new("ppm",L("Introduzca la región equivalente del control en ppm; admite coma o punto decimal.","Enter the corresponding control region in ppm; comma or decimal point is accepted."),L("Introducir ppm","Enter ppm")));
        if(ControlConfirmed.IsChecked is not true)issues.Add(new("confirm",L("Confirme que es la misma preparación, composición y concentración, y que ha revisado la región equivalente.","Confirm the same preparation, composition and concentration, and that you reviewed the corresponding region."),L("Revisar confirmación","Review confirmation")));
        // The note is trimmed before counting. Fourteen visible characters plus spaces still raise
        // the issue, and the message reports 14.
        if(ControlNoteBox.Text.Trim().Length<15)issues.Add(new("note",L("Documente la correspondencia: mínimo 15 caracteres; escritos ","Document correspondence: at least 15 characters; entered ")+ControlNoteBox.Text.Trim().Length+".",L("Completar nota","Complete note")));
        return issues.ToArray();
    }

    /// <summary>
    /// Recomputes both checklists and updates every workflow banner, button and title from them.
    /// </summary>
    private void RefreshWorkflow()
    {
        // Skips work before the window is initialized or while a refresh is already running,
        // because setting ItemsSource or text can fire handlers that call back in. The flag is
        // reset in finally so an exception cannot block later refreshes.
        if(!IsInitialized||_refreshingWorkflow||ControlChecklist is null)return;_refreshingWorkflow=true;try{
            // The window counts as busy while a calculation owns _cancel or any WindowActivity is
            // open. Action buttons are disabled then, but their labels still update.
            var sourceIssues=SourceIssues();var input=TryCurrentInput();var busy=_cancel is not null||WindowActivity.IsBusy(this);
            Scope.Text=input is null||string.IsNullOrWhiteSpace(input.DataRoot)?L("Sin adquisición cargada","No acquisition loaded"):input.DataRoot+" · "+input.Samples.Length+L(" rampas seleccionadas"," selected ramps");
            // && binds tighter than ||, so the banner is hidden in guided mode, or when there are
            // no source issues and an audit exists.
            SourceBanner.Visibility=IsGuided||sourceIssues.Length==0&&_audit is not null?Visibility.Collapsed:Visibility.Visible;
            SourceStepText.Text=sourceIssues.FirstOrDefault()?.Text??L("Adquisición cargada. Analice las rampas o abra una revisión guardada para seleccionar una señal.","Acquisition loaded. Analyze the ramps or open a saved review to select a signal.");
            SourceNextButton.Content=sourceIssues.FirstOrDefault()?.Action??L("Analizar convección","Analyze convection");SourceNextButton.IsEnabled=!busy;
            // The open-project button is hidden when the first step is "project", since
            // SourceNextButton already performs that action.
            SourceOpenButton.IsEnabled=!busy&&OpenSourceProject is not null;SourceOpenButton.Visibility=sourceIssues.FirstOrDefault()?.Id=="project"?Visibility.Collapsed:Visibility.Visible;
            RunButton.IsEnabled=!busy;RunButton.Content=sourceIssues.Length>0?L("Preparar adquisición","Prepare acquisition"):L("Analizar convección","Analyze convection");
            var issues=ControlIssues();ControlChecklist.ItemsSource=issues;
            // The title has three states: a computed control link, no issues, or a count of
            // pending steps. With two issues it reads "Before calculating: 2 steps remaining";
            // with one it uses the singular.
            ControlChecklistTitle.Text=_controlLink is not null?L("Coeficiente calculado · listo para usar como resultado separado","Coefficient calculated · ready to use as a separate result"):issues.Length==0?L("Preparado: se ajustarán las atenuaciones del control","Ready: control attenuations will be fitted"):L("Antes de calcular: ","Before calculating: ")+issues.Length+(issues.Length==1?L(" paso pendiente"," step remaining"):L(" pasos pendientes"," steps remaining"));
            ControlChecklistNote.Text=_controlLink is not null?L("El resultado procede de otra adquisición. No aprueba la corrección física de esta señal.","The result comes from another acquisition. It does not approve physical correction of this signal."):issues.FirstOrDefault()?.Text??L("Puede iniciar el cálculo. Ruido, calibración e incertidumbre siguen sujetos a revisión.","You can start calculation. Noise, calibration and uncertainty remain subject to review.");
            CalculateControlButton.Content=issues.Length==0?L("Calcular D en el control y comprobar estabilidad","Calculate control D and check stability"):L("Revisar requisitos antes de calcular","Review requirements before calculation");CalculateControlButton.IsEnabled=!busy;LoadControlButton.IsEnabled=!busy;
            // The next button and the problems expander appear only while steps are pending and no
            // control link exists. Once a link exists, the whole checklist border is hidden.
            ControlNextButton.Visibility=issues.Length>0&&_controlLink is null?Visibility.Visible:Visibility.Collapsed;
            ControlNextButton.Content=issues.FirstOrDefault()?.Action;ControlNextButton.IsEnabled=!busy;
            ControlProblemsExpander.Visibility=issues.Length>0&&_controlLink is null?Visibility.Visible:Visibility.Collapsed;
            ControlChecklistBorder.Visibility=_controlLink is null?Visibility.Visible:Visibility.Collapsed;
            RefreshGuide();
        }finally{_refreshingWorkflow=false;}}

    /// <summary>
    /// Shows the message in both the error line and the status bar, opens the setup section and
    /// scrolls up so the message is visible. It then refreshes; in guided mode the guide also shows
    /// the error.
    /// </summary>
    private void ShowControlProblem(string text)
    {
        ControlError.Text=text;ControlError.Visibility=Visibility.Visible;StatusText.Text=text;ControlSetup.IsExpanded=true;ControlScroll.ScrollToTop();RefreshWorkflow();
        if(IsGuided)ShowGuideError(text);
    }

    /// <summary>Keeps context-sensitive validation visible whenever the convection tab becomes current.</summary>
    public void RefreshCurrentContext()
    {
        // Does nothing after close or during any calculation, so activation cannot invalidate a
        // result that is still being produced.
        if(_closed||_cancel is not null||WindowActivity.IsBusy(this))return;
        // A saved control result is rechecked against the current acquisition and selection. Only
        // InvalidOperationException is treated as a mismatch: the link is dropped and the user is
        // told to review the steps. Other exceptions propagate.
        if(_controlLink is not null)try{EnsureControlContext(_controlLink.Result);}catch(InvalidOperationException){InvalidateControl();ShowControlProblem(UiText.Language=="es"?"La adquisición o selección ha cambiado. Revise los pasos antes de usar el D guardado.":"The acquisition or selection changed. Review the steps before using saved D.");}
        RefreshReadiness();RefreshWorkflow();
    }

    /// <summary>
    /// With no pending step, both next buttons fall back to running the diagnosis.
    /// </summary>
    private void SourceNext_Click(object sender,RoutedEventArgs e)=>RunIssue(SourceIssues().FirstOrDefault()?.Id??"diagnosis");
    private void ControlNext_Click(object sender,RoutedEventArgs e)=>RunIssue(ControlIssues().FirstOrDefault()?.Id??"diagnosis");
    private void ControlIssue_Click(object sender,RoutedEventArgs e){if(sender is FrameworkElement {DataContext:WorkflowIssue issue})RunIssue(issue.Id);}
    /// <summary>
    /// Maps a step id from SourceIssues or ControlIssues to the UI action that resolves it; an
    /// unknown id does nothing. "signals" and "ramps" open source pages 1 and 0 in the main window.
    /// </summary>
    private void RunIssue(string id){switch(id){
        case "project":OpenSource_Click(this,new());break;
        case "signals":NavigateToSource(1);break;
        case "ramps":NavigateToSource(0);break;
        case "diagnosis":Run_Click(this,new());break;
        case "signal":SignalBox.Focus();SignalBox.IsDropDownOpen=true;break;
        case "width":ShowExpertView(null);ExtractionOptions.IsExpanded=true;WidthBox.BringIntoView();WidthBox.Focus();break;
        case "folder":ChooseControl_Click(this,new());break;
        case "ppm":ControlSetup.IsExpanded=true;ControlPpmBox.BringIntoView();ControlPpmBox.Focus();break;
        case "confirm":ControlSetup.IsExpanded=true;ControlConfirmed.BringIntoView();ControlConfirmed.Focus();break;
        case "note":ControlSetup.IsExpanded=true;ControlNoteBox.BringIntoView();ControlNoteBox.Focus();break;}}
    private void NavigateToSource(int page){
        // Without a main-window callback, the step cannot be resolved here, so only a guide error
        // is shown.
        if(NavigateSourcePage is null){ShowGuideError(L("Esta ventana no está conectada a la ventana principal. Ábrala desde su proyecto para continuar a Resultados o al análisis.","This window is not connected to the main window. Open it from your project to continue to Results or analysis."));return;}
        // Passing true closes this window even when it has no owner, leaving the main window to
        // show the requested page.
        NavigateSourcePage(page);ReturnToOwner(true);}
    /// <summary>
    /// With no owner and closeStandalone false, the window stays open. Otherwise it closes, and an
    /// owner is restored from minimized and activated.
    /// </summary>
    private void ReturnToOwner(bool closeStandalone=false){var owner=Owner;if(owner is null&&!closeStandalone)return;Close();
        if(owner is not null){if(owner.WindowState==WindowState.Minimized)owner.WindowState=WindowState.Normal;owner.Activate();}}

    private async void OpenSource_Click(object sender,RoutedEventArgs e)
    {
        // The project loader is supplied by the main window; without it, the problem is shown
        // instead of opening a dialog.
        if(OpenSourceProject is null){ShowControlProblem(L("Abra el proyecto desde la ventana principal antes de continuar.","Open the project from the main window before continuing."));return;}
        var dialog=new OpenFileDialog{Title=L("Abrir proyecto de la adquisición evaluada","Open assessed acquisition project"),Filter="ResinDrareDex project (*.json)|*.json"};
        if(dialog.ShowDialog(this)!=true)return;
        // Load failures surface as a control problem instead of escaping the async void handler.
        try{await OpenSourceProjectAsync(dialog.FileName);}catch(Exception ex){ShowControlProblem(ex.Message);}
    }
    /// <summary>Opens an existing project selected from a guided workflow and clears convection state tied to the previous file.</summary>
    public async Task OpenSourceProjectAsync(string path)
    {
        // Throws instead of loading while a calculation is running, because the state cleared
        // below is still in use by that calculation.
        if(OpenSourceProject is null||_cancel is not null)throw new InvalidOperationException("Project loading is unavailable while calculating.");
        using(WindowActivity.Begin(this,"Abriendo proyecto y verificando resultados","Opening project and verifying results")){
            await OpenSourceProject(path);
            // Clearing happens only after the load succeeds, so a failed load keeps the previous
            // diagnosis and control inputs. Afterwards, outside the activity scope, readiness and
            // the workflow are refreshed and any saved control result for the new project is
            // restored.
            _audit=null;_encoding=null;_controls=[];_folder=null;ClearRevision();InvalidateControl();SignalBox.ItemsSource=null;ControlScopeText.Text="";ControlFolderBox.Text="";ControlPpmBox.Text="";ControlConfirmed.IsChecked=false;ControlNoteBox.Text="";ControlError.Visibility=Visibility.Collapsed;
        }RefreshReadiness();RefreshWorkflow();await RestoreSavedControlAsync();
    }
    /// <summary>Restores the saved convection result, if any; a failure is shown as a problem requiring review.</summary>
    public async Task RestoreSavedControlAsync()
    {
        // Without a saved-folder provider, or during a calculation, nothing is restored.
        if(SavedControlFolder is null||_cancel is not null)return;
        // A null folder means no saved control, and the checklist simply stays pending.
        try{var control=await SavedControlFolder();if(control is not null)await LoadControlRevisionAsync(control);}
        catch(Exception ex){ShowControlProblem(UiText.Language=="es"?"El resultado guardado necesita revisión: "+ex.Message:"Saved result requires review: "+ex.Message);}
        finally{RefreshWorkflow();}
    }

    public ConvectionWindow()
    {
        InitializeComponent();
        // Closing cancels any running calculation, and _closed makes later RefreshCurrentContext
        // calls no-ops.
        Closed+=(_,_)=>{_closed=true;_cancel?.Cancel();};
        // Busy(false) on load sets the initial enabled state of every action button.
        Loaded+=(_,_)=>Busy(false);
        // Re-validates the saved control each time the window regains focus, since the main window
        // may have changed the acquisition meanwhile.
        Activated+=(_,_)=>{if(IsLoaded)RefreshCurrentContext();};
        SourcesText.Text=string.Join("\n\n",ConvectionGuidance.Documents(UiText.Language).Select(d=>d.Title+"\n"+d.Text+"\n"+d.Source));
        foreach(var box in new[]{ReviewBox,MinD,MaxD,BinsBox})box.TextChanged+=(_,_)=>RefreshReadiness();
        SecondaryAdvisor.Register(this,BeatrixContext);
        // Any change to folder, ppm or note invalidates a computed D. A folder change also clears
        // the confirmation, so a new control must be confirmed again.
        foreach(var box in new[]{ControlFolderBox,ControlPpmBox,ControlNoteBox})box.TextChanged+=(_,_)=>{InvalidateControl();RefreshWorkflow();};
        ControlFolderBox.TextChanged+=(_,_)=>ControlConfirmed.IsChecked=false;
        // Unchecking invalidates the result, while checking only refreshes, because confirming
        // alone does not compute anything.
        ControlConfirmed.Unchecked+=(_,_)=>{InvalidateControl();RefreshWorkflow();};
        ControlConfirmed.Checked+=(_,_)=>RefreshWorkflow();
        // The extraction width affects the control calculation, so changing it invalidates the
        // control as well as readiness.
        WidthBox.TextChanged+=(_,_)=>{InvalidateControl();RefreshReadiness();RefreshWorkflow();};
        foreach(var box in new[]{WidthBox,MinD,MaxD,BinsBox})box.TextChanged+=(_,_)=>RefreshTuningStatus();
        JointCheck.Click+=(_,_)=>RefreshTuningStatus();
        RefreshTuningStatus();
    }

    private void RefreshTuningStatus()
    {
        // Standard means width 0.035, minimum D 0.001, maximum D 10, 256 bins and joint fitting
        // on. Any one deviation switches to the custom-settings message.
        FlowTuningStatus.Text=!IsStandard(WidthBox,0.035)||!IsStandard(MinD,0.001)||!IsStandard(MaxD,10)||!IsStandard(BinsBox,256)||JointCheck.IsChecked is not true
            ?L("Algoritmo · ajustes personalizados conservados · revise Avanzado","Algorithm · custom settings retained · review Advanced")
            :L("Algoritmo · valores estándar","Algorithm · standard values");
    }

    private void RestoreStandardFlow_Click(object sender,RoutedEventArgs e)
    {
        if(_cancel is not null)return;
        // Writes back the same standard values the status check compares against; the TextChanged
        // handlers then refresh and invalidate as for manual edits.
        WidthBox.Text="0.035";MinD.Text="0.001";MaxD.Text="10";BinsBox.Text="256";JointCheck.IsChecked=true;RefreshTuningStatus();
    }

    /// <summary>
    /// Accepts a comma decimal like the ppm check, but throws FormatException on unparsable text.
    /// In Run_Click that exception is caught and shown in the status bar.
    /// </summary>
    private static double Number(TextBox box)=>double.Parse(box.Text.Replace(',','.'),CultureInfo.InvariantCulture);

    private void Busy(bool active)
    {
        // Only one activity is opened per calculation, and its cancel callback cancels the current
        // _cancel. Busy(false) disposes it and clears the field.
        if(active){if(_activity is null)_activity=WindowActivity.Begin(this,"Cálculo de difusión y flujo en curso","Diffusion and flow calculation running",()=>_cancel?.Cancel(),false,()=>StatusText.Text);}
        else{_activity?.Dispose();_activity=null;}
        RunButton.IsEnabled=OpenReviewButton.IsEnabled=EncodingButton.IsEnabled=TemplateButton.IsEnabled=WidthBox.IsEnabled=JointCheck.IsEnabled=RestoreStandardFlow.IsEnabled=!active;
        CancelButton.IsEnabled=active;BeatrixButton.IsEnabled=!active;
        SignalBox.IsEnabled=RampBox.IsEnabled=ModelBox.IsEnabled=!active;
        ImportControlsButton.IsEnabled=SaveControlsButton.IsEnabled=ImportGridButton.IsEnabled=PilotButton.IsEnabled=!active;
        RefreshReadiness();
        // Inversion needs an idle window, an audit and a selected diagnosis, so it is re-evaluated
        // after RefreshReadiness.
        InvertButton.IsEnabled=!active&&_audit is not null&&SignalBox.SelectedItem is FlowDiagnosis;
        ExportDiagnosticButton.IsEnabled=!active&&_audit is not null;
        ControlRouteButton.IsEnabled=ControlTab.IsEnabled=!active;
        RefreshWorkflow();
    }

    private async void Run_Click(object sender,RoutedEventArgs e)
    {
        // Ignores clicks while a calculation already owns _cancel.
        if(_cancel is not null)return;
        var issue=SourceIssues().FirstOrDefault();
        // If the acquisition is not ready, the click is redirected to the step that fixes it
        // instead of starting the analysis.
        if(issue is not null){StatusText.Text=issue.Text;RefreshWorkflow();RunIssue(issue.Id);return;}
        StatusText.Text=L("Preparando las atenuaciones para el diagnóstico…","Preparing attenuations for diagnosis…");
        // _cancel is set before Busy(true), so every busy check and the activity's cancel callback
        // see the running calculation. The previous audit, revision, lists and plots are cleared
        // so stale results are not shown. The finally block disposes and nulls _cancel and calls
        // Busy(false) on success, cancellation and error alike.
        _cancel=new CancellationTokenSource();Busy(true);_audit=null;ClearRevision();InvertButton.IsEnabled=false;
        SignalBox.ItemsSource=null;RampBox.ItemsSource=null;ModelBox.ItemsSource=null;RampsGrid.ItemsSource=null;ModelsGrid.ItemsSource=null;LeaveGrid.ItemsSource=null;DecisionText.Text="";
        foreach(var plot in new ScientificPlot[]{TrendPlot,EchoPlot,ResidualPlot,PhasePlot,ComparisonTrendPlot,ComparisonEchoPlot}){plot.XValues=[];plot.YValues=[];plot.SecondaryYValues=[];plot.OverlaySeries=null;}
        ComparisonTrendLegend.Children.Clear();ComparisonEchoLegend.Children.Clear();ExportDiagnosticButton.IsEnabled=false;
        try{
            // Width and joint mode are read on the UI thread before the background work starts, so
            // later edits do not change a running analysis.
            var input=CurrentInput(Number(WidthBox),_encoding);var joint=JointCheck.IsChecked is true;var token=_cancel.Token;
            // Progress is created on the UI thread, so status reports from the background tasks
            // update StatusText on that thread.
            var progress=new Progress<string>(s=>StatusText.Text=s);
            // Reading and analysis run on the thread pool with the same token, so Cancel surfaces
            // as OperationCanceledException from either stage.
            var study=await Task.Run(()=>ConvectionDataService.Read(input,progress,token),token);
            var audit=await Task.Run(()=>ConvectionDataService.Analyze(study,joint,progress,token),token);
            // The audit is saved under OutputRoot before DiagnosticReady is called with the saved
            // folder, and only then is it shown. A failure in saving or in the callback leaves the
            // audit unshown and reports the message.
            _folder=await ConvectionDataService.Save(audit,OutputRoot,token);FolderButton.IsEnabled=true;
            if(DiagnosticReady is not null)await DiagnosticReady(audit,_folder);
            ShowAudit(audit);
            StatusText.Text=L("Diagnóstico guardado y asociado a los informes. Los valores originales no se han corregido.","Diagnosis saved and linked to reports. Original values have not been corrected.");
        }
        catch(OperationCanceledException){StatusText.Text=L("Cancelado; no se ha activado ninguna corrección.","Cancelled; no correction was activated.");}
        catch(Exception ex){StatusText.Text=ex.Message;}
        finally{_cancel.Dispose();_cancel=null;Busy(false);}
    }
}
