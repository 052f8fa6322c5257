/*
 * Builds four WPF windows that record scientific reviews, plus a shared layout helper.
 * ScientificReviewsWindow lists reviews and their applications, and hands an apply or withdraw
 * request to caller delegates before refreshing from them. AssignmentEvidenceWindow and
 * ScientificWorkbenchWindow each build a ScientificReviewRecord from user text, validate it,
 * re-check the originals through a caller delegate and pass it to an accept callback. The
 * workbench can also run an experimental NNLS reconstruction and retain files by SHA-256.
 * AcquisitionPlannerWindow simulates a gradient ramp and keeps the result as a design record. None
 * of the windows persist anything; every save goes through the delegates they receive.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DiffusionInversion;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Layout shared by the review windows.</summary>
internal static class ReviewLayout
{
    /// <summary>
    /// Each factory call returns a new control, so a window can add several notes or buttons
    /// without sharing one element between panels.
    /// </summary>
    public static TextBlock Note(string text = "") => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    public static TextBlock Error() => new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    public static Button Button(string text) => new() { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 4) };
    public static TextBox Multiline() => new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56 };
    /// <summary>
    /// A NaN width, the default, gives an auto-sized column; any other value is a fixed width. The
    /// binding path is a property name, so callers pass nameof of the record property.
    /// </summary>
    public static DataGridTextColumn Column(string header, string path, double width = double.NaN) =>
        new() { Header = header, Binding = new Binding(path), IsReadOnly = true, Width = double.IsNaN(width) ? DataGridLength.Auto : new DataGridLength(width) };
    /// <summary>
    /// Every SubjectJson payload, including the anonymous objects below, is serialized with the
    /// shared JsonDefaults.Options, so all review kinds use one JSON format.
    /// </summary>
    public static string Json(object value) => JsonSerializer.Serialize(value, JsonDefaults.Options);
}

/// <summary>
/// History of the scientific reviews of one context: reviews, the applications made from them and
/// their withdrawals. A review is applied to a destination with a note, or an active application is
/// withdrawn with a note; the history keeps both. The callers decide and persist.
/// </summary>
public sealed class ScientificReviewsWindow : Window
{
    /// <summary>
    /// Holds each incoming review after Snapshot, in an array fixed at construction; the review
    /// grid binds to this array and not to the caller's sequence.
    /// </summary>
    readonly ScientificReviewRecord[] _reviews;
    /// <summary>
    /// A null hash becomes the empty string, so its length is 0 and the apply handler refuses to
    /// pass on any review until a 64-character hash is given.
    /// </summary>
    readonly string _context, _originalContentHash;
    /// <summary>
    /// Called again on every refresh, so applications and withdrawals stored by the caller's
    /// delegates show up without reopening the window.
    /// </summary>
    readonly Func<IEnumerable<ScientificReviewApplication>> _applications;
    readonly DataGrid _reviewGrid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 160 };
    readonly DataGrid _applicationGrid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 120 };
    /// <summary>
    /// The box is editable, so the destination is free text; "map-local" is only an offered choice.
    /// The text is trimmed before CanApply and before it goes to the apply delegate.
    /// </summary>
    readonly ComboBox _destination = new() { IsEditable = true, Width = 220, Items = { "map-local" } };
    readonly TextBox _note = ReviewLayout.Multiline();
    readonly TextBlock _notice = ReviewLayout.Note(), _detail = ReviewLayout.Note(), _error = ReviewLayout.Error();
    /// <summary>
    /// Null until ShowSourceNotice is called; while it is null a language change leaves the notice
    /// text alone.
    /// </summary>
    Func<string>? _sourceNotice;

    /// <summary>
    /// Assigning null clears the box instead of storing null, so readers of the getter get text,
    /// never null.
    /// </summary>
    public string SelectedDestination { get => _destination.Text; set => _destination.Text = value ?? ""; }

    public ScientificReviewsWindow(Window owner, IEnumerable<ScientificReviewRecord> reviews, string context,
        Func<IEnumerable<ScientificReviewApplication>> applications, Func<ScientificReviewRecord, string, string, CancellationToken, Task> apply,
        Action<string, string> withdraw, string originalContentHash)
    {
        ArgumentNullException.ThrowIfNull(apply); ArgumentNullException.ThrowIfNull(withdraw);
        // Only apply and withdraw are checked for null here. A null reviews sequence fails in
        // Select, and a null applications delegate fails in the first RefreshApplications at the
        // end of the constructor.
        _reviews = reviews.Select(r => r.Snapshot()).ToArray(); _context = context; _applications = applications; _originalContentHash = originalContentHash ?? "";
        Owner = owner; Width = 1040; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.L("Historial científico", "Scientific history");
        // The window takes the owner's dark or light theme once, when it is built.
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        _reviewGrid.Columns.Add(ReviewLayout.Column(UiText.L("Tipo", "Kind"), nameof(ScientificReviewRecord.Kind)));
        _reviewGrid.Columns.Add(ReviewLayout.Column(UiText.L("Canal", "Channel"), nameof(ScientificReviewRecord.Channel)));
        _reviewGrid.Columns.Add(ReviewLayout.Column(UiText.L("Aceptada", "Accepted"), nameof(ScientificReviewRecord.IsAccepted)));
        _reviewGrid.Columns.Add(ReviewLayout.Column(UiText.L("Motivo", "Rationale"), nameof(ScientificReviewRecord.Rationale), 520));
        // The grid is read-only with single selection, so the apply handler reads exactly one
        // ScientificReviewRecord or nothing.
        _reviewGrid.ItemsSource = _reviews;
        _applicationGrid.Columns.Add(ReviewLayout.Column(UiText.L("Fecha (UTC)", "Date (UTC)"), nameof(ScientificReviewApplication.CreatedUtc)));
        _applicationGrid.Columns.Add(ReviewLayout.Column(UiText.L("Revisión", "Review"), nameof(ScientificReviewApplication.ReviewId)));
        _applicationGrid.Columns.Add(ReviewLayout.Column(UiText.L("Destino", "Destination"), nameof(ScientificReviewApplication.Target)));
        _applicationGrid.Columns.Add(ReviewLayout.Column(UiText.L("Retirada", "Withdrawal"), nameof(ScientificReviewApplication.IsWithdrawal)));
        _applicationGrid.Columns.Add(ReviewLayout.Column(UiText.L("Nota", "Note"), nameof(ScientificReviewApplication.Note), 360));

        var applyButton = ReviewLayout.Button(UiText.L("Aplicar revisión", "Apply review"));
        var withdrawButton = ReviewLayout.Button(UiText.L("Retirar aplicación", "Withdraw application"));
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_notice);
        panel.Children.Add(new TextBlock { Text = UiText.L("Revisiones", "Reviews"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_reviewGrid); panel.Children.Add(_detail);
        var destination = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        destination.Children.Add(new TextBlock { Text = UiText.L("Destino: ", "Destination: "), VerticalAlignment = VerticalAlignment.Center }); destination.Children.Add(_destination);
        panel.Children.Add(destination);
        panel.Children.Add(new TextBlock { Text = UiText.L("Nota (obligatoria):", "Note (required):"), Margin = new Thickness(0, 6, 0, 2) }); panel.Children.Add(_note);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; buttons.Children.Add(applyButton); buttons.Children.Add(withdrawButton); buttons.Children.Add(close);
        panel.Children.Add(buttons); panel.Children.Add(_error);
        panel.Children.Add(new TextBlock { Text = UiText.L("Aplicaciones y retiradas", "Applications and withdrawals"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(_applicationGrid);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Shows the id, source scope, fingerprint and raw subject JSON of the selected review.
        // Clearing the selection empties the text.
        _reviewGrid.SelectionChanged += (_, _) => _detail.Text = _reviewGrid.SelectedItem is ScientificReviewRecord r
            ? $"{r.Id} · {r.SourceScope} · {r.AcquisitionFingerprint}\n{r.SubjectJson}" : "";
        // Checks run in order: a review is selected, the note is not blank, then CanApply and a
        // 64-character originals hash. The first failure writes its message and stops.
        applyButton.Click += async (_, _) =>
        {
            _error.Text = "";
            if (_reviewGrid.SelectedItem is not ScientificReviewRecord review) { _error.Text = UiText.L("Elija una revisión.", "Choose a review."); return; }
            if (_note.Text.Trim().Length == 0) { _error.Text = UiText.L("Escriba una nota.", "Write a note."); return; }
            // Only an accepted review of exactly this context goes to the caller, and never without originals checked.
            if (!ScientificReviewApplications.CanApply(review, _context, SelectedDestination.Trim()) || _originalContentHash.Length != 64)
            { _error.Text = UiText.L("Esta revisión no se puede aplicar aquí (no aceptada, otro contexto, sin destino u originales sin comprobar).", "This review cannot be applied here (not accepted, another context, no destination or unchecked originals)."); return; }
            // Disabled during the await so a second click cannot start another apply; the finally
            // block enables it again.
            applyButton.IsEnabled = false;
            using var cancellation = new CancellationTokenSource();
            // Closing the window cancels the token handed to the apply delegate, so a running
            // apply can stop; the handler is removed in finally so the disposed source is never
            // cancelled later.
            EventHandler cancel = (_, _) => cancellation.Cancel(); Closed += cancel;
            // The note is cleared and the grid refreshed only after the delegate completes. A
            // cancelled apply is ignored without a message, and any other exception shows its
            // message.
            try { await apply(review, SelectedDestination.Trim(), _note.Text.Trim(), cancellation.Token); _note.Text = ""; RefreshApplications(); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { _error.Text = exception.Message; }
            finally { Closed -= cancel; applyButton.IsEnabled = true; }
        };
        // Withdrawal is synchronous and has no cancellation. The caller's withdraw delegate does
        // the actual work.
        withdrawButton.Click += (_, _) =>
        {
            _error.Text = "";
            // The property pattern only admits an application row whose IsWithdrawal is false, so
            // withdrawal rows themselves cannot be withdrawn.
            if (_applicationGrid.SelectedItem is not ScientificReviewApplication { IsWithdrawal: false } application) { _error.Text = UiText.L("Elija una aplicación vigente.", "Choose an active application."); return; }
            if (_note.Text.Trim().Length == 0) { _error.Text = UiText.L("Escriba una nota.", "Write a note."); return; }
            // The application is passed by Id with the trimmed note; the grid then reloads from
            // the applications delegate so the new withdrawal row appears.
            try { withdraw(application.Id, _note.Text.Trim()); _note.Text = ""; RefreshApplications(); }
            catch (Exception exception) { _error.Text = exception.Message; }
        };
        // LanguageChanged is a static event, so its subscription would keep this window reachable
        // after closing; removing it on Closed prevents that.
        UiText.LanguageChanged += LanguageChanged; Closed += (_, _) => UiText.LanguageChanged -= LanguageChanged;
        // The first load, so the application grid is filled before the window is shown.
        RefreshApplications();
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update on the window's own thread, whichever thread raises the
    /// event.
    /// </summary>
    void LanguageChanged(object? sender, EventArgs e) => Dispatcher.Invoke(() => { if (_sourceNotice is not null) _notice.Text = _sourceNotice(); });

    /// <summary>
    /// Newest first; for example, entries created at 10:00 and 11:00 are listed 11:00 then 10:00.
    /// </summary>
    void RefreshApplications() => _applicationGrid.ItemsSource = _applications().OrderByDescending(a => a.CreatedUtc).ToArray();

    /// <summary>The notice is a function so it follows a language change while the window is open.</summary>
    public void ShowSourceNotice(Func<string> notice) { _sourceNotice = notice; _notice.Text = notice(); }
}

/// <summary>
/// Records a reviewed spectral assignment: one of the detected shifts, a label and the evidence the
/// user states. The originals are checked again before the review is handed to the caller, which binds
/// it to the original content hash. A ppm match is never treated as an identification.
/// </summary>
public sealed class AssignmentEvidenceWindow : Window
{
    public AssignmentEvidenceWindow(Window owner, string context, string acquisitionFingerprint, string nucleus, string solvent, double[] detectedPpm,
        Action<ScientificReviewRecord> accept, bool readOnly, Func<CancellationToken, Task> validateSource, string originalInputHash)
    {
        ArgumentNullException.ThrowIfNull(accept); ArgumentNullException.ThrowIfNull(validateSource);
        Owner = owner; Width = 720; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.L("Evidencia de asignación", "Assignment evidence");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(ReviewLayout.Note(UiText.L("Núcleo: ", "Nucleus: ") + nucleus + " · " + UiText.L("Disolvente: ", "Solvent: ") + solvent));
        panel.Children.Add(ReviewLayout.Note(UiText.L("Una coincidencia de desplazamiento no confirma una identidad; describa la evidencia independiente.", "A shift match does not confirm an identity; describe the independent evidence.")));
        // Only finite detected shifts are offered, formatted with four decimals in the invariant
        // culture; the box stays editable so a shift not in the list can be typed.
        var ppm = new ComboBox { ItemsSource = detectedPpm.Where(double.IsFinite).Select(p => p.ToString("0.0000", CultureInfo.InvariantCulture)).ToArray(), IsEditable = true, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        var label = new TextBox(); var rationale = ReviewLayout.Multiline(); var error = ReviewLayout.Error();
        panel.Children.Add(new TextBlock { Text = "δ (ppm)" }); panel.Children.Add(ppm);
        panel.Children.Add(new TextBlock { Text = UiText.L("Asignación propuesta", "Proposed assignment"), Margin = new Thickness(0, 6, 0, 0) }); panel.Children.Add(label);
        panel.Children.Add(new TextBlock { Text = UiText.L("Evidencia y motivo", "Evidence and rationale"), Margin = new Thickness(0, 6, 0, 0) }); panel.Children.Add(rationale);
        // In read-only mode the window only shows the form and cannot produce a review.
        var save = ReviewLayout.Button(UiText.L("Aceptar revisión", "Accept review")); save.IsEnabled = !readOnly; save.Margin = new Thickness(0, 10, 8, 4);
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        var buttons = new WrapPanel(); buttons.Children.Add(save); buttons.Children.Add(close);
        panel.Children.Add(buttons); panel.Children.Add(error);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        save.Click += async (_, _) =>
        {
            error.Text = "";
            // A comma is replaced with a dot before the invariant parse, so "7,2600" and "7.2600"
            // both give 7.26; NaN and infinity are rejected after parsing.
            if (!double.TryParse(ppm.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var shift) || !double.IsFinite(shift)) { error.Text = UiText.L("Indique un desplazamiento válido.", "Enter a valid shift."); return; }
            if (label.Text.Trim().Length == 0 || rationale.Text.Trim().Length == 0) { error.Text = UiText.L("Escriba la asignación y su evidencia.", "Write the assignment and its evidence."); return; }
            save.IsEnabled = false;
            try
            {
                // The originals are re-read before anything is handed over, so a review never binds to changed data.
                await validateSource(CancellationToken.None);
                // The hash is kept only if it has 64 characters, otherwise the record gets null.
                // The JSON subject carries the context, shift, label, nucleus and solvent, so the
                // record stands without this window.
                var review = new ScientificReviewRecord
                {
                    Kind = "assignment", SourceScope = "signal", AcquisitionFingerprint = acquisitionFingerprint,
                    OriginalContentHash = originalInputHash is { Length: 64 } ? originalInputHash : null,
                    Channel = nucleus, SubjectJson = ReviewLayout.Json(new { Context = context, Ppm = shift, Assignment = label.Text.Trim(), Nucleus = nucleus, Solvent = solvent }),
                    Rationale = rationale.Text.Trim(), IsAccepted = true,
                };
                // Validate runs after validateSource, so a record that fails either check never
                // reaches accept. In both cases the error is shown and Save is enabled again.
                review.Validate();
                accept(review);
                // The window closes only after accept returns, so an exception from accept also
                // leaves the form open with its message.
                Close();
            }
            catch (Exception exception) { error.Text = exception.Message; save.IsEnabled = true; }
        };
    }
}

/// <summary>
/// Reviews one original signal (intensity against b): the data are shown as they are, the user writes
/// a review that is bound to the acquisition and its original hash, and exchange files can be retained
/// by their SHA-256. Nothing here changes a result.
/// </summary>
public sealed class ScientificWorkbenchWindow : Window
{
    readonly TextBlock _notice = ReviewLayout.Note();

    public ScientificWorkbenchWindow(Window owner, string product, WorkbenchSignal signal, AnalysisSettings settings, string acquisitionFingerprint,
        Action<ScientificReviewRecord> accept, bool readOnly, Func<ScientificReviewRecord, CancellationToken, Task> validateSource, string originalContentHash,
        Action<ScientificExchangeReference> retainExchange, Action<ScientificReviewRecord> retainExperimental)
    {
        ArgumentNullException.ThrowIfNull(signal); ArgumentNullException.ThrowIfNull(accept); ArgumentNullException.ThrowIfNull(validateSource);
        // The signal is validated before any control is built, so an invalid signal throws from
        // the constructor and no window appears.
        signal.Validate();
        Owner = owner; Width = 1000; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = product + " · " + UiText.L("Laboratorio científico", "Scientific workbench");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_notice);
        // The ppm value uses the invariant culture, while the two factors use the UI culture with
        // six significant digits. The δ part is left out when the signal has no ppm.
        panel.Children.Add(ReviewLayout.Note(signal.Provenance + (signal.Ppm is { } p ? " · δ " + p.ToString("0.0000", CultureInfo.InvariantCulture) + " ppm" : "")
            + $" · fRef {signal.ReferenceFactor.ToString("G6", UiText.Culture)} · fT {signal.TemperatureFactor.ToString("G6", UiText.Culture)} · {settings.InversionEngine}/{settings.InversionMethod}"));
        var chart = new SimpleChart { Height = 280, XTitle = "b (s/m²)", YTitle = "I" };
        // Plots the intensities against b exactly as received; nothing is fitted or normalized
        // here.
        chart.Add(signal.BSi, signal.Intensity, Brushes.SteelBlue, false);
        panel.Children.Add(chart);
        var rationale = ReviewLayout.Multiline(); var error = ReviewLayout.Error();
        panel.Children.Add(new TextBlock { Text = UiText.L("Revisión (lo observado y por qué):", "Review (what is observed and why):"), Margin = new Thickness(0, 8, 0, 2) });
        panel.Children.Add(rationale);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var acceptButton = ReviewLayout.Button(UiText.L("Aceptar revisión", "Accept review")); acceptButton.IsEnabled = !readOnly;
        var pilot = ReviewLayout.Button(UiText.L("Reconstrucción conjunta (piloto, experimental)…", "Joint reconstruction (pilot, experimental)…")); pilot.IsEnabled = !readOnly;
        var exchange = ReviewLayout.Button(UiText.L("Conservar archivo de intercambio…", "Retain exchange file…")); exchange.IsEnabled = !readOnly;
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        foreach (var b in new[] { acceptButton, pilot, exchange, close }) buttons.Children.Add(b);
        panel.Children.Add(buttons); panel.Children.Add(error);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Unlike the assignment window, this one stays open after accepting. The status line turns
        // green, the text is cleared and more reviews can be written.
        acceptButton.Click += async (_, _) =>
        {
            error.Text = "";
            if (rationale.Text.Trim().Length == 0) { error.Text = UiText.L("Escriba la revisión.", "Write the review."); return; }
            acceptButton.IsEnabled = false;
            try
            {
                // The subject records provenance, ppm and the number of b points; the signal
                // values themselves are not stored in the record.
                var review = new ScientificReviewRecord
                {
                    Kind = "workbench-review", SourceScope = "signal", AcquisitionFingerprint = acquisitionFingerprint,
                    OriginalContentHash = originalContentHash is { Length: 64 } ? originalContentHash : null,
                    SubjectJson = ReviewLayout.Json(new { signal.Provenance, signal.Ppm, Points = signal.BSi.Length }), Rationale = rationale.Text.Trim(), IsAccepted = true,
                };
                review.Validate();
                // The source check receives the finished record, so the caller can compare it with
                // the originals before accept is called.
                await validateSource(review, CancellationToken.None);
                // The error TextBlock doubles as the status line, so its colour is set on every
                // outcome; the catch sets it back to red.
                accept(review); error.Foreground = Brushes.SeaGreen; error.Text = UiText.L("Revisión aceptada.", "Review accepted."); rationale.Text = "";
            }
            catch (Exception exception) { error.Foreground = Brushes.Firebrick; error.Text = exception.Message; }
            finally { acceptButton.IsEnabled = !readOnly; }
        };
        pilot.Click += (_, _) =>
        {
            // Any failure in the pilot, such as a missing region or hash or an invalid D grid, is
            // shown as a message and nothing is retained.
            try { retainExperimental(JointReconstructionPilot(signal, settings, acquisitionFingerprint, originalContentHash)); }
            catch (Exception exception) { error.Foreground = Brushes.Firebrick; error.Text = exception.Message; }
        };
        exchange.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = exchange.Content.ToString() };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // The file is hashed as a stream, and the stream is closed before the reference is
                // built. Convert.ToHexString gives 64 uppercase hex characters.
                string hash; using (var stream = File.OpenRead(dialog.FileName)) hash = Convert.ToHexString(SHA256.HashData(stream));
                // Each retained file gets a new 32-character GUID id ("N" format), and both its
                // bare name and its full path are stored.
                var reference = new ScientificExchangeReference(Guid.NewGuid().ToString("N"), Path.GetFileName(dialog.FileName), hash, dialog.FileName);
                reference.Validate(); retainExchange(reference);
                error.Foreground = Brushes.SeaGreen; error.Text = UiText.L("Archivo conservado por su SHA-256: ", "File retained by its SHA-256: ") + hash;
            }
            catch (Exception exception) { error.Foreground = Brushes.Firebrick; error.Text = exception.Message; }
        };
    }

    /// <summary>
    /// Experimental joint reconstruction: every point of the linked spectral region is inverted on one
    /// shared log-spaced D grid (the settings' limits and size) by 002's NNLS grid fit. The dominant D
    /// per point and the relative residual are kept as an unaccepted research record bound to the
    /// originals' hash; nothing is applied to a map or result.
    /// </summary>
    static ScientificReviewRecord JointReconstructionPilot(WorkbenchSignal signal, AnalysisSettings settings, string acquisitionFingerprint, string originalContentHash)
    {
        // The reconstruction inverts the region's spectra, not the single signal, so a signal
        // without a linked region is rejected.
        var region = signal.SpectralRegion ?? throw new InvalidOperationException(UiText.L(
            "La señal no tiene región espectral enlazada; la reconstrucción conjunta la necesita.", "The signal has no linked spectral region; the joint reconstruction needs one."));
        // The pilot record is always bound to the originals, so a hash that is not 64 characters
        // long stops the pilot before any fitting.
        if (originalContentHash is not { Length: 64 })
            throw new InvalidOperationException(UiText.L("Falta la huella SHA-256 de los originales; vuelva a abrir la señal.", "The originals' SHA-256 is missing; reopen the signal."));
        double lo = settings.MinimumDiffusion, hi = settings.MaximumDiffusion; int n = settings.GridSize;
        // The negated comparisons also reject NaN limits, because every comparison with NaN is
        // false.
        if (!(lo > 0) || !(hi > lo) || !double.IsFinite(hi) || n < 2)
            throw new ArgumentException(UiText.L("Rejilla D no válida: 0 < D mín. < D máx. y ≥ 2 puntos.", "Invalid D grid: 0 < D min < D max and ≥ 2 points."));
        // Log-spaced grid converted from 10⁻⁹ m²/s to m²/s. For example, lo = 0.01, hi = 1 and n =
        // 3 give 0.01, 0.1 and 1 before scaling by 1e-9.
        var grid = Enumerable.Range(0, n).Select(k => lo * Math.Pow(hi / lo, k / (n - 1.0)) * 1e-9).ToArray();
        int rows = region.Spectra.Length, points = region.Ppm.Length;
        var y = new double[rows, points];
        // Copies the jagged spectra into a rectangular array: one row per spectrum, which is per b
        // value, and one column per ppm point of the region.
        for (int a = 0; a < rows; a++) for (int p = 0; p < points; p++) y[a, p] = region.Spectra[a][p];
        // One fit covers every column on the shared grid with the signal's b values. The masses
        // are indexed [grid point, ppm point].
        var fit = Solvers.FitGrid(new DiffusionProblem(signal.BSi, y), grid, new GridOptions(Method: "nnls"));
        var dominant = Enumerable.Range(0, points).Select(p =>
        {
            // MaxBy returns the first largest mass, so ties go to the smaller D.
            int best = Enumerable.Range(0, n).MaxBy(k => fit.Masses[k, p]);
            // A point whose largest mass is not positive has no dominant D and is written as null.
            // Otherwise the grid value is converted back to 10⁻⁹ m²/s.
            return fit.Masses[best, p] > 0 ? grid[best] * 1e9 : (double?)null;
        }).ToArray();
        // The relative residual is the ratio of the Euclidean norms of the residual and the data.
        // For example, a residual norm of 2 against a data norm of 40 gives 0.05; all-zero data
        // gives 0.
        double data = Math.Sqrt(y.Cast<double>().Sum(v => v * v)), misfit = Math.Sqrt(fit.Residual.Cast<double>().Sum(v => v * v));
        // IsAccepted is false and the rationale says nothing was applied, so this record is kept
        // for research only and is separate from accepted reviews.
        return new ScientificReviewRecord
        {
            Kind = "joint-reconstruction-pilot", SourceScope = "signal", AcquisitionFingerprint = acquisitionFingerprint, OriginalContentHash = originalContentHash,
            SubjectJson = ReviewLayout.Json(new
            {
                signal.Provenance, region.SourceSha256, region.Ppm, Method = "nnls", GridD_1e9_m2_s = grid.Select(d => d * 1e9).ToArray(),
                DominantD_1e9_m2_s = dominant, RelativeResidual = data > 0 ? misfit / data : 0,
            }),
            Rationale = UiText.L("Reconstrucción conjunta experimental (NNLS en rejilla D común para cada punto de la región): no aceptada ni aplicada a mapas o resultados.",
                "Experimental joint reconstruction (NNLS on one shared D grid for every point of the region): not accepted nor applied to maps or results."),
            IsAccepted = false,
        };
    }

    /// <summary>
    /// Unlike the history window, this notice is a fixed string; null clears it.
    /// </summary>
    public void ShowSourceNotice(string notice) => _notice.Text = notice ?? "";
}

/// <summary>
/// Prospective gradient plan for a new acquisition: a PGSE ramp (δ, Δ, maximum gradient, levels) and
/// the attenuation it would give for the slowest and fastest expected D. The simulation uses the 002
/// PGSE b-value and is retained as an independent design simulation, never bound to measured data.
/// </summary>
public sealed class AcquisitionPlannerWindow : Window
{
    /// <summary>
    /// The proton gyromagnetic ratio in rad/(s·T), passed as γ to the b-value calculation.
    /// </summary>
    const double Gamma1H = 267.52218744e6;

    public AcquisitionPlannerWindow(Window owner, Action<ScientificReviewRecord> retain)
    {
        ArgumentNullException.ThrowIfNull(retain);
        Owner = owner; Width = 880; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.L("Planificador de adquisición (simulación)", "Acquisition planner (simulation)");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        // Local factory giving all six inputs the same width and spacing; the texts are the
        // default values shown when the window opens.
        TextBox Box(string v) => new() { Text = v, Width = 90, Margin = new Thickness(0, 0, 12, 4) };
        // The defaults are δ 2 ms, Δ 100 ms, 0.5 T/m maximum gradient, 16 levels and D from 0.01
        // to 1 in 10⁻⁹ m²/s.
        var delta = Box("2"); var bigDelta = Box("100"); var gmax = Box("0.5"); var levels = Box("16"); var dmin = Box("0.01"); var dmax = Box("1");
        var inputs = new WrapPanel();
        foreach (var (label, box) in new[] { ("δ (ms)", delta), ("Δ (ms)", bigDelta), ("g máx. (T/m)", gmax), (UiText.L("Niveles", "Levels"), levels), ("D mín. (10⁻⁹ m²/s)", dmin), ("D máx. (10⁻⁹ m²/s)", dmax) })
        { inputs.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 4) }); inputs.Children.Add(box); }
        var chart = new SimpleChart { Height = 300, XTitle = "b (s/m²)", YTitle = "I/I₀", Empty = UiText.L("Pulse Simular.", "Press Simulate.") };
        var verdict = ReviewLayout.Note(); var rationale = ReviewLayout.Multiline(); var error = ReviewLayout.Error();
        var simulate = ReviewLayout.Button(UiText.L("Simular", "Simulate")); var keep = ReviewLayout.Button(UiText.L("Conservar propuesta", "Retain proposal")); keep.IsEnabled = false;
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(ReviewLayout.Note(UiText.L("Propuesta prospectiva: no programa el instrumento ni cambia resultados.", "Prospective proposal: it does not program the instrument or change results.")));
        panel.Children.Add(inputs); panel.Children.Add(simulate); panel.Children.Add(chart); panel.Children.Add(verdict);
        panel.Children.Add(new TextBlock { Text = UiText.L("Motivo de la propuesta:", "Reason for the proposal:"), Margin = new Thickness(0, 6, 0, 2) }); panel.Children.Add(rationale);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; buttons.Children.Add(keep); buttons.Children.Add(close);
        panel.Children.Add(buttons); panel.Children.Add(error);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Shared between the two handlers. It holds the last successful simulation and is reset
        // before each new one, so Retain always stores what the chart currently shows.
        object? plan = null;
        simulate.Click += (_, _) =>
        {
            // Everything from a previous run is cleared first, so a failed simulation leaves no
            // stale plan that could be retained.
            error.Text = ""; keep.IsEnabled = false; plan = null; chart.Clear();
            try
            {
                // Uses the same comma-to-dot invariant parsing as the assignment window. Bad text
                // throws FormatException, which the filtered catch shows as a message.
                double N(TextBox b) => double.Parse(b.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                // Converts milliseconds to seconds and 10⁻⁹ m²/s to m²/s. The level count is
                // truncated, so "16.7" becomes 16.
                double d = N(delta) / 1000, D = N(bigDelta) / 1000, g = N(gmax), lo = N(dmin) * 1e-9, hi = N(dmax) * 1e-9; int n = (int)N(levels);
                // Invalid ranges throw FormatException on purpose, so they reach the same filtered
                // catch as parse errors.
                if (!(d > 0) || !(D > d) || !(g > 0) || n < 4 || n > 256 || !(lo > 0) || !(hi > lo)) throw new FormatException(UiText.L("Revise los valores: δ>0, Δ>δ, g>0, 4–256 niveles y 0<D mín.<D máx.", "Check the values: δ>0, Δ>δ, g>0, 4–256 levels and 0<D min<D max."));
                // Linear gradient ramp from 2 % to 98 % of the maximum, the usual DOSY ramp.
                var gradients = Enumerable.Range(0, n).Select(i => g * (.02 + .96 * i / (n - 1))).ToArray();
                // One b value per gradient level, in s/m², from the rectangular PGSE relation with
                // δ, Δ and γ.
                var b = EncodingPhysics.RectangularPgse(gradients, d, D, Gamma1H);
                // Attenuation is exp(−b·D) for the slowest and fastest D. With D min = 0.01·10⁻⁹
                // m²/s, the final slow point reaches 10 % only when the last b is at least ln 10 /
                // 1e-11, about 2.3·10¹¹ s/m².
                var slow = b.Select(x => Math.Exp(-x * lo)).ToArray(); var fast = b.Select(x => Math.Exp(-x * hi)).ToArray();
                chart.Add(b, slow, Brushes.SteelBlue, true); chart.Add(b, fast, Brushes.DarkOrange, true);
                // The slowest species should decay to at most ~10 % and the fastest keep several levels above ~5 %.
                int fastUseful = fast.Count(v => v >= .05);
                // slow[^1] is the attenuation at the largest gradient. Both conditions must hold
                // for the verdict to call the coverage adequate.
                bool ok = slow[^1] <= .1 && fastUseful >= 4;
                verdict.Text = string.Format(UiText.Culture, UiText.L("D mín.: señal final {0:P1} · D máx.: {1} niveles por encima del 5 %. {2}", "D min: final signal {0:P1} · D max: {1} levels above 5 %. {2}"),
                    slow[^1], fastUseful, ok ? UiText.L("Cobertura adecuada para ambos extremos.", "Adequate coverage for both ends.") : UiText.L("La rampa no cubre bien ambos extremos; ajuste Δ, δ o g.", "The ramp does not cover both ends well; adjust Δ, δ or g."));
                // Stores every input and derived array, so the retained record can be rebuilt and
                // checked without this window.
                plan = new { DeltaSeconds = d, BigDeltaSeconds = D, MaximumGradientTPerM = g, Levels = n, GradientsTPerM = gradients, BSPerM2 = b, DMinimum = lo, DMaximum = hi, FinalAttenuationSlow = slow[^1], FastUsefulLevels = fastUseful };
                keep.IsEnabled = true;
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or InvalidDataException) { error.Text = exception.Message; }
        };
        keep.Click += (_, _) =>
        {
            error.Text = "";
            // Returns silently when there is no plan; Retain is disabled in that state, so this
            // only guards the handler itself.
            if (plan is null) return;
            if (rationale.Text.Trim().Length == 0) { error.Text = UiText.L("Escriba el motivo.", "Write the reason."); return; }
            try
            {
                // Marked as an independent design simulation, with no fingerprint or original
                // hash, because it describes a planned acquisition and not measured data.
                var review = new ScientificReviewRecord { Kind = "acquisition-plan", SourceScope = "acquisition", IsIndependentDesignSimulation = true, SubjectJson = ReviewLayout.Json(plan), Rationale = rationale.Text.Trim() };
                review.Validate(); retain(review);
                // Retain is disabled after success, so the same plan is stored once; running
                // Simulate again enables it.
                error.Foreground = Brushes.SeaGreen; error.Text = UiText.L("Propuesta conservada.", "Proposal retained."); keep.IsEnabled = false;
            }
            catch (Exception exception) { error.Foreground = Brushes.Firebrick; error.Text = exception.Message; }
        };
    }
}
