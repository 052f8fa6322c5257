/*
 * Connects convection (flow) reviews to the main view model. CreateConvectionRequest builds a
 * request from the current sample plus matching batch ramps. Its key is compared with stored
 * configuration keys to decide whether a diagnostic, summary or saved revision still fits the
 * current selections. Accepted diagnostics are stored in the shared _flowRequest, _flowContextKey,
 * _flowReview and _project fields. RefreshFlowScreen then re-screens report entries and raises
 * change notifications for every dependent binding. ActivateFlowRevisionAsync checks a revision
 * folder, turns it into a new run and loads it as the final result.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public string FlowResultMessage
    {
get
{
    // The message is rebuilt on every read from the result project's snapshot, never cached.
    if (_resultProject is null) return "";
    var target = ScientificHelpEngine.Snapshot(_resultProject);
    // When the snapshot and the project both hold a review with the same Root and CreatedUtc,
    // DistinctBy keeps the first one, which is the snapshot's.
    target.ConvectionReviews = target.ConvectionReviews.Concat(_project.ConvectionReviews).DistinctBy(r=>(r.Root,r.CreatedUtc)).ToList();
    var c = ConvectionReporting.Screen(FlowScreenEntries(target));
    target.FlowScreening = c;
    var text = ConvectionReporting.Text(target, _results, UiText.Language);
    // When the combined report text is empty, the screening items' own texts are shown one per
    // line.
    return text.Length > 0 ? text : string.Join("\n", c.Select(x => x.Text(UiText.Language)));
}    }
    /// <summary>
    /// An entry counts only if it has the same data root (ignoring case), the same process number
    /// and the same protocol key as the target.
    /// </summary>
    private BatchReportEntry[] FlowScreenEntries(AnalysisProject target) => _reportEntries.Where(r=>r.Project.Sample.DataRoot.Equals(target.Sample.DataRoot,StringComparison.OrdinalIgnoreCase)&&r.Project.Sample.ProcessNumber==target.Sample.ProcessNumber&&MolecularCalibration.ProtocolKey(r.Project)==MolecularCalibration.ProtocolKey(target)).ToArray();
    /// <summary>
    /// Reading this runs the whole FlowResultMessage getter again.
    /// </summary>
    public bool HasFlowResultMessage => FlowResultMessage.Length > 0;

    private void RefreshFlowScreen()
    {
        // The screen is rebuilt from every report entry, while FlowResultMessage filters entries
        // on its own.
        _flowScreen = ConvectionReporting.Screen(_reportEntries);
        OnPropertyChanged(nameof(FlowResultMessage)); OnPropertyChanged(nameof(HasFlowResultMessage));
        OnPropertyChanged(nameof(HasAutomaticConvectionAssessment));
        OnPropertyChanged(nameof(AutomaticConvectionStatus)); OnPropertyChanged(nameof(AutomaticConvectionPoints)); OnPropertyChanged(nameof(HasManualConvectionEvaluation));
        OnPropertyChanged(nameof(ControlDiffusionMessage)); OnPropertyChanged(nameof(HasControlDiffusionResult));
        OnPropertyChanged(nameof(ControlDiffusionValues));
        OnPropertyChanged(nameof(ControlDiffusionOrigin));
        OnPropertyChanged(nameof(HasControlMolecularResult)); OnPropertyChanged(nameof(ControlMolecularFolder));
        OnPropertyChanged(nameof(ResultIdentity));
        OnPropertyChanged(nameof(ReportScopeDescription));
        OnPropertyChanged(nameof(ReportScopeHint));
    }

    public FlowInput CreateConvectionRequest(double halfWidth = .035, FlowEncodingReview? encoding = null)
    {
// Throws while busy, so callers that compare keys fail rather than build a request from
// half-updated data.
if (IsBusy) throw new InvalidOperationException("Finish the current calculation before reviewing convection.");
var current = ScientificHelpEngine.Snapshot(_project.Sample);
current.Peaks=Peaks.Select(ScientificHelpEngine.Snapshot).ToList(); current.References=References.Select(ScientificHelpEngine.Snapshot).ToList();
// Siblings are enabled batch samples with the same resin and process number but a different
// experiment expression, so the current ramp is not added twice.
var siblingRamps = BatchSamples.Where(s => s.Enabled
    && SameResin(s.Configuration.DataRoot, current.DataRoot)
    && s.Configuration.ProcessNumber == current.ProcessNumber
    && s.Configuration.ExperimentExpression != current.ExperimentExpression)
    .Select(s=>ScientificHelpEngine.Snapshot(s.Configuration)).ToArray();
// Ramps are sorted by the lowest value of their parsed expression. For example, a sibling "1-4"
// goes before a current "5-8".
return new(current.DataRoot, ScientificHelpEngine.Snapshot(Settings),
    new[] { current }.Concat(siblingRamps)
        .OrderBy(s => PelbeTor.Core.ExperimentExpression.Parse(s.ExperimentExpression).Min()).ToArray(),halfWidth,encoding); 
    }

    private string? CurrentFlowSummary(SampleConfiguration sample, AnalysisSettings settings)
    {
        // Sources are tried in a fixed order: shown results on page 4, then a stored review whose
        // rebuilt key still matches, then the result project when its configuration key equals the
        // given one; otherwise null. An InvalidOperationException or FormatException while
        // building the request also gives null.
        if (IsBusy) return null; try { if (CurrentPageIndex==4&&(HasFlowResultMessage||HasControlDiffusionResult)) return(UiText.Language==
 "es"?"Resultados mostrados (no la configuración editable):\n":"Displayed results (not the editable configuration):\n")+ControlDiffusionMessage+"\n"+FlowResultMessage; if (_flowRequest is not null&&_flowReview is not null&&ConvectionDataService.Key(CreateConvectionRequest(_flowRequest.HalfWidthPpm,_flowRequest.Encoding) with{Controls=_flowRequest.Controls})==_flowContextKey) return string.Join("\n\n",_flowReview.Conclusions.Select(c=>c.Text(UiText.Language))); if (_resultProject is not null&&ScientificHelpEngine.ConfigurationKey(sample,settings) == ScientificHelpEngine.ConfigurationKey(_resultProject.Sample, _resultProject.Settings)&&HasFlowResultMessage) return FlowResultMessage; return null; }
        catch (InvalidOperationException) { return null; } catch (FormatException) { return null; }
    }

    /// <summary>
    /// The request is rebuilt with the audit's half width, encoding and controls, and its key must
    /// equal the audit's key. This check comes before any state is set, so a rejected audit changes
    /// nothing.
    /// </summary>
    public void AcceptConvectionDiagnostic(FlowAudit audit,string folder="")
    {if(ConvectionDataService.Key(CreateConvectionRequest(audit.Study.Request.HalfWidthPpm,audit.Study.Request.Encoding) with{Controls=audit.Study.Request.Controls})!=audit.Study.ConfigurationKey)throw new InvalidOperationException("Ramp selections changed; diagnostic is historical, not current.");_flowRequest=audit.Study.Request;_flowContextKey=audit.Study.ConfigurationKey;_flowSummary=audit.AssistantSummary;_lastFlowAudit=audit;_flowReview=FlowReviewRecord.From(audit,folder);_project.ConvectionReviews.Add(_flowReview);RefreshFlowScreen();OnPropertyChanged(nameof(ConvectionDiagnostic));}
    /// <summary>
    /// The project is saved only if the audit was accepted, because an exception from Accept stops
    /// the save.
    /// </summary>
    public async Task RecordConvectionDiagnosticAsync(FlowAudit audit,string folder){AcceptConvectionDiagnostic(audit,folder);await SaveProjectIfKnownAsync(CancellationToken.None);}

    public async Task ActivateFlowRevisionAsync(string folder)
    {
if(IsBusy)throw new InvalidOperationException("Finish the current operation first.");
// Both marker files must exist before the folder is read at all.
if(!File.Exists(Path.Combine(folder,"COMPLETED.json"))||!File.Exists(Path.Combine(folder,"flow_review.json")))throw new InvalidDataException("Incomplete conditional revision.");
ConvectionInversionService.VerifyRevision(folder);
using var d=System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder,"flow_review.json"),CancellationToken.None));
var audit=System.Text.Json.JsonSerializer.Deserialize<FlowAudit>(d.RootElement.GetProperty("audit").GetRawText(),NativeAnalysisService.StateOptions)!;
// Only the v6 audit schema can be activated; older audits must be reviewed again first.
if(audit.Schema!="resinatonce.flow.v6")throw new InvalidOperationException("Historical correction: repeat the noise/model review before activating it as a new final result.");
if(ConvectionDataService.Key(CreateConvectionRequest(audit.Study.Request.HalfWidthPpm,audit.Study.Request.Encoding) with{Controls=audit.Study.Request.Controls})!=audit.Study.ConfigurationKey)throw new InvalidOperationException("Selections changed; repeat the review before using this revision.");
ConvectionDataService.VerifyFiles(audit.Study.Files);
if(!ResultLoader.Load(folder).Calibration.Columns.Contains("ConvectionState"))throw new InvalidDataException("Not a physical-flow result.");
var project=await new ProjectStore().LoadAsync(Path.Combine(folder,"project_snapshot.resinatonce.json"));
// Start and completion times are the same instant, because activation records a finished result
// rather than a calculation.
var run=new RunRecord{RunId=Guid.NewGuid(),StartedUtc=DateTimeOffset.UtcNow,CompletedUtc=DateTimeOffset.UtcNow,Status="Completado",OutputDirectory=folder,ProjectName=project.Name,SampleName=project.SampleName};
// The file name includes the new run id, so each activation writes its own hashed record and
// earlier ones stay.
await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"activation_"+run.RunId.ToString("N")+".json"),new{run,effect="explicit user action",correctionVector=true,originalResultPreserved=true});
Runs.Insert(0,run);await LoadRunAsync(run);
// After loading, the code checks that this exact run and folder became the current result, and
// throws otherwise.
if(!ReferenceEquals(_resultRun,run)||_results?.OutputDirectory!=folder)throw new InvalidOperationException("The revision could not be loaded into final results. Original results remain available.");
CurrentPageIndex=4;await SaveProjectIfKnownAsync(CancellationToken.None);StatusText=UiText.Language=="es"?"Revisión condicional en resultados finales":"Conditional revision in final results";StatusDetail=UiText.Language=="es"?"Sólo la señal corregida. Las demás señales y rampas originales siguen en Trazabilidad.":"Corrected signal only. Other signals and original ramps remain in Traceability.";
    }
}
