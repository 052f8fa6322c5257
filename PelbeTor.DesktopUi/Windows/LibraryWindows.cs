/*
 * Three review windows, each built in code, themed after its owner, and laid out with ReviewLayout
 * helpers inside a scrolling StackPanel. Work that changes data is handed to caller callbacks:
 * reopening for projection components, save and edit for calibration revisions, and apply, delete
 * and save for probe profiles. Async callbacks receive a token that is cancelled when the window
 * closes, and their buttons are disabled while they run. Callback failures are shown as text in
 * the window rather than rethrown; file saving and reading of projection components is done here
 * with JsonDefaults.Options.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Inspection of the components of a saved lateral projection fit: each component's share of the
/// signal and its profile. It never refits. A live inspector is tied to its analysis revision and says
/// so when the main view has moved on; a saved analysis opened from a file is shown as an archive.
/// </summary>
public sealed class ProjectionComponentsWindow : Window
{
    /// <summary>
    /// The JSON shape written by the save button and read back by OpenSavedAsync; product and
    /// description travel with the components.
    /// </summary>
    sealed record SavedAnalysis(string Product, string Description, DosyProjectionComponents Components);
    /// <summary>
    /// Share is preformatted for display; Component is kept so the chart can draw its profile.
    /// </summary>
    sealed record Row(string EntityId, string BandId, string Share, DosyProjectionComponent Component);

    readonly DosyProjectionComponents _components;
    readonly string _product, _description;
    /// <summary>
    /// Null marks an archived analysis; otherwise it is asked again each time the window is
    /// activated.
    /// </summary>
    readonly Func<bool>? _isCurrent;
    readonly TextBlock _state = ReviewLayout.Note();

    public ProjectionComponentsWindow(Window owner, string product, DosyProjectionComponents components, string description, string? selectedEntityId,
        string? savedPath, Func<bool>? isCurrent, Action? reopen)
    {
        _components = components ?? throw new ArgumentNullException(nameof(components));
        _product = product; _description = description ?? ""; _isCurrent = isCurrent;
        Owner = owner; Width = 980; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = product + " · " + UiText.L("Componentes de la proyección", "Projection components");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        // AreaFraction is shown as a percentage with one decimal in the UI culture, for example
        // 0.4237 becomes 42.4 percent.
        var rows = components.Components.Select(c => new Row(c.EntityId, c.BandId, c.AreaFraction.ToString("P1", UiText.Culture), c)).ToArray();
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, ItemsSource = rows, MaxHeight = 240 };
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Componente", "Component"), nameof(Row.EntityId)));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Banda", "Band"), nameof(Row.BandId)));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Fracción de área", "Area fraction"), nameof(Row.Share)));
        var chart = new SimpleChart { Height = 300, XTitle = UiText.L("índice del eje", "axis index"), YTitle = UiText.L("perfil", "profile") };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(ReviewLayout.Note(_description));
        panel.Children.Add(ReviewLayout.Note(UiText.L("Revisión del análisis: ", "Analysis revision: ") + components.AnalysisRevision + (savedPath is null ? "" : " · " + savedPath)));
        panel.Children.Add(_state); panel.Children.Add(grid); panel.Children.Add(chart);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var save = ReviewLayout.Button(UiText.L("Guardar análisis…", "Save analysis…"));
        // Without a reopen callback the button stays disabled, so reopen! below is only reached
        // when a callback exists.
        var refresh = ReviewLayout.Button(UiText.L("Abrir de nuevo con la vista actual", "Reopen with the current view")); refresh.IsEnabled = reopen is not null;
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        buttons.Children.Add(save); buttons.Children.Add(refresh); buttons.Children.Add(close);
        panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        grid.SelectionChanged += (_, _) =>
        {
            chart.Clear();
            // The x values are point indices 0..n-1, so the profile is drawn against its index
            // rather than a physical axis.
            if (grid.SelectedItem is Row row) chart.Add(Enumerable.Range(0, row.Component.Profile.Length).Select(i => (double)i).ToArray(), row.Component.Profile, Brushes.SteelBlue, true);
        };
        // Preselects the component matching selectedEntityId, which draws its profile; with no
        // match or a null id nothing is selected and the chart stays empty.
        grid.SelectedItem = rows.FirstOrDefault(r => r.EntityId == selectedEntityId);
        // reopen runs before Close, so if it throws this window stays open and shows the error.
        refresh.Click += (_, _) => { try { reopen!(); Close(); } catch (Exception exception) { _state.Text = exception.Message; } };
        save.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "Projection component analysis|*.json", FileName = "projection-components.json" };
            if (dialog.ShowDialog(this) != true) return;
            // Uses the same options that OpenSavedAsync uses for reading, so the saved file can be
            // opened back into this window.
            try { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(new SavedAnalysis(_product, _description, _components), JsonDefaults.Options)); }
            catch (Exception exception) { _state.Text = exception.Message; }
        };
        // Re-checked on activation, so coming back after the main view has changed updates the
        // note.
        Activated += (_, _) => ShowState();
        ShowState();
    }

    void ShowState() => _state.Text = _isCurrent is null
        ? UiText.L("Análisis archivado: no está vinculado a la vista abierta.", "Archived analysis: not linked to the open view.")
        : _isCurrent() ? UiText.L("Coincide con la vista actual.", "Matches the current view.")
        : UiText.L("La vista principal ha cambiado: este análisis ya no corresponde a lo que se muestra.", "The main view has changed: this analysis no longer matches what is shown.");

    /// <summary>Opens an analysis saved by this window; it is read-only and linked to no live view.</summary>
    public static async Task<ProjectionComponentsWindow> OpenSavedAsync(Window owner, string product, string path)
    {
        // A file holding the JSON literal null deserializes to null and is rejected here;
        // malformed JSON raises the serializer's own exception to the caller.
        var saved = JsonSerializer.Deserialize<SavedAnalysis>(await File.ReadAllTextAsync(path), JsonDefaults.Options)
            ?? throw new InvalidDataException(UiText.L("Archivo de componentes vacío.", "Empty component file."));
        // A missing revision is taken as a sign that the file is not a component analysis.
        if (saved.Components is null || string.IsNullOrWhiteSpace(saved.Components.AnalysisRevision)) throw new InvalidDataException(UiText.L("El archivo no es un análisis de componentes.", "The file is not a component analysis."));
        // A null isCurrent and a null reopen put the window in archive mode with refresh disabled;
        // the file path is shown beside the revision.
        return new ProjectionComponentsWindow(owner, product, saved.Components, saved.Description, null, path, null, null);
    }
}

/// <summary>
/// Revisions of the family-map (MwOSY) calibration for the open map: the caller computes and saves a
/// verified calibration from the map, or a new revision that edits an earlier one. Revisions are never
/// replaced; each keeps its reason, actor and points.
/// </summary>
public sealed class FamilyMapCalibrationWindow : Window
{
    /// <summary>
    /// Created is preformatted from CreatedUtc with the invariant culture; Revision is kept for the
    /// edit callback.
    /// </summary>
    sealed record Row(string Created, string Family, int Points, string Reason, string Actor, FamilyMapCalibrationRevision Revision);

    public FamilyMapCalibrationWindow(Window owner, string product, DosyMapResult map, bool readOnly, IEnumerable<FamilyMapCalibrationRevision> revisions,
        Func<CancellationToken, Task> save, Func<FamilyMapCalibrationRevision, CancellationToken, Task> edit)
    {
        ArgumentNullException.ThrowIfNull(map); ArgumentNullException.ThrowIfNull(save); ArgumentNullException.ThrowIfNull(edit);
        Owner = owner; Width = 900; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = product + " · " + UiText.L("Calibración por familias (MwOSY)", "Family-map calibration (MwOSY)");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        // Newest revision first; the revisions sequence is read once, so the grid does not change
        // while the window is open.
        var rows = revisions.OrderByDescending(r => r.CreatedUtc).Select(r => new Row(r.CreatedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), r.Family, r.Points.Count, r.Reason, r.Actor, r)).ToArray();
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, ItemsSource = rows, MinHeight = 200 };
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Fecha (UTC)", "Date (UTC)"), nameof(Row.Created)));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Familia", "Family"), nameof(Row.Family)));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Puntos", "Points"), nameof(Row.Points)));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Motivo", "Reason"), nameof(Row.Reason), 320));
        grid.Columns.Add(ReviewLayout.Column(UiText.L("Autor", "Actor"), nameof(Row.Actor)));
        var status = ReviewLayout.Note(); var error = ReviewLayout.Error();
        // In read-only mode saving and editing stay disabled, including after Run restores the
        // buttons.
        var saveButton = ReviewLayout.Button(UiText.L("Guardar calibración verificada de este mapa", "Save verified calibration from this map")); saveButton.IsEnabled = !readOnly;
        var editButton = ReviewLayout.Button(UiText.L("Nueva revisión de la seleccionada", "New revision of the selected one")); editButton.IsEnabled = false;
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        // Shows the map folder and its input manifest hash so the user can tell which map the
        // revisions belong to.
        panel.Children.Add(ReviewLayout.Note(map.Folder + " · " + map.InputManifestSha256));
        panel.Children.Add(grid);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; buttons.Children.Add(saveButton); buttons.Children.Add(editButton); buttons.Children.Add(close);
        panel.Children.Add(buttons); panel.Children.Add(status); panel.Children.Add(error);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        grid.SelectionChanged += (_, _) => editButton.IsEnabled = !readOnly && grid.SelectedItem is Row;
        // Shared by save and edit: disables both buttons so a second click cannot start
        // overlapping work, ties cancellation to closing the window, ignores cancellation, shows
        // other errors, then restores the buttons and unhooks the Closed handler.
        async Task Run(Func<CancellationToken, Task> work)
        {
            error.Text = ""; saveButton.IsEnabled = editButton.IsEnabled = false;
            using var cancellation = new CancellationTokenSource();
            EventHandler cancel = (_, _) => cancellation.Cancel(); Closed += cancel;
            // The status is only set once the work has finished without an exception.
            try { await work(cancellation.Token); status.Text = UiText.L("Revisión guardada. Las anteriores se conservan.", "Revision saved. Earlier ones are kept."); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { error.Text = exception.Message; }
            finally { Closed -= cancel; saveButton.IsEnabled = !readOnly; editButton.IsEnabled = !readOnly && grid.SelectedItem is Row; }
        }
        saveButton.Click += async (_, _) => await Run(save);
        // The selected row is captured at click time, so changing the selection while the work
        // runs does not change which revision is edited.
        editButton.Click += async (_, _) => { if (grid.SelectedItem is Row row) await Run(ct => edit(row.Revision, ct)); };
    }
}

/// <summary>
/// Probe calibration library: the profiles (with their review state) and the acquisitions they could
/// serve; the chosen profile is applied by the caller. Optional delete/save callbacks enable those
/// actions; without them the library is browse-and-apply only.
/// </summary>
public sealed class ProbeLibraryWindow : Window
{
    /// <summary>
    /// Display strings for the grid, plus the profile itself for the callbacks.
    /// </summary>
    sealed record Row(string Name, string Probe, string Nucleus, string Method, string Coefficient, string Reviewed, CalibrationProfile Profile);

    /// <summary>
    /// profiles is an IList because a delete also removes the profile from the caller's list.
    /// </summary>
    public ProbeLibraryWindow(Window owner, string product, IList<CalibrationProfile> profiles, IReadOnlyList<NumericExperimentInfo> acquisitions,
        Func<CalibrationProfile, CancellationToken, Task> apply, Action<CalibrationProfile>? delete, Action<CalibrationProfile>? save, bool canApply)
    {
        ArgumentNullException.ThrowIfNull(profiles); ArgumentNullException.ThrowIfNull(apply);
        Owner = owner; Width = 1000; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = product + " · " + UiText.L("Biblioteca de sondas", "Probe library");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 220 };
        foreach (var (h, p) in new[] { (UiText.L("Nombre", "Name"), nameof(Row.Name)), (UiText.L("Sonda", "Probe"), nameof(Row.Probe)), (UiText.L("Núcleo", "Nucleus"), nameof(Row.Nucleus)), (UiText.L("Método", "Method"), nameof(Row.Method)), (UiText.L("Coeficiente", "Coefficient"), nameof(Row.Coefficient)), (UiText.L("Revisada", "Reviewed"), nameof(Row.Reviewed)) })
            grid.Columns.Add(ReviewLayout.Column(h, p));
        // Rebuilds all rows sorted by name, ignoring case in the current culture; Reviewed reads
        // "yes", followed by the library description when ProbeLibrary is set. Called at start and
        // after each delete.
        void Fill() => grid.ItemsSource = profiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new Row(p.Name, p.ProbeName, p.Nucleus, p.Method,
            p.Coefficient.ToString("G6", UiText.Culture), p.Reviewed ? UiText.L("sí", "yes") + (p.ProbeLibrary is { } c ? " · " + c.Describe() : "") : UiText.L("no", "no"), p)).ToArray();
        Fill();
        var detail = ReviewLayout.Note(); var error = ReviewLayout.Error();
        // Delete and Save are hidden when their callbacks are null, so delete! and save! below are
        // only reached with a callback.
        var applyButton = ReviewLayout.Button(UiText.L("Aplicar al análisis", "Apply to the analysis")); applyButton.Visibility = canApply ? Visibility.Visible : Visibility.Collapsed;
        var deleteButton = ReviewLayout.Button(UiText.L("Eliminar", "Delete")); deleteButton.Visibility = delete is null ? Visibility.Collapsed : Visibility.Visible;
        var saveButton = ReviewLayout.Button(UiText.L("Guardar", "Save")); saveButton.Visibility = save is null ? Visibility.Collapsed : Visibility.Visible;
        var close = ReviewLayout.Button(UiText.L("Cerrar", "Close")); close.IsCancel = true; close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(grid); panel.Children.Add(detail);
        // Acquisition numbers are joined with commas in the invariant culture; an empty list
        // leaves only the label.
        panel.Children.Add(ReviewLayout.Note(UiText.L("Adquisiciones del proyecto: ", "Project acquisitions: ") + string.Join(", ", acquisitions.Select(a => a.Number.ToString(CultureInfo.InvariantCulture)))));
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var b in new[] { applyButton, saveButton, deleteButton, close }) buttons.Children.Add(b);
        panel.Children.Add(buttons); panel.Children.Add(error);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        CalibrationProfile? Selected() => (grid.SelectedItem as Row)?.Profile;
        grid.SelectionChanged += (_, _) => detail.Text = Selected() is { } p
            ? $"{p.Name} · {p.Source} · {p.PulseProgram} · {p.GradientShape} · {p.SequenceFamily}/{p.Waveform} · G100 {p.Gradient100TPerM.ToString("G6", UiText.Culture)} T/m · {(p.ComparisonOnly ? UiText.L("sólo comparación", "comparison only") : "")}" : "";
        applyButton.Click += async (_, _) =>
        {
            error.Text = "";
            if (Selected() is not { } profile) { error.Text = UiText.L("Elija un perfil.", "Choose a profile."); return; }
            // Comparison-only profiles are refused here, before the apply callback is called.
            if (profile.ComparisonOnly) { error.Text = UiText.L("Este perfil es sólo de comparación y no se aplica.", "This profile is for comparison only and is not applied."); return; }
            applyButton.IsEnabled = false;
            using var cancellation = new CancellationTokenSource();
            EventHandler cancel = (_, _) => cancellation.Cancel(); Closed += cancel;
            // Apply runs only once at a time because its button is disabled until the callback
            // finishes; on success the window closes.
            try { await apply(profile, cancellation.Token); DialogResultIfModal(); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { error.Text = exception.Message; }
            finally { Closed -= cancel; applyButton.IsEnabled = true; }
        };
        deleteButton.Click += (_, _) =>
        {
            if (Selected() is not { } profile) return;
            // The callback runs first, so if it throws, the local list and the grid are left
            // unchanged.
            try { delete!(profile); profiles.Remove(profile); Fill(); } catch (Exception exception) { error.Text = exception.Message; }
        };
        saveButton.Click += (_, _) =>
        {
            if (Selected() is not { } profile) return;
            try { save!(profile); } catch (Exception exception) { error.Text = exception.Message; }
        };
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and throws
    /// InvalidOperationException otherwise, in which case the window is closed directly.
    /// </summary>
    void DialogResultIfModal() { try { DialogResult = true; } catch (InvalidOperationException) { Close(); } }
}
