/*
 * Shows an independent local TRAIn review of one DOSY map column in a WPF window. CalculateAsync
 * runs the injected analysis off the UI thread for the bin picked in the combo box. One
 * cancellation source blocks re-entry and chart export while that work runs. The result then fills
 * the details text, an attenuation chart, and a distribution chart that overlays the column's
 * slice of the stored global map. SaveAsync writes the result, the review histories and provenance
 * as hashed JSON without altering the map. CreateWorkbenchSignal separately packages one column
 * and up to 64 neighbouring columns as a validated WorkbenchSignal.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.SharedUI;

/// <summary>Independent review for one explicitly selected map column.</summary>
public sealed partial class LocalSignalWindow : Window
{
    private readonly DosyMapResult map;
    private readonly LocalSignalAnalysis analysis;
    private readonly double[]? massAxis;
    private readonly double? viscosity;
    private readonly double temperature;
    /// <summary>
    /// Maps distribution centers to molecular mass; when null, no Mn/Mw contract is built and a
    /// notice is appended instead.
    /// </summary>
    private readonly Func<double[], double[]>? molecularTransform;
    private readonly string responseBasis;
    /// <summary>
    /// Called with the result's column index; its text is appended after the calculated details and
    /// stored in the saved JSON.
    /// </summary>
    private readonly Func<int, string>? appliedReviewSummary;
    private readonly Func<IEnumerable<ScientificReviewRecord>>? reviewHistory;
    private readonly Func<IEnumerable<ScientificReviewApplication>>? applicationHistory;
    private readonly string acquisitionFingerprint;
    private readonly string originalContentHash;
    /// <summary>
    /// Indexed by bin/column index; true marks a reference region, which skips the mass conversion
    /// and saves null evaluation boundaries.
    /// </summary>
    private readonly bool[] referenceColumns;
    private readonly ComboBox choice = new() { MinWidth = 220 };
    private readonly TextBlock status = new();
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 430 };
    private readonly Button save = new();
    private readonly Button cancel = new();
    private readonly Button exportAttenuation = new();
    private readonly Button exportDistribution = new();
    private readonly ProgressBar progress = new();
    private readonly SignalChart attenuation = new();
    private readonly SignalChart distribution = new();
    /// <summary>
    /// Non-null only while CalculateAsync is running; it is created after the guard and disposed
    /// and cleared in its finally block, so it doubles as the busy flag.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Text of the last completed calculation, kept apart from details.Text so review summaries can
    /// be re-appended without recomputing.
    /// </summary>
    private string calculatedDetails = "";

    public LocalSignalResult? Result { get; private set; }
    public Task? Initialization { get; private set; }
    /// <summary>
    /// Forwards to the fuller constructor, passing null for every callback and history, an empty
    /// response basis and empty provenance strings.
    /// </summary>
    public LocalSignalWindow(Window owner, DosyMapResult map, int column, LocalSignalAnalysis analysis, double[]? massAxis = null, double? viscosity = null, double? temperature = null, bool[]? references = null)
        : this(owner, map, column, analysis, massAxis, viscosity, temperature, references, null, null, "", null, null, null, null, null, null, false, null, null, null) { }

    /// <summary>
    /// Builds the signal from copies of the map arrays, so later changes to the map do not reach
    /// the returned region.
    /// </summary>
    public WorkbenchSignal CreateWorkbenchSignal(int column)
    {
        // Rejects out-of-range columns, maps with fewer than two ppm points, width arrays of a
        // different length, and any spectrum row that is null or not as long as the ppm axis.
        if (column < 0 || column >= map.Ppm.Length || map.Ppm.Length < 2
            || map.WidthPpm.Length != map.Ppm.Length
            || map.Spectra.Length != map.BValuesSi.Length
            || map.Spectra.Any(row => row is null || row.Length != map.Ppm.Length))
            throw new InvalidDataException("A complete signed DOSY map-input matrix and bin metadata are required.");
        double[] b = map.BValuesSi.ToArray();
        double[] axis = map.Ppm.ToArray();
        double[] widths = map.WidthPpm.ToArray();
        double[][] spectra = map.Spectra.Select(row => row.ToArray()).ToArray();
        const int regionPoints = 64;
        int count = Math.Min(regionPoints, axis.Length);
        // Centers a window of up to 64 columns on the chosen column and shifts it to stay inside
        // the axis; with 200 columns, column 10 gives 0..63 and column 190 gives clamp(158, 0,
        // 136) = 136..199.
        int first = Math.Clamp(column - count / 2, 0, axis.Length - count);
        string inputDigest = map.InputManifestSha256 ?? "";
        // A recorded manifest counts as known only if it is exactly 64 hex digits, the text form
        // of a SHA-256 digest; anything else is reported as a legacy label.
        bool originalHashKnown = System.Text.RegularExpressions.Regex.IsMatch(inputDigest, @"\A[0-9a-fA-F]{64}\z");
        // The forward model, if any, receives this column's observed values in acquisition order,
        // one per b value.
        ForwardObservationModel? observed = map.ForwardModel?.WithObserved(spectra.Select(row => row[column]).ToArray());
        // The digest covers the complete matrix, widths, b values and grouping metadata, not just
        // the 64-column excerpt, so two regions from the same map share a digest.
        string digest = ScientificReliability.Hash(new
        {
            package = "pelbetor.dosy-map-input-region-source.v1",
            inputManifestSha256 = inputDigest,
            acquisitionHashKnown = originalHashKnown,
            b,
            ppm = axis,
            spectra,
            widths,
            sourceSpectralBinPoints = map.SourceSpectralBinPoints,
            mapInputBinPoints = map.Options.SpectralBinPoints,
            observedForwardModel = map.ForwardModel
        });
        string originalStatus = originalHashKnown ? $"recorded input-manifest SHA-256={inputDigest}"
            : $"original-file manifest=unknown; legacy source label={inputDigest}";
        string sourceStatus = map.SourceSpectralBinPoints is { } source ? $"source spectral points per input bin={source}"
            : "source spectral pregrouping=unknown (historical archive)";
        string sourceNote = "Signed DOSY map INPUT bins, NOT raw unbinned spectra or Gaussian-model output; " +
            $"acquisition order and signed amplitudes preserved; " +
            $"geometrical contiguous map columns {first}..{first + count - 1} of {axis.Length}; " +
            $"map input bins per column={map.Options.SpectralBinPoints}; {sourceStatus}; {originalStatus}; " +
            "source digest identifies exact complete map-input matrix, widths, b coordinates and recorded grouping/operator metadata only; original integrity is verified separately.";
        string signalText = "DOSY map input bin (not raw unbinned spectrum); width=" +
            widths[column].ToString("G17", CultureInfo.InvariantCulture) + " ppm; " + originalStatus;
        var region = new WorkbenchSignal(b, spectra.Select(row => row[column]).ToArray(),
            map.ReferenceFactor, map.TemperatureFactor, temperature, viscosity,
            signalText, axis[column])
        {
            ObservationModel = observed,
            SpectralRegion = new WorkbenchSpectralRegion(
                axis.Skip(first).Take(count).ToArray(),
                spectra.Select(row => row.Skip(first).Take(count).ToArray()).ToArray(),
                digest, sourceNote)
        };
        // Validation runs before the signal is returned, so an inconsistent region throws here
        // instead of reaching a caller.
        region.Validate();
        return region;
    }

    /// <summary>
    /// Resets the result, disables save and both exports, and gives each chart empty data so it
    /// draws only its pending title.
    /// </summary>
    private void ClearResult()
    {
        Result = null;
        calculatedDetails = "";
        save.IsEnabled = false; exportAttenuation.IsEnabled=false; exportDistribution.IsEnabled=false;
        details.Text=""; attenuation.Set([], [], null, "Atenuación pendiente de cálculo", "b / 10⁹ s m⁻²", false);
        distribution.Set([], [], null, "Distribución pendiente de cálculo", "D / 10⁻⁹ m²/s · log", true);
    }
    public async Task CalculateAsync()
    {
        // Returns at once if a calculation is already running or nothing is selected, so only one
        // analysis can be in flight.
        if (cancellation is not null || choice.SelectedItem is not Bin bin) return;
        ClearResult(); cancellation = new CancellationTokenSource();
        var token = cancellation.Token; choice.IsEnabled = false; save.IsEnabled = false; cancel.IsEnabled = true; progress.Visibility = Visibility.Visible;
        status.Text = "Calculando señal local y comparando la distribución, no sólo el residuo…";
        try {
            // The token goes to both the analysis and Task.Run, so an early cancel also stops the
            // task from starting.
            var result = await Task.Run(() => analysis.Calculate(map, bin.Index, token), token);
            // Checked again after the await, so a cancel that arrives as the work finishes still
            // discards the result.
            token.ThrowIfCancellationRequested();
            Result=result;
            var measure=result.DistributionContract;
            if (responseBasis is not null) {
                // Any non-null basis, including an empty one, rebuilds the distribution as an
                // integrated input response; the center scale is linear only for an independent
                // train on a linear grid, otherwise log10.
                measure = DistributionMeasure.FromIntegrated(result.CalibratedD,result.Weights,"D","1e-9 m2/s","input-response",responseBasis,result.MomentRelativeThreshold,map.Options.IsIndependentTrain && map.Options.TrainGridSpacing=="linear"?"linear":"log10");
                result.DistributionContract=measure;
            }
            string text = result.Describe(UiText.Language);
            text += $"\nComponentes totales: {result.Components + result.BoundaryComponents} ({result.Components} interiores; {result.BoundaryComponents} de borde). Rejilla {result.MeasuredD.Length} bins; termFac={result.TermFac:G4}; máximo {result.MaximumIterations} iteraciones.";
            double? meanRh = result.MeanRhAngstrom(temperature, viscosity);
            if (meanRh is { } meanValue) text += $"\nRh medio {meanValue:G6} Å · T={temperature:G6} K; η={viscosity:G6} Pa·s. Media de Rh(D), no Rh(D media).";
            if (referenceColumns[bin.Index]) text += "\nREGIÓN DE REFERENCIA: no se convierte el patrón en masa de polímero. La distribución local no sustituye el ajuste de referencia documentado ni impone el Rh esperado.";
            // The pattern requires at least two mass-axis entries, and their count must match the
            // weight count so centers pair one to one.
            if (!referenceColumns[bin.Index] && massAxis is [_, _, ..] && massAxis.Length == result.Weights.Length) {
                if (molecularTransform is not null) {
                    var mass=DistributionMeasureAdapters.TransformMapped(measure,molecularTransform,"M","Da",token,false);
                    // Exact coordinate maps must map the displayed analysis rather
                    // than merely having the same endpoint labels.
                    var transformedCenters=mass.Centers;
                    for(int j=0;j<massAxis.Length;j++) {
                        double? expected=transformedCenters[j];
                        // Finite mass entries need a positive transformed center within a relative
                        // 1e-9; for example, 10000 against 10000.001 differs by 1e-7 and throws.
                        // Non-finite entries need a null center.
                        if((double.IsFinite(massAxis[j]) && (expected is not >0 || Math.Abs(expected.Value/massAxis[j]-1)>1e-9))
                           || (!double.IsFinite(massAxis[j]) && expected is not null))
                            throw new InvalidDataException("Molecular contract does not match the selected calibrated mass axis.");
                    }
                    result.MolecularDistributionContract=mass; text += "\n" + mass.Describe(UiText.Language);
                } else text += "\n" + (UiText.Language=="es"?"Archivo/vista sin límites moleculares transformados documentados. No se publican Mn/Mw ni se inventa un Jacobiano.":"Archive/view without documented transformed molecular limits. Mn/Mw are not published and no Jacobian is invented.");
            }
            // A last check before any text or chart is published, since the molecular transform
            // may take time.
            token.ThrowIfCancellationRequested();
            calculatedDetails = text;
            // Shows the new text with any applied-review summary; the guard in
            // RefreshAppliedReviews lets this through because calculatedDetails is now set.
            RefreshAppliedReviews();
            status.Text = result.Comparison.RequiresReview
                ? "Revisar discrepancia / convergencia. No se sustituyen resultados ni se fuerzan componentes."
                : "Cálculo completado. Revisión local disponible; no confirma especies.";
            attenuation.Set(result.BSi.Select(b => b * 1e-9).ToArray(), result.Observed, result.Prediction, "Atenuación: medida y TRAIn", "b / 10⁹ s m⁻²", false);
            // Preserve the saved/selected global density for comparison.
            double[] otherGlobal = map.Weights.Skip(bin.Index*map.MeasuredD.Length).Take(map.MeasuredD.Length).ToArray(); double norm=result.Weights.Sum(), otherNorm=otherGlobal.Sum();
            // The global overlay is omitted when its slice sums to zero or less, since it cannot
            // be normalized.
            distribution.Set(result.CalibratedD, result.Weights.Select(w=>w/norm).ToArray(), otherNorm>0 ? otherGlobal.Select(w=>w/otherNorm).ToArray() : null, "Distribución: TRAIn local y mapa original", "D / 10⁻⁹ m²/s · log", true);
            save.IsEnabled=true; exportAttenuation.IsEnabled=true; exportDistribution.IsEnabled=true;
        } catch (OperationCanceledException) { Result=null; save.IsEnabled=false; status.Text="Cancelado. No se han guardado cambios."; }
        catch (Exception error) { status.Text = "No se ha completado el cálculo: " + error.Message; Result=null; }
        finally { cancellation.Dispose(); cancellation=null; choice.IsEnabled=true; cancel.IsEnabled=false; progress.Visibility=Visibility.Collapsed; }
    }
    /// <summary>
    /// Can be called again from outside when reviews change; it rebuilds details from the stored
    /// text and a fresh summary.
    /// </summary>
    public void RefreshAppliedReviews() {
        // Do not expose annotations for a different calculation that is still
        // changing underneath the UI.
        if (Result is not {} result || cancellation is not null && calculatedDetails.Length == 0) return;
        string summary=appliedReviewSummary?.Invoke(result.Column) ?? "";
        details.Text=calculatedDetails + (summary.Length>0 ? "\n\n"+summary : "");
    }
    private async Task SaveAsync()
    {
        if (Result is null) return;
        // The suggested name combines the ppm to four decimals with the local time to the second.
        var dialog = new SaveFileDialog { Filter = UiText.T("Revisión local JSON") + "|*.json", FileName = $"local_train_{Result.Ppm.ToString("F4", CultureInfo.InvariantCulture)}_{DateTime.Now:yyyyMMdd_HHmmss}.json" };
        if (dialog.ShowDialog(this) != true) return;
        try {
            // Copies the histories at save time; the application records are copied with `with`,
            // so later edits to the originals do not change what is validated and written.
            var reviews=reviewHistory?.Invoke().Select(r=>r.Snapshot()).ToArray() ?? [];
            var applications=applicationHistory?.Invoke().Select(a=>a with{}).ToArray() ?? [];
            // An inconsistent history throws before any file is written, and the catch below shows
            // the message.
            ScientificReviewApplications.Validate(applications,reviews);
            await TraceabilityService.WriteJsonAndHashAsync(dialog.FileName, new {
                result=Result,
                temperatureK=temperature,
                viscosity=viscosity,
                referenceRegion=referenceColumns[Result.Column],
                evaluationBoundaries=referenceColumns[Result.Column]?null:massAxis,
                acquisitionFingerprint=acquisitionFingerprint,
                originalFileContentHash=originalContentHash,
                scientificReviewHistory=reviews,
                scientificReviewApplications=applications,
                appliedIndependentReviews=appliedReviewSummary?.Invoke(Result.Column),
                exchange="Independent local bin review with separately recorded supplements; does not overwrite original map, global projection, species assignments or final results."});
            status.Text = "Revisión local y SHA-256 guardados. El mapa y sus resultados anteriores permanecen intactos.";
        } catch (Exception error) { status.Text = "No se pudo guardar: " + error.Message; }
    }
    private void ExportChart(SignalChart chart, string kind)
    {
        // Export waits until no calculation is running, so a chart that is being replaced cannot
        // be saved.
        if (Result is null || cancellation is not null) return;
        PngExportDialog.SavePlot(this, chart, $"{kind}_local_{Result.Ppm.ToString("F4", CultureInfo.InvariantCulture)}ppm.png",
            (path, options) => chart.ExportPng(path, options, true));
    }
    /// <summary>
    /// ToString returns the label so the combo box shows it, while Index selects the map column.
    /// </summary>
    private sealed record Bin(int Index, string Label) { public override string ToString() => Label; }

    /// <summary>Lightweight plot with explicit UI-text translation.</summary>
    private sealed partial class SignalChart : FrameworkElement
    {
        /// <summary>
        /// x holds the horizontal coordinates, a the first series and b the optional overlay drawn
        /// dashed.
        /// </summary>
        private double[] x = [], a = [];
        private double[]? b;
        private bool log;
        private string title = "";
        private string xlabel = "";
        /// <summary>
        /// Registered with AffectsRender so a theme brush change triggers a redraw; the defaults
        /// apply when no resource is found.
        /// </summary>
        private static readonly DependencyProperty InkProperty = DependencyProperty.Register("Ink", typeof(Brush), typeof(SignalChart), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush, FrameworkPropertyMetadataOptions.AffectsRender));
        private static readonly DependencyProperty BlueProperty = DependencyProperty.Register("Blue", typeof(Brush), typeof(SignalChart), new FrameworkPropertyMetadata(Brushes.RoyalBlue, FrameworkPropertyMetadataOptions.AffectsRender));
        private static readonly DependencyProperty OrangeProperty = DependencyProperty.Register("Orange", typeof(Brush), typeof(SignalChart), new FrameworkPropertyMetadata(Brushes.DarkOrange, FrameworkPropertyMetadataOptions.AffectsRender));

        public SignalChart()
        {
            // Resource references track the named theme brushes dynamically rather than copying
            // them once.
            SetResourceReference(InkProperty, "InkBrush");
            SetResourceReference(BlueProperty, "SeriesBlueBrush");
            SetResourceReference(OrangeProperty, "SeriesOrangeBrush");
        }

        /// <summary>
        /// Stores the arrays by reference and only requests a redraw; callers should not modify
        /// them afterwards.
        /// </summary>
        public void Set(double[] axis, double[] first, double[]? second, string heading, string label, bool logAxis)
        {
            x = axis; a = first; b = second; title = heading; xlabel = label; log = logAxis; InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var ink=(Brush)GetValue(InkProperty);
            dc.DrawRectangle(TryFindResource("CanvasBrush") as Brush ?? SystemColors.WindowBrush, null, new Rect(0,0,ActualWidth,ActualHeight));
            var blue = (Brush)GetValue(BlueProperty); var orange = (Brush)GetValue(OrangeProperty);
            void drawText(string s, double xx, double yy) => dc.DrawText(new FormattedText(UiText.TranslateDisplay(s),UiText.Culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,ink,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(xx,yy));
            // With fewer than two points only the title is drawn, which is how the pending state
            // from ClearResult appears.
            drawText(title,12,10); if (x.Length < 2) return;
            // Log charts plot log10 of x, so the distribution's D axis is spaced by decades.
            double[] xx = x.Select(v => log ? Math.Log10(v) : v).ToArray();
            // The y range always includes zero and covers both series, so curves share one scale
            // and start from a visible baseline.
            double low = xx.Min(), high = xx.Max(),
                min = Math.Min(0, a.Concat(b ?? []).Min()), max = a.Concat(b ?? []).Max();
            // A flat x or y range would divide by zero in the mapping below, so nothing further is
            // drawn.
            if (high <= low || max <= min) return;
            // Fixed margins leave room for the labels; width and height never drop below 10 pixels
            // on a small window.
            var area = new Rect(48,40,Math.Max(10,ActualWidth-64),Math.Max(10,ActualHeight-88));
            dc.DrawRectangle(null,new Pen(ink,.6),area);
            void line(double[] y, Brush color, bool dashed = false) {
                var g = new StreamGeometry();
                using (var c=g.Open()) { bool first=true;
                // Points are joined in order of plotted x, so unsorted input still draws one
                // left-to-right line.
                foreach(int i in Enumerable.Range(0,x.Length).OrderBy(i=>xx[i])) {
                    var p=new Point(area.Left+(xx[i]-low)/(high-low)*area.Width,area.Bottom-(y[i]-min)/(max-min)*area.Height);
                    if(first){c.BeginFigure(p,false,false);first=false;}else c.LineTo(p,true,false);
                }
                }
                dc.DrawGeometry(null,new Pen(color,1.5){DashStyle=dashed? DashStyles.Dash: DashStyles.Solid},g);
            }
            line(a,blue); if(b is not null) line(b,orange,true);
            // Only the linear attenuation chart marks each measured point with a dot; the
            // distribution shows continuous curves.
            if(!log) for(int i=0;i<x.Length;i++) dc.DrawEllipse(blue,null,new Point(area.Left+(xx[i]-low)/(high-low)*area.Width,area.Bottom-(a[i]-min)/(max-min)*area.Height),2.2,2.2);
            drawText(log?"Continua: TRAIn local · discontinua: mapa":"Puntos: medida · discontinua: TRAIn",12,26);
            // Axis end labels show the untransformed x extremes, so a log chart still prints D
            // values rather than their logarithms.
            drawText(x.Min().ToString("G3"),area.Left,area.Bottom+4); drawText(x.Max().ToString("G3"),area.Right-34,area.Bottom+4);
            drawText(xlabel,area.Left+35,area.Bottom+22);
            drawText(max.ToString("G3"),2,area.Top);
        }
    }
}
