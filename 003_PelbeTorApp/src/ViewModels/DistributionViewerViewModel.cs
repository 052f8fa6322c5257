/*
 * Keeps a list of distribution rows built from analysis records. It filters them by resin and
 * ramp, and rebuilds the plot arrays, overlays and a component table whenever a filter, toggle or
 * row visibility changes. AddRecords merges incoming records into Rows by folder and suffix, then
 * refreshes the resin and ramp option lists. Refresh is where curves, table, status and warnings
 * are recomputed; it then raises property changes and CurvesChanged. Filters are stored as indices
 * into their option lists, and index 0 of Resins and Ramps means no filter. The _bulk flag holds
 * back per-row refreshes while Select toggles many rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed class DistributionViewerViewModel : ObservableObject
{
    /// <summary>
    /// Indices into Resins, Ramps and Normalizations; the Selected* properties translate option
    /// objects to and from these.
    /// </summary>
    private int _resinIndex, _rampIndex, _normalizationIndex;
    private bool _showComponents = true, _showGaussian;
    private DistributionRow? _selectedSignal;
    /// <summary>
    /// True only inside Select, so the Visible handlers attached in AddRecords skip Refresh until
    /// the loop ends, giving one refresh instead of one per row.
    /// </summary>
    private bool _bulk;
    public ObservableCollection<DistributionRow> Rows { get; } = new();
    /// <summary>
    /// The first entry, with an empty value, stands for all resins. Matches treats index 0 as no
    /// filter, and UpdateRamps keeps entry 0 of Ramps when it rebuilds that list.
    /// </summary>
    public ObservableCollection<DistributionFilterOption> Resins { get; } = [new("", "Todas las resinas")];
    public ObservableCollection<DistributionFilterOption> Ramps { get; } = [new("", "Todas las rampas")];
    public DistributionFilterOption[] Normalizations { get; } = [new("maximum", "Máximo = 1"), new("sum", "Fracción por bin")];
    public ICollectionView FilteredRows { get; }
    /// <summary>
    /// Changing resin resets the ramp field to 0 directly, before Ramps is rebuilt, so the ramp
    /// index never points past a shorter list; its notifications are raised by hand. Negative
    /// values such as -1 are ignored.
    /// </summary>
    public int ResinIndex { get => _resinIndex; set { if (value >= 0 && SetProperty(ref _resinIndex, value)) { _rampIndex = 0; UpdateRamps(); OnPropertyChanged(nameof(RampIndex)); OnPropertyChanged(nameof(SelectedResin)); OnPropertyChanged(nameof(SelectedRamp)); Refresh(); } } }
    public int RampIndex { get => _rampIndex; set { if (value >= 0 && SetProperty(ref _rampIndex, value)) { OnPropertyChanged(nameof(SelectedRamp)); Refresh(); } } }
    public int NormalizationIndex { get => _normalizationIndex; set { if (value >= 0 && SetProperty(ref _normalizationIndex, value)) { OnPropertyChanged(nameof(SelectedNormalization)); Refresh(); } } }
    /// <summary>
    /// An option not in the list gives IndexOf -1, which the index setter rejects, so the selection
    /// stays unchanged.
    /// </summary>
    public DistributionFilterOption? SelectedResin { get => Resins.ElementAtOrDefault(_resinIndex); set { if (value is not null) ResinIndex = Resins.IndexOf(value); } }
    public DistributionFilterOption? SelectedRamp { get => Ramps.ElementAtOrDefault(_rampIndex); set { if (value is not null) RampIndex = Ramps.IndexOf(value); } }
    public DistributionFilterOption? SelectedNormalization { get => Normalizations.ElementAtOrDefault(_normalizationIndex); set { if (value is not null) NormalizationIndex = Array.IndexOf(Normalizations, value); } }
    public bool ShowComponents { get => _showComponents; set { if (SetProperty(ref _showComponents, value)) Refresh(); } }
    public bool ShowGaussian { get => _showGaussian; set { if (SetProperty(ref _showGaussian, value)) Refresh(); } }
    public DataView? Components { get; private set; }
    public event EventHandler? CurvesChanged;
    public DistributionRow? SelectedSignal { get => _selectedSignal; set { if (SetProperty(ref _selectedSignal, value)) OnPropertyChanged(nameof(AppliedSelectionText)); } }
    /// <summary>
    /// Reads the saved summary row at position PeakNumber - 1, so peak 1 uses row 0. A missing row
    /// gives empty text. A SelectedComponentNumber of "0" or absent means the historical global
    /// result is stored; otherwise the text names the saved component and whether it counts in the
    /// resin summary.
    /// </summary>
    public string? AppliedSelectionText { get { var row = SelectedSignal?.Record.Results.Summary.Rows.ElementAtOrDefault(SelectedSignal.Record.PeakNumber - 1); if (row is null) return ""; var number = row.GetValueOrDefault("SelectedComponentNumber", "0"); return number == "0" ? UiText.T("Guardado: resultado global histórico. Pulse Detectar / aplicar para actualizarlo.") : UiText.F($"Guardado: C{number}. El selector es un borrador hasta pulsar Aplicar.") + " " + UiText.T(ResinSummary.IsIncluded(row) ? "Incluida en el resumen de la resina." : "Señal independiente, fuera del resumen de la resina."); } }
    public string ApplyLabel => UiText.T("Detectar / aplicar a rampas visibles");
    public string SelectionTitle => UiText.T("Componente utilizada en los cálculos");
    public string SelectionHelp => UiText.T("Por defecto se usa la mayor área de señal. Puede elegir otra componente por señal. Aplicar crea una revisión y un informe sin repetir TRAIn; conserva los resultados globales.");
    public string OpenReportsLabel => UiText.T("Abrir informes de la revisión");
    public string InclusionLabel => UiText.T("Incluir esta señal en el resumen de la resina");
    public string InclusionHelp => UiText.T("Desmarcar conserva todos sus resultados como señal independiente. Solo cambia las medias, desviaciones y extremos de la resina. Pulse Aplicar para guardar. Las casillas de la izquierda solo controlan la visualización.");
    /// <summary>
    /// Folders of rows that are both checked visible and pass the current filter, with folders
    /// differing only in letter case counted once.
    /// </summary>
    public string[] VisibleFolders() => Rows.Where(r => r.Visible && Matches(r)).Select(r => r.Record.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// ChoicesFor and InclusionsFor use the same case-insensitive folder match and PeakNumber
    /// order, so their arrays line up index by index.
    /// </summary>
    public int[] ChoicesFor(string folder) => Rows.Where(r => r.Record.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.Record.PeakNumber).Select(r => r.SelectedChoice.Number).ToArray();
    public bool[] InclusionsFor(string folder) => Rows.Where(r => r.Record.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.Record.PeakNumber).Select(r => r.IncludedInResinSummary).ToArray();
    /// <summary>
    /// D, M and Y come from the first curve Refresh builds; every later curve goes to DOverlays and
    /// MOverlays.
    /// </summary>
    public double[] D { get; private set; } = [];
    public double[] M { get; private set; } = [];
    public double[] Y { get; private set; } = [];
    public IReadOnlyList<PlotCurve> DOverlays { get; private set; } = [];
    public IReadOnlyList<PlotCurve> MOverlays { get; private set; } = [];
    public Brush PrimaryColor { get; private set; } = Brushes.Teal;
    public string Status { get; private set; } = "";
    public string ModelWarnings { get; private set; } = "";
    /// <summary>
    /// Colors are assigned by row count at insertion; with eight entries the ninth new row reuses
    /// the first color.
    /// </summary>
    private static readonly string[] Palette = ["#12608A", "#DB6D25", "#159A89", "#9C5298", "#A99417", "#D04057", "#596EC6", "#578E39"];
    public DistributionViewerViewModel()
    {
        // The default view wraps Rows, and its Filter uses the same Matches as Refresh and
        // VisibleFolders, so the grid and the plot agree.
        FilteredRows = CollectionViewSource.GetDefaultView(Rows);
        FilteredRows.Filter = o => Matches((DistributionRow)o);
        SelectAllCommand = new RelayCommand(_ => Select(true));
        SelectNoneCommand = new RelayCommand(_ => Select(false));
    }
    /// <summary>
    /// A row passes when a filter index is 0 or below, or when its resin or ramp equals the
    /// selected option's value.
    /// </summary>
    private bool Matches(DistributionRow row) => (_resinIndex <= 0 || row.Record.Resin == Resins.ElementAtOrDefault(_resinIndex)?.Value) && (_rampIndex <= 0 || row.Record.Ramp == Ramps.ElementAtOrDefault(_rampIndex)?.Value);
    private void UpdateRamps()
    {
        // Ramps found among rows of the selected resin, or among all rows at index 0, in order of
        // first appearance.
        var ramps = Rows.Where(r => _resinIndex == 0 || r.Record.Resin == Resins.ElementAtOrDefault(_resinIndex)?.Value).Select(r => r.Record.Ramp).Distinct().ToArray();
        // The list is rebuilt, keeping entry 0, only when its values differ, so the collection
        // raises no change events when the ramps are the same.
        if (!Ramps.Skip(1).Select(r => r.Value).SequenceEqual(ramps)) { while (Ramps.Count > 1) Ramps.RemoveAt(Ramps.Count - 1); foreach (var ramp in ramps) Ramps.Add(new(ramp, null)); }
    }
    /// <summary>
    /// Only rows that pass the filter change; rows hidden by the filter keep their Visible state.
    /// </summary>
    private void Select(bool value) { _bulk = true; foreach (var row in Rows.Where(Matches)) row.Visible = value; _bulk = false; Refresh(); }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }
    public void AddRecords(IEnumerable<DistributionRecord> records)
    {
        // The selection is remembered by folder and peak because matching rows are replaced by new
        // instances below.
        var selectedFolder = SelectedSignal?.Record.Folder; var selectedPeak = SelectedSignal?.Record.PeakNumber;
        foreach (var record in records)
        {
            var oldRow = Rows.FirstOrDefault(r => r.Record.Folder == record.Folder && r.Record.Suffix == record.Suffix);
            // A replaced row keeps the old row's color and Visible flag; only a new record takes
            // the next palette color.
            var r = new DistributionRow(record, (Brush)new BrushConverter().ConvertFrom(Palette[Rows.Count % Palette.Length])!); if (oldRow is not null) r = new DistributionRow(record, oldRow.Color) { Visible = oldRow.Visible };
            // Each new row refreshes the view when its Visible changes, unless a bulk change is
            // running.
            r.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DistributionRow.Visible) && !_bulk) Refresh(); };
            if (oldRow is null) Rows.Add(r); else Rows[Rows.IndexOf(oldRow)] = r;
        }
        // If no row matches, SelectedSignal becomes null and Refresh later picks the first
        // matching row.
        if (selectedFolder is not null) SelectedSignal = Rows.FirstOrDefault(r => r.Record.Folder == selectedFolder && r.Record.PeakNumber == selectedPeak);
        // Resins are only added, never removed, even when no row uses them any more.
        foreach (var resin in Rows.Select(r => r.Record.Resin).Distinct())
            if (!Resins.Any(r => r.Value == resin)) Resins.Add(new(resin, null));
        // After Ramps is rebuilt the stored indices may refer to different options, so both
        // selections are re-notified.
        UpdateRamps(); OnPropertyChanged(nameof(SelectedResin)); OnPropertyChanged(nameof(SelectedRamp)); Refresh();
    }
    public void Refresh()
    {
        FilteredRows.Refresh();
        var visible = Rows.Where(r => r.Visible && Matches(r)).ToArray();
        // Keeps the selection inside the filter, falling back to the first matching row whether or
        // not it is visible, or null.
        if (SelectedSignal is null || !Matches(SelectedSignal)) SelectedSignal = Rows.FirstOrDefault(Matches);
        var dc = new List<PlotCurve>(); var mc = new List<PlotCurve>();
        // The table has three fixed columns and then one per name in columns; every row added
        // below must follow that order.
        var table = new DataTable(); var columns = new[] { "ComponentNumber", "ComponentSignalFraction", "ComponentAverageD_1e9m2s", "ComponentRhAngstrom", "WeightAverageMolecularWeightDa", "PrimaryMolecularWeightDa", "PDI", "SigmaLogFilteredDa", "GaussianRelativeError", "ComponentStatus", "IsBoundaryComponent", "ComponentEligibleForSummary" };
        table.Columns.Add(UiText.T("Resina / rampa / señal")); table.Columns.Add(UiText.T("Utilizada en el informe")); table.Columns.Add(UiText.T("Destino guardado")); foreach (var column in columns) table.Columns.Add(UiText.T(ResultPresentation.Label(column)));
        foreach (var row in visible)
        {
            // The maximum option divides by the largest finite value of Original, the sum option
            // by the total of finite values. For Original [2, 6, 4], maximum gives [0.33, 1, 0.67]
            // and sum gives [0.17, 0.5, 0.33]. A scale of zero or less falls back to 1. Component
            // and Gaussian curves reuse this scale, so they stay comparable to the original.
            var r = row.Record; var scale = _normalizationIndex == 0 ? r.Original.Where(double.IsFinite).DefaultIfEmpty(0).Max() : r.Original.Where(double.IsFinite).Sum(); scale = scale > 0 ? scale : 1;
            // Each call appends one curve to both lists with the same Y values, so dc and mc stay
            // index-aligned.
            void add(double[] weights, Brush brush, bool dashed = false) { var values = weights.Select(v => v / scale).ToArray(); dc.Add(new(r.Diffusion, values, brush, dashed, false, false)); mc.Add(new(r.Mass, values, brush, dashed, false, false)); }
            add(r.Original, row.Color);
            if (ShowComponents || ShowGaussian) foreach (var prefix in r.Results.ComponentDistributions.Columns.Where(c => c.StartsWith($"Assigned_{r.Suffix}_C", StringComparison.Ordinal)))
            {
                // tail drops the nine-character "Assigned_" prefix and number is the text after
                // the last "_C"; "Assigned_A_C2" gives tail "A_C2" and number "2". Boundary status
                // comes from the Components row with the same source peak and component number.
                var tail = prefix[9..]; var number = tail[(tail.LastIndexOf("_C", StringComparison.Ordinal) + 2)..]; var isBoundary = r.Results.Components.Rows.Any(c => c.GetValueOrDefault("SourcePeakNumber") == r.PeakNumber.ToString() && c.GetValueOrDefault("ComponentNumber") == number && c.GetValueOrDefault("IsBoundaryComponent") is "1" or "true");
                // Boundary components are drawn dashed in dark orange, others dashed in the row's
                // color.
                if (ShowComponents) add(r.Results.ComponentDistributions.GetNumericColumn(prefix), isBoundary ? Brushes.DarkOrange : row.Color, true);
                // The Gaussian curve is the column "Gaussian_" plus the same tail, skipped for
                // boundary components.
                if (ShowGaussian && !isBoundary) add(r.Results.ComponentDistributions.GetNumericColumn("Gaussian_" + tail), Brushes.DarkGray, true);
            }
            // One table row per component of this peak; a check mark marks the component whose
            // number equals the saved SelectedComponentNumber.
            foreach (var component in r.Results.Components.Rows.Where(c => c.GetValueOrDefault("SourcePeakNumber") == r.PeakNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            { var values = new object?[] { r.Identity, r.Results.Summary.Rows.ElementAtOrDefault(r.PeakNumber - 1)?.GetValueOrDefault("SelectedComponentNumber") == component.GetValueOrDefault("ComponentNumber") ? "✓" : "—", UiText.T(ResinSummary.IsIncluded(r.Results.Summary.Rows.ElementAtOrDefault(r.PeakNumber - 1)) ? "Resumen de la resina" : "Señal independiente") }.Concat(columns.Select(c => (object?)UiText.T(ResultPresentation.Format(c, component.GetValueOrDefault(c, ""), UiText.Culture)))).ToArray(); table.Rows.Add(values); }
        }
        // With no visible rows these arrays are empty and PrimaryColor falls back to teal.
        D = dc.FirstOrDefault()?.X ?? [];
        M = mc.FirstOrDefault()?.X ?? [];
        Y = dc.FirstOrDefault()?.Y ?? [];
        PrimaryColor = dc.FirstOrDefault()?.Brush ?? Brushes.Teal;
        DOverlays = dc.Skip(1).ToArray(); MOverlays = mc.Skip(1).ToArray();
        Components = table.DefaultView;
        // Counts visible rows whose Components table has no rows, reported in Status.
        var missing = visible.Count(r => !r.Record.Results.Components.HasRows);
        // Counts visible rows whose diagnostics for this peak have a status containing
        // "inadequate" or "unresolved".
        var boundary = visible.Count(r => r.Record.Results.ComponentDiagnostics.Rows.Any(c => c.GetValueOrDefault("PeakNumber") == r.Record.PeakNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) && (c.GetValueOrDefault("ComponentStatus","").Contains("inadequate") || c.GetValueOrDefault("ComponentStatus","").Contains("unresolved", StringComparison.OrdinalIgnoreCase))));
        ModelWarnings = boundary > 0 ? UiText.T("Revise los diagnósticos de ajuste. Una aproximación gaussiana imperfecta no elimina un máximo resuelto. Los resultados históricos requieren detectar/aplicar para actualizarse.") : "";
        // The boundary explanation is put first, ahead of any diagnostic warning already set.
        if (visible.Any(r => r.Record.Results.Components.Rows.Any(c => c.GetValueOrDefault("SourcePeakNumber") == r.Record.PeakNumber.ToString() && c.GetValueOrDefault("IsBoundaryComponent") is "1" or "true"))) ModelWarnings = UiText.T("Naranja discontinuo: señal de borde no resuelta, conservada fuera de las componentes utilizables. No tiene momentos moleculares válidos.") + " " + ModelWarnings;
        Status = UiText.F($"{visible.Length} señales visibles · {table.Rows.Count} componentes · {missing} señales sin separación guardada");
        // This note is appended on a new line, with its language picked from UiText.Language.
        if (visible.Any(r => r.Record.Contract is not null)) ModelWarnings += (ModelWarnings.Length > 0 ? "\n" : "") + (UiText.Language == "es" ? "Distribuciones: amplitud integrada por bin, no densidad. Ponderación en la ficha de cada señal. Histórico 1 % y laboratorio 0 % se conservan separados; M(D central) no es Mn/Mw." : "Distributions: integrated bin amplitude, not density. Each signal card states its weighting. Historical 1% and laboratory 0% remain separate; M(central D) is not Mn/Mw.");
        // Notifications are raised only after every value is set, so bindings read a matching set;
        // CurvesChanged then tells plot code to redraw.
        foreach (var name in new[] { nameof(D), nameof(M), nameof(Y), nameof(PrimaryColor), nameof(DOverlays), nameof(MOverlays), nameof(Components), nameof(Status), nameof(ModelWarnings) }) OnPropertyChanged(name);
        CurvesChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Ends with Refresh so the table headers, status and warnings are rebuilt in the new language.
    /// </summary>
    public void RefreshLanguage() { foreach (var option in Resins.Concat(Ramps).Concat(Normalizations)) option.RefreshLanguage(); foreach (var row in Rows) row.RefreshLanguage(); foreach (var choice in Rows.SelectMany(r => r.Choices)) choice.RefreshLanguage(); foreach (var n in new[] { nameof(ApplyLabel), nameof(SelectionTitle), nameof(SelectionHelp), nameof(OpenReportsLabel), nameof(AppliedSelectionText), nameof(InclusionLabel), nameof(InclusionHelp) }) OnPropertyChanged(n); Refresh(); }

    /// <summary>
    /// Describes the curves that are visible and pass the filter, pairing each draft selection and
    /// inclusion with the saved one. The component distribution hash is computed only when that CSV
    /// exists in the output directory, otherwise null, and ExportedAt is the current UTC time of
    /// each call.
    /// </summary>
    public object ExportProvenance() => new
    {
        AppVersion = "0.51.71",
        ExportedAt = DateTimeOffset.UtcNow,
        VisibilityNormalization = NormalizationIndex == 0 ? "maximum" : "sum-of-bins",
        ShowComponents,
        ShowGaussian,
        Curves = Rows.Where(r => r.Visible && Matches(r)).Select(r => new
        {
            Folder = r.Record.Folder,
            Signal = r.Record.Signal,
            SourceHash = r.Record.SourceHash,
            Calibration = r.Record.Calibration,
            RunStatus = r.Record.RunStatus,
            Contract = r.Record.Contract,
            OutputDirectory = r.Record.Results.OutputDirectory,
            SelectedComponentNumber = r.SelectedChoice.Number,
            AppliedSelectedComponentNumber = r.Record.Results.Summary.Rows.ElementAtOrDefault(r.Record.PeakNumber - 1)?.GetValueOrDefault("SelectedComponentNumber"),
            IncludedInResinSummary = r.IncludedInResinSummary,
            AppliedIncludedInResinSummary = ResinSummary.IsIncluded(r.Record.Results.Summary.Rows.ElementAtOrDefault(r.Record.PeakNumber - 1)),
            ComponentDistributionHash = File.Exists(Path.Combine(r.Record.Results.OutputDirectory, "distribuciones_componentes.csv"))
                ? TraceabilityService.ComputeFileSha256(Path.Combine(r.Record.Results.OutputDirectory, "distribuciones_componentes.csv")) : null
        }).ToArray()
    };
}
