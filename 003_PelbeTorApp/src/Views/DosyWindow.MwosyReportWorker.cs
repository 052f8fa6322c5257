using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using CoreAnalysis = PelbeTor.Core.AnalysisResult;
using CorePoint = PelbeTor.Core.DataPoint;
using CoreSeries = System.Collections.Generic.IReadOnlyList<PelbeTor.Core.DataPoint>;
namespace PelbeTor.App.Views;
public sealed partial class DosyWindow : Window
{
#if DOSYWINDOW_ATTENUATION_COPY // a second copy of a member that another file declares: kept out of the build (see README)
    void ShowAttenuation()
    {
        if (Result is null || Result.Attenuation is null) return;
        var report=Result.Attenuation;
        var map=Result.DosyMap;
        Header.Text = T("Control de atenuación DOSY","DOSY Attenuation Guard");
        Body.Children.Clear();
        var changes = new TextBox{IsReadOnly=true,Text=Result.DisplayAttenuationPolicy?.ToReport()??"",MaxHeight=120,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        var all = new CheckBox{Content=T("Mostrar columnas omitidas y enmascaradas","Show omitted / masked columns")};
        var filter = new ComboBox{Width=190,Items={T("todas las revisadas","all reviewed"),T("omitidas","omitted"),T("continua","continuous"),T("discreta / candidato","discrete / candidate")},SelectedIndex=0};
        var table = new DataGrid{Columns={Col("i",c=>c.Index.ToString(CultureInfo.InvariantCulture),50),Col("δ ppm",c=>c.Ppm.ToString("F4",JoinedEditionText.Culture),75),Col("SNR",c=>c.Snr.ToString("0.#",JoinedEditionText.Culture),55),Col("",c=>c.Decision,150),Col("❯",c=>c.NextSearchSampleMs is null?"":"⌕ "+c.NextSearchSampleMs.Value.ToString("0.###",JoinedEditionText.Culture)+" ms",90),Col(T("explicación","explanation"),c=>c.Explanation,500)}};
        var curve = new ScientificPlot{Title=T("Curva del pico elegido","Selected peak curve"),CurveBrush=Brushes.OrangeRed,XAxisLabel="b",YAxisLabel="I(b)/I(0)",ShadeArea=true,ShowPoints=true};
        var png = new Button{Content=T("Guardar figura PNG","Save figure PNG"),IsEnabled=false};
        var detail = new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=(Brush)FindResource("AccentTextBrush")};
        void Refresh()
        {
            // Low-SNR and masked columns stay hidden unless the checkbox is set. Filter index 0
            // keeps every remaining route, and index 3 takes both discrete and discrete_candidate.
            var cols = ((IEnumerable<DosyAttenuationColumn>)report.Columns).Where(c=>
                (all.IsChecked==true || (c.Reason!="low_snr" && c.Route!="masked"))
                && (filter.SelectedIndex is not (1 or 2 or 3)
                   || (filter.SelectedIndex==1 && c.Route=="omitted")
                   || (filter.SelectedIndex==2 && c.Route=="continuous")
                   || (filter.SelectedIndex==3 && (c.Route=="discrete" || c.Route=="discrete_candidate")))).ToArray();
            table.ItemsSource=cols;
            // The strongest-SNR column is auto-selected so the curve fills in at once. An empty
            // list leaves the previous plot in place.
            if(cols.Length>0){table.SelectedItem=cols.MaxBy(c=>c.Snr)!;table.ScrollIntoView(table.SelectedItem);}
        }
        all.Checked+=(_,__)=>Refresh();
        all.Unchecked+=(_,__)=>Refresh();
        filter.SelectionChanged+=(_,__)=>Refresh();
        table.SelectionChanged+=(_,__)=>{
            if(table.SelectedItem is not DosyAttenuationColumn c) return;
            // The points are sorted by b value, so the first entry in order is the lowest b. That
            // point serves as the I(0) normaliser, not index 0.
            var order=Enumerable.Range(0,map.BValuesSi.Length).OrderBy(i=>map.BValuesSi[i]).ToArray();
            // The absolute value is floored at 1e-300 so a zero reference never divides by zero.
            // The plotted values keep their sign.
            double max=Math.Max(1e-300,Math.Abs(map.Spectra[order[0]][c.Index]));
            // The 1e-9 factor only rescales the plotted axis. For example, 2e9 s/m² in SI becomes
            // 2 on the plot.
            var x=order.Select(i=>map.BValuesSi[i]*1e-9).ToArray();
            curve.XValues=x;
            curve.YValues=order.Select(i=>map.Spectra[i][c.Index]/max).ToArray();
            // This is the noise floor line, PointSnr times NoiseSigma in the same normalised
            // units, never drawn below 0.03. For example, 3 × 0.01 / 2 = 0.015, which is shown as
            // 0.03.
            curve.OverlaySeries=new[]{new PlotCurve(x,Enumerable.Repeat(Math.Max(.03,report.Policy.PointSnr*report.NoiseSigma/max),x.Length).ToArray(),Brushes.DarkOrange,true,false,false)};
            // An image of a single point is not worth saving, so the button needs at least two b
            // values.
            png.IsEnabled=x.Length>1;
            var column=map.Attenuation?.Columns[c.Index];
            detail.Text=$"δ {c.Ppm:F4} ppm · {c.Decision} · {c.Explanation}\n{T("Resultado guardado: ","Saved result: ")}{column?.Decision??T("sin detector","not screened")} · {column?.Explanation}";
        };
        Refresh();
        var model=new System.Windows.Controls.Primitives.UniformGrid{Columns=3};
        model.Children.Add(new TextBlock{Text=T("Los valores fuera del peak range se ensanchan o marcan como prediccion discreta y artifact. Las atenuaciones de baja SNR se omiten o enmascaran.","Values outside the peak range are broadened, marked as discrete prediction, or marked artifact. Low-SNR attenuations are omitted or masked.")});
        model.Children.Add(new TextBlock{Text=T("Guardado en reduced_report, MAT y cross_peak_report.json.","Saved in reduced_report, MAT, and cross_peak_report.json.")});
        model.Children.Add(new TextBlock{Text=T("El referencia I(0) nunca se ensancha ni modela.","The I(0) reference is never broadened or modelled.")});
        Body.Children.Add(changes);
        var controls=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,6,0,6)};
        controls.Children.Add(new TextBlock{Text=T("Ver ","Show "),VerticalAlignment=VerticalAlignment.Center});
        controls.Children.Add(filter);controls.Children.Add(new TextBlock{Text="",Width=12});controls.Children.Add(all);
        Body.Children.Add(controls);
        Body.Children.Add(new Border{BorderThickness=new Thickness(1),BorderBrush=(Brush)FindResource("GridBorderBrush"),MinHeight=130,MaxHeight=360,Child=table});
        Body.Children.Add(curve);
        Body.Children.Add(png);
        Body.Children.Add(detail);
        Body.Children.Add(model);
        png.Click+=(_,__)=>{
            if(curve.XValues.Count==0 || curve.YValues.Count==0) return;
            var dlg=new Microsoft.Win32.SaveFileDialog{Filter="PNG|*.png",FileName="dosy_attenuation_peak"};
            if(dlg.ShowDialog()!=true) return;
            // Using en-US formatting keeps a dot as the decimal separator, so the comma-delimited
            // CSV stays parseable whatever the UI language is.
            var f=new CultureInfo("en-US");
            StringBuilder sb=new("b_si_m2_s,normalized_original_curve\n");
            int n=Math.Min(curve.XValues.Count,curve.YValues.Count);
            for(int i=0;i<n;i++)sb.AppendLine(f,$"{curve.XValues[i]*1e9},{curve.YValues[i]}");
            // The CSV goes next to the PNG under the same base name and overwrites any existing
            // file without asking.
            File.WriteAllText(Path.ChangeExtension(dlg.FileName,".csv"),sb.ToString());
            JoinedEditionPngExport.ExportPlot(dlg.FileName,JoinedEditionText.Select(T("Curva original entre puntos","Original curve between points"),"Original curve between points"),T("Eje b (s/m²)","b axis (s/m²)"),T("I(b)/I(0)","I(b)/I(0)"),curve);
        };
        SetStatus(T("Control de adelgazamiento listo","DOSY attenuation guard ready"));
        WorkflowGuide.AdvanceFrom("ModelAliases");
    }
