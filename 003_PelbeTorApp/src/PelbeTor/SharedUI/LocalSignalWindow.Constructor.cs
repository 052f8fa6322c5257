using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.SharedUI;

// The full constructor that the short one and DosyWindow.OpenLocalSignal call.
public sealed partial class LocalSignalWindow
{
    /// <param name="compoundReference">Response basis of the molecular measure; null keeps the analysis' own contract.</param>
    /// <param name="scientificReviewContext">Acquisition fingerprint saved with the local review.</param>
    /// <param name="spectralModel">D→M transform whose centres must reproduce <paramref name="massAxis"/>; null publishes no Mn/Mw.</param>
    /// <param name="protocolOriginalContentHash">Original-file content hash saved with the local review.</param>
    /// <remarks>
    /// acceptedMask and the scientific-review callbacks (accept, protocol verification, export, history,
    /// project interpretation, experimental publication) are taken as the callers give them; this
    /// window has no review surface that uses them, so they are not kept.
    /// </remarks>
    public LocalSignalWindow(Window owner, DosyMapResult map, int column, LocalSignalAnalysis analysis, double[]? massAxis, double? viscosity,
        double? temperature = null, bool[]? references = null, string? compoundReference = null, bool[]? acceptedMask = null,
        string scientificReviewContext = "", Func<double[], double[]>? spectralModel = null,
        Action<ScientificReviewRecord>? acceptProjectPreparedScientificReview = null,
        Func<ScientificReviewRecord, CancellationToken, Task>? protocolPreparedScientificReview = null,
        string? protocolOriginalContentHash = null, Action<ScientificExchangeReference>? onExportScientificReference = null,
        Action? onScientificHistoryChanged = null, bool affectProjectInterpretation = false,
        Func<int, string>? appliedScientificReviewSummary = null,
        Func<IEnumerable<ScientificReviewRecord>>? getScientificVersions = null,
        Func<IEnumerable<ScientificReviewApplication>>? getScientificApplications = null,
        Action<ScientificReviewRecord>? publishExperimentalScientificReview = null)
    {
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        Owner = owner;
        this.map = map; this.analysis = analysis; this.massAxis = massAxis; this.viscosity = viscosity;
        // Without an explicit temperature the map's own output temperature is the one its D values refer to.
        this.temperature = temperature ?? map.OutputTemperatureK;
        molecularTransform = spectralModel;
        responseBasis = compoundReference!;
        appliedReviewSummary = appliedScientificReviewSummary;
        reviewHistory = getScientificVersions;
        applicationHistory = getScientificApplications;
        acquisitionFingerprint = scientificReviewContext ?? "";
        originalContentHash = protocolOriginalContentHash ?? "";
        referenceColumns = references is { } r && r.Length == map.Ppm.Length ? r : new bool[map.Ppm.Length];

        Title = UiText.L("Revisión local de señal", "Local signal review");
        Width = 980; Height = 680;
        for (int i = 0; i < map.Ppm.Length; i++)
            choice.Items.Add(new Bin(i, map.Ppm[i].ToString("F4", CultureInfo.InvariantCulture) + " ppm" + (referenceColumns[i] ? " · " + UiText.L("referencia", "standard") : "")));
        choice.SelectedIndex = column;
        save.Content = UiText.L("Guardar revisión local", "Save local review");
        cancel.Content = UiText.L("Cancelar", "Cancel");
        exportAttenuation.Content = UiText.L("Exportar atenuación PNG", "Export attenuation PNG");
        exportDistribution.Content = UiText.L("Exportar distribución PNG", "Export distribution PNG");
        cancel.IsEnabled = false; progress.IsIndeterminate = true; progress.Height = 6; progress.Visibility = Visibility.Collapsed;
        foreach (var b in new[] { save, cancel, exportAttenuation, exportDistribution }) { b.Margin = new Thickness(8, 0, 0, 0); b.Padding = new Thickness(10, 3, 10, 3); }

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(new TextBlock { Text = UiText.L("Columna del mapa: ", "Map column: "), VerticalAlignment = VerticalAlignment.Center });
        foreach (UIElement e in new UIElement[] { choice, cancel, save, exportAttenuation, exportDistribution }) bar.Children.Add(e);
        var charts = new UniformGrid { Columns = 2, MinHeight = 300 };
        charts.Children.Add(attenuation); charts.Children.Add(distribution);
        var top = new StackPanel();
        foreach (UIElement e in new UIElement[] { bar, status, progress }) top.Children.Add(e);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        var scroll = new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 220 };
        DockPanel.SetDock(scroll, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(scroll); root.Children.Add(charts);
        Content = root;

        ClearResult();
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => cancellation?.Cancel();
        exportAttenuation.Click += (_, _) => ExportChart(attenuation, "attenuation");
        exportDistribution.Click += (_, _) => ExportChart(distribution, "distribution");
        // Each new column is calculated on its own; CalculateAsync ignores a change while one runs.
        choice.SelectionChanged += (_, _) => _ = CalculateAsync();
        Closed += (_, _) => cancellation?.Cancel();
        Initialization = CalculateAsync();
    }

    private sealed partial class SignalChart
    {
        /// <summary>Writes the chart as drawn on screen, at the export's pixel width (PngPlotExporter scales it).</summary>
        public void ExportPng(string path, PngExportOptions options, bool overwrite = false)
        {
            Dispatcher.VerifyAccess(); ArgumentNullException.ThrowIfNull(options);
            PngPlotExporter.Export(path, this, options, OnRender, overwrite);
        }
    }
}
