/*
 * Draws a two-dimensional map of chemical shift (ppm, falling to the right) against a logarithmic
 * D or apparent-mass axis. Around it sit a strip of the acquired spectra, a side projection panel,
 * reference markers, exclusion hatching and an intensity key. It also turns mouse input into hover
 * text, wheel zoom, band and cross-peak selection and reference picks. SetMap must come first,
 * because SetGaussianField and SetProjection check their inputs against the current map, axis and
 * mode. Each render resolves the live bounds (_xmin/_xmax/_logmin/_logmax) and the plot rectangle,
 * and every hit test reads those values. Cached data (_visual, _display and the assignment and
 * review dictionaries) is thrown away by clearing it whenever its inputs change.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using PelbeTor.Core;
using PelbeTor.DesktopUi;
namespace PelbeTor.App.Controls;
/// <summary>2D DOSY/MwOSY map with D/M axis selection, exclusion display and interactive zoom.</summary>
public sealed partial class DosyMapPlot : FrameworkElement {
    (DosyMapResult? Map,DosyProjectionModel? Model,DosyReferenceRegion[]? References,string? Language,string? Solvent,string? Nucleus) _assignmentScope;
    /// <summary>
    /// Cache of catalogue suggestions keyed by band index and optional cross-peak. BandHypotheses
    /// clears it completely whenever the map, model, references, language, solvent or nucleus
    /// differ from _assignmentScope.
    /// </summary>
    readonly Dictionary<(int Band,DosyCrossPeak? Peak),DosyBandHypothesis[]> _assignments=[];
    /// <summary>
    /// Local reviews keyed by spectrum column and filled lazily by LocalReview. SetMap clears them
    /// only when a different map instance arrives, so they survive axis or mode changes on the same
    /// map.
    /// </summary>
    readonly Dictionary<int,DosyLocalReview> _localReviews=[];
    /// <summary>
    /// The tooltip shows _hoverContent as its content. InitializeHover links them, and UpdateHover
    /// and ClearHover open and close the tooltip.
    /// </summary>
    readonly TextBlock _hoverContent=new(); readonly ToolTip _hoverTip=new();
    /// <summary>
    /// _area is the map rectangle that DrawPlot sets on each full render. _referenceStripHeight is
    /// 0 or 50, is set by LayoutReferences, and pushes the map down to make room for the reference
    /// label strip.
    /// </summary>
    Rect _area; double _referenceStripHeight;
    /// <summary>
    /// Returns an empty array (not cached) when there is no map or projection, the view is
    /// residual, the band index is out of range, or the requested peak is not in the band or lies
    /// in a reference region. Map, model and references are compared by reference, while language,
    /// solvent and nucleus are compared by value; solvent and nucleus read "" when the calibration
    /// lacks them. Before DosyBandAdvice.Suggest runs, a copy of the band is made with its
    /// reference-region peaks removed, and the result is stored under the (band, peak) key.
    /// </summary>
    public DosyBandHypothesis[] BandHypotheses(int bandIndex,DosyCrossPeak? peak) { if(Map is null||ProjectionModel is null||Representation=="residual"||bandIndex<0||bandIndex>=ProjectionModel.Bands.Length)return Array.Empty<DosyBandHypothesis>(); var scope=(Map:Map,Model:ProjectionModel,References:ReferenceRegions,Language:DisplayLanguage,Solvent:Map.Calibration.GetValueOrDefault("Solvent",""),Nucleus:Map.Calibration.GetValueOrDefault("ObservedNucleus","")); if(!ReferenceEquals(_assignmentScope.Map,scope.Map)||!ReferenceEquals(_assignmentScope.Model,scope.Model)||!ReferenceEquals(_assignmentScope.References,scope.References)||_assignmentScope.Language!=scope.Language||_assignmentScope.Solvent!=scope.Solvent||_assignmentScope.Nucleus!=scope.Nucleus){_assignments.Clear();_assignmentScope=scope;} var key=(bandIndex,peak); if(_assignments.TryGetValue(key,out var cached))return cached; var band=ProjectionModel.Bands[bandIndex]; if(peak is not null&&(!band.Peaks.Contains(peak)||ReferenceRegions.Any(r=>r.Contains(peak.Column)))) return Array.Empty<DosyBandHypothesis>(); var work=band with{Peaks=band.Peaks.Where(p=>!ReferenceRegions.Any(r=>r.Contains(p.Column))).ToArray()}; return _assignments[key]=DosyBandAdvice.Suggest(Map,work,peak,DisplayLanguage);}
    /// <summary>
    /// Lists at most three suggestions as "title · matched/documented windows", or a no-match
    /// notice when none exist. The reviewed-evidence description from BandReviewedEvidence is
    /// always appended after a blank line, so it appears even when nothing matched.
    /// </summary>
    string AssignmentHover(int bandIndex,DosyCrossPeak? peak) { var spanish=DisplayLanguage=="es"; var matches=BandHypotheses(bandIndex,peak); return (matches.Length==0 ?spanish?"Beatrix: sin coincidencia de catálogo en este contexto; no significa ausencia.":"Beatrix: no catalogue match in this context; this does not mean absence." : (spanish?"Beatrix · asignaciones posibles (contexto polímeros/resinas):":"Beatrix · possible assignments (polymer/resin context):")+"\n"+string.Join("\n",matches.Take(3).Select(m=>$"• {m.Title} · {m.MatchedWindows}/{m.DocumentedWindows} "+(spanish?"ventanas":"windows")))+"\n"+(spanish?"Prioridad contextual, no identificación. Pulse para ver alternativas, comprobaciones y fuentes.":"Context priority, not identification. Click for alternatives, checks and sources."))+"\n\n"+DosyAssignmentEvidence.Describe(BandReviewedEvidence(bandIndex,peak),DisplayLanguage);}
    /// <summary>
    /// Any ReportLanguage other than "es" or "en" falls back to the UI language. DisplayCulture
    /// decides how numbers are formatted: es-ES writes 0,25 where en-GB writes 0.25.
    /// </summary>
    public string ReportLanguage {get;init;}string DisplayLanguage=>ReportLanguage is "es" or "en" ?ReportLanguage:UiText.Language;CultureInfo DisplayCulture=>CultureInfo.GetCultureInfo(DisplayLanguage=="es"?"es-ES":"en-GB");
    public DosyMapResult? Map {get;private set;} public string Mode {get;private set;}="DOSY"; public double[] AxisValues {get;private set;}=[]; public bool Corrected {get;private set;}
    /// <summary>
    /// Threshold is a fraction of the display maximum; with the default .1, pixels below 10 % of
    /// the strongest magnitude stay blank. Representation is limited to "original", "model" or
    /// "residual" by SetGaussianField.
    /// </summary>
    public double Threshold {get;private set;}=.1; public DosyGaussianField? GaussianField {get;private set;}
    public string Representation {get;private set;}="original";
    /// <summary>Draws the projected original, its Gaussian model or the residual; never changes exported results.</summary>
    public void SetGaussianField(DosyGaussianField? field,string representation="original") {
        // The representation is checked before any state changes, so a bad name leaves the plot as
        // it was.
        if(representation is not("original" or "model" or "residual")) throw new ArgumentException("Unknown Gaussian field view.");
        // A field can only attach to the current map. Its axis values and mode must equal
        // AxisValues and Mode exactly, and Matches must accept the map. Every check throws before
        // anything is assigned.
        if(field is not null) {if(Map is null) throw new InvalidOperationException("A map is required before attaching a Gaussian field.");field.Validate(); if(!field.Axis.SequenceEqual(AxisValues)||field.AxisMode!=Mode) throw new InvalidOperationException("Field belongs to another axis; refit it.");if(!field.Matches(Map,AxisValues,Mode))throw new InvalidDataException("Field belongs to another map or attenuation selection; refit it.");}
        // Removing the field forces "original". The projection model was validated against the old
        // field and representation, so it is dropped when the view changes, or when the model view
        // moves to a different field instance. The display and raster caches are reset and the
        // view refitted when auto-fit is on.
        ClearHover();representation=field is null?"original":representation;if(ProjectionModel is not null&&(Representation!=representation||(representation=="model"&&!ReferenceEquals(GaussianField,field)))) SetProjection(null);GaussianField=field;Representation=representation;_display=null;_visual=null;if(AutoFitEnabled) FitView();InvalidateVisual();}
    /// <summary>
    /// _display is built lazily by ActiveDisplay. _maximum copies its Maximum while the raster is
    /// built. _sideMaximum is the shared scale of the side curves. _visual is the cached raster,
    /// sized [pixel column, axis bin].
    /// </summary>
    DosyFieldDisplay? _display; double _maximum, _sideMaximum; double[,]? _visual;
    public DosyFieldDisplay? ActiveDisplay=>Map is null?null:_display??=new(Map,AxisValues,GaussianField,Representation);
    /// <summary>
    /// Density is stored spectrum by spectrum, with one run of AxisValues.Length bins per spectral
    /// column. With 64 bins, column 3 bin 5 reads index 3*64+5 = 197. Returns 0 when there is no
    /// map.
    /// </summary>
    double DisplayDensity(int column,int bin)=>ActiveDisplay?.Density[column*AxisValues.Length+bin]??0;
    public event Action<string>? CursorChanged; public event Action<int>? LocalSignalRequested; public bool AutoFitEnabled {get;private set;}=true;
    /// <summary>Current automatic fit for this opened map; maximised panels can reuse it when their size changes.</summary>
    public DosyViewport FittedViewport {get;private set;}
    /// <summary>
    /// Unset view bounds fall back to the full ppm range and to log10 of the smallest and largest
    /// positive finite axis values. SetMap requires at least two such values.
    /// </summary>
    public DosyViewport CaptureViewport() {if(Map is null) throw new InvalidOperationException("No map viewport is available."); var finite=AxisValues.Where(v=>double.IsFinite(v)&&v>0).ToArray(); return new(_viewMin??Map.Ppm.Min(),_viewMax??Map.Ppm.Max(),_viewLogMin??Math.Log10(finite.Min()),_viewLogMax??Math.Log10(finite.Max()));}
    /// <summary>
    /// Rejects non-finite or non-increasing bounds. Auto-fit is turned off so later fits do not
    /// replace the restored view, and only the raster is cleared because its columns depend on the
    /// ppm range.
    /// </summary>
    public void RestoreViewport(DosyViewport viewport) {if(!double.IsFinite(viewport.MinimumPpm)||!double.IsFinite(viewport.MaximumPpm)||!double.IsFinite(viewport.MinimumLogQ)||!double.IsFinite(viewport.MaximumLogQ)||viewport.MinimumPpm>=viewport.MaximumPpm||viewport.MinimumLogQ>=viewport.MaximumLogQ) throw new ArgumentException("Invalid map viewport.");ClearHover();AutoFitEnabled=false;_viewMin=viewport.MinimumPpm;_viewMax=viewport.MaximumPpm;_viewLogMin=viewport.MinimumLogQ;_viewLogMax=viewport.MaximumLogQ;_visual=null;InvalidateVisual();}
    /// <summary>
    /// ResetView re-enables auto-fit through FocusSignal. ShowFullRange clears all four requested
    /// bounds so DrawPlot uses the data extents, and it turns auto-fit off.
    /// </summary>
    public void ResetView()=>FocusSignal(); public void ShowFullRange() {ClearHover();AutoFitEnabled=false;_viewMin=_viewMax=_viewLogMin=_viewLogMax=null;_visual=null;InvalidateVisual();}
    /// <summary>
    /// Widens the automatic fit so that every reference region stays visible. The ppm range grows
    /// to reach reference ppm ± pad, where pad = max(0.02, 4 % of the current width), clamped to
    /// the data range. For a fit of 1.0–3.0 ppm the pad is 0.08, so a reference at 3.5 raises the
    /// maximum to min(data maximum, 3.58). Pad is recomputed after each reference, so later
    /// references get a wider pad. A reference with an axis coordinate q also widens the log range
    /// to include log10(q) ± 0.08.
    /// </summary>
    void FitView() { if(Map is null||AxisValues.Length==0)return; FittedViewport=DosyViewport.Fit(Map,AxisValues,Threshold,GaussianField,Representation); foreach(var reference in ReferenceRegions) { var pad=Math.Max(.02,(FittedViewport.MaximumPpm-FittedViewport.MinimumPpm)*.04); FittedViewport=FittedViewport with{MinimumPpm=Math.Max(Map.Ppm.Min(),Math.Min(FittedViewport.MinimumPpm,reference.Ppm-pad)),MaximumPpm=Math.Min(Map.Ppm.Max(),Math.Max(FittedViewport.MaximumPpm,reference.Ppm+pad))}; if(DosyReferenceCoordinate.TryGet(Map,reference,AxisValues,out var q)) { var log=Math.Log10(q); FittedViewport=FittedViewport with{MinimumLogQ=Math.Min(FittedViewport.MinimumLogQ,log-.08),MaximumLogQ=Math.Max(FittedViewport.MaximumLogQ,log+.08)}; } } _viewMin=FittedViewport.MinimumPpm;_viewMax=FittedViewport.MaximumPpm;_viewLogMin=FittedViewport.MinimumLogQ;_viewLogMax=FittedViewport.MaximumLogQ;_visual=null;}
    /// <summary>
    /// The non-null fields are the bounds resolved by the last DrawPlot and used by hit testing.
    /// The nullable fields are the requested view, where null means the full data extent.
    /// </summary>
    double _xmin,_xmax,_logmin,_logmax; double? _viewMin,_viewMax,_viewLogMin,_viewLogMax;
    public void FocusSignal() {ClearHover();AutoFitEnabled=true;FitView();InvalidateVisual();}
    /// <summary>
    /// The axis must have at least two positive finite values, otherwise it throws before the map
    /// is replaced. A new map instance recomputes reference regions, clears local reviews, resets
    /// the whole view, drops the Gaussian field and turns auto-fit back on. The same map with a new
    /// mode or axis, or a field that no longer matches, resets only the log bounds, so the ppm zoom
    /// survives. The projection is cleared in each of these cases, and an axis change turns
    /// auto-fit back on.
    /// </summary>
    public void SetMap(DosyMapResult map,string mode,bool concentration,bool corrected,double threshold,AnalysisSettings? viewSettings=null) { ClearHover(); var axis=map.Axis(mode,concentration,corrected,viewSettings); if(axis.Count(v=>double.IsFinite(v)&&v>0) < 2) throw new InvalidOperationException("No valid molecular axis in this range."); VisibleReferenceMarkers=[]; var stale=GaussianField is not null&&!GaussianField.Matches(map,axis,mode); var switchingMap=!ReferenceEquals(Map,map);if(switchingMap) {ReferenceRegions=DosyReferenceReview.Regions(map);_localReviews.Clear();} if(!ReferenceEquals(Map,map)) {_viewLogMax=_viewLogMin=_viewMax=_viewMin=null;AutoFitEnabled=true;_visual=null;_display=null;GaussianField=null;Representation="original";} else if(Mode!=mode||!AxisValues.SequenceEqual(axis)||stale) {_viewLogMax=_viewLogMin=null;_visual=null;_display=null;GaussianField=null;Representation="original";} bool axisChanged=Mode!=mode||!AxisValues.SequenceEqual(axis);if(axisChanged||stale||!ReferenceEquals(Map,map))SetProjection(null);Map=map;Mode=mode;AxisValues=axis;Corrected=corrected;Threshold=threshold;if(axisChanged)AutoFitEnabled=true;if(AutoFitEnabled)FitView();InvalidateVisual(); }
    /// <summary>Diagonal wheel movement must update one view transaction, not two asynchronous axes.</summary>
    internal bool HandleWheel(Point p,int delta,bool control=false){if(Map is null||(!_area.Contains(p)&&!ProjectionVisual.Bounds.Contains(p)))return false;double factor=delta>0?.8:1.25;bool yAxis=ProjectionVisual.Bounds.Contains(p)|control;if(yAxis){double z=(p.Y-_area.Top)/_area.Height,z0=Mode=="DOSY"?_logmax-z*(_logmax-_logmin):_logmin+z*(_logmax-_logmin);var ql=AxisValues.Where(v=>double.IsFinite(v)&&v>0).Select(Math.Log10).ToArray();double lo=Math.Max(ql.Min()-.25,z0+(_logmin-z0)*factor),hi=Math.Min(ql.Max()+.25,z0+(_logmax-z0)*factor);if(hi-lo<.005)return false;_viewLogMin=lo;_viewLogMax=hi;}else{double px=_xmax-(p.X-_area.Left)/_area.Width*(_xmax-_xmin),lo=Math.Max(Map.Ppm.Min(),px+(_xmin-px)*factor),hi=Math.Min(Map.Ppm.Max(),px+(_xmax-px)*factor);if(hi-lo<Map.WidthPpm.Min()*3)return false;_viewMin=lo;_viewMax=hi;_visual=null;}ClearHover();AutoFitEnabled=false;InvalidateVisual();return true;}
    protected override void OnRender(DrawingContext dc) { base.OnRender(dc);DrawPlot(dc); }
    /// <summary>
    /// detailScale above 1 is used by the high-resolution export to enlarge the raster. The token
    /// lets a long export stop between spectral columns and pixel rows.
    /// </summary>
    void DrawPlot(DrawingContext dc,double detailScale=1,System.Threading.CancellationToken ct=default) {
        ct.ThrowIfCancellationRequested();
        dc.DrawRectangle(ResinTheme.Brush(this, "PanelBrush", Brushes.White), null, new Rect(0, 0, ActualWidth, ActualHeight));
        // With no map, only a title and an instruction are drawn, and all hit-test state is left
        // untouched.
        DosyMapResult? m=Map; if(m is null) { Text(dc,"DOSY / MwOSY",25,25,24);Text(dc,DisplayLanguage=="es"?"Calcule un mapa de la rampa seleccionada":"Calculate a map for the selected ramp",25,70,14); return; }
        // Panels smaller than 340×220 show only an enlarge notice and return early, so _area keeps
        // its previous value for hit testing. LayoutReferences must run before _area is built,
        // because its strip height moves the map down. The review figures below the map reduce its
        // height. The map starts 90 px from the left and is never smaller than 20×20.
        double w=ActualWidth,h=ActualHeight; if(w<340||h<220){if(w>=60&&h>=30)DrawBoundedText(dc,DisplayLanguage=="es"?"Amplíe el panel para ver el mapa":"Enlarge the panel to view the map",new(8,8,w-16,26),13);return;} _xmin=_viewMin??m.Ppm.Min(); _xmax=_viewMax??m.Ppm.Max(); var axis=AxisValues.Where(v=>double.IsFinite(v)&&v>0).ToArray(); _logmin=_viewLogMin??Math.Log10(axis.Min()); _logmax=_viewLogMax??Math.Log10(axis.Max()); LayoutReferences(w); var fieldReview=FieldReviewFigure();var projectionReview=ProjectionReviewFigure();double reviewHeight=(fieldReview is null?0:fieldReview.Height+16)+(projectionReview is null?0:projectionReview.Height+24);_area=new(90,112+_referenceStripHeight,Math.Max(20,w-90-SideProjectionVisual.ReservedWidth(w)),Math.Max(20,h-178-_referenceStripHeight-reviewHeight)); var frame=_area;
        // High ppm sits at the left edge. In DOSY mode large D is at the top; in mass mode large M
        // is at the bottom, which is why every inverse mapping branches on Mode.
        double X(double ppm)=>frame.Left+(_xmax-ppm)/(_xmax-_xmin)*frame.Width; double Y(double value)=>frame.Top+(Mode=="DOSY"?_logmax-Math.Log10(value):Math.Log10(value)-_logmin)/(_logmax-_logmin)*frame.Height;
        // Axes and labels
        Pen grid=new Pen(ResinTheme.Brush(this,"GridBrush",Brushes.LightGray),.6),axisPen=new Pen(ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray),.7); var markerBrush=new SolidColorBrush(Color.FromRgb(48,61,214)); int xticks=Math.Clamp((int)(_area.Width/76),2,6);for(int i=0;i<=xticks;i++){double p=_xmax-(_xmax-_xmin)*i/xticks,x=X(p);dc.DrawLine(grid,new(x,_area.Top),new(x,_area.Bottom));DrawBoundedText(dc,p.ToString("0.##",DisplayCulture),new(x-26,_area.Bottom+6,52,18),12,null,TextAlignment.Center);}
        // When the view spans under 0.6 decades, five ticks are spaced evenly in log space and
        // labelled with their values, because decade ticks would be too sparse.
        double logSpan=_logmax-_logmin; if(logSpan<.6){for(int i=0;i<=4;i++){double q=Math.Pow(10,_logmin+logSpan*i/4),y=Y(q);dc.DrawLine(grid,new Point(_area.Left,y),new Point(_area.Right,y));Text(dc,q.ToString("G3",CultureInfo.InvariantCulture),39,y-8,12);}}
        // Otherwise ticks go at 1, 2 and 5 times each decade, and spans over 3 decades keep only
        // the powers of ten, labelled with a superscript exponent such as 10⁻³.
        for(int decade=(int)Math.Floor(_logmin);decade<=Math.Ceiling(_logmax);decade++) foreach(int major in new[]{1,2,5}){double log=decade+Math.Log10(major);if(logSpan<.6||log<_logmin||log>_logmax||(major!=1&&logSpan>3))continue;double y=Y(Math.Pow(10,log));dc.DrawLine(grid,new Point(_area.Left,y),new Point(_area.Right,y));Text(dc,major==1?"10"+Superscript(decade):Math.Pow(10,log).ToString("G3",CultureInfo.InvariantCulture),43,y-8,12);}
        dc.PushTransform(new RotateTransform(-90,16,_area.Top+_area.Height/2));
        Text(dc,Mode=="DOSY" ?"D (10⁻⁹ m²/s)" : DisplayLanguage=="es"?"M (Da) · aparente":"M (Da) · apparent",16,_area.Top+_area.Height/2,13);
        dc.Pop();
        // Project higher-resolution spectra into the requested number of horizontal pixels, retaining local minima and maxima.
        bool showModel=GaussianField is not null&&Representation=="model";bool residualView=GaussianField is not null&&Representation=="residual";var renderAxis=AxisValues;int renderWidth=Math.Min(1800,Math.Max(900,(int)_area.Width*2)),width=detailScale>1?Math.Max(renderWidth,(int)Math.Ceiling(_area.Width*detailScale)):renderWidth,columns=renderAxis.Length;var excluded=new bool[width];
        // A cached raster of another size (for example after a resize or an export) is dropped and
        // rebuilt.
        if(_visual is not null&&(_visual.GetLength(0)!=width||_visual.GetLength(1)!=columns))_visual=null;
        // Each spectral column that is not excluded and overlaps the view covers the pixel span of
        // its centre ± half width, with x1 forced to be at least x0. For each axis bin, the pixel
        // keeps the value of largest magnitude among the columns that hit it, so narrow peaks and
        // signed residual extremes survive when several columns share a pixel. Cancellation is
        // checked every 32 columns.
        if(_visual is null){_visual=new double[width,columns];_maximum=0;var display=ActiveDisplay!;_maximum=display.Maximum;for(int spectrum=0;spectrum<m.Ppm.Length;spectrum++) {if((spectrum&31)==0)ct.ThrowIfCancellationRequested();if(DosyGaussianField.Excluded(m,spectrum)||m.Ppm[spectrum]+m.WidthPpm[spectrum]/2<_xmin||m.Ppm[spectrum]-m.WidthPpm[spectrum]/2>_xmax)continue;int x0=Math.Clamp((int)Math.Floor((X(m.Ppm[spectrum]+m.WidthPpm[spectrum]/2)-_area.Left)/_area.Width*(width-1)),0,width-1),x1=Math.Clamp((int)Math.Ceiling((X(m.Ppm[spectrum]-m.WidthPpm[spectrum]/2)-_area.Left)/_area.Width*(width-1)),x0,width-1);for(int index=0;index<columns;index++)for(int x=x0;x<=x1;x++){double value=display.Density[spectrum*columns+index];if(Math.Abs(value)>Math.Abs(_visual[x,index]))_visual[x,index]=value;}}}
        var visualDensity=_visual;var maximum=_maximum;
        // Exclusion bounds are inclusive at both ends and are tested at each raster column's ppm.
        for(int x=0;x<width;x++){double ppm=_xmax-x/(double)(width-1)*(_xmax-_xmin);excluded[x]=m.Options.Exclusions.Any(e=>ppm>=e.MinimumPpm&&ppm<=e.MaximumPpm);}
        // Exclusions and the intensity threshold are evaluated per pixel.
        int bitmapHeight=Math.Max(1,detailScale>1?(int)Math.Ceiling(_area.Height*detailScale):(int)_area.Height);var pixels=new byte[checked(width*bitmapHeight*4)];var row=new int[bitmapHeight];for(int y=0;y<bitmapHeight;y++) {if((y&31)==0)ct.ThrowIfCancellationRequested();double z=y/(double)Math.Max(1,bitmapHeight-1),target=Mode=="DOSY" ?  _logmax-z*logSpan : _logmin+z*logSpan;row[y]=Enumerable.Range(0,columns).Where(i=>double.IsFinite(renderAxis[i])&&renderAxis[i]>0).MinBy(i=>Math.Abs(Math.Log10(renderAxis[i])-target));}
        double minLog=Math.Log10(axis.Min()),maxLog=Math.Log10(axis.Max());
        // Rows outside the data's log range stay at all-zero bytes, which is transparent in BGRA.
        // Except in residual view, the row blends bin l with the neighbour n on the target's side,
        // which depends on whether the axis ascends, using u measured in log space. Residual view
        // uses a threshold of at most 0.001 so weak signed residuals still show. Brightness t is
        // the square root of |relative|, so weak signal is lifted; relative 0.25 gives t = 0.5 and
        // B,G,R = 200,135,102. In residual view positive values fade toward blue and negative
        // values toward red.
        for(int y=0;y<bitmapHeight;y++) {if((y&31)==0)ct.ThrowIfCancellationRequested();double z=y/(double)Math.Max(1,bitmapHeight-1),target=Mode=="DOSY" ?  _logmax-z*logSpan : _logmin+z*logSpan;if(target<minLog||target>maxLog)continue;int l=row[y],n=l+((target-Math.Log10(renderAxis[l]))*(axis[^1]>axis[0]?1:-1)>=0?1:-1);bool interpolate=!residualView&&n>=0&&n<columns&&double.IsFinite(renderAxis[n])&&renderAxis[n]>0;double u=interpolate?Math.Clamp((target-Math.Log10(renderAxis[l]))/Math.Log10(renderAxis[n]/renderAxis[l]),0,1):0;for(int x=0;x<width;x++) {double value=visualDensity[x,l];if(interpolate)value=visualDensity[x,l]*(1-u)+visualDensity[x,n]*u;double relative=maximum>0?value/maximum:0;if(excluded[x]||Math.Abs(relative)<(residualView?Math.Min(Threshold,.001):Threshold))continue;double t=Math.Sqrt(Math.Min(1,Math.Abs(relative)));int p=(y*width+x)*4;if(residualView){pixels[p]=(byte)(255-(relative>0?35:205)*t);pixels[p+1]=(byte)(255-180*t);pixels[p+2]=(byte)(255-(relative>0?210:30)*t);}else{pixels[p]=(byte)(220-40*t);pixels[p+1]=(byte)(230-190*t);pixels[p+2]=(byte)(180-155*t);}pixels[p+3]=255;}}
        // The bitmap is frozen before drawing and stretched into the plot area. The clip keeps
        // contour lines inside the map.
        var spectralBitmap=BitmapSource.Create(width,bitmapHeight,96,96,PixelFormats.Bgra32,null,pixels,width*4);spectralBitmap.Freeze();dc.DrawImage(spectralBitmap,_area);dc.PushClip(new RectangleGeometry(_area));
        // Marching squares on the raster at levels 0.05, 0.15, 0.4 and 0.75 of the maximum, using
        // only levels at or above Threshold and never in residual view. Cell corners sit at the
        // true Y of each axis bin. Each edge whose ends fall on opposite sides of the level gives
        // a linearly interpolated crossing, and the crossings are joined in pairs, in edge order,
        // into segments.
        foreach(double contour in new[]{.05,.15,.4,.75}.Where(v=>!residualView&&v>=Threshold)) {var geom=new StreamGeometry();using(var ctx=geom.Open()){for(int x=0;x<width-1;x++) for(int y=0;y<columns-1;y++) {if(y==0&&(x&31)==0)ct.ThrowIfCancellationRequested();if(excluded[x]||excluded[x+1]||!double.IsFinite(renderAxis[y]+renderAxis[y+1])||maximum<=0)continue;var cell=new[]{visualDensity[x,y]/maximum,visualDensity[x+1,y]/maximum,visualDensity[x+1,y+1]/maximum,visualDensity[x,y+1]/maximum};double high=Math.Max(Math.Max(visualDensity[x,y],visualDensity[x+1,y]),Math.Max(visualDensity[x+1,y+1],visualDensity[x,y+1])),low=Math.Min(Math.Min(visualDensity[x,y],visualDensity[x+1,y]),Math.Min(visualDensity[x+1,y+1],visualDensity[x,y+1]));if(high<contour*maximum||low>=contour*maximum)continue;var corners=new[]{new Point(_area.Left+(double)x/(width-1)*_area.Width,Y(renderAxis[y])),new Point(_area.Left+(x+1.0)/(width-1)*_area.Width,Y(renderAxis[y])),new Point(_area.Left+(x+1.0)/(width-1)*_area.Width,Y(renderAxis[y+1])),new Point(_area.Left+(double)x/(width-1)*_area.Width,Y(renderAxis[y+1]))};var hits=new List<Point>(4);for(int i=0;i<4;i++){int j=(i+1)%4;if((cell[i]<contour)!=(cell[j]<contour)) hits.Add(corners[i]+(contour-cell[i])/(cell[j]-cell[i])*(corners[j]-corners[i]));}for(int i=0;i+1<hits.Count;i+=2){ctx.BeginFigure(hits[i],false,false);ctx.LineTo(hits[i+1],true,false);}}}geom.Freeze();dc.DrawGeometry(null,new Pen(markerBrush,.5),geom);}
        dc.Pop();
        // Model overlays are drawn on top so their alignment can be inspected.
        if(showModel&&m.Attenuation is not null){
            dc.PushClip(new RectangleGeometry(_area));
            // Draws each discrete D of a "discrete" column as an orange bar at its axis position.
            // The first measured D at or above the value gives a bracket, and z is the value's log
            // position inside it. The axis coordinate is then interpolated geometrically between
            // the matching AxisValues, so the bar also lands correctly in mass mode. For measured
            // D 1 and 4 and value 2, z = 0.5, and axis values 100 and 400 give q = 200. Values at
            // or below the first measured D, or beyond the last, have no bracket and are skipped.
            foreach(var column in m.Attenuation.Columns.Where(c=>c.Route=="discrete"))for(int k=0;k<column.DiscreteD.Length;k++){int upper=Array.FindIndex(m.MeasuredD,d=>d>=column.DiscreteD[k]);if(upper>0&&double.IsFinite(AxisValues[upper]+AxisValues[upper-1])){double z=Math.Log(column.DiscreteD[k]/m.MeasuredD[upper-1])/Math.Log(m.MeasuredD[upper]/m.MeasuredD[upper-1]);double q=Math.Exp(Math.Log(AxisValues[upper-1])*(1-z)+Math.Log(AxisValues[upper])*z),y=Y(q),x0=X(column.Ppm+m.WidthPpm[column.Index]/2),x1=X(column.Ppm-m.WidthPpm[column.Index]/2);dc.DrawLine(new Pen(Brushes.DarkOrange,2),new Point(x0,y),new Point(x1,y));}}dc.Pop();
        }
        DrawAcquiredPanel(dc,X,detailScale);
        // A 4-px strip just above the map colours each attenuation column by its route, with
        // unknown routes in light grey.
        if(m.Attenuation is not null){dc.PushClip(new RectangleGeometry(new Rect(_area.Left,102,_area.Width,5)));foreach(var c in m.Attenuation.Columns){var brush=c.Route switch{"reference"=>Brushes.DarkCyan,"continuous"=>Brushes.Teal,"discrete"=>Brushes.DarkOrange,"masked"=>Brushes.IndianRed,_=>Brushes.LightGray};double x0=X(c.Ppm+m.WidthPpm[c.Index]/2),x1=X(c.Ppm-m.WidthPpm[c.Index]/2);dc.DrawRectangle(brush,null,new Rect(x0,102,Math.Max(.4,x1-x0),4));}dc.Pop();}
        // Scientific exclusion boxes drawn with a warning hatch; stored data and diffusion calculations are unchanged.
        foreach(var exclusion in m.Options.Exclusions.Where(e=>e.MaximumPpm>=_xmin&&e.MinimumPpm<=_xmax)){double left=X(Math.Min(_xmax,exclusion.MaximumPpm)),right=X(Math.Max(_xmin,exclusion.MinimumPpm));var rect=new Rect(left,_area.Top,Math.Max(1,right-left),_area.Height);var hatch=new Pen(Brushes.IndianRed,1){DashStyle=DashStyles.Dash};dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(24,240,40,40)),hatch,rect);dc.PushClip(new RectangleGeometry(rect));for(double x=left-rect.Height;x<right;x+=9)dc.DrawLine(new Pen(Brushes.LightCoral,.5),new Point(x,rect.Bottom),new Point(x+rect.Height,rect.Top));DrawBoundedText(dc,exclusion.Label,new(left+2,_area.Top+2,Math.Max(1,right-left-4),14),10,ProjectionSeries(Brushes.Firebrick));dc.Pop();}
        // Lateral projection of the displayed field, or of the observed profile behind the active decomposition.
        var projection=ActiveDisplay!.Projection;var sideAxis=renderAxis;if(ProjectionModel is {} sourceModel&&sourceModel.SourceRepresentation==Representation){projection=sourceModel.Observed;sideAxis=AxisValues;}
        // All side curves share one linear scale. The maximum includes the model curves only when
        // the projection is active.
        _sideMaximum=SideProjectionVisual.Maximum(projection,HasActiveProjection?ProjectionModel:null,HasActiveProjection?ProjectionCurveAxis():null);
        var side=ProjectionVisual;side.DrawGrid(dc,ResinTheme.Brush(this,"GridBrush",Brushes.LightGray),ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray));
        dc.PushClip(new RectangleGeometry(side.Bounds));side.DrawCurve(dc,Enumerable.Range(0,sideAxis.Length).Where(i=>double.IsFinite(sideAxis[i])&&sideAxis[i]>0).Select(i=>side.Point(projection[i],_sideMaximum,Y(sideAxis[i]))),new Pen(ProjectionSeries(Brushes.RoyalBlue),1.5),new SolidColorBrush(Color.FromArgb(28,48,61,214)));dc.Pop();
        DrawProjectionSelection(dc);
        DrawProjectionLegend(dc);
        DrawReferences(dc);
        // The "+N IDs" note reports how many side curves have no label.
        dc.DrawRectangle(null,axisPen,_area);DrawBoundedText(dc,DisplayLanguage=="es"?"δ / Desplazamiento químico (ppm)":"δ / Chemical shift (ppm)",new(_area.Left,_area.Bottom+28,_area.Width,21),13,null,TextAlignment.Center);side.DrawAxis(dc,DisplayLanguage,ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray),VisualTreeHelper.GetDpi(this).PixelsPerDip);if(ProjectionHiddenLabelCount>0)Text(dc,$"+{ProjectionHiddenLabelCount} IDs",side.Bounds.Right-42,side.Bounds.Top-21,10,ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray));
        // The continuous residual is meaningful only when there is no attenuation data or at least
        // one column took the continuous route; otherwise a dash is shown.
        string residual=m.Attenuation is null||m.Attenuation.Columns.Any(c=>c.Route=="continuous")?m.RelativeResidual.ToString("P2",DisplayCulture):"—";
        // The status line reports the solver summary without a field, preserved and added area in
        // model view, or the component count and error in original or residual view with a field.
        Text(dc,GaussianField is null?$"{m.EffectiveMethod} · {(DisplayLanguage=="es"?"residual continuo":"continuous residual")} {residual} · {m.SolverStatus} · {m.Options.SpectralBinPoints} {(DisplayLanguage=="es" ? "puntos/bin" : "points/bin")}" : showModel?(DisplayLanguage=="es" ?  $"Modelo + señal no ajustada · conservada {ActiveDisplay!.PreservedAreaFraction:P1} · área visual añadida {ActiveDisplay.AddedAreaFraction:P1} · no cuantitativo" : $"Model + unmodelled signal · retained {ActiveDisplay!.PreservedAreaFraction:P1} · added visual area {ActiveDisplay.AddedAreaFraction:P1} · not quantitative"):(DisplayLanguage=="es"?$"{(residualView?"RESIDUOS":"ORIGINAL")} · {GaussianField.Components.Length} gaussianas · error {GaussianField.RelativeError:P1} · sin alterar resultados":$"{(residualView?"RESIDUALS":"ORIGINAL")} · {GaussianField.Components.Length} Gaussians · error {GaussianField.RelativeError:P1} · results unchanged"),_area.Left,h-18,11);
        if(fieldReview is not null) dc.DrawText(fieldReview,new Point(90,h-29-fieldReview.Height));
        if(projectionReview is not null) dc.DrawText(projectionReview,ProjectionReviewFigureBounds.TopLeft);
        // The intensity key uses 30 steps. In normal view its colours follow the pixel formula
        // with t running 0→1. In residual view it runs red through near-white to blue, matching
        // the signed pixel colours.
        var key=IntensityKeyBounds;DrawBoundedText(dc,residualView?(DisplayLanguage=="es"?"Residuo: − rojo / + azul":"Residual: − red / + blue"):$"I/Imax ≥ {Threshold.ToString("P1",DisplayCulture)} · √I",key,11);double keyWidth=Math.Min(4,(key.Width-10)/30);for(int step=0;step<30;step++){double z=step/29.0;var color=residualView?new SolidColorBrush(z<.5?Color.FromRgb((byte)(225+60*z),(byte)(75+360*z),(byte)(50+410*z)):Color.FromRgb((byte)(255-420*(z-.5)),(byte)(255-360*(z-.5)),(byte)(255-70*(z-.5)))):new SolidColorBrush(Color.FromRgb((byte)(180-155*z),(byte)(230-190*z),(byte)(220-40*z)));dc.DrawRectangle(color,null,new Rect(key.Left+step*keyWidth,key.Top+17,keyWidth+.1,4));}
    }
    /// <summary>
    /// Turns each digit and the minus sign into its superscript form; -3 becomes "⁻³".
    /// </summary>
    static string Superscript(int value)=>new(value.ToString(CultureInfo.InvariantCulture).Select(c=>c=='-'?'⁻':"⁰¹²³⁴⁵⁶⁷⁸⁹"[c-'0']).ToArray());
    /// <summary>
    /// Text passes through UiText.TranslateDisplay and is laid out with the invariant culture at a
    /// PixelsPerDip of 1, unlike DrawBoundedText, which uses the display culture and the real DPI.
    /// </summary>
    void Text(DrawingContext dc,string text,double x,double y,double size,Brush? brush=null) =>dc.DrawText(new FormattedText(UiText.TranslateDisplay(text,DisplayLanguage),CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush??ResinTheme.Brush(this,"InkBrush",Brushes.DarkSlateGray),1),new Point(x,y));
    /// <summary>
    /// Renders the current OnRender output at twice the panel size and 192 DPI into a PNG;
    /// File.Create replaces any existing file. The cached raster is reused, so the export
    /// resolution matches the screen raster.
    /// </summary>
    public void ExportPng(string path) { UpdateLayout(); var visual=new DrawingVisual();using(var dc=visual.RenderOpen())OnRender(dc); var bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(ActualWidth*2)),Math.Max(1,(int)Math.Ceiling(ActualHeight*2)),192,192,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var file=System.IO.File.Create(path))encoder.Save(file);}
    /// <summary>
    /// Must run on the UI thread. Every field that rendering or hit testing changes is saved first.
    /// The raster is dropped so DrawPlot rebuilds it at PixelWidth/ActualWidth detail, and the
    /// finally block restores everything, so after an export, a cancellation or a failure the
    /// on-screen view and hit tests behave as before.
    /// </summary>
    public void ExportPng(string path, PngExportOptions options, bool overwrite=false, System.Threading.CancellationToken ct=default){Dispatcher.VerifyAccess();ArgumentNullException.ThrowIfNull(options);ct.ThrowIfCancellationRequested();options.GetDimensions(new(ActualWidth,ActualHeight));var old=_visual;var oldDisplay=_display;var oldMax=_maximum;var oldSideMax=_sideMaximum;double oldXmin=_xmin,oldXmax=_xmax,oldLogMin=_logmin,oldLogMax=_logmax,oldRefStrip=_referenceStripHeight;var oldArea=_area;var oldMarkers=VisibleReferenceMarkers;try{_visual=null;PngPlotExporter.Export(path,this,options,dc=>{DrawPlot(dc,options.PixelWidth/ActualWidth,ct);},overwrite,ct);}finally{_visual=old;_display=oldDisplay;_maximum=oldMax;_sideMaximum=oldSideMax;_xmin=oldXmin;_xmax=oldXmax;_logmin=oldLogMin;_logmax=oldLogMax;_area=oldArea;_referenceStripHeight=oldRefStrip;VisibleReferenceMarkers=oldMarkers;}}

    ScientificReviewRecord[]? _reviewedAssignments;string?_reviewedAssignmentContext;
    /// <summary>
    /// Stores a snapshot of each review record together with its context string, and clears the
    /// hover so stale text is not shown.
    /// </summary>
    public void SetReviewedAssignments(IEnumerable<ScientificReviewRecord> reviews,string context){_reviewedAssignments=reviews.Select(r=>r.Snapshot()).ToArray();_reviewedAssignmentContext=context;ClearHover();}
    public DosyEvidenceSelection BandReviewedEvidence(int bandIndex,DosyCrossPeak? peak)
    {
        // Uses the same guard as BandHypotheses and returns an empty selection in those cases.
        if(Map is null||ProjectionModel is null||Representation=="residual"||bandIndex<0||bandIndex>=ProjectionModel.Bands.Length)return new("",[],"");
        // Spectral columns covered by any reference region are passed on so evidence selection can
        // treat them apart.
        var referenceColumns=Enumerable.Range(0,Map.Ppm.Length).Where(j=>ReferenceRegions.Any(r=>r.Contains(j)));
        return DosyAssignmentEvidence.Select(Map,ProjectionModel.Bands[bandIndex],peak,_reviewedAssignments,_reviewedAssignmentContext,referenceColumns,DisplayLanguage);
    }

    public string HoverText {get;private set;}="";
    /// <summary>
    /// Wires the tooltip and mouse events; each call adds another set of handlers.
    /// </summary>
    void InitializeHover() {
        _hoverTip.Content=_hoverContent;_hoverTip.PlacementTarget=this;
        MouseMove+=(_,e)=>UpdateHover(e.GetPosition(this));
        MouseLeave+=(_,_)=>ClearHover();
        Unloaded+=(_,_)=>ClearHover();
    }
    /// <summary>
    /// Besides closing the tooltip, this raises CursorChanged with the idle hint, so every state
    /// change that clears the hover also resets the status text.
    /// </summary>
    void ClearHover() {_hoverTip.IsOpen=false;HoverText="";CursorChanged?.Invoke(DisplayLanguage=="es"?"Pase sobre un máximo del mapa o una curva lateral para ver los valores de esta vista.":"Hover a map maximum or side curve for values from this view.");}
    /// <summary>
    /// Checks in priority order: nothing without a map or a laid-out area, then the legend, then a
    /// picked reference marker, then a map coordinate readout with reference regions, then a
    /// projection hit, then help text for the side panel.
    /// </summary>
    public string DescribePoint(Point point) { var m=Map;if(m is null||_area.IsEmpty||_area.Width<=0)return ""; if(ProjectionLegendBounds.Contains(point))return ProjectionLegendText; string regionAssignments="";
         // A selected reference owns its region: the ordinary spectrum readout remains visible,
         // but no compatible/discrete/residual species hypothesis is layered on top.
         var selectedReference=ReferenceAt(point);if(selectedReference is not null)return ReferenceCoordinateDescription(selectedReference)+"\n\n"+selectedReference.Describe(m,Corrected,DisplayLanguage)+"\n\n"+LocalReview(selectedReference.CenterColumn).Describe(m,Corrected,DisplayLanguage);
    if(_area.Contains(point))
    {
        // Inverts X and Y: the pixel becomes ppm on the reversed axis and z becomes a log-axis
        // fraction taken from the top in DOSY mode and from the bottom in mass mode.
        double ppm=_xmax-(point.X-_area.Left)/_area.Width*(_xmax-_xmin),z=(point.Y-_area.Top)/_area.Height,q=Math.Pow(10,Mode=="DOSY"?_logmax-z*(_logmax-_logmin):_logmin+z*(_logmax-_logmin));
        regionAssignments=$"δ {ppm:F4} ppm · {(DisplayLanguage=="es"?"coordenada":"coordinate")} {(Mode=="DOSY"?"D":"M")}: {q:G5} {(Mode=="DOSY"?"×10⁻⁹ m²/s":DisplayLanguage=="es"?"Da · aparente":"Da · apparent")}";
        int column=Enumerable.Range(0,m.Ppm.Length).MinBy(j=>Math.Abs(m.Ppm[j]-ppm));
        // A pointer over a reference-region column, or in DOSY mode within 14 px of a reference
        // point with a measured D, shows that reference instead of band hypotheses.
        if(ReferenceRegions.Any(r=>r.Contains(column))||(Mode=="DOSY"&&ReferenceRegions.Any(r=>r.MeasuredD is>0&&(ReferencePoint(r)-point).Length<14)))
        {var selected=ReferenceRegions.FirstOrDefault(r=>r.Contains(column))??ReferenceRegions.Where(r=>r.MeasuredD is>0).MinBy(r=>(ReferencePoint(r)-point).Length)!;return regionAssignments+"\n\n"+selected.Describe(m,Corrected,DisplayLanguage)+"\n\n"+LocalReview(selected.CenterColumn).Describe(m,Corrected,DisplayLanguage);}
    }
    // A band hit adds its id, projection source, catalogue hover, any cross-peak coordinates and
    // local column review, band statistics (or censored-band evidence), the projection error and
    // an overlap warning.
    var hit=FindProjectionHit(point);if(hit.Band is {} band&&ProjectionModel is {} model){var current=model.Bands[band];if(regionAssignments.Length>0)regionAssignments+="\n\n";regionAssignments+=$"{current.Id} · {(model.SourceRepresentation=="model"?(DisplayLanguage=="es"?"proyección del campo gaussiano":"Gaussian-field projection"):DisplayLanguage=="es"?"proyección original":"original projection")}\n\n{AssignmentHover(band,hit.Peak)}\n";if(hit.Peak is {} p)regionAssignments+=$"\n{(DisplayLanguage=="es"?"Cruce":"Cross-peak")}: δ {p.Ppm:F4} ppm · {(Mode=="DOSY"?"D":"M")}={p.Q:G5} {(Mode=="DOSY"?"×10⁻⁹ m²/s":"Da")}";if(hit.Peak is {} columnPeak)regionAssignments+="\n"+LocalDescription(columnPeak.Column)+"\n";regionAssignments+="\n"+(current.IsCensoredContinuous ?model.BandEvidenceDescription(band,DisplayLanguage):DosyProjectionStatistics.Calculate(model,band,m,Corrected).Describe(Mode,DisplayLanguage));regionAssignments+=$"\n{(DisplayLanguage=="es"?"Error de proyección":"Projection error")}: {model.RelativeError:P1} · "+
        (DisplayLanguage=="es"?"ajuste descriptivo, no especie identificada":"descriptive fit, not an identified species");if(current.Overlap)regionAssignments+="\n"+(DisplayLanguage=="es"?"Bandas solapadas: asignación ambigua.":"Overlapping bands: ambiguous assignment.");}
    else if(regionAssignments.Length>0)regionAssignments+="\n"+(Representation=="residual"?(DisplayLanguage=="es"?"Residuo con signo: no se asignan momentos de banda.":"Signed residual: no band moments assigned."):ProjectionModel is null ?(DisplayLanguage=="es"?"Descomposición pendiente: no hay estadísticas de banda.":"Decomposition pending: no band statistics."):DisplayLanguage=="es"?"Sin cruce próximo. Pase sobre una curva lateral o un máximo del mapa.":"No nearby cross-peak. Hover a side curve or map maximum.");
    // Over the side panel the wheel and double-click hints are added, plus a note when some band
    // labels are hidden.
    if(ProjectionVisual.Bounds.Contains(point))
    {regionAssignments+=(regionAssignments.Length>0?"\n\n":"")+(DisplayLanguage=="es"?"Rueda: ampliar el eje D/M. Doble clic: restaurar la vista. Escala lineal común para todas las curvas.":"Wheel: zoom the D/M axis. Double-click: reset the view. All curves share one linear intensity scale.");if(ProjectionHiddenLabelCount>0)regionAssignments+="\n"+(DisplayLanguage=="es"?"Más etiquetas: seleccione una banda; todas las curvas siguen visibles.":"More labels: select a band; all curves remain visible.");}
    return regionAssignments;}
    /// <summary>
    /// An empty description closes the tooltip; otherwise the multi-line text goes to the tooltip,
    /// and a copy with lines joined by " | " goes to CursorChanged.
    /// </summary>
    public void UpdateHover(Point point) {string description=DescribePoint(point);if(description.Length==0){ClearHover();return;}HoverText=description;_hoverContent.Text=description;CursorChanged?.Invoke(description.Replace("\n"," | "));_hoverTip.IsOpen=true;}

    // Interactive component review.
    public DosyProjectionModel? ProjectionModel {get;private set;}
    public int SelectedProjectionBand {get;private set;}=-1;
    public DosyCrossPeak? SelectedCrossPeak {get;private set;}
    /// <summary>
    /// For dictionary-marginal models only the selected band gets a side label; other models label
    /// every band.
    /// </summary>
    internal bool ProjectionBandLabelVisible(int band)=>ProjectionModel is {} model&&band>=0&&band<model.Bands.Length&&(!model.IsDictionaryMarginal||band==SelectedProjectionBand);
    public event Action<int,DosyCrossPeak?>? ProjectionSelectionChanged;
    /// <summary>
    /// A projection is active only when it was built from the representation now shown; otherwise
    /// its curves and hits are ignored.
    /// </summary>
    bool HasActiveProjection=>ProjectionModel is {} model&&model.SourceRepresentation==Representation;
    public string ProjectionLegendText=>ProjectionGuidance.Legend(HasActiveProjection,ProjectionModel?.IsDictionaryMarginal??false,DisplayLanguage,ProjectionModel?.IsMixtureLobes??false);
    /// <summary>
    /// The side panel geometry is rebuilt from _area on every access, so it follows the last
    /// render's layout.
    /// </summary>
    internal SideProjectionVisual ProjectionVisual=>SideProjectionVisual.Create(_area,ActualWidth,Representation=="residual");
    /// <summary>
    /// The theme counts as dark when the panel colour's R+G+B is below 384 (an average under 128);
    /// series brushes are then adjusted for contrast.
    /// </summary>
    Brush ProjectionSeries(Brush brush)=>SideProjectionVisual.ReadableSeries(brush,ResinTheme.Brush(this,"PanelBrush",Brushes.White) is SolidColorBrush b&&b.Color.R+b.Color.G+b.Color.B<384);
    internal Rect ProjectionLegendBounds=>new(_area.Right+12,27,Math.Max(96,ActualWidth-_area.Right-20),59);
    internal SideProjectionLabel[] ProjectionLabels=>ProjectionModel is {} model?ProjectionVisual.PlaceLabels(Enumerable.Range(0,model.Bands.Length).Where(ProjectionBandLabelVisible).Select(k=>(k,model.Bands[k].Id,ProjectionVisual.Point(BandDensity(k,model.Bands[k].Center),_sideMaximum,ProjectionY(model.Bands[k].Center)))),SelectedProjectionBand,14):Array.Empty<SideProjectionLabel>();
    /// <summary>
    /// Counts band peaks that lie within the map's height and at least 0.35 px from the side
    /// origin, then subtracts the labels that fit. Dictionary-marginal models report zero because
    /// they label only the selected band.
    /// </summary>
    internal int ProjectionHiddenLabelCount=>ProjectionModel is {IsDictionaryMarginal:false} model?Math.Max(0,Enumerable.Range(0,model.Bands.Length).Count(k=>{var point=ProjectionVisual.Point(BandDensity(k,model.Bands[k].Center),_sideMaximum,ProjectionY(model.Bands[k].Center));return point.Y>=_area.Top&&point.Y<=_area.Bottom&&point.X-ProjectionVisual.Origin>=.35;})-ProjectionLabels.Length):0;
    void DrawProjectionLegend(DrawingContext dc) {bool es=DisplayLanguage=="es";double x=_area.Right+18;var rows=HasActiveProjection?new[]{(es?"Total":"Total",Brushes.RoyalBlue,DashStyles.Solid),(es?"Suma modelo":"Model sum",Brushes.SlateGray,DashStyles.Dash),(ProjectionModel?.IsDictionaryMarginal==true?es?"Átomos 2D":"2D atoms":es?"Componentes 1D":"1D components",Brushes.MediumVioletRed,DashStyles.Solid),(es?"Sin asignar":"Unassigned",Brushes.Gray,DashStyles.Dot)}:new[]{("Total",Brushes.RoyalBlue,DashStyles.Solid),(es?"Sin ajuste":"No fit",Brushes.SlateGray,DashStyles.Solid)};for(int i=0;i<rows.Length;i++){double y=30+i*13;var row=rows[i];dc.DrawLine(new Pen(ProjectionSeries(row.Item2),1.4){DashStyle=row.Item3},new Point(x,y+5),new Point(x+13,y+5));DrawBoundedText(dc,row.Item1,new(x+18,y,Math.Max(1,ActualWidth-x-22),15),10.5,ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray));}}
    public string GaussianFieldReviewText=>FieldReviewNotice(GaussianField,DisplayLanguage=="es");
    /// <summary>Figure note drawn at the lower left of the plot.</summary>
    internal string GaussianFieldReviewFigureText=>DosyFieldGuidance.FigureReview(GaussianField,DisplayLanguage);
    /// <summary>
    /// Returns null when there is no note, so DrawPlot reserves no height. Text wraps at the panel
    /// width minus 100 px, with a 100-px minimum.
    /// </summary>
    FormattedText? FieldReviewFigure() {string text=GaussianFieldReviewFigureText;return text.Length==0?null:new(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new("Segoe UI"),9,ResinTheme.Brush(this,"InkBrush",Brushes.DarkSlateGray),1){MaxTextWidth=Math.Max(100,ActualWidth-100)};}
    /// <summary>
    /// Matches where DrawPlot draws the note: 90 px from the left and 29 px above the bottom edge.
    /// </summary>
    internal Rect GaussianFieldReviewFigureBounds{get{var f=FieldReviewFigure();return f is null?Rect.Empty:new(90,ActualHeight-29-f.Height,f.MaxTextWidth,f.Height);}}
    /// <summary>Tells the ordinary map whether the envelope is component support or the 2D projection.</summary>
    public string ProjectionReviewText=>ProjectionGuidance.Review(HasActiveProjection?ProjectionModel:null,DisplayLanguage)+(HasActiveProjection&&projectionEvidence is {} presentation?"\n"+BandEvidenceVisual.Key(presentation,DisplayLanguage,true,Mode!="DOSY"):"");
    FormattedText? ProjectionReviewFigure() {if(ProjectionReviewText.Length!=0)return new(ProjectionReviewText,DisplayCulture,FlowDirection.LeftToRight,new("Segoe UI"),9,ResinTheme.Brush(this,"InkBrush",Brushes.DarkSlateGray),1){MaxTextWidth=Math.Max(100,ActualWidth-100)};return null;}
    /// <summary>
    /// Stacked 4 px above the Gaussian-field note when one exists, otherwise at the field note's
    /// position.
    /// </summary>
    internal Rect ProjectionReviewFigureBounds{get{var f=ProjectionReviewFigure();return f is null?Rect.Empty:new(90,(GaussianFieldReviewFigureBounds.IsEmpty?ActualHeight-29:GaussianFieldReviewFigureBounds.Top-4)-f.Height,f.MaxTextWidth,f.Height);}}
    /// <summary>Review notice for the current Gaussian field.</summary>
    internal static string FieldReviewNotice(DosyGaussianField? field,bool es)=>DosyFieldGuidance.Review(field,es?"es":"en");
    /// <summary>
    /// The vertical extent of the selection depends on the band kind: helper bounds for censored
    /// and mixture bands, ±2σ in log10 for Gaussian bands, and otherwise the axis range where the
    /// profile is positive (empty if nowhere). For LogCenter 0.5 and SigmaLog 0.1 the range is
    /// about 2.0–5.0. A dictionary-marginal Gaussian with a matching field component is also
    /// narrowed across ppm to ±2σ inside its window and the view, and it is empty when that overlap
    /// is empty.
    /// </summary>
    internal Rect ProjectionSelectionBounds(int band) {if(ProjectionModel is not {} model||band<0||band>=model.Bands.Length||_area.IsEmpty)return Rect.Empty;var b=model.Bands[band];double q0,q1,y0,y1,x0=_area.Left,x1=_area.Right;if(b.IsCensoredContinuous){var logs=SideProjectionVisual.CensoredSelectionLogBounds(b);q0=Math.Pow(10,logs.LogMinimum);q1=Math.Pow(10,logs.LogMaximum);}else if(b.IsMixture){var logs=SideProjectionVisual.MixtureSelectionLogBounds(b);q0=Math.Pow(10,logs.LogMinimum);q1=Math.Pow(10,logs.LogMaximum);}else if(b.Kind=="gaussian"){q0=Math.Pow(10,b.LogCenter-2*b.SigmaLog);q1=Math.Pow(10,b.LogCenter+2*b.SigmaLog);}else{var values=Enumerable.Range(0,AxisValues.Length).Where(i=>model.Profiles[band][i]>0).Select(i=>AxisValues[i]).ToArray();if(values.Length==0)return Rect.Empty;q0=values.Min();q1=values.Max();}y0=ProjectionY(q0);y1=ProjectionY(q1);if(model.IsDictionaryMarginal&&b.Kind=="gaussian"&&GaussianField is {} field&&band<field.Components.Length){var p=field.Components[band];double px0=Math.Max(_xmin,Math.Max(p.MinimumPpm,p.Ppm-2*p.SigmaPpm)),px1=Math.Min(_xmax,Math.Min(p.MaximumPpm,p.Ppm+2*p.SigmaPpm));if(px1<=px0)return Rect.Empty;x0=_area.Left+(_xmax-px1)/(_xmax-_xmin)*_area.Width;x1=_area.Left+(_xmax-px0)/(_xmax-_xmin)*_area.Width;}
         return ProjectionSelectionGeometry.Intersect(_area,x0,y0,x1,y1,1);}
    /// <summary>Draws an audit model or a transparent lateral component+residual assignment.</summary>
    public void SetProjection(DosyProjectionModel? model) {if(model is not null){if(Map is null)throw new InvalidOperationException("No map.");model.Validate(Map,AxisValues,Mode,GaussianField,Representation);}var evidence=Map is null?null:BandEvidenceVisual.ForMap(model,Map,AxisValues);ClearHover();ProjectionModel=model;projectionEvidence=evidence;SelectedProjectionBand=-1;SelectedCrossPeak=null;_visual=null;if(Map is not null&&AutoFitEnabled)FitView();InvalidateVisual();ProjectionSelectionChanged?.Invoke(-1,null);}
    ProjectionPresentation? projectionEvidence;
    /// <summary>
    /// An index of -1 clears the selection. A peak requires a real band index and must belong to
    /// that band.
    /// </summary>
    public void SelectProjectionBand(int index,DosyCrossPeak? peak=null) {if(index<-1||index>=(ProjectionModel?.Bands.Length??0))throw new ArgumentOutOfRangeException(nameof(index));if(peak is not null&&(index<0||!ProjectionModel!.Bands[index].Peaks.Contains(peak)))throw new ArgumentException("Peak is not in this band.");SelectedProjectionBand=index;SelectedCrossPeak=peak;InvalidateVisual();ProjectionSelectionChanged?.Invoke(index,peak);}
    public Point CrossPeakPoint(DosyCrossPeak p)=>new(_area.Left+(_xmax-p.Ppm)/(_xmax-_xmin)*_area.Width,ProjectionY(p.Q));
    /// <summary>
    /// Uses the same mapping as Y in DrawPlot but reads _area directly, so hit tests outside
    /// rendering can call it.
    /// </summary>
    double ProjectionY(double q)=>_area.Top+(Mode=="DOSY"?_logmax-Math.Log10(q):Math.Log10(q)-_logmin)/(_logmax-_logmin)*_area.Height;
    public Point ProjectionBandPoint(int band,int bin)=>ProjectionVisual.Point(ProjectionModel!.Profiles[band][bin],_sideMaximum,ProjectionY(AxisValues[bin]));
    public Point ProjectionUnassignedPoint(int bin)=>ProjectionVisual.Point(ProjectionModel!.Unassigned[bin],_sideMaximum,ProjectionY(AxisValues[bin]));
    double[] ProjectionCurveAxis()=>SideProjectionVisual.CurveAxis(AxisValues,ProjectionModel!,_logmin,_logmax).OrderBy(ProjectionY).ToArray();
    double BandDensity(int band,double q)=>SideProjectionVisual.BandDensity(ProjectionModel!,band,q);
    /// <summary>
    /// Returns -1 unless the model is dictionary-marginal, a field is attached and the inputs are
    /// valid. Each Gaussian band's component is evaluated as a 2D Gaussian at (ppm, log q),
    /// skipping points outside its ppm window or more than 8σ away in ppm. The strongest component
    /// wins only if it exceeds 0.1 % of the map maximum and is at least the unexplained remainder
    /// (displayed density minus the sum). Components 40 and 30 against a display of 100 leave a
    /// remainder of 30, so the first component wins.
    /// </summary>
    internal int FindLocalDictionaryBand(double ppm,double q,double displayedDensity) {if(ProjectionModel is not {IsDictionaryMarginal:true} model||GaussianField is not {} field||q<=0||!double.IsFinite(ppm+q+displayedDensity))return -1;double log=Math.Log10(q),total=0,strongest=0;int winner=-1;for(int i=0;i<field.Components.Length&&i<model.Bands.Length;i++){if(model.Bands[i].Kind!="gaussian")continue;var c=field.Components[i];double dppm=(ppm-c.Ppm)/c.SigmaPpm;if(ppm<c.MinimumPpm||ppm>c.MaximumPpm||Math.Abs(dppm)>8)continue;double dq=(log-c.Log10Q)/c.SigmaLog10Q,v=c.Amplitude*Math.Exp(-.5*(dppm*dppm+dq*dq));total+=v;if(v>strongest){strongest=v;winner=i;}}double unassigned=Math.Max(0,displayedDensity-total);return strongest>_maximum*.001&&strongest>=unassigned?winner:-1;}

    /// <summary>
    /// A click in the side panel that hits no band clears the selection and still counts as
    /// handled.
    /// </summary>
    public bool PickProjection(Point point) { var hit=FindProjectionHit(point);if(hit.Band is null) {if(ProjectionModel is not null&&ProjectionVisual.Bounds.Contains(point)){SelectProjectionBand(-1);return true;}return false;}SelectProjectionBand(hit.Band.Value,hit.Peak);return true;}
    (int? Band,DosyCrossPeak? Peak) FindProjectionHit(Point point) {
        // Hits are reported only for the active projection and after a layout has happened.
        var model=ProjectionModel;if(model is null||model.SourceRepresentation!=Representation||_area.IsEmpty)return (null,null);
        var plot=ProjectionVisual.Bounds;
        if(plot.Contains(point)) {
            // Side labels take priority over curves.
            var label=ProjectionLabels.FirstOrDefault(x=>x.Bounds.Contains(point));if(label is not null)return (label.Band,null);
            var best=(Band:-1,Error:double.PositiveInfinity);var curveAxis=ProjectionCurveAxis();
            for(int band=0;band<model.Bands.Length;band++)foreach(var q in curveAxis)
            { double density=BandDensity(band,q);if(ProjectionVisual.CurveWidth*density/_sideMaximum<.35)continue;var p=ProjectionVisual.Point(density,_sideMaximum,ProjectionY(q));double d=(p-point).Length;if(d<best.Error)best=(band,d);}
            // If any visible unassigned-curve point is closer than the best band point, the
            // pointer counts as on the remainder and no band is reported.
            if(model.Unassigned.Length==AxisValues.Length)for(int i=0;i<AxisValues.Length;i++)if(double.IsFinite(AxisValues[i])&&AxisValues[i]>0&&!(ProjectionVisual.CurveWidth*model.Unassigned[i]/_sideMaximum<.35))
            { double d=(ProjectionUnassignedPoint(i)-point).Length;if(d<best.Error)return (null,null);}
            // A band curve counts only within 18 px.
            if(best.Band>=0&&best.Error<=18)return (best.Band,null);
        }
        if(_area.Contains(point)) { double distance=double.PositiveInfinity;(int? Band,DosyCrossPeak? Peak) best=(null,null);
            // While a band is selected, only that band's visible cross-peaks compete for the
            // nearest-peak hit.
            for(int band=0;band<model.Bands.Length;band++) { if(SelectedProjectionBand>=0&&band!=SelectedProjectionBand) continue; foreach(var p in model.Bands[band].Peaks) { if(!VisiblePeak(p))continue;double d=(CrossPeakPoint(p)-point).Length;if(d<distance) {distance=d;best=(band,p);} } }
            // With no cross-peak within 18 px, the pixel is mapped back to ppm and q so the
            // density under the pointer can decide.
            if(best.Band is not null&&distance<=18) return best; double ppm=_xmax-(point.X-_area.Left)/_area.Width*(_xmax-_xmin),z=(point.Y-_area.Top)/_area.Height,q=Math.Pow(10,Mode=="DOSY"?_logmax-z*(_logmax-_logmin):_logmin+z*(_logmax-_logmin));
            // Excluded columns never produce a hit. The axis bin is the positive bin nearest in
            // log ratio.
            int m=Enumerable.Range(0,Map!.Ppm.Length).MinBy(j=>Math.Abs(Map.Ppm[j]-ppm));if(DosyGaussianField.Excluded(Map,m))return (null,null);bool discrete=Map!.IsDiscrete(m);int i=Enumerable.Range(0,AxisValues.Length).MinBy(i=>double.IsFinite(AxisValues[i])&&AxisValues[i]>0?Math.Abs(Math.Log(AxisValues[i]/q)):double.PositiveInfinity);DosyGaussianField.LogWidths(AxisValues);
            // Density below the threshold gives no hit. Continuous columns in dictionary-marginal
            // models use the local 2D Gaussian test. Otherwise only bands of the column's kind
            // (discrete or continuous) compete, and the strongest at q wins if its assigned
            // profile is at least the unassigned remainder (when support is tracked), it exceeds
            // 0.1 % of the side maximum, and it matches any current selection.
            double displayedDensity=DisplayDensity(m,i);if(displayedDensity<_maximum*Threshold||displayedDensity<=0)return (null,null);if(model.IsDictionaryMarginal&&!discrete){var dictionary=FindLocalDictionaryBand(ppm,q,displayedDensity);return dictionary>=0&&(SelectedProjectionBand<0||dictionary==SelectedProjectionBand)?(dictionary,null):(null,null);}var candidates=Enumerable.Range(0,model.Bands.Length).Where(k=>model.Bands[k].Kind=="discrete"==discrete).ToArray();if(candidates.Length==0)return (null,null);var visual=candidates.MaxBy(k=>BandDensity(k,q))!;double visualDensity=BandDensity(visual,q);if((!model.HasAssignedSupport||model.AssignedProfiles[visual][i]>=model.Unassigned[i])&&visualDensity>_sideMaximum*.001&&(SelectedProjectionBand<0||visual==SelectedProjectionBand))return (visual,null);
        }
        return (null,null);
    }
    /// <summary>
    /// A cross-peak is visible when its point is inside the map and the displayed density at its
    /// column and nearest log bin reaches the threshold.
    /// </summary>
    bool VisiblePeak(DosyCrossPeak p) { if(Map is null||ProjectionModel is null||!_area.Contains(CrossPeakPoint(p))) return false; int i=Enumerable.Range(0,AxisValues.Length).MinBy(i=>double.IsFinite(AxisValues[i])&&AxisValues[i]>0?Math.Abs(Math.Log(AxisValues[i]/p.Q)):double.PositiveInfinity);return DisplayDensity(p.Column,i)>=_maximum*Threshold;}
    void DrawProjectionSelection(DrawingContext dc) {if(ProjectionModel is not {} model||model.SourceRepresentation!=Representation)return;var plot=_area;double scale=_sideMaximum;var axis=ProjectionCurveAxis();var side=ProjectionVisual;dc.PushClip(new RectangleGeometry(side.Bounds));
        // The dashed grey curve is the sum of all band densities on the same shared scale.
        void curve(Func<double,double> density,Pen pen)=>side.DrawCurve(dc,axis.Select(q=>side.Point(density(q),scale,ProjectionY(q))),pen);curve(q=>Enumerable.Range(0,model.Bands.Length).Sum(k=>BandDensity(k,q)),new(Brushes.SlateGray,1.2){DashStyle=DashStyles.Dash});
        // Band colours cycle by index; the selected band is drawn thicker and the dash pattern
        // comes from its evidence state.
        for(int k=0;k<model.Bands.Length;k++)curve(q=>BandDensity(k,q),new(ProjectionSeries(new SolidColorBrush(BandColors[k%BandColors.Length])),k==SelectedProjectionBand?3:1.5){DashStyle=BandEvidenceVisual.Dash(projectionEvidence,model.Bands[k].Id)});
        // The unassigned remainder is drawn as a dotted curve.
        if(model.Unassigned.Length==AxisValues.Length&&model.UnassignedAreaFraction>1e-6)side.DrawCurve(dc,Enumerable.Range(0,AxisValues.Length).Where(i=>double.IsFinite(AxisValues[i])&&AxisValues[i]>0).Select(ProjectionUnassignedPoint),new(ResinTheme.Brush(this,"MutedBrush",Brushes.Gray),1.2){DashStyle=DashStyles.Dot});
        if(projectionEvidence is not null)BandEvidenceVisual.DrawMaxima(dc,projectionEvidence,AxisValues,side,scale,ProjectionY,ResinTheme.Brush(this,"InkBrush",Brushes.DarkSlateGray),2.8);
        dc.Pop();
        // Band IDs in the lateral gutter; hover still inspects every displayed curve, including overlaps.
        foreach(var label in ProjectionLabels) {Brush brush=ProjectionSeries(new SolidColorBrush(BandColors[label.Band%BandColors.Length]));dc.DrawLine(new Pen(brush,.8),label.Anchor,new(label.Bounds.Left-3,label.Bounds.Top+7));Text(dc,BandEvidenceVisual.MarkedId(projectionEvidence,label.Id),label.Bounds.Left,label.Bounds.Top,11,brush);}
        if(model.HasAssignedSupport&&model.UnassignedAreaFraction>1e-6)Text(dc,(DisplayLanguage=="es"?"Sin asignar":"Unassigned")+" "+model.UnassignedAreaFraction.ToString("P1",DisplayCulture),side.Bounds.Left,plot.Bottom+37,10,ResinTheme.Brush(this,"MutedBrush",Brushes.Gray));
        // The rest of this method runs only while a valid band is selected.
        if(SelectedProjectionBand<0||SelectedProjectionBand>=model.Bands.Length)return;var band=model.Bands[SelectedProjectionBand];var color=BandColors[SelectedProjectionBand%BandColors.Length];var selection=new Pen(new SolidColorBrush(color),1.3){DashStyle=DashStyles.Dash};
        var selectionArea=ProjectionSelectionBounds(SelectedProjectionBand);if(selectionArea.IsEmpty)return;
        dc.PushClip(new RectangleGeometry(plot));
        // Fade the map outside the selected band's support.
        bool dictionaryGaussian=model.IsDictionaryMarginal&&band.Kind=="gaussian";
        // Only dictionary-marginal or lateral-modes-v1 models fade in the panel colour; other
        // models fade in white.
        var surface=model.IsDictionaryMarginal||model.Options.DecompositionProtocol=="lateral-modes-v1"?ResinTheme.Brush(this,"PanelBrush",Brushes.White) as SolidColorBrush:null;
        var surfaceColor=surface?.Color??Colors.White;
        // An alpha of 175 dims the map outside the selection while keeping it faintly readable.
        var regionBrush=new SolidColorBrush(Color.FromArgb(175,
            surfaceColor.R,surfaceColor.G,surfaceColor.B));
        foreach(var outside in ProjectionSelectionGeometry.FadeRegions(
            plot,selectionArea,dictionaryGaussian))
            dc.DrawRectangle(regionBrush,null,outside);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(12,color.R,color.G,color.B)),selection,selectionArea);
        // Circles at most 24 visible peaks: the selected cross-peak first (larger, filled and
        // labelled with its δ), then the rest by falling amplitude.
        foreach(var p in band.Peaks.Where(VisiblePeak).OrderByDescending(p=>p==SelectedCrossPeak).ThenByDescending(p=>p.Amplitude).Take(24)) { bool current=p==SelectedCrossPeak;var c=CrossPeakPoint(p);dc.DrawEllipse(current?Brushes.White:null,new Pen(new SolidColorBrush(color),current?3:1.5),c,current?7:4,current?7:4);if(current)Text(dc,$"δ {p.Ppm:F3}",c.X+9,c.Y-18,12,new SolidColorBrush(color)); }
        // The caption says which support rule shaped the selection box, so the reader knows the
        // box is only visual.
        dc.Pop();Text(dc,band.Id+(band.IsCensoredContinuous?DisplayLanguage=="es"?" · soporte observado censurado (visual)":" · censored observed support (visual)":band.IsMixture?DisplayLanguage=="es"?" · soporte asimétrico a media altura (visual)":" · asymmetric half-height support (visual)":band.Kind=="gaussian"?model.IsDictionaryMarginal?" · ±2σ ppm / logQ (visual)":" · ±2σ logQ (visual)":" · discrete support"),plot.Left+10,plot.Top+6,12,new SolidColorBrush(color));}
    /// <summary>Band colours, cycled by band index.</summary>
    static readonly Color[] BandColors=[Colors.Teal,Colors.DarkOrange,Colors.MediumVioletRed,Colors.RoyalBlue,Colors.OliveDrab,Colors.DarkViolet];
    public DosyMapPlot.ReferenceMarker[] VisibleReferenceMarkers{get;private set;}=[];
    public event Action<DosyReferenceRegion>? ReferenceSelected;
    public DosyReferenceRegion[] ReferenceRegions {get;private set;}=[];
    /// <summary>
    /// Computed once per column for the current map and reused until SetMap switches maps.
    /// </summary>
    public DosyLocalReview LocalReview(int column)=>_localReviews.TryGetValue(column,out var review)?review:_localReviews[column]=DosyLocalReview.Calculate(Map!,column);
    public string LocalDescription(int column)
    {string result="";foreach(var region in ReferenceRegions.Where(r=>r.Contains(column)))result+=region.Describe(Map!,Corrected,DisplayLanguage)+"\n\n";return result+LocalReview(column).Describe(Map!,Corrected,DisplayLanguage);}
    public Point ReferencePoint(DosyReferenceRegion reference)
    {double q;return new Point(_area.Left+(_xmax-reference.Ppm)/(_xmax-_xmin)*_area.Width,Map is not null&&DosyReferenceCoordinate.TryGet(Map,reference,AxisValues,out q)?ProjectionY(q):double.NaN);}
    public string ReferenceCoordinateDescription(DosyReferenceRegion reference)
    {
        // In mass mode the equivalent coordinate is shown with a warning that it is not the
        // standard's real mass; without a coordinate no value is extrapolated.
        bool es=DisplayLanguage=="es";if(Map is null||!DosyReferenceCoordinate.TryGet(Map,reference,AxisValues,out var q))return es?"Posición pendiente: falta D o soporte compatible del eje; no se extrapola.":"Position pending: missing D or compatible axis support; no extrapolation.";if(Mode!="DOSY")return (es?"M eq. = "+q.ToString("G5",DisplayCulture)+" Da · coordenada equivalente de la escala MwOSY seleccionada, NO masa molecular real del patrón.":"M eq. = "+q.ToString("G5",DisplayCulture)+" Da · equivalent selected MwOSY-axis coordinate, NOT the reference's true molecular mass.")+"\n"+(es?"Sólo marcador; no añade amplitud, componentes ni momentos.":"Marker only; adds no amplitude, components or moments.");return es?"Marcador en la D del punto de referencia.":"Marker at the reference-point D.";
    }
    /// <summary>
    /// A reference is hit within 12 px of its marker, or on its strip label or its in-map label;
    /// the first match in marker order wins.
    /// </summary>
    public DosyReferenceRegion? ReferenceAt(Point point)=>VisibleReferenceMarkers.FirstOrDefault(m=>(m.Point-point).Length<=12||m.LabelBounds.Contains(point)||m.MapLabelBounds.Contains(point))?.Reference;
    public bool PickReference(Point point){var region=ReferenceAt(point);if(region is null)return false;ReferenceSelected?.Invoke(region);return true;}
    void LayoutReferences(double width)
    {_referenceStripHeight=0;VisibleReferenceMarkers=[];if(Map is null||Mode=="DOSY")return;var visible=ReferenceRegions.Where(r=>r.Ppm>=_xmin&&r.Ppm<=_xmax).OrderByDescending(r=>r.Ppm).ToArray();if(visible.Length==0)return;double chartWidth=Math.Max(20,width-90-SideProjectionVisual.ReservedWidth(width)),cell=chartWidth/visible.Length;VisibleReferenceMarkers=visible.Select((r,index)=>{double x=90+(_xmax-r.Ppm)/(_xmax-_xmin)*chartWidth;string label=$"R{Array.IndexOf(ReferenceRegions,r)+1} · {r.Label}";if(!(r.MeasuredD is>0))label+=" · D ?";if(visible.Length==1&&r.MeasuredD is>0){double d=r.MeasuredD.Value*(Corrected?Map!.ReferenceFactor*Map.TemperatureFactor:1);label+=" · D "+d.ToString("G4",DisplayCulture)+" ×10⁻⁹ m²/s";if(DosyReferenceReview.Radius(Map!,d,Corrected) is {} radius)label+=" · Rh "+radius.ToString("G4",DisplayCulture)+" Å";}return new ReferenceMarker(r,new(x,132),new(90+index*cell+4,138,Math.Max(1,cell-8),17),label);}).ToArray();_referenceStripHeight=50;}
    void DrawReferences(DrawingContext dc)
    {
        if(Map is null)return;bool es=DisplayLanguage=="es";
        // In mass mode, the markers laid out earlier are redrawn and replaced with their final
        // positions and label text, so ReferenceAt sees what was drawn.
        if(Mode!="DOSY"){
            if(VisibleReferenceMarkers.Length==0)return;
            dc.DrawRectangle(ResinTheme.Brush(this,"TipBrush",Brushes.Honeydew),null,new Rect(_area.Left,110,_area.Width,47));
            DrawBoundedText(dc,es?"REFERENCIAS · M eq. no es la masa del patrón · pulse para revisar":"REFERENCES · M eq. is not the standard’s mass · click to review",new(_area.Left+4,111,Math.Max(1,_area.Width-8),18),10,ResinTheme.Brush(this,"GoodBrush",Brushes.DarkCyan),TextAlignment.Left);
            var markers=new List<ReferenceMarker>();
            foreach(var marker in VisibleReferenceMarkers)
            {
                // Cyan marks a reliable reference with a measured D; anything else is drawn in the
                // warning colour.
                var pen=new Pen(marker.Reference.Reliable&&marker.Reference.MeasuredD is>0?ResinTheme.Brush(this,"GoodBrush",Brushes.DarkCyan):ResinTheme.Brush(this,"WarningBrush",Brushes.DarkOrange),1.8);
                bool hasCoordinate=DosyReferenceCoordinate.TryGet(Map!,marker.Reference,AxisValues,out var q);
                var point=hasCoordinate?ReferencePoint(marker.Reference):marker.Point;
                var mapLabel=Rect.Empty;
                string text=marker.Label+(hasCoordinate?" · M eq. "+q.ToString("G4",DisplayCulture)+" Da":es?" · posición pendiente":" · position pending");
                var formatted=new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,pen.Brush,1){MaxTextWidth=marker.LabelBounds.Width,MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};
                dc.DrawText(formatted,marker.LabelBounds.TopLeft);
                // References without a coordinate are drawn at their strip point. Those whose
                // coordinate falls outside the map get NaN points, so only their strip label can
                // still be clicked.
                if(!hasCoordinate||_area.Contains(point))
                {
                    dc.DrawEllipse(Brushes.White,pen,point,6,6);
                    // The in-map label is clamped inside the plot and recorded as MapLabelBounds
                    // for hit testing.
                    if(hasCoordinate){dc.DrawLine(pen,point-new Vector(9,0),point+new Vector(9,0));dc.DrawLine(pen,point-new Vector(0,9),point+new Vector(0,9));string mapText=$"R{Array.IndexOf(ReferenceRegions,marker.Reference)+1} · {marker.Reference.Label} · M eq.";double width=Math.Max(10,Math.Min(170,_area.Width-8));var rect=new Rect(Math.Clamp(point.X-width-9,_area.Left+4,Math.Max(_area.Left+4,_area.Right-width-4)),Math.Clamp(point.Y-25,_area.Top+3,Math.Max(_area.Top+3,_area.Bottom-19)),width,18);mapLabel=rect;dc.DrawRoundedRectangle(ResinTheme.Brush(this,"PanelBrush",Brushes.White),null,rect,3,3);var map=new FormattedText(mapText,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,pen.Brush,1){MaxTextWidth=width,MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};dc.DrawText(map,rect.TopLeft);}
                    markers.Add(marker with{Point=point,Label=text,MapLabelBounds=mapLabel});
                }
                else markers.Add(marker with{Point=new(double.NaN,double.NaN),Label=text});
            }
            VisibleReferenceMarkers=markers.ToArray();
            return;
        }
        // Reference markers in the ordinary D map.
        var dynamicMarkers=new List<ReferenceMarker>();
        // In DOSY mode the marker list is rebuilt from scratch, keeping only references in the ppm
        // view that have a measured D and a coordinate inside the map.
        foreach(var r in ReferenceRegions)
        {
            if(r.Ppm<_xmin||r.Ppm>_xmax)continue;
            if(!(r.MeasuredD is>0)||!DosyReferenceCoordinate.TryGet(Map,r,AxisValues,out _))continue;
            var p=ReferencePoint(r);if(!_area.Contains(p))continue;
            var pen=new Pen(Brushes.DarkCyan,1.8);dc.DrawEllipse(Brushes.White,pen,p,6,6);dc.DrawLine(pen,p-new Vector(9,0),p+new Vector(9,0));dc.DrawLine(pen,p-new Vector(0,9),p+new Vector(0,9));
            string label=r.Label+" · "+(es?"punto ref.":"ref. point");
            var rect=new Rect(Math.Clamp(p.X-110,_area.Left+3,Math.Max(_area.Left+3,_area.Right-115)),Math.Clamp(p.Y-23,_area.Top+3,Math.Max(_area.Top+3,_area.Bottom-18)),112,16);
            Text(dc,label,rect.Left,rect.Top,11,Brushes.DarkCyan);dynamicMarkers.Add(new(r,p,rect,label));
        }
        VisibleReferenceMarkers=dynamicMarkers.ToArray();
    }
    internal Rect AcquiredSpectrumBounds=>new(_area.Left,43,_area.Width,57);
    internal Rect IntensityKeyBounds=>new(_area.Right+12,2,Math.Max(1,ActualWidth-_area.Right-20),28);
    /// <summary>
    /// Both bounds start at zero, so the range always includes the baseline. Rows with values -2
    /// and 5 give (-2, 5); all-zero or non-finite data gives (-1, 1), so the scale never divides by
    /// zero.
    /// </summary>
    internal static (double Low,double High) SignedSpectrumRange(double[][] spectra)
    {
        // ± pixels must use a native signed range. Taking the strongest absolute
        // intensity run can make a very strong negative row occupy all vertical
        // space while everything else collapses to a zero-width line.
        double lo=0,hi=0;foreach(var r in spectra)foreach(double v in r)if(double.IsFinite(v)){lo=Math.Min(lo,v);hi=Math.Max(hi,v);}
        return hi>lo?(lo,hi):(-1,1);
    }
    internal static IEnumerable<int> SpectrumVertices(double[] row,int step)
    {
        // Each horizontal bucket yields its finite minimum and maximum in index order;
        // a bucket without finite values yields a gap marker.
        for(int from=0;from<row.Length;from+=step)
        {
            int end=Math.Min(row.Length,from+step),lo=-1,hi=-1;
            // Within each bucket lo and hi track the first index of the finite minimum and
            // maximum.
            for(int i=from;i<end;i++)if(double.IsFinite(row[i])){if(lo<0||row[i]<row[lo])lo=i;if(hi<0||row[i]>row[hi])hi=i;}
            if(lo<0){yield return -1;continue;}
            // The two extremes are emitted in index order, so the outline follows the x direction.
            // Row [3, 1, 5, NaN] with step 2 gives 0, 1, then 2.
            yield return Math.Min(lo,hi);if(lo!=hi)yield return Math.Max(lo,hi);
        }
    }
    internal static double[]? AcquiredBColors(double[]? b,int traces)
    {
        // Returns null, so the panel falls back to one series colour, when b values are missing,
        // do not match the trace count, number fewer than two, include a negative or non-finite
        // value, or are all equal. b = 0, 500, 1000 maps to 0, 0.5, 1.
        if(b is null||b.Length!=traces||b.Length<2||b.Any(v=>!double.IsFinite(v)||v<0))return null;
        double lo=b.Min(),hi=b.Max();return hi>lo?b.Select(v=>(v-lo)/(hi-lo)).ToArray():null;
    }
    void DrawAcquiredPanel(DrawingContext dc,Func<double,double> x,double detailScale)
    {
        // Drawing the real acquired traces (not a refit Gaussian), coloured from
        // low to high b, communicates the attenuation without adding data noise.
        var rect=AcquiredSpectrumBounds;var map=Map!;var grey=ResinTheme.Brush(this,"MutedBrush",Brushes.SlateGray);var canvas=ResinTheme.Brush(this,"CanvasBrush",Brushes.WhiteSmoke);var line=ResinTheme.Brush(this,"LineBrush",Brushes.LightGray);bool spanish=DisplayLanguage=="es";
        // Each trace colour is a per-channel linear mix between low-b and high-b endpoints, and
        // dark themes get lighter endpoints.
        var colors=AcquiredBColors(map.BValuesSi,map.Spectra.Length);bool dark=ResinTheme.Brush(this,"PanelBrush",Brushes.White) is SolidColorBrush c&&c.Color.R+c.Color.G+c.Color.B<384;Color low=dark?Color.FromRgb(134,174,255):Color.FromRgb(46,73,169),high=dark?Color.FromRgb(85,224,197):Color.FromRgb(0,125,110);Brush color(double f)=>new SolidColorBrush(Color.FromRgb(Mix(low.R,high.R,f),Mix(low.G,high.G,f),Mix(low.B,high.B,f)));byte Mix(byte a,byte b,double f)=>(byte)Math.Round(a+(b-a)*f);
        bool wide=rect.Width>=300,mapColors=colors is not null&&rect.Width>=120;
        // The title and subtitle give up width to the b-colour key, on the first line when the
        // panel is wide and on the second when it is narrow.
        DrawBoundedText(dc,Mode=="DOSY"?"D · ×10⁻⁹ m²/s · "+(Corrected?(spanish?"calibrado":"calibrated"):(spanish?"medido":"measured")):(spanish?"MwOSY · masa aparente (Da)":"MwOSY · apparent mass (Da)"),new(_area.Left,1,_area.Width-(wide&&mapColors?108:0),22),16);DrawBoundedText(dc,spanish?$"{map.Spectra.Length} espectros adquiridos · escala firmada común · {(AutoFitEnabled?"autoajuste":"vista manual")}":$"{map.Spectra.Length} acquired spectra · shared signed scale · {(AutoFitEnabled?"auto-fit":"manual view")}",new(_area.Left,24,_area.Width-(!wide&&mapColors?106:0),17),11,grey);
        if(mapColors){double kx=rect.Right-102,ky=wide?9:31;foreach(int item in new[]{0,1}){double ix=kx+item*52;dc.DrawLine(new Pen(color(item),2),new(ix,ky),new(ix+10,ky));DrawBoundedText(dc,item==0?(spanish?"b mín.":"min b"):(spanish?"b máx.":"max b"),new(ix+13,ky-7,37,15),10,grey);}}
        // Y is a local function declared below, so it is already usable here. The zero line uses
        // the shared signed range so every trace shares one baseline.
        dc.DrawRoundedRectangle(canvas,new(line,.6),rect,3,3);var (lo,hi)=SignedSpectrumRange(map.Spectra);DrawBoundedText(dc,"0",new(rect.Left-22,Y(0)-7,16,15),10,grey,TextAlignment.Right);dc.DrawLine(new Pen(grey,.6),new(rect.Left,Y(0)),new(rect.Right,Y(0)));dc.PushClip(new RectangleGeometry(rect));
        // step is the number of spectral points per device pixel, so each trace emits at most two
        // vertices per pixel.
        double Y(double v)=>rect.Top+3+(hi-v)/(hi-lo)*(rect.Height-6);int step=Math.Max(1,(int)(map.Ppm.Length/Math.Max(1,rect.Width*detailScale)));
        // Traces at the lowest and highest b are drawn last, so the colour extremes stay on top.
        foreach(int trace in Enumerable.Range(0,map.Spectra.Length).OrderBy(i=>colors is not null&&(colors[i]==0||colors[i]==1)?1:0)){
            var strokeColor=colors is null?ResinTheme.Brush(this,"SeriesBlueBrush",Brushes.SteelBlue):color(colors[trace]);var g=new StreamGeometry();
            // A negative row cannot be represented by a single closed filled area.
            // Draw only the antialiased signed outline.
            using(var ctx=g.Open()){bool first=true;foreach(int index in SpectrumVertices(map.Spectra[trace],step)){if(index<0){first=true;continue;}
                var point=new Point(x(map.Ppm[index]),Y(map.Spectra[trace][index]));if(first){ctx.BeginFigure(point,false,false);first=false;}else ctx.LineTo(point,true,false);}}g.Freeze();dc.DrawGeometry(null,new Pen(strokeColor,.95),g);
        }dc.Pop();
    }

    /// <summary>
    /// Single line, trimmed with an ellipsis to the box width, using the display culture and the
    /// real DPI.
    /// </summary>
    void DrawBoundedText(DrawingContext dc,string value,Rect box,double size,Brush? brush=null,TextAlignment alignment=TextAlignment.Left)
    {var formatted=new FormattedText(value,DisplayCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush??ResinTheme.Brush(this,"InkBrush",Brushes.DarkSlateGray),VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,box.Width),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis,TextAlignment=alignment};dc.DrawText(formatted,box.TopLeft);}
    /// <summary>
    /// A left double-click on the map raises LocalSignalRequested with the nearest spectral column.
    /// Any other double-click resets the view, and a single left click tries a reference before a
    /// projection band.
    /// </summary>
    void HandleMouseDown(object? sender,MouseButtonEventArgs e) { var p=e.GetPosition(this); if(e.ClickCount==2&&e.ChangedButton==MouseButton.Left&&Map is {} m&&_area.Contains(p)){double pp=_xmax-(p.X-_area.Left)/_area.Width*(_xmax-_xmin);LocalSignalRequested?.Invoke(Enumerable.Range(0,m.Ppm.Length).MinBy(j=>Math.Abs(m.Ppm[j]-pp)));e.Handled=true;return;}if(e.ClickCount==2) ResetView(); else if(e.ChangedButton==MouseButton.Left&&!PickReference(p)) PickProjection(p); }
    /// <summary>
    /// The event is marked handled only when the zoom actually changed.
    /// </summary>
    void HandleMouseWheel(object? sender,MouseWheelEventArgs e) =>e.Handled=HandleWheel(e.GetPosition(this),e.Delta,Keyboard.Modifiers.HasFlag(ModifierKeys.Control));

    public sealed record ReferenceMarker(DosyReferenceRegion Reference,Point Point,Rect LabelBounds,string Label)
    {
        /// <summary>
        /// Empty unless mass-mode drawing placed an in-map label for this reference.
        /// </summary>
        public Rect MapLabelBounds {get;init;}=Rect.Empty;
    }
}
