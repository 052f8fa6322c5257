/*
 * Renders captured MwOSY reports to PNG files, builds the scientific review and application
 * history for a DOSY map, and wires the window's commands and control events to methods elsewhere
 * in the class. Report rendering runs on its own STA thread and finishes through a
 * TaskCompletionSource. MapScientificHistory feeds the reviews window, the apply callback and both
 * supplement summaries. Most handlers only trigger a debounced redraw through the _redraw timer or
 * refresh tuning and support status. Several handlers first check _refreshingLanguage or a
 * _restoring flag, so that updates made by the program cause no side effects.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.Controls;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// Renders "es" and then "en" into a fresh 1200x620 DosyMapPlot with fixed light brushes and
    /// writes each PNG to files[language]. A missing language key faults the returned task. The
    /// task completes through the TaskCompletionSource rather than by joining the thread.
    /// </summary>
    Task RenderCapturedMwosyReportAsync(DosyMapResult map,MwosyReportView view,
        DosyGaussianField? field,DosyProjectionModel? projection,
        IReadOnlyDictionary<string,string> files,IProgress<string> progress,CancellationToken ct)
    {
        // The map already belongs to its immutable run. Render it on a temporary
        // off-screen STA thread so no concurrent work can touch the current window.
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(()=>{
            // Cancellation is checked both before and after the progress report and the checkpoint
            // callback. A cancel requested inside the checkpoint therefore stops the run before
            // any plotting for that language.
            try{_mwosyReportRenderThreadId=Environment.CurrentManagedThreadId;foreach(string language in new[]{"es","en"}){ct.ThrowIfCancellationRequested();progress.Report("render-"+language);MwosyReportPreparationCheckpoint?.Invoke("render-"+language,ct);ct.ThrowIfCancellationRequested();var p=new DosyMapPlot{ReportLanguage=language,Width=1200,Height=620};
                    p.Resources["PanelBrush"]=WpfBrushes.White;p.Resources["InkBrush"]=WpfBrushes.DarkSlateGray;
                    p.Resources["MutedBrush"]=WpfBrushes.SlateGray;p.Resources["GridBrush"]=WpfBrushes.LightGray;
                    // The empirical flag is true only when view.Mode equals "empirical" exactly.
                    p.SetMap(map,view.Mode,view.Mode=="empirical",view.Corrected,view.Threshold,view.MolecularSettings);
                    if(field is not null)p.SetGaussianField(field,view.Representation);
                    if(projection is not null)p.SetProjection(projection);
                    if(view.SelectedProjectionBand is{} band)p.SelectProjectionBand(band,view.SelectedCrossPeak);
                    // When the view carries no saved viewport, the plot falls back to its full
                    // range.
                    if(view.Viewport is{} vp)p.RestoreViewport(vp);else p.ShowFullRange();
                    // The plot is never hosted in a visible window, so layout has to be forced
                    // here or the export would see an unmeasured control.
                    p.Measure(new Size(1200,620));p.Arrange(new Rect(0,0,1200,620));p.UpdateLayout();
                    // 4800 pixels across a 1200-unit-wide control gives a 4x scale, written at 300
                    // dpi.
                    p.ExportPng(files[language],new PngExportOptions{PixelWidth=4800,Dpi=300},false,ct);}
                // A cancellation ends the task as canceled and any other exception faults it. The
                // finally block shuts down this thread's dispatcher in every case.
                completion.TrySetResult();}catch(OperationCanceledException e){completion.TrySetCanceled(ct);}
            catch(Exception e){completion.TrySetException(e);}finally{System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();}});
        // WPF controls need an STA thread. Marking the thread as background keeps it from holding
        // the process open.
        thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Name="ResinDrareDex explicit MwOSY report renderer";
        thread.Start();return completion.Task;}
    (ScientificReviewRecord[] Reviews,ScientificReviewApplication[] Applications)MapScientificHistory(DosyMapResult map)
    {
        // Reviews and applications are complementary append-only records. The
        // current workspace contributes its histories only when its scientific
        // context matches the selected map; otherwise the map keeps its own.
        // Identifiers whose retained hashes conflict are rejected.
        bool currentMatches=DosyAssignmentEvidence.Context(map)==_vm.ScientificContextFingerprint;
        var rawReviews=map.Project.ScientificReviews.Concat(currentMatches?_vm.ScientificReviews:Array.Empty<ScientificReviewRecord>()).ToArray();
        // A repeated id is accepted only when every copy hashes the same. A review present in both
        // the project and the workspace with equal hashes collapses to one record, while differing
        // hashes throw.
        if(rawReviews.GroupBy(r=>r.Id).Any(g=>g.Select(ScientificReliability.Hash).Distinct().Count()>1))throw new System.IO.InvalidDataException("Conflicting retained scientific review identifiers.");
        // DistinctBy keeps the first occurrence, so the project's copy comes before the
        // workspace's copy.
        var reviews=rawReviews.DistinctBy(r=>r.Id).Select(r=>r.Snapshot()).ToArray();
        var rawApplications=map.Project.ScientificReviewApplications.Concat(currentMatches?_vm.ScientificReviewApplications:Array.Empty<ScientificReviewApplication>()).ToArray();
        if(rawApplications.GroupBy(a=>a.Id).Any(g=>g.Select(a=>a.IntegrityHash).Distinct().Count()>1))throw new System.IO.InvalidDataException("Conflicting scientific application identifiers.");
        var all=rawApplications.DistinctBy(a=>a.Id).ToDictionary(a=>a.Id,a=>a);
        var ordered=new System.Collections.Generic.List<ScientificReviewApplication>();var known=new System.Collections.Generic.HashSet<string>();
        // Orders applications in layers by their PreviousId links. For example, with A having no
        // predecessor and B and C both pointing to A, the first pass yields A and the second
        // yields B and C sorted by CreatedUtc.
        while(known.Count<all.Count){
            // Each step takes every application whose predecessor is already
            // ordered, by creation time.
            var next=all.Values.Where(a=>!known.Contains(a.Id)&&(a.PreviousId is null||known.Contains(a.PreviousId))).OrderBy(a=>a.CreatedUtc).ToArray();
            // A PreviousId that names no merged application, or a cycle, leaves nothing ready to
            // order. The method throws here instead of looping forever.
            if(next.Length==0)throw new System.IO.InvalidDataException("Incomplete scientific application history; previous decisions are required.");
            // The `with{}` expression adds a shallow copy of each record rather than the merged
            // instance.
            foreach(var application in next){ordered.Add(application with{});known.Add(application.Id);} }
        // Validation sees the applications in their final order, checked against the merged
        // reviews.
        ScientificReviewApplications.Validate(ordered,reviews);
        return(reviews,ordered.ToArray());}
    /// <summary>
    /// Builds a RunRecord from the map's folder and input manifest hash. The method returns "" when
    /// TryRunContentHash fails.
    /// </summary>
    static string MapScientificOriginalContentHash(DosyMapResult map)
        =>ScientificReviewProvenance.TryRunContentHash(
            new RunRecord{OutputDirectory=map.Folder,InputManifestSha256=map.InputManifestSha256},out var hash)
            ?hash:"";
    /// <summary>
    /// Recomputes the manifest from a clone of the map's project sample, so the live sample is left
    /// untouched. It throws when the manifest is empty or its fingerprint differs from
    /// capturedHash.
    /// </summary>
    static async Task VerifyMapScientificOriginalsAsync(DosyMapResult map,string capturedHash,CancellationToken ct)
    {
        // Verify the selected original files themselves against the immutable
        // manifest owned by this result, not against the currently selected
        // UI context.
        var sample=AnalysisRunner.Clone(map.Project.Sample);
        var experiments=ExperimentExpression.Parse(sample.ExperimentExpression);
        var manifest=await new TraceabilityService().CreateInputManifestAsync(sample.DataRoot,experiments,sample.ProcessNumber,ct);
        ct.ThrowIfCancellationRequested();
        if(manifest.Files.Count==0||capturedHash!=TraceabilityService.ContentFingerprint(manifest))
            throw new InvalidDataException("The original files no longer match this map. No supplement is attached; reopen the measured context.");}
    /// <summary>
    /// Context, content hash and publication generation are captured when the window opens. The
    /// history callback calls MapScientificHistory again on each use, so the window sees new
    /// applications.
    /// </summary>
    void OpenMapScientificReviews(DosyMapResult map)
    {
        var context=DosyAssignmentEvidence.Context(map);
        var originalContentHash=MapScientificOriginalContentHash(map);
        var expectedGeneration=_mapPublicationGeneration;
        var (reviews,_)=MapScientificHistory(map);
        new ScientificReviewsWindow(this,reviews,context,
            ()=>MapScientificHistory(map).Applications,
            async(review,target,note,ct)=>{
                // The apply is rejected when any of these holds: the window is closing or busy,
                // the generation has moved on, Result is no longer this exact map instance, or the
                // view model's context has changed.
                if(_closing||_busy||expectedGeneration!=_mapPublicationGeneration||!ReferenceEquals(Result,map)||context!=_vm.ScientificContextFingerprint)
                    throw new InvalidOperationException("This is a historical map context; reopen its current acquisition before applying a review.");
                await _vm.ApplyScientificReviewAsync(review,target,note,ct);
                },
            _vm.WithdrawScientificReviewApplication,originalContentHash){SelectedDestination="map-local"}.Show();
    }
    /// <summary>
    /// Lists the review ids of supplements that ExactMapSupplements matches for this map and
    /// column. It returns "" when there are none, so callers can append the result unconditionally.
    /// </summary>
    string AppliedMapScientificSummary(DosyMapResult map,int column)
    {
        var context=DosyAssignmentEvidence.Context(map);
        var originalContentHash=MapScientificOriginalContentHash(map);
        var (reviews,applications)=MapScientificHistory(map);
        var coherent=ScientificWorkflowAdvice.ExactMapSupplements(
            reviews,applications,context,originalContentHash,map,column).Select(a=>a.ReviewId).ToArray();
        return coherent.Length==0
            ?""
            :T("Suplementos aplicados explícitamente a esta señal local, sin cambiar el mapa global: ",
               "Supplements explicitly applied to this local signal, without changing the global map: ")+
               string.Join(", ",coherent);
    }
    /// <summary>
    /// Same matching for the whole map without a column. The two leading newlines let callers
    /// append the text to other status text.
    /// </summary>
    string MapScientificApplicationSummary(DosyMapResult map)
    {
        var (reviews,applications)=MapScientificHistory(map);
        var coherent=ScientificWorkflowAdvice.ExactMapSupplements(
            reviews,applications,DosyAssignmentEvidence.Context(map),
            MapScientificOriginalContentHash(map),map).ToArray();
        return coherent.Length==0
            ?""
            :"\n\n"+T("Mapa global original conservado. Suplementos locales aplicados explícitamente: ",
                       "Original global map retained. Explicitly applied local supplements: ")+
                       string.Join(", ",coherent.Select(a=>a.ReviewId))+"\n"+
                       T("Abra Revisiones científicas para ver hechos calculados, retirar la aplicación o consultar la revisión anterior. Las componentes locales no se presentan como especies.",
                         "Open Scientific reviews to inspect calculated facts, withdraw an application or inspect the preceding review. Local components are not presented as species.");
    }

    Task CalculateCommandAsync()=>CalculateAsync();

    async Task OpenMapCommandAsync()
    {
        var dialog=new OpenFileDialog{Filter="DOSY map|dosy_map.json"};
        if(dialog.ShowDialog(this)==true)await LoadMapAsync(dialog.FileName);
    }

    Task ViewportBackCommandAsync()=>ChangeViewport(false);

    Task ViewportForwardCommandAsync()=>ChangeViewport(true);

    Task RecalculateMethodCommandAsync()=>RecalculateSelectedMethodAsync();

    Task OpenScientificReviewsCommandAsync()
    {
        if (Result is { } mapForReview)
            OpenMapScientificReviews(mapForReview);
        return Task.CompletedTask;
    }

    Task OpenCalibrationCommandAsync()
    {
        OpenFamilyMapCalibration().Show();return Task.CompletedTask;
    }

    Task RestoreTuningCommandAsync()
    {
        RestoreStandardTuning();
        return Task.CompletedTask;
    }

    Task PrepareRegionCommandAsync()
    {
        PrepareCoherentRegion();
        return Task.CompletedTask;
    }

    async void AutoFieldToggled(object sender,RoutedEventArgs e)=>await SetAutomaticGaussianAsync(_autoField.IsChecked==true);

    async Task OpenGaussianFieldCommandAsync()
    {
        var dialog=new OpenFileDialog{Filter="Gaussian field|gaussian_field.json"};
        if(dialog.ShowDialog(this)==true)await LoadGaussianFieldAsync(dialog.FileName);
    }

    void FieldViewChanged(object sender,SelectionChangedEventArgs e)
    {
        if(_refreshingLanguage)return;
        // Index 1 selects "model" and 2 selects "residual". Any other index, including -1, shows
        // "original". The projection is refreshed and queued even when no field is loaded.
        if(GaussianField is not null)Plot.SetGaussianField(GaussianField,_fieldView.SelectedIndex switch{1=>"model",2=>"residual",_=>"original"});
        RefreshProjection();
        QueueProjection();
    }

    void ShowCursor(string s)=>_cursor.Text=s;

    void SourceChanged(object sender,SelectionChangedEventArgs e)=>RefreshSource();

    void AlgorithmChanged(object sender,SelectionChangedEventArgs e)=>UpdateAlgorithm();

    void MfProtocolSelectionChanged(object sender,SelectionChangedEventArgs e)=>MfProtocolChanged();

    void AlgorithmOptionToggled(object sender,RoutedEventArgs e)=>UpdateAlgorithm();

    void EngineChanged(object sender,SelectionChangedEventArgs e)=>UpdateEngineNote();

    void QualityChanged(object sender,SelectionChangedEventArgs e)
    {
        // Only indices 0–2 are presets and 3 means custom; for example, index 1 writes "8". Noise
        // confirmation is cleared because the bin width changed.
        if (!_refreshingLanguage && _quality.SelectedIndex<3)
        {
            _fields["binPpm"].Text=_quality.SelectedIndex switch{0=>"16",1=>"8",_=>"1"};
            _noiseConfirmed.IsChecked=false;
        }
    }

    /// <summary>
    /// Typing a bin width that differs from the active preset switches quality to 3 (custom).
    /// QualityChanged does nothing for index 3, so its own writes never loop back.
    /// </summary>
    void BinPpmTextChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)
    { _noiseConfirmed.IsChecked=false;if(_quality.SelectedIndex<3&&_fields["binPpm"].Text!=_quality.SelectedIndex switch{0=>"16",1=>"8",_=>"1"})_quality.SelectedIndex=3; }

    /// <summary>
    /// _redraw acts as a debounce. Handlers stop and restart it on each change, so Replot runs once
    /// after the edits pause.
    /// </summary>
    void RedrawTick(object sender,EventArgs e)
    { _redraw.Stop(); Replot(); }

    void MolecularScaleChanged(object sender, SelectionChangedEventArgs e)
    {
        // The status note appears only for user changes while a result is shown. The redraw
        // happens either way.
        if(!_restoringMolecular&&!_refreshingLanguage&&Result is not null)_status.Text=T("Escala molecular elegida explícitamente para esta vista. El mapa y las tablas guardadas no se recalculan ni cambian.","Molecular scale explicitly selected for this view. Saved map and tables are not recalculated or changed.");
        Replot();
    }

    void ReplotToggled(object sender,RoutedEventArgs e)=>Replot();

    void ViewSelectionChanged(object sender,SelectionChangedEventArgs e)=>Replot();

    void ViewOptionSelectionChanged(object sender,SelectionChangedEventArgs e)=>Replot();

    void MolecularTextChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)
    {
        // Calibration changes only the represented concentration; the saved
        // result is redrawn, not recalculated.
        if(!_restoringMolecular&&Result is not null&&UseConcentration){_viewValid=false;_export.IsEnabled=_exportPng.IsEnabled=false;}
        // Restarting the timer delays the redraw until typing pauses.
        _redraw.Stop();_redraw.Start();
    }

    /// <summary>
    /// Moving the slider restarts the same debounce instead of redrawing on every value.
    /// </summary>
    void SliderValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    { _redraw.Stop(); _redraw.Start(); }

    void StopRedraw(object sender, EventArgs e) => _redraw.Stop();

    /// <summary>
    /// Closing during a calculation is refused and the calculation is cancelled. The user has to
    /// close again once it completes.
    /// </summary>
    void WindowClosing(object sender,System.ComponentModel.CancelEventArgs e)
    { if(_busy){e.Cancel=true;_cts?.Cancel();_status.Text=T("Cancelando cálculo; podrá cerrar al finalizar.","Cancelling; close again after completion.");} }

    /// <summary>
    /// Raising the generation makes any apply callback captured in OpenMapScientificReviews reject
    /// later calls.
    /// </summary>
    void WindowClosed(object sender,EventArgs e)
    { _closing=true;_mapPublicationGeneration++;_cts?.Cancel(); }

    void TuningTextChanged(object sender, TextChangedEventArgs e)=>RefreshTuningStatus();

    void TuningToggled(object sender,RoutedEventArgs e)=>RefreshTuningStatus();

    void DifferenceBasisChanged(object sender,SelectionChangedEventArgs e)
    {
        // Never recompute or rewrite a completed map merely because this
        // selection changed; only the support preview is cleared.
        if(!_refreshingLanguage){ClearDosySupportPreview();RefreshDosySupport();RefreshTuningStatus();}
    }

    void TuningSelectionChanged(object sender,SelectionChangedEventArgs e)=>RefreshTuningStatus();

    void TuningOptionSelectionChanged(object sender,SelectionChangedEventArgs e)=>RefreshTuningStatus();

    void SupportTextChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)
    {
        // The support preview is cleared only for user edits, not while options or the language
        // are being restored.
        if(!_restoringOptions&&!_refreshingLanguage){ClearDosySupportPreview();}
    }

    /// <summary>
    /// Any language other than "es" gets the English text.
    /// </summary>
    internal static string Localize((string Spanish,string English) pair)=>UiText.Language=="es"?pair.Spanish:pair.English;
    /// <summary>
    /// ToString returns Label, so list controls display the label rather than the record.
    /// </summary>
    private sealed record PeakItem(DosyCrossPeak Peak,string Label){public override string ToString()=>Label;}

}
