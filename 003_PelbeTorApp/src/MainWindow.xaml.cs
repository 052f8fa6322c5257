/*
 * Hosts the main window's code-behind. It connects one MainViewModel to the plots, the secondary
 * windows and a local AssistantRuntime, and turns button clicks, keys and view-model events into
 * view-model calls. Many actions record CurrentRecoveryRevision before an await or a dialog, then
 * throw instead of accepting the result if the revision has changed since. Most secondary windows
 * are kept in nullable fields: a repeat request activates the open window, and the window's Closed
 * handler clears the field. The constructor subscribes to input and view-model events that mark
 * recovery dirty, refresh notices and feed the proactive advisor, and it holds back closing until
 * the view model approves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.ViewModels;
using PelbeTor.App.Views;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUI;
using ResinDrareDex.LocalAI;

namespace PelbeTor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created on the first open of the workspace menu. Its Toggle and Restore calls move MainTabs
    /// in and out of a separate window.
    /// </summary>
    private PelbeTor.DesktopUi.WorkspacePanels? workspacePanels;
    /// <summary>
    /// Assigned only by ResinWorkspace_Loaded. It stays null under the automated fixture or if the
    /// store constructor throws, and then SaveWorkspaceLayout does nothing.
    /// </summary>
    private PelbeTor.DesktopUi.WorkspaceLayoutStore? layoutPreferences;
    private readonly MainViewModel _viewModel;
    private LiveHelpWindow? _liveHelpWindow;
    /// <summary>
    /// Shared region state passed to the hover controllers, assistants and molecule selector. It is
    /// disposed when the window closes.
    /// </summary>
    private readonly SpectrumRegionSession _spectrumRegionSession;
    /// <summary>
    /// One hover controller per spectrum plot. Both get the same callbacks and the same evidence
    /// lookup, so hovering either plot behaves the same way.
    /// </summary>
    private readonly SpectrumHoverController _spectrumHover;
    private readonly SpectrumHoverController _referenceHover;
    /// <summary>
    /// Holds the open selector window, or null. ShowMoleculeSelector reuses it, and its Closed
    /// handler sets it back to null.
    /// </summary>
    private MoleculeSelectorWindow? _moleculeSelector;
    private LocalAssistantWindow? _localAssistant;
    private ProactiveAdviceWindow? _proactiveWindow;
    private readonly AssistantRuntime _assistantRuntime;
    private ConvectionWindow? _convectionWindow;
    /// <summary>
    /// Stops a second reference-resolution dialog from opening. The dialog can be reached from the
    /// review buttons and also from the view model's ReferenceResolutionRequested event.
    /// </summary>
    private bool _referenceResolutionWindowOpen;
    /// <summary>
    /// Each host delegate calls CreateDosySnapshot(false) when it runs, not once here. Context,
    /// hash, preparation and execution therefore all describe the project as it stands at that
    /// moment, not as it stood when the dialog opened.
    /// </summary>
    private void OpenBeatrixStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        try
        {
            var orchestrator = new BeatrixStationOrchestrator();
            var ui = new BeatrixStationUiHost { IsBusy = () => _viewModel.IsBusy,
                ScientificContext = () => { var p=_viewModel.CreateDosySnapshot(false); var settings=p.Settings; var selection=_viewModel.SelectedExperiment;
                    return new BeatrixStationScientificContext(p.Name+" · "+p.SampleName, new Dictionary<string,string>{
                        ["engine"]=settings.InversionEngine,
                        ["method"]=settings.InversionMethod,
                        ["experiments"]=p.Sample.ExperimentExpression,
                        ["pdata"]=p.Sample.ProcessNumber.ToString(),
                        ["selectedSignalCount"]=p.Sample.Peaks.Count(x=>x.Enabled).ToString(),
                        ["enabledReferenceCount"]=p.Sample.References.Count(x=>x.Enabled).ToString(),
                        ["referenceCombinationMode"]=settings.ReferenceCombinationMode,
                        ["referenceFitR2Threshold"]=settings.MinimumReferenceRSquared.ToString("G9",CultureInfo.InvariantCulture),
                        ["temperatureNormalizationEnabled"]=settings.CorrectTemperature.ToString(),
                        ["targetTemperatureK"]=settings.ReferenceTemperatureK.ToString("G9",CultureInfo.InvariantCulture),
                        ["acquisitionTemperatureSource"]=settings.UseAcquisitionTemperature ? "acquisition metadata" : "manual input",
                        ["molecularCalibration"]=settings.MolecularCalibration??"historical unspecified",
                        ["concentrationCorrectionEnabled"]=settings.ApplyConcentrationCorrection.ToString(),
                        ["previewSequence"]=selection?.PulseProgram??"unknown",
                        ["previewNucleus"]=selection?.ObservedNucleus??"unknown",
                        ["previewSolvent"]=selection?.Solvent??"unknown",
                        ["previewTitle"]=selection?.Title??"unknown",
                        ["previewTemperatureK"]=selection?.TemperatureK?.ToString("G9",CultureInfo.InvariantCulture)??"unknown"}); },
                ContextSha256=()=>BeatrixStationOrchestrator.ContextHash(_viewModel.CreateDosySnapshot(false)),
                Spectrum=()=>_viewModel.SpectrumPpm.Length==0?null:new SpectrumData{Ppm=_viewModel.SpectrumPpm.ToArray(),Intensity=_viewModel.SpectrumIntensity.ToArray(),ExperimentNumber=_viewModel.SelectedExperiment?.Number??0,SourcePath=_viewModel.DataRoot},
                PrepareAsync=async(folder,ct)=>{var p=_viewModel.CreateDosySnapshot(false); var plan=await orchestrator.PrepareAsync(p,folder,ct); return new BeatrixStationUiPlan(plan.SourceContextSha256,plan.Summary,plan.OutputDirectory,plan.CanExecute,plan.ValidationIssues,plan,plan.ReviewConfigurationJson);},
                ExecuteAsync=async(plan,progress,ct)=>{var p=_viewModel.CreateDosySnapshot(false); var execution=await orchestrator.ExecuteAsync((BeatrixStationPlan)plan.Payload,p,progress,ct);
                    // Returns three lines: the execution status, the audit receipt path, and
                    // "SHA256" followed by the receipt hash.
                    return $"{execution.Status}\n{execution.AuditReceiptPath}\nSHA256 {execution.AuditReceiptSha256}";}};
            var window=new BeatrixStationWindow(this,ui,UiText.Language);
            window.ShowDialog();
        }
        catch(Exception exception){MessageBox.Show(this,exception.Message,"Beatrix",MessageBoxButton.OK,MessageBoxImage.Information);}
    }
    private void OpenBruker2rr_Click(object sender, RoutedEventArgs e)
        => new BrukerDosyImportWindow(this, "ResinDrareDex").Show();
    /// <summary>
    /// Any language other than "en" gets the Spanish guide, for example "es" or any other code. The
    /// file is looked up under the application base directory.
    /// </summary>
    private void OpenGetStarted_Click(object sender, RoutedEventArgs e)
    {
        var spanish = UiText.Language != "en";
        var path = Path.Combine(AppContext.BaseDirectory, "GetStarted", "ResinDrareDex",
            spanish ? "GET_STARTED_ES.html" : "GET_STARTED_EN.html");
        try
        {
            // A missing guide becomes an exception so it reaches the same message box as a failed
            // launch, with text in the chosen language.
            if (!File.Exists(path)) throw new FileNotFoundException(spanish
                ? "Falta la guía de primeros pasos en este paquete."
                : "The offline getting-started guide is missing from this package.", path);
            // UseShellExecute lets the operating system open the HTML file with its default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, spanish ? "Primeros pasos" : "Get started",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// The fingerprint and revision are captured when the planner opens. A retained proposal is
    /// refused if the working project's revision has moved on since then.
    /// </summary>
    private void AcquisitionPlanner_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        string capturedContext = _viewModel.ScientificContextFingerprint;
        long expectedRevision = _viewModel.CurrentRecoveryRevision;
        new AcquisitionPlannerWindow(this, review =>
        {
            if (expectedRevision != _viewModel.CurrentRecoveryRevision)
                throw new InvalidOperationException("Working project changed; reopen this proposal before retaining it.");
            // The fingerprint captured at open is stored with the review, not the one current at
            // retain time.
            _viewModel.RetainExperimentalScientificReview(review, capturedContext, null);
            // Re-read after each retain, so the next retain from this same window is compared with
            // the revision seen after the previous one.
            expectedRevision = _viewModel.CurrentRecoveryRevision;
        }).Show();
    }
    /// <summary>
    /// The button Tag picks the plot: "attenuation", "diffusion" or "molecular". Any other tag, or
    /// no tag, does nothing.
    /// </summary>
    private void ExportResultPlotPng_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string;
        var plot = tag switch
        { "attenuation" => AttenuationPlot, "diffusion" => DiffusionPlot, "molecular" => MolecularWeightPlot, _ => null };
        if (plot is null) return;
        // Export needs at least two X values, the same number of Y values, and at least one finite
        // Y. For example, a single point or an all-NaN curve shows the notice instead.
        if (plot.XValues.Length < 2 || plot.XValues.Length != plot.YValues.Length
            || !plot.YValues.Any(double.IsFinite))
        {
            MessageBox.Show(this, UiText.Language == "es"
                ? "Seleccione un resultado calculado con una curva disponible antes de exportar."
                : "Select a completed result with an available curve before exporting.",
                "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The suggested file name comes from the tag, for example "_diffusion.png" after the
        // prefix. The dialog calls back into the plot's own ExportPng.
        PngExportDialog.SavePlot(this, plot, "ResinDrareDex_" + tag + ".png",
            (path, options) => plot.ExportPng(path, options, true));
    }
    /// <summary>
    /// The revision is captured before the slow selection step. It is checked right after the await
    /// and again inside both review callbacks, so a review cannot land on a session that was reset
    /// or changed while the workbench was open.
    /// </summary>
    private async void ScientificWorkbench_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        var revision = _viewModel.CurrentRecoveryRevision;
        try
        {
            using var cancellation = new CancellationTokenSource();
            // The activity overlay's cancel action cancels the token given to selection creation.
            // Disposing the overlay at the end of the try removes it once the non-modal workbench
            // has been shown.
            using var activity = WindowActivity.Begin(this,
                "Preparando la señal original para revisión", "Preparing original signal for review",
                cancellation.Cancel);
            var selection = await _viewModel.CreateWorkbenchSelectionAsync(cancellation.Token);
            if (revision != _viewModel.CurrentRecoveryRevision)
                throw new InvalidOperationException("Working session changed; reopen this review.");
            var workbench = new PelbeTor.DesktopUi.ScientificWorkbenchWindow(this, "ResinDrareDex",
                selection.Signal, selection.Settings, selection.AcquisitionFingerprint, review =>
                {
                    if (revision != _viewModel.CurrentRecoveryRevision)
                        throw new InvalidOperationException("Working session changed; reopen this review.");
                    // The accepted review's OriginalContentHash is replaced by the hash of the
                    // source this workbench was opened on, whatever the review itself carries.
                    _viewModel.AcceptScientificReview(review with
                    {
                        OriginalContentHash = selection.OriginalContentHash
                    }, selection.AcquisitionFingerprint);
                }, false, (_, token) => selection.ValidateSource?.Invoke(token) ?? Task.CompletedTask,
                    selection.OriginalContentHash, _viewModel.RetainExchangeReference,
                    review =>
                    {
                        if (revision != _viewModel.CurrentRecoveryRevision)
                            throw new InvalidOperationException("Working session changed; reopen this research review.");
                        // Research reviews take the selection's acquisition fingerprint and
                        // original hash, not the view model's current fingerprint.
                        _viewModel.RetainExperimentalScientificReview(review,
                            selection.AcquisitionFingerprint,
                            selection.OriginalContentHash);
                    });
            workbench.ShowSourceNotice(selection.Notice);
            workbench.Show();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, UiText.TranslateDisplay(exception.Message),
                UiText.T("Laboratorio científico"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Does nothing while the view model or a window activity is busy. The clicked button stays
    /// disabled until preparation ends, so it cannot be started twice.
    /// </summary>
    private async void ScientificReviews_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy || WindowActivity.IsBusy(this)) return;
        using var cancellation = new CancellationTokenSource();
        // If the main window closes during preparation, the pending history check is cancelled
        // through this handler.
        Closed += CancelReview;
        if (sender is Button button) button.IsEnabled = false;
        try
        {
            using var activity = WindowActivity.Begin(this,
                "Comprobando originales para el historial científico…",
                "Checking originals for scientific history…", cancellation.Cancel);
            var source = await _viewModel.PrepareScientificReviewHistoryAsync(cancellation.Token);
            // A window that closed, or a check that was cancelled during the await, opens nothing.
            if (!IsLoaded || cancellation.IsCancellationRequested) return;
            var window = new PelbeTor.DesktopUi.ScientificReviewsWindow(this, _viewModel.ScientificReviews,
                source.Context, () => _viewModel.ScientificReviewApplications,
                _viewModel.ApplyScientificReviewAsync, _viewModel.WithdrawScientificReviewApplication,
                source.OriginalContentHash);
            // The notice is passed as a delegate, so the reviews window reads the current
            // LocalizedNotice value, not a copy taken now.
            window.ShowSourceNotice(() => source.LocalizedNotice);
            window.Show();
        }
        catch (OperationCanceledException)
        {
            // Both outcomes write a bilingual notice through the view model, not a message box,
            // and only while the window is still loaded.
            if (IsLoaded) _viewModel.SetScientificHistoryNotice(
                "Comprobación del historial cancelada; no se ha aplicado ninguna revisión.",
                "History check cancelled; no review was applied.", "");
        }
        catch (Exception exception)
        {
            if (IsLoaded) _viewModel.SetScientificHistoryNotice(
                "No se ha podido abrir el historial científico; no se han cambiado las revisiones. ",
                "Scientific history could not be opened; reviews were not changed. ",
                exception.Message);
        }
        finally
        {
            // Removal matches the earlier subscription because both use the same local function
            // with the same closure.
            Closed -= CancelReview;
            if (IsLoaded && sender is Button enabledButton) enabledButton.IsEnabled = true;
        }
        // Local function that captures this call's token source, so each click cancels only its
        // own check.
        void CancelReview(object? _, EventArgs __) => cancellation.Cancel();
    }
    /// <summary>
    /// The button is disabled for the whole preparation and enabled again in finally, even on
    /// error.
    /// </summary>
    private async void Evidence_Click(object sender, RoutedEventArgs e)
    {
        try { if (sender is Button control) control.IsEnabled = false;
            var source = await _viewModel.CreateAssignmentSourceAsync();
            if (!IsLoaded) return;
            new AssignmentEvidenceWindow(this, source.Context, source.Context, source.Nucleus, source.Solvent, source.DetectedPpm,
                assignment => { if (source.Revision != _viewModel.CurrentRecoveryRevision) throw new InvalidOperationException("Working session changed; reopen this review.");
                    // As in the workbench, the accepted assignment carries the source's original
                    // input hash.
                    _viewModel.AcceptScientificReview(assignment with { OriginalContentHash = source.OriginalInputHash }, source.Context); },
                false, source.ValidateSource, source.OriginalInputHash).Show(); }
        catch (Exception exception) { MessageBox.Show(this, UiText.TranslateDisplay(exception.Message)); }
        finally { if (sender is Button control) control.IsEnabled = true; }
    }
    /// <summary>
    /// When no access host is current, the click does nothing.
    /// </summary>
    private void Support_Click(object sender, RoutedEventArgs e)
        => PelbeTor.DesktopUi.DesktopAccessHost.Current?.ShowSupport();
    /// <summary>
    /// Handed to the update window as its save callback. The owner argument is accepted but the
    /// view model saves on its own.
    /// </summary>
    internal Task<bool> SaveForAccessRecoveryAsync(Window owner)
        => _viewModel.SaveForAccessRecoveryAsync();
    /// <summary>
    /// The theme must be installed before Apply. The button text is set from the applied state.
    /// UiText.LanguageChanged is a static event, so the handler is removed when the window closes,
    /// or the event would keep this window alive.
    /// </summary>
    private void InitializeDisplayTheme()
    {
        ResinTheme.Install(Application.Current);
        ResinTheme.Apply(_viewModel.DarkDisplayTheme);
        ApplyThemeButtonText();
        UiText.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => UiText.LanguageChanged -= OnLanguageChanged;
    }
    private void ApplyThemeButtonText()
    {
        DisplayThemeButton.Content = UiText.Language == "es"
            ? "Tema · " + (ResinTheme.IsDark ? "oscuro" : "claro")
            : "Theme · " + (ResinTheme.IsDark ? "dark" : "light");
    }
    /// <summary>
    /// Language changes may be raised off the UI thread. In that case the label update is queued to
    /// the dispatcher instead of touching the button directly.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs args)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyThemeButtonText();
            return;
        }
        Dispatcher.BeginInvoke(new Action(ApplyThemeButtonText));
    }
    /// <summary>
    /// The preference is saved first. If saving fails with an IO, access or invalid-data error, a
    /// message is shown and the theme stays as it was. Other exceptions are not caught here.
    /// </summary>
    private void DisplayTheme_Click(object sender, RoutedEventArgs e)
    {
        try { _viewModel.SaveDisplayTheme(!ResinTheme.IsDark); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            MessageBox.Show(this, (UiText.Language == "es"
                ? "No se pudo guardar la preferencia visual. El tema y los datos científicos no han cambiado.\n\n"
                : "The display preference could not be saved. The theme and scientific data have not changed.\n\n")
                + UiText.TranslateDisplay(exception.Message), "ResinDrareDex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The theme is applied from the view model's stored value after the save, so the screen
        // matches what was saved.
        ResinTheme.Apply(_viewModel.DarkDisplayTheme);
        DisplayThemeButton.Content = UiText.Language == "es"
            ? "Tema · " + (ResinTheme.IsDark ? "oscuro" : "claro")
            : "Theme · " + (ResinTheme.IsDark ? "dark" : "light");
    }
    /// <summary>
    /// An async void event wrapper, so the Task-returning method can also be awaited by the
    /// reference-resolution flow.
    /// </summary>
    private async void ArchiveCurrentTtmsSource_Click(object sender, RoutedEventArgs e)
        => await ArchiveCurrentTtmsSourceAsync();
    /// <summary>
    /// Archives the local source of the primary TTMS reference in four gated steps: snapshot,
    /// evidence dialog, preparation, acknowledgement dialog. Cancelling either dialog stops the
    /// flow with nothing archived.
    /// </summary>
    private async Task ArchiveCurrentTtmsSourceAsync()
    {
        if (_viewModel.IsBusy) return;
        try
        {
            var snapshot=_viewModel.CreateTtmsArchiveReviewSnapshot();
            // The label is matched case-insensitively. Exactly one enabled primary TTMS is
            // required: none, or two, raises the notice instead of picking one.
            var ttms=snapshot.Sample.References.Where(r=>r.Enabled && r.IsPrimary &&
                r.Label.Equals("TTMS",StringComparison.OrdinalIgnoreCase)).ToArray();
            if(ttms.Length!=1)throw new InvalidOperationException(ReferenceText.Pick(
                "Seleccione/revise un único TTMS primario de esta rampa en Referencias internas. La identidad no se elige automáticamente y una propuesta geométrica no es confirmación.",
                "Select/review one primary TTMS from this ramp in Internal standards. Identity is not selected automatically and a geometric proposal is not confirmation."));
            // The evidence dialog works on a clone, so editing extraction and review does not
            // change the reference held by the snapshot.
            var selected=AnalysisRunner.Clone(ttms[0]);
            var evidence=new ReferenceEvidenceWindow(snapshot.Sample,selected,snapshot.Settings){Owner=this};
            if(evidence.ShowDialog()!=true)return;
            selected.Extraction=evidence.Extraction;selected.Review=evidence.Review;
            var preparation=await _viewModel.PrepareTtmsSourceArchiveAsync(selected);
            var window=new TtmsSourceArchiveWindow(this,preparation.ReferenceOnly);
            // The archive goes ahead only if the dialog returns true and the acknowledgement box
            // is set.
            if(window.ShowDialog()!=true || !window.Acknowledged)return;
            // The folder name is a UTC timestamp to the millisecond (yyyyMMdd_HHmmss_fff), an
            // underscore, and a 32-hex-digit GUID, so two archives in the same millisecond still
            // get separate folders.
            string folder=Path.Combine(snapshot.Settings.OutputRoot,"TTMS-local-sources",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N"));
            await _viewModel.ArchivePreparedTtmsSourceAsync(preparation,folder,window.Reason,window.Acknowledged);
        }
        catch(OperationCanceledException){}
        catch(Exception exception){MessageBox.Show(this,exception.Message,
            "ResinDrareDex",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    /// <summary>
    /// The update window gets SaveForAccessRecoveryAsync so it can ask for the project to be saved.
    /// It is skipped while the view model is busy.
    /// </summary>
    private void Updates_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        try { new DesktopUpdateWindow(this, "resinatonce", SaveForAccessRecoveryAsync).ShowDialog(); }
        catch (Exception exception) { MessageBox.Show(this, UiText.TranslateDisplay(exception.Message)); }
    }
    /// <summary>
    /// Builds a new context menu on each click. Each item runs its action and then saves the
    /// layout. Any failure in either step is shown as a message and the menu closes normally.
    /// </summary>
    private void Workspace_Click(object sender, RoutedEventArgs e)
    {
        workspacePanels ??= new PelbeTor.DesktopUi.WorkspacePanels(this);
        var menu = new ContextMenu();
        // Local helper that adds one translated item and wraps its action with the shared save and
        // error handling.
        void item(string title, Action action)
        {
            var menuItem = new MenuItem { Header = UiText.T(title) };
            menuItem.Click += (_, _) =>
            {
                try { action(); SaveWorkspaceLayout(); }
                catch (Exception exception) { MessageBox.Show(this, UiText.TranslateDisplay(exception.Message)); }
            };
            menu.Items.Add(menuItem);
        }
        item("Análisis en ventana independiente", () => workspacePanels.Toggle(MainTabs,
            "ResinDrareDex · análisis sincronizado"));
        item("Navegación a la derecha", () => MoveNavigation(true));
        // Restore brings any detached panel back, and MoveNavigation(false) returns navigation to
        // the left column.
        item("Restablecer espacio de trabajo", () =>
        {
            workspacePanels.Restore(); MoveNavigation(false);
        });
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Swaps the navigation and content columns. Navigation keeps a fixed 252 px column and the
    /// content takes the rest. For example, right=true gives column 0 a width of 1* (content) and
    /// column 1 a width of 252 px (navigation).
    /// </summary>
    private void MoveNavigation(bool right)
    {
        Grid.SetColumn(WorkspaceNavigation, right ? 1 : 0);
        Grid.SetColumn(WorkspaceContent, right ? 0 : 1);
        ResinWorkspace.ColumnDefinitions[0].Width = new GridLength(right ? 1 : 252,
            right ? GridUnitType.Star : GridUnitType.Pixel);
        ResinWorkspace.ColumnDefinitions[1].Width = new GridLength(right ? 252 : 1,
            right ? GridUnitType.Pixel : GridUnitType.Star);
    }
    /// <summary>
    /// Loaded can fire more than once, so the non-null store makes this run only once. It is also
    /// skipped under the automated fixture. Only a saved right-hand navigation changes anything,
    /// because the left layout is the XAML default.
    /// </summary>
    private void ResinWorkspace_Loaded(object sender, RoutedEventArgs e)
    {
        if (layoutPreferences is not null || WorkspaceLayoutStore.IsAutomatedFixture)
        {
            return;
        }
        try
        {
            layoutPreferences = new WorkspaceLayoutStore("resinatonce");
            var layout = layoutPreferences.Load();
            if (!layout.NavigationRight)
            {
                return;
            }
            Grid.SetColumn(WorkspaceNavigation, 1);
            Grid.SetColumn(WorkspaceContent, 0);
            ResinWorkspace.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            // GridLength(252) is in pixels, the same as the right-hand layout set by
            // MoveNavigation.
            ResinWorkspace.ColumnDefinitions[1].Width = new GridLength(252);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, UiText.TranslateDisplay(exception.Message));
        }
    }
    /// <summary>
    /// Saves fixed values for the first three settings and takes only the navigation side from the
    /// grid: column 1 means right.
    /// </summary>
    private void SaveWorkspaceLayout()
    {
        try
        {
            layoutPreferences?.Save(new WorkspaceLayoutState(205, 320, 190, Grid.GetColumn(WorkspaceNavigation) == 1));
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, UiText.TranslateDisplay(exception.Message));
        }
    }
    /// <summary>
    /// At most one secondary assistant per owner window. The entry is removed when that assistant
    /// closes.
    /// </summary>
    private readonly Dictionary<Window, LocalAssistantWindow> _secondaryAssistants = new();
    public ProactiveAdvisorViewModel ProactiveAdvisor { get; }
    /// <summary>
    /// Attaches an advisor only once per window. The last delegate picks documents for the
    /// secondary window's assistant: it chooses a scope from the snapshot, builds a fixed question
    /// and document set, asks the runtime, and maps the returned evidence ids back to those
    /// documents.
    /// </summary>
    public void AttachSecondaryBeatrix(Window window, Func<SecondaryAdviceSnapshot> snapshot)
    {
        if (SecondaryAdvisor.For(window) is not null) return;
        new SecondaryAdvisor(window, snapshot, () => _viewModel.ProactiveHelpEnabled,
            () => _viewModel.ProactivePopupsEnabled, ShowSecondaryAssistant, null, null,
            async (state, token) =>
            { if (!_assistantRuntime.IsInstalled) return Array.Empty<AssistantDocument>();
              // Flow windows always use the convection scope. Otherwise "components" and
              // "dosy-mwosy" have their own scopes, and any other surface falls back to
              // WINDOW_scope. For example, surface "components" with Flow false gives
              // "WINDOW_components".
              string scopeId=state.Flow?"WINDOW_convection":state.Surface switch
              {"components"=>"WINDOW_components","dosy-mwosy"=>"WINDOW_autofit",_=>"WINDOW_scope"};
              var question=scopeId switch{
                  "WINDOW_autofit"=>UiText.Language=="es"?"¿Cómo ajustar los ejes del mapa a las señales visibles sin cambiar resultados?":"How can I fit map axes to visible signals without changing results?",
                  "WINDOW_convection"=>UiText.Language=="es"?"¿Qué revisar antes de aplicar una corrección de convección?":"What should I review before applying a convection correction?",
                  "WINDOW_components"=>UiText.Language=="es"?"¿Cómo revisar componentes de distribuciones y guardar la selección del resumen?":"How do I review distribution components and save the summary selection?",
                  _=>UiText.Language=="es"?"Selecciona documentación para revisar el siguiente paso en esta ventana.":"Select documentation for reviewing the next step in this window."};
              var guidance=WindowGuidance.Documents(UiText.Language);
              // A known scope uses its own guidance document plus the general one. The general
              // scope instead takes the first non-guidance document from SecondaryQuestions'
              // answer and adds the general guidance.
              var docs=scopeId!="WINDOW_scope"?
                  guidance.Where(d=>d.Id==scopeId || d.Id=="WINDOW_scope").ToArray():
                  SecondaryQuestions.Answer(state,question,UiText.Language).Documents
                    .Where(d=>d.Kind!="beatrix_window_guidance").Take(1)
                    .Concat(guidance.Where(d=>d.Id=="WINDOW_scope")).ToArray();
              // The DOSY band surface replaces both the question and the documents: the
              // interpretation document plus at most two documentary band hypotheses from the
              // snapshot.
              if(state.Surface=="dosy-band"){
                  question=UiText.Language=="es"
                      ?"Selecciona fuentes para interpretar la banda DOSY y sus hipótesis documentales sin confirmar identidad química."
                      :"Select sources to interpret this DOSY band and its documented hypotheses without confirming chemical identity.";
                  docs=state.Documents.Where(d=>d.Id=="PROJECTION_interpretation").Concat(
                      state.Documents.Where(d=>d.Kind=="documentary_band_hypothesis").Take(2)).ToArray();
              }
              // The impurity catalogue surface likewise uses only its two impurity guidance
              // documents.
              if(state.Surface=="impurity-catalogue"){
                  question=UiText.Language=="es"
                      ?"¿Cómo compruebo las señales compañeras de una impureza?"
                      :"How do I check impurity companion signals?";
                  docs=ImpurityGuidance.Documents(UiText.Language).Where(d=>d.Id is "IMPURITY_companions" or "IMPURITY_solvent").ToArray();
              }
              // The context string limits the assistant to choosing among the supplied sources. No
              // candidates are passed.
              var input=new AssistantInput(UiText.Language,question,
                  "Read-only secondary window: "+state.Surface+
                  ". Select supplied sources only; no measurements or correction approval.",docs,
                  Array.Empty<AssistantCandidate>());
              // The advanced compute path is used only when HelpComputeProfile is exactly
              // "advanced".
              var answer=await _assistantRuntime.AskAsync(input,_viewModel.HelpComputeProfile=="advanced",true,token);
              // Single throws if a returned id matches no supplied document, or more than one. The
              // exception goes back to the caller of this delegate.
              return answer.Selection.EvidenceIds.Select(id=>docs.Single(d=>d.Id==id)).ToArray();});
    }
    /// <summary>
    /// The advisor is attached before Show, so the DOSY window already has its advisor when it
    /// first appears.
    /// </summary>
    private void OpenDosy_Click(object sender, RoutedEventArgs e)
    {
        var window = new DosyWindow(_viewModel) { Owner = this };
        AttachSecondaryBeatrix(window, window.Advice);
        window.Show();
    }
    /// <summary>
    /// Reuses an existing assistant for the owner and asks it to recheck its context. A new one is
    /// recorded before Show, so a second call during the await reuses it. Errors go to the owner's
    /// advisor, or are dropped if it has none.
    /// </summary>
    private async void ShowSecondaryAssistant(Window owner, Func<SecondaryAdviceSnapshot> snapshot)
    {
        try
        {
            if (_secondaryAssistants.TryGetValue(owner, out var existing))
            {
                existing.Activate(); existing.ViewModel.CheckContext(); return;
            }
            var window = new LocalAssistantWindow(_viewModel, _spectrumRegionSession, _ => { },
                null, null, null, _assistantRuntime, null, snapshot) { Owner = owner };
            _secondaryAssistants[owner] = window;
            window.Closed += (_, _) => _secondaryAssistants.Remove(owner);
            window.Show();
            // The default question is set only after Show, then sent right away with AskAsync.
            window.ViewModel.Question = UiText.Language == "es"
                ? "Explica lo que estoy viendo en esta ventana y recomienda el siguiente paso, sin modificar resultados."
                : "Explain what I am viewing in this window and recommend the next step without modifying results.";
            await window.ViewModel.AskAsync();
        }
        catch (Exception exception)
        {
            SecondaryAdvisor.For(owner)?.ShowError(exception.Message);
        }
    }
    /// <summary>
    /// Parameterless constructor for XAML and default startup. It creates a new view model.
    /// </summary>
    public MainWindow() : this(null) { }
    /// <summary>
    /// The view model is assigned before InitializeComponent. The theme is set up after it, because
    /// it writes to DisplayThemeButton. The languageActive flag lets a language refresh already
    /// queued on the dispatcher skip its work once the window has closed.
    /// </summary>
    public MainWindow(MainViewModel? viewModel)
    {
        _viewModel = viewModel ?? new();
        InitializeComponent();
        InitializeDisplayTheme();
        DataContext = _viewModel;
        bool languageActive = true;
        void RefreshDisplayLanguage(object? sender, EventArgs args)
        {
            if (!languageActive) return;
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters itself on the UI thread, where the closed flag is checked again before
                // the view model is touched.
                Dispatcher.BeginInvoke(new Action(() => RefreshDisplayLanguage(sender, args)));
                return;
            }
            _viewModel.RefreshDisplayLanguage();
        }
        UiText.LanguageChanged += RefreshDisplayLanguage;
        Closed += (_, _) =>
        {
            languageActive = false;
            UiText.LanguageChanged -= RefreshDisplayLanguage;
        };
        // Must exist before the hover controllers and the advisor, which all receive it.
        _spectrumRegionSession = new SpectrumRegionSession(_viewModel);
        // Hover evidence is chosen from the scientific reviews by ppm, limited to the current
        // context fingerprint read at hover time.
        _spectrumHover = new SpectrumHoverController(SpectrumPlot, _spectrumRegionSession, this,
            ShowMoleculeSelector, ShowReferenceAi,
            ppm => ScientificEvidenceIntegration.Select(_viewModel.ScientificReviews,
                _viewModel.ScientificContextFingerprint, ppm));
        _referenceHover = new SpectrumHoverController(ReferenceSpectrumPlot, _spectrumRegionSession, this,
            ShowMoleculeSelector, ShowReferenceAi,
            ppm => ScientificEvidenceIntegration.Select(_viewModel.ScientificReviews,
                _viewModel.ScientificContextFingerprint, ppm));
        // The assistant model is loaded from a folder under the application base directory.
        _assistantRuntime = new AssistantRuntime(Path.Combine(AppContext.BaseDirectory,"Models","beatrix-qwen3-0.6b-v8-q8"));
        // The advisor counts as visible only when this window or the proactive window is active
        // and this window is not minimized. The last delegate reports whether the left or right
        // mouse button is held down.
        ProactiveAdvisor = new ProactiveAdvisorViewModel(_viewModel, _spectrumRegionSession, _assistantRuntime,
            () => (IsActive || _proactiveWindow?.IsActive == true) && WindowState != WindowState.Minimized,
            ShowMoleculeSelector,
            ShowLocalAssistant,
            ShowProactiveDocument,
            null, null, null,
            ShowReferenceSuggestion,
            () => Mouse.LeftButton == MouseButtonState.Pressed ||
                  Mouse.RightButton == MouseButtonState.Pressed);
        ProactiveAdvisor.ShowHistory = ShowProactiveAdvice;
        ProactiveToast.DataContext = ProactiveAdvisor;
        AdvisorStatusLabel.DataContext = ProactiveAdvisor;
        Loaded += (_, _) => ProactiveAdvisor.Start();
        // Automatic library synchronisation is skipped when any command-line argument contains
        // "check" or "capture", in any letter case.
        Loaded += async (_, _) => { if (!Environment.GetCommandLineArgs().Any(c=>c.Contains("check",StringComparison.OrdinalIgnoreCase) || c.Contains("capture",StringComparison.OrdinalIgnoreCase)))
            await ProbeLibraryRuntime.Shared.AutoSynchronizeAsync(); };
        // Checked at Background priority, after the current focus change is handled. Moving focus
        // to the proactive window therefore does not suspend the advisor, but leaving both windows
        // does.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(
            new Action(() => { if (!IsActive && _proactiveWindow?.IsActive != true) ProactiveAdvisor.Suspend(); }),
            DispatcherPriority.Background);
        // Clicks on the toast itself are not counted as general interaction.
        PreviewMouseDown += (_, _) => { if (!ProactiveToast.IsMouseOver) ProactiveAdvisor.Interaction(); };
        PreviewMouseWheel += (_, _) => ProactiveAdvisor.Interaction();
        // Escape dismisses the current advice and is not counted as interaction. Keys typed while
        // focus is inside the toast are not counted either.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                ProactiveAdvisor.DismissCommand.Execute(null);
                return;
            }
            if (!ProactiveToast.IsKeyboardFocusWithin) ProactiveAdvisor.Interaction();
        };
        PreviewTextInput += (_, _) => ProactiveAdvisor.Interaction();
        // Presentation refreshes at once. The configuration notice is queued so it runs after the
        // edit that lost focus has been handled.
        PreviewLostKeyboardFocus += (_, _) =>
        {
            _viewModel.RefreshScientificPresentation();
            Dispatcher.BeginInvoke(_viewModel.RefreshScientificConfigurationNotice);
        };
        // Releases the advisor, both hover controllers, the region session and the assistant
        // runtime when the window closes. The runtime is disposed asynchronously, last.
        Closed += async (_, _) =>
        {
            ProactiveAdvisor.Dispose();
            _spectrumHover.Dispose();
            _referenceHover.Dispose();
            _spectrumRegionSession.Dispose();
            await _assistantRuntime.DisposeAsync();
        };
        // F1 opens live help and marks the key handled.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { ShowLiveHelp(); e.Handled = true; }
        };
        // After a session reset, scroll and all five plots return to their default view. This is
        // queued at Loaded priority so it runs after the new content is laid out.
        _viewModel.SessionReset += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            ProjectScrollViewer.ScrollToHome();
            SpectrumPlot.ResetView();
            ReferenceSpectrumPlot.ResetView();
            AttenuationPlot.ResetView();
            DiffusionPlot.ResetView();
            MolecularWeightPlot.ResetView();
        }, DispatcherPriority.Loaded);
        // New spectrum data only redraws the two spectrum plots. Their zoom is left as it is.
        _viewModel.SpectrumUpdated += (_, _) =>
        {
            _viewModel.RefreshScientificPresentation();
            SpectrumPlot.InvalidateVisual();
            ReferenceSpectrumPlot.InvalidateVisual();
        };
        _viewModel.PropertyChanged += (_, e) =>
        {
            // Never keep a hover popup from an earlier project or acquisition
            // open across any annotation change.
            if (e.PropertyName is nameof(MainViewModel.ScientificReviews))
            {
                _spectrumHover.Close();
                _referenceHover.Close();
            }
            // Resetting the spectra here avoids stale zoom state from the
            // previous acquisition.
            if (e.PropertyName == nameof(MainViewModel.SelectedBatchSample))
            {
                SpectrumPlot.ResetView();
                ReferenceSpectrumPlot.ResetView();
            }
            // Page index 4 refocuses the diffusion and molecular-weight plots at ContextIdle,
            // after the page has been laid out.
            if (e.PropertyName == nameof(MainViewModel.CurrentPageIndex) && _viewModel.CurrentPageIndex == 4)
                Dispatcher.InvokeAsync(() =>
                {
                    _viewModel.RefreshScientificPresentation();
                    DiffusionPlot.FocusOnSignal();
                    MolecularWeightPlot.FocusOnSignal();
                }, DispatcherPriority.ContextIdle);
            // Only the spectrum plots move their marker with the cursor.
            if (e.PropertyName == nameof(MainViewModel.CursorIndex))
            {
                // CursorIndex is treated as one-based here: CursorIndex 1 selects plot index 0.
                SpectrumPlot.SelectIndex(_viewModel.CursorIndex - 1);
                ReferenceSpectrumPlot.SelectIndex(_viewModel.CursorIndex - 1);
            }
        };
        // Brings the calculation review card into view only when page 3 is showing and it has
        // items.
        _viewModel.CalculationReviewRequested += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (_viewModel.CurrentPageIndex == 3 && _viewModel.HasCalculationReviewItems)
                CalculationReviewCard.BringIntoView();
        }, DispatcherPriority.Loaded);
        // The request is ignored while busy or when there is no latest review.
        // ShowReferenceResolutionAsync applies its own guards as well.
        _viewModel.ReferenceResolutionRequested += (_, _) => Dispatcher.InvokeAsync(async () =>
        {
            if (!_viewModel.IsBusy && _viewModel.LatestReferenceResolution is { } review)
                await ShowReferenceResolutionAsync(review);
        }, DispatcherPriority.Loaded);
        // Runs on the thread that raised the event, with no dispatcher hop.
        _viewModel.NoInternalReferenceChoiceRequested += (_, _) => OpenNoInternalReferenceChoices(false);
        // The propagation check card is scrolled into view only on page 2 when checks exist.
        _viewModel.ReferencePropagationChecksRequested += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (_viewModel.CurrentPageIndex == 2 && _viewModel.HasReferencePropagationChecks)
                ReferencePropagationCheckCard.BringIntoView();
        }, DispatcherPriority.Loaded);
        // After new results, the attenuation plot resets and the other two plots refocus, once
        // layout has run.
        _viewModel.ResultsUpdated += (_, _) =>
        {
            _viewModel.RefreshScientificPresentation();
            Dispatcher.InvokeAsync(() =>
            {
                AttenuationPlot.ResetView();
                DiffusionPlot.FocusOnSignal();
                MolecularWeightPlot.FocusOnSignal();
            }, DispatcherPriority.Loaded);
        };
        // Recovery starts when the window loads, not in the constructor.
        Loaded += async (_, _) => await _viewModel.StartRecoveryAsync();
        // Edits in editable text boxes, combo box selections and any toggle change mark recovery
        // dirty. Events already marked handled do not reach these handlers.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, e) =>
        { if (e.OriginalSource is TextBox box && !box.IsReadOnly) _viewModel.MarkRecoveryDirty(); }));
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
        { if (e.OriginalSource is ComboBox) _viewModel.MarkRecoveryDirty(); }));
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => _viewModel.MarkRecoveryDirty()));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => _viewModel.MarkRecoveryDirty()));
        // The configuration notice refresh is queued after combo box and toggle changes, so it
        // runs after the current event has finished.
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ComboBox)
                Dispatcher.BeginInvoke(_viewModel.RefreshScientificConfigurationNotice);
        }));
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) =>
            Dispatcher.BeginInvoke(_viewModel.RefreshScientificConfigurationNotice)));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) =>
            Dispatcher.BeginInvoke(_viewModel.RefreshScientificConfigurationNotice)));
        // Close protocol: the first Closing is cancelled and starts PrepareRecoveryCloseAsync.
        // Further close attempts are ignored while it runs. On approval the flag is set and Close
        // is posted again, and that second Closing passes. A false result or an exception leaves
        // the window open.
        bool recoveryCloseApproved=false;
        bool recoveryClosePending=false;
        Closing += async (_,e)=>
        {
            if (recoveryCloseApproved) return;
            e.Cancel=true;
            if(recoveryClosePending)return;
            recoveryClosePending=true;
            try
            {
                if(await _viewModel.PrepareRecoveryCloseAsync())
                {
                    recoveryCloseApproved=true;
                    // Close is posted to the dispatcher, not called inside the async handler, so
                    // the approved close starts on a later dispatcher turn.
                    _=Dispatcher.BeginInvoke(Close);
                }
            }catch(Exception ex)
            {
                MessageBox.Show(this,UiText.TranslateDisplay(ex.Message),UiText.T("ResinDrareDex · revise este paso"),
                    MessageBoxButton.OK,MessageBoxImage.Warning);
            }finally{recoveryClosePending=false;}
        };
        // Recovery is disposed only after the window has actually closed.
        Closed += (_,_) => _viewModel.DisposeRecovery();
        // Ctrl+Z and Ctrl+Y go to the project undo and redo commands, only with Control alone
        // held. Keys pressed in a TextBox are left to the text box's own undo.
        PreviewKeyDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox || Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key == Key.Z && _viewModel.UndoCommand.CanExecute(null))
            { e.Handled = true; _viewModel.UndoCommand.Execute(null); return; }
            if (e.Key == Key.Y && _viewModel.RedoCommand.CanExecute(null))
            { e.Handled = true; _viewModel.RedoCommand.Execute(null); }
        };
    }
    /// <summary>
    /// The button Tag must be a string holding a page number. A missing or non-numeric tag does
    /// nothing.
    /// </summary>
    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string t } && int.TryParse(t, out int page)) _viewModel.Navigate(page);
    }
    private void FocusResultCharts_Click(object sender, RoutedEventArgs e)
    {
        AttenuationPlot.ResetView();
        DiffusionPlot.FocusOnSignal();
        MolecularWeightPlot.FocusOnSignal();
        AttenuationPlot.BringIntoView();
    }
    /// <summary>
    /// The page is set first. The control card is scrolled into view only after layout, and only on
    /// page 4 when a control result exists. UpdateLayout makes sure the new page has been measured
    /// before BringIntoView.
    /// </summary>
    private void NavigateFromConvection(int page)
    {
        _viewModel.CurrentPageIndex = page;
        Dispatcher.InvokeAsync(() =>
        {
            if (IsLoaded && _viewModel.CurrentPageIndex == 4 && _viewModel.HasControlDiffusionResult)
            {
                UpdateLayout();
                ControlDiffusionCard.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// The recalculation starts before the activity overlay, whose cancel action and StatusText
    /// progress both apply to it. A missing control folder is reported as an error message.
    /// </summary>
    private async void RecalculateControlMolecular_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        using var cancellation = new CancellationTokenSource();
        try
        {
            string folder = _viewModel.ControlMolecularFolder ?? throw new InvalidOperationException("No measured control is selected.");
            var task = _viewModel.RecalculateControlMolecularAsync(folder, cancellation.Token);
            using var activity = WindowActivity.Begin(this,
                "Recalculando el control: inversión y resultados moleculares",
                "Recalculating control: inversion and molecular results", cancellation.Cancel,
                true, () => _viewModel.StatusText);
            await task;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message,
                UiText.Language == "es" ? "Revisar el control molecular" : "Review molecular control",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// The report path delegate runs on a worker thread, so its checks do not block the UI. Any
    /// failure there or in opening the file is shown in a message box.
    /// </summary>
    private async void OpenControlReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var activity = WindowActivity.Begin(this,
                "Verificando el informe del control", "Verifying control report");
            string report = await Task.Run(_viewModel.ControlDiffusionReportPath);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(report) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Control D", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// A second request refreshes and activates the open convection window. A new window is given
    /// delegates into the view model for snapshots, activations and progress. Any current audit is
    /// shown and the saved control is restored after Show.
    /// </summary>
    private async void OpenConvection_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        if (_convectionWindow is not null)
        {
            _convectionWindow.RefreshCurrentContext();
            _convectionWindow.Activate();
            return;
        }
        _convectionWindow=new ConvectionWindow { Owner = this,
            Snapshot=_viewModel.CreateConvectionRequest,
            OutputRoot=_viewModel.Settings.OutputRoot,
            ReportLanguage=_viewModel.SelectedReportLanguage.Code,
            OpenSourceProject=_viewModel.OpenProjectFileAsync,
            NavigateSourcePage=NavigateFromConvection,
            SavedControlFolder=_viewModel.SavedControlDiffusionFolderAsync,
            PreparePhysicalEngine=_viewModel.PrepareFlowEngineAsync,
            UseControlMolecular=_viewModel.RecalculateControlMolecularAsync,
            IsControlMolecularActive=_viewModel.IsControlMolecularActive,
            FinalCalculationProgress=()=>_viewModel.StatusText,
            DiagnosticReady=_viewModel.RecordConvectionDiagnosticAsync,
            UseRevision=_viewModel.ActivateFlowRevisionAsync,
            UseControlDiffusion=async folder=>
            {
                // Activating a control diffusion result also jumps to page 4 and brings its card
                // into view.
                await _viewModel.ActivateControlDiffusionAsync(folder);
                NavigateFromConvection(4);
            },
            IsControlDiffusionActive=_viewModel.IsControlDiffusionActive,
            AskBeatrix=async()=>
            {
                ShowLocalAssistant();
                if(_localAssistant is not null) _localAssistant.ViewModel.Question =
                    UiText.Language=="es"
                        ?"Explica el diagnóstico de convección: identificabilidad, ruido, residuos, rampa retirada y referencias realmente seleccionadas. ¿Qué impide corregir la distribución?"
                        :"Explain convection diagnosis: identifiability, noise, residuals, leave-one-ramp-out and actually selected standards. What blocks distribution correction?";
                if(_localAssistant is not null) await _localAssistant.ViewModel.AskAsync();
            }};
        _convectionWindow.Closed += (_,_)=>_convectionWindow=null;
        _convectionWindow.Show();
        if(_viewModel.CurrentConvectionAudit is {} audit)_convectionWindow.ShowAudit(audit);
        await _convectionWindow.RestoreSavedControlAsync();
    }
    private void OpenLiveHelp_Click(object sender, RoutedEventArgs e) => ShowLiveHelp();
    private void OpenTutorialVideos_Click(object sender, RoutedEventArgs e)
        => new TutorialVideosWindow("resin", this).ShowDialog();
    private void OpenMoleculeSelector_Click(object sender, RoutedEventArgs e)
        => ShowMoleculeSelector(null);
    private void OpenLocalAssistant_Click(object sender, RoutedEventArgs e)
        => ShowLocalAssistant();
    /// <summary>
    /// Fills in a question about the current inversion method without sending it. The user decides
    /// when to ask.
    /// </summary>
    private void InversionBeatrix_Click(object sender, EventArgs e)
    {
        ShowLocalAssistant();
        if (_localAssistant is null) return;
        string method = _viewModel.Settings.InversionMethod;
        _localAssistant.ViewModel.Question = UiText.Language == "es"
            ? "¿Para qué sirve el método " + method + " y qué hiperparámetros iniciales puedo revisar? Explica límites y comprobaciones, sin prometer un óptimo."
            : "What is method " + method + " used for and which initial hyperparameters should I review? Explain limits and checks without promising an optimum.";
    }
    /// <summary>
    /// Returns without opening while busy, so callers check _localAssistant for null afterwards. An
    /// open assistant gets the new ppm focus, null included, and is activated.
    /// </summary>
    private void ShowLocalAssistant(double? ppm = null)
    {
        if (_viewModel.IsBusy) return;
        if (_localAssistant is not null)
        {
            _localAssistant.ViewModel.SetFocus(ppm);
            _localAssistant.Activate();
            return;
        }
        _localAssistant = new LocalAssistantWindow(_viewModel, _spectrumRegionSession, ShowMoleculeSelector, ppm,
            null, null, _assistantRuntime, ShowReferenceSuggestion, null)
        {
            Owner = this
        };
        _localAssistant.Closed += (_, _) => _localAssistant = null;
        _localAssistant.Show();
    }
    private void OpenProactiveAdvice_Click(object sender, RoutedEventArgs e) => ShowProactiveAdvice();
    /// <summary>
    /// Only one advice window at a time: a repeat request activates the open one.
    /// </summary>
    private void ShowProactiveAdvice()
    {
        if (_proactiveWindow is not null) { _proactiveWindow.Activate(); return; }
        _proactiveWindow = new ProactiveAdviceWindow(ProactiveAdvisor) { Owner = this };
        _proactiveWindow.Closed += (_,_) => _proactiveWindow = null;
        _proactiveWindow.Show();
    }
    /// <summary>
    /// ShowLiveHelp always leaves _liveHelpWindow set, either reused or newly created, so the
    /// null-forgiving access holds. A null article just opens help.
    /// </summary>
    private void ShowProactiveDocument(string? article)
    {
        ShowLiveHelp();
        if (article is not null) _liveHelpWindow!.ViewModel.OpenArticle(article);
    }
    private void ProactiveToast_Enter(object sender, MouseEventArgs e)
        => ProactiveAdvisor.ToastHovered = true;
    private void ProactiveToast_Leave(object sender, MouseEventArgs e)
        => ProactiveAdvisor.ToastHovered = false;
    /// <summary>
    /// Both hover popups are closed first, so they do not cover the selector. An open selector is
    /// activated and moved to the new ppm.
    /// </summary>
    private async void ShowMoleculeSelector(double? ppm)
    {
        if (_viewModel.IsBusy) return;
        _spectrumHover.Close();
        _referenceHover.Close();
        if (_moleculeSelector is not null)
        {
            _moleculeSelector.Activate();
            await _moleculeSelector.ShowFocusAsync(ppm);
            return;
        }
        _moleculeSelector = new MoleculeSelectorWindow(_viewModel, _spectrumRegionSession, ppm)
        {
            Owner = this,
            OpenLocalAssistant = p =>
            {
                ShowLocalAssistant(p);
                if (_localAssistant is not null) _localAssistant.ViewModel.Question = UiText.Language == "es"
                    ? "¿Qué grupos o moléculas son candidatos en esta región? Explica los límites de la asignación."
                    : "Which groups or molecules are candidates in this region? Explain assignment limitations.";
            }
        };
        _moleculeSelector.Closed += (_, _) => _moleculeSelector = null;
        _moleculeSelector.Show();
    }
    /// <summary>
    /// The result folder list is read into an array when the window opens. It is not refreshed
    /// afterwards.
    /// </summary>
    private void OpenQualityAudit_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        new QualityAuditWindow
        {
            Owner = this,
            SourceFolders = _viewModel.QualityResultFolders().ToArray(),
            CurrentSelections = _viewModel.QualityCurrentSelections,
            MatlabExecutable = _viewModel.Settings.MatlabExecutable,
            ScientificCoreRoot = _viewModel.Settings.ProjectRoot,
            OutputRoot = _viewModel.Settings.OutputRoot
        }.Show();
    }
    private void ShowLiveHelp()
    {
        if (_liveHelpWindow is not null) { _liveHelpWindow.Activate(); return; }
        _liveHelpWindow = new LiveHelpWindow(_viewModel)
        {
            Owner = this,
            OpenLocalAssistant = () => ShowLocalAssistant()
        };
        _liveHelpWindow.Closed += (_, _) => _liveHelpWindow = null;
        _liveHelpWindow.Show();
    }
    /// <summary>
    /// The viewer is shown before its folders load, so load errors are reported over the viewer
    /// itself.
    /// </summary>
    private async void OpenDistributions_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        var viewer = new DistributionViewerWindow { Owner = this, MatlabExecutable = _viewModel.Settings.MatlabExecutable, ScientificCoreRoot = _viewModel.Settings.ProjectRoot };
        viewer.CommitResultsAsync=_viewModel.ReloadComponentResultsAsync;
        viewer.Show();
        try { await viewer.LoadFoldersAsync(_viewModel.DistributionResultFolders()); }
        catch (Exception exception)
        {
            MessageBox.Show(viewer, exception.Message, "ResinDrareDex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void OpenReferenceAssistant_Click(object sender, RoutedEventArgs e) => ShowReferenceAssistant(null);
    /// <summary>
    /// When there is nothing to transfer, the notice is shown instead of the dialog. The draft is
    /// applied only when the dialog returns true and the draft is not null.
    /// </summary>
    private async void OpenReferenceFactorTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy) return;
        try
        {
            var preparation = await _viewModel.PrepareReferenceFactorTransferAsync();
            if (preparation.Choices.Count == 0)
            {
                MessageBox.Show(this, preparation.Notice, "ResinDrareDex",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var transfer = new ReferenceFactorTransferWindow(this, preparation.Choices);
            if (transfer.ShowDialog() == true && transfer.Draft is { } draft)
                await _viewModel.ApplyReferenceFactorTransferDraftAsync(preparation, draft);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void RemoveReferenceFactorTransfer_Click(object sender, RoutedEventArgs e)
        => _viewModel.RemoveReferenceFactorTransfer();
    private void RemoveNoInternalReferenceChoice_Click(object sender, RoutedEventArgs e)
        => _viewModel.RemoveNoInternalReferenceChoice();
    private async void ReviewSelectedReferences_Click(object sender, RoutedEventArgs e)
        => await PrepareAndShowReferenceResolutionAsync(true);
    private async void ReviewCurrentReferences_Click(object sender, RoutedEventArgs e)
        => await PrepareAndShowReferenceResolutionAsync(false);
    /// <summary>
    /// The open-dialog flag is checked before preparing, so no review is computed while one is
    /// already on screen.
    /// </summary>
    private async Task PrepareAndShowReferenceResolutionAsync(bool selectedBatch)
    {
        if (_viewModel.IsBusy || _referenceResolutionWindowOpen) return;
        try
        {
            var review = await _viewModel.PrepareReferenceResolutionAsync(selectedBatch);
            await ShowReferenceResolutionAsync(review);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Refuses when busy, when a dialog is open, or when the review no longer matches current
    /// settings. It checks currency again after the modal dialog, because the project may have
    /// changed meanwhile. The flag stays set through the awaited follow-up actions and is cleared
    /// in finally.
    /// </summary>
    private async Task ShowReferenceResolutionAsync(ResinReferenceResolutionReview review)
    {
        if (_viewModel.IsBusy || _referenceResolutionWindowOpen ||
            !_viewModel.IsReferenceResolutionCurrent(review)) return;
        _referenceResolutionWindowOpen = true;
        try
        {
            var window = new ReferenceResolutionWindow(this, review);
            if (window.ShowDialog() != true || window.RequestedAction is not { } action) return;
            if (!_viewModel.IsReferenceResolutionCurrent(review))
                throw new InvalidOperationException(ReferenceText.Pick(
                    "La configuración cambió; repita la revisión preventiva.",
                    "Settings changed; repeat preventive review."));
            // "no-standard" goes straight to the no-internal-reference choices, without recording
            // a ramp review.
            if (action == "no-standard")
            {
                OpenNoInternalReferenceChoices(true);
                return;
            }
            if (window.SelectedRamp is not { } ramp) return;
            // Every other action first records the selected ramp as a reviewed calculation issue.
            // Without a selected ramp nothing happens.
            await _viewModel.ReviewCalculationIssueAsync(new CalculationReviewItem(
                ramp.TargetId, ramp.Identity, ramp.Details, true));
            if (action == "archive-ttms")
            {
                await ArchiveCurrentTtmsSourceAsync();
                return;
            }
            if (action == "transfer")
            {
                // The transfer starts from an async void handler and is not awaited, so the dialog
                // flag may clear while the transfer is still running.
                OpenReferenceFactorTransfer_Click(this, new RoutedEventArgs());
                return;
            }
            // The default action selects the first reference labelled TTMS, in any letter case,
            // and reviews it. If there is none, the reference assistant opens.
            _viewModel.SelectedReference = _viewModel.References.FirstOrDefault(r =>
                r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase));
            if (_viewModel.SelectedReference is not null) _viewModel.ReviewSelectedReference();
            else ShowReferenceAssistant(null);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally { _referenceResolutionWindowOpen = false; }
    }
    private void NoReferencesBatch_Click(object sender, RoutedEventArgs e)
        => OpenNoInternalReferenceChoices(true);
    /// <summary>
    /// The preparation is built before the dialog and passed back unchanged when applying, together
    /// with the chosen targets, reason and acknowledgement.
    /// </summary>
    private void OpenNoInternalReferenceChoices(bool selectedBatch)
    {
        if (_viewModel.IsBusy) return;
        try
        {
            var preparation = _viewModel.PrepareNoInternalReferenceChoice(selectedBatch);
            var choice = new NoInternalReferenceWindow(this, preparation);
            if (choice.ShowDialog() == true)
                _viewModel.ApplyNoInternalReferenceChoice(
                    preparation, choice.SelectedTargets, choice.Reason, choice.Acknowledged);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    private async void ReviewPropagationCheck_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a propagation check row act. The row is turned into a
        // calculation review item the same way as a ramp in the resolution flow.
        if (sender is not Button { Tag: ReferencePropagationCheckRow row } || _viewModel.IsBusy) return;
        try
        {
            await _viewModel.ReviewCalculationIssueAsync(new CalculationReviewItem(
                row.TargetId, row.Identity, row.Details, true));
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    private async void ReviewCalculationIssue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CalculationReviewItem item } || _viewModel.IsBusy) return;
        try { await _viewModel.ReviewCalculationIssueAsync(item); }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ResinDrareDex", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    private void ReviewReference_Click(object sender, RoutedEventArgs e) => _viewModel.ReviewSelectedReference();
    private void NoReferences_Click(object sender, RoutedEventArgs e) => _viewModel.DisableInternalReferences();
    /// <summary>
    /// SelectionChanged can fire during InitializeComponent, before the named elements exist, hence
    /// the null guard. The primary column and button show only in "primary" mode.
    /// </summary>
    private void ReferenceModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PrimaryReferenceColumn is null || MakePrimaryButton is null) return;
        bool primary = ReferenceCombinationBox.SelectedValue?.ToString() == "primary";
        PrimaryReferenceColumn.Visibility = primary ? Visibility.Visible : Visibility.Collapsed;
        MakePrimaryButton.Visibility = primary ? Visibility.Visible : Visibility.Collapsed;
    }
    private void AskReferenceAi_Click(object sender, RoutedEventArgs e) => ShowReferenceAi();
    /// <summary>
    /// Opens the assistant at the given ppm and fills in a reference question without sending it.
    /// </summary>
    private void ShowReferenceAi(double? ppm = null)
    {
        ShowLocalAssistant(ppm);
        if (_localAssistant is not null) _localAssistant.ViewModel.Question = UiText.Language == "es"
            ? "Sugiere posibles referencias internas y disolventes observados en este espectro. Explica qué debo comprobar antes de asignarlos."
            : "Suggest possible internal standards and solvents observed in this spectrum. Explain what I should check before assigning them.";
    }
    private void ShowReferenceSuggestion(AssistantCandidate candidate) => ShowReferenceAssistant(candidate);
    /// <summary>
    /// The settings are cloned, so point reviews in the assistant do not change the project
    /// settings. Accepting writes the chosen scope back before accepting. Scanning starts when the
    /// dialog loads, and any error there is shown in its status.
    /// </summary>
    private void ShowReferenceAssistant(AssistantCandidate? candidate)
    {
        if (_viewModel.IsBusy) return;
        var viewer = new ReferenceAssistantWindow { Owner = this,
            PointReviewSettings=AnalysisRunner.Clone(_viewModel.Settings) };
        viewer.ViewModel.ConfigureScope(_viewModel.SelectionScopeIndex, _viewModel.ReferenceScopeCounts);
        viewer.AcceptAsync = async (scan, reference) =>
        {
            _viewModel.SelectionScopeIndex = viewer.ViewModel.ScopeIndex;
            await _viewModel.AcceptReferenceSuggestionAsync(scan, reference);
        };
        viewer.Loaded += async (_, _) =>
        {
            try
            {
                var scan = await _viewModel.ScanReferencesAsync();
                viewer.ViewModel.Load(scan);
                if (candidate is not null && ReferenceGuidance.Definition(candidate) is { } definition)
                {
                    // A candidate must have the suggestion's definition id and lie within 0.06 ppm
                    // of one observed shift. The one closest to the first observed shift wins:
                    // with observed 7.26, candidates at 7.24 and 7.30 both qualify and 7.24 is
                    // chosen. An empty observed list matches nothing.
                    var match = viewer.ViewModel.Candidates
                        .Where(c => c.Definition.Id == definition.Id && candidate.ObservedPpm.Any(p => Math.Abs(p - c.Ppm) <= 0.06))
                        .OrderBy(c => Math.Abs(c.Ppm - candidate.ObservedPpm[0]))
                        .FirstOrDefault();
                    viewer.ViewModel.Selected = match;
                }
                viewer.ViewModel.ConfigurePreviousRampContext(
                    await _viewModel.GetPreviousReferenceContextAsync(viewer.ViewModel.Scan));
            }
            catch (Exception exception) { viewer.ViewModel.Status = exception.Message; }
        };
        viewer.ShowDialog();
    }
    private async void Experiment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes before the window has loaded, or while busy, do not load an
        // experiment.
        if (IsLoaded && _viewModel.SelectedExperiment is not null && !_viewModel.IsBusy)
            await _viewModel.LoadSelectedExperimentAsync();
    }
    private void Spectrum_PointSelected(object sender, PlotPointSelectedEventArgs e)
        => _viewModel.SetSpectrumCursor(e.Index, e.X, e.Y);
    private void ResetSpectrum_Click(object sender, RoutedEventArgs e)
    {
        SpectrumPlot.ResetView();
        ReferenceSpectrumPlot.ResetView();
    }
    /// <summary>
    /// The column header is translated. Columns whose names contain "Resina" or "Secuencia" are 170
    /// wide, all others 145, with a minimum of 100.
    /// </summary>
    private void Results_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column.Header = UiText.T(e.PropertyName);
        e.Column.Width = new DataGridLength(e.PropertyName.Contains("Resina") || e.PropertyName.Contains("Secuencia") ? 170 : 145);
        e.Column.MinWidth = 100;
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(10, 4, 10, 4)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        if (e.Column is DataGridTextColumn text)
        {
            text.ElementStyle = style;
            // Binds through the row indexer, so a column named "Run ID" binds as "[Run ID]" even
            // though the name has a space.
            text.Binding = new Binding("[" + e.PropertyName + "]");
        }
    }
    /// <summary>
    /// Set only by a mouse click on a row or by a navigation key. It is cleared at Background
    /// priority, so only selection changes in the same dispatcher pass count as user choices, not
    /// programmatic ones.
    /// </summary>
    private bool _batchResultUserSelection;
    private void ArmBatchResultSelection()
    {
        _batchResultUserSelection = true;
        Dispatcher.BeginInvoke(
            new Action(() => _batchResultUserSelection = false),
            DispatcherPriority.Background);
    }
    private void BatchRampResults_PreviewMouseLeftButtonDown(
        object sender, MouseButtonEventArgs e)
    {
        // Clicks on headers or scroll bars do not arm selection, only clicks inside a row.
        if (sender is DataGrid grid && e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(grid, source) is DataGridRow)
            ArmBatchResultSelection();
    }
    private void BatchRampResults_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
            case Key.Down:
            case Key.PageUp:
            case Key.PageDown:
            case Key.Home:
            case Key.End:
                ArmBatchResultSelection();
                break;
        }
        // Enter and Space open the currently selected row's run at once, without waiting for a
        // selection change.
        if (e.Key is Key.Enter or Key.Space && sender is DataGrid grid) NavigateBatchResultRow(grid);
    }
    private void NavigateBatchResultRow(DataGrid grid)
    {
        // The run id is read from the column under its localized label. A missing column or an
        // unparseable value leaves the selection as it is.
        if (_viewModel.IsBusy || grid.SelectedItem is not System.Data.DataRowView row) return;
        string runIdHeader = ResultPresentation.Label("Run ID");
        if (row.Row.Table.Columns.Contains(runIdHeader) &&
            Guid.TryParse(row[runIdHeader]?.ToString(), out var runId))
            _viewModel.SelectBatchResultRun(runId);
    }
    private void BatchRampResults_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // The flag is consumed on the first selection change, so one user action navigates at most
        // once.
        if (!_batchResultUserSelection) return;
        _batchResultUserSelection = false;
        if (sender is DataGrid grid && e.AddedItems.Count > 0) NavigateBatchResultRow(grid);
    }
}
