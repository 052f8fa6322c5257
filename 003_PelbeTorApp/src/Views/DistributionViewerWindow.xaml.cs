/*
 * Loads saved distribution results from result folders, plots them, exports the chart as a PNG
 * with a provenance JSON beside it, and reruns component revisions for the visible results. The
 * constructor subscribes to view-model and language events and removes both subscriptions on
 * Closed. Closing is refused while WindowActivity reports the window busy. LoadFoldersAsync reads
 * archives on a worker thread and then passes the records to the view model. ApplyComponentsAsync
 * revises folders one at a time, reloads each one, and then sends the successful folders through
 * CommitResultsAsync, reporting at most one error at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using PelbeTor.App.Controls;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow
{
}

public partial class DistributionViewerWindow
{
    public DistributionViewerWindow(DistributionViewerViewModel? viewModel = null)
    {
        // A null argument gives the window its own default view model.
        ViewModel = viewModel ?? new DistributionViewerViewModel();
        InitializeComponent();
        DataContext = ViewModel;
        // BeatrixContext is registered as a method, so the advice snapshot is built each time it
        // is requested and reflects the current selection.
        SecondaryAdvisor.Register(this, BeatrixContext);
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiText.Culture.Name);
        // UiText.LanguageChanged is a static event and keeps this window reachable through its
        // handler, which is why the Closed handler below removes it.
        ViewModel.CurvesChanged += CurvesChanged;
        UiText.LanguageChanged += LanguageChanged;
        Closed += (_, _) =>
        {
            ViewModel.CurvesChanged -= CurvesChanged;
            UiText.LanguageChanged -= LanguageChanged;
        };
        // Blocks closing while a WindowActivity is running, so a background load or revision is
        // not cut off with the window.
        Closing += (_, e) => { if (WindowActivity.IsBusy(this)) e.Cancel = true; };
        // Fits the plots only after layout exists.
        Loaded += (_, _) => Fit();
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiText.Culture.Name);
        ViewModel.RefreshLanguage();
    }

    /// <summary>
    /// Queued at ContextIdle so the fit runs after bindings and layout have absorbed the new
    /// curves, not before them.
    /// </summary>
    private void CurvesChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(Fit, System.Windows.Threading.DispatcherPriority.ContextIdle);

    private void Fit()
    {
        DiffusionOverlayPlot.FocusOnSignal();
        MassOverlayPlot.FocusOnSignal();
    }

    private void Fit_Click(object sender, RoutedEventArgs e) => Fit();

    public async Task LoadFoldersAsync(IEnumerable<string> folders)
    {
        using var activity = WindowActivity.Begin(this, "Leyendo distribuciones guardadas", "Reading saved distributions");
        // Distinct ignores case, so the same folder spelled with different casing loads once.
        // ToArray runs the lazy SelectMany inside Task.Run, so every archive read happens on the
        // worker thread instead of when the view model enumerates.
        var records = await Task.Run(() => folders.Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(DistributionArchive.Load).ToArray());
        ViewModel.AddRecords(records);
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = UiText.T("Carpeta de resultados o lote") };
        // A cancelled dialog does nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var activity = WindowActivity.Begin(this, "Buscando carpetas de resultados", "Finding result folders");
            // Failures in folder discovery or in loading both end in the warning box below.
            var folders = await Task.Run(() => DistributionArchive.DiscoverFolders(dialog.FolderName));
            await LoadFoldersAsync(folders);
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // These are set only inside the save callback, so saved stays null unless the callback
            // ran to its last line.
            string? saved = null;
            object? provenance = null;
            PngExportDialog.SavePlot(this, DistributionCharts, "ResinDrareDex_distributions.png", (path, options) =>
            {
                // Provenance is captured before the image is written, from the same view-model
                // state.
                provenance = ViewModel.ExportProvenance();
                PngPlotExporter.Export(path, DistributionCharts, options);
                saved = path;
            });
            if (saved is not null)
            {
                using var activity = WindowActivity.Begin(this, "Guardando trazabilidad de la figura", "Saving figure provenance");
                // The provenance sits next to the image, for example
                // "ResinDrareDex_distributions.png.json". Here provenance is non-null because it
                // was assigned earlier in the same callback that set saved.
                await TraceabilityService.WriteJsonAndHashAsync(saved + ".json", provenance!, CancellationToken.None);
            }
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Components_AutoGeneratingColumn(object? sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
        // The column whose header equals the translated resin/ramp/signal label gets 280 px. Every
        // other column gets 145 px.
        e.Column.Width = new System.Windows.Controls.DataGridLength(e.PropertyName == UiText.T("Resina / rampa / señal") ? 280 : 145);
        e.Column.MinWidth = 110;
        // Rows are bound through their indexer with the column name as key, e.g. "[Mn]", instead
        // of through a CLR property.
        if (e.Column is System.Windows.Controls.DataGridTextColumn text)
            text.Binding = new Binding("[" + e.PropertyName + "]");
    }

    private async void ApplyComponents_Click(object sender, RoutedEventArgs e)
        => await ApplyComponentsAsync(false);

    private async void ReviseCensoredComponents_Click(object sender, RoutedEventArgs e)
        => await ApplyComponentsAsync(true);

    /// <summary>
    /// When set, this replaces the confirmation dialog. A false result cancels the new-protocol
    /// revision.
    /// </summary>
    public Func<string, bool>? ConfirmComponentProtocolChange { get; set; }

    internal async Task ApplyComponentsAsync(bool newProtocol)
    {
        var folders = ViewModel.VisibleFolders();
        // With no visible results, nothing is confirmed or revised.
        if (folders.Length == 0) return;
        if (newProtocol)
        {
            var message = UiText.Language == "es"
                ? $"Crear una revisión nueva de componentes para {folders.Length} resultados visibles con el protocolo de colas censuradas. Se conservan exactamente la inversión, atenuaciones, calibración y revisiones anteriores. Se vuelve a elegir la cuenca interior principal; un número C anterior no se reutiliza como identidad. Las colas abiertas quedan separadas sin Mn, Mw ni Đ completos válidos. No es identificación de especies. ¿Continuar?"
                : $"Create a new component revision for {folders.Length} visible results using the censored-tail protocol. Inversions, attenuations, calibration and previous revisions are retained exactly. The main interior basin is selected anew; an old C number is not reused as identity. Open tails remain separate without valid complete Mn, Mw or Đ. This does not identify species. Continue?";
            // A local copy is read once, so the null check and the call use the same delegate.
            var confirmComponents = ConfirmComponentProtocolChange;
            if (confirmComponents is null
                ? !PelbeTor.SharedUI.ScientificConfigurationDialog.Confirm(
                    this,
                    UiText.Language == "es" ? "Revisar componentes · nueva revisión" : "Review components · new revision",
                    message,
                    [],
                    UiText.Language,
                    message)
                : !confirmComponents(message)) return;
        }
        // Process one visible result at a time, show exact item progress,
        // and offer cancellation so the interface remains usable.
        using var cancellation = new CancellationTokenSource();
        // The activity's cancel action cancels the token checked below. Its detail text mirrors
        // RevisionStatus so the progress indicator shows the same counter.
        using var activity = WindowActivity.Begin(this, "Calculando componentes e informes", "Calculating components and reports", cancellation.Cancel, detail: () => RevisionStatus.Text);
        // The selection is captured before reloading, because reloading can replace
        // SelectedSignal. The commit step can still name the previously selected record.
        var selectedRecord = ViewModel.SelectedSignal?.Record;
        var stableResultFolders = new List<string>();
        Exception? stableResultsException = null;
        try
        {
            // _revisionFolders is reset per run. Its count is the number of folders finished so
            // far and drives the progress counter.
            _revisionFolders.Clear();
            for (var folderIndex = 0; folderIndex < folders.Length; folderIndex++)
            {
                var folder = folders[folderIndex];
                // With five visible folders and two already revised, the text ends in "3/5".
                RevisionStatus.Text = UiText.T("Calculando componentes sin repetir TRAIn...") + " " + (_revisionFolders.Count + 1) + "/" + folders.Length;
                // Cancellation is checked only between folders, so folders already revised stay in
                // stableResultFolders and are still committed.
                cancellation.Token.ThrowIfCancellationRequested();
                var choices = ViewModel.ChoicesFor(folder);
                var revised = await new ComponentRevisionService().ReviseAsync(
                    folder,
                    newProtocol ? new int[choices.Length] : choices,
                    MatlabExecutable, ScientificCoreRoot, cancellation: cancellation.Token,
                    includedSignals: ViewModel.InclusionsFor(folder),
                    protocolOverride: newProtocol ? "valley-basin-native-v2-censored" : null);
                _revisionFolders.Add(revised);
                // A folder counts as stable only after ReviseAsync returned for it. It is then
                // reloaded so the plots show the revision.
                stableResultFolders.Add(folder);
                await LoadFoldersAsync([folder]);
            }
        }
        catch (Exception exception)
        {
            // The first failure or cancellation ends the loop. Later folders are skipped, and
            // earlier ones still go to the commit step.
            stableResultsException = exception;
        }
        try
        {
            // The commit runs only when at least one folder succeeded and a handler is attached.
            // Otherwise only the status below changes.
            if (stableResultFolders.Count > 0 && CommitResultsAsync is not null)
            {
                RevisionStatus.Text = UiText.T("Actualizando resultados finales e informes del lote...");
                await CommitResultsAsync(new ComponentRevisionUpdate(
                    stableResultFolders.ToArray(),
                    selectedRecord?.Folder,
                    selectedRecord?.Suffix,
                    true));
            }
        }
        catch (Exception exception)
        {
            // A commit failure overwrites any earlier revision error, so only the later message is
            // shown.
            stableResultsException = exception;
        }
        if (stableResultsException is null)
        {
            RevisionStatus.Text = UiText.T("Revisión guardada. Tablas e informes usan la componente seleccionada.");
        }
        else
        {
            // Revisions already saved on disk are not rolled back. The message only reports the
            // error.
            RevisionStatus.Text = UiText.T("Actualización incompleta. Las revisiones guardadas se conservan; revise el error.") + " " + stableResultsException.Message;
            MessageBox.Show(this, RevisionStatus.Text, "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenRevision_Click(object sender, RoutedEventArgs e)
    {
        var folder = ViewModel.SelectedSignal?.Record.Results.OutputDirectory;
        // Opens the output folder through the shell. A missing or unset folder is ignored.
        if (folder != null && Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Defaults come from a fresh AnalysisSettings and from a ScientificCore folder under the
    /// application directory. Callers may override either before revising.
    /// </summary>
    public string MatlabExecutable { get; set; } = new AnalysisSettings().MatlabExecutable;
    public string ScientificCoreRoot { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "ScientificCore");
    public DistributionViewerViewModel ViewModel { get; }
    /// <summary>
    /// Receives the successfully revised folders plus the previously selected record's folder and
    /// suffix.
    /// </summary>
    public Func<ComponentRevisionUpdate, Task>? CommitResultsAsync { get; set; }
    private readonly List<string> _revisionFolders = [];

    /// <summary>BEATRIX context for component/distribution edits.</summary>
    public PelbeTor.Core.SecondaryAdviceSnapshot BeatrixContext()
    {
        // Each text is chosen as Spanish or English from the current UiText.Language.
        var es = UiText.Language == "es";
        var row = ViewModel.SelectedSignal;
        // With no selected signal, the snapshot carries generic prompts. Otherwise it describes
        // the draft choice and summary membership, which stay unsaved until Apply. The busy flag
        // is true while the window is disabled or running an activity.
        return new PelbeTor.Core.SecondaryAdviceSnapshot(
            "components",
            row?.Label ?? (es ? "Distribuciones sin señal seleccionada" : "Distributions: no signal selected"),
            row is null
                ? es ? "Seleccione una señal para revisar su componente y participación en el resumen."
                     : "Select a signal to review its component and summary membership."
                : (es ? "Borrador: " : "Draft: ") + row.SelectedChoice.Label + " · " +
                  (row.IncludedInResinSummary ? es ? "incluida" : "included" : es ? "fuera del resumen" : "outside summary") +
                  ". " + (es ? "Sólo Aplicar guarda estos cambios; una gaussiana no identifica una especie."
                               : "Only Apply saves these changes; a Gaussian does not identify a species."),
            ViewModel.AppliedSelectionText + "\n" + ViewModel.ModelWarnings + "\n" + ViewModel.Status + "\n" + RevisionStatus.Text + "\n" + ViewModel.SelectedRamp?.Label,
            [.. PelbeTor.Core.SecondaryAdviceSnapshot.Articles(UiText.Language, "components", "summary", "mass"),
             .. PelbeTor.Core.WindowGuidance.Documents(UiText.Language).Where(d => d.Id == "WINDOW_components")],
            !IsEnabled || WindowActivity.IsBusy(this),
            false)
        {
            NextStep = row is null
                ? es ? "Seleccione una señal de la lista para comparar su distribución." : "Select a signal from the list to compare its distribution."
                : es ? "Compare el original y las componentes. Revise los avisos; pulse Aplicar sólo si desea guardar la selección y la inclusión en el resumen."
                     : "Compare the original and its components. Review warnings; click Apply only to save the selection and summary membership."
        };
    }
}
