/*
 * Shows a bilingual quality view that holds either a scope of saved results not yet audited or a
 * loaded audit JSON document. When the window loads, it inspects SourceFolders off the UI thread
 * and shows that scope. Run_Click runs either the basic saved-evidence audit or the extended
 * QualityAuditService run, then loads the produced file through LoadAuditAsync, which sets _audit
 * and _path and calls Refresh to rebuild text, grids and plots from the JSON. While a run is
 * active, _cancel is non-null; that blocks a second run, holds back window closing and marks the
 * advisor snapshot busy.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

/// <summary>Displays and runs bounded deterministic rheology-quality audits.</summary>
public partial class QualityAuditWindow : Window
{
  /// <summary>
  /// Parsed audit document. While it is null, Refresh shows the inspected scope instead of audit
  /// results.
  /// </summary>
  private JsonElement? _audit;
  /// <summary>
  /// Full path of the loaded audit file, set together with _audit. Its directory is searched for
  /// ramp images and is opened by Folder_Click.
  /// </summary>
  private string? _path;
  /// <summary>
  /// Non-null only while Run_Click is running, so it serves as the window's busy flag as well as
  /// the cancellation source.
  /// </summary>
  private CancellationTokenSource? _cancel;
  /// <summary>
  /// Set once the window has closed, so pending async continuations drop their results instead of
  /// writing to controls.
  /// </summary>
  private bool _closed;

  /// <summary>Current RAMP/SIG pairs lacking saved RheoScale results.</summary>
  public string[] SourceFolders { get; set; } = [];

  /// <summary>Validated MATLAB executable, or empty when unavailable.</summary>
  public string MatlabExecutable { get; set; } = "";

  /// <summary>ScientificCore root for reinversion audits, or empty when unavailable.</summary>
  public string ScientificCoreRoot { get; set; } = "";

  /// <summary>Configured output tree.</summary>
  public string OutputRoot { get; set; } = "";

  /// <summary>Active project comparisons supplied by the owner.</summary>
  public Func<QualitySelection[]>? CurrentSelections { get; set; }
  /// <summary>
  /// Plot entries in the same order as PlotSelector's items, so PlotChanged can map a selected
  /// index straight to its data.
  /// </summary>
  private JsonElement[] _plots = [];
  /// <summary>
  /// Last inspected scope, kept so a language change can redraw it without inspecting the folders
  /// again.
  /// </summary>
  private QualityScope[] _scope = [];

  public QualityAuditWindow()
  {
    InitializeComponent();
    // _audit is still null here, so this shows the empty scope; the real scope arrives when Loaded
    // runs RefreshScopeAsync.
    Refresh();
    UiText.LanguageChanged += LanguageChanged;
    SecondaryAdvisor.Register(this, BeatrixContext);
    Loaded += async (_, _) => await RefreshScopeAsync();
    // Cancels any running audit and unsubscribes, so language changes stop calling Refresh on a
    // closed window.
    Closed += (_, _) =>
    {
      _closed = true;
      _cancel?.Cancel();
      UiText.LanguageChanged -= LanguageChanged;
    };
    // While a run is active, closing is refused and cancellation is requested. The user closes
    // again after Run_Click's finally block clears _cancel.
    Closing += (_, e) =>
    {
      if (_cancel is { } cancel)
      {
        cancel.Cancel();
        e.Cancel = true;
        StatusText.Text = Pick("Cancelando auditoría; espere…", "Cancelling audit; please wait…");
      }
    };
  }

  private void LanguageChanged(object? sender, EventArgs e) => Refresh();
  /// <summary>
  /// Spanish is chosen only when the language is exactly "es"; any other language gets the English
  /// text.
  /// </summary>
  private static string Pick(string es, string en) => UiText.Language == "es" ? es : en;

  /// <summary>Load and display an already produced audit.</summary>
  public void LoadAudit(string path)
  {
    // If verification throws, the exception reaches the caller before any field changes, so the
    // previously shown audit stays.
    var audit = QualityAuditService.LoadVerified(path);
    _audit = audit;
    _path = Path.GetFullPath(path);
    ErrorText.Visibility = Visibility.Collapsed;
    Refresh();
  }

  /// <summary>Load and verify an audit without blocking the window.</summary>
  public async Task LoadAuditAsync(string path)
  {
    using var activity = WindowActivity.Begin(
      this,
      "Cargando y verificando auditoría",
      "Loading and verifying audit");
    // Verification runs on a worker thread. If it throws, state is unchanged and the caller's
    // catch reports the error.
    var audit = await Task.Run(() => QualityAuditService.LoadVerified(path));
    // A window closed during verification discards the result.
    if (_closed) return;
    _audit = audit;
    _path = Path.GetFullPath(path);
    ErrorText.Visibility = Visibility.Collapsed;
    Refresh();
  }

  private async Task RefreshScopeAsync()
  {
    // Once an audit is loaded, the scope is not inspected again; the audit is simply redrawn.
    if (_audit is not null)
    {
      Refresh();
      return;
    }
    using var activity = WindowActivity.Begin(
      this,
      "Revisando resultados disponibles",
      "Checking available results");
    try
    {
      // The folders and current selections are captured on the UI thread before the work moves to
      // a worker thread.
      var folders = SourceFolders.ToArray();
      var current = CurrentSelections?.Invoke();
      var scope = await Task.Run(() => SavedQualityAudit.Inspect(folders, current));
      // An audit loaded while inspection was running takes precedence, and the inspected scope is
      // discarded.
      if (!_closed && _audit is null) ShowScope(scope);
    }
    catch (Exception error)
    {
      if (!_closed) ShowError(error.Message);
    }
  }

  private void Refresh()
  {
    // Default summary text, which the scope or audit branches below replace.
    SummaryText.Text = Pick(
      "Sin auditoría cargada. Revise primero el alcance de los resultados.",
      "No audit loaded. Review the result scope first.");
    if (_audit is not { } audit)
    {
      ShowScope();
      return;
    }
    // An auditKind of "saved-evidence-v1" switches to the signals table and a summary with no
    // reinversion or LOO. A missing auditKind is treated as an extended audit.
    var savedEvidence = audit.TryGetProperty("auditKind", out var kind) &&
      kind.GetString() == "saved-evidence-v1";
    var ramps = QualityAuditService.Items(audit.GetProperty("ramps")).ToArray();
    var warningItems = QualityAuditService.Items(audit.GetProperty("warnings")).ToArray();
    SummaryText.Text = Pick(
      $"{ramps.Length} rampas · {warningItems.Length} avisos · revisión científica pendiente",
      $"{ramps.Length} ramps · {warningItems.Length} warnings · scientific review pending");
    if (savedEvidence)
      SummaryText.Text += Pick(
        " · comprobación de resultados guardados (sin reinversión ni LOO)",
        " · saved-result checks (no reinversion or LOO)");
    // Each warning is shown as "R<ramp> · <code>" followed by the message in the current language.
    // A warning without these properties throws.
    FindingsText.Text = string.Join(
      "\n\n",
      warningItems.Select(w =>
        $"R{w.GetProperty("ramp")} · {w.GetProperty("code")}\n" +
        w.GetProperty(UiText.Language == "es" ? "messageEs" : "messageEn").GetString()));
    if (warningItems.Length == 0)
      FindingsText.Text = Pick(
        "No se han detectado inconsistencias en las comprobaciones ejecutadas. Esto no verifica identidad química ni valida masas absolutas.",
        "No inconsistencies detected in the checks performed. This does not verify chemical identity or validate absolute molecular masses.");
    RampsGrid.ItemsSource = Table(audit.GetProperty("summaries"), [
      ("Sample", "Muestra", "Sample"),
      ("Ramp", "Rampa", "Ramp"),
      ("DeltaMs", "d20 (ms)", "d20 (ms)"),
      ("Scenario", "Protocolo", "Protocol"),
      ("SignalCount", "Señales", "Signals"),
      ("DMean", "D medio (10⁻⁹ m²/s)", "Mean D (10⁻⁹ m²/s)"),
      ("MwMean", "Mw medio (Da)", "Mean Mw (Da)"),
      ("MwSD", "DE Mw (Da)", "Mw SD (Da)"),
      ("MwMin", "Mw mín. (Da)", "Min Mw (Da)"),
      ("MwMax", "Mw máx. (Da)", "Max Mw (Da)"),
      ("PDIMean", "Đ medio", "Mean Đ"),
      ("PDISD", "DE Đ", "Đ SD")]);
    // Built by hand because its columns combine fields from each ramp with fields from the ramp's
    // nested reference object.
    var references = new DataTable();
    foreach (var column in new[] {
      Pick("Rampa", "Ramp"),
      "TE (K)",
      Pick("Referencia aplicada al resultado", "Reference applied in saved result"),
      "fT",
      Pick("f referencia auditado", "Audited reference factor"),
      Pick("Puntos >5 %", "Points >5%"),
      "R²",
      Pick("Δ factor máx. LOO (%)", "Max LOO factor change (%)"),
      Pick("Referencia guardada", "Saved reference"),
      Pick("Selección actual (instantánea)", "Current selection (snapshot)"),
      Pick("Selección coincide", "Selection matches"),
      Pick("T referencia (K)", "Reference T (K)"),
      Pick("T salida (K)", "Output T (K)"),
      Pick("D referencia medido", "Measured reference D"),
      Pick("D referencia esperado", "Expected reference D")
    }) references.Columns.Add(column);
    foreach (var ramp in ramps)
    {
      var reference = ramp.GetProperty("reference");
      // When the reference is not available, the audited-reference columns show "—" rather than
      // values.
      var applied = reference.GetProperty("available").GetBoolean();
      references.Rows.Add(
        Value(ramp, "ramp"),
        Value(ramp, "temperatureK"),
        BooleanValue(ramp, "savedReferenceEnabled"),
        Value(ramp, "temperatureFactor"),
        applied ? Value(reference, "factor") : "—",
        applied ? Value(reference, "pointsAboveFivePercent") : "—",
        applied ? Value(reference, "rSquared") : "—",
        applied && reference.TryGetProperty("looMaximumRelativeFactorChange", out var loo) &&
        loo.ValueKind == JsonValueKind.Number
          ? (100.0 * loo.GetDouble()).ToString("G6", UiText.Culture)
          : "—",
        ramp.TryGetProperty("savedReference", out _) ? Value(ramp, "savedReference")
          : Value(reference, "label"),
        Value(ramp, "currentReference"),
        BooleanValue(ramp, "selectionMatches"),
        Value(ramp, "referenceTemperatureK"),
        Value(ramp, "outputTemperatureK"),
        Value(reference, "measuredD"),
        Value(reference, "expectedD"));
    }
    // Moves saved reference and current selection to positions 1 and 2, right after Ramp. Columns
    // are found by localized name, so these strings must match the Pick strings used to create
    // them.
    references.Columns[Pick("Referencia guardada", "Saved reference")]!.SetOrdinal(1);
    references.Columns[Pick("Selección actual (instantánea)", "Current selection (snapshot)")]!
      .SetOrdinal(2);
    ReferenceGrid.ItemsSource = references.DefaultView;
    SensitivityNote.Text = savedEvidence
      ? Pick(
        "Diagnóstico guardado por señal. No se han ejecutado perturbaciones, repetición de inversión ni LOO; «—» significa no disponible, nunca cero.",
        "Saved diagnostics per signal. No perturbations, inversion replay or LOO were performed; ‘—’ means unavailable, never zero.")
      : Pick(
        "Escenarios de sensibilidad ejecutados; no son intervalos de confianza.",
        "Executed sensitivity scenarios; not confidence intervals.");
    (string Key, string Es, string En)[] sensitivityColumns = savedEvidence
      ? [
        ("Ramp", "Rampa", "Ramp"),
        ("Peak", "Señal", "Peak"),
        ("Included", "Incluida", "Included"),
        ("Component", "Componente", "Component"),
        ("D", "D (10⁻⁹ m²/s)", "D (10⁻⁹ m²/s)"),
        ("Mw", "Mw (Da)", "Mw (Da)"),
        ("PDI", "Đ", "Đ"),
        ("BoundaryFraction", "Fracción borde", "Boundary fraction"),
        ("ResidualRms", "RMS residuo", "Residual RMS"),
        ("Points", "Puntos", "Points")]
      : [
        ("Ramp", "Rampa", "Ramp"),
        ("Scenario", "Escenario", "Scenario"),
        ("Peak", "Señal", "Peak"),
        ("Included", "Incluida", "Included"),
        ("Mw", "Mw (Da)", "Mw (Da)"),
        ("PDI", "Đ", "Đ"),
        ("DeltaMwPercent", "Δ Mw (%)", "Δ Mw (%)"),
        ("DeltaPDI", "Δ Đ", "Δ Đ"),
        ("BoundaryFraction", "Fracción borde", "Boundary fraction"),
        ("ComponentMatch", "Mismo modo", "Same mode"),
        ("ExitReason", "Parada", "Stopping reason")];
    SensitivityGrid.ItemsSource = Table(
      audit.GetProperty(savedEvidence ? "signals" : "sensitivity"), sensitivityColumns);
    // Images are expected next to the audit file as ramp_<n>.png, and any that are missing are
    // skipped.
    Images.ItemsSource = ramps
      .Select(r => Path.Combine(Path.GetDirectoryName(_path!)!,
        "ramp_" + r.GetProperty("ramp").ToString() + ".png"))
      .Where(File.Exists)
      .ToArray();
    // Keeps the previous plot selection across refreshes, clamped to the new list. For example,
    // index 5 with three plots becomes 2, and -1 becomes 0.
    var selected = PlotSelector.SelectedIndex;
    _plots = audit.TryGetProperty("plots", out var plots)
      ? QualityAuditService.Items(plots).ToArray() : [];
    SavedPlots.Visibility = _plots.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    PlotSelector.ItemsSource = _plots.Select(p =>
      $"{Value(p, "sample")} · R{Value(p, "ramp")} · {Value(p, "peak")}").ToArray();
    PlotSelector.SelectedIndex = _plots.Length > 0
      ? Math.Clamp(selected, 0, _plots.Length - 1) : -1;
    FolderButton.IsEnabled = true;
    StatusText.Text = _path!;
  }

  /// <summary>
  /// A missing or null value gives "Not verified", true gives Yes, and false gives "NO" in both
  /// languages. A non-boolean value throws.
  /// </summary>
  private static string BooleanValue(JsonElement row, string key)
  {
    if (row.TryGetProperty(key, out var value) && value.ValueKind is not JsonValueKind.Null)
      return value.GetBoolean() ? Pick("Sí", "Yes") : "NO";
    return Pick("No comprobado", "Not verified");
  }

  /// <summary>
  /// Passing null reuses _scope, which is how language changes redraw the scope.
  /// </summary>
  private void ShowScope(QualityScope[]? loaded = null)
  {
    try
    {
      if (loaded is not null) _scope = loaded;
      var scope = _scope;
      // Only entries whose ReferenceApplied equals true are counted as evidenced.
      SummaryText.Text = Pick(
        $"{scope.Length} resultados guardados · referencia aplicada acreditada en {scope.Count(s => s.ReferenceApplied == true)} · aún no auditados.",
        $"{scope.Length} saved results · applied reference evidenced in {scope.Count(s => s.ReferenceApplied == true)} · not yet audited.");
      // Results are numbered by their position in the scope, starting at R1. A null
      // SelectionMatches means there is no project to compare, and false adds a line telling the
      // user to recalculate.
      FindingsText.Text = string.Join("\n\n", scope.Select((s, i) =>
        $"R{i + 1} · {s.Sample} · {s.Engine}\n" +
        $"{Pick("Referencia guardada: ", "Saved reference: ")}{(s.SavedReference.Length > 0 ? s.SavedReference : Pick("ninguna documentada", "none documented"))}\n" +
        $"{Pick("Selección actual: ", "Current selection: ")}{(s.SelectionMatches == null ? Pick("sin proyecto coincidente para comparar", "no matching project to compare") : s.CurrentReference.Length == 0 ? Pick("ninguna", "none") : s.CurrentReference)}\n" +
        $"TE = {s.TemperatureK:F3} K · Tref = {s.ReferenceTemperatureK:F3} K · fT = {s.TemperatureFactor:G7}\n" +
        (s.SelectionMatches == false ? Pick("Selección modificada: recalcular para aplicarla.", "Selection changed: recalculate to apply it.") : "")));
      if (scope.Length == 0)
        FindingsText.Text = Pick(
          "Calcule una rampa o cargue resultados desde Trazabilidad para auditarlos.",
          "Calculate a ramp or load results from Traceability to audit them.");
      RunButton.IsEnabled = scope.Length > 0;
      // The extended audit is allowed only when every result is MATLAB, temperature-corrected and
      // has a reference temperature within 1e-6 K of 293. A result at 298 K therefore disables it.
      ExtendedCheck.IsEnabled = scope.Length > 0 && scope.All(s =>
        s.Engine == "matlab" && s.TemperatureCorrected &&
        Math.Abs(s.ReferenceTemperatureK - 293.0) < 1e-6);
      // Unchecking the disabled box keeps Run_Click from taking the extended path.
      if (!ExtendedCheck.IsEnabled) ExtendedCheck.IsChecked = false;
      StatusText.Text = Pick(
        "La auditoría básica admite MATLAB, nativo y API sin ejecutar MATLAB.",
        "Basic audit supports MATLAB, native and API without running MATLAB.");
    }
    catch (Exception error)
    {
      ShowError(error.Message);
      // A scope that fails to format cannot be run.
      RunButton.IsEnabled = false;
    }
  }

  private void PlotChanged(object? sender, SelectionChangedEventArgs e)
  {
    // Ignores -1 and stale indices, which occur while the list is cleared or replaced.
    if (PlotSelector.SelectedIndex < 0 || PlotSelector.SelectedIndex >= _plots.Length) return;
    var plot = _plots[PlotSelector.SelectedIndex];
    // Throws if a key is missing or an element is not a number.
    double[] Numbers(string key) => plot.GetProperty(key).EnumerateArray()
      .Select(v => v.GetDouble()).ToArray();
    AttenuationPlot.XValues = Numbers("x");
    AttenuationPlot.YValues = Numbers("signal");
    // The fit is drawn as a second series over the measured signal.
    AttenuationPlot.SecondaryYValues = Numbers("fit");
    AttenuationPlot.XAxisTitle = Value(plot, "xLabel");
    ResidualPlot.XValues = Numbers("x");
    ResidualPlot.YValues = Numbers("residual");
    ResidualPlot.XAxisTitle = Value(plot, "xLabel");
  }

  private void ShowError(string message)
  {
    ErrorText.Text = message;
    ErrorText.Visibility = Visibility.Visible;
    StatusText.Text = Pick(
      "Auditoría no completada. Resultados originales intactos.",
      "Audit not completed. Original results unchanged.");
  }

  /// <summary>
  /// Column headers are the localized names, and each row's values follow the same column order.
  /// </summary>
  private static DataView Table(
    JsonElement data,
    (string Key, string Es, string En)[] columns)
  {
    var table = new DataTable();
    foreach (var column in columns) table.Columns.Add(Pick(column.Es, column.En));
    foreach (var row in QualityAuditService.Items(data))
      table.Rows.Add(columns.Select(c => Value(row, c.Key)).ToArray());
    return table.DefaultView;
  }

  /// <summary>
  /// Missing or null values become "—". Numbers are formatted as G7 in the UI culture, so
  /// 1234567.89 becomes "1234568"; any other kind is shown as its element text.
  /// </summary>
  private static string Value(JsonElement row, string key)
  {
    if (!row.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
      return "—";
    return value.ValueKind == JsonValueKind.Number
      ? value.GetDouble().ToString("G7", UiText.Culture) : value.ToString();
  }

  private void Columns(object? sender, DataGridAutoGeneratingColumnEventArgs e)
  {
    e.Column.Width = new DataGridLength(
      e.PropertyName.Contains("Protoc") || e.PropertyName.Contains("Scenario") || e.PropertyName.Contains("Escenario")
        ? 190 : 135);
    e.Column.MinWidth = 100;
    if (e.PropertyName == Pick("Referencia guardada", "Saved reference") ||
      e.PropertyName == Pick("Selección actual (instantánea)", "Current selection (snapshot)"))
      e.Column.Width = 215;
    if (e.Column is DataGridTextColumn c)
    {
      // Binds through the row indexer so headers that contain spaces, dots or parentheses still
      // resolve to their column.
      c.Binding = new Binding("[" + e.PropertyName + "]");
      c.ElementStyle = new Style(typeof(TextBlock))
      {
        Setters = { new Setter(TextBlock.PaddingProperty, new Thickness(8, 4, 8, 4)) }
      };
    }
    // Headers use a wrapping template so long localized names stay readable in narrow columns.
    e.Column.HeaderStyle = new Style(typeof(DataGridColumnHeader))
    {
      Setters =
      {
        new Setter(Control.PaddingProperty, new Thickness(8)),
        new Setter(ContentControl.ContentTemplateProperty, HeaderTemplate())
      }
    };
  }

  /// <summary>
  /// A new template is parsed on each call, once for every generated column.
  /// </summary>
  private static DataTemplate HeaderTemplate() =>
    (DataTemplate)XamlReader.Parse(
      "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
      "<TextBlock Text='{Binding}' TextWrapping='Wrap'/></DataTemplate>");

  private async void Run_Click(object sender, RoutedEventArgs e)
  {
    // Prevents a second run while one is active.
    if (_cancel is not null) return;
    _cancel = new CancellationTokenSource();
    RunButton.IsEnabled = false;
    LoadButton.IsEnabled = false;
    CancelButton.IsEnabled = true;
    using var activity = WindowActivity.Begin(
      this,
      "Auditando calidad y confianza",
      "Auditing quality and confidence",
      cancel: () => _cancel?.Cancel(),
      detail: () => StatusText.Text);
    try
    {
      ErrorText.Visibility = Visibility.Collapsed;
      // Progress is created on the UI thread, so each reported line updates StatusText on that
      // thread.
      var progress = new Progress<string>(line => StatusText.Text = line);
      var current = CurrentSelections?.Invoke();
      var token = _cancel.Token;
      // Checked runs the extended MATLAB reinversion through QualityAuditService. Otherwise the
      // basic saved-result audit runs on a worker thread, using the selections snapshot.
      var path = ExtendedCheck.IsChecked == true
        ? await new QualityAuditService().RunAsync(
          SourceFolders, MatlabExecutable, ScientificCoreRoot, OutputRoot,
          progress, token)
        : await Task.Run(() => SavedQualityAudit.RunAsync(
          SourceFolders, OutputRoot, current, progress, token), token);
      // The produced file goes through the same verified load as a manual load; a load failure is
      // reported by ShowError.
      await LoadAuditAsync(path);
    }
    catch (OperationCanceledException)
    {
      StatusText.Text = Pick(
        "Cancelado. Resultados originales intactos.",
        "Cancelled. Original results unchanged.");
    }
    catch (Exception error)
    {
      ShowError(error.Message);
    }
    finally
    {
      // Clearing _cancel allows closing again and clears the busy state. Run is re-enabled only
      // when source folders exist.
      _cancel.Dispose();
      _cancel = null;
      RunButton.IsEnabled = SourceFolders.Length > 0;
      LoadButton.IsEnabled = true;
      CancelButton.IsEnabled = false;
      BusyProgress.Visibility = Visibility.Collapsed;
    }
  }

  private async void Load_Click(object sender, RoutedEventArgs e)
  {
    // The first filter entry matches only files named quality_audit.json.
    var open = new OpenFileDialog { Filter = "Quality audit (quality_audit.json)|quality_audit.json|JSON|*.json" };
    if (open.ShowDialog(this) == true)
    {
      try { await LoadAuditAsync(open.FileName); }
      catch (Exception error) { ShowError(error.Message); }
    }
  }

  private void Folder_Click(object sender, RoutedEventArgs e)
  {
    // Opens the audit's folder through the shell; it does nothing until an audit has been loaded.
    if (_path is not null)
      System.Diagnostics.Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_path)!)
      { UseShellExecute = true });
  }

  private void Cancel_Click(object sender, RoutedEventArgs e) => _cancel?.Cancel();

  /// <summary>Current quality context for the app-wide Beatrix panel.</summary>
  public SecondaryAdviceSnapshot BeatrixContext() => new(
    Kind: "quality",
    Title: Pick("Calidad y confianza", "Quality and confidence") + " · " + _path + " · " + (QualityTabs.SelectedItem as TabItem)?.Header,
    Summary: (ErrorText.Visibility == Visibility.Visible ? ErrorText.Text : SummaryText.Text) + " " +
      Pick("Revise los hallazgos antes de interpretar una masa. R² alto no valida identidad ni calibración.",
        "Review findings before interpreting mass. High R² does not validate identity or calibration."),
    SelectedData: FindingsText.Text + "\n" + PlotSelector.SelectedItem + "\n" + StatusText.Text,
    Articles: SecondaryAdviceSnapshot.Articles(UiText.Language, "result-validity", "provenance", "normalization"),
    Busy: _cancel is not null || WindowActivity.IsBusy(this));
}
