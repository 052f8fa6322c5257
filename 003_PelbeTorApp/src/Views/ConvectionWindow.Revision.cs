/*
 * Handles the revision side of the convection window: it writes an editable JSON template of
 * experiment numbers, runs the inversion export, shows the exported result and passes it back to
 * the owner. Invert_Click runs the export on a background task. It compares the configuration key
 * with the audited study's key before and after the export, and it loads the revision into the
 * display only if both comparisons match. The fields _cancel, _report, _folder and _revisionFolder
 * are shared between these handlers. ClearRevision resets the report link, the revision folder and
 * the display together. ApplyResult_Click depends on ShowRevision having set _revisionFolder.
 */
using PelbeTor.App.Controls;
using PelbeTor.Core;
using Microsoft.Win32;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.App.Views;

/// <summary>Guided triage and explicit ILT export; never changes an analysis in place.</summary>
public partial class ConvectionWindow : Window
{
    /// <summary>Creates an editable JSON skeleton from the current audited context.</summary>
    void Template_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // The snapshot is taken before the dialog opens, so a failure in it appears in
            // StatusText without a prompt for a path.
            var input = Snapshot(Number(WidthBox),null);
            var dialog = new SaveFileDialog
            {
                Filter = "JSON|*.json",
                FileName = "reviewed_first_moments.json"
            };
            if(dialog.ShowDialog(this)!=true) return;
            // Every sample's expression is parsed, and SelectMany keeps duplicates: a sample
            // giving 3 numbers and another giving 2 produce 5 entries. Each entry has null
            // observed values, and the placeholders and the false confirmation must be filled in
            // by hand.
            var template = new
            {
                reviewDisclaimer = "REQUIRED: waveform, SI gradient calibration, RF coherence and derivation",
                enteredBy = "REQUIRED",
                confirmed = false,
                experiments = input.Samples.SelectMany(a =>
                    ExperimentExpression.Parse(a.ExperimentExpression))
                    .Select(n => new
                    {
                        experimentNumber = n,
                        obsAttenuation = (double?)null,
                        obsDelta = (double?)null
                    })
            };
            // WriteAllText overwrites any existing file at the chosen path.
            File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(
                template,JsonDefaults.Options));
        }
        catch(Exception ex){ StatusText.Text=ex.Message; }
    }

    /// <summary>Runs conditional ILT and, only on success, shows the isolated result.</summary>
    async void Invert_Click(object sender,RoutedEventArgs e)
    {
        // A non-null _cancel also serves as the busy flag, so a second click during a run does
        // nothing.
        if(_audit is null||_cancel is not null||SignalBox.SelectedItem is not FlowDiagnosis diagnosis) return;
        RefreshReadiness();
        // When any review block is present, the handler shows the requirements list in the expert
        // tab and stops before the cancellation source exists, so there is nothing to clean up.
        if(ReviewBlocks().Length>0)
        {
            Tabs.SelectedItem=ExpertTab;
            RequirementsExpander.IsExpanded=true;
            ExpertScroll.ScrollToTop();
            StatusText.Text=L("Corrección no iniciada: revise la lista de requisitos. Puede exportar el diagnóstico y sus figuras sin corregir.",
                "Correction not started: review the requirements list. You can export diagnosis and figures without correction.");
            return;
        }
        if(ModelBox.SelectedItem is not ModelChoice choice||choice.Fit is null) return;
        // _cancel is created before the try block, and the finally block always disposes it and
        // sets it to null, which allows the next run.
        _cancel=new();Busy(true);
        try
        {
            // A mismatch against the key stored at diagnosis throws here. The general catch shows
            // the message, and the finally block still resets the busy state.
            if(ConvectionDataService.Key(CurrentInput(Number(WidthBox),_encoding))
                !=_audit.Study.ConfigurationKey)
                throw new InvalidOperationException(L("El contexto cambió; vuelva a diagnosticar.","Context changed; diagnose again."));
            // int.Parse throws on non-numeric text in BinsBox; that exception is also reported
            // through StatusText.
            var req=new FlowInversionRequest(diagnosis.Input.Label,choice.Fit.Model,
                Number(MinD),Number(MaxD),int.Parse(BinsBox.Text),ReviewBox.Text);
            // The same token goes to both Task.Run and ExportAsync, so cancelling before or during
            // the export ends up in the OperationCanceledException branch.
            var token=_cancel.Token;
            StatusText.Text=L("Comprobando inversión, malla, termFac y retirada de rampas…",
                "Checking inversion, grid, termFac and complete-ramp removal…");
            // The export runs off the UI thread.
            var result=await Task.Run(()=>ConvectionInversionService.ExportAsync(
                _audit,req,OutputRoot,ReportLanguage,token),token);
            // The folder button is enabled as soon as the export returns, even if the check below
            // then discards the revision display.
            _folder=result.Directory;FolderButton.IsEnabled=true;
            StatusText.Text=L("Revisión condicional exportada con informe. Los originales siguen activos.",
                "Conditional revision exported with report. Original results remain active.")+" "+result.Directory;
            // A settings change could otherwise display an accurate revision for
            // an obsolete context.
            if(ConvectionDataService.Key(CurrentInput(Number(WidthBox),_encoding))
                !=_audit.Study.ConfigurationKey)
            {
                // The exported files stay on disk, but the display is cleared and _report stays
                // unset, so the report button remains disabled.
                ClearRevision();
                StatusText.Text=L("Revisión guardada como histórica: el contexto cambió durante el cálculo. Vuelva a diagnosticar.",
                    "Revision saved as historical: context changed during calculation. Diagnose again.");
                return;
            }
            _report=result.ReportPath;
            ShowRevision(ResultLoader.Load(result.Directory));
        }
        catch(OperationCanceledException){StatusText.Text=L("Cancelado; originales intactos.",
            "Cancelled; originals unchanged.");}
        catch(Exception ex){StatusText.Text=ex.Message;}
        finally{_cancel.Dispose();_cancel=null;Busy(false);}
    }

    /// <summary>Displays a result whose summary and ILT artifacts matched the request.</summary>
    public void ShowRevision(ResultBundle result)
    {
        // Only the first summary row is read.
        var s=result.Summary.Rows[0];
        string selection=ResinSummary.SigmaCriterion(s);
        // When the language is not Spanish, a threshold criterion is rewritten directly, and every
        // comma becomes a point: "Umbral 0,05" becomes "Threshold 0.05". Any other criterion goes
        // through UiText.T.
        if(UiText.Language!="es")
            selection=selection.StartsWith("Umbral ")
                ?selection.Replace("Umbral ","Threshold ").Replace(',','.')
                :UiText.T(selection);
        RevisionNote.Text=s.GetValueOrDefault("PeakLabel","")
            +$" · {L("Componente utilizada: ","Selected component: ")}{s.GetValueOrDefault("SelectedComponentNumber","0")}"
            +$" · {selection}\n{result.OutputDirectory}";
        // Each pair maps a display label to a summary key. The sigma key is chosen per row by
        // ResinSummary.SigmaKey.
        var rows=new[]{("D (10⁻⁹ m²/s)","AverageObservedDiffusion_1e9m2s"),
            ("Rh (Å)","AverageHydrodynamicRadiusAngstrom"),("MWav (Da)","AverageMolecularWeightDa"),
            (L("MWpico (Da)","MWpeak (Da)"),"PrimaryMolecularWeightDa"),("Đ","PDI"),
            ("σ MATLAB (Da)",ResinSummary.SigmaKey(s))}.Select(x=>
            new RevisionMetric(x.Item1,NativeAnalysisService.Read(s,x.Item2)))
            .ToArray();
        RevisionGrid.ItemsSource=rows;
        // The column name is built from the selected component number. If that column is absent,
        // the plots fall back to Distribution_Pico1.
        string column="Assigned_Pico1_C"+s.GetValueOrDefault("SelectedComponentNumber");
        var distribution=result.ComponentDistributions.Columns.Contains(column)
            ?result.ComponentDistributions.GetNumericColumn(column)
            :result.Distributions.GetNumericColumn("Distribution_Pico1");
        // Both plots use the same distribution as Y values; only their X columns differ.
        RevisionDPlot.XValues=result.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
        RevisionDPlot.YValues=distribution;
        RevisionMassPlot.XValues=result.Distributions.GetNumericColumn("MolecularWeightDa");
        RevisionMassPlot.YValues=distribution;
        RevisionTab.IsEnabled=true;Tabs.SelectedItem=RevisionTab;ReportButton.IsEnabled=_report!=null;
        _revisionFolder=result.OutputDirectory;
        // Applying is possible only when the owner has attached a UseRevision handler and the
        // revision folder contains COMPLETED.json.
        ApplyResultButton.IsEnabled=UseRevision!=null
            &&File.Exists(Path.Combine(_revisionFolder,"COMPLETED.json"));
        RefreshReadiness();
    }

    /// <summary>Removes revision UI and report links when the context changes.</summary>
    void ClearRevision()
    {
        // The view leaves the revision tab before that tab is disabled below.
        if(Tabs.SelectedItem==RevisionTab)
            Tabs.SelectedIndex=0;
        _report=null;_revisionFolder=null;ApplyResultButton.IsEnabled=false;ReportButton.IsEnabled=false;
        RevisionTab.IsEnabled=false;RevisionGrid.ItemsSource=null;RevisionNote.Text="";
        RevisionDPlot.XValues=Array.Empty<double>();RevisionDPlot.YValues=Array.Empty<double>();
        RevisionMassPlot.XValues=Array.Empty<double>();RevisionMassPlot.YValues=Array.Empty<double>();
    }
    /// <summary>
    /// UseShellExecute opens the report with the application associated with its file type.
    /// </summary>
    void Report_Click(object sender,RoutedEventArgs e)
    {if(_report is not null) System.Diagnostics.Process.Start(new
        System.Diagnostics.ProcessStartInfo(_report){UseShellExecute=true});}
    /// <summary>Deliberately opens the full expert controls from the guide.</summary>
    void GoExpert_Click(object sender,RoutedEventArgs e)
    {
        // Both guide flags are reset before readiness is refreshed and the guide is shown, so
        // GuidePrimary holds the current next step when its text is read.
        _guideControlEditing=false;_guidePhysicalReview=false;RefreshReadiness();ShowGuide();
        GuideFeedback.Text=L("La guía está abierta. Siguiente paso: «","The guide is open. Next step: “")
            +GuidePrimary.Content+L("». Este botón inferior realiza la acción indicada.",
                "”. The button below performs that action.");
        GuideFeedback.Visibility=Visibility.Visible;StatusText.Text=GuideFeedback.Text;
        GuidePrimary.Focus();
    }
    /// <summary>
    /// The audited request is used when one exists; otherwise a fresh snapshot is taken with the
    /// current encoding.
    /// </summary>
    void NoiseInspector_Click(object sender,RoutedEventArgs e)
    {try{new FlowNoiseWindow(_audit?.Study.Request??Snapshot(Number(WidthBox),_encoding)){Owner=this}.Show();}
     catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// Selecting an overview row selects its diagnosis in SignalBox.
    /// </summary>
    void OverviewChanged(object sender,SelectionChangedEventArgs e)
    {if(OverviewGrid.SelectedItem is OverviewRow row)SignalBox.SelectedItem=row.Diagnosis;}
    void ResetAxes_Click(object s,RoutedEventArgs e)
    {foreach(var p in new[]{TrendPlot,EchoPlot,ResidualPlot,PhasePlot,
        ComparisonTrendPlot,ComparisonEchoPlot,RevisionDPlot,RevisionMassPlot}) p.ResetView();}

    /// <summary>Hands the completed revision to the owner and closes this
    /// window once that succeeds.</summary>
    async void ApplyResult_Click(object sender,RoutedEventArgs e)
    {
        // The activity is started before the guard, so it is disposed on every exit path,
        // including the early return.
        using var activity=WindowActivity.Begin(this,
            "Actualizando resultados e informes","Updating results and reports");
        if(_revisionFolder is null||UseRevision is null) return;
        // The button stays disabled after success and is enabled again only on failure, which
        // prevents a second apply.
        ApplyResultButton.IsEnabled=false;
        try
        {
            await UseRevision(_revisionFolder);
            StatusText.Text=L("Resultado final actualizado. Las rampas originales se conservan en Trazabilidad.",
                "Final result updated. Original ramps remain in Traceability.");
            // The window closes only when it has an owner; otherwise it stays open showing the
            // success status.
            if(Owner is { } main)
            {
                Close();
                main.Activate();
            }
        }
        catch(Exception ex)
        {
            StatusText.Text=ex.Message;
            ApplyResultButton.IsEnabled=true;
        }
    }
}
