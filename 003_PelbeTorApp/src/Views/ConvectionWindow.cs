/*
 * Runs the check of a sample signal's diffusion coefficient against a separate control acquisition
 * that has no convection. The user picks a control folder, and the data is read, analysed and
 * turned into a coefficient on background threads, then saved, shown and optionally handed to the
 * owner window through injected callbacks. A saved result can also be reloaded from its folder.
 * _controlLink holds the active result, and InvalidateControl clears it with the guide flags
 * whenever the scope changes. A non-null _cancel marks work in progress and blocks new
 * calculations and applies, and RefreshReadiness turns the pending review blockers into the
 * correction step's texts and button states.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using PelbeTor.App.Controls;
using PelbeTor.Core;
namespace PelbeTor.App.Views;

public partial class ConvectionWindow : Window
{
#region Control de difusión libre
/// <summary>
/// Active computed or loaded control result; null means no coefficient is on screen and apply and
/// report stay disabled.
/// </summary>
ControlDiffusionLink? _controlLink;
/// <summary>
/// The editing and physical-review flags steer ShowGuide; the two applied flags mirror whether the
/// owner reports this result's folder as active.
/// </summary>
bool _guideControlEditing, _guidePhysicalReview, _guideApplied, _guideFinalApplied;
string? _gridReport;
bool _refreshingWorkflow;
/// <summary>
/// _cancel doubles as the busy marker, and _closed is checked after awaits before the view is
/// touched again.
/// </summary>
FlowAudit? _audit;FlowEncodingReview? _encoding;CancellationTokenSource? _cancel;string _folder="",_report="",_revisionFolder="";IDisposable? _activity;bool _closed;
/// <summary>
/// Owner-supplied callbacks; when UseControlDiffusion is null the apply button stays disabled and
/// ApplyControlAsync throws, and null query callbacks count as not applied.
/// </summary>
public Func<string,Task>? UseControlDiffusion{get;init;}
public Func<string,bool>? IsControlDiffusionActive{get;init;}
public Func<string,CancellationToken,Task>? UseControlMolecular{get;init;}
public Func<string,bool>? IsControlMolecularActive{get;init;}
public Func<string>? FinalCalculationProgress{get;init;}
void ControlRoute_Click(object sender,RoutedEventArgs e)
{
    // In guided mode the guide reopens instead, going straight to control editing only when no
    // result exists yet.
    if(IsGuided)
    {
        _guidePhysicalReview=false;
        _guideControlEditing=_controlLink==null;
        ShowGuide();
        return;
    }
    Tabs.SelectedItem=ControlTab;
    RefreshWorkflow();
    ControlScroll.ScrollToTop();
}
void ChooseControl_Click(object sender,RoutedEventArgs e)
{
    var dlg=new OpenFolderDialog{Title=L("Adquisición control sin convección","No-convection control acquisition")};
    if(dlg.ShowDialog(this)==true)
    {
        ControlFolderBox.Text=dlg.FolderName;
        // A new folder clears the confirmation, so the user must confirm correspondence again for
        // that acquisition.
        ControlConfirmed.IsChecked=false;
    }
}
/// <summary>
/// Drops the active coefficient and both applied flags; each control is null-checked, so the method
/// also runs while a control is unset.
/// </summary>
void InvalidateControl()
{
    _controlLink=null;
    _guideApplied=false;
    _guideFinalApplied=false;
    if(ApplyControlButton!=null)ApplyControlButton.IsEnabled=false;
    if(ControlReportButton!=null)ControlReportButton.IsEnabled=false;
    if(ControlValueText!=null)ControlValueText.Text=L("Pendiente de calcular o cargar un coeficiente","Calculate or load a coefficient");
    if(ControlOriginText!=null)ControlOriginText.Text="";
    if(ControlResultText!=null)ControlResultText.Text=L("Borrador sin coeficiente activo. Calcule o vuelva a cargar un resultado que corresponda a esta selección.","Draft without an active coefficient. Calculate or reload a result matching this selection.");
}
void ControlScope()
{
    InvalidateControl();
    ControlConfirmed.IsChecked=false;
    if(_audit==null||SignalBox.SelectedItem is not FlowDiagnosis d)return;
    // Invariant "G10" keeps up to ten significant digits whatever the UI culture is.
    ControlPpmBox.Text=d.Input.Ppm.ToString("G10",System.Globalization.CultureInfo.InvariantCulture);
    // Lists the data root, signal label, ppm, half width and each sample's experiment expression,
    // so the user can match them against the control.
    ControlScopeText.Text=L("Origen evaluado: ",  "Reviewed source: ")+_audit.Study.Request.DataRoot+"\n"+d.Input.Label+" · "+ControlPpmBox.Text+" ppm · ±"+_audit.Study.Request.HalfWidthPpm+" ppm\n"+L("Rangos que se comprobarán en el control: ","Ranges to check in the control: ")+string.Join("; ",_audit.Study.Request.Samples.Select(s=>s.ExperimentExpression));
}
void EnsureControlContext(ControlDiffusionResult result)
{
    // The ppm tolerance is 1e-6: a result for 3.5 ppm passes with 3.5000005 selected but fails
    // with 3.501; reference signals, another configuration key or changed inputs also fail.
    if(_audit==null||SignalBox.SelectedItem is not FlowDiagnosis selected||Math.Abs(selected.Input.Ppm-result.SourcePpm)>1e-6||selected.Input.IsReference||result.SourceKey!=_audit.Study.ConfigurationKey||!ControlDiffusionService.ContextMatches(CurrentInput(Number(WidthBox),_encoding),_audit.Study.Request))
        throw new InvalidOperationException(L("La revisión no corresponde a la señal/configuración actual. Vuelva a analizar.","Review does not match the current signal/configuration. Reanalyze."));
}
public async Task<ControlDiffusionLink>CalculateControlAsync(string root,double ppm,bool confirmed,string note)
{
    // A running operation, a missing audit, or a reference or absent selection all refuse the call
    // before anything changes.
    if(_cancel!=null||_audit==null||SignalBox.SelectedItem is not FlowDiagnosis d||d.Input.IsReference)throw new InvalidOperationException("Select and diagnose a sample signal first.");
    // The note is trimmed first, so "   short   " counts as 5 characters and is rejected.
    if(!confirmed||note.Trim().Length<15)throw new InvalidOperationException(L("Confirme la correspondencia y escriba una justificación de al menos 15 caracteres.","Confirm correspondence and enter a review note of at least 15 characters."));
    if(!ControlDiffusionService.ContextMatches(CurrentInput(Number(WidthBox),_encoding),_audit.Study.Request))throw new InvalidOperationException(L("Han cambiado las selecciones. Vuelva a analizar convección.","Selections changed. Analyze convection again."));
    // Captures the audit so the later background steps keep using this one even if _audit is
    // replaced during the awaits.
    var sourceAudit=_audit;
    var controlInput=ControlDiffusionService.ControlInput(sourceAudit.Study.Request,root,d.Input.Ppm,ppm);
    _cancel=new CancellationTokenSource();Busy(true);
    // The previous coefficient is discarded before computing, so a failed or cancelled run leaves
    // no active result.
    InvalidateControl();
    var token=_cancel.Token;
    try
    {
        var progress=new Progress<string>(s=>StatusText.Text=s);
        // Reading, analysing and calculating each run on the thread pool with the same token;
        // cancelling stops at whichever stage is running.
        var control=await Task.Run(()=>ConvectionDataService.Read(controlInput,progress,token),token);
        var controlAudit=await Task.Run(()=>ConvectionDataService.Analyze(control,true,progress,token),token);
        // The calculated result is saved together with both audits under OutputRoot, and the
        // returned link points at that folder.
        var link=await ControlDiffusionService.SaveAsync(await Task.Run(()=>ControlDiffusionService.Calculate(sourceAudit,controlAudit,d.Input.Ppm,ppm,confirmed,note,token),token),sourceAudit,controlAudit,OutputRoot,token);
        // If the window closed meanwhile, nothing is displayed, but the saved link is still
        // returned to the caller.
        if(!_closed)ShowControl(link);
        return link;
    }
    finally{_cancel.Dispose();_cancel=null;Busy(false);}
}
void ShowControl(ControlDiffusionLink link)
{
    // Checked before any field is written, so a mismatching result throws and leaves the view as
    // it was.
    EnsureControlContext(link.Result);
    ControlFolderBox.Text=link.Result.ControlRoot;
    ControlPpmBox.Text=link.Result.ControlPpm.ToString("G10",System.Globalization.CultureInfo.InvariantCulture);
    ControlNoteBox.Text=link.Result.Confirmation;
    ControlConfirmed.IsChecked=true;
    _controlLink=link;
    ControlResultText.Text=link.Result.Text(UiText.Language);
    // A null query callback counts as not applied.
    _guideApplied=IsControlDiffusionActive?.Invoke(link.Folder)==true;
    _guideFinalApplied=IsControlMolecularActive?.Invoke(link.Folder)==true;
    _guideControlEditing=false;
    _guidePhysicalReview=false;
    ControlValueText.Text=link.Result.ValueText(UiText.Language);
    ControlOriginText.Text=L("Medida control: ","Control measurement: ")+link.Result.ControlRoot;
    ControlSetup.IsExpanded=false;
    ControlReportButton.IsEnabled=true;
    ApplyControlButton.IsEnabled=UseControlDiffusion!=null;
    Tabs.SelectedItem=ControlTab;
    StatusText.Text=L("D calculado en el control. Pendiente de usar en Resultados; no se ha modificado la distribución.","D calculated in the control. Not yet used in Results; distribution unchanged.");
    if(_guideApplied)
        StatusText.Text=L("D del control ya guardado en Resultados. Las masas y distribuciones originales no se han corregido.",
            "Control D is already saved in Results. Original masses and distributions have not been corrected.");
    // When UseControlMolecular is set, this message overrides the two status texts above.
    if(UseControlMolecular!=null)
        StatusText.Text=_guideFinalApplied?L("Tabla final e informes ya recalculados desde el control.","Final table and reports already recalculated from control."):L("Control comprobado. Pulsa «Recalcular resultados finales e informe» para actualizar D, Rh y masas.","Control checked. Select ‘Recalculate final results and report’ to update D, Rh and masses.");
    ControlError.Visibility=Visibility.Collapsed;
    RefreshWorkflow();
    ControlScroll.ScrollToTop();
}
public async Task LoadControlRevisionAsync(string folder)
{
    try
    {
        using var _=WindowActivity.Begin(this,"Verificando coeficiente y datos originales","Verifying coefficient and original data");
        // The link and the stored revision state are both read off the UI thread from the same
        // folder's control_diffusion.json.
        var loaded=await Task.Run(()=>{
            var link=ControlDiffusionService.Load(folder);
            var state=JsonSerializer.Deserialize<ControlDiffusionRevision>(File.ReadAllText(Path.Combine(folder,"control_diffusion.json")),NativeAnalysisService.StateOptions)!;
            return (link,state);
        });
        if(_closed)return;
        var sourceRequest=loaded.state.Source.Study.Request;
        // Uses the stored half width, encoding and controls, so only the current selections have
        // to match the source study.
        if(!ControlDiffusionService.ContextMatches(CurrentInput(sourceRequest.HalfWidthPpm,sourceRequest.Encoding)with{Controls=sourceRequest.Controls},sourceRequest))throw new InvalidOperationException(L("Este coeficiente corresponde a otro proyecto o selección. Abra el proyecto de origen; no se sustituye la selección actual.","This coefficient belongs to another project or selection. Open the source project; the current selection will not be replaced."));
        ShowAudit(loaded.state.Source);
        // Single throws unless exactly one non-reference diagnosis lies within 1e-6 ppm of the
        // stored source ppm.
        SignalBox.SelectedItem=_audit!.Diagnoses.Single(d=>!d.Input.IsReference&&Math.Abs(d.Input.Ppm-loaded.link.Result.SourcePpm)<1e-6);
        ShowControl(loaded.link);
    }
    finally{RefreshWorkflow();}
}
async void CalculateControl_Click(object sender,RoutedEventArgs e)
{
    // Ignored while another operation runs; otherwise the first reported issue is shown instead of
    // calculating.
    if(_cancel!=null)return;
    if(ControlIssues().FirstOrDefault() is WorkflowIssue blocker){ShowControlProblem(blocker.Text);return;}
    ControlError.Visibility=Visibility.Collapsed;
    // A cancellation shows "unchanged"; any other error shows its own message.
    try{await CalculateControlAsync(ControlFolderBox.Text,Number(ControlPpmBox),ControlConfirmed.IsChecked==true,ControlNoteBox.Text);}catch(Exception ex){ShowControlProblem(ex is OperationCanceledException?L("Cancelado; sin cambios.","Cancelled; unchanged."):ex.Message);}
}
async void LoadControl_Click(object sender,RoutedEventArgs e)
{
    // The filter only accepts files named control_diffusion.json, and the containing folder is
    // what gets loaded.
    var dlg=new OpenFileDialog{Filter="Control result|control_diffusion.json",FileName="control_diffusion.json"};
    if(dlg.ShowDialog(this)!=true)return;
    // On failure the control is invalidated, so a partially shown revision is not left active.
    try{await LoadControlRevisionAsync(Path.GetDirectoryName(dlg.FileName)!);}catch(Exception ex){InvalidateControl();ShowControlProblem(ex.Message);}
}
public async Task ApplyControlAsync()
{
    // Needs an idle window, an active result and an owner callback.
    if(_cancel!=null||_controlLink==null||UseControlDiffusion==null)throw new InvalidOperationException("Calculate or load the control result first.");
    // Rechecked because the selection or inputs may have changed since the result was shown.
    EnsureControlContext(_controlLink.Result);
    try
    {
        using var _=WindowActivity.Begin(this,"Aplicando resultado D basado en control","Applying control-based D result");
        // _guideApplied is set only after the callback completes; if it throws, the flag keeps its
        // old value.
        await UseControlDiffusion(_controlLink.Folder);_guideApplied=true;StatusText.Text=L("D del control aplicado como resultado separado; masas originales sin cambios.","Control D applied as a separate result; original masses unchanged.");
    }finally{if(!_closed)RefreshWorkflow();}
}
/// <summary>
/// After a successful apply the window returns to its owner; errors keep the window open and are
/// shown in the control panel.
/// </summary>
async void ApplyControl_Click(object sender,RoutedEventArgs e){try{await ApplyControlAsync();ReturnToOwner(false);}catch(Exception ex){ShowControlProblem(ex.Message);}}
/// <summary>
/// Opens the saved HTML report through the shell; failures only go to the status line.
/// </summary>
void ControlReport_Click(object sender,RoutedEventArgs e){try{if(_controlLink!=null)Process.Start(new ProcessStartInfo(Path.Combine(_controlLink.Folder,"control_D.html")){UseShellExecute=true});}catch(Exception ex){StatusText.Text=ex.Message;}}
/// <summary>
/// Returns the pending requirement messages for the selected signal; an empty array means none are
/// outstanding.
/// </summary>
public string[] ReviewBlocks()
{
    if(_audit==null||SignalBox.SelectedItem is not FlowDiagnosis d)return[L("Primero analice las rampas.","Analyze ramps first.")];
    // Any exception while building the key counts as a configuration mismatch rather than failing
    // the check.
    bool matches=false;try{matches=ConvectionDataService.Key(CurrentInput(Number(WidthBox),_encoding))==_audit.Study.ConfigurationKey;}catch{}
    // An unparsable bin count becomes 0 and unparsed D bounds become NaN, leaving
    // FlowReviewReadiness to report them.
    int.TryParse(BinsBox.Text,out var bins);
    return FlowReviewReadiness.Check(_audit,d,(ModelBox.SelectedItem as ModelChoice)?.Fit,ReviewBox.Text,NumberOrNaN(MinD),NumberOrNaN(MaxD),bins,matches,UiText.Language);
}
/// <summary>
/// Rebuilds the correction step's texts and button states from the current blockers, the audit and
/// the revision folder.
/// </summary>
void RefreshReadiness()
{
    var blockers=ReviewBlocks();
    CorrectionButton.IsEnabled=_cancel==null;
    CorrectionButton.Content=L("Obtener resultados finales","Obtain final results");
    CorrectionStageText.Text=!string.IsNullOrEmpty(_revisionFolder)?L("Paso 2 completado: existe una revisión calculada. Para activarla, abra Resultado condicional y pulse Usar esta señal corregida en Resultados finales.","Step 2 completed: a calculated revision exists. To activate it, open Conditional result and select Use this corrected signal in Final results."):L("No hay una distribución corregida calculada para esta señal. Los resultados originales siguen intactos. Resolver sólo un requisito no elimina los demás.","No corrected distribution has been calculated for this signal. Original results remain unchanged. Resolving one requirement does not remove the others.");
    var settings=_audit?.Study.Request.Settings;
    CorrectionConfigurationText.Text=settings==null?"":L("Configuración del diagnóstico: ","Diagnostic configuration: ")+settings.InversionEngine+" / "+settings.InversionMethod+" · termFac="+settings.TrainTerminationFactor.ToString("G",UiText.Culture)+" · "+settings.AlphaMode;
    // With three blockers the summary reads "This signal has 3 pending requirements...".
    CorrectionActionSummary.Text=_audit==null?L("Paso inicial: cargue y analice la adquisición.","First step: load and analyze the acquisition."):blockers.Length==0?L("Requisitos iniciales completos. La inversión todavía debe superar su validación.","Initial requirements complete. Inversion must still pass validation."):L("Esta señal tiene ","This signal has ")+blockers.Length.ToString()+L(" requisitos pendientes. Los botones abren cada revisión; no autorizan la corrección.", " pending requirements. Buttons open each review; they do not authorize correction.");
    ReadinessTitle.Text=_audit==null?L("Falta cargar un diagnóstico","A diagnosis must be loaded"):blockers.Length==0?L("Preparado para comprobar la inversión · todavía no aprobada","Ready to check inversion · not yet approved"):L("Corrección pendiente · puede exportar el diagnóstico","Correction pending · diagnostic export is available");
    // Numbers the blockers and separates them with blank lines, e.g. "1. ..." then "2. ...".
    InversionGate.Text=string.Join("\n\n",blockers.Select((s,i)=>$"{i+1}. {s}"));
    // Enabled even with blockers; the label then offers to show what is missing instead of
    // exporting.
    InvertButton.IsEnabled=_cancel==null&&_audit!=null&&SignalBox.SelectedItem is FlowDiagnosis;
    InvertButton.Content=blockers.Length==0?L("Comprobar distribución y exportar revisión + informe","Check distribution and export revision + report"):L("Comprobar requisitos · ver qué falta","Check requirements · see what is missing");
    ExportDiagnosticButton.IsEnabled=_cancel==null&&_audit!=null;
}
#endregion
}
