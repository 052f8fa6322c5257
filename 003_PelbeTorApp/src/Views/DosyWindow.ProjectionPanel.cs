/*
 * Prepares DOSY per-bin recalculations from an existing map, opens local-signal review windows,
 * manages the MF protocol selector and its signed-v2.2 editor, and builds the
 * projection-decomposition panel with its band inspector. Most entry points return early or throw
 * while `_busy` is set or no map `Result` exists. Review callbacks capture the map, publication
 * generation and recovery revision when the window opens, and refuse to act if any of them later
 * changes. `_mfV22Snapshot` and `_lastMfProtocolId` are set by `RestoreMfV22` and read when the
 * protocol changes and when options are applied. The `_restoringOptions` and `_refreshingLanguage`
 * flags stop user-change logic from running during programmatic updates.
 */
using PelbeTor.App.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUI;
using System.Windows;
using System.Windows.Controls;
namespace PelbeTor.App.Views;
public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// Fills the advanced fields so a new "train-per-bin" calculation uses the same grid and
    /// inversion settings as the current map; it computes nothing and leaves the displayed map
    /// unchanged. It returns silently while busy and throws InvalidOperationException when the map,
    /// source ramp or settings are incompatible.
    /// </summary>
    void PrepareCoherentRegion()
    {
        if(this._busy)return;
        DosyMapResult map=Result??throw new InvalidOperationException(T("Abra o calcule primero un mapa para reutilizar su calibración.","Open or calculate a map first to reuse its calibration."));
        AnalysisProject source=_vm.CreateDosySnapshot(UseConcentration);
        // Data roots are compared case-insensitively after trimming trailing backslashes, so
        // "C:\data\" and "c:\DATA" match; parsed experiment expressions must also match element by
        // element.
        if(!string.Equals(source.Sample.DataRoot.TrimEnd('\\'),map.Project.Sample.DataRoot.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase) || !ExperimentExpression.Parse(source.Sample.ExperimentExpression).AsSpan().SequenceEqual(ExperimentExpression.Parse(map.Project.Sample.ExperimentExpression)))
            throw new InvalidOperationException(T("La fuente seleccionada no es la rampa del mapa. Cargue la misma rampa antes de preparar la comparación.","The selected source differs from the map ramp. Load the same ramp before preparing a comparison."));
        AnalysisSettings s=map.Project.Settings;
        if(!InversionSettings.UsesTrain(s)) throw new InvalidOperationException(T("La muestra usa otro método de inversión. Seleccione TRAIn explícitamente antes de comparar.","The sample uses a different inversion method; select TRAIn explicitly before comparing."));
        if(s.PeakExtractionMode!="point") throw new InvalidOperationException(T("TRAIn de esta muestra sigue el máximo en una ventana. Un bin DOSY fijo no es esa misma atenuación. Use Señal local / comparar, o seleccione extracción por punto y recalcule la muestra.","The sample tracks a maximum within a window, unlike a fixed DOSY bin. Use Local signal / compare, or select point extraction and recalculate the sample."));
        // The stored coefficient is parsed with the invariant culture; a missing or unparsable
        // entry stops preparation.
        if(!map.Calibration.TryGetValue("BaseDiffusionCoefficient",out var stored)||!double.TryParse(stored,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double coefficient)) throw new InvalidOperationException("Falta el coeficiente de codificación guardado.");
        // The axis from `InversionSettings.Axis` is multiplied by the coefficient; its first and
        // last elements become dMin and dMax below.
        double[] axis=InversionSettings.Axis(s,coefficient,coefficient*map.ReferenceFactor*map.TemperatureFactor).Select(d=>d*coefficient).ToArray();
        // Centre ppm falls back in order: selected cross peak, first enabled sample peak, then the
        // middle map column (with 7 ppm points, index 3).
        double ppm=Plot.SelectedCrossPeak?.Ppm??source.Sample.Peaks.FirstOrDefault(p=>p.Enabled)?.Ppm??map.Ppm[map.Ppm.Length/2];
        SelectMapAlgorithm("train-per-bin");
        _engine.SelectedIndex=0;_quality.SelectedIndex=3;_trainSpacing.SelectedItem=s.GridSpacing;
        // The ppm window is ±0.08 around the centre, clamped to the map's range: centre 5.00 with
        // MinimumPpm 4.95 gives ppmMin 4.95 and ppmMax 5.08. Values are written round-trip ("R")
        // in the invariant culture so the fields parse back exactly.
        foreach(var value in new[]{("dMin",axis[0]),("dMax",axis[^1]),("bins",s.GridSize),("iterations",s.MaxIterations),("termFac",s.TrainTerminationFactor),
            ("binPpm",1),("ppmMin",Math.Max(map.Options.MinimumPpm,ppm-.08)),("ppmMax",Math.Min(map.Options.MaximumPpm,ppm+.08))})
            _fields[value.Item1].Text=value.Item2.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        _advanced.IsExpanded=true;_status.Text=T("Región preparada alrededor de δ ","Region prepared around δ ")+ppm.ToString("F4")+T(" ppm: misma rejilla y extracción por punto. Pulse Calcular mapa para crear una revisión. El mapa visible todavía es el anterior; se comprobarán de nuevo referencias y temperatura."," ppm: matched grid and point extraction. Press Calculate map for a new revision. The displayed map is still the previous one; reference and temperature are checked again.");
    }
    /// <summary>
    /// Opens a non-modal local-signal window for one map column, or returns null while busy or when
    /// no map exists.
    /// </summary>
    public LocalSignalWindow? OpenLocalSignal(int? requested=null)
    {
        if(this._busy || Result is not {} map) return null;
        // Column falls back from the requested index to the selected cross peak, then to the map
        // column whose ppm is closest to the first sample peak. With no sample peaks it targets
        // the first map ppm.
        int column=requested??Plot.SelectedCrossPeak?.Column??Enumerable.Range(0,map.Ppm.Length).MinBy(j=>Math.Abs(map.Ppm[j]-(map.Project.Sample.Peaks.FirstOrDefault()?.Ppm??map.Ppm[0])));
        // Viscosity is passed only if it is positive and was stored within 0.5 K of the map's
        // output temperature: 298.15 against 298.5 differs by 0.35 and is used, while 299.0
        // differs by 0.85 and leaves the value null.
        double? value=null; if(map.Calibration.TryGetValue("ViscosityPaS",out var raw)&&double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double viscosity)&&viscosity>0&&map.Calibration.TryGetValue("ViscosityTemperatureK",out var tRaw)&&double.TryParse(tRaw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double storedT)&&Math.Abs(storedT-map.OutputTemperatureK)<.5)value=viscosity;
        Func<double[],double[]>? recompute=null;
        // A recompute function is supplied only outside DOSY mode with a valid view. The
        // solute/solvent mass ratio is used with concentration or in empirical mode, otherwise it
        // is 0.
        if(Plot.Mode!="DOSY"&&this._viewValid)
        {
            AnalysisSettings molecular=ReadMolecularView();bool concn=UseConcentration|| Plot.Mode=="empirical";double ratio=concn?map.Project.Sample.SoluteMassMg/map.Project.Sample.SolventMassMg:0;
            recompute=values=>NativeScience.Map(values,molecular,ratio).Values;
        }
        var context=DosyAssignmentEvidence.Context(map);
        string originalHash=MapScientificOriginalContentHash(map);
        // Reviews count as durable only when the context has 64 characters and equals the view
        // model's fingerprint, and the original hash also has 64 characters. Without that, the
        // accept, protocol and publish callbacks below are all null.
        long revision=this._vm.CurrentRecoveryRevision,generation=_mapPublicationGeneration;bool durable=context.Length==64&&context==this._vm.ScientificContextFingerprint&&originalHash.Length==64;
            var window=new LocalSignalWindow(this,map,column,_localSignals,Plot.Mode=="DOSY"?null:Plot.AxisValues,value,compoundReference:null,acceptedMask:null,spectralModel:recompute,scientificReviewContext:context,
                    acceptProjectPreparedScientificReview:durable?review=>
                    {
                        // Generation, revision, map reference and context were captured when the
                        // window opened; any change since then throws, so a review can only be
                        // accepted against the exact map state it was prepared on.
                        if(this._closing||this._busy||generation!=this._mapPublicationGeneration||!ReferenceEquals(map,this.Result)||revision!=this._vm.CurrentRecoveryRevision||context!=this._vm.ScientificContextFingerprint) throw new InvalidOperationException("The local map or acquisition changed; reopen this scientific review.");
                        this._vm.AcceptScientificReview(review,context);
                    }:null,
                    protocolPreparedScientificReview:durable?(review,cancellation)=>VerifyMapScientificOriginalsAsync(map,originalHash,cancellation):null,
                    protocolOriginalContentHash:originalHash.Length==64?originalHash:null,
                    onExportScientificReference:this._vm.RetainExchangeReference,
                    onScientificHistoryChanged:()=>OpenMapScientificReviews(map),appliedScientificReviewSummary:index=>AppliedMapScientificSummary(map,index),
                    affectProjectInterpretation:false,
                    getScientificVersions:()=>MapScientificHistory(map).Reviews,getScientificApplications:()=>MapScientificHistory(map).Applications,
                    publishExperimentalScientificReview:durable?review=>
                        {
                            // Same staleness guard as acceptance; the experimental review is then
                            // retained together with the original content hash captured at
                            // opening.
                            if(this._closing||this._busy||generation!=this._mapPublicationGeneration||!ReferenceEquals(map,this.Result)||revision!=this._vm.CurrentRecoveryRevision||context!=this._vm.ScientificContextFingerprint) throw new InvalidOperationException("The local map or acquisition changed; reopen this research review.");
                            this._vm.RetainExperimentalScientificReview(review,context,originalHash);
                        }:null);
        window.Show();return window;
    }
    /// <summary>
    /// Throws ArgumentException when no item is selected, which happens after the selection is
    /// cleared for mf-nnls256 with signed-v2.2.
    /// </summary>
    string SelectedMfProtocol => (_mfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? throw new ArgumentException(T("Seleccione un protocolo MF explícito. MF-NNLS256 no admite signed-v2.2.","Select an explicit MF protocol. MF-NNLS256 does not support signed-v2.2."));
    bool SignedV22Selected => (_mfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString()=="signed-v2.2";
    bool SignedV2Selected => (_mfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString()=="signed-v2";
    /// <summary>
    /// Adds the three protocol items with signed-v2 selected by default, and registers the selector
    /// and the v2.2 editor by name. Each edit in the editor refreshes the tuning status.
    /// </summary>
    void InitializeMfProtocols(Panel panel)
    {
        _mfProtocol.Items.Add(new ComboBoxItem{Tag="signed-v2",Content=T("signed-v2 · revisión anterior","signed-v2 · previous revision")});
        _mfProtocol.Items.Add(new ComboBoxItem{Tag="legacy-v1",Content=T("legacy-v1 · reproducción histórica","legacy-v1 · historical replay")});
        _mfProtocol.Items.Add(new ComboBoxItem{Tag="signed-v2.2",Content=T("signed-v2.2 · TRAIn-MF predictivo","signed-v2.2 · predictive TRAIn-MF")});
        _mfProtocol.SelectedIndex=0;_mfProtocol.Name="DosyMfProtocol";RegisterName(_mfProtocol.Name,_mfProtocol);panel.Children.Add(_mfProtocol);
        _mfV22Editor.Name="DosyMfV22Editor";RegisterName(_mfV22Editor.Name,_mfV22Editor);panel.Children.Add(_mfV22Editor);_mfV22Editor.Edited+=(_,_)=>RefreshTuningStatus();
    }
    void RefreshMfProtocolControls()
    {
        // The signed-v2.2 item is shown and enabled only for the "train-mf-historical" algorithm.
        bool mf=AlgorithmId=="train-mf-historical";
        var signedV22Item=_mfProtocol.Items.Cast<ComboBoxItem>().Single(i=>i.Tag?.ToString()=="signed-v2.2");
        signedV22Item.Visibility=mf?Visibility.Visible:Visibility.Collapsed;signedV22Item.IsEnabled=mf;
        // For mf-nnls256 a signed-v2.2 choice is cleared (except while restoring options), so the
        // user must pick an explicit protocol before `SelectedMfProtocol` returns a value.
        if(AlgorithmId=="mf-nnls256" && SignedV22Selected && !_restoringOptions)_mfProtocol.SelectedIndex=-1;
        // The v2.2 editor is visible only when the MF algorithm and signed-v2.2 are both selected.
        _mfV22Editor.Visibility=mf&&SignedV22Selected?Visibility.Visible:Visibility.Collapsed;_mfV22Editor.RefreshLanguage();
    }
    /// <summary>
    /// Protocol changes made by the user are tracked here; `UpdateAlgorithm` runs on every change,
    /// including programmatic ones.
    /// </summary>
    void MfProtocolChanged()
    {
        if(!_refreshingLanguage && !_restoringOptions)
        {
            string? id=(_mfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // On leaving signed-v2.2, the editor is reset to the restored snapshot, discarding
            // unsaved edits; argument, format and overflow exceptions from that reset are ignored.
            if(_lastMfProtocolId=="signed-v2.2" && id!="signed-v2.2")
            {
                try{_mfV22Editor.Apply(_mfV22Snapshot);}catch(Exception ex)when(ex is ArgumentException or FormatException or OverflowException){}
            }
            _lastMfProtocolId=id??"";
        }
        UpdateAlgorithm();
    }
    void RestoreMfV22(DosyOptions options)
    {
        // Keeps a cloned snapshot of the restored options, sets the last protocol id, loads the
        // editor, then selects the matching item. `Single` throws if `options.MfProtocol` is not
        // one of the three tags.
        _mfV22Snapshot=PelbeTor.Core.AnalysisRunner.Clone(options);_lastMfProtocolId=options.MfProtocol;_mfV22Editor.Restore(options);_mfProtocol.SelectedItem=_mfProtocol.Items.Cast<ComboBoxItem>().Single(i=>i.Tag?.ToString()==options.MfProtocol);
    }
    void ApplyMfV22(DosyOptions options)
    {
        // Copies the snapshot's v2.2 fields into the options, with the signal mask copied into a
        // new array. Protocols other than signed-v2.2 therefore carry the restored values
        // unchanged.
        options.MfV22=_mfV22Snapshot.MfV22;options.MfV22SignalMask=_mfV22Snapshot.MfV22SignalMask?.ToArray();
        options.MfV22SigmaSource=_mfV22Snapshot.MfV22SigmaSource;
        options.MfV22SigmaIndependentReviewed=_mfV22Snapshot.MfV22SigmaIndependentReviewed;
        options.MfV22NoiseModel=_mfV22Snapshot.MfV22NoiseModel;
        // For signed-v2.2 the editor's current values override the snapshot, and both lambda
        // penalties are set to zero.
        if(options.IsSignedV22Mf)
        {
            _mfV22Editor.Apply(options);
            options.LambdaS=options.LambdaA=0;
        }
    }
    /// <summary>
    /// Read-only views of the plot's projection model and the current notice and advice texts.
    /// </summary>
    public DosyProjectionModel ProjectionModel=>Plot.ProjectionModel;
    public string ProjectionStatus=>_projectionNote.Text;
    public string GaussianFieldReviewStatus => _fieldReviewNotice.Text;
    public string BandAssignmentText=>_bandAdviceText;
    /// <summary>
    /// Builds the projection settings expander in `settings` and returns the centre DockPanel,
    /// which holds the toolbar, review notice, reference controls, band inspector and plot. Field
    /// defaults are max 10 bands, automatic count (0), 3 % target error, 0.5 % global and 10 %
    /// local prominence.
    /// </summary>
    FrameworkElement BuildProjectionControls(Panel settings)
    {
        var fields=new WrapPanel();Field(fields,"projectionMax",T("Máx. bandas (1–64)","Max. bands (1–64)"),10.ToString());Field(fields,"projectionCount",T("Número (0=auto)","Count (0=auto)"),"0");Field(fields,"projectionError",T("Error objetivo %","Target error %"),"3");Field(fields,"projectionProminence",T("Prominencia global %","Global prominence %"),"0.5");Field(fields,"projectionLocalProminence",T("Prominencia local %","Local prominence %"),"10");
        var panel=new StackPanel();panel.Children.Add(fields);panel.Children.Add(_projectionNote);panel.Children.Add(new TextBlock{Text=T("La proyección lateral se descompone en componentes gaussianos 1D, tanto en Original como en Modelo. Son independientes de los átomos que reconstruyen el campo 2D: no se fija un número de tres componentes. El número automático y el soporte se revisan con el residuo; la señal sin resolver permanece separada. El umbral visual no recorta el cálculo y una banda no identifica una especie.","The lateral projection is decomposed into 1D Gaussian components in both Original and Model views. They are independent of the atoms reconstructing the 2D field: three components are not prescribed. Automatic count and support are reviewed with residuals; unresolved signal stays separate. The visual threshold does not clip the calculation and a band does not identify a species."),TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(_projectionResidual);
        settings.Children.Add(new Expander{Header=T("Avanzado · descomposición de proyección y residuo","Advanced · projection decomposition and residual"),Content=panel,IsExpanded=false,Margin=new Thickness(0,6,0,6)});
        var center=new DockPanel();
        var bar=new WrapPanel{Margin=new Thickness(8,8,0,0)};DockPanel.SetDock(bar,Dock.Top);center.Children.Add(bar);
        RegisterName(_fieldReviewNotice.Name,_fieldReviewNotice);_fieldReviewNotice.SetResourceReference(TextBlock.ForegroundProperty,"InkBrush");DockPanel.SetDock(_fieldReviewNotice,Dock.Top);center.Children.Add(_fieldReviewNotice);
        AddButton(bar,_fitProjection,T("Recalcular componentes de la proyección lateral","Recalculate lateral projection components"),FitProjectionAsync,"FitDosyProjection",true);
        // Plot requests for a column's local signal are routed to `OpenLocalSignalAt`.
        Plot.LocalSignalRequested+=column=>OpenLocalSignalAt(column);
        _bandChoice.Name="DosyProjectionBand";RegisterName(_bandChoice.Name,_bandChoice);bar.Children.Add(_bandChoice);
        // Inspection tools stay grouped and demoted. The first row is enough
        // for calculation; secondary affordances are progressively disclosed.
        var adviceTools=new StackPanel{Width=250,Margin=new Thickness(6)};
        InitializeProjectionComponents(bar,adviceTools);
        AddButton(adviceTools,new Button(),T("Señal local · TRAIn / comparar","Local signal · TRAIn / compare"),async()=>await OpenLocalSignalAsync(),"CompareLocalTrain",false);
        AddButton(adviceTools,_openProjection,T("Abrir ajuste","Open fit"),async()=>await OpenProjectionListAsync(),"OpenDosyProjection",false);
        AddButton(adviceTools,new Button(),T("Catálogo de impurezas","Impurity catalogue"),async()=>await OpenImpuritiesAsync(),"OpenDosyImpurities",false);
        bar.Children.Add(new Expander{Header=T("Más herramientas","More tools"),Content=adviceTools,IsExpanded=false,Margin=new Thickness(0,6,8,8)});
        var references=BuildReferenceControls();DockPanel.SetDock(references,Dock.Top);
        center.Children.Add(references);
        _bandInspector.Header=T("Asignaciones posibles · polímeros / resinas · Beatrix","Possible assignments · polymers / resins · Beatrix");
        var inspector=new DockPanel();
        var detailExpander=new Expander{Header=T("D / Mw, momentos y revisión de la señal local","D / Mw, moments and local-signal review"),Content=_bandDetail,Margin=new Thickness(0,0,0,4)};
        DockPanel.SetDock(detailExpander,Dock.Top);inspector.Children.Add(detailExpander);
        DockPanel.SetDock(_bandPeaks,Dock.Left);_bandPeaks.MaxHeight=135;inspector.Children.Add(_bandPeaks);
        inspector.Children.Add(new ScrollViewer{Content=_bandHypotheses,MaxHeight=135,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Margin=new Thickness(8,0,0,0)});
        var inspectorScroll=new ScrollViewer{Content=inspector,MaxHeight=190,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        _bandInspector.Content=inspectorScroll;
        // Residual height is 20 % of the centre height clamped to 90–220: 600 gives 120, while
        // 1500 would give 300 and is capped at 220.
        center.SizeChanged+=(_,e)=>this._projectionResidual.Height=Math.Max(90,Math.Min(220,e.NewSize.Height*.20));
        // Reference list height is 43 % of the panel clamped to 70–185: a 300-high panel gives
        // 129.
        _referencePanel.SizeChanged+=(_,e)=>_referenceScroll.MaxHeight=Math.Max(70,Math.Min(185,e.NewSize.Height*.43));
        bar.SizeChanged+=(_,_)=>ConstrainTopControls(center);
        _fieldReviewNotice.SizeChanged+=(_,_)=>constrainNoticeHeight();
        // Plot is added last so the DockPanel fills the remaining space with it, after the
        // inspector is docked at the bottom.
        DockPanel.SetDock(_bandInspector,Dock.Bottom);center.Children.Add(_bandInspector);center.Children.Add(Plot);
        Plot.ProjectionSelectionChanged+=ProjectionSelection;
        // Choosing a band in the combo box selects the matching cross peak on the plot.
        _bandChoice.SelectionChanged+=(_,_)=>{if(_bandChoice.SelectedItem is DosyCrossPeak peak)Plot.SelectCrossPeak(peak);};
        _bandPeaks.SelectionChanged+=async(_,_)=>
        {
            // Ignored in DOSY mode or when the selected index is outside the projection model's
            // peaks.
            if(_busy||Result is null||Plot.Mode=="DOSY"||_bandPeaks.SelectedIndex<0||_bandPeaks.SelectedIndex>=Plot.ProjectionModel.PeakCount)return;
            var map=Result;double ppm=Plot.ProjectionModel.AxisValues[_bandPeaks.SelectedIndex];
            // The nearest sample peak by ppm is chosen and mapped to its nearest map column; with no peaks there is no column.
            var nearest=map.Project.Sample.Peaks.OrderBy(p=>Math.Abs(p.Ppm-ppm)).FirstOrDefault();
            int? match=nearest is null?null:Enumerable.Range(0,map.Ppm.Length).MinBy(j=>Math.Abs(map.Ppm[j]-nearest.Ppm));
            // If no DOSY peak sits on the matched column, the peaks are ranked by descending trace
            // and the band index is clamped into range: index 5 with 3 peaks picks index 2. With
            // no peaks at all the result is null and nothing is selected.
            var peak=Plot.DosyPeaks.FirstOrDefault(p=>p.Column==match)??Plot.DosyPeaks.OrderByDescending(p=>p.Trace).ElementAtOrDefault(Math.Clamp(_bandPeaks.SelectedIndex,0,Math.Max(0,Plot.DosyPeaks.Length-1)));
            if(peak!=null)Plot.SelectCrossPeak(peak);
            // The fit list opens at the 1-based band number; band advice is refreshed only when
            // that call returns true.
            if(await OpenProjectionListAsync(_bandPeaks.SelectedIndex+1))RefreshBandAdvice();
        };
        // The projection is drawn once after all handlers are attached.
        RefreshProjection();return center;
    }
}
