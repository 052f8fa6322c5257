/*
 * Fills a read-only results view from a saved flow audit, redraws plots as the user picks a
 * signal, ramp and model, and loads or imports review files. LoadReviewAsync parses a review,
 * verifies its files on a worker thread, checks whether its configuration key still matches the
 * current inputs, then hands the audit to ShowAudit. ShowAudit fills the summary and the signal
 * list. SignalChanged fills the verdict, the grids and the ramp and model lists for the chosen
 * signal, then calls UpdatePlots. These steps share the window fields _audit, _encoding, _folder,
 * _report and _closed.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeTor.App.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

/// <summary>Read-only results and reproducibility controls for the separate flow workflow.</summary>
public partial class ConvectionWindow : Window
{
  /// <summary>
  /// Resets the guide flag and any revision or control state, then stores the audit's request
  /// values before anything is displayed.
  /// </summary>
  public void ShowAudit(FlowAudit audit)
  {
    _guidePhysicalReview = false;
    ClearRevision();
    InvalidateControl();
    _audit = audit;
    _controls = audit.Study.Request.Controls;
    _encoding = audit.Study.Request.Encoding;
    WidthBox.Text = audit.Study.Request.HalfWidthPpm.ToString("G", CultureInfo.InvariantCulture);
    EncodingText.Text = _encoding?.Source ?? L("Sin primeros momentos revisados: diagnóstico solamente.",
      "No reviewed first moments: diagnosis only.");
    // Builds one overview row per diagnosis. The ppm value shows up to four decimals in
    // UiText.Culture, so 3.14159 appears as 3.1416, with the culture's decimal separator.
    OverviewGrid.ItemsSource = audit.Diagnoses.Select(d =>
    {
      var c = FlowConclusion.From(d);
      return new OverviewRow(d, c.Signal, c.Ppm.ToString("0.####", UiText.Culture),
        c.Title(UiText.Language), c.Impact(UiText.Language));
    }).ToArray();
    OverviewTitle.Text = FlowConclusion.Overview(audit.Diagnoses.Select(FlowConclusion.From), UiText.Language);
    SignalBox.ItemsSource = audit.Diagnoses;
    // Preselects the first non-reference signal and falls back to the first diagnosis. If there
    // are no diagnoses, the selection is null.
    SignalBox.SelectedItem = audit.Diagnoses.FirstOrDefault(d => !d.Input.IsReference)
      ?? audit.Diagnoses.FirstOrDefault();
    StatusText.Text = L("Diagnóstico cargado · originales intactos · ", "Diagnosis loaded · originals unchanged · ") + audit.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture);
    // Any schema other than the v6 string is flagged as historical, so the user is told to analyze
    // again.
    if (audit.Schema != "resinatonce.flow.v6")
      StatusText.Text += L(" · Histórico: vuelva a analizar para actualizar ruido y comparación de modelos.",
        " · Historical: analyze again to update noise and model comparison.");
    SourcesText.Text = string.Join("\n", audit.Warnings) + "\n\n"
      + string.Join("\n\n", ConvectionGuidance.Documents(UiText.Language).Select(d =>
        d.Title + "\n" + d.Text + "\n" + d.Source));
  }

  private void SignalChanged(object sender, SelectionChangedEventArgs e)
  {
    if (SignalBox.SelectedItem is not FlowDiagnosis d) return;
    ControlScope();
    ShowComplex(d);
    // The revision is cleared only when a revision folder is set.
    if (_revisionFolder != null) ClearRevision();
    var conclusion = FlowConclusion.From(d);
    VerdictTitle.Text = conclusion.Title(UiText.Language);
    EvidenceText.Text = conclusion.Evidence(UiText.Language);
    RecommendationText.Text = conclusion.Recommendation(UiText.Language);
    DetectionLimits.Text = conclusion.Limitations(UiText.Language);
    // A null Detection counts as not clear, so the card uses the amber colours rather than the
    // green ones.
    var clear = conclusion.Detection?.NoCorrectionIndicated == true;
    VerdictCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
      clear ? "#EDF9F4" : "#FFF7E8"));
    VerdictCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
      clear ? "#A5D6BE" : "#E5C792"));
    VerdictTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
      clear ? "#206B50" : "#824B09"));
    // The section format forces an explicit sign, so 2.34 shows as "+2.3 %". NaN and infinite
    // changes show a dash instead.
    TrendValue.Text = double.IsFinite(conclusion.PercentChange)
      ? conclusion.PercentChange.ToString("+0.0;-0.0;0.0", UiText.Culture) + " %" : "—";
    CommonDValue.Text = conclusion.CommonDStatus(UiText.Language);
    // Three cases: no correction indicated; D conditionally estimable, shown with its unit and a
    // model caveat; otherwise a warning not to extrapolate.
    CommonDNote.Text = clear
      ? L("No se requiere corregir D por flujo; esto no valida la masa.",
        "Flow correction of D is not indicated; this does not validate mass.")
      : d.DState == "conditionally_estimable"
        ? "10⁻⁹ m²/s · " + L("condicional al modelo", "conditional on model")
        : L("No extrapolar a una masa corregida", "Do not extrapolate to a corrected mass");
    MassImpact.Text = conclusion.Impact(UiText.Language);
    SignalRole.Text = L(d.Input.IsReference ? "Referencia interna" : "Señal de muestra", d.Input.IsReference
      ? "Internal standard" : "Sample signal");
    DecisionText.Text = FlowLabels.Decision(d, UiText.Language);
    RampsGrid.ItemsSource = d.Ramps;
    // IsComparable marks each model that appears in the set FlowConclusion chooses for display.
    // All models are still listed.
    var comparable = FlowConclusion.ModelsForDisplay(d);
    ModelsGrid.ItemsSource = d.Models.Select(m => new {
      m.Model, IsComparable = comparable.Contains(m), m.D, m.Rmse, m.ComplexRmse,
      m.ResidualCorrelation, m.Converged, m.AtBoundary, m.LeaveOutSpread,
      m.ExtractionSensitivity, m.PhaseSensitivity, m.CalibrationSensitivity
    }).ToArray();
    // Flattens every model's leave-out results into one row per model and ramp pair.
    LeaveGrid.ItemsSource = d.Models.SelectMany(m => m.LeaveOut.Select(l =>
      new { Model = m.Model, l.Ramp, l.D, l.HeldRmse })).ToArray();
    // Real, magnitude and processed D are plotted against each ramp's DeltaMs, with the processed
    // series drawn as a grey overlay.
    TrendPlot.XValues = d.Ramps.Select(r => r.DeltaMs).ToArray();
    TrendPlot.YValues = d.Ramps.Select(r => r.DReal).ToArray();
    TrendPlot.SecondaryYValues = d.Ramps.Select(r => r.DMagnitude).ToArray();
    TrendPlot.OverlaySeries = [new PlotCurve(TrendPlot.XValues, d.Ramps.Select(r => r.DProcessed).ToArray(),
      Brushes.Gray, true)];
    // When a no-flow fit exists, the text appends its protocol, λ, both RMSE values and one line
    // of λ and held-out RMSE per ramp.
    NullComparisonText.Text = conclusion.Evidence(UiText.Language) + "\n\n"
      + (d.NoFlow is { } nf ? L("Distribución común no negativa. Selección λ por validación interna de rampas, sin consultar la rampa exterior retirada. Pesos de señal, no distribución molecular aprobada. ",
          "Common nonnegative distribution. Lambda selected by inner ramp validation without using the outer held-out ramp. Signal weights, not an approved molecular distribution. ")
        + "\n" + nf.Protocol
        + "\nλ=" + nf.Fit.Lambda.ToString("G5", UiText.Culture)
        + "; RMSE=" + nf.Fit.Rmse.ToString("G5", UiText.Culture)
        + "; RMSE 128 bins=" + nf.GridRmse.ToString("G5", UiText.Culture) + "\n"
        + string.Join("\n", nf.LeaveOut.Select(f => f.Ramp + ": λ=" + f.Lambda.ToString("G5", UiText.Culture)
          + "; RMSE=" + f.HeldRmse.ToString("G5", UiText.Culture)))
        : L("Comparación de distribución no disponible en esta revisión; vuelva a analizar.",
          "Distribution comparison unavailable in this review; analyze again.")) + "\n\n"
      + conclusion.Limitations(UiText.Language);
    RampBox.ItemsSource = d.Input.Ramps;
    RampBox.SelectedIndex = 0;
    // The common-distribution entry has a null Fit and IsNull set, and it is added only when a
    // no-flow fit exists.
    var choices = d.Models.Select(m => new ModelChoice(m, FlowLabels.Model(m.Model, UiText.Language))).ToList();
    if (d.NoFlow != null)
      choices.Add(new ModelChoice(null, FlowLabels.Model("common_distribution", UiText.Language), true));
    ModelBox.ItemsSource = choices;
    // If no correction is indicated and the null model is the common distribution, that entry is
    // selected. Otherwise a clear result selects diffusion_only and an unclear one selects the
    // preferred model. With no match, the selection is null.
    ModelBox.SelectedItem = clear && d.Detection?.NullModel == "common_distribution"
      ? choices.FirstOrDefault(m => m.IsNull)
      : choices.FirstOrDefault(m => m.Fit?.Model == (clear ? "diffusion_only" : d.PreferredModel));
    // Reapplies the busy state, which depends on a running cancellation source, before redrawing.
    Busy(_cancel != null); UpdatePlots();
  }
  private void PlotChanged(object sender, SelectionChangedEventArgs e) => UpdatePlots();
  private void Columns(object sender, DataGridAutoGeneratingColumnEventArgs e)
  {
    // Maps generated column names to bilingual headers. Any property not listed keeps its own name
    // as the header.
    e.Column.Header = e.PropertyName switch
    {
      "ShapeRmse" => L("RMSE forma (escala reajustada)", "Shape RMSE (refitted scale)"),
      "AbsoluteRmse" => L("RMSE absoluto (control independiente)", "Absolute RMSE (independent control)"),
      "BaselineScale" => L("Escala de línea base (no σ)", "Baseline scale (not σ)"),
      "NoiseVerified" => L("Controles de ruido superados", "Noise checks passed"),
      "Comparable" => L("Comparable (ajuste + predicción)", "Comparable (fit + prediction)"),
      "Ramp" => L("Rampa", "Ramp"),
      "DeltaMs" => "d20 (ms)",
      "DReal" => "D real (10⁻⁹ m²/s)",
      "DMagnitude" => "D |I| (10⁻⁹ m²/s)",
      "DProcessed" => "D 1r (10⁻⁹ m²/s)",
      "R2Real" => "R² real",
      "NegativeEchoes" => L("Ecos < −3 ruido", "Echoes < −3 noise"),
      "PhaseRangeDegrees" => L("Rango fase (°)", "Phase range (°)"),
      "MinimumReal" => "Min Re(I)",
      "Noise" => L("Ruido / escala", "Noise / scale"),
      "D_conditional" or "D" => "D (10⁻⁹ m²/s)",
      "Model" => L("Modelo", "Model"),
      "Rmse" => "RMSE", "ComplexRmse" => L("Máx. RMSE complejo", "Max complex RMSE"),
      "ResidualCorrelation" => L("Máx. |correlación residuos|", "Max |residual correlation|"),
      "Converged" => L("Convergente", "Converged"),
      "AtBoundary" => L("Límite paramétrico", "Parameter boundary"),
      "LeaveOutSpread" => L("Rango D / media (retirada)", "D range / mean (held out)"),
      "ExtractionSensitivity" => L("Sensibilidad extracción", "Extraction sensitivity"),
      "PhaseSensitivity" => L("Sensibilidad fase", "Phase sensitivity"),
      "CalibrationSensitivity" => L("Sensibilidad b ±5%", "b ±5% sensitivity"),
      "HeldRmse" => L("RMSE bloque retirado", "Held-out block RMSE"),
      _ => e.PropertyName };
    // Every double column is rebound to show five significant digits in the UI culture.
    if (e.PropertyType == typeof(double) && e.Column is DataGridTextColumn text)
      text.Binding = new System.Windows.Data.Binding(e.PropertyName)
      { StringFormat = "G5", ConverterCulture = UiText.Culture };
  }

  private void UpdatePlots()
  {
    // Drawing needs both a ramp and a signal. Without either one, the plots are left as they are.
    if (RampBox.SelectedItem is not FlowRamp r || SignalBox.SelectedItem is not FlowDiagnosis d) return;
    var choice = ModelBox.SelectedItem as ModelChoice;
    var fit = choice?.Fit;
    // The ramp's position in the signal's input ramps indexes the prediction arrays. A ramp that
    // does not belong to this signal stops the redraw.
    var index = Array.IndexOf(d.Input.Ramps, r);
    if (index < 0) return;
    // The prediction comes from the no-flow fit or from the selected model. It is null when no
    // model is selected.
    var prediction = choice?.IsNull == true ? d.NoFlow?.Fit.Prediction[index] : fit?.Prediction[index];
    RefreshReadiness();
    RefreshFigures();
    // The x axis is the square root of each b over the ramp's largest b. For b values 0.5 and 2,
    // the axis is 0.5 and 1.
    var axis = r.BScaled.Select(b => Math.Sqrt(b / r.BScaled.Max())).ToArray();
    EchoPlot.XValues = axis;
    EchoPlot.YValues = r.Real;
    EchoPlot.SecondaryYValues = prediction ?? [];
    // Magnitude is always overlaid, and the imaginary channel is added only when the ramp has one.
    EchoPlot.OverlaySeries = [new PlotCurve(axis, r.Magnitude, Brushes.MediumPurple, true),
      .. (r.Imaginary is { } imaginary ? new[] { new PlotCurve(axis, imaginary, Brushes.Gray, true) } : [])];
    ResidualPlot.XValues = axis;
    // Residuals are real minus predicted, and Zip stops at the shorter series. With no prediction,
    // the residual plot is empty.
    ResidualPlot.YValues = prediction == null ? [] : r.Real.Zip(prediction, (a, b) => a - b).ToArray();
    // Two flat lines at plus and minus three times the ramp noise frame the residuals.
    ResidualPlot.OverlaySeries = [new PlotCurve(axis, Enumerable.Repeat(3 * r.Noise, axis.Length).ToArray(),
      Brushes.Gray, true), new PlotCurve(axis, Enumerable.Repeat(-3 * r.Noise, axis.Length).ToArray(),
      Brushes.Gray, true)];
    ResidualPlot.ToolTip = L(
      "Bandas ±3σ estimadas, no IC. Línea base separada. ",
      "Estimated ±3σ bands, not CIs. Baseline treated separately. ") + r.NoiseReview;
    PhaseCaption.Text = r.NoiseVerified ? L("4 · Fase medida (sólo S/R > 5)", "4 · Measured phase (SNR > 5 only)")
      : L("4 · Fase · filtro S/R provisional; revisar ruido", "4 · Phase · provisional SNR filter; review noise");
    PhasePlot.XValues = axis;
    // Phase is drawn only where |I| exceeds five times the noise, and other points become NaN.
    // With a=3, b=4 and noise 0.5, |I| is 5, which is above 2.5, so the phase is about 53.13°.
    PhasePlot.YValues = r.Imaginary == null ? [] : r.Real.Zip(r.Imaginary,
      (a, b) => Math.Sqrt(a * a + b * b) > 5 * r.Noise
        ? Math.Atan2(b, a) * 180 / Math.PI : double.NaN).ToArray();
  }
  private void Cancel_Click(object sender, RoutedEventArgs e) { _cancel?.Cancel(); }
  /// <summary>
  /// A secondary advisor, when found for this window, explains the results. Otherwise the
  /// AskBeatrix event is raised.
  /// </summary>
  private void Beatrix_Click(object sender, RoutedEventArgs e)
  {
    var advisor = SecondaryAdvisor.For(this);
    if (advisor != null) advisor.Explain();
    else AskBeatrix?.Invoke();
  }
  private void SourceNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
  {
    // Only https links to doi.org are opened. Other links are ignored and left unhandled.
    if (e.Uri.Scheme != Uri.UriSchemeHttps || e.Uri.Host != "doi.org") return;
    try
    {
      // A failure to start the browser is reported in the status line rather than thrown.
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      e.Handled = true;
    }
    catch (Exception ex) { StatusText.Text = ex.Message; }
  }
  private void Folder_Click(object sender, RoutedEventArgs e)
  {
    // Opens the review folder through the shell. Nothing happens until a review has set _folder.
    if (_folder != null) Process.Start(new ProcessStartInfo(_folder) { UseShellExecute = true });
  }

  /// <summary>
  /// Loads a review JSON, verifies it, displays it and, when it still matches the current inputs,
  /// allows it to be applied. Exceptions propagate to the caller.
  /// </summary>
  public async Task LoadReviewAsync(string path)
  {
    // Returns at once if the window has already closed.
    if (_closed) return;
    try
    {
      using (WindowActivity.Begin(this, "Cargando y verificando la revisión",
        "Loading and verifying review"))
      {
        var json = await File.ReadAllTextAsync(path);
        using var saved = JsonDocument.Parse(json);
        // A root "audit" property marks a conditional revision wrapper. Otherwise the whole
        // document is the audit.
        var conditional = saved.RootElement.TryGetProperty("audit", out var nested);
        var audit = JsonSerializer.Deserialize<FlowAudit>(
          (conditional ? nested : saved.RootElement).GetRawText(),
          NativeAnalysisService.StateOptions) ?? throw new InvalidDataException("Empty flow review.");
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Verification runs off the UI thread, and the revision folder is checked only for
        // conditional reviews.
        await Task.Run(() =>
        {
          if (conditional) ConvectionInversionService.VerifyRevision(directory);
          ConvectionDataService.VerifyFiles(audit.Study.Files);
        });
        // The window may have closed during the awaits, so it is checked again before touching the
        // UI.
        if (_closed) return;
        // The review is current only when the key computed from the present inputs, with the saved
        // controls, equals the stored configuration key.
        var current = ConvectionDataService.Key(CurrentInput(audit.Study.Request.HalfWidthPpm,
          audit.Study.Request.Encoding) with { Controls = audit.Study.Request.Controls })
          == audit.Study.ConfigurationKey;
        // The DiagnosticReady handler is awaited only for current reviews and runs before the
        // audit is shown.
        if (current && DiagnosticReady != null) await DiagnosticReady(audit, directory);
        if (_closed) return;
        ShowAudit(audit);
        _folder = directory;
        FolderButton.IsEnabled = true;
        if (conditional)
        {
          // Takes the first matching report file, or null if the folder has none.
          _report = Directory.GetFiles(directory, "Conditional_flow_*.docx").FirstOrDefault();
          ShowRevision(ResultLoader.Load(directory));
          // Applying is enabled only for a current review with a UseRevision handler attached.
          ApplyResultButton.IsEnabled = current && UseRevision != null;
        }
        if (!current)
        {
          RefreshReadiness();
          StatusText.Text = L("Revisión histórica: no coincide con la selección actual. Sólo consulta; no puede activarse.",
            "Historical review: does not match current selections. Read-only; cannot be activated.");
        }
      }
    }
    finally
    {
      // Runs even after an exception, so readiness and workflow state are refreshed unless the
      // window has closed.
      if (!_closed)
      {
        RefreshReadiness();
        RefreshWorkflow();
      }
    }
  }
  private async void OpenReview_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new OpenFileDialog { Filter = "Flow reviews (*.json)|*.json", FileName = "convection_audit.json" };
    if (dialog.ShowDialog(this) != true) return;
    // Load errors go to the guide when guided mode is on, otherwise to the status line.
    try { await LoadReviewAsync(dialog.FileName); }
    catch (Exception ex)
    {
      if (IsGuided) ShowGuideError(ex.Message);
      else StatusText.Text = ex.Message;
    }
  }
  private void Encoding_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      var dialog = new OpenFileDialog { Filter = "Reviewed encoding (*.json)|*.json" };
      if (dialog.ShowDialog(this) != true) return;
      // Importing an encoding discards the loaded audit and revision and disables inversion, so a
      // new diagnosis is required before inverting.
      _encoding = JsonSerializer.Deserialize<FlowEncodingReview>(
        File.ReadAllText(dialog.FileName), JsonDefaults.Options) ?? throw new InvalidDataException("Empty encoding");
      _audit = null; ClearRevision(); InvertButton.IsEnabled = false;
      SignalBox.ItemsSource = null;
      EncodingText.Text = _encoding.Source;
      StatusText.Text = L("Codificación importada; vuelva a diagnosticar antes de invertir.",
        "Encoding imported; diagnose again before inversion.");
    }
    catch (Exception ex) { StatusText.Text = ex.Message; }
  }
}