#endif
    async Task AutoModelAndFitAsync()
    {
        if (_closing || _busy || Result is null || !_viewValid) return;
        // When a field already exists or automatic modelling is turned off, only the projection is
        // refreshed and nothing is refitted.
        if (!AutomaticGaussianField || GaussianField is not null){await EnsureProjectionAsync();return;}
        DosyAttenuationReport? report=Result!.Attenuation;
        // A fit is attempted only when at least one reviewed column is routed as continuous.
        // Otherwise the original map is kept unchanged.
        if(report is null || !report.Columns.Any(c=>c.Route=="continuous")){_fieldNote.Text=T("Automodelado: no hay soporte continuo revisado. Se conserva el mapa original; revise atenuaciones. No se ensanchan componentes discretas.","Auto modelling: no screened continuous support. Original map retained; review attenuations. Discrete components are not broadened.");await EnsureProjectionAsync();return;}
        await FitGaussianFieldAsync();
    }
    async Task<PreparedMwosyReport> PrepareCapturedMwosyReportAsync(MwosyReportCapture captured,IProgress<string> progress,CancellationToken ct)
    {
        // This records the worker thread that runs the preparation, so other code can tell whether
        // it is running on this worker.
        _mwosyReportWorkerThreadId=Environment.CurrentManagedThreadId;
        progress.Report("snapshot");
        // Every captured object is cloned first, so the background render and validation never
        // read state that the UI could change while they run.
        var map=AnalysisRunner.Clone(captured.Map)!;
        var molecular=AnalysisRunner.Clone(captured.Molecular)!;
        var field=captured.Field==null?null:AnalysisRunner.Clone(captured.Field)!;
        var projection=captured.Projection==null?null:AnalysisRunner.Clone(captured.Projection)!;
        var entries=captured.Entries.Select(entry=>AnalysisRunner.Clone(entry)!).ToArray();
        progress.Report("validate");
        string? context=DosyAssignmentEvidence.Context(map);
        // Without an automatic report calibration, every entry is a candidate. With one, an entry
        // must match the source export by folder name or by conversion fingerprint.
        IEnumerable<BatchReportEntry> candidates=entries.Where(entry=>map.AutomaticReportCalibration is not {} source ||
            entry.Backup.FolderName==source.SourceExportName || entry.Backup.OriginalConversionFingerprint==source.SourceExportFingerprint);
        BatchReportAudit? audit=map.AutomaticReportCalibration;
        // The calibration fingerprint and the source window fingerprint must both match as well,
        // so an entry from the right export but a different calibration window is dropped.
        if(audit!=null) candidates=candidates.Where(entry=>entry.ReportCalibration?.Fingerprint==audit.Fingerprint && entry.ReportCalibration.SourceWindowFingerprint==audit.SourceWindowFingerprint);
        BatchReportEntry? match=null;
        string? validationFailure=null;
        // The first candidate that passes binding validation wins. Only data, IO and access errors
        // are caught, and only the last message is kept for the error below. Any other exception
        // stops the search.
        foreach(var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();
            try{MwosyReportFigures.ValidateBinding(candidate,map);match=candidate;break;}
            catch(Exception ex) when(ex is InvalidDataException or IOException or UnauthorizedAccessException){validationFailure=ex.Message;}
        }
        // If no candidate matches, or there were no candidates, this throws. The last validation
        // message is appended, and it may be null when nothing was tried.
        if(match is null) throw new InvalidOperationException("Open the calculated results matching this ramp / Abra los resultados calculados correspondientes a esta rampa. "+validationFailure);
        var export=new MwosyReportView
        {
            Mode=captured.Mode,Corrected=captured.Corrected,Threshold=captured.Threshold,Representation=captured.Representation,
            MolecularSettings=molecular,FullRange=false,Viewport=captured.Viewport,
            SelectedProjectionBand=captured.SelectedBand>=0?captured.SelectedBand:null,
            SelectedCrossPeak=captured.SelectedPeak,FieldSha256=field==null?null:MwosyReportFigures.Hash(field),ProjectionSha256=projection==null?null:MwosyReportFigures.Hash(projection)
        };
        // The folder name includes a fresh GUID, so reports prepared at the same time never share
        // image paths.
        string work=Path.Combine(Path.GetTempPath(),"ResinDrareDex-MwOSY-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var images=new Dictionary<string,string>{["es"]=Path.Combine(work,"mwosy_es.png"),["en"]=Path.Combine(work,"mwosy_en.png")};
        try
        {
            // The render continues off the UI thread (ConfigureAwait false). Any work that needs
            // the window has to go back through Dispatcher, as the dependency step does next.
            await RenderCapturedMwosyReportAsync(map,export,field,projection,images,progress,ct).ConfigureAwait(false);
            progress.Report("save");
            await Dispatcher.InvokeAsync(()=>EnsureBundledFigureDependencies(captured.Map));
            string bundle=await MwosyReportFigures.SaveAsync(match,map,export,images,ct,true).ConfigureAwait(false);
            progress.Report("verify");
            var es=MwosyReportFigures.Load(match,"es",bundle);
            var en=MwosyReportFigures.Load(match,"en",bundle);
            // Both language figures come from a single save, so their revisions have to match and
            // they must belong to the run of the bound entry. A mismatch means the saved bundle
            // cannot be trusted as one report.
            if(es.Metadata.Revision!=en.Metadata.Revision || es.Metadata.RunId!=match.Run.RunId) throw new InvalidDataException("The saved bilingual attachment has inconsistent source revisions.");
            return new PreparedMwosyReport(bundle,es.Metadata,match.Project.SampleName,match.Project.Sample.ExperimentExpression);
        }
        finally
        {
            try
            {
                foreach(string image in images.Values)
                    if(File.Exists(image)) File.Delete(image);
                // Directory.Delete with recursive false only runs when the folder is empty, so
                // files the cleanup did not create stay in place and the folder stays with them.
                if(Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any()) Directory.Delete(work,false);
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
            { _mwosyReportCleanupWarning="Temporary figure cleanup requires review / Revise la limpieza temporal: "+ex.Message; }
        }
    }
}
